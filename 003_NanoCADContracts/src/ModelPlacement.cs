namespace NanoCAD.Contracts;

/// <summary>
/// Typed mirror of a <c>placement</c> payload: a kind, one vector, and an
/// optional <c>Center</c> point.
/// </summary>
public sealed record ModelPlacement(
    string Kind,
    Point3 Vector,
    Point3? Center = null
);

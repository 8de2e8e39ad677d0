/*
 * Immutable description of a helix entity, passed to EntitySpec with kind Helix and its layer.
 */
namespace NanoCAD.Contracts;

public sealed record HelixSpec(Point3 Origin, Point3 Axis, Point3 Radial, double BaseRadius, double TopRadius, double Height, double Turns, bool RightHanded, string LayerName) : EntitySpec("Helix", LayerName);

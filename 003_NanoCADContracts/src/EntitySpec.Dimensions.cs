namespace NanoCAD.Contracts;

/// <summary>Angular dimension (2-line or 3-point arc variant).</summary>
public sealed record AngularDimensionSpec(
    string Kind,
    Point2 FirstStart,
    Point2 FirstEnd,
    Point2 SecondStart,
    Point2 SecondEnd,
    Point2 ArcPoint,
    Point2 Center,
    double Angle,
    string? DimensionStyle,
    string? TextOverride,
    string? LayerName)
    : EntitySpec(Type: "Dimension", Layer: LayerName), IDimensionCreation;

/// <summary>Ordinate dimension (X or Y coordinate measurement).</summary>
public sealed record OrdinateDimensionSpec(
    Point2 Origin,
    Point2 DefiningPoint,
    Point2 LeaderEndPoint,
    bool UsingXAxis,
    string? DimensionStyle,
    string? TextOverride,
    string? LayerName)
    : EntitySpec(Type: "Dimension", Layer: LayerName), IDimensionCreation;

namespace NanoCAD.Contracts;

/// <param name="LayerName">Layer of the created dimension entity.</param>
public sealed record ProjectedAngularDimensionSpec(
    string ViewHandle,
    int ArcIndex,
    Point2 DimLinePoint,
    string LayerName) : EntitySpec("Dimension", LayerName)
{
    /// <summary>Indicates a same-view projected angular DIMENSION.</summary>
    public string Kind => "projected_angular";
}

/// <summary>
/// A selected same-view corner between two projected lines.
/// </summary>
public sealed record ProjectedCornerDimensionSpec(
    string ViewHandle,
    int FirstLineIndex,
    int SecondLineIndex,
    Point2 DimLinePoint,
    string LayerName) : EntitySpec("Dimension", LayerName)
{
    /// <summary>Indicates a same-view projected angular DIMENSION.</summary>
    public string Kind => "projected_angular";
}

/// <summary>
/// Pairs a point's role with its planar input.
/// </summary>
public sealed record DimensionCreatePoint(
    DimensionPointRole Role,
    PlanarPointInput Input);

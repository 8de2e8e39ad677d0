namespace NanoCAD.Contracts;

/// <summary>View-ref + vertex-index aligned dimension on a projected sheet view.</summary>
public sealed record ProjectedAlignedDimensionSpec(
    string ViewHandle,
    int LineIndex,
    Point2 DimLinePoint,
    string LayerName)
    : EntitySpec("Dimension", LayerName) {
    /// <summary>
    /// Kind is a get-only computed property, so System.Text.Json writes it but never reads it back,
    /// and every instance always carries this fixed string.
    /// </summary>
    public string Kind => "projected_aligned";
}

/// <summary>View-ref + arc-index circle-centers dimension on a projected sheet view.</summary>
public sealed record ProjectedCircleCentersSpec(
    string ViewHandle,
    int FirstMarker,
    int SecondMarker,
    Point2 DimLinePoint,
    string LayerName)
    : EntitySpec("Dimension", LayerName) {
    public string Kind => "projected_aligned";
}

/// <summary>View-ref + arc-index diametric dimension on a projected sheet view.</summary>
public sealed record ProjectedDiametricDimensionSpec(
    string ViewHandle,
    int ArcIndex,
    Point2 DimLinePoint,
    string LayerName)
    : EntitySpec("Dimension", LayerName) {
    /// <summary>
    /// Kind has no backing field, so record equality and ToString's member list compare only the
    /// positional values, never this string.
    /// </summary>
    public string Kind => "projected_diametric";
}

/// <summary>View-ref + arc-index radial dimension on a projected sheet view.</summary>
public sealed record ProjectedRadialDimensionSpec(
    string ViewHandle,
    int ArcIndex,
    Point2 DimLinePoint,
    string LayerName)
    : EntitySpec("Dimension", LayerName) {
    public string Kind => "projected_radial";
}

/// <summary>View-ref + arc-index arc-length dimension on a projected sheet view.</summary>
public sealed record ProjectedArcLengthDimensionSpec(
    string ViewHandle,
    int ArcIndex,
    Point2 DimLinePoint,
    string LayerName)
    : EntitySpec("Dimension", LayerName) {
    /// <summary>
    /// The base type always receives "Dimension" here, whatever kind this is, and only LayerName
    /// varies per instance.
    /// </summary>
    public string Kind => "projected_arc_length";
}

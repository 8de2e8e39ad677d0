/*
 * Input for a polyline fit through source points, passed to the base EntitySpec as a "Polyline" on
 * LayerName.
 */
namespace NanoCAD.Contracts;

public sealed record SmoothPolylineSpec409(
    Point2[] SourcePoints,
    double FitTolerance,
    bool Closed,
    int[] CornerIndices,
    Point2 StartTangent,
    Point2 EndTangent,
    bool IncludeSampleDetails,
    string? LayerName) : EntitySpec("Polyline", LayerName)
{
    /// <summary>
    /// Fixed for every instance, whatever the inputs.
    /// </summary>
    public string Construction => "fit_points";
}

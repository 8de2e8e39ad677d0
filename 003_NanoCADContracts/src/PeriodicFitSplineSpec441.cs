/*
 * Closed spline through fit points with a tolerance, at native degree 3.
 */
namespace NanoCAD.Contracts;

public sealed record PeriodicFitSplineSpec441(
    Point2[] FitPoints, double FitTolerance, string LayerName)
    : EntitySpec("Spline", LayerName), IEquatable<PeriodicFitSplineSpec441>
{
    public const int NativeDegree = 3;

    public string Construction => "closed_fit_points";
}

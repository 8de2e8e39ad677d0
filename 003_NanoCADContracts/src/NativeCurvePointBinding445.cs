namespace NanoCAD.Contracts;

/// <summary>
/// Binds one already-native-resolved snap to exactly one finite endpoint role
/// (start, end or center). An unsupported subtype, a missing or nonfinite point,
/// or a point shared by several roles yields no binding.
/// </summary>
public static class NativeCurvePointBinding445
{
    internal static bool Finite(Point3 p) =>
        double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    /// <summary>
    /// Relative tolerance with a floor of 1: 1000 and 1000.000005 differ by 5e-6, which is within
    /// 1e-5, so they match. Near zero the limit is 1e-8 absolute.
    /// </summary>
    internal static bool Same(double a, double b) =>
        double.IsFinite(a) && double.IsFinite(b) &&
        Math.Abs(a - b) <= 1e-8 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    public static string? Resolve(bool hasSubentity, string subtype, bool spline, Point3? reportedPoint,
        IReadOnlyDictionary<string, Point3> actualPoints)
    {
        if (hasSubentity)
        {
            var fixedRole = subtype switch
            { "SubentTypeCurveStartPt" => "start", "SubentTypeCurveEndPt" => "end", "SubentTypeCurveCenterPt" => "center", _ => null };
            // A named Start, End or Center subtype is bound without comparing reportedPoint. Only
            // that role's actual point must exist and be finite.
            if (fixedRole is not null)
                return actualPoints.TryGetValue(fixedRole, out var a) && Finite(a) ? fixedRole : null;
            if (!spline || subtype is not ("Unknown" or "Curve" or "Point"))
                return null;
        }
        if (reportedPoint is null || !Finite(reportedPoint))
            return null;
        var candidates = (hasSubentity ? new[] { "start", "end" } : new[] { "start", "end", "center" })
            .Where(role => actualPoints.TryGetValue(role, out var a) && Finite(a)
                && Same(a.X, reportedPoint.X) && Same(a.Y, reportedPoint.Y) && Same(a.Z, reportedPoint.Z))
            .ToArray();
        // If start and end coincide, both match and no role is returned.
        return candidates.Length == 1 ? candidates[0] : null;
    }
}

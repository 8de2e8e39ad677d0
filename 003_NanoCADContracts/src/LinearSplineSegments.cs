namespace NanoCAD.Contracts;

/// <summary>Break vertices of a degree-1 spline lying in the WCS XY plane.</summary>
public static class LinearSplineSegments
{
    /// <summary>Returns the control points when the knots are clamped and strictly
    /// increasing and a closed spline ends where it starts; otherwise null.</summary>
    public static double[][]? TryVertices(SplineGeometry spline)
    {
        SplineVerification.Verify(spline);
        var n = spline.control_points.Length;
        // Open splines need no matching ends; closed ones must repeat the first point.
        if (spline.degree != 1 || !SplineVerification.LiesInWcsXy(spline)
            || spline.knots[0] != spline.start_parameter || spline.knots[1] != spline.start_parameter
            || spline.knots[n] != spline.end_parameter || spline.knots[n + 1] != spline.end_parameter
            || spline.closed && !spline.control_points[0].AsSpan().SequenceEqual(spline.control_points[^1]))
            return null;
        for (var i = 1; i < n; i++)
            if (spline.knots[i + 1] <= spline.knots[i])
                return null;
        // The spline's own array is returned, so changing it changes the spline.
        return spline.control_points;
    }
}

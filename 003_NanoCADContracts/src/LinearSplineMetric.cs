/*
 * Measures a closed degree-1 spline as a polyline through its control points and returns null for
 * any spline it does not accept. After verification it requires the first and last control points
 * to match, two start-parameter and two end-parameter knots at the ends, and strictly increasing
 * interior knots. Length is a compensated sum of segment lengths, bounds are per-axis minima and
 * maxima of the control points, and area uses the shoelace formula only for a planar spline at
 * constant Z whose boundary passes simple-polygon validation.
 */
namespace NanoCAD.Contracts;

/// <summary>Length, per-axis bounds and optional XY area of a closed linear spline.</summary>
public sealed record LinearSplineMetric(double Length, double[] Min, double[] Max, double? Area);

public static class LinearSplineMetrics
{
    /// <summary>Measures a closed degree-1 spline with clamped, strictly increasing
    /// knots; any other spline yields null.</summary>
    public static LinearSplineMetric? TryCalculate(SplineGeometry spline)
    {
        SplineVerification.Verify(spline);
        var points = spline.control_points;
        var n = points.Length;
        // For n control points the checks read knots[0], knots[1], knots[n] and knots[n+1]: the
        // first two must equal start_parameter and the last two end_parameter.
        if (spline.degree != 1 || !spline.closed || !points[0].AsSpan().SequenceEqual(points[^1])
            || spline.knots[0] != spline.start_parameter || spline.knots[1] != spline.start_parameter
            || spline.knots[n] != spline.end_parameter || spline.knots[n + 1] != spline.end_parameter)
            return null;
        // With n = 4 and knots [0,0,1,2,3,3], the loop checks 1 > 0, 2 > 1 and 3 > 2; a repeated
        // interior knot rejects the spline.
        for (var index = 1; index < n; index++)
            if (spline.knots[index + 1] <= spline.knots[index])
                return null;

        // Kahan summation: compensation carries the rounding error of each addition into the next
        // term. A closed unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0),(0,0,0) gives length 4.
        double length = 0, compensation = 0;
        for (var index = 1; index < n; index++)
        {
            double squared = 0;
            for (var axis = 0; axis < 3; axis++)
            {
                var difference = points[index][axis] - points[index - 1][axis];
                squared += difference * difference;
            }
            var term = Math.Sqrt(squared) - compensation;
            var sum = length + term;
            compensation = sum - length - term;
            length = sum;
        }
        // A spline whose points all coincide has length 0 and yields null, as does an overflow to
        // infinity.
        if (!double.IsFinite(length) || length <= 0)
            return null;
        // The repeated closing point is included in the bounds but cannot change them, since it
        // equals the first point.
        return new(
            length,
            Enumerable.Range(0, 3).Select(axis => points.Min(p => p[axis])).ToArray(),
            Enumerable.Range(0, 3).Select(axis => points.Max(p => p[axis])).ToArray(),
            SimpleXyArea(spline));
    }

    private static double? SimpleXyArea(SplineGeometry spline)
    {
        var points = spline.control_points;
        var anchor = points[0];
        // Area is computed only when the planar flag is set and every point has the first point's
        // Z.
        if (!spline.planar || points.Any(p => p[2] != anchor[2]))
            return null;
        // The duplicated closing point is dropped and coordinates are shifted so that the first
        // point becomes the origin; the unit square becomes (0,0),(1,0),(1,1),(0,1).
        var polygon = points.Take(points.Length - 1).Select(p => new Point2(p[0] - anchor[0], p[1] - anchor[1])).ToArray();
        try
        {
            SimplePolygonValidation.Validate(polygon, "boundary");
        }
        catch (DomainException error) when (error.Error.code == "INVALID_GEOMETRY")
        {
            // An invalid boundary reports no area.
            return null;
        }
        // Compensated shoelace sum over consecutive vertex pairs, wrapping from the last vertex to
        // the first. For the unit square the terms are 0, 1, 1 and 0, giving 2.
        double accumulated = 0, correction = 0;
        for (var index = 0; index < polygon.Length; index++)
        {
            var a = polygon[index];
            var b = polygon[(index + 1) % polygon.Length];
            var term = a.X * b.Y - a.Y * b.X - correction;
            var sum = accumulated + term;
            correction = sum - accumulated - term;
            accumulated = sum;
        }
        // The absolute value makes the result independent of winding direction; the square's sum
        // of 2 gives area 1, and a zero or non-finite area yields null.
        var area = Math.Abs(accumulated) * 0.5;
        return double.IsFinite(area) && area > 0 ? area : null;
    }
}

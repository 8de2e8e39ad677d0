/*
 * Compares hatch boundary data in three independent ways. The first is a one-to-one match of line
 * and arc pieces within caller tolerances, in either direction. The second is the set of parameter
 * gaps that a set of overlap ranges leaves uncovered on a curve domain. The third is a
 * vertex-exact polygon comparison that ignores a repeated closing vertex, the starting vertex and
 * the direction. The methods share no state; the tolerance pair is passed by reference from
 * SameAssociatedPieces through Same into Distance.
 */
namespace NanoCAD.Contracts;

/// <summary>Exact closed-boundary type-1 comparisons for hatch boundaries.</summary>
public static class HatchBoundaryGeometry
{
    /// <summary>Checks that every expected piece matches exactly one stored piece, in either
    /// direction, within the given point and angle tolerances.</summary>
    public static bool SameAssociatedPieces(Piece[] expected, Piece[] stored,
        double pointTolerance, double angleTolerance, Action cancel)
    {
        // The named tuple lets Same and Distance read both tolerances without taking extra
        // parameters.
        var tolerances = (PointTolerance: pointTolerance, AngleTolerance: angleTolerance);
        // An empty expected set never matches, even against an empty stored set.
        if (expected.Length == 0 || expected.Length != stored.Length) return false;
        var used = new bool[stored.Length];
        foreach (var piece in expected)
        {
            int match = -1;
            for (var index = 0; index < stored.Length; index++)
            {
                // Cancellation is polled once per pair, so a call makes expected.Length ×
                // stored.Length checks.
                cancel();
                if (!Same(piece, stored[index], false, ref tolerances) && !Same(piece, stored[index], true, ref tolerances)) continue;
                // Every stored piece is scanned, so a piece matching two stored pieces, or one
                // already claimed, fails the whole match instead of picking one.
                if (match >= 0 || used[index]) return false;
                match = index;
            }
            if (match < 0) return false;
            used[match] = true;
        }
        return true;
    }

    /// <summary>Clamps native overlap ranges to the curve domain, combines the positive-length ones
    /// as coverage and returns the uncovered gaps in parameter order. Touching/tangent overlap at a
    /// curve's parameter ends has zero length and covers nothing.</summary>
    public static ParameterSpan443[] Uncovered443(double start, double end,
        IEnumerable<ParameterSpan443> overlaps, Action? cancel = null)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || end <= start)
            throw new DomainException("INVALID_GEOMETRY", "Native overlap coverage needs a finite increasing curve domain.", false);
        var clipped = new List<ParameterSpan443>();
        foreach (var overlap in overlaps)
        {
            cancel?.Invoke();
            if (!double.IsFinite(overlap.Start) || !double.IsFinite(overlap.End))
                throw new DomainException("INVALID_GEOMETRY", "Native overlap coverage returned a nonfinite range.", false);
            // Reversed ranges are normalised with min/max and then clipped; on domain [0,10] the
            // overlap (12,8) becomes [8,10].
            var left = Math.Max(start, Math.Min(overlap.Start, overlap.End));
            var right = Math.Min(end, Math.Max(overlap.Start, overlap.End));
            // Zero-length results are dropped, such as (10,10) on [0,10], so an end touch covers
            // nothing.
            if (right > left) clipped.Add(new ParameterSpan443(left, right));
        }
        clipped.Sort((a, b) => a.Start.CompareTo(b.Start));
        var gaps = new List<ParameterSpan443>();
        var cursor = start;
        foreach (var span in clipped)
        {
            cancel?.Invoke();
            if (span.Start > cursor) gaps.Add(new ParameterSpan443(cursor, span.Start));
            // The cursor holds the furthest covered end; on [0,10], spans [1,3],[2,5],[7,8] give
            // gaps [0,1] and [5,7], and the tail gap [8,10] is added below.
            cursor = Math.Max(cursor, span.End);
        }
        if (cursor < end) gaps.Add(new ParameterSpan443(cursor, end));
        return gaps.ToArray();
    }

    /// <summary>Compares polygons up to a repeated closing vertex, cycle rotation and reversal.</summary>
    public static bool SamePolygon(Point2[] expected, Point2[] actual)
    {
        var count = actual.Length;
        // Only actual loses a repeated closing vertex, so expected must list each vertex once.
        if (count > 1 && Same(actual[0], actual[count - 1])) count--;
        if (expected.Length < 3 || count != expected.Length) return false;
        for (var rotation = 0; rotation < count; rotation++)
            foreach (var direction in new[] { 1, -1 })
                if (Enumerable.Range(0, count).All(index =>
                        Same(expected[index], actual[(rotation + direction * index + count) % count]))) return true;
        return false;
    }

    /// <summary>
    /// Uses an absolute 1e-8 per-axis test; a NaN or infinity in either point fails, because the
    /// difference is then NaN or infinite.
    /// </summary>
    internal static bool Same(Point2 a, Point2 b) =>
        double.IsFinite(b.X) && double.IsFinite(b.Y) &&
        Math.Abs(a.X - b.X) <= 1e-8 && Math.Abs(a.Y - b.Y) <= 1e-8;

    /// <summary>One line or circular-arc type-1 boundary piece.</summary>
    public readonly record struct Piece(string Kind, (double X, double Y) Start, (double X, double Y) End,
        (double X, double Y) Center, double Radius, double Sweep, bool Clockwise);

    /// <summary>Native-clamped parameter range consumed by exact coverage.</summary>
    public sealed record ParameterSpan443(double Start, double End);

    /// <summary>
    /// Euclidean distance, with the tolerance bound inclusive.
    /// </summary>
    private static bool Distance((double X, double Y) a, (double X, double Y) b,
        ref (double PointTolerance, double AngleTolerance) tolerances) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) <= tolerances.PointTolerance;

    /// <summary>
    /// Reversal swaps endpoints and, for circles, requires the opposite Clockwise flag, while Sweep
    /// is compared unchanged; kinds other than "line" and "circle" never match.
    /// </summary>
    private static bool Same(Piece first, Piece second, bool reverse,
        ref (double PointTolerance, double AngleTolerance) tolerances)
    {
        if (first.Kind != second.Kind) return false;
        if (!Distance(first.Start, reverse ? second.End : second.Start, ref tolerances) ||
            !Distance(first.End, reverse ? second.Start : second.End, ref tolerances)) return false;
        return first.Kind switch
        {
            "line" => true,
            "circle" when Distance(first.Center, second.Center, ref tolerances) &&
                    Math.Abs(first.Radius - second.Radius) <= tolerances.PointTolerance &&
                    Math.Abs(first.Sweep - second.Sweep) <= tolerances.AngleTolerance =>
                first.Clockwise == (reverse ? !second.Clockwise : second.Clockwise),
            _ => false
        };
    }
}

/*
 * Models an axis-aligned box with a minimum and maximum per axis, and tests it against a query
 * filter. A filter whose Min has three entries makes the test three-dimensional; otherwise only X
 * and Y are checked. A box whose compared axes have non-finite or inverted bounds never matches.
 */
namespace NanoCAD.Contracts;

public readonly record struct QueryEnvelope(
    double MinX,
    double MinY,
    double MinZ,
    double MaxX,
    double MaxY,
    double MaxZ)
{
    /// <summary>
    /// NaN or infinite corners, or a minimum above its maximum, make the box unusable for a planar
    /// test.
    /// </summary>
    public bool IsFiniteXY =>
        double.IsFinite(MinX)
        && double.IsFinite(MinY)
        && double.IsFinite(MaxX)
        && double.IsFinite(MaxY)
        && MinX <= MaxX
        && MinY <= MaxY;
    internal bool IsFiniteXYZ =>
        IsFiniteXY
        && double.IsFinite(MinZ)
        && double.IsFinite(MaxZ)
        && MinZ <= MaxZ;
    public bool AvailableFor(QueryBounds407 filter) =>
        filter.Min.Length == 3
            ? IsFiniteXYZ
            : IsFiniteXY;
    public bool Matches(QueryBounds407 filter)
    {
        // In "within" mode the box must lie inside the filter; any other mode accepts overlap. X
        // 2..5 against filter 0..4 fails "within" (5 > 4) but overlaps (2 <= 4 and 5 >= 0).
        bool Interval(
            double min,
            double max,
            int axis) =>
            filter.Mode == "within"
                ? min >= filter.Min[axis]
                    && max <= filter.Max[axis]
                : min <= filter.Max[axis]
                    && max >= filter.Min[axis];
        return AvailableFor(filter)
            && Interval(MinX, MaxX, 0)
            && Interval(MinY, MaxY, 1)
            && (filter.Min.Length == 2
                || Interval(MinZ, MaxZ, 2));
    }
    /// <summary>
    /// Takes per-axis minimum and maximum with no finiteness check.
    /// </summary>
    internal QueryEnvelope Union(
        QueryEnvelope other
    ) => new(
        Math.Min(MinX, other.MinX),
        Math.Min(MinY, other.MinY),
        Math.Min(MinZ, other.MinZ),
        Math.Max(MaxX, other.MaxX),
        Math.Max(MaxY, other.MaxY),
        Math.Max(MaxZ, other.MaxZ));
}

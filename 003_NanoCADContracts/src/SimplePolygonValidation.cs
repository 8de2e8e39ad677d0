/*
 * Rejects a polygon boundary that has fewer than three vertices, has non-finite or out-of-range
 * coordinates, fails a serialized size limit, repeats consecutive vertices, touches or crosses
 * itself, or encloses no area. Each failure is an INVALID_GEOMETRY DomainException that carries
 * the supplied path, and cancel, when given, runs on every loop step.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class SimplePolygonValidation
{
    public static void Validate(Point2[] polygon, string path = "boundary", Action? cancel = null)
    {
        if (polygon.Length < 3 || polygon.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)
            || Math.Abs(p.X) > 1e9 || Math.Abs(p.Y) > 1e9))
        {
            throw Invalid(path, "Expected at least three finite vertices within ±1e9.");
        }
        // The size check runs before the pairwise edge test below, whose cost grows with the
        // square of the vertex count.
        SerializedCapacity357.Check(polygon, 8 * 1024 * 1024, cancel);
        double area = 0;
        for (var i = 0; i < polygon.Length; i++)
        {
            if (cancel is not null) cancel();
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Length];
            if (Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9)
            {
                throw Invalid(path, "Repeated polygon vertex.");
            }
            // Fan sum of cross products anchored at the first vertex. It equals twice the signed
            // area, so the 1e-12 test below applies to the doubled value.
            area += (a.X - polygon[0].X) * (b.Y - polygon[0].Y) - (a.Y - polygon[0].Y) * (b.X - polygon[0].X);
            for (var j = i + 1; j < polygon.Length; j++)
            {
                if (cancel is not null) cancel();
                // Edges that share a vertex are skipped: the next edge, and for edge 0 the closing
                // edge. A triangle therefore runs no intersection test at all.
                if (j == i + 1 || (i == 0 && j == polygon.Length - 1)) continue;
                var c = polygon[j]; var d = polygon[(j + 1) % polygon.Length];
                var o1 = Cross(a, b, c); var o2 = Cross(a, b, d);
                var o3 = Cross(c, d, a); var o4 = Cross(c, d, b);
                // A proper crossing needs each segment's endpoints on opposite sides of the other.
                // A zero orientation combined with a bounding-box hit catches touching and
                // collinear overlap.
                if ((o1 * o2 < 0 && o3 * o4 < 0)
                    || (o1 == 0 && OnSegment(a, b, c)) || (o2 == 0 && OnSegment(a, b, d))
                    || (o3 == 0 && OnSegment(c, d, a)) || (o4 == 0 && OnSegment(c, d, b)))
                {
                    throw Invalid(path, "Self-intersecting polygon boundary.");
                }
            }
        }
        if (Math.Abs(area) < 1e-12)
        {
            throw Invalid(path, "Zero-area polygon boundary.");
        }
    }
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_GEOMETRY", path + ": " + message, false, new { path });
    internal static double Cross(Point2 a, Point2 b, Point2 c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    /// <summary>
    /// This is only a bounding-box test. It means "on the segment" only when Cross is already zero,
    /// as Validate ensures before calling it.
    /// </summary>
    internal static bool OnSegment(Point2 a, Point2 b, Point2 p) =>
        p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
        && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
}

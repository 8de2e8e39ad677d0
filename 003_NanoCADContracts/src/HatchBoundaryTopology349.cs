/*
 * Validates a hatch outer loop and its holes, throwing an INVALID_GEOMETRY DomainException at the
 * first failure. Each loop is either a circle (Center, Radius) or a polygon (Vertices). Validate
 * first checks each polygon loop for repeated consecutive vertices, self-contact and zero area. It
 * then requires each hole to lie strictly inside the outer loop, and finally forbids any pair of
 * holes from touching, overlapping or nesting. The cancel callback is invoked inside every loop so
 * long checks can be aborted.
 */
namespace NanoCAD.Contracts;

/// <summary>Exact candidate-authoritative type-1 loop validation.</summary>
public static class HatchBoundaryTopology349
{
    /// <summary>
    /// Absolute tolerance under which points and segments count as touching.
    /// </summary>
    private const double Epsilon = 1e-9;
    private static DomainException Bad(string message) => new("INVALID_GEOMETRY", message, false);
    /// <summary>
    /// Twice the signed area of triangle abc; its sign tells which side of line ab point c lies on.
    /// </summary>
    private static double Cross(Point2 a, Point2 b, Point2 c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    private static double Distance(Point2 a, Point2 b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
    private static double Segment(Point2 point, Point2 a, Point2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        // Projects onto the segment and clamps to its ends; for a=(0,0), b=(2,0) and point (3,1),
        // t=1.5 clamps to 1, giving distance √2.
        var t = Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / (dx * dx + dy * dy), 0, 1);
        return Distance(point, new Point2(a.X + t * dx, a.Y + t * dy));
    }
    private static bool Crosses(Point2 a, Point2 b, Point2 c, Point2 d)
    {
        // Any endpoint within Epsilon of the other segment counts as crossing, so touching and
        // collinear overlap are rejected too.
        if (Segment(a, c, d) <= Epsilon || Segment(b, c, d) <= Epsilon ||
            Segment(c, a, b) <= Epsilon || Segment(d, a, b) <= Epsilon) return true;
        return Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0;
    }
    private static bool Inside(Point2 point, Point2[] polygon, Action cancel)
    {
        var inside = false;
        for (var index = 0; index < polygon.Length; index++)
        {
            cancel();
            var a = polygon[index]; var b = polygon[(index + 1) % polygon.Length];
            // Points on an edge report outside, which makes containment strict.
            if (Segment(point, a, b) <= Epsilon) return false;
            // Ray cast toward +X; the half-open Y test counts a shared vertex once and skips
            // horizontal edges, so the division never hits a zero denominator.
            if ((a.Y > point.Y) != (b.Y > point.Y) &&
                point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }
    private static double Clearance(Point2 point, Point2[] polygon, Action cancel)
    {
        var distance = double.PositiveInfinity;
        for (var index = 0; index < polygon.Length; index++)
        {
            cancel(); distance = Math.Min(distance, Segment(point, polygon[index], polygon[(index + 1) % polygon.Length]));
        }
        return distance;
    }
    private static void Valid(HatchBoundaryLoop349 loop, Action cancel)
    {
        // Circle loops need no polygon checks, while any other kind must carry Vertices.
        if (loop.Kind == "circle") return;
        var polygon = loop.Vertices!;
        double area = 0;
        var anchor = polygon[0];
        for (var index = 0; index < polygon.Length; index++)
        {
            cancel();
            var a = polygon[index]; var b = polygon[(index + 1) % polygon.Length];
            if (Distance(a, b) <= Epsilon) throw Bad("Boundary polygon contains an indistinguishable/repeated consecutive vertex.");
            // Shoelace sum relative to the first vertex, giving twice the signed area; the unit
            // square sums to 2.
            area += (a.X - anchor.X) * (b.Y - anchor.Y) - (a.Y - anchor.Y) * (b.X - anchor.X);
            for (var other = index + 1; other < polygon.Length; other++)
            {
                cancel();
                // Adjacent edges, including the last-to-first pair, share a vertex and would
                // always register as touching, so they are skipped.
                if (other == index + 1 || index == 0 && other == polygon.Length - 1) continue;
                if (Crosses(a, b, polygon[other], polygon[(other + 1) % polygon.Length])) throw Bad("Boundary polygon crosses or touches itself.");
            }
        }
        if (!double.IsFinite(area) || Math.Abs(area) <= 1e-12) throw Bad("Boundary polygon has zero or nonfinite enclosed area.");
    }
    private static bool PolygonCrosses(Point2[] first, Point2[] second, Action cancel)
    {
        for (var a = 0; a < first.Length; a++)
            for (var b = 0; b < second.Length; b++)
            {
                cancel();
                if (Crosses(first[a], first[(a + 1) % first.Length], second[b], second[(b + 1) % second.Length])) return true;
            }
        return false;
    }
    private static bool Contains(HatchBoundaryLoop349 outer, HatchBoundaryLoop349 hole, Action cancel)
    {
        // A polygon hole needs every vertex strictly inside and no edge contact with the outer
        // loop.
        if (outer.Vertices is { } polygon && hole.Vertices is { } holePolygon)
            return holePolygon.All(point => Inside(point, polygon, cancel)) &&
                !PolygonCrosses(holePolygon, polygon, cancel);
        if (outer.Vertices is { } polygon2)
            return Inside(hole.Center, polygon2, cancel) && Clearance(hole.Center, polygon2, cancel) > hole.Radius + Epsilon;
        if (hole.Vertices is { } holey)
            return holey.All(point => { cancel(); return Distance(point, outer.Center) < outer.Radius - Epsilon; });
        return Distance(outer.Center, hole.Center) + hole.Radius < outer.Radius - Epsilon;
    }
    private static bool Interacts(HatchBoundaryLoop349 first, HatchBoundaryLoop349 second, Action cancel)
    {
        if (first.Vertices is { } a && second.Vertices is { } b)
            return PolygonCrosses(a, b, cancel) || Inside(a[0], b, cancel) || Inside(b[0], a, cancel);
        if (first.Vertices is null && second.Vertices is null)
            return Distance(first.Center, second.Center) <= first.Radius + second.Radius + Epsilon;
        var polygon = first.Vertices ?? second.Vertices!;
        var circle = first.Vertices is null ? first : second;
        // A polygon inside the circle is caught as well, since its edges then lie within the
        // radius.
        return Inside(circle.Center, polygon, cancel) || Clearance(circle.Center, polygon, cancel) <= circle.Radius + Epsilon;
    }
    /// <summary>Validates all candidate-authoritative loops and their topology.</summary>
    public static void Validate(HatchBoundaryLoop349 outer, HatchBoundaryLoop349[] holes, Action cancel)
    {
        Valid(outer, cancel);
        // The outer loop is validated before any hole is compared against it.
        foreach (var hole in holes) { cancel(); Valid(hole, cancel); if (!Contains(outer, hole, cancel)) throw Bad("Every hole must lie strictly inside the outer loop without touching it."); }
        for (var first = 0; first < holes.Length; first++)
            for (var second = first + 1; second < holes.Length; second++)
            {
                cancel();
                if (Interacts(holes[first], holes[second], cancel)) throw Bad("Boundary holes must not touch, overlap or nest.");
            }
    }
}

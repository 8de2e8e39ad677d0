/*
 * Rejects hatch holes that touch, cross or leave the outer boundary, or that touch, overlap or
 * nest with each other, by throwing INVALID_GEOMETRY. Validate checks the outer polygon and
 * serialized size first, then each hole against the boundary, then every pair of holes. The
 * helpers treat contact within 1e-9 as failure, and the optional cancel callback is invoked inside
 * every loop.
 */
namespace NanoCAD.Contracts;

using System;
using System.Linq;

public static class HatchRegionValidation
{
    static DomainException Bad() => new("INVALID_GEOMETRY", "Hatch holes must lie strictly inside the outer boundary, without touching, overlap or nesting.");

    static double Cross(Point2 a, Point2 b, Point2 p)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    static double Distance(Point2 p, Point2 a, Point2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        // The projection parameter is clamped to 0..1, so this is the distance to the nearest
        // point of the segment, ends included; p=(2,1), a=(0,0), b=(1,0) gives t=1 and distance
        // √2.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy), 0d, 1d);
        return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2));
    }

    static bool Inside(Point2 p, Point2[] polygon, Action? cancel = null)
    {
        var inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            cancel?.Invoke();
            var a = polygon[j];
            var b = polygon[i];
            // A point within 1e-9 of any edge counts as outside, so a vertex touching the boundary
            // fails.
            if (Distance(p, a, b) <= 1e-9) return false;
            // Even-odd ray cast: the parity flips for each edge straddling p's Y whose crossing
            // lies right of p.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    static bool Crosses(Point2[] a, Point2[] b, Action? cancel = null)
    {
        for (int i = 0; i < a.Length; i++)
        for (int j = 0; j < b.Length; j++)
        {
            cancel?.Invoke();
            var a1 = a[i]; var a2 = a[(i + 1) % a.Length];
            var b1 = b[j]; var b2 = b[(j + 1) % b.Length];
            // An endpoint lying on the other segment counts as contact, covering touching and
            // collinear overlap.
            if (Distance(a1, b1, b2) <= 1e-9 || Distance(a2, b1, b2) <= 1e-9 ||
                Distance(b1, a1, a2) <= 1e-9 || Distance(b2, a1, a2) <= 1e-9) return true;
            // Strict sign changes on both sides mean the segments properly cross.
            if (Cross(a1, a2, b1) * Cross(a1, a2, b2) < 0 &&
                Cross(b1, b2, a1) * Cross(b1, b2, a2) < 0) return true;
        }
        return false;
    }

    static double Clearance(Point2 p, Point2[] polygon, Action? cancel = null)
        => Enumerable.Range(0, polygon.Length)
            .Min(i =>
            {
                cancel?.Invoke();
                return Distance(p, polygon[i], polygon[(i + 1) % polygon.Length]);
            });

    public static void Validate(Point2[] outer, HatchHole[] holes, Action? cancel = null)
    {
        SimplePolygonValidation.Validate(outer, "boundary", cancel);
        SerializedCapacity357.Check(new { outer, holes }, 8388608L, cancel);
        foreach (var hole in holes)
        {
            if (hole.Vertices is { } vertices)
            {
                SimplePolygonValidation.Validate(vertices, "boundary", cancel);
                // All vertices inside and no edge touching or crossing the boundary keeps the
                // polygon hole strictly within it.
                if (!vertices.All(v => Inside(v, outer, cancel)) || Crosses(vertices, outer, cancel))
                    throw Bad();
                continue;
            }
            var center = hole.Center;
            // Radius 2 with the nearest boundary edge exactly 2 away fails the clearance test as
            // touching.
            if (center is null || !double.IsFinite(center.X) || !double.IsFinite(center.Y) ||
                !double.IsFinite(hole.Radius) || hole.Radius <= 0 ||
                !Inside(center, outer, cancel) || Clearance(center, outer, cancel) <= hole.Radius + 1e-9)
                throw Bad();
        }
        for (int i = 0; i < holes.Length; i++)
        for (int j = i + 1; j < holes.Length; j++)
        {
            cancel?.Invoke();
            var first = holes[i];
            var second = holes[j];
            if (first.Vertices is { } a && second.Vertices is { } b)
            {
                // With no crossing edges, one vertex decides containment, so testing each first
                // vertex rejects nesting either way.
                if (Crosses(a, b, cancel) || Inside(a[0], b, cancel) || Inside(b[0], a, cancel)) throw Bad();
                continue;
            }
            if (first.Vertices is null && second.Vertices is null)
            {
                // Centers are non-null here because the first loop already threw for circular
                // holes without one.
                var c1 = first.Center!; var c2 = second.Center!;
                // Radii 1 and 2 with centers 3 apart give 3 <= 3+1e-9, so touching circles are
                // rejected.
                if (Math.Sqrt(Math.Pow(c1.X - c2.X, 2) + Math.Pow(c1.Y - c2.Y, 2)) <= first.Radius + second.Radius + 1e-9)
                    throw Bad();
                continue;
            }
            var polygon = first.Vertices ?? second.Vertices!;
            var circle = first.Vertices is null ? first : second;
            var center = circle.Center!;
            // The circle's center must lie outside the polygon hole and clear its edges by more
            // than the radius.
            if (Inside(center, polygon, cancel) || Clearance(center, polygon, cancel) <= circle.Radius + 1e-9) throw Bad();
        }
    }
}

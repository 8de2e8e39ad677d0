/*
 * Computes the minimum planar distance, with the two closest points, between a polyline and an
 * arc, a full circle or another polyline. Every routine first rejects points that are not three
 * finite values within ±1e9 with Z of 0, throwing UNSUPPORTED_SPLINE. It then walks each segment,
 * or each segment pair, and calls the caller's check callback on every step. Each step proposes a
 * few candidate point pairs, and the nearest pair seen so far is kept. NATIVE_DISTANCE_MISMATCH is
 * thrown when no finite pair was recorded. Two entity spec records for splines and curve-built
 * solids follow.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public static class FiniteArcDistance
{
    public static (double[] A, double[] B, double Distance) Minimum(double[][] vertices, double[] center,
        double radius, double startAngle, double sweep, Action check)
    {
        // The sweep must be nonzero and strictly less than a full turn, so the arc always has two
        // distinct ends. The start angle is limited to ±2π.
        if (vertices.Length < 2 || vertices.Any(p => !Finite(p)) ||
            !Finite(center) || !double.IsFinite(radius) || radius <= 0 || radius > 1000000000 ||
            !double.IsFinite(startAngle) || Math.Abs(startAngle) > Math.Tau || !double.IsFinite(sweep) ||
            Math.Abs(sweep) <= 0 || Math.Abs(sweep) >= Math.Tau)
            throw new DomainException("UNSUPPORTED_SPLINE",
                "Finite arc distance requires bounded WCS XY/Z0 geometry and a finite nonzero sweep smaller than a full circle.");
        // Both arc ends are candidates against every vertex and every segment, because the closest
        // arc point is often an end.
        var start = At(startAngle);
        var end = At(startAngle + sweep);
        var best = double.PositiveInfinity;
        double[]? pa = null, pb = null;
        for (var index = 1; index < vertices.Length; ++index)
        {
            check();
            var a = vertices[index - 1];
            var b = vertices[index];
            var dx = b[0] - a[0];
            var dy = b[1] - a[1];
            var length2 = dx * dx + dy * dy;
            double[] Line(double t) => [a[0] + t * dx, a[1] + t * dy, 0];
            // Projects q onto the segment and clamps the parameter to 0..1. It divides by length2,
            // so it is only reached after the zero-length check below.
            double[] Closest(double[] q) => Line(Math.Clamp(((q[0] - a[0]) * dx + (q[1] - a[1]) * dy) / length2, 0, 1));
            // Endpoints are tried before the zero-length skip, so a degenerate segment still
            // contributes its single point.
            Endpoint(a);
            Endpoint(b);
            if (length2 == 0) continue;
            Candidate(Closest(start), start);
            Candidate(Closest(end), end);
            // Atan2(dx, -dy) is the angle of the segment's normal. At that angle and its opposite,
            // the arc's tangent is parallel to the segment, which is where an arc point can be
            // nearest the segment's interior. For a segment along +X (dx=1, dy=0) this gives π/2,
            // so the top and bottom of the circle are tried.
            var normal = Math.Atan2(dx, -dy);
            foreach (var candidate in new[] { normal, normal + Math.PI })
                if (Inside(candidate))
                {
                    var q = At(candidate);
                    Candidate(Closest(q), q);
                }
            // Intersects the segment's line with the circle, giving a candidate of about zero
            // distance. For center (0,0), r=5 and a segment from (-10,3) to (10,3): fraction=0.5,
            // foot (0,3), radical=16 and span=sqrt(16/400)=0.2. That gives t=0.3 and t=0.7, the
            // points (-4,3) and (4,3).
            var fraction = ((center[0] - a[0]) * dx + (center[1] - a[1]) * dy) / length2;
            var normalPoint = Line(fraction);
            var ox = normalPoint[0] - center[0];
            var oy = normalPoint[1] - center[1];
            var radical = radius * radius - ox * ox - oy * oy;
            if (radical >= 0)
            {
                var span = Math.Sqrt(radical / length2);
                foreach (var t in new[] { fraction - span, fraction + span })
                    if (t is >= 0 and <= 1)
                    {
                        var q = Line(t);
                        var angle = Math.Atan2(q[1] - center[1], q[0] - center[0]);
                        // The arc point is rebuilt from the angle, so a crossing counts only if it
                        // lies within the sweep.
                        if (Inside(angle)) Candidate(q, At(angle));
                    }
            }
        }
        if (pa is null || pb is null || !double.IsFinite(best)) throw new DomainException("NATIVE_DISTANCE_MISMATCH", "No finite segment-arc distance found.");
        return (pa, pb, best);
        static bool Finite(double[] p) =>
            p.Length == 3 && p.All(v => double.IsFinite(v) && Math.Abs(v) <= 1000000000) && p[2] == 0;
        bool Inside(double angle)
        {
            // Measures how far the angle lies from the start in the sweep's direction. C# % can
            // return a negative value, so it is shifted into [0, 2π). With start 0, sweep -π/2 and
            // angle -π/4, swept is π/4, which is at most π/2, so the angle is inside.
            var swept = (sweep > 0 ? angle - startAngle : startAngle - angle) % Math.Tau;
            if (swept < 0) swept += Math.Tau;
            return swept <= Math.Abs(sweep);
        }
        double[] At(double angle) => [center[0] + radius * Math.Cos(angle), center[1] + radius * Math.Sin(angle), 0];
        void Candidate(double[] p, double[] q)
        {
            var distance = CurveDistanceVerification.Distance(p, q);
            // Stored points are copied with ToArray, so the returned arrays are separate from the
            // inputs.
            if (distance < best) { best = distance; pa = p.ToArray(); pb = q.ToArray(); }
        }
        void Endpoint(double[] p)
        {
            Candidate(p, start); Candidate(p, end);
            var rx = p[0] - center[0];
            var ry = p[1] - center[1];
            // A vertex at the center has no radial direction. Every arc point is then equally far,
            // and the ends are already covered.
            if (rx == 0 && ry == 0) return;
            var angle = Math.Atan2(ry, rx);
            if (Inside(angle)) Candidate(p, At(angle));
        }
    }
}

/// <summary>
/// Segment-to-circle and segment-to-segment distances, using the same candidate-and-best scheme.
/// </summary>
public static class FiniteSegmentDistance
{
    public static (double[] A, double[] B, double Distance) ToCircle(double[][] vertices, double[] center,
        double radius, Action check)
    {
        if (vertices.Length < 2 || vertices.Any(p => p.Length != 3 || p.Any(v => !double.IsFinite(v) ||
                Math.Abs(v) > 1000000000) || p[2] != 0) ||
            center.Length != 3 || center.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1000000000) || center[2] != 0 ||
            !double.IsFinite(radius) || radius <= 0 || radius > 1000000000)
            throw new DomainException("UNSUPPORTED_SPLINE",
                "Segment-circle distance requires bounded WCS XY/Z0 geometry.");
        var best = double.PositiveInfinity;
        double[]? pa = null, pb = null;
        // The circle point nearest p lies along the ray from the center through p. At the center
        // every circle point is equally far, so (center X + radius, center Y) is used.
        void Candidate(double[] p)
        {
            var x = p[0] - center[0];
            var y = p[1] - center[1];
            var length = Math.Sqrt(x * x + y * y);
            var q = length == 0
                ? new[] { center[0] + radius, center[1], 0.0 }
                : new[] { center[0] + radius * (x / length), center[1] + radius * (y / length), 0.0 };
            var distance = CurveDistanceVerification.Distance(p, q);
            if (distance < best) { best = distance; pa = p.ToArray(); pb = q; }
        }
        for (var index = 1; index < vertices.Length; ++index)
        {
            check();
            var a = vertices[index - 1];
            var b = vertices[index];
            var dx = b[0] - a[0];
            var dy = b[1] - a[1];
            double[] At(double t) => [a[0] + t * dx, a[1] + t * dy, 0];
            var length2 = dx * dx + dy * dy;
            Candidate(a);
            Candidate(b);
            if (length2 == 0) continue;
            var fraction = ((center[0] - a[0]) * dx + (center[1] - a[1]) * dy) / length2;
            // The clamped foot of the perpendicular from the center is the segment point nearest
            // the center. That is the nearest point to the circle when the segment stays on one
            // side of it.
            Candidate(At(Math.Clamp(fraction, 0, 1)));
            var p = At(fraction);
            var ox = p[0] - center[0];
            var oy = p[1] - center[1];
            var radical = radius * radius - ox * ox - oy * oy;
            // A negative radical means the infinite line misses the circle, so there are no
            // crossing candidates.
            if (radical < 0) continue;
            var span = Math.Sqrt(radical / length2);
            foreach (var t in new[] { fraction - span, fraction + span })
                if (t is >= 0 and <= 1) Candidate(At(t));
        }
        if (pa is null || pb is null || !double.IsFinite(best)) throw new DomainException("NATIVE_DISTANCE_MISMATCH", "No finite segment-circle distance found.");
        return (pa, pb, best);
    }

    /// <summary>
    /// Compares every segment of first with every segment of second, so the work grows with the
    /// product of the two segment counts. The check callback runs for each pair.
    /// </summary>
    public static (double[] A, double[] B, double Distance) Minimum(double[][] first, double[][] second, Action check)
    {
        static double[] At(double[] a, double[] z, double value) =>
            [a[0] + value * (z[0] - a[0]), a[1] + value * (z[1] - a[1]), 0];
        static double[] Project(double[] p, double[] a, double[] z)
        {
            var dx = z[0] - a[0];
            var dy = z[1] - a[1];
            var length2 = dx * dx + dy * dy;
            var fraction = length2 == 0 ? 0
                : Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / length2, 0, 1);
            return At(a, z, fraction);
        }

        foreach (var points in new[] { first, second })
            if (points.Length < 2 || points.Any(p => p.Length != 3 || p.Any(v => !double.IsFinite(v) ||
                    Math.Abs(v) > 1000000000) || p[2] != 0))
                throw new DomainException("UNSUPPORTED_SPLINE",
                    "Exact segment distance requires bounded WCS XY/Z0 points within +/-1e9.");
        var best = double.PositiveInfinity;
        double[]? pa = null,
            pb = null;
        void Candidate(double[] a, double[] z)
        {
            var distance = CurveDistanceVerification.Distance(a, z);
            if (distance < best)
            {
                best = distance;
                pa = a.ToArray();
                pb = z.ToArray();
            }
        }

        for (var p = 1; p < first.Length; ++p)
        for (var q = 1; q < second.Length; ++q)
        {
            check();
            var a = first[p - 1];
            var b = first[p];
            var c = second[q - 1];
            var d = second[q];
            // When two segments do not cross, their closest pair always includes an endpoint of
            // one segment projected onto the other. These four projections cover that case.
            Candidate(a, Project(a, c, d));
            Candidate(b, Project(b, c, d));
            Candidate(Project(c, a, b), c);
            Candidate(Project(d, a, b), d);
            var r = b[0] - a[0];
            var s = b[1] - a[1];
            var t = d[0] - c[0];
            var u = d[1] - c[1];
            var v = c[0] - a[0];
            var w = c[1] - a[1];
            // den is the cross product of the two directions, and zero means the segments are
            // parallel or degenerate. Cramer's rule solves a + alpha(b - a) = c + beta(d - c). For
            // a=(0,0), b=(2,0), c=(1,-1) and d=(1,1): den=4, alpha=0.5 and beta=0.5, both giving
            // (1,0) at distance 0.
            var den = r * u - s * t;
            if (den == 0) continue;
            var alpha = (v * u - w * t) / den;
            var beta = (v * s - w * r) / den;
            if (alpha >= 0 && alpha <= 1 && beta >= 0 && beta <= 1)
                Candidate(At(a, b, alpha), At(c, d, beta));
        }

        if (pa is null || pb is null || !double.IsFinite(best))
            throw new DomainException("NATIVE_DISTANCE_MISMATCH",
                "No finite segment distance was found.");
        return (pa, pb, best);
    }
}

/// <summary>
/// Describes a spline built from fit points with a tolerance and end tangents, passing "Spline" as
/// the base entity kind.
/// </summary>
public sealed record FitSplineSpec408(
        Point2[] FitPoints,
        double FitTolerance,
        Point2 StartTangent,
        Point2 EndTangent,
        string LayerName)
    : EntitySpec("Spline", LayerName)
{
    public string Construction => "fit_points";
    /// <summary>
    /// Construction always reports "fit_points", and the degree is fixed at 3.
    /// </summary>
    public const int NativeDegree = 3;
}

/// <summary>
/// Describes a solid built from profile, path and guide references, passing "Solid3d" as the base
/// entity kind.
/// </summary>
public sealed record CurveSolidSpec(
        string Kind,
        string[] Profiles,
        string PathHandle,
        string[] Guides,
        Point3 BasePoint,
        bool Align,
        bool Bank,
        double Twist,
        double Scale,
        bool Ruled,
        string LayerName)
    : EntitySpec("Solid3d", LayerName)
{
    /// <summary>
    /// Closed and NormalOption are optional, and each is left out of the JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Closed { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? NormalOption { get; init; }
}

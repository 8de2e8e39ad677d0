/*
 * Measures the volume, centroid and axis-aligned bounds of a sketch profile revolved by a partial
 * angle about an axis. The full-revolution result from DrawingRevolutionGeometry is the starting
 * point, and a 2π angle returns it unchanged. Otherwise the curves are moved into a frame whose x
 * runs along the axis and whose y is the distance from it. The first and second area moments about
 * the axis then give the centroid radius. Volume scales linearly with the angle, and bounds come
 * from a span function that projects the profile onto a direction.
 */
namespace NanoCAD.Contracts;

public static class DrawingPartialRevolution {
    /// <summary>
    /// The angle is in radians, limited to 0.1° through 360° (π/1800 to 2π).
    /// </summary>
    public static RevolutionOracle Measure(SketchConstraintCurve[] curves, SketchConstraintCurve axis, double angle) {
        if (!double.IsFinite(angle) || angle < Math.PI / 1800 || angle > Math.PI * 2)
            throw new DomainException("INVALID_REVOLUTION_PROFILE", "Revolution angle must be0.1..360 degrees.", false);
        RevolutionOracle full = DrawingRevolutionGeometry.Measure(curves, axis);
        if (angle == Math.PI * 2) return full;
        Point2 start = axis.Start!;
        // The unit axis direction is (ux, uy), running from axis.Start toward axis.End.
        double length = DrawingProfileGeometry.Distance(start, axis.End!), ux = (axis.End!.X - start.X) / length, uy = (axis.End.Y - start.Y) / length;
        // L translates a point to axis.Start and rotates it into the axis frame. With an axis from
        // (0,0) to (0,2), ux=0 and uy=1, so the point (-3,1) becomes (1,3).
        Point2 L(Point2 p) => new((p.X - start.X) * ux + (p.Y - start.Y) * uy, -(p.X - start.X) * uy + (p.Y - start.Y) * ux);
        // Only the point fields are mapped. Radius is left alone because a rigid move preserves
        // lengths.
        SketchConstraintCurve N(SketchConstraintCurve c) { var r = c with { Start = c.Start == null ? null : L(c.Start), End = c.End == null ? null : L(c.End), Center = c.Center == null ? null : L(c.Center) }; return r; }
        var local = curves.Select(N).ToArray();
        double moment, squaredMoment;
        Func<double, double, (double Min, double Max)> span;
        // For a lone circle, the first moment is area·cy. The second moment is area·(cy² + r²/4),
        // from the parallel-axis rule. With r=1 and cy=3 the centroid radius is 9.25/3 ≈ 3.083.
        if (local.Length == 1 && local[0].Kind == "circle") {
            var c = local[0];
            double area = Math.PI * c.Radius * c.Radius;
            moment = area * c.Center!.Y;
            squaredMoment = area * (c.Center.Y * c.Center.Y + c.Radius * c.Radius / 4);
            // The projection of a circle onto (a,b) is the centre's projection ± r·|(a,b)|.
            span = (a, b) => { double center = a * c.Center.X + b * c.Center.Y, r = c.Radius * Math.Sqrt(a * a + b * b); return (center - r, center + r); };
        } else {
            var edges = DrawingArcContours.Order(local);
            // Each edge forms a triangle with the point (sectorOriginX, 0). Shifting along x
            // leaves every y unchanged, so the moments about the axis are unaffected.
            moment = 0; squaredMoment = 0; double sectorOriginX = edges[0].Start.X;
            foreach (var e in edges) {
                Point2 a = new(e.Start.X - sectorOriginX, e.Start.Y), b = new(e.End.X - sectorOriginX, e.End.Y);
                double cross = a.X * b.Y - b.X * a.Y;
                // Triangle area cross/2 times centroid height (ya+yb)/3 gives this term, since the
                // third vertex has y=0.
                moment += (a.Y + b.Y) * cross / 6;
                squaredMoment += (a.Y * a.Y + a.Y * b.Y + b.Y * b.Y) * cross / 12;
                var c = e.Curve;
                // An arc adds the circular segment between its chord and the arc, of area
                // r²(θ−sinθ)/2.
                if (c.Kind == "arc") {
                    double sweep = e.Sweep, midpoint = sweep / 2.0, radius = c.Radius;
                    double radial = Math.Atan2(e.Start.Y - c.Center!.Y, e.Start.X - c.Center.X) + midpoint;
                    // For a sweep under 0.01, a series replaces θ−sinθ to avoid cancellation
                    // between nearly equal terms.
                    double segment = Math.Abs(sweep) < 0.01 ? sweep * sweep * sweep * (1 / 6.0 - sweep * sweep / 120 + Math.Pow(sweep, 4) / 5040.0) : sweep - Math.Sin(sweep);
                    // sx is the segment's first moment about the circle centre, directed along the
                    // arc's midpoint radius.
                    double sectorArea = radius * radius * segment / 2, sx = (2 * radius * radius * radius / 3) * Math.Pow(Math.Sin(midpoint), 3) * Math.Sin(radial);
                    double cosine, cosineSquared;
                    // The series forms again guard against cancellation at tiny sweeps.
                    if (Math.Abs(sweep) < 0.01) {
                        double squared = sweep * sweep; double cubed = sweep * squared;
                        cosine = cubed * (1.0 / 12 - squared / 60 + Math.Pow(sweep, 4) / 630);
                        cosineSquared = cubed * squared * (1.0 / 240 - squared / 2016 + Math.Pow(sweep, 4) / 34560);
                    } else {
                        cosine = (sweep + Math.Sin(sweep)) / 8 - Math.Sin(sweep) * Math.Pow(Math.Cos(midpoint), 2) / 4;
                        cosineSquared = (sweep - Math.Sin(sweep)) / 8 - Math.Sin(sweep) * Math.Pow(Math.Sin(midpoint), 2) / 12;
                    }
                    double squaredSlice = Math.Pow(radius, 4) * (cosine * Math.Pow(Math.Sin(radial), 2) + cosineSquared * Math.Pow(Math.Cos(radial), 2));
                    moment += sectorArea * c.Center.Y + sx;
                    // The parallel-axis shift from the circle centre to the axis adds the cy² and
                    // 2·cy·sx terms.
                    squaredMoment += sectorArea * c.Center.Y * c.Center.Y + 2 * c.Center.Y * sx + squaredSlice;
                }
            }
            // Extremes along (a,b) occur at edge endpoints or at the arc points facing ±(a,b).
            // Those points count only when OnArc accepts them.
            span = (a, b) => {
                var values = new List<double>();
                foreach (var e in edges) {
                    values.Add(a * e.Start.X + b * e.Start.Y); values.Add(a * e.End.X + b * e.End.Y);
                    if (e.Curve.Kind != "arc") continue;
                    double theta = Math.Atan2(b, a);
                    foreach (double candidate in new[] { theta, theta + Math.PI }) {
                        var p = new Point2(e.Curve.Center!.X + e.Curve.Radius * Math.Cos(candidate), e.Curve.Center.Y + e.Curve.Radius * Math.Sin(candidate));
                        if (DrawingArcContours.OnArc(e.Curve, p)) values.Add(a * p.X + b * p.Y);
                    }
                }
                return (values.Min(), values.Max());
            };
        }
        // A near-zero first moment would make the centroid-radius division meaningless.
        if (!double.IsFinite(moment) || !double.IsFinite(squaredMoment) || Math.Abs(moment) <= 1e-12)
            throw new DomainException("INVALID_REVOLUTION_PROFILE", "Sector moments are unavailable.", false);
        // half and third are the averages of cos φ and sin φ over the swept angle. At α=π they
        // equal 0 and 2/π.
        double centroidRadius = squaredMoment / moment, half = Math.Sin(angle) / angle, third = 2 * Math.Pow(Math.Sin(angle / 2), 2) / angle;
        var centroid = new Point3(full.Centroid.X - uy * centroidRadius * half, full.Centroid.Y + ux * centroidRadius * half, centroidRadius * third);
        // Over a sweep from 0 to α, cos φ covers [sweepCosine, 1] and sin φ covers [endSine,
        // sine]. Each coordinate is linear in these values, so evaluating the ends of each range
        // bounds every point.
        double sweepCosine = angle >= Math.PI ? -1 : Math.Cos(angle), endCosine = 1, endSine = angle <= Math.PI ? 0 : angle >= 3 * Math.PI / 2 ? -1 : Math.Sin(angle), sine = angle >= Math.PI / 2 ? 1 : Math.Sin(angle);
        var xa = span(ux, -uy * sweepCosine); var xb = span(ux, -uy * endCosine);
        var ya = span(uy, ux * sweepCosine); var yb = span(uy, ux * endCosine);
        var za = span(0, endSine); var zb = span(0, sine);
        // The volume is proportional to the angle, so α=π/2 gives a quarter of the full volume.
        var bounds = new RevolutionOracle(full.Volume * angle / (Math.PI * 2), centroid,
            new Point3(start.X + Math.Min(xa.Min, xb.Min), start.Y + Math.Min(ya.Min, yb.Min), Math.Min(za.Min, zb.Min)),
            new Point3(start.X + Math.Max(xa.Max, xb.Max), start.Y + Math.Max(ya.Max, yb.Max), Math.Max(za.Max, zb.Max)));
        if (!new[] { bounds.Volume, centroid.X, centroid.Y, centroid.Z, bounds.Min.X, bounds.Min.Y, bounds.Min.Z, bounds.Max.X, bounds.Max.Y, bounds.Max.Z }.All(double.IsFinite))
            throw new DomainException("INVALID_REVOLUTION_PROFILE", "Sector metrics must be finite.", false);
        return bounds;
    }

    /// <summary>
    /// Raises the same INVALID_REVOLUTION_PROFILE error that Measure uses.
    /// </summary>
    internal static void Require(bool ok, string message) {
        if (!ok)
            throw new DomainException("INVALID_REVOLUTION_PROFILE", message, false);
    }
}

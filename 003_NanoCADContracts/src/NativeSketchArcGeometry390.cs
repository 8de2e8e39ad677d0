/*
 * Builds a three-point arc on a sketch plane and rejects any input that cannot form one. The three
 * world points are projected to plane coordinates, the circle through them is solved, and the arc
 * is stored counterclockwise between its outer points. Each failed check throws an
 * INVALID_ARGUMENT DomainException carrying the caller's path.
 */
namespace NanoCAD.Contracts;

public static class NativeSketchArcGeometry390
{
    public static SketchConstraintCurve Curve(Point3[] points, SketchPlaneSpec plane, string path)
    {
        void Require(bool ok, string message) { if (!ok) throw new DomainException("INVALID_ARGUMENT", message, false, new { path }); }
        Require(points.Length == 3, "Arc uses ordered start, through and end WCS points.");
        Point2 a = DrawingWorkplane.Local(plane, points[0]), b = DrawingWorkplane.Local(plane, points[1]), c = DrawingWorkplane.Local(plane, points[2]);
        // Vectors from a to b and a to c, their squared lengths, and their 2D cross product; a
        // zero cross means the points are collinear.
        double abx = b.X - a.X, aby = b.Y - a.Y, acx = c.X - a.X, acy = c.Y - a.Y;
        double ab = abx * abx + aby * aby, ac = acx * acx + acy * acy;
        double cross = abx * acy - aby * acx;
        Require(double.IsFinite(cross) && cross != 0 && DrawingProfileGeometry.Distance(a, b) > 1e-7 && DrawingProfileGeometry.Distance(b, c) > 1e-7 && DrawingProfileGeometry.Distance(a, c) > 1e-7, "Arc needs three distinct noncollinear points.");
        // Circumcenter offset from a. For a=(0,0), b=(1,1), c=(2,0): ab=2, ac=4, cross=-2, so ux=1
        // and uy=0, giving center (1,0) and radius 1.
        double ux = (ab * acy - ac * aby) / (2 * cross), uy = (abx * ac - acx * ab) / (2 * cross);
        Point2 center = new(a.X + ux, a.Y + uy);
        double radius = Math.Sqrt(ux * ux + uy * uy);
        Require(new[] { center.X, center.Y, radius }.All(double.IsFinite) && radius >= .001 && radius <= 1_000_000, "Arc needs a finite radius in the existing sketch range0.001..1000000 millimeters.");
        // A positive cross means a→b→c turns counterclockwise. Otherwise start and end swap so the
        // sweep is always measured counterclockwise; in the example, start=(2,0) and end=(0,0).
        Point2 start = (cross > 0 ? a : c), end = (cross > 0 ? c : a);
        double sweep = Math.Atan2(end.Y - center.Y, end.X - center.X) - Math.Atan2(start.Y - center.Y, start.X - center.X);
        // Atan2 differences fall in (-2π, 2π]. A nonpositive difference wraps up by a full turn,
        // so a zero sweep becomes 2π and is rejected below; the example gives π-0=π.
        if (sweep <= 0) sweep += Math.PI * 2;
        var curve = new SketchConstraintCurve("three_point_arc", "arc", start, end, center, radius, sweep);
        Require(sweep >= 1e-6 && sweep <= Math.PI * 2 - 1e-6, "Arc needs a finite nonzero sweep; use Circle for a full turn.");
        DrawingArcContours.ValidateArc(curve);
        Require(DrawingArcContours.OnArc(curve, b, true), "Arc through point must lie inside its requested circular sweep.");
        return curve;
    }
}

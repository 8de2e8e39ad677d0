// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// A drawing view's geometry: the edges of its source parts projected orthographically through the view's
// direction onto its sheet plane, at its origin and scale (sheet length = model length * Scale / DScale).
// The view direction is taken from the root view's projection plane (DirU, DirV across, Normal toward the
// viewer of the front view), with the side outlines of cylindrical faces. Edges seen end-on are left out (circles seen obliquely become ellipses), coincident
// primitives are kept once; each primitive's view marker is its position + 1 and it remembers the body
// marker of the edge it shows.
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    internal static class ViewProjection
    {
        internal sealed record Element(EntityGeometry Geometry, long Source);

        /// <summary>The view's sheet axes in model space (x across, y up, w toward the viewer).</summary>
        static (Vector3d X, Vector3d Y, Vector3d W) Axes(DrawingView view)
        {
            var frame = (view.RootViewID.GetObject() as DrawingView ?? view).ProjPlane ?? new Plane3d();
            Vector3d u = frame.DirU, v = frame.DirV, n = frame.Normal;
            var (w, up) = view.DirectionType switch
            {
                DrawingView.ViewDirectionType.Back => (-n, v),
                DrawingView.ViewDirectionType.Top or DrawingView.ViewDirectionType.TopDown => (v, -n),
                DrawingView.ViewDirectionType.Bottom or DrawingView.ViewDirectionType.BottomUp => (-v, n),
                DrawingView.ViewDirectionType.Left or DrawingView.ViewDirectionType.LeftSide => (-u, v),
                DrawingView.ViewDirectionType.Right or DrawingView.ViewDirectionType.RightSide => (u, v),
                // the iso names as the bridge uses them (DrawingViewWriter.Projection)
                DrawingView.ViewDirectionType.IsoTopLeft or DrawingView.ViewDirectionType.IsometricLeftTop or DrawingView.ViewDirectionType.IsoRightBack => (n - u + v, v),
                DrawingView.ViewDirectionType.IsoTopRight or DrawingView.ViewDirectionType.IsometricRightTop or DrawingView.ViewDirectionType.IsoRightFront => (n + u + v, v),
                DrawingView.ViewDirectionType.IsoBottomLeft or DrawingView.ViewDirectionType.IsometricLeftBottom or DrawingView.ViewDirectionType.IsoLeftFront => (n - u - v, v),
                DrawingView.ViewDirectionType.IsoBottomRight or DrawingView.ViewDirectionType.IsometricRightBottom or DrawingView.ViewDirectionType.IsoLeftBack => (n + u - v, v),
                _ => (n, v), // Front, kViewFront, FrontLeftBottom (the front the bridge makes)
            };
            w = w.GetNormal(); var x = up.CrossProduct(w).GetNormal(); return (x, w.CrossProduct(x), w);
        }

        /// <summary>The view's projected primitives in sheet coordinates, in the order of its sources' edges.</summary>
        internal static List<Element> Elements(DrawingView view)
        {
            var (ax, ay, aw) = Axes(view);
            var sheet = view.ViewPlane ?? new Plane3d(); var from = (view.RootViewID.GetObject() as DrawingView ?? view).ProjPlane?.Origin ?? Point3d.Origin;
            double dscale = view.DbEntity.DScale, scale = view.DbEntity.Scale;
            double k = (double.IsFinite(scale) && scale > 0 ? scale : 1) / (double.IsFinite(dscale) && dscale > 0 ? dscale : 1);
            Point3d P(Point3d p) { var d = p - from; return sheet.Origin + sheet.DirU * (d.DotProduct(ax) * k) + sheet.DirV * (d.DotProduct(ay) * k); }
            Vector3d D(Vector3d d) => sheet.DirU * d.DotProduct(ax) + sheet.DirV * d.DotProduct(ay);
            var list = new List<Element>();
            void Add(Curve3d c, long source)
            {
                if (c is LineSeg3d l && (l.EndPoint - l.StartPoint).Length < 1e-9) return;
                if (list.Any(e => Same(e.Geometry.AsCurve(), c))) return;
                list.Add(new Element(new EntityGeometry(c) { GSMarker = list.Count + 1 }, source));
            }
            foreach (var body in view.objects.Select(o => o.GetObject()).OfType<Mc3dSolid>().Select(s => s.GetSolidBody()).Where(b => b != null))
            {
                foreach (var m in body.GetEdges())
                {
                    var c = body.Geometry(m)?.AsCurve();
                    if (c is LineSeg3d line) Add(new LineSeg3d(P(line.StartPoint), P(line.EndPoint)), m);
                    else if (c is CircArc3d arc)
                    {
                        var nz = arc.Normal.DotProduct(aw);
                        if (Math.Abs(Math.Abs(nz) - 1) < 1e-9)
                            Add(new CircArc3d(P(arc.Center), nz > 0 ? sheet.Normal : -sheet.Normal, D(arc.RefVector), arc.Radius * k, arc.StartAng, arc.EndAng), m);
                        else if (Math.Abs(nz) < 1e-9)
                        {
                            // seen edge-on: the segment between the extreme points of the arc along the sheet
                            var e = arc.Normal.CrossProduct(aw).GetNormal();
                            var t = new[] { arc.StartPoint, arc.EndPoint, arc.Center + e * arc.Radius, arc.Center - e * arc.Radius }.Where(p => OnArc(arc, p)).Select(p => (p - arc.Center).DotProduct(e)).ToList();
                            Add(new LineSeg3d(P(arc.Center + e * t.Min()), P(arc.Center + e * t.Max())), m);
                        }
                        else
                        {
                            // seen obliquely: an ellipse, its major axis the arc's direction across the view, its minor one shortened by |n.w|
                            var major = arc.Normal.CrossProduct(aw).GetNormal(); var minor = arc.Normal.CrossProduct(major); var q = arc.StartPoint - arc.Center;
                            var start = Math.Atan2(q.DotProduct(minor), q.DotProduct(major));
                            Add(new EllipArc3d(P(arc.Center), D(major), D(minor).GetNormal(), arc.Radius * k, arc.Radius * Math.Abs(nz) * k, start, start + arc.EndAng - arc.StartAng), m);
                        }
                    }
                }
                // the outline of a cylindrical face seen from its side: its two generators at the radius across the view,
                // where the face (bounded by its edge arcs) reaches them
                foreach (var m in body.GetFaces())
                    if (body.Geometry(m)?.CylinderSurf is { Height: > 0 } cy && Math.Abs(cy.Axis.GetNormal().DotProduct(aw)) < 1e-9)
                    {
                        var axis = cy.Axis.GetNormal(); var e = axis.CrossProduct(aw).GetNormal() * cy.Radius;
                        foreach (var p in new[] { cy.Origin + e, cy.Origin - e })
                            if (body.GetEdges().Select(x => body.Geometry(x)?.AsCurve()).OfType<CircArc3d>().Any(a => Math.Abs(a.Radius - cy.Radius) < 1e-9 && (a.Center - cy.Origin).Length < 1e-9 && OnArc(a, p)))
                                Add(new LineSeg3d(P(p), P(p + axis * cy.Height)), m);
                    }
            }
            return list;
        }

        static bool OnArc(CircArc3d arc, Point3d p)
        {
            var q = p - arc.Center; var y = arc.Normal.CrossProduct(arc.RefVector);
            var a = Math.Atan2(q.DotProduct(y), q.DotProduct(arc.RefVector)) - arc.StartAng; a -= Math.Floor(a / (2 * Math.PI)) * 2 * Math.PI;
            return arc.IsClosed() || a <= Math.Abs(arc.EndAng - arc.StartAng) + 1e-12 || a >= 2 * Math.PI - 1e-12;
        }

        static bool Same(Curve3d a, Curve3d b) => (a, b) switch
        {
            (LineSeg3d p, LineSeg3d q) => (Near(p.StartPoint, q.StartPoint) && Near(p.EndPoint, q.EndPoint)) || (Near(p.StartPoint, q.EndPoint) && Near(p.EndPoint, q.StartPoint)),
            (EllipArc3d p, EllipArc3d q) => Near(p.Center, q.Center) && Near(p.StartPoint, q.StartPoint) && Near(p.EndPoint, q.EndPoint) && Math.Abs(p.MajorRadius - q.MajorRadius) < 1e-9 && Math.Abs(p.MinorRadius - q.MinorRadius) < 1e-9 && p.IsClosed() == q.IsClosed(),
            (CircArc3d p, CircArc3d q) => Near(p.Center, q.Center) && Math.Abs(p.Radius - q.Radius) < 1e-9 && (p.IsClosed() && q.IsClosed()
                || (Near(p.StartPoint, q.StartPoint) && Near(p.EndPoint, q.EndPoint)) || (Near(p.StartPoint, q.EndPoint) && Near(p.EndPoint, q.StartPoint))),
            _ => false,
        };
        static bool Near(Point3d a, Point3d b) => (a - b).Length < 1e-9;

        /// <summary>The primitive of the view with the marker, or null.</summary>
        internal static Element At(DrawingView view, int marker) => marker > 0 ? Elements(view).ElementAtOrDefault(marker - 1) : null;

        /// <summary>The parameter of a point on a primitive (a line's fraction from its start, an arc's angle), or NaN when it is not on it.</summary>
        internal static double Parameter(Curve3d curve, Point3d p, double seed = double.NaN)
        {
            if (curve is LineSeg3d l)
            {
                var d = l.EndPoint - l.StartPoint; var t = (p - l.StartPoint).DotProduct(d) / d.DotProduct(d);
                return t >= -1e-9 && t <= 1 + 1e-9 && (l.StartPoint + d * t - p).Length <= 1e-7 ? t : double.NaN;
            }
            if (curve is CircArc3d a)
            {
                if (double.IsFinite(seed) && (a.EvalPoint(seed, 0, out _) - p).Length <= 1e-7) return seed;
                var q = p - a.Center; var y = a.Normal.CrossProduct(a.RefVector);
                if (Math.Abs(q.DotProduct(a.Normal)) > 1e-7 || Math.Abs(q.Length - a.Radius) > 1e-7) return double.NaN;
                var angle = Math.Atan2(q.DotProduct(y), q.DotProduct(a.RefVector)); double lo = Math.Min(a.StartAng, a.EndAng);
                angle = lo + (angle - lo) - Math.Floor((angle - lo) / (2 * Math.PI)) * 2 * Math.PI;
                if (!a.IsClosed() && angle > Math.Max(a.StartAng, a.EndAng) + 1e-9 && angle - 2 * Math.PI < lo - 1e-9) return double.NaN;
                return (a.EvalPoint(angle, 0, out _) - p).Length <= 1e-7 ? angle : double.NaN;
            }
            return double.NaN;
        }
    }
}

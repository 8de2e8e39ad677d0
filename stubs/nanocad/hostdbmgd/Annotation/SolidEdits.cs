// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
// Direct body edits on the plain solid: a box is re-read as a prism along any of its three axes, so an edit
// on edges or faces parallel to that axis becomes a change of the prism's profile (a rounded, cut or moved
// corner); a rounded corner is kept as a run of profile segments on one circular arc. Shells, separation
// and sections of combined bodies follow from the same plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    internal partial class SolidBody
    {
        /// <summary>Runs of loop 0's segments (first segment, segment count) lying on one circular arc (centre, radius in the profile).</summary>
        internal List<(int Start, int Count, Point2d C, double R)> Arcs = new();
        /// <summary>Keeps what a plain copy leaves out: the arc runs and the exact figures of a combined body.</summary>
        internal SolidBody Keep(SolidBody from) { Arcs = from.Arcs.ToList(); if (from.cached) { cache = from.cache; cached = true; } return this; }
        internal void MoveFigures(Matrix3d m) { if (cached) cache = (cache.vol * Math.Abs(m.Determinant), cache.c.TransformBy(m)); }
        /// <summary>Area between the arcs and their chords (each chord's turn t about the centre: r^2/2 (t - sin t)): added where the arc turns the loop's way, taken away elsewhere.</summary>
        double ArcExcess => Loops.Count == 0 ? 0 : Arcs.Sum(a => { var l = Loops[0]; var phi = Angle2(l[a.Start] - a.C, l[(a.Start + 1) % l.Count] - a.C); return Math.Sign(Area(l)) * a.Count * a.R * a.R / 2 * (phi - Math.Sin(phi)); });
        static double Angle2(Vector2d u, Vector2d v) => Math.Atan2(u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y);
        internal bool IsBox => Kind == K.Prism && Loops.Count == 1 && Loops[0].Count == 4 && CircleR <= 0 && TopScale == 1 && Arcs.Count == 0 && H > 0
            && Enumerable.Range(0, 4).All(i => { var d = Loops[0][(i + 1) % 4] - Loops[0][i]; return Math.Abs(d.X) < 1e-9 || Math.Abs(d.Y) < 1e-9; });
        (double x0, double x1, double y0, double y1) Rect2 => (Loops[0].Min(p => p.X), Loops[0].Max(p => p.X), Loops[0].Min(p => p.Y), Loops[0].Max(p => p.Y));
        static List<Point2d> RectLoop(double u0, double u1, double v0, double v1) => new() { new(u0, v0), new(u1, v0), new(u1, v1), new(u0, v1) };
        /// <summary>The same body as a straight prism whose axis is parallel to <paramref name="dir"/> (world), or null.</summary>
        internal SolidBody AlongAxis(Vector3d dir)
        {
            if (Kind != K.Prism || CircleR > 0 || TopScale != 1 || dir.Length < 1e-12) return null;
            var axis = Vector3d.ZAxis.TransformBy(M); if (axis.IsParallelTo(dir, new Tolerance(1e-9, 1e-9))) return this;
            if (!IsBox) return null; var d = dir.TransformBy(M.Inverse()).GetNormal(); var (x0, x1, y0, y1) = Rect2;
            if (Math.Abs(Math.Abs(d.X) - 1) < 1e-9) return new SolidBody { Kind = K.Prism, Loops = new() { RectLoop(y0, y1, 0, H) }, H = x1 - x0, M = M * new Matrix3d(new[] { 0, 0, 1, x0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1.0 }) };
            if (Math.Abs(Math.Abs(d.Y) - 1) < 1e-9) return new SolidBody { Kind = K.Prism, Loops = new() { RectLoop(0, H, x0, x1) }, H = y1 - y0, M = M * new Matrix3d(new[] { 0, 1, 0, 0, 0, 0, 1, y0, 1, 0, 0, 0, 0, 0, 0, 1.0 }) };
            return null;
        }
        internal Point2d Local2(Point3d w) { var p = w.TransformBy(M.Inverse()); return new Point2d(p.X, p.Y); }
        internal double LocalZ(Point3d w) => w.TransformBy(M.Inverse()).Z;
        internal int Vertex(Point2d v) { var l = Loops[0]; for (int i = 0; i < l.Count; i++) if (l[i].GetDistanceTo(v) < 1e-6 && !Arcs.Any(a => i > a.Start && i < a.Start + a.Count)) return i; return -1; }
        /// <summary>Replaces vertex <paramref name="k"/> of loop 0 by <paramref name="pts"/>; later arc runs move along.</summary>
        internal void ReplaceVertex(int k, List<Point2d> pts)
        {
            Loops[0].RemoveAt(k); Loops[0].InsertRange(k, pts);
            Arcs = Arcs.Select(a => a.Start >= k ? (a.Start + pts.Count - 1, a.Count, a.C, a.R) : a).ToList();
        }
        internal Vector3d AxisW => Vector3d.ZAxis.TransformBy(M);
        /// <summary>A box of local bounds in this body's frame.</summary>
        internal SolidBody LocalBox(double x0, double x1, double y0, double y1, double z0, double z1) => new() { Kind = K.Prism, Loops = new() { RectLoop(x0, x1, y0, y1) }, H = z1 - z0, M = M * Matrix3d.Displacement(new Vector3d(0, 0, z0)) };
        /// <summary>Faces of a straight prism whose loop 0 has arc runs: each run is one cylindrical side face and one arc edge on each cap.</summary>
        List<(bool planar, List<List<Point3d>> loops, List<List<Curve3d>> edges)> ArcPrismFaces()
        {
            var r = new List<(bool planar, List<List<Point3d>> loops, List<List<Curve3d>> edges)>();
            Point3d W(Point2d p, double z) => new Point3d(p.X, p.Y, z).TransformBy(M);
            var l = Loops[0]; var axis = (W(Point2d.Origin, 1) - W(Point2d.Origin, 0)).GetNormal(); var scale = (W(new Point2d(1, 0), 0) - W(Point2d.Origin, 0)).Length;
            // pieces of loop 0: (first vertex, last vertex, arc index or -1)
            var pieces = new List<(int a, int b, int arc)>();
            for (int i = 0; i < l.Count;) { int k = Arcs.FindIndex(x => x.Start == i); if (k >= 0) { pieces.Add((i, (i + Arcs[k].Count) % l.Count, k)); i += Arcs[k].Count; } else { pieces.Add((i, (i + 1) % l.Count, -1)); i++; } }
            Curve3d Edge((int a, int b, int arc) p, double z)
            {
                if (p.arc < 0) return new LineSegment3d(W(l[p.a], z), W(l[p.b], z));
                var c = W(Arcs[p.arc].C, z); var u = W(l[p.a], z) - c; var v = W(l[p.b], z) - c; var n = u.CrossProduct(W(l[p.a + 1], z) - c).DotProduct(axis) >= 0 ? axis : -axis;
                var t = Math.Atan2(u.CrossProduct(v).DotProduct(n), u.DotProduct(v)); return new CircularArc3d(c, n, u, Arcs[p.arc].R * scale, 0, t < 0 ? t + 2 * Math.PI : t);
            }
            var caps = new[] { 0.0, H }.Select(z => pieces.Select(p => Edge(p, z)).ToList()).ToList();
            for (int s = 0; s < 2; s++)
            {
                double z = s == 0 ? 0 : H; var loops = Loops.Select(x => x.Select(p => W(p, z)).ToList()).ToList();
                var edges = new List<List<Curve3d>> { caps[s] }; edges.AddRange(Loops.Skip(1).Select(x => Segs(x.Select(p => W(p, z)).ToList()).ToList())); r.Add((true, loops, edges));
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i]; var quad = new List<Point3d> { W(l[p.a], 0), W(l[p.b], 0), W(l[p.b], H), W(l[p.a], H) };
                if (p.arc < 0) r.Add((true, new() { quad }, new() { Segs(quad).ToList() }));
                else r.Add((false, new(), new() { new() { caps[0][i], new LineSegment3d(quad[1], quad[2]), caps[1][i], new LineSegment3d(quad[3], quad[0]) } }));
            }
            foreach (var h in Loops.Skip(1)) for (int i = 0; i < h.Count; i++)
                {
                    var quad = new List<Point3d> { W(h[i], 0), W(h[(i + 1) % h.Count], 0), W(h[(i + 1) % h.Count], H), W(h[i], H) };
                    r.Add((true, new() { quad }, new() { Segs(quad).ToList() }));
                }
            return r;
        }
        /// <summary>Cylinder carrying a curved face whose edges are coaxial circular arcs of one radius; its area is radius x swept angle x length.</summary>
        internal static Cylinder CylinderOf(List<List<Curve3d>> edges, out double area)
        {
            area = 0; var arcs = edges.SelectMany(e => e).OfType<CircularArc3d>().ToList(); if (arcs.Count < 2) return null;
            var a = arcs[0]; var axis = a.Normal; var far = arcs.OrderByDescending(x => (x.Center - a.Center).Length).First(); var h = far.Center - a.Center;
            if (h.Length < 1e-12 || !h.IsParallelTo(axis, new Tolerance(1e-9, 1e-9)) || arcs.Any(x => Math.Abs(x.Radius - a.Radius) > 1e-9 * Math.Max(1, a.Radius) || !x.Normal.IsParallelTo(axis, new Tolerance(1e-9, 1e-9)))) return null;
            area = a.Radius * (a.EndAngle - a.StartAngle) * h.Length; return new Cylinder(a.Radius, a.Center, h);
        }
        /// <summary>The side of a frustum: two circles (or like arcs) of different radii about one axis; area pi (r1 + r2) times the slant, for the arcs' share of a turn.</summary>
        internal static Cone ConeOf(List<List<Curve3d>> edges, out double area)
        {
            area = 0; var arcs = edges.SelectMany(e => e).OfType<CircularArc3d>().ToList(); if (arcs.Count != 2) return null;
            var (a, b) = (arcs[0], arcs[1]); var h = b.Center - a.Center; var t = new Tolerance(1e-9, 1e-9);
            if (h.Length < 1e-12 || !h.IsParallelTo(a.Normal, t) || !b.Normal.IsParallelTo(a.Normal, t) || Math.Abs(a.Radius - b.Radius) < 1e-9 * Math.Max(1, a.Radius)) return null;
            area = (a.Radius + b.Radius) * Math.Sqrt(h.Length * h.Length + (a.Radius - b.Radius) * (a.Radius - b.Radius)) * (a.EndAngle - a.StartAngle) / 2; return new Cone(a.Center, h.GetNormal(), a.Radius, b.Radius);
        }
        /// <summary>The apart pieces of a union (bodies whose extents do not meet), or the body itself.</summary>
        internal IEnumerable<SolidBody> Parts()
        {
            if (Kind == K.Bool && Op == BooleanOperationType.BoolUnite)
            {
                var ea = A.Ext; var eb = B.Ext;
                bool apart = ea.MaxPoint.X < eb.MinPoint.X || eb.MaxPoint.X < ea.MinPoint.X || ea.MaxPoint.Y < eb.MinPoint.Y || eb.MaxPoint.Y < ea.MinPoint.Y || ea.MaxPoint.Z < eb.MinPoint.Z || eb.MaxPoint.Z < ea.MinPoint.Z;
                if (apart) return A.Parts().Concat(B.Parts());
            }
            return new[] { this };
        }
    }

    public partial class Solid3d
    {
        List<(bool planar, List<List<Point3d>> loops, List<List<Curve3d>> edges)> FaceOf(SubentityId[] faces) => faces.Select(f => { var all = body.Faces(); var i = (int)f.IndexPtr.ToInt64() - 1; if (i < 0 || i >= all.Count) throw new Exception(ErrorStatus.InvalidInput); return all[i]; }).ToList();
        Curve3d EdgeOf(SubentityId edge) => BrepBody()?.Faces.SelectMany(f => f.Loops.SelectMany(l => l)).Where(e => e.edgeId == (int)edge.IndexPtr.ToInt64()).Select(e => e.curve).FirstOrDefault() ?? throw new Exception(ErrorStatus.InvalidInput);
        /// <summary>Outward unit normal of a planar face (the side away from the material).</summary>
        Vector3d Outward(List<List<Point3d>> loops)
        {
            var l = loops[0]; var n = (l[1] - l[0]).CrossProduct(l[2] - l[1]).GetNormal(); var c = new Point3d(l.Average(p => p.X), l.Average(p => p.Y), l.Average(p => p.Z));
            var e = body.Ext; var step = 1e-6 * Math.Max(1, (e.MaxPoint - e.MinPoint).Length); return body.Contains(c + n * step) ? -n : n;
        }
        /// <summary>Re-reads the body as a prism along the edge's line and hands the edge's profile vertex with its two neighbours to <paramref name="corner"/>.</summary>
        void EditCorner(SubentityId edge, Func<SolidBody, int, List<Point2d>> corner)
        {
            if (body == null) throw new Exception(ErrorStatus.NullPtr);
            var c = EdgeOf(edge) as LineSegment3d ?? throw new Exception(ErrorStatus.NotImplementedYet);
            var b = body.AlongAxis(c.EndPoint - c.StartPoint)?.Copy() ?? throw new Exception(ErrorStatus.NotImplementedYet);
            int k = b.Vertex(b.Local2(c.StartPoint)); if (k < 0) throw new Exception(ErrorStatus.NotImplementedYet);
            var pts = corner(b, k); if (pts == null) throw new Exception(ErrorStatus.NotImplementedYet); Set(b);
        }
        static (Point2d v, Vector2d up, Vector2d un, Point2d prev, Point2d next) Corner(SolidBody b, int k) { var l = b.Loops[0]; var v = l[k]; var p = l[(k - 1 + l.Count) % l.Count]; var n = l[(k + 1) % l.Count]; return (v, (p - v).GetNormal(), (n - v).GetNormal(), p, n); }
        void Fillet(SubentityId edge, double r) => EditCorner(edge, (b, k) =>
        {
            var (v, up, un, _, _) = Corner(b, k); double alpha = Math.Acos(Math.Max(-1, Math.Min(1, up.DotProduct(un)))); if (alpha < 1e-9 || r <= 0) return null;
            double t = r / Math.Tan(alpha / 2); var bis = (up + un).GetNormal(); var cc = v + bis * (r / Math.Sin(alpha / 2)); var a = v + up * t; var e = v + un * t;
            double a0 = Math.Atan2(a.Y - cc.Y, a.X - cc.X), sweep = Math.Atan2((a - cc).X * (e - cc).Y - (a - cc).Y * (e - cc).X, (a - cc).DotProduct(e - cc)); const int m = 16;
            var pts = Enumerable.Range(0, m + 1).Select(i => new Point2d(cc.X + r * Math.Cos(a0 + sweep * i / m), cc.Y + r * Math.Sin(a0 + sweep * i / m))).ToList();
            b.ReplaceVertex(k, pts); b.Arcs.Add((k, m, cc, r)); return pts;
        });
        void Chamfer(SubentityId edge, SubentityId baseFace, double d1, double d2)
        {
            var face = FaceOf(new[] { baseFace })[0]; if (!face.planar) throw new Exception(ErrorStatus.NotImplementedYet);
            var pl = new Plane(face.loops[0][0], (face.loops[0][1] - face.loops[0][0]).CrossProduct(face.loops[0][2] - face.loops[0][1]));
            EditCorner(edge, (b, k) =>
            {
                var (v, up, un, p, _) = Corner(b, k); bool prevOnBase = pl.DistanceTo(new Point3d(p.X, p.Y, 0).TransformBy(b.M)) < 1e-6;
                var pts = new List<Point2d> { v + up * (prevOnBase ? d1 : d2), v + un * (prevOnBase ? d2 : d1) }; b.ReplaceVertex(k, pts); return pts;
            });
        }
        void Taper(SubentityId face, Point3d basePoint, Vector3d draft, double angle)
        {
            if (body == null) throw new Exception(ErrorStatus.NullPtr);
            var f = FaceOf(new[] { face })[0]; if (!f.planar) throw new Exception(ErrorStatus.NotImplementedYet); var n = Outward(f.loops);
            var b = body.AlongAxis(n.CrossProduct(draft))?.Copy() ?? throw new Exception(ErrorStatus.NotImplementedYet);
            var moved = f.loops[0].Select(w => b.Vertex(b.Local2(w))).Where(i => i >= 0).Distinct().ToList(); if (moved.Count < 2) throw new Exception(ErrorStatus.NotImplementedYet);
            foreach (var i in moved) { var w = new Point3d(b.Loops[0][i].X, b.Loops[0][i].Y, 0).TransformBy(b.M); b.Loops[0][i] = b.Local2(w - n * ((w - basePoint).DotProduct(draft) * Math.Tan(angle))); }
            Set(b);
        }
        /// <summary>Moves a planar face along its outward normal by <paramref name="d"/>: the prism along that normal gets longer at that end.</summary>
        bool GrowFace(List<List<Point3d>> loops, double d)
        {
            var n = Outward(loops); var b = body.AlongAxis(n)?.Copy(); if (b == null) return false;
            var z = b.LocalZ(loops[0][0]); bool top = Math.Abs(z - b.H) < 1e-6; if (!top && Math.Abs(z) > 1e-6) return false;
            var len = b.AxisW.Length; // local z per world length along the axis
            if (top) b.H += d / len; else { b.M = b.M * Matrix3d.Displacement(new Vector3d(0, 0, -d / len)); b.H += d / len; }
            if (b.H <= 1e-12) return false; Set(b); return true;
        }
        void ShellBox(SubentityId[] faces, double offset)
        {
            var (x0, x1, y0, y1) = (body.Loops[0].Min(p => p.X), body.Loops[0].Max(p => p.X), body.Loops[0].Min(p => p.Y), body.Loops[0].Max(p => p.Y)); double z0 = 0, z1 = body.H;
            var open = new HashSet<int>(); // sides 0..5: x0 x1 y0 y1 z0 z1
            foreach (var f in FaceOf(faces))
            {
                var pts = f.loops[0].Select(w => w.TransformBy(body.M.Inverse())).ToList(); bool Same(Func<Point3d, double> c, double v) => pts.All(p => Math.Abs(c(p) - v) < 1e-6);
                int side = Same(p => p.X, x0) ? 0 : Same(p => p.X, x1) ? 1 : Same(p => p.Y, y0) ? 2 : Same(p => p.Y, y1) ? 3 : Same(p => p.Z, z0) ? 4 : Same(p => p.Z, z1) ? 5 : -1;
                if (side < 0) throw new Exception(ErrorStatus.InvalidInput); open.Add(side);
            }
            // inward: the inside shrinks; outward: the outside grows (the thickness in each local axis's own units)
            double[] ts = { Vector3d.XAxis.TransformBy(body.M).Length, Vector3d.YAxis.TransformBy(body.M).Length, Vector3d.ZAxis.TransformBy(body.M).Length };
            double[] lo = { x0, y0, z0 }, hi = { x1, y1, z1 }, ilo = new double[3], ihi = new double[3], olo = new double[3], ohi = new double[3];
            for (int a = 0; a < 3; a++)
            {
                var t = Math.Abs(offset) / ts[a];
                olo[a] = lo[a] - (offset > 0 && !open.Contains(2 * a) ? t : 0); ohi[a] = hi[a] + (offset > 0 && !open.Contains(2 * a + 1) ? t : 0);
                ilo[a] = lo[a] + (offset < 0 && !open.Contains(2 * a) ? t : 0); ihi[a] = hi[a] - (offset < 0 && !open.Contains(2 * a + 1) ? t : 0);
                if (ihi[a] - ilo[a] <= 1e-12) throw new Exception(ErrorStatus.InvalidInput);
            }
            var outer = body.LocalBox(olo[0], ohi[0], olo[1], ohi[1], olo[2], ohi[2]); var inner = body.LocalBox(ilo[0], ihi[0], ilo[1], ihi[1], ilo[2], ihi[2]);
            double vo = outer.Volume, vi = inner.Volume; var co = outer.Centroid3; var ci = inner.Centroid3;
            var c = new Point3d((co.X * vo - ci.X * vi) / (vo - vi), (co.Y * vo - ci.Y * vi) / (vo - vi), (co.Z * vo - ci.Z * vi) / (vo - vi));
            Set(new SolidBody { Kind = SolidBody.K.Bool, A = outer, B = inner, Op = BooleanOperationType.BoolSubtract }.WithFigures(vo - vi, c));
        }
        static Region SectionOf(SolidBody b, Plane plane)
        {
            var ra = new Solid3d { body = b.A }.GetSection(plane); var rb = new Solid3d { body = b.B }.GetSection(plane);
            if (ra == null) return b.Op == BooleanOperationType.BoolUnite ? rb : null;
            if (rb == null) return b.Op == BooleanOperationType.BoolIntersect ? null : ra;
            ra.BooleanOperation(b.Op, rb); return ra.IsNull ? null : ra;
        }
    }
}

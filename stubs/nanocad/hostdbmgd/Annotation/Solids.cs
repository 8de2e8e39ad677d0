// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    using BrepBody = Teigha.BoundaryRepresentation.Body;
    using BrepFace = Teigha.BoundaryRepresentation.BodyFace;
    using PC = Teigha.BoundaryRepresentation.PointContainment;
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }
    /// <summary>Plain solid body: a profile prism, sphere, torus or revolution in local space under a matrix, or a boolean of bodies.</summary>
    internal partial class SolidBody
    {
        internal enum K { Prism, Sphere, Torus, Revolve, Bool }
        internal K Kind; internal Matrix3d M = Matrix3d.Identity;
        internal List<List<Point2d>> Loops = new(); internal double CircleR = -1; internal double H, TopScale = 1; // prism: loops in XY, z 0..H, top scaled about origin
        internal double R1, R2; // sphere R1; torus major R1 minor R2
        internal double Angle; // revolve: profile loops in XZ plane (x = radius), about Z
        internal SolidBody A, B; internal BooleanOperationType Op;
        internal SolidBody Copy() => new SolidBody { Kind = Kind, M = M, Loops = Loops.Select(l => l.ToList()).ToList(), CircleR = CircleR, H = H, TopScale = TopScale, R1 = R1, R2 = R2, Angle = Angle, A = A?.Copy(), B = B?.Copy(), Op = Op }.Keep(this);
        internal void Transform(Matrix3d m) { MoveFigures(m); if (Kind == K.Bool) { A.Transform(m); B.Transform(m); } else M = m * M; }
        internal static double Area(List<Point2d> p) => HatchLoop.SignedArea(p);
        internal static Point2d Centroid(List<Point2d> p)
        {
            double a = 0, cx = 0, cy = 0; for (int i = 0; i < p.Count; i++) { var u = p[i]; var v = p[(i + 1) % p.Count]; var c = u.X * v.Y - v.X * u.Y; a += c; cx += (u.X + v.X) * c; cy += (u.Y + v.Y) * c; }
            return Math.Abs(a) < 1e-300 ? p.FirstOrDefault() : new Point2d(cx / (3 * a), cy / (3 * a));
        }
        internal static bool Inside(List<Point2d> p, Point2d q)
        {
            bool c = false; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) if ((p[i].Y > q.Y) != (p[j].Y > q.Y) && q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) c = !c;
            return c;
        }
        double ProfArea => CircleR > 0 ? Math.PI * CircleR * CircleR : Loops.Count == 0 ? 0 : Math.Abs(Area(Loops[0])) - Loops.Skip(1).Sum(l => Math.Abs(Area(l))) + ArcExcess;
        Point2d ProfCentroid { get { if (CircleR > 0 || Loops.Count == 0) return CircleR > 0 ? Centroid(Loops[0]) : Point2d.Origin; double a = 0, x = 0, y = 0; for (int i = 0; i < Loops.Count; i++) { var s = Math.Abs(Area(Loops[i])) * (i == 0 ? 1 : -1); var c = Centroid(Loops[i]); a += s; x += c.X * s; y += c.Y * s; } return a == 0 ? Point2d.Origin : new Point2d(x / a, y / a); } }
        double Det => Math.Abs(M.Determinant);
        // revolve: moments of the profile (x = radius) weighting its centroid by radius: integrals of x, x^2 and x*y over the area, holes taken off
        (double X, double XX, double XY) ProfMoments { get { if (CircleR > 0) { var o = Centroid(Loops[0]); var a = Math.PI * CircleR * CircleR; return (a * o.X, a * (o.X * o.X + CircleR * CircleR / 4), a * o.X * o.Y); } double m = 0, mm = 0, my = 0;
            for (int k = 0; k < Loops.Count; k++) { var l = Loops[k]; double s = 0, x = 0, xx = 0, xy = 0; for (int i = 0; i < l.Count; i++) { var u = l[i]; var v = l[(i + 1) % l.Count]; var c = u.X * v.Y - v.X * u.Y; s += c; x += (u.X + v.X) * c; xx += (u.X * u.X + u.X * v.X + v.X * v.X) * c; xy += (u.X * v.Y + 2 * u.X * u.Y + 2 * v.X * v.Y + v.X * u.Y) * c; }
                var sign = (k == 0 ? 1 : -1) * Math.Sign(s); m += sign * x / 6; mm += sign * xx / 12; my += sign * xy / 24; } return (m, mm, my); } }
        double LocalVolume => Kind switch
        {
            K.Prism => ProfArea * H * (1 + TopScale + TopScale * TopScale) / 3,
            K.Sphere => 4.0 / 3 * Math.PI * R1 * R1 * R1,
            K.Torus => 2 * Math.PI * Math.PI * R1 * R2 * R2,
            K.Revolve => Angle * ProfArea * Math.Abs(ProfCentroid.X),
            _ => 0
        };
        internal double Volume => cached ? cache.vol : Kind == K.Bool ? Sampled().vol : LocalVolume * Det; // figures given by the part's features win
        internal Point3d Centroid3 { get { if (cached || Kind == K.Bool) return Sampled().c; Point3d c; switch (Kind) { case K.Prism: var pc = ProfCentroid; double s = TopScale, zb = (1 + 2 * s + 3 * s * s) / (4 * (1 + s + s * s)) * H; c = new Point3d(pc.X * Cs(s), pc.Y * Cs(s), zb); break; case K.Revolve: var rc = ProfCentroid; var pm = ProfMoments; if (Math.Abs(pm.X) > 1e-300) rc = new Point2d(pm.XX / pm.X, pm.XY / pm.X); var rr = Angle >= 2 * Math.PI - 1e-12 ? 0 : rc.X * 2 * Math.Sin(Angle / 2) / Angle; c = new Point3d(rr * Math.Cos(Angle / 2), rr * Math.Sin(Angle / 2), rc.Y); break; default: c = Point3d.Origin; break; } return c.TransformBy(M); } }
        static double Cs(double s) => 3 * (1 + s) * (1 + s * s) / (4 * (1 + s + s * s));
        IEnumerable<Point3d> LocalCorners()
        {
            double x0, x1, y0, y1, z0, z1;
            switch (Kind)
            {
                case K.Prism: var all = Loops.SelectMany(l => l).ToList(); if (all.Count == 0) all.Add(Point2d.Origin); x0 = all.Min(p => Math.Min(p.X, p.X * TopScale)); x1 = all.Max(p => Math.Max(p.X, p.X * TopScale)); y0 = all.Min(p => Math.Min(p.Y, p.Y * TopScale)); y1 = all.Max(p => Math.Max(p.Y, p.Y * TopScale)); z0 = 0; z1 = H; break;
                case K.Sphere: x0 = y0 = z0 = -R1; x1 = y1 = z1 = R1; break;
                case K.Torus: x0 = y0 = -(R1 + R2); x1 = y1 = R1 + R2; z0 = -R2; z1 = R2; break;
                default: var pts = Loops.SelectMany(l => l).ToList(); double rmax = pts.Max(p => Math.Abs(p.X)); x0 = y0 = -rmax; x1 = y1 = rmax; z0 = pts.Min(p => p.Y); z1 = pts.Max(p => p.Y);
                    if (Angle < 2 * Math.PI - 1e-12) { double rmin = pts.Min(p => Math.Abs(p.X)); var rim = new[] { 0, Angle }.SelectMany(a => new[] { (rmin, a), (rmax, a) }).Concat(new[] { 0.5, 1, 1.5 }.Where(k => k * Math.PI < Angle).Select(k => (rmax, k * Math.PI))).ToList(); x0 = rim.Min(q => q.Item1 * Math.Cos(q.Item2)); x1 = rim.Max(q => q.Item1 * Math.Cos(q.Item2)); y0 = rim.Min(q => q.Item1 * Math.Sin(q.Item2)); y1 = rim.Max(q => q.Item1 * Math.Sin(q.Item2)); } // a part turn spans only its own sector
                    break;
            }
            if (z0 == z1) z1 = z0;
            foreach (var x in new[] { x0, x1 }) foreach (var y in new[] { y0, y1 }) foreach (var z in new[] { z0, z1 }) yield return new Point3d(x, y, z);
        }
        internal Extents3d Ext
        {
            get
            {
                if (Kind == K.Bool) { var ea = A.Ext; if (Op == BooleanOperationType.BoolUnite) { ea.AddExtents(B.Ext); return ea; } if (Op == BooleanOperationType.BoolSubtract) return ea; var eb = B.Ext; return new Extents3d(new Point3d(Math.Max(ea.MinPoint.X, eb.MinPoint.X), Math.Max(ea.MinPoint.Y, eb.MinPoint.Y), Math.Max(ea.MinPoint.Z, eb.MinPoint.Z)), new Point3d(Math.Min(ea.MaxPoint.X, eb.MaxPoint.X), Math.Min(ea.MaxPoint.Y, eb.MaxPoint.Y), Math.Min(ea.MaxPoint.Z, eb.MaxPoint.Z))); }
                var e = Extents3d.None; foreach (var p in LocalCorners()) e.AddPoint(p.TransformBy(M)); return e;
            }
        }
        internal bool Contains(Point3d w)
        {
            if (Kind == K.Bool) { bool a = A.Contains(w), b = B.Contains(w); return Op switch { BooleanOperationType.BoolUnite => a || b, BooleanOperationType.BoolIntersect => a && b, _ => a && !b }; }
            var p = w.TransformBy(M.Inverse()); const double e = 1e-9;
            switch (Kind)
            {
                case K.Prism:
                    if (p.Z < -e || p.Z > H + e) return false; var s = H == 0 ? 1 : 1 + (TopScale - 1) * p.Z / H; if (s <= 0) return false; var q = new Point2d(p.X / s, p.Y / s);
                    if (CircleR > 0) return q.GetDistanceTo(Centroid(Loops[0])) <= CircleR + e;
                    return Loops.Count > 0 && Inside(Loops[0], q) && !Loops.Skip(1).Any(l => Inside(l, q));
                case K.Sphere: return p.GetAsVector().Length <= R1 + e;
                case K.Torus: var d = Math.Sqrt(p.X * p.X + p.Y * p.Y) - R1; return d * d + p.Z * p.Z <= R2 * R2 + e;
                default:
                    var ang = Math.Atan2(p.Y, p.X); if (ang < 0) ang += 2 * Math.PI; if (ang > Angle + e) return false;
                    var rq = new Point2d(Math.Sqrt(p.X * p.X + p.Y * p.Y), p.Z); return Loops.Count > 0 && Inside(Loops[0], rq) && !Loops.Skip(1).Any(l => Inside(l, rq));
            }
        }
        (double vol, Point3d c) cache; bool cached;
        (double vol, Point3d c) Sampled()
        {
            if (cached) return cache; var e = Ext; const int n = 40; double dx = (e.MaxPoint.X - e.MinPoint.X) / n, dy = (e.MaxPoint.Y - e.MinPoint.Y) / n, dz = (e.MaxPoint.Z - e.MinPoint.Z) / n;
            if (dx <= 0 || dy <= 0 || dz <= 0) return (0, e.MinPoint);
            long hits = 0; double sx = 0, sy = 0, sz = 0;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) for (int k = 0; k < n; k++) { var p = new Point3d(e.MinPoint.X + (i + .5) * dx, e.MinPoint.Y + (j + .5) * dy, e.MinPoint.Z + (k + .5) * dz); if (Contains(p)) { hits++; sx += p.X; sy += p.Y; sz += p.Z; } }
            cache = (hits * dx * dy * dz, hits == 0 ? e.MinPoint : new Point3d(sx / hits, sy / hits, sz / hits)); cached = true; return cache;
        }
        /// <summary>Faces as (surface kind, boundary loops in world space, edge curves per loop); a cut's faces lying on a face of the body become inner loops of that face.</summary>
        internal List<(bool planar, List<List<Point3d>> loops, List<List<Curve3d>> edges)> Faces()
        {
            var r = new List<(bool planar, List<List<Point3d>> loops, List<List<Curve3d>> edges)>();
            Point3d W(double x, double y, double z) => new Point3d(x, y, z).TransformBy(M);
            switch (Kind)
            {
                case K.Bool: r.AddRange(A.Faces()); if (Op != BooleanOperationType.BoolSubtract || B.Ext.MinPoint.X < A.Ext.MaxPoint.X) foreach (var f in B.Faces()) { var host = (Op == BooleanOperationType.BoolSubtract || Op == BooleanOperationType.BoolUnite && Joined(f.loops)) && f.planar ? r.FindIndex(h => h.planar && OnFace(h.loops, f.loops)) : -1; if (host < 0) r.Add(f); else { r[host].loops.AddRange(f.loops); r[host].edges.AddRange(f.edges); } } break;
                case K.Prism:
                    if (Arcs.Count > 0) { r.AddRange(ArcPrismFaces()); break; }
                    foreach (var z in new[] { 0.0, H })
                    {
                        double s = z == 0 ? 1 : TopScale; if (s == 0) continue;
                        var loops = Loops.Select(l => l.Select(p => W(p.X * s, p.Y * s, z)).ToList()).ToList();
                        var edges = CircleR > 0 ? new List<List<Curve3d>> { new() { new CircularArc3d(W(Centroid(Loops[0]).X * s, Centroid(Loops[0]).Y * s, z), Vector3d.ZAxis.TransformBy(M).GetNormal(), CircleR * s * Vector3d.XAxis.TransformBy(M).Length) } } : loops.Select(l => Segs(l).ToList()).ToList(); // the radius scales with the profile plane (a loft's or extrusion's height axis may be longer)
                        r.Add((true, loops, edges));
                    }
                    if (CircleR > 0) r.Add((false, new List<List<Point3d>>(), r.Skip(r.Count - 2).Select(f => f.edges[0].ToList()).ToList()));
                    else foreach (var l in Loops) for (int i = 0; i < l.Count; i++)
                            {
                                var a = l[i]; var b = l[(i + 1) % l.Count]; var quad = new List<Point3d> { W(a.X, a.Y, 0), W(b.X, b.Y, 0), W(b.X * TopScale, b.Y * TopScale, H), W(a.X * TopScale, a.Y * TopScale, H) };
                                r.Add((true, new List<List<Point3d>> { quad }, new List<List<Curve3d>> { Segs(quad).ToList() }));
                            }
                    break;
                default: r.Add((false, new List<List<Point3d>>(), new List<List<Curve3d>>())); break;
            }
            return r;
        }
        /// <summary>True when a face of B is where B stands on A (A's material on one side of it, B's on the other): a joined body's footprint, an inner loop of A's face.</summary>
        bool Joined(List<List<Point3d>> loops)
        {
            if (loops.Count == 0 || loops[0].Count < 3) return false; var l = loops[0]; var n = (l[1] - l[0]).CrossProduct(l[2] - l[1]).GetNormal() * 1e-6;
            var p = new Point3d(l.Average(q => q.X), l.Average(q => q.Y), l.Average(q => q.Z)); bool a = A.Contains(p + n);
            return a != A.Contains(p - n) && B.Contains(p - n) == a && B.Contains(p + n) != a;
        }
        /// <summary>True when the loop <paramref name="inner"/> lies in the plane of <paramref name="face"/>, inside its outer loop.</summary>
        static bool OnFace(List<List<Point3d>> face, List<List<Point3d>> inner)
        {
            if (face.Count == 0 || face[0].Count < 3 || inner.Count == 0 || inner[0].Count == 0) return false;
            var pl = new Plane(face[0][0], (face[0][1] - face[0][0]).CrossProduct(face[0][2] - face[0][1]));
            return inner[0].All(p => pl.DistanceTo(p) < 1e-6) && Inside(face[0].Select(p => pl.ToPlane(p)).ToList(), pl.ToPlane(inner[0][0]));
        }
        static IEnumerable<Curve3d> Segs(List<Point3d> l) { for (int i = 0; i < l.Count; i++) yield return new LineSegment3d(l[i], l[(i + 1) % l.Count]); }
        /// <summary>Closed planar profile of an entity: loops in the plane's 2d frame.</summary>
        internal static (Plane plane, List<List<Point2d>> loops, double circle) Profile(Entity e)
        {
            switch (e)
            {
                case Region rg: return (rg.plane, rg.loops.Select(l => l.ToList()).ToList(), rg.circle);
                case Circle c: { var pl = new Plane(c.Center, c.Normal); return (pl, new List<List<Point2d>> { Sample(pl, c) }, c.Radius); }
                case Curve cv: { var pts = cv.Samples().ToArray(); var pl = cv.GetPlaneOrNull() ?? new Plane(pts[0], Vector3d.ZAxis); pl = new Plane(pts[0], pl.Normal); return (pl, new List<List<Point2d>> { Sample(pl, cv) }, -1); }
            }
            throw new Exception(ErrorStatus.InvalidInput);
        }
        internal static List<Point2d> Sample(Plane pl, Curve c)
        {
            var pts = c.Samples().Select(p => pl.ToPlane(p)).ToList();
            if (pts.Count > 1 && pts[0].IsEqualTo(pts[^1])) pts.RemoveAt(pts.Count - 1);
            return pts;
        }
    }

    public class Solid3dMassProperties
    {
        internal Solid3dMassProperties(double v, Point3d c, Extents3d e) { Volume = v; Centroid = c; Extents = e; }
        public double Volume { get; }
        public Point3d Centroid { get; }
        public Extents3d Extents { get; }
    }

    public class SweepOptions : DisposableWrapper
    {
        public double DraftAngle { get; set; }
        public double TwistAngle { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public bool Align { get; set; }
        public bool Bank { get; set; }
        public Point3d BasePoint { get; set; }
    }
    public class RevolveOptions : DisposableWrapper { public double DraftAngle { get; set; } public bool CloseToAxis { get; set; } public double TwistAngle { get; set; } }
    public class LoftOptions : DisposableWrapper
    {
        public bool AlignDirection { get; internal set; } public bool Closed { get; internal set; } public bool NoTwist { get; internal set; } public bool Ruled { get; internal set; } public bool Simplify { get; internal set; }
    }
    public class LoftOptionsBuilder : DisposableWrapper
    {
        public bool AlignDirection { get; set; } public bool Closed { get; set; } public bool NoTwist { get; set; } public bool Ruled { get; set; } public bool Simplify { get; set; }
        public LoftOptions ToLoftOptions() => new LoftOptions { AlignDirection = AlignDirection, Closed = Closed, NoTwist = NoTwist, Ruled = Ruled, Simplify = Simplify };
    }

    public partial class Solid3d : Entity
    {
        internal SolidBody body; int changes;
        public Solid3d() { }
        public bool IsNull => body == null || body.Volume <= 1e-12;
        public bool RecordHistory { get; set; }
        public bool ShowHistory { get; set; }
        public int NumChanges => changes;
        void Set(SolidBody b) { W(); body = b; changes++; }
        /// <summary>
        /// Unless exact figures were given, a combined body's volume and centroid here come from a
        /// 40 by 40 by 40 point sample of its extents. Only volume, centroid and extents are
        /// carried. The host computes them from the exact body and also gives moments and products
        /// of inertia, principal axes and radii of gyration.
        /// </summary>
        public Solid3dMassProperties MassProperties => body == null ? throw new Exception(ErrorStatus.NullPtr) : new Solid3dMassProperties(body.Volume, body.Centroid3, body.Ext);
        static SolidBody Prism(List<Point2d> loop, double h, double top = 1) => new SolidBody { Kind = SolidBody.K.Prism, Loops = new() { loop }, H = h, TopScale = top };
        static List<Point2d> Rect(double x, double y) => new() { new(-x / 2, -y / 2), new(x / 2, -y / 2), new(x / 2, y / 2), new(-x / 2, y / 2) };
        static List<Point2d> Ngon(int n, double r) => Enumerable.Range(0, n).Select(i => new Point2d(r * Math.Cos(2 * Math.PI * i / n), r * Math.Sin(2 * Math.PI * i / n))).ToList();
        public void CreateBox(double x, double y, double z) { var b = Prism(Rect(x, y), z); b.M = Matrix3d.Displacement(new Vector3d(0, 0, -z / 2)); Set(b); }
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            var b = Prism(Ngon(128, xRadius), height, xRadius == 0 ? 1 : topXRadius / xRadius); b.CircleR = xRadius; b.M = Matrix3d.Displacement(new Vector3d(0, 0, -height / 2));
            if (yRadius != xRadius && xRadius != 0) b.M = b.M * new Matrix3d(new[] { 1, 0, 0, 0, 0, yRadius / xRadius, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1.0 });
            Set(b);
        }
        public void CreatePyramid(double height, int sides, double radius, double topRadius) { var b = Prism(Ngon(sides, radius), height, radius == 0 ? 1 : topRadius / radius); b.M = Matrix3d.Displacement(new Vector3d(0, 0, -height / 2)); Set(b); }
        public void CreateSphere(double radius) => Set(new SolidBody { Kind = SolidBody.K.Sphere, R1 = radius });
        public void CreateTorus(double majorRadius, double minorRadius) => Set(new SolidBody { Kind = SolidBody.K.Torus, R1 = majorRadius, R2 = minorRadius });
        public void CreateWedge(double x, double y, double z)
        {
            var tri = new List<Point2d> { new(-x / 2, -z / 2), new(x / 2, -z / 2), new(-x / 2, z / 2) }; var b = Prism(tri, y);
            b.M = new Matrix3d(new[] { 1, 0, 0, 0, 0, 0, -1, y / 2, 0, 1, 0, 0, 0, 0, 0, 1.0 }); Set(b);
        }
        public void CreateExtrudedSolid(Entity profile, Vector3d direction, SweepOptions options)
        {
            var (pl, loops, circle) = SolidBody.Profile(profile); var n = pl.Normal; double h = direction.DotProduct(n); if (Math.Abs(h) < 1e-12) throw new Exception(ErrorStatus.InvalidInput);
            var b = new SolidBody { Kind = SolidBody.K.Prism, Loops = loops, CircleR = circle, H = 1 };
            // The draft angle tapers only a circular profile here; any other profile is extruded
            // straight. The host applies a draft to any extruded profile.
            double taper = options?.DraftAngle ?? 0; if (taper != 0 && circle > 0) b.TopScale = Math.Max(0, 1 - Math.Abs(h) * Math.Tan(taper) / circle);
            b.M = new Matrix3d(new[] { pl.XAxis.X, pl.YAxis.X, direction.X, pl.Origin.X, pl.XAxis.Y, pl.YAxis.Y, direction.Y, pl.Origin.Y, pl.XAxis.Z, pl.YAxis.Z, direction.Z, pl.Origin.Z, 0, 0, 0, 1 });
            Set(b);
        }
        /// <summary>
        /// Here a path that is not an Arc is replaced by the straight line from its start to its
        /// end. A closed path uses the profile normal times the path's length instead. An Arc path
        /// becomes a revolution about its centre. The host sweeps the profile along the path's
        /// actual shape.
        /// </summary>
        public void CreateSweptSolid(Entity profile, Entity path, SweepOptions options) { if (path is Arc arc) { CreateRevolvedSolid(profile, arc.Center, arc.Normal, arc.TotalAngle, 0, null); return; } var c = path as Curve ?? throw new Exception(ErrorStatus.InvalidInput); CreateExtrudedSolid(profile, (c.EndPoint - c.StartPoint).Length > 1e-12 ? c.EndPoint - c.StartPoint : Profile(profile).Normal * c.GetDistanceAtParameter(c.EndParam), options); }
        static Plane Profile(Entity e) => SolidBody.Profile(e).plane;
        /// <summary>
        /// The RevolveOptions argument is never read here, so its draft and twist are dropped. The
        /// host applies them to the revolved body.
        /// </summary>
        public void CreateRevolvedSolid(Entity profile, Point3d axisPoint, Vector3d axisDir, double revAngle, double startAngle, RevolveOptions options)
        {
            var (pl, loops, circle) = SolidBody.Profile(profile); var z = axisDir.GetNormal();
            var anyP = pl.ToWorld(loops[0][0]); var radial = (anyP - axisPoint) - z * (anyP - axisPoint).DotProduct(z); var x = radial.Length < 1e-12 ? Plane.Arbitrary(z) : radial.GetNormal(); var y = z.CrossProduct(x);
            var toLocal = new List<List<Point2d>>();
            foreach (var l in loops) toLocal.Add(l.Select(p => { var w = pl.ToWorld(p) - axisPoint; return new Point2d(w.DotProduct(x), w.DotProduct(z)); }).ToList());
            var rot = Matrix3d.Rotation(startAngle, z, axisPoint);
            var b = new SolidBody { Kind = SolidBody.K.Revolve, Loops = toLocal, CircleR = circle, Angle = Math.Min(Math.Abs(revAngle), 2 * Math.PI) };
            b.M = rot * new Matrix3d(new[] { x.X, y.X, z.X, axisPoint.X, x.Y, y.Y, z.Y, axisPoint.Y, x.Z, y.Z, z.Z, axisPoint.Z, 0, 0, 0, 1 }); Set(b);
        }
        /// <summary>
        /// Only the first and last sections are used here. The first is extruded to the last one's
        /// origin, and its top is scaled by the square root of their area ratio. Guide curves, path
        /// and options are ignored. The host lofts through every section and follows guides and
        /// path.
        /// </summary>
        public void CreateLoftedSolid(Entity[] crossSections, Entity[] guideCurves, Entity pathCurve, LoftOptions options)
        {
            if (crossSections == null || crossSections.Length < 2) throw new Exception(ErrorStatus.InvalidInput);
            var first = SolidBody.Profile(crossSections[0]); var last = SolidBody.Profile(crossSections[^1]);
            var dir = last.plane.Origin - first.plane.Origin; double a0 = Math.Abs(first.loops.Sum(l => HatchLoop.SignedArea(l))), a1 = Math.Abs(last.loops.Sum(l => HatchLoop.SignedArea(l)));
            CreateExtrudedSolid(crossSections[0], dir.DotProduct(first.plane.Normal) * first.plane.Normal + (dir - first.plane.Normal * dir.DotProduct(first.plane.Normal)), null);
            body.TopScale = a0 == 0 ? 1 : Math.Sqrt(a1 / a0);
            if (first.circle > 0) body.CircleR = first.circle;
        }
        public void BooleanOperation(BooleanOperationType operation, Solid3d other)
        {
            if (other?.body == null) throw new Exception(ErrorStatus.InvalidInput);
            if (body == null) { if (operation == BooleanOperationType.BoolUnite) Set(other.body.Copy()); other.body = null; return; }
            var a = body; var b = other.body; var ea = a.Ext; var eb = b.Ext;
            bool apart = ea.MaxPoint.X < eb.MinPoint.X || eb.MaxPoint.X < ea.MinPoint.X || ea.MaxPoint.Y < eb.MinPoint.Y || eb.MaxPoint.Y < ea.MinPoint.Y || ea.MaxPoint.Z < eb.MinPoint.Z || eb.MaxPoint.Z < ea.MinPoint.Z;
            if (apart && operation == BooleanOperationType.BoolSubtract) { other.body = null; changes++; return; }
            if (apart && operation == BooleanOperationType.BoolIntersect) { Set(null); other.body = null; return; }
            Set(new SolidBody { Kind = SolidBody.K.Bool, A = a, B = b.Copy(), Op = operation }); other.body = null;
        }
        public bool CheckInterference(Solid3d other)
        {
            if (body == null || other?.body == null) return false;
            var t = new SolidBody { Kind = SolidBody.K.Bool, A = body, B = other.body, Op = BooleanOperationType.BoolIntersect }; return t.Volume > 1e-9;
        }
        public Solid3d[] SeparateBody() { var parts = body?.Parts().ToList(); if (parts == null || parts.Count < 2) return Array.Empty<Solid3d>(); Set(parts[0]); return parts.Skip(1).Select(p => new Solid3d { body = p }).ToArray(); }
        public Solid3d Slice(Plane plane, bool getNegHalfToo)
        {
            if (body == null) throw new Exception(ErrorStatus.NullPtr);
            var e = body.Ext; var size = (e.MaxPoint - e.MinPoint).Length * 2 + 1; var c = plane.ClosestPointTo(e.MinPoint + (e.MaxPoint - e.MinPoint) * 0.5);
            SolidBody Half(Vector3d n) { var h = Prism(Rect(size, size), size); h.M = Matrix3d.Displacement(c.GetAsVector()) * Matrix3d.PlaneToWorld(n); return h; }
            var pos = Half(plane.Normal); var neg = Half(-plane.Normal); var old = body;
            Set(new SolidBody { Kind = SolidBody.K.Bool, A = old, B = neg, Op = BooleanOperationType.BoolSubtract });
            if (!getNegHalfToo) return null;
            return new Solid3d { body = new SolidBody { Kind = SolidBody.K.Bool, A = old.Copy(), B = pos, Op = BooleanOperationType.BoolSubtract } };
        }
        public void OffsetBody(double offset)
        {
            if (body == null) return;
            if (body.IsBox) { var l = body.Loops[0]; var sx = Vector3d.XAxis.TransformBy(body.M).Length; var sy = Vector3d.YAxis.TransformBy(body.M).Length; var sz = Vector3d.ZAxis.TransformBy(body.M).Length; Set(body.LocalBox(l.Min(p => p.X) - offset / sx, l.Max(p => p.X) + offset / sx, l.Min(p => p.Y) - offset / sy, l.Max(p => p.Y) + offset / sy, -offset / sz, body.H + offset / sz)); return; } // a box offset with sharp edges
            // Here only an axis-aligned box is offset face by face. Any other body is scaled
            // uniformly about its centroid by 1 + offset / half its extents' diagonal, so offset 1
            // on a diagonal of 10 gives 1.2. The host moves every face by the offset.
            var c = body.Centroid3; var e = body.Ext; var size = Math.Max(1e-9, (e.MaxPoint - e.MinPoint).Length / 2);
            var s = Math.Max(0, 1 + offset / size); var b = body.Copy(); b.Transform(Matrix3d.Scaling(s, c)); Set(b);
        }
        public void ShellBody(ObjectId[] faces, double offset) => OffsetBody(-Math.Abs(offset));
        /// <summary>
        /// For a body that is not a box the faces are ignored here. An inner copy scaled toward the
        /// centroid is subtracted, leaving a closed hollow. The host opens the shell at the given
        /// faces.
        /// </summary>
        public void ShellBody(SubentityId[] faces, double offset) { if (body?.IsBox == true) ShellBox(faces, offset); else Shell(offset); }
        void Shell(double offset) { if (body == null) return; var inner = body.Copy(); var c = body.Centroid3; var e = body.Ext; var size = Math.Max(1e-9, (e.MaxPoint - e.MinPoint).Length / 2); inner.Transform(Matrix3d.Scaling(Math.Max(0, 1 - Math.Abs(offset) / size), c)); Set(new SolidBody { Kind = SolidBody.K.Bool, A = body, B = inner, Op = BooleanOperationType.BoolSubtract }); }
        /// <summary>
        /// Here only one planar face without taper is moved on its own. Otherwise a straight prism
        /// is stretched along its axis as a whole, ignoring the taper. Any other body only has its
        /// change count raised. The host extrudes just the given faces with the taper.
        /// </summary>
        public void ExtrudeFaces(SubentityId[] faces, double height, double taper) { if (taper == 0 && body != null && FaceOf(faces).All(f => f.planar) && FaceOf(faces).Count == 1 && GrowFace(FaceOf(faces)[0].loops, height)) return; if (body?.Kind == SolidBody.K.Prism && body.TopScale == 1) { var b = body.Copy(); b.M = b.M * new Matrix3d(new[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, (b.H + height) / b.H, 0, 0, 0, 0, 1.0 }); Set(b); } else changes++; }
        /// <summary>
        /// Only a Line path along the outward normal of one planar face is handled here; anything
        /// else throws NotImplementedYet. The host extrudes faces along any path.
        /// </summary>
        public void ExtrudeFacesAlongPath(SubentityId[] faces, Curve path)
        {
            // a straight path along the face's outward normal moves the face that far; other paths are not kept by the plain body
            var d = path.EndPoint - path.StartPoint; if (body == null || path is not Line || faces.Length != 1 || FaceOf(faces)[0] is not { planar: true } f || !d.IsParallelTo(Outward(f.loops), new Tolerance(1e-9, 1e-9)) || !GrowFace(f.loops, d.DotProduct(Outward(f.loops)))) throw new Exception(ErrorStatus.NotImplementedYet);
        }
        public void OffsetFaces(SubentityId[] faces, double offset) => ExtrudeFaces(faces, offset, 0);
        /// <summary>
        /// Here each face must be planar, with its vertices on a prism profile the body can be
        /// re-read as; other faces throw NotImplementedYet. The host tapers any face.
        /// </summary>
        public void TaperFaces(SubentityId[] faces, Point3d basePoint, Vector3d draftVector, double draftAngle) { foreach (var f in faces) Taper(f, basePoint, draftVector.GetNormal(), draftAngle); }
        public void TransformFaces(SubentityId[] faces, Matrix3d m)
        {
            // Here passing all faces moves the whole body. Otherwise only one planar face shifted
            // along its outward normal is handled, and anything else throws NotImplementedYet. The
            // host moves any set of faces by any transform.
            if (body != null && faces.Length >= FaceCount) { var b = body.Copy(); b.Transform(m); Set(b); return; }
            // one planar face moved along its own normal is the face grown that far; other changes are not kept by the plain body
            var d = Point3d.Origin.TransformBy(m) - Point3d.Origin; bool shift = Matrix3d.Displacement(d).IsEqualTo(m);
            if (body == null || !shift || faces.Length != 1 || FaceOf(faces)[0] is not { planar: true } f || !d.IsParallelTo(Outward(f.loops), new Tolerance(1e-9, 1e-9)) || !GrowFace(f.loops, d.DotProduct(Outward(f.loops)))) throw new Exception(ErrorStatus.NotImplementedYet);
        }
        /// <summary>
        /// This always throws here; the host removes the faces and heals the body.
        /// </summary>
        public void RemoveFaces(SubentityId[] faces) => throw new Exception(ErrorStatus.NotImplementedYet);
        /// <summary>
        /// Start and end setbacks are never read here, and each edge must be a straight edge at a
        /// prism corner. An edge past the end of the radius list reuses the last radius. The host
        /// takes a radius and setbacks for each edge.
        /// </summary>
        public void FilletEdges(SubentityId[] edges, DoubleCollection radius, DoubleCollection startSetback, DoubleCollection endSetback) { for (int i = 0; i < edges.Length; i++) Fillet(edges[i], radius[Math.Min(i, radius.Count - 1)]); }
        /// <summary>
        /// Only straight edges at a corner of a prism profile are chamfered here, and others throw
        /// NotImplementedYet. The host chamfers any edge of the base face.
        /// </summary>
        public void ChamferEdges(SubentityId[] edges, SubentityId baseFace, double baseDist, double otherDist) { foreach (var e in edges) Chamfer(e, baseFace, baseDist, otherDist); }
        // the plain body keeps no imprinted edges: the curve is checked and the change counted
        public void ImprintEntity(Entity entity) { if (body == null) throw new Exception(ErrorStatus.NullPtr); if (entity is not Curve && entity is not Region) throw new Exception(ErrorStatus.InvalidInput); W(); changes++; }
        int FaceCount => body?.Faces().Count ?? 0;
        internal override BrepBody BrepBody()
        {
            if (body == null) return null; var b = new BrepBody(); var seen = new List<Curve3d>();
            // faces that meet on an edge share its number (a box: 6 faces, 12 edges)
            int Id(Curve3d c) { int i = seen.FindIndex(s => s.GetType() == c.GetType() && (s.StartPoint.IsEqualTo(c.StartPoint) && s.EndPoint.IsEqualTo(c.EndPoint) || s.StartPoint.IsEqualTo(c.EndPoint) && s.EndPoint.IsEqualTo(c.StartPoint)) && (s is not CircularArc3d a || c is CircularArc3d o && a.Center.IsEqualTo(o.Center))); if (i < 0) { seen.Add(c); i = seen.Count - 1; } return i + 1; }
            foreach (var (planar, loops, edges) in body.Faces())
            {
                var f = new BrepFace(); if (planar && loops.Count > 0 && loops[0].Count > 2) f.Surface = new Plane(loops[0][0], (loops[0][1] - loops[0][0]).CrossProduct(loops[0][2] - loops[0][1]));
                else if (!planar && SolidBody.CylinderOf(edges, out var area) is { } cyl) { f.Surface = cyl; f.Area = area; }
                else if (!planar && SolidBody.ConeOf(edges, out var side) is { } cone) { f.Surface = cone; f.Area = side; }
                foreach (var l in edges.Where(l => l.Count > 0)) f.Loops.Add(l.Select(c => (c, Id(c))).ToList()); b.Faces.Add(f);
            }
            var sb = body; b.Contains = p => { bool a = sb.Contains(p); const double h = 1e-7; foreach (var d in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis }) if (sb.Contains(p + d * h) != a || sb.Contains(p - d * h) != a) return PC.OnBoundary; return a ? PC.Inside : PC.Outside; };
            return b;
        }
        public Entity CopyEdge(SubentityId edge)
        {
            var found = BrepBody()?.Faces.SelectMany(f => f.Loops.SelectMany(l => l)).Where(e => e.edgeId == (int)edge.IndexPtr.ToInt64()).Select(e => e.curve).FirstOrDefault();
            if (found == null) throw new Exception(ErrorStatus.InvalidInput);
            // Here an arc edge comes back as a whole Circle, even when it covers only part of a
            // turn. The host gives an Arc for such an edge.
            return found switch { LineSegment3d l => new Line(l.StartPoint, l.EndPoint), CircularArc3d c => new Circle(c.Center, c.Normal, c.Radius), _ => throw new Exception(ErrorStatus.NotImplementedYet) };
        }
        public Region GetSection(Plane plane)
        {
            var b = body ?? throw new Exception(ErrorStatus.NullPtr); if (b.Kind == SolidBody.K.Bool) return SectionOf(b, plane); var inv = b.M.Inverse(); var q0 = plane.PointOnPlane.TransformBy(inv);
            if (b.Kind == SolidBody.K.Sphere)
            {
                var d = q0.GetAsVector().DotProduct(plane.Normal.TransformBy(b.M.Transpose()).GetNormal()); if (Math.Abs(d) >= b.R1) return null;
                var c = plane.ClosestPointTo(Point3d.Origin.TransformBy(b.M)); var r = Math.Sqrt(b.R1 * b.R1 - d * d) * Math.Pow(Math.Abs(b.M.Determinant), 1.0 / 3);
                using var cc = new DBObjectCollection { new Circle(c, plane.Normal, r) }; return (Region)Region.CreateFromCurves(cc)[0];
            }
            // Here a torus, a revolution, or a prism cut by a plane not square to its axis throws
            // NotImplementedYet. The host sections any solid with any plane.
            if (b.Kind != SolidBody.K.Prism) throw new Exception(ErrorStatus.NotImplementedYet);
            var ln = plane.Normal.TransformBy(b.M.Transpose()).GetNormal(); if (!ln.IsParallelTo(Vector3d.ZAxis)) throw new Exception(ErrorStatus.NotImplementedYet);
            double z = q0.Z; if (z < -1e-9 || z > b.H + 1e-9) return null; double s = b.H == 0 ? 1 : 1 + (b.TopScale - 1) * z / b.H;
            var world = b.Loops.Select(l => l.Select(p => new Point3d(p.X * s, p.Y * s, z).TransformBy(b.M)).ToList()).ToList();
            var pl = new Plane(world[0][0], plane.Normal);
            var reg = new Region { plane = pl, Normal = pl.Normal, loops = world.Select(l => l.Select(p => pl.ToPlane(p)).ToList()).ToList() };
            if (b.CircleR > 0) reg.circle = b.CircleR * s * new Vector3d(1, 0, 0).TransformBy(b.M).Length;
            return reg;
        }
        protected internal override Extents3d Bounds() => body == null ? throw new Exception(ErrorStatus.NullExtents) : body.Ext;
        protected internal override void Transform(Matrix3d m) { body = body?.Copy(); body?.Transform(m); }
        public override object Clone() { var c = (Solid3d)base.Clone(); c.body = body?.Copy(); return c; }
    }

    public class Region : Entity
    {
        internal Plane plane = new Plane(); internal List<List<Point2d>> loops = new(); internal double circle = -1;
        internal Dictionary<int, double> rings = new(); // loops after the first that are circles: radius by loop index
        int Depth(int i) => Enumerable.Range(0, loops.Count).Count(j => j != i && loops[i].Count > 0 && SolidBody.Inside(loops[j], loops[i][0])); // a loop inside an odd number of others is a hole
        public Region() { }
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var res = new DBObjectCollection(); var open = new List<Curve>();
            foreach (DBObject o in curves)
            {
                if (o is not Curve c) throw new Exception(ErrorStatus.InvalidInput);
                if (c.Closed) { var (pl, l, cr) = SolidBody.Profile(c); res.Add(new Region { plane = pl, loops = l, circle = cr, Normal = pl.Normal }); } else open.Add(c);
            }
            while (open.Count > 0)
            {
                var chain = new List<Curve> { open[0] }; open.RemoveAt(0); var end = chain[0].EndPoint; var start = chain[0].StartPoint; var pts = chain[0].Samples().ToList();
                while (!end.IsEqualTo(start, new Tolerance(1e-6, 1e-6)))
                {
                    int i = open.FindIndex(c => c.StartPoint.IsEqualTo(end, new Tolerance(1e-6, 1e-6)) || c.EndPoint.IsEqualTo(end, new Tolerance(1e-6, 1e-6))); if (i < 0) break;
                    var c = open[i]; open.RemoveAt(i); var s = c.Samples().ToList(); if (!c.StartPoint.IsEqualTo(end, new Tolerance(1e-6, 1e-6))) s.Reverse(); pts.AddRange(s.Skip(1)); end = pts[^1];
                }
                if (!end.IsEqualTo(start, new Tolerance(1e-6, 1e-6)) || pts.Count < 4) throw new Exception(ErrorStatus.InvalidInput);
                pts.RemoveAt(pts.Count - 1); var pl = Plane.Fit(pts.ToArray()); pl = new Plane(pts[0], pl.Normal);
                res.Add(new Region { plane = pl, loops = new() { pts.Select(p => pl.ToPlane(p)).ToList() }, Normal = pl.Normal });
            }
            return res;
        }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool IsNull => loops.Count == 0;
        double LoopArea(int i) => i == 0 && circle > 0 ? Math.PI * circle * circle : rings.TryGetValue(i, out var r) ? Math.PI * r * r : Math.Abs(HatchLoop.SignedArea(loops[i]));
        double LoopLen(int i) => i == 0 && circle > 0 ? 2 * Math.PI * circle : rings.TryGetValue(i, out var r) ? 2 * Math.PI * r : loops[i].Select((p, k) => p.GetDistanceTo(loops[i][(k + 1) % loops[i].Count])).Sum();
        public double Area => loops.Count == 0 ? 0 : Enumerable.Range(0, loops.Count).Sum(i => Depth(i) % 2 == 0 ? LoopArea(i) : -LoopArea(i));
        public double Perimeter => Enumerable.Range(0, loops.Count).Sum(LoopLen);
        public Point2d Centroid2 { get { double a = 0, x = 0, y = 0; for (int i = 0; i < loops.Count; i++) { var s = LoopArea(i) * (Depth(i) % 2 == 0 ? 1 : -1); var c = SolidBody.Centroid(loops[i]); a += s; x += c.X * s; y += c.Y * s; } return a == 0 ? Point2d.Origin : new Point2d(x / a, y / a); } }
        internal override BrepBody BrepBody()
        {
            if (loops.Count == 0) return null; var f = new BrepFace { Surface = plane }; int id = 1;
            for (int i = 0; i < loops.Count; i++)
            {
                var w = loops[i].Select(p => plane.ToWorld(p)).ToList(); var l = new List<(Curve3d, int)>();
                if (i == 0 && circle > 0) l.Add((new CircularArc3d(plane.ToWorld(SolidBody.Centroid(loops[0])), plane.Normal, circle), id++));
                else if (rings.TryGetValue(i, out var r)) l.Add((new CircularArc3d(plane.ToWorld(SolidBody.Centroid(loops[i])), plane.Normal, r), id++));
                else for (int k = 0; k < w.Count; k++) l.Add((new LineSegment3d(w[k], w[(k + 1) % w.Count]), id++));
                f.Loops.Add(l);
            }
            var b = new BrepBody(); b.Faces.Add(f); return b;
        }
        /// <summary>
        /// Only area, perimeter and the centroid (measured from origin along the given axes) are
        /// filled here. The host also gives moments and products of inertia, principal moments and
        /// axes, radii of gyration and extents.
        /// </summary>
        public RegionAreaProperties AreaProperties(ref Point3d origin, ref Vector3d xAxis, ref Vector3d yAxis)
        {
            var c = plane.ToWorld(Centroid2) - origin; return new RegionAreaProperties(Area, Perimeter, new Point2d(c.DotProduct(xAxis.GetNormal()), c.DotProduct(yAxis.GetNormal())));
        }
        /// <summary>
        /// Only the first loops of both regions are compared here. Regions that partly overlap
        /// throw NotImplementedYet. The host computes the boolean of any overlapping regions.
        /// </summary>
        public void BooleanOperation(BooleanOperationType op, Region other)
        {
            if (other == null || other.loops.Count == 0) return; W();
            var mine = loops.Count == 0 ? new List<Point2d>() : loops[0].Select(p => p).ToList();
            var theirs = other.loops.Select(l => l.Select(p => plane.ToPlane(other.plane.ToWorld(p))).ToList()).ToList();
            bool inside = loops.Count > 0 && theirs[0].All(p => SolidBody.Inside(mine, p)); bool contains = loops.Count > 0 && mine.All(p => SolidBody.Inside(theirs[0], p));
            bool apart = !inside && !contains && !theirs[0].Any(p => SolidBody.Inside(mine, p)) && !mine.Any(p => SolidBody.Inside(theirs[0], p));
            switch (op)
            {
                case BooleanOperationType.BoolSubtract: if (inside) { loops.Add(theirs[0]); if (other.circle > 0) rings[loops.Count - 1] = other.circle; } else if (contains) { loops.Clear(); circle = -1; rings.Clear(); } else if (!apart) throw new Exception(ErrorStatus.NotImplementedYet); break;
                case BooleanOperationType.BoolIntersect: if (contains) { } else if (inside) { loops = theirs; circle = other.circle; rings = new(other.rings); } else if (apart) { loops.Clear(); circle = -1; rings.Clear(); } else throw new Exception(ErrorStatus.NotImplementedYet); break;
                default: if (inside) { } else if (contains) { loops = theirs; circle = other.circle; rings = new(other.rings); } else if (apart) { if (other.circle > 0) rings[loops.Count] = other.circle; foreach (var (k, r) in other.rings) rings[loops.Count + k] = r; loops.AddRange(theirs); } else throw new Exception(ErrorStatus.NotImplementedYet); break;
            }
            other.loops = new(); other.circle = -1;
        }
        internal override IEnumerable<Point3d> ExtPts() => loops.Count == 0 ? Enumerable.Empty<Point3d>() : circle > 0 ? new[] { -1.0, 1 }.SelectMany(s => new[] { plane.ToWorld(SolidBody.Centroid(loops[0])) + plane.XAxis * circle * s, plane.ToWorld(SolidBody.Centroid(loops[0])) + plane.YAxis * circle * s }) : loops.SelectMany(l => l).Select(p => plane.ToWorld(p));
        internal override IEnumerable<Entity> ExplodeParts()
        {
            for (int i = 0; i < loops.Count; i++)
            {
                if (i == 0 && circle > 0) { yield return new Circle(plane.ToWorld(SolidBody.Centroid(loops[0])), plane.Normal, circle) { Layer = Layer }; continue; }
                if (rings.TryGetValue(i, out var r)) { yield return new Circle(plane.ToWorld(SolidBody.Centroid(loops[i])), plane.Normal, r) { Layer = Layer }; continue; }
                var l = loops[i]; for (int k = 0; k < l.Count; k++) yield return new Line(plane.ToWorld(l[k]), plane.ToWorld(l[(k + 1) % l.Count])) { Layer = Layer };
            }
        }
        protected internal override void Transform(Matrix3d m)
        {
            var world = loops.Select(l => l.Select(p => plane.ToWorld(p).TransformBy(m)).ToList()).ToList();
            var o = plane.Origin.TransformBy(m); var x = plane.XAxis.TransformBy(m); var y = plane.YAxis.TransformBy(m); var s = x.Length;
            plane = new Plane(o, x, y); if (circle > 0) circle *= s; rings = rings.ToDictionary(k => k.Key, k => k.Value * s); Normal = plane.Normal;
            loops = world.Select(l => l.Select(p => plane.ToPlane(p)).ToList()).ToList();
        }
        public override object Clone() { var c = (Region)base.Clone(); c.loops = loops.Select(l => l.ToList()).ToList(); c.rings = new(rings); return c; }
    }
    public class RegionAreaProperties
    {
        internal RegionAreaProperties(double area, double perimeter, Point2d centroid) { Area = area; Perimeter = perimeter; Centroid = centroid; }
        public double Area { get; }
        public double Perimeter { get; }
        public Point2d Centroid { get; }
    }

    public class Surface : Entity
    {
        internal SolidBody body;
        /// <summary>
        /// Here only point loops are measured, so curved faces, which carry none, add nothing. The
        /// host measures every face of the surface.
        /// </summary>
        public double GetArea() => body == null ? 0 : body.Faces().Sum(f => f.loops.Sum(l => AreaOf(l)));
        static double AreaOf(List<Point3d> l) { var n = Vector3d.XAxis * 0; for (int i = 0; i < l.Count; i++) n += l[i].GetAsVector().CrossProduct(l[(i + 1) % l.Count].GetAsVector()); return n.Length / 2; }
        protected internal override Extents3d Bounds() => body == null ? throw new Exception(ErrorStatus.NullExtents) : body.Ext;
        protected internal override void Transform(Matrix3d m) { body = body?.Copy(); body?.Transform(m); }
    }

    public enum SectionType { LiveSection = 1, Section2d = 2, Section3d = 4 }
    [Flags] public enum SectionGeometry { IntersectionBoundary = 1, IntersectionFill = 2, BackgroundGeometry = 4, ForegroundGeometry = 8, CurveTangencyLines = 16 }
    public enum SectionGeneration { SourceAllObjects = 1, SourceSelectedObjects = 2, DestinationNewBlock = 16, DestinationReplaceBlock = 32, DestinationFile = 64 }
    public enum SectionState { Plane = 1, Boundary = 2, Volume = 4 }
    public class Section : Entity
    {
        readonly List<Point3d> vertices = new();
        public Section() { }
        public Section(Point3dCollection pts, Vector3d verticalDir) { foreach (Point3d p in pts) vertices.Add(p); VerticalDirection = verticalDir; }
        // a model section's cut line and vertical direction, kept on its drawing entity
        internal void Follow(IEnumerable<Point3d> pts, Vector3d verticalDir) { W(); vertices.Clear(); vertices.AddRange(pts); if (verticalDir.Length > 0) VerticalDirection = verticalDir; }
        public string Name { get; set; } = "";
        public SectionState State { get; set; } = SectionState.Plane;
        public Vector3d VerticalDirection { get; set; } = Vector3d.ZAxis;
        public Vector3d ViewingDirection => vertices.Count < 2 ? Vector3d.XAxis : (vertices[1] - vertices[0]).CrossProduct(VerticalDirection).GetNormal();
        public bool IsLiveSectionEnabled { get; set; }
        public ObjectId Settings { get; set; }
        public double Value => vertices.Count > 0 ? new Plane(vertices[0], ViewingDirection).SignedDistanceTo(Point3d.Origin) : 0;
        public Teigha.Colors.Color IndicatorFillColor { get; set; } = Teigha.Colors.Color.FromColorIndex(Teigha.Colors.ColorMethod.ByAci, 1);
        public int IndicatorTransparency { get; set; } = 70;
        public Point3dCollection Vertices { get { var c = new Point3dCollection(); foreach (var p in vertices) c.Add(p); return c; } }
        public Point3dCollection Boundary => Vertices;
        internal override IEnumerable<Point3d> ExtPts() => vertices;
        protected internal override void Transform(Matrix3d m) { for (int i = 0; i < vertices.Count; i++) vertices[i] = vertices[i].TransformBy(m); VerticalDirection = VerticalDirection.TransformBy(m).GetNormal(); }
    }
    public class SectionSettings : DBObject
    {
        readonly Dictionary<(SectionType, SectionGeometry), bool> visible = new(); readonly Dictionary<SectionType, SectionGeneration> gen = new();
        public SectionType CurrentSectionType { get; set; } = SectionType.LiveSection;
        public SectionGeneration GenerationOptions(SectionType t) => gen.TryGetValue(t, out var g) ? g : SectionGeneration.SourceAllObjects;
        public void SetGenerationOptions(SectionType t, SectionGeneration g) => gen[t] = g;
        public bool Visibility(SectionType t, SectionGeometry g) => !visible.TryGetValue((t, g), out var v) || v;
        public void SetVisibility(SectionType t, SectionGeometry g, bool v) => visible[(t, g)] = v;
        // source objects per section type (handles); the display of each geometry keeps a new settings object's values
        readonly Dictionary<SectionType, List<long>> sources = new();
        public void GetSourceObjects(SectionType t, ObjectIdCollection ids) { if (sources.TryGetValue(t, out var l)) foreach (var h in l) ids.Add(new ObjectId(db, h)); }
        public void SetSourceObjects(SectionType t, ObjectIdCollection ids) { W(); sources[t] = ids.Cast<ObjectId>().Select(i => i.H).ToList(); }
        /// <summary>
        /// These getters give one fixed value for every section type and geometry, and no setter
        /// changes them. The host keeps each setting per type and geometry.
        /// </summary>
        public Teigha.Colors.Color Color(SectionType t, SectionGeometry g) => Teigha.Colors.Color.FromColorIndex(Teigha.Colors.ColorMethod.ByLayer, 256);
        public string Layer(SectionType t, SectionGeometry g) => "0";
        public string Linetype(SectionType t, SectionGeometry g) => "ByLayer";
        public double LinetypeScale(SectionType t, SectionGeometry g) => 1;
        public LineWeight LineWeight(SectionType t, SectionGeometry g) => Teigha.DatabaseServices.LineWeight.ByLayer;
        public string PlotStyleName(SectionType t, SectionGeometry g) => "ByLayer";
        public int FaceTransparency(SectionType t, SectionGeometry g) => 0;
        public int EdgeTransparency(SectionType t, SectionGeometry g) => 0;
        public bool HatchVisibility(SectionType t, SectionGeometry g) => g == SectionGeometry.IntersectionFill;
        public HatchPatternType GetHatchPatternType(SectionType t, SectionGeometry g) => HatchPatternType.PreDefined;
        public string GetHatchPatternName(SectionType t, SectionGeometry g) => "SOLID";
        public double HatchAngle(SectionType t, SectionGeometry g) => 0;
        public double HatchScale(SectionType t, SectionGeometry g) => 1;
        public double HatchSpacing(SectionType t, SectionGeometry g) => 1;
        public bool HiddenLine(SectionType t, SectionGeometry g) => false;
        public bool DivisionLines(SectionType t, SectionGeometry g) => false;
        public ObjectId DestinationBlock(SectionType t) => ObjectId.Null;
        public string DestinationFile(SectionType t) => "";
    }
}

// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }
    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }
    public enum Vertex2dType { SimpleVertex = 0, SplineCtlVertex = 1, SplineFitVertex = 2, CurveFitVertex = 3 }
    public enum Vertex3dType { SimpleVertex = 0, ControlVertex = 1, FitVertex = 2 }
    internal struct Vtx { public Point2d P; public double B, Sw, Ew; }
    // planar bulge polyline geometry in an OCS (shared by Polyline and Polyline2d)
    internal static class Bulge
    {
        internal static (Point2d c, double r, double a0, double sweep) Arc(Point2d p, Point2d q, double b)
        {
            double th = 4 * Math.Atan(b), ch = p.GetDistanceTo(q), r = ch / (2 * Math.Sin(Math.Abs(th) / 2));
            var mid = new Point2d((p.X + q.X) / 2, (p.Y + q.Y) / 2); var d = (q - p).GetNormal(); var left = new Vector2d(-d.Y, d.X);
            double h = r * Math.Cos(th / 2) * Math.Sign(b); var c = mid + left * (r * Math.Cos(Math.Abs(th) / 2) * Math.Sign(b)); c = mid + left * (ch / 2 / Math.Tan(th / 2));
            return (c, Math.Abs(r), Math.Atan2(p.Y - c.Y, p.X - c.X), th);
        }
        internal static Point2d At(Point2d p, Point2d q, double b, double f)
        {
            if (Math.Abs(b) < 1e-12 || p.IsEqualTo(q)) return p + (q - p) * f;
            var (c, r, a0, sw) = Arc(p, q, b); double a = a0 + sw * f; return new Point2d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }
        internal static double Len(Point2d p, Point2d q, double b) => Math.Abs(b) < 1e-12 ? p.GetDistanceTo(q) : Arc(p, q, b).r * Math.Abs(4 * Math.Atan(b));
        internal static double Frac(Point2d p, Point2d q, double b, Point2d x)
        {
            if (Math.Abs(b) < 1e-12 || p.IsEqualTo(q)) { var d = q - p; var l = d.DotProduct(d); return l == 0 ? 0 : Math.Clamp((x - p).DotProduct(d) / l, 0, 1); }
            var (c, r, a0, sw) = Arc(p, q, b); double a = Math.Atan2(x.Y - c.Y, x.X - c.X) - a0; a = sw > 0 ? Num.NormAngle(a) : -Num.NormAngle(-a);
            double f = a / sw; if (f > 1) { double over = (a - sw) / sw, under = (sw > 0 ? 2 * Math.PI - a : -2 * Math.PI - a) / sw; f = Math.Abs(over) < Math.Abs(under) ? 1 : 0; } return Math.Clamp(f, 0, 1);
        }
    }
    public partial class Polyline : Curve
    {
        internal List<Vtx> v = new(); internal bool closed; internal double elevation, constWidth;
        public Polyline() { }
        public Polyline(int vertices) { }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get => elevation; set { W(); elevation = value; } }
        public double Thickness { get; set; }
        public bool IsOnlyLines => v.All(x => Math.Abs(x.B) < 1e-12);
        public double ConstantWidth { get => constWidth; set { W(); constWidth = value; for (int i = 0; i < v.Count; i++) v[i] = new Vtx { P = v[i].P, B = v[i].B, Sw = value, Ew = value }; } }
        public int NumberOfVertices => v.Count;
        public override bool Closed { get => closed; set { W(); closed = value; } }
        public bool ClosedLogically => closed || v.Count > 2 && v[0].P.IsEqualTo(v[^1].P);
        public bool IsClosed() => closed;
        internal int Segs => v.Count < 2 ? 0 : closed ? v.Count : v.Count - 1;
        public int Segments => Segs;
        internal Matrix3d ToW => Matrix3d.PlaneToWorld(Normal);
        internal Point3d W3(Point2d p) => new Point3d(p.X, p.Y, elevation).TransformBy(ToW);
        internal Point2d Ocs2(Point3d p) { var q = p.TransformBy(Matrix3d.WorldToPlane(Normal)); return new Point2d(q.X, q.Y); }
        Vtx V(int i) => v[(i % v.Count + v.Count) % v.Count];
        void Chk(int i, bool allowEnd = false) { if (i < 0 || i > v.Count - (allowEnd ? 0 : 1)) throw new Exception(ErrorStatus.InvalidIndex); }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) { Chk(index, true); W(); v.Insert(index, new Vtx { P = pt, B = bulge, Sw = startWidth, Ew = endWidth }); }
        public void RemoveVertexAt(int index) { Chk(index); W(); v.RemoveAt(index); }
        public Point2d GetPoint2dAt(int i) { Chk(i); return v[i].P; }
        public Point3d GetPoint3dAt(int i) { Chk(i); return W3(v[i].P); }
        public void SetPointAt(int i, Point2d p) { Chk(i); W(); var x = v[i]; x.P = p; v[i] = x; }
        public double GetBulgeAt(int i) { Chk(i); return v[i].B; }
        public void SetBulgeAt(int i, double b) { Chk(i); W(); var x = v[i]; x.B = b; v[i] = x; }
        public double GetStartWidthAt(int i) { Chk(i); return v[i].Sw; }
        public double GetEndWidthAt(int i) { Chk(i); return v[i].Ew; }
        public void SetStartWidthAt(int i, double w) { Chk(i); W(); var x = v[i]; x.Sw = w; v[i] = x; }
        public void SetEndWidthAt(int i, double w) { Chk(i); W(); var x = v[i]; x.Ew = w; v[i] = x; }
        public SegmentType GetSegmentType(int i) { if (i < 0 || i >= Segs) return v.Count == 1 ? SegmentType.Point : SegmentType.Empty; var a = V(i); var b = V(i + 1); return a.P.IsEqualTo(b.P) ? SegmentType.Coincident : Math.Abs(a.B) < 1e-12 ? SegmentType.Line : SegmentType.Arc; }
        public LineSegment2d GetLineSegment2dAt(int i) { if (GetSegmentType(i) != SegmentType.Line) throw new Exception(ErrorStatus.InvalidInput); return new LineSegment2d(V(i).P, V(i + 1).P); }
        public LineSegment3d GetLineSegmentAt(int i) { if (GetSegmentType(i) != SegmentType.Line) throw new Exception(ErrorStatus.InvalidInput); return new LineSegment3d(W3(V(i).P), W3(V(i + 1).P)); }
        public CircularArc2d GetArcSegment2dAt(int i) { if (GetSegmentType(i) != SegmentType.Arc) throw new Exception(ErrorStatus.InvalidInput); var a = V(i); var b = V(i + 1); return new CircularArc2d(a.P, Bulge.At(a.P, b.P, a.B, 0.5), b.P); }
        public CircularArc3d GetArcSegmentAt(int i) { if (GetSegmentType(i) != SegmentType.Arc) throw new Exception(ErrorStatus.InvalidInput); var a = V(i); var b = V(i + 1); return new CircularArc3d(W3(a.P), W3(Bulge.At(a.P, b.P, a.B, 0.5)), W3(b.P)); }
        public void Reset(bool reuse, int vertices) { W(); if (!reuse) v.Clear(); else if (vertices < v.Count) v.RemoveRange(vertices, v.Count - vertices); }
        public override double EndParam => Segs;
        public override Point3d GetPointAtParameter(double t) { if (v.Count == 0) throw new Exception(ErrorStatus.InvalidInput); if (Segs == 0) return W3(v[0].P); if (t < -1e-9 || t > Segs + 1e-9) throw new Exception(ErrorStatus.InvalidInput); int i = Math.Clamp((int)Math.Floor(t), 0, Segs - 1); return W3(Bulge.At(V(i).P, V(i + 1).P, V(i).B, t - i)); }
        public override double GetDistanceAtParameter(double t) { double s = 0; int i = 0; for (; i < Math.Min(Segs, (int)Math.Floor(t)); i++) s += Bulge.Len(V(i).P, V(i + 1).P, V(i).B); if (i < Segs && t > i) { var a = V(i); var b = V(i + 1); double f = t - i; s += Math.Abs(a.B) < 1e-12 ? a.P.GetDistanceTo(b.P) * f : Bulge.Len(a.P, b.P, a.B) * f; } return s; }
        public override double GetParameterAtDistance(double d) { double s = 0; if (d < -1e-9) throw new Exception(ErrorStatus.InvalidInput); for (int i = 0; i < Segs; i++) { double l = Bulge.Len(V(i).P, V(i + 1).P, V(i).B); if (s + l >= d - 1e-12) return i + (l == 0 ? 0 : Math.Clamp((d - s) / l, 0, 1)); s += l; } if (d > s + 1e-9) throw new Exception(ErrorStatus.InvalidInput); return Segs; }
        internal override double ClosestParam(Point3d p)
        {
            var q = Ocs2(p); double best = 0, bd = double.MaxValue;
            for (int i = 0; i < Segs; i++) { var a = V(i); var b = V(i + 1); double f = Bulge.Frac(a.P, b.P, a.B, q); var x = Bulge.At(a.P, b.P, a.B, f); var d = W3(x).DistanceTo(p); if (d < bd - 1e-12) { bd = d; best = i + f; } }
            return best;
        }
        public override Vector3d GetFirstDerivative(double t)
        {
            int i = Math.Clamp((int)Math.Floor(t), 0, Math.Max(0, Segs - 1)); var a = V(i); var b = V(i + 1);
            if (Math.Abs(a.B) < 1e-12) { var d = b.P - a.P; return new Vector3d(d.X, d.Y, 0).TransformBy(ToW); }
            var (c, r, a0, sw) = Bulge.Arc(a.P, b.P, a.B); double ang = a0 + sw * (t - i); return new Vector3d(-Math.Sin(ang) * r * sw, Math.Cos(ang) * r * sw, 0).TransformBy(ToW);
        }
        internal override int Pieces => Math.Max(1, Segs) * (IsOnlyLines ? 1 : 32);
        internal override IEnumerable<Isect.Part> Parts(bool extend)
        {
            for (int i = 0; i < Segs; i++) { int k = i; var a = V(i); var b = V(i + 1); bool line = Math.Abs(a.B) < 1e-12; yield return new Isect.Part(t => W3(Bulge.At(a.P, b.P, a.B, t)), 0, 1, line ? 1 : 32, line, false); }
        }
        internal override IEnumerable<Point3d> ExtPts() { if (IsOnlyLines) return v.Select(x => W3(x.P)); return Samples(); }
        protected internal override Extents3d Bounds() { if (v.Count == 0) throw new Exception(ErrorStatus.NullExtents); var e = Extents3d.None; foreach (var p in ExtPts()) e.AddPoint(p); for (int i = 0; i < Segs; i++) if (GetSegmentType(i) == SegmentType.Arc) foreach (var p in new Arc3(GetArcSegmentAt(i)).Pts()) e.AddPoint(p); return e; }
        sealed class Arc3 { readonly CircularArc3d a; public Arc3(CircularArc3d x) { a = x; } public IEnumerable<Point3d> Pts() { var arc = new Arc(a.Center, a.Normal, a.Radius, 0, 1); var off = arc.X.GetAngleTo(a.ReferenceVector, a.Normal); arc.StartAngle = off + a.StartAngle; arc.EndAngle = off + a.EndAngle; var b = arc.Bounds(); return new[] { b.MinPoint, b.MaxPoint }; } }
        public override double Area
        {
            get
            {
                if (v.Count < 2) return 0; double s = 0; int n = v.Count;
                for (int i = 0; i < n; i++) { var a = v[i].P; var b = v[(i + 1) % n].P; s += a.X * b.Y - b.X * a.Y; }
                double ar = 0; for (int i = 0; i < Segs; i++) { var a = V(i); var b = V(i + 1); if (Math.Abs(a.B) < 1e-12) continue; var (c, r, a0, sw) = Bulge.Arc(a.P, b.P, a.B); ar += Math.Sign(sw) * r * r * (Math.Abs(sw) - Math.Sin(Math.Abs(sw))) / 2; }
                return Math.Abs(s / 2 + ar);
            }
        }
        internal override IEnumerable<Point3d> GripPts() => v.Select(x => W3(x.P));
        internal override void MoveGrips(int[] idx, Vector3d d) { var d2 = d.TransformBy(Matrix3d.WorldToPlane(Normal)); foreach (var i in idx) if (i >= 0 && i < v.Count) { var x = v[i]; x.P = new Point2d(x.P.X + d2.X, x.P.Y + d2.Y); v[i] = x; } }
        public override Plane GetPlane() => new Plane(W3(Point2d.Origin), Normal);
        public override Curve3d GetGeCurve() => new CompositeCurve3d(Enumerable.Range(0, Segs).Select(i => GetSegmentType(i) == SegmentType.Arc ? (Curve3d)GetArcSegmentAt(i) : new LineSegment3d(W3(V(i).P), W3(V(i + 1).P))).ToArray());
        internal override Curve Sub(double a, double b)
        {
            var p = (Polyline)Clone(); p.v = new List<Vtx>(); p.closed = false; int i0 = (int)Math.Floor(a), i1 = (int)Math.Ceiling(b - 1e-12);
            for (int i = i0; i <= i1; i++)
            {
                double s = Math.Max(a, i), e = Math.Min(b, i + 1); var sv = V(i); var pt = Bulge.At(V(i).P, V(i + 1).P, V(i).B, s - i);
                double bulge = i < i1 ? Math.Tan(Math.Atan(sv.B) * (e - s)) : 0; if (i == i1) pt = Bulge.At(V(i - 1 < 0 ? 0 : i - 1).P, V(i).P, V(i - 1 < 0 ? 0 : i - 1).B, 1);
                if (i == i1) { var prev = i - 1; pt = Bulge.At(V(prev).P, V(prev + 1).P, V(prev).B, Math.Min(1, b - prev)); }
                p.v.Add(new Vtx { P = pt, B = bulge, Sw = sv.Sw, Ew = sv.Ew });
            }
            return p;
        }
        internal override Curve WrapSub(double from, double to)
        {
            var p = (Polyline)Clone(); p.closed = false; p.v = new List<Vtx>(); int n = Segs; var first = (Polyline)Sub(from, n); var second = (Polyline)Sub(0, to);
            p.v.AddRange(first.v.Take(first.v.Count - 1)); p.v.AddRange(second.v); return p;
        }
        internal override IEnumerable<Curve> Offset(double d)
        {
            int n = v.Count; if (n < 2) throw new Exception(ErrorStatus.InvalidInput);
            var segs = new List<(Point2d a, Point2d b, double bl)>();
            for (int i = 0; i < Segs; i++)
            {
                var a = V(i); var b = V(i + 1);
                if (Math.Abs(a.B) < 1e-12) { var dir = (b.P - a.P).GetNormal(); var off = new Vector2d(dir.Y, -dir.X) * d; segs.Add((a.P + off, b.P + off, 0)); }
                else { var (c, r, a0, sw) = Bulge.Arc(a.P, b.P, a.B); double nr = r + (sw > 0 ? d : -d); if (nr <= 0) throw new Exception(ErrorStatus.InvalidInput); var pa = c + (a.P - c).GetNormal() * nr; var pb = c + (b.P - c).GetNormal() * nr; segs.Add((pa, pb, a.B)); }
            }
            var p = (Polyline)Clone(); p.v = new List<Vtx>();
            for (int i = 0; i < segs.Count; i++)
            {
                var pt = segs[i].a;
                if (i > 0 || closed) { var prev = segs[(i - 1 + segs.Count) % segs.Count]; if (prev.bl == 0 && segs[i].bl == 0) { var x = new Line2d(prev.a, prev.b); var y = new Line2d(segs[i].a, segs[i].b); var u = x.Direction; var w = y.Direction; double den = u.X * w.Y - u.Y * w.X; if (Math.Abs(den) > 1e-12) { var r = segs[i].a - prev.a; double t = (r.X * w.Y - r.Y * w.X) / den; pt = prev.a + u * t; } } }
                p.v.Add(new Vtx { P = pt, B = segs[i].bl, Sw = V(i).Sw, Ew = V(i).Ew });
            }
            if (!closed) p.v.Add(new Vtx { P = segs[^1].b });
            else if (segs.Count > 0 && segs[^1].bl == 0 && segs[0].bl == 0) { }
            yield return p;
        }
        public override void ReverseCurve() { W(); var r = new List<Vtx>(); int n = v.Count; for (int i = n - 1; i >= 0; i--) { double b = closed ? -V(i - 1).B : (i > 0 ? -v[i - 1].B : 0); r.Add(new Vtx { P = v[i].P, B = b, Sw = i > 0 ? v[i - 1].Ew : 0, Ew = i > 0 ? v[i - 1].Sw : 0 }); } v = r; }
        public override void Extend(bool start, Point3d to) { W(); int i = start ? 0 : v.Count - 1; var x = v[i]; x.P = Ocs2(to); v[i] = x; }
        protected internal override void Transform(Matrix3d m)
        {
            var pts = v.Select(x => W3(x.P).TransformBy(m)).ToList(); var x0 = Plane.Arbitrary(Normal).TransformBy(m); var y0 = Normal.CrossProduct(Plane.Arbitrary(Normal)).TransformBy(m);
            var nn = x0.CrossProduct(y0); bool mirror = nn.DotProduct(Normal.TransformBy(m)) < 0 && false; Normal = nn.GetNormal(); double sc = x0.Length;
            var toP = Matrix3d.WorldToPlane(Normal); elevation = pts.Count > 0 ? pts[0].TransformBy(toP).Z : elevation.Equals(0) ? 0 : elevation;
            for (int i = 0; i < v.Count; i++) { var q = pts[i].TransformBy(toP); var x = v[i]; x.P = new Point2d(q.X, q.Y); x.Sw *= sc; x.Ew *= sc; v[i] = x; }
            constWidth *= sc;
        }
        internal override IEnumerable<Entity> ExplodeParts() { for (int i = 0; i < Segs; i++) { Entity e; if (GetSegmentType(i) == SegmentType.Arc) e = CreateFromGeCurve(GetArcSegmentAt(i)); else e = new Line(W3(V(i).P), W3(V(i + 1).P)); e.SetPropertiesFrom(this); yield return e; } }
    }
    public class Vertex2d : Entity
    {
        public Vertex2d() { }
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth; Tangent = tangent; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        public double Tangent { get; set; }
        public bool TangentUsed { get; set; }
        public Vertex2dType VertexType { get; set; }
        internal override IEnumerable<Point3d> ExtPts() => new[] { Position };
        protected internal override void Transform(Matrix3d m) { Position = Position.TransformBy(m); }
    }
    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; }
        internal override IEnumerable<Point3d> ExtPts() => new[] { Position };
        protected internal override void Transform(Matrix3d m) { Position = Position.TransformBy(m); }
    }
    public abstract class VertexPolyline : Curve, IEnumerable<ObjectId>, IEnumerable
    {
        internal List<long> vs = new(); internal List<Entity> pending = new(); internal bool closed;
        internal IEnumerable<Entity> Verts => db == null ? pending : vs.Select(h => db.Find(h) as Entity).Where(e => e != null && !e.erased);
        internal override void OnAppended() { foreach (var e in pending) { db.AddObject(e, this); vs.Add(e.handle); } pending.Clear(); }
        // a copy holds copies of the vertices (detached, so they wait in pending)
        public override object Clone() { var c = (VertexPolyline)base.Clone(); c.pending = Verts.Select(e => (Entity)e.Clone()).ToList(); c.vs = new(); return c; }
        internal override IEnumerable<long> Children() => base.Children().Concat(vs);
        internal ObjectId Append(Entity e) { W(); if (db == null) { pending.Add(e); return ObjectId.Null; } var id = db.AddObject(e, this); vs.Add(e.handle); return id; }
        internal ObjectId InsertAt(Entity after, Entity e) { W(); if (db == null) { pending.Insert(after == null ? 0 : pending.IndexOf(after) + 1, e); return ObjectId.Null; } var id = db.AddObject(e, this); int i = after == null ? 0 : vs.IndexOf(after.handle) + 1; vs.Insert(i, e.handle); return id; }
        public override bool Closed { get => closed; set { W(); closed = value; } }
        public IEnumerator<ObjectId> GetEnumerator() => Verts.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => db == null ? Verts.GetEnumerator() : GetEnumerator();
        internal abstract Polyline Flat();
        public override double EndParam => Flat().EndParam;
        public override Point3d GetPointAtParameter(double t) => Flat().GetPointAtParameter(t);
        public override Vector3d GetFirstDerivative(double t) => Flat().GetFirstDerivative(t);
        public override double GetDistanceAtParameter(double t) => Flat().GetDistanceAtParameter(t);
        public override double GetParameterAtDistance(double d) => Flat().GetParameterAtDistance(d);
        internal override double ClosestParam(Point3d p) => Flat().ClosestParam(p);
        internal override int Pieces => Flat().Pieces;
        internal override IEnumerable<Isect.Part> Parts(bool extend) => Flat().Parts(false);
        protected internal override Extents3d Bounds() => Flat().Bounds();
        public override Curve3d GetGeCurve() => Flat().GetGeCurve();
        protected internal override void Transform(Matrix3d m) { foreach (var e in Verts) { e.W(); e.Transform(m); } }
        internal override IEnumerable<Point3d> GripPts() => Verts.SelectMany(e => e.ExtPts());
        internal override IEnumerable<Entity> ExplodeParts() => Flat().ExplodeParts().Select(e => { e.SetPropertiesFrom(this); return e; });
    }
    public class Polyline2d : VertexPolyline
    {
        public Polyline2d() { }
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        { PolyType = type; Elevation = elevation; this.closed = closed; DefaultStartWidth = startWidth; DefaultEndWidth = endWidth; for (int i = 0; i < vertices.Count; i++) pending.Add(new Vertex2d(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0, startWidth, endWidth, 0)); }
        public Poly2dType PolyType { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public double DefaultStartWidth { get; set; }
        public double DefaultEndWidth { get; set; }
        /// <summary>
        /// Setting this stub's ConstantWidth changes only the two default widths, and the widths
        /// already stored on each Vertex2d (which Flat reads) stay as they were. The public
        /// Polyline2d also applies the width to every vertex.
        /// </summary>
        public double ConstantWidth { get => DefaultStartWidth; set { DefaultStartWidth = DefaultEndWidth = value; } }
        public ObjectId AppendVertex(Vertex2d v) => Append(v);
        public ObjectId InsertVertexAt(ObjectId indexVertexId, Vertex2d v) => InsertAt(indexVertexId.Peek() as Entity, v);
        public void InsertVertexAt(Vertex2d indexVertex, Vertex2d v) => InsertAt(indexVertex, v);
        public Point3d VertexPosition(Vertex2d v) => new Point3d(v.Position.X, v.Position.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
        public void Straighten() { foreach (var x in Verts.OfType<Vertex2d>()) x.Bulge = 0; PolyType = Poly2dType.SimplePoly; }
        /// <summary>
        /// This stub only records the type, and the vertices and geometry stay unchanged. The
        /// public method converts the polyline to the given fit or spline type.
        /// </summary>
        public void ConvertToPolyType(Poly2dType t) { PolyType = t; }
        internal override Polyline Flat() { var p = new Polyline { Normal = Normal, elevation = Elevation, closed = closed }; foreach (var x in Verts.OfType<Vertex2d>()) p.v.Add(new Vtx { P = new Point2d(x.Position.X, x.Position.Y), B = x.Bulge, Sw = x.StartWidth, Ew = x.EndWidth }); return p; }
        public override double Area => Flat().Area;
    }
    public class Polyline3d : VertexPolyline
    {
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { PolyType = type; this.closed = closed; foreach (var p in vertices) pending.Add(new PolylineVertex3d(p)); }
        public Poly3dType PolyType { get; set; }
        public ObjectId AppendVertex(PolylineVertex3d v) => Append(v);
        public ObjectId InsertVertexAt(ObjectId indexVertexId, PolylineVertex3d v) => InsertAt(indexVertexId.Peek() as Entity, v);
        public void InsertVertexAt(PolylineVertex3d indexVertex, PolylineVertex3d v) => InsertAt(indexVertex, v);
        public void Straighten() { PolyType = Poly3dType.SimplePoly; }
        public void ConvertToPolyType(Poly3dType t) { PolyType = t; }
        internal List<Point3d> Pts => Verts.OfType<PolylineVertex3d>().Select(x => x.Position).ToList();
        internal override Polyline Flat() => throw new Exception(ErrorStatus.NotApplicable);
        public override double EndParam => Math.Max(0, closed ? Pts.Count : Pts.Count - 1);
        public override Point3d GetPointAtParameter(double t) { var p = Pts; if (closed && p.Count > 0) p.Add(p[0]); if (p.Count == 0) throw new Exception(ErrorStatus.InvalidInput); if (p.Count == 1) return p[0]; int i = Math.Clamp((int)Math.Floor(t), 0, p.Count - 2); return p[i] + (p[i + 1] - p[i]) * (t - i); }
        public override Vector3d GetFirstDerivative(double t) { var p = Pts; if (closed) p.Add(p[0]); int i = Math.Clamp((int)Math.Floor(t), 0, p.Count - 2); return p[i + 1] - p[i]; }
        public override double GetDistanceAtParameter(double t) { var p = Pts; if (closed) p.Add(p[0]); double s = 0; for (int i = 0; i < p.Count - 1 && i < t; i++) s += p[i].DistanceTo(p[i + 1]) * Math.Min(1, t - i); return s; }
        public override double GetParameterAtDistance(double d) { var p = Pts; if (closed) p.Add(p[0]); double s = 0; for (int i = 0; i < p.Count - 1; i++) { double l = p[i].DistanceTo(p[i + 1]); if (s + l >= d - 1e-12) return i + (l == 0 ? 0 : (d - s) / l); s += l; } return p.Count - 1; }
        internal override double ClosestParam(Point3d q) { var p = Pts; if (closed) p.Add(p[0]); double best = 0, bd = double.MaxValue; for (int i = 0; i < p.Count - 1; i++) { var d = p[i + 1] - p[i]; double l = d.DotProduct(d), f = l == 0 ? 0 : Math.Clamp((q - p[i]).DotProduct(d) / l, 0, 1); double dist = (p[i] + d * f).DistanceTo(q); if (dist < bd) { bd = dist; best = i + f; } } return best; }
        internal override int Pieces => Math.Max(1, (int)EndParam);
        internal override bool Straight => false;
        internal override IEnumerable<Isect.Part> Parts(bool extend) { var p = Pts; if (closed && p.Count > 0) p.Add(p[0]); for (int i = 0; i < p.Count - 1; i++) { var a = p[i]; var b = p[i + 1]; yield return new Isect.Part(t => a + (b - a) * t, 0, 1, 1, true, false); } }
        protected internal override Extents3d Bounds() { var e = Extents3d.None; var p = Pts; if (p.Count == 0) throw new Exception(ErrorStatus.NullExtents); foreach (var x in p) e.AddPoint(x); return e; }
        public override Curve3d GetGeCurve() { var p = Pts; if (closed) p.Add(p[0]); return new PolylineCurve3d(new Point3dCollection(p)); }
        internal override IEnumerable<Entity> ExplodeParts() { var p = Pts; if (closed) p.Add(p[0]); for (int i = 0; i < p.Count - 1; i++) { var l = new Line(p[i], p[i + 1]); l.SetPropertiesFrom(this); yield return l; } }
        internal override Curve Sub(double a, double b) { var pts = new List<Point3d> { GetPointAtParameter(a) }; for (int i = (int)Math.Floor(a) + 1; i < b; i++) pts.Add(GetPointAtParameter(i)); pts.Add(GetPointAtParameter(b)); var r = new Polyline3d(PolyType, new Point3dCollection(pts), false); r.SetPropertiesFrom(this); return r; }
    }
    public class NurbsData
    {
        public NurbsData() { }
        internal NurbsData(NurbCurve3d n, bool closed) { Degree = n.Deg; Rational = n.IsRational; Closed = closed; Periodic = n.Per; cp = n.Cp.ToList(); k = n.K.ToList(); w = n.W.ToList(); }
        internal List<Point3d> cp = new(); internal List<double> k = new(), w = new();
        public int Degree { get; set; }
        public bool Rational { get; set; }
        public bool Closed { get; set; }
        public bool Periodic { get; set; }
        public double ControlPointTolerance { get; set; } = 1e-10;
        public double KnotTolerance { get; set; } = 1e-10;
        public Point3dCollection GetControlPoints() => new Point3dCollection(cp);
        public DoubleCollection GetKnots() => new DoubleCollection(k.ToArray());
        public DoubleCollection GetWeights() => new DoubleCollection(w.ToArray());
    }
    public class FitData
    {
        internal List<Point3d> pts = new();
        public FitData() { }
        public int Degree { get; set; } = 3;
        public double FitTolerance { get; set; }
        public bool TangentsExist { get; set; }
        public Vector3d StartTangent { get; set; }
        public Vector3d EndTangent { get; set; }
        public KnotParameterizationEnum KnotParam { get; set; } = KnotParameterizationEnum.Chord;
        public Point3dCollection GetFitPoints() => new Point3dCollection(pts);
    }
    public enum KnotParameterizationEnum { Chord = 0, SqrtChord = 1, Uniform = 2, Custom = 15 }
    public partial class Spline : Curve
    {
        internal NurbCurve3d ge = new NurbCurve3d(); internal Vector3d st, et;
        public Spline() { }
        /// <summary>
        /// In this stub the fit tolerance is ignored, so the curve always interpolates the fit
        /// points, unlike the public Spline, where a nonzero tolerance lets the curve pass near
        /// them. The tangent overload below stores its tangents after the fit, so they never shape
        /// the curve, while the public class fits to the given end tangents.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int degree, double fitTolerance) { ge.FromFit(fitPoints.ToArray(), Math.Max(1, degree)); }
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int degree, double fitTolerance) : this(fitPoints, degree, fitTolerance) { st = startTangent; et = endTangent; }
        /// <summary>
        /// The knot parameterization and fit tolerance are ignored in this stub, and the fit uses
        /// the same method whatever kp is. The public Spline uses kp to place the knots.
        /// </summary>
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum kp, int degree, double fitTolerance) { ge.FromFit(fitPoints.ToArray(), degree); ge.Per = periodic; }
        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        { ge = new NurbCurve3d(degree, new KnotCollection().Also2(k => k.AddRange(knots)), controlPoints, rational ? weights : null, periodic); }
        public int Degree { get => ge.Deg; set => ge.Deg = value; }
        public bool IsRational => ge.IsRational;
        public override bool IsPeriodic => ge.Per;
        public int NumControlPoints => ge.Cp.Count;
        public int NumFitPoints => ge.Fit.Count;
        public bool HasFitData => ge.Fit.Count > 0;
        public Vector3d StartFitTangent { get => st; set => st = value; }
        public Vector3d EndFitTangent { get => et; set => et = value; }
        public Point3d GetControlPointAt(int i) => ge.Cp[i];
        public double WeightAt(int i) => ge.WeightAt(i);
        public NurbsData NurbsData { get => new NurbsData(ge, Closed); set { W(); ge = new NurbCurve3d(value.Degree, new KnotCollection().Also2(k => k.AddRange(value.k)), new Point3dCollection(value.cp), value.Rational ? new DoubleCollection(value.w.ToArray()) : null, value.Periodic); } }
        public FitData FitData { get { var f = new FitData { Degree = ge.Deg, TangentsExist = !st.IsZeroLength() || !et.IsZeroLength(), StartTangent = st, EndTangent = et }; f.pts.AddRange(ge.Fit); return f; } set { W(); ge.FromFit(value.pts.ToArray(), value.Degree); st = value.StartTangent; et = value.EndTangent; } }
        public override double StartParam => ge.GetInterval().LowerBound;
        public override double EndParam => ge.GetInterval().UpperBound;
        public override Point3d GetPointAtParameter(double t) => ge.EvaluatePoint(t);
        // exact for a non-rational curve: the derivative curve of degree - 1 over the inner knots
        public override Vector3d GetFirstDerivative(double t)
        {
            int p = ge.Deg, n = ge.Cp.Count; if (ge.IsRational || p < 1 || ge.K.Count < n + p + 1) return base.GetFirstDerivative(t);
            var q = new List<double[]>(); for (int i = 0; i + 1 < n; i++) { double den = ge.K[i + p + 1] - ge.K[i + 1]; var d = den == 0 ? new Vector3d() : (ge.Cp[i + 1] - ge.Cp[i]) * (p / den); q.Add(new[] { d.X, d.Y, d.Z }); }
            var r = DeBoor.Eval(p - 1, ge.K.Skip(1).Take(n + p - 1).ToList(), q, new List<double>(), t, 3); return new Vector3d(r[0], r[1], r[2]);
        }
        internal override int Pieces => Math.Max(16, ge.Cp.Count * 16);
        public override bool Closed { get => ge.IsClosed(); set { if (value) ge.MakeClosed(); } }
        public override Curve3d GetGeCurve() => (Curve3d)ge.Copy();
        public Polyline ToPolyline() => ToPolyline(false, true);
        /// <summary>
        /// This stub ignores both arguments and always returns straight segments through sampled
        /// points. The public method can produce arc segments when convertAsArcs is true.
        /// </summary>
        public Polyline ToPolyline(bool convertAsArcs, bool transform)
        {
            var pts = Samples().ToArray(); var pl = new Polyline(); var plane = GetPlaneOrNull() ?? new Plane(Point3d.Origin, Vector3d.ZAxis); pl.Normal = plane.Normal;
            pl.elevation = pts.Length > 0 ? pts[0].TransformBy(Matrix3d.WorldToPlane(pl.Normal)).Z : 0; int i = 0; foreach (var p in pts) pl.v.Add(new Vtx { P = pl.Ocs2(p) }); pl.SetPropertiesFrom(this); return pl;
        }
        internal override Curve Sub(double a, double b) { var pts = Enumerable.Range(0, 33).Select(i => GetPointAtParameter(a + (b - a) * i / 32)).ToArray(); var s = new Spline(new Point3dCollection(pts), ge.Deg, 0); s.SetPropertiesFrom(this); return s; }
        public override void ReverseCurve() { W(); ge.Cp.Reverse(); ge.Fit.Reverse(); ge.W.Reverse(); double lo = ge.K.First(), hi = ge.K.Last(); ge.K = ge.K.Select(k => lo + hi - k).Reverse().ToList(); }
        protected internal override void Transform(Matrix3d m) { ge.TransformBy(m); st = st.TransformBy(m); et = et.TransformBy(m); }
        internal override IEnumerable<Point3d> GripPts() => HasFitData ? ge.Fit : ge.Cp;
    }
    public abstract partial class Curve
    {
        /// <summary>An arc or ellipse as an exact Spline: rational quadratic pieces of at most a quarter turn (the parameter is the angle about the center).</summary>
        public virtual Spline Spline => this is Arc or Ellipse ? ConicSpline(this is Arc a ? a.Center : ((Ellipse)this).Center) : throw new Exception(ErrorStatus.NotApplicable);
        Spline ConicSpline(Point3d center)
        {
            double a = StartParam, b = EndParam; int n = Math.Max(1, (int)Math.Ceiling((b - a) / (Math.PI / 2) - 1e-9)); double d = (b - a) / n, w = Math.Cos(d / 2);
            var cp = new Point3dCollection { GetPointAtParameter(a) }; var ws = new DoubleCollection { 1 }; var knots = new DoubleCollection { a, a, a };
            for (int i = 0; i < n; i++) { double t = a + d * i; cp.Add(center + (GetPointAtParameter(t + d / 2) - center) / w); ws.Add(w); cp.Add(GetPointAtParameter(t + d)); ws.Add(1); if (i < n - 1) { knots.Add(t + d); knots.Add(t + d); } }
            knots.Add(b); knots.Add(b); knots.Add(b);
            var s = new Spline(2, true, false, false, cp, knots, ws, 0, 0); s.SetPropertiesFrom(this); return s;
        }
    }
    internal static class Also2Ext { public static T Also2<T>(this T v, Action<T> a) { a(v); return v; } }
    public class Helix : Spline
    {
        internal Point3d axisPoint, start = new Point3d(1, 0, 0);
        public Vector3d AxisVector { get; set; } = Vector3d.ZAxis;
        public double BaseRadius { get; set; } = 1;
        public double TopRadius { get; set; } = 1;
        public double Turns { get; set; } = 3;
        public double Height { get; set; } = 1;
        public bool Twist { get; set; } = true;
        public ConstrainType Constrain { get; set; } = ConstrainType.Height;
        public void CreateHelix() { W(); var pts = Enumerable.Range(0, Math.Max(8, (int)(Turns * 32)) + 1).Select(i => Eval((double)i / Math.Max(8, (int)(Turns * 32)))).ToArray(); ge.FromFit(pts, 3); }
        public Point3d GetAxisPoint() => axisPoint;
        public void SetAxisPoint(Point3d p, bool moveStartPoint) { W(); if (moveStartPoint) start += p - axisPoint; axisPoint = p; }
        public override Point3d StartPoint { get => start; set { W(); start = value; } }
        public override double StartParam => 0;
        public override double EndParam => Turns * 2 * Math.PI;
        Point3d Eval(double f)
        {
            var ax = AxisVector.GetNormal(); var r0 = start - axisPoint; r0 -= ax * r0.DotProduct(ax); var x = r0.GetNormal(); var y = ax.CrossProduct(x); double a = f * Turns * 2 * Math.PI * (Twist ? 1 : -1), r = BaseRadius + (TopRadius - BaseRadius) * f;
            return axisPoint + ax * (Height * f) + x * (r * Math.Cos(a)) + y * (r * Math.Sin(a));
        }
        public override Point3d GetPointAtParameter(double t) => Eval(EndParam == 0 ? 0 : t / EndParam);
        internal override int Pieces => Math.Max(32, (int)(Turns * 64));
        protected internal override void Transform(Matrix3d m) { var s = AxisVector.TransformBy(m).Length / Math.Max(1e-300, AxisVector.Length); axisPoint = axisPoint.TransformBy(m); start = start.TransformBy(m); AxisVector = AxisVector.TransformBy(m).GetNormal(); BaseRadius *= s; TopRadius *= s; Height *= s; base.Transform(m); }
    }
}

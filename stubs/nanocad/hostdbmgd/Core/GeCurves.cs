// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Runtime;
namespace Teigha.Geometry
{
    internal static class Num
    {
        public static double Length(Func<double, Point3d> f, double a, double b, int n = 512) { if (b < a) return -Length(f, b, a, n); double s = 0; var p = f(a); for (int i = 1; i <= n; i++) { var q = f(a + (b - a) * i / n); s += p.DistanceTo(q); p = q; } return s; }
        public static double Closest(Func<double, Point3d> f, double a, double b, Point3d p, int n = 256)
        {
            if (double.IsInfinity(a) || double.IsInfinity(b)) return 0;
            double best = a, bd = double.MaxValue, h = (b - a) / n;
            for (int i = 0; i <= n; i++) { double t = a + h * i, d = f(t).DistanceTo(p); if (d < bd) { bd = d; best = t; } }
            double lo = Math.Max(a, best - h), hi = Math.Min(b, best + h), g = (Math.Sqrt(5) - 1) / 2;
            for (int i = 0; i < 80; i++) { double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo); if (f(x1).DistanceTo(p) < f(x2).DistanceTo(p)) hi = x2; else lo = x1; }
            return (lo + hi) / 2;
        }
        public static Vector3d Deriv(Func<double, Point3d> f, double t, double span) { double h = Math.Max(1e-7, Math.Abs(span) * 1e-7); return (f(t + h) - f(t - h)) / (2 * h); }
        // intersections of two sampled parametric curves, refined; returns parameter pairs
        public static List<(double, double)> Intersect(Func<double, Point3d> f, double a0, double a1, int na, Func<double, Point3d> g, double b0, double b1, int nb, double tol = 1e-9)
        {
            var res = new List<(double, double)>();
            for (int i = 0; i < na; i++)
            {
                double s0 = a0 + (a1 - a0) * i / na, s1 = a0 + (a1 - a0) * (i + 1) / na; var p0 = f(s0); var p1 = f(s1);
                for (int j = 0; j < nb; j++)
                {
                    double t0 = b0 + (b1 - b0) * j / nb, t1 = b0 + (b1 - b0) * (j + 1) / nb; var q0 = g(t0); var q1 = g(t1);
                    if (!SegSeg(p0, p1, q0, q1, out double u, out double v)) continue;
                    double s = s0 + (s1 - s0) * u, t = t0 + (t1 - t0) * v;
                    for (int k = 0; k < 30; k++)
                    {
                        var ps = f(s); var qt = g(t); var r = ps - qt; if (r.Length < 1e-14) break;
                        var da = Deriv(f, s, a1 - a0); var db = Deriv(g, t, b1 - b0);
                        double a = da.DotProduct(da), b = -da.DotProduct(db), c = -db.DotProduct(da), d = db.DotProduct(db), e = -r.DotProduct(da), ff = r.DotProduct(db), det = a * d - b * c;
                        if (Math.Abs(det) < 1e-30) break; s += (e * d - b * ff) / det; t += (a * ff - c * e) / det;
                    }
                    s = Math.Clamp(s, Math.Min(a0, a1), Math.Max(a0, a1)); t = Math.Clamp(t, Math.Min(b0, b1), Math.Max(b0, b1));
                    var pt = f(s);
                    if (pt.DistanceTo(g(t)) > Math.Max(1e-6, tol) * Math.Max(1, pt.GetAsVector().Length)) { s = s0 + (s1 - s0) * u; t = t0 + (t1 - t0) * v; pt = f(s); }
                    if (!res.Any(x => f(x.Item1).DistanceTo(pt) < 1e-7 * Math.Max(1, pt.GetAsVector().Length))) res.Add((s, t));
                }
            }
            return res;
        }
        public static bool SegSeg(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out double u, out double v)
        {
            u = v = 0; var d1 = p1 - p0; var d2 = q1 - q0; var r = p0 - q0;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r), c = d1.DotProduct(r), b = d1.DotProduct(d2), den = a * e - b * b;
            if (a < 1e-30 || e < 1e-30 || den <= 1e-14 * a * e) return false;
            u = (b * f - c * e) / den; v = (a * f - b * c) / den; double eps = 1e-9;
            if (u < -eps || u > 1 + eps || v < -eps || v > 1 + eps) return false;
            var pa = p0 + d1 * u; var pb = q0 + d2 * v; return pa.DistanceTo(pb) <= 1e-6 * Math.Max(1, Math.Sqrt(Math.Max(a, e)));
        }
        public static double NormAngle(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
    }
    public abstract class Entity3d : DisposableWrapper
    {
        public virtual Vector3d Normal => Vector3d.ZAxis;
        public virtual double Radius => 0;
        /// <summary>
        /// The base TransformBy returns the object unchanged, so subclasses without an override,
        /// such as Cylinder, Cone, Sphere and BoundBlock3d, ignore the matrix. The host transforms
        /// each geometric entity in place.
        /// </summary>
        public virtual Entity3d TransformBy(Matrix3d m) => this;
        public virtual Entity3d Copy() => (Entity3d)MemberwiseClone();
        public virtual bool IsOn(Point3d p) => IsOn(p, Tolerance.Global);
        /// <summary>
        /// The base gives false for any point unless a subclass overrides it. The host tests the
        /// point against the actual geometry.
        /// </summary>
        public virtual bool IsOn(Point3d p, Tolerance t) => false;
    }
    public abstract class Entity2d : DisposableWrapper { public virtual Entity2d Copy() => (Entity2d)MemberwiseClone(); }
    public abstract class Curve3d : Entity3d
    {
        public abstract Point3d EvaluatePoint(double t);
        public abstract Interval GetInterval();
        double Lo => GetInterval().LowerBound;
        double Hi => GetInterval().UpperBound;
        public virtual Point3d StartPoint => EvaluatePoint(Lo);
        public virtual Point3d EndPoint => EvaluatePoint(Hi);
        public virtual Point3d Center => Point3d.Origin;
        public virtual double StartAngle => 0;
        public virtual double EndAngle => 0;
        public virtual Vector3d Derivative(double t) => Num.Deriv(EvaluatePoint, t, Hi - Lo);
        /// <summary>
        /// Length here is a sum over a 512-chord polyline between the two parameters, and the
        /// tolerance is ignored. The host measures the curve to the requested tolerance.
        /// </summary>
        public virtual double GetLength(double from, double to, double tol) => Num.Length(EvaluatePoint, from, to);
        public double GetLength(double from, double to) => GetLength(from, to, 1e-9);
        public virtual double GetParameterOf(Point3d p) => Num.Closest(EvaluatePoint, Lo, Hi, p);
        /// <summary>
        /// The tolerance overloads here and in GetClosestPointTo, GetDistanceTo and IsClosed drop
        /// their tolerance argument. The host applies it to the test.
        /// </summary>
        public double GetParameterOf(Point3d p, Tolerance t) => GetParameterOf(p);
        public PointOnCurve3d GetClosestPointTo(Point3d p) => new PointOnCurve3d(this, GetParameterOf(p));
        public PointOnCurve3d GetClosestPointTo(Point3d p, Tolerance t) => GetClosestPointTo(p);
        public double GetDistanceTo(Point3d p) => EvaluatePoint(GetParameterOf(p)).DistanceTo(p);
        public double GetDistanceTo(Curve3d other) { var p = GetClosestPointTo(other); return p[0].Point.DistanceTo(p[1].Point); }
        public PointOnCurve3d[] GetClosestPointTo(Curve3d other) => GetClosestPointTo(other, Tolerance.Global);
        public PointOnCurve3d[] GetClosestPointTo(Curve3d other, Tolerance t)
        {
            Interval A = GetInterval(), B = other.GetInterval(); double a0 = A.IsBoundedBelow ? A.LowerBound : -1e6, a1 = A.IsBoundedAbove ? A.UpperBound : 1e6; int n = Pieces * 8; double best = a0, bd = double.MaxValue;
            for (int i = 0; i <= n; i++) { double s = a0 + (a1 - a0) * i / n; double d = other.GetDistanceTo(EvaluatePoint(s)); if (d < bd) { bd = d; best = s; } }
            double h = (a1 - a0) / n, lo = Math.Max(a0, best - h), hi = Math.Min(a1, best + h), g = (Math.Sqrt(5) - 1) / 2;
            for (int i = 0; i < 60; i++) { double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo); if (other.GetDistanceTo(EvaluatePoint(x1)) < other.GetDistanceTo(EvaluatePoint(x2))) hi = x2; else lo = x1; }
            double sa = (lo + hi) / 2; return new[] { new PointOnCurve3d(this, sa), new PointOnCurve3d(other, other.GetParameterOf(EvaluatePoint(sa))) };
        }
        public double GetDistanceTo(Point3d p, Tolerance t) => GetDistanceTo(p);
        public override bool IsOn(Point3d p, Tolerance t) => GetDistanceTo(p) <= Math.Max(Tolerance.P(t), 1e-9);
        public virtual bool IsClosed() => StartPoint.IsEqualTo(EndPoint);
        public bool IsClosed(Tolerance t) => IsClosed();
        public virtual bool IsPeriodic(out double period) { period = 0; return false; }
        public virtual bool IsPlanar(out Plane plane) { var pts = Sample(16); var pl = Plane.Fit(pts); plane = pl; return pts.All(q => pl.DistanceTo(q) < 1e-8 * Math.Max(1, q.GetAsVector().Length)); }
        internal virtual int Pieces => 64;
        internal Point3d[] Sample(int n) { double a = Lo, b = Hi; if (double.IsInfinity(a)) a = -1e6; if (double.IsInfinity(b)) b = 1e6; return Enumerable.Range(0, n + 1).Select(i => EvaluatePoint(a + (b - a) * i / n)).ToArray(); }
        public BoundBlock3d BoundBlock { get { var pts = Sample(Pieces * 4); return new BoundBlock3d(pts); } }
        /// <summary>
        /// This base version builds a new polyline through sampled points, so an arc or spline
        /// comes back as a chain of straight pieces. The host reverses the curve itself and keeps
        /// its kind.
        /// </summary>
        public virtual Curve3d GetReverseParameterCurve() => new PolylineCurve3d(new Point3dCollection(Sample(Pieces).Reverse().ToArray()));
    }
    /// <summary>A curve kept by another modeller, standing for its native curve when it has one.</summary>
    public class ExternalCurve3d : Curve3d
    {
        internal Curve3d native;
        public bool IsNativeCurve => native != null;
        public Curve3d NativeCurve => native;
        public override Point3d EvaluatePoint(double t) => native.EvaluatePoint(t);
        public override Interval GetInterval() => native.GetInterval();
    }
    public enum OffsetCurveExtensionType { Chamfer, Fillet, Extend }
    public class BoundBlock3d : Entity3d
    {
        internal BoundBlock3d(IEnumerable<Point3d> pts) { var a = pts.ToArray(); min = new Point3d(a.Min(p => p.X), a.Min(p => p.Y), a.Min(p => p.Z)); max = new Point3d(a.Max(p => p.X), a.Max(p => p.Y), a.Max(p => p.Z)); }
        readonly Point3d min, max;
        public Point3d GetMinimumPoint() => min;
        public Point3d GetMaximumPoint() => max;
    }
    public class PointOnCurve3d : Entity3d
    {
        public PointOnCurve3d(Curve3d c, double t) { Curve = c; Parameter = t; }
        public Curve3d Curve { get; }
        public double Parameter { get; }
        public Point3d Point => Curve.EvaluatePoint(Parameter);
    }
    public abstract class LinearEntity3d : Curve3d
    {
        internal Point3d P0, P1;
        public Point3d PointOnLine => P0;
        public Vector3d Direction => (P1 - P0).GetNormal();
        public override Point3d EvaluatePoint(double t) => P0 + (P1 - P0) * t;
        public override Vector3d Derivative(double t) => P1 - P0;
        public override double GetLength(double a, double b, double tol) => Math.Abs(b - a) * (P1 - P0).Length;
        public override double GetParameterOf(Point3d p) { var d = P1 - P0; var l = d.DotProduct(d); var t = l == 0 ? 0 : (p - P0).DotProduct(d) / l; var i = GetInterval(); return Math.Clamp(t, i.LowerBound, i.UpperBound); }
        internal override int Pieces => 1;
        public override Entity3d TransformBy(Matrix3d m) { P0 = P0.TransformBy(m); P1 = P1.TransformBy(m); return this; }
        public bool IsParallelTo(LinearEntity3d o) => Direction.IsParallelTo(o.Direction);
        public bool IsColinearTo(LinearEntity3d o) => IsParallelTo(o) && new Line3d(P0, P1).GetDistanceTo(o.P0) < 1e-9;
        public Point3d[] IntersectWith(LinearEntity3d o) => IntersectWith(o, Tolerance.Global);
        public Point3d[] IntersectWith(LinearEntity3d o, Tolerance tol)
        {
            var d1 = P1 - P0; var d2 = o.P1 - o.P0; var n = d1.CrossProduct(d2); if (n.Length < 1e-14 * d1.Length * d2.Length) return null;
            var r = o.P0 - P0; double u = r.CrossProduct(d2).DotProduct(n) / n.DotProduct(n), v = r.CrossProduct(d1).DotProduct(n) / n.DotProduct(n);
            var a = P0 + d1 * u; var b = o.P0 + d2 * v; if (a.DistanceTo(b) > Math.Max(Tolerance.P(tol), 1e-9)) return null;
            var i = GetInterval(); var j = o.GetInterval(); if (!i.Contains(u) || !j.Contains(v)) return null; return new[] { a };
        }
        public Point3d[] IntersectWith(Plane p) { var d = P1 - P0; double den = d.DotProduct(p.Normal); if (Math.Abs(den) < 1e-14) return null; double t = (p.PointOnPlane - P0).DotProduct(p.Normal) / den; return GetInterval().Contains(t) ? new[] { P0 + d * t } : null; }
    }
    public class Line3d : LinearEntity3d
    {
        public Line3d() { P1 = new Point3d(1, 0, 0); }
        public Line3d(Point3d p, Vector3d dir) { P0 = p; P1 = p + dir; }
        public Line3d(Point3d a, Point3d b) { P0 = a; P1 = b; }
        public override Interval GetInterval() => new Interval();
        public void Set(Point3d p, Vector3d dir) { P0 = p; P1 = p + dir; }
    }
    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d() { }
        public LineSegment3d(Point3d a, Point3d b) { P0 = a; P1 = b; }
        public override Interval GetInterval() => new Interval(0, 1, 1e-12);
        public override Point3d StartPoint => P0;
        public override Point3d EndPoint => P1;
        public Point3d MidPoint => P0 + (P1 - P0) * 0.5;
        public double Length => P0.DistanceTo(P1);
        public void Set(Point3d a, Point3d b) { P0 = a; P1 = b; }
        public override Curve3d GetReverseParameterCurve() => new LineSegment3d(P1, P0);
    }
    public class Ray3d : LinearEntity3d
    {
        public Ray3d(Point3d p, Vector3d d) { P0 = p; P1 = p + d; }
        public override Interval GetInterval() => new Interval(0, double.PositiveInfinity, 1e-12);
    }
    public class CircularArc3d : Curve3d
    {
        internal Point3d C; internal Vector3d N = Vector3d.ZAxis, Ref = Vector3d.XAxis; internal double R = 1, A0, A1 = 2 * Math.PI;
        public CircularArc3d() { }
        public CircularArc3d(Point3d center, Vector3d normal, double radius) { C = center; N = normal.GetNormal(); Ref = N.GetPerpendicularVector(); R = radius; }
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d refVec, double radius, double start, double end) { C = center; N = normal.GetNormal(); Ref = (refVec - N * refVec.DotProduct(N)).GetNormal(); R = radius; A0 = start; A1 = end; }
        public CircularArc3d(Point3d a, Point3d m, Point3d b) { Set(a, m, b); }
        public void Set(Point3d center, Vector3d normal, Vector3d refVec, double radius, double start, double end) { C = center; N = normal.GetNormal(); Ref = (refVec - N * refVec.DotProduct(N)).GetNormal(); R = radius; A0 = start; A1 = end; }
        public void Set(Point3d center, Vector3d normal, double radius) { C = center; N = normal.GetNormal(); Ref = N.GetPerpendicularVector(); R = radius; A0 = 0; A1 = 2 * Math.PI; }
        public void Set(Point3d a, Point3d m, Point3d b)
        {
            var n = (m - a).CrossProduct(b - a); if (n.Length < 1e-14) throw new Teigha.Runtime.Exception(ErrorStatus.DegenerateGeometry);
            var ab = b - a; var am = m - a; var nn = n.DotProduct(n);
            C = a + (n.CrossProduct(am) * ab.DotProduct(ab) + ab.CrossProduct(n) * am.DotProduct(am)) / (2 * nn);
            N = n.GetNormal(); R = C.DistanceTo(a); Ref = (a - C).GetNormal(); A0 = 0; A1 = Ang(b);
        }
        /// <summary>
        /// Only two linear curves can be filleted through this overload; any other pair throws
        /// NotImplementedYet. The host also fillets other curve kinds such as arcs.
        /// </summary>
        public void Set(Curve3d c1, Curve3d c2, double radius) { var f = Fillet.Make(c1, c2, radius); Set(f.C, f.N, f.Ref, f.R, f.A0, f.A1); }
        // fillet of any two coplanar curves: the centre lies on both curves' offsets by the radius, on the side facing the other seed; Newton from the seed parameters
        public void Set(Curve3d c1, Curve3d c2, double radius, double p0, double p1)
        {
            var n = !(c1 is LinearEntity3d) ? c1.Normal : !(c2 is LinearEntity3d) ? c2.Normal : c1.Derivative(p0).CrossProduct(c2.Derivative(p1)).GetNormal();
            Vector3d Side(Curve3d c, double t) => n.CrossProduct(c.Derivative(t)).GetNormal();
            double s0 = Math.Sign((c2.EvaluatePoint(p1) - c1.EvaluatePoint(p0)).DotProduct(Side(c1, p0))), s1 = Math.Sign((c1.EvaluatePoint(p0) - c2.EvaluatePoint(p1)).DotProduct(Side(c2, p1)));
            if (s0 == 0 || s1 == 0) throw new Teigha.Runtime.Exception(ErrorStatus.DegenerateGeometry);
            Point3d O0(double t) => c1.EvaluatePoint(t) + Side(c1, t) * (s0 * radius); Point3d O1(double t) => c2.EvaluatePoint(t) + Side(c2, t) * (s1 * radius);
            double a = p0, b = p1; var f = O0(a) - O1(b);
            for (int i = 0; i < 100 && f.Length > 1e-12 * Math.Max(1, radius); i++)
            {
                Vector3d ja = Num.Deriv(O0, a, 1), jb = -Num.Deriv(O1, b, 1); double aa = ja.DotProduct(ja), ab = ja.DotProduct(jb), bb = jb.DotProduct(jb), det = aa * bb - ab * ab;
                if (Math.Abs(det) < 1e-300) throw new Teigha.Runtime.Exception(ErrorStatus.DegenerateGeometry);
                double ra = -ja.DotProduct(f), rb = -jb.DotProduct(f); a += (ra * bb - rb * ab) / det; b += (rb * aa - ra * ab) / det; f = O0(a) - O1(b);
            }
            if (f.Length > 1e-9 * Math.Max(1, radius)) throw new Teigha.Runtime.Exception(ErrorStatus.DegenerateGeometry);
            var c = O0(a); Vector3d u = c1.EvaluatePoint(a) - c, v = c2.EvaluatePoint(b) - c; var nn = u.CrossProduct(v); if (nn.Length < 1e-14) nn = n;
            Set(c, nn, u, radius, 0, u.GetAngleTo(v));
        }
        internal double Ang(Point3d p) { var v = p - C; var y = N.CrossProduct(Ref); return Num.NormAngle(Math.Atan2(v.DotProduct(y), v.DotProduct(Ref))); }
        public override Point3d Center => C;
        public override Vector3d Normal => N;
        public Vector3d ReferenceVector => Ref;
        public override double Radius => R;
        public override double StartAngle => A0;
        public override double EndAngle => A1;
        public override Interval GetInterval() => new Interval(A0, A1, 1e-12);
        public override Point3d EvaluatePoint(double t) => C + Ref * (R * Math.Cos(t)) + N.CrossProduct(Ref) * (R * Math.Sin(t));
        public override Vector3d Derivative(double t) => Ref * (-R * Math.Sin(t)) + N.CrossProduct(Ref) * (R * Math.Cos(t));
        public override double GetLength(double a, double b, double tol) => Math.Abs(b - a) * R;
        public override double GetParameterOf(Point3d p) { var a = Ang(p); if (a < A0 - 1e-12) a += 2 * Math.PI; if (a > A1 + 1e-12) { double d0 = Math.Abs(a - A1), d1 = Math.Abs(a - 2 * Math.PI - A0); a = d1 < d0 ? A0 : A1; } return a; }
        public override bool IsClosed() => Math.Abs(A1 - A0 - 2 * Math.PI) < 1e-10;
        public override Entity3d TransformBy(Matrix3d m) { var c = C.TransformBy(m); var x = Ref.TransformBy(m); var y = N.CrossProduct(Ref).TransformBy(m); R *= x.Length; C = c; Ref = x.GetNormal(); N = x.CrossProduct(y).GetNormal(); return this; }
    }
    internal class Fillet
    {
        internal Point3d C; internal Vector3d N, Ref; internal double R, A0, A1;
        internal static Fillet Make(Curve3d c1, Curve3d c2, double r)
        {
            var l1 = c1 as LinearEntity3d; var l2 = c2 as LinearEntity3d; if (l1 == null || l2 == null) throw new Teigha.Runtime.Exception(ErrorStatus.NotImplementedYet);
            var x = new Line3d(l1.P0, l1.P1).IntersectWith(new Line3d(l2.P0, l2.P1)); if (x == null) throw new Teigha.Runtime.Exception(ErrorStatus.DegenerateGeometry);
            var p = x[0]; var d1 = ((l1.P0.DistanceTo(p) > l1.P1.DistanceTo(p) ? l1.P0 : l1.P1) - p).GetNormal(); var d2 = ((l2.P0.DistanceTo(p) > l2.P1.DistanceTo(p) ? l2.P0 : l2.P1) - p).GetNormal();
            double half = d1.GetAngleTo(d2) / 2; var bis = (d1 + d2).GetNormal(); var c = p + bis * (r / Math.Sin(half)); var t1 = p + d1 * (r / Math.Tan(half)); var t2 = p + d2 * (r / Math.Tan(half));
            var n = (t1 - c).CrossProduct(t2 - c).GetNormal(); return new Fillet { C = c, N = n, Ref = (t1 - c).GetNormal(), R = r, A0 = 0, A1 = (t1 - c).GetAngleTo(t2 - c) };
        }
    }
    public class EllipticalArc3d : Curve3d
    {
        internal Point3d C; internal Vector3d Maj = Vector3d.XAxis, Min = Vector3d.YAxis; internal double Ra = 1, Rb = 1, A0, A1 = 2 * Math.PI;
        public EllipticalArc3d() { }
        public EllipticalArc3d(Point3d c, Vector3d major, Vector3d minor, double majR, double minR, double a0, double a1) { C = c; Maj = major.GetNormal(); Min = minor.GetNormal(); Ra = majR; Rb = minR; A0 = a0; A1 = a1; }
        public override Point3d Center => C;
        public Vector3d MajorAxis => Maj;
        public Vector3d MinorAxis => Min;
        public double MajorRadius => Ra;
        public double MinorRadius => Rb;
        public override double StartAngle => A0;
        public override double EndAngle => A1;
        public override Vector3d Normal => Maj.CrossProduct(Min).GetNormal();
        public override Interval GetInterval() => new Interval(A0, A1, 1e-12);
        public override Point3d EvaluatePoint(double t) => C + Maj * (Ra * Math.Cos(t)) + Min * (Rb * Math.Sin(t));
        public override bool IsClosed() => Math.Abs(A1 - A0 - 2 * Math.PI) < 1e-10;
        public override Entity3d TransformBy(Matrix3d m) { var a = (Maj * Ra).TransformBy(m); var b = (Min * Rb).TransformBy(m); C = C.TransformBy(m); Ra = a.Length; Rb = b.Length; Maj = a.GetNormal(); Min = b.GetNormal(); return this; }
    }
    public abstract class SplineEntity3d : Curve3d { }
    public class NurbCurve3d : SplineEntity3d
    {
        internal int Deg; internal List<double> K = new(); internal List<Point3d> Cp = new(); internal List<double> W = new(); internal List<Point3d> Fit = new(); internal bool Per;
        public NurbCurve3d() { }
        public NurbCurve3d(int degree, KnotCollection knots, Point3dCollection points, bool periodic) : this(degree, knots, points, null, periodic) { }
        public NurbCurve3d(int degree, KnotCollection knots, Point3dCollection points, DoubleCollection weights, bool periodic) { Deg = degree; K.AddRange(knots); Cp.AddRange(points); if (weights != null) W.AddRange(weights); Per = periodic; }
        /// <summary>
        /// This constructor and the next one ignore the tangents, the defined-tangent flags and the
        /// fit tolerance, and always fit a cubic through the points. The host honours end tangents
        /// that are flagged as defined.
        /// </summary>
        public NurbCurve3d(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, bool startTangentDefined, bool endTangentDefined) { FromFit(fitPoints.ToArray(), 3); }
        public NurbCurve3d(Point3dCollection fitPoints, Tolerance tol) { FromFit(fitPoints.ToArray(), 3); }
        /// <summary>
        /// This constructor and the next one drop the periodic flag, so IsPeriodic then reports
        /// false. The host builds a periodic spline when asked.
        /// </summary>
        public NurbCurve3d(int degree, PolylineCurve3d fitPolyline, bool periodic) { FromFit(Enumerable.Range(0, fitPolyline.NumberOfFitPoints).Select(fitPolyline.FitPointAt).ToArray(), degree); }
        public NurbCurve3d(int degree, Point3dCollection fitPoints, bool periodic) { FromFit(fitPoints.ToArray(), degree); }
        // global interpolation of the fit points: chord-length parameters, averaged clamped knots, control points solved
        internal void FromFit(Point3d[] fit, int degree)
        {
            Fit = fit.ToList(); int n = fit.Length; Deg = Math.Max(1, Math.Min(degree, n - 1)); W.Clear(); K.Clear(); Cp = fit.ToList(); if (n < 2) return;
            var u = new double[n]; double tot = 0; for (int i = 1; i < n; i++) tot += fit[i].DistanceTo(fit[i - 1]);
            for (int i = 1; i < n; i++) u[i] = tot == 0 ? (double)i / (n - 1) : u[i - 1] + fit[i].DistanceTo(fit[i - 1]) / tot; u[n - 1] = 1;
            for (int i = 0; i <= Deg; i++) K.Add(0); for (int j = 1; j < n - Deg; j++) { double a = 0; for (int i = j; i < j + Deg; i++) a += u[i]; K.Add(a / Deg); } for (int i = 0; i <= Deg; i++) K.Add(1);
            var A = new double[n, n]; for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) { var unit = new List<double[]>(); for (int k = 0; k < n; k++) unit.Add(new[] { k == c ? 1.0 : 0.0 }); A[r, c] = DeBoor.Eval(Deg, K, unit, W, u[r], 1)[0]; }
            var B = new double[n, 3]; for (int r = 0; r < n; r++) { B[r, 0] = fit[r].X; B[r, 1] = fit[r].Y; B[r, 2] = fit[r].Z; }
            for (int c = 0; c < n; c++)
            {
                int p = c; for (int r = c + 1; r < n; r++) if (Math.Abs(A[r, c]) > Math.Abs(A[p, c])) p = r; if (Math.Abs(A[p, c]) < 1e-14) return;
                for (int k = 0; k < n; k++) (A[c, k], A[p, k]) = (A[p, k], A[c, k]); for (int k = 0; k < 3; k++) (B[c, k], B[p, k]) = (B[p, k], B[c, k]);
                for (int r = 0; r < n; r++) if (r != c) { double f = A[r, c] / A[c, c]; if (f == 0) continue; for (int k = 0; k < n; k++) A[r, k] -= f * A[c, k]; for (int k = 0; k < 3; k++) B[r, k] -= f * B[c, k]; }
            }
            Cp = Enumerable.Range(0, n).Select(i => new Point3d(B[i, 0] / A[i, i], B[i, 1] / A[i, i], B[i, 2] / A[i, i])).ToList();
            // too few fit points for the asked degree: the one Bezier piece is raised to that degree (the same curve)
            while (Deg < degree) { int p = Deg + 1; var q = new List<Point3d> { Cp[0] }; for (int i = 1; i < p; i++) q.Add(Cp[i - 1] + (Cp[i] - Cp[i - 1]) * (1 - (double)i / p)); q.Add(Cp[^1]); Cp = q; Deg = p; K = Enumerable.Repeat(0.0, p + 1).Concat(Enumerable.Repeat(1.0, p + 1)).ToList(); }
        }
        public int Degree => Deg;
        public int NumberOfFitPoints => Fit.Count;
        public Point3d ControlPointAt(int i) => Cp[i];
        public Point3d FitPointAt(int i) => Fit[i];
        public double KnotAt(int i) => K[i];
        public double WeightAt(int i) => W.Count > i ? W[i] : 1;
        public bool IsRational => W.Count > 0 && W.Any(w => Math.Abs(w - 1) > 1e-12);
        public Tolerance FitTolerance { get; set; } = Tolerance.Global;
        public KnotCollection Knots { get { var k = new KnotCollection(); k.AddRange(K); return k; } }
        public override bool IsPeriodic(out double period) { period = Per ? GetInterval().Length : 0; return Per; }
        public void MakeClosed()
        {
            if (IsClosed() || Cp.Count == 0) return;
            if (Deg != 3 || Fit.Count < 3) { Cp[Cp.Count - 1] = Cp[0]; return; }
            // a fitted cubic closes through all its fit points: one Bezier piece a fit point pair, the tangent at each
            // fit point half the chord between its neighbours (so the seam is smooth)
            int n = Fit.Count; Vector3d T(int i) => (Fit[(i + 1) % n] - Fit[(i + n - 1) % n]) / 2;
            Cp = new List<Point3d> { Fit[0] }; K = new List<double> { 0, 0, 0, 0 }; W.Clear();
            for (int i = 0; i < n; i++) { Cp.Add(Fit[i] + T(i) / 3); Cp.Add(Fit[(i + 1) % n] - T(i + 1) / 3); Cp.Add(Fit[(i + 1) % n]); K.AddRange(i < n - 1 ? new double[] { i + 1, i + 1, i + 1 } : new double[] { n, n, n, n }); }
        }
        public NurbCurve3dData DefinitionData => new NurbCurve3dData { Degree = Deg, Rational = IsRational, Periodic = Per, Knots = Knots, ControlPoints = new Point3dCollection(Cp), Weights = new DoubleCollection(W.ToArray()) };
        public override Interval GetInterval() => K.Count == 0 ? new Interval(0, 1, 1e-12) : new Interval(K[Deg], K[K.Count - Deg - 1], 1e-12);
        public override Point3d EvaluatePoint(double t) => DeBoor.Eval(Deg, K, Cp.Select(p => p.ToArray()).ToList(), W, t, 3) is var a ? new Point3d(a) : default;
        public override Entity3d TransformBy(Matrix3d m) { Cp = Cp.Select(p => p.TransformBy(m)).ToList(); Fit = Fit.Select(p => p.TransformBy(m)).ToList(); return this; }
    }
    public struct NurbCurve3dData { public int Degree { get; set; } public bool Rational { get; set; } public bool Periodic { get; set; } public KnotCollection Knots { get; set; } public Point3dCollection ControlPoints { get; set; } public DoubleCollection Weights { get; set; } }
    internal static class DeBoor
    {
        public static double[] Eval(int p, List<double> U, List<double[]> P, List<double> W, double t, int dim)
        {
            int n = P.Count; if (n == 0) return new double[dim]; if (U.Count < n + p + 1) return P[0];
            t = Math.Clamp(t, U[p], U[n]);
            int k = p; while (k < n - 1 && t >= U[k + 1]) k++;
            var d = new double[p + 1][];
            for (int j = 0; j <= p; j++) { var src = P[Math.Clamp(j + k - p, 0, n - 1)]; double w = W.Count > j + k - p && j + k - p >= 0 ? W[j + k - p] : 1; d[j] = new double[dim + 1]; for (int c = 0; c < dim; c++) d[j][c] = src[c] * w; d[j][dim] = w; }
            for (int r = 1; r <= p; r++) for (int j = p; j >= r; j--) { double den = U[j + 1 + k - r] - U[j + k - p]; double a = den == 0 ? 0 : (t - U[j + k - p]) / den; for (int c = 0; c <= dim; c++) d[j][c] = (1 - a) * d[j - 1][c] + a * d[j][c]; }
            var res = new double[dim]; for (int c = 0; c < dim; c++) res[c] = d[p][c] / (d[p][dim] == 0 ? 1 : d[p][dim]); return res;
        }
    }
    public class PolylineCurve3d : SplineEntity3d
    {
        internal List<Point3d> Pts;
        public PolylineCurve3d(Point3dCollection pts) { Pts = pts.ToList(); }
        public int NumberOfFitPoints => Pts.Count;
        public Point3d FitPointAt(int i) => Pts[i];
        public override Interval GetInterval() => new Interval(0, Math.Max(0, Pts.Count - 1), 1e-12);
        public override Point3d EvaluatePoint(double t) { if (Pts.Count == 1) return Pts[0]; int i = Math.Clamp((int)Math.Floor(t), 0, Pts.Count - 2); return Pts[i] + (Pts[i + 1] - Pts[i]) * (t - i); }
        public override double GetLength(double a, double b, double tol) => Num.Length(EvaluatePoint, a, b, Math.Max(1, (int)Math.Ceiling(Math.Abs(b - a))) * 8);
        internal override int Pieces => Math.Max(1, Pts.Count - 1);
        public override Entity3d TransformBy(Matrix3d m) { Pts = Pts.Select(p => p.TransformBy(m)).ToList(); return this; }
    }
    public class CompositeCurve3d : Curve3d
    {
        internal Curve3d[] Cs;
        public CompositeCurve3d(Curve3d[] curves) { Cs = curves; }
        public Curve3d[] GetCurves() => Cs;
        public override Interval GetInterval() => new Interval(0, Cs.Length, 1e-12);
        public override Point3d EvaluatePoint(double t) { int i = Math.Clamp((int)Math.Floor(t), 0, Cs.Length - 1); var iv = Cs[i].GetInterval(); return Cs[i].EvaluatePoint(iv.LowerBound + (t - i) * iv.Length); }
        /// <summary>
        /// The parameters a and b are ignored here: the lengths of all member curves are summed
        /// whatever range is asked. The host measures only the part between the two parameters.
        /// </summary>
        public override double GetLength(double a, double b, double tol) => Cs.Sum(c => c.GetLength(c.GetInterval().LowerBound, c.GetInterval().UpperBound, tol));
        internal override int Pieces => Cs.Length * 16;
        public override Entity3d TransformBy(Matrix3d m) { foreach (var c in Cs) c.TransformBy(m); return this; }
    }
    public class CurveCurveIntersector3d : Entity3d
    {
        readonly List<Point3d> pts = new(); readonly List<(double, double)> pars = new(); readonly List<Interval[]> overlaps = new();
        public CurveCurveIntersector3d(Curve3d a, Curve3d b, Vector3d planeNormal) : this(a, b, planeNormal, Tolerance.Global) { }
        public CurveCurveIntersector3d(Curve3d a, Curve3d b, Interval ra, Interval rb, Vector3d planeNormal) : this(a, b, planeNormal, Tolerance.Global, ra, rb) { }
        public CurveCurveIntersector3d(Curve3d a, Curve3d b, Interval ra, Interval rb, Vector3d planeNormal, Tolerance tol) : this(a, b, planeNormal, tol, ra, rb) { }
        public CurveCurveIntersector3d(Curve3d a, Curve3d b, Vector3d planeNormal, Tolerance tol) : this(a, b, planeNormal, tol, null, null) { }
        CurveCurveIntersector3d(Curve3d a, Curve3d b, Vector3d planeNormal, Tolerance tol, Interval ra, Interval rb)
        {
            // Overlap ranges come only from two colinear linear entities; any other pair yields
            // intersection points alone. The host also reports overlaps for coincident curves such
            // as matching arcs.
            if (a is LinearEntity3d la && b is LinearEntity3d lb && la.IsColinearTo(lb))
            {
                var ia = a.GetInterval(); double s = a.GetParameterOf(b.StartPoint), e = a.GetParameterOf(b.EndPoint); double lo = Math.Max(ia.LowerBound, Math.Min(s, e)), hi = Math.Min(ia.UpperBound, Math.Max(s, e));
                if (hi > lo + 1e-12) { overlaps.Add(new[] { new Interval(lo, hi, 1e-12), new Interval(b.GetParameterOf(a.EvaluatePoint(lo)), b.GetParameterOf(a.EvaluatePoint(hi)), 1e-12) }); return; }
            }
            Interval A = ra ?? a.GetInterval(), B = rb ?? b.GetInterval();
            double a0 = A.IsBoundedBelow ? A.LowerBound : -1e6, a1 = A.IsBoundedAbove ? A.UpperBound : 1e6, b0 = B.IsBoundedBelow ? B.LowerBound : -1e6, b1 = B.IsBoundedAbove ? B.UpperBound : 1e6;
            foreach (var (s, t) in Num.Intersect(a.EvaluatePoint, a0, a1, a.Pieces, b.EvaluatePoint, b0, b1, b.Pieces)) { pars.Add((s, t)); pts.Add(a.EvaluatePoint(s)); }
        }
        public int NumberOfIntersectionPoints => pts.Count;
        public Point3d GetIntersectionPoint(int i) => pts[i];
        public int OverlapCount() => overlaps.Count;
        public Interval[] GetOverlapRanges(int i) => overlaps[i];
    }
    // ---- 2d ----
    public abstract class Curve2d : Entity2d
    {
        public abstract Point2d EvaluatePoint(double t);
        public abstract Interval GetInterval();
        public virtual Point2d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public virtual Point2d EndPoint => EvaluatePoint(GetInterval().UpperBound);
        public virtual Point2d Center => Point2d.Origin;
        public virtual double StartAngle => 0;
        public virtual double EndAngle => 0;
        public virtual bool IsClockWise => false;
        internal Point3d E3(double t) { var p = EvaluatePoint(t); return new Point3d(p.X, p.Y, 0); }
        internal virtual int Pieces => 64;
        /// <summary>
        /// The tolerance passed to GetLength is ignored here; length is a chord sum over 512 steps.
        /// The host honours the tolerance.
        /// </summary>
        public virtual double GetLength(double a, double b, double tol) => Num.Length(E3, a, b);
        public double GetLength(double a, double b) => GetLength(a, b, 1e-9);
        public double GetLength(double a, double b, Tolerance t) => GetLength(a, b, t.EqualPoint);
        public double GetParameterOf(Point2d p) { var i = GetInterval(); return Num.Closest(E3, i.LowerBound, i.UpperBound, new Point3d(p.X, p.Y, 0)); }
        public double GetDistanceTo(Point2d p) => EvaluatePoint(GetParameterOf(p)).GetDistanceTo(p);
        public virtual bool IsClosed() => StartPoint.IsEqualTo(EndPoint);
        public bool IsClosed(Tolerance t) => IsClosed();
        /// <summary>
        /// Uses a fixed distance of 1e-9, whereas the host tests against the global tolerance.
        /// </summary>
        public bool IsOn(Point2d p) => GetDistanceTo(p) < 1e-9;
    }
    public abstract class LinearEntity2d : Curve2d
    {
        internal Point2d P0, P1;
        public Vector2d Direction => (P1 - P0).GetNormal();
        public Point2d PointOnLine => P0;
        public override Point2d EvaluatePoint(double t) => P0 + (P1 - P0) * t;
        public override double GetLength(double a, double b, double tol) => Math.Abs(b - a) * (P1 - P0).Length;
        internal override int Pieces => 1;
    }
    public class Line2d : LinearEntity2d { public Line2d(Point2d a, Point2d b) { P0 = a; P1 = b; } public Line2d(Point2d a, Vector2d d) { P0 = a; P1 = a + d; } public override Interval GetInterval() => new Interval(); }
    public class LineSegment2d : LinearEntity2d
    {
        public LineSegment2d() { }
        public LineSegment2d(Point2d a, Point2d b) { P0 = a; P1 = b; }
        public override Interval GetInterval() => new Interval(0, 1, 1e-12);
        public override Point2d StartPoint => P0;
        public override Point2d EndPoint => P1;
        public Point2d MidPoint => P0 + (P1 - P0) * 0.5;
        public double Length => P0.GetDistanceTo(P1);
    }
    public class CircularArc2d : Curve2d
    {
        internal Point2d C; internal double R = 1, A0, A1 = 2 * Math.PI; internal bool Cw; internal Vector2d Ref = Vector2d.XAxis;
        public CircularArc2d() { }
        public CircularArc2d(Point2d c, double r) { C = c; R = r; }
        public CircularArc2d(Point2d c, double r, double a0, double a1, Vector2d refVec, bool clockwise) { C = c; R = r; A0 = a0; A1 = a1; Ref = refVec.GetNormal(); Cw = clockwise; }
        public CircularArc2d(Point2d a, Point2d m, Point2d b) { var arc = new CircularArc3d(new Point3d(a.X, a.Y, 0), new Point3d(m.X, m.Y, 0), new Point3d(b.X, b.Y, 0)); C = new Point2d(arc.C.X, arc.C.Y); R = arc.R; Cw = arc.N.Z < 0; A0 = Num.NormAngle(Math.Atan2(a.Y - C.Y, a.X - C.X)); A1 = A0 + arc.A1; if (Cw) { A1 = A0; A0 = Num.NormAngle(Math.Atan2(b.Y - C.Y, b.X - C.X)); A1 = A0 + arc.A1; } }
        public override Point2d Center => C;
        public double Radius => R;
        public override double StartAngle => A0;
        public override double EndAngle => A1;
        public override bool IsClockWise => Cw;
        public Vector3d ReferenceVector => new Vector3d(Ref.X, Ref.Y, 0);
        public override Interval GetInterval() => new Interval(A0, A1, 1e-12);
        double RefAng => Math.Atan2(Ref.Y, Ref.X);
        public override Point2d EvaluatePoint(double t) { double a = RefAng + (Cw ? -t : t); return new Point2d(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a)); }
        public override Point2d StartPoint => Cw ? EvaluatePoint(A1) : EvaluatePoint(A0);
        public override Point2d EndPoint => Cw ? EvaluatePoint(A0) : EvaluatePoint(A1);
        public override double GetLength(double a, double b, double tol) => Math.Abs(b - a) * R;
    }
    public class EllipticalArc2d : Curve2d
    {
        internal Point2d C; internal Vector2d Maj = Vector2d.XAxis, Min = Vector2d.YAxis; internal double Ra = 1, Rb = 1, A0, A1 = 2 * Math.PI;
        public EllipticalArc2d(Point2d c, Vector2d major, Vector2d minor, double ra, double rb, double a0, double a1) { C = c; Maj = major.GetNormal(); Min = minor.GetNormal(); Ra = ra; Rb = rb; A0 = a0; A1 = a1; }
        public override Point2d Center => C;
        public Vector2d MajorAxis => Maj;
        public Vector2d MinorAxis => Min;
        public double MajorRadius => Ra;
        public double MinorRadius => Rb;
        public override double StartAngle => A0;
        public override double EndAngle => A1;
        public override bool IsClockWise => Maj.X * Min.Y - Maj.Y * Min.X < 0;
        public override Interval GetInterval() => new Interval(A0, A1, 1e-12);
        public override Point2d EvaluatePoint(double t) => C + Maj * (Ra * Math.Cos(t)) + Min * (Rb * Math.Sin(t));
    }
    public abstract class SplineEntity2d : Curve2d { }
    public class NurbCurve2d : SplineEntity2d
    {
        internal int Deg; internal List<double> K = new(); internal List<Point2d> Cp = new(); internal List<double> W = new(); internal List<Point2d> Fit = new(); internal bool Per;
        public NurbCurve2d(int degree, KnotCollection knots, Point2dCollection points, bool periodic) : this(degree, knots, points, null, periodic) { }
        public NurbCurve2d(int degree, KnotCollection knots, Point2dCollection points, DoubleCollection weights, bool periodic) { Deg = degree; K.AddRange(knots); Cp.AddRange(points); if (weights != null) W.AddRange(weights); Per = periodic; }
        /// <summary>
        /// The tangents and flags are ignored. Only the degree and knots are taken from the fit,
        /// and the control points are set to the fit points themselves, so the curve generally does
        /// not pass through them. The host builds a spline that interpolates the fit points.
        /// </summary>
        public NurbCurve2d(Point2dCollection fit, Vector2d startTangent, Vector2d endTangent, bool s, bool e) { var n = new NurbCurve3d(); n.FromFit(fit.Select(p => new Point3d(p.X, p.Y, 0)).ToArray(), 3); Deg = n.Deg; K = n.K; Cp = fit.ToList(); Fit = fit.ToList(); }
        public int Degree => Deg;
        public int NumFitPoints => Fit.Count;
        public int NumControlPoints => Cp.Count;
        public Point2d GetControlPointAt(int i) => Cp[i];
        public bool IsClosed(Tolerance t) => IsClosed();
        public bool IsEqualTo(Entity2d other, Tolerance t) => other is NurbCurve2d o && o.Deg == Deg && o.Cp.Count == Cp.Count && o.Cp.Zip(Cp).All(z => z.First.IsEqualTo(z.Second, t)) && o.K.Zip(K).All(z => Math.Abs(z.First - z.Second) <= Math.Max(1e-9, t.EqualVector));
        public void SetInterval(Interval i) { if (K.Count == 0) return; double a = K[Deg], b = K[K.Count - Deg - 1], s = (b - a) == 0 ? 1 : (i.UpperBound - i.LowerBound) / (b - a); K = K.Select(k => i.LowerBound + (k - a) * s).ToList(); }
        public NurbCurve2dData DefinitionData => new NurbCurve2dData { Degree = Deg, Rational = W.Any(w => Math.Abs(w - 1) > 1e-12), Periodic = Per, Knots = new KnotCollection().Also(k => k.AddRange(K)), ControlPoints = new Point2dCollection(Cp.ToArray()), Weights = new DoubleCollection(W.ToArray()) };
        public NurbCurve2dFitData FitData => new NurbCurve2dFitData { Degree = Deg, FitPoints = new Point2dCollection(Fit.ToArray()), FitTolerance = Tolerance.Global };
        public override Interval GetInterval() => K.Count == 0 ? new Interval(0, 1, 1e-12) : new Interval(K[Deg], K[K.Count - Deg - 1], 1e-12);
        public override Point2d EvaluatePoint(double t) { var a = DeBoor.Eval(Deg, K, Cp.Select(p => p.ToArray()).ToList(), W, t, 2); return new Point2d(a[0], a[1]); }
    }
    internal static class AlsoExt { public static T Also<T>(this T v, Action<T> a) { a(v); return v; } }
    public struct NurbCurve2dData { public int Degree { get; set; } public bool Rational { get; set; } public bool Periodic { get; set; } public KnotCollection Knots { get; set; } public Point2dCollection ControlPoints { get; set; } public DoubleCollection Weights { get; set; } }
    public struct NurbCurve2dFitData
    {
        public int Degree { get; set; } public Point2dCollection FitPoints { get; set; } public Tolerance FitTolerance { get; set; } public bool TangentsExist { get; set; } public Vector2d StartTangent { get; set; } public Vector2d EndTangent { get; set; } public double KnotParam { get; set; }
        public Point3dCollection GetFitPoints() => new Point3dCollection(FitPoints.Select(p => new Point3d(p.X, p.Y, 0)));
    }
    public class CurveCurveIntersector2d : Entity2d
    {
        readonly List<Point2d> pts = new(); readonly List<Interval[]> overlaps = new();
        public CurveCurveIntersector2d(Curve2d a, Curve2d b) : this(a, b, a.GetInterval(), b.GetInterval(), Tolerance.Global) { }
        public CurveCurveIntersector2d(Curve2d a, Curve2d b, Interval ra, Interval rb, Tolerance tol)
        {
            foreach (var (s, t) in Num.Intersect(a.E3, ra.LowerBound, ra.UpperBound, a.Pieces, b.E3, rb.LowerBound, rb.UpperBound, b.Pieces)) pts.Add(a.EvaluatePoint(s));
            // overlap: sample a; collect runs of a lying on b
            int n = 128; double? st = null; double last = 0;
            for (int i = 0; i <= n; i++) { double t = ra.LowerBound + (ra.UpperBound - ra.LowerBound) * i / n; bool on = b.GetDistanceTo(a.EvaluatePoint(t)) <= Math.Max(1e-7, Tolerance.P(tol)); if (on) { st ??= t; last = t; } if ((!on || i == n) && st != null) { if (last > st) overlaps.Add(new[] { new Interval(st.Value, last, 1e-12), new Interval(b.GetParameterOf(a.EvaluatePoint(st.Value)), b.GetParameterOf(a.EvaluatePoint(last)), 1e-12) }); st = null; } }
        }
        public int NumberOfIntersectionPoints => pts.Count;
        public Point2d GetIntersectionPoint(int i) => pts[i];
        public int OverlapCount => overlaps.Count;
        public Interval[] GetOverlapRanges(int i) => overlaps[i];
    }
    // ---- surfaces ----
    public abstract class Surface : Entity3d
    {
        public virtual bool IsPlane => false;
        public virtual Point3d Origin => Point3d.Origin;
    }
    public class Plane : Surface
    {
        internal Point3d O; internal Vector3d N = Vector3d.ZAxis, X, Y;
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { O = origin; N = normal.GetNormal(); X = Arbitrary(N); Y = N.CrossProduct(X).GetNormal(); }
        public Plane(Point3d origin, Vector3d u, Vector3d v) { O = origin; X = u.GetNormal(); N = u.CrossProduct(v).GetNormal(); Y = N.CrossProduct(X).GetNormal(); }
        public Plane(double a, double b, double c, double d) : this(new Point3d(-a * d / (a * a + b * b + c * c), -b * d / (a * a + b * b + c * c), -c * d / (a * a + b * b + c * c)), new Vector3d(a, b, c)) { }
        internal static Vector3d Arbitrary(Vector3d n) => (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n)).GetNormal();
        internal static Plane Fit(Point3d[] pts)
        {
            if (pts.Length < 2) return new Plane(pts.Length > 0 ? pts[0] : Point3d.Origin, Vector3d.ZAxis);
            var o = pts[0]; Vector3d n = default; for (int i = 1; i < pts.Length && n.Length < 1e-12; i++) for (int j = i + 1; j < pts.Length; j++) { var c = (pts[i] - o).CrossProduct(pts[j] - o); if (c.Length > 1e-9 * Math.Max(1, (pts[i] - o).Length * (pts[j] - o).Length)) { n = c; break; } }
            if (n.Length < 1e-12) { var d = pts[^1] - o; n = d.Length < 1e-12 ? Vector3d.ZAxis : d.GetPerpendicularVector(); if (Vector3d.ZAxis.IsPerpendicularTo(d)) n = Vector3d.ZAxis; }
            return new Plane(o, n);
        }
        public override Vector3d Normal => N;
        public Point3d PointOnPlane => O;
        public override Point3d Origin => O;
        public Vector3d XAxis => X;
        public Vector3d YAxis => Y;
        public override bool IsPlane => true;
        public CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(O, X, Y);
        public void Set(Point3d origin, Vector3d normal) { var p = new Plane(origin, normal); O = p.O; N = p.N; X = p.X; Y = p.Y; }
        internal Point3d ToWorld(Point2d p) => O + X * p.X + Y * p.Y;
        internal Point2d ToPlane(Point3d p) { var v = p - O; return new Point2d(v.DotProduct(X), v.DotProduct(Y)); }
        public double DistanceTo(Point3d p) => Math.Abs((p - O).DotProduct(N));
        public double SignedDistanceTo(Point3d p) => (p - O).DotProduct(N);
        public Point3d ClosestPointTo(Point3d p) => p - N * (p - O).DotProduct(N);
        public bool IsParallelTo(Plane p) => N.IsParallelTo(p.N);
        public override bool IsOn(Point3d p, Tolerance t) => DistanceTo(p) <= Math.Max(Tolerance.P(t), 1e-9);
        public Point3d[] IntersectWith(LinearEntity3d l) => l.IntersectWith(this);
        public Line3d IntersectWith(Plane p) { var d = N.CrossProduct(p.N); if (d.Length < 1e-12) return null; var q = new Line3d(O, N.CrossProduct(d)).IntersectWith(p); return q == null ? null : new Line3d(q[0], d); }
        public override Entity3d TransformBy(Matrix3d m) { var o = O.TransformBy(m); var x = X.TransformBy(m); var y = Y.TransformBy(m); O = o; N = x.CrossProduct(y).GetNormal(); X = x.GetNormal(); Y = N.CrossProduct(X).GetNormal(); return this; }
    }
    public class Cylinder : Surface
    {
        public Cylinder(double radius, Point3d origin, Vector3d axis) { RadiusValue = radius; O = origin; Axis = axis.GetNormal(); }
        internal Point3d O; internal double RadiusValue;
        public Vector3d AxisOfSymmetry => Axis;
        public Vector3d Axis { get; internal set; }
        public override double Radius => RadiusValue;
        public override Point3d Origin => O;
    }
    // the side of a frustum: circles of two radii about one axis (the bridge reads its kind by name)
    public class Cone : Surface
    {
        internal Cone(Point3d origin, Vector3d axis, double baseRadius, double topRadius) { O = origin; Axis = axis; BaseRadius = baseRadius; TopRadius = topRadius; }
        internal Point3d O; internal Vector3d Axis; internal double BaseRadius, TopRadius;
        public override Point3d Origin => O;
    }
    public class Sphere : Surface
    {
        public Sphere(double radius, Point3d center) { RadiusValue = radius; Center = center; }
        internal double RadiusValue;
        public Point3d Center { get; }
        public override double Radius => RadiusValue;
        public override Point3d Origin => Center;
    }
    public class ExternalSurface : Surface { internal Surface Inner; public ExternalSurface(Surface s) { Inner = s; } public bool IsPlane2 => Inner is Plane; public override bool IsPlane => Inner is Plane; }
    public class ExternalBoundedSurface : Surface
    {
        internal Surface Inner; public ExternalBoundedSurface(Surface s) { Inner = s; }
        public Surface BaseSurface => new ExternalSurface(Inner);
        public bool IsCylinder => Inner is Cylinder;
        public override bool IsPlane => Inner is Plane;
    }
}

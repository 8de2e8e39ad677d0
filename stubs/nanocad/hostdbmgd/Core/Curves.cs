// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    public abstract partial class Curve : Entity
    {
        /// <summary>
        /// Gives curve entities their geometry through parameters. Each type maps a parameter to a
        /// point, and the base class builds length, distance lookup, closest points, area,
        /// splitting and Ge conversion from that mapping alone, by sampling Pieces segments and
        /// searching numerically. Line, Ray, Xline, Circle, Arc and Ellipse replace some of these
        /// with closed forms. Where a type falls back to the base, lengths, parameter-at-distance
        /// and closest points are numeric approximations rather than the host's exact results.
        /// </summary>
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public abstract Point3d GetPointAtParameter(double t);
        internal virtual int Pieces => 64;
        internal virtual bool Straight => false;
        internal IEnumerable<Point3d> Samples() { int n = Pieces; double a = StartParam, b = EndParam; for (int i = 0; i <= n; i++) yield return GetPointAtParameter(a + (b - a) * i / n); }
        internal override IEnumerable<Point3d> ExtPts() => Samples();
        internal virtual IEnumerable<Isect.Part> Parts(bool extend) { yield return new Isect.Part(GetPointAtParameter, StartParam, EndParam, Pieces, Straight, false); }
        public virtual Vector3d GetFirstDerivative(double t) => Num.Deriv(GetPointAtParameter, t, EndParam - StartParam);
        public Vector3d GetFirstDerivative(Point3d p) => GetFirstDerivative(GetParameterAtPoint(p));
        public virtual Vector3d GetSecondDerivative(double t) { double h = Math.Max(1e-5, Math.Abs(EndParam - StartParam) * 1e-5); return (GetFirstDerivative(t + h) - GetFirstDerivative(t - h)) / (2 * h); }
        public Vector3d GetSecondDerivative(Point3d p) => GetSecondDerivative(GetParameterAtPoint(p));
        public virtual double GetDistanceAtParameter(double t) => Num.Length(GetPointAtParameter, StartParam, t, Math.Max(1, (int)(Pieces * 8 * Math.Abs(t - StartParam) / Math.Max(1e-12, Math.Abs(EndParam - StartParam)))));
        public virtual double GetParameterAtDistance(double d)
        {
            double len = GetDistanceAtParameter(EndParam); if (d < -1e-9 || d > len + 1e-9) throw new Exception(ErrorStatus.InvalidInput);
            double a = StartParam, b = EndParam; for (int i = 0; i < 100; i++) { double m = (a + b) / 2; if (GetDistanceAtParameter(m) < d) a = m; else b = m; }
            return (a + b) / 2;
        }
        public Point3d GetPointAtDist(double d) => GetPointAtParameter(GetParameterAtDistance(d));
        internal virtual double ClosestParam(Point3d p) => Num.Closest(GetPointAtParameter, StartParam, EndParam, p, Pieces * 4);
        public virtual double GetParameterAtPoint(Point3d p) { var t = ClosestParam(p); if (GetPointAtParameter(t).DistanceTo(p) > 1e-6 * Math.Max(1, p.GetAsVector().Length)) throw new Exception(ErrorStatus.InvalidInput, "Point is not on curve"); return t; }
        public Point3d GetClosestPointTo(Point3d p, bool extend) => extend ? ClosestExtended(p) : GetPointAtParameter(ClosestParam(p));
        internal virtual Point3d ClosestExtended(Point3d p) => GetPointAtParameter(ClosestParam(p));
        public Point3d GetClosestPointTo(Point3d p, Vector3d direction, bool extend)
        {
            var pl = new Plane(p, direction); Func<double, Point3d> f = t => GetPointAtParameter(t).OrthoProject(pl);
            return GetPointAtParameter(Num.Closest(f, StartParam, EndParam, p, Pieces * 4));
        }
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Exception(ErrorStatus.NotApplicable); }
        public virtual bool Closed { get => StartPoint.IsEqualTo(EndPoint, new Tolerance(1e-9, 1e-9)); set => throw new Exception(ErrorStatus.NotApplicable); }
        public virtual bool IsPeriodic => false;
        public double Length => GetDistanceAtParameter(EndParam);
        public virtual double Area
        {
            get
            {
                var pts = Samples().ToArray(); if (pts.Length < 3) return 0; var pl = GetPlaneOrNull(); if (pl == null) return 0; var n = pl.Normal; var s = new Vector3d();
                for (int i = 0; i < pts.Length; i++) s += (pts[i] - pts[0]).CrossProduct(pts[(i + 1) % pts.Length] - pts[0]);
                return Math.Abs(s.DotProduct(n)) / 2;
            }
        }
        /// <summary>
        /// A curve type that does not override this gets a polyline through its Pieces+1 samples
        /// (65 with the default of 64), not the exact Ge curve the host returns for that type.
        /// </summary>
        public virtual Curve3d GetGeCurve() => new PolylineCurve3d(new Point3dCollection(Samples()));
        /// <summary>
        /// The tolerance is ignored in this stub.
        /// </summary>
        public Curve3d GetGeCurve(Tolerance t) => GetGeCurve();
        public static Curve CreateFromGeCurve(Curve3d c) => CreateFromGeCurve(c, null);
        /// <summary>
        /// The tolerance is ignored in this stub, and no normal is passed on.
        /// </summary>
        public static Curve CreateFromGeCurve(Curve3d c, Tolerance t) => CreateFromGeCurve(c, null);
        /// <summary>
        /// The tolerance is ignored in this stub.
        /// </summary>
        public static Curve CreateFromGeCurve(Curve3d c, Vector3d? normal, Tolerance t) => CreateFromGeCurve(c, normal);
        public static Curve CreateFromGeCurve(Curve3d c, Vector3d? normal)
        {
            switch (c)
            {
                case LineSegment3d l: return new Line(l.StartPoint, l.EndPoint);
                case Line3d x: return new Xline { BasePoint = x.PointOnLine, UnitDir = x.Direction };
                case Ray3d r: return new Ray { BasePoint = r.PointOnLine, UnitDir = r.Direction };
                case CircularArc3d a when a.IsClosed(): return new Circle(a.Center, a.Normal, a.Radius);
                case CircularArc3d a: { var arc = new Arc(a.Center, a.Normal, a.Radius, 0, a.EndAngle - a.StartAngle); var ocsX = Plane.Arbitrary(a.Normal); double off = ocsX.GetAngleTo(a.ReferenceVector, a.Normal); arc.StartAngle = Num.NormAngle(off + a.StartAngle); arc.EndAngle = Num.NormAngle(off + a.EndAngle); return arc; }
                case EllipticalArc3d e: return new Ellipse(e.Center, e.Normal, e.MajorAxis * e.MajorRadius, e.MinorRadius / e.MajorRadius, e.StartAngle, e.EndAngle);
                case NurbCurve3d n: { var s = new Spline(); s.ge = n; return s; }
                case PolylineCurve3d p: return new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(p.Pts), false);
                case CompositeCurve3d cc: { var pts = cc.Cs.Select(x => x.StartPoint).Append(cc.Cs[^1].EndPoint).ToList(); var pl = new Polyline(); var plane = new Plane(pts[0], normal ?? Plane.Fit(pts.ToArray()).Normal); pl.Normal = plane.Normal; pl.Elevation = pts[0].TransformBy(Matrix3d.WorldToPlane(pl.Normal)).Z; for (int i = 0; i < cc.Cs.Length; i++) { double b = 0; if (cc.Cs[i] is CircularArc3d a) { b = Math.Tan((a.EndAngle - a.StartAngle) / 4) * (a.Normal.DotProduct(pl.Normal) < 0 ? -1 : 1); } pl.AddVertexAt(i, pl.Ocs2(pts[i]), b, 0, 0); } var last = pl.Ocs2(pts[^1]); if (last.IsEqualTo(pl.GetPoint2dAt(0))) pl.Closed = true; else pl.AddVertexAt(cc.Cs.Length, last, 0, 0, 0); return pl; }
            }
            throw new Exception(ErrorStatus.NotImplementedYet);
        }
        public void SetFromGeCurve(Curve3d c) => SetFromGeCurve(c, null);
        /// <summary>
        /// The tolerance is ignored in this stub.
        /// </summary>
        public void SetFromGeCurve(Curve3d c, Vector3d? normal, Tolerance t) => SetFromGeCurve(c, normal);
        public void SetFromGeCurve(Curve3d c, Vector3d? normal)
        {
            var src = CreateFromGeCurve(c, normal); if (src.GetType() != GetType()) throw new Exception(ErrorStatus.WrongObjectType); W();
            foreach (var f in Snap.Fields(GetType()).Where(f => f.DeclaringType.IsSubclassOf(typeof(Entity)) || f.DeclaringType == typeof(Curve))) f.SetValue(this, Snap.CopyValue(f.GetValue(src)));
        }
        public virtual void Extend(double newParameter) => throw new Exception(ErrorStatus.NotApplicable);
        public virtual void Extend(bool extendStart, Point3d toPoint) => throw new Exception(ErrorStatus.NotApplicable);
        internal virtual Curve Sub(double a, double b) => throw new Exception(ErrorStatus.NotImplementedYet);
        public DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            var ps = parameters.Where(t => t > StartParam + 1e-10 && t < EndParam - 1e-10).Distinct().OrderBy(t => t).ToList(); var r = new DBObjectCollection();
            if (Closed && ps.Count > 0) { if (ps.Count == 1) { r.Add(WrapSub(ps[0], ps[0])); return r; } for (int i = 0; i < ps.Count - 1; i++) r.Add(Sub(ps[i], ps[i + 1])); r.Add(WrapSub(ps[^1], ps[0])); return r; }
            var cuts = new List<double> { StartParam }; cuts.AddRange(ps); cuts.Add(EndParam);
            for (int i = 0; i < cuts.Count - 1; i++) r.Add(Sub(cuts[i], cuts[i + 1]));
            return r;
        }
        /// <summary>
        /// Used when a closed curve is cut across its seam. In the base class it returns a
        /// Polyline3d through sampled points, not a piece of the curve's own type as the host does;
        /// Circle and Ellipse override it.
        /// </summary>
        internal virtual Curve WrapSub(double from, double to) { var pts = new List<Point3d>(); int n = Pieces; double span = EndParam - StartParam; for (int i = 0; i <= n; i++) { double t = from + (to + span - from) * i / n; if (t > EndParam) t -= span; pts.Add(GetPointAtParameter(t)); } return new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts), false); }
        public DBObjectCollection GetSplitCurves(Point3dCollection points) => GetSplitCurves(new DoubleCollection(points.Select(p => GetParameterAtPoint(GetClosestPointTo(p, false))).ToArray()));
        internal virtual IEnumerable<Curve> Offset(double d) => throw new Exception(ErrorStatus.NotImplementedYet);
        public DBObjectCollection GetOffsetCurves(double offsetDist) { var r = new DBObjectCollection(); foreach (var c in Offset(offsetDist)) r.Add(c); return r; }
        public DBObjectCollection GetOffsetCurvesGivenPlaneNormal(Vector3d normal, double offsetDist) { var pl = GetPlaneOrNull(); var d = pl != null && pl.Normal.DotProduct(normal) < 0 ? -offsetDist : offsetDist; return GetOffsetCurves(d); }
        public virtual void ReverseCurve() => throw new Exception(ErrorStatus.NotImplementedYet);
        internal static Vector3d Side(Vector3d tangent, Vector3d normal) => tangent.CrossProduct(normal).GetNormal();
    }
    public partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d a, Point3d b) { sp = a; ep = b; }
        internal Point3d sp, ep;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public override Point3d StartPoint { get => sp; set { W(); sp = value; } }
        public override Point3d EndPoint { get => ep; set { W(); ep = value; } }
        public Vector3d Delta => ep - sp;
        public double Angle { get { var d = Delta.TransformBy(Matrix3d.WorldToPlane(Normal)); return Num.NormAngle(Math.Atan2(d.Y, d.X)); } }
        public override double EndParam => sp.DistanceTo(ep);
        public override Point3d GetPointAtParameter(double t) { var l = sp.DistanceTo(ep); return l == 0 ? sp : sp + (ep - sp) * (t / l); }
        public override Vector3d GetFirstDerivative(double t) => (ep - sp).GetNormal();
        public override double GetDistanceAtParameter(double t) => t;
        public override double GetParameterAtDistance(double d) => d;
        internal override int Pieces => 1;
        internal override bool Straight => true;
        internal override IEnumerable<Point3d> ExtPts() => new[] { sp, ep };
        internal override double ClosestParam(Point3d p) { var d = ep - sp; double l = d.Length; return l == 0 ? 0 : Math.Clamp((p - sp).DotProduct(d) / l, 0, l); }
        internal override Point3d ClosestExtended(Point3d p) { var d = (ep - sp).GetNormal(); return sp + d * (p - sp).DotProduct(d); }
        internal override IEnumerable<Isect.Part> Parts(bool extend) { if (!extend) { yield return new Isect.Part(GetPointAtParameter, 0, EndParam, 1, true, false); yield break; } var s = sp; var d = (ep - sp).GetNormal(); yield return new Isect.Part(t => s + d * t, 0, 1, 1, true, true); }
        public override bool Closed { get => false; set { } }
        public override double Area => 0;
        public override Curve3d GetGeCurve() => new LineSegment3d(sp, ep);
        internal override Curve Sub(double a, double b) { var l = (Line)Clone(); l.sp = GetPointAtParameter(a); l.ep = GetPointAtParameter(b); return l; }
        internal override IEnumerable<Curve> Offset(double d) { var n = Normal; var dir = ep - sp; if (dir.IsParallelTo(n)) throw new Exception(ErrorStatus.InvalidInput); var v = Side(dir, n) * d; var l = (Line)Clone(); l.sp = sp + v; l.ep = ep + v; yield return l; }
        public override void Extend(double t) { W(); var p = GetPointAtParameter(t); if (t < 0) sp = p; else ep = p; }
        public override void Extend(bool start, Point3d to) { W(); if (start) sp = to; else ep = to; }
        public override void ReverseCurve() { W(); (sp, ep) = (ep, sp); }
        protected internal override void Transform(Matrix3d m) { sp = sp.TransformBy(m); ep = ep.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
        internal override void MoveGrips(int[] idx, Vector3d v) { foreach (var i in idx) { if (i == 0) sp += v; else if (i == 1) ep += v; } }
    }
    public class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        public override double EndParam => 1e99;
        public override Point3d GetPointAtParameter(double t) => BasePoint + UnitDir * t;
        public override double GetDistanceAtParameter(double t) => t;
        public override double GetParameterAtDistance(double d) => d;
        internal override double ClosestParam(Point3d p) => Math.Max(0, (p - BasePoint).DotProduct(UnitDir));
        internal override bool Straight => true;
        internal override int Pieces => 1;
        internal override IEnumerable<Isect.Part> Parts(bool extend) { yield return new Isect.Part(t => BasePoint + UnitDir * t, 0, extend ? 1 : 1e9, 1, true, extend); }
        internal override IEnumerable<Point3d> ExtPts() => throw new Exception(ErrorStatus.NullExtents);
        public override Curve3d GetGeCurve() => new Ray3d(BasePoint, UnitDir);
        protected internal override void Transform(Matrix3d m) { BasePoint = BasePoint.TransformBy(m); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }
    public class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        public override double StartParam => -1e99;
        public override double EndParam => 1e99;
        public override Point3d GetPointAtParameter(double t) => BasePoint + UnitDir * t;
        public override double GetDistanceAtParameter(double t) => t;
        internal override double ClosestParam(Point3d p) => (p - BasePoint).DotProduct(UnitDir);
        internal override bool Straight => true;
        internal override int Pieces => 1;
        internal override IEnumerable<Isect.Part> Parts(bool extend) { yield return new Isect.Part(t => BasePoint + UnitDir * t, 0, 1, 1, true, true); }
        internal override IEnumerable<Point3d> ExtPts() => throw new Exception(ErrorStatus.NullExtents);
        public override Curve3d GetGeCurve() => new Line3d(BasePoint, UnitDir);
        protected internal override void Transform(Matrix3d m) { BasePoint = BasePoint.TransformBy(m); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }
    public partial class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal.GetNormal(); Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; } = 1;
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public double Thickness { get; set; }
        public double Circumference { get => 2 * Math.PI * Radius; set => Radius = value / (2 * Math.PI); }
        internal Vector3d X => Plane.Arbitrary(Normal);
        internal Vector3d Y => Normal.CrossProduct(X);
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double t) => Center + X * (Radius * Math.Cos(t)) + Y * (Radius * Math.Sin(t));
        public override Vector3d GetFirstDerivative(double t) => X * (-Radius * Math.Sin(t)) + Y * (Radius * Math.Cos(t));
        public override double GetDistanceAtParameter(double t) => (t - StartParam) * Radius;
        public override double GetParameterAtDistance(double d) => d / Radius;
        internal override double ClosestParam(Point3d p) { var v = p - Center; return Num.NormAngle(Math.Atan2(v.DotProduct(Y), v.DotProduct(X))); }
        public override bool Closed { get => true; set { } }
        public override bool IsPeriodic => true;
        public override double Area => Math.PI * Radius * Radius;
        protected internal override Extents3d Bounds() { var n = Normal; double ex = Radius * Math.Sqrt(Math.Max(0, 1 - n.X * n.X)), ey = Radius * Math.Sqrt(Math.Max(0, 1 - n.Y * n.Y)), ez = Radius * Math.Sqrt(Math.Max(0, 1 - n.Z * n.Z)); return new Extents3d(Center - new Vector3d(ex, ey, ez), Center + new Vector3d(ex, ey, ez)); }
        internal override IEnumerable<Point3d> GripPts() => new[] { Center, GetPointAtParameter(0), GetPointAtParameter(Math.PI / 2), GetPointAtParameter(Math.PI), GetPointAtParameter(1.5 * Math.PI) };
        public override Curve3d GetGeCurve() => new CircularArc3d(Center, Normal, X, Radius, 0, 2 * Math.PI);
        public override Plane GetPlane() => new Plane(Center, Normal);
        internal override Curve Sub(double a, double b) { if (b < a) b += 2 * Math.PI; return new Arc(Center, Normal, Radius, a, b) { layer = layer, color = color, linetype = linetype, lineWeight = lineWeight }; }
        internal override Curve WrapSub(double a, double b) => Sub(a, b);
        internal override IEnumerable<Curve> Offset(double d) { if (Radius + d <= 0) throw new Exception(ErrorStatus.InvalidInput); var c = (Circle)Clone(); c.Radius = Radius + d; yield return c; }
        protected internal override void Transform(Matrix3d m) { var x = X.TransformBy(m); var y = Y.TransformBy(m); Center = Center.TransformBy(m); Radius *= x.Length; Normal = x.CrossProduct(y).GetNormal(); }
        internal override void MoveGrips(int[] idx, Vector3d v) { foreach (var i in idx) { if (i == 0) Center += v; else Radius = (GetPointAtParameter((i - 1) * Math.PI / 2) + v).DistanceTo(Center); } }
    }
    public partial class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) { Center = center; Normal = normal.GetNormal(); Radius = radius; sa = Num.NormAngle(startAngle); ea = Num.NormAngle(endAngle); }
        internal double sa, ea;
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; } = 1;
        public double Thickness { get; set; }
        public double StartAngle { get => sa; set => sa = Num.NormAngle(value); }
        public double EndAngle { get => ea; set => ea = Num.NormAngle(value); }
        public double TotalAngle => ea > sa ? ea - sa : ea - sa + 2 * Math.PI;
        internal Vector3d X => Plane.Arbitrary(Normal);
        internal Vector3d Y => Normal.CrossProduct(X);
        public override double StartParam => sa;
        public override double EndParam => sa + TotalAngle;
        public override Point3d GetPointAtParameter(double t) => Center + X * (Radius * Math.Cos(t)) + Y * (Radius * Math.Sin(t));
        public override Vector3d GetFirstDerivative(double t) => X * (-Radius * Math.Sin(t)) + Y * (Radius * Math.Cos(t));
        public override double GetDistanceAtParameter(double t) => (t - StartParam) * Radius;
        public override double GetParameterAtDistance(double d) => StartParam + d / Radius;
        internal override int Pieces => 32;
        internal override double ClosestParam(Point3d p) { var v = p - Center; double a = Num.NormAngle(Math.Atan2(v.DotProduct(Y), v.DotProduct(X))); if (a < sa) a += 2 * Math.PI; if (a <= EndParam) return a; return GetPointAtParameter(sa).DistanceTo(p) < GetPointAtParameter(EndParam).DistanceTo(p) ? sa : EndParam; }
        internal override Point3d ClosestExtended(Point3d p) { var v = p - Center; double a = Math.Atan2(v.DotProduct(Y), v.DotProduct(X)); return GetPointAtParameter(a); }
        internal override IEnumerable<Isect.Part> Parts(bool extend) { yield return extend ? new Isect.Part(GetPointAtParameter, 0, 2 * Math.PI, 64, false, false) : new Isect.Part(GetPointAtParameter, StartParam, EndParam, 32, false, false); }
        public override bool Closed { get => false; set { } }
        public override double Area { get { double t = TotalAngle; return Radius * Radius * (t - Math.Sin(t)) / 2; } }
        protected internal override Extents3d Bounds()
        {
            var e = Extents3d.None; e.AddPoint(StartPoint); e.AddPoint(EndPoint);
            foreach (var ax in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
            {
                double cx = X.DotProduct(ax), cy = Y.DotProduct(ax); if (Math.Abs(cx) < 1e-15 && Math.Abs(cy) < 1e-15) continue; double a0 = Math.Atan2(cy, cx);
                foreach (var a in new[] { a0, a0 + Math.PI }) { double t = Num.NormAngle(a); if (t < sa) t += 2 * Math.PI; if (t <= EndParam) e.AddPoint(GetPointAtParameter(t)); }
            }
            return e;
        }
        internal override IEnumerable<Point3d> GripPts() => new[] { StartPoint, GetPointAtParameter((StartParam + EndParam) / 2), EndPoint, Center };
        public override Curve3d GetGeCurve() => new CircularArc3d(Center, Normal, X, Radius, StartParam, EndParam);
        public override Plane GetPlane() => new Plane(Center, Normal);
        internal override Curve Sub(double a, double b) { var c = (Arc)Clone(); c.sa = Num.NormAngle(a); c.ea = Num.NormAngle(b); return c; }
        internal override IEnumerable<Curve> Offset(double d) { if (Radius + d <= 0) throw new Exception(ErrorStatus.InvalidInput); var c = (Arc)Clone(); c.Radius = Radius + d; yield return c; }
        public override void Extend(double t) { if (t < StartParam) StartAngle = t; else EndAngle = t; }
        public override void Extend(bool start, Point3d to) { var v = to - Center; double a = Math.Atan2(v.DotProduct(Y), v.DotProduct(X)); if (start) StartAngle = a; else EndAngle = a; }
        public override void ReverseCurve() { W(); Normal = -Normal; var s = StartPoint; var e = EndPoint; var v1 = e - Center; var v0 = s - Center; sa = Num.NormAngle(Math.Atan2(v1.DotProduct(Y), v1.DotProduct(X))); ea = Num.NormAngle(Math.Atan2(v0.DotProduct(Y), v0.DotProduct(X))); }
        protected internal override void Transform(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m); var x = X.TransformBy(m); var y = Y.TransformBy(m);
            Center = Center.TransformBy(m); Radius *= x.Length; Normal = x.CrossProduct(y).GetNormal();
            var vs = s - Center; var ve = e - Center; sa = Num.NormAngle(Math.Atan2(vs.DotProduct(Y), vs.DotProduct(X))); ea = Num.NormAngle(Math.Atan2(ve.DotProduct(Y), ve.DotProduct(X)));
        }
    }
    public partial class Ellipse : Curve
    {
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle) { Set(center, unitNormal, majorAxis, radiusRatio, startAngle, endAngle); }
        public void Set(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            if (radiusRatio <= 0 || radiusRatio > 1 + 1e-12 || majorAxis.IsZeroLength()) throw new Exception(ErrorStatus.InvalidInput);
            // startAngle and endAngle are stored directly as ellipse parameters, whereas the host
            // treats them as geometric angles, so when radiusRatio is below 1 the ends land at
            // different points than in the host.
            W(); Center = center; Normal = unitNormal.GetNormal(); MajorAxis = majorAxis; RadiusRatio = radiusRatio; sa = startAngle; ea = endAngle;
            if (ea <= sa) ea += 2 * Math.PI;
        }
        internal double sa, ea = 2 * Math.PI;
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis) * RadiusRatio;
        public double MajorRadius { get => MajorAxis.Length; set => MajorAxis = MajorAxis.GetNormal() * value; }
        public double MinorRadius { get => MajorAxis.Length * RadiusRatio; set => RadiusRatio = value / MajorAxis.Length; }
        /// <summary>
        /// StartAngle and StartParam share one stored value here, whereas in the host StartAngle is
        /// a geometric angle and StartParam is the ellipse parameter, and the two differ when
        /// RadiusRatio is below 1.
        /// </summary>
        public double StartAngle { get => sa; set => sa = value; }
        public double EndAngle { get => ea; set => ea = value; }
        public bool IsNull => MajorAxis.IsZeroLength();
        public override double StartParam => sa;
        public override double EndParam => ea;
        public override Point3d GetPointAtParameter(double t) => Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t);
        public override Vector3d GetFirstDerivative(double t) => MajorAxis * -Math.Sin(t) + MinorAxis * Math.Cos(t);
        public override bool Closed { get => Math.Abs(ea - sa - 2 * Math.PI) < 1e-10; set { } }
        public override double Area => Closed ? Math.PI * MajorRadius * MinorRadius : base.Area;
        public override Curve3d GetGeCurve() => new EllipticalArc3d(Center, MajorAxis, MinorAxis, MajorRadius, MinorRadius, sa, ea);
        public override Plane GetPlane() => new Plane(Center, Normal);
        internal override Curve Sub(double a, double b) { var c = (Ellipse)Clone(); c.sa = a; c.ea = b; return c; }
        internal override Curve WrapSub(double a, double b) => Sub(a, b + 2 * Math.PI);
        protected internal override void Transform(Matrix3d m) { var a = MajorAxis.TransformBy(m); var b = MinorAxis.TransformBy(m); Center = Center.TransformBy(m); Normal = a.CrossProduct(b).GetNormal(); MajorAxis = a; RadiusRatio = b.Length / a.Length; }
        internal override IEnumerable<Point3d> GripPts() => new[] { Center, Center + MajorAxis, Center + MinorAxis, Center - MajorAxis, Center - MinorAxis };
    }
}

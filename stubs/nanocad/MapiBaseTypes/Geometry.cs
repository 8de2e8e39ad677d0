// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System.Collections;

namespace Multicad.Geometry
{
    /// <summary>Kind of a geometry item. The bridge compares it with several enums of the same meaning, so each converts to it
    /// (one struct with implicit conversions instead of editing some sixty comparisons).</summary>
    public readonly struct GeomKind : IEquatable<GeomKind>
    {
        public readonly int Code; public GeomKind(int code) { Code = code; }
        public const int None = 0, Point = 1, Line = 2, Arc = 3, Ellipse = 4, Nurbs = 5, Polyline = 6, Plane = 7, Cylinder = 8, Surface = 9;
        public static implicit operator GeomKind(EntityGeomType v) => new((int)v & 15 | (int)v & 0xFF00); // 0xFF00: the curve class
        public static implicit operator GeomKind(GeomType v) => new((int)v & 15);
        public static implicit operator GeomKind(GeomTypes v) => new((int)v & 15);
        public static implicit operator GeomKind(GeType v) => new((int)v & 15);
        public static implicit operator GeomKind(GeEntityType v) => new((int)v & 15);
        public static implicit operator GeomKind(EntityType v) => new((int)v & 15);
        public static implicit operator GeomKind(McGeometryType v) => new((int)v & 15);
        public static implicit operator GeomKind(McpGeometryType v) => new((int)v & 15);
        public static implicit operator GeomKind(EntGeomType v) => new((int)v & 15);
        public static implicit operator GeomKind(GeometryType v) => new((int)v & 15);
        public static implicit operator GeomKind(EntityGeometry.Type v) => new((int)v & 15);
        public static implicit operator GeomKind(EntityGeometry.enumGeometryType v) => new((int)v & 15);
        public static implicit operator GeomKind(Multicad.EntityGeometryType v) => new(v switch { EntityGeometryType.kLineGeometry => Line, EntityGeometryType.kArcGeometry => Arc, EntityGeometryType.GT_NURB_CURVE => Nurbs, EntityGeometryType.GT_POLYLINE => Polyline, EntityGeometryType.Plane => Plane, _ => None });
        public static implicit operator GeomKind(Multicad.Constants.GeometryType v) => new(v switch { Constants.GeometryType.LineSeg => Line, Constants.GeometryType.CircArc => Arc, Constants.GeometryType.PolyLine => Polyline, Constants.GeometryType.Nurbs => Nurbs, _ => None });
        public static implicit operator GeomKind(int code) => new(code);
        public static explicit operator int(GeomKind k) => k.Code;
        public static GeomKind operator &(GeomKind a, GeomKind b) => b.Code == 0xFF00 ? (a.Code is Line or Arc or Ellipse or Nurbs or Polyline ? a : new(None)) : new(a.Code & b.Code);
        public static bool operator ==(GeomKind a, GeomKind b) => a.Code == b.Code;
        public static bool operator !=(GeomKind a, GeomKind b) => a.Code != b.Code;
        public bool Equals(GeomKind o) => Code == o.Code;
        public override bool Equals(object o) => o is GeomKind k && k.Code == Code;
        public override int GetHashCode() => Code;
        public override string ToString() => Code == Surface ? "Surface" : ((EntityGeomType)Code).ToString(); // a surface of another kind (a cone, a swept side) has no name among the enum's
    }
    // Values: low 4 bits give the kind (see GeomKind); higher bits only keep aliases distinct.
    public enum EntityGeomType { None = 0, ptPoint = 1, ptConstructionPoint = 17, kLineSeg = 2, EntityGeomType_LineSeg = 18, ptLineSeg = 34, kArc = 3, Circle = 19, ptCircArc = 35, kEllipArc = 4, Ellipse = 20, ptEllipArc = 36, kNurb = 5, EntityGeomType_Spline = 21, ptCompSpline = 37, RC_CURVE = 53, ptPolyline = 6, PLANE = 7, kGeRPlane = 23, RC_PLANE = 39, Face = 55, kGeCylinder = 8, Edge = 66, EDGES = 82, ALL_ELEMENTS = 96 }
    public enum GeomType { None = 0, Or = 3, SweepSurf = 8 }
    public enum GeomTypes { None = 0, GEOM_POLYLINE = 6 }
    public enum GeType { None = 0, GeLineSeg3d = 2, GeCircArc3d = 3 }
    public enum GeEntityType { None = 0, NurbsCurve = 5 }
    public enum EntityType { None = 0, etLineSeg3d = 2, etCircArc3d = 3 }
    public enum McGeometryType { None = 0, BasicNurbsCurve3d = 5 }
    public enum McpGeometryType { None = 0, LineSeg = 2, CircArc = 3, Polyline = 6 }
    public enum EntGeomType { None = 0, kLineSeg = 2, kCircArc = 3, kEllipArc = 4, kNurbCurve = 5, kPolyline3d = 6 }
    public enum GeometryType { None = 0, Line = 2, LINESEG = 18, kLineSeg = 34, Arc = 3, CIRCARC = 19, kCircArc = 35, NurbCurve3d = 5, Polyline = 6 }
    public enum SegPlType { Line, sgLine = Line, segLine = Line, kLineSeg = Line, spLine = Line, PltLineType = Line, Arc, arc = Arc, sgArc = Arc, segArc = Arc, kArcSeg = Arc, spArc = Arc, PltArcType = Arc, Ellipse, segEllips = Ellipse, kEllipsSeg = Ellipse, spElips = Ellipse, NurbCurve, Spline = NurbCurve, segNurb = NurbCurve, kNurbSeg = NurbCurve, spSpl = NurbCurve }

    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualPoint { get; set; }
        public double EqualVector { get; set; }
        public static Tolerance Global => new(1e-10, 1e-10);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : this / l; }
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= 1e-9 * Math.Max(1, Length * v.Length);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public McObjectId ID => McObjectId.Null;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public static Vector3d operator *(double k, Vector3d a) => a * k;
        public static Vector3d operator /(Vector3d a, double k) => new(a.X / k, a.Y / k, a.Z / k);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Point3d : IDisposable
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => default;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public void Dispose() { }
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    /// <summary>Row-major 4x4 affine transform.</summary>
    public struct Matrix3d : IEnumerable<double>
    {
        double[] m;
        public Matrix3d(double[] values) { m = (double[])values.Clone(); }
        double[] M => m ??= new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public double this[int r, int c] => M[r * 4 + c];
        public static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public static Matrix3d Displacement(Vector3d v) => new(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d AlignCoordinateSystem(Point3d o, Vector3d x, Vector3d y, Vector3d z, Point3d o2, Vector3d x2, Vector3d y2, Vector3d z2)
            => Frame(o2, x2, y2, z2) * Frame(o, x, y, z).Inverse();
        internal static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i * 4 + j] = s; }
            return new(r);
        }
        public Matrix3d Inverse()
        {   // affine inverse: transpose-free general 3x3 inverse plus translation
            double a = this[0, 0], b = this[0, 1], c = this[0, 2], d = this[1, 0], e = this[1, 1], f = this[1, 2], g = this[2, 0], h = this[2, 1], i = this[2, 2];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            var n = new double[] { (e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det, 0, (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det, 0, (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det, 0, 0, 0, 0, 1 };
            var inv = new Matrix3d(n); var t = inv.Apply(new Vector3d(this[0, 3], this[1, 3], this[2, 3]));
            n[3] = -t.X; n[7] = -t.Y; n[11] = -t.Z; return new(n);
        }
        internal Point3d Apply(Point3d p) => new(this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3], this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3], this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);
        internal Vector3d Apply(Vector3d p) => new(this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z, this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z, this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z);
        public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)M).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane3d : IDisposable
    {
        public Plane3d() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane3d(Point3d origin, Vector3d normal)
        {
            Origin = origin; Normal = normal.GetNormal();
            var u = Math.Abs(Normal.Z) < 0.9 ? Vector3d.ZAxis.CrossProduct(Normal) : Normal.CrossProduct(Vector3d.XAxis).CrossProduct(Normal);
            if (Math.Abs(Normal.Z) >= 0.9) u = Vector3d.XAxis - Normal * Normal.DotProduct(Vector3d.XAxis);
            DirU = u.GetNormal(); DirV = Normal.CrossProduct(DirU);
        }
        public Plane3d(Point3d origin, Vector3d u, Vector3d v) { Origin = origin; DirU = u.GetNormal(); DirV = v.GetNormal(); Normal = u.CrossProduct(v).GetNormal(); }
        public Point3d Origin { get; set; }
        public Vector3d Normal { get; set; }
        public Vector3d DirU { get; set; }
        public Vector3d DirV { get; set; }
        public Point3d PointOnPlane => Origin;
        public bool IsSuccess => true;
        public static Plane3d XYPlane => new();
        public double SignedDistanceTo(Point3d p) => (p - Origin).DotProduct(Normal);
        public Point3d ToWorld(double u, double v) => Origin + DirU * u + DirV * v;
        public Matrix3d ToWorldMatrix() => Matrix3d.Frame(Origin, DirU, DirV, Normal);
        public void Dispose() { }
    }

    public abstract class Curve3d : IDisposable
    {
        public virtual GeomKind GeometryType => new(GeomKind.None);
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual double Length => (EndPoint - StartPoint).Length;
        public double LengthOfCurve => Length;
        internal virtual Point3d PointAt(double param) => StartPoint + (EndPoint - StartPoint) * param;
        /// <summary>Point at a parameter; the list holds the first <paramref name="count"/> derivatives (by central differences).</summary>
        public Point3d EvalPoint(double param, int count, out List<Vector3d> derivatives)
        {
            var p = PointAt(param); derivatives = new(); const double h = 1e-6;
            // This stub returns only the first derivative, taken by a central difference with step
            // 1e-6, whatever count asks for; a real geometry library such as nanoCAD's gives the
            // requested number of derivatives from the curve itself.
            if (count >= 1) { var a = PointAt(param + h); var b = PointAt(param - h); derivatives.Add((a - b) / (2 * h)); }
            return p;
        }
        public virtual void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        public void Dispose() { }
    }

    public class LineSeg3d : Curve3d
    {
        public LineSeg3d() { }
        public LineSeg3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public override GeomKind GeometryType => new(GeomKind.Line);
        public Point3d MidPoint => StartPoint + (EndPoint - StartPoint) * 0.5;
        /// <summary>
        /// The tolerance argument is ignored in this stub, which uses a fixed relative test on the
        /// cross product instead; the library's overload applies the tolerance it is given.
        /// </summary>
        public bool IsParallelTo(LineSeg3d other, Tolerance tol = default) => (EndPoint - StartPoint).IsParallelTo(other.EndPoint - other.StartPoint);
        public LineSeg3d LineSeg => this;
        public CircArc3d CircArc => null;
        public object CylinderSurf => null;
        public Point3d Point => StartPoint;
        public Point3d Plane => StartPoint;
        public Curve3d AsCurve() => this;
    }

    public class Line3d : LineSeg3d
    {
        public Line3d(Point3d point, Vector3d direction) : base(point, point + direction) { }
    }

    public class CircArc3d : Curve3d
    {
        public CircArc3d() { }
        public CircArc3d(Point3d center, Vector3d normal, double radius) : this(center, normal, Perp(normal), radius, 0, 2 * Math.PI) { }
        public CircArc3d(Point3d center, Vector3d normal, Vector3d refVector, double radius, double startAng, double endAng)
        { Center = center; Normal = normal.GetNormal(); RefVector = refVector.GetNormal(); Radius = radius; StartAng = startAng; EndAng = endAng; }
        public CircArc3d(Point3d p1, Point3d p2, Point3d p3)
        {   // circle through three points
            Vector3d a = p1 - p3, b = p2 - p3; var n = a.CrossProduct(b); var nl = n.Length * n.Length;
            var c = p3 + ((b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n)) * (0.5 / nl);
            Center = c; Normal = n.GetNormal(); Radius = (p1 - c).Length; RefVector = (p1 - c).GetNormal();
            StartAng = 0; var y = Normal.CrossProduct(RefVector); var v = p3 - c; var e = Math.Atan2(v.DotProduct(y), v.DotProduct(RefVector)); EndAng = e <= 0 ? e + 2 * Math.PI : e;
        }
        static Vector3d Perp(Vector3d n) { var v = Math.Abs(n.GetNormal().Z) > 0.9 ? Vector3d.XAxis : Vector3d.ZAxis.CrossProduct(n); return v.GetNormal(); }
        public override GeomKind GeometryType => new(GeomKind.Arc);
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public Vector3d RefVector { get; set; }
        public double Radius { get; set; }
        public double StartAng { get; set; }
        public double EndAng { get; set; }
        Point3d At(double a) { var y = Normal.CrossProduct(RefVector); return Center + RefVector * (Radius * Math.Cos(a)) + y * (Radius * Math.Sin(a)); }
        public override Point3d StartPoint { get => At(StartAng); set { } }
        public override Point3d EndPoint { get => At(EndAng); set { } }
        public override double Length => Radius * Math.Abs(EndAng - StartAng);
        public bool IsClosed() => Math.Abs(Math.Abs(EndAng - StartAng) - 2 * Math.PI) < 1e-9;
        internal override Point3d PointAt(double param) => At(param);
        public override void TransformBy(Matrix3d m) { var c = Center; Center = c.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); var r = RefVector.TransformBy(m); Radius *= r.Length; RefVector = r.GetNormal(); }
    }

    public class EllipArc3d : Curve3d
    {
        public EllipArc3d(Point3d center, Vector3d majorAxis, Vector3d minorAxis, double majorRadius, double minorRadius, double startAng = 0, double endAng = 2 * Math.PI)
        { Center = center; MajorAxis = majorAxis; MinorAxis = minorAxis; MajorRadius = majorRadius; MinorRadius = minorRadius; StartAng = startAng; EndAng = endAng; }
        public override GeomKind GeometryType => new(GeomKind.Ellipse);
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public Vector3d MinorAxis { get; set; }
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }
        public double StartAng { get; set; }
        public double EndAng { get; set; }
        public Vector3d Normal => MajorAxis.CrossProduct(MinorAxis).GetNormal();
        Point3d At(double a) => Center + MajorAxis.GetNormal() * (MajorRadius * Math.Cos(a)) + MinorAxis.GetNormal() * (MinorRadius * Math.Sin(a));
        public override Point3d StartPoint { get => At(StartAng); set { } }
        public override Point3d EndPoint { get => At(EndAng); set { } }
        public bool IsClosed() => Math.Abs(Math.Abs(EndAng - StartAng) - 2 * Math.PI) < 1e-9;
        public override double Length { get { double s = 0; var p = At(StartAng); for (int i = 1; i <= 256; i++) { var q = At(StartAng + (EndAng - StartAng) * i / 256); s += (q - p).Length; p = q; } return s; } }
    }

    public class GeomKnotVector : IDisposable, IEnumerable<double>
    {
        readonly List<double> knots;
        public GeomKnotVector(IEnumerable<double> values) { knots = values.ToList(); }
        public int Count => knots.Count;
        public double Tolerance { get; set; } = 1e-10;
        public double this[int i] => knots[i];
        public IEnumerator<double> GetEnumerator() => knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class NurbCurve3d : Curve3d
    {
        readonly List<Point3d> points; readonly List<double> weights; readonly List<Point3d> fit;
        public NurbCurve3d(int degree, GeomKnotVector knots, IEnumerable<Point3d> controlPoints, bool periodic) : this(degree, knots, controlPoints, null, periodic) { }
        public NurbCurve3d(int degree, GeomKnotVector knots, IEnumerable<Point3d> controlPoints, IEnumerable<double> weights, bool periodic)
        { Degree = degree; Knots = knots; points = controlPoints.ToList(); this.weights = weights?.ToList(); Periodic = periodic; }
        /// <summary>
        /// This stub stores the fit points directly as control points, with an empty knot vector
        /// and the tangents ignored, so no spline is fitted through them as the library would do.
        /// StartParam and EndParam then fall back to 0 and 1.
        /// </summary>
        public NurbCurve3d(IEnumerable<Point3d> fitPoints, Vector3d startTangent, Vector3d endTangent) { fit = fitPoints.ToList(); points = fit; Degree = 3; Knots = new GeomKnotVector(Array.Empty<double>()); }
        public override GeomKind GeometryType => new(GeomKind.Nurbs);
        bool Periodic;
        public int Degree { get; }
        public GeomKnotVector Knots { get; }
        public bool Rational => weights != null;
        public Tolerance FitTolerance { get; set; } = Tolerance.Global;
        public int NumControlPoints => points.Count;
        public int NumKnots => Knots.Count;
        public int NumWeights => weights?.Count ?? 0;
        public Point3d ControlPointAt(int i) => points[i];
        public double KnotAt(int i) => Knots[i];
        public double WeightAt(int i) => weights?[i] ?? 1;
        public double StartParam => NumKnots > 0 ? Knots[Degree] : 0;
        public double EndParam => NumKnots > 0 ? Knots[NumKnots - Degree - 1] : 1;
        /// <summary>
        /// In this stub these are the first and last control points, and their setters do nothing.
        /// That gives the curve's ends only for a clamped spline, while the library evaluates the
        /// curve at its start and end parameters.
        /// </summary>
        public override Point3d StartPoint { get => points[0]; set { } }
        public override Point3d EndPoint { get => points[^1]; set { } }
        public bool HasFitData => fit != null;
        public bool GetFitData(ref List<Point3d> fitPoints, ref Tolerance tol, ref bool tangentsExist, ref Vector3d startTangent, ref Vector3d endTangent)
        { if (fit == null) return false; fitPoints = fit.ToList(); tangentsExist = false; return true; }
        public bool IsClosed() => StartPoint == EndPoint;
        public bool IsPeriodic(ref double period) { period = EndParam - StartParam; return Periodic; }
        public bool IsPlanar(out Plane3d plane)
        {
            plane = null; if (points.Count < 3) return true;
            Vector3d n = default; for (int i = 2; i < points.Count && n.Length < 1e-12; i++) n = (points[1] - points[0]).CrossProduct(points[i] - points[0]);
            if (n.Length < 1e-12) return true; plane = new Plane3d(points[0], n);
            foreach (var p in points) if (Math.Abs(plane.SignedDistanceTo(p)) > 1e-9) { plane = null; return false; }
            return true;
        }
        /// <summary>
        /// This stub measures the control polygon, not the spline. The library measures along the
        /// curve itself, so the two differ for any spline that is not a straight polygon.
        /// </summary>
        public override double Length { get { double s = 0; for (int i = 1; i < points.Count; i++) s += (points[i] - points[i - 1]).Length; return s; } }
    }

    public class PolylineSegment
    {
        public SegPlType Type { get; set; }
        public Curve3d Curve { get; set; }
        public Point3d Start => Curve.StartPoint;
        public Point3d End => Curve.EndPoint;
    }

    public class PolylineSegments : List<PolylineSegment>, IDisposable
    {
        public SegPlType SegType(long i) => this[(int)i].Type;
        public LineSeg3d GetLineSegAt(long i) => this[(int)i].Curve as LineSeg3d;
        public CircArc3d GetArcSegAt(long i) => this[(int)i].Curve as CircArc3d;
        public EllipArc3d GetEllipsSegAt(long i) => this[(int)i].Curve as EllipArc3d;
        public NurbCurve3d GetNurbSegAt(long i) => this[(int)i].Curve as NurbCurve3d;
        public void Dispose() { }
    }

    public class Polyline3d : IDisposable
    {
        public Polyline3d() { }
        public Polyline3d(IEnumerable<Point3d> points, bool closed)
        { var p = points.ToList(); for (int i = 0; i + 1 < p.Count; i++) Segments.Add(new PolylineSegment { Type = SegPlType.Line, Curve = new LineSeg3d(p[i], p[i + 1]) }); if (closed && p.Count > 2) Segments.Add(new PolylineSegment { Type = SegPlType.Line, Curve = new LineSeg3d(p[^1], p[0]) }); }
        public PolylineSegments Segments { get; } = new();
        public GeomKind GeometryType => new(GeomKind.Polyline);
        public bool IsClosed() => Segments.Count > 0 && Segments[0].Start.DistanceTo(Segments[^1].End) < 1e-9; // a full circle is one closed segment (its end point computed at 2 pi)
        public bool ClosedLogically => IsClosed();
        public double Length => Segments.Sum(s => s.Curve.Length);
        public List<Point3d> Vertices => Segments.Select(s => s.Start).Concat(Segments.Count > 0 && !IsClosed() ? new[] { Segments[^1].End } : Array.Empty<Point3d>()).ToList();
        public bool IsOn(Point3d p, ref double param, Tolerance tol)
        {
            // In this stub only line segments are tested, so a point on an arc or other segment
            // never matches. The library checks a point against every segment of the polyline.
            for (int i = 0; i < Segments.Count; i++)
                if (Segments[i].Curve is LineSeg3d l) { var d = l.EndPoint - l.StartPoint; var t = d.Length == 0 ? 0 : (p - l.StartPoint).DotProduct(d) / (d.Length * d.Length); if (t >= -1e-9 && t <= 1 + 1e-9 && (l.StartPoint + d * t - p).Length <= Math.Max(tol.EqualPoint, 1e-9)) { param = i + t; return true; } }
            return false;
        }
        public void Dispose() { }
    }

    public class Cylinder : IDisposable
    {
        public Point3d Origin { get; set; }
        public Point3d BasePnt => Origin;
        public double Length => Height;
        public Vector3d Axis { get; set; }
        public double Radius { get; set; }
        public double Height { get; set; }
        public void Dispose() { }
    }

    /// <summary>One geometry item (point, curve, polyline, plane or cylinder) with its kind and display marker.</summary>
    public class EntityGeometry : IDisposable
    {
        public enum Type { None = 0, Point = 1, Line = 2, CircArc = 3, EllipArc = 4, Nurb = 5, Polyline = 6, Plane = 7, Cylinder = 8 }
        public enum enumGeometryType { GE_NONE = 0, GE_POINT = 1, GE_LINESEG = 2, GE_LINESEG3D = 2, GE_CIRCARC = 3, GE_CIRCARC3D = 3, GE_ELLIPARC = 4, GE_NURBS = 5, GE_POLYLINE = 6, GE_PLANE = 7, GE_CYLINDER = 8 }
        public EntityGeometry() { }
        public EntityGeometry(Point3d point) { Point = point; GeometryType = new(GeomKind.Point); }
        public EntityGeometry(Curve3d curve) { Curve = curve; GeometryType = curve.GeometryType; }
        public EntityGeometry(Polyline3d polyline) { Polyline = polyline; GeometryType = new(GeomKind.Polyline); }
        public EntityGeometry(Plane3d plane) { Plane = plane; GeometryType = new(GeomKind.Plane); }
        public EntityGeometry(Cylinder cylinder) { CylinderSurf = cylinder; GeometryType = new(GeomKind.Cylinder); }
        public GeomKind GeometryType { get; set; }
        internal Curve3d Curve;
        public int GSMarker { get; set; }
        public Point3d Point { get; set; }
        public LineSeg3d LineSeg => Curve as LineSeg3d;
        public CircArc3d CircArc => Curve as CircArc3d;
        public EllipArc3d EllipArc => Curve as EllipArc3d;
        public NurbCurve3d Nurb => Curve as NurbCurve3d;
        public Polyline3d Polyline { get; set; }
        public Plane3d Plane { get; set; }
        public Cylinder CylinderSurf { get; set; }
        public static implicit operator EntityGeometry(Curve3d c) => new(c);
        public Curve3d AsCurve() => Curve;
        public void Dispose() { }
    }
}

// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Runtime;
namespace Teigha.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-10, 1e-10);
        internal static double P(Tolerance t) => t.EqualPoint == 0 ? 1e-10 : t.EqualPoint;
        internal static double V(Tolerance t) => t.EqualVector == 0 ? 1e-10 : t.EqualVector;
    }
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(double[] a) : this(a[0], a[1]) { }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= Tolerance.P(t);
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public double[] ToArray() => new[] { X, Y };
        public Point3d Convert3d(Plane p) => p.ToWorld(this);
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";
    }
    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle => Math.Atan2(Y, X) < 0 ? Math.Atan2(Y, X) + 2 * Math.PI : Math.Atan2(Y, X);
        public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) { var l = Length * v.Length; return l == 0 ? 0 : Math.Acos(Math.Clamp(DotProduct(v) / l, -1, 1)); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public bool IsZeroLength() => Length <= 1e-10;
        public bool IsEqualTo(Vector2d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector2d v, Tolerance t) => (this - v).Length <= Tolerance.V(t);
        public bool IsParallelTo(Vector2d v) => Math.Abs(X * v.Y - Y * v.X) <= 1e-10 * Math.Max(1, Length * v.Length);
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d MultiplyBy(double s) => this * s;
        public Vector2d TransformBy(Matrix2d m) => m.Apply(this);
        public Vector3d Convert3d(Plane p) => p.XAxis * X + p.YAxis * Y;
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator *(double s, Vector2d a) => a * s;
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public override bool Equals(object o) => o is Vector2d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";
    }
    public struct Matrix2d
    {
        readonly double[] m;
        Matrix2d(double[] v) { m = v; }
        double[] A => m ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        public static Matrix2d Identity => new Matrix2d(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 });
        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(new double[] { 1, 0, v.X, 0, 1, v.Y, 0, 0, 1 });
        public static Matrix2d Rotation(double a, Point2d c) { double co = Math.Cos(a), s = Math.Sin(a); return new Matrix2d(new double[] { co, -s, c.X - co * c.X + s * c.Y, s, co, c.Y - s * c.X - co * c.Y, 0, 0, 1 }); }
        public static Matrix2d Scaling(double f, Point2d c) => new Matrix2d(new double[] { f, 0, c.X * (1 - f), 0, f, c.Y * (1 - f), 0, 0, 1 });
        internal Point2d Apply(Point2d p) { var a = A; return new Point2d(a[0] * p.X + a[1] * p.Y + a[2], a[3] * p.X + a[4] * p.Y + a[5]); }
        internal Vector2d Apply(Vector2d p) { var a = A; return new Vector2d(a[0] * p.X + a[1] * p.Y, a[3] * p.X + a[4] * p.Y); }
        public double this[int r, int c] => A[r * 3 + c];
    }
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] a) : this(a[0], a[1], a.Length > 2 ? a[2] : 0) { }
        public Point3d(Plane plane, Point2d p) : this(plane.ToWorld(p).ToArray()) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d MultiplyBy(double s) => new Point3d(X * s, Y * s, Z * s);
        public Point3d DivideBy(double s) => new Point3d(X / s, Y / s, Z / s);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= Tolerance.P(t);
        public Point2d Convert2d(Plane p) => p.ToPlane(this);
        public Point3d Project(Plane p, Vector3d dir) { var n = p.Normal; double d = dir.DotProduct(n); if (Math.Abs(d) < 1e-12) return OrthoProject(p); return this - dir * ((this - p.PointOnPlane).DotProduct(n) / d); }
        public Point3d OrthoProject(Plane p) => this - p.Normal * (this - p.PointOnPlane).DotProduct(p.Normal);
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static Point3d operator *(Point3d p, double s) => p.MultiplyBy(s);
        public static Point3d operator *(double s, Point3d p) => p.MultiplyBy(s);
        public static Point3d operator /(Point3d p, double s) => p.DivideBy(s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] a) : this(a[0], a[1], a.Length > 2 ? a[2] : 0) { }
        public Vector3d(Plane plane, Vector2d v) : this((plane.XAxis * v.X + plane.YAxis * v.Y).ToArray()) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        /// <summary>
        /// The tolerance argument is ignored in this stub, which always calls the plain GetNormal;
        /// in the host API, the tolerance decides when the vector counts as zero length.
        /// </summary>
        public Vector3d GetNormal(Tolerance t) => GetNormal();
        public Vector3d Normalize() => GetNormal();
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) { var l = Length * v.Length; return l == 0 ? 0 : Math.Atan2(CrossProduct(v).Length, DotProduct(v)); }
        public double GetAngleTo(Vector3d v, Vector3d reference) { var a = GetAngleTo(v); return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a; }
        public Vector3d GetPerpendicularVector() { var a = Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis.CrossProduct(this) : ZAxis.CrossProduct(this); return a.GetNormal(); }
        public bool IsZeroLength() => Length <= 1e-10;
        public bool IsZeroLength(Tolerance t) => Length <= Tolerance.V(t);
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance t) => (this - v).Length <= Tolerance.V(t);
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector3d v, Tolerance t) => !IsZeroLength() && !v.IsZeroLength() && GetNormal().CrossProduct(v.GetNormal()).Length <= Tolerance.V(t);
        public bool IsCodirectionalTo(Vector3d v) => IsParallelTo(v) && DotProduct(v) > 0;
        public bool IsCodirectionalTo(Vector3d v, Tolerance t) => IsParallelTo(v, t) && DotProduct(v) > 0;
        public bool IsPerpendicularTo(Vector3d v) => IsPerpendicularTo(v, Tolerance.Global);
        public bool IsPerpendicularTo(Vector3d v, Tolerance t) => !IsZeroLength() && !v.IsZeroLength() && Math.Abs(GetNormal().DotProduct(v.GetNormal())) <= Tolerance.V(t);
        public Vector3d Negate() => -this;
        public Vector3d MultiplyBy(double s) => this * s;
        public Vector3d DivideBy(double s) => this / s;
        public Vector3d Add(Vector3d v) => this + v;
        public Vector3d Subtract(Vector3d v) => this - v;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public Vector3d RotateBy(double angle, Vector3d axis) => Matrix3d.Rotation(angle, axis, Point3d.Origin).Apply(this);
        public Vector2d Convert2d(Plane p) => new Vector2d(DotProduct(p.XAxis), DotProduct(p.YAxis));
        public Point3d ToPoint() => new Point3d(X, Y, Z);
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.Apply(v);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object o) => o is Vector3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }
    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Scale3d operator *(Scale3d a, double s) => new Scale3d(a.X * s, a.Y * s, a.Z * s);
        public static bool operator ==(Scale3d a, Scale3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Scale3d a, Scale3d b) => !(a == b);
        public override bool Equals(object o) => o is Scale3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }
    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }
    public struct Matrix3d : IEnumerable<double>
    {
        readonly double[] m;
        public Matrix3d(double[] v) { if (v.Length != 16) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidInput); m = (double[])v.Clone(); }
        double[] A => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public double this[int r, int c] => A[r * 4 + c];
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double[] ToArray() => (double[])A.Clone();
        public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)A).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal Point3d Apply(Point3d p) { var a = A; double w = a[12] * p.X + a[13] * p.Y + a[14] * p.Z + a[15]; if (w == 0) w = 1; return new Point3d((a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3]) / w, (a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7]) / w, (a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]) / w); }
        internal Vector3d Apply(Vector3d p) { var a = A; return new Vector3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z, a[4] * p.X + a[5] * p.Y + a[6] * p.Z, a[8] * p.X + a[9] * p.Y + a[10] * p.Z); }
        static Matrix3d Axes(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double s, Point3d c) => new Matrix3d(new double[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s), 0, 0, 0, 1 });
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            var u = axis.GetNormal(); double co = Math.Cos(angle), s = Math.Sin(angle), t = 1 - co, x = u.X, y = u.Y, z = u.Z;
            var r = new Matrix3d(new double[] { t * x * x + co, t * x * y - s * z, t * x * z + s * y, 0, t * x * y + s * z, t * y * y + co, t * y * z - s * x, 0, t * x * z - s * y, t * y * z + s * x, t * z * z + co, 0, 0, 0, 0, 1 });
            return Displacement(c.GetAsVector()) * r * Displacement(-c.GetAsVector());
        }
        public static Matrix3d Mirroring(Plane p) { var n = p.Normal.GetNormal(); var o = p.PointOnPlane; double d = n.DotProduct(o.GetAsVector()); double x = n.X, y = n.Y, z = n.Z; return new Matrix3d(new double[] { 1 - 2 * x * x, -2 * x * y, -2 * x * z, 2 * d * x, -2 * x * y, 1 - 2 * y * y, -2 * y * z, 2 * d * y, -2 * x * z, -2 * y * z, 1 - 2 * z * z, 2 * d * z, 0, 0, 0, 1 }); }
        public static Matrix3d Mirroring(Point3d p) => Scaling(-1, p);
        public static Matrix3d Mirroring(Line3d l) => Rotation(Math.PI, l.Direction, l.PointOnLine);
        public static Matrix3d Projection(Plane p, Vector3d dir) { var n = p.Normal; double d = dir.DotProduct(n); var o = p.PointOnPlane; var cols = new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis }; var r = new double[16]; for (int c = 0; c < 3; c++) { var e = cols[c]; var v = e - dir * (e.DotProduct(n) / d); r[c] = v.X; r[4 + c] = v.Y; r[8 + c] = v.Z; } var t = dir * (o.GetAsVector().DotProduct(n) / d); r[3] = t.X; r[7] = t.Y; r[11] = t.Z; r[15] = 1; return new Matrix3d(r); }
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
            => Axes(toOrigin, toX, toY, toZ) * Axes(fromOrigin, fromX, fromY, fromZ).Inverse();
        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));
        public static Matrix3d PlaneToWorld(Plane p) => Axes(p.PointOnPlane, p.XAxis, p.YAxis, p.Normal.GetNormal());
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane p) => PlaneToWorld(p).Inverse();
        public CoordinateSystem3d CoordinateSystem3d { get { var a = A; return new CoordinateSystem3d(new Point3d(a[3], a[7], a[11]), new Vector3d(a[0], a[4], a[8]), new Vector3d(a[1], a[5], a[9])); } }
        public Vector3d Translation { get { var a = A; return new Vector3d(a[3], a[7], a[11]); } }
        public double Determinant { get { var a = A; return a[0] * (a[5] * a[10] - a[6] * a[9]) - a[1] * (a[4] * a[10] - a[6] * a[8]) + a[2] * (a[4] * a[9] - a[5] * a[8]); } }
        public double GetScale() => Math.Pow(Math.Abs(Determinant), 1.0 / 3);
        public bool IsUniscaledOrtho() => IsUniscaledOrtho(Tolerance.Global);
        public bool IsUniscaledOrtho(Tolerance t) { var cs = CoordinateSystem3d; var x = cs.Xaxis; var y = cs.Yaxis; var z = Apply(Vector3d.ZAxis); double l = x.Length; return l > 0 && Math.Abs(y.Length - l) < 1e-9 * Math.Max(1, l) && Math.Abs(z.Length - l) < 1e-9 * Math.Max(1, l) && Math.Abs(x.DotProduct(y)) < 1e-9 * l * l && Math.Abs(x.DotProduct(z)) < 1e-9 * l * l && Math.Abs(y.DotProduct(z)) < 1e-9 * l * l; }
        public bool IsEqualTo(Matrix3d o) => IsEqualTo(o, Tolerance.Global);
        public bool IsEqualTo(Matrix3d o, Tolerance t) { var a = A; var b = o.A; for (int i = 0; i < 16; i++) if (Math.Abs(a[i] - b[i]) > Math.Max(1e-10, Tolerance.V(t))) return false; return true; }
        public Matrix3d Transpose() { var a = A; var r = new double[16]; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i * 4 + j] = a[j * 4 + i]; return new Matrix3d(r); }
        public Matrix3d Inverse()
        {
            var a = A; var inv = new double[16]; var w = (double[])a.Clone();
            for (int i = 0; i < 4; i++) inv[i * 5] = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(w[r * 4 + c]) > Math.Abs(w[p * 4 + c])) p = r;
                if (Math.Abs(w[p * 4 + c]) < 1e-300) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidInput, "Singular matrix");
                for (int k = 0; k < 4; k++) { (w[c * 4 + k], w[p * 4 + k]) = (w[p * 4 + k], w[c * 4 + k]); (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]); }
                double d = w[c * 4 + c]; for (int k = 0; k < 4; k++) { w[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = w[r * 4 + c]; if (f == 0) continue; for (int k = 0; k < 4; k++) { w[r * 4 + k] -= f * w[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; } }
            }
            return new Matrix3d(inv);
        }
        public static Matrix3d operator *(Matrix3d x, Matrix3d y) { var a = x.A; var b = y.A; var r = new double[16]; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i * 4 + k] * b[k * 4 + j]; r[i * 4 + j] = s; } return new Matrix3d(r); }
        public static bool operator ==(Matrix3d a, Matrix3d b) => a.A.SequenceEqual(b.A);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !(a == b);
        public override bool Equals(object o) => o is Matrix3d p && p == this;
        public override int GetHashCode() => A.Aggregate(17, (h, v) => h * 31 + v.GetHashCode());
        public override string ToString() => "(" + string.Join(",", A) + ")";
    }
    public class Interval : DisposableWrapper
    {
        public Interval() { LowerBound = double.NegativeInfinity; UpperBound = double.PositiveInfinity; }
        public Interval(double lower, double upper, double tol) { LowerBound = lower; UpperBound = upper; Element = tol; }
        public double LowerBound { get; set; }
        public double UpperBound { get; set; }
        public double Element { get; set; } = 1e-12;
        public double Length => UpperBound - LowerBound;
        public bool IsBoundedAbove => !double.IsInfinity(UpperBound);
        public bool IsBoundedBelow => !double.IsInfinity(LowerBound);
        public bool IsBounded => IsBoundedAbove && IsBoundedBelow;
        public bool Contains(double v) => v >= LowerBound - Element && v <= UpperBound + Element;
    }
    public class Point3dCollection : IList<Point3d>, IList, IDisposable
    {
        readonly List<Point3d> l = new();
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] a) { l.AddRange(a); }
        public Point3dCollection(IEnumerable<Point3d> a) { l.AddRange(a); }
        public Point3d this[int i] { get => l[i]; set => l[i] = value; }
        object IList.this[int i] { get => l[i]; set => l[i] = (Point3d)value; }
        public int Count => l.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public int Add(Point3d p) { l.Add(p); return l.Count - 1; }
        void ICollection<Point3d>.Add(Point3d p) => l.Add(p);
        int IList.Add(object o) => Add((Point3d)o);
        public void AddRange(Point3dCollection c) => l.AddRange(c.l);
        public void Clear() => l.Clear();
        public bool Contains(Point3d p) => l.Contains(p);
        bool IList.Contains(object o) => o is Point3d p && l.Contains(p);
        public void CopyTo(Point3d[] a, int i) => l.CopyTo(a, i);
        void ICollection.CopyTo(Array a, int i) => ((ICollection)l).CopyTo(a, i);
        public int IndexOf(Point3d p) => l.IndexOf(p);
        int IList.IndexOf(object o) => o is Point3d p ? l.IndexOf(p) : -1;
        public void Insert(int i, Point3d p) => l.Insert(i, p);
        void IList.Insert(int i, object o) => l.Insert(i, (Point3d)o);
        public bool Remove(Point3d p) => l.Remove(p);
        void IList.Remove(object o) { if (o is Point3d p) l.Remove(p); }
        public void RemoveAt(int i) => l.RemoveAt(i);
        public IEnumerator<Point3d> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => l.GetEnumerator();
        public Point3d[] ToArray() => l.ToArray();
        /// <summary>
        /// Dispose does nothing in this stub, which holds only a managed list; the host collection
        /// wraps a native object that its Dispose releases.
        /// </summary>
        public void Dispose() { }
    }
    public class GeList<T> : List<T>, IDisposable
    {
        public GeList() { }
        public GeList(IEnumerable<T> a) : base(a) { }
        public new int Add(T v) { base.Add(v); return Count - 1; }
        /// <summary>
        /// Dispose is empty here, so disposing any of the derived collections frees nothing; the
        /// host collections release their native objects on Dispose.
        /// </summary>
        public void Dispose() { }
    }
    /// <summary>
    /// The count passed to the int constructor is ignored here, so the list starts empty with
    /// default capacity instead of reserving that many slots, as the host's capacity constructor
    /// does.
    /// </summary>
    public class Point2dCollection : GeList<Point2d> { public Point2dCollection() { } public Point2dCollection(Point2d[] a) : base(a) { } public Point2dCollection(int n) { } }
    public class Vector3dCollection : GeList<Vector3d> { public Vector3dCollection() { } public Vector3dCollection(Vector3d[] a) : base(a) { } }
    /// <summary>
    /// As with Point2dCollection, the int argument is dropped, so no capacity is reserved, unlike
    /// the host's capacity constructor.
    /// </summary>
    public class DoubleCollection : GeList<double> { public DoubleCollection() { } public DoubleCollection(double[] a) : base(a) { } public DoubleCollection(int n) { } }
    public class IntegerCollection : GeList<int> { public IntegerCollection() { } public IntegerCollection(int[] a) : base(a) { } }
    public class KnotCollection : GeList<double> { public KnotCollection() { } public double Tolerance { get; set; } = 1e-9; }
    public class Curve2dCollection : GeList<Curve2d> { }
    public class Curve3dCollection : GeList<Curve3d> { }
}

// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Colors;
using Teigha.Geometry;
namespace Teigha.DatabaseServices
{
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256 }
    public enum HatchObjectType { HatchObject = 0, GradientObject = 1 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2, IgnoreIslands = 2 }
    public enum GradientPatternType { PreDefinedGradient = 0, UserDefinedGradient = 1 }

    public class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }
    public class BulgeVertexCollection : List<BulgeVertex>, IDisposable
    {
        public BulgeVertexCollection() { }
        public BulgeVertexCollection(IEnumerable<BulgeVertex> v) : base(v) { }
        public void Dispose() { }
    }

    public class HatchLoop : IDisposable
    {
        public HatchLoop() { }
        public HatchLoop(HatchLoopTypes type) { LoopType = type; }
        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline { get; set; } = new();
        public Curve2dCollection Curves { get; set; } = new();
        public void Dispose() { }
        /// <summary>Boundary as a closed polygon (arcs sampled).</summary>
        internal List<Point2d> Outline()
        {
            var pts = new List<Point2d>();
            if (IsPolyline)
            {
                for (int i = 0; i < Polyline.Count; i++)
                {
                    var a = Polyline[i].Vertex; var b = Polyline[(i + 1) % Polyline.Count].Vertex; var bu = Polyline[i].Bulge; pts.Add(a);
                    if (Math.Abs(bu) < 1e-12 || a.IsEqualTo(b)) continue;
                    double th = 4 * Math.Atan(bu), c = a.GetDistanceTo(b), r = c / (2 * Math.Sin(Math.Abs(th) / 2));
                    var mid = a + (b - a) * 0.5; var n = (b - a).GetPerpendicularVector().GetNormal();
                    var ctr = mid + n * (Math.Sign(th) * r * Math.Cos(th / 2));
                    double a0 = Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
                    for (int k = 1; k < 16; k++) { var t = a0 + th * k / 16; pts.Add(new Point2d(ctr.X + r * Math.Cos(t), ctr.Y + r * Math.Sin(t))); }
                }
            }
            else foreach (var c in Curves)
                {
                    var iv = c.GetInterval(); int n = c is LinearEntity2d ? 1 : 48;
                    for (int k = 0; k < n; k++) pts.Add(c.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * k / n));
                    if (c is CircularArc2d { IsClockWise: true } && n > 1) { var seg = pts.Skip(pts.Count - n).Reverse().ToList(); pts.RemoveRange(pts.Count - n, n); pts.AddRange(seg); }
                }
            return pts;
        }
        internal static double SignedArea(List<Point2d> p) { double s = 0; for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; } return s / 2; }
    }

    public struct PatternDefinition
    {
        public PatternDefinition(double angle, double baseX, double baseY, double offsetX, double offsetY, double[] dashes) { Angle = angle; BaseX = baseX; BaseY = baseY; OffsetX = offsetX; OffsetY = offsetY; dash = dashes; }
        readonly double[] dash;
        public double Angle { get; }
        public double BaseX { get; }
        public double BaseY { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public DoubleCollection GetDashes() => new DoubleCollection(dash ?? Array.Empty<double>());
    }

    public struct GradientColor
    {
        public GradientColor(Color color, float value) { this.color = color; Value = value; }
        readonly Color color;
        public Color Color => color;
        public float Value { get; }
    }

    public class Hatch : Entity
    {
        readonly List<HatchLoop> loops = new();
        readonly List<ObjectIdCollection> assoc = new();
        GradientColor[] gradientColors = Array.Empty<GradientColor>();
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public Point2d Origin { get; set; }
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public HatchObjectType HatchObjectType { get; set; }
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public string PatternName { get; private set; } = "SOLID";
        public double PatternAngle { get; set; }
        public double PatternScale { get; set; } = 1;
        public double PatternSpace { get; set; } = 1;
        public bool PatternDouble { get; set; }
        public bool IsSolidFill => HatchObjectType == HatchObjectType.HatchObject && string.Equals(PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
        public bool IsGradient => HatchObjectType == HatchObjectType.GradientObject;
        public GradientPatternType GradientType { get; private set; }
        public string GradientName { get; private set; } = "";
        public double GradientAngle { get; set; }
        public float GradientShift { get; set; }
        public bool GradientOneColorMode { get; set; }
        public float ShadeTintValue { get; set; }
        public Color BackgroundColor { get; set; } = Color.FromColorIndex(ColorMethod.None, 257);
        public int NumberOfLoops => loops.Count;
        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name ?? ""; HatchObjectType = HatchObjectType.HatchObject; }
        public void SetGradient(GradientPatternType type, string name) { GradientType = type; GradientName = name ?? ""; HatchObjectType = HatchObjectType.GradientObject; }
        public void SetGradientColors(GradientColor[] colors) => gradientColors = (colors ?? Array.Empty<GradientColor>()).ToArray();
        public GradientColor[] GetGradientColors() => gradientColors.ToArray();
        public HatchLoop GetLoopAt(int i) { var l = loops[i]; return new HatchLoop(l.LoopType) { Polyline = new BulgeVertexCollection(l.Polyline.Select(v => new BulgeVertex(v.Vertex, v.Bulge))), Curves = Copy(l.Curves) }; }
        static Curve2dCollection Copy(Curve2dCollection c) { var r = new Curve2dCollection(); r.AddRange(c); return r; }
        public HatchLoopTypes LoopTypeAt(int i) => loops[i].LoopType;
        public ObjectIdCollection GetAssociatedObjectIdsAt(int i) => new ObjectIdCollection(assoc[i].Cast<ObjectId>());
        public ObjectIdCollection GetAssociatedObjectIds() => new ObjectIdCollection(assoc.SelectMany(a => a.Cast<ObjectId>()));
        public void RemoveAssociatedObjectIds() { for (int i = 0; i < assoc.Count; i++) assoc[i] = new ObjectIdCollection(); Associative = false; }
        public void AppendLoop(HatchLoop loop) => InsertLoopAt(loops.Count, loop);
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids) => InsertLoopAt(loops.Count, type, ids);
        /// <summary>
        /// The edgeTypes argument is ignored, and each edge's kind is taken from the curve object
        /// itself. The host API reads edgeTypes to learn the type of each edge.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, Curve2dCollection edges, IntegerCollection edgeTypes) => InsertLoopAt(loops.Count, new HatchLoop(type) { Curves = Copy(edges) });
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
            => InsertLoopAt(loops.Count, new HatchLoop(type | HatchLoopTypes.Polyline) { Polyline = new BulgeVertexCollection(vertices.Select((p, i) => new BulgeVertex(p, bulges != null && i < bulges.Count ? bulges[i] : 0))) });
        public void InsertLoopAt(int index, HatchLoop loop) { loops.Insert(index, loop); assoc.Insert(index, new ObjectIdCollection()); }
        public void InsertLoopAt(int index, HatchLoopTypes type, ObjectIdCollection ids)
        {
            var loop = new HatchLoop(type); var plane = new Plane(Point3d.Origin + Normal * Elevation, Normal);
            foreach (ObjectId id in ids)
            {
                var e = id.Obj as Curve ?? throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidInput);
                if (e is Polyline pl && ids.Count == 1)
                {
                    loop.LoopType |= HatchLoopTypes.Polyline;
                    for (int i = 0; i < pl.NumberOfVertices; i++) loop.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(i), pl.GetBulgeAt(i)));
                    if (!pl.Closed && pl.NumberOfVertices > 0) { var last = loop.Polyline[^1]; if (!last.Vertex.IsEqualTo(loop.Polyline[0].Vertex)) last.Bulge = 0; else loop.Polyline.RemoveAt(loop.Polyline.Count - 1); }
                    continue;
                }
                loop.Curves.AddRange(ToCurves(e));
            }
            loops.Insert(index, loop); assoc.Insert(index, Associative ? new ObjectIdCollection(ids.Cast<ObjectId>()) : new ObjectIdCollection());
            if (Associative && ObjectId != ObjectId.Null) foreach (ObjectId id in ids) id.Obj?.AddPersistentReactor(ObjectId);
        }
        static IEnumerable<Curve2d> ToCurves(Curve e)
        {
            static Point2d P(Point3d p) => new Point2d(p.X, p.Y);
            switch (e)
            {
                case Line l: yield return new LineSegment2d(P(l.StartPoint), P(l.EndPoint)); break;
                case Circle c: yield return new CircularArc2d(P(c.Center), c.Radius); break;
                case Arc a: yield return new CircularArc2d(P(a.Center), a.Radius, a.StartAngle, a.EndAngle > a.StartAngle ? a.EndAngle : a.EndAngle + 2 * Math.PI, Vector2d.XAxis, false); break;
                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices - (pl.Closed ? 0 : 1); i++)
                    {
                        var a = pl.GetPoint2dAt(i); var b = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices); var bu = pl.GetBulgeAt(i);
                        if (Math.Abs(bu) < 1e-12) yield return new LineSegment2d(a, b);
                        else { var m = P(pl.GetPointAtParameter(i + 0.5)); yield return new CircularArc2d(a, m, b); }
                    }
                    break;
                default:
                    double s = e.StartParam, t = e.EndParam; const int n = 32;
                    for (int k = 0; k < n; k++) yield return new LineSegment2d(P(e.GetPointAtParameter(s + (t - s) * k / n)), P(e.GetPointAtParameter(s + (t - s) * (k + 1) / n)));
                    break;
            }
        }
        public void RemoveLoopAt(int index) { loops.RemoveAt(index); assoc.RemoveAt(index); }
        /// <summary>An associative Hatch follows its boundary objects: when a transaction commits, each loop linked to an
        /// object changed in it is rebuilt from the current geometry of that loop's objects.</summary>
        internal static void FollowBoundaries(Transaction tr)
        {
            foreach (var source in tr.snaps.Keys.ToList())
            {
                if (source.erased || source.reactors == null) continue;
                foreach (var h in source.reactors.ToList())
                    if (source.db?.Find(h) is Hatch hatch && !hatch.erased && hatch.Associative) hatch.Follow(tr, source.ObjectId);
            }
        }
        void Follow(Transaction tr, ObjectId source)
        {
            for (int i = 0; i < loops.Count; i++)
            {
                var ids = assoc[i].Cast<ObjectId>().ToList();
                if (!ids.Contains(source) || ids.Any(id => id.Obj is not Curve c || c.erased)) continue;
                var rebuilt = new Hatch { Normal = Normal, Elevation = Elevation };
                rebuilt.InsertLoopAt(0, loops[i].LoopType & ~HatchLoopTypes.Polyline, new ObjectIdCollection(ids));
                tr.Touch(this); loops[i] = rebuilt.loops[0];
            }
        }
        /// <summary>
        /// Empty body, so calling it computes nothing; in the host API, EvaluateHatch generates the
        /// hatch's pattern lines. Here NumberOfHatchLines is instead estimated on each read from
        /// the loop outlines: the points' spread along each line family's normal, divided by the
        /// spacing and floored.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        /// <summary>Exact loop area: chord polygon plus circular segments of arcs and bulges.</summary>
        internal static double LoopArea(HatchLoop l)
        {
            double s = 0;
            static double Seg(double r, double th) => r * r / 2 * (th - Math.Sin(th));
            if (l.IsPolyline)
                for (int i = 0; i < l.Polyline.Count; i++)
                {
                    var a = l.Polyline[i].Vertex; var b = l.Polyline[(i + 1) % l.Polyline.Count].Vertex; var bu = l.Polyline[i].Bulge; s += (a.X * b.Y - b.X * a.Y) / 2;
                    if (Math.Abs(bu) > 1e-12 && !a.IsEqualTo(b)) { double th = 4 * Math.Atan(Math.Abs(bu)), r = a.GetDistanceTo(b) / (2 * Math.Sin(th / 2)); s += Math.Sign(bu) * Seg(r, th); }
                }
            else foreach (var c in l.Curves)
                {
                    if (c is CircularArc2d ca) { double th = Math.Abs(ca.EndAngle - ca.StartAngle); var a = ca.IsClockWise ? ca.EndPoint : ca.StartPoint; var b = ca.IsClockWise ? ca.StartPoint : ca.EndPoint; s += ((a.X * b.Y - b.X * a.Y) / 2 + Seg(ca.Radius, th)) * (ca.IsClockWise ? -1 : 1); continue; }
                    var iv = c.GetInterval(); int n = c is LinearEntity2d ? 1 : 256;
                    for (int k = 0; k < n; k++) { var p = c.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * k / n); var q = c.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * (k + 1) / n); s += (p.X * q.Y - q.X * p.Y) / 2; }
                }
            return s;
        }
        public double Area
        {
            get
            {
                double s = 0;
                foreach (var l in loops) { var a = Math.Abs(LoopArea(l)); s += (l.LoopType & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0 || s == 0 ? a : -a; }
                return Math.Abs(s);
            }
        }
        double Spacing => PatternType == HatchPatternType.UserDefined ? PatternSpace : PatternScale;
        public int NumberOfPatternDefinitions => IsSolidFill || IsGradient ? 0 : PatternDouble && PatternType == HatchPatternType.UserDefined ? 2 : 1;
        /// <summary>
        /// The pattern name is never looked up. Any non-solid pattern gives one continuous line
        /// family at PatternAngle, plus a second one at a right angle for a user-defined pattern
        /// with PatternDouble set, with no dashes. In the host API, a predefined pattern's
        /// definitions come from the named pattern, so their count, angles, offsets and dashes vary
        /// by name.
        /// </summary>
        public PatternDefinition GetPatternDefinitionAt(int i)
        {
            if (i < 0 || i >= NumberOfPatternDefinitions) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidIndex);
            var ang = PatternAngle + i * Math.PI / 2;
            return new PatternDefinition(ang, 0, 0, -Math.Sin(ang) * Spacing, Math.Cos(ang) * Spacing, Array.Empty<double>());
        }
        public int NumberOfHatchLines
        {
            get
            {
                if (NumberOfPatternDefinitions == 0 || loops.Count == 0) return 0;
                var pts = loops.SelectMany(l => l.Outline()).ToList(); int n = 0;
                for (int i = 0; i < NumberOfPatternDefinitions; i++)
                {
                    var d = GetPatternDefinitionAt(i); var nrm = new Vector2d(d.OffsetX, d.OffsetY).GetNormal();
                    var proj = pts.Select(p => p.X * nrm.X + p.Y * nrm.Y).ToList(); n += (int)Math.Floor((proj.Max() - proj.Min()) / Spacing);
                }
                return n;
            }
        }
        protected internal override Extents3d Bounds()
        {
            var pts = loops.SelectMany(l => l.Outline()).ToList(); if (pts.Count == 0) return new Extents3d(Point3d.Origin, Point3d.Origin);
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), Elevation), new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), Elevation));
        }
        protected internal override void Transform(Matrix3d m)
        {
            Point2d T(Point2d p) { var q = new Point3d(p.X, p.Y, Elevation).TransformBy(m); return new Point2d(q.X, q.Y); }
            var z = new Point3d(0, 0, Elevation).TransformBy(m); Elevation = z.Z; Normal = Normal.TransformBy(m).GetNormal();
            var x = Vector3d.XAxis.TransformBy(m); PatternAngle += Math.Atan2(x.Y, x.X);
            foreach (var l in loops)
            {
                foreach (var v in l.Polyline) v.Vertex = T(v.Vertex);
                for (int i = 0; i < l.Curves.Count; i++)
                {
                    var c = l.Curves[i]; var iv = c.GetInterval();
                    l.Curves[i] = c is LineSegment2d ? new LineSegment2d(T(c.StartPoint), T(c.EndPoint))
                        : c is CircularArc2d ca && ca.IsClosed() ? new CircularArc2d(T(ca.Center), T(ca.Center).GetDistanceTo(T(ca.StartPoint)))
                        : new CircularArc2d(T(c.StartPoint), T(c.EvaluatePoint((iv.LowerBound + iv.UpperBound) / 2)), T(c.EndPoint));
                }
            }
        }
    }
}

// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    public enum SubentityType { Null = 0, Face = 1, Edge = 2, Vertex = 3, Mline = 4, Class = 5 }
    public struct SubentityId
    {
        public SubentityId(SubentityType type, IntPtr index) { Type = type; IndexPtr = index; }
        public SubentityId(SubentityType type, long index) : this(type, new IntPtr(index)) { }
        public SubentityType Type { get; }
        public IntPtr IndexPtr { get; }
        public static SubentityId Null => default;
        public bool IsNull => Type == SubentityType.Null && IndexPtr == IntPtr.Zero;
        public static bool operator ==(SubentityId a, SubentityId b) => a.Type == b.Type && a.IndexPtr == b.IndexPtr;
        public static bool operator !=(SubentityId a, SubentityId b) => !(a == b);
        public override bool Equals(object o) => o is SubentityId s && s == this;
        public override int GetHashCode() => HashCode.Combine(Type, IndexPtr);
        public override string ToString() => $"({Type},{IndexPtr.ToInt64()})";
    }
    public class FullSubentityPath : DisposableWrapper
    {
        readonly ObjectId[] ids;
        public FullSubentityPath(ObjectId[] objectIds, SubentityId subent) { ids = objectIds ?? new ObjectId[0]; SubentId = subent; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public SubentityId SubentId { get; }
        public bool IsNull => ids.Length == 0 && SubentId.Type == SubentityType.Null;
        public static FullSubentityPath Null => new FullSubentityPath(new ObjectId[0], SubentityId.Null);
    }
    public partial class Entity { internal virtual Teigha.BoundaryRepresentation.Body BrepBody() => null; }
}
namespace Teigha.BoundaryRepresentation
{
    public enum PointContainment { Inside = 0, Outside = 1, OnBoundary = 2 }
    public enum LoopType { LoopUnclassified = 0, LoopExterior = 1, LoopInterior = 2, LoopWinding = 3 }
    // the body an entity hands to Brep: faces with a surface and loops of edge curves (edges numbered)
    internal sealed class Body
    {
        public List<BodyFace> Faces = new();
        public Func<Point3d, PointContainment> Contains;
    }
    internal sealed class BodyFace { public Teigha.Geometry.Surface Surface; public double? Area; public bool OrientToSurface = true; public List<List<(Curve3d curve, int edgeId)>> Loops = new(); }
    public class BrepEntity : DisposableWrapper
    {
        internal Brep brep; internal SubentityType kind; internal int index;
        public bool IsNull => brep == null || brep.body == null;
        public FullSubentityPath SubentityPath => new FullSubentityPath(new[] { brep?.id ?? ObjectId.Null }, new SubentityId(kind, index));
        public Brep Brep => brep;
    }
    public class Brep : DisposableWrapper
    {
        internal Body body; internal ObjectId id;
        public Brep(Entity e) { body = e?.BrepBody(); id = e?.ObjectId ?? ObjectId.Null; }
        public Brep(FullSubentityPath path) { var e = path.GetObjectIds().LastOrDefault().Peek() as Entity; body = e?.BrepBody(); id = e?.ObjectId ?? ObjectId.Null; }
        public bool IsNull => body == null;
        public bool CheckEntity() => body != null && body.Faces.Count > 0 && body.Faces.All(f => f.Loops.Count == 0 || f.Loops.All(l => l.Count > 0));
        public IEnumerable<Face> Faces => body == null ? Enumerable.Empty<Face>() : body.Faces.Select((f, i) => new Face { brep = this, kind = SubentityType.Face, index = i + 1, f = f }).ToList();
        public IEnumerable<Edge> Edges => body == null ? Enumerable.Empty<Edge>() : body.Faces.SelectMany(f => f.Loops.SelectMany(l => l)).GroupBy(e => e.edgeId).Select(g => new Edge { brep = this, kind = SubentityType.Edge, index = g.Key, curve = g.First().curve }).ToList();
        public IEnumerable<Vertex> Vertices { get { var pts = new List<Point3d>(); foreach (var e in Edges) foreach (var p in new[] { e.curve.StartPoint, e.curve.EndPoint }) if (!pts.Any(q => q.IsEqualTo(p))) pts.Add(p); return pts.Select((p, i) => new Vertex { brep = this, kind = SubentityType.Vertex, index = i + 1, Point = p }).ToList(); } }
        /// <summary>
        /// Every non-null body reports exactly one shell and one complex in this stub, while the
        /// host's Brep lists each shell and each complex that the solid actually has.
        /// </summary>
        public IEnumerable<Shell> Shells => body == null ? Enumerable.Empty<Shell>() : new[] { new Shell { brep = this, kind = SubentityType.Null, index = 1 } };
        public IEnumerable<Complex> Complexes => body == null ? Enumerable.Empty<Complex>() : new[] { new Complex { brep = this, kind = SubentityType.Null, index = 1 } };
        public BrepEntity GetPointContainment(Point3d p, out PointContainment result)
        {
            if (body == null) throw new Teigha.Runtime.Exception(ErrorStatus.NullPtr);
            if (body.Contains != null) { result = body.Contains(p); return result == PointContainment.Outside ? null : Faces.FirstOrDefault(); }
            foreach (var f in Faces) { var e = f.GetPointContainment(p, out var r); if (r != PointContainment.Outside) { result = r; return e; } }
            result = PointContainment.Outside; return null;
        }
    }
    public class Shell : BrepEntity { }
    public class Complex : BrepEntity { }
    public class Face : BrepEntity
    {
        internal BodyFace f;
        public Teigha.Geometry.Surface Surface => f.Surface;
        public bool IsOrientToSurface => f.OrientToSurface;
        /// <summary>
        /// Loops are typed only by position: the first is called exterior and every later one
        /// interior. The host classifies each loop from the face's geometry.
        /// </summary>
        public IEnumerable<BoundaryLoop> Loops => f.Loops.Select((l, i) => new BoundaryLoop { brep = brep, kind = SubentityType.Null, index = i + 1, edges = l, type = i == 0 ? LoopType.LoopExterior : LoopType.LoopInterior }).ToList();
        public double GetArea()
        {
            if (f.Area is double known) return known;
            // Without a stored area, only planar faces are measured and any other surface throws
            // NotApplicable in this stub. The host's Face.GetArea also measures curved faces.
            if (f.Surface is not Plane pl) throw new Teigha.Runtime.Exception(ErrorStatus.NotApplicable);
            double a = 0; int i = 0;
            foreach (var l in f.Loops) { double x = l.Count == 1 && l[0].curve is CircularArc3d c && c.IsClosed() ? Math.PI * c.Radius * c.Radius : l.Any(e => e.curve is CircularArc3d) ? Within(pl, l) : Math.Abs(Teigha.DatabaseServices.HatchLoop.SignedArea(Poly(l).Select(p => pl.ToPlane(p)).ToList())); a += i++ == 0 ? x : -x; }
            return a;
        }
        /// <summary>Area inside a loop of lines and arcs: the polygon of its edges' ends plus, for each arc, the segment between arc and chord (r^2/2 (t - sin t) for its signed turn t).</summary>
        static double Within(Plane pl, List<(Curve3d curve, int edgeId)> l)
        {
            double s = 0;
            foreach (var (c, _) in l)
            {
                var a = pl.ToPlane(c.StartPoint); var b = pl.ToPlane(c.EndPoint); s += (a.X * b.Y - b.X * a.Y) / 2;
                if (c is CircularArc3d arc) { var t = (arc.EndAngle - arc.StartAngle) * (arc.Normal.DotProduct(pl.Normal) >= 0 ? 1 : -1); s += arc.Radius * arc.Radius / 2 * (t - Math.Sin(t)); }
            }
            return Math.Abs(s);
        }
        public BoundBlock3d BoundBlock => new BoundBlock3d(f.Loops.SelectMany(Poly).DefaultIfEmpty(Point3d.Origin));
        internal static List<Point3d> Poly(List<(Curve3d curve, int edgeId)> loop) { var r = new List<Point3d>(); foreach (var (c, _) in loop) { var iv = c.GetInterval(); int n = c is LinearEntity3d ? 1 : 64; for (int i = 0; i < n; i++) r.Add(c.EvaluatePoint(iv.LowerBound + iv.Length * i / n)); } return r; }
        public BrepEntity GetPointContainment(Point3d p, out PointContainment result)
        {
            var pl = f.Surface as Plane; result = PointContainment.Outside;
            foreach (var (c, id) in f.Loops.SelectMany(l => l)) if (c.GetDistanceTo(p) < 1e-9 * Math.Max(1, p.GetAsVector().Length)) { result = PointContainment.OnBoundary; return new Edge { brep = brep, kind = SubentityType.Edge, index = id, curve = c }; }
            // Points off the face's plane, and points on any non-planar face, are reported outside
            // unless they lie on an edge. The host tests containment on curved faces as well.
            if (pl == null || pl.DistanceTo(p) > 1e-9 * Math.Max(1, p.GetAsVector().Length)) return null;
            int crossings = 0; var q = pl.ToPlane(p);
            foreach (var loop in f.Loops) { var poly = Poly(loop).Select(x => pl.ToPlane(x)).ToList(); for (int i = 0; i < poly.Count; i++) { var a = poly[i]; var b = poly[(i + 1) % poly.Count]; if ((a.Y > q.Y) != (b.Y > q.Y) && q.X < (b.X - a.X) * (q.Y - a.Y) / (b.Y - a.Y) + a.X) crossings++; } }
            if (crossings % 2 == 1) { result = PointContainment.Inside; return this; }
            return null;
        }
    }
    public class BoundaryLoop : BrepEntity
    {
        internal List<(Curve3d curve, int edgeId)> edges; internal LoopType type;
        public LoopType LoopType => type;
        public IEnumerable<Edge> Edges => edges.Select(e => new Edge { brep = brep, kind = SubentityType.Edge, index = e.edgeId, curve = e.curve }).ToList();
        public IEnumerable<Vertex> Vertices => edges.Select((e, i) => new Vertex { brep = brep, kind = SubentityType.Vertex, index = i + 1, Point = e.curve.StartPoint }).ToList();
    }
    public class Edge : BrepEntity
    {
        internal Curve3d curve;
        public Curve3d Curve => curve;
        /// <summary>
        /// This is fixed at true in this stub; the host reports false for an edge that runs against
        /// its curve's direction.
        /// </summary>
        public bool IsOrientToCurve => true;
        public Vertex Vertex1 => new Vertex { brep = brep, kind = SubentityType.Vertex, index = index * 2 - 1, Point = curve.StartPoint };
        public Vertex Vertex2 => new Vertex { brep = brep, kind = SubentityType.Vertex, index = index * 2, Point = curve.EndPoint };
        public double GetLength() => curve.GetLength(curve.GetInterval().LowerBound, curve.GetInterval().UpperBound);
    }
    public class Vertex : BrepEntity
    {
        public Point3d Point { get; internal set; }
        public double GetDistanceTo(Point3d p) => Point.DistanceTo(p);
    }
}

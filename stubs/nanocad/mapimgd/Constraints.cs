// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using Tdb = Teigha.DatabaseServices;

namespace Multicad.DatabaseServices.Constraints
{
    public enum Constraint2dNetType { Variables, Parameters = Variables, Numeric = Variables, Integer = Variables, SketchExpr = Variables, ParameterConstraint = Variables, kUserDocument = Variables, OrdinaryDocument = Variables, Hard = Variables, Absolute = Variables, Centimeter = Variables, AutoCAD2018 = Variables, NurbsNetwork = Variables, Transient = Variables, Global3d = Variables, Constraint3d = Variables, C2D_3DNet = Variables, Csmbd = Variables, ConstraintsMixed = Variables, c2dntDynamic = Variables, Solver2d = Variables, mc2dConstrNetScript = Variables, Coordinate = Variables, // the bridge asks these for model variables
        DrawingConstraints, ACAD = DrawingConstraints, Base = DrawingConstraints, Acad = DrawingConstraints, AcadConstraintNet = DrawingConstraints, ConstraintsPoints = DrawingConstraints, WCS = DrawingConstraints,
        LocalSketch, DrawingSketch = LocalSketch, kPlanar = LocalSketch, MCS = LocalSketch, Mcs = LocalSketch, CntMCS = LocalSketch, cnt_SketchMCS = LocalSketch }
    // ToString gives the native type names the bridge reads (GeomX, DimX); the bridge also matches the
    // linear, radial and diameter dimensions by their numbers (16384 ... 262144). Runtime name lookup for a
    // value with several names binary-searches the names sorted by value, so each value's own name is
    // placed among its aliases where that search lands; keep the order when adding names.
    public enum ConstraintType { Coincident = GeomCoincident, PointsCoincidence = GeomCoincident, GeomCoincident = 0, Collinear = GeomCollinear, GeomCollinear = 1,
        Concentric = GeomConcentric, GeomConcentric = 2, Equal = GeomEqual, EqualLines = GeomEqual, GeomEqual = 3, Fix = GeomFix, GeomFix = 4, FixPointReference = GeomFix,
        GeomHorizontal = 5, Horizontal = GeomHorizontal, Vertical = GeomVertical, GeomVertical = 6, Parallel = GeomParallel, GeomParallel = 7,
        Perpendicular = GeomPerpendicular, GeomPerpendicular = 8, Smooth = GeomSmooth, SmoothTangency = GeomSmooth, GeomSmooth = 9, Symmetric = GeomSymmetric, GeomSymmetric = 10,
        Tangent = GeomTangent, GeomTangent = 11, MC_STRUCT_POINT_ON_CURVE = 12,
        HorizontalDistance = DimHorizontal, DimHorizontal = 16384, DistanceX = DimHorizontal, HorizontalLength = DimHorizontal, PointsXDistanceDimension = DimHorizontal,
        DimVertical = 32768, VerticalDistance = DimVertical, DistanceY = DimVertical, VerticalLength = DimVertical, PointsYDistanceDimension = DimVertical,
        Distance = DimAligned, Length = DimAligned, DimAligned = 65536, PointsDistanceDimension = DimAligned, Radius = DimRadial, DimRadial = 131072, LinearRadialDimension = DimRadial,
        Diameter = DimDiametrical, LinearDiameterDimension = DimDiametrical, DimDiametrical = 262144,
        Angle = DimAngular, Angle2L = DimAngular, DimAngular = 524288, Angular = DimAngular, LinesAngleDimension = DimAngular, CoordinatePoint = 1048576 }
    public enum SubentSubType { SubentTypeNone, SubentTypeCurveStartPt, SubentTypeCurveEndPt, SubentTypeCurveCenterPt }

    public interface IConstraintObjectInfo
    {
        McObjectId ObjectId { get; set; }
        McObjectId SubentId { get; }
        int PolylineSegmentIndex { get; }
        Point3d PointRefOnObject { get; }
    }
    internal sealed class ObjectRef : IConstraintObjectInfo
    {
        public McObjectId ObjectId { get; set; } public McObjectId SubentId { get; init; } public int PolylineSegmentIndex { get; init; } = -1; public Point3d PointRefOnObject { get; init; } = new Point3d(double.NaN, double.NaN, double.NaN);
        /// <summary>A reference given as an object id, a point subentity of an object, or a polyline segment id.</summary>
        public static ObjectRef Of(McObjectId id, McObjectId sub = default)
        {
            if (id.IsNull) return null; var e = id.Entry;
            if (e?.Kind == 'P') return new ObjectRef { ObjectId = e.Parent, PolylineSegmentIndex = (int)e.GsMarker, SubentId = sub };
            if (e?.Kind is 'a' or 'b' or 'c') return new ObjectRef { ObjectId = e.Parent, SubentId = id };
            return new ObjectRef { ObjectId = id, SubentId = sub };
        }
    }

    /// <summary>One stored constraint.</summary>
    internal sealed class ConstraintRecord : McObject
    {
        public ConstraintType Type; public ObjectRef First, Second, Third; public McObjectId VarId, DimId, Scope; public Point3d DimPosition;
        public bool Dimensional => Type >= ConstraintType.DimHorizontal && Type != ConstraintType.CoordinatePoint;
        public bool Erased; internal override bool IsErasedObject => Erased;
    }

    public class ConstraintInfo : IDisposable
    {
        public ConstraintInfo() { }
        public ConstraintInfo(ConstraintType type, McObjectId first, McObjectId second, Point3d firstPoint, Point3d secondPoint) : this(type, first, second)
        { FirstObject = new ObjectRef { ObjectId = first, PointRefOnObject = firstPoint }; SecondObject = new ObjectRef { ObjectId = second, PointRefOnObject = secondPoint }; }
        public ConstraintInfo(ConstraintType type, McObjectId first, Point3d point) : this(type, first) { FirstObject = new ObjectRef { ObjectId = first, PointRefOnObject = point }; }
        /// <summary>A constraint to add: its objects and, for the first two, optional point subentities.</summary>
        public ConstraintInfo(ConstraintType type, McObjectId first, McObjectId second = default, McObjectId firstPoint = default, McObjectId secondPoint = default)
        {
            Type = type; IsDimensional = type >= ConstraintType.DimHorizontal && type != ConstraintType.CoordinatePoint; IsGeometrical = !IsDimensional; ThirdObject = new ObjectRef();
            if (type == ConstraintType.Fix && second.Entry?.Kind is 'a' or 'b' or 'c') { FirstObject = ObjectRef.Of(first, second); return; }
            FirstObject = ObjectRef.Of(first, firstPoint); SecondObject = ObjectRef.Of(second, secondPoint);
        }
        internal ConstraintInfo(ConstraintRecord r, DocumentVariablesManager v)
        {
            Type = r.Type; FirstObject = r.First; SecondObject = r.Second; ThirdObject = r.Third; VarId = r.VarId; DimId = r.DimId; PointDimPosition = r.DimPosition;
            IsDimensional = r.Dimensional; IsGeometrical = !r.Dimensional;
            if (!r.VarId.IsNull) { var i = v.GetVariableInfo(r.VarId); VarName = i?.Name; VarExpression = i?.Expression; v.GetVariableValue(r.VarId, out double p); Param = p; }
        }
        public ConstraintType Type { get; set; }
        public IConstraintObjectInfo FirstObject { get; set; }
        public IConstraintObjectInfo SecondObject { get; set; }
        public IConstraintObjectInfo ThirdObject { get; set; }
        public McObjectId VarId { get; set; }
        public McObjectId DimId { get; set; }
        public bool IsDimensional { get; set; }
        public bool IsGeometrical { get; set; }
        public double Param { get; set; }
        public string VarName { get; set; }
        public string VarExpression { get; set; }
        public Point3d PointDimPosition { get; set; }
        /// <summary>Id of segment <paramref name="index"/> of a polyline.</summary>
        public static McObjectId MakePolylineSegmentId(McObjectId polyline, int index) => McObjectId.Sub(polyline, index, 'P');
        /// <summary>Id of the start, end or center point of a curve (or of a polyline segment id).</summary>
        public static McObjectId MakeCurvePointId(McObjectId curve, SubentSubType type) => McObjectId.Sub(curve, 0, type switch { SubentSubType.SubentTypeCurveStartPt => 'a', SubentSubType.SubentTypeCurveEndPt => 'b', SubentSubType.SubentTypeCurveCenterPt => 'c', _ => throw new ArgumentOutOfRangeException(nameof(type)) });
        public static SubentSubType GetSubentSubType(McObjectId subent) => subent.Entry?.Kind switch { 'a' => SubentSubType.SubentTypeCurveStartPt, 'b' => SubentSubType.SubentTypeCurveEndPt, 'c' => SubentSubType.SubentTypeCurveCenterPt, _ => SubentSubType.SubentTypeNone };
        public void Dispose() { }
    }

    /// <summary>2D constraints of one scope (a sketch or a sheet). Dimensional constraints drive a document variable.</summary>
    public class Constraints2D : IDisposable
    {
        readonly McDocument doc;
        internal Constraints2D(McDocument doc, Constraint2dNetType type, McObjectId scope, object plane) { this.doc = doc; ConstraintsNetworkType = type; key = scope.IsNull ? doc.ID : scope; PlanarSketchId = scope.GetObject() is PlanarSketch ? scope : McObjectId.Null;
            // asked for no particular network (transient), a sketch's manager is the one its relations live in: MCS while edited, else WCS
            if (type == Constraint2dNetType.Transient && scope.GetObject() is PlanarSketch sk) ConstraintsNetworkType = sk.IsInEditMode ? Constraint2dNetType.MCS : Constraint2dNetType.WCS; }
        public Constraints2D(Plane3d plane) : this(McDocumentsManager.GetActiveSheet(), Constraint2dNetType.DrawingConstraints, McObjectId.Null, plane) { }
        public Constraints2D(McObjectId scope) : this(McDocumentsManager.GetDocument(scope) ?? McDocument.ActiveDocument, Constraint2dNetType.LocalSketch, scope, null) { }
        readonly McObjectId key; // what the constraints of this scope are stored under
        /// <summary>A sketch; for a sheet, the drawing's constraint group once it has one (the sheet before).</summary>
        public McObjectId ScopeId => PlanarSketchId.IsNull && HostLink.Group(doc.Database, false) is var g && g != 0 ? McObjectId.FromHandle(g, doc.ID) : key;
        public McObjectId DocumentId => doc.ID;
        public McObjectId PlanarSketchId { get; }
        public Constraint2dNetType ConstraintsNetworkType { get; }
        IEnumerable<ConstraintRecord> All => McIdTable.Entries.Values.Select(e => e.Object).OfType<ConstraintRecord>().Where(c => !c.Erased && c.Scope == key).OrderBy(c => c.ID.Entry.Serial);
        DocumentVariablesManager Vars => doc.GetDocumentVariablesManager(PlanarSketchId.IsNull ? Constraint2dNetType.DrawingConstraints : Constraint2dNetType.Variables); // a sheet's dimensions drive drawing variables, a sketch's model ones
        McObjectId Add(ConstraintType type, McObjectId a, McObjectId b = default, McObjectId c = default, McObjectId pa = default, McObjectId pb = default, double? value = null)
        {
            if (a.IsNull) return McObjectId.Null;
            var r = new ConstraintRecord { Type = type, First = ObjectRef.Of(a, pa), Second = ObjectRef.Of(b, pb), Third = ObjectRef.Of(c), Scope = key };
            if (r.Dimensional)
            {
                var v = value ?? Measure(r); var vars = Vars; var name = "d" + All.Count(x => x.Dimensional);
                while (!vars.ValidateName(McObjectId.Null, name)) name += "_";
                r.VarId = vars.AddVariable(name, v.ToString("R", CultureInfo.InvariantCulture)); vars.Bind(r.VarId, r.ID, type == ConstraintType.Angle); r.DimId = McObjectId.NewID(); r.DimId.Entry.Parent = r.ID;
                if ((r.VarId.GetObject() as DocumentVariable)?.Native is { } native) HostLink.Drives(native);
            }
            return r.ID;
        }
        /// <summary>Current measure of the constrained geometry (length, distance, radius, diameter, angle).</summary>
        static double Measure(ConstraintRecord r)
        {
            var g1 = Service.GetFEVGeometry(r.First.ObjectId); var g2 = r.Second == null ? null : Service.GetFEVGeometry(r.Second.ObjectId);
            Point3d P(ObjectRef o, EntityGeometry g) => o?.SubentId.Entry?.Kind == 'b' ? g?.AsCurve()?.EndPoint ?? default : o?.SubentId.Entry?.Kind == 'c' ? g?.CircArc?.Center ?? default : g?.AsCurve()?.StartPoint ?? g?.Point ?? default;
            switch (r.Type)
            {
                case ConstraintType.Radius: return g1?.CircArc?.Radius ?? 0;
                case ConstraintType.Diameter: return 2 * (g1?.CircArc?.Radius ?? 0);
                case ConstraintType.Angle:
                    if (g1?.LineSeg is { } l1 && g2?.LineSeg is { } l2) { var a = (l1.EndPoint - l1.StartPoint).GetNormal(); var b = (l2.EndPoint - l2.StartPoint).GetNormal(); return Math.Acos(Math.Clamp(a.DotProduct(b), -1, 1)); }
                    return 0;
                default:
                    Point3d p = P(r.First, g1), q = r.Second == null || r.Second.ObjectId == r.First.ObjectId && r.Second.SubentId == r.First.SubentId ? g1?.AsCurve()?.EndPoint ?? p : P(r.Second, g2);
                    var d = q - p; return r.Type == ConstraintType.HorizontalDistance ? Math.Abs(d.X) : r.Type == ConstraintType.VerticalDistance ? Math.Abs(d.Y) : d.Length;
            }
        }
        public McObjectId AddConstraint(ConstraintType type, List<McObjectId> objects) => Add(type, objects.ElementAtOrDefault(0), objects.ElementAtOrDefault(1), objects.ElementAtOrDefault(2));
        public McObjectId AddConstraint(ConstraintInfo info, bool apply = true) => info == null ? McObjectId.Null : Add(info.Type, info.FirstObject?.ObjectId ?? default, info.SecondObject?.ObjectId ?? default, info.ThirdObject?.ObjectId ?? default, PointOf(info.FirstObject), PointOf(info.SecondObject), info.IsDimensional && info.Param != 0 ? info.Param : null);
        /// <summary>The point subentity a reference names: its own, else the start, end or center of its object at the reference's point.</summary>
        static McObjectId PointOf(IConstraintObjectInfo o)
        {
            if (o == null || !o.SubentId.IsNull || o.ObjectId.IsNull || !double.IsFinite(o.PointRefOnObject.X)) return o?.SubentId ?? default;
            var g = Service.GetFEVGeometry(o.ObjectId); var c = g?.AsCurve(); var p = o.PointRefOnObject;
            bool At(Point3d? q) => q is { } v && v.DistanceTo(p) < 1e-6;
            return At(c?.StartPoint) ? ConstraintInfo.MakeCurvePointId(o.ObjectId, SubentSubType.SubentTypeCurveStartPt) : At(c?.EndPoint) ? ConstraintInfo.MakeCurvePointId(o.ObjectId, SubentSubType.SubentTypeCurveEndPt)
                : At(g?.CircArc?.Center) ? ConstraintInfo.MakeCurvePointId(o.ObjectId, SubentSubType.SubentTypeCurveCenterPt) : default;
        }
        public McObjectId AddDimAligned(McObjectId a, McObjectId b, McObjectId pa, McObjectId pb) => Add(ConstraintType.Distance, a, b, default, pa, pb);
        public McObjectId AddDimHorizontal(McObjectId a, McObjectId b, McObjectId pa, McObjectId pb) => Add(ConstraintType.HorizontalDistance, a, b, default, pa, pb);
        public McObjectId AddDimVertical(McObjectId a, McObjectId b, McObjectId pa, McObjectId pb) => Add(ConstraintType.VerticalDistance, a, b, default, pa, pb);
        public McObjectId AddDimAngular(McObjectId a, McObjectId b, Point3d sector) => Add(ConstraintType.Angle, a, b);
        public McObjectId AddDimRadial(McObjectId a) => Add(ConstraintType.Radius, a);
        public McObjectId AddDimDiametrical(McObjectId a) => Add(ConstraintType.Diameter, a);
        public McObjectId AddGeomFix(McObjectId a) => Add(ConstraintType.Fix, a);
        public McObjectId AddGeomFix(McObjectId a, McObjectId point) => Add(ConstraintType.Fix, a, default, default, point);
        public McObjectId AddGeomCoincident(McObjectId a, McObjectId b, McObjectId pa, McObjectId pb) => Add(ConstraintType.Coincident, a, b, default, pa, pb);
        public McObjectId AddGeomSmooth(McObjectId a, McObjectId b, McObjectId pa, McObjectId pb) => Add(ConstraintType.Smooth, a, b, default, pa, pb);
        public McObjectId AddGeomCollinear(McObjectId a, McObjectId b) => Add(ConstraintType.Collinear, a, b);
        public McObjectId AddGeomConcentric(McObjectId a, McObjectId b) => Add(ConstraintType.Concentric, a, b);
        public McObjectId AddGeomEqual(McObjectId a, McObjectId b) => Add(ConstraintType.Equal, a, b);
        public McObjectId AddGeomParallel(McObjectId a, McObjectId b) => Add(ConstraintType.Parallel, a, b);
        public McObjectId AddGeomPerpendicular(McObjectId a, McObjectId b) => Add(ConstraintType.Perpendicular, a, b);
        public McObjectId AddGeomTangent(McObjectId a, McObjectId b) => Add(ConstraintType.Tangent, a, b);
        public McObjectId AddGeomSymmetric(McObjectId a, McObjectId b, McObjectId axis) => Add(ConstraintType.Symmetric, a, b, axis);
        public McObjectId AddGeomHorizontal(McObjectId a) => Add(ConstraintType.Horizontal, a);
        public McObjectId AddGeomVertical(McObjectId a) => Add(ConstraintType.Vertical, a);
        public bool DeleteConstraint(McObjectId id) { if (id.GetObject() is not ConstraintRecord r || r.Scope != key) return false; r.Erased = true; if (!r.VarId.IsNull) Vars.DeleteVariable(r.VarId); return true; }
        public List<McObjectId> GetAllConstraints() => All.Select(c => c.ID).ToList();
        public List<McObjectId> GetAllConstraints(ref Dictionary<McObjectId, List<McObjectId>> byObject) { byObject = GetAllObjectsToConstraints(); return GetAllConstraints(); }
        public Dictionary<McObjectId, List<McObjectId>> GetAllObjectsToConstraints()
        {
            var d = new Dictionary<McObjectId, List<McObjectId>>();
            foreach (var c in All) foreach (var o in new[] { c.First, c.Second, c.Third }.Where(o => o != null).Select(o => o.ObjectId).Distinct()) { if (!d.TryGetValue(o, out var l)) d[o] = l = new(); l.Add(c.ID); }
            return d;
        }
        /// <summary>Constraints touching the objects; those also touching other objects are returned in <paramref name="external"/>.</summary>
        public List<McObjectId> GetConstraints(List<McObjectId> objects, ref List<McObjectId> external)
        {
            var touching = All.Where(c => new[] { c.First, c.Second, c.Third }.Any(o => o != null && objects.Contains(o.ObjectId))).ToList();
            external = touching.Where(c => new[] { c.First, c.Second, c.Third }.Any(o => o != null && !o.ObjectId.IsNull && !objects.Contains(o.ObjectId))).Select(c => c.ID).ToList();
            return touching.Select(c => c.ID).ToList();
        }
        public ConstraintInfo GetConstraintInfo(McObjectId id) => id.GetObject() is ConstraintRecord r ? new ConstraintInfo(r, Vars) : null;
        public McObjectId GetConstraintParamId(McObjectId id) => (id.GetObject() as ConstraintRecord)?.VarId ?? McObjectId.Null;
        public double GetConstraintParamValue(McObjectId id) { var v = GetConstraintParamId(id); return !v.IsNull && Vars.GetVariableValue(v, out double x) ? x : 0; }
        public bool SetConstraintParamValue(McObjectId id, double value) { var v = GetConstraintParamId(id); return !v.IsNull && Vars.SetVariableExpression(v, value.ToString("R", CultureInfo.InvariantCulture)); }
        /// <summary>Gives the drawing geometry the values of this scope's dimensions: a radius or diameter sets the circle's (arc's)
        /// radius; a length or distance moves the second point along the line from the first (a horizontal or vertical one along X or Y).</summary>
        public bool ApplyAllConstraints(bool update = true)
        {
            foreach (var r in All.Where(c => c.Dimensional && !c.VarId.IsNull && c.Type != ConstraintType.Angle).ToList())
            {
                if (!Vars.GetVariableValue(r.VarId, out var v)) return false;
                if (r.Type is ConstraintType.Radius or ConstraintType.Diameter) { var radius = r.Type == ConstraintType.Radius ? v : v / 2; HostLink.Edit(Host(r.First), o => { if (o is Tdb.Circle c) c.Radius = radius; else if (o is Tdb.Arc a) a.Radius = radius; }); continue; }
                bool one = r.Second == null || r.Second.ObjectId.IsNull || r.Second.ObjectId == r.First.ObjectId && r.Second.SubentId == r.First.SubentId;
                ObjectRef to = one ? r.First : (ObjectRef)r.Second; char pk = one ? 'a' : Kind(r.First, 'a'), qk = one ? 'b' : Kind(to, 'a');
                if (PointOf(r.First, pk) is not { } p || PointOf(to, qk) is not { } q) continue;
                var d = q - p; Teigha.Geometry.Point3d n;
                if (r.Type == ConstraintType.HorizontalDistance) n = new(p.X + (d.X < 0 ? -v : v), q.Y, q.Z);
                else if (r.Type == ConstraintType.VerticalDistance) n = new(q.X, p.Y + (d.Y < 0 ? -v : v), q.Z);
                else n = p + (d.Length == 0 ? Teigha.Geometry.Vector3d.XAxis : d.GetNormal()) * v;
                Move(to, qk, n);
            }
            return true;
        }
        /// <summary>A sketch's geometry takes the values of its length and distance dimensions: the second point moves along the line from the first
        /// (a horizontal or vertical distance along the sketch's X or Y) and the outline follows it.</summary>
        internal bool ApplySketch(PlanarSketch sk)
        {
            // a horizontal (vertical) line: its end comes level with its start along the sketch's Y (X)
            foreach (var r in All.Where(c => c.Type is ConstraintType.Horizontal or ConstraintType.Vertical).ToList())
                if (sk.items.FirstOrDefault(x => x.Id == r.First.ObjectId).Geometry?.LineSeg is { } line)
                {
                    var axis = r.Type == ConstraintType.Horizontal ? sk.Plane.DirV : sk.Plane.DirU; var off = (line.EndPoint - line.StartPoint).DotProduct(axis);
                    if (Math.Abs(off) > 1e-12) sk.MovePoint(line.EndPoint, axis * -off);
                }
            foreach (var r in All.Where(c => c.Dimensional && !c.VarId.IsNull && c.Type is ConstraintType.Distance or ConstraintType.HorizontalDistance or ConstraintType.VerticalDistance).ToList())
            {
                if (!Vars.GetVariableValue(r.VarId, out var v)) return false;
                bool one = r.Second == null || r.Second.ObjectId.IsNull || r.Second.ObjectId == r.First.ObjectId && r.Second.SubentId == r.First.SubentId;
                ObjectRef to = one ? r.First : r.Second; char pk = one ? 'a' : Kind(r.First, 'a'), qk = one ? 'b' : Kind(to, 'a');
                Point3d? At(ObjectRef o, char k) => sk.items.FirstOrDefault(x => x.Id == o.ObjectId).Geometry is { } g ? k == 'c' ? g.CircArc?.Center : g.AsCurve() is { } c ? k == 'b' ? c.EndPoint : c.StartPoint : null : null;
                if (At(r.First, pk) is not { } p || At(to, qk) is not { } q) continue;
                Vector3d d = q - p, axis = r.Type == ConstraintType.HorizontalDistance ? sk.Plane.DirU : sk.Plane.DirV; Point3d n;
                if (r.Type is ConstraintType.HorizontalDistance or ConstraintType.VerticalDistance) n = q + axis * ((d.DotProduct(axis) < 0 ? -v : v) - d.DotProduct(axis));
                else n = p + (d.Length == 0 ? sk.Plane.DirU : d.GetNormal()) * v;
                if ((n - q).Length > 1e-12) sk.MovePoint(q, n - q);
            }
            return true;
        }
        static Tdb.ObjectId Host(IConstraintObjectInfo o) => (o?.ObjectId.GetObject() as McDbObject)?.HostId ?? Tdb.ObjectId.Null;
        static char Kind(IConstraintObjectInfo o, char whole) => o.SubentId.Entry?.Kind is char k and ('a' or 'b' or 'c') ? k : whole;
        /// <summary>The start ('a'), end ('b') or center ('c') of a line, arc, circle or polyline segment.</summary>
        static Teigha.Geometry.Point3d? PointOf(IConstraintObjectInfo o, char kind) => HostLink.Open(Host(o)) switch
        {
            Tdb.Line l => kind == 'b' ? l.EndPoint : l.StartPoint,
            Tdb.Arc a => kind == 'c' ? a.Center : kind == 'b' ? a.EndPoint : a.StartPoint,
            Tdb.Circle c => c.Center,
            Tdb.Polyline pl when pl.NumberOfVertices > 0 => pl.GetPoint3dAt(Vertex(pl, o, kind)),
            _ => null,
        };
        static int Vertex(Tdb.Polyline pl, IConstraintObjectInfo o, char kind) { int n = pl.NumberOfVertices, i = o.PolylineSegmentIndex; return i < 0 ? (kind == 'b' ? n - 1 : 0) : kind == 'b' ? (i + 1) % n : i; }
        static void Move(IConstraintObjectInfo o, char kind, Teigha.Geometry.Point3d to) => HostLink.Edit(Host(o), e =>
        {
            switch (e)
            {
                case Tdb.Line l: if (kind == 'b') l.EndPoint = to; else l.StartPoint = to; break;
                case Tdb.Circle c: c.Center = to; break;
                case Tdb.Arc a when kind == 'c': a.Center = to; break;
                case Tdb.Polyline pl: pl.SetPointAt(Vertex(pl, o, kind), new Teigha.Geometry.Point2d(to.X, to.Y)); break;
            }
        });
        public void Dispose() { }
    }
}

namespace Multicad.DatabaseServices.DocumentVariables
{
    using Multicad.DatabaseServices.Constraints;
    // Who owns a variable: the user (document), a 3D feature, a sketch dimension; Reference marks a driven one.
    [Flags] public enum DocumentVariableType { User = 1, Model3D = 2, Dim2DConstraint = 4, Reference = 8 }

    public class DocumentVariableInfo
    {
        public string Name { get; set; }
        public string Expression { get; set; }
        public DocumentVariableType Type { get; set; }
    }

    /// <summary>A user or driving parameter. A driving one is bound to a value of a feature or a constraint.</summary>
    internal sealed class DocumentVariable : McObject
    {
        string name, expression; public bool Angular, Erased, Drawing; public McObjectId Document, Host; public string HostProperty;
        internal Tdb.AssocVariable Native; // a drawing variable is the drawing's AssocVariable: its name and expression are that object's
        public string Name { get => Native?.Name ?? name; set { if (Native == null) name = value; else HostLink.Edit(Native.ObjectId, o => ((Tdb.AssocVariable)o).SetName(value, false)); } }
        public string Expression { get => Native?.Expression ?? expression; set { if (Native == null) expression = value; else HostLink.Edit(Native.ObjectId, o => ((Tdb.AssocVariable)o).Store(value)); } }
        internal override bool IsErasedObject => Erased || Native?.IsErased == true;
        /// <summary>The variable standing for a drawing's AssocVariable (made once, found by its handle after).</summary>
        internal static McObjectId Of(McDocument top, Tdb.AssocVariable native)
        {
            var v = new DocumentVariable { Native = native, Document = top.ID, Drawing = true }; var e = v.ID.Entry; e.Handle = native.Handle.Value; e.Document = top.ID;
            return top.byHandle[e.Handle] = v.ID;
        }
    }

    /// <summary>Variables of a document. Expressions are evaluated as plain arithmetic over numbers and other variables' names.</summary>
    public class DocumentVariablesManager : IDisposable
    {
        readonly McDocument doc, asked;
        // The drawing keeps two variable networks: the drawing's (ACAD) and the model's (all other types); the manager answers for the document (sheet) it was asked from.
        internal DocumentVariablesManager(McDocument doc, Constraint2dNetType type, McDocument asked = null) { this.doc = doc; this.asked = asked ?? doc; ConstraintsNetworkType = type; }
        public McObjectId DocumentId => asked.ID;
        public Constraint2dNetType ConstraintsNetworkType { get; }
        bool Drawing => ConstraintsNetworkType == Constraint2dNetType.DrawingConstraints;
        IEnumerable<DocumentVariable> All => Adopt().Values.Select(e => e.Object).OfType<DocumentVariable>().Where(v => !v.IsErasedObject && v.Document == doc.ID && v.Drawing == Drawing).OrderBy(v => v.ID.Entry.Serial);
        static DocumentVariable V(McObjectId id) => id.GetObject() as DocumentVariable;
        // the drawing's AssocVariables made by others get their variable here
        Dictionary<Guid, McIdEntry> Adopt() { if (Drawing) foreach (var h in HostLink.Variables(doc.Database)) McObjectId.FromHandle(h, doc.ID); return McIdTable.Entries; }
        public List<McObjectId> GetAllVariables() => All.Select(v => v.ID).ToList();
        public McObjectId AddVariable(string name, string expression)
        {
            if (!ValidateName(McObjectId.Null, name) || !TryEval(expression, null, out _)) return McObjectId.Null;
            if (Drawing) return DocumentVariable.Of(doc, HostLink.NewVariable(doc.Database, name, expression));
            return new DocumentVariable { Name = name, Expression = expression, Document = doc.ID, Drawing = Drawing }.ID;
        }
        /// <summary>Binds a variable to a numeric property of a feature (or to a constraint), so changing it changes that value.</summary>
        internal void Bind(McObjectId variable, McObjectId host, bool angular, string property = null) { var v = V(variable); if (v == null) return; v.Host = host; v.HostProperty = property; v.Angular = angular; }
        internal McObjectId Driving(HistoryItem host, string property, bool angular)
        {
            var value = Convert.ToDouble(host.GetType().GetProperty(property).GetValue(host), CultureInfo.InvariantCulture); if (angular) value *= 180 / Math.PI;
            var n = 1; while (!ValidateName(McObjectId.Null, "V" + n)) n++;
            var id = AddVariable("V" + n, value.ToString("R", CultureInfo.InvariantCulture)); Bind(id, host.ID, angular, property); return id;
        }
        public bool ValidateName(McObjectId variable, string name) => !string.IsNullOrWhiteSpace(name) && Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") && !All.Any(v => v.ID != variable && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool SetVariableName(McObjectId id, string name)
        {
            var v = V(id); if (v == null || !ValidateName(id, name)) return false; var old = v.Name; v.Name = name;
            foreach (var o in All) o.Expression = Regex.Replace(o.Expression, $@"\b{Regex.Escape(old)}\b", name);
            return true;
        }
        /// <summary>A driving variable holding a plain number follows its feature's value (set on the feature directly); one holding a formula drives it.</summary>
        static DocumentVariable Sync(DocumentVariable v)
        {
            if (v?.HostProperty == null || v.Host.GetObject() is not HistoryItem h || !Regex.IsMatch(v.Expression ?? "", @"^\s*[-+]?[0-9.]+([eE][-+]?[0-9]+)?\s*$")) return v;
            var x = Convert.ToDouble(h.GetType().GetProperty(v.HostProperty).GetValue(h), CultureInfo.InvariantCulture); if (v.Angular) x *= 180 / Math.PI;
            v.Expression = x.ToString("R", CultureInfo.InvariantCulture); return v;
        }
        public DocumentVariableInfo GetVariableInfo(McObjectId id) { var v = Sync(V(id)); return v == null ? null : new DocumentVariableInfo { Name = v.Name, Expression = v.Expression, Type = v.Host.GetObject() is ConstraintRecord ? DocumentVariableType.Dim2DConstraint : v.Host.IsNull ? DocumentVariableType.User : DocumentVariableType.Model3D }; }
        public bool GetVariableValue(McObjectId id, out double value) { value = 0; var v = V(id); foreach (var o in All) Sync(o); return v != null && TryEval(v.Expression, new HashSet<McObjectId> { id }, out value); }
        public bool IsAngularValue(McObjectId id) => V(id)?.Angular == true;
        public McObjectId GetVariableHostObjectId(McObjectId id) => V(id)?.Host ?? McObjectId.Null;
        public McObjectId GetDimensionIdByVariableId(McObjectId id) => (V(id)?.Host.GetObject() as ConstraintRecord)?.DimId ?? McObjectId.Null;
        public McObjectId GetVariableIdByDimensionId(McObjectId dim) => McIdTable.Entries.Values.Select(e => e.Object).OfType<ConstraintRecord>().FirstOrDefault(c => c.DimId == dim)?.VarId ?? McObjectId.Null;
        public List<McObjectId> GetDependentOnVariables(McObjectId id) { var v = V(id); return v == null ? new List<McObjectId>() : All.Where(o => o != v && Regex.IsMatch(o.Expression, $@"\b{Regex.Escape(v.Name)}\b")).Select(o => o.ID).ToList(); }
        public List<McObjectId> GetDependentOn3dObjects(McObjectId id)
        { var h = V(id)?.Host ?? McObjectId.Null; return h.GetObject() is HistoryItem ? new List<McObjectId> { h } : new List<McObjectId>(); } // direct consumers only; dependent variables name their own
        public bool CanVariableBeDeleted(McObjectId id) => V(id) is { } v && v.Host.IsNull && !GetDependentOnVariables(id).Any();
        public bool DeleteVariable(McObjectId id) { var v = V(id); if (v == null || GetDependentOnVariables(id).Any()) return false; v.Erased = true; if (v.Native != null) HostLink.Erase(v.Native.ObjectId); return true; }
        /// <summary>Sets the expression if it evaluates (no cycles); a bound feature value follows it.</summary>
        public bool SetVariableExpression(McObjectId id, string expression)
        {
            foreach (var o in All) Sync(o);
            var v = V(id); if (v == null) return false; var old = v.Expression; v.Expression = expression;
            if (!TryEval(expression, new HashSet<McObjectId> { id }, out _)) { v.Expression = old; return false; }
            foreach (var d in GetDependentOnVariables(id).Prepend(id)) Push(V(d));
            return true;
        }
        void Push(DocumentVariable v)
        {
            if (v?.HostProperty == null || v.Host.GetObject() is not HistoryItem h || !TryEval(v.Expression, new HashSet<McObjectId> { v.ID }, out var x)) return;
            if (v.Angular) x *= Math.PI / 180;
            var p = h.GetType().GetProperty(v.HostProperty); p.SetValue(h, p.PropertyType == typeof(int) ? (object)(int)Math.Round(x) : x); h.Changed();
        }
        bool TryEval(string expression, HashSet<McObjectId> seen, out double value)
        {
            value = 0; if (string.IsNullOrWhiteSpace(expression)) return false; bool ok = true; seen ??= new();
            var text = Regex.Replace(expression, @"[A-Za-z_][A-Za-z0-9_]*", m =>
            {
                var o = All.FirstOrDefault(v => string.Equals(v.Name, m.Value, StringComparison.OrdinalIgnoreCase));
                if (o == null || !seen.Add(o.ID) || !TryEval(o.Expression, seen, out var x)) { ok = false; return "0"; }
                seen.Remove(o.ID); return "(" + x.ToString("R", CultureInfo.InvariantCulture) + ")";
            });
            if (!ok || !Regex.IsMatch(text, @"^[0-9eE+\-*/(). ]+$")) return false;
            try { value = Convert.ToDouble(new DataTable().Compute(text, null), CultureInfo.InvariantCulture); return double.IsFinite(value); } catch { return false; }
        }
        public void Dispose() { }
    }
}

// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.Runtime;
namespace Teigha.DatabaseServices
{
    using Exception = Teigha.Runtime.Exception;
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    public enum Visibility { Visible = 0, Invisible = 1 }
    public partial class Entity : DBObject
    {
        internal string layer = "0", linetype = "ByLayer"; internal Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        internal LineWeight lineWeight = LineWeight.ByLayer; internal double ltScale = 1; internal bool visible = true; internal Transparency transparency = new Transparency(TransparencyMethod.ByLayer);
        internal long material, plotStyle;
        public string Layer { get => layer; set { if (db != null && !db.LayerTable.Has(value)) throw new Exception(ErrorStatus.KeyNotFound, value); W(); layer = db?.LayerTable.Get(value).Peek() is SymbolTableRecord r ? r.name : value; } }
        public ObjectId LayerId { get => (db ?? home)?.LayerTable.Get(layer) ?? ObjectId.Null; set { W(); layer = (value.Peek() as LayerTableRecord)?.name ?? throw new Exception(ErrorStatus.InvalidInput); home = value.Db; } }
        [NonSerialized] internal Database home; // an entity not yet in a drawing resolves its layer and linetype in the drawing they came from
        public override object Clone() { var c = (Entity)base.Clone(); c.home = db ?? home; return c; }
        public string Linetype { get => linetype; set { if (db != null && !db.LinetypeTable.Has(value)) throw new Exception(ErrorStatus.KeyNotFound, value); W(); linetype = value; } }
        public ObjectId LinetypeId { get => (db ?? home)?.LinetypeTable.Get(linetype) ?? ObjectId.Null; set { W(); linetype = (value.Peek() as LinetypeTableRecord)?.name ?? throw new Exception(ErrorStatus.InvalidInput); home = value.Db; } }
        public Color Color { get => color; set { W(); color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); } }
        public int ColorIndex { get => color.ColorIndex; set { W(); color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); } }
        public Color EntityColor => color;
        public LineWeight LineWeight { get => lineWeight; set { W(); lineWeight = value; } }
        public double LinetypeScale { get => ltScale; set { W(); ltScale = value; } }
        public bool Visible { get => visible; set { W(); visible = value; } }
        public Transparency Transparency { get => transparency; set { W(); transparency = value; } }
        /// <summary>
        /// The setter here skips the write-open check that the other setters make through W(). The
        /// host requires the object to be open for write before any property is set.
        /// </summary>
        public ObjectId MaterialId { get => material == 0 || db == null ? ObjectId.Null : new ObjectId(db, material); set => material = value.H; }
        /// <summary>
        /// Gives only "ByLayer" or an empty string in this stub. The host returns the name of the
        /// assigned material.
        /// </summary>
        public string Material => MaterialId.IsNull ? "ByLayer" : "";
        public PlotStyleDescriptor PlotStyleNameId { get => new PlotStyleDescriptor(plotStyle == 0 ? PlotStyleNameType.PlotStyleNameByLayer : PlotStyleNameType.PlotStyleNameById, plotStyle == 0 || db == null ? ObjectId.Null : new ObjectId(db, plotStyle)); set => plotStyle = value.Id.H; }
        public string PlotStyleName { get; set; } = "ByLayer";
        public ObjectId BlockId => OwnerId;
        public string BlockName => (Owner as BlockTableRecord)?.Name ?? "";
        public bool IsPlanar => GetPlaneOrNull() != null;
        public void SetDatabaseDefaults() => SetDatabaseDefaults(db ?? HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database d) { if (d == null) return; layer = (d.Clayer.Peek() as SymbolTableRecord)?.name ?? "0"; linetype = (d.Celtype.Peek() as SymbolTableRecord)?.name ?? "ByLayer"; color = d.Cecolor; lineWeight = d.Celweight; ltScale = d.Celtscale; }
        public void SetPropertiesFrom(Entity e) { W(); layer = e.layer; linetype = e.linetype; color = e.color; lineWeight = e.lineWeight; ltScale = e.ltScale; transparency = e.transparency; visible = e.visible; material = e.material; plotStyle = e.plotStyle; if (db == null) home = e.db ?? e.home; }
        // geometry protocol shared with the annotation entities
        protected internal virtual Extents3d Bounds() { var pts = ExtPts().ToList(); if (pts.Count == 0) throw new Exception(ErrorStatus.NullExtents); var e = Extents3d.None; foreach (var p in pts) e.AddPoint(p); return e; }
        internal virtual IEnumerable<Point3d> ExtPts() => Enumerable.Empty<Point3d>();
        protected internal virtual void Transform(Matrix3d m) => throw new Exception(ErrorStatus.NotApplicable);
        public Extents3d GeometricExtents => Bounds();
        public virtual void TransformBy(Matrix3d m) { W(); Transform(m); }
        public void XDataTransformBy(Matrix3d m)
        {
            if (xdata == null) return; W();
            xdata = xdata.Select(v => v.TypeCode switch
            {
                1011 when v.Value is Point3d p => new TypedValue(1011, p.TransformBy(m)),
                1012 when v.Value is Point3d d => new TypedValue(1012, d.GetAsVector().TransformBy(m).ToPoint()),
                1013 when v.Value is Point3d d2 => new TypedValue(1013, d2.GetAsVector().TransformBy(m).GetNormal().ToPoint()),
                1041 when v.Value is double l => new TypedValue(1041, l * m.GetScale()),
                1042 when v.Value is double s => new TypedValue(1042, s * m.GetScale()),
                _ => v
            }).ToList();
        }
        /// <summary>
        /// RecordGraphicsModified does nothing in this stub, whereas the host flags the entity's
        /// graphics for regeneration.
        /// </summary>
        public void RecordGraphicsModified(bool setModified) { }
        /// <summary>
        /// Draw does nothing here, whereas the host draws the entity.
        /// </summary>
        public void Draw() { }
        public virtual void Explode(DBObjectCollection entitySet) { foreach (var e in ExplodeParts()) entitySet.Add(e); }
        internal virtual IEnumerable<Entity> ExplodeParts() => throw new Exception(ErrorStatus.NotApplicable);
        internal Plane GetPlaneOrNull() { var pts = (this is Curve c ? c.Samples() : ExtPts()).ToArray(); if (pts.Length == 0) return null; var p = Plane.Fit(pts); return pts.All(q => p.DistanceTo(q) < 1e-7 * Math.Max(1, q.GetAsVector().Length)) ? p : null; }
        public virtual Plane GetPlane() => GetPlaneOrNull() ?? throw new Exception(ErrorStatus.NotApplicable);
        public virtual void GetStretchPoints(Point3dCollection pts) { foreach (var p in GripPts()) pts.Add(p); }
        internal virtual IEnumerable<Point3d> GripPts() => ExtPts();
        public virtual void MoveStretchPointsAt(IntegerCollection indices, Vector3d offset) { W(); MoveGrips(indices.ToArray(), offset); }
        internal virtual void MoveGrips(int[] idx, Vector3d v) { if (idx.Length > 0) Transform(Matrix3d.Displacement(v)); }
        /// <summary>
        /// All four IntersectWith overloads ignore the graphics-marker arguments in this stub. In
        /// the host, those markers pick out the subentities of each operand to intersect.
        /// </summary>
        public void IntersectWith(Entity other, Intersect mode, Point3dCollection points, IntPtr thisGsMarker, IntPtr otherGsMarker) => Isect.Run(this, other, mode, null, points);
        public void IntersectWith(Entity other, Intersect mode, Point3dCollection points, long thisGsMarker, long otherGsMarker) => Isect.Run(this, other, mode, null, points);
        public void IntersectWith(Entity other, Intersect mode, Plane projectionPlane, Point3dCollection points, IntPtr thisGsMarker, IntPtr otherGsMarker) => Isect.Run(this, other, mode, projectionPlane, points);
        public void IntersectWith(Entity other, Intersect mode, Plane projectionPlane, Point3dCollection points, long thisGsMarker, long otherGsMarker) => Isect.Run(this, other, mode, projectionPlane, points);
        public ObjectId[] GetObjectIds() => new[] { ObjectId };
        /// <summary>
        /// Always returns an empty array in this stub. The host returns the subentity paths found
        /// at the given marker.
        /// </summary>
        public virtual FullSubentityPath[] GetSubentityPathsAtGraphicsMarker(SubentityType type, IntPtr gsMarker, Point3d pickPoint, Matrix3d viewTransform, ObjectId[] containers) => new FullSubentityPath[0];
        public virtual List<IntPtr> GetGraphicsMarkersAtSubentityPathIntPtr(FullSubentityPath path) => path.SubentId.Type == SubentityType.Null ? new List<IntPtr>() : new List<IntPtr> { path.SubentId.IndexPtr };
        /// <summary>
        /// Always returns null here. The host returns a new entity for the subentity that the path
        /// names.
        /// </summary>
        public virtual Entity GetSubentity(FullSubentityPath path) => null;
        internal virtual void OnAppendedEntity() { }
    }
    public partial class DBObject { internal virtual void OnAppended() { } }
    internal static class Isect
    {
        internal static void Run(Entity a, Entity b, Intersect mode, Plane proj, Point3dCollection outPts)
        {
            foreach (var ca in Parts(a, mode is Intersect.ExtendThis or Intersect.ExtendBoth))
                foreach (var cb in Parts(b, mode is Intersect.ExtendArgument or Intersect.ExtendBoth))
                {
                    Func<double, Point3d> fa = ca.f, fb = cb.f;
                    if (proj != null) { var pl = proj; fa = t => ca.f(t).OrthoProject(pl); fb = t => cb.f(t).OrthoProject(pl); }
                    if (ca.line && cb.line)
                    {
                        var pa0 = fa(ca.a); var pa1 = fa(ca.b); var pb0 = fb(cb.a); var pb1 = fb(cb.b);
                        var la = ca.infinite ? new Line3d(pa0, pa1) as LinearEntity3d : new LineSegment3d(pa0, pa1); var lb = cb.infinite ? new Line3d(pb0, pb1) as LinearEntity3d : new LineSegment3d(pb0, pb1);
                        var r = la.IntersectWith(lb, new Tolerance(1e-9, 1e-7)); if (r != null) Add(outPts, proj == null ? r[0] : ca.f(ca.a + (ca.b - ca.a) * new LineSegment3d(pa0, pa1).GetParameterOf(r[0])));
                        continue;
                    }
                    foreach (var (s, t) in Num.Intersect(fa, ca.a, ca.b, ca.n, fb, cb.a, cb.b, cb.n)) Add(outPts, ca.f(s));
                }
        }
        static void Add(Point3dCollection c, Point3d p) { if (!c.Any(q => q.IsEqualTo(p, new Tolerance(1e-9, 1e-7)))) c.Add(p); }
        internal record struct Part(Func<double, Point3d> f, double a, double b, int n, bool line, bool infinite);
        static IEnumerable<Part> Parts(Entity e, bool extend)
        {
            if (e is Curve c) { foreach (var p in c.Parts(extend)) yield return p; yield break; }
            IEnumerable<Entity> sub; try { var col = new DBObjectCollection(); e.Explode(col); sub = col.OfType<Entity>().ToList(); } catch (Exception) { yield break; }
            foreach (var s in sub) foreach (var p in Parts(s, false)) yield return p;
        }
    }
    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double EcsRotation { get; set; }
        internal override IEnumerable<Point3d> ExtPts() => new[] { Position };
        protected internal override void Transform(Matrix3d m) { Position = Position.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }
    public class AttributeCollection : IEnumerable<ObjectId>, IEnumerable
    {
        readonly BlockReference br; internal AttributeCollection(BlockReference b) { br = b; }
        IEnumerable<ObjectId> Live => br.attrs.Where(h => br.db?.Find(h) is DBObject o && !o.erased).Select(h => new ObjectId(br.db, h));
        public int Count => Live.Count();
        public ObjectId this[int i] => Live.ElementAt(i);
        public ObjectId AppendAttribute(AttributeReference a) { if (br.db == null) throw new Exception(ErrorStatus.NotInDatabase); br.W(); var id = br.db.AddObject(a, br); br.attrs.Add(a.handle); return id; }
        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class DynamicBlockReferenceProperty
    {
        internal BlockReference owner; internal object value; internal object[] allowed = new object[0]; // an occurrence's property keeps its value on the occurrence
        /// <summary>
        /// Setting Value here does not check ReadOnly. The host refuses a new value for a read-only
        /// property.
        /// </summary>
        public string PropertyName { get; set; } = ""; public object Value { get => value; set { this.value = value; owner?.SetDynamic(PropertyName, value); } } public bool ReadOnly { get; set; } public bool Show { get; set; } = true; public string Description { get; set; } = ""; public DynamicBlockReferencePropertyUnitsType UnitsType { get; set; }
        public object[] GetAllowedValues() => (object[])allowed.Clone();
        public ObjectId BlockId { get; set; }
        public short PropertyTypeCode { get; set; }
        public bool VisibleInCurrentVisibilityState { get; set; } = true;
    }
    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }
    public class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty>, IDisposable { public void Dispose() { } }
    public partial class BlockReference : Entity
    {
        internal long btr; internal List<long> attrs = new();
        // the drawing of the definition, for an insert not yet in a drawing
        [NonSerialized] internal Database btrDb;
        public BlockReference() { Annotative = AnnotativeStates.False; }
        public BlockReference(Point3d position, ObjectId blockTableRecord) : this() { Position = position; btr = blockTableRecord.H; btrDb = blockTableRecord.Db; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get => btr == 0 || (db ?? btrDb) == null ? ObjectId.Null : new ObjectId(db ?? btrDb, btr); set { W(); btr = value.H; btrDb = value.Db; } }
        internal BlockTableRecord Btr => (db ?? btrDb)?.Find(btr) as BlockTableRecord;
        public string Name => Btr?.Name ?? "";
        /// <summary>
        /// Returns the same record as BlockTableRecord in this stub. In the host, a dynamic insert
        /// whose state differs from its definition points at an anonymous block, and this property
        /// gives the original dynamic definition.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        /// <summary>
        /// Always null here. The host gives the anonymous block record that backs a dynamic insert.
        /// </summary>
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        internal Dictionary<string, object> dynamicValues; // the values set on this occurrence (the definition's defaults otherwise)
        public bool IsDynamicBlock => Btr?.IsDynamicBlock == true;
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection
        {
            get
            {
                var c = new DynamicBlockReferencePropertyCollection(); if (Btr?.dynamicProperties is not { } defs) return c;
                foreach (var d in defs) c.Add(new DynamicBlockReferenceProperty { PropertyName = d.PropertyName, Description = d.Description, ReadOnly = d.ReadOnly, Show = d.Show, UnitsType = d.UnitsType, PropertyTypeCode = d.PropertyTypeCode,
                    VisibleInCurrentVisibilityState = d.VisibleInCurrentVisibilityState, allowed = d.allowed ?? new object[0], BlockId = ObjectId, owner = this, value = dynamicValues != null && dynamicValues.TryGetValue(d.PropertyName, out var v) ? v : d.value });
                return c;
            }
        }
        internal void SetDynamic(string name, object value) { W(); (dynamicValues ??= new())[name] = value; }
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public Matrix3d BlockTransform
        {
            get { var o = Btr?.Origin ?? Point3d.Origin; var s = ScaleFactors; return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * new Matrix3d(new[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 }) * Matrix3d.Displacement(-o.GetAsVector()); }
            set { var cs = value.CoordinateSystem3d; var x = cs.Xaxis; var y = cs.Yaxis; var z = value.Apply(Vector3d.ZAxis); var o = Btr?.Origin ?? Point3d.Origin; var n = x.CrossProduct(y).GetNormal(); double sz = z.Length * Math.Sign(z.DotProduct(n)); Normal = n; var ocs = Matrix3d.WorldToPlane(n); var xo = x.TransformBy(ocs); Rotation = Math.Atan2(xo.Y, xo.X); ScaleFactors = new Scale3d(x.Length, y.Length, sz == 0 ? 1 : sz); Position = o.TransformBy(value); }
        }
        internal override void Adopt(DBObject c) { if (c is AttributeReference && !attrs.Contains(c.handle)) attrs.Add(c.handle); }
        internal override IEnumerable<long> Children() => base.Children().Concat(attrs);
        protected internal override Extents3d Bounds()
        {
            var e = Extents3d.None; var m = BlockTransform; bool any = false;
            foreach (var x in Btr?.Entities() ?? Enumerable.Empty<Entity>()) { if (x is AttributeDefinition) continue; try { var b = x.Bounds(); b.TransformBy(m); e.AddExtents(b); any = true; } catch (Exception) { } }
            foreach (var h in attrs) if (db.Find(h) is Entity a && !a.erased) { try { e.AddExtents(a.Bounds()); any = true; } catch (Exception) { } }
            if (!any) throw new Exception(ErrorStatus.NullExtents); return e;
        }
        protected internal override void Transform(Matrix3d m) { BlockTransform = m * BlockTransform; foreach (var h in attrs) if (db?.Find(h) is Entity a) { a.W(); a.Transform(m); } }
        internal override IEnumerable<Point3d> GripPts() => new[] { Position };
        internal override IEnumerable<Entity> ExplodeParts() { var m = BlockTransform; foreach (var x in Btr?.Entities() ?? Enumerable.Empty<Entity>()) { if (x is AttributeDefinition) continue; var c = (Entity)x.Clone(); if (c.layer == "0") c.layer = layer; c.Transform(m); yield return c; } }
        /// <summary>
        /// Both overloads do nothing in this stub. The host turns the dynamic insert into an
        /// ordinary block reference, anonymous or under the given name.
        /// </summary>
        public void ConvertToStaticBlock() { }
        public void ConvertToStaticBlock(string name) { }
    }
    public class MInsertBlock : BlockReference
    {
        public MInsertBlock() { }
        public MInsertBlock(Point3d position, ObjectId btr, int columns, int rows, double colSpacing, double rowSpacing) : base(position, btr) { Columns = columns; Rows = rows; ColumnSpacing = colSpacing; RowSpacing = rowSpacing; }
        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }
    }
    /// <summary>A filled 2D solid (for example the arrowhead of an exploded dimension).</summary>
    public class Solid : Entity { }
    public class Viewport : Entity
    {
        internal List<long> frozen = new();
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 100;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public double LensLength { get; set; } = 50;
        public double FrontClipDistance { get; set; }
        public double BackClipDistance { get; set; }
        public bool FrontClipOn { get; set; }
        public bool BackClipOn { get; set; }
        public bool FrontClipAtEyeOn { get; set; }
        public bool PerspectiveOn { get; set; }
        public bool Locked { get; set; }
        public bool On { get; set; } = true;
        public int Number => db == null ? -1 : (Owner as BlockTableRecord)?.Entities().OfType<Viewport>().ToList().IndexOf(this) + 1 ?? -1;
        public ObjectId NonRectClipEntityId { get; set; }
        bool nonRectClipOn;
        // turning the clip on fits the frame to the clip entity's extents
        public bool NonRectClipOn { get => nonRectClipOn; set { W(); nonRectClipOn = value; if (value && NonRectClipEntityId.Peek() is Entity clip) { var e = clip.GeometricExtents; CenterPoint = new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0); Width = e.MaxPoint.X - e.MinPoint.X; Height = e.MaxPoint.Y - e.MinPoint.Y; } } }
        public double CustomScale { get => ViewHeight == 0 ? 1 : Height / ViewHeight; set { if (value != 0) ViewHeight = Height / value; } }
        public StandardScaleType StandardScale { get; set; } = StandardScaleType.CustomScale;
        public ObjectId VisualStyleId { get; set; }
        public void FreezeLayersInViewport(IEnumerator layerIds) { W(); while (layerIds.MoveNext()) if (layerIds.Current is ObjectId id && !frozen.Contains(id.H)) frozen.Add(id.H); }
        public void ThawAllLayersInViewport() { W(); frozen.Clear(); }
        public ObjectIdCollection GetFrozenLayers() => new ObjectIdCollection(frozen.Select(h => new ObjectId(db, h)));
        internal override IEnumerable<Point3d> ExtPts() => new[] { CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0) };
        protected internal override void Transform(Matrix3d m) { var s = Vector3d.XAxis.TransformBy(m).Length; CenterPoint = CenterPoint.TransformBy(m); Width *= s; Height *= s; }
    }
    public enum PlotStyleNameType { PlotStyleNameByLayer = 0, PlotStyleNameByBlock = 1, PlotStyleNameIsDictDefault = 2, PlotStyleNameById = 3 }
    public struct PlotStyleDescriptor { public PlotStyleDescriptor(PlotStyleNameType type, ObjectId id) { Type = type; Id = id; } public PlotStyleNameType Type { get; } public ObjectId Id { get; } }
    public class SequenceEnd : Entity { }
    public enum StandardScaleType { ScaleToFit = 0, CustomScale = 1, Scale1To1 = 2 }
}

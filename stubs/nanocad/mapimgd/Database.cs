// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using Multicad.ApplicationServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using Tdb = Teigha.DatabaseServices;

namespace Multicad.DatabaseServices
{
    /// <summary>
    /// Stands in for the Multicad database classes by pairing each Multicad object with a Teigha
    /// entity in the drawing. Add2Document appends either a proxy or a plain curve entity to the
    /// document's space through HostLink, then records the entity's handle in the top document's
    /// byHandle map. ResolveHandle goes the other way: it reuses a known id, or else builds a
    /// wrapper chosen by the entity's type. One document is cached per Teigha database, and its
    /// layout and block sheets are kept on that top document. An object counts as erased when its
    /// own flag is set or its host entity is erased; undo points erase the objects whose serials
    /// are above the counter taken at Start.
    /// </summary>
    [Flags] public enum DbObjectStatus : uint { None = 0, Erased = 1 }
    [Flags] public enum FlagStatus : uint { None = 0, ERASED = 1 }
    [Flags] public enum McDbObjectStateFlags : uint { None = 0, IsErased = 1 }
    [Flags] public enum McdObjectFlags : uint { None = 0, IsErased = 1 }
    public enum ChildrenSysFilterType { All, AlienSolidData }
    public enum GeomParamCoordSys { World, Local }
    // the view reports its mode by the native names (Optimized2d: the 2D mode; FaceNEdgeFine: shaded with edges)
    public enum ViewRenderModesEnum { Optimized2d, Wireframe3d, FaceNEdgeFine, Wireframe2d = Optimized2d, Shaded = FaceNEdgeFine }

    /// <summary>Erase state of an object; compared by the bridge with several flag enums of one meaning.</summary>
    public readonly struct StatusFlagSet
    {
        readonly uint v; public StatusFlagSet(uint value) { v = value; }
        public static implicit operator StatusFlagSet(DbObjectStatus s) => new((uint)s);
        public static implicit operator StatusFlagSet(FlagStatus s) => new((uint)s);
        public static implicit operator StatusFlagSet(McDbObjectStateFlags s) => new((uint)s);
        public static implicit operator StatusFlagSet(McdObjectFlags s) => new((uint)s);
        public static implicit operator StatusFlagSet(uint s) => new(s);
        public static implicit operator uint(StatusFlagSet s) => s.v;
        public bool HasFlag(StatusFlagSet f) => (v & f.v) == f.v;
        public static StatusFlagSet operator &(StatusFlagSet a, StatusFlagSet b) => new(a.v & b.v);
    }

    /// <summary>Teigha-side representation of a Multicad object: an entity in the drawing with its own handle.</summary>
    public class McProxyEntity : Tdb.Entity, IMcHostProxy
    {
        public McDbObject Owner { get; set; }
    }

    /// <summary>A Multicad object stored in a document. Once added, it has a Teigha entity (and so a handle) in that drawing.</summary>
    public class McDbObject : McObject
    {
        internal Tdb.ObjectId HostId;
        internal bool erased;
        internal McDbObject() { }
        internal McDbObject(Tdb.ObjectId hostId, McObjectId document) { HostId = hostId; var e = ID.Entry; e.Handle = hostId.Handle.Value; e.Document = document; }
        public McDocument Document => DocumentID.GetObject() as McDocument;
        public McObjectId DocumentID => ID.Entry?.Document ?? McObjectId.Null;
        public string Layer { get; set; } = "0";
        public double Visibility { get; set; } = 1;
        public double DScale { get; set; } = 1;
        public double Scale { get; set; } = 1;
        public McObjectId ParentId { get; set; }
        public List<McObjectId> ChildrenIds => McIdTable.Entries.Where(kv => kv.Value.Object is McDbObject o && !o.IsErasedObject && o.ParentId == ID).OrderBy(kv => kv.Value.Serial).Select(kv => new McObjectId(kv.Key)).ToList();
        public List<McObjectId> GetChildrenIdsEx(ChildrenSysFilterType filter) => ChildrenIds;
        public StatusFlagSet StatusFlags => IsErasedObject ? DbObjectStatus.Erased : DbObjectStatus.None;
        [Flags] public enum ObjChangesType : uint { None = 0, ModPosition = 1, Mod3dPreview = 2, ModGeometry = 4 }
        public McEntity Entity => this as McEntity;
        internal Tdb.Entity HostEntity => HostLink.Open(HostId) as Tdb.Entity;
        public List<McObjectId> GetReactors() => new();
        internal override bool IsErasedObject => erased || (!HostId.IsNull && HostId.IsErased);
        internal override IntPtr OldIdPtr => HostId.IsNull ? IntPtr.Zero : HostId.OldIdPtr;
        public virtual bool Update() => !IsErasedObject;
        public bool Erase() { if (IsErasedObject) return false; erased = true; HostLink.Erase(HostId); OnErased(); return true; }
        internal virtual void OnErased() { }
        public bool AddToCurrentDocument() => McObjectManager.Add2Document(this);
        public virtual List<McObjectId> GetDependsOn(bool all = false, bool critical = false) => new List<McObjectId>();
    }

    public class McDbEntity : McDbObject { }

    public class McEntity : McDbEntity
    {
        public McDbEntity DbEntity => this;
        public McDbEntity DbObject => this;
        /// <summary>The drawing (Teigha) object that stands for this entity.</summary>
        public Tdb.ObjectId ObjectId => HostId;
        public string Name { get; set; } = "";
        public Multicad.Geometry.Point3d Position { get; set; }
        public virtual HistoryItemStatus Status => IsErasedObject ? HistoryItemStatus.Error : HistoryItemStatus.Ok;
        /// <summary>
        /// This stub only reports whether the object is still live; it never opens the object for
        /// modification, unlike the Multicad API.
        /// </summary>
        public bool TryModify(uint flags = 0) => !IsErasedObject;
        public bool TryModify(OpenMode mode) => !IsErasedObject;
        public virtual List<McObjectId> GetDependent() => new();
        public override List<McObjectId> GetDependsOn(bool all = false, bool critical = false) => new List<McObjectId>();
        // Part (body) members, given real behaviour by Mc3dSolid.
        public virtual McObjectId LastPartItemID => McObjectId.Null;
        public virtual McObjectId HostBooleanFeatureID => McObjectId.Null;
        public virtual FeatureExtentDirection Direction { get; set; } = FeatureExtentDirection.Positive;
        public virtual List<McObjectId> GetPartContents(bool ordered = true) => null;
        public virtual SolidBody GetSolidBody() => null;
        public virtual bool RebuildPart() => false;
    }


    /// <summary>A Multicad document. The top document stands for a drawing (Teigha database); its sheets stand for
    /// the model space and the layouts (block table records).</summary>
    public class McDocument : McDbObject
    {
        static readonly Dictionary<Tdb.Database, McDocument> tops = new();
        internal readonly Tdb.Database Database; internal readonly Tdb.ObjectId SpaceId; readonly McDocument top;
        internal readonly Dictionary<long, McObjectId> byHandle = new();
        internal readonly List<McObjectId> variables = new();
        internal readonly History3d history;
        McDocument(Tdb.Database db, McDocument top, Tdb.ObjectId space, bool layout)
        { Database = db; this.top = top ?? this; SpaceId = space; IsLayout = layout; HostId = space; ID.Entry.Document = ID; history = top?.history ?? new History3d(this); }
        /// <summary>The document of the host's active drawing (the host sets the working database when it activates a drawing).</summary>
        public static McDocument ActiveDocument => For(Tdb.HostApplicationServices.WorkingDatabase);
        internal static McDocument For(Tdb.Database db)
        {
            if (db == null) return null;
            lock (tops) { if (!tops.TryGetValue(db, out var d)) tops[db] = d = new McDocument(db, null, HostLink.ModelSpaceId(db), false); return d; }
        }
        internal static List<McDocument> Tops { get { lock (tops) return tops.Values.ToList(); } }
        internal readonly Dictionary<Tdb.ObjectId, McDocument> sheets = new();
        internal McDocument Sheet(Tdb.ObjectId space, bool layout)
        {
            if (space.IsNull || space == HostLink.ModelSpaceId(Database) && !layout) return space.IsNull ? this : ModelSheet;
            if (!top.sheets.TryGetValue(space, out var d)) top.sheets[space] = d = new McDocument(Database, top, space, layout); return d;
        }
        McDocument modelSheet;
        internal McDocument ModelSheet => top.modelSheet ??= new McDocument(Database, top, HostLink.ModelSpaceId(Database), false);
        public McDocument TopDoc => top;
        public McDocument GetTopDoc() => top;
        public bool IsSub => top != this;
        public bool IsModel => !IsLayout;
        public bool IsLayout { get; }
        public bool IsNew => string.IsNullOrEmpty(Path);
        public McObjectId ModelSpaceId => ModelSheet.ID;
        public string Path => HostLink.FileName(Database);
        NativeView view;
        public NativeView ActiveView => top.view ??= new NativeView(top.ID);
        public bool SaveAs(string path) { HostLink.SaveAs(Database, path); return true; }
        public History3d Get3dHistory() => history;
        public DocumentVariablesManager GetDocumentVariablesManager(Constraint2dNetType type = Constraint2dNetType.Variables) => new(top, type, this);
        public Constraints2D Get2dConstraintsManager(Constraint2dNetType type, McObjectId scope, object plane = null) => new(this, type, scope, plane);
        internal override McObjectId TopDocumentId => top.ID;
        internal override McObjectId ResolveHandle(long handle)
        {
            if (top.byHandle.TryGetValue(handle, out var known) && known.GetObject() != null) return known;
            var hostId = HostLink.FindHandle(Database, handle); if (hostId.IsNull || hostId.IsErased) return McObjectId.Null;
            var obj = HostLink.Open(hostId);
            if (obj is IMcHostProxy p && p.Owner != null) return p.Owner.ID;
            if (obj != null && HostLink.Owners.TryGetValue(obj, out var owned)) return owned.ID;
            if (obj is Tdb.BlockTableRecord) return Sheet(hostId, HostLink.IsLayout(obj)).ID;
            if (obj is Tdb.AssocVariable variable) return DocumentVariable.Of(top, variable);
            if (obj is Tdb.Assoc2dConstraintGroup) return top.byHandle[handle] = new McDbObject(hostId, top.ID).ID;
            var owner = Sheet(obj?.OwnerId ?? Tdb.ObjectId.Null, obj != null && HostLink.IsLayout(HostLink.Open(obj.OwnerId)));
            McDbObject wrapper = obj switch
            {
                Tdb.BlockReference => new StandardObjects.McBlockRef(hostId, owner.ID),
                Tdb.Line => new StandardObjects.DbLine(hostId, owner.ID),
                Tdb.Arc => new StandardObjects.DbCircArc(hostId, owner.ID),
                Tdb.Circle => new StandardObjects.DbCircle(hostId, owner.ID),
                Tdb.Polyline => new StandardObjects.DBPolyline2d(hostId, owner.ID),
                _ => new StandardObjects.DbGeometry(hostId, owner.ID),
            };
            return top.byHandle[handle] = wrapper.ID;
        }
    }

    public static class McDocumentsManager
    {
        public static McDocument GetActiveSheet() { var d = McDocument.ActiveDocument; if (Multicad.Mc3D.Service.GetActiveEditSketch() is { editSheet: { } e } && e.TopDoc == d) return e; return d == null ? null : d.Sheet(HostLink.CurrentSpaceId(d.Database), HostLink.CurrentSpaceId(d.Database) != HostLink.ModelSpaceId(d.Database)); }
        public static McDocument GetDocument(McObjectId id) => id.GetObject() as McDocument ?? (id.GetObject() as McDbObject)?.Document;
    }

    public static class McObjectManager
    {
        // The current document is the active sheet (the model sheet in model space).
        public static bool Add2Document(McDbObject obj) => Add2Document(obj, McDocumentsManager.GetActiveSheet());
        /// <summary>Puts the object in the document: it gets a Teigha entity (with a handle) in the document's space.</summary>
        public static bool Add2Document(McDbObject obj, McDocument document)
        {
            if (obj == null || document == null || obj.IsErasedObject) return false;
            if (!obj.HostId.IsNull) return obj.DocumentID == document.ID;
            var space = document.IsSub ? document.SpaceId : HostLink.ModelSpaceId(document.Database);
            Tdb.Entity proxy = obj is Mc3dSolid s ? s.NewProxy() : obj is DrawingView ? new Tdb.ImpCurve { Owner = obj } : obj is Multicad.Mc3D.Section ? new Tdb.Section() : obj is Multicad.Dimensions.McDimension dim ? dim.NewHost() : obj is StandardObjects.DbGeometry g && HostLink.Curve(g.Geometry) is { } curve ? curve : new McProxyEntity { Owner = obj }; HostLink.Owners.AddOrUpdate(proxy, obj);
            obj.HostId = HostLink.Append(document.Database, space, proxy);
            // a section is a drawing Section entity with its own settings object
            if (proxy is Tdb.Section) HostLink.NewSectionSettings(document.Database, obj.HostId);
            // the host puts a drawing view on the VIEWS layer when the drawing has one
            if (obj is DrawingView) HostLink.OnLayerIfPresent(obj.HostId, "VIEWS");
            // a line, circle or arc geometry object is a drawing curve on the layer set on it
            if (proxy is Tdb.Curve && !string.IsNullOrEmpty(obj.Layer)) HostLink.OnLayerIfPresent(obj.HostId, obj.Layer);
            if (obj is Multicad.Dimensions.McDimension made) HostLink.Edit(obj.HostId, o => made.Styled((Tdb.Dimension)o, document.Database));
            var e = obj.ID.Entry; e.Handle = obj.HostId.Handle.Value; e.Document = document.ID;
            document.TopDoc.byHandle[e.Handle] = obj.ID;
            if (obj is HistoryItem h) h.OnAdded(document);
            return true;
        }
        public static bool Add2Document(McDbObject obj, McObjectId document) => Add2Document(obj, document.GetObject() as McDocument);
        public static void UpdateAll() { foreach (var s in McIdTable.Entries.Values.Select(e => e.Object).OfType<Mc3dSolid>().ToList()) if (!s.IsErasedObject) s.Refresh(); }
    }

    /// <summary>Undo point: Undo erases every Multicad object made after Start.</summary>
    public class McUndoPoint : McObject
    {
        long start = -1; bool open;
        public McUndoPoint() { }
        public McUndoPoint(bool start) { if (start) Start(); }
        public void Start() { start = McIdTable.Counter; open = true; }
        public void Stop() { open = false; }
        /// <summary>
        /// Undo here only erases the objects created after Start, so changes to older objects and
        /// their erasures stay in place, whereas the Multicad undo point rolls back the document's
        /// changes.
        /// </summary>
        public void Undo(bool force = true)
        {
            if (start < 0) return;
            foreach (var e in McIdTable.Entries.Values.Where(e => e.Serial > start && e.Object is McDbObject).OrderByDescending(e => e.Serial).ToList())
                ((McDbObject)e.Object).Erase();
            open = false;
        }
        public override void Dispose() { if (open) Stop(); }
    }

    /// <summary>A reference to geometry on an object (an object id plus a parameter or marker).</summary>
    public class McGeomParam : ICloneable
    {
        public object Clone() => MemberwiseClone();
        public McGeomParam() { }
        public McGeomParam(McObjectId id) { ID = id; }
        public McObjectId ID { get; set; }
        public bool IsNull => ID.IsNull;
        public double Param { get; set; }
        public long Data { get; set; }
        public int GSMarker { get; set; }
        public bool Init(McObjectId id, double param) { ID = id; Param = param; return !id.IsNull; }
        public bool Init(McObjectId id, Multicad.Geometry.Point3d pick, McObjectId sub = default, GeomParamCoordSys sys = GeomParamCoordSys.World) { ID = id; Pick = pick; return !id.IsNull; }
        internal Multicad.Geometry.Point3d Pick;
        public bool Init(McObjectId id, int marker, Multicad.Geometry.Point3d pick, GeomParamCoordSys sys = GeomParamCoordSys.World) { ID = id; GSMarker = marker; Data = marker; return !id.IsNull; }
        public EntityGeometry GetGeometry() => ID.GetObject() is Multicad.Mc3D.DrawingView view ? Multicad.Mc3D.ViewProjection.At(view, GSMarker)?.Geometry : Service.GetFEVGeometry(ID) is { } g ? g : null; // on a drawing view: its primitive with the marker
        public bool CalculatePoint(ref Multicad.Geometry.Point3d point)
        {
            var g = GetGeometry(); if (g == null) return false;
            if (g.AsCurve() is Curve3d c) { point = c.PointAt(Param); return true; }
            point = g.Point; return true;
        }
    }

    public sealed class ObjectFilter
    {
        internal readonly List<McObjectId> Docs = new();
        public static ObjectFilter Create() => new();
        internal readonly List<Type> Types = new();
        public ObjectFilter AddDoc(McDocument doc) { if (doc != null) Docs.Add(doc.ID); return this; }
        public ObjectFilter AddType(Type type) { Types.Add(type); return this; }
        /// <summary>
        /// GetObjects in this stub never reads IncludeChildren, ExcludeHiddenLayers or
        /// ExcludeSystemLayers, so setting them does not change its result, unlike the Multicad
        /// filter, which applies them; only the added documents, the added types and the visibility
        /// check narrow the result.
        /// </summary>
        public bool IncludeChildren { get; set; }
        public bool IncludeInvisible { get; set; }
        public bool ExcludeHiddenLayers { get; set; }
        public bool ExcludeSystemLayers { get; set; }
        /// <summary>Live objects of the added types in the added documents (a history item counts in its part's document).</summary>
        public List<McObjectId> GetObjects()
        {
            static McObjectId Top(McObjectId d) => d.GetObject() is McDocument doc ? doc.TopDoc.ID : d;
            var docs = Docs.Select(Top).ToHashSet();
            return McIdTable.Entries.Values.OrderBy(e => e.Serial).Select(e => e.Object).OfType<McDbObject>()
                .Where(o => !o.IsErasedObject && (Types.Count == 0 || Types.Any(t => t.IsInstanceOfType(o))) && (IncludeInvisible || o.Visibility != 0))
                .Where(o => docs.Count == 0 || docs.Contains(Top(o.DocumentID)) || o is HistoryItem h && h.Solid is { } s && docs.Contains(Top(s.DocumentID)))
                .Select(o => o.ID).ToList();
        }
    }
}

namespace Multicad.DatabaseServices.StandardObjects
{
    public abstract class DbEntity : McEntity
    {
        EntityGeometry own;
        public long? CreationTime { get; set; }
        internal DbEntity() { }
        internal DbEntity(Tdb.ObjectId hostId, McObjectId document) { HostId = hostId; var e = ID.Entry; e.Handle = hostId.Handle.Value; e.Document = document; }
        // A line, circle or arc in the drawing keeps its geometry there: it is read from and written to that entity.
        public EntityGeometry Geometry { get => HostLink.Geometry(HostEntity) ?? own; set { if (!HostLink.SetCurve(HostId, value)) own = value; } }
        // Sketch projections of this object follow its geometry when it is updated.
        public override bool Update() { if (!base.Update()) return false; Multicad.Mc3D.PlanarSketch.Follow(ID); return true; }
    }
    public class DbGeometry : DbEntity { public DbGeometry() { } internal DbGeometry(Tdb.ObjectId h, McObjectId d) : base(h, d) { } }
    public class DbLine : DbGeometry { public DbLine() { } internal DbLine(Tdb.ObjectId h, McObjectId d) : base(h, d) { } public static explicit operator DbLine(LineSeg3d l) => new DbLine { Geometry = new EntityGeometry(l) }; }
    public class DbCircle : DbGeometry { internal DbCircle(Tdb.ObjectId h, McObjectId d) : base(h, d) { } }
    public class DbCircArc : DbGeometry { public DbCircArc() { } internal DbCircArc(Tdb.ObjectId h, McObjectId d) : base(h, d) { } public static explicit operator DbCircArc(CircArc3d a) => new DbCircArc { Geometry = new EntityGeometry(a) }; }
    public class DBPolyline2d : DbGeometry { internal DBPolyline2d(Tdb.ObjectId h, McObjectId d) : base(h, d) { } }
    public class DBPolygon : DbEntity { internal DBPolygon() { } }
    public class DBColumn : DbEntity { internal DBColumn() { } }
    public class McBlockRef : DbEntity { internal McBlockRef(Tdb.ObjectId h, McObjectId d) : base(h, d) { } }
}

namespace Multicad.ApplicationServices
{
    public class NativeView
    {
        // one view per drawing: it keeps its camera, render mode and visual style (a new view has a style of its own)
        internal NativeView(McObjectId doc) { DocID = doc; VisualStyle = McObjectId.NewID(); }
        public McObjectId DocID { get; }
        /// <summary>
        /// The stub always gives a zero handle, unlike the host's view, which gives the handle of
        /// its window.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public Multicad.DatabaseServices.ViewRenderModesEnum ViewRenderMode { get; set; }
        public McObjectId VisualStyle { get; set; }
        double pixel = 1.0;
        public double GetPixelSize() => pixel;
        /// <summary>
        /// The body is empty in this stub, so nothing is redrawn, unlike the host's view, which
        /// regenerates its display.
        /// </summary>
        public void Regenerate(bool all = true) { }
        public bool Update() => true;
        public bool Zoom(double factor) { pixel /= factor; return true; }
        // the view keeps the camera last set on it (a new view looks down Z at the origin)
        Multicad.Geometry.Point3d eye = new(0, 0, 1), target; Multicad.Geometry.Vector3d up = new(0, 1, 0); bool perspective; double scaleOrAngle = 1;
        public bool SetCamera(Multicad.Geometry.Point3d eye, Multicad.Geometry.Point3d target, Multicad.Geometry.Vector3d up, bool perspective, double scaleOrAngle, bool animate)
        { this.eye = eye; this.target = target; this.up = up; this.perspective = perspective; this.scaleOrAngle = scaleOrAngle; return true; }
        public bool GetCamera(out Multicad.Geometry.Point3d eye, out Multicad.Geometry.Point3d target, out Multicad.Geometry.Vector3d up, out bool perspective, out double scaleOrAngle)
        { eye = this.eye; target = this.target; up = this.up; perspective = this.perspective; scaleOrAngle = this.scaleOrAngle; return true; }
    }
}

namespace Teigha.DatabaseServices
{
    /// <summary>The drawing entity that stands for a drawing view.</summary>
    public class ImpCurve : Multicad.DatabaseServices.McProxyEntity { }
}

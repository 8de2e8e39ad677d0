// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
using Multicad.DatabaseServices;
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    public enum HistoryItemStatus { Ok, Error }
    public enum HoleFeatureType { Simple, Hole = Simple, Regular = Simple }
    public enum HoleSeatType { None, Simple = None, Counterbore, Countersink }
    public enum LoftCondition { EmptyCondition, PlanarNormal }
    public enum LoftType { Regular, Normal = Regular, EmptyLoftType = Regular, Side = Regular, Path, AlongPath = Path, ByPath = Path, LoftWithPath = Path, PathAndSections = Path, AlongCenterLine, Guides, Guide = Guides, ltGuideRails = Guides, LINE_CURVE }
    public enum Mc3dBooleanOp { Join, Cut }
    public enum PartFeatureOperation { Join, Add = Join, Addition = Join, Boss = Join, Union = Join, pfoAdd = Join, Cut, Subtract = Cut, Subtraction = Cut, Difference = Cut, Remove = Cut, poCut = Cut, New = Join, NewPart = Join } // the base feature adds material like a join
    public enum FeaturePartOperation { Adding, Subtraction }
    public enum ExtrudeParamExtType { Dist, Distance = Dist, ByValue = Dist, etDistanceAng = Dist, epetForward = Dist, ThroughAll, etThruAll = ThroughAll, AllBody = ThroughAll, NotLimited = ThroughAll, ThroughAllBoth, ToFace }
    public enum RevolveParamExtType { Angle = 41, AngleRevol = Angle, AngleValue = Angle, RevolveAngle = Angle, pfptAngle = Angle, Full }
    public enum FeatureExtentDirection { Positive = 1, Normal = Positive, Forward = Positive, PositiveDirection = Positive, pfedNormal = Positive, Outside = Positive, Negative, Reverse = Negative, NegativeDirection = Negative, ReverseExtrusionDirection = Negative, Inward = Negative, Inside = Negative, Symmetric, Both, BothDirections = Both, TwoDirections = Both, TwoSides = Both, Different = Both }
    [Flags] public enum FEVGeometryQueryMode { DtModel = 0, DtExact = 1, Exactly = 1, DtValueUndo = 2, FEV_FACE = 4, FEV_EDGE = 8, FEV_VERT = 16, FEV_IGNORED_HOST = 32, FEVAllInfo = 60, RequireNativeSurfaceAndNativeBoundedCurveTopology = 64, kMode_GetRelativeToParent = 128 }
    public enum GCSElementType { XOY, XYPlane = XOY, YOZ, YZPlane = YOZ, XOZ, ZXPlane = XOZ, AxisX, AxisY, AxisZ, Origin }
    public enum SweepProfileOrientation { NormalToPath, DefaultNormal = NormalToPath, ProfilePlane, VerticalToPlaneProfile }
    public enum IppDefinitionType { TwoEdges, AroundFace, Concentric, ConcentricHole = Concentric, FixedAxis, FixedCoordinate, FixedFrame = FixedCoordinate, Placement3D = FixedCoordinate, Radial = 7, TwoVertices } // one fixed placement kind under three names (the native reader has one code for it)
    public enum WPLDefinitionType { Planar, Offset, wplDOffsetDist = Offset, AngleToFace, wplDOffsetAngle = AngleToFace, PlaneLineNAngle = AngleToFace, Driven, wplDFinn, WPLDef_ByParams = wplDFinn } // wplDFinn: a fixed plane
    public enum WPTDefinitionType { Fixed, Point, wptByObjectsAndUV }
    public enum WADefinitionType { Fixed, waByObjectsAndUV }

    public struct ArrayElementIndex
    {
        public ArrayElementIndex(int index1, int index2) { Index1 = index1; Index2 = index2; }
        public int Index1 { get; set; }
        public int Index2 { get; set; }
    }

    public enum StatusSeverity { Info, Warning, Error }
    [Flags] public enum HealingActionKind { None = 0, Erase = 1, Redefine = 2 }
    public class HealingAction { public McObjectId TargetObjectId { get; set; } public HealingActionKind ApplicableActions { get; set; } }
    public class HistoryStatusRecord { public StatusSeverity Severity { get; set; } public string Description { get; set; } public List<HealingAction> HealingActions { get; } = new(); }
    public class HistoryStatusInfo
    {
        public List<HistoryStatusRecord> Records { get; } = new();
        internal void Add(string description, McObjectId target) { var r = new HistoryStatusRecord { Severity = StatusSeverity.Error, Description = description }; r.HealingActions.Add(new HealingAction { TargetObjectId = target, ApplicableActions = HealingActionKind.Erase | HealingActionKind.Redefine }); Records.Add(r); }
    }

    public class Mc3dConstraint { public McObjectId ID { get; } = McObjectId.NewID(); }

    /// <summary>Document-level 3D history: the global coordinate system's planes and axes.</summary>
    public class History3d
    {
        readonly McDocument doc; readonly Dictionary<GCSElementType, McObjectId> gcs = new();
        internal History3d(McDocument doc) { this.doc = doc; }
        public McDocument Document => doc.ModelSheet; // the sheet whose global planes these are
        public McObjectId DocumentID => doc.ModelSheet.ID;
        public List<McObjectId> GetExistingGCSElementsIDs() => gcs.Values.Where(i => i.GetObject() != null).ToList();
        public CoordSysObject GetGCSElement(GCSElementType type)
        {
            if (gcs.TryGetValue(type, out var id) && id.GetObject() is CoordSysObject known) return known;
            CoordSysObject o = type switch { GCSElementType.AxisX or GCSElementType.AxisY or GCSElementType.AxisZ => new WorkAxis(), GCSElementType.Origin => new WorkPoint(), _ => new WorkPlane() };
            o.IsGCSObject = true; o.GCSItemType = type; o.Name = type.ToString();
            var n = type switch { GCSElementType.YOZ or GCSElementType.AxisX => Vector3d.XAxis, GCSElementType.XOZ or GCSElementType.AxisY => Vector3d.YAxis, _ => Vector3d.ZAxis };
            o.Plane = type == GCSElementType.XOZ ? new Plane3d(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis) : type == GCSElementType.YOZ ? new Plane3d(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis) : new Plane3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
            o.Axis = n; o.Normal = o.Plane.Normal; if (o is WorkAxis) o.PositionAsLineSeg = new LineSeg3d(Point3d.Origin, Point3d.Origin + n); o.ID.Entry.Document = doc.ModelSheet.ID; gcs[type] = o.ID; return o;
        }
    }

    /// <summary>An item of a part's history (sketch, profile, feature, datum, view). Values set on it are kept and given back.</summary>
    public class HistoryItem : McEntity
    {
        internal bool suppressed, editing;
        internal readonly List<McObjectId> objects = new(), dependsOn = new();
        internal IEnumerable<McObjectId> Deps => dependsOn.Concat(new[] { ProfileID, HostSketchID, PlanarEntityID, SrcObjectID }).Where(d => !d.IsNull && d != ID).Distinct();
        internal Mc3dSolid Solid => HostSolidID.GetObject() as Mc3dSolid;
        internal void Changed() { if (Solid is { } s) s.Refresh(); }
        internal virtual void OnAdded(McDocument doc) { }
        public McObjectId HostSolidID { get; set; }
        public bool IsSuppressed => suppressed || Solid is { } s && s.IsSuppressedBy(this);
        public bool Suppress(bool withDependents = true) { if (Solid == null) return false; suppressed = true; if (withDependents) foreach (var d in GetAllDependent()) if (d.GetObject() is HistoryItem h) h.suppressed = true; Changed(); return true; }
        public bool Unsuppress(bool withDependsOn = true) { suppressed = false; if (withDependsOn) foreach (var d in GetAllDependsOn(false)) if (d.GetObject() is HistoryItem h) h.suppressed = false; Changed(); return true; }
        public bool CanBeSafelyUnsuppressed => GetAllDependsOn(false).All(d => d.GetObject() is not HistoryItem h || !h.IsErasedObject);
        public bool IsBeyondEndOfPart => Solid is { } s && s.IsBeyondEnd(ID);
        public bool SetAsLastPartItem(bool tryOnly = false) { var s = Solid; if (s == null || !s.items.Contains(ID)) return false; if (tryOnly) return true; s.end = ID; s.Refresh(); return true; } // tryOnly: only asks whether it may be
        /// <summary>The item ordered just before this one in the part's history (its predecessor), or Null when first.</summary>
        // A feature's predecessor is the previous feature (its own sketch, profile and projections sit between them) unless a sketch or profile was set as its predecessor; a sketch's or profile's is the previous item.
        public McObjectId OrderObjBefore { get { var s = Solid; if (s == null) return McObjectId.Null; var i = s.items.IndexOf(ID); if (i > 0 && s.items[i - 1] == setBefore) return setBefore; if (this is not PlanarSketch and not SketchProfile) while (i > 0 && s.items[i - 1].GetObject() is PlanarSketch or SketchProfile or ProjectionSketchEnt or not HistoryItem) i--; return i > 0 ? s.items[i - 1] : McObjectId.Null; } set => SetOrderObjBefore(value); }
        McObjectId setBefore;
        /// <summary>Moves this item to just after <paramref name="before"/> (Null: to the front).</summary>
        public bool SetOrderObjBefore(McObjectId before, bool toRemake = true)
        {
            var s = Solid ?? (before.GetObject() as HistoryItem)?.Solid ?? definition.Select(p => p.ID.ParentId.GetObject()).OfType<Mc3dSolid>().FirstOrDefault(); // an unhosted item enters the part of its predecessor or of the body its definition uses
            if (s == null || before == ID || !before.IsNull && !s.items.Contains(before)) return false; HostSolidID = s.ID;
            if (s.items.Contains(ID) && OrderObjBefore == before) return true; // already there (a feature keeps its own sketch and profile before it)
            s.items.Remove(ID); var i = before.IsNull ? 0 : s.items.IndexOf(before) + 1; s.items.Insert(i, ID); setBefore = before; if (toRemake) s.Refresh(); return true;
        }
        public bool IsInEditMode => editing;
        public override HistoryItemStatus Status => StatusInfo.Records.Any(r => r.Severity >= StatusSeverity.Error) ? HistoryItemStatus.Error : HistoryItemStatus.Ok;
        /// <summary>Why the item fails: its plane support, a reference it uses is gone, or an item it is built from has an error.</summary>
        public HistoryStatusInfo StatusInfo
        {
            get
            {
                var r = new HistoryStatusInfo(); if (IsErasedObject) { r.Add("The object is erased", ID); return r; }
                if (this is PlanarSketch && !PlanarEntityID.IsNull && !Alive(PlanarEntityID)) r.Add("Cannot to get a sketch's plane geometry", PlanarEntityID);
                foreach (var d in Deps.Where(d => d != PlanarEntityID || this is not PlanarSketch))
                    if (!Alive(d)) r.Add("A referenced object is missing", d);
                    else if (d.GetObject() is HistoryItem h && h.Status == HistoryItemStatus.Error)
                        r.Add(h is PlanarSketch ? "There is an error in the host sketch" : h is SketchProfile ? "There is an error in the base sketch profile" : "There is an error in a parent object", d);
                return r;
            }
        }
        /// <summary>An object is alive; a face/edge/vertex while its body still has it, a sketch element while its sketch holds it.</summary>
        internal static bool Alive(McObjectId id)
        {
            var e = id.Entry; if (e == null) return false;
            if (e.Kind is 'F' or 'E' or 'V') return e.Parent.GetObject() is Mc3dSolid s && s.GetSolidBody().Kind(e.GsMarker) == e.Kind;
            if (e.Object == null && e.Parent.GetObject() is PlanarSketch sk) return sk.items.Any(x => x.Id == id);
            return id.GetObject() != null || e.Object == null && !e.Parent.IsNull && e.Parent.GetObject() != null;
        }
        public override List<McObjectId> GetDependsOn(bool all = false, bool critical = false) => Deps.ToList(); // the item's own inputs; the closure is GetAllDependsOn
        public List<McObjectId> DependsOn => GetDependsOn().ToList();
        public List<McObjectId> GetAllDependsOn(bool critical = false)
        { var r = new List<McObjectId>(); var q = new Queue<McObjectId>(Deps); while (q.Count > 0) { var d = q.Dequeue(); if (d.IsNull || r.Contains(d)) continue; r.Add(d); if (d.GetObject() is HistoryItem h) foreach (var x in h.Deps) q.Enqueue(x); } return r; }
        public List<McObjectId> GetCriticalDependsOn() => GetDependsOn().ToList();
        public List<McObjectId> GetCriticalAllDependsOn() => GetAllDependsOn(true);
        public override List<McObjectId> GetDependent() => McIdTable.Entries.Values.Select(e => e.Object).OfType<HistoryItem>().Where(h => !h.IsErasedObject && h.Deps.Contains(ID)).OrderBy(h => h.ID.Entry.Serial).Select(h => h.ID).ToList();
        public List<McObjectId> GetAllDependent(bool all = true)
        { var r = new List<McObjectId>(); var q = new Queue<McObjectId>(GetDependent()); while (q.Count > 0) { var d = q.Dequeue(); if (r.Contains(d)) continue; r.Add(d); if (all && d.GetObject() is HistoryItem h) foreach (var x in h.GetDependent()) q.Enqueue(x); } return r; }
        internal override void OnErased() { foreach (var d in GetDependent()) if (d.GetObject() is HistoryItem h && h.HostSolidID == HostSolidID) h.Erase(); var s = Solid; if (s != null) { if (s.end == ID) s.end = McObjectId.Null; s.items.Remove(ID); s.Refresh(); } }
        internal override McObjectId HostFeatureOrParent => HostSolidID;
        // Objects this item holds (sources of a pattern, sections of a loft, members of a view).
        public bool AddObject(McObjectId id, bool update = true)
        {
            // A sketch takes a drawing curve in as one of its members.
            if (this is PlanarSketch sk && id.GetObject() is Multicad.DatabaseServices.StandardObjects.DbEntity curve && curve.Geometry is { } g) { if (sk.items.Any(x => x.Id == id)) return false; sk.Put(id, g); return true; }
            if (id.IsNull || objects.Contains(id)) return false; objects.Add(id); dependsOn.Add(id); if (update) Changed(); return true;
        }
        public bool ContainsObject(McObjectId id) => objects.Contains(id) || this is PlanarSketch sk && (sk.items.Any(x => x.Id == id && !(x.Geometry.Nurb != null && id.GetObject() == null)) || sk.GetProfiles().Contains(id)); // a spline given as bare geometry is in the sketch's geometry, not among its objects
        public bool Clear(bool update = true) { foreach (var o in objects) dependsOn.Remove(o); objects.Clear(); OnClear(); if (update) Changed(); return true; }
        internal virtual void OnClear() { }
        public virtual bool IsEmpty => objects.Count == 0;
        public int SourceItemsCount => objects.Count;
        public bool HasSubFeatureItems => objects.Any(o => o.GetObject() is FeatureEntity);
        public McObjectId GetSourceItemFeature(int index) => index >= 0 && index < objects.Count ? objects[index] : McObjectId.Null;
        // A sketch's own members and the profiles made on it with the first flag, its projections of other objects with the second (the stand-in keeps no construction helpers).
        public List<McObjectId> GetContainingObjects(bool includeReferences = false, bool includeExternalReferences = false, bool includeReferencesOrigins = false) => ((this as PlanarSketch)?.items.Select(x => x.Id).Where(i => i.GetObject() is ProjectionSketchEnt ? includeExternalReferences : includeReferences).Concat(includeReferences ? ((PlanarSketch)this).GetProfiles() : Enumerable.Empty<McObjectId>()) ?? Enumerable.Empty<McObjectId>()).Concat(objects).Distinct().ToList();
        // Sections (loft) and guide rails / path (sweep, loft).
        internal readonly List<McObjectId> sections = new(); internal readonly List<McGeomParam> rails = new(), path = new();
        public int SectionsCount => sections.Count;
        public SketchProfile GetSection(int index) => index >= 0 && index < sections.Count ? (index == 0 && this is LoftFeature && !ProfileID.IsNull ? ProfileID : sections[index]).GetObject() as SketchProfile : null; // a loft's first section is its base profile
        public bool AddSection(McObjectId profile) { if (profile.IsNull) return false; sections.Add(profile); dependsOn.Add(profile); Changed(); return true; }
        public bool SetSection(int index, McObjectId profile) { if (index < 0 || index >= sections.Count) return false; dependsOn.Remove(sections[index]); sections[index] = profile; dependsOn.Add(profile); Changed(); return true; }
        public bool RemoveSection(int index) { if (index < 0 || index >= sections.Count) return false; dependsOn.Remove(sections[index]); sections.RemoveAt(index); Changed(); return true; }
        public int GuideRailsCount => rails.Count;
        public List<McGeomParam> GetGuideRailsParams(int index = 0) => rails.ToList();
        public bool AddGuideRailsParams(List<McGeomParam> p) { rails.AddRange(p); foreach (var x in p) dependsOn.Add(x.ID); Changed(); return true; }
        public McGeomParam Path { get => path.FirstOrDefault(); set { foreach (var x in path) dependsOn.Remove(x.ID); path.Clear(); if (value != null) { path.Add(value); dependsOn.Add(value.ID); } Changed(); } } // an item depends on its path or axis
        public List<McGeomParam> GetPath() => path.ToList();
        public bool SetPath(List<McGeomParam> p) { foreach (var x in path) dependsOn.Remove(x.ID); path.Clear(); path.AddRange(p); foreach (var x in p) dependsOn.Add(x.ID); Changed(); return true; }
        // A profile lies in its sketch's plane (a copy: callers dispose what they get).
        public Plane3d Plane { get => this is SketchProfile sp && sp.Sketch is { } sk && !ReferenceEquals(sk, this) ? new Plane3d(sk.Plane.Origin, sk.Plane.DirU, sk.Plane.DirV) : this is WorkPlane { DefinitionType: WPLDefinitionType.Driven } && definition.Count == 2 && definition[0].ID.GetObject() is WorkPlane r && r != this ? new Plane3d(r.Plane.Origin + r.Plane.Normal * ParamVal, r.Plane.DirU, r.Plane.DirV) : plane; set => plane = value; } // a driven plane lies ParamVal along its reference's normal
        Plane3d plane = new Plane3d();
        // Element suppression of patterns, face thickness of shells.
        internal readonly List<ArrayElementIndex> suppressedElements = new(); internal readonly Dictionary<McObjectId, double> faceThickness = new();
        public List<ArrayElementIndex> GetSuppressedElementsIndices() => suppressedElements.ToList();
        public bool SuppressElement(ArrayElementIndex i) { if (suppressedElements.Contains(i)) return false; suppressedElements.Add(i); Changed(); return true; }
        public bool UnsuppressElement(ArrayElementIndex i) { var r = suppressedElements.Remove(i); Changed(); return r; }
        public double GetFaceThickness(McObjectId face) => faceThickness.TryGetValue(face, out var t) ? t : Distance;
        public void SetFaceThickness(McObjectId face, double t) { faceThickness[face] = t; Changed(); }
        public void AddOutFaces(List<McObjectId> faces) { OutFaces.AddRange(faces); Changed(); }
        public void AddOutFaces(McObjectId face) { OutFaces.Add(face); Changed(); }
        public List<McObjectId> GetEdges() => Edges.ToList();
        internal List<McObjectId> Edges = new();
        public IppDefinition GetPlacement() => placement?.Clone() as IppDefinition;
        internal IppDefinition placement;
        public HistoryItem GetThread() => this is ThreadFeature ? this : null;
        public bool IsValidVarValForObject(McObjectId variable, double value) => double.IsFinite(value) && value > 0;
        // A sketch takes the values of its length and distance dimensions.
        public bool ApplyConstraints(bool all = true) => this is not PlanarSketch sk || new Multicad.DatabaseServices.Constraints.Constraints2D(ID).ApplySketch(sk);
        // with useTransform (local), in the sketch's own coordinates: its plane's origin and axes
        public EntityGeometry GetItemGeometry(McObjectId item, bool useTransform = false) => useTransform ? PlanarSketch.Local(Service.GetFEVGeometry(item), Plane) : Service.GetFEVGeometry(item);
        public Dictionary<McObjectId, EntityGeometry> GetAllItemsGeometry(bool useTransform = false) => GetContainingObjects(true, true).Where(o => o.GetObject() is not SketchProfile).ToDictionary(o => o, o => GetItemGeometry(o, useTransform));
        public List<LocationLoops> GetContours(bool local = true) => (this as SketchProfile)?.Loops(local) ?? new();
        public List<McGeomParam> GetDefinitionParams() => definition.ToList();
        internal readonly List<McGeomParam> definition = new();
        public List<McObjectId> GetTop3dEntitiesInView() => objects.ToList();
        public List<McObjectId> GetTop3dEntitiesForSectioning() => objects.ToList();
        public List<McObjectId> GetViews() => ChildViews.ToList();
        public List<EntityGeometry> GetViewGeometry(bool asSections = false, int hidden = 0) => this is DrawingView view ? ViewProjection.Elements(view).Select(e => e.Geometry).ToList() : objects.Select(o => o.GetObject()).OfType<Mc3dSolid>().SelectMany(s => s.GetSolidBody()?.EdgeGeometry() ?? new()).ToList();
        public List<EntityGeometry> GetShiftedBreakLines() => new();
        public object Geometry => GetItemGeometry(ID);
        public double Angle { get; set; } public double Angle2 { get; set; } public McObjectId AngleParamVarID { get; set; } public Vector3d AssocOffset { get; set; }
        public McObjectId[] Attached2dBreaks { get; set; } = Array.Empty<McObjectId>(); public McObjectId[] AttachedLocalCuts { get; set; } = Array.Empty<McObjectId>(); public Vector3d Axis { get; set; } public Point3d BasePoint { get; set; }
        public McGeomParam BasePointParam { get; set; } public double BottomAngle { get; set; } public object BreakType { get; set; } public int BreakTypeIndex { get; set; }
        public List<McObjectId> ChildViews { get; set; } = new(); public bool Closed { get; set; } public McObjectId CountParamVarID { get; set; } public bool CreatesCopy { get; set; }
        public long? CreationTime { get; set; } public WPLDefinitionType DefinitionType { get; set; } public McObjectId Dependent3dFeatureID { get; set; } public bool DependsOnSlice { get; set; }
        public double Depth { get; set; } public object Designation { get; set; } public double Diameter { get; set; } public DrawingView.ViewDirectionType DirectionType { get; set; }
        public double Distance { get; set; } public double Distance2 { get; set; } public McObjectId Distance2ParamVarID { get; set; } public McObjectId DistanceParamVarID { get; set; }
        public double DistancesX { get; set; } public McObjectId DistancesXParamVarID { get; set; } public double DistancesY { get; set; } public McObjectId DistancesYParamVarID { get; set; }
        public bool EnableAutoUpdate { get; set; } public ExtrudeParamExtType Extent { get; set; } public ExtrudeParamExtType Extent2 { get; set; } public McObjectId FaceId { get; set; }
        public LoftCondition FirstSectionCondition { get; set; } public bool FlatBottom { get; set; } public McObjectId FrontEdgeId { get; set; } public GCSElementType GCSItemType { get; set; }
        public double GapBetweenLines { get; set; } public bool GeomChanged { get; set; } public HoleFeatureType HoleType { get; set; } public McObjectId HostFeatureID { get; set; }
        public McObjectId HostSketchID { get; set; } public object HostSmFlattenFeature { get; set; } public bool IsBasedOnSection { get; set; }
        public bool IsDrawingViewCutSketch { get; set; } public bool IsFixedDef { get; set; } public bool IsFull { get; set; } public bool IsFullDepth { get; set; }
        public bool IsFullLength { get; set; } public bool IsGCSObject { get; set; } public bool IsInternal { get; set; } public bool IsRight { get; set; }
        public bool IsRootSectionView { get; set; } public bool IsSlice { get; set; } public LoftCondition LastSectionCondition { get; set; } public double Length { get; set; }
        public McObjectId LengthVarID { get; set; } public bool LiveSectionEnabled { get; set; } public LoftType LoftType { get; set; } public object MaxDiameter { get; set; }
        public object MinDiameter { get; set; } public Vector3d Normal { get; set; } public double OffsetParamVal { get; set; } public McObjectId OffsetParamVarID { get; set; }
        public McObjectId OffsetXParamVarID { get; set; } public McObjectId OffsetYParamVarID { get; set; } public McObjectId OffsetZParamVarID { get; set; }
        public List<McObjectId> OutFaces { get; set; } = new(); public double ParamVal { get; set; } public McObjectId ParamVarID { get; set; } public McObjectId ParentSketchID { get; set; }
        public McObjectId ParentViewID { get; set; } public PartFeatureOperation PartOperation { get; set; } public double Pitch { get; set; } public McObjectId PitchVarID { get; set; }
        public McObjectId PlanarEntityID { get; set; } public McObjectId PlanarObjectID { get; set; } public LineSeg3d PositionAsLineSeg { get; set; } public object ProfileGeomType { get; set; } = "Region";
        public McObjectId ProfileID { get => profileId; set => Rebind(value); } public SweepProfileOrientation ProfileOrientation { get; set; } public Plane3d ProjPlane { get; set; } = new Plane3d(); public double Radius { get; set; }
        McObjectId profileId;
        /// <summary>A feature on a part that is given another profile moves the profile's forward link (Dependent3dFeatureID) from the old profile to the new one.</summary>
        void Rebind(McObjectId value)
        {
            if (!HostSolidID.IsNull && value != profileId) { if (profileId.GetObject() is HistoryItem old && old.Dependent3dFeatureID == ID) old.Dependent3dFeatureID = McObjectId.Null; if (value.GetObject() is HistoryItem next && next.Dependent3dFeatureID.IsNull) next.Dependent3dFeatureID = ID; }
            profileId = value;
        }
        public McObjectId RadiusParamVarID { get; set; } public McObjectId RootViewID { get; set; } public double RotateX { get; set; } public McObjectId RotateXParamVarID { get; set; }
        public double RotateY { get; set; } public McObjectId RotateYParamVarID { get; set; } public double RotateZ { get; set; } public McObjectId RotateZParamVarID { get; set; }
        public McObjectId RotationAngle2ParamVarID { get; set; } public McObjectId RotationAngleParamVarID { get; set; } public double SeatAngle { get; set; } public double SeatDepth { get; set; }
        public double SeatDiameter { get; set; } public HoleSeatType SeatType { get; set; } public McObjectId SectionID { get; set; } public bool ShowHatches { get; set; }
        public bool ShowHiddenLines { get; set; } public bool ShowTangentEdges { get; set; } public int Size { get; set; } public int SizeX { get; set; }
        public McObjectId SizeXParamVarID { get; set; } public int SizeY { get; set; } public McObjectId SizeYParamVarID { get; set; } public McObjectId SrcObjectID { get; set; }
        public McObjectId SurfaceId { get; set; } public McObjectId TaperAngle2ParamVarID { get; set; } public McObjectId TaperAngleParamVarID { get; set; }
        public McObjectId TargetDrawingViewId { get; set; } public McObjectId TerminalFaceId { get; set; } public McObjectId ThreadFaceId { get; set; } public Point3d VectSkew { get; set; }
        public Vector3d VerticalDirection { get; set; } public McObjectId ViewIdForOuterCut { get; set; } public Plane3d ViewPlane { get; set; } = new Plane3d(); public Vector3d ViewingDirection { get; set; }
    }

    public class FeatureEntity : HistoryItem
    {
        public PartFeatureOperation PartOperation { get; set; }
        /// <summary>Adds this feature's primitives to the body being built.</summary>
        internal virtual void Build(BodyBuilder b) { }
        /// <summary>Numeric values driven by a document variable: (value property, variable id property, angular).</summary>
        internal virtual (string Value, string Id, bool Angular)[] Drivers => this switch
        {
            ExtrudeFeature => new[] { ("Distance", "DistanceParamVarID", false), ("Distance2", "Distance2ParamVarID", false), ("Angle", "TaperAngleParamVarID", true) },
            ExtrudeAlongPathFeature => new[] { ("Angle", "TaperAngleParamVarID", true) },
            AssocMoveFeature => new[] { ("OffsetX", "OffsetXParamVarID", false), ("OffsetY", "OffsetYParamVarID", false), ("OffsetZ", "OffsetZParamVarID", false) },
            AssocRotateFeature => new[] { ("RotateX", "RotateXParamVarID", false), ("RotateY", "RotateYParamVarID", false), ("RotateZ", "RotateZParamVarID", false) },
            RevolveFeature => new[] { ("Angle", "RotationAngleParamVarID", true) },
            FilletFeature => new[] { ("Radius", "RadiusParamVarID", false) },
            ChamferFeature => new[] { ("Distance", "DistanceParamVarID", false) },
            ThreadFeature => new[] { ("Pitch", "PitchVarID", false), ("Length", "LengthVarID", false) },
            RectangularPatternFeature => new[] { ("SizeX", "SizeXParamVarID", false), ("SizeY", "SizeYParamVarID", false), ("DistancesX", "DistancesXParamVarID", false), ("DistancesY", "DistancesYParamVarID", false) },
            CircularPatternFeature => new[] { ("Size", "CountParamVarID", false), ("Angle", "AngleParamVarID", true) },
            HoleFeature => new[] { ("Diameter", "DiameterVarID", false), ("Depth", "DepthVarID", false) }, // found by the bridge among the variables the hole hosts
            ThicknessFeature => new[] { ("Distance", "DistanceParamVarID", false) }, // the wall thickness (GetFaceThickness of no face)
            _ => Array.Empty<(string, string, bool)>(),
        };
        internal override void OnAdded(McDocument doc)
        {
            var vars = doc.GetDocumentVariablesManager();
            foreach (var (value, id, angular) in Drivers) { var p = GetType().GetProperty(id, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance); if (p.GetValue(this) is McObjectId v && v.IsNull) p.SetValue(this, vars.Driving(this, value, angular)); }
        }
    }

    public class ExtrudeFeature : FeatureEntity
    {
        public McObjectComplexId EntityTo1_id { get; set; } = new();
        public McObjectComplexId EntityTo2_id { get; set; } = new();
        public Mc3dSolid HostSolid => Solid;
        internal override void Build(BodyBuilder b)
        {
            var p = ProfileID.GetObject() as SketchProfile; if (p == null) return;
            double d1 = Extent == ExtrudeParamExtType.ThroughAll || Extent == ExtrudeParamExtType.ThroughAllBoth ? b.Span(p.Frame.Normal) : Distance, d2 = Extent2 == ExtrudeParamExtType.ThroughAll ? b.Span(p.Frame.Normal) : Distance2;
            var (lo, hi) = Direction switch { FeatureExtentDirection.Negative => (-d1, 0d), FeatureExtentDirection.Symmetric => (-d1 / 2, d1 / 2), FeatureExtentDirection.Both => (-d2, d1), _ => (0d, d1) };
            if (Extent == ExtrudeParamExtType.ThroughAllBoth) (lo, hi) = (-d1, d1);
            b.Prism(this, p, lo, hi, PartOperation == PartFeatureOperation.Cut);
        }
    }
    public class RevolveFeature : FeatureEntity
    {
        public new RevolveParamExtType Extent { get; set; } = RevolveParamExtType.Angle;
        public McObjectComplexId FaceToID1 { get; set; } = new();
        public McObjectComplexId FaceToID2 { get; set; } = new();
        public new McGeomParam Axis { get => Path; set => Path = value; }
        internal override void Build(BodyBuilder b)
        {
            if (ProfileID.GetObject() is not SketchProfile p) return;
            var axis = Path?.GetGeometry()?.LineSeg; if (axis == null) return;
            var angle = Extent == RevolveParamExtType.Full ? 2 * Math.PI : Direction == FeatureExtentDirection.Both ? Angle + Angle2 : Angle;
            b.Revolve(this, p, axis.StartPoint, (axis.EndPoint - axis.StartPoint).GetNormal(), angle, PartOperation == PartFeatureOperation.Cut);
        }
    }
    public class HoleFeature : FeatureEntity
    {
        internal McObjectId DiameterVarID { get; set; } internal McObjectId DepthVarID { get; set; }
        public bool SetPlacement(IppDefinition p) { placement = p?.Clone() as IppDefinition; if (p != null) { dependsOn.Add(p.TargetPlaneId); foreach (var x in p.assoc) dependsOn.Add(x.ID); } Changed(); return p != null; }
        internal override void Build(BodyBuilder b) { if (placement != null) b.Hole(this, placement, Diameter, IsFullDepth ? double.NaN : Depth); }
    }
    public class ThreadFeature : FeatureEntity { }
    public class ThicknessFeature : FeatureEntity { internal override void Build(BodyBuilder b) => b.Shell(this, GetFaceThickness(McObjectId.Null), OutFaces.Count); } // the wall thickness as last set
    public class FilletFeature : FeatureEntity { internal override void Build(BodyBuilder b) => b.EdgeBlend(this, Edges, Radius, true); }
    public class ChamferFeature : FeatureEntity { internal override void Build(BodyBuilder b) => b.EdgeBlend(this, Edges, Distance, false); }
    public class LoftFeature : FeatureEntity
    {
        internal override void Build(BodyBuilder b)
        { var s = Enumerable.Range(0, SectionsCount).Select(GetSection).Where(x => x != null).ToList(); if (s.Count >= 2) b.Loft(this, s[0], s[^1], PartOperation == PartFeatureOperation.Cut); }
    }
    public class ExtrudeAlongPathFeature : FeatureEntity
    {
        internal override void Build(BodyBuilder b)
        {
            if (ProfileID.GetObject() is not SketchProfile p) return; // the path's curves, a polyline's by its segments
            var pieces = path.Select(x => x.GetGeometry()).SelectMany(g => g?.AsCurve() is { } c ? new[] { c } : g?.Polyline?.Segments.Select(s => s.Curve) ?? Enumerable.Empty<Curve3d>()).ToList();
            b.Sweep(this, p, pieces.Sum(c => c.Length), pieces.Count == 1 ? pieces[0] : null, PartOperation == PartFeatureOperation.Cut, pieces);
        }
    }
    public class AssocMoveFeature : FeatureEntity
    {
        public double OffsetX { get => AssocOffset.X; set => AssocOffset = new Vector3d(value, AssocOffset.Y, AssocOffset.Z); }
        public double OffsetY { get => AssocOffset.Y; set => AssocOffset = new Vector3d(AssocOffset.X, value, AssocOffset.Z); }
        public double OffsetZ { get => AssocOffset.Z; set => AssocOffset = new Vector3d(AssocOffset.X, AssocOffset.Y, value); }
        internal override void Build(BodyBuilder b) => b.Place(Matrix3d.Displacement(AssocOffset));
    }
    public class AssocRotateFeature : FeatureEntity { internal override void Build(BodyBuilder b) => b.Place(BodyBuilder.Rotation(BasePoint, Vector3d.ZAxis, RotateZ * Math.PI / 180) * BodyBuilder.Rotation(BasePoint, Vector3d.YAxis, RotateY * Math.PI / 180) * BodyBuilder.Rotation(BasePoint, Vector3d.XAxis, RotateX * Math.PI / 180)); }
    public class McCustom3dFeature : FeatureEntity { }
    public class MirrorFeature : ArrayFeature
    {
        public bool HasBlockReferenceItems => false;
        public bool HasWholeSolidsItems => objects.Any(o => o.GetObject() is Mc3dSolid);
        public McObjectId GetSourceItem(int index) => GetSourceItemFeature(index);
        bool SetMirrorPlane(McObjectId plane) { var p = Service.GetFEVGeometry(plane)?.Plane ?? (plane.GetObject() as HistoryItem)?.Plane; if (p == null) return false; PlanarEntityID = plane; Plane = p; Changed(); return true; }
        internal override void Build(BodyBuilder b) => b.Mirror(this, objects, Plane);
        public new bool SetPlane(McObjectId plane) => SetMirrorPlane(plane);
    }
    public class ArrayFeature : FeatureEntity
    {
        public McObjectId ConstraintID { get; set; }
        internal Vector3d dirX = Vector3d.XAxis, dirY = Vector3d.YAxis;
        internal override void Build(BodyBuilder b) => b.Pattern(this);
    }
    public class CircularPatternFeature : ArrayFeature { public bool SetAxis(McGeomParam axis) { Path = axis; Changed(); return true; } }
    public class RectangularPatternFeature : ArrayFeature
    {
        public bool IsElementSuppressed(ArrayElementIndex i) => suppressedElements.Contains(i);
        public bool SetDirectionX(McGeomParam d) { var l = d?.GetGeometry()?.LineSeg; if (l == null) return false; dirX = (l.EndPoint - l.StartPoint).GetNormal(); definition.Add(d); Changed(); return true; }
        public bool SetDirectionY(McGeomParam d) { var l = d?.GetGeometry()?.LineSeg; if (l == null) return false; dirY = (l.EndPoint - l.StartPoint).GetNormal(); definition.Add(d); Changed(); return true; }
    }

    /// <summary>Work plane, axis or point. Its definition parameters are kept; a fixed definition gives its placement.</summary>
    public class CoordSysObject : FeatureEntity
    {
        public bool SetDefinition(object definitionType, IEnumerable<McGeomParam> parameters) { definition.Clear(); if (parameters != null) { definition.AddRange(parameters); foreach (var p in parameters) dependsOn.Add(p.ID); } IsFixedDef = false; if (definitionType is WPLDefinitionType t) DefinitionType = t; if (DefinitionType == WPLDefinitionType.Driven && definition.Count == 2) ParamVal = definition[1].Param;
            // a face-angle plane holds the edge and turns from the face about it by the angle
            if (DefinitionType == WPLDefinitionType.AngleToFace && definition.Count == 3 && Service.GetFEVGeometry(definition[0].ID)?.Plane is { } fp && definition[1].GetGeometry()?.LineSeg is { } e)
            { ParamVal = definition[2].Param; var d = (e.EndPoint - e.StartPoint).GetNormal(); var v = fp.Normal.CrossProduct(d) * Math.Cos(ParamVal) + fp.Normal * Math.Sin(ParamVal); Plane = new Plane3d(e.StartPoint, d, v); Normal = Plane.Normal; }
            var p0 = definition.FirstOrDefault(); var at = Point3d.Origin; if (this is WorkAxis && p0?.GetGeometry()?.LineSeg is { } l) SetFixedDefinition(l.StartPoint, l.EndPoint); else if (this is WorkPoint && p0 != null && p0.CalculatePoint(ref at)) Position = at; IsFixedDef = false; // an axis or point on references lies on them
            Changed(); return true; }
        public bool SetFixedDefinition(Plane3d plane, bool keepOrigin = false) { Plane = plane; IsFixedDef = true; DefinitionType = WPLDefinitionType.wplDFinn; Axis = plane.Normal; Normal = plane.Normal; Position = plane.Origin; return true; }
        public bool SetFixedDefinition(Point3d point) { Position = point; Plane = new Plane3d(point, Plane.Normal); IsFixedDef = true; return true; }
        public bool SetFixedDefinition(Point3d point, Vector3d axis) { Position = point; Axis = axis; Plane = new Plane3d(point, axis); PositionAsLineSeg = new LineSeg3d(point, point + axis); IsFixedDef = true; return true; }
        public bool SetFixedDefinition(Point3d start, Point3d end) => SetFixedDefinition(start, end - start);
        public bool SetFixedDefinition(LineSeg3d line, bool reverse = false) => SetFixedDefinition(line.StartPoint, line.EndPoint - line.StartPoint);
        public List<Mc3dConstraint> GetAttached3dConstraints() => new();
    }
    public class WorkPlane : CoordSysObject, IDisposable
    {
        public new Plane3d Position => Plane;
        public Point3d PointOnPlane => Plane.Origin;
        public Plane3d GetCoordinateSystem() => Plane;
    }
    public class WorkAxis : CoordSysObject { }
    public class WorkPoint : CoordSysObject { public new WPTDefinitionType DefinitionType { get; set; } public new bool SetFixedDefinition(Point3d point) { DefinitionType = WPTDefinitionType.Point; return base.SetFixedDefinition(point); } }

    public class ProjectionSketchEnt : HistoryItem { }

    /// <summary>A sketch on a plane. Its geometry is kept in world coordinates, keyed by id.</summary>
    public class PlanarSketch : HistoryItem
    {
        internal readonly List<(McObjectId Id, EntityGeometry Geometry)> items = new();
        public bool AutoeraseOfInclObjects { get; set; }
        public bool IsLocalCutSketch { get; set; }
        public McObjectId ViewIdForLocalCut { get; set; }
        internal McObjectId localCutDepthView; internal Point3d localCutDepthPoint; internal double localCutDepth; // a local cut's depth: to a point seen in another view, or a distance
        internal void Put(McObjectId id, EntityGeometry g) { var e = id.Entry; if (e != null) { e.Parent = ID; e.Kind = 'S'; } items.RemoveAll(x => x.Id == id); g.GSMarker = items.Count + 1; items.Add((id, g)); Changed(); }
        /// <summary>Every projection of the source takes the source's current geometry (in place, keeping its marker).</summary>
        internal static void Follow(McObjectId source) { foreach (var p in McIdTable.Entries.Values.Select(e => e.Object).OfType<ProjectionSketchEnt>().Where(p => !p.IsErasedObject && p.SrcObjectID == source).ToList()) if (p.HostSketchID.GetObject() is PlanarSketch s && s.items.FindIndex(x => x.Id == p.ID) is var i and >= 0 && (source.GetObject() as Multicad.DatabaseServices.StandardObjects.DbEntity)?.Geometry is { } g) { g.GSMarker = s.items[i].Geometry.GSMarker; s.items[i] = (p.ID, g); s.Changed(); } }
        public bool AddGeometry(McObjectId id, EntityGeometry geometry, bool update = true) { if (id.IsNull || geometry == null) return false; Put(id, geometry); return true; }
        /// <summary>Moves the line ends at <paramref name="at"/> by <paramref name="delta"/>; the other end of a line along the sketch's X (Y) axis
        /// follows the part of the move across it, so axis-aligned outlines stay closed and aligned.</summary>
        internal void MovePoint(Point3d at, Vector3d delta)
        {
            Vector3d u = Plane.DirU, w = Plane.DirV; var done = new HashSet<(McObjectId, bool)>(); var queue = new Queue<(Point3d, Vector3d)>(); queue.Enqueue((at, delta));
            while (queue.Count > 0)
            {
                var (p, d) = queue.Dequeue();
                foreach (var (id, g) in items) if (g.LineSeg is { } l) foreach (var end in new[] { false, true })
                {
                    var q = end ? l.EndPoint : l.StartPoint; if ((q - p).Length > 1e-9 || !done.Add((id, end))) continue;
                    var dir = l.EndPoint - l.StartPoint; var other = end ? l.StartPoint : l.EndPoint;
                    if (end) l.EndPoint = q + d; else l.StartPoint = q + d;
                    var across = Math.Abs(dir.DotProduct(w)) < 1e-9 ? w * d.DotProduct(w) : Math.Abs(dir.DotProduct(u)) < 1e-9 ? u * d.DotProduct(u) : new Vector3d();
                    if (across.Length > 1e-12 && !done.Contains((id, !end))) queue.Enqueue((other, across));
                }
            }
            Changed();
        }
        public bool RemoveObject(McObjectId id) { var r = items.RemoveAll(x => x.Id == id) > 0; Changed(); return r; }
        public bool SetPlane(Plane3d plane, bool keepGeometry = true) { if (plane == null) return false; Plane = new Plane3d(plane.Origin, plane.DirU, plane.DirV); Changed(); return true; }
        public bool SetPlane(McObjectId planar, bool keepGeometry = true)
        {
            var g = Service.GetFEVGeometry(planar); var plane = g?.Plane ?? (planar.GetObject() as HistoryItem)?.Plane; if (plane == null) return false;
            PlanarEntityID = planar; return SetPlane(plane, keepGeometry);
        }
        /// <summary>A sketch bound to a face or work plane comes to rest in that support's plane (its in-plane axes kept when they lie in it).</summary>
        public override bool Update()
        {
            var support = PlanarEntityID.IsNull ? null : Service.GetFEVGeometry(PlanarEntityID)?.Plane ?? (PlanarEntityID.GetObject() as HistoryItem)?.Plane; var was = Plane;
            if (support != null && Math.Abs(Math.Abs(support.Normal.GetNormal().DotProduct(Plane.Normal.GetNormal())) - 1) > 1e-9) SetPlane(support);
            else if (support != null) SetPlane(new Plane3d(Plane.Origin + support.Normal.GetNormal() * support.Normal.GetNormal().DotProduct(support.Origin - Plane.Origin), Plane.DirU, Plane.DirV));
            if (support != null) Carry(was, Plane);
            foreach (var projection in McIdTable.Entries.Values.Select(e => e.Object).OfType<ProjectionSketchEnt>().Where(p => !p.IsErasedObject && p.HostSketchID == ID)) projection.PlanarObjectID = PlanarEntityID; // its projections lie on the same support
            return base.Update();
        }
        /// <summary>The sketch's own shapes that lay in its old plane move with it to the new one (projections of other objects stay).</summary>
        internal void Carry(Plane3d from, Plane3d to)
        {
            var m = to.ToWorldMatrix() * from.ToWorldMatrix().Inverse(); if (Enumerable.Range(0, 12).All(i => Math.Abs(m[i / 4, i % 4] - (i / 4 == i % 4 ? 1 : 0)) < 1e-12)) return;
            bool In(Curve3d c) => new[] { c.StartPoint, c.EndPoint, c.PointAt(0.5) }.All(p => Math.Abs(from.SignedDistanceTo(p)) < 1e-7);
            foreach (var (id, g) in items.Where(x => x.Id.GetObject() is not ProjectionSketchEnt))
                if (g.AsCurve() is LineSeg3d or CircArc3d && In(g.AsCurve())) g.AsCurve().TransformBy(m);
                else if (g.Polyline is { } pl && pl.Segments.All(x => x.Curve is LineSeg3d or CircArc3d && In(x.Curve))) foreach (var x in pl.Segments) x.Curve.TransformBy(m);
                else if (g.GeometryType == GeomKind.Point && Math.Abs(from.SignedDistanceTo(g.Point)) < 1e-7) g.Point = g.Point.TransformBy(m);
            Changed();
        }
        /// <summary>A copy of a line, arc, polyline of them or point in the frame's own coordinates (its origin and axes); other geometry as it is.</summary>
        internal static EntityGeometry Local(EntityGeometry g, Plane3d frame)
        {
            if (g == null) return null; var m = frame.ToWorldMatrix().Inverse();
            var r = g.AsCurve() is { } c && Local(c, m) is { } lc ? new EntityGeometry(lc) : g.Polyline != null ? new EntityGeometry(Local(g.Polyline, frame)) : g.GeometryType == GeomKind.Point ? new EntityGeometry(g.Point.TransformBy(m)) : null;
            if (r == null) return g; r.GeometryType = g.GeometryType; r.GSMarker = g.GSMarker; return r;
        }
        internal static Polyline3d Local(Polyline3d p, Plane3d frame) { var m = frame.ToWorldMatrix().Inverse(); var r = new Polyline3d(); foreach (var x in p.Segments) r.Segments.Add(new PolylineSegment { Type = x.Type, Curve = Local(x.Curve, m) ?? x.Curve }); return r; }
        static Curve3d Local(Curve3d c, Matrix3d m) => c switch { LineSeg3d l => new LineSeg3d(l.StartPoint.TransformBy(m), l.EndPoint.TransformBy(m)), CircArc3d a => new CircArc3d(a.Center.TransformBy(m), a.Normal.TransformBy(m), a.RefVector.TransformBy(m), a.Radius, a.StartAng, a.EndAng), _ => null };
        /// <summary>A sketch on a datum plane comes back to rest on it when the datum has moved.</summary>
        internal void Rest() { if (PlanarEntityID.GetObject() is WorkPlane w && !w.IsGCSObject && !w.IsErasedObject && w.ID != ID && (Math.Abs(Math.Abs(w.Plane.Normal.GetNormal().DotProduct(Plane.Normal.GetNormal())) - 1) > 1e-9 || Math.Abs(w.Plane.SignedDistanceTo(Plane.Origin)) > 1e-9)) Update(); }
        internal bool frameAxisIsX = true, frameReverse; // how the frame's axis reference is taken
        public bool SetAssocCoordSystem(McGeomParam origin, McGeomParam axis, McGeomParam third, bool axisIsX, bool reverse, bool update) { foreach (var d in definition) dependsOn.Remove(d.ID); definition.Clear(); definition.AddRange(new[] { origin, axis }); frameAxisIsX = axisIsX; frameReverse = reverse; dependsOn.AddRange(new[] { origin.ID, axis.ID }.Where(i => !i.IsNull)); /* the sketch depends on its frame */ PlanarObjectID = origin.ID;
            // the frame: origin at the point, the axis (projected into the sketch plane) as X or Y; the plane itself stays
            var o = Point3d.Origin; if (!origin.CalculatePoint(ref o) || axis.GetGeometry()?.LineSeg is not { } l) return true;
            var n = Plane.Normal; var w = l.EndPoint - l.StartPoint; w = (w - n * w.DotProduct(n)).GetNormal(); if (reverse) w = -w;
            Plane = axisIsX ? new Plane3d(o, w, n.CrossProduct(w)) : new Plane3d(o, w.CrossProduct(n), w); return true; }
        // An edited sketch has a sheet of its own (a block of the drawing): what is added to the active sheet while editing lands there, not in Model Space.
        // Its drawing members are on that sheet while it is edited and with the sketch in its document otherwise.
        internal McDocument editSheet;
        void Rehome(McObjectId document) { foreach (var x in items) if (x.Id.GetObject() is McDbObject o && !o.HostId.IsNull && x.Id.Entry is { } e) e.Document = document; }
        public bool EnterEditMode() { if (editing) return false; editing = true; var d = Document?.TopDoc; if (d != null && editSheet == null) editSheet = d.Sheet(HostLink.NewBlock(d.Database, "*SKETCH" + ID.Entry.Serial), false); if (editSheet != null) Rehome(editSheet.ID); return true; }
        public bool ExitEditMode() { if (!editing) return false; editing = false; if (editSheet != null) Rehome(DocumentID); Changed(); return true; }
        public Matrix3d GetSketchToWorldTransform() => Plane.ToWorldMatrix();
        public Point3d TransformPointSketchToWorld(Point3d p) => p.TransformBy(GetSketchToWorldTransform());
        public Point3d TransformPointWorldToSketch(Point3d p) => p.TransformBy(GetSketchToWorldTransform().Inverse());
        public bool? IsFullyConstrained() => null;
        public bool? IsGeomFullyConstrained(McObjectId id) => null;
        public McObjectId GetSketchEntityByGsMarker(long marker) => items.FirstOrDefault(x => x.Geometry.GSMarker == marker).Id;
        public McObjectId GetSketchEntityByGsMarker(long marker, ref EntityGeometry geometry, bool exact = false) { var i = items.FirstOrDefault(x => x.Geometry.GSMarker == marker); geometry = i.Geometry; return i.Id; }
        public SketchProfile CreateProfile()
        {
            var p = new SketchProfile { HostSketchID = ID, ParentSketchID = ID, HostSolidID = HostSolidID };
            if (Solid is { } s) { var i = s.items.IndexOf(ID); var after = s.items.Skip(i + 1).TakeWhile(x => x.GetObject() is SketchProfile sp && sp.HostSketchID == ID).Count(); s.items.Insert(i < 0 ? s.items.Count : i + 1 + after, p.ID); }
            return p;
        }
        public IEnumerable<McObjectId> GetProfiles() => McIdTable.Entries.Values.Select(e => e.Object).OfType<SketchProfile>().Where(p => !p.IsErasedObject && p.HostSketchID == ID).Select(p => p.ID).ToList();
        public ProjectionSketchEnt ProjectObject(McObjectId source, bool associative = false)
        {
            var g = Service.GetFEVGeometry(source) ?? (source.GetObject() as Multicad.DatabaseServices.StandardObjects.DbEntity)?.Geometry; if (g == null) return null;
            var p = new ProjectionSketchEnt { SrcObjectID = source, HostSketchID = ID, HostSolidID = HostSolidID };
            Put(p.ID, g);
            if (Solid is { } s) { var i = s.items.IndexOf(ID); var after = s.items.Skip(i + 1).TakeWhile(x => x.GetObject() is HistoryItem h && h.HostSketchID == ID).Count(); s.items.Insert(i < 0 ? s.items.Count : i + 1 + after, p.ID); if (!s.items.Contains(source)) s.items.Insert(s.items.IndexOf(p.ID), source); } // the projection and its drawing source are part of the body's contents, after its sketch
            return p;
        }
        internal override void OnErased() { foreach (var p in GetProfiles().ToList()) p.GetObjectOfType<HistoryItem>()?.Erase(); base.OnErased(); }
    }

    /// <summary>Closed loops of a sketch, selected as regions (outer loop less the loops inside it).</summary>
    public class SketchProfile : HistoryItem
    {
        internal readonly List<int> selected = new();
        internal PlanarSketch Sketch => HostSketchID.GetObject() as PlanarSketch;
        internal Plane3d Frame => Sketch?.Plane ?? Plane;
        internal List<Loop> AllLoops() => Loop.Build(Sketch?.items.Select(x => x.Geometry) ?? Enumerable.Empty<EntityGeometry>(), Frame);
        /// <summary>Regions: for each loop index, that loop with the loops directly inside it as holes.</summary>
        internal List<(Loop Outer, List<Loop> Holes)> Regions()
        {
            var loops = AllLoops(); var r = new List<(Loop, List<Loop>)>();
            foreach (var i in selected.Where(i => i < loops.Count))
                r.Add((loops[i], loops.Where((l, j) => j != i && loops[i].Contains(l.Inside) && !loops.Any(m => m != loops[i] && m != l && loops[i].Contains(m.Inside) && m.Contains(l.Inside))).ToList()));
            return r;
        }
        internal List<LocationLoops> Loops(bool local = false) => Regions().Select(r => new LocationLoops(r.Outer, r.Holes, Frame, local)).ToList();
        public override bool IsEmpty => selected.Count == 0;
        internal override void OnClear() => selected.Clear();
        public bool AutoProcessExternalContours()
        {
            var loops = AllLoops(); selected.Clear();
            for (int i = 0; i < loops.Count; i++) if (!loops.Where((l, j) => j != i).Any(l => l.Contains(loops[i].Inside) && l.Area > loops[i].Area)) selected.Add(i);
            Changed(); return selected.Count > 0;
        }
        public bool AddOrRemoveRegionByLine(LineSeg3d line)
        {
            var f = Frame; var d = line.EndPoint - line.StartPoint; var den = d.DotProduct(f.Normal); if (Math.Abs(den) < 1e-12) return false;
            var hit = line.StartPoint + d * ((f.Origin - line.StartPoint).DotProduct(f.Normal) / den); var uv = (hit.X, hit.Y); var q = Loop.ToPlane(hit, f);
            var loops = AllLoops(); int best = -1;
            for (int i = 0; i < loops.Count; i++) if (loops[i].Contains(q) && (best < 0 || loops[i].Area < loops[best].Area)) best = i;
            if (best < 0) return false; if (!selected.Remove(best)) selected.Add(best); Changed(); return true;
        }
    }

    public class LocationLoops
    {
        readonly Loop outer; readonly List<Loop> holes;
        internal LocationLoops(Loop outer, List<Loop> holes, Plane3d frame, bool local = false) { this.outer = outer; this.holes = holes; External = outer.ToPolyline(frame); Internal = holes.Select(h => h.ToPolyline(frame)).ToList(); if (local) { External = PlanarSketch.Local(External, frame); Internal = Internal.Select(h => PlanarSketch.Local(h, frame)).ToList(); } }
        public Polyline3d External { get; }
        public List<Polyline3d> Internal { get; }
        public double GetArea() => outer.Area - holes.Sum(h => h.Area);
        public bool IsPointIn(Point3d p, Plane3d frame) { var q = Loop.ToPlane(p, frame); return outer.Contains(q) && !holes.Any(h => h.Contains(q)); }
        public bool IsPointIn(Point3d p, Tolerance tol) => outer.Contains((p.X, p.Y)) && !holes.Any(h => h.Contains((p.X, p.Y)));
    }

    public class DrawingView : HistoryItem
    {
        // each name the bridge sets is its own value, so a view reports back the direction it was given
        public enum ViewDirectionType { Front, kViewFront, Top, TopDown, Bottom, BottomUp, Left, LeftSide, Right, RightSide, Back, IsoTopLeft, IsometricLeftTop, IsoLeftFront, IsoTopRight, IsometricRightTop, IsoRightFront, IsoBottomLeft, IsometricLeftBottom, FrontLeftBottom, IsoBottomRight, IsometricRightBottom, IsoLeftBack, IsoRightBack }
        // a drawing view follows its model unless told not to; a new view is the root of its own tree
        public DrawingView() { EnableAutoUpdate = true; RootViewID = ID; }
        // an erased view leaves its parent's children
        internal override void OnErased() { if (ParentViewID.GetObject() is DrawingView parent) parent.ChildViews.Remove(ID); base.OnErased(); }
        public bool AlignOnParent { get; set; }
        public bool AutoCalcProjPlaneByViewDirection { get; set; }
        public McObjectId OuterCutSketch { get; set; }
        public bool PosChanged { get; set; }
        public bool PreviewMode { get; set; }
        public bool UseSectionedModels { get; set; }
        public List<McObjectComplexId> GetAll3dEntitiesInView() => objects.Select(o => new McObjectComplexId(o)).ToList();
        public IEnumerable<McObjectId> GetSliced3dEntsIds() => IsSlice ? objects.ToList() : new();
        public void Set3dEntsIds(IEnumerable<McObjectId> ids, bool update = true) { objects.Clear(); objects.AddRange(ids); }
        // a section view with no parent is the root view of its section
        public void SetIsSection(bool value) { IsBasedOnSection = value; IsRootSectionView = value && ParentViewID.IsNull; }
        public DrawingView CreateChildView(ViewDirectionType direction, Plane3d placement)
        {
            var v = new DrawingView { ParentViewID = ID, RootViewID = RootViewID.IsNull ? ID : RootViewID, DirectionType = direction, Position = placement.Origin, ViewPlane = placement };
            v.objects.AddRange(objects); v.DbEntity.DScale = DScale; ChildViews.Add(v.ID); return v;
        }
    }

    public class Section : HistoryItem
    {
        public enum StateType { Plane, Boundary, Volume, Cut }
        public McObjectId AssociatedPlanarObjectID { get; set; }
        public List<McObjectComplexId> GetAll3dEntitiesForSectioning() => objects.Select(o => new McObjectComplexId(o)).ToList();
        public double HeightAboveSection { get; set; }
        public double HeightBelowSection { get; set; }
        public StateType State { get; set; }
        List<Point3d> vertices = new();
        public List<Point3d> GetVertices() => vertices.ToList();
        public bool SetVertices(IEnumerable<Point3d> v) { if (v == null || v.Count() < 2) return false; vertices = v.ToList(); Follow(); return true; }
        internal override void OnAdded(McDocument doc) { base.OnAdded(doc); Follow(); }
        // the drawing's Section entity carries the same cut line
        void Follow() => HostLink.Edit(HostId, o => ((Teigha.DatabaseServices.Section)o).Follow(vertices.Select(p => new Teigha.Geometry.Point3d(p.X, p.Y, p.Z)), new Teigha.Geometry.Vector3d(VerticalDirection.X, VerticalDirection.Y, VerticalDirection.Z)));
        // the solids a section processes: those of its settings' sources that its plane passes through
        public new List<McObjectId> GetTop3dEntitiesForSectioning() => vertices.Count < 2 ? new() : HostLink.SectionedSolids(HostId, vertices[0], ViewingDirection).Select(h => McObjectId.FromHandle(h, DocumentID)).ToList();
        // the views of a section are the live drawing views made from it
        public new List<McObjectId> GetViews() => McIdTable.Entries.Values.OrderBy(e => e.Serial).Select(e => e.Object).OfType<DrawingView>().Where(v => !v.IsErasedObject && v.SectionID == ID).Select(v => v.ID).ToList();
    }

    /// <summary>Interface of sheet-metal bodies; none are made by this stand-in.</summary>
    public interface ISmSolid
    {
        McObjectId Dist1VarID { get; } McObjectId Dist2VarID { get; } object ExtrusionType { get; } McEntity FeatureEnt { get; } bool IsReversedDirection { get; }
        McObjectId ProfileID { get; } McObjectId RadiusVarID { get; } McEntity Solid { get; } McObjectId ThicknessVarID { get; }
    }

    /// <summary>Placement of a hole: a point given directly or by offsets from two edges on a target face.</summary>
    public class IppDefinition : IDisposable, ICloneable
    {
        internal readonly List<McGeomParam> assoc = new(); internal Point3d? fixedPoint;
        public static IppDefinition Create(IppDefinitionType type) => new() { DefType = type };
        public IppDefinitionType DefType { get; set; }
        public McObjectId TargetPlaneId { get; set; }
        public McObjectId LimitPlaneId { get; set; }
        public McObjectId FirstPartID { get; set; }
        public List<McObjectId> PartsIDs { get; set; } = new();
        public double Param1 { get; set; }
        public double Param2 { get; set; }
        public int Sector { get; set; }
        public int NumPositionsDim1 { get; set; } = 1;
        public int NumPositionsDim2 { get; set; } = 1;
        public List<McObjectId> GetUserPartIds() => PartsIDs.ToList();
        public void SetAssocParams(McGeomParam first, McGeomParam second) { assoc.Clear(); assoc.Add(first); if (second != null) assoc.Add(second); }
        public List<McGeomParam> GetAssocParams() => assoc.ToList();
        public hresult SetFixedPosition(Point3d p) { fixedPoint = p; return new hresult(true); }
        public object Clone() { var c = (IppDefinition)MemberwiseClone(); return c; }
        /// <summary>Placement point and face normal: the fixed point, else the offsets Param1/Param2 from the two edges on the target face.</summary>
        internal (Point3d Point, Vector3d Normal)? Resolve()
        {
            var face = Service.GetFEVGeometry(TargetPlaneId)?.Plane; var n = face?.Normal ?? Vector3d.ZAxis;
            if (fixedPoint is { } f) return (f, n);
            if (DefType == IppDefinitionType.Concentric && assoc.Count > 0 && assoc[0].GetGeometry()?.CircArc is { } c) return (c.Center, n);
            if (assoc.Count < 2) return null;
            var e1 = assoc[0].GetGeometry()?.LineSeg; var e2 = assoc[1].GetGeometry()?.LineSeg; if (e1 == null || e2 == null) return null;
            // corner of the two edges, then step Param1 away from edge 1 and Param2 away from edge 2 into the face
            var d1 = (e1.EndPoint - e1.StartPoint).GetNormal(); var d2 = (e2.EndPoint - e2.StartPoint).GetNormal();
            var corner = new[] { e1.StartPoint, e1.EndPoint }.OrderBy(p => Math.Min((p - e2.StartPoint).Length, (p - e2.EndPoint).Length)).First();
            var in1 = n.CrossProduct(d1); if ((e2.MidPoint - corner).DotProduct(in1) < 0) in1 = -in1;
            var in2 = n.CrossProduct(d2); if ((e1.MidPoint - corner).DotProduct(in2) < 0) in2 = -in2;
            return (corner + in1 * Param1 + in2 * Param2, n);
        }
        public hresult GetPosition(ref Matrix3d m, int index = 0)
        { var r = Resolve(); if (r == null) return new hresult(false); var pl = new Plane3d(r.Value.Point, r.Value.Normal); m = pl.ToWorldMatrix(); return new hresult(true); }
        public void Dispose() { }
    }

    /// <summary>The part: an ordered feature history and the body it builds.</summary>
    public class Mc3dSolid : HistoryItem // a part is a history item too (its critical inputs are read like a feature's)
    {
        internal readonly List<McObjectId> items = new(); internal McObjectId end; SolidBody body;
        public Mc3dSolid() { HostSolidID = ID; } // the part is the first item of its own contents and hosts itself
        internal override McObjectId HostFeatureOrParent => McObjectId.Null;
        public string PartName { get => Name; set => Name = value; }
        public McObjectId HostSmFlattenFeature => McObjectId.Null;
        public List<McObjectId> GetCriticalDependsOn() => new();
        internal bool IsBeyondEnd(McObjectId id) { if (end.IsNull) return false; int i = items.IndexOf(id), e = items.IndexOf(end); if (e < 0 || i <= e) return false;
            // End-of-Part cuts the chain of features: a sketch or profile is beyond it with the features it feeds, one that feeds none stays in scope
            return id.GetObject() is not (PlanarSketch or SketchProfile) || ((HistoryItem)id.GetObject()).GetAllDependent().Any(d => d.GetObject() is FeatureEntity && IsBeyondEnd(d)); }
        internal bool IsSuppressedBy(HistoryItem h) => false;
        public override McObjectId LastPartItemID => !end.IsNull && items.Contains(end) ? end : items.LastOrDefault();
        public override List<McObjectId> GetPartContents(bool ordered = true) => items.Prepend(ID).Where(i => i.GetObject() != null).ToList();
        internal BodyBuilder building;
        public override SolidBody GetSolidBody() => body ?? building?.Result() ?? (body = BodyBuilder.Build(this));
        public override bool RebuildPart() { Refresh(); return body != null; }
        internal void Refresh() { foreach (var sk in items.Select(i => i.GetObject()).OfType<PlanarSketch>().ToList()) sk.Rest(); body = null; GetSolidBody(); if (HostLink.Open(HostId) is Teigha.DatabaseServices.Solid3d p) p.body = body.Shape; }
        /// <summary>The drawing entity that stands for the part: a Solid3d carrying the part's body (volume, centroid, extents, faces and edges).</summary>
        internal Teigha.DatabaseServices.Entity NewProxy() => new Teigha.DatabaseServices.Solid3d { body = GetSolidBody().Shape };
        internal override char SubentKind(long marker) => GetSolidBody().Kind(marker);
        internal override McObjectId SubentCreator(long marker) => GetSolidBody().Creator(marker);
        internal override void OnErased() { foreach (var i in items.ToList()) (i.GetObject() as HistoryItem)?.Erase(); }
        T Add<T>(T item) where T : HistoryItem
        {
            // A standalone sketch and its profile that the feature consumes join the part just before it.
            if (item.ProfileID.GetObject() is SketchProfile sp && sp.HostSolidID.IsNull) { if (sp.Sketch is { } sk && sk.HostSolidID.IsNull) Adopt(sk); Adopt(sp); }
            Adopt(item); if (item.ProfileID.GetObject() is SketchProfile used && used.Dependent3dFeatureID.IsNull) used.Dependent3dFeatureID = item.ID; // the profile's forward link to its consumer
            if (!DocumentID.IsNull && item.DocumentID.IsNull && item is not PlanarSketch) { item.ID.Entry.Document = DocumentID; item.OnAdded(Document); } Refresh(); return item; // the part's items belong to its document but stay out of Model Space; a new sketch is registered by its caller (Add2Document: a record with a handle)
        }
        void Adopt(HistoryItem item) { item.HostSolidID = ID; var at = end.IsNull ? items.Count : items.IndexOf(end) + 1; items.Insert(at, item.ID); if (!end.IsNull) end = item.ID; }
        public PlanarSketch AddPlanarSketch() => Add(new PlanarSketch());
        public ExtrudeFeature AddExtrudeFeature(McObjectId profile, double distance, double distance2, FeatureExtentDirection direction)
            => Add(new ExtrudeFeature { ProfileID = profile, Distance = distance, Distance2 = distance2, Direction = direction, PartOperation = items.Any(i => i.GetObject() is FeatureEntity f && f is not CoordSysObject) ? PartFeatureOperation.Join : PartFeatureOperation.New });
        public RevolveFeature AddRevolveFeature(McObjectId profile, McGeomParam axis, double angle)
        { var r = new RevolveFeature { ProfileID = profile, Angle = angle }; r.Path = axis; return Add(r); }
        public HoleFeature AddHoleFeature(HoleFeatureType type, IppDefinition placement)
        { var h = new HoleFeature { HoleType = type, PartOperation = PartFeatureOperation.Cut, Diameter = 10, Depth = 10 }; h.SetPlacement(placement); return Add(h); }
        public ThreadFeature AddThreadFeature(McObjectId face, bool rightHanded) => Add(new ThreadFeature { ThreadFaceId = face, FaceId = face, IsRight = rightHanded });
        public FilletFeature AddFilletFeature(List<McObjectId> edges, double radius) { var f = new FilletFeature { Radius = radius }; f.Edges.AddRange(edges); f.dependsOn.AddRange(edges.Select(e => e.ParentId)); return Add(f); }
        public ChamferFeature AddChamferFeature(List<McObjectId> edges, double distance) { var f = new ChamferFeature { Distance = distance, Distance2 = distance }; f.Edges.AddRange(edges); return Add(f); }
        public HistoryItem AddThicknessFeature(McObjectId face, FeatureExtentDirection direction, double thickness, double thickness2) { var t = new ThicknessFeature { Distance = thickness, Distance2 = thickness2, Direction = direction }; if (!face.IsNull) t.OutFaces.Add(face); return Add(t); }
        public LoftFeature AddLoftFeature(McObjectId first, IEnumerable<McObjectId> rest) { var l = new LoftFeature { ProfileID = first }; foreach (var s in rest.Prepend(first)) { l.sections.Add(s); l.dependsOn.Add(s); } return Add(l); }
        public ExtrudeAlongPathFeature AddExtrudeAlongPathFeature(McObjectId profile, List<McGeomParam> path) { var s = new ExtrudeAlongPathFeature { ProfileID = profile }; s.path.AddRange(path); s.dependsOn.AddRange(path.Select(p => p.ID)); return Add(s); }
        public ExtrudeAlongPathFeature AddExtrudeAlongPathFeature(McObjectId profile, McGeomParam path) => AddExtrudeAlongPathFeature(profile, new List<McGeomParam> { path });
        public MirrorFeature AddMirrorFeature(IEnumerable<McObjectId> sources, McObjectId plane) { var m = new MirrorFeature { PlanarEntityID = plane }; m.Plane = Service.GetFEVGeometry(plane)?.Plane ?? (plane.GetObject() as HistoryItem)?.Plane ?? new Plane3d(); foreach (var s in sources) m.AddObject(s, false); return Add(m); }
        public ArrayFeature AddCircularPatternFeature(IEnumerable<McObjectId> sources, McGeomParam axis, int count, double angle)
        { var a = new CircularPatternFeature { Size = count, Angle = angle }; a.Path = axis; foreach (var s in sources) a.AddObject(s, false); return Add(a); }
        public ArrayFeature AddRectangularPatternFeature(IEnumerable<McObjectId> sources, McGeomParam directionX, int countX, double stepX, McGeomParam directionY, int countY, double stepY)
        {
            var a = new RectangularPatternFeature { SizeX = countX, DistancesX = stepX, SizeY = countY, DistancesY = stepY }; foreach (var s in sources) a.AddObject(s, false);
            a.SetDirectionX(directionX); if (directionY != null && !directionY.IsNull) a.SetDirectionY(directionY); return Add(a);
        }
        public HistoryItem addAssocMoveFeature(Vector3d offset, bool copy) => Add(new AssocMoveFeature { Axis = offset, AssocOffset = offset, CreatesCopy = copy });
        public HistoryItem addAssocRotateFeature(McGeomParam axis) { var r = new AssocRotateFeature { BasePointParam = axis }; var p = default(Point3d); if (axis != null && axis.CalculatePoint(ref p)) r.BasePoint = p; r.Path = axis; return Add(r); }
    }
    public class Mc3dAlienSolid : Mc3dSolid { }

    public static class Service
    {
        public static McObjectId ActiveEditSketchId;
        public static Tolerance Tol3d => Tolerance.Global;
        public static McObjectId GetActiveEditSketchID() => McIdTable.Entries.Values.Select(e => e.Object).OfType<PlanarSketch>().FirstOrDefault(s => s.IsInEditMode && !s.IsErasedObject)?.ID ?? McObjectId.Null;
        public static PlanarSketch GetActiveEditSketch() => GetActiveEditSketchID().GetObject() as PlanarSketch;
        /// <summary>Geometry of a face, edge or vertex of a body, of a sketch element, or of a datum.</summary>
        public static EntityGeometry GetFEVGeometry(McObjectId id, FEVGeometryQueryMode mode = FEVGeometryQueryMode.DtModel)
        {
            if (id.IsNull) return null;
            if ((id.IsFace || id.IsEdge || id.IsVertex) && id.ParentId.GetObject() is Mc3dSolid s) return s.GetSolidBody().Geometry(id.GsMarker);
            if (id.ParentId.GetObject() is PlanarSketch sk) return sk.items.FirstOrDefault(x => x.Id == id).Geometry;
            return id.GetObject() switch
            {
                ProjectionSketchEnt p when p.HostSketchID.GetObject() is PlanarSketch ps => ps.items.FirstOrDefault(x => x.Id == id).Geometry,
                WorkAxis a => new EntityGeometry(new LineSeg3d(a.Position, a.Position + a.Axis)),
                WorkPoint w => new EntityGeometry(w.Position),
                CoordSysObject c => new EntityGeometry(c.Plane),
                Multicad.DatabaseServices.StandardObjects.DbEntity d => d.Geometry,
                _ => null,
            };
        }
        public static McObjectId GetFeatureObjectIdForFEV(McObjectId id) => (id.ParentId.GetObject() as Mc3dSolid)?.GetSolidBody().Creator(id.GsMarker) ?? McObjectId.Null;
        public static List<McObjectId> GetLinkedFEVsToObject(McObjectId feature, EntityGeomType kind, bool exact = false)
        {
            // A face's linked edges: the body's edges lying on its plane, or the circles around its cylinder's axis at its radius.
            if (feature.IsFace && feature.ParentId.GetObject() is Mc3dSolid fs)
            {
                var b = fs.GetSolidBody(); var g = b.Geometry(feature.GsMarker);
                bool On(Curve3d c) => g?.Plane is { } pl ? new[] { c.StartPoint, c.EndPoint, c.PointAt(0.5) }.All(q => Math.Abs(pl.SignedDistanceTo(q)) < 1e-7)
                    : g?.CylinderSurf is { } cy && c is CircArc3d a && Math.Abs(a.Radius - cy.Radius) < 1e-7 && (a.Center - cy.Origin).CrossProduct(cy.Axis.GetNormal()).Length < 1e-7;
                return b.GetEdges().Where(m => b.Geometry(m)?.AsCurve() is { } c && On(c)).Select(m => McObjectId.FromGsMarker(feature.ParentId, m)).ToList();
            }
            var body = (feature.GetObject() as HistoryItem)?.HostSolidID ?? McObjectId.Null; var s = body.GetObject() as Mc3dSolid; return s == null ? new() : s.GetSolidBody().MarkersOf(feature).Select(m => McObjectId.FromGsMarker(body, m)).Where(i => kind == EntityGeomType.ALL_ELEMENTS || kind == EntityGeomType.Face && i.IsFace || kind != EntityGeomType.Face && i.IsEdge).ToList(); }
    }
}

/*
 * Binds native DimAssoc point associations between ordinary two-point dimensions (aligned,
 * rotated, radial, diametric) and whole Line, Circle, Arc, Polyline or Polyline2d sources in the
 * dimension's own local drawing space, and checks those bindings before and after every change.
 * Capture reads the association, its point references, its ownership path and the owned metadata
 * of the dimension and its sources into JSON, then hashes that JSON into a SHA-256 token. Post,
 * Retarget, Refresh, RefreshFollowers and RefreshRetainedLegacyEndpoints open the DimAssoc for
 * write and confirm Ownership first. They then change point references or reactor links, call
 * UpdateDimension, capture again and compare against the earlier Snapshot. Every check goes
 * through Need or Match, which throw DomainException, so a failed check stops the caller's
 * transaction work instead of leaving a partly verified result. All members share the caller's
 * Transaction and call the cancel callback inside every loop.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using JsonElement = System.Text.Json.JsonElement;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

static partial class CadDimensionAssociation385
{
    /// <summary>
    /// Text handed to the notice callback of RefreshFollowers when Refresh rewrites a circle
    /// diameter's definition points itself because the native update left the old endpoints in
    /// place.
    /// </summary>
    internal const string CircleDefinitionUpdate = "CIRCLE_DIAMETER_SYNCHRONIZED: The native dimension kept its previous endpoints after source notification. The bridge updated the same diameter from its retained Circle quadrant and antipode.";
    /// <summary>
    /// Fixed caveat text exposed to callers. It describes the limits of native association edits:
    /// retained ObjectIds, reflowed text, an unobserved private manager state and no guaranteed
    /// Undo.
    /// </summary>
    internal const string Warning = "NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback.";
    /// <summary>
    /// Guard used for every precondition in this class. A false condition throws DomainException
    /// with the given code, which defaults to UNSUPPORTED_DIMENSION_ASSOCIATION. The
    /// DoesNotReturnIf(false) attribute lets flow analysis treat the condition as true after the
    /// call.
    /// </summary>
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message, string code = "UNSUPPORTED_DIMENSION_ASSOCIATION")
    {if (!condition) throw new DomainException(code, message);}
    /// <summary>
    /// One defining role bound to one source. Pick is the point stored in the native reference.
    /// Evaluated is what the reference resolves to on the current source geometry. NearParameter is
    /// the curve parameter stored with it and stays at the reference's own value for center snaps.
    /// </summary>
    internal sealed record PointState(string Role, ObjectId Source, ObjectSnapModes Snap, Point3d Pick, Point3d Evaluated, double NearParameter);
    /// <summary>
    /// Frozen view of a dimension's association. Flags is the DimAssoc AssocFlag bit mask, where
    /// bit (int)NativeRole(role) marks an active role, and it is 0 when there is no association.
    /// CircleChordOnly is a diameter with only mask 1 set, so a single quadrant is referenced.
    /// Active holds for a full mask of 3 or for that circle case.
    /// </summary>
    internal sealed record Snapshot(string Token, ObjectId Association, int Flags, string Kind, PointState[] Points, JsonElement Dimension, JsonElement Sources, JsonElement AssociationData, JsonElement Metadata, string[] Containers)
    {internal bool CircleChordOnly => Kind == "DiametricDimension" && Flags == 1; internal bool Active => Flags == 3 || CircleChordOnly;}
    /// <summary>
    /// Count of times one source lists the association among its persistent reactors. The
    /// snake_case names are serialized unchanged into diagnostics and read results.
    /// </summary>
    internal sealed record SourceNotification(string source_handle, int count);
    /// <summary>
    /// Observed link state of one association. owned_by_dimension is the result of Ownership.
    /// dimension_reverse_count is the number of times the dimension lists the association as a
    /// persistent reactor. The record has one SourceNotification per distinct source.
    /// </summary>
    internal sealed record AssociationConnections(string association_handle, string dimension_handle, string owner_handle, bool owned_by_dimension,
                                          int dimension_reverse_count, SourceNotification[] source_reverse_links);
    /// <summary>
    /// Result of Post: the posted association id plus two ObservePosted diagnostics, taken before
    /// UpdateDimension and after it.
    /// </summary>
    internal sealed record PostObservation434(ObjectId Association, object BeforeUpdate, object AfterUpdate);
    /// <summary>
    /// Throws NATIVE_DIMENSION_ASSOCIATION_MISMATCH naming the JSON-style path that differs, with
    /// the expected and actual values in the details.
    /// </summary>
    static void Match(bool condition, string path, object expected, object actual)
    {
        if (condition) return; var value = (object)new { component=path, expected, actual };
        // Keeps exception details bounded. When the serialized diagnostic exceeds 4096 bytes, only
        // the byte lengths and SHA-256 hex digests of expected and actual are kept. That still
        // lets two large values be told apart without embedding them.
        if (JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length > 4096) { var e=JsonSerializer.SerializeToUtf8Bytes(expected,Wire.Json); var a=JsonSerializer.SerializeToUtf8Bytes(actual,Wire.Json); value=new { component=path, expected_bytes=e.Length, actual_bytes=a.Length, expected_sha256=Convert.ToHexString(SHA256.HashData(e)), actual_sha256=Convert.ToHexString(SHA256.HashData(a)), reason="Actual changed component exceeds4096 diagnostic bytes." }; }
        throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "Native association differs at " + path, details:value);
    }
    /// <summary>
    /// Normalized handle string used as the stable key in all JSON and comparisons. A null ObjectId
    /// maps to null.
    /// </summary>
    internal static string Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Treats an id as usable only if it is non-null, valid, not erased and not effectively erased.
    /// </summary>
    static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Compares exact runtime types, so subclasses of these four dimension classes are rejected.
    /// </summary>
    internal static bool Supported(Type type) => type==typeof(AlignedDimension)||type==typeof(RotatedDimension)||type==typeof(RadialDimension)||type==typeof(DiametricDimension);
    /// <summary>
    /// Returns an {X,Y,Z} array for JSON. Many callers discard the result and use the call only to
    /// reject NaN or infinite coordinates.
    /// </summary>
    internal static double[] Point(Point3d p)
    {Need(double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z),"A source/reference point is non-finite.");return [p.X,p.Y,p.Z];}
    /// <summary>
    /// Point equality used everywhere in this class: a 3D distance of at most 1e-7 drawing units.
    /// </summary>
    static bool Same(Point3d a,Point3d b) => a.DistanceTo(b)<=1e-7;
    /// <summary>
    /// Maps both request kinds and runtime type names to the two defining role names. Example:
    /// "radial" and "RadialDimension" both give ("center","chord"). Any other kind throws.
    /// </summary>
    internal static (string,string) Roles(string kind) => kind switch
    {"aligned" or "rotated" or nameof(AlignedDimension) or nameof(RotatedDimension)=>("xline1","xline2"),
     "radial" or nameof(RadialDimension)=>("center","chord"),
     "diametric" or nameof(DiametricDimension)=>("chord","far_chord"),
     _=>throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","The dimension has no supported ordinary two-point association adapter.")};
    /// <summary>
    /// Maps a role name to its native DimAssocPointType slot. The integer value of that slot is
    /// also the bit index in the association mask.
    /// </summary>
    static DimAssocPointType NativeRole(string role) => role switch{"xline1"=>DimAssocPointType.XLine1Point,"xline2"=>DimAssocPointType.XLine2Point,"center"=>DimAssocPointType.CenterPoint,"chord"=>DimAssocPointType.ChordPoint,"far_chord"=>DimAssocPointType.FarChordPoint,_=>throw new DomainException("INVALID_ARGUMENT","Unknown dimension point role.")};
    /// <summary>
    /// Reads the dimension's stored definition point for a role. Within each subtype any role other
    /// than the first one (xline1, center or chord) reads the second point.
    /// </summary>
    internal static Point3d DefinitionPoint(Dimension d,string role)=>d switch{AlignedDimension a=>role=="xline1"?a.XLine1Point:a.XLine2Point,RotatedDimension a=>role=="xline1"?a.XLine1Point:a.XLine2Point,RadialDimension a=>role=="center"?a.Center:a.ChordPoint,DiametricDimension a=>role=="chord"?a.ChordPoint:a.FarChordPoint,_=>throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","Unsupported dimension subtype.")};
    /// <summary>
    /// Resolves a source id to its read-open entity and enforces every source rule. The entity must
    /// be live, local to this database, owned by the given space, of an exact supported type, have
    /// no fields, not be annotative and lie flat in WCS XY.
    /// </summary>
    internal static Entity Source(ObjectId id,ObjectId space,Database db,Transaction tr,Action cancel)
    {cancel(); Need(Live(id),"A dimension source ObjectId is unavailable."); var e=tr.GetObject(id,OpenMode.ForRead) as Entity;
     // Callers pass the dimension's OwnerId as space, so sources in another layout or block are
     // rejected with OUT_OF_SCOPE.
     Need(e!=null&&Local(e,db)&&e.ObjectId==id&&e.OwnerId==space,"Sources must be actual resident entities in the same requested ordinary drawing space.","OUT_OF_SCOPE");
     // The space must be an exact BlockTableRecord owned by this database's block table and not an
     // xref, overlay or dependent record.
     var rec=tr.GetObject(space,OpenMode.ForRead) as BlockTableRecord; Need(rec!=null&&rec.GetType()==typeof(BlockTableRecord)&&Local(rec,db)&&rec.OwnerId==db.BlockTableId&&!rec.IsDependent&&!rec.IsFromExternalReference&&!rec.IsFromOverlayReference,"Source ownership is not an ordinary local drawing BlockTableRecord.");
     // Exact type comparisons, so subclasses of these curves fall through to this error.
     Need(e.GetType()==typeof(Line)||e.GetType()==typeof(Circle)||e.GetType()==typeof(Arc)||e.GetType()==typeof(Teigha.DatabaseServices.Polyline)||e.GetType()==typeof(Polyline2d),"Use an ordinary native Line, Circle, Arc or open Polyline/Polyline2d; projected DrawingView geometry and nested paths need their own adapter.");
     Need(!e.HasFields&&e.Annotative!=AnnotativeStates.True,"Field-bearing/annotative source geometry needs its own context adapter.");
     if(e is Circle c) Need(c.Normal.IsEqualTo(Vector3d.ZAxis)&&c.Thickness==0,"Circle sources must lie in WCS XY with zero thickness.");
     if(e is Arc ac) Need(ac.Normal.IsEqualTo(Vector3d.ZAxis)&&ac.Thickness==0,"Arc sources must lie in WCS XY with zero thickness.");
     // Only open lightweight polylines with at least two vertices are accepted, because only their
     // whole-curve start and end snaps are used.
     if(e is Teigha.DatabaseServices.Polyline p) Need(!p.Closed&&p.NumberOfVertices>=2&&p.Normal.IsEqualTo(Vector3d.ZAxis)&&p.Thickness==0,"This Polyline route uses its actual open whole-curve start/end snaps; closed/interior-vertex subentity references are not inferred.");
     // Legacy 2D polylines are read and geometry-checked by CadLegacyPolyline408 before the
     // open-curve rule is applied.
     if(e is Polyline2d old){CadLegacyPolyline408.CheckGeometry(CadLegacyPolyline408.Read(old,tr,cancel),cancel);Need(!old.Closed,"This legacy route retains actual open whole-curve start/end snaps; closed/interior-vertex subentity references are not inferred.");}
     return e;}
    /// <summary>
    /// Turns a snap name into the native snap mode and the WCS point that snap should evaluate to.
    /// Example: a Circle at (2,3,0) with radius 5 and "quadrant_y_negative" gives ModeQuad at
    /// (2,-2,0).
    /// </summary>
    internal static (ObjectSnapModes,Point3d) Snap(Entity entity,string snap)
    {ObjectSnapModes mode;Point3d point;
     // Start and end read the curve's own StartPoint or EndPoint, so a Circle, which has no usable
     // ends here, is refused.
     if(snap is "start" or "end"){Need(entity is Teigha.DatabaseServices.Line or Arc or Teigha.DatabaseServices.Polyline or Polyline2d,"Start/end snaps require a Line, Arc or open native Polyline/Polyline2d.");point=snap=="start"?((Curve)entity).StartPoint:((Curve)entity).EndPoint;mode=snap=="start"?ObjectSnapModes.ModeStart:ObjectSnapModes.ModeEnd;}
     else if(snap=="midpoint"){Need(entity is Teigha.DatabaseServices.Line,"The unambiguous whole-Line midpoint is supported; Polyline segment indices are not guessed.");var l=(Teigha.DatabaseServices.Line)entity;point=l.StartPoint+(l.EndPoint-l.StartPoint)*.5;mode=ObjectSnapModes.ModeMid;}
     else if(snap=="center"){Need(entity is Circle or Arc,"Center snaps require a Circle or Arc.");point=entity is Circle cc?cc.Center:((Arc)entity).Center;mode=ObjectSnapModes.ModeCenter;}
     else{Need(entity is Circle,"Quadrant snaps use an ordinary whole Circle.");var c=(Circle)entity;var v=snap switch{"quadrant_x_positive"=>new Vector3d(c.Radius,0,0),"quadrant_y_positive"=>new Vector3d(0,c.Radius,0),"quadrant_x_negative"=>new Vector3d(-c.Radius,0,0),"quadrant_y_negative"=>new Vector3d(0,-c.Radius,0),_=>throw new DomainException("INVALID_ARGUMENT","Unknown source snap.")};point=c.Center+v;mode=ObjectSnapModes.ModeQuad;}
     // Checks finiteness and then requires Z within 1e-9 of zero, matching the XY/Z0 requirement
     // on dimensions.
     Point(point);Need(Math.Abs(point.Z)<=1e-9,"This ordinary2D association route uses WCS XY/Z0 sources.");return (mode,point);}
    /// <summary>
    /// Checks that the points form exactly this kind's two roles, once each. A radial pairs a
    /// center snap and a curve snap on one source. A diametric pairs two ModeQuad points on one
    /// exact Circle, where the second is the first mirrored through the center. Example: center
    /// (0,0) with chord (5,0) requires far (-5,0). Mirroring is symmetric, so the input order does
    /// not matter.
    /// </summary>
    static void ValidateKind(string kind,PointState[] points,Database db,Transaction tr,Action cancel)
    {var roles=Roles(kind);Need(points.Length==2&&points.Count(p=>p.Role==roles.Item1)==1&&points.Count(p=>p.Role==roles.Item2)==1,"Supply exactly the defining roles of this native dimension.");
     if(kind is "RadialDimension" or "radial"){var c=points.Single(p=>p.Role=="center");var ch=points.Single(p=>p.Role=="chord");Need(c.Source==ch.Source&&c.Snap==ObjectSnapModes.ModeCenter&&ch.Snap is ObjectSnapModes.ModeEnd or ObjectSnapModes.ModeQuad or ObjectSnapModes.ModeStart,"A radial dimension binds center and curve point of the same actual Circle or Arc.");}
     if(kind is "DiametricDimension" or "diametric")
     {var ch=points[0];var far=points[1];cancel();var c=tr.GetObject(ch.Source,OpenMode.ForRead) as Circle;Need(ch.Source==far.Source&&c!=null&&c.GetType()==typeof(Circle)&&Local(c,db)&&ch.Snap==ObjectSnapModes.ModeQuad&&far.Snap==ObjectSnapModes.ModeQuad&&Same(c.Center+(ch.Evaluated-c.Center)*-1,far.Evaluated),"A diametric dimension binds opposite native quadrants of one actual Circle.");}
    }
    /// <summary>
    /// For each requested binding: resolve the handle, validate the source, compute the expected
    /// snap point, build a native OsnapPointRef and evaluate it. Any result that differs by more
    /// than 1e-7 fails before the dimension is touched. Afterwards ValidateKind runs, and the
    /// points are sorted by native role value so the output order does not depend on request order.
    /// </summary>
    internal static PointState[] Bindings(DimensionSourcePoint385[] bindings,string kind,ObjectId space,Database db,Transaction tr,Action cancel)
    {var points=bindings.Select(binding=>{cancel();var id=CadStructureWriter.Find(db,binding.SourceHandle);var e=Source(id,space,db,tr,cancel);var aim=Snap(e,binding.Snap);using var r=Reference(e,aim.Item1,aim.Item2);var actual=r.EvalPoint();if(!Same(actual,aim.Item2))throw new DomainException("DIMENSION_SOURCE_POINT_MISMATCH","Native snap did not evaluate to the selected source point before dimension mutation.",details:new{role=binding.Role,source_handle=Id(id),snap=aim.Item1.ToString(),selected=Point(aim.Item2),evaluated=Point(actual),near_parameter=r.NearPointParam});return new PointState(binding.Role,id,aim.Item1,aim.Item2,actual,r.NearPointParam);}).ToArray();ValidateKind(kind,points,db,tr,cancel);return points.OrderBy(item=>(int)NativeRole(item.Role)).ToArray();}
    /// <summary>
    /// Proves the association belongs to this dimension. It climbs owner links through exact local
    /// DBDictionary objects until it reaches the dimension or the named objects dictionary. Every
    /// dictionary on the way must list its child exactly once, and a repeated owner is treated as a
    /// cycle. Returns true for a dimension-owned chain and false for a chain under the NOD.
    /// </summary>
    static bool Ownership(DimAssoc association,Dimension dimension,Database db,Transaction tr,Action cancel)
    {Need(Live(association.ObjectId)&&Local(association,db)&&association.DimObjId==dimension.ObjectId,"The native association does not identify this resident dimension.");
     var seen=new HashSet<ObjectId>();DBObject owner=association;
     // If the association's own owner is already the dimension or the NOD, the loop does not run
     // and the association itself is the top node checked below.
     while(owner.OwnerId!=dimension.ObjectId&&owner.OwnerId!=db.NamedObjectsDictionaryId)
     {cancel();Need(Live(owner.OwnerId)&&seen.Add(owner.OwnerId),"Association ownership path is unavailable or cyclic.");
      var d=tr.GetObject(owner.OwnerId,OpenMode.ForRead) as DBDictionary;Need(d!=null&&d.GetType()==typeof(DBDictionary)&&Local(d,db),"Association ownership needs an actual local dictionary path.");
      var count=0;foreach(DBDictionaryEntry entry in d){cancel();if(entry.Value==owner.ObjectId)count++;}Need(count==1,"Association owner dictionary does not uniquely contain its actual native child.");owner=d;}
     // A dimension-owned chain must end at the dimension's extension dictionary, or the
     // association must be owned by the dimension directly.
     if(owner.OwnerId==dimension.ObjectId)Need(owner.ObjectId==dimension.ExtensionDictionary||owner.ObjectId==association.ObjectId,"Association-owned path is not the dimension's actual direct owner or extension graph.");
     else {var nod=(DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead);var count=0;foreach(DBDictionaryEntry entry in nod){cancel();if(entry.Value==owner.ObjectId)count++;}Need(count==1,"The association dictionary path is not actually in this document's NOD.");}
     return owner.OwnerId==dimension.ObjectId;}
    /// <summary>
    /// Counts entries equal to the association in an object's persistent reactor list. Duplicates
    /// are counted, so a result above 1 signals a duplicated link.
    /// </summary>
    static int ReverseCount(DBObject obj,ObjectId association,Action cancel){using var refs=obj.GetPersistentReactorIds();int n=0;foreach(ObjectId id in refs){cancel();if(id==association)n++;}return n;}
    /// <summary>
    /// Gathers the current link state. It confirms the resident DimAssoc and its Ownership, then
    /// counts the association once on the dimension and once per distinct source. Each source is
    /// revalidated through Source against the dimension's space.
    /// </summary>
    internal static AssociationConnections Connections(Dimension dimension,ObjectId association,PointState[] points,Transaction tr,Action cancel)
    {using var assocBinding=CadNativeDimAssocBinding434.TryBind(tr.GetObject(association,OpenMode.ForRead));Need(assocBinding!=null,"Expected the actual resident DimAssoc for source notification checks.");var assoc=assocBinding.Value;var db=dimension.Database;var owns=Ownership(assoc,dimension,db,tr,cancel);
     var sources=points.Select(point=>point.Source).Distinct().Select(id=>new SourceNotification(Id(id),ReverseCount(Source(id,dimension.OwnerId,db,tr,cancel),association,cancel))).ToArray();
     return new AssociationConnections(Id(association),Id(dimension.ObjectId),Id(assoc.OwnerId),owns,ReverseCount(dimension,association,cancel),sources);}
    /// <summary>
    /// Link rule: the dimension lists the association at most once, and exactly once unless
    /// Ownership found it dimension-owned. Every source lists it exactly once. Example: owned with
    /// count 0 passes, not owned with count 0 fails, and any source count of 2 fails.
    /// </summary>
    internal static void VerifyConnections(AssociationConnections actual,string stage)
    {if(actual.dimension_reverse_count>1||(!actual.owned_by_dimension&&actual.dimension_reverse_count!=1)||actual.source_reverse_links.Any(s=>s.count!=1))
        throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","The resident dimension association has incomplete ownership or source notification links.",details:new{stage,actual});
    }
    /// <summary>
    /// Ensures every source in points lists the association as a persistent reactor, then checks
    /// the full link rule with VerifyConnections.
    /// </summary>
    static void CompleteNewSourceNotifications(DimAssoc assoc,Dimension dimension,PointState[] points,Transaction tr,Action cancel)
    {var db=dimension.Database;var ids=points.Select(p=>p.Source).Distinct().ToArray();
     var missing=ids.Where(id=>ReverseCount(Source(id,dimension.OwnerId,db,tr,cancel),assoc.ObjectId,cancel)==0).ToArray();
     // Only when no source is linked yet does it first ask the native association to register
     // itself on its point-reference sources. A NotOpenForWrite failure there is ignored because
     // the per-source loop below adds the links directly.
     if(missing.Length==ids.Length&&missing.Length>0)
     {try{cancel();assoc.AddToPointRefReactor();}catch(Teigha.Runtime.Exception ex)when(ex.ErrorStatus.ToString()=="NotOpenForWrite"){}
     }
     // Recounts each source before adding, so a link already added by AddToPointRefReactor is not
     // duplicated.
     foreach(var id in missing){var source=Source(id,dimension.OwnerId,db,tr,cancel);if(ReverseCount(source,assoc.ObjectId,cancel)==0)
       {var wasWrite=((DBObject)source).IsWriteEnabled;var source2=tr.GetObject(id,OpenMode.ForWrite);Need(source2.ObjectId==id&&source2.IsWriteEnabled&&source2.OwnerId==dimension.OwnerId&&Local(source2,db),"The exact dimension source could not be opened to finish its native notification link.");source2.AddPersistentReactor(assoc.ObjectId);if(!wasWrite)source2.DowngradeOpen();}}
     VerifyConnections(Connections(dimension,assoc.ObjectId,points,tr,cancel),"after_source_notification_registration");
    }
    /// <summary>
    /// Locates at most one DimAssoc for this dimension. It checks the dimension's persistent
    /// reactors, then walks its extension dictionary graph depth-first through nested dictionaries
    /// and extension dictionaries. Candidates are kept only if their DimObjId is this dimension.
    /// The retiring id is allowed to be dead and is skipped, rather than failing the walk, where it
    /// appears as a reactor or dictionary entry.
    /// </summary>
    static CadNativeDimAssocBinding434 Find(Dimension dimension,Database db,Transaction tr,Action cancel,ObjectId retiring)
    {var candidates=new HashSet<ObjectId>();var stack=new Stack<ObjectId>();var seen=new HashSet<ObjectId>();
     var inventory=new ModelInventoryBudget(cancel);
     // Every reactor except a dead retiring id must be live. Non-DimAssoc reactors bind to null
     // and are ignored.
     using(var reactors=dimension.GetPersistentReactorIds())foreach(ObjectId id in reactors){cancel();if(id==retiring&&!Live(id))continue;
       Need(Live(id),"A dimension reactor identity is unavailable.");using var raw=CadNativeDimAssocBinding434.TryBind(tr.GetObject(id,OpenMode.ForRead));if(raw?.Value.DimObjId==dimension.ObjectId)candidates.Add(id);}
     if(!dimension.ExtensionDictionary.IsNull)stack.Push(dimension.ExtensionDictionary);
     while(stack.Count!=0)
     {cancel();var id=stack.Pop();inventory.Add(new{ObjectId=Id(id)});Need(Live(id)&&seen.Add(id),"The dimension extension graph is unavailable or repeats an ownership path.");
      var obj=tr.GetObject(id,OpenMode.ForRead);using(var raw=CadNativeDimAssocBinding434.TryBind(obj))if(raw?.Value.DimObjId==dimension.ObjectId)candidates.Add(id);
      // Only exact DBDictionary objects are expanded. A child is pushed only when it is local and
      // owned by this dictionary, so entries that refer to objects owned elsewhere are not walked.
      if(obj is DBDictionary d&&obj.GetType()==typeof(DBDictionary))foreach(DBDictionaryEntry e in d)
      {cancel();inventory.Add(new{Key=e.Key,Value=Id(e.Value)});if(e.Value==retiring&&!Live(e.Value))continue;Need(Live(e.Value),"A dimension dictionary entry is unavailable.");var child=tr.GetObject(e.Value,OpenMode.ForRead);if(Local(child,db)&&child.OwnerId==id)stack.Push(e.Value);}
      if(!obj.ExtensionDictionary.IsNull)stack.Push(obj.ExtensionDictionary);}
     // Two candidates stop the route. None returns null, meaning no association.
     Need(candidates.Count<=1,"Multiple actual dimension associations require their owning adapter.");if(candidates.Count==0)return null;
     var binding=CadNativeDimAssocBinding434.TryBind(tr.GetObject(candidates.Single(),OpenMode.ForRead));Need(binding!=null,"The selected native association descriptor changed.");
     // The binding is returned to the caller, who must dispose it. If Ownership fails, it is
     // disposed here before rethrowing.
     try{Ownership(binding.Value,dimension,db,tr,cancel);return binding;}catch{binding.Dispose();throw;}}
    internal static ObjectId FindId(Dimension dimension,Database db,Transaction tr,Action cancel){using var binding=Find(dimension,db,tr,cancel,ObjectId.Null);return binding?.Value.ObjectId??ObjectId.Null;}
    /// <summary>
    /// Builds a JSON inventory of data owned by root: root's common fields plus one record per
    /// locally owned object reachable from its extension dictionary. The association is left out of
    /// records, dictionary entries and reactor lists. That lets before and after inventories be
    /// compared whether or not the association exists. Only DBDictionary, Xrecord and AssocManager
    /// records are accepted.
    /// </summary>
    static JsonElement Metadata(DBObject root,ObjectId association,Database db,Transaction tr,Action cancel)
    {var records=new List<object>();var stack=new Stack<(ObjectId id,ObjectId owner)>();var seen=new HashSet<ObjectId>();
     var budget=new ModelInventoryBudget(cancel);
     // Common fields of any record: handle, owner, runtime type, extension dictionary, XData
     // buffer, and reactor handles except the association, sorted ordinally so the JSON is stable.
     object Common(DBObject item){using var xdata=item.XData;using var reactors=item.GetPersistentReactorIds();var links=new List<string>();
      foreach(ObjectId id in reactors){cancel();if(id==association)continue;Need(Live(id),"A retained native reactor identity is unavailable.");links.Add(Id(id));}
      return new{handle=Id(item.ObjectId),owner=Id(item.OwnerId),runtime_type=item.GetType().FullName,extension=Id(item.ExtensionDictionary),xdata=xdata==null?null:NativeOwnedMetadata.Buffer(xdata,cancel,budget.Add,"buffer"),reactors=links.OrderBy(z=>z,StringComparer.Ordinal).ToArray()};}
     if(!root.ExtensionDictionary.IsNull)stack.Push((root.ExtensionDictionary,root.ObjectId));
     while(stack.Count!=0)
     {cancel();var next=stack.Pop();Need(Live(next.id)&&seen.Add(next.id),"A retained owned record is unavailable or cyclic.");
      var obj=tr.GetObject(next.id,OpenMode.ForRead);Need(Local(obj,db)&&obj.OwnerId==next.owner,"A retained owned record has foreign or inconsistent ownership.");
      // The association object is visited for its ownership check but is neither recorded nor
      // descended into.
      if(next.id!=association){Need(!obj.HasFields,"Field-bearing dimension/source owned data needs its own adapter.");
      object record;
      if(obj is DBDictionary d&&obj.GetType()==typeof(DBDictionary))
      {var entries=new List<object>();foreach(DBDictionaryEntry e in d){cancel();if(e.Value==association)continue;Need(Live(e.Value),"A retained dictionary reference is unavailable.");var child=tr.GetObject(e.Value,OpenMode.ForRead);var owned=Local(child,db)&&child.OwnerId==obj.ObjectId;entries.Add(new{key=e.Key,handle=Id(e.Value),owner=Id(child.OwnerId),runtime_type=child.GetType().FullName,owned});if(owned)stack.Push((e.Value,obj.ObjectId));}
        record=new{common=Common(obj),hard_references=d.TreatElementsAsHard,entries};
      }
      else if(obj is Xrecord x&&obj.GetType()==typeof(Xrecord)){using var data=x.Data;record=new{common=Common(obj),translate_references=x.XlateReferences,merge_style=x.MergeStyle.ToString(),data=data==null?null:NativeOwnedMetadata.Buffer(data,cancel,budget.Add,"buffer")};}
      else if(obj.GetType()==typeof(AssocManager)&&obj is AssocManager am){NativeAssocManagerObservation356.Capture(am,root,cancel);record=new{common=Common(obj),assoc_manager_observation=new{adapter="resident_dimassoc_manager_anchor431",private_state_complete=false,evidence="actual_native_anchor_owner_XData_reactors_and_readable_owned_records; private_manager_state_unobserved; DimAssoc_points_sources_and_flags_checked_separately"}};}
      else throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","Unrelated owned data requires its typed adapter.",details:new{handle=Id(obj.ObjectId),owner=Id(obj.OwnerId),root=Id(root.ObjectId),type=obj.GetType().FullName});
      // Each record is also charged to the budget, and the object's extension dictionary is queued
      // so nested owned data is included.
      budget.Add(record);records.Add(record);if(!obj.ExtensionDictionary.IsNull)stack.Push((obj.ExtensionDictionary,obj.ObjectId));}}
     var root00=new{root=Common(root),records};budget.Add(root00);return Wire.Element(root00);}
    /// <summary>
    /// Serializes each distinct source, ordered by handle so the array is deterministic. Each entry
    /// holds type-specific geometry, appearance and owned Metadata. Geometry covers endpoints,
    /// radius, angles, normals, thickness, and polyline vertices with bulge and widths. Legacy
    /// polylines are read through CadLegacyPolyline408.
    /// </summary>
    static JsonElement SourceData(PointState[] points,ObjectId space,ObjectId association,Database db,Transaction tr,Action cancel)
    {var result=points.Select(point=>point.Source).Distinct().OrderBy(id=>Id(id),StringComparer.Ordinal).Select(id=>{var e=Source(id,space,db,tr,cancel);object geometry;switch(e){case Teigha.DatabaseServices.Line l:geometry=new{start=Point(l.StartPoint),end=Point(l.EndPoint),thickness=l.Thickness};break;case Circle c:geometry=new{center=Point(c.Center),radius=c.Radius,normal=new[]{c.Normal.X,c.Normal.Y,c.Normal.Z},thickness=c.Thickness};break;case Arc a:geometry=new{center=Point(a.Center),radius=a.Radius,start_angle=a.StartAngle,end_angle=a.EndAngle,normal=new[]{a.Normal.X,a.Normal.Y,a.Normal.Z},thickness=a.Thickness};break;case Teigha.DatabaseServices.Polyline p:geometry=new{closed=p.Closed,elevation=p.Elevation,thickness=p.Thickness,vertices=Enumerable.Range(0,p.NumberOfVertices).Select(index=>new{point=Point(p.GetPoint3dAt(index)),bulge=p.GetBulgeAt(index),start_width=p.GetStartWidthAt(index),end_width=p.GetEndWidthAt(index)}).ToArray()};break;case Polyline2d old:geometry=CadLegacyPolyline408.Geometry(old,tr,cancel);break;default:throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","Unclassified source geometry.");}
      return new{handle=Id(id),geometry,appearance=Appearance(e),metadata=Metadata(e,association,db,tr,cancel)};}).ToArray();var budget=new ModelInventoryBudget(cancel);budget.Add(result);return Wire.Element(result);}
    /// <summary>
    /// Appearance fields that a refresh must not change: layer, visibility, full color description,
    /// linetype and scale, lineweight and transparency.
    /// </summary>
    static object Appearance(Entity entity){using var color=entity.Color;var transparency=entity.Transparency;return new{layer=Id(entity.LayerId),visible=entity.Visible,color=new{method=color.ColorMethod.ToString(),index=color.ColorIndex,red=color.Red,green=color.Green,blue=color.Blue,name=color.ColorName,book=color.BookName},linetype=Id(entity.LinetypeId),linetype_scale=entity.LinetypeScale,lineweight=(int)entity.LineWeight,transparency=new{alpha=transparency.Alpha,by_alpha=transparency.IsByAlpha,by_layer=transparency.IsByLayer,by_block=transparency.IsByBlock}};}
    /// <summary>
    /// Main reader. It validates the dimension, finds its association, reads the active point
    /// references, checks them against the source and geometry rules, builds JSON for definition,
    /// metadata, sources and association, and hashes them into the token. The retiring id is passed
    /// to Find and, when no association is found, used as the id Metadata excludes.
    /// </summary>
    internal static Snapshot Capture(Dimension dimension,Database db,Transaction tr,Action cancel,ObjectId retiring = default)
    {cancel();Need(Supported(dimension.GetType())&&Local(dimension,db)&&Live(dimension.ObjectId),"Use a supported exact resident native dimension.");
     // The dimension itself must be field-free, non-annotative, with a +Z normal and zero
     // elevation.
     Need(!dimension.HasFields&&dimension.Annotative!=AnnotativeStates.True&&dimension.Normal.IsEqualTo(Vector3d.ZAxis)&&Math.Abs(dimension.Elevation)<=1e-9,"This ordinary2D route needs a nonannotative literal dimension in WCS XY/Z0.");
     using var boundAssociation=Find(dimension,db,tr,cancel,retiring);var assoc=boundAssociation?.Value;var assocId=assoc?.ObjectId??ObjectId.Null;var points=new List<PointState>();int flags=0;object data=new{object_id=(string)null};
     // An association with trans-spatial storage, fields, an extension dictionary or XData is
     // refused rather than partially described.
     if(assoc!=null){Need(!assoc.TransSpatial&&!assoc.HasFields&&assoc.ExtensionDictionary.IsNull,"Trans-spatial, Field-bearing or extended association storage needs its own adapter.");using(var xdata=assoc.XData)Need(xdata==null,"Custom association XData needs its own adapter.");flags=(int)assoc.AssocFlag;
     var coherentCircleDiameter=dimension.GetType()==typeof(DiametricDimension)&&flags==1;
     // Accepted masks are 0 (no active role), 3 (both roles) and 1 on a diametric dimension.
     // Anything else fails with the mask in the details.
     if(!coherentCircleDiameter&&flags!=0&&flags!=3)throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION",$"Native DimAssoc {Id(assocId)} on dimension {Id(dimension.ObjectId)} reports an unsupported active point-reference mask {flags}.",details:new{association_handle=Id(assocId),dimension_handle=Id(dimension.ObjectId),active_mask=flags});
     var (rc,rf)=Roles(dimension.GetType().Name);
     // Roles read: the first role alone for the circle-diameter case, both roles for mask 3, none
     // for mask 0. Each must be an exact OsnapPointRef.
     foreach(var role in coherentCircleDiameter?new[]{rc}:flags==3?new[]{rc,rf}:[]) {cancel();using var refx=assoc.PointRef(NativeRole(role));Need(refx!=null&&refx.GetType()==typeof(OsnapPointRef),"The selected native point reference is unavailable or not an ordinary OsnapPointRef.");
      // The reference path must name one whole object with a null subentity, so nested, projected
      // or subentity references are refused.
      var path=refx.IdPath;var ids=path.GetObjectIds();Need(ids.Length==1&&path.SubentId.Type==SubentityType.Null&&path.SubentId.IndexPtr==IntPtr.Zero,"Only whole local source paths are supported; nested/trans-spatial/projected or subentity aliases are not inferred.");
      // The referenced source must pass every Source rule in the dimension's space and use one of
      // the five supported snap modes.
      var source=Source(ids[0],dimension.OwnerId,db,tr,cancel);var mode=refx.OsnapType;Need(mode is ObjectSnapModes.ModeEnd or ObjectSnapModes.ModeMid or ObjectSnapModes.ModeCenter or ObjectSnapModes.ModeQuad or ObjectSnapModes.ModeStart,"This native snap type needs its own measured-point adapter.");
      // Mode-to-type pairing: a midpoint only on a Line, a center only on a Circle or Arc, a
      // quadrant only on a Circle.
      Need(mode!=ObjectSnapModes.ModeMid||source is Teigha.DatabaseServices.Line,"A segment-qualified midpoint needs its native segment adapter.");Need(mode!=ObjectSnapModes.ModeCenter||source is Circle or Arc,"Center association is not on a Circle/Arc.");Need(mode!=ObjectSnapModes.ModeQuad||source is Circle,"Quadrant association is not on a Circle.");
      var pick=refx.Point;var eval=refx.EvalPoint();Point(pick);Point(eval);points.Add(new(role,ids[0],mode,pick,eval,refx.NearPointParam));}
      // For an active mask the native geometry id list, deduplicated, must equal the set of
      // referenced sources exactly. The circle case requires its single point to be a quadrant,
      // and mask 3 goes through ValidateKind.
      if(flags!=0) {if(coherentCircleDiameter)Need(points.Single().Snap==ObjectSnapModes.ModeQuad,"A single chord diameter requires a native quadrant of one whole local Circle.");else ValidateKind(dimension.GetType().Name,points.ToArray(),db,tr,cancel);using var geom=new ObjectIdCollection();assoc.GetDimAssocGeomIds(geom);Need(geom.Cast<ObjectId>().Distinct().ToHashSet().SetEquals(points.Select(point=>point.Source)),"Native association geometry inventory differs from its complete ordinary point paths.");}
      data=new{object_id=Id(assocId),owner=Id(assoc.OwnerId),dimension=Id(assoc.DimObjId),flags,trans_spatial=assoc.TransSpatial,rotated_type=assoc.RotatedType.ToString(),point_refs=points.Select(point=>new{role=point.Role,source=Id(point.Source),snap=point.Snap.ToString(),pick=Point(point.Pick),evaluated=Point(point.Evaluated),near_parameter=point.NearParameter}).ToArray()};}
     // Definition JSON comes from DimensionGeometryReader plus style, text override, plane and
     // appearance. Sources come from the referenced points only, so mask 0 yields an empty source
     // array.
     var definition=Wire.Element(new{kind=dimension.GetType().Name,definition=DimensionGeometryReader.Definition(dimension),style=Id(dimension.DimensionStyle),text=dimension.DimensionText,normal=new[]{dimension.Normal.X,dimension.Normal.Y,dimension.Normal.Z},elevation=dimension.Elevation,appearance=Appearance(dimension)});var metadata=Metadata(dimension,assocId.IsNull?retiring:assocId,db,tr,cancel);var sources=SourceData(points.ToArray(),dimension.OwnerId,assocId,db,tr,cancel);var associationElement=Wire.Element(data);
     // Records the chain of dictionary handles that own the association, upward until a
     // non-dictionary owner. Retained uses this list to accept such containers disappearing after
     // detach.
     var containers=new List<string>();if(assoc!=null){var owner=assoc.OwnerId;while(Live(owner)&&tr.GetObject(owner,OpenMode.ForRead) is DBDictionary ownerDictionary){cancel();Need(!containers.Contains(Id(owner)),"Native association dictionary ownership is cyclic.");containers.Add(Id(owner));owner=ownerDictionary.OwnerId;}}
     var frozen=new{definition,metadata,sources,association=associationElement};new ModelInventoryBudget(cancel).Add(frozen);
     // The token is the SHA-256 hex of the serialized definition, metadata, sources and
     // association JSON. Any change in any of them changes the token.
     var all=JsonSerializer.SerializeToUtf8Bytes(frozen,Wire.Json);var token=Convert.ToHexString(SHA256.HashData(all));return new Snapshot(token,assocId,flags,dimension.GetType().Name,points.ToArray(),definition,sources,associationElement,metadata,containers.ToArray());}
    /// <summary>
    /// The stored association of one resident dimension for reads. A fully supported association
    /// gives its token, points and notification links; storage this route cannot certify is read
    /// as a partial observation when a DimAssoc can still be found, and otherwise reported as
    /// unavailable with the reason. A read never fails the containing dimension read.
    /// </summary>
    internal static object TryRead(Dimension dimension,Action cancel)
    {cancel();const string scope="local_resident_native_dimassoc";
     // Result for cases without a full snapshot. It has the same fields as the full result, so
     // readers see one shape. For no_native_dimassoc, points is an object with a null handle
     // rather than null.
     object Empty(string state,string? reason,bool? active,string? token=null)=>new{association_token=token,association_handle=(string?)null,active,points=state=="no_native_dimassoc"?new{association_handle=(string?)null}:null,source_handles=(string[]?)null,editing_unavailable_reason=reason,scope,binding_state=state,notification_links=(object?)null,notification_unavailable_reason=reason};
     // Reads work only inside an open top transaction on a resident dimension; otherwise the
     // result is marked unavailable.
     var db=dimension.Database;var tr=db?.TransactionManager.TopTransaction;
     if(db is null||tr is null||dimension.ObjectId.IsNull)return Empty("unavailable","The dimension is not resident in an open read.",null);
     if(!Supported(dimension.GetType()))return Empty("unavailable","This dimension type has no supported native association route.",null);
     Snapshot snapshot;
     try{snapshot=Capture(dimension,db,tr,cancel);}
     catch(DomainException error){
      // When Capture rejects the storage, a partial observation is still attempted if a DimAssoc
      // can be found. Errors from Find count as none found.
      ObjectId found;try{found=FindId(dimension,db,tr,cancel);}catch(DomainException){found=ObjectId.Null;}
      if(found.IsNull)return Empty("unavailable",error.Error.message,null);
      using var binding=CadNativeDimAssocBinding434.TryBind(tr.GetObject(found,OpenMode.ForRead));
      return binding is null?Empty("unavailable",error.Error.message,null):ReadPartial(dimension,binding.Value,cancel,error.Error.message);}
     // No association: the token still describes the dimension and its metadata, and active is
     // false.
     if(snapshot.Association.IsNull)return Empty("no_native_dimassoc",null,false,snapshot.Token);
     object? links=null;string? linksReason=null;
     // Link counting failures are reported as a reason field instead of failing the read.
     try{links=Connections(dimension,snapshot.Association,snapshot.Points,tr,cancel);}catch(DomainException error){linksReason=error.Error.message;}
     var association=(DimAssoc)tr.GetObject(snapshot.Association,OpenMode.ForRead);
     return new{association_token=snapshot.Token,association_handle=Id(snapshot.Association),active=snapshot.Active,
      points=new{association_handle=Id(snapshot.Association),owner_handle=Id(association.OwnerId),dimension_handle=Id(dimension.ObjectId),flags=snapshot.Flags,trans_spatial=association.TransSpatial,rotated_type=association.RotatedType.ToString(),
       points=snapshot.Points.Select(point=>new{role=point.Role,source_handle=Id(point.Source),osnap_type=point.Snap.ToString(),point=Point(point.Pick),evaluated_point=Point(point.Evaluated),near_point_parameter=point.NearParameter}).ToArray()},
      source_handles=snapshot.Points.Select(point=>Id(point.Source)).Distinct().ToArray(),editing_unavailable_reason=(string?)null,scope,
      binding_state=snapshot.Active?"active_native_dimassoc":"inactive_native_dimassoc",notification_links=links,notification_unavailable_reason=linksReason};}
    /// <summary>
    /// Best-effort view of an association that Capture rejected. For each of the two roles it
    /// reports whether the mask bit is set, the path ids (dead ids as null), snap, subentity type
    /// and evaluated point. Example: mask 1 marks as active only the role whose native value is 0.
    /// Native, domain, invalid-operation and argument exceptions are recorded per role rather than
    /// thrown.
    /// </summary>
    static object ReadPartial(Dimension dimension,DimAssoc association,Action cancel,string reason)
    {var flags=(int)association.AssocFlag;var (rc,rf)=Roles(dimension.GetType().Name);var allReferenced=new HashSet<string>();var references=new List<object>();
     foreach(var role in new[]{rc,rf}){cancel();var nativeRole=NativeRole(role);var active=(flags&(1<<(int)nativeRole))!=0;try{using var reference=association.PointRef(nativeRole);if(reference==null||reference.IsDisposed||reference.UnmanagedObject==IntPtr.Zero){references.Add(new{role,active,resolved=false});continue;}var path=reference.IdPath;var ids=path.GetObjectIds().Select(id=>Live(id)?Id(id):null).ToArray();foreach(var id in ids)if(id!=null)allReferenced.Add(id);double[] point=null;string error=null;try{point=Point(reference.EvalPoint());}catch(Exception ex) when(ex is Teigha.Runtime.Exception or DomainException or InvalidOperationException){error=(ex as Teigha.Runtime.Exception)?.ErrorStatus.ToString()??ex.GetType().Name;}references.Add(new{role,active,resolved=true,ids,subentity_type=path.SubentId.Type.ToString(),snap=reference.OsnapType.ToString(),evaluated=point,evaluation_error=error});}catch(Exception ex) when(ex is Teigha.Runtime.Exception or InvalidOperationException or ArgumentException){references.Add(new{role,active,resolved=(bool?)null,error=(ex as Teigha.Runtime.Exception)?.ErrorStatus.ToString()??ex.GetType().Name});}}
     return new{observation="partial_native_dimassoc",token=(string)null,association=Id(association.ObjectId),complete=(bool?)null,native=new{flags,owner=Id(association.OwnerId),dimension=Id(dimension.ObjectId),references},related_handles=allReferenced.OrderBy(s=>s,StringComparer.Ordinal).ToArray(),reason,limitation="Persisted native point-reference mask and independent stored slots on the current dimension."};}
    /// <summary>
    /// Requires each stored definition point to equal that role's evaluated source point, reporting
    /// the role path on mismatch.
    /// </summary>
    internal static void MatchPoints(Dimension dimension,PointState[] points)
    {foreach(var point in points)Match(Same(DefinitionPoint(dimension,point.Role),point.Evaluated),"/defining_points/"+point.Role,Point(point.Evaluated),Point(DefinitionPoint(dimension,point.Role)));}
    /// <summary>
    /// Returns the Circle point opposite the retained quadrant. The quadrant must first lie on the
    /// circle within 1e-7. Example: center (1,1) with chord (4,1) gives (-2,1).
    /// </summary>
    static Point3d CircleOpposite(PointState chord,Transaction tr)
    {var circle=(Circle)tr.GetObject(chord.Source,OpenMode.ForRead);Need(Math.Abs(circle.Radius-chord.Evaluated.DistanceTo(circle.Center))<=1e-7,"The retained quadrant does not evaluate on its whole Circle.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     return circle.Center-(chord.Evaluated-circle.Center);
    }
    /// <summary>
    /// Circle-diameter invariant: the chord point equals the retained quadrant and the far chord
    /// point equals its antipode. Other snapshots return without checks.
    /// </summary>
    internal static void CheckCircleDiameter(Dimension dimension,Snapshot snapshot,Transaction tr)
    {if(!snapshot.CircleChordOnly)return;var d=(DiametricDimension)dimension;var chord=snapshot.Points.Single();
     Match(Same(d.ChordPoint,chord.Evaluated),"/circle_diameter/chord",Point(chord.Evaluated),Point(d.ChordPoint));
     var far=CircleOpposite(chord,tr);Match(Same(d.FarChordPoint,far),"/circle_diameter/opposite",Point(far),Point(d.FarChordPoint));}
    /// <summary>
    /// A diameter label may be moved with its definition only when it uses the default text
    /// position or DIMTMOVE is 2.
    /// </summary>
    static bool AllowsCircleLabelRefresh(DiametricDimension diameter)=>diameter.UsingDefaultTextPosition||diameter.Dimtmove==2;
    internal static object CircleLabelCondition(DiametricDimension diameter)
        =>new{default_text_position=diameter.UsingDefaultTextPosition,dimtmove=diameter.Dimtmove,refresh_allowed=AllowsCircleLabelRefresh(diameter),decision="existing diameter label positioning condition for set_curve_geometry; other dependencies are checked on write"};
    /// <summary>
    /// Throws UNSUPPORTED_DIMENSION_CONTENT when the label is placed manually, so definition points
    /// are never moved under a fixed label.
    /// </summary>
    static void RequireCircleDiameterMovement(DiametricDimension diameter,ObjectId source)
    {if(!AllowsCircleLabelRefresh(diameter))throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT","The associated diameter has a manually placed label. Updating its definition requires automatic positioning or an existing effective DIMTMOVE of 2.",details:new{dimension_handle=Id(diameter.ObjectId),source_handle=Id(source),default_text_position=false,dimtmove=diameter.Dimtmove,text_position=Point(diameter.TextPosition)});}
    /// <summary>
    /// Runs before a refresh. If the stored chord or far chord no longer matches the circle, the
    /// refresh will move the definition, so the label rule is enforced first.
    /// </summary>
    internal static void PreflightRefresh(Dimension dimension,Snapshot before,Transaction tr)
    {if(!before.CircleChordOnly)return;var diameter=(DiametricDimension)dimension;var old=before.Points.Single();
     if(!Same(diameter.ChordPoint,old.Evaluated)||!Same(diameter.FarChordPoint,CircleOpposite(old,tr)))RequireCircleDiameterMovement(diameter,old.Source);}
    /// <summary>
    /// Builds a whole-entity OsnapPointRef for a snap. For every mode except center it also stores
    /// the curve parameter at the point as NearPointParam. The caller owns and disposes the result,
    /// and it is disposed here if setup throws.
    /// </summary>
    static OsnapPointRef Reference(Entity source,ObjectSnapModes mode,Point3d point)
    {var reference=new OsnapPointRef();try{reference.IdPath=new FullSubentityPath([source.ObjectId],new SubentityId(SubentityType.Null,IntPtr.Zero));reference.OsnapType=mode;reference.Point=point;
     if(mode!=ObjectSnapModes.ModeCenter){Need(source is Teigha.DatabaseServices.Curve,"Selected ordinary snap requires its actual native Curve.");var parameter=((Teigha.DatabaseServices.Curve)source).GetParameterAtPoint(point);Need(double.IsFinite(parameter),"Native source parameter is non-finite.");reference.NearPointParam=parameter;}return reference;}catch{reference.Dispose();throw;}}
    /// <summary>
    /// Handle for diagnostics only. Any exception becomes null.
    /// </summary>
    internal static string SafeId(ObjectId id){try{return Id(id);}catch{return null;}}
    /// <summary>
    /// Diagnostic snapshot of a posted association that never throws: liveness, erased state,
    /// owner, binding state, mask, the dimension it names, and reverse link counts on the dimension
    /// and each live source. Failures return the exception type with the message cut to 512
    /// characters.
    /// </summary>
    internal static object ObservePosted(Dimension dimension,PointState[] points,ObjectId association,Transaction tr,string stage)
    {var handle=SafeId(association);
     int Links(DBObject value){using var reactors=value.GetPersistentReactorIds();int count=0;foreach(ObjectId id in reactors)if(id==association)count++;return count;}
     try{var live=!association.IsNull&&association.IsValid;var erased=live&&association.IsErased;var ghost=live&&association.IsEffectivelyErased;var absent=erased||ghost;object state=null;int? flags=null;string token=null,owner=null;
      if(live&&!absent){var o=tr.GetObject(association,OpenMode.ForRead);state=CadNativeDimAssocBinding434.Observe(o);owner=Id(o.OwnerId);using var raw=CadNativeDimAssocBinding434.TryBind(o);if(raw!=null){flags=(int)raw.Value.AssocFlag;token=Id(raw.Value.DimObjId);}}
      return new{stage,association=handle,live,absent,erased,ghost,owner,state,flags,dimension_token=token,dimension_reverse_count=Links(dimension),references=points.Select(point=>point.Source).Distinct().Select(id=>new{source_handle=Id(id),resident_active_client_count=Live(id)?Links(tr.GetObject(id,OpenMode.ForRead)):(int?)null}).ToArray()};}
     catch(Exception ex){return new{stage,association=handle,error=ex.GetType().Name,message=ex.Message.Length<=512?ex.Message:ex.Message[..512]};}
    }
    /// <summary>
    /// Creates a new DimAssoc for a dimension with no association. Steps: set a reference per
    /// point, Post it to the dimension, register it with the transaction, prove Ownership, complete
    /// reverse reactor links, require mask 3, then UpdateDimension and confirm that definition
    /// points equal the evaluated sources.
    /// </summary>
    internal static PostObservation434 Post(Dimension dimension,PointState[] points,Database db,Transaction tr,Action cancel)
    {var association=new DimAssoc();var refs=new List<OsnapPointRef>();bool registered=false,committedByApi=false;
     // Reports whether an object lists the new association once, and fails on duplicates instead
     // of accepting them.
     bool Linked(DBObject value){using var reactors=value.GetPersistentReactorIds();int count=0;foreach(ObjectId id in reactors){cancel();if(id==association.ObjectId)count++;}
      if(count>1)throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","A native dimension dependency supplied duplicate reverse reactor links.",details:new{association=Id(association.ObjectId),dimension=Id(dimension.ObjectId),dependency=Id(value.ObjectId),flags=(int)association.AssocFlag,count,stage="observe_native_reactor_membership"});
      return count==1;}
     (bool dimensionMissing,string[] sourcesMissing) Links(){var missing=new List<string>();foreach(var id in points.Select(point=>point.Source).Distinct()){cancel();if(!Linked(Source(id,dimension.OwnerId,db,tr,cancel)))missing.Add(Id(id));}return (!Linked(dimension),missing.ToArray());}
     int SourceLinks(DBObject source){using var reactors=source.GetPersistentReactorIds();int count=0;foreach(ObjectId id in reactors){cancel();if(id==association.ObjectId)count++;}return count;}
     // Each reference is rebuilt from the retained Pick and must still evaluate to the retained
     // Evaluated point before it is stored in its role slot.
     try{foreach(var point in points){cancel();var source=Source(point.Source,dimension.OwnerId,db,tr,cancel);var reference=Reference(source,point.Snap,point.Pick);refs.Add(reference);Match(Same(reference.EvalPoint(),point.Evaluated),"/prepared_source_point/"+point.Role,Point(point.Evaluated),Point(reference.EvalPoint()));association.SetPointRef(NativeRole(point.Role),reference);}
      // The flag is set before Post is called. From then on the finally block no longer disposes
      // the wrapper and only suppresses its finalizer.
      cancel();committedByApi=true;association.Post(dimension.ObjectId,ObjectId.Null,true);
      registered=Live(association.ObjectId)&&Local(association,db);
      // Registration is judged from the association's own ObjectId after Post, which must be live
      // and local.
      Need(registered,"Native Post did not expose this association's actual resident ObjectId; its by-value output argument is not assumed.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
      var posted=association.ObjectId;
      // Added to the transaction only after Post has given it a resident ObjectId.
      tr.AddNewlyCreatedDBObject(association,true);
      var ownedByDimension=Ownership(association,dimension,db,tr,cancel);
      var links=Links();
      var assocFlags=(int)association.AssocFlag;
      try
      {if(links.dimensionMissing){cancel();association.AddToDimensionReactor(true);}
       if(links.sourcesMissing.Length!=0)
       {var sources=points.Select(point=>point.Source).Distinct().ToArray();var reopened=new List<DBObject>();
        // Every source is opened for write before AddToPointRefReactor. Sources that were
        // read-only are remembered so their write interval can be closed afterwards.
        foreach(var id in sources){cancel();var wasWrite=((DBObject)Source(id,dimension.OwnerId,db,tr,cancel)).IsWriteEnabled;var source=tr.GetObject(id,OpenMode.ForWrite);Need(source.ObjectId==id&&Local(source,db)&&source.OwnerId==dimension.OwnerId&&source.IsWriteEnabled,"A verified native dimension source could not be opened for persistent-reactor registration.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");if(!wasWrite)reopened.Add(source);}
        cancel();association.AddToPointRefReactor();
        // Any source still unlinked after the native call gets the reactor directly. Each must end
        // with exactly one link.
        foreach(var id in sources){cancel();var source=tr.GetObject(id,OpenMode.ForWrite);var count=SourceLinks(source);if(count==0){cancel();source.AddPersistentReactor(association.ObjectId);count=SourceLinks(source);}
         if(count!=1)throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","A native dimension source did not retain exactly one reverse reactor link.",details:new{association=Id(association.ObjectId),dimension=Id(dimension.ObjectId),source=Id(id),flags=(int)association.AssocFlag,count,stage="public_source_reverse_link_completion"});}
        // Each reopened source must end read-enabled and not write-enabled.
        foreach(var source in reopened){cancel();source.DowngradeOpen();Need(source.IsReadEnabled&&!source.IsWriteEnabled,"Native source registration did not finish its write-open interval.");}
       }
       var mask=(int)association.AssocFlag;
       // For masks 0 to 2, role slots whose bit is still clear are set again from the prepared
       // references. refs has the same index order as points because both were filled in one loop.
       if(mask is >=0 and <=2)for(var index=0;index<points.Length;index++){var role=NativeRole(points[index].Role);if(((int)association.AssocFlag&(1<<(int)role))==0){cancel();association.SetPointRef(role,refs[index]);}}
       links=Links();
       assocFlags=(int)association.AssocFlag;
      }
      catch(Teigha.Runtime.Exception ex){throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","Native association reactor registration failed.",details:new{association=Id(association.ObjectId),dimension=Id(dimension.ObjectId),flags=assocFlags,dimension_reactor_missing=links.dimensionMissing,source_handles=links.sourcesMissing,error=ex.ErrorStatus.ToString(),stage="last_observation_before_native_registration_error"});}
      // Evaluated as (dimension link missing and not dimension-owned) or any source missing or
      // mask not 3. Any of these fails before UpdateDimension.
      if(links.dimensionMissing&&!ownedByDimension||links.sourcesMissing.Length!=0||assocFlags!=3)throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","Native point association did not retain both active references and their actual dimension/source links before update.",details:new{association=Id(association.ObjectId),dimension=Id(dimension.ObjectId),flags=assocFlags,expected_flags=3,dimension_reactor_missing=links.dimensionMissing,source_handles=links.sourcesMissing,stage="after_native_reactor_registration"});
      var observationBeforeUpdate=ObservePosted(dimension,points,posted,tr,"before_UpdateDimension");
      // After the native update, reverse links are completed and checked again with the full link
      // rule.
      cancel();association.UpdateDimension(true,false);cancel();CompleteNewSourceNotifications(association,dimension,points,tr,cancel);
      var observationAfterUpdate=ObservePosted(dimension,points,posted,tr,"after_UpdateDimension_before_PointRef_cleanup");
      MatchPoints(dimension,points);return new PostObservation434(posted,observationBeforeUpdate,observationAfterUpdate);}
     finally{foreach(var reference in refs)reference.Dispose();if(!registered){if(!committedByApi)association.Dispose();else GC.SuppressFinalize(association);}}
    }
    /// <summary>
    /// Asks the existing association to update the dimension. Returns true only when it then had to
    /// rewrite a circle diameter's chord and far chord itself.
    /// </summary>
    internal static bool Refresh(Dimension dimension,Snapshot before,Database db,Transaction tr,Action cancel)
    {Need(before.Active,"The dimension has no current supported active association.");using var assocBinding=CadNativeDimAssocBinding434.TryBind(tr.GetObject(before.Association,OpenMode.ForWrite));Need(assocBinding!=null,"The selected native association descriptor changed.");var assoc=assocBinding.Value;Ownership(assoc,dimension,db,tr,cancel);cancel();assoc.UpdateDimension(true,false);cancel();
     // Ordinary associations must match their retained points after the native update and never
     // report a rewrite.
     if(!before.CircleChordOnly){MatchPoints(dimension,before.Points);return false;}
     // The circle case is captured again, and the association and its single Circle source must be
     // unchanged.
     var after=Capture(dimension,db,tr,cancel);Need(after.CircleChordOnly&&after.Association==before.Association&&after.Points.Single().Source==before.Points.Single().Source,"The resident diameter or its native Circle reference changed during notification.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     var diameter=(DiametricDimension)dimension;var chord=after.Points.Single();var latestOpposite=CircleOpposite(chord,tr);
     // If the native update already placed both points on the quadrant and its antipode, nothing
     // more is written.
     if(Same(diameter.ChordPoint,chord.Evaluated)&&Same(diameter.FarChordPoint,latestOpposite))return false;
     VerifyConnections(Connections(diameter,after.Association,after.Points,tr,cancel),"before_diameter_definition_update");
     // Before editing, the diameter may depend only on this association or on organizational
     // reactors recognized by CadDrawingGroups431.
     using var reactors=diameter.GetPersistentReactorIds();Need(reactors.Cast<ObjectId>().All(id=>id==after.Association||CadDrawingGroups431.OrganizationalReactor(diameter,id,tr,cancel)),"Another persistent dependency controls this diameter.");
     var wasDefaultPosition=diameter.UsingDefaultTextPosition;
     var tmove=diameter.Dimtmove;
     RequireCircleDiameterMovement(diameter,chord.Source);
     var oldText=diameter.TextPosition;var oldRotation=diameter.TextRotation;
     // Both definition points are written, then the dimension block is recomputed and the graphics
     // are marked modified.
     diameter.ChordPoint=chord.Evaluated;diameter.FarChordPoint=latestOpposite;cancel();diameter.RecomputeDimensionBlock(true);diameter.RecordGraphicsModified(true);
     // Text placement must survive: default-position flag, DIMTMOVE and rotation unchanged, and a
     // manual position unmoved within 1e-7.
     Need(diameter.UsingDefaultTextPosition==wasDefaultPosition&&diameter.Dimtmove==tmove&&diameter.TextRotation==oldRotation&&(wasDefaultPosition||Same(diameter.TextPosition,oldText)),"The diameter update changed the retained text placement.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     // The rewrite must keep the same association, source and quadrant point, and must satisfy the
     // diameter invariant and link rule afterwards.
     var observed=Capture(diameter,db,tr,cancel);Need(observed.CircleChordOnly&&observed.Association==after.Association&&observed.Points.Single().Source==chord.Source&&Same(observed.Points.Single().Evaluated,chord.Evaluated),"The diameter definition update changed the native Circle binding.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     CheckCircleDiameter(diameter,observed,tr);VerifyConnections(Connections(diameter,observed.Association,observed.Points,tr,cancel),"after_diameter_definition_update");return true;}
    /// <summary>
    /// Checks before Retarget changes anything. Current links must be complete and the two
    /// requested points distinct. Each old source must list the association once and each new one
    /// zero times. Example: old {A,B} and requested {B,C} needs A=1, B=1, C=0, and A and C, whose
    /// links change, need an unlocked local layer.
    /// </summary>
    internal static void PreflightRetarget(Dimension dimension,Snapshot before,PointState[] requested,Transaction tr,Action cancel)
    {VerifyConnections(Connections(dimension,before.Association,before.Points,tr,cancel),"before_retarget");Need(!Same(requested[0].Evaluated,requested[1].Evaluated),"The requested measured points coincide.","DIMENSION_SOURCE_POINT_MISMATCH");
     var old=before.Points.Select(p=>p.Source).ToHashSet();var target=requested.Select(p=>p.Source).ToHashSet();
     foreach(var id in old.Union(target)){var source=Source(id,dimension.OwnerId,dimension.Database,tr,cancel);Need(ReverseCount(source,before.Association,cancel)==(old.Contains(id)?1:0),"A replacement source has an inconsistent prior notification link.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");if(old.Contains(id)!=target.Contains(id)){var layer=(LayerTableRecord)tr.GetObject(source.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsDependent,"A changed dimension notification link needs a local unlocked source layer.","LAYER_UNAVAILABLE");}}
     // If retargeting will move a circle diameter's definition, its label must allow movement.
     if(before.CircleChordOnly&&requested.Any(p=>!Same(DefinitionPoint(dimension,p.Role),p.Evaluated)))RequireCircleDiameterMovement((DiametricDimension)dimension,requested[0].Source);
     // If any definition point will move, no other persistent dependency apart from organizational
     // reactors may control the dimension.
     if(requested.Any(p=>!Same(DefinitionPoint(dimension,p.Role),p.Evaluated)))
     {using var reactors=dimension.GetPersistentReactorIds();Need(reactors.Cast<ObjectId>().All(id=>id==before.Association||CadDrawingGroups431.OrganizationalReactor(dimension,id,tr,cancel)),"Another persistent dependency controls the dimension definition.");}}
    /// <summary>
    /// After retargeting, each source that is no longer requested must have no reverse link to the
    /// association.
    /// </summary>
    internal static void VerifyReleasedSources(Snapshot before,PointState[] requested,Transaction tr,Action cancel)
    {foreach(var id in before.Points.Select(p=>p.Source).Except(requested.Select(p=>p.Source)))Need(ReverseCount(tr.GetObject(id,OpenMode.ForRead),before.Association,cancel)==0,"A retired source still notifies the selected dimension association.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}
    /// <summary>
    /// Moves an active association to new sources. Steps: replace only the roles whose source, snap
    /// or point changed, read each role back, unlink retired sources, link new ones, then update.
    /// Definition points that the native update did not move are written directly. The circle case
    /// delegates to Refresh and returns its result; otherwise the result is false.
    /// </summary>
    internal static bool Retarget(Dimension dimension,Snapshot before,PointState[] requested,Database db,Transaction tr,Action cancel)
    {using var bound=CadNativeDimAssocBinding434.TryBind(tr.GetObject(before.Association,OpenMode.ForWrite));Need(bound!=null,"The resident dimension association is unavailable.");var assoc=bound.Value;Ownership(assoc,dimension,db,tr,cancel);
     // Text placement is saved so that the final check can prove retargeting left it alone.
     var default00=dimension.UsingDefaultTextPosition;var oldDefaultText=dimension.TextPosition;var oldTextRotation=dimension.TextRotation;
     foreach(var prior in before.Points){var target=requested.Single(p=>p.Role==prior.Role);if(prior.Source!=target.Source||prior.Snap!=target.Snap||!Same(prior.Evaluated,target.Evaluated)){using var reference=Reference(Source(target.Source,dimension.OwnerId,db,tr,cancel),target.Snap,target.Pick);assoc.SetPointRef(NativeRole(prior.Role),reference);}}
     // Every role must now hold an exact whole-entity OsnapPointRef to its requested source with
     // the requested snap and evaluated point.
     foreach(var prior in before.Points){var target=requested.Single(p=>p.Role==prior.Role);using var reference=assoc.PointRef(NativeRole(prior.Role));Need(reference!=null&&reference.GetType()==typeof(OsnapPointRef)&&reference.IdPath.GetObjectIds().SequenceEqual([target.Source])&&reference.IdPath.SubentId.Type==SubentityType.Null&&reference.IdPath.SubentId.IndexPtr==IntPtr.Zero&&reference.OsnapType==target.Snap&&Same(reference.EvalPoint(),target.Evaluated),"The resident defining role did not retain its requested whole-entity reference before source notification changes.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}
     // Retired sources drop their single reverse link, being upgraded to write and downgraded back
     // if they were read-only. A duplicate link fails.
     foreach(var id in before.Points.Select(p=>p.Source).Except(requested.Select(p=>p.Source))){var source=Source(id,dimension.OwnerId,db,tr,cancel);var count=ReverseCount(source,before.Association,cancel);Need(count<=1,"A retired source has duplicate dimension notification links.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");if(count!=0){var wasWrite=((DBObject)source).IsWriteEnabled;var mutableSource=tr.GetObject(id,OpenMode.ForWrite);mutableSource.RemovePersistentReactor(before.Association);if(!wasWrite)mutableSource.DowngradeOpen();}}
     CompleteNewSourceNotifications(assoc,dimension,requested,tr,cancel);VerifyReleasedSources(before,requested,tr,cancel);
     if(before.CircleChordOnly)
     {var current=Capture(dimension,db,tr,cancel);Need(current.Association==before.Association&&current.CircleChordOnly,"Retargeting changed the retained circle diameter association.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
      return Refresh(dimension,current,db,tr,cancel);
     }
     assoc.UpdateDimension(true,false);
     // The update must match the requested bindings (checked by
     // CadDimensionAssociationWriter385.VerifyBound) and keep the same association and mask.
     var updated=Capture(dimension,db,tr,cancel);CadDimensionAssociationWriter385.VerifyBound(requested,updated);Need(updated.Association==before.Association&&updated.Flags==before.Flags,"Updating the replacement references changed the association identity or active role mask.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     // Roles whose stored definition point still differs from the evaluated source point after the
     // native update are written explicitly below.
     var measuredPoints=updated.Points.Where(p=>!Same(DefinitionPoint(dimension,p.Role),p.Evaluated)).ToArray();
     foreach(var point in measuredPoints){cancel();if(dimension is AlignedDimension a){if(point.Role=="xline1")a.XLine1Point=point.Evaluated;else if(point.Role=="xline2")a.XLine2Point=point.Evaluated;else throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","The active dimension has an unsupported measured role.");}else if(dimension is RotatedDimension r){if(point.Role=="xline1")r.XLine1Point=point.Evaluated;else if(point.Role=="xline2")r.XLine2Point=point.Evaluated;else throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","The active dimension has an unsupported measured role.");}else if(dimension is RadialDimension rd){if(point.Role=="center")rd.Center=point.Evaluated;else if(point.Role=="chord")rd.ChordPoint=point.Evaluated;else throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","The active dimension has an unsupported measured role.");}else if(dimension is DiametricDimension diameter){if(point.Role=="chord")diameter.ChordPoint=point.Evaluated;else if(point.Role=="far_chord")diameter.FarChordPoint=point.Evaluated;else throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","The active dimension has an unsupported measured role.");}else throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION","The active dimension has an unsupported measured role.");}
     // Recomputes the dimension block only when a point was written.
     if(measuredPoints.Length>0){dimension.RecomputeDimensionBlock(true);dimension.RecordGraphicsModified(true);}
     Need(default00==dimension.UsingDefaultTextPosition&&oldTextRotation==dimension.TextRotation&&(default00||Same(oldDefaultText,dimension.TextPosition)),"Retargeting changed the dimension's manual text placement or rotation.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     MatchPoints(dimension,requested);return false;}
    /// <summary>
    /// Finishes a freshly posted association once the dimension is no longer write-open. Mask 3
    /// only needs source links. Mask 1 on a diameter is checked as the circle case. Masks 0 to 2
    /// get their clear role slots set from the requested points, followed by an update and link
    /// completion. Any other mask fails.
    /// </summary>
    internal static void FinishNewAttachment(Dimension dimension,ObjectId posted,PointState[] points,Database db,Transaction tr,Action cancel)
    {if(dimension.IsWriteEnabled)dimension.DowngradeOpen();using var bound=CadNativeDimAssocBinding434.TryBind(tr.GetObject(posted,OpenMode.ForWrite));Need(bound!=null&&((DBObject)bound.Value).ObjectId==posted&&bound.Value.DimObjId==dimension.ObjectId,"The newly posted DimAssoc changed during dimension close notification.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");var assoc=bound.Value;Ownership(assoc,dimension,db,tr,cancel);
     int mask=(int)assoc.AssocFlag;
     if(mask==3){CompleteNewSourceNotifications(assoc,dimension,points,tr,cancel);return;}
     if(mask==1&&dimension.GetType()==typeof(DiametricDimension)){var retained=Capture(dimension,db,tr,cancel);Need(retained.Association==posted&&retained.CircleChordOnly&&points.All(p=>p.Source==retained.Points[0].Source&&p.Snap==ObjectSnapModes.ModeQuad),"The resident diameter lost the requested whole-Circle source.");MatchPoints(dimension,points);CheckCircleDiameter(dimension,retained,tr);CompleteNewSourceNotifications(assoc,dimension,retained.Points,tr,cancel);return;}
     Need(mask is >=0 and <=2,"Additional native defining roles need their own association adapter.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     // Each rebuilt reference must evaluate to its retained point before it is stored.
     foreach(var point in points){var role=NativeRole(point.Role);if(((int)assoc.AssocFlag&(1<<(int)role))==0){using var reference=Reference(Source(point.Source,dimension.OwnerId,db,tr,cancel),point.Snap,point.Pick);Match(Same(reference.EvalPoint(),point.Evaluated),"/post_notification/"+point.Role,Point(point.Evaluated),Point(reference.EvalPoint()));assoc.SetPointRef(role,reference);}}
     cancel();assoc.UpdateDimension(true,false);cancel();CompleteNewSourceNotifications(assoc,dimension,points,tr,cancel);
    }
    /// <summary>
    /// Removes associativity from the current active association after confirming its Ownership.
    /// </summary>
    internal static void Detach(Dimension dimension,Snapshot before,Database db,Transaction tr,Action cancel)
    {Need(before.Active,"The dimension has no current supported active association.");using var bound=CadNativeDimAssocBinding434.TryBind(tr.GetObject(before.Association,OpenMode.ForWrite));Need(bound!=null,"The selected native association descriptor changed.");var assoc=bound.Value;Ownership(assoc,dimension,db,tr,cancel);cancel();assoc.RemoveAssociativity(true);cancel();}
    /// <summary>
    /// Compares owned-metadata JSON before and after a native change. New records are allowed only
    /// when they belong to the selected association's structure. Records may vanish only if they
    /// were previous empty association containers. Root fields must match apart from a new or
    /// removed extension container and added manager reactors. Any other difference throws.
    /// </summary>
    internal static void Retained(JsonElement before,JsonElement after,ObjectId selected,Transaction tr,Database db,Action cancel,string[] previousContainers=null)
    {var beforeRecords=before.GetProperty("records").EnumerateArray().ToDictionary(record=>record.GetProperty("common").GetProperty("handle").GetString(),StringComparer.Ordinal);
     var afterRecords=after.GetProperty("records").EnumerateArray().ToDictionary(record=>record.GetProperty("common").GetProperty("handle").GetString(),StringComparer.Ordinal);
     // An empty dictionary with no XData, no extension and no reactor other than its owner. Only
     // such containers may disappear.
     bool PlainContainer(JsonElement item){var container=item.GetProperty("common");if(item.TryGetProperty("entries",out var entries)&&entries.GetArrayLength()==0&&container.GetProperty("xdata").ValueKind==JsonValueKind.Null&&container.GetProperty("extension").ValueKind==JsonValueKind.Null)return container.GetProperty("reactors").EnumerateArray().All(link=>link.GetRawText()==container.GetProperty("owner").GetRawText());return false;}
     var appearedContainers=afterRecords.Keys.Except(beforeRecords.Keys).ToHashSet();
     var enclosingDictionaries=new HashSet<string>(StringComparer.Ordinal);
     var selectedNative=false;
     if(!selected.IsNull&&Live(selected))
     {var selectedObject=tr.GetObject(selected,OpenMode.ForRead);using var selectedBinding=CadNativeDimAssocBinding434.TryBind(selectedObject);selectedNative=selectedBinding!=null&&Local(selectedObject,db);
      // Handles of the dictionaries enclosing the selected association, with cycles refused.
      var owner=selectedObject.OwnerId;while(Live(owner)&&tr.GetObject(owner,OpenMode.ForRead) is DBDictionary ownerDictionary){cancel();Need(enclosingDictionaries.Add(Id(owner)),"Native association dictionary ownership is cyclic.");owner=ownerDictionary.OwnerId;}}
     // Newly appeared AssocManager records qualify only when the selected association is a local
     // native DimAssoc and the record carries the observation written by Metadata.
     var managers=appearedContainers.Where(handle=>selectedNative&&afterRecords[handle].TryGetProperty("assoc_manager_observation",out var observation)&&observation.GetProperty("adapter").GetString()=="resident_dimassoc_manager_anchor431"&&observation.GetProperty("private_state_complete").ValueKind==JsonValueKind.False&&afterRecords[handle].GetProperty("common").GetProperty("runtime_type").GetString()==typeof(AssocManager).FullName).ToHashSet(StringComparer.Ordinal);
     bool PlainCommon(JsonElement item){var c=item.GetProperty("common");return c.GetProperty("xdata").ValueKind==JsonValueKind.Null&&c.GetProperty("extension").ValueKind==JsonValueKind.Null&&c.GetProperty("reactors").EnumerateArray().All(link=>link.GetRawText()==c.GetProperty("owner").GetRawText());}
     var admitted=new HashSet<string>(managers,StringComparer.Ordinal);
     bool later;
     // Admits appeared records until nothing changes. A record is admitted if its owner is
     // admitted, or if it is a plain dictionary whose entries are all owned by it and already
     // admitted and which either encloses the association or is non-empty. Example: manager M
     // admitted first, then a new dictionary D holding only M.
     do{later=false;foreach(var handle in appearedContainers.Except(admitted).ToArray()){cancel();var item=afterRecords[handle];var commonOwner=item.GetProperty("common").GetProperty("owner").GetString();var owned=commonOwner!=null&&admitted.Contains(commonOwner);var simpleManager=item.TryGetProperty("entries",out var entries)&&PlainCommon(item)&&entries.EnumerateArray().All(entry=>entry.GetProperty("owned").ValueKind==JsonValueKind.True&&entry.GetProperty("owner").GetString()==handle&&admitted.Contains(entry.GetProperty("handle").GetString()))&&(enclosingDictionaries.Contains(handle)||entries.GetArrayLength()!=0);
      if(owned||simpleManager){admitted.Add(handle);later=true;}}}while(later);
     var withoutContainers=new HashSet<string>(StringComparer.Ordinal);
     foreach(var entry in beforeRecords)
     {cancel();if(!afterRecords.TryGetValue(entry.Key,out var found)&&previousContainers!=null&&previousContainers.Contains(entry.Key)&&PlainContainer(entry.Value)){withoutContainers.Add(entry.Key);continue;}Match(afterRecords.ContainsKey(entry.Key)&&entry.Value.GetRawText()==found.GetRawText()||afterRecords.ContainsKey(entry.Key)&&entry.Value.TryGetProperty("entries",out var previousEntries)&&found.TryGetProperty("entries",out var foundEntries)&&entry.Value.EnumerateObject().All(field=>field.Name=="entries"||found.TryGetProperty(field.Name,out var foundField)&&field.Value.GetRawText()==foundField.GetRawText())&&entry.Value.EnumerateObject().Count()==found.EnumerateObject().Count()&&foundEntries.EnumerateArray().Where(entryItem=>!admitted.Contains(entryItem.GetProperty("handle").GetString())).Select(entryItem=>entryItem.GetRawText()).SequenceEqual(previousEntries.EnumerateArray().Select(entryItem=>entryItem.GetRawText()))&&foundEntries.EnumerateArray().Where(entryItem=>admitted.Contains(entryItem.GetProperty("handle").GetString())).All(entryItem=>entryItem.GetProperty("owned").ValueKind==JsonValueKind.True&&entryItem.GetProperty("owner").GetString()==entry.Key&&afterRecords[entryItem.GetProperty("handle").GetString()].GetProperty("common").GetProperty("owner").GetString()==entry.Key),"/retained_owned_records/"+entry.Key,entry.Value,afterRecords.ContainsKey(entry.Key)?(object)found:null);}
     // Every new record must have been admitted above.
     foreach(var handle in appearedContainers){cancel();Need(admitted.Contains(handle),"Native association introduced unrelated/unproved owned metadata.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}
     var beforeRoot=before.GetProperty("root");var afterRoot=after.GetProperty("root");
     foreach(var field in beforeRoot.EnumerateObject()){cancel();var value=afterRoot.GetProperty(field.Name);if(field.Name=="extension"&&field.Value.ValueKind==JsonValueKind.Null&&value.ValueKind==JsonValueKind.String&&appearedContainers.Contains(value.GetString()))continue;
      if(field.Name=="extension"&&value.ValueKind==JsonValueKind.Null&&field.Value.ValueKind==JsonValueKind.String&&withoutContainers.Contains(field.Value.GetString()))continue;
      // The reactor lists must be equal once handles of admitted managers are removed from the
      // after list.
      if(field.Name=="reactors"&&field.Value.EnumerateArray().Select(link=>link.GetRawText()).SequenceEqual(value.EnumerateArray().Where(link=>!managers.Contains(link.GetString())).Select(link=>link.GetRawText())))continue;
      Match(field.Value.GetRawText()==value.GetRawText(),"/retained_root/"+field.Name,field.Value,value);}
    }
    /// <summary>
    /// Sources must keep the same handle set and identical geometry and appearance JSON. Each
    /// source's owned metadata is compared with Retained.
    /// </summary>
    internal static void VerifySources(JsonElement before,JsonElement after,ObjectId selected,Transaction tr,Database db,Action cancel)
    {var b=before.EnumerateArray().ToDictionary(item=>item.GetProperty("handle").GetString(),StringComparer.Ordinal);var a=after.EnumerateArray().ToDictionary(item=>item.GetProperty("handle").GetString(),StringComparer.Ordinal);Match(b.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(a.Keys),"/retained_source_ids",b.Keys,a.Keys);
     foreach(var entry in b){cancel();var found=a[entry.Key];foreach(var field in entry.Value.EnumerateObject())if(field.Name!="metadata")Match(field.Value.GetRawText()==found.GetProperty(field.Name).GetRawText(),"/retained_sources/"+entry.Key+"/"+field.Name,field.Value,found.GetProperty(field.Name));
      Retained(entry.Value.GetProperty("metadata"),found.GetProperty("metadata"),selected,tr,db,cancel);}}
    internal static JsonElement SourcesFor(Dimension dimension,PointState[] points,ObjectId association,Database db,Transaction tr,Action cancel)=>SourceData(points,dimension.OwnerId,association,db,tr,cancel);
    internal static JsonElement MetadataFor(Dimension dimension,ObjectId association,Database db,Transaction tr,Action cancel)=>Metadata(dimension,association,db,tr,cancel);
    /// <summary>
    /// Every top-level dimension field must be unchanged. When updating, the definition object may
    /// differ only in the two role points and dimline_point. Example: a radial exempts center and
    /// chord_point.
    /// </summary>
    internal static void VerifyDefinition(Snapshot before,Snapshot after,bool updating)
    {foreach(var property in before.Dimension.EnumerateObject())if(!updating||property.Name!="definition")Match(property.Value.GetRawText()==after.Dimension.GetProperty(property.Name).GetRawText(),"/dimension/"+property.Name,property.Value,after.Dimension.GetProperty(property.Name));
     if(updating){var roles=Roles(before.Kind);string a=roles.Item1=="center"?"center":roles.Item1=="chord"?"chord_point":"xline1_point",b=roles.Item2=="chord"?"chord_point":roles.Item2=="far_chord"?"far_chord_point":"xline2_point";foreach(var field in before.Dimension.GetProperty("definition").EnumerateObject())if(field.Name!=a&&field.Name!=b&&field.Name!="dimline_point")Need(field.Value.GetRawText()==after.Dimension.GetProperty("definition").GetProperty(field.Name).GetRawText(),"Native update changed an unrequested dimension definition field.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}}
    /// <summary>
    /// Finds dimensions whose association lists this source among its persistent reactors,
    /// capturing each dimension once. The association must be the dimension's current one. Mask 0
    /// is skipped, and an active association must reference this source. When circle geometry is
    /// changing, circle-diameter labels must allow movement.
    /// </summary>
    internal static Follower434[] Followers(Entity source,Database db,Transaction tr,Action cancel,bool circleGeometryChanges=false)
    {var observed=new Dictionary<ObjectId,Snapshot>();using var reactors=source.GetPersistentReactorIds();foreach(ObjectId reactor in reactors){cancel();Need(Live(reactor),"A source persistent dependency is unavailable.");using var raw=CadNativeDimAssocBinding434.TryBind(tr.GetObject(reactor,OpenMode.ForRead));if(raw==null)continue;var association=raw.Value;Need(Live(association.DimObjId),"A dependent native dimension is unavailable.");
      // The dimension must be local and in the same space as the source.
      var owner=tr.GetObject(association.DimObjId,OpenMode.ForRead) as Dimension;Need(owner!=null&&owner.OwnerId==source.OwnerId&&Local(owner,db),"Native dimension dependency has a foreign source/space ownership path.");var snapshot=Capture(owner,db,tr,cancel);
      Need(snapshot.Association==reactor,"The source reactor does not identify this dimension's current supported native association.");
      if(snapshot.Flags==0)continue;Need(snapshot.Active&&snapshot.Points.Any(point=>point.Source==source.ObjectId),"The source reactor is not this dimension's complete current supported source binding.");
      if(circleGeometryChanges&&snapshot.CircleChordOnly)RequireCircleDiameterMovement((DiametricDimension)owner,source.ObjectId);
      observed.TryAdd(owner.ObjectId,snapshot);}
     return observed.Select(item=>new Follower434(item.Key,item.Value)).ToArray();}
    /// <summary>
    /// Runs the follower checks without keeping the result, to fail before a source edit.
    /// </summary>
    internal static void PreflightFollowers(Entity source,Database db,Transaction tr,Action cancel,bool circleGeometryChanges=false){_=Followers(source,db,tr,cancel,circleGeometryChanges);}
    /// <summary>
    /// After a source has been edited while write-open, each follower is refreshed and then
    /// verified against its earlier snapshot: same association and flags, same roles, sources and
    /// snaps and evaluated points, unchanged definition apart from role points, unchanged owned
    /// metadata and sources. Returns false when nothing follows the source.
    /// </summary>
    internal static bool RefreshFollowers(Entity source,Database db,Transaction tr,Action cancel,Action<string> notice = null)
    {var followers=Followers(source,db,tr,cancel);if(followers.Length==0)return false;Need(source.IsWriteEnabled,"A modified associative source must have its actual write-open state before native notification.");
     // The source is downgraded to read before refreshing followers, and must then be read-only.
     try{cancel();source.DowngradeOpen();cancel();Need(source.IsReadEnabled&&!source.IsWriteEnabled,"Native source notification did not leave read access.");
      foreach(var follower in followers){cancel();var owner=(Dimension)tr.GetObject(follower.Dimension,OpenMode.ForWrite);var before=follower.Before;if(Refresh(owner,before,db,tr,cancel)&&notice!=null)notice(CircleDefinitionUpdate);var after=Capture(owner,db,tr,cancel);MatchPoints(owner,after.Points);Need(before.Association==after.Association&&before.AssociationData.GetProperty("flags").GetRawText()==after.AssociationData.GetProperty("flags").GetRawText(),"Native source update replaced the retained association identity/flags.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");foreach(var point in before.Points){var found=after.Points.SingleOrDefault(value=>value.Role==point.Role);Need(found!=null&&found.Source==point.Source&&found.Snap==point.Snap&&Same(found.Evaluated,point.Evaluated),"Native source update changed the retained point role/source/snap or measured source point.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}
        VerifyDefinition(before,after,updating:true);Retained(before.Metadata,after.Metadata,after.Association,tr,db,cancel,before.Containers);VerifySources(before.Sources,after.Sources,after.Association,tr,db,cancel);}
      return true;}
     finally{if(!source.IsDisposed&&!source.IsWriteEnabled)source.UpgradeOpen();}}
    /// <summary>
    /// Re-aims retained endpoint references on legacy Polyline2d sources after contour editing.
    /// Roles with a new pickup point get that point and the curve parameter at it, then the
    /// dimension is updated and checked. Requires mask 3 and an unchanged association, kind and
    /// role sources.
    /// </summary>
    internal static void RefreshRetainedLegacyEndpoints(Dimension dimension,Snapshot original,IReadOnlyDictionary<string,Point3d> endpointPoints,Database db,Transaction tr,Action cancel)
    {Need(original.Flags==3&&Live(original.Association),"The retained legacy follower must have its active ordinary native association.");
     var before=Capture(dimension,db,tr,cancel);Need(before.Association==original.Association&&before.Flags==original.Flags&&before.Kind==original.Kind,"Contour editing replaced the retained dimension association identity/kind/flags.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     using var bound=CadNativeDimAssocBinding434.TryBind(tr.GetObject(original.Association,OpenMode.ForWrite));Need(bound!=null,"The selected native association descriptor changed.");
     var assoc=bound.Value;Ownership(assoc,dimension,db,tr,cancel);
     // Only start or end snaps on a Polyline2d may receive an explicit pickup point.
     foreach(var point in original.Points){cancel();var current=before.Points.SingleOrDefault(value=>value.Role==point.Role);Need(current!=null&&current.Source==point.Source&&current.Snap==point.Snap,"Contour editing changed a retained dimension source path or snap role.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");if(endpointPoints.TryGetValue(point.Role,out var pickup)){Need(point.Snap is ObjectSnapModes.ModeEnd or ObjectSnapModes.ModeStart&&tr.GetObject(point.Source,OpenMode.ForRead) is Polyline2d,"Explicit retained pickup adjustment applies to whole legacy source endpoints only.");
      // The existing reference is edited in place and stored again. It must then evaluate exactly
      // to the pickup point.
      using var reference=assoc.PointRef(NativeRole(point.Role));Need(reference!=null&&reference.GetType()==typeof(OsnapPointRef),"The retained native endpoint point reference is unavailable.");reference.Point=pickup;reference.NearPointParam=((Teigha.DatabaseServices.Curve)tr.GetObject(point.Source,OpenMode.ForRead)).GetParameterAtPoint(pickup);assoc.SetPointRef(NativeRole(point.Role),reference);Need(Same(reference.EvalPoint(),pickup),"Native endpoint pickup did not resolve to the requested surviving Vertex2d endpoint.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}}
     // Captured after the references change but before UpdateDimension, so the source comparison
     // below checks only what the update itself did.
     var probe=Capture(dimension,db,tr,cancel);
     cancel();assoc.UpdateDimension(true,false);cancel();var after=Capture(dimension,db,tr,cancel);MatchPoints(dimension,after.Points);Need(after.Association==original.Association&&after.Flags==original.Flags,"Native refresh changed the retained dimension association identity/flags.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
     // Each role must keep its source and snap, and a role given a pickup point must now evaluate
     // there.
     foreach(var point in original.Points){var found=after.Points.Single(value=>value.Role==point.Role);Need(found.Source==point.Source&&found.Snap==point.Snap&&(!endpointPoints.TryGetValue(point.Role,out var pickup)||Same(found.Evaluated,pickup)),"Native refresh changed the retained role/source/snap or missed the requested endpoint.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}
     VerifyDefinition(original,after,updating:true);Retained(original.Metadata,after.Metadata,after.Association,tr,db,cancel,original.Containers);VerifySources(probe.Sources,after.Sources,after.Association,tr,db,cancel);
    }

    /// <summary>
    /// A dependent dimension and its snapshot taken before its source changes.
    /// </summary>
    internal sealed record Follower434(ObjectId Dimension,Snapshot Before);
}

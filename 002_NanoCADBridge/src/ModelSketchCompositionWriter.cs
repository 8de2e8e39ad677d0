/*
 * Applies requested WCS geometry changes to the retained Line/Arc source entities that a body's
 * sketches project, rebuilds the native body, and proves that nothing outside the requested change
 * moved. Handles decides whether an edit takes this route. Resolve runs every precondition inside
 * a read transaction and returns a Binding holding the body, per-sketch storage targets, desired
 * geometry and before-snapshots. Execute calls Resolve, opens an undo point, writes the source
 * geometry, rebuilds, and runs Verify twice: once before the undo point stops and once after,
 * taking the final handle and volume from the second. Errors after the first write report an
 * unknown outcome rather than not started.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.Geometry;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Exception = System.Exception;

namespace NanoCADBridge;

/// Tightly bound affected-source + downstream body rebuild, with bounded undo.
internal static class ModelSketchCompositionWriter
{
 /// <summary>
 /// Gives the string form that edit arguments and reported element ids are matched against, so
 /// native ids and request ids can be compared.
 /// </summary>
 static string Key(McObjectId id)=> id.ToString();
 /// <summary>
 /// Guard used for every precondition: a false condition throws DomainException with the given
 /// code, which Execute reports as the error code; the attribute lets the compiler treat ok as true
 /// after a return.
 /// </summary>
 static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,string code,string message){ if(!ok)throw new DomainException(code,message); }
 /// <summary>
 /// Collects live model-space entities other than the body's representation. Resolve stores this
 /// set and Verify requires the post-rebuild set to be equal, so the rebuild may replace the body's
 /// own entity but may not add, erase or swap any other top-level entity.
 /// </summary>
 static HashSet<ObjectId> UnrelatedInventory(DocumentState state,Transaction tx,ObjectId representation)
 {var ms=(BlockTableRecord)tx.GetObject(((BlockTable)tx.GetObject(state.Document.Database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace],OpenMode.ForRead);return ms.Cast<ObjectId>().Where(id=>id!=representation&&!id.IsErased&&!id.IsEffectivelyErased).ToHashSet();}
 /// <summary>
 /// Routing test with no writes: returns true only when every operation is a sketch edit and the
 /// first handle names a 3D solid whose part contents include something beyond simple per-profile
 /// extrusion.
 /// </summary>
 internal static bool Handles(ModifyArguments args,DocumentState state,Transaction tx,Action cancel=null)
 {
  // An empty operation list or any non-sketch operation makes this route decline.
  if(args.Operations.Length==0||!args.Operations.All(e=>e is ModelSketchEdit))return false;
  var doc=McDocument.ActiveDocument;
  if(doc==null)return false;
  var first=(ModelSketchEdit)args.Operations[0];
  // Only the first operation's first handle is inspected here; Resolve later requires all edits to
  // name the same body.
  var body=tx.GetObject(CadStructureWriter.Find(state.Document.Database,first.Handles[0]),OpenMode.ForRead);
  if(body is not Solid3d)return false;
  // A null contents list, from a missing multicad solid or missing contents, declines the route;
  // the budget check runs only when a list exists.
  var ids=McObjectId.FromHandle(body.Handle.Value,doc.ID).GetObjectOfType<Mc3dSolid>()?.GetPartContents(false);
  if(ids!=null)ModelInventoryBudget.Ids(ids,cancel);
  if(ids==null)return false;
  // The route is claimed when the history holds a revolve, path extrusion, loft, hole, thread,
  // circular pattern, mirror or work element; when profiles and extrudes differ in count, e.g. two
  // profiles with one extrude; or when any extrude is not one-sided forward with zero taper, zero
  // second distance and zero second taper. Each predicate calls cancel per item.
  return ids.Any(id=>{cancel?.Invoke();return id.GetObjectOfType<RevolveFeature>()!=null||id.GetObjectOfType<ExtrudeAlongPathFeature>()!=null||id.GetObjectOfType<LoftFeature>()!=null||id.GetObjectOfType<HoleFeature>()!=null||id.GetObjectOfType<ThreadFeature>()!=null||id.GetObjectOfType<CircularPatternFeature>()!=null||id.GetObjectOfType<MirrorFeature>()!=null||id.GetObjectOfType<WorkPlane>()!=null||id.GetObjectOfType<WorkPoint>()!=null||id.GetObjectOfType<WorkAxis>()!=null;})
   ||ids.Count(id=>{cancel?.Invoke();return id.GetObjectOfType<SketchProfile>()!=null;})!=ids.Count(id=>{cancel?.Invoke();return id.GetObjectOfType<ExtrudeFeature>()!=null;})
   ||ids.Any(id=>{cancel?.Invoke();var f=id.GetObjectOfType<ExtrudeFeature>();return f!=null&&(f.Extent!=ExtrudeParamExtType.epetForward||!DrawingProfileGeometry.Near(f.Angle,0)||!DrawingProfileGeometry.Near(f.Distance2,0)||!DrawingProfileGeometry.Near(f.Angle2,0));});
 }
 /// <summary>
 /// Allow-list of history item types Resolve accepts as they are; any other item must be an
 /// external or native path source, or the edit is refused.
 /// </summary>
 static bool Supported(McObjectId id)=>id.GetObjectOfType<Mc3dSolid>()!=null||id.GetObjectOfType<PlanarSketch>()!=null||id.GetObjectOfType<SketchProfile>()!=null||id.GetObjectOfType<ProjectionSketchEnt>()!=null||id.GetObjectOfType<ExtrudeFeature>()!=null||id.GetObjectOfType<RevolveFeature>()!=null||id.GetObjectOfType<ExtrudeAlongPathFeature>()!=null||id.GetObjectOfType<LoftFeature>()!=null||id.GetObjectOfType<HoleFeature>()!=null||id.GetObjectOfType<ThreadFeature>()!=null||id.GetObjectOfType<ThicknessFeature>()!=null||id.GetObjectOfType<RectangularPatternFeature>()!=null||id.GetObjectOfType<CircularPatternFeature>()!=null||id.GetObjectOfType<MirrorFeature>()!=null||id.GetObjectOfType<FilletFeature>()!=null||id.GetObjectOfType<ChamferFeature>()!=null||ModelPlacementHistory.IsPlacement(id)||id.GetObjectOfType<WorkPlane>()!=null||id.GetObjectOfType<WorkPoint>()!=null||id.GetObjectOfType<WorkAxis>()!=null||id.GetObjectOfType<DrawingView>()!=null;
 /// <summary>
 /// Converts stored source geometry into the JSON form the sketch reader reports, so Resolve can
 /// compare it with the expected geometry; each line or arc wrapper is disposed after reading.
 /// </summary>
 static JsonElement Read(EntityGeometry geometry)
 {
  if(geometry.GeometryType==EntityGeometryType.kLineGeometry){using var line=geometry.LineSeg;return Wire.Element(SketchGeometryReader.Line(line));}
  if(geometry.GeometryType==EntityGeometryType.kArcGeometry){using var arc=geometry.CircArc;return Wire.Element(SketchGeometryReader.Arc(arc));}
  // Any other stored curve type makes the source uneditable on this route.
  throw new DomainException("OUT_OF_SCOPE","Only exact retained Line/Arc source storage is editable.");
 }
 /// <summary>
 /// Builds native geometry from a requested element: kind "line" gives a segment from start to end,
 /// and any other kind is read as a circular arc from center, normal, reference direction, radius
 /// and angles. Contour has already refused kinds other than line and circular_arc before Execute
 /// calls this.
 /// </summary>
 static EntityGeometry Create(JsonElement g)
 {Point3d P(string k){var a=g.GetProperty(k);return new Point3d(a[0].GetDouble(),a[1].GetDouble(),a[2].GetDouble());}Vector3d V(string k){var a=g.GetProperty(k);return new Vector3d(a[0].GetDouble(),a[1].GetDouble(),a[2].GetDouble());}return g.GetProperty("kind").GetString()=="line"?new LineSeg3d(P("start"),P("end")):new CircArc3d(P("center"),V("normal"),V("reference_direction"),g.GetProperty("radius").GetDouble(),g.GetProperty("start_angle").GetDouble(),g.GetProperty("end_angle").GetDouble());}
 // Closed validation is delegated to structural contour/complex construction.
 static void Contour(JsonElement geometry,Action cancel)
 {
  // P reads a three-number JSON array as a point; Dot is the 3D dot product.
  Point3 P(JsonElement p)=>new Point3(p[0].GetDouble(),p[1].GetDouble(),p[2].GetDouble());double Dot(Point3 a,Point3 k)=>a.X*k.X+a.Y*k.Y+a.Z*k.Z;
  Need(geometry.GetProperty("geometry_details_complete").GetBoolean(),"OUT_OF_SCOPE","Contour geometry must be complete.");
  // The frame's x and y steps are the sketch axes in WCS; every element point is measured from
  // origin_wcs.
  var fr=geometry.GetProperty("frame");var origin=P(fr.GetProperty("origin_wcs"));var x=P(fr.GetProperty("x_step_wcs"));var y=P(fr.GetProperty("y_step_wcs"));
  // Unit length and near-zero dot product are required so that Dot(d,x) and Dot(d,y) give true
  // in-plane coordinates.
  Need(DrawingProfileGeometry.Near(Dot(x,x),1)&&DrawingProfileGeometry.Near(Dot(y,y),1)&&Math.Abs(Dot(x,y))<1e-9,"OUT_OF_SCOPE","Contour analysis requires the reported perpendicular unit sketch basis.");
  // n is the cross product x × y, the sketch normal. Local projects a WCS point onto the frame:
  // with origin (0,0,0), x=(1,0,0), y=(0,1,0), the point (3,4,0) maps to (3,4), while (3,4,0.5)
  // has Dot(d,n)=0.5 and is refused as off-plane.
  var n=new Point3(x.Y*y.Z-x.Z*y.Y,x.Z*y.X-x.X*y.Z,x.X*y.Y-x.Y*y.X);Point2 Local(JsonElement p){var w=P(p);var d=new Point3(w.X-origin.X,w.Y-origin.Y,w.Z-origin.Z);Need(Math.Abs(Dot(d,n))<1e-7,"INVALID_GEOMETRY","Requested contour must remain in its native sketch plane.");return new Point2(Dot(d,x),Dot(d,y));}
  // cancel runs per element so a long contour can be abandoned.
  var curves=new List<SketchConstraintCurve>();foreach(var e in geometry.GetProperty("elements").EnumerateArray()){cancel();var g=e.GetProperty("geometry");var id=e.GetProperty("element_id").GetString();
   // Lines become local 2D curves directly; arcs go through ModelPolycurve.FromSketchArc with the
   // same frame, and any other kind is refused.
   if(g.GetProperty("kind").GetString()=="line")curves.Add(new(id,"line",Local(g.GetProperty("start")),Local(g.GetProperty("end")),null,0,0,null,null,null,null,null));
   else {Need(g.GetProperty("kind").GetString()=="circular_arc","OUT_OF_SCOPE","Use one closed Line/Arc contour.");curves.Add(ModelPolycurve.FromSketchArc(id,P(g.GetProperty("center")),g.GetProperty("radius").GetDouble(),P(g.GetProperty("normal")),P(g.GetProperty("reference_direction")),g.GetProperty("start_angle").GetDouble(),g.GetProperty("end_angle").GetDouble(),new(origin,x,y)));}}
  // Line-only contours are checked by DrawingProfileGeometry.Profile, and a contour with any arc
  // by ModelPolycurve.FromCurves; their return values are not used here.
  if(!curves.Any(c=>c.Kind=="arc"))DrawingProfileGeometry.Profile(curves.ToArray(),cancel);else ModelPolycurve.FromCurves(curves.ToArray(),cancel);
 }
 /// <summary>
 /// Runs the full Resolve check, with a no-op cancel when none is given, and drops the Binding, so
 /// callers can test an edit without writing.
 /// </summary>
 internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action cancel=null)=>Resolve(args,state,tx,cancel??(()=>{}));
 /// <summary>
 /// Performs every precondition in order and returns the plan; it only reads, so failing at any
 /// Need leaves the drawing untouched.
 /// </summary>
 static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action cancel)
 {
  Need(args.Operations.Length!=0&&args.Operations.All(e=>e is ModelSketchEdit),"INVALID_ARGUMENT","Supply only sketch edits.");var edits=args.Operations.Cast<ModelSketchEdit>().ToArray();
  // All edits must name the same body handle and each a different sketch; two edits on one sketch
  // give one distinct id for two edits and are refused.
  Need(edits.Select(e=>e.Handles[0]).Distinct(StringComparer.OrdinalIgnoreCase).Count()==1&&edits.Select(e=>e.SketchId).Distinct(StringComparer.OrdinalIgnoreCase).Count()==edits.Length,"INVALID_ARGUMENT","Edit distinct sketches of one body.");
  var database=state.Document.Database;var model=((BlockTable)tx.GetObject(database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
  Need(database.CurrentSpaceId==model,"OUT_OF_SCOPE","Activate Model Space.");var doc=McDocument.ActiveDocument;
  // The multicad active document must be the same saved drawing as the bridge document, compared
  // by full path ignoring case, because multicad ids below are built from doc.ID.
  Need(doc!=null&&state.Document.IsNamedDrawing&&!string.IsNullOrEmpty(doc.Path)&&string.Equals(Path.GetFullPath(doc.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","Use the matching named drawing.");
  var sid=CadStructureWriter.Find(database,edits[0].Handles[0]);var solid=tx.GetObject(sid,OpenMode.ForRead) as Solid3d;
  // The exact type match excludes Solid3d subclasses; the solid must sit directly in model space
  // and hold geometry.
  Need(solid!=null&&solid.GetType()==typeof(Solid3d)&&solid.OwnerId==model&&!solid.IsNull,"OUT_OF_SCOPE","Select a nonempty top-level native model body.");
  var layer=(LayerTableRecord)tx.GetObject(solid.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsOff&&!layer.IsFrozen&&!layer.IsDependent,"LAYER_UNAVAILABLE","Body layer unavailable.");
  var bodyId=McObjectId.FromHandle(sid.Handle.Value,doc.ID);var body=bodyId.GetObjectOfType<Mc3dSolid>();
  // Each edit's ExpectedLastItemId must equal the body's current last history item, so an edit
  // prepared against older history is refused.
  Need(body!=null&&body.ID==bodyId&&edits.All(e=>Key(body.LastPartItemID).Equals(e.ExpectedLastItemId,StringComparison.OrdinalIgnoreCase)),"PRECONDITION_FAILED","Body identity/history anchor changed.");
  var inventory=ModelInventoryBudget.History(body,cancel).ToArray();
  var views=ModelViewFollowers.Resolve(body,inventory,cancel,true);
  // External sources are outside entities the history projects; Healthy checks them against the
  // inventory before they are relied on.
  var external=ProjectedHistorySources.Read(body,inventory,state,tx,cancel);ProjectedHistorySources.Healthy(inventory,external);
  var nativeSources=NativePathSources.Read(inventory,cancel);
  Need(inventory.All(id=>Supported(id)||external.Any(s=>s.id==Key(id))||nativeSources.Contains(Key(id))),"OUT_OF_SCOPE","Unknown native operations remain protected.");
  var sketches=inventory.Select(id=>id.GetObjectOfType<PlanarSketch>()).Where(s=>s!=null).ToDictionary(s=>Key(s.ID),s=>s,StringComparer.OrdinalIgnoreCase);
  // Every profile must belong to this body and to a sketch in this history, or the
  // sketch-to-profile mapping is refused.
  foreach(var profile in inventory.Select(id=>id.GetObjectOfType<SketchProfile>()).Where(p=>p!=null))
   Need(profile.HostSolidID==bodyId&&sketches.ContainsKey(Key(profile.ParentSketchID)),"MODEL_STATE_UNAVAILABLE","Profile owner/parent unavailable.");
  var bindings=new List<SketchBinding>();var editedSources=new HashSet<McObjectId>();
  // Sketches open for interactive editing are refused.
  foreach(var edit in edits){cancel();Need(sketches.TryGetValue(edit.SketchId,out var sketch)&&sketch.HostSolidID==bodyId&&!sketch.IsInEditMode,"OUT_OF_SCOPE","Selected sketch is unavailable.");DrawingViewSketchWriteScope282.RequireSupported(sketch);
   Need(inventory.Any(id=>{var pr=id.GetObjectOfType<SketchProfile>();return pr!=null&&pr.ParentSketchID==sketch.ID;}),"OUT_OF_SCOPE","Selected sketch has no current native profile.");
   // before is the sketch as read now; desired starts as a copy and receives each requested
   // geometry, so unedited elements keep their current geometry. storage maps element ids to the
   // DbGeometry objects Execute overwrites.
   var before=Wire.Element(SketchGeometryReader.Read(sketch,cancel));var desired=JsonNode.Parse(before.GetRawText())!.AsObject();var current=before.GetProperty("elements").EnumerateArray().ToDictionary(e=>e.GetProperty("element_id").GetString()!,e=>e,StringComparer.OrdinalIgnoreCase);var storage=new Dictionary<string,DbGeometry>(StringComparer.OrdinalIgnoreCase);
   // The element must exist with exactly the expected geometry, and its id must resolve in the
   // history to a projection hosted by this sketch; non-projected elements are not editable here.
   foreach(var change in edit.Elements){cancel();Need(current.TryGetValue(change.ElementId,out var old)&&SketchGeometryComparison.Same(old.GetProperty("geometry"),change.ExpectedGeometry),"PRECONDITION_FAILED","Element identity or geometry changed.");var projection=inventory.SingleOrDefault(id=>Key(id).Equals(change.ElementId,StringComparison.OrdinalIgnoreCase)).GetObjectOfType<ProjectionSketchEnt>();Need(projection!=null&&projection.HostSketchID==sketch.ID,"SKETCH_STORAGE_UNAVAILABLE","Only explicit retained projections are editable.");
    // The source must feed only this projection and no revolution axis, rotation anchor or native
    // path, so changing it moves no other consumer.
    var source=external.SingleOrDefault(s=>s.id==Key(projection.SrcObjectID));Need(source!=null&&source.projection_ids.Length==1&&source.projection_ids[0]==Key(projection.ID)&&source.revolution_axis_ids.Length==0&&source.rotation_anchor_ids==null&&!nativeSources.Contains(source.id),"OUT_OF_SCOPE","Shared profile/axis/path sources are protected.");
    // editedSources.Add returns false when two changes point at the same source entity, which is
    // refused as a duplicate selection.
    var g=projection.SrcObjectID.GetObjectOfType<DbGeometry>();Need(g!=null&&g.ID==projection.SrcObjectID&&editedSources.Add(g.ID),"SKETCH_STORAGE_UNAVAILABLE","Source storage is unavailable or selected twice.");
    using(var geom=g.Geometry)Need(geom!=null&&SketchGeometryComparison.Same(Read(geom),change.ExpectedGeometry),"SKETCH_STORAGE_UNAVAILABLE","Storage must match exact reported WCS geometry; no coordinate-space guess.");
    // The source's own layer must be usable, checked like the body layer.
    var obj=tx.GetObject(CadStructureWriter.Find(database,source.handle),OpenMode.ForRead);var ent=obj as Entity;var lay=(LayerTableRecord)tx.GetObject(ent.LayerId,OpenMode.ForRead);Need(!lay.IsLocked&&!lay.IsOff&&!lay.IsFrozen&&!lay.IsDependent,"LAYER_UNAVAILABLE","Source layer unavailable.");
    // Sources with fields or associative dependency reactors are refused, because a direct
    // geometry write would not go through those drivers.
    using(var reactors=obj.GetPersistentReactorIds())Need(!obj.HasFields&&!reactors.Cast<ObjectId>().Any(id=>tx.GetObject(id,OpenMode.ForRead) is AssocDependency),"OUT_OF_SCOPE","Source drawing constraints/dependencies require their supported driver route.");
    storage.Add(change.ElementId,g);
    // Replaces only the geometry node of the matching element in the desired copy.
    desired["elements"]!.AsArray().Single(e=>e!["element_id"]!.GetValue<string>().Equals(change.ElementId,StringComparison.OrdinalIgnoreCase))!["geometry"]=JsonNode.Parse(change.Geometry.GetRawText());}
   // The whole desired sketch, not only changed elements, must form a valid planar Line/Arc
   // contour before anything is written.
   var desiredJson=Wire.Element(desired);Contour(desiredJson,cancel);
   bindings.Add(new(edit,sketch,before,desiredJson,storage));}
  // Every other model-space solid's history is scanned; if any projection, revolve axis or native
  // path reference uses an edited source, the edit is refused because that body would change too.
  foreach(ObjectId id in (BlockTableRecord)tx.GetObject(model,OpenMode.ForRead)){cancel();if(id==sid)continue;if(tx.GetObject(id,OpenMode.ForRead) is not Solid3d)continue;var other=McObjectId.FromHandle(id.Handle.Value,doc.ID).GetObjectOfType<Mc3dSolid>();if(other!=null){var oi=ModelInventoryBudget.History(other,cancel);Need(!oi.Any(op=>{var p=op.GetObjectOfType<ProjectionSketchEnt>();if(p!=null&&editedSources.Contains(p.SrcObjectID))return true;var r=op.GetObjectOfType<RevolveFeature>();return r!=null&&editedSources.Contains(r.Axis.ID);})&&!NativePathSources.ReferencedIds(oi,cancel).Overlaps(editedSources.Select(Key)),"OUT_OF_SCOPE","An edited source is consumed by another model body.");}}
  // Captures the body's parameter snapshot that Verify compares after rebuild; only the handle is
  // specific here, the other arguments are blank or default.
  var parameterArgs=new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,edits[0].Handles[0],"","",0,null,false,null);var snapshot=ModelParameterSnapshot.Capture(parameterArgs,state,cancel);ModelParameterSnapshot.Healthy(snapshot);
  var changed=bindings.Select(b=>Key(b.Sketch.ID)).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Geometry of every unedited sketch in the body is saved so Verify can require it unchanged.
  var others=sketches.Where(p=>!changed.Contains(p.Key)).ToDictionary(p=>p.Key,p=>Wire.Element(SketchGeometryReader.Read(p.Value,cancel)),StringComparer.OrdinalIgnoreCase);
  ModelFeatureOracle.Read(solid);return new Binding(body,sid,parameterArgs,snapshot,bindings.ToArray(),others,views,solid.LayerId,UnrelatedInventory(state,tx,sid));
 }
 /// <summary>
 /// Copy of a sketch reading with element geometry removed, leaving ids, frame and other metadata
 /// for comparison.
 /// </summary>
 static JsonElement WithoutGeometry(JsonElement value){var n=JsonNode.Parse(value.GetRawText())!.AsObject();foreach(var e in n["elements"]!.AsArray())e!.AsObject().Remove("geometry");return Wire.Element(n);}
 /// <summary>
 /// Post-rebuild proof in its own transaction, never committed: returns the body's current
 /// representation and volume after checking that only the requested geometry and its dependents
 /// changed.
 /// </summary>
 static (ObjectId representation,double volume) Verify(Binding b,DocumentState state,Action cancel)
 {
  // Fillet and chamfer parameters are compared by edge count instead of edge ids, e.g. edge_ids
  // [a,b,c] becomes edge_count 3, so different ids with the same count still match.
  JsonElement Nodes(JsonElement s){var n=JsonNode.Parse(s.GetProperty("nodes").GetRawText())!.AsArray();foreach(var row in n){var p=row!["parameters"] as JsonObject;var k=p?["kind"]?.GetValue<string>();if(k=="fillet"||k=="chamfer"){p!["edge_count"]=p["edge_ids"]?.AsArray().Count;p.Remove("edge_ids");}}return Wire.Element(n);}
  cancel();ObjectId representation;double volume;JsonElement after;List<McObjectId> afterInventory;Solid3d rep;
  // CurrentRepresentation resolves the body's entity after rebuild, which may have a different
  // handle from the one edited.
  using(var tx=state.Document.Database.TransactionManager.StartTransaction()){representation=ModelHistoryEditGuard.CurrentRepresentation(b.Body,state,tx);Need(b.UnrelatedInventory.SetEquals(UnrelatedInventory(state,tx,representation)),"MODEL_STATE_UNAVAILABLE","Sketch edit changed unrelated top-level entity membership.");rep=(Solid3d)tx.GetObject(representation,OpenMode.ForRead);
   // Type and layer must be unchanged; only the volume is taken from the new entity.
   Need(rep.GetType()==typeof(Solid3d)&&rep.LayerId==b.Layer,"MODEL_STATE_UNAVAILABLE","Native representation type or layer changed.");volume=ModelFeatureOracle.Read(rep).Volume;}
  // The after snapshot is captured under the current representation's handle.
  after=ModelParameterSnapshot.Capture(b.Args with{Handle=Validation.NormalizeHandle(representation.Handle.ToString())},state);ModelParameterSnapshot.Healthy(after);
  // History nodes are compared separately below, after edge-id normalisation.
  foreach(var section in new[]{"variables","body","last_item","owner","native_source_ids"})Need(ModelParameterSnapshot.Equivalent(b.Before.GetProperty(section),after.GetProperty(section)),"MODEL_STATE_UNAVAILABLE","Sketch edit changed protected "+section+".");
  Need(ModelParameterSnapshot.Equivalent(Nodes(b.Before),Nodes(after)),"MODEL_STATE_UNAVAILABLE","Native history/bindings or unaffected feature parameters changed.");
  // Ids of the source entities whose geometry was written.
  var selected=b.Sketches.SelectMany(s=>s.Storage.Values).Select(o=>Key(o.ID)).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Only selected sources drop their geometry before comparison; their bindings and every other
  // source's geometry must stay equivalent.
  JsonElement sources(JsonElement s){var n=JsonNode.Parse(s.GetProperty("external_sources").GetRawText())!.AsArray();foreach(var e in n)if(selected.Contains(e!["id"]!.GetValue<string>()))e.AsObject().Remove("geometry");return Wire.Element(n);}
  Need(ModelParameterSnapshot.Equivalent(sources(b.Before),sources(after)),"MODEL_STATE_UNAVAILABLE","Unselected source geometry or projection bindings changed.");
  foreach(var sketch in b.Sketches){
   var now=Wire.Element(SketchGeometryReader.Read(sketch.Sketch,cancel));var cur=now.GetProperty("elements").EnumerateArray().ToDictionary(e=>e.GetProperty("element_id").GetString()!,e=>e,StringComparer.OrdinalIgnoreCase);
   // Every desired element, edited or not, must read back with the requested geometry.
   foreach(var req in sketch.Desired.GetProperty("elements").EnumerateArray())Need(cur.TryGetValue(req.GetProperty("element_id").GetString()!,out var got)&&SketchGeometryComparison.Same(req.GetProperty("geometry"),got.GetProperty("geometry")),"NATIVE_GEOMETRY_MISMATCH","Edited sketch differs from requested WCS geometry.");
    Need(ModelParameterSnapshot.Equivalent(WithoutGeometry(sketch.Desired),WithoutGeometry(now)),"MODEL_STATE_UNAVAILABLE","Sketch identities/frame or metadata changed.");}
  afterInventory=ModelInventoryBudget.History(b.Body,cancel);
  // The history is re-read after rebuild; Single throws if an unedited sketch id is missing or
  // duplicated, which Execute reports as a failure.
  foreach(var other in b.OtherSketches){var sketch=afterInventory.Single(id=>Key(id)==other.Key).GetObjectOfType<PlanarSketch>();Need(sketch!=null&&ModelParameterSnapshot.Equivalent(other.Value,Wire.Element(SketchGeometryReader.Read(sketch,cancel))),"MODEL_STATE_UNAVAILABLE","Another sketch changed.");}
  // View followers captured in Resolve are checked against the rebuilt body last.
  ModelViewFollowers.Verify(b.Body,b.Views,cancel,true);return (representation,volume);
 }
 /// <summary>
 /// Runs the edit end to end and returns a Result: the committed result, an already recorded
 /// commit, or an error whose state is not_started when no write happened and closing succeeded,
 /// else unknown.
 /// </summary>
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
 {
  // Close stops and disposes the undo point at most once: it clears tracker first, so a second
  // call from the catch block does nothing, and Dispose runs even if Stop throws.
  McUndoPoint? tracker=null;void Close(){var t=tracker;tracker=null;if(t!=null)try{t.Stop();}finally{t.Dispose();}}
  // mutating marks that source geometry may have been written; stage names the phase reported in
  // error details.
  var mutating=false;string stage="preparation";
  try{
   // Resolution and the complete pre-edit availability proof have no persistent side effects.
   double before;Binding plan;
   // The read transaction is disposed without commit; the body volume before the edit is kept for
   // the change report.
   using(var tx=state.Document.Database.TransactionManager.StartTransaction()){plan=Resolve(args,state,tx,job.CheckCancellation);before=ModelFeatureOracle.Read((Solid3d)tx.GetObject(plan.Source,OpenMode.ForRead)).Volume;}
   ModelViewFollowers.CheckStandalone(plan.Body,plan.Views,job.CheckCancellation);
   // The undo point opens only after every check passes; cancellation is checked once more before
   // the first write.
   tracker=new(false);tracker.Start();job.CheckCancellation();stage="source_geometry_write";
   // mutating is set before each assignment, so a failure in the very first write is already
   // reported as unknown; each source entity is updated after its geometry is replaced, and the
   // created geometry is disposed afterwards.
   foreach(var sketch in plan.Sketches)foreach(var change in sketch.Edit.Elements)using(var g=Create(change.Geometry)){mutating=true;sketch.Storage[change.ElementId].Geometry=g;sketch.Storage[change.ElementId].DbEntity.Update();}
   // UpdateAll runs on both sides of RebuildPart; a false return from the rebuild fails the edit
   // with MODEL_UPDATE_FAILED.
   stage="native_rebuild";McObjectManager.UpdateAll();Need(plan.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native body rebuild rejected the edited profile.");McObjectManager.UpdateAll();
   // The first verification runs while the undo point is open, so a mismatch fails before commit
   // begins.
   stage="verify";Verify(plan,state,job.CheckCancellation);
   job.BeginCommit();Close();
   // The second verification, after the undo point closes, supplies the representation handle and
   // volume that are reported.
   var final=Verify(plan,state,job.CheckCancellation);var bodyRef=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(final.representation.Handle.ToString()));
   // removed is true when the representation handle differs from the requested one; only then are
   // the requested and new references added to the result's second and third entity lists.
   var requested=new EntityRef(args.BridgeId,args.DocumentId,args.Operations[0].Handles[0]);bool removed=requested.handle!=bodyRef.handle;
   // Each edited sketch gets one change record with its edited element ids and the body volume
   // before and after.
   double after=final.volume;var changes=plan.Sketches.Select(s=>new ModelSketchChange(bodyRef,Key(s.Sketch.ID),s.Edit.Elements.Select(e=>e.ElementId).ToArray(),before,after)).ToArray();
   var result=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,new[]{bodyRef},removed?new[]{requested}:Array.Empty<EntityRef>(),removed?new[]{bodyRef}:Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",null,null,changes),context,new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.","MODEL_SKETCH_GEOMETRY_CHANGED: Retained sources and native consumers rebuilt together. Refresh history/topology/views and review the shape. Existing identities/driver expressions checked; internal sketch constraints were not created or solved."});
   result=ModelViewFollowers.WithWarnings(result,new[]{plan.Views});
   // The recorded result is what the catch block returns when job.CommittedResult is already set.
   job.RecordCommit(result);return result;}
  catch(Exception ex){var committed=job.CommittedResult;if(committed!=null)return committed;Exception? close=null;try{Close();}catch(Exception e){close=e;}
   // A recorded commit wins over any error, and a closing error is kept as restore_error. Domain
   // errors keep their code, cancellation becomes CANCELLED, anything else MODEL_SKETCH_FAILED;
   // once a write may have happened or closing failed, WRITE_OUTCOME_UNKNOWN is returned with that
   // code in details, e.g. a rejected rebuild reports code MODEL_UPDATE_FAILED at stage
   // native_rebuild.
   var code=ex is DomainException d?d.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_FAILED";var unknown=mutating||close!=null;return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Sketch source edit is unverified. Inspect the body/history before dependent work.":ex.Message,unknown?"unknown":"not_started",context,new{code,stage,message=ex.Message,details=(ex as DomainException)?.Error.details,restore_error=close?.Message});}
 }
 /// <summary>
 /// Per-sketch plan: the edit, the sketch, its reading before the edit, the desired reading Verify
 /// compares against, and the DbGeometry objects keyed by element id that Execute overwrites.
 /// </summary>
 sealed record SketchBinding(ModelSketchEdit Edit,PlanarSketch Sketch,JsonElement Before,JsonElement Desired,Dictionary<string,DbGeometry> Storage);
 /// <summary>
 /// Whole-edit plan built by Resolve and used by Execute and Verify; Before is the parameter
 /// snapshot, Source the original body entity, and the remaining fields are the baselines Verify
 /// checks.
 /// </summary>
 sealed record Binding(Mc3dSolid Body,ObjectId Source,ModelParameterArguments Args,JsonElement Before,SketchBinding[] Sketches,Dictionary<string,JsonElement> OtherSketches,ModelViewFollowers.Snapshot Views,ObjectId Layer,HashSet<ObjectId> UnrelatedInventory);
}

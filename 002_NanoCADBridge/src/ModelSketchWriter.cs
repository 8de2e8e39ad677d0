/*
 * Validates and applies direct geometry edits to model sketches of one native solid body, and then
 * checks that the rebuilt model matches the request. Execute sends composition requests to
 * ModelSketchCompositionWriter, sends requests with several operations to the batch path, and
 * handles a single edit itself. Resolve runs inside a read transaction and captures everything a
 * write needs in a Binding: body, sketch, editable storage objects, expected geometry and a
 * parameter snapshot. The write starts a native undo point and replaces each storage object's
 * geometry, then calls UpdateAll. Snapshot then re-reads the model, runs the same checks once
 * before the commit and again after the undo point stops, and returns volume metrics for the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices; using Multicad.DatabaseServices.StandardObjects; using Multicad.Geometry; using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Exception = System.Exception;

namespace NanoCADBridge;
internal static class ModelSketchWriter
{
 /// <summary>
 /// Raises a DomainException carrying the given error code and message when the condition fails.
 /// Every validation gate in this class uses it.
 /// </summary>
 private static void Need(bool ok,string code,string message){if(!ok)throw new DomainException(code,message);}
 /// <summary>
 /// The string form of a native id. It is the key for the case-insensitive dictionaries and the
 /// comparisons against request ids.
 /// </summary>
 private static string Key(McObjectId id)=>id.ToString();
 /// <summary>
 /// True as soon as any operation is a ModelSketchEdit, even if other operation types are mixed in.
 /// Preflight and ResolveBatch reject such mixes.
 /// </summary>
 internal static bool Handles(ModifyArguments args)=>args.Operations.Any(e=>e is ModelSketchEdit);
 /// <summary>
 /// Validation only: the resolved bindings are discarded, and a request passes if no exception is
 /// raised. A null cancel becomes a no-op delegate. The routing mirrors Execute, so the same
 /// composition, batch or single path is checked.
 /// </summary>
 internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null)
 { if(ModelSketchCompositionWriter.Handles(args,state,tx,cancel)){ModelSketchCompositionWriter.Preflight(args,state,tx,cancel);return;} if(args.Operations.Length>1){ResolveBatch(args,state,tx,cancel??(()=>{}));return;} Need(args.Operations.Length==1&&args.Operations[0] is ModelSketchEdit,"INVALID_ARGUMENT","One sketch edit must be the sole operation.");Resolve(args,state,tx,cancel??(()=>{})); }
 /// <summary>
 /// Converts stored native geometry into the same JSON form the sketch reader reports, so it can be
 /// compared with the request. Only line segments and circular arcs are accepted, and the temporary
 /// geometry object is disposed.
 /// </summary>
 private static JsonElement Read(EntityGeometry geometry){if(geometry.GeometryType==GeometryType.LINESEG){using var line=geometry.LineSeg;return Wire.Element(SketchGeometryReader.Line(line));}if(geometry.GeometryType==GeometryType.CIRCARC){using var arc=geometry.CircArc;return Wire.Element(SketchGeometryReader.Arc(arc));}throw new DomainException("OUT_OF_SCOPE","Only exact line/circular-arc storage is editable.");}
 /// <summary>
 /// The local helpers read a three-element JSON array as x, y, z; for example [1,2,0] becomes point
 /// (1,2,0).
 /// </summary>
 private static EntityGeometry Create(JsonElement geometry)
 { Point3d P(string key){var a=geometry.GetProperty(key);return new Point3d(a[0].GetDouble(),a[1].GetDouble(),a[2].GetDouble());} Vector3d V(string key){var a=geometry.GetProperty(key);return new Vector3d(a[0].GetDouble(),a[1].GetDouble(),a[2].GetDouble());}
  // Any kind other than "line" is built as a circular arc from center, normal, reference
  // direction, radius and the two angles. The caller owns and disposes the returned geometry.
  return geometry.GetProperty("kind").GetString()=="line"?(EntityGeometry)new LineSeg3d(P("start"),P("end")):new CircArc3d(P("center"),V("normal"),V("reference_direction"),geometry.GetProperty("radius").GetDouble(),geometry.GetProperty("start_angle").GetDouble(),geometry.GetProperty("end_angle").GetDouble()); }
 /// <summary>
 /// Captured during Resolve and used unchanged by both the write and the later verification. Before
 /// is the parameter snapshot, Geometry is the sketch as read, and Desired is that reading with the
 /// requested elements replaced.
 /// </summary>
 private sealed record Binding(Mc3dSolid Body,PlanarSketch Sketch,ObjectId Source,ModelParameterArguments SnapshotArgs,JsonElement Before,JsonElement Geometry,JsonElement Desired,Dictionary<string,DbGeometry> Storage,DrawingProfileWriter.TailFeature[] Features,Dictionary<string,JsonElement> OtherSketches,McObjectId[] Finishes,ModelViewFollowers.Snapshot Views);
 /// <summary>
 /// Holds the per-write stage and the native undo point, so that error reports can name where a
 /// failure happened and cleanup can close the undo point.
 /// </summary>
 private sealed class WriteRun
 {
  internal readonly WriteJob Job;internal readonly DocumentState State;private readonly JsonLog log;private readonly string checkpointEvent;internal string Stage="preparation";internal McUndoPoint? Tracker;
  internal WriteRun(WriteJob job,DocumentState state,JsonLog log,string checkpointEvent){Job=job;State=state;this.log=log;this.checkpointEvent=checkpointEvent;}
  /// <summary>
  /// Records the stage both in memory, for error details, and in the log under this run's event
  /// name and operation id.
  /// </summary>
  internal void Checkpoint(string value){Stage=value;log.Write(Job.Operation,Job.OriginalRequestId,checkpointEvent,0,value,Job.OperationId);}
  /// <summary>
  /// Tracker is cleared before stopping, so a second call does nothing. Dispose runs even if Stop
  /// throws.
  /// </summary>
  internal void FinishTransaction(){var undo=Tracker;Tracker=null;if(undo==null)return;try{undo.Stop();}finally{undo.Dispose();}}
 }
 /// <summary>
 /// Resolves one sketch edit to a Binding, or throws a DomainException naming the first rule that
 /// fails. Nothing is modified here.
 /// </summary>
 private static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action cancel)
 { var edit=(ModelSketchEdit)args.Operations.Single();var database=state.Document.Database;var model=((BlockTable)tx.GetObject(database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];Need(database.CurrentSpaceId==model,"OUT_OF_SCOPE","Activate Model Space.");
  // The active Multicad document must be the same file as the state's named drawing (full paths
  // compared case-insensitively). The handle must be a plain Solid3d owned by model space on a
  // usable layer. Its last history item must equal the id the caller read, which rejects edits
  // based on a stale read.
  var active=McDocument.ActiveDocument;Need(active is not null&&state.Document.IsNamedDrawing&&!string.IsNullOrEmpty(active.Path)&&string.Equals(System.IO.Path.GetFullPath(active.Path),System.IO.Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","Use the matching named native document.");var sourceId=CadStructureWriter.Find(database,edit.Handles.Single());var source=tx.GetObject(sourceId,OpenMode.ForRead)as Solid3d;Need(source!=null&&source.GetType()==typeof(Solid3d)&&source.OwnerId==model,"OUT_OF_SCOPE","Select a top-level native Mc3dSolid representation.");var layer=(LayerTableRecord)tx.GetObject(source.LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsFrozen&&!layer.IsOff&&!layer.IsDependent,"LAYER_UNAVAILABLE","Body layer is unavailable.");var bodyId=McObjectId.FromHandle(sourceId.Handle.Value,active!.ID);var body=bodyId.GetObjectOfType<Mc3dSolid>();Need(body!=null&&body.ID==bodyId,"OBJECT_IDENTITY_MISMATCH","Body identity unavailable.");Need(Key(body.LastPartItemID).Equals(edit.ExpectedLastItemId,StringComparison.OrdinalIgnoreCase),"PRECONDITION_FAILED","Read the current last_item_id.");
  // Collects the body's history item ids together with the drawing views that follow the body and
  // the external projected sources, and requires those sources to be healthy.
  var history=ModelInventoryBudget.History(body,cancel).ToArray();var views=ModelViewFollowers.Resolve(body,history,cancel,true);var external=ProjectedHistorySources.Read(body,history,state,tx,cancel);ProjectedHistorySources.Healthy(history,external);
  // Classifies history into sketches, profiles, placements, extrusions, finishes (fillet, chamfer)
  // and reshells (thickness, rectangular pattern). Every finish or reshell must belong to this
  // body, be unsuppressed and report status Ok. A thickness must be a solid inward shell: no
  // surface and reverse direction.
  var sketches=history.Select(id=>id.GetObjectOfType<PlanarSketch>()).Where(s=>s is not null).ToDictionary(s=>Key(s!.ID),s=>s!,StringComparer.OrdinalIgnoreCase);Need(sketches.TryGetValue(edit.SketchId,out var sketch)&&sketch.HostSolidID==body.ID&&!sketch.IsInEditMode,"OUT_OF_SCOPE","Selected sketch is not an available member of this body.");DrawingViewSketchWriteScope282.RequireSupported(sketch);var profiles=history.Select(id=>id.GetObjectOfType<SketchProfile>()).Where(p=>p is not null).ToDictionary(p=>p!.ID,p=>p!);var placements=ModelPlacementHistory.Ids(history);var features=history.Select(id=>id.GetObjectOfType<ExtrudeFeature>()).Where(f=>f is not null).ToDictionary(f=>Key(f!.ID),f=>f!);var finishes=history.Where(id=>id.GetObjectOfType<FilletFeature>()!=null||id.GetObjectOfType<ChamferFeature>()!=null).ToArray();var reshells=history.Where(id=>id.GetObjectOfType<ThicknessFeature>()!=null||id.GetObjectOfType<RectangularPatternFeature>()!=null).ToArray();foreach(var id in finishes.Concat(reshells)){cancel();var item=id.GetObjectOfType<HistoryItem>();Need(item!=null&&item.HostSolidID==body.ID&&!item.IsSuppressed&&item.Status.ToString()=="Ok","MODEL_STATE_UNAVAILABLE","Downstream feature must be healthy and owned by this body.");if(id.GetObjectOfType<ThicknessFeature>() is {} thin){var surface=thin.SurfaceId;Need(surface.IsNull&&thin.Direction==FeatureExtentDirection.ReverseExtrusionDirection,"OUT_OF_SCOPE","This profile-edit route supports inward solid shells; surface offsets require their own geometry route.");}if(id.GetObjectOfType<RectangularPatternFeature>() is {} pattern){ModelInventoryBudget.Pattern(pattern,cancel);}}
  // Counts must match: two extrusions need exactly two profiles and two sketches. The union of
  // every recognised id must equal the history set exactly, so any other item type rejects the
  // body. Each profile must come from a distinct sketch of this body.
  Need(features.Count>0&&profiles.Count==features.Count&&sketches.Count==features.Count,"OUT_OF_SCOPE","Each straight extrusion must retain one distinct sketch and profile.");Need(new HashSet<McObjectId>(sketches.Values.Select(s=>s.ID).Concat(profiles.Keys).Concat(features.Values.Select(f=>f.ID)).Concat([body.ID]).Concat(history.Where(id=>id.GetObjectOfType<ProjectionSketchEnt>()!=null)).Concat(placements).Concat(history.Where(id=>external.Any(s=>Key(id)==s.id))).Concat(finishes).Concat(reshells).Concat(views.ViewIds)).SetEquals(history),"OUT_OF_SCOPE","Additional operations are outside the verified extrusion-chain scope.");foreach(var feature in features.Values){DrawingProfileWriter.StraightExtrusion(feature,body);Need(profiles.ContainsKey(feature.ProfileID),"OUT_OF_SCOPE","Feature profile binding unavailable.");}Need(features.Values.Select(f=>f.ProfileID).Distinct().Count()==profiles.Count&&profiles.Values.All(p=>sketches.ContainsKey(Key(p.ParentSketchID))&&p.HostSolidID==body.ID)&&profiles.Values.Select(p=>p.ParentSketchID).Distinct().Count()==sketches.Count,"OUT_OF_SCOPE","Sketch/profile bindings must be one-to-one.");
  // Builds predecessor links, then tries to read an ordered chain from each extrusion to the
  // terminal item. A start that yields MODEL_ORDER_UNAVAILABLE is dropped; any other error
  // propagates.
  var links=history.Select(id=>{var predecessor=id.GetObjectOfType<HistoryItem>()?.OrderObjBefore??McObjectId.Null;return new ModelSequenceLink(Key(id),predecessor.IsNull?null:Key(predecessor));}).ToArray();var terminal=views.LastModelItem;Need(!terminal.IsNull,"MODEL_ORDER_UNAVAILABLE","Finished body has no predecessor before its terminal edge treatment.");var featureKeys=features.Keys.Concat(placements.Select(Key)).Concat(finishes.Select(Key)).Concat(reshells.Select(Key)).ToArray();var prefixes=new List<string[]>();foreach(var key in features.Keys){try{cancel();prefixes.Add(NanoCAD.Contracts.ModelFeatureSequence.FromHistory(links,featureKeys,key,Key(terminal),cancel));}catch(DomainException ex) when(ex.Error.code=="MODEL_ORDER_UNAVAILABLE"){}}
  // Exactly one extrusion may start a valid chain, and that base must create a new part.
  Need(prefixes.Count==1&&features[prefixes[0][0]].PartOperation==PartFeatureOperation.NewPart,"MODEL_ORDER_UNAVAILABLE","One ordered additive base and following cut/join chain required.");
  // For every requested element, the current reported geometry must equal the caller's expected
  // geometry. The element must be a projection hosted in this sketch whose source is in the body
  // history. The source's DbGeometry storage must hold that same geometry, since no coordinate
  // transform is applied. The source may feed only this one projection and no revolution axis. It
  // must lie on a usable layer and carry no fields or associative dependencies. A repeated element
  // id throws when it is added to storage a second time.
  var projection=Wire.Element(SketchGeometryReader.Read(sketch,cancel));var tree=JsonNode.Parse(projection.GetRawText())!.AsObject();var projected=projection.GetProperty("elements").EnumerateArray().ToDictionary(e=>e.GetProperty("element_id").GetString()!,StringComparer.OrdinalIgnoreCase);Dictionary<string,DbGeometry> storage=new(StringComparer.OrdinalIgnoreCase);var solved=sketch.GetAllItemsGeometry(false)??throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE","Sketch geometry is unavailable.");try{foreach(var entry in edit.Elements){cancel();Need(projected.TryGetValue(entry.ElementId,out var actual)&&SketchGeometryComparison.Same(actual.GetProperty("geometry"),entry.ExpectedGeometry),"PRECONDITION_FAILED","Element identity or expected WCS geometry changed.");var sketchKey=solved.Keys.Single(k=>Key(k).Equals(entry.ElementId,StringComparison.OrdinalIgnoreCase));var expectedId=sketchKey.GetObjectOfType<ProjectionSketchEnt>();Need(expectedId!=null&&expectedId.HostSketchID==sketch.ID&&history.Contains(expectedId.SrcObjectID),"SKETCH_STORAGE_UNAVAILABLE","The element must have an explicit retained source projection; anonymous geometry is protected.");var storageId=expectedId!.SrcObjectID;var objectStorage=storageId.GetObjectOfType<DbGeometry>();Need(objectStorage!=null&&objectStorage.ID==storageId,"SKETCH_STORAGE_UNAVAILABLE","The projection source has no supported editable DbGeometry storage.");using var stored=objectStorage!.Geometry;var storedElement=stored is null?JsonSerializer.SerializeToElement<object?>(null):Read(stored);if(stored is null||!SketchGeometryComparison.Same(storedElement,entry.ExpectedGeometry))throw new DomainException("SKETCH_STORAGE_UNAVAILABLE","Storage geometry is not geometrically equal to reported WCS geometry; no coordinate-space guess.",false,new{element_id=entry.ElementId,storage_id=Key(storageId),storage_geometry=storedElement,reported_geometry=entry.ExpectedGeometry});storage.Add(entry.ElementId,objectStorage);var profileSource=external.SingleOrDefault(candidate=>candidate.id==Key(storageId));Need(profileSource!=null&&profileSource.projection_ids.Length==1&&profileSource.projection_ids[0]==Key(expectedId.ID)&&profileSource.revolution_axis_ids.Length==0,"OUT_OF_SCOPE","The source must have one projection in this body's selected sketch and no axis consumer.");var projectionSource=tx.GetObject(CadStructureWriter.Find(database,profileSource!.handle),OpenMode.ForRead);var sourceLayer=(LayerTableRecord)tx.GetObject(((Entity)projectionSource).LayerId,OpenMode.ForRead);Need(!sourceLayer.IsLocked&&!sourceLayer.IsFrozen&&!sourceLayer.IsOff&&!sourceLayer.IsDependent,"LAYER_UNAVAILABLE","Profile-source layer is unavailable.");using(var dependencies=projectionSource.GetPersistentReactorIds())Need(!projectionSource.HasFields&&!dependencies.Cast<ObjectId>().Any(id=>tx.GetObject(id,OpenMode.ForRead) is AssocDependency),"OUT_OF_SCOPE","Associative drawing constraints/dependencies require their source-driven route.");
   // Swaps the requested geometry into the mutable copy of the reading. The finally block disposes
   // each distinct native geometry value once, using reference equality so that shared values are
   // not disposed twice.
   tree["elements"]!.AsArray().Single(n=>n!["element_id"]!.GetValue<string>().Equals(entry.ElementId,StringComparison.OrdinalIgnoreCase))!["geometry"]=JsonNode.Parse(entry.Geometry.GetRawText());}}finally{if(solved!=null)foreach(var item in solved.Values.Distinct(ReferenceEqualityComparer.Instance))(item as IDisposable)?.Dispose();}
   // Desired keeps the unedited elements as read, so verification also catches collateral changes.
   // Tails list the extrusions and placements of the chain in order. The snapshot arguments name
   // only the body handle and must capture a healthy state. Every other sketch is saved as read,
   // for later comparison.
   var desired=Wire.Element(tree);var tails=prefixes[0].Where(key=>features.ContainsKey(key)||placements.Any(p=>Key(p)==key)).Select(key=>features.TryGetValue(key,out var ext)?DrawingProfileWriter.ReadTail(ext,profiles[ext.ProfileID].ParentSketchID,cancel):ModelPlacementHistory.Step(placements.Single(p=>Key(p)==key))).ToArray();DrawingProfileWriter.ReadTail(features.Values.Single(f=>profiles[f.ProfileID].ParentSketchID==sketch.ID),sketch.ID,cancel,desired);var snapshotArgs=new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,edit.Handles[0],"","",0,null,false,null);var before=ModelParameterSnapshot.Capture(snapshotArgs,state,cancel);ModelParameterSnapshot.Healthy(before);var other=sketches.Values.Where(s=>s.ID!=sketch.ID).ToDictionary(s=>Key(s.ID),s=>Wire.Element(SketchGeometryReader.Read(s,cancel)),StringComparer.OrdinalIgnoreCase);ModelFeatureOracle.Read(source!);
  return new Binding(body!,sketch,sourceId,snapshotArgs,before,projection,desired,storage,tails,other,finishes,views);
 }
 /// <summary>
 /// Resolves every edit of a batch separately and then checks that they describe one consistent
 /// body.
 /// </summary>
 private static Binding[] ResolveBatch(ModifyArguments args,DocumentState state,Transaction tx,Action cancel)
 {
  // All handles must name one body and all sketch ids must differ; for example, sketch ids "S1"
  // and "s1" collide because the comparison ignores case.
  Need(args.Operations.Length>=2&&args.Operations.All(e=>e is ModelSketchEdit),"INVALID_ARGUMENT","Batch requires model sketch edits and no other operations.");var edits=args.Operations.Cast<ModelSketchEdit>().ToArray();Need(edits.Select(e=>e.Handles.Single()).Distinct(StringComparer.OrdinalIgnoreCase).Count()==1&&edits.Select(e=>e.SketchId).Distinct(StringComparer.OrdinalIgnoreCase).Count()==edits.Length,"INVALID_ARGUMENT","Batch must edit distinct sketches of one body.");
  var budget=new ModelInventoryBudget(cancel);foreach(var edit in edits)budget.Add(edit);
  // Each edit is resolved as a single-edit request. All bindings must agree on finishes, body,
  // source, parameter snapshot, view metadata and the order of tail features.
  var bindings=edits.Select(edit=>Resolve(args with{Operations=[edit]},state,tx,cancel)).ToArray();var first=bindings[0];Need(bindings.All(b=>b.Finishes.SequenceEqual(first.Finishes)&&b.Body.ID==first.Body.ID&&b.Source==first.Source&&ModelParameterSnapshot.Equivalent(b.Before,first.Before)&&ModelParameterSnapshot.Equivalent(b.Views.Metadata,first.Views.Metadata)&&b.Features.Select(f=>Key(f.Feature)).SequenceEqual(first.Features.Select(f=>Key(f.Feature)))),"OUT_OF_SCOPE","Batch requires one unchanged native history and the same downstream features.");
  // Storage ids must be unique across the batch: bindings with 2 and 1 storage objects need 3
  // distinct ids.
  Need(bindings.SelectMany(b=>b.Storage.Values.Select(obj=>Key(obj.ID))).Distinct(StringComparer.OrdinalIgnoreCase).Count()==bindings.Sum(b=>b.Storage.Count),"OUT_OF_SCOPE","A projected source may be edited only once in the batch.");return bindings;
 }
 /// <summary>
 /// Batch counterpart of the single-edit path in Execute, with the same stages, undo handling and
 /// error reporting.
 /// </summary>
 private static Result ExecuteBatch(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
 {
  // changedBase records whether any native geometry was assigned. The error path uses it to decide
  // between "not started" and "unknown outcome".
  var run=new WriteRun(job,state,log,"model_sketch_batch_checkpoint");var changedBase=false;
  try
  {
   // Resolution and the starting volume are read inside a short read transaction, which is closed
   // before any write.
   Binding[] bindings;ModelFeatureOracle.Metrics original;using(var read=state.Document.Database.TransactionManager.StartTransaction()){bindings=ResolveBatch(args,state,read,job.CheckCancellation);original=ModelFeatureOracle.Read((Solid3d)read.GetObject(bindings[0].Source,OpenMode.ForRead));}
   run.Checkpoint("edited_contours_validated");
   foreach(var binding in bindings)ModelViewFollowers.CheckStandalone(binding.Body,binding.Views,job.CheckCancellation);
   // The undo point opens only after every check passes, and cancellation is checked once more
   // before the first write.
   run.Tracker=new McUndoPoint(false);run.Tracker.Start();job.CheckCancellation();
   // For each binding, the loop finds the request edit with the same sketch id. changedBase is set
   // before assignment, so a failure inside the assignment still counts as a possible change.
   foreach(var binding in bindings)
   foreach(var e in args.Operations.Cast<ModelSketchEdit>().Single(edit=>edit.SketchId.Equals(Key(binding.Sketch.ID),StringComparison.OrdinalIgnoreCase)).Elements){run.Checkpoint("geometry_set_before");using(var g=Create(e.Geometry)){changedBase=true;binding.Storage[e.ElementId].Geometry=g;((McDbObject)binding.Storage[e.ElementId].DbEntity).Update();}}
   // Rebuilds the dependent native objects after all storage objects have been updated.
   run.Checkpoint("update_before");McObjectManager.UpdateAll();run.Checkpoint("update_returned");
   // Verification inside the undo point, before the commit. Its metrics are not used; a mismatch
   // throws.
   Snapshot(bindings,run);
   // BeginCommit comes before the undo point stops. The second verification then supplies the
   // final volume.
   run.Checkpoint("geometry_and_history_verified");job.BeginCommit();run.FinishTransaction();var final=Snapshot(bindings,run);
   // One change entry per sketch lists its edited element ids. Every entry carries the same body's
   // volume before and after.
   var bodyRef=new EntityRef(args.BridgeId,args.DocumentId,args.Operations[0].Handles[0]);var mapping=bindings.Select(binding=>new ModelSketchChange(bodyRef,Key(binding.Sketch.ID),((ModelSketchEdit)args.Operations.Single(candidate=>((ModelSketchEdit)candidate).SketchId.Equals(Key(binding.Sketch.ID),StringComparison.OrdinalIgnoreCase))).Elements.Select(element=>element.ElementId).ToArray(),original.Volume,final.Volume)).ToArray();
   // The warnings tell callers that rollback is not guaranteed and that no constraints were
   // created or solved.
   var result=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,[bodyRef],[],[],[],"not_guaranteed",null,null,mapping,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null),context,["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.","MODEL_SKETCH_BATCH_CHANGED: One body and all selected sketches rebuilt together. Refresh history, topology and views. MCS constraints were not created or solved."]);
   // View follower warnings are added before the result is recorded as committed.
   result=ModelViewFollowers.WithWarnings(result,bindings.Select(value=>value.Views).ToArray());job.RecordCommit(result);run.Checkpoint("commit_recorded");return result;
  }
  catch(Exception ex){if(job.CommittedResult is not null)return job.CommittedResult;Exception? cleanup=null;try{run.FinishTransaction();}catch(Exception cleanupEx){cleanup=cleanupEx;}var unknown=changedBase||cleanup!=null;return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":ex is DomainException d?d.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_FAILED",unknown?"Sketch batch is unverified; inspect this model and refresh its history before another dependent edit.":"Sketch batch did not start.",unknown?"unknown":"not_started",context,new{code=ex is DomainException de2?de2.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_FAILED",stage=run.Stage,message=ex.Message,details=(ex as DomainException)?.Error.details,cleanup_error=cleanup?.Message});}
 }
 /// <summary>
 /// Entry point for model sketch edits. A short transaction decides whether the composition writer
 /// owns the request.
 /// </summary>
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
 {
  bool composition;using(var check=state.Document.Database.TransactionManager.StartTransaction())composition=ModelSketchCompositionWriter.Handles(args,state,check,job.CheckCancellation);
  if(composition)return ModelSketchCompositionWriter.Execute(args,state,job,context,log);
  // Requests with several operations go to the batch path, and a single edit continues below.
  if(args.Operations.Length>1)return ExecuteBatch(args,state,job,context,log);
  var run=new WriteRun(job,state,log,"model_sketch_checkpoint");var changedBase=false;Binding? b=null;
  try
  {
   // b stays available to the catch block, although the error path does not read it.
   EntityRef bodyRef;ModelFeatureOracle.Metrics original;using(var read=state.Document.Database.TransactionManager.StartTransaction()){b=Resolve(args,state,read,job.CheckCancellation);original=ModelFeatureOracle.Read((Solid3d)read.GetObject(b.Source,OpenMode.ForRead));}
   run.Checkpoint("edited_contour_validated");
   ModelViewFollowers.CheckStandalone(b.Body,b.Views,job.CheckCancellation);
   run.Tracker=new McUndoPoint(false);run.Tracker.Start();job.CheckCancellation();
   var edit=(ModelSketchEdit)args.Operations.Single();
   // Each element builds its new native geometry, assigns it to the mapped storage object and
   // updates that object's database entity. The temporary geometry is disposed right after.
   foreach(var e in edit.Elements){run.Checkpoint("geometry_set_before");using(var g=Create(e.Geometry)){changedBase=true;b.Storage[e.ElementId].Geometry=g;((McDbObject)b.Storage[e.ElementId].DbEntity).Update();}}
   run.Checkpoint("update_before");McObjectManager.UpdateAll();run.Checkpoint("update_returned");
   // Pre-commit verification; a mismatch throws and the undo point is closed in the catch block.
   Snapshot(b,run);
   run.Checkpoint("geometry_and_history_verified");job.BeginCommit();run.FinishTransaction();var final=Snapshot(b,run);
   // The result reports the body by the request's first handle.
   bodyRef=new EntityRef(args.BridgeId,args.DocumentId,((NanoCAD.Contracts.EditSpec)edit).Handles[0]);
   var result=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,[bodyRef],[],[],[],"not_guaranteed",null,null,[new ModelSketchChange(bodyRef,edit.SketchId,edit.Elements.Select(e=>e.ElementId).ToArray(),original.Volume,final.Volume)],null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null),context,["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.","MODEL_SKETCH_GEOMETRY_CHANGED: Existing identities and parameter values/expressions retained. Refresh history, topology and views. This direct geometry edit does not create or solve sketch constraints."]);
   result=ModelViewFollowers.WithWarnings(result,[b.Views]);job.RecordCommit(result);run.Checkpoint("commit_recorded");return result;
  }
  catch(Exception ex)
  {
   // A commit that was already recorded wins over a later failure. Otherwise the undo point is
   // closed and any cleanup failure is kept. If geometry may have changed or cleanup failed, the
   // outcome is WRITE_OUTCOME_UNKNOWN. Otherwise the code comes from the DomainException, from
   // cancellation or is MODEL_SKETCH_FAILED, and the details name the stage reached.
   if(job.CommittedResult is not null)return job.CommittedResult;Exception? cleanup=null;try{run.FinishTransaction();}catch(Exception cleanupEx){cleanup=cleanupEx;}var unknown=changedBase||cleanup!=null;return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":ex is DomainException d?d.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_FAILED",unknown?"Sketch edit is unverified; inspect this model and refresh its history before another dependent edit.":"Sketch edit did not start.",unknown?"unknown":"not_started",context,new{code=ex is DomainException de2?de2.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_FAILED",stage=run.Stage,message=ex.Message,details=(ex as DomainException)?.Error.details,cleanup_error=cleanup?.Message});
  }
 }
 /// <summary>
 /// Returns only the snapshot's history nodes. For nodes that are finishes, edge_ids is replaced by
 /// its count; for example, three ids become edge_count 3, so those nodes compare by edge count
 /// rather than by edge identity.
 /// </summary>
 private static JsonElement IgnoreEdgeIds(JsonElement snapshot,McObjectId[] finishes)
 {var nodes=JsonNode.Parse(snapshot.GetProperty("nodes").GetRawText())!.AsArray();if(finishes.Length>0)foreach(var node in nodes)if(finishes.Any(id=>node!["mc_id"]!.GetValue<string>().Equals(Key(id),StringComparison.OrdinalIgnoreCase))){var parameters=node!["parameters"]!.AsObject();parameters["edge_count"]=(JsonNode?)parameters["edge_ids"]?.AsArray().Count;parameters.Remove("edge_ids");}return Wire.Element(nodes);}
 /// <summary>
 /// Returns the external sources with geometry removed only from the edited sources. Any geometry
 /// change in an unedited source still makes the comparison fail.
 /// </summary>
 private static JsonElement SourcesStripped(JsonElement snapshot,HashSet<string> ids){var array=JsonNode.Parse(snapshot.GetProperty("external_sources").GetRawText())!.AsArray();foreach(var entry in array)if(ids.Contains(entry!["id"]!.GetValue<string>()))entry.AsObject().Remove("geometry");return Wire.Element(array);}
 /// <summary>
 /// Drops element geometry and keeps frame, metadata and element identities, for comparisons that
 /// must ignore shape.
 /// </summary>
 internal static JsonElement WithoutGeometry(JsonElement sketch){var node=JsonNode.Parse(sketch.GetRawText())!;foreach(var element in node["elements"]!.AsArray())element!.AsObject().Remove("geometry");return Wire.Element(node);}
 /// <summary>
 /// Re-reads the model after a single edit and throws unless only the requested geometry changed.
 /// On success it returns the body metrics.
 /// </summary>
 private static ModelFeatureOracle.Metrics Snapshot(Binding b,WriteRun run)
 {
  var job=run.Job;job.CheckCancellation();
  var current=ModelParameterSnapshot.Capture(b.SnapshotArgs,run.State,job.CheckCancellation);ModelParameterSnapshot.Healthy(current);
  // These snapshot sections must be equivalent to the ones captured before the write.
  foreach(var protectedField in new[]{"handles","variables","body","last_item","owner"})Need(ModelParameterSnapshot.Equivalent(b.Before.GetProperty(protectedField),current.GetProperty(protectedField)),"MODEL_STATE_UNAVAILABLE","Sketch edit changed protected "+protectedField+".");
  var editedSources=b.Storage.Values.Select(obj=>Key(obj.ID)).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // History may differ only in finish edge ids, and external sources only in the geometry of the
  // edited sources.
  Need(ModelParameterSnapshot.Equivalent(IgnoreEdgeIds(b.Before,b.Finishes),IgnoreEdgeIds(current,b.Finishes)),"MODEL_STATE_UNAVAILABLE","Sketch edit changed protected model history.");Need(ModelParameterSnapshot.Equivalent(SourcesStripped(b.Before,editedSources),SourcesStripped(current,editedSources)),"MODEL_STATE_UNAVAILABLE","Unselected source geometry or source bindings changed.");
  // Every element in Desired must be present with matching geometry, so edited elements must have
  // their new shape and unedited ones must be unchanged.
  var s=Wire.Element(SketchGeometryReader.Read(b.Sketch,job.CheckCancellation));var solved=s.GetProperty("elements");var actual=solved.EnumerateArray().ToDictionary(e=>e.GetProperty("element_id").GetString()!,StringComparer.OrdinalIgnoreCase);foreach(var expected in b.Desired.GetProperty("elements").EnumerateArray())Need(actual.TryGetValue(expected.GetProperty("element_id").GetString()!,out var candidate)&&SketchGeometryComparison.Same(expected.GetProperty("geometry"),candidate.GetProperty("geometry")),"NATIVE_GEOMETRY_MISMATCH","Sketch element geometry differs from the requested shape.");
  Need(ModelParameterSnapshot.Equivalent(WithoutGeometry(b.Desired),WithoutGeometry(s)),"MODEL_STATE_UNAVAILABLE","Sketch frame, metadata or element identities changed.");
   // Each other sketch is located through the tail feature that uses it and must read exactly as
   // it did before the write.
   foreach(var other in b.OtherSketches){var id=b.Features.Single(f=>Key(f.Sketch)==other.Key).Sketch;Need(ModelParameterSnapshot.Equivalent(other.Value,Wire.Element(SketchGeometryReader.Read(id.GetObjectOfType<PlanarSketch>()!,job.CheckCancellation))),"MODEL_STATE_UNAVAILABLE","Another sketch changed.");}
  // Metrics are read in a fresh transaction so that they reflect the rebuilt solid. The followed
  // views are verified afterwards.
  using var result=run.State.Document.Database.TransactionManager.StartTransaction();
  var metrics=ModelFeatureOracle.Read((Solid3d)result.GetObject(b.Source,OpenMode.ForRead));ModelViewFollowers.Verify(b.Body,b.Views,job.CheckCancellation,true);return metrics;
 }
 /// <summary>
 /// Batch verification based on the first binding; ResolveBatch already required all bindings to
 /// agree on body, snapshot, finishes and views.
 /// </summary>
 private static ModelFeatureOracle.Metrics Snapshot(Binding[] bindings,WriteRun run)
 {
  var job=run.Job;job.CheckCancellation();
  Binding first=bindings[0];
  var current=ModelParameterSnapshot.Capture(first.SnapshotArgs,run.State,job.CheckCancellation);ModelParameterSnapshot.Healthy(current);
  foreach(var protectedField in new[]{"handles","variables","body","last_item","owner"})Need(ModelParameterSnapshot.Equivalent(first.Before.GetProperty(protectedField),current.GetProperty(protectedField)),"MODEL_STATE_UNAVAILABLE","Batch changed protected "+protectedField+".");
  Need(ModelParameterSnapshot.Equivalent(IgnoreEdgeIds(first.Before,first.Finishes),IgnoreEdgeIds(current,first.Finishes)),"MODEL_STATE_UNAVAILABLE","Batch changed protected native history nodes.");
  var editedSources=new HashSet<string>(bindings.SelectMany(b=>b.Storage.Values).Select(obj=>Key(obj.ID)),StringComparer.OrdinalIgnoreCase);
  // The stripped geometry covers the sources edited by any sketch in the batch.
  Need(ModelParameterSnapshot.Equivalent(SourcesStripped(first.Before,editedSources),SourcesStripped(current,editedSources)),"MODEL_STATE_UNAVAILABLE","Unselected source geometry or projection bindings changed.");
  // after holds the pre-write reading of every sketch, keyed by id. byKey picks out the sketches
  // the batch edits.
  var byKey=bindings.ToDictionary(b=>Key(b.Sketch.ID),StringComparer.OrdinalIgnoreCase);var after=new Dictionary<string,JsonElement>(first.OtherSketches,StringComparer.OrdinalIgnoreCase){[Key(first.Sketch.ID)]=first.Geometry};
  // Tail entries whose sketch id is null are skipped. Each remaining sketch is re-read once.
  foreach(var f in first.Features)if(!f.Sketch.IsNull){
   var id=Key(f.Sketch);var solved=Wire.Element(SketchGeometryReader.Read(f.Sketch.GetObjectOfType<PlanarSketch>()!,job.CheckCancellation));
   // An unedited sketch must match its earlier reading exactly. An edited one is checked against
   // its own Desired geometry and its metadata.
   if(!byKey.TryGetValue(id,out var b))Need(ModelParameterSnapshot.Equivalent(after[id],solved),"MODEL_STATE_UNAVAILABLE","Unselected model sketch changed.");else{
    var actual=solved.GetProperty("elements").EnumerateArray().ToDictionary(e=>e.GetProperty("element_id").GetString()!,StringComparer.OrdinalIgnoreCase);foreach(var expected in b.Desired.GetProperty("elements").EnumerateArray())Need(actual.TryGetValue(expected.GetProperty("element_id").GetString()!,out var candidate)&&SketchGeometryComparison.Same(expected.GetProperty("geometry"),candidate.GetProperty("geometry")),"NATIVE_GEOMETRY_MISMATCH","Edited sketch differs from requested WCS geometry.");
     Need(ModelParameterSnapshot.Equivalent(WithoutGeometry(b.Desired),WithoutGeometry(solved)),"MODEL_STATE_UNAVAILABLE","Sketch identity or metadata changed.");}}
  // The final metrics come from a fresh transaction, and the first binding's views are verified
  // for the whole batch.
  using var final=run.State.Document.Database.TransactionManager.StartTransaction();var metrics=ModelFeatureOracle.Read((Solid3d)final.GetObject(first.Source,OpenMode.ForRead));ModelViewFollowers.Verify(first.Body,first.Views,job.CheckCancellation,true);return metrics;
 }
}

/*
 * Appends an associative move or rotate feature to a native 3D solid's history, or edits the
 * parameters of the placement that already ends that history. Preflight and Execute both go
 * through Resolve, which checks the document, the target body, its history and the caller's
 * expected state, and takes a "before" parameter snapshot. Execute makes the native change under
 * an undo tracker and calls UpdateAll. It then checks the snapshots twice: before commit and again
 * after tracking stops. Any failure after native work starts is reported as an unknown outcome,
 * not as a clean failure.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices; using Multicad.DatabaseServices.Constraints; using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry; using Multicad.Mc3D;
using NanoCAD.Contracts; using NanoCAD.Ipc; using Teigha.DatabaseServices;
namespace NanoCADBridge{
internal static class ModelPlacementWriter{
 /// <summary>
 /// Throws a DomainException that carries the given code and message whenever the condition is
 /// false; every check in this class goes through it.
 /// </summary>
 private static void Need(bool ok,string code,string message){ if(!ok)throw new DomainException(code,message,false,null);}
 /// <summary>
 /// True if any operation is a placement edit; Preflight then requires that it be the only
 /// operation.
 /// </summary>
 internal static bool Handles(ModifyArguments args)=>args.Operations.Any(e=>e is ModelPlacementEdit);
 internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null){
  // Case-insensitive set of the names of loaded assemblies, used to confirm the MultiCAD
  // assemblies are already present.
  var assemblies=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
  Need(assemblies.Contains("mapimgd")&&assemblies.Contains("MapiBaseTypes"),"CAPABILITY_UNAVAILABLE","MultiCAD must already be loaded.");
  Need(args.Operations.Length==1&&args.Operations[0]is ModelPlacementEdit,"INVALID_ARGUMENT","One placement must be the sole operation.");
  Resolve(args,state,tx,cancel);
 }
 /// <summary>
 /// Runs every read-only check for a placement edit and gathers what Execute needs into a Binding;
 /// it writes nothing to the document.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)] private static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null){
  var edit=(ModelPlacementEdit)args.Operations.Single();var db=state.Document.Database;
  var modelSpace=((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
  Need(db.CurrentSpaceId==modelSpace,"OUT_OF_SCOPE","Activate Model Space.");
  var native=McDocument.ActiveDocument;
  // Both paths are made absolute and compared case-insensitively, so the active native document
  // must be the same named file as the bridge's document.
  Need(native!=null&&state.Document.IsNamedDrawing&&!string.IsNullOrEmpty(native.Path)&&string.Equals(Path.GetFullPath(native.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","Use the matching named native document.");
  var id=CadStructureWriter.Find(db,edit.Handles[0]);
  var body=tx.GetObject(id,OpenMode.ForRead) as Solid3d;
  // The exact-type check rejects subclasses of Solid3d, and the owner check rejects bodies that
  // are not directly in Model Space.
  Need(body!=null&&body.GetType()==typeof(Solid3d)&&body.OwnerId==modelSpace,"OUT_OF_SCOPE","Select an exact top-level native model representation.");
  var layer=(LayerTableRecord)tx.GetObject(body.LayerId,OpenMode.ForRead);
  Need(!layer.IsLocked&&!layer.IsFrozen&&!layer.IsOff&&!layer.IsDependent,"LAYER_UNAVAILABLE","Body layer unavailable.");
  // Maps the database handle into the native document and requires that the object found there
  // reports that same id.
  var mcId=McObjectId.FromHandle(id.Handle.Value,native.ID);var mine=mcId.GetObjectOfType<Mc3dSolid>();Need(mine!=null&&mine.ID==mcId,"OBJECT_IDENTITY_MISMATCH","Native model identity unavailable.");
  // Optimistic concurrency: the caller's last_item_id must still be the solid's last history item,
  // or the request is refused.
  var last=mine.LastPartItemID;Need(last.ToString().Equals(edit.ExpectedLastItemId,StringComparison.OrdinalIgnoreCase),"PRECONDITION_FAILED","Refresh current last_item_id.");
  var historyRead=ModelInventoryBudget.History(mine,cancel);Need(historyRead.Count>0,"HISTORY_UNAVAILABLE","Native history is empty.");var history=historyRead.ToArray();
  var sources=ProjectedHistorySources.Read(mine,history,state,tx,cancel);ProjectedHistorySources.Healthy(history,sources,null,null);
  var ids=ModelPlacementHistory.Ids(history);var currentPlacement=edit.ExpectedPlacement!=null;
  var external=sources.Select(s=>s.id).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Every history item must be the body itself, a recorded external source, one of the listed
  // sketch or extrude/revolve kinds, or an existing placement.
  Need(history.All(i=>i==mine.ID||external.Contains(i.ToString())||i.GetObjectOfType<PlanarSketch>()!=null||i.GetObjectOfType<SketchProfile>()!=null||i.GetObjectOfType<ProjectionSketchEnt>()!=null||i.GetObjectOfType<ExtrudeFeature>()!=null||i.GetObjectOfType<RevolveFeature>()!=null||ModelPlacementHistory.IsPlacement(i)),"OUT_OF_SCOPE","Placement currently covers sketch-based extrusion/revolution histories; other feature kinds require their own rebuild verification.");
  // Reads each existing placement, checking cancellation before each one; these results are not
  // kept, and the final placement is read again below when editing.
  ModelPlacement? previous=null;foreach(var i in ids){if(cancel!=null)cancel();ModelPlacementHistory.Read(i);}
  if(currentPlacement){
   // Editing is only allowed when the last history item is itself a placement; otherwise the
   // caller must append a new one.
   Need(ids.Contains(mine.LastPartItemID),"OUT_OF_SCOPE","Only the final associative placement can be edited; append for an additional transform.");
   previous=ModelPlacementHistory.Read(mine.LastPartItemID);
   Need(ModelPlacementHistory.Same(previous,edit.ExpectedPlacement!),"PRECONDITION_FAILED","Expected final placement changed.");
   using(var vars=((McEntity)mine).DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.Solver2d)){
    Need(vars!=null,"CAPABILITY_UNAVAILABLE","Variable manager unavailable.");
    foreach(var i in ModelPlacementHistory.Variables(mine.LastPartItemID)){var info=vars.GetVariableInfo(i);var consumers=vars.GetDependentOnVariables(i);var solids=vars.GetDependentOn3dObjects(i);
     // Each placement variable must hold a plain invariant-culture number, for example "12.5" but
     // not "d1*2", feed no other variable, and drive no 3D object other than the final placement.
     Need(!i.IsNull&&info!=null&&double.TryParse(info.Expression,NumberStyles.Float,CultureInfo.InvariantCulture,out var value)&&double.IsFinite(value)&&consumers is {Count:0}&&solids!=null&&solids.All(c=>c==mine.LastPartItemID),"OUT_OF_SCOPE","Placement parameters driven by formulas or shared consumers are protected.");}}}
  // Reuses the parameter-snapshot machinery for the same solid handle, so the before and after
  // states are captured the same way.
  var parameterArgs=new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,edit.Handles[0],"","",0,null,false,null);
  var before=ModelParameterSnapshot.Capture(parameterArgs,state,cancel);ModelParameterSnapshot.Healthy(before);ModelPlacementHistory.Sequence(before,cancel);
  return new(mine,id,history,parameterArgs,before,previous);}
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
  // stage, attempted, featureId and anchorId are read by the catch block to describe how far the
  // write got.
  string stage="preparation";var attempted=false;McUndoPoint? tracker=null;McObjectId featureId=McObjectId.Null;var anchorId=McObjectId.Null;
  void StageChanged(string s){stage=s;log.Write(job.Operation,job.OriginalRequestId,"model_placement_checkpoint",0,s,job.OperationId);}
  // Clears the field before stopping, so a second call does nothing, and disposes the undo point
  // even if Stop throws.
  void StopTracking(){var value=tracker;tracker=null;if(value==null)return;try{value.Stop();}finally{value.Dispose();}}
  try{
   var edit=(ModelPlacementEdit)args.Operations.Single();
   Binding b;string layer;
   using(var tx=state.Document.Database.TransactionManager.StartTransaction()){
    // Resolve runs again inside a short transaction; the layer read here is compared after the
    // update to catch layer changes.
    b=Resolve(args,state,tx,job.CheckCancellation);var entity=(Solid3d)tx.GetObject(b.Source,OpenMode.ForRead);layer=entity.Layer;ModelFeatureOracle.Read(entity);
   }
   // The undo tracker starts only after the source is verified and the read transaction is closed.
   StageChanged("source_verified");job.CheckCancellation();tracker=new McUndoPoint(false);tracker.Start();
   var p=edit.Placement.Vector;
   if(b.Previous==null){
    attempted=true;StageChanged("append_before");HistoryItem item;
    if(edit.Placement.Kind=="move")item=b.Body.addAssocMoveFeature(new(p.X,p.Y,p.Z),false);
    else{
     // A new WorkPoint serves as the rotation pivot; its id is recorded at once so a later failure
     // can report it.
     var c=edit.Placement.Center;var wp=new WorkPoint();McObjectManager.Add2Document(wp.DbObject);anchorId=wp.ID;
     Need(wp.SetFixedDefinition(new(c.X,c.Y,c.Z)),"MODEL_UPDATE_FAILED","Fixed WorkPoint definition rejected.");
     wp.DbEntity.Layer=layer;wp.DbEntity.Visibility=1;wp.DbEntity.Update();McObjectManager.UpdateAll();
     // First tries to bind the pivot as a local-frame reference on the WorkPoint; if Init returns
     // false, it falls back to a parameter that holds only the WorkPoint id.
     var geom=new McGeomParam();var snapped=geom.Init(wp.ID,wp.Position,McObjectId.Null,GeomParamCoordSys.Local);if(!snapped)geom=new McGeomParam{ID=wp.ID};
     // Each coordinate must resolve within 1e-7 of the requested center: (10,0,5) passes as
     // (10.00000005,0,5) but fails as (10.000001,0,5).
     var actualPoint=Point3d.Origin;Need(geom.CalculatePoint(ref actualPoint)&&Math.Abs(actualPoint.X-c.X)<1e-7&&Math.Abs(actualPoint.Y-c.Y)<1e-7&&Math.Abs(actualPoint.Z-c.Z)<1e-7,"MODEL_UPDATE_FAILED","Explicit WorkPoint reference did not resolve to the requested center.");
     // The checkpoint records which binding path succeeded; the anchor is then hidden.
     StageChanged(snapped?"anchor_snap_verified":"anchor_identity_point_verified");wp.DbEntity.Visibility=0;wp.DbEntity.Update();
     var r=b.Body.addAssocRotateFeature(geom);Need(r!=null,"MODEL_UPDATE_FAILED","Native rotation creation failed.");r.RotateX=p.X;r.RotateY=p.Y;r.RotateZ=p.Z;item=r;
    }
    // Finds the history item the caller named as last, so the new feature can be ordered directly
    // after it.
    Need(item!=null,"MODEL_UPDATE_FAILED","Native placement creation failed.");featureId=item.ID;var before=b.Contents.Single(i=>i.ToString().Equals(edit.ExpectedLastItemId,StringComparison.OrdinalIgnoreCase));
    // The predecessor is set only when it differs, and is then read back to confirm the order
    // held.
    if(item.OrderObjBefore!=before)Need(item.SetOrderObjBefore(before,false),"MODEL_UPDATE_FAILED","Placement predecessor was rejected.");Need(item.OrderObjBefore==before,"MODEL_UPDATE_FAILED","Placement order was not retained.");
   }else{
    // Edit path: the feature is the current last item, and its offset or angles are overwritten in
    // place.
    featureId=b.Body.LastPartItemID;attempted=true;StageChanged("parameter_set_before");
    if(edit.Placement.Kind=="move")featureId.GetObjectOfType<AssocMoveFeature>().AssocOffset=new(p.X,p.Y,p.Z);
    else{var r=featureId.GetObjectOfType<AssocRotateFeature>();r.RotateX=p.X;r.RotateY=p.Y;r.RotateZ=p.Z;}}
   // UpdateAll recomputes the model; the checkpoints around it show whether a failure came before
   // or after recomputation returned.
   StageChanged("update_before");McObjectManager.UpdateAll();StageChanged("update_returned");
   void Verify(){
    job.CheckCancellation();Need(b.Body.LastPartItemID==featureId&&featureId.GetObjectOfType<HistoryItem>().HostSolidID==b.Body.ID,"MODEL_STATE_UNAVAILABLE","Placement identity or ownership changed.");
    Need(ModelPlacementHistory.Same(ModelPlacementHistory.Read(featureId),edit.Placement),"MODEL_UPDATE_FAILED","Placement parameters or fixed pivot differ from request.");
    var afterSnapshot=ModelParameterSnapshot.Capture(b.SnapshotArgs,state,job.CheckCancellation);ModelParameterSnapshot.Healthy(afterSnapshot);
    var variables=ModelPlacementHistory.Variables(featureId).Select(i=>i.ToString()).ToHashSet();
    // The set holds distinct id strings, so the feature must expose three different non-null
    // variables.
    Need(variables.Count==3&&!ModelPlacementHistory.Variables(featureId).Any(i=>i.IsNull),"MODEL_STATE_UNAVAILABLE","Three native placement variables required.");
    foreach(var k in new[]{"owner","body"})Need(ModelParameterSnapshot.Equivalent(b.Before.GetProperty(k),afterSnapshot.GetProperty(k)),"MODEL_STATE_UNAVAILABLE","Placement changed "+k+".");
    // Variables of the placement feature are dropped from both snapshots; every other variable
    // must keep its value and expression.
    Need(ModelParameterSnapshot.Equivalent(Filtered(b.Before,"variables",e=>!variables.Contains(e.GetProperty("mc_id").GetString()!)),Filtered(afterSnapshot,"variables",e=>!variables.Contains(e.GetProperty("mc_id").GetString()!))),"MODEL_STATE_UNAVAILABLE","Unrelated parameter values/expressions changed.");
    string? anchor=anchorId.IsNull?null:anchorId.ToString();
    // The after snapshot may gain only the new anchor as an external source; all earlier sources
    // must be unchanged.
    Need(ModelParameterSnapshot.Equivalent(b.Before.GetProperty("external_sources"),Filtered(afterSnapshot,"external_sources",e=>e.GetProperty("id").GetString()!=anchor)),"MODEL_STATE_UNAVAILABLE","Prior source geometry or bindings changed.");
    // Nodes for the placement feature, the body and, in the after set, the anchor are excluded;
    // the rest must match apart from order links.
    var beforeNodes=b.Before.GetProperty("nodes").EnumerateArray().Where(n=>n.GetProperty("mc_id").GetString()!=featureId.ToString()&&n.GetProperty("mc_id").GetString()!=b.Body.ID.ToString()).ToArray();
    var afterNodes=afterSnapshot.GetProperty("nodes").EnumerateArray().Where(n=>n.GetProperty("mc_id").GetString()!=featureId.ToString()&&n.GetProperty("mc_id").GetString()!=anchor&&n.GetProperty("mc_id").GetString()!=b.Body.ID.ToString()).ToArray();
    var beforeSequence=ModelPlacementHistory.Sequence(b.Before);
    // With history [A,B], appending F must give [A,B,F]; editing must leave [A,B] unchanged.
    Need(((b.Previous==null)?beforeSequence.Append(featureId.ToString()).ToArray():beforeSequence).SequenceEqual(ModelPlacementHistory.Sequence(afterSnapshot),StringComparer.OrdinalIgnoreCase),"MODEL_STATE_UNAVAILABLE","Placement changed the ordered feature chain.");
    Need(ModelParameterSnapshot.Equivalent(ModelPlacementHistory.WithoutOrderLinks(beforeNodes),ModelPlacementHistory.WithoutOrderLinks(afterNodes)),"MODEL_STATE_UNAVAILABLE","Placement changed earlier history parameters, dependencies, ownership or status.");
    // The anchor handle is looked up only when an anchor was created; it decides which inventory
    // rule applies below.
    using var afterTxn=state.Document.Database.TransactionManager.StartTransaction();var anchorHandle=anchorId.IsNull?null:ModelPlacementHistory.SourceId(state,afterTxn,anchorId).Handle.ToString();
    // The document inventory (a fingerprint) stays the same, or gains only the anchor as one more top-level entity.
    Need(anchorHandle==null?ModelParameterSnapshot.Equivalent(b.Before.GetProperty("handles"),afterSnapshot.GetProperty("handles")):afterSnapshot.GetProperty("handles").GetProperty("top_level_entities_loaded").GetInt64()==b.Before.GetProperty("handles").GetProperty("top_level_entities_loaded").GetInt64()+1,"MODEL_STATE_UNAVAILABLE","Unexpected native entity inventory change.");
    // Reopens the source solid in a new transaction and requires that its layer still matches the
    // one read before the change.
    using var verifyTxn=state.Document.Database.TransactionManager.StartTransaction();var entity=(Solid3d)verifyTxn.GetObject(b.Source,OpenMode.ForRead);ModelFeatureOracle.Read(entity);Need(entity.Layer==layer,"MODEL_STATE_UNAVAILABLE","Native placement changed the model layer.");}
   // Verification runs before BeginCommit while tracking is active, and again after tracking
   // stops; a failure in the second pass still reports an unknown outcome because attempted is
   // set.
   Verify();StageChanged("placement_and_history_verified");job.BeginCommit();StopTracking();Verify();
   var entityRef=new EntityRef(args.BridgeId,args.DocumentId,edit.Handles[0]);
   using var finalTxn=state.Document.Database.TransactionManager.StartTransaction();var anchorRef=anchorId.IsNull?null:new EntityRef(args.BridgeId,args.DocumentId,ModelPlacementHistory.SourceId(state,finalTxn,anchorId).Handle.ToString());
   // The result names the solid, the anchor when one exists, the feature id, the kind and the
   // variable ids, and marks rollback as not guaranteed.
   var result=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,[entityRef],[],anchorRef==null?[]:[anchorRef],[],"not_guaranteed",null,null,null,null,null,null,null,null,[new ModelPlacementChange(entityRef,featureId.ToString(),edit.Placement.Kind,ModelPlacementHistory.Variables(featureId).Select(i=>i.ToString()).ToArray(),anchorRef)],null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null),context,["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.","MODEL_PLACEMENT_CHANGED: Native history retained. Rotation uses a hidden fixed WorkPoint anchor; keep it with the model. Source sketches stay in their original frame. Refresh history/topology/views and inspect the placed group visually."]);
   // The recorded result lets the catch block return it if anything throws after this point.
   job.RecordCommit(result);return result;
  }catch(Exception ex){var committed=job.CommittedResult;if(committed!=null)return committed;Exception? cleanupFailure=null;try{StopTracking();}catch(Exception cleanup){cleanupFailure=cleanup;}
   // Once native work has started or cleanup has failed, the code is WRITE_OUTCOME_UNKNOWN;
   // otherwise it is the domain code, CANCELLED or MODEL_PLACEMENT_FAILED, with the stage and ids
   // in the details.
   var result=job.Error(attempted||cleanupFailure!=null?"WRITE_OUTCOME_UNKNOWN":ex is DomainException d?d.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_PLACEMENT_FAILED",attempted||cleanupFailure!=null?"Placement result is unverified; inspect this model and refresh its history before another dependent edit.":"Placement did not start.",attempted||cleanupFailure!=null?"unknown":"not_started",context,new{code=ex is DomainException same?same.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_PLACEMENT_FAILED",stage,message=ex.Message,details=(ex as DomainException)?.Error.details,feature_id=featureId.ToString(),anchor_id=anchorId.ToString(),cleanup_failure=cleanupFailure?.Message}) with{warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};return result;}}
 /// <summary>
 /// Source is the database id, Contents is the full native history, Before is the pre-change
 /// snapshot, and Previous is the placement being edited, or null when appending.
 /// </summary>
 private sealed record Binding(Mc3dSolid Body,ObjectId Source,McObjectId[] Contents,ModelParameterArguments SnapshotArgs,JsonElement Before,ModelPlacement? Previous);
 /// <summary>
 /// Builds a JSON array from the elements of one snapshot array field that pass the filter.
 /// </summary>
 internal static JsonElement Filtered(JsonElement s,string field,Func<JsonElement,bool> keep)=>Wire.Element(s.GetProperty(field).EnumerateArray().Where(keep).ToArray());}}

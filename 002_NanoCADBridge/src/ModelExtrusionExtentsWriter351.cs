/*
 * Applies one extrusion-extent revision to an existing native extrude feature of a MultiCAD part
 * in model space, and returns a receipt. Resolve checks scope, identity and the caller's expected
 * state, then builds a plan. Execute captures the state again, checks a worst-case receipt size,
 * opens an undo point, then sets direction, modes and drivers and rebuilds the part. It verifies
 * the result twice, once before and once after closing the undo point, and then records the
 * commit. Outcome builds the receipt both as a maximal estimate and for real, and Budget caps its
 * serialized size.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class
ModelExtrusionExtentsWriter351
{
 /// <summary>
 /// The DoesNotReturnIf(false) attribute lets the compiler's nullable flow analysis treat ok as
 /// true after this call, so callers can dereference values they just checked.
 /// </summary>
 static void Need([DoesNotReturnIf(false)] bool ok,
  string code,string message)=>
  ModelExtrusionExtentsState351.Need(ok,code,message);
 /// <summary>
 /// True if any operation is an extent spec; Resolve later rejects batches that hold anything but
 /// exactly one.
 /// </summary>
 internal static bool Handles(ModifyArguments args)=>
  args.Operations.Any(edit=>
   edit is ModelExtrusionExtentsSpec351);
 /// <summary>
 /// DriverIds is read from the feature before any change; by its use in Execute, index 0 is
 /// distance, 1 taper, 2 secondary distance and 3 secondary angle, and a null entry means no driver
 /// exists.
 /// </summary>
 sealed record Binding(
  ModelExtrusionExtentsSpec351 Edit,
  ModelExtrusionExtentsState351.Snapshot Before,
  ModelExtrusionExtentsState351.Plan Plan,
  McObjectId[] DriverIds);
 [MethodImpl(MethodImplOptions.NoInlining)]
 static Binding Resolve(
  ModifyArguments args,DocumentState state,
  Transaction tx,Action cancel)
 {
  Need(args.Operations.Length==1&&
   args.Operations[0] is
    ModelExtrusionExtentsSpec351,
   "INVALID_OPERATION_ORDER",
   "Supply one retained extrusion extent revision.");
  // Both the request and the drawing's stored INSUNITS must be millimeters, so the native
  // distances need no unit conversion.
  Need(args.Units=="Millimeters"&&
   args.TargetSpace=="model"&&
   state.Document.Database.Insunits==
    UnitsValue.Millimeters,
   "OUT_OF_SCOPE",
   "Use Millimeters in Model Space.");
  // Only checks assemblies already loaded into the AppDomain, by case-insensitive name; nothing is
  // loaded here.
  HashSet<string> loaded=
   AppDomain.CurrentDomain.GetAssemblies()
    .Select(v=>v.GetName().Name!)
    .ToHashSet(StringComparer.OrdinalIgnoreCase);
  Need(loaded.Contains("mapimgd")&&
   loaded.Contains("MapiBaseTypes"),
   "CAPABILITY_UNAVAILABLE",
   "MultiCAD must already be loaded.");
  ModelExtrusionExtentsSpec351 edit=
   (ModelExtrusionExtentsSpec351)args.Operations[0];
  McDocument drawing=
   ModelFeatureReorderState345.Scope(
    state,tx,null);
  // Single() throws unless exactly one handle was supplied; that exception is not a
  // DomainException, so Execute reports it as MODEL_EXTRUSION_EXTENTS_FAILED.
  ObjectId root=CadStructureWriter.Find(
   state.Document.Database,edit.Handles.Single());
  DBObject rr=tx.GetObject(root,OpenMode.ForRead);
  // Exact type equality rejects subclasses of Solid3d, and the owner must be the model space
  // record itself, not a nested block.
  Need(rr.GetType()==typeof(Solid3d)&&
   rr.OwnerId==ModelFeatureReorderState345.Model(
    state.Document.Database,tx),
   "OUT_OF_SCOPE",
   "Select the exact existing top-level native part representation.");
  // Maps the Teigha handle into a MultiCAD id within the resolved drawing.
  McObjectId rid=McObjectId.FromHandle(
   root.Handle.Value,drawing.ID);
  Mc3dSolid? body=rid.GetObjectOfType<Mc3dSolid>();
  // The solid must resolve back to the same id, and its current representation must be this very
  // root object.
  Need(body is not null&&body.ID==rid&&
   ModelHistoryEditGuard.CurrentRepresentation(
    body,state,tx,cancel)==root,
   "OBJECT_IDENTITY_MISMATCH",
   "Use the unique current native part representation.");
  // Optimistic concurrency check: the part's last history item must still equal what the caller
  // last read.
  Need(ModelExtrusionExtentsState351.Same(
    body.LastPartItemID,edit.ExpectedLastItemId),
   "PRECONDITION_FAILED","Refresh the native history terminal.");
  var history=ModelInventoryBudget.History(body,cancel);
  // SingleOrDefault throws when two history items match; a missing match yields the default id,
  // whose IsNull selects the null branch below.
  var target=history.SingleOrDefault(value=>
   ModelExtrusionExtentsState351.Same(
    value,edit.FeatureId));
  ExtrudeFeature? feature=target.IsNull?null:
   target.GetObjectOfType<ExtrudeFeature>();
  // The scope failure carries diagnostics describing the body and its history, so the caller can
  // see why the id did not resolve to an extrusion.
  if(feature is null||feature.ID!=target)
    throw new DomainException("OUT_OF_SCOPE",
     "Select this actual existing native extrusion.",
     details:ModelExtrusionScopeDiagnostics412.Describe(
      edit.FeatureId,body,drawing.ID,root,
      history,state,tx,cancel));
  var before=ModelExtrusionExtentsState351.Capture(
   body,feature,args,state,tx,cancel,true);
  // The extent token, profile id and sketch id must all match the caller's last read before a plan
  // is prepared.
  Need(ModelExtrusionExtentsState351.Same(
    before.Profile.ID,edit.ExpectedProfileId)&&
   ModelExtrusionExtentsState351.Same(
    before.Sketch.ID,edit.ExpectedSketchId)&&
   before.Token==edit.ExpectedExtentToken,
   "PRECONDITION_FAILED",
   "Exact extent/profile/parent/driver/consumer state changed; refresh extrusion_extent_ids.");
  var plan=ModelExtrusionExtentsState351.Prepare(
   before,edit,cancel);
  // Any direction other than "different" counts as Symmetric. Secondary mode, distance and angle
  // are compared only for "different", and the angles are compared in degrees. Example: a request
  // for "symmetric" with an empty Changed set on a feature that is already Symmetric yields true
  // and NO_CHANGE.
  bool unchanged=(int)feature.Direction==
    (edit.Direction=="different"
     ?(int)FeatureExtentDirection.Different
     :(int)FeatureExtentDirection.Symmetric)&&
   plan.Changed.Count==0&&
   (edit.Direction!="different"||feature.Extent2==
     ModelExtrusionExtentsState351.SecondaryMode(edit)&&
     (edit.Extent2!="distance"||
      ModelExtrusionExtentsState351.RequestedEqual(
       feature.Distance2,edit.NativeDistance2.Value))&&
     ModelExtrusionExtentsState351.RequestedEqual(
      feature.Angle2*180/Math.PI,
      edit.TaperAngle2.Value*180/Math.PI));
  Need(!unchanged,"NO_CHANGE",
   "The same native extents are already stored.");
  // Driver ids are captured before mutation so Execute can detect a mode switch that replaces
  // them.
  return new(edit,before,plan,
   ModelExtrusionExtentsState351.Variables(feature));
 }
 /// <summary>
 /// Runs every Resolve check without writing anything; the binding is discarded and a missing
 /// cancel callback becomes a no-op.
 /// </summary>
 internal static void Preflight(
  ModifyArguments args,DocumentState state,Transaction tx,
  Action? cancel=null)=>
  Resolve(args,state,tx,cancel??(()=>{}));
 /// <summary>
 /// Uses its own transaction, re-scoped to the retained drawing document, so a snapshot can be
 /// taken after the transaction Resolve used has closed.
 /// </summary>
 static ModelExtrusionExtentsState351.Snapshot Current(
  Binding binding,ModifyArguments args,DocumentState state,Action cancel)
 {
  using var tx=state.Document.Database.TransactionManager.StartTransaction();
  ModelFeatureReorderState345.Scope(
   state,tx,binding.Before.DrawingDocument);
  ExtrudeFeature feature=binding.Before.Feature.ID.GetObjectOfType<ExtrudeFeature>()!;
  Need(feature!=null,"MODEL_STATE_UNAVAILABLE","The retained native extrusion disappeared.");
  return ModelExtrusionExtentsState351.Capture(
   binding.Before.Body,feature,args,state,tx,cancel,true);
 }
 /// <summary>
 /// With estimate true, ids, handles, names and values are filled with maximal-width placeholders,
 /// so Budget can reject an oversized receipt before anything is changed.
 /// </summary>
 static Result Outcome(
  Binding binding,ModifyArguments args,WriteJob job,ReadContext context,
  ModelExtrusionExtentsState351.Snapshot after,bool estimate)
 {
  var before=new EntityRef(args.BridgeId,args.DocumentId,
   binding.Edit.Handles.Single());
  var rb=estimate?"FFFFFFFFFFFFFFFF":Validation.NormalizeHandle(after.Representation.Handle.ToString());
  var returned=new EntityRef(args.BridgeId,args.DocumentId,rb);
  // An estimate assumes the representation changed, so both the removed and the added lists are
  // counted in its size.
  bool representationChanged=estimate||before.handle!=returned.handle;
  string[] created=estimate
    ?["{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}",
      "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}"]
    :ModelExtrusionExtentsState351.CreatedVariables(binding.Before,after);
  var read=ModelExtrusionExtentsReader351.Describe(after);
  var metadata=estimate
    ?new ModelExtrusionOwnedMetadataChange357(
      int.MaxValue,new string('F',64),false,
    "all_prior_root_owned_records_owners_typed_values_and_dictionary_entry_order_retained; only_additive_resident_AssocManager_under_prior_owned_dictionary_with_verified_new_secondary_feature_drivers; private_manager_to_driver_mapping_unobserved")
    :ModelExtrusionOwnedMetadata357.Describe(
      binding.Before.Metadata,after.Metadata,job.CheckCancellation);
  if(estimate)
  {
    string max="{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}";
    var maximum=Wire.Element(new{id=max,name=new string('\uFFFF',8192),
     expression=new string('\uFFFF',8192),flags="Model3D, Reference",
     value=double.MaxValue,driving=true,units="native_angular_units_unverified",
     owner_id=max,dependencies=Array.Empty<string>(),consumers=new[]{max}});
    // Appends two maximal driver entries to match the two placeholder created ids above.
    read=read with{
     distance2_variable_id=max,
     taper_angle2_variable_id=max,driver_state=
      Wire.Element(read.driver_state.EnumerateArray()
       .Concat([maximum,maximum]).ToArray())};
  }
  // Changed ids are sorted case-insensitively; the affected ids exclude the changed ones, so each
  // id appears in one list only.
  var change=new ModelExtrusionExtentsChange351(
   0,
   before,
   returned,after.Body.ID.ToString(),
   after.Feature.ID
    .ToString(),
   after.Profile.ID
    .ToString(),
   after.Sketch.ID
    .ToString(),
   after.OwnerDocument,
   binding.Before.Views.LastHistoryItem.ToString(),representationChanged,
   read,
   binding.Plan.Changed.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),
   binding.Plan.Affected.Except(binding.Plan.Changed,StringComparer.OrdinalIgnoreCase)
    .OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray(),
   created,after.Downstream,after.UnobservedGeometry,metadata);
  // The before and returned references are listed as removed and added only when the
  // representation handle differs.
  ModelExtrusionExtentsOutput351 output=new(args.OperationId,
   "committed",false,[returned],
   representationChanged?[before]:[],
   representationChanged?[returned]:[],[],"not_guaranteed",[change]);
  // Conditional warnings are always included in an estimate to count their size; the final list
  // drops exact duplicates.
  string[] warnings=[.. binding.Before.Warnings
   .Concat(after.Warnings)
   .Concat(estimate
    ?["NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually."]
    :Array.Empty<string>())
   .Append("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.")
   .Append("NATIVE_EXTRUSION_EXTENTS_CHANGED: Refresh the returned body/history/variables and review the intended shape and linked drawings through MCP. Native Symmetric uses one retained length driver; body WCS bounds describe the complete part, not an isolated feature's span.")
   .Concat(estimate||metadata.added_manager_count>0
    ?["NATIVE_SECONDARY_MANAGER_ANCHORS_ADDED: Native secondary extrusion drivers and their selected-feature dependencies were verified. New resident AssocManager anchors were observed under an existing owned dictionary; all prior readable owned records, identities, owners and typed values remain checked. The SDK exposes no private manager-to-driver mapping; no per-driver manager ownership or complete private-state preservation is claimed."]
    :Array.Empty<string>())
   .Concat(after.UnobservedGeometry.Length>0
    ?["DERIVED_GEOMETRY_PARTLY_UNOBSERVED: Listed native identities/dependencies and available geometry remain checked; unsupported curve details are not claimed verified."]
    :Array.Empty<string>())
   .Distinct(StringComparer.Ordinal)];
  return Result.Ok(job.OriginalRequestId,output,context,warnings);
 }
 static void Budget(Result result,Action cancel)
 {
  cancel();
  // The limit applies to the UTF-8 bytes produced with the Wire.Json options, not to any CAD
  // object count.
  Need(JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=
   245760,"RESPONSE_LIMIT_EXCEEDED",
   "The complete extent receipt exceeds actual transport bytes; select/read a smaller related group, no CAD object-count ceiling is imposed.");
 }
 [MethodImpl(MethodImplOptions.NoInlining)]
 internal static Result Execute(
  ModifyArguments args,DocumentState state,WriteJob job,
  ReadContext context,JsonLog log)
 {
  // Tracks the last checkpoint reached, and is reported in the error details.
  string stage="preparation";
  Binding? binding=null;
  McUndoPoint? tracker=null;
  // Set just before the first native change; from then on a failure reports an unknown outcome
  // instead of not_started.
  bool mutating=false;
  try
  {
   // Resolve's transaction is disposed before mutation; Current then checks that the token and
   // inventory did not move in between.
   using(Transaction tx=state.Document.Database.TransactionManager
    .StartTransaction())
    binding=Resolve(args,state,tx,job.CheckCancellation);
   var current=Current(binding,args,state,job.CheckCancellation);
   Need(binding.Before.Token==current.Token&&
    binding.Before.Inventory.SetEquals(current.Inventory),
    "PRECONDITION_FAILED","Native state changed immediately before extent revision.");
   // The worst-case size check, including reserved view warnings, happens before the undo point,
   // so an oversize request fails cleanly.
   Budget(ModelViewFollowers.ReserveWarnings(
    Outcome(binding,args,job,context,current,true),
    binding.Before.Views),job.CheckCancellation);
   job.CheckCancellation();
   ModelViewFollowers.CheckStandalone(
    binding.Before.Body,binding.Before.Views,job.CheckCancellation);
   tracker=new McUndoPoint(false);
   tracker.Start();
   mutating=true;
   stage="set_native_extent_direction";
   log.Write(job.Operation,job.OriginalRequestId,
    "model_extrusion_extents351_checkpoint",0,stage,job.OperationId);
   var feature=binding.Before.Feature;
   var edit=binding.Edit;
   feature.TryModify(2);
   feature.Direction=(edit.Direction=="different"
    ?FeatureExtentDirection.Different
    :FeatureExtentDirection.Symmetric);
   // The primary extent is always set to Distance; the secondary mode is set only for "different".
   feature.Extent=ExtrudeParamExtType.Distance;
   if(edit.Direction=="different")
    feature.Extent2=ModelExtrusionExtentsState351.SecondaryMode(edit);
   // Only driver ids that existed before are compared, so newly created drivers in null slots
   // pass.
   var observedIds=ModelExtrusionExtentsState351.Variables(feature);
   for(int i=0;i<binding.DriverIds.Length;i++)
    if(!binding.DriverIds[i].IsNull) Need(
     observedIds[i]==binding.DriverIds[i],
     "MODEL_DRIVER_CHANGED",
     "Native mode activation replaced a protected owning driver ID.");
   stage="set_explicit_native_drivers";
   log.Write(job.Operation,job.OriginalRequestId,
    "model_extrusion_extents351_checkpoint",0,stage,job.OperationId);
   // Writes a driver only if it exists and the plan lists it as changed; angles reach drivers in
   // degrees, for example a taper of π/36 rad becomes 5.
   void Set(int index,double scalar)
   {
    var driverId=binding.DriverIds[index];
    if(!driverId.IsNull&&
     binding.Plan.Changed.Contains(driverId.ToString()))
     ModelNumericDriverEditor.Set(feature,driverId,
      scalar,edit.ReplaceDriverFormulas);
   }
   Set(0,edit.NativeDistance);
   Set(1,edit.TaperAngle*180/Math.PI);
   if(edit.Direction=="different")
   {
    if(edit.Extent2=="distance")
    {
     // Without a driver the feature property is set directly, and the raw value is kept as given,
     // with no degree conversion.
     if(binding.DriverIds[2].IsNull)
      feature.Distance2=edit.NativeDistance2.Value;
     else Set(2,edit.NativeDistance2.Value);
    }
    if(binding.DriverIds[3].IsNull)
     feature.Angle2=edit.TaperAngle2.Value;
    else Set(3,edit.TaperAngle2.Value*180/Math.PI);
   }
   feature.DbEntity.Update();
   McObjectManager.UpdateAll();
   stage="native_extent_values_updated";
   log.Write(job.Operation,job.OriginalRequestId,
    "model_extrusion_extents351_checkpoint",0,stage,job.OperationId);
   // Values are pushed to the entity and propagated before the rebuild, and propagated again after
   // it.
   Need(binding.Before.Body.RebuildPart(),
    "MODEL_UPDATE_FAILED",
    "The retained native part rebuild rejected its extents.");
   McObjectManager.UpdateAll();
   stage="native_rebuild_returned";
   log.Write(job.Operation,job.OriginalRequestId,
    "model_extrusion_extents351_checkpoint",0,stage,job.OperationId);
   var after=Current(binding,args,state,job.CheckCancellation);
   ModelExtrusionExtentsState351.Verify(
    binding.Before,after,edit,binding.Plan,job.CheckCancellation);
   Budget(Outcome(binding,args,job,context,after,false),
    job.CheckCancellation);
   stage="native_extents_verified";
   log.Write(job.Operation,job.OriginalRequestId,
    "model_extrusion_extents351_checkpoint",0,stage,job.OperationId);
   // The tracker is cleared before Stop, so the catch block will not stop the same undo point a
   // second time.
   job.BeginCommit();
   var point=tracker;
   tracker=null;
   if(point is not null)
    try{point.Stop();}
    finally{point.Dispose();}
   // Verified again after the undo point is closed, so the recorded receipt reflects the state
   // after finalization.
   after=Current(binding,args,state,job.CheckCancellation);
   ModelExtrusionExtentsState351.Verify(
    binding.Before,after,edit,binding.Plan,job.CheckCancellation);
   var committed=Outcome(binding,args,job,context,after,false);
   Budget(committed,job.CheckCancellation);
   // View warnings are added after the size check; their space was reserved in the estimate.
   committed=ModelViewFollowers.WithWarnings(
    committed,binding.Before.Views);
   job.RecordCommit(committed);
   stage="commit_recorded";
   log.Write(job.Operation,job.OriginalRequestId,
    "model_extrusion_extents351_checkpoint",0,stage,job.OperationId);
   return committed;
  }
  catch(Exception ex)
  {
   // If a commit was already recorded, that result is returned even when a later step throws.
   var committed=job.CommittedResult;
   if(committed is not null) return committed;
   // Closes any open undo point; a failure while doing so is kept in finish and makes the outcome
   // unknown.
   var cancel=tracker;tracker=null;Exception? finish=null;
   try
   {
    if(cancel is not null)
     try{cancel.Stop();}
     finally{cancel.Dispose();}
   }
   catch(Exception e){finish=e;}
   bool unknown=mutating||finish is not null;
   string code=
    ex is DomainException domain?domain.Error.code:
    ex is OperationCanceledException?"CANCELLED":
    "MODEL_EXTRUSION_EXTENTS_FAILED";
   // Truncates the exception message to 512 characters before it is placed in the error response.
   string message=ex.Message.Length>512?ex.Message[..512]:ex.Message;
   // An unknown outcome replaces both the code and the message, but the details still carry the
   // original code, stage and message.
   var result=job.Error(
    unknown?"WRITE_OUTCOME_UNKNOWN":code,
    unknown
     ?"Native extent revision started but remains unverified. Inspect this retained body/profile/driver state before dependent writes; no rollback is claimed. Replay only the identical request in this bridge lifetime."
     :message,
    unknown?"unknown":"not_started",context,
    new{code,stage,message,
     selected_body_handle=binding?.Before.Body.ID.ToString(),
     extrusion=binding?.Edit.FeatureId,
     expected_profile=binding?.Edit.ExpectedProfileId,
     expected_sketch=binding?.Edit.ExpectedSketchId,
     details=(ex as DomainException)?.Error.details,
     finalization_exception=finish?.GetType().Name})
   with{warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};
   return result;
  }
 }
}

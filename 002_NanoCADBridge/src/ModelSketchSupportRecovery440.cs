/*
 * Recovers a sketch whose native face support was lost by moving it onto an existing WorkPlane
 * chosen by the caller, while keeping the same sketch, profiles and dependent extrusions. Resolve
 * checks the single edit and gathers the body, sketch, target support and recovery scope into a
 * Binding; Assess adds the cycle check and the before snapshot. Preview runs the same assessment
 * without writing, and Preflight only validates. Execute resolves twice in separate transactions
 * and compares tokens, then opens an undo point, reassigns the support, rebuilds and verifies
 * through Finish before recording the commit. Outcome builds the receipt, and Budget caps its
 * serialized size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge {
 internal static class ModelSketchSupportRecovery440 {
  /// <summary>
  /// Ids are compared and reported in their ToString form, so every id in the receipt uses this
  /// text.
  /// </summary>
  static string Key(Multicad.McObjectId id)=>id.ToString();
  /// <summary>
  /// The DoesNotReturnIf(false) attribute tells flow analysis that code after a call may assume the
  /// condition held; the failure itself comes from ModelDatumPlaneState353.Need.
  /// </summary>
  static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code,string message)=>ModelDatumPlaneState353.Need(ok,code,message);
  /// <summary>
  /// Matches only when recover_lost_support is the JSON literal true; the string "true", the number
  /// 1 or a missing property leave the request to other handlers.
  /// </summary>
  internal static bool Handles(NanoCAD.Contracts.ModifyArguments args)=>args.Operations.Any(edit=>edit is NanoCAD.Contracts.ModelManufacturingEdit m&&m.Kind=="set_model_sketch_support"&&m.Definition.TryGetProperty("recover_lost_support",out var v)&&v.ValueKind==System.Text.Json.JsonValueKind.True);
  /// <summary>
  /// Holds everything Resolve gathers, so Execute, Outcome and Finish all work from one set of
  /// objects and the before snapshot.
  /// </summary>
  sealed record Binding(NanoCAD.Contracts.ModelManufacturingEdit Edit,NanoCAD.Contracts.ModelSketchSupportSpec396 Request,Multicad.Mc3D.Mc3dSolid Body,Multicad.Mc3D.PlanarSketch Sketch,ModelSketchSupportState396.Binding Support,ModelSketchSupportRecoveryState440.Scope Scope,ModelSketchSupportRecoveryState440.Snapshot Before);
  /// <summary>
  /// Checks run from cheap request shape to native lookups, so a malformed request fails before any
  /// document object is opened.
  /// </summary>
  static Binding Resolve(NanoCAD.Contracts.ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tx,System.Action cancel){
   // Exactly one operation is allowed; a batch with a recovery edit plus anything else is
   // rejected, not split.
   Need(args.Operations.Length==1&&args.Operations[0] is NanoCAD.Contracts.ModelManufacturingEdit,"INVALID_OPERATION_ORDER","Recover one retained sketch support per native request.");
   // Both the request and the drawing database must report millimetres, so a matching request
   // cannot run against a drawing in other units.
   Need(args.Units=="Millimeters"&&args.TargetSpace=="model"&&state.Document.Database.Insunits==Teigha.DatabaseServices.UnitsValue.Millimeters,"OUT_OF_SCOPE","Use Model Space and verified Millimeters.");
   var edit=(NanoCAD.Contracts.ModelManufacturingEdit)args.Operations[0];var request=NanoCAD.Contracts.ModelSketchSupportValidation396.Parse(edit.Definition,"definition",true);
   // Parsing alone does not enforce recovery mode; this line also needs a workplane target and an
   // expected old support id, which Assess later uses as the support to replace.
   Need(request.Kind=="workplane"&&request.RecoverLostSupport&&request.ExpectedSupportId!=null,"INVALID_ARGUMENT","Explicit lost-face recovery requires an exact existing WorkPlane and expected_support_id.");
   // Compared without regard to case with the body's current last history item; if the part
   // history has moved since the caller read it, the request fails with PRECONDITION_FAILED.
   var body=ModelDatumPlaneRevisionReader354.Body(edit.Handles.Single(),state,tx,cancel,true);Need(Key(body.LastPartItemID).Equals(edit.ExpectedLastItemId,System.StringComparison.OrdinalIgnoreCase),"PRECONDITION_FAILED","Refresh the selected failed part's current history terminal.");
   var owner=ModelProfileDiscovery348.OwnerDocument(body,state);var sketch=ModelSketchLifecycleReader362.Resolve(edit.FeatureId,owner,cancel);DrawingViewSketchWriteScope282.RequireSupported(sketch);
   var current=ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel);
   // The captured support carries the Plane, Token and Stored data used later by the cycle check,
   // token comparison and frame checks.
   var support=ModelSketchSupportState396.Capture(request,body,current,owner,state,tx,args.BridgeId,cancel,true);
   var (scope,before)=Assess(body,sketch,support,request.ExpectedSupportId!,request.FrameReferencePolicy,state,tx,cancel);return new(edit,request,body,sketch,support,scope,before);
  }
  static (ModelSketchSupportRecoveryState440.Scope,ModelSketchSupportRecoveryState440.Snapshot) Assess(Multicad.Mc3D.Mc3dSolid body,Multicad.Mc3D.PlanarSketch sketch,ModelSketchSupportState396.Binding support,string oldSupport,string policy,DocumentState state,Teigha.DatabaseServices.Transaction tx,System.Action cancel){
   // UseTargetDatum is true only for the exact policy "use_target_datum"; any other policy string
   // keeps the frame-preserving path.
   var scope=ModelSketchSupportRecoveryState440.Resolve(body,sketch,support.Support,oldSupport,cancel)with{UseTargetDatum=policy=="use_target_datum"};
   // Collects each stored node id of the chosen WorkPlane plus its source_feature_id when present.
   // For example, a node "P1" with source "S7", where S7 is in the affected set, fails with
   // CYCLIC_DEPENDENCY, because the WorkPlane would depend on the sketch being moved onto it.
   ModelSketchSupportRecoveryState440.Snapshot before;Need(!support.Stored.GetProperty("nodes").EnumerateArray().SelectMany(row=>row.GetProperty("state").TryGetProperty("source_feature_id",out var source)?new[]{row.GetProperty("id").GetString()!,source.GetString()!}:new[]{row.GetProperty("id").GetString()!}).Any(scope.Affected.Contains),"CYCLIC_DEPENDENCY","The chosen WorkPlane depends on the failed sketch or one of its retained consumers.");
   // The availability check runs after the snapshot and before any write, so a missing native path
   // fails during preparation with nothing changed.
   before=ModelSketchSupportRecoveryState440.Capture(body,scope,state,tx,cancel,true);NativeSketchSupportReassignment440.EnsureAvailable(scope.UseTargetDatum);
   return(scope,before);
  }
  /// <summary>
  /// Read-only counterpart of Execute: the old support comes from the sketch's current
  /// PlanarEntityID rather than from the caller, and the returned operation object is a complete
  /// request that can be submitted as the write.
  /// </summary>
  internal static System.Text.Json.JsonElement Preview(string handle,string sketchId,NanoCAD.Contracts.ModelSupportRecoveryPreview preview,DocumentState state,Teigha.DatabaseServices.Transaction tx,System.Action cancel){
   Need(state.Document.Database.Insunits==Teigha.DatabaseServices.UnitsValue.Millimeters,"OUT_OF_SCOPE","Sketch support recovery requires verified Millimeters.");var body=ModelDatumPlaneRevisionReader354.Body(handle,state,tx,cancel,true);
   var owner=ModelProfileDiscovery348.OwnerDocument(body,state);var sketch=ModelSketchLifecycleReader362.Resolve(sketchId,owner,cancel);DrawingViewSketchWriteScope282.RequireSupported(sketch);
   // Views that follow the body are checked here too, so a preview passes only when Execute would
   // pass the same view check.
   var support=ModelSketchSupportState396.ReadWorkPlane(preview.PlaneId,null,body,owner,state,tx,cancel);var (scope,before)=Assess(body,sketch,support,Key(sketch.PlanarEntityID),preview.FrameReferencePolicy,state,tx,cancel);ModelViewFollowers.CheckStandalone(body,before.Views,cancel);
   var designNode=before.Design.GetProperty("selected_sketch");
   // Retained consumers are the before contents that fall inside the affected scope; retired frame
   // references are listed only in target-datum mode and are empty otherwise.
   return NanoCAD.Contracts.Wire.Element(new{recovery_status="passed",write_status="not_evaluated",body=Key(body.ID),owner=Key(owner.ID),profiles=scope.Profiles.Select(Key).ToArray(),retained_consumers=before.Contents.Select(Key).Where(scope.Affected.Contains).ToArray(),frame=before.Frame,support=support.Plane,frame_references=designNode.GetProperty("frame_references"),retired_datum_plane_references=scope.UseTargetDatum?ModelSketchFrameRetirement440.FrameIds(designNode):Array.Empty<string>(),operation=new{kind="set_model_sketch_support",handles=new[]{handle},body=Key(body.LastPartItemID),sketch=Key(sketch.ID),request=new{kind="workplane",support=Key(support.Support),plane=support.Token,recover_lost_support=true,expected_support_id=Key(scope.OldSupport),frame_reference_policy=preview.FrameReferencePolicy}}});
  }
  /// <summary>
  /// Runs the full Resolve, including native lookups, and discards the result; a null cancel
  /// becomes a no-op delegate.
  /// </summary>
  internal static void Preflight(NanoCAD.Contracts.ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tx,System.Action? cancel=null)=>Resolve(args,state,tx,cancel??delegate{});
  /// <summary>
  /// Called twice in Execute: once with the before snapshot only to size the receipt, and once
  /// after verification for the real result.
  /// </summary>
  static NanoCAD.Contracts.Result Outcome(Binding binding,ModelSketchSupportRecoveryState440.Snapshot after,ModelSketchSupportState396.Binding support,NanoCAD.Contracts.ModifyArguments args,NanoCAD.Ipc.WriteJob job,NanoCAD.Contracts.ReadContext context,IEnumerable<string>? verification=null){
   // When the rebuild produces a new terminal handle, the requested handle is reported as replaced
   // by the terminal; otherwise both replacement lists stay empty.
   var spec=new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,binding.Edit.Handles.Single());var terminal=new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,NanoCAD.Contracts.Validation.NormalizeHandle(after.Representation.Handle.ToString()));bool replaced=spec.handle!=terminal.handle;
   // native_support is added only when an after frame exists; the base node is the sketch's own
   // support read, reparsed as a mutable JSON object.
   var frame=after.Frame;var sketchNode=System.Text.Json.Nodes.JsonNode.Parse(NanoCAD.Contracts.Wire.Element(ModelSketchSupport.Read(binding.Sketch)).GetRawText())!.AsObject();if(frame!=null)sketchNode["native_support"]=System.Text.Json.JsonSerializer.SerializeToNode(ModelSketchSupportState396.Describe(support,binding.Body,after.Owner,frame,binding.Sketch),NanoCAD.Contracts.Wire.Json);
   // wcs_frame_preserved is null unless both the old and new frames exist, so a missing frame is
   // never reported as a preserved or a changed frame.
   sketchNode["recovery"]=System.Text.Json.JsonSerializer.SerializeToNode(new{kind="lost_native_face_support",old_support=Key(binding.Scope.OldSupport),target_support=Key(support.Support),policy=binding.Request.FrameReferencePolicy,old_frame_references=binding.Before.Design.GetProperty("selected_sketch").GetProperty("frame_references"),new_frame_references=after.Design.GetProperty("selected_sketch").GetProperty("frame_references"),retired_datum_plane_references=binding.Scope.UseTargetDatum?ModelSketchFrameRetirement440.FrameIds(binding.Before.Design.GetProperty("selected_sketch")):Array.Empty<string>(),old_wcs_frame=binding.Before.Frame,wcs_frame_available=binding.Before.Frame!=null,target_support_plane=support.Plane,actual_wcs_frame=frame,wcs_frame_preserved=binding.Before.Frame!=null&&frame!=null?(bool?)ModelSketchSupportRecoveryFrame440.Same(binding.Before.Frame,frame):null,method="native_sketch_and_profile_local",notices=binding.Before.Notices,after_notices=after.Notices,profiles_preserved=true,boolean_filters=binding.Scope.Profiles.Select(Key).ToArray()},NanoCAD.Contracts.Wire.Json);
   var mapping=new NanoCAD.Contracts.ModelManufacturingChange(binding.Edit.Kind,terminal,Key(binding.Body.ID),Key(binding.Sketch.ID),NanoCAD.Contracts.Wire.Element(sketchNode),support.Datum?.Read);
   // Order of notices: verification notices, the rollback warning, the mode notice, then at most
   // one frame notice; Distinct with ordinal comparison drops repeated verification texts.
   var notices=(verification??Array.Empty<string>()).Append("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.")
    .Append(binding.Scope.UseTargetDatum?"NATIVE_SKETCH_TARGET_FRAME_SELECTED: The explicitly chosen actual datum frame replaces the reported old frame references. The same sketch, local geometry, controls/drivers, selected profiles and dependent extrusions were verified. The reported original frame dependencies are intentionally retired; unchanged former engineering dependency intent is not claimed.":"NATIVE_LOST_SKETCH_SUPPORT_RECOVERED: The same sketch, selected profiles, local geometry, native relation/driver identities and dependent extrusions were retained and verified after native WorkPlane reassignment/rebuild. The target support and retained native frame references determine the returned actual WCS frame. Inspect the intended shape through MCP.");
   // No frame notice is added when the frames match or when the new frame is missing; Finish
   // rejects a missing new frame on the write path anyway.
   if(binding.Before.Frame==null)notices=notices.Append("ORIGINAL_SKETCH_WCS_UNAVAILABLE: The failed sketch did not expose a valid old native WCS frame. The exact retained local coordinates and controls were verified, and the explicitly selected WorkPlane establishes the intended support. Unchanged former WCS placement is not claimed.");
   else if(frame!=null&&!ModelSketchSupportRecoveryFrame440.Same(binding.Before.Frame,frame))notices=notices.Append("SKETCH_WCS_FRAME_CHANGED: Native support reassignment changed the sketch WCS frame; retained local geometry and controls are unchanged. Review the intended engineering placement.");
   return ModelViewFollowers.WithWarnings(NanoCAD.Contracts.Result.Ok(job.OriginalRequestId,new NanoCAD.Contracts.ModifiedEntities(args.OperationId,"committed",false,new[]{terminal},replaced?new[]{spec}:Array.Empty<NanoCAD.Contracts.EntityRef>(),replaced?new[]{terminal}:Array.Empty<NanoCAD.Contracts.EntityRef>(),Array.Empty<NanoCAD.Contracts.CopyMapping>(),"not_guaranteed",manufacturing_changes:new[]{mapping}),context,notices.Distinct(System.StringComparer.Ordinal).ToArray()),new[]{binding.Before.Views});
  }
  /// <summary>
  /// Cancellation is checked before serializing; the limit is 240 × 1024 = 245,760 UTF-8 bytes of
  /// the complete JSON result.
  /// </summary>
  static void Budget(NanoCAD.Contracts.Result result,System.Action cancel){cancel();Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result,NanoCAD.Contracts.Wire.Json).Length<=240*1024,"RESPONSE_LIMIT_EXCEEDED","The complete native recovery receipt exceeds transport bytes.");}
  internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.ModifyArguments args,DocumentState state,NanoCAD.Ipc.WriteJob job,NanoCAD.Contracts.ReadContext context,NanoCAD.Ipc.JsonLog log){
   // committed turns true as soon as the undo point starts, marking that native work may have
   // begun. On failure the catch returns any result already recorded as committed; otherwise it
   // reports WRITE_OUTCOME_UNKNOWN when work started or stopping the undo point failed, and the
   // original code with "not_started" when it did not. stage names the last checkpoint for that
   // report.
   Binding? binding=null;Multicad.DatabaseServices.McUndoPoint? tracker=null;bool committed=false;string stage="preparation";
   // A dry receipt is sized before any write, so an oversized answer fails while the document is
   // still untouched.
   try{using(var read=state.Document.Database.TransactionManager.StartTransaction())binding=Resolve(args,state,read,job.CheckCancellation);Budget(Outcome(binding,binding.Before,binding.Support,args,job,context),job.CheckCancellation);
    // A second resolve in a fresh transaction must reproduce the same graph and WorkPlane tokens;
    // any change between the two reads stops the recovery.
    using(var recheck=state.Document.Database.TransactionManager.StartTransaction()){var same=Resolve(args,state,recheck,job.CheckCancellation);Need(same.Before.Token==binding.Before.Token&&same.Support.Token==binding.Support.Token,"PRECONDITION_FAILED","The exact failed graph or chosen WorkPlane changed before recovery.");}
    // committed is set right after the undo point starts, before any native call, so every later
    // failure is reported as an unknown outcome.
    ModelViewFollowers.CheckStandalone(binding.Body,binding.Before.Views,job.CheckCancellation);job.CheckCancellation();tracker=new Multicad.DatabaseServices.McUndoPoint(false);tracker.Start();committed=true;
    Ck(binding.Scope.UseTargetDatum?"reassign_same_sketch_explicit_target_frame":"reassign_same_sketch_native_support_and_preserve_frame");((Multicad.DatabaseServices.McEntity)binding.Sketch).TryModify(2u);
    // Both native result codes are logged before the sketch's database entity is updated and all
    // objects refreshed, so the codes remain available even if the rebuild then fails.
    var update=NativeSketchSupportReassignment440.Apply(binding.Sketch,binding.Body,binding.Scope.OldSupport,binding.Support.Support,binding.Scope.UseTargetDatum);log.Write(job.Operation,job.OriginalRequestId,"model_sketch_support_recovery440_native_update_results",0,"sketch_update_hresult="+update.sketch_update_hresult+";update_all_hresult="+update.update_all_hresult,job.OperationId);((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)binding.Sketch).DbEntity).Update();Multicad.DatabaseServices.McObjectManager.UpdateAll();
    // A false result from RebuildPart becomes MODEL_UPDATE_FAILED, which the catch reports as an
    // unknown outcome because native work has already run.
    Need(binding.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native rebuild rejected lost sketch support recovery.");Multicad.DatabaseServices.McObjectManager.UpdateAll();Ck("native_rebuild_returned");
    // Verifies and sizes the final receipt, including verification notices, before the commit
    // begins.
    var (after,verifiedSupport,verification)=Finish();Budget(Outcome(binding,after,verifiedSupport,args,job,context,verification),job.CheckCancellation);Ck("local_design_and_native_dependencies_verified");
    // Finish runs again after the undo point is stopped, so the recorded result reflects the
    // document state after the point has ended rather than the earlier check.
    job.BeginCommit();StopTracker();(after,verifiedSupport,verification)=Finish();var committedResult=Outcome(binding,after,verifiedSupport,args,job,context,verification);Budget(committedResult,job.CheckCancellation);job.RecordCommit(committedResult);Ck("commit_recorded");return committedResult;
   }catch(Exception failure){var committedResult=job.CommittedResult;if(committedResult!=null)return committedResult;System.Exception? rollbackFailure=null;try{StopTracker();}catch(System.Exception undo){rollbackFailure=undo;}bool unknown=committed||rollbackFailure!=null;var code=failure is NanoCAD.Contracts.DomainException domain?domain.Error.code:failure is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_SUPPORT_RECOVERY_FAILED";var message=failure.Message;if(message.Length>512)message=message[..512];return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native lost-support reassignment started but remains unverified. Inspect the same retained sketch/profile/extrusion graph before continuing; no rollback or duplicate recovery is claimed.":message,unknown?"unknown":"not_started",context,new{failure_code=code,stage,failure_message=message,body=binding==null?null:Key(binding.Body.ID),sketch=binding==null?null:Key(binding.Sketch.ID),old_support=binding==null?null:Key(binding.Scope.OldSupport),target_support=binding==null?null:Key(binding.Support.Support),failure_details=(object?)(failure as NanoCAD.Contracts.DomainException)?.Error.details,rollback_failure=rollbackFailure?.GetType().Name}) with{warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."}};}void Ck(string value){stage=value;log.Write(job.Operation,job.OriginalRequestId,"model_sketch_support_recovery440_checkpoint",0,value,job.OperationId);}
   // The field is cleared before stopping, so a second call from the catch does nothing; Dispose
   // runs even when Stop throws.
   void StopTracker(){var point=tracker;tracker=null;if(point!=null)try{point.Stop();}finally{point.Dispose();}}
   (ModelSketchSupportRecoveryState440.Snapshot After,ModelSketchSupportState396.Binding Support,string[] Notices) Finish(){using var tx=state.Document.Database.TransactionManager.StartTransaction();var current=ModelHistoryEditGuard.CurrentRepresentation(binding!.Body,state,tx,job.CheckCancellation);var support=ModelSketchSupportState396.Capture(binding.Request,binding.Body,current,binding.Before.Owner,state,tx,args.BridgeId,job.CheckCancellation,false);ModelSketchSupportState396.RequireAttached(support,binding.Body,binding.Before.Owner,binding.Sketch,job.CheckCancellation);
    // Re-reads the support, requires it to stay attached and retained, then requires a finite
    // after frame. In target-datum mode every native frame reference must be empty, and the frame
    // must equal the chosen plane as observed both before and after mutation. Verify's findings
    // become the verification notices.
    ModelSketchSupportState396.Retained(binding.Support,support,Key(binding.Sketch.ID),state,tx,job.CheckCancellation,binding.Scope.Affected);var after=ModelSketchSupportRecoveryState440.Capture(binding.Body,binding.Scope,state,tx,job.CheckCancellation,false);Need(after.Frame!=null,"SKETCH_FRAME_UNAVAILABLE","The recovered sketch must expose its actual finite native WCS frame.");if(binding.Scope.UseTargetDatum)Need(ModelSketchFrameRetirement440.EmptyFrame(after.Design.GetProperty("selected_sketch"))&&ModelSketchSupportRecoveryFrame440.Same(after.Frame,binding.Support.Plane)&&ModelSketchSupportRecoveryFrame440.Same(after.Frame,support.Plane),"TARGET_DATUM_FRAME_MISMATCH","Explicit replacement requires all native frame references empty and the actual recovered WCS frame equal to the actual chosen datum frame observed before and after mutation.");return(after,support,ModelSketchSupportRecoveryState440.Verify(binding.Before,after,binding.Scope,job.CheckCancellation));}
  }
 }
}

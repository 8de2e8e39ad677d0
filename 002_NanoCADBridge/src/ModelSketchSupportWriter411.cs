/*
 * Binds one retained planar sketch of a part to an existing WorkPlane and returns a receipt of the
 * change, in Model Space with Millimeter units only. Preflight and Execute first hand requests
 * that ModelSketchSupportRecovery440 claims to that class; all other requests go through Resolve,
 * which checks the whole request inside a read transaction and fingerprints the state it depends
 * on. Execute resolves twice and compares the fingerprints before any native write, then changes
 * the sketch under an undo point and rebuilds the part. It verifies the sketch, its support and
 * its dependents once before and once after the undo point is closed. It reports any failure after
 * that write starts as an unknown outcome rather than as a clean failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
namespace NanoCADBridge {
internal static class ModelSketchSupportWriter411 {
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets callers treat a false condition as not returning,
    /// so later lines can rely on each checked fact.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool ok,string code,string message)=>ModelDatumPlaneState353.Need(ok,code,message);
    static string Key(McObjectId id)=>id.ToString();
    /// <summary>
    /// Claims a request when any operation is a set_model_sketch_support edit whose definition kind
    /// is "workplane". Resolve still demands exactly one operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is ModelManufacturingEdit { Kind:"set_model_sketch_support" } manufacturing && manufacturing.Definition.TryGetProperty("kind",out var k)&&k.GetString()=="workplane");
    /// <summary>
    /// Fingerprint of the part and support state as uppercase hex SHA-256 over the JSON
    /// serialization. Inputs are sorted by key without regard to case, so dictionary order cannot
    /// change the hash.
    /// </summary>
    static string Token(ModelDatumDependents411.Snapshot part,ModelSketchSupportState396.Binding support)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{part.Part.Preserved,part.Part.Properties,part.Part.BodyMetadata,support.Stored,Inputs=part.Inputs.OrderBy(pair=>pair.Key,StringComparer.OrdinalIgnoreCase).Select(pair=>new{pair.Key,pair.Value.Stored}).ToArray(),part.Storage},Wire.Json)));

    /// <summary>
    /// Everything Resolve proved, kept so that Execute and Outcome reuse it without reading it
    /// again. Previous is null when the sketch had no WorkPlane support before.
    /// </summary>
    sealed record Binding(ModelManufacturingEdit Edit,Mc3dSolid Body,PlanarSketch Sketch,McDocument Owner,ModelSketchSupportSpec396 Request,
        ModelSketchSupportState396.Binding Support,ModelDatumPlaneState353.Snapshot? Previous,ModelDatumDependents411.Snapshot Before,string Token);
    /// <summary>
    /// Each step narrows the request and fails through Need with its own code: scope, part, history
    /// terminal, sketch health, support, then cycle check.
    /// </summary>
    static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null){
        Need(args.Operations.Length==1&&args.Operations[0] is ModelManufacturingEdit,"INVALID_OPERATION_ORDER","Bind one retained sketch to its exact existing WorkPlane per request.");
        Need(args.Units=="Millimeters"&&args.TargetSpace=="model"&&state.Document.Database.Insunits==UnitsValue.Millimeters,"OUT_OF_SCOPE","Use Model Space and verified Millimeters.");
        // Single() throws unless the edit names exactly one part handle.
        var edit=(ModelManufacturingEdit)args.Operations[0];var body=ModelDatumPlaneRevisionReader354.Body(edit.Handles.Single(),state,tx,cancel,true);
        // Optimistic concurrency: the caller's expected last history item must match the part's
        // current one, compared without regard to case.
        Need(Key(body.LastPartItemID).Equals(edit.ExpectedLastItemId,StringComparison.OrdinalIgnoreCase),"PRECONDITION_FAILED","Refresh the selected part's current history terminal.");
        var owner=ModelProfileDiscovery348.OwnerDocument(body,state);
        var sketch=ModelSketchLifecycleReader362.Resolve(edit.FeatureId,owner,cancel);
        DrawingViewSketchWriteScope282.RequireSupported(sketch);
        // The sketch must be hosted by this solid, appear in its history, and be out of edit mode,
        // Ok, unsuppressed and before the end of the part.
        var ours=ModelInventoryBudget.History(body,cancel);Need(sketch.HostSolidID==body.ID&&ours.Contains(sketch.ID)&&!sketch.IsInEditMode&&sketch.Status.ToString()=="Ok"&&!sketch.IsSuppressed&&!sketch.IsBeyondEndOfPart,"SKETCH_OWNERSHIP_MISMATCH","Choose a healthy active sketch of this actual part; another part's sketch is not rebound.");
        var request=ModelSketchSupportValidation396.Parse(edit.Definition,"definition",true);Need(request.Kind=="workplane","INVALID_ARGUMENT","This adapter binds an existing exact WorkPlane.");
        var current=ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel);
        var support=ModelSketchSupportState396.Capture(request,body,current,owner,state,tx,args.BridgeId,cancel,true);
        // Rebinding to the WorkPlane the sketch already uses is rejected as NO_CHANGE instead of
        // being performed.
        Need(sketch.PlanarEntityID!=support.Support,"NO_CHANGE","The sketch already retains this exact WorkPlane support.");
        // Collects every support node id plus its source_feature_id when present. For example,
        // {id:"A",state:{source_feature_id:"B"}} adds A and B, while a node without a source adds
        // only its id.
        var affectedIds=support.Stored.GetProperty("nodes").EnumerateArray().SelectMany(row=>row.GetProperty("state").TryGetProperty("source_feature_id",out var source)?new[]{row.GetProperty("id").GetString()!,source.GetString()!}:new[]{row.GetProperty("id").GetString()!}).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Dependents are captured with the sketch as the only root. If any of them is among the
        // support's nodes or sources, binding would form a cycle.
        var before=ModelDatumDependents411.Capture(body,current,args,state,tx,new[]{sketch.ID},cancel);Need(!affectedIds.Overlaps(before.Affected),"CYCLIC_DEPENDENCY","The requested WorkPlane depends on this sketch or one of its current native consumers.");
        // The old support is snapshotted only when it is a WorkPlane; any other planar entity
        // leaves Previous null and skips the detach check in Verify.
        ModelDatumPlaneState353.Snapshot? previous=null;if(!sketch.PlanarEntityID.IsNull&&sketch.PlanarEntityID.GetObjectOfType<WorkPlane>() is {} oldWork)previous=ModelDatumPlaneState353.Capture(oldWork,body,state,tx,cancel);
        return new Binding(edit,body,sketch,owner,request,support,previous,before,Token(before,support));
    }
    /// <summary>
    /// The recovery path gets cancel as given; the Resolve path substitutes a no-op when it is
    /// null.
    /// </summary>
    internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null){if(ModelSketchSupportRecovery440.Handles(args))ModelSketchSupportRecovery440.Preflight(args,state,tx,cancel);else Resolve(args,state,tx,cancel??(()=>{}));}
    /// <summary>
    /// Builds the success result from a dependents snapshot and a support binding, so the same code
    /// produces the dry run and the final receipts.
    /// </summary>
    static Result Outcome(Binding binding,ModelDatumDependents411.Snapshot after,ModelSketchSupportState396.Binding support,ModifyArguments args,WriteJob job,ReadContext context,IEnumerable<string>? verification=null){
        // When rebuild gives the part a new representation handle, both the old and new references
        // are listed in the change arrays; otherwise those arrays are empty.
        var bodyRef=new EntityRef(args.BridgeId,args.DocumentId,binding.Edit.Handles.Single());var current=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(after.Part.Representation.Handle.ToString()));bool changed=bodyRef.handle!=current.handle;
        // The sketch's wire description is copied into a mutable JSON object so that a
        // native_support node can be added to it.
        var sketch=JsonNode.Parse(Wire.Element(ModelSketchSupport.Read(binding.Sketch)).GetRawText())!.AsObject();sketch["native_support"]=System.Text.Json.JsonSerializer.SerializeToNode(ModelSketchSupportState396.Describe(support,binding.Body,binding.Owner,ModelSketchSupportState396.Frame(binding.Sketch),binding.Sketch),Wire.Json);
        var summary=new ModelManufacturingChange(binding.Edit.Kind,current,Key(binding.Body.ID),Key(binding.Sketch.ID),Wire.Element((object)sketch),support.Datum?.Read);
        // Warnings from the before and after snapshots, the verification messages and two fixed
        // notices are merged, and exact duplicates are removed.
        return ModelViewFollowers.WithWarnings(Result.Ok(job.OriginalRequestId,(object)new ModifiedEntities(args.OperationId,"committed",false,new[]{current},changed?new[]{bodyRef}:[],changed?new[]{current}:[],[],"not_guaranteed",null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,new[]{summary},null,null,null,null,null,null,null,null,null,null,null,null,null),context,binding.Before.Part.Warnings.Concat(after.Part.Warnings).Concat(verification??[]).Concat(["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]).Append("NATIVE_SKETCH_SUPPORT_CHANGED: The same sketch/profile/features now retain the exact existing WorkPlane. Actual native hosts, source links, local owned geometry and retained controls were checked after rebuild. Reacquire the returned part/support state and review the intended shape and drawings through MCP; no coordinate recreation or rollback is claimed.").Distinct(StringComparer.Ordinal).ToArray()),[binding.Before.Part.Views]);
    }
    /// <summary>
    /// Checks cancellation first, then caps the serialized result at 245760 bytes (240 KiB).
    /// </summary>
    static void Budget(Result result,Action cancel){cancel();Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=245760,"RESPONSE_LIMIT_EXCEEDED","The complete support receipt exceeds transport bytes.");}
    internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
        if(ModelSketchSupportRecovery440.Handles(args))return ModelSketchSupportRecovery440.Execute(args,state,job,context,log);
        // anyProgress turns true only once the undo point starts; from then on any failure is
        // reported as an unknown outcome.
        Binding? binding=null;McUndoPoint? tracker=null;bool anyProgress=false;string stage="preparation";
        // Each checkpoint updates the stage that the error details report and writes a log entry.
        void Checkpoint(string value){stage=value;log.Write(job.Operation,job.OriginalRequestId,"model_sketch_support411_checkpoint",0,value,job.OperationId);}
        // Clearing tracker first makes a second call a no-op, and Dispose runs even when Stop
        // throws.
        void StopUndo(){var value=tracker;tracker=null;if(value!=null)try{value.Stop();}finally{value.Dispose();}}
        try{
            { using var tx=state.Document.Database.TransactionManager.StartTransaction();binding=Resolve(args,state,tx,job.CheckCancellation);}
            Budget(Outcome(binding,binding.Before,binding.Support,args,job,context),job.CheckCancellation);
            // A second resolve in a fresh transaction must give the same token, so any drift
            // during the dry-run receipt stops the work before anything is written.
            using(var tx=state.Document.Database.TransactionManager.StartTransaction())Need(Resolve(args,state,tx,job.CheckCancellation).Token==binding.Token,"PRECONDITION_FAILED","The exact part, datum, source or control state changed before support binding.");
            ModelViewFollowers.CheckStandalone(binding.Body,binding.Before.Part.Views,job.CheckCancellation);job.CheckCancellation();
            // Native work begins here, which is why the undo point and anyProgress are set before
            // the sketch is modified.
            tracker=new McUndoPoint(false);tracker.Start();anyProgress=true;Checkpoint("bind_existing_native_workplane");
            // Points the sketch at the new WorkPlane, then pushes the entity and all pending
            // objects to update before the rebuild.
            binding.Sketch.TryModify(McObject.OpenMode.OpenForWrite);binding.Sketch.PlanarEntityID=binding.Support.Support;binding.Sketch.DbEntity.Update();McObjectManager.UpdateAll();
            // A rejected rebuild throws after the write, so the catch reports
            // WRITE_OUTCOME_UNKNOWN rather than MODEL_UPDATE_FAILED.
            Need(binding.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native part rebuild rejected the selected existing WorkPlane support.");McObjectManager.UpdateAll();Checkpoint("native_rebuild_returned");
            // Reads the sketch's support from the pre-write snapshot. Single() throws if that
            // snapshot does not hold exactly one row for the sketch.
            var sketchBefore=binding.Before.Part.Preserved.GetProperty("sketches").EnumerateArray().Single(row=>row.GetProperty("id").GetString()==Key(binding.Sketch.ID));var oldValue=sketchBefore.GetProperty("support");
            // A JSON null support becomes a null old value in the transition that Verify checks
            // against.
            var transition=new ModelDatumDependents411.SupportChange(Key(binding.Sketch.ID),oldValue.ValueKind==System.Text.Json.JsonValueKind.Null?null:oldValue.GetString(),Key(binding.Support.Support),binding.Support.Support);
            (ModelDatumDependents411.Snapshot Part,ModelSketchSupportState396.Binding Support,string[] Verification) Verify(){using var tx=state.Document.Database.TransactionManager.StartTransaction();var currentRep=ModelHistoryEditGuard.CurrentRepresentation(binding.Body,state,tx,job.CheckCancellation);
                // Verify reads everything again in its own transaction, starting from the part's
                // current representation after the rebuild.
                var support=ModelSketchSupportState396.Capture(binding.Request,binding.Body,currentRep,binding.Owner,state,tx,args.BridgeId,job.CheckCancellation,false);
                ModelSketchSupportState396.RequireAttached(support,binding.Body,binding.Owner,binding.Sketch,job.CheckCancellation);
                ModelSketchSupportState396.Retained(binding.Support,support,Key(binding.Sketch.ID),state,tx,job.CheckCancellation,binding.Before.Affected);
                // The same roots as the first capture are reused, so the before and after
                // dependent sets are comparable.
                var part=ModelDatumDependents411.Capture(binding.Body,currentRep,args,state,tx,binding.Before.Roots,job.CheckCancellation);
                var verification=ModelDatumDependents411.Verify(binding.Before,part,job.CheckCancellation,transition);
                // The former WorkPlane is captured again to confirm that this sketch and its
                // affected dependents no longer use it.
                if(binding.Previous!=null){var removed=ModelDatumPlaneState353.Capture(binding.Previous.Plane,binding.Body,state,tx,job.CheckCancellation);ModelDatumDependents411.DetachedSupport(binding.Previous,removed,Key(binding.Sketch.ID),binding.Before.Affected,job.CheckCancellation);}
                return (part,support,verification);}
            // A full verification and a size check run before the commit starts, so a failure here
            // leaves the commit unrecorded.
            var verified=Verify();Budget(Outcome(binding,verified.Part,verified.Support,args,job,context,verified.Verification),job.CheckCancellation);Checkpoint("native_support_and_consumers_verified");
            // The undo point is closed before the final Verify, so the recorded receipt describes
            // the state that remains after it closes.
            job.BeginCommit();StopUndo();verified=Verify();var result=Outcome(binding,verified.Part,verified.Support,args,job,context,verified.Verification);Budget(result,job.CheckCancellation);job.RecordCommit(result);Checkpoint("commit_recorded");return result;
        }catch(Exception ex){var committed=job.CommittedResult;if(committed!=null)return committed;Exception? rollbackFailure=null;try{StopUndo();}catch(Exception error){rollbackFailure=error;}
            // The outcome is unknown once native work has begun, or when closing the undo point
            // itself failed.
            bool unknown=anyProgress||rollbackFailure!=null;
            // DomainException keeps its own code, cancellation maps to CANCELLED, and anything
            // else becomes MODEL_SKETCH_SUPPORT_FAILED. The message is cut to 512 characters.
            string code=ex is DomainException domain?domain.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_SKETCH_SUPPORT_FAILED";var message=ex.Message;if(message.Length>512)message=message[..512];
            // When the outcome is unknown, the public code and message are replaced, while the
            // original code, stage and handles stay in the details.
            return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native support binding started but remains unverified. Inspect the retained part/sketch/support before dependent work; no rollback is claimed.":message,unknown?"unknown":"not_started",context,new{original_code=code,stage=stage,reason=message,part_handle=binding==null?null:Key(binding.Body.ID),sketch_handle=binding==null?null:Key(binding.Sketch.ID),support_handle=binding==null?null:Key(binding.Support.Support),preflight=(object?)(ex as DomainException)?.Error.details,rollback_failure=rollbackFailure?.GetType().Name})with{warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};
        }
    }
}
}

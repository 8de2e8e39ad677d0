/*
 * Replaces the stored boundary loops of existing, non-associative Hatch entities with a
 * caller-supplied outer loop and holes, all inside one database transaction. Resolve checks every
 * operation before anything is written: the target space, the layer state, dependency data and a
 * hatch token. Preflight runs only that check. Execute repeats it, rewrites the loops of each
 * hatch, reads back and verifies each result, and commits only after the serialized receipt fits
 * the transport budget. A failure after loop removal has begun is reported as an unknown outcome
 * rather than a plain failure.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;

internal static class CadHatchBoundaryWriter349 {
    private const string Warning="NATIVE_HATCH_BOUNDARY_EDIT: Complete outer/holes replace the independent stored boundary in its existing OCS plane. Pattern and island style remain; outer/ignore island styles may hide a stored hole. Recovery/Undo is not guaranteed. Refresh the token and inspect the resulting fill through MCP.";
    private const string RollbackWarning="ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
    internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is SetHatchBoundarySpec349);
    /// <summary>
    /// Every operation is cast to SetHatchBoundarySpec349, so a batch that mixes other operation
    /// types throws here. Each Need call that fails stops the whole batch, so bindings are returned
    /// only when every hatch passes.
    /// </summary>
    private static Binding[] Resolve(ModifyArguments args,Database db,Transaction tr,Action cancel){
        HatchBoundaryValidation349.Batch(args.Operations);WriteSpace.Check(args);ObjectId target=CadWriteSpace.Resolve(db,tr,args.TargetSpace);var outs=new List<Binding>();var budget=new ModelInventoryBudget(cancel);
        for(int i=0;i<args.Operations.Length;i++){cancel();var edit=(SetHatchBoundarySpec349)args.Operations[i];var id=CadStructureWriter.Find(db,edit.Handles.Single());var hatch=tr.GetObject(id,OpenMode.ForRead) as Hatch;
            // The exact type comparison rejects Hatch subclasses, and the owner test keeps the
            // edit inside the resolved Model or Paper space.
            CadHatchBoundaryState349.Need(hatch is not null&&hatch.GetType()==typeof(Hatch)&&hatch.OwnerId==target,"OUT_OF_SCOPE","Use one exact existing Hatch in requested Model/active ordinary Paper space.");
            var layer=(LayerTableRecord)tr.GetObject(hatch.LayerId,OpenMode.ForRead);CadHatchBoundaryState349.Need(!layer.IsLocked&&!layer.IsDependent,"LAYER_UNAVAILABLE","Hatch layer must be local and unlocked.");
            CadHatchBoundaryState349.Need(!hatch.Associative&&hatch.Annotative!=AnnotativeStates.True,"UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY","Associated/annotative boundaries require their owning route; this operation does not detach them.");
            // The token comparison rejects a hatch that changed after the caller last read it.
            var before=CadHatchEditingReader.Capture(hatch,db,tr,cancel);CadHatchBoundaryState349.Need(before.Token==edit.HatchToken,"HATCH_STATE_CHANGED","Stored Hatch state changed; read its current geometry.editing.hatch_token.");
            CadHatchBoundaryState349.Need(before.Stored.SourceHandles.Length==0&&before.Sources.GetArrayLength()==0,"UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY","Independent boundary editing cannot consume retained source associations.");
            // A single owned-metadata entry that still has reactors blocks the edit.
            foreach(var item in before.Stored.Preserved.GetProperty("metadata").GetProperty("owned_metadata").EnumerateArray()){cancel();CadHatchBoundaryState349.Need(item.GetProperty("common").GetProperty("reactors").GetArrayLength()==0,"UNSUPPORTED_HATCH_BOUNDARY_DEPENDENCY","Owned persistent dependency data requires its owning boundary adapter.");}
            HatchBoundaryTopology349.Validate(edit.Outer,edit.Holes,cancel);budget.Add(new{edit,before});outs.Add(new(i,edit,id,before));
        }return [.. outs];
    }
    /// <summary>
    /// Validates without writing anything; when no cancellation check is supplied, a no-op delegate
    /// is used.
    /// </summary>
    internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tr,Action? cancel=null)=>Resolve(args,state.Document.Database,tr,cancel??(()=>{}));
    private static void Append(Hatch hatch,HatchBoundaryLoop349 loop,HatchLoopTypes role,Action cancel){
        using var points=new Point2dCollection();var bulges=new DoubleCollection();
        // Polygon vertices all get bulge 0, so every edge is a straight segment.
        if(loop.Vertices is not null){foreach(var vertex in loop.Vertices){cancel();points.Add(new(vertex.X,vertex.Y));bulges.Add(0);}}
        else{
            // A circle becomes two vertices on opposite sides of the center, each with bulge 1,
            // which is a 180-degree arc; for center (5,5) and radius 2 the points are (7,5) and
            // (3,5).
            var c=loop.Center!;points.Add(new(c.X+loop.Radius,c.Y));points.Add(new(c.X-loop.Radius,c.Y));bulges.Add(1);bulges.Add(1);
        }
        cancel();hatch.AppendLoop(role,points,bulges);cancel();
    }
    /// <summary>
    /// The receipt reports the stored loop count before the edit and 1 plus the hole count after
    /// it; two holes give three loops. Its status is always "committed".
    /// </summary>
    private static Result Outcome(ModifyArguments args,Binding[] bindings,CadHatchEditingReader.Snapshot[] after,WriteJob job,ReadContext context){
        var refs=bindings.Select(value=>new EntityRef(args.BridgeId,args.DocumentId,value.Edit.Handles.Single())).ToArray();
        var changes=bindings.Select((value,index)=>new HatchBoundaryChange349(
            value.Index,refs[index],after[index].Token,value.Before.Stored.Preserved.GetProperty("loops").GetArrayLength(),1+value.Edit.Holes.Length,value.Edit.Holes.Length,
            "independent_native_OCS_polygon_or_circle_outer_and_holes",[Warning])).ToArray();
        return Result.Ok(job.OriginalRequestId,new HatchBoundaryOutput349(args.OperationId,"committed",false,refs,[],[],[],"not_guaranteed",changes),context,[RollbackWarning,Warning]);
    }
    /// <summary>
    /// The serialized result may be at most 245760 bytes, which is 240 KiB.
    /// </summary>
    private static void ResultBytes(Result result,Action cancel){cancel();CadHatchBoundaryState349.Need(JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=245760,"RESPONSE_LIMIT_EXCEEDED","Complete native boundary receipt exceeds the actual transport-byte budget; reduce the requested group.");}
    internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
        Transaction? tr=null;var committed=false;string stage="preparation";Exception? fault=null;
        try{
            tr=state.Document.Database.TransactionManager.StartTransaction();
            var bindings=Resolve(args,state.Document.Database,tr,job.CheckCancellation);
            // Sizing the receipt with the pre-edit snapshots lets an oversized group fail before
            // any loop is removed.
            ResultBytes(Outcome(args,bindings,[.. bindings.Select(value=>value.Before)],job,context),job.CheckCancellation);
            var after=new List<CadHatchEditingReader.Snapshot>();
            foreach(var binding in bindings){
                job.CheckCancellation();var hatch=(Hatch)tr.GetObject(binding.Id,OpenMode.ForWrite);
                // Capturing the hatch again under write access catches a change made between
                // validation and mutation.
                CadHatchBoundaryState349.Need(CadHatchEditingReader.Capture(hatch,state.Document.Database,tr,job.CheckCancellation).Token==binding.Before.Token,"HATCH_STATE_CHANGED","Hatch changed before the native boundary setter.");
                // The committed flag is set before the first removal, so any later failure is
                // reported as an unknown outcome even though the transaction never committed.
                stage="native_remove_append_loops";committed=true;
                // Removing loops from the last index downward keeps the indices that remain valid.
                for(int index=hatch.NumberOfLoops-1;index>=0;index--){job.CheckCancellation();hatch.RemoveLoopAt(index);}
                Append(hatch,binding.Edit.Outer,HatchLoopTypes.External,job.CheckCancellation);
                // Holes are appended after the External outer loop as Default loops, in the
                // requested order.
                foreach(var hole in binding.Edit.Holes)Append(hatch,hole,HatchLoopTypes.Default,job.CheckCancellation);
                // Evaluation rebuilds the fill from the new loops, and the hatch's graphics are
                // marked as modified.
                stage="native_evaluation";job.CheckCancellation();hatch.EvaluateHatch(true);hatch.RecordGraphicsModified(true);
                job.CheckCancellation();var read=CadHatchEditingReader.Capture(hatch,state.Document.Database,tr,job.CheckCancellation);
                // These checks compare the new read with the pre-edit snapshot and with the
                // requested loops; throwing here abandons the whole transaction.
                CadHatchBoundaryState349.Retained(binding.Before,read,job.CheckCancellation);CadHatchBoundaryState349.VerifyLoops(hatch,binding.Edit,job.CheckCancellation);after.Add(read);
            }
            // The final receipt is sized again because it carries the post-edit tokens.
            // BeginCommit, Commit and RecordCommit run in that order, so the job knows when the
            // commit started and which result was committed.
            var result=Outcome(args,bindings,[.. after],job,context);ResultBytes(result,job.CheckCancellation);stage="native_commit";job.BeginCommit();tr.Commit();job.RecordCommit(result);
        }catch(Exception failure){fault=failure;}
        // Disposing a transaction that was never committed aborts it. A failure during dispose is
        // kept apart from the main fault.
        Exception? cleanup=null;try{tr?.Dispose();}catch(Exception failure){cleanup=failure;}
        var committedResult=job.CommittedResult;
        // A recorded commit takes precedence over any fault; a cleanup failure only appends a
        // warning and records the result again.
        if(committedResult is not null){
            if(cleanup is not null){committedResult=committedResult with{warnings=committedResult.warnings.Append("POST_COMMIT_CLEANUP_FAILED: Native boundary commit is recorded; inspect the current Hatch before another mutation.").ToArray()};job.RecordCommit(committedResult);}
            return committedResult;
        }
        // A DomainException keeps its own error code, cancellation maps to CANCELLED, and any
        // other exception maps to the generic native failure code.
        var code=fault is DomainException domain?domain.Error.code:fault is OperationCanceledException?"CANCELLED":"NATIVE_HATCH_BOUNDARY_FAILED";
        // When loop removal began or dispose failed, the error becomes WRITE_OUTCOME_UNKNOWN with
        // status "unknown", and the specific code stays in cad_code together with the stage
        // reached.
        var unknown=committed||cleanup is not null;
        return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native boundary editing started or cleanup failed; its outcome is unverified. Preserve the exact request and inspect the current Hatch; do not retry with a new operation_id.":fault?.Message??"Native boundary operation did not complete.",unknown?"unknown":"not_started",context,new{cad_code=code,stage,cleanup=cleanup?.GetType().Name})with{warnings=[RollbackWarning,Warning]};
    }
    /// <summary>
    /// Ties the operation's position in the batch to its spec, the resolved object id and the
    /// snapshot taken before editing.
    /// </summary>
    private sealed record Binding(int Index,SetHatchBoundarySpec349 Edit,ObjectId Id,CadHatchEditingReader.Snapshot Before);
}

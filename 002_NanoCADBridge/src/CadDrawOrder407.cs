/*
 * Applies native drawing-order edits (top, bottom, or above or below an anchor) to entities in one
 * Model or Paper space and returns a receipt. Resolve turns each SetDrawOrder407 operation into a
 * Plan of object ids after checking the owner space, entity ownership and target layers, and
 * Preflight runs only that check. Execute resolves inside one transaction and builds the receipt
 * before any write. For each plan it then snapshots the table's order, moves the ids, re-reads the
 * order and has Verify compare the two snapshots. A commit is recorded through the job, and a
 * failure after a move has started is reported as an unknown outcome.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
namespace NanoCADBridge;


internal static class CadDrawOrder407
{
 /// <summary>
 /// Attached as a warning to the success receipt and to every error result from Execute.
 /// </summary>
 internal const string Warning="NATIVE_DRAW_ORDER: Changes only the selected entities' native drawing order in their owning space. Entity geometry, content, source associations and shared definitions are retained. Undo/rollback is not guaranteed; unknown outcome must be inspected rather than repeated.";
 /// <summary>
 /// Every validation failure becomes a DomainException whose code Execute copies into the error
 /// result; the default code is OUT_OF_SCOPE.
 /// </summary>
 static void Need(bool condition,string message,string code="OUT_OF_SCOPE"){if(!condition)throw new DomainException(code,message);}
 /// <summary>
 /// An id is live only when it is set, valid and neither erased nor effectively erased; Order uses
 /// this to skip dead entries in the native table.
 /// </summary>
 static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is SetDrawOrder407);
 /// <summary>
 /// Returns one Plan per operation, in request order. The owner must be a layout block that is not
 /// from an external reference, and its drawing-order table must be live.
 /// </summary>
 static Plan[] Resolve(ModifyArguments args,Database db,Transaction tr,Action cancel){
  DrawOrderValidation407.Batch(args.Operations);WriteSpace.Check(args);ObjectId owner=CadWriteSpace.Resolve(db,tr,args.TargetSpace);BlockTableRecord block=(BlockTableRecord)tr.GetObject(owner,OpenMode.ForRead);
  Need(block.IsLayout&&!block.IsFromExternalReference,"Drawing order requires a local Model or active ordinary Paper owner.");ObjectId table=block.DrawOrderTableId;Need(Live(table)&&tr.GetObject(table,OpenMode.ForRead) is DrawOrderTable,"Native drawing-order table is unavailable.","NATIVE_DRAW_ORDER_UNAVAILABLE");
  // Selected and relative entities must both be top-level in the resolved owner and belong to this
  // database. Only selected targets must also sit on an unlocked, non-dependent layer, so an
  // anchor may lie on a locked layer.
  ObjectId FindEntity(string handle,bool target){cancel();ObjectId id=CadStructureWriter.Find(db,handle);DBObject o=tr.GetObject(id,OpenMode.ForRead);Need(o is Entity&&o.Database==db&&o.OwnerId==owner,"Every selected/relative entity must remain top-level in the requested actual space.");
   if(target){LayerTableRecord layer=(LayerTableRecord)tr.GetObject(((Entity)o).LayerId,OpenMode.ForRead);Need(!layer.IsLocked&&!layer.IsDependent,"Selected drawing-order targets must belong to local unlocked layers.","LAYER_UNAVAILABLE");}return id;}
  // A null RelativeTo gives a null Anchor, which Execute treats as no anchor to check.
  return args.Operations.Cast<SetDrawOrder407>().Select(edit=>new Plan(edit,edit.Handles.Select(handle=>FindEntity(handle,true)).ToArray(),edit.RelativeTo==null?ObjectId.Null:FindEntity(edit.RelativeTo,false),owner,table)).ToArray();
 }
 /// <summary>
 /// Validation only: the resolved plans are discarded, and a missing cancel callback becomes a
 /// no-op.
 /// </summary>
 internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tr,Action cancel=null)=>Resolve(args,state.Document.Database,tr,cancel??(()=>{}));
 /// <summary>
 /// Reads the owner's full native order and drops non-live ids. A repeated id, or one that is not
 /// an entity of this owner, fails with NATIVE_DRAW_ORDER_MISMATCH.
 /// </summary>
 static OrderSnapshot Order(DrawOrderTable table,ObjectId owner,Transaction tr,Action cancel){
  using ObjectIdCollection all=table.GetFullDrawOrder(0);List<ObjectId> live=new();HashSet<ObjectId> seen=new();foreach(ObjectId id in all){cancel();if(!Live(id))continue;Need(seen.Add(id)&&tr.GetObject(id,OpenMode.ForRead) is Entity entity&&entity.OwnerId==owner,"Native drawing order contains duplicate or foreign identities.","NATIVE_DRAW_ORDER_MISMATCH");live.Add(id);}return new(live.ToArray(),seen);
 }
 /// <summary>
 /// Both snapshots must hold the same ids. Removing the selected ids from each must leave identical
 /// sequences, so only selected entities may have moved.
 /// </summary>
 static void Verify(Plan plan,OrderSnapshot previous,OrderSnapshot current,DrawOrderTable table,Action cancel){
  ObjectId[] before=previous.Items,after=current.Items;HashSet<ObjectId> selected=plan.Selected.ToHashSet();
  Need(before.Length==after.Length&&previous.Membership.SetEquals(current.Membership)&&selected.IsSubsetOf(current.Membership),"Native drawing-order change lost, added or substituted entity identities.","NATIVE_DRAW_ORDER_MISMATCH");
  Need(before.Where(id=>!selected.Contains(id)).SequenceEqual(after.Where(id=>!selected.Contains(id))),"Native drawing-order change reordered unselected entities.","NATIVE_DRAW_ORDER_MISMATCH");
  // For above and below, each selected id is compared with the anchor; below means the selected id
  // is drawn first.
  if(plan.Edit.Position is "above" or "below")foreach(ObjectId id in plan.Selected){cancel();
    Need(table.FirstEntityIsDrawnBeforeSecond(id,plan.Anchor)==(plan.Edit.Position=="below"),"Native order does not place every selected entity on the requested side of relative_to.","NATIVE_DRAW_ORDER_MISMATCH");
   }
  else{ObjectId[] others=after.Where(id=>!selected.Contains(id)).ToArray();if(others.Length==0)return;bool bottom=plan.Edit.Position=="bottom";int[] positions=after.Select((id,index)=>(id,index)).Where(v=>selected.Contains(v.id)).Select(v=>v.index).ToArray();
   // For top and bottom, the selected ids must form one block at one end. Example for bottom:
   // after [s1,s2,u1,u2] gives positions {0,1}, and max 1 is less than the first unselected index
   // 2; then s2 must also be drawn before u1.
   if(bottom){Need(positions.Max()<Array.FindIndex(after,id=>!selected.Contains(id)),"Native bottom order interleaves selected and unselected entities.","NATIVE_DRAW_ORDER_MISMATCH");Need(table.FirstEntityIsDrawnBeforeSecond(after[positions.Max()],others[0]),"Native selected bottom boundary is not drawn first.","NATIVE_DRAW_ORDER_MISMATCH");}
    else{Need(positions.Min()>Array.FindLastIndex(after,id=>!selected.Contains(id)),"Native top order interleaves selected and unselected entities.","NATIVE_DRAW_ORDER_MISMATCH");Need(table.FirstEntityIsDrawnBeforeSecond(others[^1],after[positions.Min()]),"Native selected top boundary is not drawn last.","NATIVE_DRAW_ORDER_MISMATCH");}}
 }
 /// <summary>
 /// Lists each distinct handle once using ordinal matching. If the receipt serializes to more than
 /// 236*1024 = 241,664 bytes, the request fails before any mutation.
 /// </summary>
 static Result Outcome(ModifyArguments args,WriteJob job,ReadContext context){
  EntityRef[] refs=args.Operations.SelectMany(edit=>edit.Handles).Distinct(StringComparer.Ordinal).Select(handle=>new EntityRef(args.BridgeId,args.DocumentId,handle)).ToArray();
  Result outcome=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,refs,Array.Empty<EntityRef>(),Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null),
   context,new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning});
  if(JsonSerializer.SerializeToUtf8Bytes(outcome,Wire.Json).Length>236*1024)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","The complete selected drawing-order receipt exceeds actual response bytes; reduce the requested group before writing.");
  return outcome;}
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
  // mutated marks that a native move may have begun; operation names the step reported on failure.
  Database db=state.Document.Database;Transaction? tr=null;System.Exception? failure=null;bool mutated=false;string operation="preparation";
  try{tr=db.TransactionManager.StartTransaction();Plan[] plans=Resolve(args,db,tr,job.CheckCancellation);Result result=Outcome(args,job,context);
   // Before each move, the selected ids and the anchor must appear in the current native order.
   // mutated is set only after the last cancellation check before the move, so a cancellation up
   // to that point in the first plan still reports not_started.
   foreach(Plan plan in plans){job.CheckCancellation();OrderSnapshot beforeOrder=Order((DrawOrderTable)tr.GetObject(plan.Table,OpenMode.ForRead),plan.Owner,tr,job.CheckCancellation);Need(plan.Selected.All(beforeOrder.Membership.Contains)&&(plan.Anchor.IsNull||beforeOrder.Membership.Contains(plan.Anchor)),"Selected/relative entity is absent from the actual native order.","NATIVE_DRAW_ORDER_MISMATCH");DrawOrderTable table=(DrawOrderTable)tr.GetObject(plan.Table,OpenMode.ForWrite);ObjectIdCollection ids=new(plan.Selected);try{operation="native_draw_order";job.CheckCancellation();mutated=true;switch(plan.Edit.Position){
      // Each move is re-read and verified before the next plan; a mismatch throws, so the commit
      // is skipped.
      case "top":table.MoveToTop(ids);break;case "bottom":table.MoveToBottom(ids);break;case "above":table.MoveAbove(ids,plan.Anchor);break;case "below":table.MoveBelow(ids,plan.Anchor);break;}job.CheckCancellation();Verify(plan,beforeOrder,Order(table,plan.Owner,tr,job.CheckCancellation),table,job.CheckCancellation);}finally{ids?.Dispose();}
   }operation="native_commit";job.BeginCommit();tr.Commit();job.RecordCommit(result);}catch(System.Exception ex){failure=ex;}
  // A recorded commit wins: its result is returned even if an exception was caught or cleanup
  // failed.
  Result? committed=NativeTransactionCompletion.DisposeAndGetCommit(tr,job,"POST_COMMIT_CLEANUP_FAILED: Drawing-order commit is recorded; refresh current state before further writes.",out System.Exception? cleanup);if(committed!=null)return committed;
  // The code is the domain code, CANCELLED, or NATIVE_DRAW_ORDER_FAILED. A started mutation or a
  // cleanup exception replaces it with WRITE_OUTCOME_UNKNOWN and status unknown.
  string code=failure is DomainException domain?domain.Error.code:failure is OperationCanceledException?"CANCELLED":"NATIVE_DRAW_ORDER_FAILED";bool unknown=mutated||cleanup!=null;
  return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,(unknown)?("Native drawing-order mutation started or cleanup failed; inspect the current visible result and preserve the exact request. Do not submit another operation_id."):(failure?.Message??"Drawing-order change did not complete."),unknown?"unknown":"not_started",context,new{code,step=operation,system_status=(failure as Teigha.Runtime.Exception)?.ErrorStatus.ToString(),cleanup_exception_type=cleanup?.GetType().Name})with{warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning}};
 }
 /// <summary>
 /// OrderSnapshot pairs an ordered id list with a set used for membership tests.
 /// </summary>
 sealed record Plan(SetDrawOrder407 Edit,ObjectId[] Selected,ObjectId Anchor,ObjectId Owner,ObjectId Table);sealed record OrderSnapshot(ObjectId[] Items,HashSet<ObjectId> Membership);
}

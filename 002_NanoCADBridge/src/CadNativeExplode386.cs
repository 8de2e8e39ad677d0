/*
 * Runs a batch of native explode edits on top-level block insertions and regions inside one
 * drawing transaction. Resolve checks each selected handle, and Source snapshots the source as
 * JSON; for an insertion it also snapshots every reachable block definition and its members.
 * Execute explodes each source with the native exploder and appends the pieces to the source's
 * owning space. It erases the source only in replace mode, then has Retained compare every
 * snapshot again before a single commit. Any failure after the first explode is reported as an
 * unknown write outcome.
 */
namespace NanoCADBridge;

using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Diagnostics.CodeAnalysis; using System.Text.Json;
/// <summary>
/// This text is attached to each change entry and to the result's warning list.
/// </summary>
internal static class CadNativeExplode386{private const string Warning="NATIVE_EXPLODE: Generated objects retain the native exploder's geometry/properties, without a promise to migrate source-owned XData, extension records or associations. retain leaves the original source; replace intentionally retires only that selected source and its own data. Shared definitions and drawing source files are not purged. Undo/rollback is not guaranteed; inspect the generated group. Unknown never means success or rollback.";
/// <summary>
/// DoesNotReturnIf(false) lets the compiler treat the checked condition as true after Need returns.
/// A failed check throws DomainException with the given code.
/// </summary>
private static void Need([DoesNotReturnIf(false)] bool value,string message,string code="UNSUPPORTED_EXPLODE_SOURCE"){if(!value)throw new DomainException(code,message);}
/// <summary>
/// An id is live only if it is non-null, valid and neither erased nor effectively erased. Every
/// lookup and recheck in this class is gated on it.
/// </summary>
private static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
private static string Id(ObjectId id)=>Validation.NormalizeHandle(id.Handle.ToString());
/// <summary>
/// A null id maps to null instead of a handle, for example when an object has no extension
/// dictionary.
/// </summary>
private static string? OptionalId(ObjectId id)=>id.IsNull?null:Id(id);
/// <summary>
/// Returns true when any operation in the batch is a NativeExplode386. Resolve casts operations
/// only after NativeExplode386Validation386.Batch has run.
/// </summary>
internal static bool Handles(ModifyArguments args)=>args.Operations.Any(value=>value is NativeExplode386);
/// <summary>
/// One snapshot holds content and properties as JSON, so Retained can compare them by value later.
/// </summary>
private sealed record Stored(ObjectId Id,JsonElement Content,JsonElement Metadata);
private static Stored Capture(DBObject item,Database db,Transaction tr,Action cancel)
{
cancel();
// Comparing UnmanagedObject pointers checks that the object belongs to the same native database,
// not merely an equal managed wrapper.
Need(Live(item.ObjectId)&&item.Database?.UnmanagedObject==db.UnmanagedObject,"An explode source/definition member has inconsistent native document identity.");
// The XData buffer and the reactor collection are released when Capture returns. A fresh budget
// bounds this one object's captured size.
using var buffer=item.XData;using ObjectIdCollection reactors=item.GetPersistentReactorIds();var budget=new ModelInventoryBudget(cancel);
// Reactor handles are sorted ordinally, so an unchanged object produces identical JSON and passes
// the raw-text comparison in Retained.
var property=Wire.Element(new NativeExplodeProperties386(OptionalId(item.ExtensionDictionary),item.HasFields,item.Annotative.ToString(),buffer==null?null:NativeOwnedMetadata.Buffer(buffer,cancel,budget.Add,"buffer"),reactors.Cast<ObjectId>().Select(OptionalId).OrderBy(value=>value,StringComparer.Ordinal).ToArray(),NativeOwnedMetadata.Capture(item,tr,cancel)));
// A definition is captured by name, origin, flags and live member handles. Any other object must
// be an entity and is captured by layer, linetype, preserved properties and detailed geometry.
object content;if(item is BlockTableRecord definition) content=new NativeExplodeDefinition386(Id(item.ObjectId),Id(item.OwnerId),item.GetType().FullName!,definition.Name,new[]{definition.Origin.X,definition.Origin.Y,definition.Origin.Z},(int)definition.Units,definition.Explodable,definition.IsAnonymous,definition.IsDynamicBlock,definition.IsLayout,definition.IsDependent,definition.IsFromExternalReference,definition.IsFromOverlayReference,definition.Cast<ObjectId>().Where(Live).Select(Id).ToArray()); else{Need(item is Entity,"Native block definitions must contain inspectable native entities.");var entity=(Entity)item;content=new NativeExplodeEntity386(Id(item.ObjectId),Id(item.OwnerId),item.GetType().FullName!,Id(entity.LayerId),Id(entity.LinetypeId),CadBlockMover.PreservedProperties(entity),EntityAdapter.Detail(entity,EntityAdapter.Summary(entity,ObjectId.Null,"00000000-0000-0000-0000-000000000000","00000000-0000-0000-0000-000000000000"),CancellationToken.None,true,true,true).geometry);}
// Both parts are counted against the budget after serialization, so an oversized object fails here
// before it is stored.
cancel();var element=Wire.Element(content);budget.Add(element);budget.Add(property);return new Stored(item.ObjectId,element,property);
}
private static BlockTableRecord Definition(ObjectId id,Database db,Transaction tr,bool selected)
{
Need(Live(id)&&tr.GetObject(id,OpenMode.ForRead) is BlockTableRecord,"Native shared block definition is unavailable.");
var definition=(BlockTableRecord)tr.GetObject(id,OpenMode.ForRead);
// Only exact BlockTableRecord instances owned by this database's block table pass. Anonymous,
// dynamic, layout, dependent and xref-derived definitions are rejected, and nested definitions
// meet the same rule.
Need(definition.GetType()==typeof(BlockTableRecord) && definition.OwnerId==db.BlockTableId && definition.Database?.UnmanagedObject==db.UnmanagedObject && !definition.IsAnonymous && !definition.IsDynamicBlock && !definition.IsLayout && !definition.IsDependent && !definition.IsFromExternalReference && !definition.IsFromOverlayReference,"Native explode currently selects ordinary static local block definitions, excluding dynamic/anonymous/Xref/layout definitions.");
// Explodable is enforced only for the directly inserted definition; nested definitions need not
// allow explosion.
Need(!selected||definition.Explodable,"The selected native block definition disallows explosion.","BLOCK_NOT_EXPLODABLE");return definition;
}
/// <summary>
/// Subclasses fail the exact type check. Any attribute reference is rejected, so per-insertion
/// attribute values are never replaced by definition defaults.
/// </summary>
private static void StaticReference(BlockReference reference){Need((reference.GetType()==typeof(BlockReference)||reference.GetType()==typeof(MInsertBlock))&&!reference.IsDynamicBlock&&reference.Annotative==AnnotativeStates.False,"Select an exact non-annotative static BlockReference or native MInsertBlock.");Need(!reference.AttributeCollection.Cast<ObjectId>().Any(),"Attribute-bearing insertion explosion needs an explicit occurrence-value flattening adapter; no attribute values are silently substituted by definition defaults.");}
private static Stored[] Source(Entity entity,Database db,Transaction tr,Action cancel)
{
// The source is always stored at index 0, and a Region stops here. This budget accumulates across
// the whole source tree, unlike the per-object budget in Capture.
var stored=new List<Stored>{Capture(entity,db,tr,cancel)};var budget=new ModelInventoryBudget(cancel);budget.Add(new{stored[0].Content,stored[0].Metadata});if(entity.GetType()==typeof(Region))return stored.ToArray();Need(entity is BlockReference,"Native explode accepts exact native BlockReference or Region sources.","UNSUPPORTED_ENTITY_TYPE");var reference=(BlockReference)entity;StaticReference(reference);
// This is a breadth-first walk from the inserted definition. The visited set means that if
// definition A holds two inserts of B, B is enqueued twice but captured once.
var queue=new Queue<ObjectId>();queue.Enqueue(reference.BlockTableRecord);var visited=new HashSet<ObjectId>();
// Each definition's record is captured before its members. Every live member must be a
// non-attribute entity owned by that definition, and nested inserts are validated and their
// definitions enqueued.
while(queue.Count>0){cancel();var current=queue.Dequeue();if(!visited.Add(current))continue;var definition=Definition(current,db,tr,current==reference.BlockTableRecord);var root=Capture(definition,db,tr,cancel);budget.Add(new{root.Content,root.Metadata});stored.Add(root);foreach(var member in definition){cancel();if(!Live(member))continue;var candidate=tr.GetObject(member,OpenMode.ForRead);Need(candidate is Entity&&candidate.OwnerId==definition.ObjectId,"Block definition contains a non-entity or foreign-owned member.","UNSUPPORTED_EXPLODE_SOURCE");Need(candidate is not AttributeDefinition && candidate is not AttributeReference,"Attribute definitions/occurrences require explicit attribute flattening; this static block branch is attribute-free.");if(candidate is BlockReference nested){StaticReference(nested);queue.Enqueue(nested.BlockTableRecord);}var item=Capture(candidate,db,tr,cancel);budget.Add(new{item.Content,item.Metadata});stored.Add(item);}}
return stored.ToArray();
}
/// <summary>
/// Index is the operation's position, so several handles in one edit yield bindings that share an
/// Index.
/// </summary>
private sealed record Binding(int Index,NativeExplode386 Edit,ObjectId Id,ObjectId Owner,Stored[] Before);
/// <summary>
/// Dispose tries every cleanup step even after one throws. It keeps the first exception and
/// rethrows it wrapped once all steps have run.
/// </summary>
private sealed class Prepared:IDisposable{internal DBObjectCollection Native{get;}=new();internal List<DBObject> Wrappers{get;}=new();internal List<Entity> Outputs{get;}=new();internal Prepared(Binding binding){Binding=binding;}internal Binding Binding{get;}public void Dispose(){Exception?failure=null;try{Native.Dispose();}catch(Exception exception){failure??=exception;}foreach(var item in Wrappers)try{item.Dispose();}catch(Exception exception){failure??=exception;}if(failure!=null)throw new InvalidOperationException("Native explode output cleanup failed.",failure);}}
/// <summary>
/// Each snapshot is recaptured and must have the same properties and byte-identical metadata JSON.
/// The omitted id skips the source erased in replace mode.
/// </summary>
private static void Retained(Stored[] before,Database db,Transaction tr,Action cancel,ObjectId omitted=default){foreach(var item in before){cancel();if(item.Id==omitted)continue;Need(Live(item.Id),"Native explode lost a retained source or shared definition member.","NATIVE_EXPLODE_MISMATCH");var current=Capture(tr.GetObject(item.Id,OpenMode.ForRead),db,tr,cancel);Need(BlockMoveGeometry.SameProperties(item.Content,current.Content)&&item.Metadata.GetRawText()==current.Metadata.GetRawText(),"Native explode changed retained source geometry/identity, shared definition contents or user-owned metadata.","NATIVE_EXPLODE_MISMATCH");}}
private static Binding[] Resolve(ModifyArguments args,DocumentState state,Transaction tr,Action cancel){
// Batch validation runs before any operation is cast. The owner is the requested write space, and
// every source must belong directly to it.
NativeExplodeValidation386.Batch(args.Operations);WriteSpace.Check(args);var db=state.Document.Database;var owner=CadBlockSpace.RequireWriteSpace(db,tr,args.TargetSpace,cancel);var bindings=new List<Binding>();var budget=new ModelInventoryBudget(cancel);
// Each handle must resolve to a live, non-annotative entity of exact type BlockReference,
// MInsertBlock or Region. It must sit directly in the write space, on a local unlocked layer.
for(int index=0;index<args.Operations.Length;index++){var edit=(NativeExplode386)args.Operations[index];foreach(var handle in edit.Handles){cancel();var id=CadStructureWriter.Find(db,handle);Need(Live(id),"Selected native explode source is unavailable.","OBJECT_NOT_FOUND");Need(tr.GetObject(id,OpenMode.ForRead) is Entity,"Selected source is not an Entity.","UNSUPPORTED_ENTITY_TYPE");var entity=(Entity)tr.GetObject(id,OpenMode.ForRead);Need((entity.GetType()==typeof(BlockReference)||entity.GetType()==typeof(MInsertBlock)||entity.GetType()==typeof(Region))&&entity.OwnerId==owner&&entity.Database?.UnmanagedObject==db.UnmanagedObject,"Select an exact top-level BlockReference, MInsertBlock or Region in the requested active Model/Paper space.","OUT_OF_SCOPE");Need(entity.Annotative==AnnotativeStates.False,"Annotative explosion requires its owning context adapter.");var layer=(LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead);Need(layer.OwnerId==db.LayerTableId&&!layer.IsDependent&&!layer.IsLocked,"Selected source layer must be local and unlocked.","LAYER_UNAVAILABLE");
// Replace mode adds checks before the source may be retired, with an extra region check for Region
// sources.
if(edit.SourceMode=="replace"){CadIndependentCurve.Require(entity,db,tr,cancel);if(entity is Region region)CadRegionBooleanEditor.CheckSource(region,db,tr,cancel);}
var before=Source(entity,db,tr,cancel);foreach(var item in before)budget.Add(new{item.Content,item.Metadata});bindings.Add(new Binding(index,edit,id,owner,before));}}
return bindings.ToArray();
}
/// <summary>
/// Performs the same resolution and validation as Execute without exploding anything. A no-op
/// cancel is used when none is supplied.
/// </summary>
internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tr,Action? cancel=null)=>Resolve(args,state,tr,cancel??(()=>{}));
private static NativeExplodeObject386 Observation(Entity entity,EntityRef reference,ObjectId owner)=>new(reference,entity.GetType().FullName??entity.GetType().Name,Id(owner),entity.Layer);
private static Result Outcome(ModifyArguments args,List<Prepared> prepared,bool placeholder,WriteJob job,ReadContext context){
var changes=new List<NativeExplodeChange386>();var generated=new List<EntityRef>();var retired=new List<EntityRef>();
// With placeholder set, each generated reference gets a fixed handle string instead of the
// entity's real handle; Execute passes false.
foreach(var item in prepared){var binding=item.Binding;var source=new EntityRef(args.BridgeId,args.DocumentId,Id(binding.Id));var created=new List<NativeExplodeObject386>();foreach(var entity in item.Outputs){var reference=new EntityRef(args.BridgeId,args.DocumentId,placeholder?"FFFFFFFFFFFFFFFF":Id(entity.ObjectId));created.Add(Observation(entity,reference,binding.Owner));generated.Add(reference);}
var retire=binding.Edit.SourceMode=="replace";if(retire)retired.Add(source);changes.Add(new NativeExplodeChange386(binding.Index,source,binding.Edit.SourceMode,retire,created.ToArray(),new[]{Warning}));}
// The result always reports committed status with rollback marked not_guaranteed.
return Result.Ok(job.OriginalRequestId,new NativeExplodeOutput386(args.OperationId,"committed",false,Array.Empty<EntityRef>(),retired.ToArray(),generated.ToArray(),Array.Empty<CopyMapping>(),"not_guaranteed",changes.ToArray()),context,new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",Warning});}
/// <summary>
/// Rejects results whose serialized size exceeds 232 * 1024 = 237,568 bytes. Execute runs this
/// before tr.Commit, so an oversized reply fails without committing.
/// </summary>
private static void Bytes(Result result,Action cancel)=>SerializedCapacity357.Check(result,232*1024,cancel);
/// <summary>
/// Explodes every resolved source with the native exploder into its own space, erases the source
/// in replace mode, rechecks every retained source/definition capture and commits once.
/// </summary>
internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
// mutated turns true just before the first native explode. operation names the step reported in
// the error details.
var db=state.Document.Database;Transaction? tr=null;Exception? failure=null;bool mutated=false;string operation="preparation";var prepared=new List<Prepared>();
// Every binding is resolved and validated before any explode starts.
try{tr=db.TransactionManager.StartTransaction();var bindings=Resolve(args,state,tr,job.CheckCancellation);
// Prepared is listed before exploding so that finally disposes its native output even if a later
// step throws.
foreach(var binding in bindings){job.CheckCancellation();var item=new Prepared(binding);prepared.Add(item);var source=(Entity)tr.GetObject(binding.Id,OpenMode.ForRead);
// Explode fills item.Native with new objects that are not yet in the database. The owning space is
// opened for write afterwards.
operation="native_explode";mutated=true;source.Explode(item.Native);var space=(BlockTableRecord)tr.GetObject(binding.Owner,OpenMode.ForWrite);
// Each output is appended to the source's own space and registered with the transaction before it
// is reported.
foreach(DBObject output in item.Native){job.CheckCancellation();Need(output is Entity,"Native explode produced a non-entity object.","NATIVE_EXPLODE_MISMATCH");var entity=(Entity)output;space.AppendEntity(entity);tr.AddNewlyCreatedDBObject(entity,true);item.Outputs.Add(entity);}
// The source is erased only after its pieces are appended.
if(binding.Edit.SourceMode=="replace")((Entity)tr.GetObject(binding.Id,OpenMode.ForWrite)).Erase();
// The recheck runs after every binding, so a change to a shared definition fails the whole batch
// before commit.
Retained(binding.Before,db,tr,job.CheckCancellation,binding.Edit.SourceMode=="replace"?binding.Id:default);}
var result=Outcome(args,prepared,false,job,context);Bytes(result,job.CheckCancellation);operation="native_commit";job.BeginCommit();tr.Commit();job.RecordCommit(result);}
catch(Exception ex){failure=ex;}
finally{foreach(var item in prepared)try{item.Dispose();}catch(Exception ex){failure??=ex;}}
// A non-null committed result is returned as is, taking precedence over failure.
Result? committed=NativeTransactionCompletion.DisposeAndGetCommit(tr,job,"POST_COMMIT_CLEANUP_FAILED: Native explode commit is recorded; refresh current state before further writes.",out Exception? cleanup);if(committed!=null)return committed;
// For example, a locked layer found in Resolve yields LAYER_UNAVAILABLE with status not_started.
// Any failure after mutated became true, or any cleanup error, yields WRITE_OUTCOME_UNKNOWN.
string code=failure is DomainException domain?domain.Error.code:failure is OperationCanceledException?"CANCELLED":"NATIVE_EXPLODE_FAILED";bool unknown=mutated||cleanup!=null;
// The error details carry the code, the failing step and, for Teigha exceptions, the native
// ErrorStatus.
return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native explode started or cleanup failed; inspect the current drawing and preserve the exact request. Do not submit another operation_id.":failure?.Message??"Native explode did not complete.",unknown?"unknown":"not_started",context,new{code,step=operation,system_status=(failure as Teigha.Runtime.Exception)?.ErrorStatus.ToString()});}
}

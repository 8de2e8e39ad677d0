/*
 * Edits which entities a shared block definition directly contains. It erases selected members and
 * appends new members built from entity specs, in place, so every insertion of that definition
 * sees the change. TryRead reports each member's removability, a definition token and the
 * referencing insertions, and a write must supply a token equal to one computed from the current
 * state. Execute reruns Resolve, builds a size-checked preview, erases, then appends, then marks
 * consumer graphics modified. It verifies the result by readback both before and after commit. The
 * Retained JSON snapshot, with changed members dropped, must stay byte-identical across the write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using ReadAction = System.Action;
using Exception = System.Exception;

namespace NanoCADBridge;
internal static class CadBlockDefinitionMembers392
{
/// <summary>
/// Added to the warnings of every Execute result, success or failure, together with the rollback
/// warning.
/// </summary>
const string Warning = "SHARED_BLOCK_MEMBERSHIP: Native definition members are appended/retired in-place in every actual Model/Paper/nested consumer. Definition identity, retained member IDs, consumer placement and retained occurrence attributes stay unchanged. Retiring a nested occurrence retires its owned attributes, retaining its shared child definition. Native graphics are marked modified. Unselected opaque payloads/private evaluated graphics are not exhaustively observed. Refresh inspect_block and inspect the useful shared symbol/titleblock view; Undo/rollback is not guaranteed.";
/// <summary>
/// Accepts only a request holding exactly one operation of the membership-edit type, so one request
/// edits one definition.
/// </summary>
internal static bool Handles(NanoCAD.Contracts.StructureWriteArguments args)
{ var a = args.Operations; return a is { Length: 1 } && a[0] is NanoCAD.Contracts.SetBlockDefinitionMembers392; }
/// <summary>
/// DoesNotReturnIf(false) lets flow analysis treat the condition as true after the call, so later
/// casts need no null checks.
/// </summary>
static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message, string code = "UNSUPPORTED_BLOCK_MEMBERSHIP")
{ if (!value) throw new NanoCAD.Contracts.DomainException(code, message); }
/// <summary>
/// Normalises the handle text so that reported references and the case-insensitive handle sets
/// compare consistently.
/// </summary>
static string Id(ObjectId id) => NanoCAD.Contracts.Validation.NormalizeHandle(id.Handle.ToString());
/// <summary>
/// Builds the domain error code or the exception type name, then ": " and the message, cut to at
/// most 1024 characters for the reply.
/// </summary>
static string Reason(Exception e)
{ string value = (e is NanoCAD.Contracts.DomainException d ? d.Error.code : e.GetType().Name) + ": " + e.Message; return value.Length <= 1024 ? value : value[..1024]; }
/// <summary>
/// Rejects objects that have Fields or any persistent reactor, because erasing or editing them
/// alone would bypass those links. The ID collection is disposed by using.
/// </summary>
static void Independent(DBObject value)
{ using ObjectIdCollection reactions = value.GetPersistentReactorIds(); Need(!value.HasFields && reactions.Count == 0, "The selected object has Fields/persistent associations requiring its owning lifecycle.", "UNSUPPORTED_BLOCK_MEMBERSHIP"); }
/// <summary>
/// A definition is editable here only if it is independent and not annotative.
/// </summary>
static void DefinitionWrite(BlockTableRecord value)
{ Independent(value); Need(value.Annotative != AnnotativeStates.True, "An annotative definition needs its context lifecycle.", "UNSUPPORTED_BLOCK_MEMBERSHIP"); }
/// <summary>
/// Throws a DomainException if the member cannot be erased on its own. Execute calls it before each
/// erase, and TryRead calls it to compute can_remove and the reason.
/// </summary>
internal static void RequireRetirement(Entity entity, Database db, Transaction tr, ReadAction cancel)
{
cancel();
var type = entity.GetType();
// GetType equality is exact, so subclasses of these types, such as custom entities, fail even
// though they derive from an allowed type.
Need(type == typeof(Line) || type == typeof(Circle) || type == typeof(Arc) || type == typeof(Ellipse) || type == typeof(Spline) || type == typeof(Polyline) || type == typeof(DBText) || type == typeof(MText) || type == typeof(Hatch) || type == typeof(BlockReference), "Retire direct ordinary curve/Text/MText/independent Hatch/static reference members; AttributeDefinition, array/custom and linked families need their owning lifecycle.", "UNSUPPORTED_BLOCK_MEMBER");
Need(entity.Annotative != AnnotativeStates.True, "An annotative member needs its context lifecycle.", "UNSUPPORTED_BLOCK_MEMBERSHIP");
Independent(entity);
CadBlockDefinitionGeometry388.Writable(entity, db, tr);
if(entity is Hatch h) CadBlockTemplate391.RequireHatch(h, cancel);
CadIndependentCurve.Require(entity, db, tr, cancel);
// For a static nested insertion, each owned attribute is also checked because erasing the
// insertion will erase them.
if(entity is BlockReference reference)
{ Need(!reference.IsDynamicBlock, "A dynamic member needs its owning lifecycle.", "UNSUPPORTED_BLOCK_MEMBERSHIP"); var attributes = new HashSet<ObjectId>();
// HashSet.Add returns false on a repeat, so a duplicated attribute ID fails the same check as an
// erased or non-attribute ID. The attribute is then reopened and must match exactly in type, ID,
// owner and database.
foreach(ObjectId attributeId in reference.AttributeCollection) { cancel(); Need(!attributeId.IsNull && attributeId.IsValid && !attributeId.IsErased && !attributeId.IsEffectivelyErased && attributes.Add(attributeId) && tr.GetObject(attributeId, OpenMode.ForRead) is AttributeReference, "A retired nested occurrence has unavailable/repeated owned attributes.", "UNSUPPORTED_BLOCK_MEMBERSHIP"); var attribute = (AttributeReference)tr.GetObject(attributeId, OpenMode.ForRead); Need(attribute.GetType() == typeof(AttributeReference) && attribute.ObjectId == attributeId && attribute.OwnerId == reference.ObjectId && attribute.Database?.UnmanagedObject == db.UnmanagedObject, "A retired nested attribute has a foreign native type/owner/database.", "UNSUPPORTED_BLOCK_MEMBERSHIP"); Independent(attribute); CadBlockDefinitionGeometry388.Writable(attribute, db, tr); CadIndependentCurve.Require(attribute, db, tr, cancel); }
}
}
/// <summary>
/// Resolves the root handle of every definitions row in a captured state. These become the retained
/// definition set that Retained keeps and PostWrite passes back to Capture.
/// </summary>
static ObjectId[] Definitions(CadBlockDefinitionGeometry388.State state, Database db)
=> state.Value.GetProperty("definitions").EnumerateArray().Select(row => CadStructureWriter.Find(db, row.GetProperty("header").GetProperty("root").GetProperty("handle").GetString()!)).ToArray();
/// <summary>
/// Validates one edit and returns its Plan without changing the database. Preflight calls it
/// without a warning sink; Execute calls it inside the write transaction with warnings.Add.
/// </summary>
static Plan Resolve(NanoCAD.Contracts.StructureWriteArguments args, DocumentState state, Transaction tr, ReadAction cancel, Action<string>? warning = null)
{
// The target is opened through Definition with a flag that is true only when entities are being
// added. Removal handles keep request order in the Removed array.
Need(Handles(args), "Edit one shared definition's composition in a separate request.", "INVALID_ARGUMENT"); var edit=(NanoCAD.Contracts.SetBlockDefinitionMembers392)args.Operations[0]; var db=state.Document.Database; var target=CadStructureWriter.Find(db,edit.DefinitionHandle); DefinitionWrite(CadBlockDefinitionGeometry388.Definition(target,db,tr,edit.AddEntities.Length>0)); var removed=edit.RemoveHandles.Select(handle=>CadStructureWriter.Find(db,handle)).ToArray();
// The before snapshot excludes the members selected for removal, and the same flags are used again
// for the readback at 107.
var before=CadBlockDefinitionGeometry388.Capture(target,removed.ToHashSet(),db,tr,cancel,true,false,true,edit.AddEntities.Length>0);
// Optimistic concurrency check: any change to composition, sources or consumers since the caller's
// read changes the token and aborts with STALE_BLOCK_DEFINITION_TOKEN.
Need(CadBlockDefinitionGeometry388.Token(before)==edit.ExpectedDefinitionToken,"Definition composition, sources or actual consumers changed; refresh inspect_block.definition_membership.","STALE_BLOCK_DEFINITION_TOKEN");
NanoCAD.Contracts.DefineBlockEdit? add = null; CadBlockWriter.Resolved? source = null;
// Added specs are wrapped as a temporary block edit with base point (0,0) and no attribute specs,
// then resolved against model space. The callback reports each layer's state, including whether it
// is the current layer.
if(edit.AddEntities.Length>0)
{ add = new NanoCAD.Contracts.DefineBlockEdit("MCP_MEMBER_TEMPLATE",new NanoCAD.Contracts.Point2(0,0),edit.AddEntities,Array.Empty<NanoCAD.Contracts.BlockAttributeSpec>()); var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead); source=CadBlockWriter.Resolve(add,db,tr,table[BlockTableRecord.ModelSpace],id=>{var l=(LayerTableRecord)tr.GetObject(id,OpenMode.ForRead); return new NanoCAD.Contracts.LayerWriteState(l.Name,id==db.Clayer,l.IsDependent,l.IsOff,l.IsFrozen,l.IsLocked);},cancel,warning,inheritVisibility:true);
// Rejects a nested child that is the target itself, or whose definition graph already contains the
// target, since inserting it would nest the definition within itself.
foreach(var s in source.Nested.Values) Need(s.Definition!=target && s.Graph?.Definitions.Contains(target)!=true,"The added child definition already contains the target; this would introduce a nesting cycle.","CYCLIC_BLOCK_DEFINITION");}
return new Plan(before,removed,Definitions(before,db),add,source);}
/// <summary>
/// Runs every Resolve check and discards the plan, so validation failures surface before any write
/// job starts.
/// </summary>
internal static void Preflight(NanoCAD.Contracts.StructureWriteArguments args,DocumentState state,Transaction tr,ReadAction cancel)
=>Resolve(args,state,tr,cancel);
/// <summary>
/// Builds the membership report for a definition. Errors other than cancellation are recorded in
/// the report instead of thrown.
/// </summary>
internal static object TryRead(ObjectId target,string bridge,string document,Database db,Transaction tr,ReadAction cancel)
{ string? block="",token=null,failure=null,error=null; var members=new List<object>(); var references=Array.Empty<NanoCAD.Contracts.EntityRef>(); var budget=new ModelInventoryBudget(cancel);
NanoCAD.Contracts.EntityRef Reference(ObjectId id) => new NanoCAD.Contracts.EntityRef(bridge,document,Id(id));
try
{
 // The name is read before the stricter Definition call, so a failure there still reports the
 // block name when the ID opens as a block table record.
 if(!target.IsNull && target.IsValid && tr.GetObject(target,OpenMode.ForRead) is BlockTableRecord block0) block=block0.Name;
 BlockTableRecord definition=CadBlockDefinitionGeometry388.Definition(target,db,tr); block=definition.Name; DefinitionWrite(definition);
 // Each member becomes a row whose can_remove is true only when RequireRetirement passes.
 // Cancellation is rethrown, and DBText is reported as "Text". Every row is passed to the
 // inventory budget before it is kept.
 foreach(var id in CadBlockDefinitionGeometry388.Members(definition,db,tr,cancel)){ cancel(); var entity=(Entity)tr.GetObject(id,OpenMode.ForRead); string? reason=null; try{ RequireRetirement(entity,db,tr,cancel);} catch(OperationCanceledException){throw;} catch(Exception e){ reason=Reason(e); } var member=new { @ref=Reference(id),type=entity.GetType()==typeof(DBText)?"Text":entity.GetType().Name,can_remove=reason is null,unavailable_reason=reason }; budget.Add(member); members.Add(member); }
 // Captured with no removals and the add flag false; its token and referencing insertions are
 // reported with the rows.
 var state=CadBlockDefinitionGeometry388.Capture(target,new HashSet<ObjectId>(),db,tr,cancel,true,false,true,false);
 token=CadBlockDefinitionGeometry388.Token(state); references=state.References.Select(Reference).ToArray();
 // A write problem only clears can_add. The read itself stays available, so failure and
 // error are tracked separately.
 try{CadBlockDefinitionGeometry388.Definition(target,db,tr,true); var layers=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead); var layer=(LayerTableRecord)tr.GetObject(layers["0"],OpenMode.ForRead); new NanoCAD.Contracts.LayerWriteState(layer.Name,layer.ObjectId==db.Clayer,layer.IsDependent,layer.IsOff,layer.IsFrozen,layer.IsLocked).RequireAttributeWrite();}catch(OperationCanceledException){throw;}catch(Exception e){error=Reason(e);}
}
catch(OperationCanceledException){throw;} catch(Exception e){failure=Reason(e);error=failure;}
// can_edit depends only on the read failing, while can_add also needs the separate write probe to
// succeed. An overall failure copies into both reasons.
var value=new{definition_ref=Reference(target),definition_name=block,coordinate_system="parent_definition",definition_token=token,can_edit=failure is null,unavailable_reason=failure,can_add=failure is null&&error is null,add_unavailable_reason=error,members=members.ToArray(),referencing_insertions=references};
// The reply must fit the serialized capacity limit, otherwise the check fails instead of returning
// it.
NanoCAD.Contracts.SerializedCapacity357.Check(value,237568,cancel);return value;
}
/// <summary>
/// Produces the comparison form of a captured state: definitions outside the original set are
/// dropped, and handles in changed are removed from the target's member list and from contents.
/// </summary>
internal static JsonElement Retained(CadBlockDefinitionGeometry388.State state,HashSet<string> changed,HashSet<string> originalDefinitions)
{
// Loops run backwards so RemoveAt does not shift rows that are still to be visited.
var root=JsonNode.Parse(state.Value.GetRawText())!.AsObject(); var definitions=root["definitions"]!.AsArray(); for(int i=definitions.Count-1;i>=0;i--){var row=definitions[i]!.AsObject(); string id=row["header"]!["root"]!["handle"]!.GetValue<string>(); if(!originalDefinitions.Contains(id)) definitions.RemoveAt(i); else if(id==Id(state.Definition)){
var members=row["members"]!.AsArray(); for(int j=members.Count-1;j>=0;j--) if(changed.Contains(members[j]!.GetValue<string>())) members.RemoveAt(j);}}
var contents=root["contents"]!.AsArray(); for(int i=contents.Count-1;i>=0;i--) if(changed.Contains(contents[i]!["header"]!["root"]!["handle"]!.GetValue<string>())) contents.RemoveAt(i);
return NanoCAD.Contracts.Wire.Element(root);
}
/// <summary>
/// Compares raw JSON text, so any difference in value or order fails, using the mismatch code
/// unless the caller passes another.
/// </summary>
static void Same(JsonElement before,JsonElement after,string code="NATIVE_BLOCK_MEMBERSHIP_MISMATCH")
=>Need(before.GetRawText()==after.GetRawText(),"Composition editing changed retained native definitions, members, owners, consumers or occurrence attributes.",code);
/// <summary>
/// Confirms one erase: the member is erased but still opens (openErased true) with the same ID,
/// owner and database. Its child definition stays live, and every owned attribute is erased yet
/// still owned by the member.
/// </summary>
static void Erased(Retired item,Database db,Transaction tr,ReadAction cancel)
{
cancel(); Need(item.Id.IsErased || item.Id.IsEffectivelyErased,"A selected member remains live after native retirement.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH");
var value=tr.GetObject(item.Id,OpenMode.ForRead,true); Need(value.ObjectId==item.Id && value.OwnerId==item.Owner && value.Database?.UnmanagedObject==db.UnmanagedObject,"Native retirement changed the selected identity/owner/database.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH");
if(item.ChildDefinition is ObjectId child) Need(!child.IsErased && !child.IsEffectivelyErased,"Native retirement affected a shared child definition.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH");
foreach(var id in item.Attributes)
{
cancel(); Need(id.IsErased || id.IsEffectivelyErased,"Native retirement retained a live owned nested attribute.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH");
var attribute=tr.GetObject(id,OpenMode.ForRead,true) as AttributeReference; Need(attribute is not null && attribute.OwnerId==item.Id,"A retired nested attribute changed its native owner.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH");
}}
/// <summary>
/// Index i links each appended ID to its spec, style, pre-append geometry and nested attribute
/// list, so added must be in source order.
/// </summary>
static void VerifyAdded(Plan plan,ObjectId[] added,JsonElement?[] geometry,Dictionary<int,ObjectId[]> nestedAttributes,Transaction tr,ReadAction cancel)
{
for(int i=0;i<added.Length;i++)
{
cancel(); var entity=(Entity)tr.GetObject(added[i],OpenMode.ForRead); Need(entity.ObjectId==added[i] && entity.OwnerId==plan.Before.Definition && !added[i].IsErased && !added[i].IsEffectivelyErased,"An appended member has a different native identity/owner.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH"); CadBlockTemplate391.VerifyMember(entity,plan.Addition!.Entities[i],plan.Source!.EntityStyles[i],cancel);
// A null geometry entry means that type had no snapshot taken at 108, so only VerifyMember applies
// to it.
if(geometry[i] is JsonElement before) Same(before,NanoCAD.Contracts.Wire.Element(CadBlockDefinitionGeometry388.StoredGeometry(entity,cancel)));
// The attribute IDs must equal the list recorded while appending, in the same order, before the
// insertion is verified against its resolved source.
if(nestedAttributes.TryGetValue(i,out var ids)){var reference=(BlockReference)entity; Need(reference.AttributeCollection.Cast<ObjectId>().SequenceEqual(ids),"A new nested occurrence changed its owned attribute membership.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH"); var attributes=reference.AttributeCollection.Cast<ObjectId>().Select(id=>(AttributeReference)tr.GetObject(id,OpenMode.ForRead)).ToArray(); CadBlockWriter.VerifyInsertion(plan.Source.Nested[i],new CadBlockWriter.Prepared(null!,Array.Empty<Entity>(),reference,attributes),tr,cancel);}
}
}
/// <summary>
/// Runs the membership write. Stages are tracked in phase, and unknownOutcome marks when a failure
/// can no longer be reported as not started.
/// </summary>
internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.StructureWriteArguments args,DocumentState state,NanoCAD.Ipc.WriteJob job,NanoCAD.Contracts.ReadContext context,NanoCAD.Ipc.JsonLog log)
{
// createdWrappers collects the objects built by Preview so the finally block can dispose them in
// reverse order.
Transaction? transaction=null; var createdWrappers=new List<DBObject>(); bool unknownOutcome=false,committed=false; string phase="resolve"; var warnings=new List<string>{Warning,"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."};
try{
// oldIds is read before any change and later gives the expected order of retained members. changed
// starts with only the removed handles and is the same set that gets the added IDs at 124, so
// PostWrite drops both.
var db=state.Document.Database; var edit=(NanoCAD.Contracts.SetBlockDefinitionMembers392)args.Operations[0]; transaction=db.TransactionManager.StartTransaction(); var plan=Resolve(args,state,transaction,job.CheckCancellation,warnings.Add); var target=plan.Before.Definition; var oldIds=CadBlockDefinitionGeometry388.Members((BlockTableRecord)transaction.GetObject(target,OpenMode.ForRead),db,transaction,job.CheckCancellation); var definitions=plan.RetainedDefinitions.Select(Id).ToHashSet(StringComparer.OrdinalIgnoreCase); var changed=plan.Removed.Select(Id).ToHashSet(StringComparer.OrdinalIgnoreCase); var invariant=Retained(plan.Before,changed,definitions);
// Preview builds the new entities and nested attributes without appending them to the target.
CadBlockWriter.Prepared? source=plan.Addition is null?null:CadBlockWriter.Preview(plan.Addition,plan.Source!,transaction,createdWrappers,job.CheckCancellation);
phase="preview_source_readback";
// The state is recaptured with the same arguments as Resolve. A difference after previewing fails
// with BLOCK_DEFINITION_CHANGED, which the catch block treats as an unknown outcome.
Same(plan.Before.Value,CadBlockDefinitionGeometry388.Capture(target,plan.Removed.ToHashSet(),db,transaction,job.CheckCancellation,true,false,true,edit.AddEntities.Length>0).Value,"BLOCK_DEFINITION_CHANGED");
// Geometry is stored before appending for plain member types only. Hatch, MText, BlockReference,
// Ellipse and Spline get null and skip the geometry comparison.
var geometry=source is null?Array.Empty<JsonElement?>():source.Members.Select(entity=>entity is Hatch or MText or BlockReference or Ellipse or Spline ? null : (JsonElement?)NanoCAD.Contracts.Wire.Element(CadBlockDefinitionGeometry388.StoredGeometry(entity,job.CheckCancellation))).ToArray();
var children=new List<NanoCAD.Contracts.StructureChild>(); var retired=new List<Retired>(); var added=new List<ObjectId>(); var nestedAttributes=new Dictionary<int,ObjectId[]>();
// The preview rows use a fixed handle string for added and retired members and real handles for
// consumer references. The preview is used only for the size check at 113.
var childRows=edit.AddEntities.Select((_,i)=>new NanoCAD.Contracts.StructureChild(new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),"added_member",i, null)).Concat(plan.Removed.Select((_,i)=>new NanoCAD.Contracts.StructureChild(new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),"retired_member",i, null))).Concat(plan.Before.References.Select(id=>new NanoCAD.Contracts.StructureChild(new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,Id(id)),"block_reference",0, null)));
if(source is not null) foreach(var pair in source.Nested) childRows=childRows.Concat(pair.Value.Attributes.Select(a=>new NanoCAD.Contracts.StructureChild(new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,"FFFFFFFFFFFFFFFF"),"added_nested_attribute",pair.Key,a.Tag)));
foreach(var id in plan.Removed) if(transaction.GetObject(id,OpenMode.ForRead) is BlockReference owner) childRows=childRows.Concat(owner.AttributeCollection.Cast<ObjectId>().Select(a=>new NanoCAD.Contracts.StructureChild(new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,Id(a)),"retired_nested_attribute",Array.IndexOf(plan.Removed,id),((AttributeReference)transaction.GetObject(a,OpenMode.ForRead)).Tag)));
// The preview is size-checked before any native work, so an oversized result fails while the
// outcome is still not started.
var preview=new NanoCAD.Contracts.ModifiedStructure(args.OperationId,"committed",false,new[]{new NanoCAD.Contracts.StructureChange(0,edit.Operation,new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,Id(target)),"block_definition",plan.Before.Name,false,childRows.ToArray())},"not_guaranteed",null); NanoCAD.Contracts.SerializedCapacity357.Check(preview,237568,job.CheckCancellation);
// unknownOutcome is set just before the first mutation. From here any failure is reported as
// WRITE_OUTCOME_UNKNOWN.
job.CheckCancellation(); phase="native_membership"; unknownOutcome=true; log.Write(job.Operation,job.OriginalRequestId,"block_definition_membership_started",0,null,job.OperationId);
var mutable=(BlockTableRecord)transaction.GetObject(target,OpenMode.ForWrite);
for(int i=0;i<plan.Removed.Length;i++)
{
 // Eligibility is rechecked on the write-opened entity. Its owned attributes and child definition
 // are recorded before erasing so Erased can check them afterwards.
 job.CheckCancellation(); var entity=(Entity)transaction.GetObject(plan.Removed[i],OpenMode.ForWrite); RequireRetirement(entity,db,transaction,job.CheckCancellation); var attributes=entity is BlockReference owner?owner.AttributeCollection.Cast<ObjectId>().ToArray():Array.Empty<ObjectId>(); var itemId=entity.ObjectId; var itemOwner=entity.OwnerId; ObjectId? child=entity is BlockReference reference?reference.BlockTableRecord:null; retired.Add(new Retired(itemId,itemOwner,child,attributes));
 foreach(var attribute in attributes) children.Add(new NanoCAD.Contracts.StructureChild(Reference(attribute),"retired_nested_attribute",i,((AttributeReference)transaction.GetObject(attribute,OpenMode.ForRead)).Tag));
 // Each erase is verified at once; PostWrite repeats the check later for all retired members.
 entity.Erase(true); Erased(retired[^1],db,transaction,job.CheckCancellation); children.Add(new NanoCAD.Contracts.StructureChild(Reference(retired[^1].Id),"retired_member",i, null));
}
if(source is not null)
{
// Members are appended in source order. Hatch completion runs only after the entity is in the
// transaction. Nested attributes must come back owned by the new insertion, and their IDs are
// stored by member index for VerifyAdded.
for(int i=0;i<source.Members.Length;i++){job.CheckCancellation(); var entity=source.Members[i]; var id=mutable.AppendEntity(entity); transaction.AddNewlyCreatedDBObject(entity,true); added.Add(id); changed.Add(Id(id)); if(edit.AddEntities[i] is NanoCAD.Contracts.HatchSpec) AnnotationCreator.Complete(entity,edit.AddEntities[i]); if(source.Nested.TryGetValue(i,out var occurrence)){var reference=(BlockReference)entity; var attributes=new List<ObjectId>(); foreach(var attribute in occurrence.Attributes){job.CheckCancellation(); var attributeId=reference.AttributeCollection.AppendAttribute(attribute); transaction.AddNewlyCreatedDBObject(attribute,true); Need(attribute.ObjectId==attributeId && attribute.OwnerId==id,"A new nested attribute has a different native identity/owner.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH"); attributes.Add(attributeId); children.Add(new NanoCAD.Contracts.StructureChild(Reference(attributeId),"added_nested_attribute",i,attribute.Tag));} nestedAttributes.Add(i,attributes.ToArray());} children.Add(new NanoCAD.Contracts.StructureChild(Reference(id),"added_member",i, null));}
}
phase="native_graphics_notification";
// Each consumer insertion is opened for write and has its graphics marked modified.
foreach(var referenceId in plan.Before.References){job.CheckCancellation(); var reference=(Entity)transaction.GetObject(referenceId,OpenMode.ForWrite); reference.RecordGraphicsModified(true); children.Add(new NanoCAD.Contracts.StructureChild(Reference(referenceId),"block_reference",0, null));}
// Expected membership is the old order with removed IDs skipped and the added IDs appended. For
// example, old [A,B,C], removing B and adding D gives [A,C,D].
var semantics=oldIds.Where(id=>!plan.Removed.Contains(id)).Concat(added).ToArray(); var addedIds=added.ToArray(); phase="native_readback";
// The same checks run twice: in the write transaction before commit, and in a fresh read
// transaction after commit.
void PostWrite(Transaction read)
{job.CheckCancellation(); var current=(BlockTableRecord)read.GetObject(target,OpenMode.ForRead); DefinitionWrite(current); Need(CadBlockDefinitionGeometry388.Members(current,db,read,job.CheckCancellation).SequenceEqual(semantics),"Actual native definition membership differs from retained-minus-retired-plus-added order.","NATIVE_BLOCK_MEMBERSHIP_MISMATCH"); foreach(var item in retired) Erased(item,db,read,job.CheckCancellation); VerifyAdded(plan,addedIds,geometry,nestedAttributes,read,job.CheckCancellation); foreach(var prepared in plan.Source?.Nested.Values ?? Enumerable.Empty<CadBlockWriter.Resolved>()) prepared.Graph?.Verify(read,job.CheckCancellation); var after=CadBlockDefinitionGeometry388.Capture(target,new HashSet<ObjectId>(),db,read,job.CheckCancellation,true,false,true,edit.AddEntities.Length>0,plan.RetainedDefinitions); Same(invariant,CadBlockDefinitionMembers392.Retained(after,changed,definitions));}
// A mismatch found here throws before Commit, and the catch block then disposes the uncommitted
// transaction.
PostWrite(transaction);
var result=new NanoCAD.Contracts.ModifiedStructure(args.OperationId,"committed",false,new[]{new NanoCAD.Contracts.StructureChange(0,edit.Operation,new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,Id(target)),"block_definition",plan.Before.Name,false,children.ToArray())},"not_guaranteed",null); NanoCAD.Contracts.SerializedCapacity357.Check(result,237568,job.CheckCancellation);
// Being a local function, it can be called at 119 to 127 even though it is declared after them.
NanoCAD.Contracts.EntityRef Reference(ObjectId id) => new NanoCAD.Contracts.EntityRef(args.BridgeId,args.DocumentId,Id(id));
// BeginCommit runs and committed is set before Commit. Nulling the transaction stops the catch
// block from disposing it again.
job.CheckCancellation(); phase="commit"; job.BeginCommit(); committed=true; transaction.Commit(); transaction.Dispose(); transaction=null;
// A failure here still reports operation_started true, because committed is already set.
phase="postcommit_readback"; using var read=db.TransactionManager.StartTransaction(); PostWrite(read);
var final=NanoCAD.Contracts.Result.Ok(job.OriginalRequestId,result,context,warnings.Distinct(StringComparer.Ordinal).ToArray()); job.RecordCommit(final); return final;
}
catch(Exception error) when(job.CommittedResult is {} finished){return finished;}catch(Exception error)
{ if(error is NanoCAD.Contracts.DomainException d && d.Error?.code=="BLOCK_DEFINITION_CHANGED")unknownOutcome=true; Exception? cleanup=null; try{transaction?.Dispose();}catch(Exception e){cleanup=e;} var code=error is NanoCAD.Contracts.DomainException dd?dd.Error.code:error is OperationCanceledException?"CANCELLED":"BLOCK_MEMBERSHIP_FAILED";
// An unknown outcome replaces the specific code with WRITE_OUTCOME_UNKNOWN, keeping the real code,
// phase and reason in the details object.
var failed=job.Error(unknownOutcome?"WRITE_OUTCOME_UNKNOWN":code,unknownOutcome?"Native shared composition work started or an original source changed, but the complete outcome is unverified; refresh the definition and its consumers before dependent writes.":error.Message,unknownOutcome?"unknown":"not_started",context,new {failure_code=code,phase,operation_started=committed,reason=Reason(error),details=(error as NanoCAD.Contracts.DomainException)?.Error.details,cleanup_failure_type=cleanup?.GetType().Name}); return failed with {warnings=warnings.Distinct(StringComparer.Ordinal).ToArray()};
}
finally
{ foreach(var wrapper in createdWrappers.AsEnumerable().Reverse()) { try{wrapper.Dispose();}catch(Exception){log.Write(job.Operation,job.OriginalRequestId,"block_membership_wrapper_cleanup",0,null,job.OperationId);} } }
}
/// <summary>
/// Carries Resolve's output: the before state, removal IDs in request order, the retained
/// definitions, and the optional addition with its resolved source.
/// </summary>
sealed record Plan(CadBlockDefinitionGeometry388.State Before, ObjectId[] Removed, ObjectId[] RetainedDefinitions, NanoCAD.Contracts.DefineBlockEdit? Addition, CadBlockWriter.Resolved? Source);
/// <summary>
/// Holds what Erased needs after an erase: the member's ID and owner, its child definition if it is
/// an insertion, and its owned attribute IDs.
/// </summary>
sealed record Retired(ObjectId Id, ObjectId Owner, ObjectId? ChildDefinition, ObjectId[] Attributes);
}

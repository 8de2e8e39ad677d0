/*
 * Renames one native MultiCAD document variable that drives a top-level model solid, then proves
 * the rename changed nothing else. Resolve gathers the selected body, the related bodies, the
 * variable snapshot and the native manager, and checks every precondition into a Binding. It walks
 * dependent variables and their consumers to find which bodies and history items are affected.
 * Execute repeats Resolve, renames the variable inside an undo point, and re-solves affected
 * sketches. It then calls Verify against the Binding's before-state before recording a result that
 * never claims rollback. Preflight runs the same resolution with no write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Ipc;
using System.Runtime.CompilerServices;
using NanoCAD.Contracts;
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class ModelParameterNameWriter
{
 /// <summary>
 /// True when at least one operation is a name edit; Resolve and Execute then still require that
 /// edit to be the only operation.
 /// </summary>
 internal static bool Handles(ModifyArguments args)=>args.Operations.Any(e=>e is ModelParameterNameEdit);
 /// <summary>
 /// Every rejected precondition in this class surfaces as a DomainException carrying a stable error
 /// code.
 /// </summary>
 private static void Need(bool ok,string code,string message)
 { if(!ok)throw new DomainException(code,message); }
 /// <summary>
 /// Runs the full Resolve validation and discards its Binding, so a request can be rejected before
 /// any native write.
 /// </summary>
 internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null)
 {
  // Assembly names are compared case-insensitively; only assemblies already loaded into the
  // AppDomain count.
  var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
  Need(loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes"),"CAPABILITY_UNAVAILABLE","MultiCAD must already be loaded.");
  Resolve(args,state,tx,cancel);
 }
 /// <summary>
 /// Not inlined, so Resolve's MultiCAD-typed body is compiled as its own method, only when it is
 /// called after Preflight's assembly check.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)]
 private static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null)
 {
  // Single throws unless exactly one operation is present, so mixed batches fail here.
  var edit=(ModelParameterNameEdit)args.Operations.Single();
  var db=state.Document.Database;
  var model=((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
  Need(db.CurrentSpaceId==model,"OUT_OF_SCOPE","Activate Model Space.");
  var mcad=McDocument.ActiveDocument;
  // Both paths are normalised with GetFullPath and compared case-insensitively, so the MultiCAD
  // active document must be the same saved file as the bridge document.
  Need(state.Document.IsNamedDrawing&&mcad is not null&&!string.IsNullOrWhiteSpace(mcad.Path)&&string.Equals(Path.GetFullPath(mcad.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),"DOCUMENT_CONTEXT_MISMATCH","Use the matching named drawing.");
  var id=CadStructureWriter.Find(db,edit.Handles.Single());
  var solid=tx.GetObject(id,OpenMode.ForRead) as Solid3d;
  // The exact-type test rejects Solid3d subclasses, and the OwnerId test rejects solids nested in
  // blocks.
  Need(solid is not null&&solid.GetType()==typeof(Solid3d)&&solid.OwnerId==model&&!solid.IsNull,"UNSUPPORTED_ENTITY_TYPE","Use a top-level native model solid.");
  var layer=(LayerTableRecord)tx.GetObject(solid!.LayerId,OpenMode.ForRead); Need(!layer.IsLocked&&!layer.IsOff&&!layer.IsFrozen&&!layer.IsDependent,"LAYER_UNAVAILABLE","Model layer is unavailable.");
  // The Teigha handle is reused to open the MultiCAD object, and the returned ID must round-trip
  // to the same McObjectId.
  var mcId=McObjectId.FromHandle(id.Handle.Value,mcad!.ID); var raw=mcId.GetObjectOfType<Mc3dSolid>(); Need(raw is not null&&raw.ID==mcId,"OBJECT_IDENTITY_MISMATCH","Model identity is unavailable.");
  // A read-only parameter request is synthesised from the edit so ModelParameterBodies can
  // snapshot the selected body and its scope bodies.
  var read=new ModelParameterArguments(args.BridgeId,args.DocumentId,args.ExpectedRevision,args.OperationId,args.Units,edit.Handles.Single(),edit.VariableId,"unused_read_context",1,null,false,edit.ScopeHandles);
  var bodies=ModelParameterBodies.Resolve(read,state,tx,cancel);
  var before=bodies.Single(b=>b.Handle==edit.Handles.Single()).Before;
  // ToDictionary throws if the snapshot repeats an mc_id, even one differing only in case.
  var variables=before.GetProperty("variables").EnumerateArray().ToDictionary(v=>v.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
  Need(variables.TryGetValue(edit.VariableId,out var old),"OBJECT_NOT_FOUND","Parameter ID is absent.");
  Need(old.GetProperty("name").GetString()==edit.ExpectedName,"PRECONDITION_FAILED","Parameter name changed.");
  // The check also matches the edited variable itself, so a case-only rename such as "Len" to
  // "LEN" is refused as NAME_CONFLICT.
  Need(!variables.Values.Any(v=>string.Equals(v.GetProperty("name").GetString(),edit.Name,StringComparison.OrdinalIgnoreCase)),"NAME_CONFLICT","Another native variable has that name.");
  // The manager is disposed when Resolve returns; Execute opens its own manager for the write.
  using var manager=((Mc3dSolid)raw!).DbEntity.Document.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.Centimeter);
  Need(manager is not null,"CAPABILITY_UNAVAILABLE","MCS manager unavailable.");
  var raw2=manager.GetAllVariables(); Need(raw2 is not null,"VARIABLES_UNAVAILABLE","Variable inventory is unavailable or excessive.");
  var raw2xform=raw2.ToDictionary(id=>id.ToString(),StringComparer.OrdinalIgnoreCase);
  var found=raw2xform.TryGetValue(edit.VariableId,out var variable);
  Need(found&&manager.ValidateName(variable,edit.Name),"INVALID_ARGUMENT","Native manager rejected the new name.");
  // Breadth-first walk over downstream_variables, starting at the renamed variable.
  var affectedVariables=new HashSet<string>(StringComparer.OrdinalIgnoreCase){edit.VariableId}; var q=new Queue<string>(); q.Enqueue(edit.VariableId);
  // HashSet.Add only enqueues unseen IDs, so cycles end: with A→B, B→C, C→A, the queue holds A, B,
  // C and then stops. Every visited ID must exist in the snapshot with an array of dependents.
  while(q.Count>0){cancel?.Invoke();var id2=q.Dequeue();Need(variables.ContainsKey(id2),"VARIABLES_UNAVAILABLE","Dependent variable is absent.");var downstream=variables[id2].GetProperty("downstream_variables");Need(downstream.ValueKind==JsonValueKind.Array,"VARIABLES_UNAVAILABLE","Dependent inventory is unknown.");foreach(var n in downstream.EnumerateArray())if(affectedVariables.Add(n.GetString()!))q.Enqueue(n.GetString()!);}
  var expressions=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); var sketches=new List<ModelSketchParameter411.Control>(); var features=new List<ModelFeatureVariable>(); var snaps=new Dictionary<McObjectId,NativeSketchConstraintState385.Snapshot>();
  // Classify every affected variable. Every owner sketch is read once.
  var seeds=bodies.ToDictionary(b=>b.Handle,_=>new HashSet<string>(StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase);
  // Each affected expression is stored already rewritten from ExpectedName to Name; Verify later
  // compares against these strings.
  foreach(var id2 in affectedVariables){cancel?.Invoke();Need(raw2xform.TryGetValue(id2,out var mc),"VARIABLES_UNAVAILABLE","Related variable disappeared.");expressions[id2]=ModelArithmetic.ParseStored(variables[id2].GetProperty("expression").GetString()!,cancel).RenameReference(edit.ExpectedName,edit.Name);var owner=manager.GetVariableHostObjectId(mc);var type=variables[id2].GetProperty("type").GetString()!;
   // User variables need no owner body; they must be document-owned with no host object and
   // non-angular.
   if(ModelVariableMetadata.IsUser(type)){Need(owner.IsNull&&!manager.IsAngularValue(mc),"CAPABILITY_UNAVAILABLE","User variables must be non-angular and document-owned.");continue;}
   var body=ModelParameterBodies.Owner(bodies,owner,cancel);
   // A sketch is captured once per owner ID and cached in snaps, so several variables on one
   // sketch share one capture.
   if(owner.GetObjectOfType<PlanarSketch>() is not null)
   { if(!snaps.TryGetValue(owner,out var value))
     {value=ModelSketchParameter411.Capture(read,body,owner,state,tx,cancel??(()=>{}));
    snaps.Add(owner,value);}sketches.Add(ModelSketchParameter411.Resolve(value,mc,cancel??(()=>{}))); } else { features.Add(ModelFeatureVariable.Resolve(body.Body,owner,mc,manager.IsAngularValue(mc),true,true,cancel)); if(features[^1].Role=="shell_thickness")ModelShellParameter412.ValidateExpression(expressions[id2],cancel);Need(!features[^1].IsAngle||variables[id2].GetProperty("value_unit").GetString()=="degrees","MODEL_STATE_UNAVAILABLE","Angle variable units must be proven degrees."); }
   // The owner ID seeds that body's dependency closure computed below.
   seeds[body.Handle].Add(owner.ToString());}
  // Second pass over affected variables, mapping every native 3D consumer to a body in scope.
  foreach(var id2 in affectedVariables)
  {var exact=manager.GetDependentOn3dObjects(raw2xform[id2]);Need(exact is not null&&(ModelVariableMetadata.IsUser(variables[id2].GetProperty("type").GetString()!)||exact.Count>0),"CAPABILITY_UNAVAILABLE","A renamed/related variable has unknown consumers.");
   // A consumer must sit in exactly one body's node list, or in none but be owned by a body's view
   // followers; only node matches become seeds.
   foreach(var consumer in exact!){var owner=bodies.Where(b=>b.Before.GetProperty("nodes").EnumerateArray().Any(n=>string.Equals(n.GetProperty("mc_id").GetString(),consumer.ToString(),StringComparison.OrdinalIgnoreCase))).ToArray();Need(owner.Length==1||(owner.Length==0&&bodies.Any(b=>ModelViewFollowers.OwnsDependent(b.Views,consumer))),"OUT_OF_SCOPE","A renamed variable consumer lies outside explicit scope_handles.");if(owner.Length==1)seeds[owner[0].Handle].Add(consumer.ToString());}
   // Non-user variables must list their own host object among their consumers.
   if(!ModelVariableMetadata.IsUser(variables[id2].GetProperty("type").GetString()!))Need(exact.Contains(manager.GetVariableHostObjectId(raw2xform[id2])),"MODEL_STATE_UNAVAILABLE","The affected variable does not retain its actual typed control owner as a consumer.");}
  // Sketch-owned variables may only appear as dependents of a renamed User variable, never as the
  // renamed variable itself.
  Need(sketches.Count==0||ModelVariableMetadata.IsUser(old.GetProperty("type").GetString()!),"OUT_OF_SCOPE","This extension renames named User drivers with internal sketch-formula consumers; it does not rename a native dimensional relation descriptor.");
  var affected=new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase);
  // Each body's affected set is its snapshot-graph closure from the seeds, joined with the owned
  // closure of seeded history items.
  foreach(var body in bodies){var closure=ModelDependencyGraph410.Closure(body.Before,seeds[body.Handle],cancel);closure.UnionWith(ModelDependencyGraph410.OwnedClosure(body.Body,ModelInventoryBudget.History(body.Body,cancel).Where(id=>seeds[body.Handle].Contains(id.ToString())&&id.GetObjectOfType<HistoryItem>() is not null),cancel??(()=>{}),body.Views));affected.Add(body.Handle,closure);}
  // Inventory captures top-level drawing membership before the write, and Representations holds
  // each body's original ObjectId. Verify uses both to allow only body replacement.
  return new(raw!,variable,read,before,expressions,bodies,sketches.ToArray(),features.ToArray(),affected,ModelFeatureReorderState345.Inventory(state,tx,cancel??(()=>{})),bodies.Select(b=>CadStructureWriter.Find(db,b.Handle)).ToHashSet());
 }
 /// <summary>
 /// Immutable before-state shared by Execute and Verify. CurrentHandles maps each original body
 /// handle to its handle after rebuild, and Warnings is filled by Verify.
 /// </summary>
 private sealed record Binding(Mc3dSolid Body,McObjectId Variable,ModelParameterArguments ReadArgs,JsonElement Before,Dictionary<string,string> Expressions,ModelParameterBody[] Bodies,ModelSketchParameter411.Control[] Sketches,ModelFeatureVariable[] Features,Dictionary<string,HashSet<string>> Affected,HashSet<ObjectId> Inventory,HashSet<ObjectId> Representations)
 {internal Dictionary<string,string> CurrentHandles{get;}=new(StringComparer.OrdinalIgnoreCase); internal string[] Warnings{get;set;}=Array.Empty<string>();}
 /// <summary>
 /// Returns the IDs of variables whose stored expression actually changed because it referenced the
 /// old name.
 /// </summary>
 private static string[] Verify(ModelParameterNameEdit edit,DocumentState state,Binding binding,Action? cancel=null)
 {
  var current=new Dictionary<string,JsonElement>(StringComparer.OrdinalIgnoreCase);var representations=new HashSet<ObjectId>();
  // When sketches are re-solved, a body may be represented by a new entity, so its current handle
  // is looked up afresh.
  foreach(var body in binding.Bodies)
  {string handle=body.Handle;if(binding.Sketches.Length!=0){using var tx=state.Document.Database.TransactionManager.StartTransaction();var representation=ModelHistoryEditGuard.CurrentRepresentation(body.Body,state,tx,cancel);representations.Add(representation);handle=Validation.NormalizeHandle(representation.Handle.ToString());}
   // Each body is snapshotted under its current handle and must pass the health check before
   // comparison.
   binding.CurrentHandles[body.Handle]=handle;var item=ModelParameterSnapshot.Capture(binding.ReadArgs with{Handle=handle},state,cancel);ModelParameterSnapshot.Healthy(item);current.Add(body.Handle,item);
   // A plain rename must leave every listed snapshot group identical. With sketches, only native
   // geometry must match exactly, and history may differ only within the affected closure.
   if(binding.Sketches.Length==0)foreach(var g in new[]{"handles","native","owner","body","last_item","nodes","external_sources"})Need(ModelParameterSnapshot.Equivalent(body.Before.GetProperty(g),item.GetProperty(g)),"MODEL_STATE_UNAVAILABLE","Naming changed a scoped body's geometry or history.");
   else { Need(ModelParameterSnapshot.Equivalent(body.Before.GetProperty("native"),item.GetProperty("native")),"MODEL_STATE_UNAVAILABLE","Renaming a User driver changed the actual model geometry.");ModelDependencyGraph410.Verify(body.Before,item,binding.Affected[body.Handle],binding.Features,cancel,true);ModelViewFollowers.Verify(body.Body,body.Views,cancel??(()=>{}),true);} }
  // Variable checks use only the selected body's inventory, keyed case-insensitively by mc_id.
  var currentSelected=current[edit.Handles.Single()];var currentInventory=currentSelected.GetProperty("variables").EnumerateArray().ToDictionary(v=>v.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
  var pre=binding.Before.GetProperty("variables").EnumerateArray().ToArray(); Need(currentInventory.Count==pre.Length,"MODEL_STATE_UNAVAILABLE","Variable inventory changed."); var changed=new List<string>();
  // Every property except name and expression must be unchanged; only the edited ID may carry the
  // new name.
  foreach(var old in pre){var id=old.GetProperty("mc_id").GetString()!;Need(currentInventory.TryGetValue(id,out var current2),"MODEL_STATE_UNAVAILABLE","Variable identity changed.");foreach(var property in old.EnumerateObject().Where(p=>p.Name is not "name" and not "expression"))Need(ModelParameterSnapshot.Equivalent(property.Value,current2.GetProperty(property.Name)),"MODEL_STATE_UNAVAILABLE","Variable value, type, unit, owner or dependencies changed.");var expectedName=id.Equals(edit.VariableId,StringComparison.OrdinalIgnoreCase)?edit.Name:old.GetProperty("name").GetString()!;Need(current2.GetProperty("name").GetString()==expectedName,"MODEL_UPDATE_FAILED","Native variable name differs from the request.");var expression=current2.GetProperty("expression").GetString()!;
   // Affected expressions must equal the pre-rewritten canonical form; an ID is reported as
   // changed only if its old canonical form differs from it.
   if(binding.Expressions.TryGetValue(id,out var renamed)){Need(ModelArithmetic.ParseStored(expression,cancel).Canonical==renamed,"MODEL_UPDATE_FAILED","A dependent expression did not retain its reference after renaming.");if(ModelArithmetic.ParseStored(old.GetProperty("expression").GetString()!,cancel).Canonical!=renamed)changed.Add(id);}
   else Need(expression==old.GetProperty("expression").GetString(),"MODEL_STATE_UNAVAILABLE","An unrelated expression changed.");}
  // New top-level entities must be current body representations, and removed ones must be original
  // body representations.
  if(binding.Sketches.Length!=0)
  {using(var tx=state.Document.Database.TransactionManager.StartTransaction()){var inventory=ModelFeatureReorderState345.Inventory(state,tx,cancel??(()=>{}));Need(inventory.Except(binding.Inventory).All(representations.Contains)&&binding.Inventory.Except(inventory).All(binding.Representations.Contains),"MODEL_STATE_UNAVAILABLE","Renaming changed unrelated top-level drawing membership.");}
   // Sketch checks may add warnings rather than fail, and these are merged into the result.
   var dims=binding.Sketches.ToDictionary(c=>c.Variable.ToString(),c=>c.Value,StringComparer.OrdinalIgnoreCase);binding.Warnings=ModelSketchParameterGraph411.Verify(binding.ReadArgs,state,binding.Sketches,binding.Affected,binding.CurrentHandles,dims,binding.Features,cancel??(()=>{}));} return changed.ToArray();
 }
 /// <summary>
 /// Performs the write; after the native call starts, failures report an unknown outcome instead of
 /// an error.
 /// </summary>
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
 {Multicad.DatabaseServices.McUndoPoint? tracker=null;var changed=false;Binding? binding=null;var stage="preparation";
  // The tracker is cleared before Stop, so a second Finish from the catch path does nothing, and
  // Dispose runs even if Stop throws.
  void Finish(){var active=tracker;tracker=null;if(active is not null)try{active.Stop();}finally{active.Dispose();}}
  // The stage is also recorded so the error payload can say where a failure happened.
  void Log(string point){stage=point;log.Write(job.Operation,job.OriginalRequestId,"model_parameter_name_checkpoint",0,point,job.OperationId);}
  try{var edit=(ModelParameterNameEdit)args.Operations.Single();
  // The transaction is disposed without Commit, so resolution only reads the database.
  using(var tx=state.Document.Database.TransactionManager.StartTransaction())binding=Resolve(args,state,tx,job.CheckCancellation);
  if(binding.Sketches.Length!=0)foreach(var body in binding.Bodies)ModelViewFollowers.CheckStandalone(body.Body,body.Views,job.CheckCancellation);
  // The undo point starts only after all checks pass and just before native work.
  job.CheckCancellation(); tracker=new Multicad.DatabaseServices.McUndoPoint(false);tracker.Start();
  // changed is set before SetVariableName, so any failure from the rename onward counts as an
  // uncertain write.
  using(var manager=((Mc3dSolid)binding.Body).DbEntity.Document.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.Centimeter)){Need(manager is not null,"CAPABILITY_UNAVAILABLE","MCS manager unavailable.");job.CheckCancellation();changed=true;Log("rename_before");Need(manager!.SetVariableName(binding.Variable,edit.Name),"MODEL_UPDATE_FAILED","Native rename rejected.");}Log("rename_returned");McObjectManager.UpdateAll();job.CheckCancellation();
  // Only bodies with a non-empty affected set are re-solved and rebuilt.
  if(binding.Sketches.Length!=0)foreach(var body in binding.Bodies.Where(b=>binding.Affected[b.Handle].Count>0)){ModelSketchParameterGraph411.Solve(body,binding.Affected[body.Handle],job.CheckCancellation);Need(body.Body.RebuildPart(),"MODEL_UPDATE_FAILED","A retained part refused its native rebuild after User-driver renaming.");}
  McObjectManager.UpdateAll();
  // Verify runs before BeginCommit and again after the undo point stops; only the second result is
  // reported.
  Verify(edit,state,binding,job.CheckCancellation);job.BeginCommit();Finish();var currentNames=Verify(edit,state,binding,job.CheckCancellation);
  var selected=new EntityRef(args.BridgeId,args.DocumentId,binding.CurrentHandles[edit.Handles.Single()]);
  // A plain rename reports only the selected body. Otherwise every affected body's current handle
  // plus the selected one is listed, deduplicated case-insensitively.
  var handles=binding.Sketches.Length==0?new[]{selected}:binding.Bodies.Where(b=>binding.Affected[b.Handle].Count>0).Select(b=>new EntityRef(args.BridgeId,args.DocumentId,binding.CurrentHandles[b.Handle])).Append(selected).DistinctBy(r=>r.handle,StringComparer.OrdinalIgnoreCase).ToArray();
  var result=Result.Ok(job.OriginalRequestId,new ModifiedEntities(args.OperationId,"committed",false,handles,Array.Empty<EntityRef>(),Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",null,null,null,null,new[]{new ModelParameterNameChange(selected,edit.VariableId,edit.ExpectedName,edit.Name,currentNames)}),context,new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."});
  // Result warnings are merged with Verify's warnings, keeping distinct ordinal strings.
  if(binding.Warnings.Length!=0)result=result with{warnings=(result.warnings??Array.Empty<string>()).Concat(binding.Warnings).Distinct(StringComparer.Ordinal).ToArray()};job.RecordCommit(result);Log("commit_recorded");return result;
 }catch(Exception ex){var committed=job.CommittedResult;if(committed is not null)return committed;Exception? cleanupException=null;try{Finish();}catch(Exception cleanup){cleanupException=cleanup;}
  // Once changed is set or cleanup failed, the error becomes WRITE_OUTCOME_UNKNOWN. Otherwise a
  // DomainException code, CANCELLED or MODEL_UPDATE_FAILED is returned with status not_started. A
  // result already recorded by RecordCommit is returned instead of any error.
  var hardWindow=changed||cleanupException is not null;var code=ex is DomainException d?d.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_UPDATE_FAILED";return job.Error(hardWindow?"WRITE_OUTCOME_UNKNOWN":code,hardWindow?"Native parameter naming was not verified; no rollback is claimed. Inspect affected variables and models before dependent edits.":ex.Message,hardWindow?"unknown":"not_started",context,new{code,stage,ex.Message,cleanupException=cleanupException?.GetType().Name}) with {warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."}};}}
}

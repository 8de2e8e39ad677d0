/*
 * Proves and then normalizes the retirement of a selected sketch's old frame bindings when a new
 * support is assigned natively. Capture runs before mutation. It checks that each frame and
 * support ID is a real raw dependency of the sketch and records each one's SDK parent and host
 * feature. It keeps as Source rows only the substitutes that resolve to the body, or to a
 * body-hosted history item, with a proved binding in the same document. Normalize runs afterwards
 * with that Before proof: it checks that the frame is empty and the IDs are gone, then removes the
 * sketch's reactor from each fully released source in copies of the before design and body
 * metadata. Every such removal must appear identically in the after copies, and each failed check
 * goes through Need with the FRAME_RETIREMENT_UNPROVED code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
namespace NanoCADBridge; internal static class ModelSketchFrameRetirement440 { static void Need([DoesNotReturnIf(false)]bool ok,string message)=>ModelDatumPlaneState353.Need(ok,"FRAME_RETIREMENT_UNPROVED",message);
 /// <summary>
 /// IDs are compared ordinally and case-insensitively throughout, while Key uses the ID's own
 /// ToString form. Strings expects a JSON array of strings.
 /// </summary>
 static readonly StringComparer Ids=StringComparer.OrdinalIgnoreCase;static string Key(McObjectId id)=>id.ToString();static string? Text(JsonNode? value)=>value?.GetValue<string>();static string[] Strings(JsonElement value)=>value.EnumerateArray().Select(row=>row.GetString()).ToArray();
 /// <summary>
 /// Copy reparses the raw text, so the result is a mutable object independent of the element. Exact
 /// compares serialized text, so two nulls match, but the same properties in a different order do
 /// not.
 /// </summary>
 static JsonObject Copy(JsonElement value)=>JsonNode.Parse(value.GetRawText())!.AsObject(); static bool Exact(JsonNode? a,JsonNode? b)=>a?.ToJsonString()==b?.ToJsonString();
 /// <summary>
 /// One retired identity with its SDK parent and host feature, plus the stable dependency chosen
 /// for it, or null when none matched.
 /// </summary>
 internal sealed record Input(string native_id,string sdk_parent_id,string sdk_host_feature_or_parent_id,string? substituted_source_id);
 internal sealed record Source(string native_id,string raw_handle,string owner_document_id,string[] owner_path);
 internal sealed record Before(string sketch_handle,string[] retired_ids,string[] raw_dependencies,string[] parent_dependencies,Input[] inputs,Source[] sources,JsonElement stored);
 internal sealed record Comparison(JsonElement before_design,JsonElement after_design,JsonElement before_body,JsonElement after_body,string[] retired_source_ids);
 /// <summary>
 /// Roles whose native_id is not a string (empty roles) are dropped and duplicates collapse, so the
 /// result holds zero to three IDs.
 /// </summary>
 internal static string[] FrameIds(JsonElement selected)=>new[]{"point_ref","axis_ref","axis_ref2"}.Select(role=>selected.GetProperty("frame_references").GetProperty(role).GetProperty("native_id")).Where(id=>id.ValueKind==JsonValueKind.String).Select(id=>id.GetString()!).Distinct(Ids).ToArray();
 /// <summary>
 /// Single fails when the sketch has no node or more than one; mc_id is matched exactly, not
 /// case-insensitively.
 /// </summary>
 static JsonElement Node(JsonElement nodes,string sketch)=>nodes.EnumerateArray().Single(row=>row.GetProperty("mc_id").GetString()==sketch);
 internal static Before Capture(Mc3dSolid body,PlanarSketch sketch,JsonElement selected,JsonElement nodes,McObjectId[] contents,ModelSketchConstraintMetadata379.Binding[] bindings,Action cancel){
  var stored=Node(nodes,Key(sketch.ID));var raw=Strings(stored.GetProperty("dependencies"));var mapped=Strings(stored.GetProperty("stable_dependencies"));
  // The sketch's planar support entity is retired along with the frame, so it joins the checked
  // IDs.
  var ids=FrameIds(selected).Append(Key(sketch.PlanarEntityID)).Distinct(Ids).ToArray();
  Need(ids.All(id=>raw.Contains(id,Ids)),"Each retired frame/support identity must be an actual current raw dependency of this selected sketch.");
  var binding=bindings.SingleOrDefault(row=>Ids.Equals(row.native_id,Key(sketch.ID)));
  // The sketch's handle must be bound in the body's document; it becomes sketch_handle, which
  // Normalize uses to find reactor entries.
  Need(binding?.raw_handle!=null&&binding.owner_document_id==Key(body.DbEntity.Document.ID),"The selected sketch lacks its exact current resident ID/owner/handle roundtrip.");
  var captured=new System.Collections.Generic.List<Input>();var sources=new System.Collections.Generic.List<Source>();
  // Each ID is parsed as a Guid, so a dependency string that is not a Guid fails here.
  foreach(var text in ids){cancel();var id=new McObjectId(Guid.Parse(text));var parent=id.GetParentId();var host=id.GetHostFeatureOrParentId();
   // Chooses the stable dependency that represents this ID: the ID itself, else its host feature
   // unless that is the body, else its parent. For example, an axis ID absent from
   // stable_dependencies whose host feature is listed there yields that host's key.
   var substitute=mapped.Contains(text,Ids)?text:(!host.IsNull&&host!=body.ID&&mapped.Contains(Key(host),Ids))?Key(host):(!parent.IsNull&&mapped.Contains(Key(parent),Ids))?Key(parent):null;
   captured.Add(new(text,parent.IsNull?null:Key(parent),host.IsNull?null:Key(host),substitute));
   if(substitute!=null){var sub=new McObjectId(Guid.Parse(substitute));var item=sub.GetObjectOfType<HistoryItem>();
    // A substitute counts only if it is the body itself, or a history item in contents hosted on
    // this body in the same document.
    bool supported=sub==body.ID||(contents.Contains(sub)&&item!=null&&item.ID==sub&&item.HostSolidID==body.ID&&item.DbEntity.Document?.ID==body.DbEntity.Document.ID);
    var supportingBinding=bindings.SingleOrDefault(row=>Ids.Equals(row.native_id,substitute));
    // Several IDs can share one substitute; only the first adds a Source row.
    if(supported&&supportingBinding is{proved:true,raw_handle:not null}&&supportingBinding.owner_document_id==Key(body.DbEntity.Document.ID)&&!sources.Any(row=>Ids.Equals(row.native_id,substitute)))
     sources.Add(new(substitute,supportingBinding.raw_handle!,supportingBinding.owner_document_id!,supportingBinding.owner_path!));}}
  // Sorting makes the proof independent of frame role order.
  var inputs=captured.ToArray();var sourceRows=sources.OrderBy(row=>row.native_id,Ids).ToArray();
  var proofElement=NanoCAD.Contracts.Wire.Element(new{sketch_id=Key(sketch.ID),binding.raw_handle,retired_ids=ids,raw_dependencies=raw,parent_dependencies=mapped,captured_inputs=inputs,proved_sources=sourceRows,substitution_proof="actual_GetDependsOn_true_false_with_observed_SDK_parent_or_creating_feature_and_exact_resident_source_binding; no_inferred_creator_or_cache"});
  new ModelInventoryBudget(cancel).Add(proofElement);
  return new(binding.raw_handle!,ids,raw,mapped,inputs,sourceRows,proofElement);}
 internal static bool EmptyFrame(JsonElement selected)=>new[]{"point_ref","axis_ref","axis_ref2"}.All(role=>{var value=selected.GetProperty("frame_references").GetProperty(role);return value.GetProperty("is_empty").GetBoolean()&&value.GetProperty("native_id").ValueKind==JsonValueKind.Null&&value.GetProperty("complex_form").GetString()=="empty";});
 /// <summary>
 /// Returns false when the target is absent on both sides or present once and unchanged. Otherwise
 /// it demands exactly one match before and none after, and removes that item from prior so prior
 /// mirrors actual. For example, prior [a,s,b] and actual [a,b] with target s removes s and returns
 /// true, while two s entries before, or s still present after, fails.
 /// </summary>
 static bool RemoveOne(JsonArray prior,JsonArray actual,Func<JsonNode?,bool> target){var before=prior.Where(target).ToArray();var after=actual.Where(target).ToArray();if(before.Length==0&&after.Length==0)return false;
  if(before.Length==1&&after.Length==1&&Exact(before[0],after[0]))return false;
  Need(before.Length==1&&after.Length==0,"A retired source reactor must be one exact previously observed selected-sketch link, removed without duplication or substitution.");prior.Remove(before[0]);return true;}
 /// <summary>
 /// Returns a live node inside design, so edits to it change that design.
 /// </summary>
 static JsonObject Metadata(JsonObject design,string id)=>(design["construction"]!.AsArray().Single(row=>Text(row?["id"])==id)["native_metadata"]!).AsObject();
 /// <summary>
 /// Null means no owned record carries the handle; two or more fail.
 /// </summary>
 static JsonObject? Owned(JsonObject metadata,string handle){var matches=metadata["owned"]!.AsArray().Where(row=>Ids.Equals(Text(row?["common"]?["handle"]),handle)).ToArray();Need(matches.Length<=1,"A retired source handle is ambiguous inside the actual body-owned inventory.");return matches.SingleOrDefault()?.AsObject();}
 /// <summary>
 /// Checks the body's own construction row inside the design copies, which can hold a duplicate of
 /// the body-owned record for the source.
 /// </summary>
 static void MirrorBodyOwnedRecord(ModelSketchSupportRecoveryState440.Snapshot before,ModelSketchSupportRecoveryState440.Snapshot after,JsonObject prior,JsonObject current,Source source,JsonObject? oldRecord,JsonObject? newRecord,string sketchHandle){
  JsonObject? View(JsonObject design,ModelSketchSupportRecoveryState440.Snapshot snapshot){
    // More than one body row is ambiguous; none means this snapshot has no duplicate view.
    var views=design["construction"]!.AsArray().Where(row=>Text(row?["id"])==Key(snapshot.Body.ID)).ToArray();
    Need(views.Length<=1,"The duplicate body-construction inventory is ambiguous.");
    if(views.Length==0)return null;
    var submitted=snapshot.Storage.SingleOrDefault(row=>Ids.Equals(row.native_id,Key(snapshot.Body.ID)));
    // The view is accepted only when the body's storage binding is proved, lies in the owner
    // document and carries the representation's normalized handle.
    Need(submitted!=null&&submitted.proved&&submitted.owner_document_id==Key(snapshot.Owner.ID)&&submitted.raw_handle==NanoCAD.Contracts.Validation.NormalizeHandle(snapshot.Representation.Handle.ToString())&&Text(views[0]?["owner_document_id"])==Key(snapshot.Owner.ID),"The duplicate construction view lacks the exact selected body/owner/representation binding.");
    var metadata=views[0]!["native_metadata"]!.AsObject();
    Need(Text(metadata["scope"])=="exact_resident_DWG_owned_metadata"&&Text(metadata["metadata"]?["root"]?["type"])==snapshot.BodyMetadata.GetProperty("root").GetProperty("type").GetString(),"The duplicate construction view is not the exact selected body metadata inventory.");
    var owned=Owned(metadata["metadata"]!.AsObject(),source.raw_handle);
    Need(owned!=null,"The duplicate body inventory lacks the already-proved exact retired source record.");
    return owned;}
  var priorRecord=View(prior,before);var currentRecord=View(current,after);
  // With no body row on either side there is nothing to mirror.
  if(priorRecord==null&&currentRecord==null)return;
  // This compares against the body-metadata records while they still hold the reactor, so
  // Normalize must call this method before its own RemoveOne on them.
  Need(priorRecord!=null&&currentRecord!=null&&Exact(priorRecord,oldRecord)&&Exact(currentRecord,newRecord),"The duplicate source-owned records do not exactly match the independently captured before/after body-owned records.");
  Need(RemoveOne(priorRecord["common"]!["reactors"]!.AsArray(),currentRecord["common"]!["reactors"]!.AsArray(),row=>Ids.Equals(Text(row),sketchHandle)),"The duplicate body view does not contain the same exact selected-sketch reactor retirement.");}
 internal static Comparison Normalize(ModelSketchSupportRecoveryState440.Snapshot before,ModelSketchSupportRecoveryState440.Snapshot after,ModelSketchSupportRecoveryState440.Scope scope,JsonElement prior,JsonElement current,Action cancel){
  var proof=before.Retirement;Need(proof!=null,"Explicit target-frame replacement requires its observed native retirement proof before mutation.");
  // The sketch's handle must equal the captured one, since reactor entries are matched by it.
  var binding=after.Storage.SingleOrDefault(row=>Ids.Equals(row.native_id,Key(scope.Sketch)));Need(binding?.raw_handle==proof.sketch_handle&&binding.owner_document_id==Key(after.Owner.ID),"The actual selected-sketch ID/owner/handle changed during explicit frame replacement.");
  Need(EmptyFrame(after.Design.GetProperty("selected_sketch")),"Native support assignment did not retire all three old frame bindings; no clearing fallback is permitted.");
  var stored=Node(after.Design.GetProperty("nodes"),Key(scope.Sketch));var afterRaw=Strings(stored.GetProperty("dependencies"));var afterMapped=Strings(stored.GetProperty("stable_dependencies"));
  Need(!proof.retired_ids.Any(id=>afterRaw.Contains(id,Ids)),"An explicitly retired frame/support identity is still an actual selected-sketch dependency.");
  // All edits below go to these copies; the caller's elements stay untouched.
  var p=Copy(prior);var c=Copy(current);var bodyBefore=Copy(before.BodyMetadata);var bodyAfter=Copy(after.BodyMetadata);var retired=new System.Collections.Generic.List<string>();
  // The frame references are expected to change, so they are dropped from both copies rather than
  // compared.
  p["selected_sketch"]!.AsObject().Remove("frame_references");c["selected_sketch"]!.AsObject().Remove("frame_references");
  // A source still depended on, directly or through stable_dependencies, keeps its reactor and is
  // skipped.
  foreach(var source in proof.sources){cancel();if(afterRaw.Contains(source.native_id,Ids)||afterMapped.Contains(source.native_id,Ids))continue;
   // A source also stays in use when any remaining raw dependency that is not a retired ID names
   // it as parent or host feature.
   bool stillSparing=false;foreach(var row in afterRaw){cancel();var id=new McObjectId(Guid.Parse(row));if((id.GetParentId().ToString()==source.native_id||id.GetHostFeatureOrParentId().ToString()==source.native_id)&&!proof.retired_ids.Contains(row,Ids)){stillSparing=true;break;}}
   if(stillSparing)continue;
   var sourceBinding=after.Storage.SingleOrDefault(row=>Ids.Equals(row.native_id,source.native_id));
   // Sources whose binding changed or is unproved are skipped, as is the body itself, whose
   // reactor is not retired here.
   if(sourceBinding==null||!sourceBinding.proved||sourceBinding.raw_handle!=source.raw_handle||sourceBinding.owner_document_id!=source.owner_document_id||!sourceBinding.owner_path.AsSpan().SequenceEqual(source.owner_path)||source.native_id==Key(before.Body.ID))continue;
   var protectedBefore=Metadata(p,source.native_id);var protectedAfter=Metadata(c,source.native_id);
   if(Text(protectedBefore["scope"])!="exact_resident_DWG_owned_metadata"||Text(protectedAfter["scope"])!=Text(protectedBefore["scope"]))continue;
   var observationBefore=protectedBefore["reactor_observation"]!.AsObject();var observationAfter=protectedAfter["reactor_observation"]!.AsObject();
   var rootBefore=protectedBefore["metadata"]!["root"]!.AsObject();var rootAfter=protectedAfter["metadata"]!["root"]!.AsObject();
   // Explicitly declaring a triad whose old members were borrowed from a resident body
   // retires the selected sketch's reactor on that protected body snapshot, while
   // leaving every other reactor, owner, handle, and record field unchanged.
   if(!RemoveOne(rootBefore["reactors"]!.AsArray(),rootAfter["reactors"]!.AsArray(),row=>Ids.Equals(Text(row),proof.sketch_handle)))continue;
   // The drawing reactor list holds the sketch handle, while native_reactor_ids holds the sketch's
   // ID, so each list is matched by its own key.
   Need(RemoveOne(observationBefore["native_reactor_ids"]!.AsArray(),observationAfter["native_reactor_ids"]!.AsArray(),row=>Ids.Equals(Text(row),Key(scope.Sketch))),"The removed drawing reactor lacks the exact selected-sketch native reactor identity.");
   Need(RemoveOne(observationBefore["drawing_reactors"]!.AsArray(),observationAfter["drawing_reactors"]!.AsArray(),row=>Ids.Equals(Text(row?["handle"]),proof.sketch_handle)&&Text(row?["native_target_id"])==Key(scope.Sketch)),"The removed persistent reactor lacks its exact selected-sketch ID/handle observation.");
   // The same retirement must be visible in the body-owned structured storage.
   var ownedBefore=Owned(bodyBefore,source.raw_handle);var ownedAfter=Owned(bodyAfter,source.raw_handle);
   // The body-owned record for the source handle must exist on both sides and report the same
   // runtime type as the source's root metadata.
   Need(ownedBefore!=null&&ownedAfter!=null&&Text(ownedBefore["common"]?["runtime_type"])==Text(rootBefore["type"])&&Text(ownedAfter["common"]?["runtime_type"])==Text(rootAfter["type"]),"The retired source lacks matching exact body-owned record copies and native runtime identity.");
   // Must precede the removal below, because it compares these records while they still hold the
   // reactor.
   MirrorBodyOwnedRecord(before,after,p,c,source,ownedBefore!,ownedAfter!,proof.sketch_handle);
   Need(RemoveOne(ownedBefore!["common"]!["reactors"]!.AsArray(),ownedAfter!["common"]!["reactors"]!.AsArray(),row=>Ids.Equals(Text(row),proof.sketch_handle)),"The selected-sketch reactor removal does not match its same source handle in body-owned storage.");
   // Only sources that passed every step are reported as retired.
   retired.Add(source.native_id);}
  // The before copies now carry every proven removal and are returned paired with the after
  // copies.
  return new(NanoCAD.Contracts.Wire.Element(p),NanoCAD.Contracts.Wire.Element(c),NanoCAD.Contracts.Wire.Element(bodyBefore),NanoCAD.Contracts.Wire.Element(bodyAfter),retired.ToArray());}
}

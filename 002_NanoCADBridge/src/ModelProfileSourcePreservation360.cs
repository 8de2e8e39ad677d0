/*
 * Decides whether JSON snapshots of source objects stayed unchanged through an edit, apart from
 * reactor links the edit was allowed to add or drop. It also builds a size-bounded diagnostic of
 * the differences. Retained pairs the sources by handle and copies each one into mutable nodes.
 * CanonicalReactors, with Associated and Ordered, strips only the permitted native and drawing
 * reactor deltas before a caller-supplied equivalence test runs. The normalized arrays feed
 * Describe, which compares them leaf by leaf through Diff and Add and records value kinds and
 * SHA-256 fingerprints instead of values. A DiffBudget passed by ref caps the recorded bytes while
 * every difference is still counted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class ModelProfileSourcePreservation360
{ static readonly StringComparer Ids=StringComparer.OrdinalIgnoreCase;
static string Key(JsonElement value)=>value.GetProperty("handle").GetString()!; static string Hash(JsonElement value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json)));
/// <summary>
/// Null array entries become the "$NULL" marker, so they still count as set members.
/// </summary>
static string? Text(JsonNode? value)=>value?.GetValue<string>(); static HashSet<string> Links(JsonArray values)=>values.Select(value=>Text(value)??"$NULL").ToHashSet(Ids);
/// <summary>
/// The loop walks backwards so that RemoveAt does not shift indices still to be visited.
/// </summary>
static void Remove(JsonArray values,HashSet<string> changing){ for(int i=values.Count-1;i>=0;i--) if(changing.Contains(Text(values[i])??"$NULL")) values.RemoveAt(i); }
/// <summary>
/// When the handle sets differ, reason keeps its initial value and the normalized outputs stay the
/// raw inputs.
/// </summary>
internal static bool Retained(JsonElement before,JsonElement after,string sketch,IReadOnlyDictionary<string,string[]> retired,IReadOnlyDictionary<string,string[]> added,IReadOnlySet<string> previouslyLinked,IReadOnlySet<string> currentlyLinked,Func<JsonElement,JsonElement,bool> equivalent,Action cancel,out string reason,out JsonElement normalizedBefore,out JsonElement normalizedAfter)
{ normalizedBefore=before; normalizedAfter=after; reason="source_identity_or_inventory_changed";
 // ToDictionary throws on a duplicate handle in either snapshot.
 var b=before.EnumerateArray().ToDictionary(Key,Ids); var current=after.EnumerateArray().ToDictionary(Key,Ids);
 // Equal counts plus every before-handle being present means the two handle sets are identical.
 if(b.Count!=current.Count||b.Keys.Any(handle=>!current.ContainsKey(handle))) return false;
 var left=new List<JsonElement>(); var right=new List<JsonElement>(); bool exact=true;
 // Sorting fixes the order of the normalized arrays. Reparsing the raw text lets CanonicalReactors
 // edit copies rather than the inputs.
 foreach(var pair in b.OrderBy(pair=>pair.Key,Ids)){ cancel(); var source=JsonNode.Parse(pair.Value.GetRawText())!.AsObject(); var projection=JsonNode.Parse(current[pair.Key].GetRawText())!.AsObject();
  var nativeId=pair.Value.GetProperty("native_id").GetString()!;
  var all=retired.TryGetValue(nativeId,out var removing)?removing:Array.Empty<string>(); var allAdded=added.TryGetValue(nativeId,out var adding)?adding:Array.Empty<string>();
  var removed=all.ToHashSet(Ids); var inserted=allAdded.ToHashSet(Ids);
  // A source that lost its sketch link may also drop the sketch's reactor, but only if it already
  // has requested removals. The next line mirrors this for a newly linked source.
  if(removed.Count>0&&previouslyLinked.Contains(nativeId)&&!currentlyLinked.Contains(nativeId)) removed.Add(sketch);
  if(inserted.Count>0&&!previouslyLinked.Contains(nativeId)&&currentlyLinked.Contains(nativeId)) inserted.Add(sketch);
  bool reactors=CanonicalReactors(source,projection,removed,inserted,cancel,out var detail);
  var beforeElement=Wire.Element(source); var afterElement=Wire.Element(projection); left.Add(beforeElement); right.Add(afterElement);
  // Only the first failing source sets reason. The loop keeps going so every source still appears
  // in the normalized output.
  if(!reactors||!equivalent.Invoke(beforeElement,afterElement)) { if(exact) reason=detail+";source_handle="+pair.Key; exact=false; } }
 normalizedBefore=Wire.Element(left); normalizedAfter=Wire.Element(right); if(exact) reason="exact_sources_except_proved_requested_projection_or_sketch_reactor_deltas"; return exact; }
/// <summary>
/// Edits both objects in place. Native ids removed or added must fall within the requested sets.
/// For example, before [A,B] and after [B,C] give removed {A} and inserted {C}, which pass only if
/// A is in removing and C is in inserting. Both native lists must be present, or both absent.
/// </summary>
static bool CanonicalReactors(JsonObject before,JsonObject after,HashSet<string> removing,HashSet<string> inserting,Action cancel,out string reason)
{ reason="source_geometry_identity_properties_or_exact_readable_metadata_changed";
 var beforeObservation=before["reactor_observation"]!.AsObject(); var afterObservation=after["reactor_observation"]!.AsObject();
 var beforeNative=beforeObservation["native_reactor_ids"] as JsonArray; var afterNative=afterObservation["native_reactor_ids"] as JsonArray;
 var nativeRemoved=new HashSet<string>(Ids); var nativeInserted=new HashSet<string>(Ids);
 if(beforeNative!=null&&afterNative!=null) { var oldIds=Links(beforeNative); var newIds=Links(afterNative); nativeRemoved=oldIds.Except(newIds,Ids).ToHashSet(Ids); nativeInserted=newIds.Except(oldIds,Ids).ToHashSet(Ids); if(!nativeRemoved.IsSubsetOf(removing)||!nativeInserted.IsSubsetOf(inserting)) { reason="unrequested_native_source_reactor_changed"; return false; } }
 else if(beforeNative!=null||afterNative!=null) { reason="native_source_reactor_observation_changed_availability"; return false; }
 var beforeRoot=before["metadata"]!["root"]!["reactors"]!.AsArray(); var afterRoot=after["metadata"]!["root"]!["reactors"]!.AsArray();
 var metadataOld=Links(beforeRoot); var metadataNew=Links(afterRoot);
 var metadataRemoved=metadataOld.Except(metadataNew,Ids).ToHashSet(Ids); var metadataInserted=metadataNew.Except(metadataOld,Ids).ToHashSet(Ids);
 // Each drawing-level reactor handle that vanished or appeared must map to a native target that
 // was requested and is on that side's native list.
 if(!Associated(beforeObservation,beforeNative,metadataRemoved,removing,cancel)||!Associated(afterObservation,afterNative,metadataInserted,inserting,cancel)) { reason="drawing_source_reactor_delta_not_bound_to_requested_native_projection_or_sketch"; return false; }
 // These arrays are nodes inside the source and projection objects, so removing the accepted
 // deltas trims them. The remaining arrays match only if nothing else changed.
 if(beforeNative!=null) Remove(beforeNative,nativeRemoved); if(afterNative!=null) Remove(afterNative,nativeInserted);
 Remove(beforeRoot,metadataRemoved); Remove(afterRoot,metadataInserted);
 Ordered(beforeObservation,metadataRemoved,cancel); Ordered(afterObservation,metadataInserted,cancel);
 return true; }
/// <summary>
/// An empty delta needs no proof. Otherwise the side must have native ids, and each handle must
/// match exactly one drawing_reactors row.
/// </summary>
static bool Associated(JsonObject observation,JsonArray? native,HashSet<string> handles,HashSet<string> allowed,Action cancel)
{ if(handles.Count==0) return true; if(native==null) return false; var id=Links(native); var drawing=observation["drawing_reactors"]!.AsArray(); foreach(var handle in handles){ cancel(); var rows=drawing.Where(row=>Text(row?["handle"])==handle).ToArray(); if(rows.Length!=1) return false; var target=Text(rows[0]?["native_target_id"]); if(target==null||!allowed.Contains(target)||!id.Contains(target)) return false; } return true; }
/// <summary>
/// Drops the drawing_reactors rows for the accepted handles, so the observation matches the trimmed
/// metadata list.
/// </summary>
static void Ordered(JsonObject observation,HashSet<string> handles,Action cancel) { var values=observation["drawing_reactors"]!.AsArray(); for(int i=values.Count-1;i>=0;i--){cancel(); if(handles.Contains(Text(values[i]?["handle"])??"$NULL")) values.RemoveAt(i);} }
/// <summary>
/// Applies JSON Pointer escaping, with ~ replaced first so the ~1 produced for / is not escaped
/// again: "a/b~c" becomes "a~1b~0c". Names longer than 96 characters are replaced by a hash.
/// </summary>
internal static string Escape(string value)=>value.Length>96?"@sha256="+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))):value.Replace("~","~0").Replace("/","~1");
/// <summary>
/// Every call counts a difference, but a row is kept only while the running total stays within 8192
/// bytes, with one extra byte allowed per row. Dropped rows appear in Describe as the truncated
/// count.
/// </summary>
static void Add(string path,JsonElement? left,JsonElement? right,ref DiffBudget a)
{ a.cancel(); a.changed++; if(path.Length>384) path="/@path-sha256="+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
var row=new{path,left=left?.ValueKind.ToString(),right=right?.ValueKind.ToString(),left_sha256=left.HasValue?Hash(left.Value):null,right_sha256=right.HasValue?Hash(right.Value):null};
var size=JsonSerializer.SerializeToUtf8Bytes(row,Wire.Json).Length+1;
if(a.bytes+size<=8192) {a.differences.Add(row);a.bytes+=size;}}
static void Diff(string path,JsonElement left,JsonElement right,ref DiffBudget a)
{ a.cancel();
 // Identical raw text ends the descent early. Objects that differ only in property order still
 // recurse and may match leaf by leaf.
 if(left.GetRawText()==right.GetRawText()) return;
 if(left.ValueKind==JsonValueKind.Object&&right.ValueKind==JsonValueKind.Object) { foreach(var item in left.EnumerateObject()){ a.cancel(); if(right.TryGetProperty(item.Name,out var other)) Diff(path+"/"+Escape(item.Name),item.Value,other,ref a); else Add(path+"/"+Escape(item.Name),item.Value,null,ref a); } foreach(var item in right.EnumerateObject()){ a.cancel(); if(!left.TryGetProperty(item.Name,out _)) Add(path+"/"+Escape(item.Name),null,item.Value,ref a); } return; }
 // Arrays compare by index, so one inserted element makes every later position report a
 // difference.
 if(left.ValueKind==JsonValueKind.Array&&right.ValueKind==JsonValueKind.Array) { for(int i=0;i<Math.Max(left.GetArrayLength(),right.GetArrayLength());i++){ a.cancel(); if(i>=left.GetArrayLength()) Add(path+"/"+i,null,right[i],ref a); else if(i>=right.GetArrayLength()) Add(path+"/"+i,left[i],null,ref a); else Diff(path+"/"+i,left[i],right[i],ref a);} return; }
 Add(path,left,right,ref a); }
internal static object Describe(JsonElement before,JsonElement after,JsonElement normalizedBefore,JsonElement normalizedAfter,string reason,Action cancel)
{ var a=new DiffBudget{cancel=cancel,differences=new List<object>()}; var observations=new List<object>();
 // The byte counter starts at 1536 to leave room for the fixed fields. Observation rows may raise
 // it up to 4096, and leaf rows then continue from the same total up to 8192.
 a.changed=0;a.bytes=1536;
 var old=before.EnumerateArray().ToDictionary(Key,Ids); var current=after.EnumerateArray().ToDictionary(Key,Ids);
 // Compares the raw reactor observations of the unnormalized snapshots, so accepted deltas still
 // show up here.
 foreach(var pair in old) { a.cancel(); if(current.TryGetValue(pair.Key,out var changedSource)) { var leftReactor=pair.Value.GetProperty("reactor_observation"); var rightReactor=changedSource.GetProperty("reactor_observation"); if(leftReactor.GetRawText()!=rightReactor.GetRawText()) { var row=new{path=pair.Key,before=leftReactor,after=rightReactor}; var size=JsonSerializer.SerializeToUtf8Bytes(row,Wire.Json).Length+1; if(a.bytes+size<=4096){observations.Add(row);a.bytes+=size;}}}}
 var oldNormalized=normalizedBefore.EnumerateArray().ToDictionary(Key,Ids); var currentNormalized=normalizedAfter.EnumerateArray().ToDictionary(Key,Ids);
 foreach(var pair in oldNormalized) { a.cancel(); if(currentNormalized.TryGetValue(pair.Key,out var projected)) Diff("/sources/"+Escape(pair.Key),pair.Value,projected,ref a); else Add("/sources/"+Escape(pair.Key),pair.Value,null,ref a); }
 foreach(var pair in currentNormalized) { a.cancel(); if(!oldNormalized.ContainsKey(pair.Key)) Add("/sources/"+Escape(pair.Key),null,pair.Value,ref a); }
 var diff=new{completeness="completed_managed_source_snapshots; leaf_fingerprints_no_raw_user_data; requested_association_deltas_only",explanation=reason,before_sha256=Hash(before),after_sha256=Hash(after),observation_differences=observations.ToArray(),leaf_difference_count=a.changed,leaf_differences=a.differences.ToArray(),leaf_differences_truncated_count=a.changed-a.differences.Count};
// If the full report still serializes past 8192 bytes, the row lists are dropped and only the
// counts, hashes and reason remain.
return JsonSerializer.SerializeToUtf8Bytes(diff,Wire.Json).Length<=8192?diff:(object)new{completeness="completed_managed_source_snapshots",explanation=reason,before_sha256=Hash(before),after_sha256=Hash(after),leaf_difference_count=a.changed,unavailable_reason="Leaf fingerprints exceed actual diagnostic byte budget."}; }
/// <summary>
/// Passed by ref so that the recursion in Diff and Add updates a single set of counters.
/// </summary>
struct DiffBudget { public Action cancel; public long changed; public int bytes; public List<object> differences; }
}

/*
 * Decides whether a body's owned-metadata snapshot is unchanged except for newly added native
 * storage records that a proof anchors, and builds a size-bounded diagnostic summary of that
 * decision. Retained accepts byte-identical snapshots at once. Otherwise it normalizes away
 * reactor entries that point at allowed new targets and strips added owned records whose owner
 * chains and dictionary back-references agree. It then requires the rest to match the original
 * text. Describe fingerprints both snapshots and the proof set with SHA-256 and trims body details
 * to fit 4096 serialized bytes.
 */
using NanoCAD.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCADBridge;
internal static class ModelSketchBodyStorage364{
/// <summary>
/// Handles compare case-insensitively everywhere, so "1A" and "1a" name one record.
/// </summary>
private static readonly StringComparer Ids=StringComparer.OrdinalIgnoreCase;
private static string? Text(JsonNode? value)=>value?.GetValue<string>();
private static string? Handle(JsonNode value)=>Text(value["common"]?["handle"]);
/// <summary>
/// Hex SHA-256 of the element serialized with Wire.Json options, so fingerprints follow that
/// serializer's output rather than the element's raw text.
/// </summary>
private static string Hash(JsonElement value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json)));
internal sealed record Proof(string native_id,string native_owner_document_id,string? raw_handle,string[] raw_owner_handles,bool proved,string reason);
/// <summary>
/// Returns true only when after equals before once proved new storage is stripped. cancel is called
/// inside every loop so callers can abort long scans. normalizedAfter stays the untouched after
/// unless the final comparison is reached, and reason names the first failing check.
/// </summary>
internal static bool Retained(JsonElement before,JsonElement after,IReadOnlyList<Proof> proofs,Action cancel,out string reason,out JsonElement normalizedAfter,IReadOnlyCollection<string>? newReactorTargets=null){
    normalizedAfter=after;reason="body_owned_metadata_changed_without_proved_new_native_storage";
    if(before.GetRawText()==after.GetRawText()){reason="exact_body_owned_metadata";return true;}
    var old=JsonNode.Parse(before.GetRawText())!.AsObject();var updated=JsonNode.Parse(after.GetRawText())!.AsObject();
    var targets=(newReactorTargets??Array.Empty<string>()).ToHashSet(Ids);
    // Multiset comparison: every previous reactor must remain the same number of times, and each
    // extra current reactor must be a string in targets. Example: previous ["A"] and current
    // ["A","N"] with N in targets passes, but current ["N"] fails because A is unmatched. On
    // success the previous reactors are copied into current, mutating updated so later exact
    // comparisons ignore accepted additions.
    bool ReactorEqual(JsonNode? previous,JsonNode? current){
        // Non-object nodes, including missing ones, fall back to plain text equality.
        if(previous is not JsonObject previousObject||current is not JsonObject currentObject)return previous?.ToJsonString()==current?.ToJsonString();
        var previousReactors=previousObject["reactors"] as JsonArray;var currentReactors=currentObject["reactors"] as JsonArray;
        if(previousReactors?.ToJsonString()==currentReactors?.ToJsonString())return true;
        var unknown=new Dictionary<string,int>(StringComparer.Ordinal);
        foreach(var item in previousReactors??new JsonArray()){cancel();var key=item?.ToJsonString()??"null";unknown[key]=unknown.GetValueOrDefault(key)+1;}
        foreach(var item in currentReactors??new JsonArray()){
            cancel();var key=item?.ToJsonString()??"null";
            if(unknown.GetValueOrDefault(key)>0){unknown[key]--;continue;}
            if(item is not JsonValue value||!value.TryGetValue<string>(out var target)||!targets.Contains(target))return false;
        }
        if(unknown.Values.Any(count=>count!=0))return false;
        if(previousObject.ContainsKey("reactors"))currentObject["reactors"]=previousReactors is null?null:JsonNode.Parse(previousReactors.ToJsonString());
        else currentObject.Remove("reactors");return true;
    }
    if(!ReactorEqual(old["root"],updated["root"])){reason="body_root_reactor_link_changed_without_exact_new_native_target";return false;}
    // ReactorEqual has already copied the old reactors into the root, so any remaining difference
    // is a real root change.
    if(old["root"]!.ToJsonString()!=updated["root"]!.ToJsonString()){reason="body_metadata_root_changed";return false;}
    var oldOwned=old["owned"]!.AsArray();var nextOwned=updated["owned"]!.AsArray();
    // Distinct under the case-insensitive comparer catches handles that differ only by case, which
    // the dictionaries below depend on.
    if(oldOwned.Select(item=>Handle(item)).Distinct(Ids).Count()!=oldOwned.Count||nextOwned.Select(item=>Handle(item)).Distinct(Ids).Count()!=nextOwned.Count){reason="body_owned_record_identity_duplicated";return false;}
    var oldOwnedById=oldOwned.ToDictionary(item=>Handle(item)!,item=>item,Ids);
    var currentOwnedById=nextOwned.ToDictionary(item=>Handle(item)!,item=>item,Ids);
    if(oldOwnedById.Keys.Any(handle=>!currentOwnedById.ContainsKey(handle))){reason="existing_body_owned_record_removed";return false;}
    var added=currentOwnedById.Keys.Except(oldOwnedById.Keys,Ids).ToHashSet(Ids);var proofByHandle=new Dictionary<string,Proof>(Ids);
    // Only proved proofs for added handles count. Proofs for other handles are skipped, but two
    // proofs for one handle are rejected.
    foreach(var proof in proofs){cancel();if(!proof.proved||proof.raw_handle is null||!added.Contains(proof.raw_handle))continue;if(!proofByHandle.TryAdd(proof.raw_handle,proof)){reason="ambiguous_native_storage_anchor";return false;}
        var ownerHandle=Text(currentOwnedById[proof.raw_handle]["common"]?["owner_handle"]);if(proof.raw_owner_handles.Length<2||!Ids.Equals(ownerHandle,proof.raw_owner_handles[0])){reason="native_storage_raw_owner_path_disagrees";return false;}
        // Walks consecutive pairs of the raw owner path, and each handle it checks must be a
        // record in the new snapshot. Example: path [A,B,C] requires A's owner_handle to be B and
        // B's to be the $CURRENT_BODY_REPRESENTATION marker.
        for(var index=0;index<proof.raw_owner_handles.Length-1;index++){if(!currentOwnedById.TryGetValue(proof.raw_owner_handles[index],out var ownerRecord)){reason="native_storage_owner_missing_from_body_snapshot";return false;}
            var expectedOwner=index==proof.raw_owner_handles.Length-2?"$CURRENT_BODY_REPRESENTATION":proof.raw_owner_handles[index+1];
            if(!Ids.Equals(Text(ownerRecord["common"]?["owner_handle"]),expectedOwner)){reason="native_storage_owner_chain_disagrees";return false;}}
    }
    // Every added record must reach a proved anchor by following owner_handle through added
    // records only. path catches cycles such as X→Y→X.
    foreach(var handle in added){cancel();var current=handle;var path=new HashSet<string>(Ids);
        while(!proofByHandle.ContainsKey(current)){
            if(!path.Add(current)||!currentOwnedById.TryGetValue(current,out var candidate)){reason="new_native_storage_owner_cycle_or_missing_record";return false;}
            var owner=Text(candidate["common"]?["owner_handle"]);if(owner is null||!added.Contains(owner)){reason="added_body_owned_record_has_no_exact_new_native_anchor";return false;}current=owner;
        }
    }
    // Retained records get the same reactor normalization as the root.
    foreach(var entry in oldOwnedById){cancel();var retained=currentOwnedById[entry.Key];if(!ReactorEqual(entry.Value["common"],retained["common"])){reason="body_owned_reactor_link_changed_without_exact_new_native_target";return false;}
        // Iterates backwards so RemoveAt does not shift entries not yet visited. An entry naming
        // an added handle is dropped only if it is marked owned, names this record as owner, and
        // agrees with the added record's owner_handle and runtime_type.
        if(retained["entries"] is JsonArray list)for(var index=list.Count-1;index>=0;index--){cancel();var item=list[index];var handle=Text(item!["handle"]);if(handle is not null&&added.Contains(handle)){var record=currentOwnedById[handle]["common"];if(item["owned"]?.GetValue<bool>()!=true||!Ids.Equals(Text(item["owner_handle"]),entry.Key)||!Ids.Equals(Text(record!["owner_handle"]),entry.Key)||Text(item["runtime_type"])!=Text(record["runtime_type"])){reason="new_native_storage_dictionary_reverse_binding_disagrees";return false;}list.RemoveAt(index);}}
    }
    // Removing the accepted added records leaves only records that existed before.
    for(var index=nextOwned.Count-1;index>=0;index--){cancel();if(added.Contains(Handle(nextOwned[index])!))nextOwned.RemoveAt(index);}
    // The comparison is on raw text, so it passes only if Wire.Element reproduces before's
    // formatting and property order.
    normalizedAfter=Wire.Element(updated);if(before.GetRawText()!=normalizedAfter.GetRawText()){reason="retained_body_metadata_changed_outside_exact_new_native_storage";return false;}
    reason="exact_existing_body_metadata_except_proved_new_native_storage";return true;
}
internal static object Describe(JsonElement before,JsonElement after,IReadOnlyList<Proof> proofs,string reason,object bodyDetails)
{
    // A mutable copy, so leaves can be trimmed without touching bodyDetails.
    var body=JsonNode.Parse(Wire.Element(bodyDetails).GetRawText())!.AsObject();var all=Wire.Element(proofs);
    // omitted is 0 when the single proof is embedded and otherwise the full proof count.
    object Result(object observations)=>new{exact_sweep_id="exact_returned_typed_sweep_ID_and_resident_DBObject_owner_path; no_class_or_cache_waiver",retained_metadata_proof=reason,metadata_before=Hash(before),metadata_after=Hash(after),proof_count=proofs.Count,proof_set=Hash(all),observations,omitted=observations is Proof[]p?proofs.Count-p.Length:proofs.Count,body};
    // Proofs are embedded only when exactly one exists and the serialized proofs list is at most
    // 1536 bytes.
    var candidate=Result(proofs.Count==1 && JsonSerializer.SerializeToUtf8Bytes(proofs,Wire.Json).Length<=1536 ? proofs.ToArray() : Array.Empty<Proof>());
    // Drop changed body metadata leaves until the result fits the budget. This can only omit
    // diagnostic examples; it cannot promote a proof or turn a failure into verification.
    if(body["changed_metadata_leaves"] is JsonArray leaves)
        while(JsonSerializer.SerializeToUtf8Bytes(candidate,Wire.Json).Length>4096 && leaves.Count>0)
        {
            // candidate holds this same body object, so each removal shrinks the next
            // serialization.
            leaves.RemoveAt(leaves.Count-1);
            // Example: 10 changed leaves reported and 7 left gives 3 omitted.
            body["omitted_metadata_leaf_count"]=body["changed_metadata_leaf_count"]!.GetValue<long>()-leaves.Count;
        }
    if(JsonSerializer.SerializeToUtf8Bytes(candidate,Wire.Json).Length<=4096)return candidate;
    // Trimming every leaf was not enough, so the body details become one marker while the hashes
    // remain.
    body.Clear();body["diagnostic_compaction"]="body_leaf_details_exceed_actual4096_byte_budget; exact_metadata_and_storage_fingerprints_retained";
    return Result(Array.Empty<Proof>());
}
}

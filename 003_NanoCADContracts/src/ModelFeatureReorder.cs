/*
 * Validates a JSON request to move one native model feature after another, and plans the resulting
 * feature order. Parse checks field names, the operation tag and braced GUID identities to build a
 * ModelFeatureReorderSpec345, and Batch requires that such a spec travel alone. FeatureOrder
 * checks a native history inventory against a byte budget, confirms each feature appears exactly
 * once, and checks that the predecessor chains join into a single root before passing to
 * ModelFeatureSequence.FromHistory. MoveAfter takes an ordering and returns a reordered copy.
 * Planning lookups ignore case, so IDs that differ only in letter case collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts {
public sealed record ModelFeatureReorderChange345(int operation_index, EntityRef source, EntityRef body_ref, string body_mc_id, string feature_id, string predecessor_id, string old_predecessor_id, string last_item_id, bool source_representation_replaced, ModelFeatureOrderChange345[] order_changes);
public sealed record ModelFeatureReorderOutput345(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history, ModelFeatureReorderChange345[] model_feature_reorders);
public static class ModelFeatureReorderValidation345 {
    /// <summary>
    /// Every validation failure uses the INVALID_ARGUMENT code and carries the JSON path of the
    /// offending field, such as path.feature_id.
    /// </summary>
    static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });
    static string Id(JsonElement item, string key, string path) {
        if (!item.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.String) throw Invalid(path + "." + key, "Read the current nonempty native history ID.");
        // A string that cannot be decoded is reported as an argument error, so
        // InvalidOperationException does not escape to the caller.
        string s; try { s = e.GetString(); } catch (InvalidOperationException) { throw Invalid(path + "." + key, "Expected valid Unicode."); }
        // B is the only exact native history representation; valid GUID forms with
        // omitted braces or other local spellings are deliberately not identities.
        if (!Guid.TryParseExact(s, "B", out var endpoint) || endpoint == Guid.Empty) throw Invalid(path + "." + key, "Read the current nonempty native history ID.");
        // Formatting the GUID again and upper-casing it gives one canonical spelling, so
        // differences in hex letter case in the request cannot defeat the equality checks in
        // Parse.
        return endpoint.ToString("B").ToUpperInvariant();
    }
    public static EditSpec Parse(JsonElement item, string path, string[] handles) {
        // The handle count is checked before any field is read, so a request with zero or several
        // handles fails regardless of its body.
        if (item.ValueKind != JsonValueKind.Object || handles.Length != 1) throw Invalid(path, "Select exactly one existing native Model Space part.");
        var names = new[] { "operation", "handles", "feature_id", "predecessor_id", "expected_current_predecessor_id", "expected_last_item_id", "expected_resulting_last_item_id" };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // JsonElement keeps repeated property names, so the seen set is what rejects a field that
        // appears twice.
        foreach (var p in item.EnumerateObject()) if (!Array.Exists(names, n => n == p.Name) || !seen.Add(p.Name)) throw Invalid(path + "." + p.Name, "Unknown or duplicate field.");
        if (!item.TryGetProperty("operation", out var o) || o.ValueKind != JsonValueKind.String || !o.ValueEquals("reorder_model_feature")) throw Invalid(path + ".operation", "Use reorder_model_feature.");
        var f = Id(item, "feature_id", path); var p2 = Id(item, "predecessor_id", path); var expected = Id(item, "expected_current_predecessor_id", path);
        // A feature is compared with both the requested predecessor and the expected current one.
        if (f == p2 || f == expected) throw Invalid(path, "A feature cannot be its own predecessor.");
        // Requesting the predecessor the feature already has is rejected here, before any history
        // is read.
        if (p2 == expected) throw Invalid(path + ".predecessor_id", "Request a different native predecessor.");
        // The resulting last item is optional: when it is absent the spec gets null, and when it
        // is present it must pass the same GUID check as the other IDs.
        return new ModelFeatureReorderSpec345(handles, f, p2, expected, Id(item, "expected_last_item_id", path), item.TryGetProperty("expected_resulting_last_item_id", out var r) ? Id(item, "expected_resulting_last_item_id", path) : null);
    }
    /// <summary>
    /// The rule applies only to batches that contain a reorder, so batches without one pass at any
    /// size.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> edits) { if (edits.Any(e => e is ModelFeatureReorderSpec345) && edits.Count != 1) throw new DomainException("INVALID_OPERATION_ORDER", "Native feature reorder must be the sole operation in its request.", false, null); }
}
public static class ModelFeatureReorderPlanning345 {
    /// <summary>
    /// 8 &lt;&lt; 20 is 8,388,608 bytes.
    /// </summary>
    const long MaxBytes = 8 << 20;
    static void Need(bool ok, string message) { if(!ok) throw new DomainException("MODEL_ORDER_UNAVAILABLE",message,false,null); }
    public static string[] FeatureOrder(ModelSequenceLink[] history,string[] featureIds,string last,System.Action cancel=null) {
        long b=2; var byId=new Dictionary<string,ModelSequenceLink>(StringComparer.OrdinalIgnoreCase);
        // The count starts at 2 and adds 1 per link, which allows for array brackets and
        // separators, and it is checked as each link is added, so an oversized inventory fails
        // before the loop finishes.
        foreach(var l in history){cancel?.Invoke(); b+=JsonSerializer.SerializeToUtf8Bytes(l,Wire.Json).Length+1; if(b>MaxBytes)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Native ordering inventory exceeds its actual8MiB serialized budget.",false,null); Need(byId.TryAdd(l.Id,l),"Native history contains duplicate identities.");}
        var required=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var id in featureIds){cancel?.Invoke(); Need(required.Add(id)&&byId.ContainsKey(id),"Feature identity is absent or duplicated in native history.");}
        Need(required.Count>0,"Native forming-feature inventory is empty.");
        // Build a forest upward: each feature's predecessor chain ends at another
        // feature or at an already resolved owner; only one root may remain.
        var roots=new List<string>(); var owner=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var id in featureIds){cancel?.Invoke(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase){id}; var path=new List<string>(); var n=byId[id].Previous; string root=null;
            // Each walk starts from the feature's predecessor and stops at the first other
            // feature, or at a node whose owner an earlier walk already recorded.
            while(n!=null){cancel?.Invoke(); Need(seen.Add(n)&&byId.ContainsKey(n),"Native predecessor inventory is incomplete or cyclic."); if(required.Contains(n)){root=n;break;} if(owner.TryGetValue(n,out root))break; path.Add(n); n=byId[n].Previous;}
            // A null root is cached as well, so a later feature reaching that node also becomes a
            // root and fails the single-root check.
            foreach(var p in path){cancel?.Invoke();owner[p]=root;}
            if(root==null)roots.Add(id);
        }
        Need(roots.Count==1,"Native features must form one complete retained part sequence.");
        return ModelFeatureSequence.FromHistory(history,featureIds,roots[0],last,cancel);
    }
    public static string[] MoveAfter(string[] before,string feature,string predecessor,Action cancel=null,bool allowTerminal=false){
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var list=new List<string>(); int from=-1,to=-1; long b=2;
        for(int i=0;i<before.Length;i++){cancel?.Invoke(); var id=before[i]; Need(seen.Add(id),"Native feature sequence has duplicate identities."); b+=JsonSerializer.SerializeToUtf8Bytes(id,Wire.Json).Length+1; if(b>MaxBytes)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Native ordering plan exceeds its actual8MiB serialized budget.",false,null); if(id.Equals(feature,StringComparison.OrdinalIgnoreCase))from=i; if(id.Equals(predecessor,StringComparison.OrdinalIgnoreCase))to=i;}
        // The condition from > 0 keeps index 0 fixed. Unless allowTerminal is set, neither the
        // moved feature nor the predecessor may be the last entry.
        Need(from>0&&from<before.Length&&to>=0&&to<before.Length&&from!=to&&(allowTerminal||(from<before.Length-1&&to<before.Length-1)),"Keep the base fixed. Terminal-changing order needs an explicit resulting terminal; otherwise keep the terminal and End-Of-Part fixed.");
        // For [A,B,C,D], moving C after A gives [A,C,B,D]; moving B after A leaves the sequence
        // unchanged and is rejected.
        foreach(var id in before){cancel?.Invoke(); if(id.Equals(feature,StringComparison.OrdinalIgnoreCase))continue; list.Add(id); if(id.Equals(predecessor,StringComparison.OrdinalIgnoreCase))list.Add(feature);} Need(!list.SequenceEqual(before,StringComparer.OrdinalIgnoreCase),"The feature already follows this feature in the native sequence."); return list.ToArray();
    }
}
}

/*
 * Checks whether native DWG storage tied to a sketch or part is still intact after a solve. Bind
 * records, for each native id, its physical handle, its owner chain and whether that handle
 * resolves back to the id. Compare pairs the before and after bindings and walks the before and
 * after design JSON. For each subtree scoped as resident DWG-owned metadata, it accepts only
 * differences limited to proved, unchanged bindings or newly created owned records. Metadata and
 * its helpers rewrite accepted differences in the after tree back to the prior values, then
 * require an exact match of everything else, and the body metadata goes through the same check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelSketchConstraintMetadata379
{
    internal const string Warning = "NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed.";
    /// <summary>
    /// Ordinal, case-insensitive comparer used for every handle, native id and root lookup, so
    /// handles that differ only in letter case count as the same record.
    /// </summary>
    private static readonly StringComparer Ids = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Rows that fail before the handle lookup carry a null raw_handle and an empty owner_path. A
    /// row that resolves a record but does not map back keeps both and only has proved set to
    /// false.
    /// </summary>
    internal sealed record Binding(string native_id, string owner_document_id, string raw_handle, string[] owner_path, bool proved, string reason);
    /// <summary>
    /// retained turns false when prior or foreign storage differs in a way no rule accepts, and
    /// changed turns true when an accepted difference was found. design and body are the after
    /// trees, including the in-place rewrites that Compare and Metadata make.
    /// </summary>
    internal sealed record Observation(bool retained, bool changed, string reason, JsonElement design, JsonElement body);

    /// <summary>
    /// Binds each native id to its physical DWG record: the id's own handle and document must
    /// resolve back to the same id (proved), and the record's owner chain is listed upward until
    /// the representation or the database root. Ids outside the owner and drawing documents, or
    /// without a live physical record, stay unproved with a reason.
    /// </summary>
    internal static Binding[] Bind(IEnumerable<Multicad.McObjectId> ids, Teigha.DatabaseServices.ObjectId representation,
        Multicad.DatabaseServices.McDocument owner, Multicad.DatabaseServices.McDocument drawing,
        DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        var database = state.Document.Database;
        string? Handle(Teigha.DatabaseServices.ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
        var rows = new List<Binding>();
        foreach (var id in ids.Distinct())
        {
            cancel();
            long handle = 0; var document = Multicad.McObjectId.Null;
            // ToHandle fills both the handle and the owning document, and a zero handle is treated
            // the same as no physical record.
            if (id.IsNull || !id.ToHandle(ref handle, ref document) || handle == 0)
            { rows.Add(new(id.ToString(), owner.ID.ToString(), null!, [], false, "native_identity_has_no_physical_handle")); continue; }
            if (document != owner.ID && document != drawing.ID)
            { rows.Add(new(id.ToString(), document.ToString(), null!, [], false, "foreign_owner_document")); continue; }
            if (!database.TryGetObjectId(new Teigha.DatabaseServices.Handle(handle), out var raw) || raw.IsNull || !raw.IsValid || raw.IsErased)
            { rows.Add(new(id.ToString(), document.ToString(), null!, [], false, "physical_record_unavailable")); continue; }
            var path = new List<string>(); var seen = new HashSet<Teigha.DatabaseServices.ObjectId>();
            // The walk starts at the record's owner, so the record's own handle is not in the
            // path. It ends at the representation (which is then listed last), at a null owner
            // (the database root), or when an owner repeats.
            var current = tx.GetObject(raw, Teigha.DatabaseServices.OpenMode.ForRead).OwnerId;
            while (raw != representation && !current.IsNull && seen.Add(current))
            {
                cancel();
                path.Add(Handle(current)!);
                if (current == representation) break;
                current = tx.GetObject(current, Teigha.DatabaseServices.OpenMode.ForRead).OwnerId;
            }
            // Proof is a round trip: rebuilding an id from the handle and document must give back
            // the very same native id.
            var proved = Multicad.McObjectId.FromHandle(handle, document) == id;
            rows.Add(new(id.ToString(), document.ToString(), Handle(raw)!, path.ToArray(), proved, proved ? null! : "handle_does_not_resolve_to_native_id"));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Copies by serializing and parsing again, so the result has no parent and can be attached to
    /// another node without clashing with the source's parent.
    /// </summary>
    private static JsonNode Copy(JsonNode value) =>
        value is null ? null! : JsonNode.Parse(value.ToJsonString())!;

    private static string Text(JsonNode value) => value?.GetValue<string>();

    /// <summary>
    /// Compares serialized text, so property order matters and two nulls count as equal.
    /// </summary>
    private static bool Exact(JsonNode a, JsonNode b) =>
        a?.ToJsonString() == b?.ToJsonString();

    private static string Handle(JsonNode value) => Text(value["common"]?["handle"]);

    /// <summary>
    /// True if any object anywhere in the subtree carries the resident DWG-owned scope marker.
    /// </summary>
    private static bool Resident(JsonNode node) => node switch
    {
        JsonObject item => Text(item["scope"]) == "exact_resident_DWG_owned_metadata"
            || item.Any(pair => Resident(pair.Value)),
        JsonArray items => items.Any(Resident),
        _ => false,
    };

    /// <summary>
    /// Treats both arrays as multisets. Each after value must cancel one equal before value, or
    /// else be a string handle in allowed, and every before value must be cancelled. For example,
    /// before ["A","B"] and after ["B","C"] with C allowed fails, because A is left unmatched.
    /// </summary>
    private static bool Links(JsonArray before, JsonArray after,
        HashSet<string> allowed, Action cancel)
    {
        // Only the case where both arrays are missing counts as a match.
        if (before is null || after is null) return before is null && after is null;
        var unmatched = before.Select(value => value?.ToJsonString() ?? "null").ToList();
        foreach (string value in after.Select(value => value?.ToJsonString() ?? "null"))
        {
            cancel();
            int index = unmatched.IndexOf(value);
            if (index >= 0) { unmatched.RemoveAt(index); continue; }
            string handle = Text(JsonNode.Parse(value));
            if (handle is null || !allowed.Contains(handle)) return false;
        }
        return unmatched.Count == 0;
    }

    /// <summary>
    /// Depth-first walk that collects a copy of the handle of every object typed as ObjectId,
    /// without descending into those objects. The order of the result does not matter to Links.
    /// </summary>
    private static JsonArray References(JsonNode node, Action cancel)
    {
        JsonArray references = new JsonArray();
        var stack = new Stack<JsonNode>();
        if (node is not null) stack.Push(node);
        while (stack.Count > 0)
        {
            cancel();
            switch (stack.Pop())
            {
                case JsonObject jsonObject when Text(jsonObject["native_type"]) == "ObjectId":
                    references.Add(Copy(jsonObject["handle"]));
                    continue;
                case JsonObject jsonObject:
                    foreach (var item in jsonObject) if (item.Value is not null) stack.Push(item.Value);
                    continue;
                case JsonArray items:
                    foreach (var item in items) if (item is not null) stack.Push(item);
                    continue;
            }
        }
        return references;
    }

    /// <summary>
    /// Walks owner_handle links upward from a record, requiring each owner to point back at its
    /// child. It succeeds only when the record just below root is root's current extension. For
    /// example, X owned by E and E owned by root R succeeds if E lists X and E is the extension. A
    /// loop or a missing record fails.
    /// </summary>
    private static bool OwnedPath(string handle, Dictionary<string, JsonNode> records,
        string root, string extension, Action cancel)
    {
        string child = handle;
        var seen = new HashSet<string>(Ids);
        while (seen.Add(child) && records.TryGetValue(child, out JsonNode item))
        {
            cancel();
            string parent = Text(item["common"]?["owner_handle"]);
            if (Ids.Equals(parent, root)) return Ids.Equals(child, extension);
            if (parent is null || !records.TryGetValue(parent, out JsonNode owner)) return false;
            bool linked = Ids.Equals(Text(owner["common"]?["extension_handle"]), child);
            // When the owner has entries, only they decide the link: exactly one owned entry must
            // name the child, this owner and the child's runtime type, and the extension_handle
            // match is ignored.
            if (owner["entries"] is JsonArray entries)
                linked = entries.Count(entry => Ids.Equals(Text(entry?["handle"]), child)
                    && entry?["owned"]?.GetValue<bool>() == true
                    && Ids.Equals(Text(entry?["owner_handle"]), parent)
                    && Text(entry?["runtime_type"]) == Text(item["common"]?["runtime_type"])) == 1;
            if (!linked) return false;
            child = parent;
        }
        return false;
    }

    /// <summary>
    /// Takes one metadata object before and after, with its root header and owned records. Accepted
    /// differences are rewritten in after to the prior values, and the result is an exact
    /// comparison of what remains.
    /// </summary>
    private static bool Metadata(
        JsonObject before, JsonObject after, string root,
        IReadOnlyDictionary<string, Binding> native, HashSet<string> mapped, Action cancel)
    {
        var prior = before["owned"].AsArray().ToDictionary(item => Handle(item), item => (JsonNode)item, Ids);
        var current = after["owned"].AsArray().ToDictionary(item => Handle(item), item => (JsonNode)item, Ids);
        // Losing any previously owned record fails at once.
        if (prior.Keys.Any(handle => !current.ContainsKey(handle))) return false;
        var added = current.Keys.Except(prior.Keys, Ids).ToHashSet(Ids);
        // New references may point only at handles from current bindings and their owner paths, or
        // at records added in this solve.
        HashSet<string> allowed = mapped.Concat(added).ToHashSet(Ids);
        JsonObject priorRoot = before["root"].AsObject();
        JsonObject currentRoot = after["root"].AsObject();
        // The root header uses whichever extension key name the prior snapshot used.
        string extension = priorRoot.ContainsKey("extension") ? "extension" : "extension_handle";
        string currentExtension = Text(currentRoot[extension]);
        // Every current owned record, old or new, must chain through owner links up to root via
        // the current extension.
        foreach (string handle in current.Keys)
            if (!OwnedPath(handle, current, root, currentExtension, cancel)) return false;        bool Proxy(JsonObject prior, JsonObject actual, string ext)
        {
            // Proxy checks one header: reactor lists may only gain allowed handles, and the
            // extension may only go from absent to a newly added record. Both are then reset to
            // the prior values so the final exact match ignores them.
            if (!Links(prior["reactors"]?.AsArray(), actual["reactors"]?.AsArray(), allowed, cancel)) return false;
            actual["reactors"] = Copy(prior["reactors"]);
            if (!Exact(prior[ext], actual[ext]))
            {
                string handle = Text(actual[ext]);
                if (prior[ext] is not null || handle is null || !added.Contains(handle)) return false;
                actual[ext] = null;
            }
            return Exact(prior, actual);
        }
        if (!Proxy(priorRoot, currentRoot, extension)) return false;
        foreach (var item in prior)
        {
            cancel();
            // Prior keys were checked above, so each one exists in current.
            JsonObject priorItem = item.Value.AsObject(), currentItem = current[item.Key].AsObject();
            if (!Proxy(priorItem["common"].AsObject(), currentItem["common"].AsObject(), "extension_handle")) return false;
            if (priorItem["entries"] is JsonArray prevEntries)
            {
                if (currentItem["entries"] is not JsonArray nextEntries) return false;
                // Every prior entry must still appear in current, in any order. ordered rebuilds
                // them in prior order so that reordering alone does not fail the match.
                JsonArray ordered = new JsonArray();
                var actual = nextEntries.Select(entry => entry).ToList();
                foreach (JsonNode entry in prevEntries)
                {
                    int index = actual.FindIndex(value => Exact(entry, value));
                    if (index < 0) return false;
                    ordered.Add(Copy(actual[index]));
                    actual.RemoveAt(index);
                }
                foreach (JsonNode entry in actual)
                {
                    // Any extra entry must be an owned entry for a record added in this solve,
                    // listing this item as its owner.
                    bool creation = entry["owned"]?.GetValue<bool>() == true
                        && Text(entry["handle"]) is string handle && added.Contains(handle)
                        && Ids.Equals(Text(entry["owner_handle"]), item.Key);
                    if (!creation) return false;
                }
                // Writing back only the matched entries drops the accepted new ones before the
                // exact match.
                currentItem["entries"] = ordered;
            }
            if (!Exact(priorItem["data"], currentItem["data"]))
            {
                // Opaque data may change only on a record directly bound to a matched native id,
                // and only if its embedded ObjectId references still satisfy Links. The rest of
                // the payload is then taken as the prior value.
                if (!priorItem.ContainsKey("data") || !currentItem.ContainsKey("data")
                    || !native.ContainsKey(item.Key)
                    || !Links(References(priorItem["data"], cancel), References(currentItem["data"], cancel), allowed, cancel))
                    return false;
                currentItem["data"] = Copy(priorItem["data"]);
            }
            if (!Exact(priorItem, currentItem)) return false;
        }
        // New records must have no xdata, and their reactors and data references may only target
        // allowed handles. Any entries they list must be owned records present in current.
        foreach (string handle in added)
        {
            cancel();
            JsonNode next = current[handle];
            JsonNode common = next["common"];
            if (common["xdata"] is not null || !Links(new JsonArray(), common["reactors"]?.AsArray(), allowed, cancel)
                || !Links(new JsonArray(), References(next["data"], cancel), allowed, cancel)) return false;
            if (next["entries"] is JsonArray entries && entries.Any(entry =>
                entry?["owned"]?.GetValue<bool>() != true || Text(entry["handle"]) is not string entryHandle
                || !current.ContainsKey(entryHandle))) return false;
        }
        // Owned records have all been checked, so they are replaced wholesale and any remaining
        // difference elsewhere in the metadata fails.
        after["owned"] = Copy(before["owned"]);
        return Exact(before, after);
    }
    internal static Observation Compare(
        ModelSketchConstraintParameterState379.Snapshot before,
        ModelSketchConstraintParameterState379.Snapshot after,
        Action cancel) => Compare(before.Protected, after.Protected,
        before.Part.BodyMetadata, after.Part.BodyMetadata,
        before.StorageBindings, after.StorageBindings, cancel);

    /// <summary>
    /// Returns retained false on any unaccepted difference in resident metadata. Differences
    /// outside resident-scoped subtrees do not affect the result.
    /// </summary>
    internal static Observation Compare(JsonElement beforeDesign, JsonElement afterDesign,
        JsonElement beforeBody, JsonElement afterBody,
        Binding[] beforeBindings, Binding[] afterBindings, Action cancel)
    {
        JsonNode prior = JsonNode.Parse(beforeDesign.GetRawText())!;
        JsonNode actual = JsonNode.Parse(afterDesign.GetRawText())!;
        var old = beforeBindings.Where(item => item.proved && item.raw_handle is not null)
            .ToDictionary(item => item.native_id, Ids);
        var now = afterBindings.Where(item => item.proved && item.raw_handle is not null)
            .ToDictionary(item => item.native_id, Ids);
        // Keeps, keyed by raw handle, the bindings whose handle and document did not change. A
        // handle shared by two native ids is dropped, so neither id can vouch for the record.
        var matched = old.Where(pair => now.TryGetValue(pair.Key, out var next)
                && next.raw_handle == pair.Value.raw_handle
                && next.owner_document_id == pair.Value.owner_document_id)
            .GroupBy(pair => pair.Value.raw_handle, Ids)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single().Value, Ids);
        // Handles that new references may target: every current bound record and each owner on its
        // path.
        HashSet<string> mapped = now.Values.Select(item => item.raw_handle)
            .Concat(now.Values.SelectMany(item => item.owner_path)).ToHashSet(Ids);
        bool changed = false, retained = true;
        void Compare(JsonNode a, JsonNode b, string identity)
        {
            cancel();
            if (a is JsonObject before && b is JsonObject after)
            {
                // The identity is taken from the nearest object with a profile, plain or sketch id
                // and is inherited by nested objects that have none.
                identity = Text(before["profile_id"]) ?? Text(before["id"])
                    ?? Text(before["sketch_id"]) ?? identity;
                if (Text(before["scope"]) == "exact_resident_DWG_owned_metadata")
                {
                    if (Exact(before, after)) return;
                    // A changed resident block must belong to a native id whose storage record
                    // stayed matched. Metadata is then checked with that record's handle as root.
                    if (identity is null || !old.TryGetValue(identity, out Binding binding)
                        || !matched.ContainsKey(binding.raw_handle)
                        || Text(after["scope"]) != Text(before["scope"])
                        || !Metadata(before["metadata"].AsObject(), after["metadata"].AsObject(),
                        binding.raw_handle, matched, mapped, cancel)) { retained = false; return; }
                    JsonObject beforeObservation = before["reactor_observation"].AsObject();
                    JsonObject afterObservation = after["reactor_observation"].AsObject();
                    // Reactor ids may only gain current native ids, and extra drawing reactors
                    // must point at the raw handle of a current native id.
                    var allowedTargets = now.Keys.ToHashSet(Ids);
                    if (!Links(beforeObservation["native_reactor_ids"]?.AsArray(),
                        afterObservation["native_reactor_ids"]?.AsArray(), allowedTargets, cancel))
                    { retained = false; return; }
                    afterObservation["native_reactor_ids"] = Copy(beforeObservation["native_reactor_ids"]);
                    var entries = afterObservation["drawing_reactors"].AsArray().Select(item => item).ToList();
                    foreach (JsonNode row in beforeObservation["drawing_reactors"].AsArray())
                    {
                        int index = entries.FindIndex(item => Exact(row, item));
                        if (index < 0) { retained = false; return; }
                        entries.RemoveAt(index);
                    }
                    if (entries.Any(item => { string target = Text(item["native_target_id"]);
                        return target is null || !now.ContainsKey(target)
                        || !Ids.Equals(Text(item["handle"]), now[target].raw_handle); }))
                    { retained = false; return; }
                    afterObservation["drawing_reactors"] = Copy(beforeObservation["drawing_reactors"]);
                    // After all accepted differences are reset, any other change in the block
                    // fails retention.
                    if (!Exact(before, after)) { retained = false; return; }
                    changed = true;
                    return;
                }
                // Properties missing from the current object and arrays of different length are not
                // descended; losing resident metadata that way fails retention.
                foreach (var item in before)
                    if (after.TryGetPropertyValue(item.Key, out JsonNode value)) Compare(item.Value, value, identity);
                    else if (Resident(item.Value)) retained = false;
            }
            else if (a is JsonArray beforeArray && b is JsonArray afterArray
                && beforeArray.Count == afterArray.Count)
            {
                for (int index = 0; index < beforeArray.Count; index++)
                    Compare(beforeArray[index], afterArray[index], identity);
            }
            else if (Resident(a)) retained = false;
        }
        Compare(prior, actual, null);
        JsonObject priorBody = JsonNode.Parse(beforeBody.GetRawText())!.AsObject();
        JsonObject actualBody = JsonNode.Parse(afterBody.GetRawText())!.AsObject();
        // Body metadata has no bound record, so its owner chains must end at this literal root
        // marker instead of a handle.
        if (!Exact(priorBody, actualBody))
            if (!Metadata(priorBody, actualBody, "$CURRENT_BODY_REPRESENTATION", matched, mapped, cancel))
                retained = false; else changed = true;
        // The three reason codes map to: unaccepted change, accepted change, or no change at all.
        return new Observation(retained, changed,
            retained ? changed
            ? "unverified_direct_selected_native_payload_or_new_proved_owned_storage"
            : "exact_observed_storage" : "prior_user_data_or_foreign_link_or_unproved_native_storage_changed",
            Wire.Element(actual), Wire.Element(actualBody));
    }
}

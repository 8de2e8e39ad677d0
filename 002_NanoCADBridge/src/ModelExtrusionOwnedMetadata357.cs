/*
 * Checks whether a managed extrusion's owned-metadata snapshot changed only by gaining native
 * AssocManager records, and summarizes the handles gained. Snapshots are indexed by handle,
 * ignoring case. RetainedWithSecondaryAllocation applies ordered checks and reports the first
 * failure through its reason string. It accepts a byte-identical snapshot, or, when the verified
 * driver list is non-empty, one whose root fields, prior records and dictionary entry order are
 * unchanged apart from new managers, each listed exactly once in a prior owned dictionary.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

static class ModelExtrusionOwnedMetadata357
{
    internal const string Scope = "all_prior_root_owned_records_owners_typed_values_and_dictionary_entry_order_retained; only_additive_resident_AssocManager_under_prior_owned_dictionary_with_verified_new_secondary_feature_drivers; private_manager_to_driver_mapping_unobserved";
    internal const string Warning = "NATIVE_SECONDARY_MANAGER_ANCHORS_ADDED: Native secondary extrusion drivers and their selected-feature dependencies were verified. New resident AssocManager anchors were observed under an existing owned dictionary; all prior readable owned records, identities, owners and typed values remain checked. The SDK exposes no private manager-to-driver mapping; no per-driver manager ownership or complete private-state preservation is claimed.";

    private static string Handle(JsonElement record) => record.GetProperty("common").GetProperty("handle").GetString()!;
    private static string Type(JsonElement record) => record.GetProperty("common").GetProperty("runtime_type").GetString()!;
    /// <summary>
    /// A repeated handle throws, so one record can never silently hide another.
    /// </summary>
    private static Dictionary<string, JsonElement> Records(JsonElement metadata, Action cancel)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in metadata.GetProperty("owned").EnumerateArray()) {
            cancel();
            if (!result.TryAdd(Handle(item), item)) throw new DomainException("MODEL_STATE_UNAVAILABLE", "A managed owned snapshot repeats a native identity.");
        }
        return result;
    }
    /// <summary>
    /// True only when both are objects with the same number of fields, not counting the excluded
    /// name, and each remaining field of before appears in after with identical raw JSON. With
    /// 'owned' excluded, a change confined to 'owned' still passes.
    /// </summary>
    private static bool Fields(JsonElement before, JsonElement after, string excluded, Action cancel)
    {
        if (before.ValueKind != JsonValueKind.Object || after.ValueKind != JsonValueKind.Object) return false;
        var beforeFields = before.EnumerateObject().Where(field => field.Name != excluded).ToArray();
        var afterFields = after.EnumerateObject().Where(field => field.Name != excluded).ToArray();
        if (beforeFields.Length != afterFields.Length) return false;
        foreach (var field in beforeFields) {
            cancel();
            if (!after.TryGetProperty(field.Name, out var other) || field.Value.GetRawText() != other.GetRawText()) return false;
        }
        return true;
    }
    internal static string[] AddedManagerHandles(JsonElement before, JsonElement after, Action cancel)
    {
        var prior = Records(before, cancel);
        // Sorting case-insensitively keeps the Describe digest independent of record order.
        return Records(after, cancel).Where(pair => !prior.ContainsKey(pair.Key) && Type(pair.Value) == "Teigha.DatabaseServices.AssocManager")
            .Select(pair => pair.Key).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal static ModelExtrusionOwnedMetadataChange357 Describe(JsonElement before, JsonElement after, Action cancel)
    {
        var added = AddedManagerHandles(before, after, cancel);
        // Reports how many managers were added and a SHA-256 of the sorted handle array, not the
        // handles themselves.
        return new(added.Length, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(added, Wire.Json))), false, Scope);
    }
    internal static bool RetainedWithSecondaryAllocation(JsonElement before, JsonElement after,
        string[] verifiedAllocatedDrivers, Action cancel, out string reason)
    {
        reason = "exact_snapshot";
        if (before.GetRawText() == after.GetRawText()) return true;
        if (verifiedAllocatedDrivers.Length == 0) { reason = "owned_metadata_changed_without_verified_secondary_driver_allocation"; return false; }
        if (!Fields(before, after, "owned", cancel)) { reason = "stored_root_metadata_changed"; return false; }
        var prior = Records(before, cancel); var current = Records(after, cancel);
        // Every prior handle must survive, which also lets the later loop index current by each
        // prior key.
        if (prior.Keys.Any(id => !current.ContainsKey(id))) { reason = "prior_owned_identity_removed"; return false; }
        var additions = current.Keys.Except(prior.Keys, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var id in additions) {
            cancel();
            var added = current[id]; var metadata = added.GetProperty("common"); var owner = metadata.GetProperty("owner_handle").GetString();
            // A new record must be an AssocManager owned by a prior DBDictionary, with no
            // extension and only the 'common' and observation properties, whose observation
            // carries the expected adapter, scope and incomplete private-state flag.
            if (Type(added) != "Teigha.DatabaseServices.AssocManager" ||
                owner is null || !prior.TryGetValue(owner, out var ownerSnapshot) ||
                Type(ownerSnapshot) != "Teigha.DatabaseServices.DBDictionary" ||
                // 0.225 rejects an additive anchor when the owner already has an
                // extension, and the minimum manager snapshot has exactly two fields.
                metadata.GetProperty("extension_handle").ValueKind != JsonValueKind.Null || !added.TryGetProperty("assoc_manager_observation", out var observation) || added.EnumerateObject().Count() != 2 ||
                // Absence/presence of manager unknowns remains the native
                // observer's authority; diagnostics intentionally do not guess.
                    observation.GetProperty("adapter").GetString() != "resident_assoc_manager_anchor356" || observation.GetProperty("private_state_complete").ValueKind != JsonValueKind.False ||
                    observation.GetProperty("observation_scope").GetString() != "exact_manager_anchor_and_readable_owned_metadata; actual_MCS_variables_dependencies_and_available_sketch_constraints_checked_separately; private_manager_internals_unobserved") {
                reason = "new_owned_record_is_not_an_observed_manager_under_a_prior_owned_dictionary"; return false;
            }
        }
        var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var owner in prior) {
            cancel(); var next = current[owner.Key];
            // Non-dictionary prior records must stay byte-identical; a dictionary may differ only
            // in its 'entries' list.
            if (Type(owner.Value) != "Teigha.DatabaseServices.DBDictionary") {
                if (owner.Value.GetRawText() != next.GetRawText()) { reason = "prior_owned_record_data_owner_or_identity_changed"; return false; }
                continue;
            }
            if (!Fields(owner.Value, next, "entries", cancel)) { reason = "prior_dictionary_metadata_changed"; return false; }
            var priorEntries = owner.Value.GetProperty("entries").EnumerateArray().ToArray();
            int cursor = 0;
            // New manager entries are skipped, while every other entry must equal the next prior
            // entry in turn. For example, prior [A, B] with new [A, M, B], M being a new manager,
            // passes, but [B, A] fails at the first entry.
            foreach (var entry in next.GetProperty("entries").EnumerateArray()) {
                cancel();
                var id = entry.GetProperty("handle").GetString();
                // An entry without a handle is never treated as new, so it must match a prior
                // entry by position.
                if (id is not null && additions.Contains(id)) {
                    // The entry and the manager's own record must both name this dictionary as
                    // owner. Because the set is shared across dictionaries, a manager listed twice
                    // anywhere fails, and a new entry may not reuse a prior entry's name.
                    if (entry.GetProperty("owned").ValueKind != JsonValueKind.True || entry.GetProperty("owner_handle").GetString() != owner.Key ||
                        entry.GetProperty("runtime_type").GetString() != "Teigha.DatabaseServices.AssocManager" || current[id].GetProperty("common").GetProperty("owner_handle").GetString() != owner.Key || !actual.Add(id) || priorEntries.Any(prior => prior.GetProperty("name").GetString() == entry.GetProperty("name").GetString())) {
                        reason = "new_manager_dictionary_membership_is_not_unique_and_additive"; return false;
                    }
                    continue;
                }
                if (cursor >= priorEntries.Length || priorEntries[cursor++].GetRawText() != entry.GetRawText()) { reason = "prior_dictionary_entry_value_or_order_changed"; return false; }
            }
            // Unconsumed prior entries mean entries were lost from the end of the list.
            if (cursor != priorEntries.Length) { reason = "prior_dictionary_entry_removed"; return false; }
        }
        // Catches a new manager that no prior dictionary lists, even though its owner handle names
        // one.
        if (!actual.SetEquals(additions)) { reason = "a_new_manager_has_no_exact_prior_owned_dictionary_entry"; return false; }
        reason = "verified_secondary_driver_allocation_with_additive_observed_manager_anchors"; return true;
    }
}

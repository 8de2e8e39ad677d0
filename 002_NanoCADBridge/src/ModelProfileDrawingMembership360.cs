/*
 * Compares two ModelSpace membership snapshots around a body replacement, where each snapshot is a
 * JSON array of rows keyed by handle. Retained accepts the change only if the previous body may
 * leave, the current body may appear, and every other departing or arriving row carries a native
 * projection id from the matching removed or added set. Describe reports the same pair of
 * snapshots as a bounded diagnostic object. Both methods call cancel for each row they visit.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCADBridge;

internal static class ModelProfileDrawingMembership360
{
    /// <summary>
    /// Handles match case-insensitively, so handles that differ only in case are duplicates and
    /// make ToDictionary throw.
    /// </summary>
    private static readonly StringComparer Ids = StringComparer.OrdinalIgnoreCase;
    private static string Handle(JsonElement row) => row.GetProperty("handle").GetString()!;
    private static string? Projection(JsonElement row) => row.GetProperty("native_projection_id").GetString();
    /// <summary>
    /// Fingerprints a whole snapshot as uppercase hex SHA-256 of its serialization with the shared
    /// wire options.
    /// </summary>
    private static string Hash(JsonElement value)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, NanoCAD.Contracts.Wire.Json)));


    internal static bool Retained(JsonElement before, JsonElement after, string previousBody, string currentBody, IReadOnlySet<string> removed, IReadOnlySet<string> added, Action cancel, out string reason)
    {
        // This default stays the reason whenever a loop below returns false.
        reason = "unrequested_ModelSpace_membership_delta";
        var b = before.EnumerateArray().ToDictionary(Handle, Ids);
        var a = after.EnumerateArray().ToDictionary(Handle, Ids);
        if (!b.ContainsKey(previousBody) || !a.ContainsKey(currentBody)) { reason = "current_or_prior_body_representation_missing_from_ModelSpace"; return false; }
        if (!Ids.Equals(previousBody, currentBody) && a.ContainsKey(previousBody)) { reason = "prior_body_representation_remains_alongside_replacement"; return false; }
        foreach (var pair in b)
        {
            cancel();
            // Rows that are still present, and the previous body itself, are exempt. A removed row
            // with no projection id fails.
            if (a.ContainsKey(pair.Key) || Ids.Equals(pair.Key, previousBody)) continue;
            var projection = Projection(pair.Value);
            if (projection is null || !removed.Contains(projection)) return false;
        }
        foreach (var pair in a)
        {
            cancel();
            // The current body is the only new row that may lack a requested projection.
            if (b.ContainsKey(pair.Key) || Ids.Equals(pair.Key, currentBody)) continue;
            var projection = Projection(pair.Value);
            if (projection is null || !added.Contains(projection)) return false;
        }
        reason = "exact_ModelSpace_members_except_current_body_and_proved_requested_native_projections"; return true;
    }

    internal static object Describe(JsonElement before, JsonElement after, string previousBody, string currentBody, string reason, Action cancel)
    {
        var b = before.EnumerateArray().ToDictionary(Handle, Ids);
        var a = after.EnumerateArray().ToDictionary(Handle, Ids);
        var removed = new List<JsonElement>(); var added = new List<JsonElement>(); int removedInventoried = 0, addedInventoried = 0;
        // Counting starts at 1536 bytes, which leaves 6656 bytes for samples. A row that
        // serializes to 99 bytes costs 100, so at most 66 such rows fit. A row that does not fit
        // is skipped, but smaller rows after it can still be taken.
        const int SampleBudget = 8 * 1024; int sampleBytes = 1536;
        void remember(List<JsonElement> values, JsonElement row) { int n = JsonSerializer.SerializeToUtf8Bytes(row, NanoCAD.Contracts.Wire.Json).Length + 1; if (sampleBytes + n <= SampleBudget) { values.Add(row.Clone()); sampleBytes += n; } }
        // Rows are sorted by handle so the same snapshots give the same sample. The inventoried
        // counters still count rows left out of the sample.
        foreach (var pair in b.OrderBy(pair => pair.Key, Ids)) { cancel(); if (!a.ContainsKey(pair.Key)) { removedInventoried++; remember(removed, pair.Value); } }
        foreach (var pair in a.OrderBy(pair => pair.Key, Ids)) { cancel(); if (!b.ContainsKey(pair.Key)) { addedInventoried++; remember(added, pair.Value); } }
        object result = new { evidence_source = "completed_ModelSpace_membership; actual_handle_type_owner_and_exact_native_projection_match; not_private_user_data_inventory", reason, previous_body_handle = previousBody, current_body_handle = currentBody, prior_body_absent = !a.ContainsKey(previousBody), before_count = b.Count, after_count = a.Count, before_hash = Hash(before), after_hash = Hash(after), removed_inventoried_count = removedInventoried, added_inventoried_count = addedInventoried, removed, added, removed_omitted_count = removedInventoried - removed.Count, added_omitted_count = addedInventoried - added.Count };
        // If the result exceeds 8192 bytes, the fallback keeps the counts and hashes but drops the
        // sampled rows.
        return JsonSerializer.SerializeToUtf8Bytes(result, NanoCAD.Contracts.Wire.Json).Length <= 8192 ? result
            : new { evidence_source = "completed_ModelSpace_membership", reason, previous_body_handle = previousBody, current_body_handle = currentBody, prior_body_absent = !a.ContainsKey(previousBody), before_count = b.Count, after_count = a.Count, before_hash = Hash(before), after_hash = Hash(after), removed_inventoried_count = removedInventoried, added_inventoried_count = addedInventoried, detail = "Actual serialized membership diagnostics exceed byte budget." };
    }
}

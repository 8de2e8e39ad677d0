/*
 * Compares two managed extrusion extent snapshots and builds a size-bounded report that exposes
 * SHA-256 fingerprints instead of raw drawing values. Describe fingerprints four components and
 * walks only those judged not retained, down to leaf differences named by JSON Pointer paths.
 * Every difference is counted, but one is listed only while the estimated payload stays under
 * 8,192 bytes. If the finished report still overflows, a reduced form without the list is
 * returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

static class ModelExtrusionGuardDiagnostics357
{
    /// <summary>
    /// Ceiling for the serialized report; Describe starts its running total at 2,048 to reserve
    /// room for the fields around the difference list.
    /// </summary>
    private const int DetailsBytes = 8_192;

    /// <summary>
    /// The same serialized JSON always yields the same uppercase hex digest, so equal values can be
    /// matched without being revealed.
    /// </summary>
    private static string Hash(JsonElement value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));

    private static string Segment(string text)
    {
        // JSON Pointer tokens include object keys; opaque 0.225 names must not
        // exhaust the response budget or leak private raw data in diagnostics.
        if (text.Length > 96) return "@key-sha256=" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        // '~' must be escaped before '/', or the '~' inside each new '~1' would be escaped again;
        // for example 'a/b~c' becomes 'a~1b~0c'.
        return text.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    }

    internal static object Describe(
        ModelExtrusionExtentsState351.Snapshot before, ModelExtrusionExtentsState351.Snapshot after,
        bool metadataRetained, string metadataReason, Action cancel)
    {
        var components = new List<Component>();
        var differences = new List<Difference>();
        long changed = 0;
        int bytes = 2048;
        // Records one leaf difference, with a missing side fingerprinted as null; when both sides
        // exist with equal raw text, nothing is counted.
        void Add(string path, JsonElement? left, JsonElement? right)
        {
            cancel();
            if (left.HasValue && right.HasValue && left.Value.GetRawText() == right.Value.GetRawText()) return;
            changed++;
            // A path over 384 characters is replaced by a hash marker, so one deep or long-keyed
            // path cannot use up the budget.
            var item = new Difference(path.Length <= 384 ? path : "/@path-sha256=" +
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))),
                left.HasValue ? Hash(left.Value) : null, right.HasValue ? Hash(right.Value) : null);
            // The extra byte allows for the separating comma. An item that would push the total
            // past 8,192 is counted but not listed, and a later, smaller item can still fit.
            int estimated = JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
            if ((long)bytes + estimated > DetailsBytes) return;
            differences.Add(item);
            bytes += estimated;
        }
        // Recursion continues only while both sides are objects or both are arrays. Objects are
        // matched by key, left keys first and then right-only keys; arrays are matched by index,
        // with any longer tail reported one-sided. Any other pairing is a single leaf difference
        // at the current path.
        void Walk(string path, JsonElement left, JsonElement right)
        {
            cancel();
            if (left.GetRawText() == right.GetRawText()) return;
            if (left.ValueKind == JsonValueKind.Object && right.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in left.EnumerateObject())
                {
                    cancel();
                    if (right.TryGetProperty(item.Name, out var pair)) Walk($"{path}/{Segment(item.Name)}", item.Value, pair);
                    else Add($"{path}/{Segment(item.Name)}", item.Value, null);
                }
                foreach (var item in right.EnumerateObject())
                {
                    cancel();
                    if (!left.TryGetProperty(item.Name, out _)) Add($"{path}/{Segment(item.Name)}", null, item.Value);
                }
                return;
            }
            if (left.ValueKind == JsonValueKind.Array && right.ValueKind == JsonValueKind.Array)
            {
                for (int i = 0; i < Math.Max(left.GetArrayLength(), right.GetArrayLength()); i++)
                {
                    cancel();
                    if (i >= left.GetArrayLength()) Add($"{path}/{i}", null, right[i]);
                    else if (i >= right.GetArrayLength()) Add($"{path}/{i}", left[i], null);
                    else Walk($"{path}/{i}", left[i], right[i]);
                }
                return;
            }
            Add(path, left, right);
        }
        void Compare(string name, JsonElement left, JsonElement right, bool retained, string comparison)
        {
            cancel();
            components.Add(new Component(name, retained, comparison, Hash(left), Hash(right)));
            // Changed components are walked under a path rooted at their name, such as
            // '/body_display'.
            if (!retained) Walk($"/{name}", left, right);
        }
        Compare("body_metadata", before.Metadata, after.Metadata, metadataRetained, "exact_prior_state_with_scoped_additive_secondary_manager_anchors");
        Compare("body_display", before.Display, after.Display, before.Display.GetRawText() == after.Display.GetRawText(), "exact_stored_JSON");
        Compare("retained_sources", before.Sources, after.Sources, ModelExtrusionExtentsState351.Equal(before.Sources, after.Sources, cancel), "existing_structured_snapshot_comparison");
        Compare("terminal_references", before.Terminal, after.Terminal, ModelExtrusionExtentsState351.Equal(before.Terminal, after.Terminal, cancel), "existing_structured_snapshot_comparison");
        var details = new
        {
            scope = "completed_managed_extent_snapshots_only; fingerprints_not_raw_drawing_values; no_private_manager_driver_mapping_claim",
            metadata_change_reason = metadataReason,
            byte_identical_components = components.ToArray(),
            changed_difference_count = changed,
            differences = differences.ToArray(),
            separately_counted_array_count_difference = changed - differences.Count
        };
        // When even the full report overflows, component fingerprints and the total count survive,
        // but the difference list is dropped.
        return JsonSerializer.SerializeToUtf8Bytes(details, Wire.Json).Length > DetailsBytes
            ? new { scope = "completed_managed_extent_snapshots_only", metadata_change_reason = metadataReason, byte_identical_components = components.ToArray(), changed_difference_count = changed, omitted_reason = "Field fingerprints exceed the actual diagnostic byte budget." }
            : details;
    }

    private sealed record Component(string name, bool retained, string comparison, string before_sha256, string after_sha256);
    private sealed record Difference(string path, string? before_sha256, string? after_sha256);
}

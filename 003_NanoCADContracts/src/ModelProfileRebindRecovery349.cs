/*
 * Validates a JSON request to rebind a native model extrusion to another profile and turns it into
 * a ModelProfileRebindSpec349. Parse accepts one listed field set, once each, with a fixed
 * operation name. It reads braced GUIDs and normalizes them to upper case. It requires either a
 * different existing profile_id or interior points for replacement regions, and checks the profile
 * token. Batch then keeps the rebind out of multi-edit batches, and the records carry its reported
 * change and output.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// One applied rebind: the body and feature touched, the old and new profile and sketch identities,
/// and counts and a hash describing the downstream history.
/// </summary>
public sealed record ModelProfileRebindChange349(
    int operation_index,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string feature_id,
    string previous_profile_id,
    string profile_id,
    string parent_sketch_id,
    string profile_token,
    string mc_document_id,
    string last_item_id,
    bool source_representation_replaced,
    string[] retained_driver_ids,
    int retained_downstream_count,
    int downstream_history_count,
    string downstream_history_sha256,
    ModelProfileDisposition349 previous_profile,
    bool profile_selection_created = false);

public sealed record ModelProfileRebindOutput349(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    ModelProfileRebindChange349[] model_profile_rebinds);

public static class ModelProfileRebindValidation349
{
    /// <summary>
    /// Every validation failure uses the INVALID_ARGUMENT code, with the failing JSON path such as
    /// "edit.profile_id" attached as details.
    /// </summary>
    static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", message, false, new { path });

    static string Text(JsonElement item, string key, string path)
    {
        // A missing key and a non-string value get the same error.
        if (!item.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
            throw Invalid($"{path}.{key}", "Read the exact current native identity or profile token.");
        try
        {
            return value.GetString()!;
        }
        catch (InvalidOperationException)
        {
            // GetString can throw InvalidOperationException, which is turned into a path-tagged
            // domain error.
            throw Invalid($"{path}.{key}", "Expected valid Unicode.");
        }
    }

    static string Id(JsonElement item, string key, string path)
    {
        string value = Text(item, key, path);
        // Only the braced "B" form parses, and the all-zero GUID is rejected. Upper-casing makes
        // "{ab…}" and "{AB…}" compare equal in the checks below.
        return Guid.TryParseExact(value, "B", out var id) && id != Guid.Empty
            ? id.ToString("B").ToUpperInvariant()
            : throw Invalid($"{path}.{key}", "Read a current nonempty native ID.");
    }

    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        // Exactly one handle is required.
        if (item.ValueKind != JsonValueKind.Object || handles.Length != 1)
            throw Invalid(path, "Select one retained native part.");
        string[] allowed = ["operation", "handles", "feature_id",
            "expected_current_profile_id", "expected_last_item_id",
            "profile_id", "expected_sketch_id", "expected_profile_token",
            "replacement_regions"];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The HashSet catches a property name that appears twice in the same JSON object.
        foreach (var property in item.EnumerateObject())
            if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
                throw Invalid($"{path}.{property.Name}", "Unknown or duplicate field.");
        if (Text(item, "operation", path) != "set_model_extrusion_profile")
            throw Invalid($"{path}.operation", "Use set_model_extrusion_profile.");

        string expected = Id(item, "expected_current_profile_id", path);
        bool hasRegions = item.TryGetProperty("replacement_regions", out var regions);
        // Rejects both fields present and both absent.
        if (hasRegions == item.TryGetProperty("profile_id", out _))
            throw Invalid(path, "Choose exactly one existing profile_id or replacement_regions on the current acquired sketch.");
        // With regions the profile ID stays the current one; the regions redefine it on the same
        // sketch.
        string target = hasRegions ? expected : Id(item, "profile_id", path);
        // This compares normalized IDs, so a case-only difference still counts as the same
        // profile.
        if (!hasRegions && expected == target)
            throw Invalid($"{path}.profile_id", "Select a different replacement profile.");
        Point3[] selected = null;
        if (hasRegions)
        {
            if (regions.ValueKind != JsonValueKind.Array || regions.GetArrayLength() == 0)
                throw Invalid($"{path}.replacement_regions", "Select each desired bounded region by one interior WCS [x,y,z] point.");
            var values = new List<Point3>();
            foreach (var value in regions.EnumerateArray())
            {
                if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                    throw Invalid($"{path}.replacement_regions", "Use WCS [x,y,z] points.");
                double[] coordinates = new double[3];
                // Each coordinate must be a JSON number that fits a finite double with magnitude
                // at most 1,000,000. For example, 1e7 is rejected.
                for (int i = 0; i < 3; i++)
                    if (value[i].ValueKind != JsonValueKind.Number ||
                        !value[i].TryGetDouble(out coordinates[i]) ||
                        !double.IsFinite(coordinates[i]) ||
                        Math.Abs(coordinates[i]) > 1_000_000)
                        throw Invalid($"{path}.replacement_regions", "Use finite drawing millimeters within ±1e6.");
                var point = new Point3(coordinates[0], coordinates[1], coordinates[2]);
                // A repeated point would select the same region twice, which the error message
                // says toggles it off.
                if (values.Contains(point))
                    throw Invalid($"{path}.replacement_regions", "Select each bounded region once; duplicate region points would toggle it off.");
                values.Add(point);
            }
            selected = values.ToArray();
        }
        string token = Text(item, "expected_profile_token", path);
        // The token must be exactly 64 hex digits of either case, and it is stored upper-cased.
        if (token.Length != 64 || !token.All(Uri.IsHexDigit))
            throw Invalid($"{path}.expected_profile_token", "Read the current exact profile_ids token, or use its fresh creation result.");
        // selected stays null when an existing profile_id was chosen.
        return new ModelProfileRebindSpec349(handles, Id(item, "feature_id", path), expected,
            Id(item, "expected_last_item_id", path), target, Id(item, "expected_sketch_id", path),
            token.ToUpperInvariant(), selected);
    }

    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A rebind in a batch of any other size fails. Batches without one, including empty
        // batches, pass.
        if (edits.Any(edit => edit is ModelProfileRebindSpec349) && edits.Count != 1)
            throw new DomainException("INVALID_OPERATION_ORDER", "Native extrusion profile rebind must be the sole operation.");
    }
}

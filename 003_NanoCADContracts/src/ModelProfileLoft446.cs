/*
 * Validates a JSON loft request built from retained sketch profiles and turns it into an EditSpec,
 * or throws an INVALID_ARGUMENT DomainException whose only detail is the JSON path of the field
 * that failed. Parse checks the top-level object against a fixed field list. It then reads the
 * operation name, the expected last item ID, the join/cut mode, an optional name, and an ordered
 * array of at least two profile selections. Last it reads either a center path handle or guide
 * rails, never both. The small helpers each validate one element and extend the path, producing
 * paths such as "root.profiles[1].profile_id".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>A retained persistent profile identity plus the contractual invalidation fence.</summary>
public sealed record ModelProfileConsumed446(
    string profile_id,
    string sketch_id,
    string profile_token,
    string sketch_token,
    ModelProfileOwnership348 ownership);

/// <summary>
/// Structural boundary for the loft adapter.
/// </summary>
public static class ModelProfileLoftValidation446
{
    /// <summary>
    /// Every rejection in this class is built here, with INVALID_ARGUMENT as the code and the
    /// failing JSON path as the single detail entry.
    /// </summary>
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", message, false, new[] { path });

    /// <summary>
    /// Rejects a missing key, a non-string value, and whitespace-only text such as "  ". The
    /// accepted string is returned untrimmed.
    /// </summary>
    private static string Text(JsonElement item, string key, string path)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw Invalid($"{path}.{key}", "Expected a nonempty string.");
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Only the braced "B" GUID form is accepted, and the empty GUID is refused. The result is
    /// re-emitted braced and upper-case, so IDs that differ only in letter case become equal
    /// strings for later comparison.
    /// </summary>
    private static string Id(JsonElement item, string key, string path)
    {
        if (!Guid.TryParseExact(Text(item, key, path), "B", out var id) || id == Guid.Empty)
            throw Invalid($"{path}.{key}", "Read an exact current native ID.");

        return id.ToString("B").ToUpperInvariant();
    }

    /// <summary>
    /// Only checks that no name is outside the allowed list or repeated. Duplicate keys survive in
    /// a JsonElement, so they are caught here. Presence of required fields is left to the
    /// individual readers, and names are compared case-sensitively.
    /// </summary>
    private static void Fields(JsonElement item, string path, params string[] allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in item.EnumerateObject())
            if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
                throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
    }

    /// <summary>
    /// The handle is normalized first and then compared by exact string equality with the body
    /// handle exactly as the caller passed it.
    /// </summary>
    private static string Handle(JsonElement item, string path, string body)
    {
        if (item.ValueKind != JsonValueKind.String)
            throw Invalid(path, "Expected a committed native curve handle.");

        var handle = Validation.NormalizeHandle(item.GetString());
        if (handle == body) throw Invalid(path, "A path curve must be separate from the selected body.");
        return handle;
    }

    /// <summary>Parse a complete native transaction without guessing target-part semantics.</summary>
    public static EditSpec Parse(JsonElement item, string path, string[] targets)
    {
        // Exactly one target is required, because targets[0] is the body that path and guide
        // curves must differ from.
        if (item.ValueKind != JsonValueKind.Object || targets.Length != 1)
            throw Invalid(path, "Select one existing native part.");

        Fields(item, path, "operation", "handles", "expected_last_item_id", "profiles",
            "part_operation", "name", "path_handle", "guide_handles");
        if (Text(item, "operation", path) != "add_model_loft_from_profiles")
            throw Invalid(path + ".operation", "Use the retained-profile loft operation.");

        var expected = Id(item, "expected_last_item_id", path);
        var part = Text(item, "part_operation", path);
        if (part is not ("join" or "cut")) throw Invalid(path + ".part_operation", "Use join or cut.");
        // An absent name falls back to the default, but a name that is present must still be a
        // nonempty string.
        var name = item.TryGetProperty("name", out _) ? Text(item, "name", path) : "Retained profile loft";
        if (name.Length > 64 || name.Any(char.IsControl))
            throw Invalid(path + ".name", "Use a name of at most64 characters without control characters.");

        if (!item.TryGetProperty("profiles", out var profilesValue)
            || profilesValue.ValueKind != JsonValueKind.Array || profilesValue.GetArrayLength() < 2)
        {
            throw Invalid(path + ".profiles", "Supply at least two ordered existing profile selections.");
        }

        var profiles = new List<ModelProfileSelection446>();
        // The case-insensitive comparer is redundant after Id upper-cases, but either way the same
        // profile listed twice in any letter case is rejected.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var profileValue in profilesValue.EnumerateArray())
        {
            var profilePath = $"{path}.profiles[{index++}]";
            if (profileValue.ValueKind != JsonValueKind.Object) throw Invalid(profilePath, "Expected a native profile selection.");
            Fields(profileValue, profilePath, "profile_id", "expected_sketch_id", "expected_profile_token");
            var profile = Id(profileValue, "profile_id", profilePath);
            var sketch = Id(profileValue, "expected_sketch_id", profilePath);
            var token = Text(profileValue, "expected_profile_token", profilePath);
            if (!ids.Add(profile)) throw Invalid(profilePath + ".profile_id", "Select each actual profile once, in intended loft order.");
            // A token must be exactly 64 hex digits: 64 characters pass, while 63 or a non-hex "g"
            // fail. It is stored upper-case.
            if (token.Length != 64 || !token.All(Uri.IsHexDigit))
                throw Invalid(profilePath + ".expected_profile_token", "Read the current exact profile token.");
            profiles.Add(new ModelProfileSelection446(profile, sketch, token.ToUpperInvariant()));
        }

        string? path2 = null;
        // A missing path_handle and an explicit JSON null both mean no center path.
        if (item.TryGetProperty("path_handle", out var path2Value) && path2Value.ValueKind != JsonValueKind.Null)
            path2 = Handle(path2Value, path + ".path_handle", targets[0]);

        var guides = new List<string[]>();
        // An empty guide_handles array is accepted and yields zero rails. A repeated curve is only
        // rejected within one rail, not across rails.
        if (item.TryGetProperty("guide_handles", out var guidesValue))
        {
            if (guidesValue.ValueKind != JsonValueKind.Array)
                throw Invalid(path + ".guide_handles", "Expected ordered native guide chains.");
            foreach (var rail in guidesValue.EnumerateArray())
            {
                if (rail.ValueKind != JsonValueKind.Array || rail.GetArrayLength() == 0)
                    throw Invalid(path + ".guide_handles", "Each rail must contain one or more ordered native curve handles.");

                var values = rail.EnumerateArray().Select(v => Handle(v, path + ".guide_handles", targets[0])).ToArray();
                if (values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
                    throw Invalid(path + ".guide_handles", "A rail cannot repeat the same curve identity.");
                guides.Add(values);
            }
        }

        // Because an empty rail array counts as no guides, a path_handle with "guide_handles": []
        // still passes.
        if (path2 is not null && guides.Count > 0)
            throw Invalid(path, "Choose a center path or guide rails, not both.");

        return new ModelProfileLoft446(targets, expected, profiles.ToArray(), part, name, path2, guides.ToArray());
    }
}

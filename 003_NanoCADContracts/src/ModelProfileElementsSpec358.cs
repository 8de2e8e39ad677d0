/*
 * Validates a JSON request that removes elements from, or adds source projections to, one model
 * profile, and builds a ModelProfileElementsSpec358 from it. Parse checks the field set, operation
 * name and token, then reads optional removals, added sources and region points, and last the
 * required profile, sketch and last-item IDs. Id and Ids normalize braced GUIDs to uppercase.
 * Batch needs the whole edit list, because this edit may only run alone.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelProfileElementsOutput358(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    ModelProfileElementsChange358[] model_profile_elements);

public static class ModelProfileElementsValidation358
{
    /// <summary>
    /// Every failure here carries the INVALID_ARGUMENT code plus the JSON path of the bad value.
    /// </summary>
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });

    private static string Text(JsonElement value, string key, string path)
    {
        if (!value.TryGetProperty(key, out var item) || item.ValueKind != JsonValueKind.String) throw Invalid(path + "." + key, "Expected a string.");
        return item.GetString()!;
    }

    private static string Id(string value, string path)
    {
        // Only the braced "B" form parses and Guid.Empty is refused; uppercasing makes IDs that
        // differ only in letter case compare equal downstream.
        if (!Guid.TryParseExact(value, "B", out var guid) || guid == Guid.Empty) throw Invalid(path, "Use a current exact nonempty native ID.");
        return guid.ToString("B").ToUpperInvariant();
    }

    public static string[] Ids(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0) throw Invalid(path, "Choose exact native IDs.");
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in value.EnumerateArray())
            if (item.ValueKind != JsonValueKind.String || !unique.Add(Id(item.GetString()!, path))) throw Invalid(path, "IDs must be unique native braced GUIDs.");
        return unique.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        // Exactly one target handle is required, and added sources must not include it.
        if (handles.Length != 1) throw Invalid(path, "Select one current existing native part.");
        string[] keys = ["operation", "handles", "profile_id", "expected_sketch_id", "expected_element_token", "expected_last_item_id", "remove_element_ids", "add_source_handles", "region_points"];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Names match the allowed list case-sensitively, and a name that appears twice is
        // rejected.
        foreach (var property in item.EnumerateObject()) if (!keys.Contains(property.Name) || !seen.Add(property.Name)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
        if (Text(item, "operation", path) != "edit_model_profile_elements") throw Invalid(path, "Use edit_model_profile_elements.");
        string token = Text(item, "expected_element_token", path);
        // The token must be exactly 64 hex digits in either case; it is uppercased when the spec
        // is built.
        if (token.Length != 64 || !token.All(Uri.IsHexDigit)) throw Invalid(path, "Read exact profile_element_ids metadata and its fresh element_token.");

        string[] remove = item.TryGetProperty("remove_element_ids", out var removeElement) ? Ids(removeElement, path + ".remove_element_ids") : [];
        var add = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (item.TryGetProperty("add_source_handles", out var addElement))
        {
            if (addElement.ValueKind != JsonValueKind.Array) throw Invalid(path + ".add_source_handles", "Expected committed source handles.");
            // A non-string entry, a handle repeated after normalization, or a set that then
            // contains the target handle each fail.
            foreach (var source in addElement.EnumerateArray())
                if (source.ValueKind != JsonValueKind.String || !add.Add(Validation.NormalizeHandle(source.GetString())) || add.Contains(handles[0])) throw Invalid(path + ".add_source_handles", "Use distinct committed drawing sources separate from the body.");
        }
        // Each list is optional, but at least one must be nonempty.
        if (remove.Length == 0 && add.Count == 0) throw Invalid(path, "Remove exact elements and/or add committed source projections.");

        var points = new List<Point3>();
        if (item.TryGetProperty("region_points", out var pointElement))
        {
            if (pointElement.ValueKind != JsonValueKind.Array || pointElement.GetArrayLength() == 0) throw Invalid(path + ".region_points", "Use distinct interior WCS points for remaining Circle cells.");
            foreach (var point in pointElement.EnumerateArray())
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3) throw Invalid(path + ".region_points", "Use WCS [x,y,z].");
                var coordinates = new double[3];
                for (var index = 0; index < 3; index++)
                {
                    // Each coordinate must be a finite number with magnitude at most 1e6, so
                    // 1000000 passes and 1000000.5 fails.
                    if (point[index].ValueKind != JsonValueKind.Number || !point[index].TryGetDouble(out coordinates[index]) || !double.IsFinite(coordinates[index]) || Math.Abs(coordinates[index]) > 1_000_000) throw Invalid(path + ".region_points", "Use finite drawing millimeters within±1e6.");
                }
                points.Add(new Point3(coordinates[0], coordinates[1], coordinates[2]));
            }
        }

        // The required IDs are read only here, so a missing profile_id is reported after any list
        // error; absent region_points give an empty array.
        return new ModelProfileElementsSpec358(handles, Id(Text(item, "profile_id", path), path), Id(Text(item, "expected_sketch_id", path), path), token.ToUpperInvariant(), Id(Text(item, "expected_last_item_id", path), path), remove, add.ToArray(), points.ToArray());
    }

    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A batch holding this edit passes only when it holds nothing else.
        if (edits.Any(edit => edit is ModelProfileElementsSpec358) && edits.Count != 1) throw new DomainException("INVALID_OPERATION_ORDER", "A native profile element lifecycle edit must be the sole operation.", false);
    }
}

/*
 * Parses one JSON group edit into a DrawingGroupEdit431 and checks that a batch of such edits can
 * run together, with DrawingGroupResult431 as the serialized outcome. Parse reads the operation
 * name first, then the shared fields. Per-operation rules decide which fields are required or
 * forbidden, and handles are normalized and de-duplicated on the way. Batch runs over already
 * parsed edits: group edits must make up a batch on their own, and each existing group handle and
 * each name may appear only once.
 */
using System.Text.Json;
using System.Linq;

namespace NanoCAD.Contracts;

/// <summary>
/// Each property carries an explicit JSON name equal to its parameter name, so the wire keys stay
/// snake_case.
/// </summary>
public sealed record DrawingGroupResult431(
    [property: System.Text.Json.Serialization.JsonPropertyName("operation_id")] string operation_id,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string status,
    [property: System.Text.Json.Serialization.JsonPropertyName("replayed")] bool replayed,
    [property: System.Text.Json.Serialization.JsonPropertyName("changes")] StructureChange[] changes,
    [property: System.Text.Json.Serialization.JsonPropertyName("undo_history")] string undo_history,
    [property: System.Text.Json.Serialization.JsonPropertyName("group_changes")] DrawingGroupChange431[] group_changes);

public static class DrawingGroups431 {
    /// <summary>
    /// The operation is checked before the shape check, so an unknown operation fails with its own
    /// message. The key list passed to Shape is the union of fields for all three operations; the
    /// branches below narrow it per operation.
    /// </summary>
    public static DrawingGroupEdit431 Parse(JsonElement input, string path) {
        string operation = StructureWriteValidation.Text(input, "operation", path, 48);
        if (operation is not "create_group" and not "set_group" and not "dissolve_group")
            throw StructureWriteValidation.Invalid(path, "Unknown group operation.", "INVALID_ARGUMENT");
        StructureWriteValidation.Shape(input, path, [
            "operation", "name", "handle", "expected_name", "expected_group_token",
            "handles", "add_handles", "remove_handles", "description", "selectable"]);
        string name = Text("name", 255);
        // A handle is normalized only when the key is present; an absent key stays null.
        string handle = Text("handle", 16) is { } raw ? Validation.NormalizeHandle(raw) : null;
        string expectedName = Text("expected_name", 255);
        string expectedToken = Text("expected_group_token", 64);
        // Description is the only text field read with the empty flag set to true.
        string description = Text("description", 4096, true);
        // Null means the request did not mention selectable, so a set_group can tell "leave
        // unchanged" apart from false.
        bool? selectable = null;
        if (input.TryGetProperty("selectable", out JsonElement selectableValue)) {
            if (selectableValue.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw StructureWriteValidation.Invalid(path + ".selectable", "Use a boolean.", "INVALID_ARGUMENT");
            selectable = selectableValue.GetBoolean();
        }
        var handles = Handles("handles");
        var add = Handles("add_handles");
        var remove = Handles("remove_handles");
        if (name != null && !BlockWriteValidation.OrdinaryName(name))
            throw StructureWriteValidation.Invalid(path + ".name", "Use an ordinary local group name.", "INVALID_ARGUMENT");
        // Key presence is tested as well as array length, so even an empty add_handles or
        // remove_handles rejects a create.
        if (operation == "create_group") {
            if (name == null || handles.Length == 0 || handle != null || expectedName != null || expectedToken != null ||
                add.Length != 0 || remove.Length != 0 || input.TryGetProperty("add_handles", out _) ||
                input.TryGetProperty("remove_handles", out _))
                throw StructureWriteValidation.Invalid(path, "Create a named group from a nonempty explicit handles selection; do not supply an existing group identity.", "INVALID_ARGUMENT");
            // Creation is expressed as adding the requested handles as members, so the record
            // carries them in the add list.
            add = handles;
        } else {
            if (handle == null || expectedName == null || expectedToken == null || expectedToken.Length != 64 ||
                !expectedToken.All(Uri.IsHexDigit) || input.TryGetProperty("handles", out _))
                throw StructureWriteValidation.Invalid(path, "Read groups and provide the actual handle, exact expected_name and fresh expected_group_token.", "INVALID_ARGUMENT");
            // Dissolve accepts only identity fields; membership keys are refused even when empty.
            if (operation == "dissolve_group" && (name != null || description != null || selectable != null ||
                input.TryGetProperty("add_handles", out _) || input.TryGetProperty("remove_handles", out _)))
                throw StructureWriteValidation.Invalid(path, "Dissolve only the native group; its member entities are retained.", "INVALID_ARGUMENT");
            // An empty add_handles or remove_handles array counts as no change here.
            if (operation == "set_group" && name == null && description == null && selectable == null &&
                add.Length == 0 && remove.Length == 0)
                throw StructureWriteValidation.Invalid(path, "Select a membership, name, description or selection change.", "INVALID_ARGUMENT");
        }
        // The comparison ignores case, matching the normalization in Handles. For create_group,
        // remove is always empty, so this never fires.
        if (add.Intersect(remove, StringComparer.OrdinalIgnoreCase).Any())
            throw StructureWriteValidation.Invalid(path, "An entity cannot be added and removed by the same change.", "INVALID_ARGUMENT");
        return new DrawingGroupEdit431(operation, name, handle, expectedName, expectedToken?.ToUpperInvariant(),
            add, remove, description, selectable);

        // An absent key yields null. A present key is validated and length-limited by
        // StructureWriteValidation.Text.
        string Text(string key, int max = 255, bool empty = false) =>
            input.TryGetProperty(key, out _) ? StructureWriteValidation.Text(input, key, path, max, empty) : null;
        // An absent key returns an empty array. Non-array values and non-string items are
        // rejected. Duplicates are found after normalization and ignore case, so ["1a","1A"]
        // fails.
        string[] Handles(string key) {
            if (!input.TryGetProperty(key, out JsonElement value)) return [];
            if (value.ValueKind != JsonValueKind.Array)
                throw StructureWriteValidation.Invalid(path + "." + key, "Use actual native entity handles.", "INVALID_ARGUMENT");
            List<string> handles = [];
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (var item in value.EnumerateArray()) {
                if (item.ValueKind != JsonValueKind.String)
                    throw StructureWriteValidation.Invalid(path + "." + key, "Use actual native entity handles.", "INVALID_ARGUMENT");
                string normalized = Validation.NormalizeHandle(item.GetString());
                if (!seen.Add(normalized))
                    throw StructureWriteValidation.Invalid(path + "." + key, "Select each entity once.", "INVALID_ARGUMENT");
                handles.Add(normalized);
            }
            return handles.ToArray();
        }
    }

    /// <summary>
    /// Returns at once when the batch holds no group edits, so ordinary structural batches pass
    /// through untouched.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> operations) {
        if (!operations.Any(o => o is DrawingGroupEdit431)) return;
        if (operations.Any(o => o is not DrawingGroupEdit431))
            throw StructureWriteValidation.Invalid("operations", "Group membership operations use a separate structural batch.", "INVALID_OPERATION_ORDER");
        var edits = operations.Cast<DrawingGroupEdit431>().ToArray();
        // Both checks ignore case. For example, a set_group on "2F" and a dissolve on "2f" clash,
        // and so do two edits naming "Doors" and "doors".
        if (edits.Where(e => e.Handle != null).GroupBy(e => e.Handle, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1) ||
            edits.Where(e => e.Name != null).GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw StructureWriteValidation.Invalid("operations", "Change each existing group and each destination name once in a batch.", "INVALID_ARGUMENT");
    }
}

/*
 * Validates requests that rename a retained table or MLeader style or make one current, turning a
 * JSON operation object into a NativeStyleLifecycle352 edit. Parse checks the operation name and
 * passes Shape the field list for that kind. It then reads the handle, expected name and token,
 * and finally either a new name or the expected current handle. Current, Table and RecordKind
 * classify a parsed edit by its operation string. Batch keeps such an edit alone in its request.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Exactly one retained table/MLeader style; current follows its residency.</summary>
public sealed record NativeStyleLifecycleRead352(
    bool candidate,
    string[] operations,
    string style_token,
    string current_style_handle,
    string scope,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? unavailable_reason = null);
public static class NativeStyleLifecycleValidation352
{
    public static readonly string[] Operations = ["rename_table_style", "rename_mleader_style", "set_current_table_style", "set_current_mleader_style"];
    public static bool Handles(string operation) => Operations.Contains(operation, StringComparer.Ordinal);
    public static bool Current(NativeStyleLifecycle352 edit) => edit.Operation.StartsWith("set_current_", StringComparison.Ordinal);
    /// <summary>
    /// All four operations end in either "table_style" or "mleader_style", so this suffix test
    /// splits them into exactly two kinds.
    /// </summary>
    public static bool Table(NativeStyleLifecycle352 edit) => edit.Operation.EndsWith("table_style", StringComparison.Ordinal);
    public static string RecordKind(NativeStyleLifecycle352 edit) => Table(edit) ? "table_style" : "mleader_style";
    public static NativeStyleLifecycle352 Parse(JsonElement input, string path)
    {
        var operation = StructureWriteValidation.Text(input, "operation", path, 32);
        if (!Handles(operation)) throw StructureWriteValidation.Invalid(path, "Unknown native style lifecycle operation.");
        // The prefix chooses between the two field sets below: set_current_ requests need
        // expected_current_handle, and renames need name instead.
        var current = operation.StartsWith("set_current_", StringComparison.Ordinal);
        StructureWriteValidation.Shape(input, path, current
            ? ["operation", "handle", "expected_name", "style_token", "expected_current_handle"]
            : ["operation", "handle", "expected_name", "style_token", "name"]);
        var owner = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "handle", path, 16));
        var expected = StructureWriteValidation.Text(input, "expected_name", path, 255);
        if (!BlockWriteValidation.OrdinaryName(expected)) throw StructureWriteValidation.Invalid(path + ".expected_name", "Use an ordinary local unqualified style name.");
        var token = StructureWriteValidation.Text(input, "style_token", path, 64);
        // Text allows up to 64 characters, so this check requires exactly 64, and only uppercase
        // hex; a lowercase digest is rejected.
        if (token.Length != 64 || token.Any(ch => !"0123456789ABCDEF".Contains(ch))) throw StructureWriteValidation.Invalid(path + ".style_token", "Use the fresh lifecycle.style_token for the observed native identity/settings from get_structure.");
        string? name = null;
        string? currentHandle = null;
        if (current) currentHandle = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "expected_current_handle", path, 16));
        else
        {
            name = StructureWriteValidation.Text(input, "name", path, 255);
            // The comparison ignores case, so renaming "Standard" to "STANDARD" counts as the same
            // name and is rejected.
            if (!BlockWriteValidation.OrdinaryName(name) || string.Equals(name, expected, StringComparison.OrdinalIgnoreCase)) throw StructureWriteValidation.Invalid(path + ".name", "Choose a distinct unused ordinary native style name.");
        }
        return new NativeStyleLifecycle352(operation, owner, expected, token, name, currentHandle);
    }
    public static void Batch(IReadOnlyCollection<StructureEdit> edits)
    {
        // A lone lifecycle edit passes, but two lifecycle edits, or one alongside any other edit,
        // fail with INVALID_OPERATION_ORDER.
        if (edits.Any(edit => edit is NativeStyleLifecycle352) && edits.Count != 1)
            throw StructureWriteValidation.Invalid("operations", "Rename or select one retained native style per request, with fresh name/token/current identity.", "INVALID_OPERATION_ORDER");
    }
}

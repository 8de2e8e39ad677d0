/*
 * Declares the request and result records for deleting sketch constraints and turns one JSON edit
 * item into a ModelSketchConstraintRemoval430. Parse checks the handle count, the allowed fields,
 * the binding token and the constraint IDs, and normalizes each ID and the token to uppercase.
 * Batch then rejects any batch that mixes this edit with other edits.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelSketchConstraintRemoval430(string[] Targets, string SketchId, string ExpectedBindingToken, string[] ConstraintIds) : EditSpec("delete_sketch_constraints", Targets);
/// <summary>
/// Serialization leaves mobility_after out entirely when it is null, instead of writing a null
/// value.
/// </summary>
public sealed record ModelSketchConstraintDeletion430(string sketch_id, string[] deleted_constraint_ids, string[] retired_control_variable_ids, string[] retained_control_variable_ids, bool native_rebuild_accepted, bool model_healthy, string[] unresolved_history_ids, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] SketchMobilityReport? mobility_after = null);
public sealed record ModelSketchConstraintRemovalOutput430(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history, ModelSketchConstraintDeletion430[] sketch_constraint_deletions);

public static class ModelSketchConstraintRemovalValidation430
{
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, path);
    private static string Id(JsonElement value, string path)
    {
        // Only a string in braced "B" form parses. Uppercasing the result makes lowercase and
        // uppercase spellings of the same ID compare equal in later checks.
        if (value.ValueKind != JsonValueKind.String || !Guid.TryParseExact(value.GetString(), "B", out Guid g) || g == Guid.Empty)
            throw Invalid(path, "Read a current nonempty native braced GUID.");
        return g.ToString("B").ToUpperInvariant();
    }
    public static EditSpec Parse(System.Text.Json.JsonElement item, string path, string[] handles)
    {
        JsonElement Required(string name) => item.TryGetProperty(name, out JsonElement p) ? p : throw Invalid(path + "." + name, "Missing required field.");
        if (handles.Length != 1) throw Invalid(path, "Select one native part containing the sketch.");
        string[] fields = ["operation", "handles", "sketch_id", "expected_binding_token", "constraint_ids"];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // EnumerateObject yields repeated property names, so the seen set catches a field given
        // twice as well as any name outside the list.
        foreach (JsonProperty property in item.EnumerateObject())
            if (!fields.Contains(property.Name) || !seen.Add(property.Name)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
        JsonElement token = Required("expected_binding_token");
        // The token must be exactly 64 hex digits in either case. It is stored uppercased, so case
        // differences in the input do not matter downstream.
        if (token.ValueKind != JsonValueKind.String || token.GetString() is not { Length: 64 } hash || hash.Any(c => !Uri.IsHexDigit(c))) throw Invalid(path + ".expected_binding_token", "Read the fresh selected sketch native_inputs.binding_token.");
        JsonElement ids = Required("constraint_ids");
        if (ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() == 0) throw Invalid(path + ".constraint_ids", "Select actual current relation IDs from inspect_sketch_constraints or the sketch relation observation.");
        var constraintIds = new List<string>(); var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Input order is kept. Two spellings of one ID, such as lower and upper case, normalize to
        // the same value and fail as duplicates.
        foreach (JsonElement value in ids.EnumerateArray()) { string id = Id(value, path + ".constraint_ids"); if (!found.Add(id)) throw Invalid(path + ".constraint_ids", "Constraint IDs must be distinct."); constraintIds.Add(id); }
        // sketch_id is checked last, so any field, token or constraint ID error is reported before
        // a sketch ID error.
        return new ModelSketchConstraintRemoval430(handles, Id(Required("sketch_id"), path + ".sketch_id"), token.GetString()!.ToUpperInvariant(), constraintIds.ToArray());
    }
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A removal must be the only edit in its batch. Any other edit alongside it, even another
        // removal, fails with INVALID_OPERATION_ORDER.
        if (edits.Any(edit => edit is ModelSketchConstraintRemoval430) && edits.Count != 1)
            throw new DomainException("INVALID_OPERATION_ORDER", "Delete selected relations together as one sketch operation; perform dependent edits after its actual result.");
    }
}

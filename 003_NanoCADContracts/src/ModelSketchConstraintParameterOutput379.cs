/*
 * Declares the result records for an edit to a sketch constraint parameter, and checks the JSON
 * request for that edit. Parse checks one request item and turns its IDs into uppercase braced
 * GUIDs. It then builds a ModelSketchConstraintParameterSpec379 from them. Batch then rejects any
 * edit list in which that spec appears next to other edits. Ids reads a nonempty array of distinct
 * IDs in the same format.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;
public sealed record ModelSketchConstraintParameterChange379(int operation_index, EntityRef source, EntityRef body_ref, string body_mc_id, string sketch_id, string constraint_id, string variable_id, string member_id, string kind, double previous_value, double value, string value_unit, string previous_expression, double expression_numeric_value, double? previous_radius, double? radius, string[] profile_ids, string[] consumer_feature_ids, bool source_representation_replaced, string storage_preservation, JsonElement? storage_diagnostics)
{ public JsonElement? control_observation { get; init; } public JsonElement? control_availability { get; init; } }
public sealed record ModelSketchConstraintParameterOutput379(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history, ModelSketchConstraintParameterChange379[] sketch_constraint_parameter_changes);
public static class ModelSketchConstraintParameterValidation379
{
    /// <summary>
    /// Every validation failure uses the INVALID_ARGUMENT code and carries the failing JSON path,
    /// such as "edits[0].value", as an anonymous detail object.
    /// </summary>
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });
    /// <summary>
    /// Only the "B" (braced) format is accepted, so a bare 32-digit or hyphenated GUID fails, as
    /// does the all-zero GUID. The result is re-rendered in uppercase, so "{ab…}" and "{AB…}" come
    /// out the same.
    /// </summary>
    private static string Id(JsonElement value, string path) { if (value.ValueKind != JsonValueKind.String || !Guid.TryParseExact(value.GetString(), "B", out var id) || id == Guid.Empty) throw Invalid(path, "Read a current nonempty native braced GUID."); return id.ToString("B").ToUpperInvariant(); }
    /// <summary>
    /// Duplicates are found after that normalization, so two IDs that differ only in letter case
    /// are rejected as the same ID. Input order is kept.
    /// </summary>
    public static string[] Ids(JsonElement value, string path) { if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0) throw Invalid(path, "Select current existing dimensional relation IDs."); var ordered = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var item in value.EnumerateArray()) { var id = Id(item, path); if (!seen.Add(id)) throw Invalid(path, "IDs must be distinct."); ordered.Add(id); } return [.. ordered]; }
    /// <summary>
    /// The single handle is checked before any field is read. The names set catches a property that
    /// is repeated in the raw JSON. The token must be exactly 64 hex characters and is stored in
    /// uppercase. The value must be finite and strictly positive, so 0 and -1.5 both fail. The
    /// item's own "handles" field is allowed but not read; the handles argument is used instead.
    /// </summary>
    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    { JsonElement Required(string name) { if (!item.TryGetProperty(name, out var value)) throw Invalid(path + "." + name, "Missing required field."); return value; } if (handles.Length != 1) throw Invalid(path, "Select one existing native Model Space part."); var fields = new[]{ "operation", "handles", "sketch_id", "constraint_id", "expected_parameter_token", "expected_variable_id", "value" }; var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in item.EnumerateObject()) if (!fields.Contains(property.Name) || !names.Add(property.Name)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field."); var tokenValue = Required("expected_parameter_token"); if (tokenValue.ValueKind != JsonValueKind.String || tokenValue.GetString() is not { Length:64 } token || !token.All(Uri.IsHexDigit)) throw Invalid(path + ".expected_parameter_token", "Read the fresh sketch_constraint_parameter_ids parameter_token in inspect_model_history."); var raw = Required("value"); if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetDouble(out var value) || !double.IsFinite(value) || value <= 0) throw Invalid(path + ".value", "Use a positive finite value in the fresh readiness relation's millimeters or radians."); return new ModelSketchConstraintParameterSpec379(handles, Id(Required("sketch_id"), path + ".sketch_id"), Id(Required("constraint_id"), path + ".constraint_id"), token.ToUpperInvariant(), Id(Required("expected_variable_id"), path + ".expected_variable_id"), value); }
    /// <summary>
    /// A list holding only this spec passes. Lists without it pass at any length.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> edits) { if (edits.Any(edit => edit is ModelSketchConstraintParameterSpec379) && edits.Count != 1) throw new DomainException("INVALID_OPERATION_ORDER", "A native sketch control-value edit must be the sole operation.", false, null); }
}

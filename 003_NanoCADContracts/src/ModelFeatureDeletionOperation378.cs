/*
 * Turns one JSON edit item that deletes the terminal feature of a single native Model Space part
 * into a ModelFeatureDeletionSpec378, and declares the records that report a deletion's result.
 * Parse rejects unknown or repeated fields, checks the operation name and the 64-hex-digit
 * deletion token, and reads each ID through Id, which normalizes braced GUIDs to uppercase. Batch
 * then makes sure a deletion is the only edit in its request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelFeatureDeletionChange378(int operation_index, EntityRef source, EntityRef body_ref, string body_mc_id, string feature_id, string feature_kind, string last_item_id, string[] deleted_history_ids, string[] retired_driver_ids, string[] retained_driver_ids, ModelFeatureOrderChange345[] order_changes, bool source_representation_replaced, string storage_retention_scope, string cleanup_scope, ModelFeatureDeletionProfile384? retained_profile = null);
public sealed record ModelFeatureDeletionOutput378(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history, ModelFeatureDeletionChange378[] model_feature_deletions);

public static class ModelFeatureDeletionValidation378
{
    /// <summary>
    /// Every validation failure uses code INVALID_ARGUMENT and carries the offending JSON path as
    /// its detail object.
    /// </summary>
    static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });
    static string Id(JsonElement value, string path)
    {
        // Only the braced "B" form parses, so bare or parenthesized GUIDs fail, and the all-zero
        // GUID is rejected as well.
        if (value.ValueKind != JsonValueKind.String || !Guid.TryParseExact(value.GetString(), "B", out var id) || id == Guid.Empty) throw Invalid(path, "Read an actual current nonempty native braced GUID.");
        // Uppercasing gives one spelling per ID, so later equality checks such as feature !=
        // expected are effectively case-insensitive.
        return id.ToString("B").ToUpperInvariant();
    }
    public static string[] Ids(JsonElement value, string path, bool empty = false)
    {
        // Because && binds tighter than ||, a non-array always fails, but an empty array fails
        // only when empty is false.
        if (value.ValueKind != JsonValueKind.Array || !empty && value.GetArrayLength() == 0) throw Invalid(path, "Expected actual current native IDs.");
        var result = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates are caught after normalization, so two spellings of one GUID count as the
        // same ID; input order is kept.
        foreach (var part in value.EnumerateArray()) { var id = Id(part, path); if (!seen.Add(id)) throw Invalid(path, "Native IDs must be distinct."); result.Add(id); }
        return [.. result];
    }
    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        JsonElement Required(string name)
        {
            if (!item.TryGetProperty(name, out var value)) throw Invalid(path + "." + name, "Missing required field.");
            return value;
        }
        // Exactly one handle is accepted; zero or several fail here before any field is read.
        if (item.ValueKind != JsonValueKind.Object || handles.Length != 1) throw Invalid(path, "Select one existing native Model Space part.");
        string[] known = ["operation", "handles", "feature_id", "expected_deletion_token", "expected_last_item_id", "expected_remaining_last_item_id", "retirable_driver_ids", "expected_retained_profile_id"];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Repeated property names can survive in a JsonElement object, so each name is checked
        // once for being known and once for being new.
        foreach (var property in item.EnumerateObject()) if (!known.Contains(property.Name) || !seen.Add(property.Name)) throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
        var operation = Required("operation"); if (operation.ValueKind != JsonValueKind.String || !operation.ValueEquals("delete_model_feature")) throw Invalid(path + ".operation", "Use delete_model_feature.");
        // The token must be exactly 64 characters, all hex digits in either case; it is uppercased
        // when the spec is built.
        var token = Required("expected_deletion_token"); if (token.ValueKind != JsonValueKind.String || token.GetString() is not { Length: 64 } digest || digest.Any(c => !Uri.IsHexDigit(c))) throw Invalid(path + ".expected_deletion_token", "Read the fresh selected feature_deletion_ids deletion_token.");
        var feature = Id(Required("feature_id"), path + ".feature_id");
        var expected = Id(Required("expected_last_item_id"), path + ".expected_last_item_id");
        var retained = Id(Required("expected_remaining_last_item_id"), path + ".expected_remaining_last_item_id");
        // The feature must be the expected last item and must differ from the retained remaining
        // terminal, so deleting the only feature is refused.
        if (feature != expected || feature == retained) throw Invalid(path, "Select the current non-base terminal feature and explicitly retain a different remaining terminal.");
        // This field is optional; when absent the spec's profile is null.
        var profile = item.TryGetProperty("expected_retained_profile_id", out var profileValue) ? Id(profileValue, path + ".expected_retained_profile_id") : null;
        // An empty retirable_driver_ids array is allowed, unlike the other ID reads.
        return new ModelFeatureDeletionSpec378(handles, feature, token.GetString()!.ToUpperInvariant(), expected, retained, Ids(Required("retirable_driver_ids"), path + ".retirable_driver_ids", true), profile);
    }
    public static void Batch(IReadOnlyList<EditSpec> edits) { if (edits.Any(edit => edit is ModelFeatureDeletionSpec378) && edits.Count != 1) throw new DomainException("INVALID_OPERATION_ORDER", "Native feature deletion must be the sole operation."); }
}

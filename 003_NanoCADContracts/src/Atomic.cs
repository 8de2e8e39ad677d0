/*
 * Validates the JSON arguments of a retained datum plane revision edit and turns them into a
 * ModelDatumPlaneRevisionSpec354. It also checks that such an edit is alone in its request. The
 * two records give the result shape for the operation, and the output's datum_plane_revisions
 * array holds its change entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ModelDatumPlaneRevisionChange354(
    int operation_index,
    EntityRef source_ref,
    EntityRef body_ref,
    bool representation_replaced,
    Boolean datum_representation_replaced,
    EntityRef[] native_representations,
    ModelDatumPlaneRevisionRead354 revision);

public sealed record ModelDatumPlaneRevisionOutput354(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    ModelDatumPlaneRevisionChange354[] datum_plane_revisions);

public static class ModelDatumPlaneRevisionValidation354
{
    /// <summary>
    /// Every validation failure uses the INVALID_ARGUMENT code and the same false flag, and carries
    /// the JSON path of the offending value.
    /// </summary>
    private static DomainException Invalid(string path, string message)
        => new("INVALID_ARGUMENT", message, false, path);

    public static EditSpec Parse(JsonElement value, string path, string[] handles)
    {
        // A property outside this list, or a name repeated in the raw JSON, fails before any other
        // check, so the error path points at that field.
        string[] allowed = ["operation", "handles", "plane_id", "expected_datum_token", "expected_revision_token",
            "expected_last_item_id", "expected_mirror_ids", "expected_direct_consumer_ids", "definition"];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
                throw Invalid(path + "." + property.Name, "Unknown/duplicate field.");
        // Exactly one selected handle is accepted, and zero or several throw here.
        if (handles.Length != 1)
            throw Invalid(path, "Select one current native part for this retained construction revision.");
        bool current = value.TryGetProperty("expected_direct_consumer_ids", out var direct);
        bool legacy = value.TryGetProperty("expected_mirror_ids", out var actual);
        // The current and legacy consumer fields exclude each other, so supplying both or neither
        // throws.
        if (current == legacy)
            throw Invalid(path, "Supply exactly one current expected_direct_consumer_ids or legacy expected_mirror_ids set from datum_plane_revision_ids.");
        var consumerField = current ? "expected_direct_consumer_ids" : "expected_mirror_ids";
        // When the current field is used, its element replaces the legacy one, so the loop below
        // reads a single source under the name held in consumerField.
        if (current) actual = direct;
        if (actual.ValueKind != JsonValueKind.Array || actual.GetArrayLength() == 0)
            throw Invalid(path + "." + consumerField, "Read the actual direct consumers from datum_plane_revision_ids.");
        List<string> actualIds = new(); var actualSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in actual.EnumerateArray())
        {
            // Each entry must be a non-empty braced GUID. Duplicates are found after normalization
            // regardless of case, so {0a…} and {0A…} collide. The IDs that are kept are stored
            // upper-cased.
            if (item.ValueKind != JsonValueKind.String || !Guid.TryParseExact(item.GetString(), "B", out var guid)
                || guid == Guid.Empty || !actualSeen.Add(guid.ToString("B")))
                throw Invalid(path + "." + consumerField, "Choose distinct actual native consumer IDs.");
            actualIds.Add(guid.ToString("B").ToUpperInvariant());
        }
        if (!value.TryGetProperty("definition", out var definition) || definition.ValueKind != JsonValueKind.Object)
            throw Invalid(path + ".definition", "Expected fixed native plane definition.");
        // The definition accepts only kind and workplane, with no repeats. Kind must be the string
        // fixed and workplane must be present, and DrawingWorkplane.Parse checks its contents.
        var definitionSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in definition.EnumerateObject())
            if (property.Name is not ("kind" or "workplane") || !definitionSeen.Add(property.Name))
                throw Invalid(path + ".definition." + property.Name, "Unknown/duplicate field.");
        if (!definition.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String || kind.GetString() != "fixed"
            || !definition.TryGetProperty("workplane", out var workplane))
            throw Invalid(path + ".definition", "Use kind fixed and an orthonormal WCS workplane.");
        // For legacy input, the parsed IDs fill the legacy slot and the final argument is null.
        // For current input, that slot is empty and the final argument carries the IDs.
        return new ModelDatumPlaneRevisionSpec354(
            handles,
            ModelDatumPlaneValidation353.Id(value, "plane_id", path),
            ModelDatumPlaneValidation353.Token(value, "expected_datum_token", path),
            ModelDatumPlaneValidation353.Token(value, "expected_revision_token", path),
            ModelDatumPlaneValidation353.Id(value, "expected_last_item_id", path),
            current ? [] : actualIds.ToArray(),
            DrawingWorkplane.Parse(workplane),
            current ? actualIds.ToArray() : null);
    }

    /// <summary>
    /// Requests with no revision spec pass, as does a single revision spec on its own. Mixing a
    /// revision with other edits, or sending two revisions, throws.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A plane revision must be the only edit in its request.
        if (edits.Any(edit => edit is ModelDatumPlaneRevisionSpec354) && edits.Count != 1)
            throw Invalid("$.operations", "Revise one retained native plane and its existing part consumers per request.");
    }
}

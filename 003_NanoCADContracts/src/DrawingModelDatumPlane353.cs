/*
 * Defines records for datum-plane discovery and creation output, plus a static validator that
 * turns one JSON create request into an edit spec. Parse hands face-based requests to the 356
 * validator. Otherwise it checks a closed field set, requires exactly one handle, an ordinary
 * name, a fixed definition with a workplane and a normalized expected last item ID, then builds a
 * ModelDatumPlaneCreate353. Batch requires any plane-creating edit to be alone in its request.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Nondestructive current model PLANE-family datum inventory/summary discovery. Datum-only; not general native part information.</summary>
public sealed record ModelDatumPlaneDiscovery353(ModelDatumPlaneInventory353 Inventory, ModelDatumPlaneRead353[] Planes);

/// <summary>One applied or replayed isolated model-datum-plane creation.</summary>
public sealed record ModelDatumPlaneChange353(int operation_index, EntityRef body_ref, string body_mc_id, string last_item_id, ModelDatumPlaneRead353 datum, EntityRef[] native_representations, double? requested_native_angle_radians = null, string[] created_variable_ids = null!, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? recovery_preparation = null);

public sealed record ModelDatumPlaneOutput353(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history, ModelDatumPlaneChange353[] model_datum_planes);

/// <summary>Strict public/private JSON contracts for persisted and fresh model-only native datum-plane proof.</summary>
public static class ModelDatumPlaneValidation353
{
    /// <summary>
    /// Every validation failure uses code INVALID_ARGUMENT and carries the failing JSON path as
    /// detail.
    /// </summary>
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", message, false, new { path });
    /// <summary>
    /// A missing property and a non-string value both fail, with the key appended to the path.
    /// </summary>
    private static string Text(JsonElement value, string key, string path) { if (!value.TryGetProperty(key, out JsonElement e) || e.ValueKind != JsonValueKind.String) throw Invalid(path + "." + key, "Expected string."); return e.GetString()!; }
    /// <summary>
    /// Only the braced "B" GUID form parses, and the all-zero GUID is rejected. The result is
    /// re-formatted in uppercase, so lowercase input compares equal to uppercase IDs.
    /// </summary>
    public static string Id(JsonElement value, string key, string path) { var t = Text(value, key, path); if (!Guid.TryParseExact(t, "B", out Guid g) || g == Guid.Empty) throw Invalid(path + "." + key, "Read the actual current native ID."); return g.ToString("B").ToUpperInvariant(); }
    /// <summary>
    /// The token must be exactly 64 hex digits. A lowercase token is accepted and returned
    /// uppercased.
    /// </summary>
    public static string Token(JsonElement value, string key, string path) { var t = Text(value, key, path); if (t.Length != 64 || t.Any(c => !Uri.IsHexDigit(c))) throw Invalid(path + "." + key, "Read the current datum_plane_ids datum_token."); return t.ToUpperInvariant(); }
    /// <summary>
    /// Rejects unknown names and repeated names, since JsonElement keeps duplicate properties. It
    /// does not check that any listed field is present.
    /// </summary>
    private static void Shape(JsonElement value, string path, string[] fields) { if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object."); var seen = new HashSet<string>(StringComparer.Ordinal); foreach (JsonProperty p in value.EnumerateObject()) if (Array.IndexOf(fields, p.Name) < 0 || !seen.Add(p.Name)) throw Invalid(path + "." + p.Name, "Unknown/duplicate field."); }
    public static EditSpec Parse(JsonElement value, string path, string[] handles)
    {
        // Face-based requests go to their own parser before the field check here, which would
        // reject their fields.
        if (ModelFaceDatumPlaneValidation356.Selects(value)) return ModelFaceDatumPlaneValidation356.Parse(value, path, handles);
        Shape(value, path, ["operation", "handles", "expected_last_item_id", "name", "definition", "recovery_context"]);
        // Exactly one handle is allowed; zero or two both fail.
        if (handles.Length != 1) throw Invalid(path, "Choose one current native part to establish actual owner scope.");
        string name = Text(value, "name", path);
        // Names longer than 255 characters fail even if otherwise ordinary.
        if (name.Length > 255 || !BlockWriteValidation.OrdinaryName(name)) throw Invalid(path + ".name", "Choose an ordinary native datum name.");
        if (!value.TryGetProperty("definition", out JsonElement d)) throw Invalid(path, "definition is required.");
        // Any kind other than "fixed" is rejected.
        Shape(d, path + ".definition", ["kind", "workplane"]); if (Text(d, "kind", path + ".definition") != "fixed") throw Invalid(path, "This branch creates a fixed native plane; it does not invent face/edge constraints.");
        if (!d.TryGetProperty("workplane", out JsonElement wp)) throw Invalid(path, "workplane is required.");
        // recovery_context is optional, but when present it needs both IDs in braced GUID form.
        ModelSketchSupportRecoveryContext440? context = null; if (value.TryGetProperty("recovery_context", out JsonElement ctxElement)) { Shape(ctxElement, path + ".recovery_context", ["sketch_id", "expected_support_id"]); context = new(Id(ctxElement, "sketch_id", path + ".recovery_context"), Id(ctxElement, "expected_support_id", path + ".recovery_context")); }
        return new ModelDatumPlaneCreate353(handles, Id(value, "expected_last_item_id", path), name, DrawingWorkplane.Parse(wp), context);
    }
    /// <summary>
    /// For example, a request holding one create and one other edit fails, a lone create passes,
    /// and batches with no create are not restricted.
    /// </summary>
    public static void Batch(System.Collections.Generic.IReadOnlyList<EditSpec> edits) { if (edits.Any(edit => edit is ModelDatumPlaneCreate353 or ModelFaceDatumPlaneCreate356) && edits.Count != 1) throw Invalid("$.operations", "Create one reusable native plane per request and use its actual ID/token for dependent operations."); }
}

/*
 * Builds JSON Schema fragments for the set_viewport_clipping tool. Operations yields one closed
 * input schema per clipping action. Read, ReadWithReason and Change describe the clipping state
 * and change records reported back. Every object schema comes from the Object helper, so each
 * listed field is required and unlisted fields are rejected. Each call builds fresh nodes, and
 * caller-supplied reference schemas are deep-cloned before reuse.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
/// <summary>Guarded native Paper viewport clipping operations.</summary>
internal static class ViewportClippingSchema
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    /// <summary>
    /// Accepts 1 to 16 hex digits in either case, e.g. "2A" or "1f3b".
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// Requires exactly 64 uppercase hex digits, so lowercase input fails the pattern.
    /// </summary>
    private static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" };
    /// <summary>
    /// Allows either the given schema or JSON null through anyOf.
    /// </summary>
    private static JsonObject Nullable(JsonObject item) => new() { ["anyOf"] = new JsonArray(item, new JsonObject { ["type"] = "null" }) };

    /// <summary>
    /// Lists every field under both properties and required, so no field built through this helper
    /// is optional. additionalProperties false rejects any extra key.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject(fields.Select(f => KeyValuePair.Create(f.Name, (JsonNode)f.Schema))),
        ["required"] = new JsonArray(fields.Select(f => JsonValue.Create(f.Name)).ToArray())
    };

    /// <summary>Independent destructive viewport-clipping operations.</summary>
    internal static IEnumerable<JsonObject> Operations()
    {
        // Each action becomes its own schema whose action is a const, so a client picks one
        // variant and cannot mix fields across actions.
        foreach (var action in new[] { "set_boundary", "enable", "disable", "clear" })
        {
            // A new list and fresh Handle/Token nodes are built on each iteration, because a
            // JsonNode can belong to only one parent.
            var fields = new List<(string, JsonObject)>
            {
                ("operation", new() { ["const"] = "set_viewport_clipping" }),
                ("layout_handle", Handle()),
                ("handle", Handle()),
                ("clipping_token", Token()),
                ("action", new() { ["const"] = action })
            };
            // Only set_boundary takes the boundary handle, its curve token and the enabled flag.
            // enable, disable and clear carry just the five shared fields.
            if (action == "set_boundary")
                fields.AddRange([
                    ("boundary_handle", Handle()),
                    ("boundary_curve_token", Token()),
                    ("enabled", Bool())
                ]);
            var result = Object(fields.ToArray());
            result["description"] = "Read get_structure section viewport_clipping for the current viewport clipping_token; read the target boundary's geometry.native_curve.curve_token from inspect_objects. Activate its exact ordinary Paper sheet outside a model viewport (CVPORT1), and use target_space paper. set_boundary binds an existing native closed planar Circle, Ellipse or Polyline in this same sheet; the boundary cannot belong to another viewport. Plan the crop against the current projected detail: its native Paper frame may change to the boundary extents, while scale and Model-to-Paper placement are retained. enable/disable retain the existing boundary identity; clear disables clipping and clears the native link while preserving the boundary entity. Reserved viewport1, perspective/front/back-clipped or foreign/unresolved links require their owning route. Retained native Paper viewport clipping link; viewing basis, engineering scale and Model-to-Paper placement remain. Native clipping may reframe the viewport to the boundary extents; verified view-height/center compensation preserves the same projected detail on Paper. Layer, frozen layers and selected boundary geometry remain. Target viewport/boundary readable root/owned data and their unrelated links remain. Other sheet members retain observed membership/owner/type/basic appearance and viewport cameras; unrelated private data and opaque native internals are unobserved. This does not create/copy/erase a viewport or boundary, transfer a sheet, or attach annotation followers. Actual response/source bytes and cancellation govern admission. Uncertain native rollback/Undo is disclosed before writing; unknown is not success. Read fresh state and inspect the rendered detail after the related group.";
            yield return result;
        }
    }

    /// <summary>
    /// Describes one viewport's clipping state. The viewport schema is reparsed from raw text to
    /// get a mutable JsonObject. The reference schema is cloned separately for each slot, since a
    /// node attached to one parent cannot be added to another.
    /// </summary>
    internal static JsonObject Read(JsonObject reference) => Object(
        ("viewport", JsonNode.Parse(LayoutReadSchema.Viewport().GetRawText())!.AsObject()),
        ("candidate", Bool()),
        ("clipping_token", Nullable(Token())),
        ("boundary_ref", Nullable(reference.DeepClone().AsObject())),
        ("boundary_curve_token", Nullable(Token())),
        ("reverse_viewport_ref", Nullable(reference.DeepClone().AsObject())),
        ("scope", Text()));

    internal static JsonObject ReadWithReason(JsonObject reference)
    {
        var result = Read(reference);
        // This is added after Object has already built required, so unavailable_reason is an
        // optional property.
        result["properties"]!["unavailable_reason"] = Text();
        return result;
    }

    /// <summary>
    /// Describes the outcome of one applied clipping operation, keyed by operation_index.
    /// </summary>
    internal static JsonObject Change(JsonObject reference) => Object(
        ("operation_index", new JsonObject { ["type"] = "integer" }),
        ("viewport_ref", reference.DeepClone().AsObject()),
        ("layout_ref", reference.DeepClone().AsObject()),
        ("action", Text()),
        ("boundary_ref", Nullable(reference.DeepClone().AsObject())),
        ("enabled", Bool()),
        ("preservation_scope", Text()));
}

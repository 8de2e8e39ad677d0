/*
 * Builds the sketch constraints input schema by copying the model variables input schema and
 * adding sketch-specific properties to the copy. It then returns the result as a read-only
 * JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class SketchConstraintsSchema
{
    public static JsonElement Input()
    {
        // The base schema arrives as a read-only JsonElement, so its raw text is parsed again into
        // a separate mutable tree that can be extended here.
        JsonObject schema = JsonNode.Parse(
            ModelVariablesSchema.Input().GetRawText())!.AsObject();
        // The null-forgiving accesses assume the base schema already has a required array and a
        // properties object. If either is missing, this line or the next throws.
        schema["required"]!.AsArray().Add("sketch_id");
        schema["properties"]!["preserve_motion"] = NativeSketchSchema385.PreserveMotion();
        // This array has no minItems, so an empty proposal list passes validation, unlike
        // constraints in the add operation.
        schema["properties"]!["proposed_constraints"] = new JsonObject
        {
            ["type"] = "array",
            ["items"] = NativeSketchSchema385.Constraint(nativeIds: true),
            ["description"] = "Preview these relations together against the current sketch, using actual native member IDs, sketch-plane coordinates and radians. The preview preserves the drawing.",
        };
        schema["properties"]!["measure_smooth"] = new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "Measure the current WCS endpoint gap and continuation angle of observed native GeomSmooth relations in this sketch, using their actual member and endpoint bindings.",
        };
        schema["properties"]!["sketch_scope"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("body_history", "document"),
            ["description"] = "Default body_history. Use document to read an independent construction sketch by an exact document sketch ID with a selected body in the same native owner document.",
        };
        // Indexer assignment replaces any sketch_id definition inherited from the base schema.
        schema["properties"]!["sketch_id"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] =
                "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$",
        };
        return JsonSerializer.SerializeToElement(schema);
    }
}

/*
 * Builds the input JSON Schema for inspecting document constraints by copying the model-variables
 * input schema and reshaping it. The copy swaps the single handle for a handles array and adds the
 * workplane, preserve_motion, proposed constraints and include_variables options. It also replaces
 * the required list outright.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

static class DocumentConstraintsSchema
{
    internal static System.Text.Json.JsonElement Input()
    {
        // Round-tripping through raw text gives a mutable JsonObject tree that can be edited
        // without touching the source element.
        var s = JsonNode.Parse(ModelVariablesSchema.Input().GetRawText()!)!.AsObject();
        var p = s["properties"]!.AsObject();
        // The single-handle property is dropped because the handles array added below takes its
        // place.
        p.Remove("handle");
        p["workplane"] = WorkplaneSchema.Input();
        p["preserve_motion"] = NativeSketchSchema385.PreserveMotion();
        p["proposed_constraints"] = DrawingProfileSchema.Relations();
        p["proposed_constraints"]!["description"] = "Preview the complete set together in the selected workplane. Use drawing handles and angles in degrees.";
        p["include_variables"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "Include the bounded whole ACAD document variable inventory, stored values and persisted direct downstream links, with dimension source refs from the selected workplane. Needed for User drivers, names and expressions; does not solve/evaluate. If native variable service is uninitialized, VARIABLES_UNAVAILABLE is returned without creating it; constraint-only inspection remains available with false." };
        // At least one distinct handle of 1 to 16 hex digits, for example ["1A", "2F"].
        p["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true, ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" } };
        // The whole required array is overwritten, so any required entries inherited from the
        // copied schema are discarded.
        s["required"] = new JsonArray("bridge_instance_id","document_id","expected_revision","handles");
        return System.Text.Json.JsonSerializer.SerializeToElement(s);
    }
}

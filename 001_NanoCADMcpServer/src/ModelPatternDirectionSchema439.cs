/*
 * Builds JSON Schema fragments, as System.Text.Json node trees, for picking an array direction or
 * axis and for describing a native binding. A private helper turns a property map into a closed
 * object schema, while Id and Vector supply reusable leaf schemas. Every member builds a new tree
 * on each call, since a JsonNode can have only one parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class ModelPatternDirectionSchema439
{
    /// <summary>
    /// Accepts only a brace-wrapped hex identifier in 8-4-4-4-12 groups, with mixed case allowed.
    /// </summary>
    internal static JsonObject Id() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
    };

    /// <summary>
    /// Every listed key becomes required and additionalProperties is false, so an instance needs
    /// exactly these fields; for example, the global_axis branch needs both kind and axis.
    /// </summary>
    private static JsonObject Object(JsonObject fields) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = fields,
        ["required"] = new JsonArray(fields.Select(field => (JsonNode)JsonValue.Create(field.Key)!).ToArray())
    };

    /// <summary>
    /// Exactly three numbers, each bounded to plus or minus 1e9.
    /// </summary>
    private static JsonObject Vector() => new()
    {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e9, ["maximum"] = 1e9 }
    };

    /// <summary>
    /// Each branch pins kind to a different constant, so at most one oneOf branch can match a given
    /// instance.
    /// </summary>
    internal static JsonObject Selector() => new()
    {
        ["oneOf"] = new JsonArray(
            Object(new()
            {
                ["kind"] = new JsonObject { ["const"] = "global_axis" },
                ["axis"] = new JsonObject { ["enum"] = new JsonArray("X", "Y", "Z") }
            }),
            Object(new()
            {
                ["kind"] = new JsonObject { ["const"] = "work_axis" },
                ["axis_id"] = Id()
            }),
            Object(new()
            {
                ["kind"] = new JsonObject { ["const"] = "fixed_axis" },
                ["origin"] = Vector(),
                ["direction"] = Vector()
            }),
            Object(new()
            {
                ["kind"] = new JsonObject { ["const"] = "line" },
                ["handle"] = BasicModelingSchema.Handle()
            }),
            Object(new()
            {
                ["kind"] = new JsonObject { ["const"] = "edge" },
                ["edge_id"] = Id(),
                ["edge_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" }
            })),
        ["description"] = "An actual native array binding. global_axis resolves X/Y/Z in the selected part's owner; work_axis reuses an observed same-owner WorkAxis, preserving its definition and dependencies. fixed_axis explicitly creates retained native WorkAxis construction at WCS origin with the nonzero direction; it adds no face/edge constraint. line consumes an existing exact top-level Line without a prior projection. edge selects a current same-part native edge/token; rectangular directions require a linear edge, circular axes accept linear/circular edges. No axis is inferred from a bounding box or recreated primitive."
    };

    /// <summary>
    /// All six fields are required and no extra ones are allowed, because the object helper marks
    /// every key.
    /// </summary>
    internal static JsonObject Binding() => Object(new()
    {
        ["native_id"] = Id(),
        ["parameter"] = new JsonObject { ["type"] = "number" },
        ["gs_marker"] = new JsonObject { ["type"] = "integer" },
        ["data"] = new JsonObject { ["type"] = "integer" },
        ["spacing_mode"] = new JsonObject { ["enum"] = new JsonArray("step", "range") },
        ["reversed"] = new JsonObject { ["type"] = "boolean" }
    });
}

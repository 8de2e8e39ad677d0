/*
 * Builds JSON Schema documents as JsonObject trees for replacing a Hatch's stored loops with
 * explicit geometry. An outer loop and a list of holes are each given as either a polygon or a
 * circle. Read and Change describe result objects, and Change copies the caller's entity-reference
 * schema into its hatch_ref slot. Helpers return a new node on each call, and Object closes every
 * object schema against undeclared properties.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Raw schema for fresh-token native Hatch-boundary editing.</summary>
public static class HatchBoundarySchema349
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    /// <summary>
    /// Used for counts and indices in Change, so zero is valid, for example hole_count 0.
    /// </summary>
    private static JsonObject Integer() => new()
    {
        ["type"] = "integer",
        ["minimum"] = 0,
    };

    /// <summary>
    /// A point is exactly two numbers, each within -1e9 to 1e9 inclusive. For example, [0, 1e9]
    /// passes, [0, 1.5e9] fails, and a third coordinate fails maxItems.
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array",
        ["minItems"] = 2,
        ["maxItems"] = 2,
        ["items"] = new JsonObject
        {
            ["type"] = "number",
            ["minimum"] = -1e9,
            ["maximum"] = 1e9,
        },
    };

    /// <summary>
    /// additionalProperties false rejects any property not listed, and the required names are cast
    /// to JsonNode? for the JsonArray params constructor.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(value =>
            (JsonNode?)JsonValue.Create(value)).ToArray()),
    };

    /// <summary>
    /// No length bounds are set, so the array may be empty.
    /// </summary>
    private static JsonObject Array(JsonObject item) => new()
    {
        ["type"] = "array",
        ["items"] = item,
    };

    /// <summary>
    /// The kind const selects the branch, and closed objects keep the two branches apart: a polygon
    /// that carries a radius fails both. A polygon needs at least three vertices. A circle's radius
    /// must be above 0 and at most 1e9, so radius 0 fails.
    /// </summary>
    private static JsonObject Loop() => new()
    {
        ["oneOf"] = new JsonArray(
            Object(new JsonObject
            {
                ["kind"] = new JsonObject { ["const"] = "polygon" },
                ["vertices"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 3,
                    ["items"] = Point(),
                },
            }, "kind", "vertices"),
            Object(new JsonObject
            {
                ["kind"] = new JsonObject { ["const"] = "circle" },
                ["center"] = Point(),
                ["radius"] = new JsonObject
                {
                    ["type"] = "number",
                    ["exclusiveMinimum"] = 0,
                    ["maximum"] = 1e9,
                },
            }, "kind", "center", "radius")),
    };

    /// <summary>Operation schema.</summary>
    public static JsonObject Operation()
    {
        // All five fields are required, so holes must be present even when it is an empty array.
        // handles must contain exactly one handle of 1 to 16 hex digits.
        var o = Object(new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "set_hatch_boundary" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
                },
            },
            ["hatch_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{64}$",
            },
            ["outer_loop"] = Loop(),
            ["holes"] = Array(Loop()),
        }, "operation", "handles", "hatch_token", "outer_loop", "holes");
        // The description is assigned after Object returns, so it sits on the outer schema beside
        // type rather than among the properties.
        o["description"] =
            "Replace the closed boundary of an existing independent native Hatch, retaining its identity, stored plane/pattern/island style and ordinary root/owned metadata. Read the fresh geometry.editing.hatch_token and normal/elevation; explicit polygon/circle outer and polygon/circle holes use existing Hatch OCS XY in millimeters. Holes must lie strictly inside, without touching, overlap or nesting; empty holes removes all holes. Native circles remain exact circular bulges, never tessellated. This edits the Hatch's stored loops, creates no source curves and does not attach/detach associations; associative/annotative/gradient/field/network cases use their owning route. Model or active ordinary Paper; dedicated batch of distinct Hatches. Native resident evaluation governs the fill, without a density/line-count oracle. Retained outer/ignore island styles can hide stored holes; inspect the engineering result. Recovery/Undo not guaranteed, pending/unknown is unresolved.";
        return o;
    }

    /// <summary>Read/preflight result schema.</summary>
    public static JsonObject Read() => Object(new JsonObject
    {
        ["candidate"] = new JsonObject { ["type"] = "boolean" },
        ["scope"] = Text(),
        ["required_inputs"] = Array(Text()),
        ["coordinate_system"] = Text(),
    }, "candidate", "scope", "required_inputs", "coordinate_system");

    /// <summary>Mutation result schema.</summary>
    public static JsonObject Change(JsonObject entityRef) => Object(new JsonObject
    {
        ["operation_index"] = Integer(),
        ["hatch_ref"] = entityRef.DeepClone(),
        ["hatch_token"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^[0-9A-F]{64}$",
        },
        ["previous_loop_count"] = Integer(),
        ["loop_count"] = Integer(),
        ["hole_count"] = Integer(),
        ["boundary_scope"] = Text(),
        ["warnings"] = Array(Text()),
    }, "operation_index", "hatch_ref", "hatch_token", "previous_loop_count",
       "loop_count", "hole_count", "boundary_scope", "warnings");
}

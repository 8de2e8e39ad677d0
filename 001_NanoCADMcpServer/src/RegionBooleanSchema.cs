/*
 * Builds JSON schemas for a Boolean edit of one native Region and for reading its plane and
 * topology. Object makes closed objects in which every listed field is required, and the other
 * methods compose it from small fresh parts. Edit chains the Describe extension to attach its long
 * contract text. Change refers to "#/$defs/ref", so it only resolves when embedded in a root
 * schema that defines $defs/ref.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Exact native Region B-rep read/edit schemas.</summary>
internal static class RegionBooleanSchema
{
    /// <summary>
    /// Accepts 1 to 16 hex digits in either case. For example, "2A" passes, while an empty string
    /// or 17 digits fails.
    /// </summary>
    private static JsonObject Handle() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
    };

    /// <summary>
    /// Exactly three numbers, used both for plane points and for normal vectors.
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array",
        ["minItems"] = 3,
        ["maxItems"] = 3,
        ["items"] = new JsonObject { ["type"] = "number" }
    };

    /// <summary>
    /// Property order follows the argument order. If a name is repeated, the later schema replaces
    /// the earlier one, but the name is listed twice in required.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields) { properties[field.Name] = field.Schema; required.Add(field.Name); }
        return new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    /// <summary>
    /// handles holds exactly one item, the target. tool_handles needs at least one unique handle,
    /// and its order matters for subtract. The rule that the target must not appear among the tools
    /// is stated only in the description; the schema does not check it.
    /// </summary>
    internal static JsonObject Edit() => Object(
        ("operation", new JsonObject { ["type"] = "string", ["const"] = "boolean_region" }),
        ("handles", new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 1,
            ["maxItems"] = 1,
            ["items"] = Handle()
        }),
        ("operator", new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray((JsonNode?)"union", "intersection", "subtract")
        }),
        ("tool_handles", new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 1,
            ["uniqueItems"] = true,
            ["items"] = Handle(),
            ["description"] = "Ordered committed native Region operands in the same ordinary drawing space and geometric plane. Sources are read-only; native Boolean consumes only detached tool clones. The target cannot occur here."
        })).Describe();
    /// <summary>
    /// Mutates and returns the same object so it can be chained. Any existing description is
    /// overwritten.
    /// </summary>
    private static JsonObject Describe(this JsonObject schema)
    {
        schema["description"] = "Modify one existing exact native Region in place by ordered union/intersection/subtract, preserving its handle, geometric plane, native owner and stored appearance/metadata. Model or active ordinary Paper in drawing millimeters; tilted/elevated coplanar Regions are supported by their native plane, not projected to XY. Read current Region geometry/plane and use fresh bridge/document/revision references. This must be the sole operation. All tools stay read-only; holes and disconnected nonempty native results are retained without conversion to curves or manual reconstruction. Empty/invalid results are rejected on a detached target preview before resident mutation. Native B-rep validity and meaningful readback are checked; area values are observations, not an analytical result oracle. Target fields, persistent dependencies or native model ownership require their owning route. No Region count ceiling; actual serialized snapshot/transport-byte limits and cancellation apply. Undo/rollback is not guaranteed; pending/unknown is not success.";
        return schema;
    }

    /// <summary>
    /// Nothing here requires the normal to be nonzero or unit length.
    /// </summary>
    internal static JsonObject Plane() => Object(
        ("point", Point()), ("normal", Point()));

    /// <summary>
    /// Every count must be at least 1, so a schema-valid topology never describes an empty Region.
    /// </summary>
    internal static JsonObject Topology() => Object(
        ("face_count", new JsonObject { ["type"] = "integer", ["minimum"] = 1 }),
        ("boundary_loop_count", new JsonObject { ["type"] = "integer", ["minimum"] = 1 }),
        ("edge_count", new JsonObject
        {
            ["type"] = "integer",
            ["minimum"] = 1,
            ["description"] = "Native edge occurrences traversed through face boundary loops; not a persistent edge identity inventory."
        }),
        ("checked_valid", new JsonObject { ["type"] = "boolean" }));

    /// <summary>
    /// The perimeter must be strictly positive, which matches a nonempty Region.
    /// </summary>
    internal static JsonObject Read() => Object(
        ("scope", new JsonObject { ["type"] = "string", ["const"] = "native_planar_region_brep" }),
        ("plane", Plane()),
        ("perimeter", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 }),
        ("topology", Topology()));

    /// <summary>
    /// Unlike Edit, tools has no minimum item count, and operation_index is an unbounded integer.
    /// Both areas must be greater than zero, so a report of an empty result fails this schema.
    /// </summary>
    internal static JsonObject Change() => Object(
        ("operation_index", new JsonObject { ["type"] = "integer" }),
        ("operator", new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray((JsonNode?)"union", "intersection", "subtract")
        }),
        ("target", new JsonObject { ["$ref"] = "#/$defs/ref" }),
        ("tools", new JsonObject
        {
            ["type"] = "array",
            ["items"] = new JsonObject { ["$ref"] = "#/$defs/ref" }
        }),
        ("area_before", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 }),
        ("area_after", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 }),
        ("plane", Plane()),
        ("topology_after", Topology()));
}

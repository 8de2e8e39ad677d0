/*
 * Builds JSON Schema objects for three MInsertBlock array operations: an insert schema adapted
 * from the block-insert schema, an in-place edit schema for the four array parameters, and a read
 * schema for inspected parameters. Small private factories return a new JsonObject on every call.
 * A node that is reused is passed through DeepClone first, because a JsonNode can belong to only
 * one parent. Insert depends on BlockWriteSchema.Insert for its base shape, and Read depends on a
 * reference schema supplied by the caller.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class NativeBlockArraySchema384
{
    static JsonObject Text() => new() { ["type"] = "string" };
    static JsonObject Number() => new() { ["type"] = "number" };
    /// <summary>
    /// Allows counts from 1 to 65535: the UInt16 range with zero excluded.
    /// </summary>
    static JsonObject Count() => new()
    {
        ["type"] = "integer",
        ["minimum"] = 1,
        ["maximum"] = 65535,
        ["description"] = "Positive native UInt16 count; this is the SDK representation, not an arbitrary instance ceiling."
    };
    /// <summary>
    /// Accepts 1 to 16 hex digits, for example "2A3F"; the length bounds repeat the limits already
    /// in the pattern.
    /// </summary>
    static JsonObject Handle() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
        ["minLength"] = 1,
        ["maxLength"] = 16
    };
    /// <summary>
    /// Accepts exactly 64 hex characters.
    /// </summary>
    static JsonObject Token() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{64}$",
        ["minLength"] = 64,
        ["maxLength"] = 64
    };
    /// <summary>
    /// Builds a closed object schema that rejects unlisted keys. The required names are copied as
    /// given and are not checked against properties; with no names, required is an empty array.
    /// </summary>
    static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray())
    };
    /// <summary>
    /// Called separately by Insert and Edit, so each schema gets its own parameter nodes.
    /// </summary>
    static JsonObject Properties() => new()
    {
        ["rows"] = Count(),
        ["columns"] = Count(),
        ["row_spacing"] = new JsonObject
        {
            ["type"] = "number",
            ["description"] = "Native signed row spacing in drawing millimeters; no implicit unit conversion."
        },
        ["column_spacing"] = new JsonObject
        {
            ["type"] = "number",
            ["description"] = "Native signed column spacing in drawing millimeters; no implicit unit conversion."
        }
    };

    internal static JsonObject Insert()
    {
        // Round-tripping through raw text and parsing gives a mutable, unparented copy, so the
        // edits below never reach the source schema. AsObject throws if the text is not a JSON
        // object.
        var schema = JsonNode.Parse(BlockWriteSchema.Insert().GetRawText())!.AsObject();
        var properties = schema["properties"]!.AsObject();
        properties.Remove("attribute_values");
        properties["operation"] = new JsonObject
        {
            ["type"] = "string",
            ["const"] = "insert_block_array"
        };
        // The source entries are parented to the temporary object from Properties(), so Add needs
        // clones. Add throws if the base schema already defines any of these keys.
        foreach (var item in Properties()) properties.Add(item.Key, item.Value!.DeepClone());
        // Assumes the base schema has a required array; the four array parameters are appended to
        // it.
        var required = schema["required"]!.AsArray();
        foreach (var name in new[] { "rows", "columns", "row_spacing", "column_spacing" })
            required.Add(name);
        schema["description"] =
            "Create ONE native rectangular MInsertBlock from an existing supported ordinary static Millimeters " +
            "definition without attributes. Read its definition handle first. Native rows/columns/spacings remain " +
            "editable; all occurrences share that definition. WCS XY/Z0, +Z, positive uniform scale and radians " +
            "rotation; target_space Model or active ordinary Paper. This is not an associative source/action " +
            "network or a polar/path array. No independent copies or new source definition are manufactured. " +
            "Choose counts/spacing/placement against existing content; Undo/recovery is not guaranteed.";
        return schema;
    }

    internal static JsonObject Edit()
    {
        // No required names here, so minProperties 1 means an edit must name at least one of the
        // four parameters, and the closed object rejects any other key.
        var parameters = Object(Properties());
        parameters["minProperties"] = 1;
        var properties = new JsonObject
        {
            ["operation"] = new JsonObject { ["type"] = "string", ["const"] = "set_block_array_properties" },
            ["handle"] = Handle(),
            ["array_token"] = Token(),
            ["properties"] = parameters
        };
        var schema = Object(properties, "operation", "handle", "array_token", "properties");
        schema["description"] =
            "Edit native rows/columns/row_spacing/column_spacing IN PLACE on one current local attribute-free " +
            "MInsertBlock. Read inspect_objects geometry.array_token and the current parameters first; use the " +
            "exact requested Model/active Paper target_space. Preserve the array handle, shared definition/members, " +
            "placement, display and observed owned data. Unspecified values stay. Existing reflected XY frames are " +
            "retained. Ordinary modify_entities move/copy/rotate/positive uniform scale/mirror/erase use the " +
            "MInsert owning adapter within their published eligibility. Native MInsert explode returned " +
            "NotApplicable in the assessed case and has no accepted useful result; this does not disable its " +
            "placement or parameter edits. Associated/Field-bearing/annotative/custom roots and other native array " +
            "families require their owning route. Counts use the native UInt16 representation; complete " +
            "observations use actual serialized-byte limits. Undo/recovery is not guaranteed.";
        return schema;
    }

    /// <summary>
    /// The reference is deep-cloned for each use, so the caller's node is never attached here and
    /// can already belong to another tree.
    /// </summary>
    internal static JsonObject Read(JsonObject reference)
    {
        // Wraps value in an anyOf with null. The value becomes a child of the new array, so
        // callers pass freshly built nodes.
        static JsonObject Nullable(JsonObject value) => new()
        {
            ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" })
        };
        // Schema for a three-number vector; it is cloned for each property that uses it.
        var include = new JsonObject { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = Number() };
        var properties = new JsonObject
        {
            ["inspection_scope"] = new JsonObject { ["const"] = "native_minsert_parameters" },
            ["native_type"] = new JsonObject { ["const"] = "MInsertBlock" },
            ["owner_ref"] = reference.DeepClone(),
            ["definition_ref"] = reference.DeepClone(),
            ["position"] = include.DeepClone(),
            ["rotation"] = Number(),
            ["scale_factors"] = include.DeepClone(),
            ["normal"] = include.DeepClone(),
            ["rows"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 65535 },
            ["columns"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 65535 },
            ["row_spacing"] = Number(),
            ["column_spacing"] = Number(),
            ["instance_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["array_token"] = Nullable(Token()),
            ["editing_unavailable_reason"] = Nullable(Text()),
            ["bounds"] = Nullable(Object(new JsonObject
            {
                ["min"] = include.DeepClone(),
                ["max"] = include.DeepClone()
            }, "min", "max")),
            ["bounds_unavailable_reason"] = Nullable(Text())
        };
        // The required list is taken before bounds_kind is added, so every property except
        // bounds_kind is required. Because properties is the same instance stored in the schema,
        // the later addition still shows up in the schema.
        var schema = Object(properties, properties.Select(pair => pair.Key).ToArray());
        // bounds_kind is either null or the single constant value.
        properties["bounds_kind"] = Nullable(new JsonObject
        {
            ["type"] = "string",
            ["const"] = "conservative_minsert_spacing_envelope",
            ["description"] = "Whole-grid conservative spacing envelope, reused for candidate queries/framing; not exact native extents. Native getter may cover only the seed. No occurrence enumeration; may include extra area."
        });
        schema["description"] =
            "Actual native MInsert parameters/placement and current owner/shared-definition identities. Counts " +
            "reflect native UInt16 bits. Does not enumerate copies or claim associative/action dependencies. " +
            "Optional complete edit token covers the supported root and unchanged shared source observation; " +
            "unavailable edit scope retains the active parameter observation and reports a reason.";
        return schema;
    }
}

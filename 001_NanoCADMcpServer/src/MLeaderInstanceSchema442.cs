/*
 * Builds the JSON Schema documents, as System.Text.Json node trees, for multileader tools:
 * creating a block-content balloon, the token-bound set_mleader_instance edit, and the read-back
 * shape of one instance. The small private factories return a new node on every call, because a
 * JsonNode can have only one parent and each schema fragment is inserted into its own place in the
 * tree. Enum choices come from the validation classes, so these schemas offer the same lists those
 * classes hold. The shared Guidance text is appended to both the creation and edit descriptions.
 */
namespace NanoCAD.McpServer;

using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using NanoCAD.Contracts;

internal static class MLeaderInstanceSchema442
{
    /// <summary>
    /// Shared usage notes appended to the Create and Operation descriptions, so both tools describe
    /// the content-versus-topology split the same way.
    /// </summary>
    internal const string Guidance = "MLeader content and geometry have separate native editors. replace_mleader_text updates one retained literal MText note with all existing branches/arrows preserved; edit_mleader_topology manages actual lines/vertices. set_mleader_instance uses the fresh geometry.instance_editing.instance_token for explicit content_position_wcs, useful per-callout text/arrow/landing settings or block balloon attribute values. An explicit content position moves native content/dogleg points while arrow targets stay fixed; native text/block/landing layout may reflow, so inspect actual state and a meaningful group image. It does not attach arrows to source geometry. Create a block-content balloon with type=MLeader, content_type=block, an existing local static block_handle and existing mleader_style; attributes use real AttributeDefinition handles, not tags or occurrence attribute handles. Omitted attribute values use definition defaults. Existing attribute changes include expected_value and retain the definition and other values. Fields, annotation contexts and unsupported block member graphs retain their owning guards. Native Undo/recovery is uncertain and does not require extra consent by itself; unknown is neither success nor rollback.";
    /// <summary>
    /// Builds a closed object schema: additionalProperties false rejects any key not listed, and
    /// each required name becomes a string node in the required array. With no required names, the
    /// array is empty and every property is optional.
    /// </summary>
    private static JsonObject O(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()),
    };
    /// <summary>
    /// Accepts one to sixteen hex digits in either case; "2A" and "1f3B" pass, while an empty
    /// string or seventeen digits fail.
    /// </summary>
    private static JsonObject Handle() => new()
        { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// The positive form uses exclusiveMinimum, so 0 is rejected and 0.001 accepted, with an upper
    /// bound of 1e9. The general form allows -1e9 through 1e9 inclusive.
    /// </summary>
    private static JsonObject Number(bool positive = false) => positive
        ? new JsonObject
        { ["type"] = "number", ["exclusiveMinimum"] = 0, ["maximum"] = 1e9 }
        : new JsonObject
        { ["type"] = "number", ["minimum"] = -1e9, ["maximum"] = 1e9 };
    /// <summary>
    /// Restricts a value to the given strings through enum. The caller's array supplies the allowed
    /// set.
    /// </summary>
    private static JsonObject Choice(string[] choices) => new()
        { ["enum"] = new JsonArray(choices.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()) };
    /// <summary>
    /// Describes a fixed-length coordinate array. In the triple form the third slot must equal 0,
    /// so [10, 20, 0] passes and [10, 20, 5] fails. items false forbids entries beyond the
    /// prefixItems, and min/max items fixes the length at 2 or 3.
    /// </summary>
    private static JsonObject Point(bool triple)
    {
        JsonObject d = new()
        {
            ["type"] = "array",
            ["minItems"] = triple ? 3 : 2, ["maxItems"] = triple ? 3 : 2
        };
        // Each slot calls Number() again instead of reusing one node, because a node already
        // attached to a parent cannot be added to a second one.
        d["prefixItems"] = triple ? new JsonArray(Number(), Number(), new JsonObject { ["const"] = 0 })
            : new JsonArray(Number(), Number());
        d["items"] = false;
        d["description"] = "WCS XY/Z0 drawing millimeters; no coordinate-frame inference.";
        return d;
    }
    /// <summary>
    /// A text value capped at 4096 characters. The empty string is allowed.
    /// </summary>
    private static JsonObject Literal() => new()
    {
        ["type"] = "string", ["maxLength"] = 4096,
        ["description"] = "Single-line native literal without Fields, formatting or CAD percent codes; empty is permitted."
    };
    /// <summary>
    /// Schema for an array of attribute value items keyed by definition handle. In editing mode
    /// each item must also carry expected_value, the current value it is compared against.
    /// </summary>
    private static JsonObject Attributes(bool editing)
    {
        JsonObject item = new()
        {
            ["attribute_definition_handle"] = Handle(), ["value"] = Literal()
        };
        // Only the edit form gets expected_value. The creation form has no prior value to check.
        if (editing) item["expected_value"] = Literal();
        JsonObject result = new() { ["type"] = "array" };
        result["items"] = O(item, editing
            ? ["attribute_definition_handle", "expected_value", "value"]
            : ["attribute_definition_handle", "value"]);
        result["description"] = editing
            ? "Sparse actual variable AttributeDefinition identities and exact current expected_value. No definition or tag editing."
            : "Sparse actual variable AttributeDefinition identities; omitted values use native definition defaults. [] is permitted.";
        return result;
    }
    /// <summary>
    /// Input schema for creating a block-content MLeader balloon. type and content_type are fixed
    /// by const, so this schema only admits the MLeader block case.
    /// </summary>
    internal static JsonObject Create()
    {
        JsonObject properties = new()
        {
            ["type"] = new JsonObject { ["const"] = "MLeader" },
            ["content_type"] = new JsonObject { ["const"] = "block" },
            ["layer"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 },
            ["vertices"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 2,
                ["items"] = Point(false),
                ["description"] = "Ordered native line vertices, arrow first; XY millimeters."
            },
            ["block_position"] = Point(false),
            ["block_handle"] = Handle(),
            ["block_scale"] = Number(true),
            ["block_rotation"] = Number(),
            ["block_connection_type"] = Choice(MLeaderInstanceValidation442.BlockConnections),
            ["mleader_style"] = new JsonObject
            { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 },
            ["attributes"] = Attributes(false)
        };
        // layer, block_scale, block_rotation and block_connection_type are left out of required,
        // so they may be omitted; the description gives their defaults.
        JsonObject r = O(properties, "type", "content_type", "vertices", "block_position",
            "block_handle", "mleader_style", "attributes");
        r["description"] = "Create a real native BlockContent MLeader balloon using a local ordinary static symbol containing curves/Text/MText/single-line AttributeDefinition members, without Fields or annotation contexts. Unitless/Millimeters source only, no implicit unit conversion. Existing definition and source geometry are retained. block_scale is positive uniform native scale (default1), block_rotation is radians (default0), block_connection_type defaults ConnectExtents. One initial native line; block position/scale/rotation and attribute values use set_mleader_instance with actual read state. Existing branch/vertex topology editors retain their MText-content scope. " + Guidance;
        return r;
    }
    /// <summary>
    /// Input schema for the single set_mleader_instance operation, which combines sparse property
    /// changes with block attribute edits.
    /// </summary>
    internal static JsonObject Operation()
    {
        JsonObject p = new()
        {
            ["content_position_wcs"] = Point(true),
            ["text_height"] = Number(true),
            ["text_style_handle"] = Handle(),
            ["arrow_size"] = Number(),
            ["arrow_symbol_handle"] = Handle(),
            ["landing_gap"] = Number(),
            ["dogleg_length"] = Number(),
            ["enable_landing"] = new JsonObject { ["type"] = "boolean" },
            ["enable_dogleg"] = new JsonObject { ["type"] = "boolean" },
            ["enable_frame_text"] = new JsonObject { ["type"] = "boolean" },
            ["text_alignment"] = Choice(MLeaderStyleValidation337.TextAlignments),
            ["text_angle_type"] = Choice(MLeaderStyleValidation337.TextAngles),
            ["text_attachment_left"] = Choice(MLeaderStyleValidation337.HorizontalAttachments),
            ["text_attachment_right"] = Choice(MLeaderStyleValidation337.HorizontalAttachments),
            ["block_scale"] = Number(true),
            ["block_rotation"] = Number(),
            ["block_connection_type"] = Choice(MLeaderInstanceValidation442.BlockConnections)
        };
        // Setting minimum replaces the -1e9 bound that Number() put there, so these three values
        // range from 0 to 1e9. The ! is sound because all three keys were added just above.
        foreach (string name in new[] { "arrow_size", "landing_gap", "dogleg_length" })
            p[name]!["minimum"] = 0;
        // handles must hold exactly one handle. The token must be 64 hex digits, and only
        // operation, handles and token are required.
        JsonObject add = O(new()
        {
            ["operation"] = new JsonObject { ["const"] = "set_mleader_instance" },
            ["handles"] = new JsonObject
            { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = Handle() },
            ["instance_token"] = new JsonObject
            { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" },
            ["properties"] = O(p),
            ["block_attributes"] = Attributes(true)
        }, "operation", "handles", "instance_token");
        // Requires at least one real change. Either a properties object with at least one key, or
        // a block_attributes array with at least one item, must be present. A request carrying
        // only operation, handles and token fails both branches, and so does one with properties
        // {} and nothing else.
        add["anyOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray("properties"), ["properties"] = new JsonObject { ["properties"] = new JsonObject { ["minProperties"] = 1 } } },
            new JsonObject { ["required"] = new JsonArray("block_attributes"), ["properties"] = new JsonObject { ["block_attributes"] = new JsonObject { ["minItems"] = 1 } } });
        add["description"] = "Edit one retained native MText/block-content MLeader in Model or active ordinary Paper. Sole token-bound operation; combine sparse properties and explicit block attribute values. Read geometry.instance_editing first. All native branches, line identities and arrow targets remain. Text-only properties require MText content; block-only properties/attributes require BlockContent. Every requested stored value is checked; unrequested source definition/raw text/metadata are retained. Width/landing/content layout may reflow through native setters; no analytic layout oracle. " + Guidance;
        return add;
    }
    /// <summary>
    /// Output shape of a read instance. Its token pattern accepts only uppercase hex, and complete
    /// must be the literal true. The nested properties, lines, branches and content are constrained
    /// only as objects or arrays of objects.
    /// </summary>
    internal static JsonObject Read() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject
        {
            ["instance_token"] = new JsonObject
            { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
            ["complete"] = new JsonObject { ["const"] = true },
            ["properties"] = new JsonObject { ["type"] = "object" },
            ["lines"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object" } },
            ["branches"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object" } },
            ["content"] = new JsonObject { ["type"] = "object" },
            ["scope"] = new JsonObject { ["type"] = "string" }
        },
        ["required"] = new JsonArray("instance_token", "complete", "properties", "lines", "branches", "content", "scope")
    };
}

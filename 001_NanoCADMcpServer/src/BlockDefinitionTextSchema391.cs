/*
 * Builds JSON Schema node trees for editing Text and MText members inside a block definition.
 * Input describes the set_block_definition_text request, and Read describes the inspection result
 * a client reads first, with the caller's reference schema copied into every reference slot. Small
 * factories build the fragments, and Object assembles closed objects from them.
 * BlockTemplateSchema391 copies the insert schema from BlockWriteSchema and adjusts it into a
 * nested BlockReference member schema.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
internal static class BlockDefinitionTextSchema391
{
    /// <summary>
    /// Each helper returns a new node on every call because a JsonNode can have only one parent,
    /// and attaching one instance under two properties throws.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    /// <summary>
    /// The handle is 1 to 16 hexadecimal digits in either case, so "1A2f" passes, while "G1" or a
    /// 17-digit string fails.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$", ["minLength"] = 1, ["maxLength"] = 16 };
    /// <summary>
    /// The token is exactly 64 uppercase hexadecimal characters, so lowercase a-f is rejected.
    /// </summary>
    private static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" };
    /// <summary>
    /// Builds a closed object schema: additionalProperties is false and every field passed in is
    /// required, so this helper cannot make a field optional.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        JsonObject properties = []; JsonArray required = [];
        // A repeated name overwrites the earlier property schema but is added to required twice.
        foreach (var field in fields) { properties[field.Name] = field.Schema; required.Add(field.Name); }
        return new() { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties, ["required"] = required };
    }
    /// <summary>
    /// Only the exact kind "Text" gets the 4096 limit and the single-line description; any other
    /// kind, including "MText", gets 8192.
    /// </summary>
    private static JsonObject Content(string kind) => new()
    {
        ["type"] = "string",
        ["maxLength"] = kind == "Text" ? 4096 : 8192,
        ["description"] = kind == "Text"
            ? "Literal single-line stored TextString; empty allowed. No control characters, Fields (%<) or CAD percent codes (%%)."
            : "Exact canonical literal native MText Contents; empty allowed. Paragraphs use \\P, literal backslash/braces/caret use the existing native reversible codec. Up to4096 decoded/8192 encoded characters and2048 per paragraph. No Fields, percent codes, controls or inline formatting.",
    };
    /// <summary>
    /// Builds one oneOf branch: the type const tells the branches apart, and expected_text and text
    /// share that kind's length limit.
    /// </summary>
    private static JsonObject Member(string kind) => Object(
        ("handle", Handle()), ("type", new() { ["const"] = kind }),
        ("expected_text", Content(kind)), ("text", Content(kind)));
    /// <summary>
    /// The request needs the operation const, a definition handle, the 64-character token, and at
    /// least one member matching the Text or the MText branch.
    /// </summary>
    internal static JsonElement Input()
    {
        JsonObject schema = Object(
            ("operation", new() { ["type"] = "string", ["const"] = "set_block_definition_text" }),
            ("definition_handle", Handle()), ("expected_definition_token", Token()),
            ("members", new() { ["type"] = "array", ["minItems"] = 1, ["items"] = new JsonObject { ["oneOf"] = new JsonArray(Member("Text"), Member("MText")) } }));
        schema["description"] = "Replace literal static labels in existing direct native Text/MText members of one ordinary local shared block definition. Read inspect_block.definition_text_editing by definition or insertion handle for its current token, exact content and readiness. Changes affect every actual Model/Paper/nested insertion, retaining native members, insertion identity/placement and literal occurrence attributes. Text retains its left/center/right alignment anchor and formatting; native glyph origin for nondefault justification may change. MText retains its stored Location anchor, frame/style/explicit column settings and appearance while native layout reflows the replacement Contents. NoColumns Width stays fixed; column envelopes and dynamic count/heights can change without resetting the stored column widths/gutter/height-mode/flow. Selected and related definitions must be observed ordinary XY2D primitive/text/local static nested graphs; native model/3D/custom/Field-bearing data require their owning route. No AttributeDefinition/default edits, occurrence-attribute synchronization, kind conversion, explode or redefine. Select actual direct member handles once, with exact expected_text and one operation in a separate request. Selected labels and actual referring insertion layers must be writable for native graphics notification; dependent/dynamic/annotative sources and persistent label associations are protected. Shared stored-text editing does not change definition units or insertion scale, and is available from Model or Paper. Result changes.children reports the edited labels and actual insertions marked for redraw. Refresh inspect_block and inspect the useful titleblock/symbol view. Undo/rollback is not guaranteed.";
        // Returns a JsonElement here, whereas Read returns a mutable JsonObject.
        return JsonSerializer.SerializeToElement(schema);
    }
    internal static JsonObject Read(JsonObject reference)
    {
        // Round-trips the reference through JSON text so each use gets its own copy that can be
        // attached under a new parent.
        JsonObject Ref() => JsonNode.Parse(reference.ToJsonString())!.AsObject();
        JsonObject Nullable(JsonObject value) => new()
        {
            ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" }),
        };
        JsonObject member = Object(
            ("ref", Ref()),
            ("type", new() { ["type"] = "string", ["enum"] = new JsonArray("Text", "MText") }),
            ("contents", Text()),
            ("plain_text", Nullable(Text())),
            ("eligible", new() { ["type"] = "boolean" }),
            ("unavailable_reason", Nullable(Text())));
        // A null definition_token is allowed here, while Input requires a 64-character one.
        return Object(
            ("definition_ref", Ref()), ("definition_name", Text()),
            ("coordinate_system", new() { ["const"] = "parent_definition" }),
            ("definition_token", Nullable(Token())), ("can_edit", new() { ["type"] = "boolean" }),
            ("unavailable_reason", Nullable(Text())),
            ("members", new() { ["type"] = "array", ["items"] = member }),
            ("referencing_insertions", new() { ["type"] = "array", ["items"] = Ref() }));
    }
}
internal static class BlockTemplateSchema391
{
    /// <summary>
    /// Reuses the insert request's property schemas and then narrows them.
    /// </summary>
    internal static JsonObject Reference()
    {
        // Parsing the raw text gives a mutable copy, so the edits below leave the element from
        // BlockWriteSchema.Insert unchanged.
        JsonObject schema = JsonNode.Parse(BlockWriteSchema.Insert().GetRawText())!.AsObject();
        JsonObject properties = schema["properties"]!.AsObject();
        // The operation property is replaced by a type discriminator, and layer is fixed to "0".
        properties.Remove("operation");
        properties["type"] = new JsonObject { ["type"] = "string", ["const"] = "BlockReference" };
        properties["layer"] = new JsonObject { ["type"] = "string", ["const"] = "0", ["default"] = "0" };
        // Expects the insert schema to have a position property; otherwise the null-forgiving
        // access throws a NullReferenceException.
        properties["position"]!["description"] = "Position in the new parent definition's local XY millimeters; the existing child definition's base_point is handled by native BlockTransform.";
        // Replaces the whole required list, so any other fields the insert schema required become
        // optional here.
        schema["required"] = new JsonArray("type", "definition_handle", "position");
        schema["description"] = "Ordinary nested static symbol using an already existing native Millimeters definition. Positive uniform scale(default1), radians rotation(default0), visible variable root attributes from attribute_values or their actual definition defaults. Preserve the child graph and all its existing occurrence values. Dependencies cannot refer to handles created in this request; no dynamic/xref/Field/custom/associative graph or assembly mates.";
        return schema;
    }
}

/*
 * Builds the closed read schema for the attribute values owned by a shared block definition,
 * together with its members and referencing insertions. The caller supplies the reference schema,
 * and a fresh deep clone is placed at each position where it is used. The Object helper makes
 * every listed field required and rejects extra properties.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class NestedAttributeSchema393
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Nullable(JsonObject value) => new() { ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" }) };
    private static JsonObject Array(JsonObject value) => new() { ["type"] = "array", ["items"] = value };
    /// <summary>
    /// The tuple order sets both the property order and the required order. A repeated name would
    /// overwrite its property but appear twice in required.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields) { properties[field.Name] = field.Schema; required.Add(field.Name); }
        return new() { ["type"] = "object", ["properties"] = properties, ["required"] = required, ["additionalProperties"] = false };
    }

    internal static JsonObject Read(JsonObject reference)
    {
        // Each call returns a separate copy, because one JsonNode cannot sit under several
        // parents. It also leaves the caller's object unchanged.
        JsonObject Ref() => (JsonObject)reference.DeepClone();
        // Nullable fields such as definition_token are still required, so they must be present
        // even when their value is null.
        var schema = Object(
            ("definition_ref", Ref()),
            ("definition_token", Nullable(Text())),
            ("coordinate_system", Text()),
            ("can_edit", Bool()),
            ("unavailable_reason", Nullable(Text())),
            ("members", Array(Object(
                ("block_ref", Ref()),
                ("attribute_ref", Ref()),
                ("tag", Text()),
                ("content_type", Text()),
                ("contents", Text()),
                ("can_edit", Bool()),
                ("unavailable_reason", Nullable(Text()))))),
            ("referencing_insertions", Array(Ref())));
        schema["description"] = "Actual direct nested owned attribute values of this shared definition. Token covers full membership/source/consumer observations and is independent of hierarchy depth or selected attribute subset. Use owner_definition_handle and expected_definition_token in set_attribute_text; every actual Model/Paper/nested consumer shares the result. Ordinary literal variable single-line or existing literal multiline values only; no AttributeDefinition/default synchronization, kind conversion or occurrence flattening.";
        return schema;
    }
}

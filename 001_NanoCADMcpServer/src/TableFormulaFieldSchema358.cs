/*
 * Builds the JSON Schema for a read-side record that describes a table cell's formula Field as a
 * closed object with thirteen properties, all of them required. Small factories create fresh type
 * nodes, Object builds both the property map and the required list from one list of tuples, and
 * Read adds the description before it returns.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class TableFormulaFieldSchema358
{
    /// <summary>
    /// Each call returns a new node because a JsonNode can have only one parent, so reusing one
    /// instance for two properties would throw.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Boolean() => new() { ["type"] = "boolean" };
    /// <summary>
    /// Properties and required come from the same tuples, so every listed field is mandatory. For
    /// example, Object(("handle", Text())) yields properties {handle:{type:string}} and required
    /// ["handle"]. A repeated name would make the JsonObject constructor throw.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Node)[] fields)
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = new JsonObject(fields.Select(field => new KeyValuePair<string, JsonNode?>(field.Name, field.Node))),
            ["required"] = new JsonArray(fields.Select(field => JsonValue.Create(field.Name)).ToArray())
        };
    }
    internal static JsonObject Read()
    {
        JsonObject schema = Object(
            ("handle", Text()),
            ("owner_handle", Text()),
            ("runtime_type", Text()),
            ("field_code", Text()),
            ("object_reference_code", Text()),
            ("evaluator_id", Text()),
            ("format", Text()),
            ("evaluation_options", Text()),
            ("filing_options", Text()),
            ("is_text_field", Boolean()),
            ("has_fields", Boolean()),
            ("private_state_complete", Boolean()),
            ("scope", Text()));
        schema["description"] = "Actual local Field bound by this native Table cell's nonempty stored formula and native HasFormula flag. Its identity, actual owner, readable unevaluated code/evaluator/format/options are observed. Private Field data and child-field internals have no complete public inventory and remain explicitly unobserved. This never treats an external Field as a scalar, evaluates a Field, or supplies a substitute value.";
        return schema;
    }
}

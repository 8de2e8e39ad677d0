using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Small JSON Schema pieces shared by the operation schemas that mirror a contract parser field by
/// field. Every call returns a new node, so a piece can be placed under one parent only.
/// </summary>
internal static class SchemaParts
{
    internal static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(name => (JsonNode)JsonValue.Create(name)!).ToArray())
    };
    internal static JsonObject Const(string value) => new() { ["type"] = "string", ["const"] = value };
    internal static JsonObject Text(int max) => new() { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = max };
    internal static JsonObject Enum(params string[] values) => new() { ["type"] = "string", ["enum"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()) };
    internal static JsonObject Bool() => new() { ["type"] = "boolean" };
    internal static JsonObject Number(double min, double max) => new() { ["type"] = "number", ["minimum"] = min, ["maximum"] = max };
    internal static JsonObject Integer(int min) => new() { ["type"] = "integer", ["minimum"] = min };
    internal static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>A braced native GUID such as {0123ABCD-0000-0000-0000-00000000FFFF}.</summary>
    internal static JsonObject Id() => new() { ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$" };
    /// <summary>A 64-hex SHA-256 token; the contracts accept either case.</summary>
    internal static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" };
    internal static JsonObject Point(int size, double limit = 1_000_000) => new()
    {
        ["type"] = "array", ["minItems"] = size, ["maxItems"] = size, ["items"] = Number(-limit, limit)
    };
    internal static JsonObject Array(JsonObject items, int minItems = 1) => new() { ["type"] = "array", ["minItems"] = minItems, ["items"] = items };
    /// <summary>
    /// A modify_entities item: operation const, the selected handles (maxItems 1 where the parser
    /// demands exactly one target) and the parser's own fields, required in the order given.
    /// </summary>
    internal static JsonObject Edit(string operation, bool single, string description, params (string Name, JsonObject Schema, bool Required)[] fields)
    {
        var handles = Array(Handle());
        handles["uniqueItems"] = true;
        if (single) handles["maxItems"] = 1;
        var properties = new JsonObject { ["operation"] = Const(operation), ["handles"] = handles };
        foreach (var field in fields) properties[field.Name] = field.Schema;
        var schema = Object(properties, ["operation", "handles", .. fields.Where(f => f.Required).Select(f => f.Name)]);
        schema["description"] = description;
        return schema;
    }
}

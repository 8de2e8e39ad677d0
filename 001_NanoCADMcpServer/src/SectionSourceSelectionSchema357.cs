/*
 * Builds the closed output schema for reading a section's source settings. It holds a fixed set of
 * string fields plus a list of mode entries, and each entry carries its kind, flags, options and
 * source handles. Every property at each level is required, and no other properties are allowed.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Closed strict JSON Schema for bounded Section-source recovery.</summary>
internal static class SectionSourceSelectionSchema357
{
    private static JsonObject Text() => new() { ["type"] = "string" };

    private static JsonObject Array(JsonObject value) => new()
    {
        ["type"] = "array", ["items"] = value
    };

    /// <summary>
    /// Keeps a field required while letting it be null: the value must match the given schema or be
    /// JSON null.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new()
    {
        ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" })
    };

    /// <summary>
    /// Adds each field name to both properties and required, so nothing here is optional; a value
    /// that may be absent is expressed with Nullable instead.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields)
        {
            properties[field.Name] = field.Schema;
            required.Add(field.Name);
        }

        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    internal static JsonObject Read() => Object(
        ("section_id", Text()),
        ("section_handle", Text()),
        ("settings_handle", Text()),
        ("settings_owner_handle", Nullable(Text())),
        ("current_section_type", Text()),
        ("modes", Array(Object(
            ("kind", Text()),
            ("generation_flags", new JsonObject { ["type"] = "integer" }),
            ("generation_options", Text()),
            ("source_handles", Array(Text()))))),
        ("scope", Text()));
}

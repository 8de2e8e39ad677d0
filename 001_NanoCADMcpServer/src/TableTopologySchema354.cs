/*
 * Builds JSON Schema fragments, as System.Text.Json nodes, for table structure changes: a list of
 * explicit formula replacements, an object of workflow notes, and a per-operation change record
 * whose source schema comes from the caller. Every object schema is built by the Object helper, so
 * each of its fields is required and no other property is allowed. The small helpers return a new
 * node on each call because a JsonNode can belong to only one parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class TableTopologySchema354
{
    /// <summary>
    /// A new instance is returned on each call because one JsonNode cannot be attached under two
    /// parents.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    /// <summary>
    /// Accepts integers from 0 through 2147483647, so negative row, column or count values fail
    /// validation.
    /// </summary>
    private static JsonObject Integer() => new()
    {
        ["type"] = "integer",
        ["minimum"] = 0,
        ["maximum"] = int.MaxValue
    };
    private static JsonObject Array(JsonNode item) => new()
    {
        ["type"] = "array",
        ["items"] = item
    };
    /// <summary>
    /// Each listed field becomes both a property and a required name, and additionalProperties
    /// false rejects any other key. For example, ("row", Integer()) and ("formula", Text()) give
    /// required ["row","formula"] in the order given.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Schema)[] fields)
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
    /// <summary>
    /// An item schema of row, column and formula, all required, wrapped in an array that must hold
    /// at least one entry.
    /// </summary>
    internal static JsonObject Replacements()
    {
        var replacement = Array(Object(
            ("row", Integer()),
            ("column", Integer()),
            ("formula", Text())));
        replacement["minItems"] = 1;
        replacement["description"] = "Optional explicit replacement for an existing retained formula selected by BEFORE-operation row/column. Formula uses AFTER-operation Table coordinates. Required if deleting an individual referenced cell or an entire referenced aggregate range; no invented #REF or dropped term. Can replace an unsupported stored same-table formula explicitly. Deleted formula cells cannot receive replacements. Existing datatype/unit/format/layout remain.";
        return replacement;
    }

    /// <summary>
    /// Every field is a required string, except operations, which is an array of strings.
    /// </summary>
    internal static JsonObject Workflow() => Object(
        ("operations", Array(Text())),
        ("structural_references", Text()),
        ("inserted_ranges", Text()),
        ("removed_references", Text()),
        ("formula_replacements", Text()),
        ("inserted_values", Text()),
        ("row_default_type_observation", Text()));

    /// <summary>
    /// The reference schema is deep-cloned because the caller may already have attached it
    /// elsewhere, or may pass it to several calls. table_token must be exactly 64 uppercase hex
    /// characters. native_value accepts a number or null, and evaluation_unavailable_reason accepts
    /// a string or null.
    /// </summary>
    internal static JsonObject Change(JsonNode reference) => Object(
        ("operation_index", Integer()),
        ("source", reference.DeepClone()),
        ("operation", Text()),
        ("index", Integer()),
        ("count", Integer()),
        ("before_rows", Integer()),
        ("before_columns", Integer()),
        ("rows", Integer()),
        ("columns", Integer()),
        ("table_token", new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^[0-9A-F]{64}$"
        }),
        ("formulas", Array(Object(
            ("before_row", Integer()),
            ("before_column", Integer()),
            ("row", Integer()),
            ("column", Integer()),
            ("action", Text()),
            ("before_formula", Text()),
            ("planned_formula", Text()),
            ("formula", Text()),
            ("data_type", Text()),
            ("unit_type", Text()),
            ("native_value", new JsonObject
            {
                ["anyOf"] = new JsonArray(
                    new JsonObject { ["type"] = "number" },
                    new JsonObject { ["type"] = "null" })
            }),
            ("evaluation_unavailable_reason", new JsonObject
            {
                ["type"] = new JsonArray("string", "null")
            })))),
        ("reference_policy", Text()),
        ("evaluated_values", Text()));
}

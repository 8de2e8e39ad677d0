/*
 * Builds two JSON Schemas for filling a rectangle of table cells with formulas. Operation
 * describes the request and Read describes a capability record. Shared helpers build fresh string,
 * index and closed-object nodes. Object takes the required keys separately from the properties, so
 * a property is optional when its name is left out of that list. Each call builds a new tree, so a
 * caller can change the returned object without affecting later calls.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class TableFormulaRangeSchema350
{
    /// <summary>
    /// Unlike the helper in the field schema, this one attaches a description to every string node
    /// it creates.
    /// </summary>
    private static JsonObject Text(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description
    };
    /// <summary>
    /// additionalProperties false rejects any key that is not in fields. The required names are not
    /// checked against fields here, so a required name that is missing from fields would go
    /// unnoticed.
    /// </summary>
    private static JsonObject Object(JsonObject fields, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = fields,
        ["required"] = new JsonArray(required.Select(key => JsonValue.Create(key)).ToArray())
    };
    /// <summary>
    /// Accepts a non-negative 32-bit index: -1 or values above int.MaxValue fail validation, while
    /// 0 is valid. A new node per call gives each of the four range bounds its own parent.
    /// </summary>
    private static JsonObject Index() => new()
    {
        ["type"] = "integer",
        ["minimum"] = 0,
        ["maximum"] = int.MaxValue
    };
    internal static JsonObject Operation()
    {
        // All four bounds are required, but the schema does not compare first with last. Any check
        // on their order is left to the code that runs the operation.
        JsonObject range = Object(new JsonObject
        {
            ["first_row"] = Index(),
            ["last_row"] = Index(),
            ["first_column"] = Index(),
            ["last_column"] = Index()
        }, "first_row", "last_row", "first_column", "last_column");
        // This string has no pattern, so the formula syntax described here is documentation only
        // and is not validated by the schema.
        JsonObject formula = Text("Formula for the top-left destination anchor: same-table A1 arithmetic or documented SUM/AVERAGE/COUNT with comma-separated individual cells and top-left:bottom-right rectangles. $ anchors retain their row/column in relative filling. Native kernel evaluates every result.");
        // handles must hold exactly one string of 1 to 16 hex digits in either case. table_token
        // must be exactly 64 uppercase hex digits, so a lowercase token fails. data_format is the
        // only property that is not in the required list.
        JsonObject schema = Object(new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "fill_table_formula_range" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                }
            },
            ["table_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-F]{64}$"
            },
            ["range"] = range,
            ["formula"] = formula,
            ["relative_references"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "true shifts unanchored references by each cell's row/column displacement from the rectangle top-left; false writes the same exact expression in every selected anchor."
            },
            ["unit_type"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(NanoCAD.Contracts.TableValueEditingValidation336.UnitTypes.Select(item => JsonValue.Create(item)).ToArray())
            },
            ["data_format"] = Text("Optional native result format; omission retains each cell's current stored format.")
        }, "operation", "handles", "table_token", "range", "formula", "relative_references", "unit_type");
        schema["description"] = "Fill one existing native Table rectangle with stored formulas in Model or active ordinary Paper. Select only complete editable anchors; covered merged cells are refused. Fresh complete table_token, native identity/owners/metadata, untouched inputs/formulas/appearance/topology and local cycles remain checked. Aggregates ignore ordinary empty or nonnumeric String cells; arithmetic references require numeric scalars/formulas. No external links, fields, named references, topology changes or spreadsheet evaluator. Result Double units are explicit and not converted. Native cache/layout can reflow; inspect actual stored expressions, values and readability. Recovery and Undo are not guaranteed.";
        return schema;
    }

    /// <summary>
    /// Returns a closed object with five required members, two string arrays and three strings.
    /// Unlike Operation, it adds no root description.
    /// </summary>
    internal static JsonObject Read()
    {
        // The array items are only typed as strings, with no enum, so the schema accepts any
        // operation or function names.
        JsonObject fields = new()
        {
            ["operations"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" }
            },
            ["aggregate_functions"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" }
            },
            ["range_scope"] = Text("Native supported same-table syntax."),
            ["relative_fill"] = Text("Explicit reference shift semantics."),
            ["evaluated_values"] = Text("Actual native evaluation observation boundary.")
        };
        return Object(fields, "operations", "aggregate_functions", "range_scope", "relative_fill", "evaluated_values");
    }
}

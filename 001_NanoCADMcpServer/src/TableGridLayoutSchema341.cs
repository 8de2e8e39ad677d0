/*
 * Builds the JSON Schema for the `set_table_grid_layout` operation. The result is a closed object
 * that takes exactly one table handle, a table token and one or more cell anchors, and each anchor
 * carries a list of grid-line edits. The `Object` helper seals every nested object, and the local
 * builders nest inside one another: `GridLine` goes in `Anchor`, which goes in the operation. The
 * allowed grid-line names come from `TableGridLayoutValidation341.Lines`, so the schema and the
 * validation code read one shared list.
 */
using System.Linq;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class TableGridLayoutSchema341
{
    /// <summary>
    /// Setting `additionalProperties` to false makes any key not listed in `properties` fail
    /// validation. Each name in `required` must be present. If no names are passed, `required` is
    /// an empty array.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(value => (JsonNode)value).ToArray())
    };

    internal static JsonObject Operation()
    {
        // Returns a new node on every call, because a `JsonNode` can have only one parent and
        // `row` and `column` each need their own copy. The range 0 to `int.MaxValue` keeps indices
        // non-negative and within a 32-bit int.
        static JsonObject Index() => new()
        {
            ["type"] = "integer",
            ["minimum"] = 0,
            ["maximum"] = int.MaxValue
        };

        // Only `line` is required by `Object`; the `anyOf` added below also demands at least one
        // of the two settings.
        static JsonObject GridLine()
        {
            JsonObject result;
            result = Object(new JsonObject
            {
                ["line"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(TableGridLayoutValidation341.Lines
                        .Select(value => (JsonNode)value).ToArray())
                },
                ["line_style"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("Single","Double")
                },
                ["double_spacing"] = new JsonObject
                {
                    ["type"] = "number",
                    ["minimum"] = 0,
                    ["maximum"] = 1e+9,
                    ["description"] =
                        "Stored native separation of double grid lines in drawing millimeters. Zero is accepted as native input; feasibility is decided by the native setter. In Single style this remains a dormant stored setting."
                }
            }, "line");
            // With this `anyOf`, an entry that names only a line, such as `{"line": X}`, is
            // rejected. `{"line": X, "double_spacing": 0}` passes, because it has a setting.
            _ = result["anyOf"] = new JsonArray(new JsonObject{
                ["required"] = new JsonArray("line_style") },
                new JsonObject{ ["required"] = new JsonArray("double_spacing") });
            return result;
        }

        // Describes one cell by its zero-based row and column. A cell with an empty `grids` array
        // fails `minItems`.
        JsonObject Anchor() => Object(new JsonObject
        {
            ["row"] = Index(),
            ["column"] = Index(),
            ["grids"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = GridLine()
            }
        }, "row", "column", "grids");

        // `handles` must hold exactly one string of 1 to 16 hex digits, in either case.
        // `table_token` must be exactly 64 uppercase hex digits, so a lowercase token is rejected.
        // `cells` needs at least one anchor.
        JsonObject operation = Object(new JsonObject
        {
            ["operation"] = new JsonObject
            {
                ["type"] = "string",
                ["const"] = "set_table_grid_layout"
            },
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
            ["cells"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = Anchor()
            }
        }, "operation", "handles", "table_token", "cells");
        // The description is added after `Object` builds the node, so it sits next to the
        // generated keys as plain text for clients.
        operation["description"] =
            "Edit native Single/Double grid line style and stored double-line spacing on selected anchors of one existing Table in Model or active ordinary Paper. Read geometry.editing.table_token and resolve appearance_id in appearance_formats for current native grid fields. Use distinct single grid slots; select merged ranges by their top-left anchor. Conflicting requests for the same physical adjacent border fail before writing. Native shared-border normalization is allowed only for corresponding requested grid fields/masks; other grid appearance, raw scalar content, explicit overrides, table identity/plane and metadata remain checked. HorizontalInside/VerticalInside address native stored inside-grid slots; no visible interior line is promised for a single cell or merged range. Empty and single String/Long/Double scalar anchors, including retained formatted strings, are supported without content creation. Retained single-content formulas keep their stored expressions while native caches/reflow are observed. External/non-formula external/non-formula fields, data links, blocks and multiple contents need their owning adapter. No font/content/style reassignment. One operation per request. Native minimum sizes and automatic content scale can reflow; inspect the actual table. Native rollback/Undo is not guaranteed.";
        return operation;
    }
}

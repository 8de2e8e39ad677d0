/*
 * Produces one JSON Schema per operation name listed by TableValueEditingValidation336. The
 * set_table_style operation gets a schema that takes a table style handle, and every other
 * operation gets a schema for a list of typed cell values. Both kinds fix the operation name with
 * const, allow exactly one table handle, require a 64-character uppercase hex table_token, and
 * share one long description with an operation-specific tail. The data type and unit enums also
 * come from TableValueEditingValidation336, so the allowed values follow that class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class TableValueEditingSchema336
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    /// <summary>
    /// Each string is wrapped as a JsonValue in the enum array, so the schema accepts only those
    /// exact, case-sensitive strings.
    /// </summary>
    private static JsonObject Enum(params string[] values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray())
    };
    /// <summary>
    /// Accepts one to sixteen hex digits in either case, so "1A" and "1a" both pass but an empty
    /// string fails.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// All given fields are listed as required and additionalProperties is false, so a request must
    /// supply every field and nothing else.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        foreach (var field in fields) properties[field.Name] = field.Schema;
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = new JsonArray(fields.Select(f => (JsonNode)JsonValue.Create(f.Name)!).ToArray())
        };
    }

    /// <summary>
    /// An iterator, so the schemas are built lazily and rebuilt on each enumeration. Every node is
    /// created inside the loop, which keeps each yielded schema free of nodes shared with another.
    /// </summary>
    internal static IEnumerable<JsonObject> Operations()
    {
        foreach (var op in TableValueEditingValidation336.Operations)
        {
            // minItems and maxItems both equal to 1 allow exactly one table handle per request.
            var handles = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = Handle()
            };
            var token = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-F]{64}$",
                ["description"] = "Fresh complete inspect_objects geometry.editing.table_token; includes raw values/types/units, stored format, merge/cell state, sizes, style and resident identity. Reacquire after each native edit."
            };
            JsonObject schema;
            // The operation name decides the schema shape: a style handle for set_table_style, and
            // a cells array for any other name.
            if (op == "set_table_style")
            {
                schema = Object(
                    ("operation", new JsonObject { ["type"] = "string", ["const"] = op }),
                    ("handles", handles), ("table_token", token),
                    ("table_style_handle", Handle()));
            }
            else
            {
                // data_format is a plain string with no pattern, so an empty string passes schema
                // validation.
                var format = Text();
                format["description"] = "Native scalar data-format string. Empty requests the native empty/default format; a resolved nonempty stored default is reported with a warning and remains readable. Nonempty explicit format must retain the requested stored string. The resident SDK resolves syntax; this is not a formula, display text or an implicit unit conversion.";
                // row and column use Index, which limits them to 0 through 2147483647. The value
                // field accepts a number or a string until the allOf rules below narrow it.
                var value = Object(
                    ("row", Index()), ("column", Index()),
                    ("data_type", Enum(TableValueEditingValidation336.DataTypes)),
                    ("unit_type", Enum(TableValueEditingValidation336.UnitTypes)),
                    ("value", new JsonObject { ["anyOf"] = new JsonArray(
                        new JsonObject { ["type"] = "number" }, Text()) }),
                    ("data_format", format));
                // These conditional rules narrow value by data_type. Long allows only integers
                // from -2147483648 to 2147483647, Double allows any number, and String allows text
                // up to 4096 characters and forces unit_type to Unitless. For example, data_type
                // "Long" with value 3.5 fails. A data_type with no rule here is limited only by
                // the number-or-string anyOf.
                value["allOf"] = new JsonArray(
                    new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject {
                        ["data_type"] = new JsonObject { ["const"] = "Long" } } },
                        ["then"] = new JsonObject { ["properties"] = new JsonObject { ["value"] = new JsonObject {
                            ["type"] = "integer", ["minimum"] = int.MinValue, ["maximum"] = int.MaxValue } } } },
                    new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject {
                        ["data_type"] = new JsonObject { ["const"] = "Double" } } },
                        ["then"] = new JsonObject { ["properties"] = new JsonObject {
                        ["value"] = new JsonObject { ["type"] = "number" } } } },
                    new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject {
                        ["data_type"] = new JsonObject { ["const"] = "String" } } },
                        ["then"] = new JsonObject { ["properties"] = new JsonObject {
                            ["value"] = new JsonObject { ["type"] = "string", ["maxLength"] = 4096 },
                            ["unit_type"] = new JsonObject { ["const"] = "Unitless" } } } });
                // cells must contain at least one entry and has no maximum.
                schema = Object(
                    ("operation", new JsonObject { ["type"] = "string", ["const"] = op }),
                    ("handles", handles), ("table_token", token),
                    ("cells", new JsonObject {
                        ["type"] = "array", ["minItems"] = 1, ["items"] = value }));
            }
            // The shared text is always emitted, and the ternary appends the style wording or the
            // scalar-value wording depending on the operation.
            schema["description"] = "Existing exact native Table in Model or active ordinary Paper, one operation per request, with fresh complete table_token. Supported content is zero or one native scalar String/Long/Double or retained formula per anchor, without fields/links/multiple content. Setting a scalar explicitly replaces only the selected old formula; unselected stored expressions remain, while dependent native results/text may recalculate. Use set_table_cell_formula to change a supported expression. No table reconstruction or geometry replacement. Existing plane, owner, row/column topology, merge ranges and unselected raw contents remain. Native GenerateLayout can change observed row heights/column widths when content or inherited style needs space; this is reported with a warning and current sizes stay readable. Inspect actual readability/spacing; use resize_table for an explicit size change. Native recovery/Undo is not guaranteed; unknown is not success. " +
                (op == "set_table_style"
                    ? "Assign an existing ordinary local native TableStyle from get_structure table_styles, can_reference=true, with compatible inherited native cell-style names. Existing explicit table/cell/content/grid overrides remain; inherited effective fonts, colors, margins and grids may follow the new style. Visible text glyph coverage is checked for changed inherited fonts; retained inline font runs or unavailable font coverage produce a warning requiring visual review, not a claim of verified glyph coverage. Known missing glyphs in the changed ordinary base font remain an error. No override clearing or forced old-default overrides; raw values/types/units, merge ranges and placement remain."
                    : "Set typed native scalar literals with explicitly declared scalar native unit and exact native format. Long is signed Int32; Double is finite. Plain String/Unitless values let labels in an existing numeric table remain editable, with the same4096-character literal policy. Values are passed unchanged in native storage conventions, with no assumed degree/percentage/currency conversion. Read raw native_value/data_type/unit_type separately from displayed text. A selected empty anchor creates one value; other empty cells stay empty. Select merged cells by their top-left anchor. Format/content protection remains enforced.");
            yield return schema;
        }
    }
    /// <summary>
    /// The same nonnegative Int32 bounds as the other integer fields, built new on each call so
    /// every row and column property owns its node.
    /// </summary>
    internal static JsonObject Index() => new() { ["type"]="integer", ["minimum"]=0, ["maximum"]=int.MaxValue };
}

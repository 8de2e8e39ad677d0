/*
 * Builds JSON Schema fragments as JsonObject trees for table style requests and for their
 * readback. Operations yields one closed request schema per name in
 * TableStyleValidation337.Operations, each embedding Properties, which nests per-row settings
 * built by RoleBackground and RoleGrids. ReadProperties describes the properties object returned
 * for an existing style, and ChangeOutput describes one change result. Helpers return a new node
 * on each call because a JsonNode can have only one parent. Allowed enum values come from the
 * validation classes, so schema and validation read the same lists.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class TableStyleSchema337
{
    /// <summary>
    /// The anchored pattern accepts one to sixteen hex digits in either case, so "2A" passes while
    /// "0x2A" or an empty string fails.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// Exactly 64 hex characters are required; shorter or longer tokens fail the anchored pattern.
    /// </summary>
    private static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" };
    /// <summary>
    /// The given strings are copied into a JsonArray of string nodes; an empty array yields an enum
    /// that no value can match.
    /// </summary>
    private static JsonObject Enum(string[] values) => new() { ["type"] = "string", ["enum"] = new JsonArray(values.Select(value => (JsonNode)value).ToArray()) };
    /// <summary>
    /// With zero true, 0 is allowed through the inclusive minimum; with zero false, 0 is excluded.
    /// Both cases cap at 1e6 inclusive, so a margin of 0 passes and a text height of 0 fails.
    /// </summary>
    private static JsonObject Length(bool zero)
    {
        var node = new JsonObject { ["type"] = "number" };
        // Only the keyword name depends on zero; the bound value is 0 in both cases.
        node[zero ? "minimum" : "exclusiveMinimum"] = 0; node["maximum"] = 1e6; return node;
    }
    /// <summary>
    /// Requires exactly three integers, each from 0 to 255.
    /// </summary>
    private static JsonObject Rgb() => new() { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 255 } };
    internal static JsonObject RoleBackground()
    {
        // With mode "color", the inner oneOf demands exactly one colour form, so giving both
        // color_aci and color_rgb fails because both branches match, and giving neither also
        // fails. Here ACI may run from 0 to 256.
        var color = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray { (JsonNode)"mode" },
            ["properties"] = new JsonObject { ["mode"] = new JsonObject { ["const"] = "color" }, ["color_aci"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 256 }, ["color_rgb"] = Rgb() },
            ["oneOf"] = new JsonArray
            {
                new JsonObject { ["required"] = new JsonArray { (JsonNode)"color_aci" } },
                new JsonObject { ["required"] = new JsonArray { (JsonNode)"color_rgb" } }
            }
        };
        // The two branches cannot both match, since their mode constants differ. A "none"
        // background carrying colour keys is rejected by additionalProperties false.
        return new JsonObject
        {
            ["oneOf"] = new JsonArray
            {
                new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = new JsonObject { ["mode"] = new JsonObject { ["const"] = "none" } }, ["required"] = new JsonArray { (JsonNode)"mode" } },
                color
            }
        };
    }
    /// <summary>
    /// At least one grid entry is needed. minProperties 2 means each entry sets line plus at least
    /// one more setting, so {"line": ...} alone fails. The not/required pair forbids giving both
    /// colour forms while allowing neither. Lineweights must be one of the integers in
    /// ModifyValidation.Lineweights.
    /// </summary>
    internal static JsonObject RoleGrids() => new()
    {
        ["type"] = "array", ["minItems"] = 1, ["items"] = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["minProperties"] = 2, ["required"] = new JsonArray { (JsonNode)"line" },
            ["properties"] = new JsonObject { ["line"] = Enum(TableEditingValidation.GridLines), ["visible"] = new JsonObject { ["type"] = "boolean" }, ["color_aci"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 256 }, ["color_rgb"] = Rgb(), ["lineweight_hundredth_mm"] = new JsonObject { ["type"] = "integer", ["enum"] = new JsonArray(ModifyValidation.Lineweights.Select(value => (JsonNode)value).ToArray()) } },
            ["not"] = new JsonObject { ["required"] = new JsonArray { (JsonNode)"color_aci", (JsonNode)"color_rgb" } }
        }
    };
    /// <summary>
    /// minProperties 1 rejects an empty properties object, so a request must name at least one
    /// setting to change.
    /// </summary>
    private static JsonObject Properties()
    {
        // Each row entry needs row_type plus at least one setting. Its colour ACI range is 1 to
        // 255, narrower than the 0 to 256 used for backgrounds and grids.
        var row = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["minProperties"] = 2, ["required"] = new JsonArray { (JsonNode)"row_type" },
            ["properties"] = new JsonObject
            {
                ["row_type"] = Enum(TableStyleValidation337.RowTypes), ["text_height"] = Length(false), ["alignment"] = Enum(TableStyleValidation337.Alignments),
                ["text_style_handle"] = Handle(), ["color_aci"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 255 }, ["color_rgb"] = Rgb(), ["background"] = RoleBackground(), ["grids"] = RoleGrids()
            },
            ["not"] = new JsonObject { ["required"] = new JsonArray { (JsonNode)"color_aci", (JsonNode)"color_rgb" } }
        };
        return new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["minProperties"] = 1,
            ["properties"] = new JsonObject
            {
                ["description"] = new JsonObject { ["type"] = "string", ["description"] = "Native Unicode description; empty string clears it. Actual request/readback bytes apply." },
                ["horizontal_margin"] = Length(true), ["vertical_margin"] = Length(true),
                ["rows"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = row }
            }
        };
    }
    /// <summary>
    /// Select is lazy, so each enumeration builds new schema objects. Create requests name a base
    /// style, its token and a new name, while every other operation names the style itself, its
    /// token and the expected current name.
    /// </summary>
    internal static IEnumerable<JsonObject> Operations() => TableStyleValidation337.Operations.Select(operation =>
    {
        // Only an exact match with "create_table_style" counts as create; any other operation name
        // gets the edit shape.
        var isCreate = operation == "create_table_style";
        var required = new JsonArray { (JsonNode)"operation", (JsonNode)(isCreate ? "base_style_handle" : "handle"), (JsonNode)(isCreate ? "base_style_token" : "table_style_token"), (JsonNode)(isCreate ? "name" : "expected_name") };
        // Edits must carry properties, while create may omit it and keep the cloned defaults.
        if (!isCreate) required.Add("properties");
        // The keys in properties and in required are both chosen from isCreate, so each required
        // name always has a matching property definition.
        return new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject { ["const"] = operation, ["type"] = "string" },
                [isCreate ? "base_style_handle" : "handle"] = Handle(), [isCreate ? "base_style_token" : "table_style_token"] = Token(),
                [isCreate ? "name" : "expected_name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 },
                ["properties"] = Properties()
            },
            ["required"] = required,
            ["description"] = $"One ordinary local reusable native TableStyle per request, from Model or Paper. Read a fresh properties.properties.editing.table_style_token from get_structure table_styles. {(isCreate ? "Clone an existing native style and post it under a distinct unused name; source/default identity stays. Ordinary native Table consumers can remain linked to the original style and are not refreshed or reassigned by creation. Actual borrowed source reference headers/ownership/membership are preserved without consumer edit eligibility or cell reads; opaque consumer contents are unobserved and no consumer is edited/refreshed. Source-owned extension/template/dependency graphs still require native owner remapping. " : "Edit the existing style by identity. Rendered defaults inspect every referring native table before setters. Actual multiple-content cells support ordinary String/Long/Double scalar slots with exact current order/value/type/unit/raw bits/data formats/layout and per-cell/per-slot overrides retained. Field/block/formula slots within a multiple-content consumer, links and unproved critical ownership still require their owning propagation adapter. Existing single-content adapters retain their separate scopes. Native row-role and named font/height observations govern inherited defaults; no locale-name aliases or reset of explicit overrides are inferred. Description-only edits do not touch referring tables. ")}Selected TitleRow/HeaderRow/DataRow defaults include dormant/suppressed roles. Text heights/margins are drawing lengths and require an actual Millimeters drawing; description/alignment/fonts/colors alone are settings. Raw table contents, merge/placement and explicit overrides stay; inherited layout may reflow. Detached cloning proves source-copy defaults, metadata and borrowed-edge isolation; requested defaults are applied/verified in the actual owning drawing. Actual resident row/global/named defaults and font coverage are checked before explicit Table layout, with bounded field diagnostics for mismatches. Existing local font identity is resolved and actual visible text checked honestly; retained inline runs/unavailable coverage produce warnings. Use the separate native lifecycle branch for rename/current selection. Selected role backgrounds and six distinct grid defaults support visibility/color/native lineweight; explicit cell/grid overrides remain. No delete, suppression, arbitrary named-cell-style lifecycle or template assignment. Native Undo/rollback is not guaranteed."
        };
    });
    /// <summary>
    /// Builds a closed object from the given fields; calling it with no required names yields an
    /// empty required array.
    /// </summary>
    private static JsonObject Object(JsonObject fields, params string[] required) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false, ["properties"] = fields, ["required"] = new JsonArray(required.Select(value => (JsonNode)value).ToArray())
    };
    /// <summary>
    /// Accepts either the given schema or JSON null; the value node becomes a child here, so
    /// callers pass a freshly built node.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new() { ["anyOf"] = new JsonArray { value, new JsonObject { ["type"] = "null" } } };
    /// <summary>
    /// Readback fields are mostly checked by type only. Ranges apply only through the reused Rgb,
    /// Handle and Token helpers and the row_type enum.
    /// </summary>
    internal static JsonObject ReadProperties()
    {
        var color = Object(new JsonObject
        {
            ["method"] = new JsonObject { ["type"] = "string" }, ["aci"] = Nullable(new JsonObject { ["type"] = "integer" }), ["rgb"] = Nullable(Rgb())
        }, "method", "aci", "rgb");
        // DeepClone is needed because color itself is later attached as content_color; adding an
        // already parented node to a second parent throws InvalidOperationException.
        var grid = Object(new JsonObject
        {
            ["line"] = new JsonObject { ["type"] = "string" }, ["color"] = color.DeepClone(), ["lineweight"] = new JsonObject { ["type"] = "integer" }, ["visible"] = new JsonObject { ["type"] = "boolean" }
        }, "line", "color", "lineweight", "visible");
        // content_color takes the original color node and background_color takes a clone, so every
        // colour slot has its own instance.
        var row = Object(new JsonObject
        {
            ["row_type"] = Enum(TableStyleValidation337.RowTypes), ["text_height"] = new JsonObject { ["type"] = "number" }, ["alignment"] = new JsonObject { ["type"] = "string" },
            ["text_style_handle"] = Nullable(Handle()), ["content_color"] = color, ["background_none"] = new JsonObject { ["type"] = "boolean" }, ["background_color"] = color.DeepClone(),
            ["grids"] = new JsonObject { ["type"] = "array", ["items"] = grid }
        }, "row_type", "text_height", "alignment", "text_style_handle", "content_color", "background_none", "background_color", "grids");
        // Only editable is required; the token and unavailable_reason may be absent.
        var editing = Object(new JsonObject
        {
            ["editable"] = new JsonObject { ["type"] = "boolean" }, ["table_style_token"] = Token(), ["unavailable_reason"] = new JsonObject { ["type"] = "string" }
        }, "editable");
        // lifecycle and cell_style_names are defined but left out of the required list, so
        // readback may omit them.
        return Object(new JsonObject
        {
            ["description"] = new JsonObject { ["type"] = "string" },
            ["horizontal_margin"] = new JsonObject { ["type"] = "number" },
            ["vertical_margin"] = new JsonObject { ["type"] = "number" },
            ["rows"] = new JsonObject { ["type"] = "array", ["items"] = row },
            ["editing"] = editing,
            ["lifecycle"] = NativeStyleLifecycleSchema352.Read(),
            ["cell_style_names"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Observed exact native named CellStyles. Cell layout may select these names only from the table's current local TableStyle; this list alone does not establish editability of the style record."
            }
        }, "description", "horizontal_margin", "vertical_margin", "rows", "editing");
    }
    /// <summary>
    /// operation_index, both references, the token and a non-negative affected_table_count are
    /// required, while changed_named_cell_styles and warnings are optional.
    /// </summary>
    internal static JsonObject ChangeOutput()
    {
        // The local functions return a new node on each call, because style_ref and source_ref
        // each need their own instance. The "#/$defs/ref" pointer resolves only if the enclosing
        // root schema defines $defs.ref.
        JsonObject Ref() => new() { ["$ref"] = "#/$defs/ref" };
        JsonObject Strings() => new() { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } };
        return Object(new JsonObject { ["operation_index"] = new JsonObject { ["type"] = "integer" }, ["style_ref"] = Ref(), ["source_ref"] = Ref(), ["table_style_token"] = Token(), ["affected_table_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 }, ["changed_named_cell_styles"] = Strings(), ["warnings"] = Strings() }, "operation_index", "style_ref", "source_ref", "table_style_token", "affected_table_count");
    }
}

/*
 * Builds JSON Schemas, returned as JsonElement, for three drawing-view operations: changing a view
 * group's sources, renaming a view, and adding a child view. Small helpers create fresh handle,
 * name and view-target property schemas. Each public method assembles its own property map and
 * passes it to Branch, which wraps it in a closed object schema. No state is shared between calls,
 * and every call builds new nodes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Exact V345 schemas for view source/name/child operations. They are deliberately
/// close to the native operations: source change preserves the view object, rename
/// changes no geometry, and child creation has one explicit direction/origin/scale.
/// </summary>
internal static class DrawingViewLifecycleSchema345
{
    /// <summary>
    /// A handle is 1 to 16 hex digits, such as "2A0F". A new node is built on each call because a
    /// JsonNode can have only one parent, so one instance placed in two spots would throw.
    /// </summary>
    private static JsonObject Handle() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
    };

    private static JsonObject Name() => new()
    {
        ["type"] = "string",
        ["minLength"] = 1,
        ["maxLength"] = 4096
    };

    /// <summary>
    /// Returns a property map rather than a whole object schema. Sources embeds it as the item
    /// properties, while Rename and Child add their own fields to it at top level.
    /// </summary>
    private static JsonObject Target() => new()
    {
        ["layout_handle"] = Handle(),
        ["handle"] = Handle(),
        ["expected_name"] = Name(),
        ["view_token"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = "^[0-9A-Fa-f]{64}$",
            ["description"] = "Current get_drawing_views token for this exact view and owning layout."
        }
    };

    /// <summary>
    /// Mutates the caller's properties and required nodes and attaches them to the new tree, so
    /// callers must pass instances not attached anywhere else.
    /// </summary>
    private static JsonElement Branch(string operation, JsonObject properties, JsonArray required,
        string description)
    {
        properties["operation"] = new JsonObject { ["type"] = "string", ["const"] = operation };
        // Index 0 puts "operation" first in the required list. For Rename this gives operation,
        // layout_handle, handle, expected_name, view_token and name.
        required.Insert(0, "operation");
        // additionalProperties false makes any unlisted key fail validation. Serializing turns the
        // mutable node tree into a read-only JsonElement.
        return JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = required,
            ["properties"] = properties,
            ["description"] = description
        });
    }

    public static JsonElement Sources()
    {
        const string Op = "set_drawing_view_sources";
        // Each target must be a closed object carrying all four Target fields. source_handles
        // needs at least one handle, and duplicates are rejected.
        var p = new JsonObject
        {
            ["targets"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = false,
                    ["required"] = new JsonArray("layout_handle", "handle", "expected_name", "view_token"),
                    ["properties"] = Target()
                }
            },
            ["source_handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["uniqueItems"] = true,
                ["items"] = Handle()
            }
        };
        return Branch(Op, p, new JsonArray("targets", "source_handles"),
            "Sole operation. Change the native source set of an explicit complete ordinary "
            + "root-view/descendant group in Model or Paper. Views with attached local or "
            + "outer cuts are excluded. Sources are current addressable top-level Model solids. "
            + "Include every existing descendant and retain any native history host among the "
            + "new sources. Keep source bodies, view identities, ownership, placement, scales "
            + "and display. Section/slice/break sources require their owning adapter. Native "
            + "reattachment updates reactors; recovery/Undo is not guaranteed.");
    }

    public static JsonElement Rename()
    {
        const string Op = "rename_drawing_view";
        // Rename addresses a single view, so the Target fields sit at top level instead of inside
        // an array.
        var p = Target();
        p["name"] = Name();
        return Branch(Op, p, new JsonArray("layout_handle", "handle", "expected_name",
            "view_token", "name"),
            "Sole operation. Rename one current native DrawingView in place using its existing "
            + "layout/ref/token. Views with attached local or outer cuts are excluded. "
            + "Use an unused view name; preserve sources, tree, section and history. No "
            + "reconstruction or source edit. Native recovery/Undo is not guaranteed.");
    }

    public static JsonElement Child()
    {
        const string Op = "add_drawing_view_child";
        var p = Target();
        p["name"] = Name();
        // Exactly eight direction values are accepted, and matching is case-sensitive.
        p["direction"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("top", "bottom", "left", "right",
                "iso_top_left", "iso_top_right", "iso_bottom_left", "iso_bottom_right")
        };
        // An origin must hold exactly two numbers, X then Y.
        p["origin"] = new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 2,
            ["maxItems"] = 2,
            ["items"] = new JsonObject { ["type"] = "number" },
            ["description"] = "WCS XY millimeters in the parent's active Model/Paper space."
        };
        // exclusiveMinimum 0 rejects zero and negative scales, while any positive value such as
        // 0.5 or 2 passes.
        p["model_scale"] = new JsonObject
        {
            ["type"] = "number",
            ["exclusiveMinimum"] = 0,
            ["description"] = "Native DScale denominator; 2 draws at half size. New child design scale is1."
        };
        // This flag is not in the required list below, so it can be omitted. The default keyword
        // only documents false and does not insert it.
        p["align_on_parent"] = new JsonObject
        {
            ["type"] = "boolean",
            ["default"] = false,
            ["description"] = "Retain the native parent alignment. Supply an origin consistent with the intended projection alignment."
        };
        // Seven fields besides operation are mandatory here. align_on_parent is the only optional
        // property.
        return Branch(Op, p, new JsonArray("layout_handle", "handle", "expected_name",
            "view_token", "name", "direction", "origin", "model_scale"),
            "Sole operation. Add one native child to an ordinary healthy root projection in "
            + "its active owning Model/Paper space. Parents with attached local or outer cuts "
            + "are excluded. Copy its actual sources/projection basis and preserve the retained "
            + "tree/history. Placement is explicit; align_on_parent selects native alignment for "
            + "subsequent parent edits. Section/slice/break parents require their owning adapter. "
            + "Return both retained parent and created child refs; recovery/Undo is not guaranteed.");
    }
}

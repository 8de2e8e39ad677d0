/*
 * Builds the JSON Schema that validates the arguments of a create_drawing_views request and
 * returns it as a JsonElement. Create assembles the whole schema as a System.Text.Json.Nodes tree.
 * It calls Vector for every coordinate field, so 2D placements and 3D basis vectors share one
 * numeric range. Then it serializes the tree. No state is kept between calls, and each call builds
 * a new tree.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Holds no fields, so Create and Vector can be called in any order and any number of times.
/// </summary>
internal static class DrawingViewCreateSchema
{
    /// <summary>
    /// Returns the complete request schema. Property constraints, the choice of source and the tool
    /// description are all nested inside one root object.
    /// </summary>
    public static JsonElement Create()
    {
        // The oneOf branches only list required keys, so a payload must carry exactly one source
        // key. If it sends both source_handle and source_scope, two branches match and oneOf
        // fails. If it sends none, no branch matches. With additionalProperties false, unknown
        // keys are rejected here, inside projection_plane and in each projected_views item. The
        // handle pattern accepts 1 to 16 hex digits: "2A" passes, but "0x2A" and a 17-digit string
        // fail. projected_views allows at most 7 items, the same as the number of direction values
        // listed. The schema "default" of third_angle is an annotation only, so validation does
        // not insert it. scale is limited to 0.001 through 1000 inclusive.
        var root = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("operation", "name_prefix", "front_origin", "scale"),
            ["oneOf"] = new JsonArray(
                new JsonObject { ["required"] = new JsonArray("source_handle") },
                new JsonObject { ["required"] = new JsonArray("source_handles") },
                new JsonObject { ["required"] = new JsonArray("source_scope") }),
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject { ["const"] = "create_drawing_views", ["type"] = "string" },
                ["source_handle"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                },
                ["source_handles"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["uniqueItems"] = true,
                    ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" },
                    ["description"] = "Bodies projected together into each view. No body-count ceiling."
                },
                ["source_scope"] = new JsonObject
                {
                    ["type"] = "string",
                    ["const"] = "all_model_solids",
                    ["description"] = "Project all top-level direct and native solid bodies in Model Space together. Resolved inside nanoCAD at the requested revision; no need to send every handle. This scope excludes bodies nested in block insertions."
                },
                ["layout_handle"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
                    ["description"] = "Optional explicit active ordinary Paper layout from get_structure. Requires root target_space paper and CVPORT1. Omit for the existing Model creation route. Fresh native sheet objects only; no retained layout transfer."
                },
                ["name_prefix"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
                ["front_origin"] = Vector(2),
                ["top_origin"] = Vector(2),
                ["projection_method"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("first_angle", "third_angle"),
                    ["default"] = "third_angle",
                    ["description"] = "Orthographic placement convention. In first_angle, Top is below Front and a right-side view is to its left. In third_angle, Top is above Front and a right-side view is to its right. Explicit isometric placements keep their named quadrants."
                },
                ["projection_plane"] = new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = false,
                    ["required"] = new JsonArray("origin", "x_axis", "y_axis"),
                    ["properties"] = new JsonObject
                    {
                        ["origin"] = Vector(3),
                        ["x_axis"] = Vector(3),
                        ["y_axis"] = Vector(3)
                    },
                    ["description"] = "Optional root projection basis in WCS: perpendicular unit x_axis/y_axis, normal=x_axis cross y_axis. For a +Z plan use origin [0,0,0], x_axis [1,0,0], y_axis [0,1,0]. The root still has the native name/direction Front; child directions are relative to this basis, not fixed WCS axes. Omission retains the legacy native plane with normal +X. Inspect returned projection planes and the image when choosing views."
                },
                ["projected_views"] = new JsonObject
                {
                    ["type"] = "array",
                    ["maxItems"] = 7,
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["additionalProperties"] = false,
                        ["required"] = new JsonArray("direction", "origin"),
                        ["properties"] = new JsonObject
                        {
                            ["direction"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["enum"] = new JsonArray("bottom", "left", "right", "iso_top_left", "iso_top_right", "iso_bottom_left", "iso_bottom_right")
                            },
                            ["origin"] = Vector(2)
                        }
                    }
                },
                ["scale"] = new JsonObject { ["type"] = "number", ["minimum"] = 0.001, ["maximum"] = 1000 }
            },
            ["description"] = "Add an associated view group from one source_handle, a source_handles set, or source_scope all_model_solids in Model Space: root Front, optional Top (omit top_origin to skip), and optional projected_views. Source bodies are projected together; use a prefix whose generated names are unused. Each additional direction is unique. Bottom/Left/Right align with Front; isometric origins lie in the matching quadrant, at least 0.001 mm away per applicable axis. Sole operation. Named Millimeters drawing; current layer 0 and pre-created local VIEWS layer must be available. Create VIEWS separately with create_layer because its automatic creation cannot be rolled back reliably. WCS XY placements; optional Top shares Front X and is above it. Projection basis is independent of placement. Scale is native DScale denominator (2 draws at one-half size), applied to ALL views in the new group. Names append Front/Top/Bottom/Left/Right/IsoTopLeft/IsoTopRight/IsoBottomLeft/IsoBottomRight. No source transformation, section, retained layout transfer, annotation attachment, save or implicit fit. Optional layout_handle with target_space paper creates the same genuine linked projection group in that exact active native Paper sheet, while source bodies remain in Model. Placements then mean sheet XY millimeters. Paper creation returns drawing_view_creation_results with actual native document/source/tree identity and projection observation. Refresh get_drawing_views for lifecycle tokens and inspect rendered detail; empty/unavailable native geometry is disclosed. No document or source body-count ceiling."
        };
        // Converts the node tree into a JsonElement, which is the type the method returns.
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Describes a numeric array of exactly count items. Vector(2) accepts [10, -5] and rejects
    /// [10] or [1, 2, 3]. Each item must lie between -1,000,000 and 1,000,000 inclusive. Create
    /// uses it for XY placements (count 2) and for the projection basis origin and axes (count 3).
    /// </summary>
    internal static JsonObject Vector(int count)
    {
        // A new object is returned on every call. A JsonNode can have only one parent, so sharing
        // one instance between front_origin, top_origin and the other vector properties would make
        // the later insertions throw.
        return new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = count,
            ["maxItems"] = count,
            ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1000000, ["maximum"] = 1000000 }
        };
    }
}

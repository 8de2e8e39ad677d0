/*
 * Builds the JSON Schema that validates a set_viewport_view request and returns it as a
 * JsonElement. The request must name the operation, a layout handle, a viewport handle and a
 * nested properties object. Each editable field in that object is a bounded number, a fixed-length
 * coordinate array, a boolean or an array of hex handles. Number and Handle make a fresh fragment
 * for each use, because a JsonNode can belong to only one parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class ViewportWriteSchema
{
    public static System.Text.Json.JsonElement Edit()
    {
        // Replacing the inclusive maximum with exclusiveMaximum gives the range [0, Tau), so a
        // full turn has to be sent as 0.
        var angle = Number(0, System.Math.Tau); angle.Remove("maximum"); angle["exclusiveMaximum"] = System.Math.Tau;
        // minProperties 1 rejects an empty edit, and additionalProperties false rejects any key
        // not listed here.
        var properties = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["minProperties"] = 1,
            ["properties"] = new JsonObject
            {
                ["view_center"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Number(-1e9, 1e9) },
                ["center"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Number(-1e9, 1e9) },
                ["width"] = Number(1e-6, 1e9),
                ["height"] = Number(1e-6, 1e9),
                ["view_height"] = Number(1e-9, 1e9),
                ["twist_angle"] = angle,
                ["is_locked"] = new JsonObject { ["type"] = "boolean" }
            }
        };
        // The indexer returns the nested properties object assigned above, so the fields added
        // next join the same set.
        var field = (JsonObject)properties["properties"]!;
        field["is_on"] = new JsonObject { ["type"] = "boolean" };
        field["view_direction"] = new JsonObject { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = Number(-1e9, 1e9), ["description"] = "Nonzero WCS camera direction vector. Target and view_center are preserved unless supplied." };
        field["view_target"] = new JsonObject { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = Number(-1e9, 1e9) };
        // uniqueItems rejects a repeated handle, while an empty array stays valid.
        field["frozen_layer_handles"] = new JsonObject { ["type"] = "array", ["uniqueItems"] = true, ["items"] = Handle(), ["description"] = "Replace this viewport's frozen layer set using existing local layer handles; empty thaws all. Other viewports and global layer states are preserved. The request and complete readback use actual serialized byte budgets; no layer-count ceiling." };
        // All four top-level keys are required, and no other keys are allowed at that level.
        var schema = new JsonObject { ["type"] = "object", ["additionalProperties"] = false }; schema["properties"] = new JsonObject { ["operation"] = new JsonObject { ["const"] = "set_viewport_view" }, ["layout_handle"] = Handle(), ["handle"] = Handle(), ["properties"] = properties }; schema["required"] = new JsonArray("operation", "layout_handle", "handle", "properties"); schema["description"] = "Existing native rectangular paper viewport belonging to the explicit layout; no perspective/clipping/proxy/fields/extension data; viewport number1 is protected. Optional center/width/height change the paper frame in millimeters. view_center and view_height use model millimeters, view_target is WCS XYZ, view_direction is a nonzero WCS vector; twist_angle radians. Unspecified model framing is preserved when resizing the frame; height/view_height determines scale. Read get_structure viewports after commit to verify. On/off and viewport frozen layers are editable; other settings are preserved. A locked viewport requires explicit is_locked=false for camera/frame/frozen-layer edits. Enabling requires the explicit paper layout already active. ROLLBACK_NOT_GUARANTEED: native viewport activation may survive a failed transaction; inspect actual state before further writes. At most16 distinct handles; separate structural family; no implicit layout switching or save.";
        return System.Text.Json.JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// Both bounds are inclusive, and the caller gets a new object it can change without affecting
    /// other fields.
    /// </summary>
    internal static JsonObject Number(double min, double max)
    {
        return new() { ["type"] = "number", ["minimum"] = min, ["maximum"] = max };
    }
    /// <summary>
    /// The pattern is anchored at both ends and accepts 1 to 16 hex digits in either case.
    /// </summary>
    internal static JsonObject Handle()
    {
        return new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    }
}

/*
 * Builds the input JSON Schema for create_viewport as a closed object in which every property is
 * required, then serializes it to a JsonElement. Sizes are bounded to 1e-6..1e9, points to two
 * coordinates within ±1e9, and handles to 1–16 hex digits.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Guarded ordinary native paper-viewport creation.</summary>
internal static class ViewportCreateSchema
{
    /// <summary>Sheet-preserving layout viewport creation.</summary>
    public static JsonElement Create()
    {
        // Starts from the inclusive 0..2π range, then swaps the upper bound for exclusiveMaximum,
        // so twist_angle lies in [0, 2π). A value of 0 is accepted, while Math.Tau itself is
        // rejected.
        var rotation = Number(0, Math.Tau);
        rotation.Remove("maximum");
        rotation["exclusiveMaximum"] = Math.Tau;
        // Keep the required list and properties in step. A required key missing from properties
        // could never be supplied, because additionalProperties is false.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray
            {
                "operation", "layout_handle", "layer_handle", "center", "width", "height",
                "view_center", "view_height", "twist_angle", "is_on", "is_locked"
            },
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject { ["const"] = "create_viewport" },
                ["layout_handle"] = Handle(),
                ["layer_handle"] = Handle(),
                ["center"] = Point(),
                ["width"] = Number(1e-6, 1e9),
                ["height"] = Number(1e-6, 1e9),
                ["view_center"] = Point(),
                ["view_height"] = Number(1e-6, 1e9),
                ["twist_angle"] = rotation,
                ["is_on"] = new JsonObject { ["type"] = "boolean" },
                ["is_locked"] = new JsonObject { ["type"] = "boolean" }
            },
            ["description"] = "ROLLBACK_NOT_GUARANTEED: A started failure can leave viewport changes that need inspection. On/Number are verified after Commit/disposal; a post-commit verification warning means creation was committed but final state still needs inspection. Create an ordinary rectangular XY viewport in an existing initialized paper layout using millimeters. Explicit local visible unlocked layer handle. center/width/height are paper mm; view_center/view_height are model mm; radians for twist. View target is WCS origin, direction +Z, no clipping/perspective/frozen layers. Explicit on/off and lock flags. New viewports per separate batch; frame within ±1e9 mm and scale1e-9..1e9. Existing model/layout inventory has no artificial count cap. Overall viewport, existing geometry and plot settings are preserved. Uninitialized/imperial layouts are refused before writes. Enabled creation requires the requested paper layout already active via manage_document activate_layout. This operation retains that context; no implicit activation, save or printer calls."
        };
        // Serializing with default options turns the mutable node tree into an immutable
        // JsonElement for the caller.
        return JsonSerializer.SerializeToElement(schema, JsonSerializerOptions.Default);
    }

    /// <summary>
    /// Both bounds are inclusive, so Number(1e-6, 1e9) accepts exactly 1e-6 and 1e9 but rejects 0
    /// and negatives.
    /// </summary>
    internal static JsonObject Number(double min, double max) => new() { ["type"] = "number", ["minimum"] = min, ["maximum"] = max };
    internal static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// Describes an [x, y] pair: exactly two numbers, each within ±1e9, e.g. [0, 297].
    /// </summary>
    internal static JsonObject Point() => new()
    {
        ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
        ["items"] = Number(-1e9, 1e9)
    };
}

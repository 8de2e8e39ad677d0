/*
 * Supplies the JSON Schema for a single mirror operation item: a required list of unique handles,
 * two axis points and a copy flag, all in a closed object. Point is internal and returns a new
 * two-number array node on every call, so axis_start and axis_end never share a parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

public static class MirrorAnnotationSchema340
{
    /// <summary>
    /// A new object is built on each call, so callers can attach the result under their own parent
    /// node. Handles are 1 to 16 hex digits in either case and must be distinct within the list.
    /// </summary>
    public static JsonObject Operation() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray("operation", "handles", "axis_start", "axis_end", "copy"),
        ["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "mirror" },
            ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" } },
            ["axis_start"] = Point(), ["axis_end"] = Point(),
            ["copy"] = new JsonObject { ["type"] = "boolean" }
        },
        ["description"] = "Mirror about the vertical WCS plane through two distinct XY axis points, preserving Z. Existing independent planar curves retain their route. Exact ordinary native Table, MLeader, seven Dimension types, nonassociative Hatch, Region and Helix use native definition reflection; copy=true retains the source and reports exact copies, false edits in place. Model or active ordinary Paper owner only. Stored content/style/format and ordinary owned metadata are retained; native world XData follows the reflection. Fields, external reactors, annotative contexts, linked Table cells and associated Hatch boundaries need their owning adapter. Native text orientation/automatic landing follow the object; this does not emulate command-level MIRRTEXT readability. No guaranteed recovery/Undo. Standalone Text/MText and BlockReference mirror are outside this route; bodies use transform_solid mirror."
    };

    /// <summary>
    /// Each point is exactly two numbers, each within plus or minus 1e9. The schema does not check
    /// that the two axis points differ.
    /// </summary>
    internal static JsonObject Point() => new()
    {
        ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
        ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1_000_000_000.0, ["maximum"] = 1_000_000_000.0 }
    };
}

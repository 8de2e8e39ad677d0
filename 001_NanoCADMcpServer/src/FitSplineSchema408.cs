/*
 * Builds the JSON Schema for creating an open fitted Spline from ordered fit points and returns it
 * as a JsonObject. Entity assembles the object schema. Vector2 supplies the fixed-length numeric
 * pair used for every fit point and for both tangents, each with its own description. Workplane
 * rules come from WorkplaneSchema.Input.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class FitSplineSchema408
{
    internal static JsonObject Entity()
    {
        // One description string serves both tangents so they stay worded identically. The 1e-9
        // component rule is stated only in the text, because Vector2 itself only bounds each
        // component to the range -1e9 to 1e9.
        var tangent = "Endpoint tangent vector along the curve's forward parameter direction, in local workplane coordinates (WCS XY by default). Supply both endpoint tangents or omit both for native automatic tangents. Nonzero, with a component of at least 1e-9; passed to the native constructor without normalization.";
        // additionalProperties false rejects any field not listed here, which keeps control-point
        // fields out of this grammar. dependentRequired makes start_tangent and end_tangent
        // all-or-nothing, so a request that supplies only one tangent fails validation.
        var point = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["type"] = new JsonObject { ["type"] = "string", ["const"] = "Spline" },
                ["construction"] = new JsonObject { ["type"] = "string", ["const"] = "fit_points" },
                ["layer"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255, ["default"] = "0" },
                ["workplane"] = WorkplaneSchema.Input(),
                ["fit_points"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 2,
                    ["items"] = Vector2("Ordered local XY fit point in millimeters; these are points on the requested curve, not NURBS control points."),
                    ["description"] = "At least two ordered points. Consecutive points and open endpoints must differ. No fixed point-count cap; actual request bytes govern transport capacity."
                },
                ["fit_tolerance"] = new JsonObject { ["type"] = "number", ["minimum"] = 0.0, ["maximum"] = 1e9, ["description"] = "Requested native fitting tolerance in millimeters. Zero requests interpolation; positive values allow this deviation from supplied points, with ordinary numeric roundoff. Choose it from the task's dimensional requirements." },
                ["start_tangent"] = Vector2(tangent),
                ["end_tangent"] = Vector2(tangent),
            },
            ["required"] = new JsonArray { "type", "construction", "fit_points", "fit_tolerance" },
            ["dependentRequired"] = new JsonObject { ["start_tangent"] = new JsonArray { "end_tangent" }, ["end_tangent"] = new JsonArray { "start_tangent" } },
            ["description"] = "Create an open native cubic (degree 3) fitted Spline from ordered points, with optional paired endpoint tangents and explicit fit tolerance. Local coordinate pairs use the optional explicit workplane; otherwise WCS XY/Z=0. Retains native fitted/NURBS data. This is a smooth Spline representation, not a tangent-arc Polyline, an associative constraint network or a segmented mesh. Existing control-point Spline creation remains a separate grammar; do not mix fit and control-point fields.",
        };
        return point;
    }
    /// <summary>
    /// Builds a new node on every call, so the same shape can sit under several parents. A pair
    /// such as [3.5, -2] passes, while [1, 2, 3] fails on maxItems and [2e9, 0] fails on maximum.
    /// </summary>
    internal static JsonObject Vector2(string description) => new()
    {
        ["type"] = "array",
        ["minItems"] = 2,
        ["maxItems"] = 2,
        ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e9, ["maximum"] = 1e9 },
        ["description"] = description
    };
}

/*
 * Builds the JSON Schemas for spline and ellipse sketch curves. Both share a base with a key, a
 * kind constant and a list of 3D points whose coordinates lie within ±1e6. Each builder then
 * tightens the shared points node in place and adds its own fields. Rules that JSON Schema cannot
 * express, such as knot counts or angle order, appear only in descriptions.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;

/// <summary>Complete spline/ellipse sketch curve schema.</summary>
internal static class NativeSketchCurveSchema445 {
    static JsonObject Numbers()=>new JsonObject{["type"]="array",["items"]=new JsonObject{["type"]="number"}};
    static JsonObject Points()=>new JsonObject{["type"]="array",["items"]=new JsonObject{["type"]="array",["minItems"]=3,["maxItems"]=3,["items"]=new JsonObject{["type"]="number",["minimum"]=-1e6,["maximum"]=1e6}}};
    static JsonObject Base(string kind)=>new JsonObject{
        ["key"]=new JsonObject{["type"]="string",["minLength"]=1,["maxLength"]=64},
        ["kind"]=new JsonObject{["const"]=kind},["points"]=Points()};
    /// <summary>
    /// The property order is kept as given, and only the listed names become required.
    /// </summary>
    static JsonObject Object(JsonObject fields,params string[] required)=>new JsonObject{
        ["type"]="object",["additionalProperties"]=false,["properties"]=fields,
        ["required"]=new JsonArray(required.Select(v=>JsonValue.Create(v)).ToArray())};
    internal static JsonObject Spline() {
        var s=Base("spline");
        // Points returns a JsonObject, so these indexer writes change the points schema already
        // stored in s.
        s["points"]["minItems"]=2;s["points"]["description"]="Complete ordered WCS NURBS control points in the sketch plane; no line-segment approximation. Closed clamped curves repeat their first endpoint control.";
        s["degree"]=new JsonObject{["type"]="integer",["minimum"]=1};
        // The knot count is checked only in the description: 4 controls at degree 3 need 4+3+1=8
        // knots.
        s["knots"]=Numbers();s["knots"]["description"]="Ordered clamped knot vector; count=control count+degree+1, degree+1 knots at each endpoint.";
        // Each weight must be greater than zero. The one-per-control match is described but not
        // enforced.
        s["weights"]=Numbers();s["weights"]["items"]["exclusiveMinimum"]=0;s["weights"]["description"]="Omit or use[] for nonrational NURBS; otherwise supply one positive weight per control.";
        s["closed"]=new JsonObject{["type"]="boolean",["default"]=false};
        // Weights and closed are optional.
        return Object(s,"key","kind","points","degree","knots");
    }
    internal static JsonObject Ellipse() {
        var e=Base("ellipse");
        // Setting both bounds to 3 requires exactly three points.
        e["points"]["minItems"]=3;e["points"]["maxItems"]=3;
        e["points"]["description"]="WCS center, major-axis endpoint and minor-axis endpoint in the sketch plane. Axis vectors must be perpendicular; major radius is at least minor radius.";
        e["start_angle"]=new JsonObject{["type"]="number",["default"]=0};
        // The schema does not check that start_angle is less than end_angle. It only sets defaults
        // of 0 and 2π for a full ellipse.
        e["end_angle"]=new JsonObject{["type"]="number",["default"]=Math.Tau,["description"]="Radians, greater than start_angle with span≤2pi. Omit both angles for a whole native Ellipse."};
        return Object(e,"key","kind","points");
    }
}

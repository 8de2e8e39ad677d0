/*
 * Builds the JSON Schema objects that describe the response to reading an existing native curve.
 * There is one general curve shape and one NURBS spline shape. Small helpers make primitive type
 * nodes, and Object assembles them into closed objects. ReadProperties and Spline build their
 * results from these helpers and share Plane. Every helper constructs new nodes on each call, so a
 * returned schema can be attached under a separate parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>JSON Schema constructors for one native-curve response.</summary>
internal static class NativeCurveInspectionSchema342
{
    static JsonObject Number() => new() { ["type"] = "number" };
    static JsonObject Integer() => new() { ["type"] = "integer" };
    static JsonObject Bool() => new() { ["type"] = "boolean" };
    static JsonObject Text() => new() { ["type"] = "string" };
    static JsonObject Array(JsonObject item)
        => new() { ["type"] = "array", ["items"] = item };
    /// <summary>
    /// A point is a numeric array of exactly three items. The same shape serves for positions,
    /// plane normals and fit tangents.
    /// </summary>
    static JsonObject Point()
    {
        var point = Array(Number());
        point["minItems"] = 3;
        point["maxItems"] = 3;
        return point;
    }
    /// <summary>
    /// The anyOf with null keeps the member required, while still letting its value be null. This
    /// is how length, plane and the unavailable reasons are expressed.
    /// </summary>
    static JsonObject Nullable(JsonObject schema) => new()
    {
        ["anyOf"] = new JsonArray(schema, new JsonObject { ["type"] = "null" })
    };
    /// <summary>
    /// Each name passed here lands in required, and additionalProperties is false. So Object(("a",
    /// X)) accepts only objects whose sole key is a. A repeated name keeps its last schema but is
    /// listed twice in required.
    /// </summary>
    static JsonObject Object(params (string Name, JsonObject Schema)[] members)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, schema) in members)
        {
            properties[name] = schema;
            required.Add(name);
        }
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
            ["additionalProperties"] = false
        };
    }
    internal static JsonObject Plane() => Object(
        ("point", Point()), ("normal", Point()));
    internal static JsonObject ReadProperties()
    {
        var token = Text();
        // Tokens must be exactly 64 uppercase hex digits, so lowercase is rejected here.
        token["pattern"] = "^[0-9A-F]{64}$";
        var parameter = Number();
        parameter["description"] =
            "Current native curve parameter; not necessarily a length, " +
            "radians or a normalized0–1 value.";
        // A node can belong to only one parent, so end_parameter gets a deep clone rather than
        // reusing the parameter node. The clone keeps the same description.
        return Object(
            ("curve_token", token), ("runtime_type", Text()),
            ("start_parameter", parameter),
            ("end_parameter", (JsonObject)parameter.DeepClone()),
            ("closed", Bool()), ("planar", Bool()),
            ("start_point", Point()), ("end_point", Point()),
            ("length", Nullable(Number())),
            ("length_unavailable_reason", Nullable(Text())),
            ("plane", Nullable(Plane())),
            ("plane_unavailable_reason", Nullable(Text())),
            ("inspection_scope", Text()));
    }
    /// <summary>
    /// Fit-point data appears under native_inspection.fit_data. It is null when
    /// fit_data_unavailable_reason explains its absence.
    /// </summary>
    static JsonObject Fit() => Object(
        ("degree", Integer()), ("points", Array(Point())),
        ("fit_tolerance", Number()), ("tangents_exist", Bool()),
        ("start_tangent", Nullable(Point())),
        ("end_tangent", Nullable(Point())),
        ("knot_parameterization", Text()));
    internal static JsonObject Spline()
    {
        var schema = Object(
            ("degree", Integer()),
            ("rational", Bool()), ("periodic", Bool()), ("closed", Bool()),
            ("planar", Bool()), ("has_fit_data", Bool()),
            ("control_points", Array(Point())), ("knots", Array(Number())),
            ("weights", Array(Number())),
            ("control_point_tolerance", Number()), ("knot_tolerance", Number()),
            ("start_parameter", Number()), ("end_parameter", Number()),
            ("start_point", Point()), ("end_point", Point()));
        // native_inspection is inserted after Object has already built the required list. It
        // therefore appears in properties but not in required, which lets responses omit it.
        schema["properties"]["native_inspection"] = Object(
            ("scope", Text()), ("plane", Nullable(Plane())),
            ("plane_unavailable_reason", Nullable(Text())),
            ("fit_data", Nullable(Fit())),
            ("fit_data_unavailable_reason", Nullable(Text())),
            ("fit_constraints_scope", Text()), ("edit_support_scope", Text()),
            ("entity_definition", Object(
                ("degree", Integer()), ("control_point_count", Integer()),
                ("rational", Bool()), ("closed", Bool()))));
        // The description states that no control points, knots or weights are clipped.
        schema["description"] =
            "Complete finite native NURBS data, including periodic/fit/" +
            "high-degree/larger-control representations when its full " +
            "serialized result fits the actual response budget. No " +
            "degree/control count/clamped-knot admission is inferred from " +
            "this read. native_inspection is additive for older bridges " +
            "and reports plane/fit observations and narrower editing " +
            "scope; no controls/knots/weights are silently clipped.";
        return schema;
    }
}

using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// The optional explicit workplane, mirroring DrawingWorkplane.Parse: exactly origin, x_axis and
/// y_axis, three finite numbers each within +/-1000000 mm; the axes must be perpendicular unit
/// vectors, which the parser checks.
/// </summary>
internal static class WorkplaneSchema
{
    internal static JsonObject Input()
    {
        var schema = SchemaParts.Object(new JsonObject
        {
            ["origin"] = SchemaParts.Point(3), ["x_axis"] = SchemaParts.Point(3), ["y_axis"] = SchemaParts.Point(3)
        }, "origin", "x_axis", "y_axis");
        schema["description"] = "Explicit oriented frame: WCS origin and perpendicular unit x_axis/y_axis (no implicit normalization); the normal is x_axis cross y_axis. Omit for WCSXY/Z0.";
        return schema;
    }
}

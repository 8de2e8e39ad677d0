using System.Text.Json.Nodes;
using static NanoCAD.McpServer.SchemaParts;

namespace NanoCAD.McpServer;

/// <summary>Native Wipeout create and boundary edit, mirroring WipeoutValidation431.</summary>
internal static class WipeoutSchema431
{
    /// <summary>ParseCreate: type, layer and a simple polygon boundary of local XY points.</summary>
    internal static JsonObject Create()
    {
        var layer = Text(255);
        layer["default"] = "0";
        var schema = Object(new JsonObject
        {
            ["type"] = Const("Wipeout"), ["layer"] = layer,
            ["boundary"] = Array(Point(2), 3)
        }, "type", "boundary");
        schema["description"] = "Create one native Wipeout mask from a simple polygon boundary of local XY points (optional workplane, otherwise WCSXY/Z0); do not repeat the closing vertex.";
        return schema;
    }

    /// <summary>ParseEdit: set_wipeout_boundary on one Wipeout, bound to its geometry_token.</summary>
    internal static JsonObject Edit() => SchemaParts.Edit("set_wipeout_boundary", true,
        "Replace the boundary of one current native Wipeout with at least three ordered WCS points in the existing mask plane. Read its current geometry_token. Sole operation; refresh its geometry before placement changes.",
        ("expected_geometry_token", Token(), true), ("boundary_world", Array(Point(3), 3), true));
}

/// <summary>The exact closed Line/Arc profile branch (kind=polycurve) of model extrusion profiles.</summary>
internal static class ModelPolycurveSchema
{
    internal static JsonObject Variant()
    {
        var schema = Object(new JsonObject
        {
            ["kind"] = Const("polycurve"), ["vertices"] = Array(Point(2), 2),
            ["bulges"] = Array(Number(-1000, 1000), 2)
        }, "kind", "vertices", "bulges");
        schema["description"] = "Closed Line/Arc profile in local millimeters: one outgoing bulge per vertex, the last belonging to the edge closing back to the first vertex.";
        return schema;
    }
}

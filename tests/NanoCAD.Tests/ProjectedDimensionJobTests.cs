using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Projected dimensions on the drawing views of a Paper layout, end to end through the server and the bridge in the
// stand-in host: each kind binds to a primitive of a view's projection and measures it at the view's scale.
public class ProjectedDimensionJobTests
{
    static object Part(string name, double x, object profile) => new
    {
        type = "Solid3d", kind = "model_extrusion", name, distance = 10, direction = "positive", profile,
        plane = new { origin = new[] { x, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }
    };

    [Fact]
    public async Task Each_projected_kind_measures_its_primitive_on_a_paper_view_at_the_view_scale()
    {
        await using var s = await JobSession.StartAsync();
        await Call(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "part.dwg") }, true);
        // a 40 x 20 plate with a half-round end of radius 10 about (40, 10), and a cylinder of radius 5 about (100, 0)
        var plate = At(await Call(s, "create_entities", new { entities = new[] { Part("Plate", 0, new { kind = "polycurve", vertices = new[] { new[] { 0, 0 }, new[] { 40, 0 }, new[] { 40, 20 }, new[] { 0, 20 } }, bulges = new[] { 0, 1, 0, 0 } }) } }, true), "created.0.handle");
        var cylinder = At(await Call(s, "create_entities", new { entities = new[] { Part("Cyl", 100, new { kind = "circle", center = new[] { 0, 0 }, radius = 5 }) } }, true), "created.0.handle");
        // a 40 x 20 plate whose right end is a 270-degree arc of radius 10 sqrt 2 about (250, 10)
        var cam = At(await Call(s, "create_entities", new { entities = new[] { Part("Cam", 200, new { kind = "polycurve", vertices = new[] { new[] { 0, 0 }, new[] { 40, 0 }, new[] { 40, 20 }, new[] { 0, 20 } }, bulges = new[] { 0, Math.Tan(3 * Math.PI / 8), 0, 0 } }) } }, true), "created.0.handle");
        await Call(s, "modify_structure", new { operations = new[] { new { operation = "create_layer", name = "VIEWS" } } }, true);
        var sheet = At((await Call(s, "get_structure", new { section = "layouts" }, false)).GetProperty("items").EnumerateArray().Single(l => At(l, "name") == "Layout1"), "ref.handle");
        await Call(s, "manage_document", new { action = "activate_layout", layout_handle = sheet }, true);
        foreach (var (source, prefix, origin) in new[] { (plate, "P", new[] { 100.0, 100.0 }), (cylinder, "C", new[] { 250.0, 100.0 }), (cam, "K", new[] { 350.0, 100.0 }) })
            await Call(s, "modify_structure", new { target_space = "paper", operations = new[] { new { operation = "create_drawing_views", layout_handle = sheet, source_handle = source, name_prefix = prefix, front_origin = origin, scale = 2.0,
                projection_plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } } } } }, true);
        var views = (await Call(s, "get_drawing_views", new { layout_handle = sheet }, false)).GetProperty("items").EnumerateArray().ToDictionary(v => At(v, "name"), v => At(v, "ref.handle"));
        async Task<JsonElement[]> Primitives(string view) => (await Call(s, "get_drawing_views", new { layout_handle = sheet, geometry_view_handle = view }, false)).GetProperty("selected_geometry").GetProperty("items").EnumerateArray().ToArray();

        // the plate's front at 1:2 about (100, 100): its edges halved on the sheet, the end arc about (120, 105) of radius 5
        var plateView = await Primitives(views["P Front"]);
        Assert.Equal("[100,100,0]-[120,100,0]", At(plateView[0], "geometry.start") + "-" + At(plateView[0], "geometry.end"));
        var arc = Array.FindIndex(plateView, p => At(p, "geometry.kind") == "circular_arc");
        Assert.Equal(("[120,105,0]", "5"), (At(plateView[arc], "geometry.center"), At(plateView[arc], "geometry.radius")));
        Assert.Equal(("circle", "[300,100,0]", "2.5"), (At((await Primitives(views["C Front"]))[0], "geometry.kind"), At((await Primitives(views["C Front"]))[0], "geometry.center"), At((await Primitives(views["C Front"]))[0], "geometry.radius")));

        async Task<JsonElement> Dimension(string kind, string view, object index, double[] at)
        {
            var entity = JsonSerializer.SerializeToNode(new { type = "Dimension", kind, view_handle = view, dimline_point = at })!.AsObject();
            foreach (var p in JsonSerializer.SerializeToNode(index)!.AsObject().ToList()) entity[p.Key] = p.Value!.DeepClone();
            var handle = At(await Call(s, "create_entities", new { target_space = "paper", entities = new[] { entity } }, true), "created.0.handle");
            return (await Call(s, "inspect_objects", new { handles = new[] { handle }, sections = new[] { "geometry" } }, false)).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");
        }
        // each dimension keeps the sheet points of its primitive, shows them at the view's denominator (dimlfac 2: 40, 10,
        // 10 pi, 10) and stays anchored on the view's primitive
        var aligned = await Dimension("projected_aligned", views["P Front"], new { line_index = 0 }, [110, 90]);
        Assert.Equal(("AlignedDimension", "[100,100,0]", "[120,100,0]", "2"), (At(aligned, "dimension_kind"), At(aligned, "definition.xline1_point"), At(aligned, "definition.xline2_point"), At(aligned, "format.linear_factor")));
        var radial = await Dimension("projected_radial", views["P Front"], new { arc_index = arc }, [130, 105]);
        Assert.Equal(("[120,105,0]", "[120,100,0]", "2"), (At(radial, "definition.center"), At(radial, "definition.chord_point"), At(radial, "format.linear_factor")));
        var length = await Dimension("projected_arc_length", views["P Front"], new { arc_index = arc }, [130, 105]);
        Assert.Equal(("ArcDimension", "[120,100,0]", "[120,110,0]", "2"), (At(length, "dimension_kind"), At(length, "definition.XLine1Point"), At(length, "definition.XLine2Point"), At(length, "format.linear_factor")));
        var angle = await Dimension("projected_angular", views["P Front"], new { arc_index = arc }, [130, 105]);
        Assert.Equal(("Point3AngularDimension", "[120,105,0]", "[120,100,0]", "[120,110,0]"), (At(angle, "dimension_kind"), At(angle, "definition.center_point"), At(angle, "definition.xline1_point"), At(angle, "definition.xline2_point")));
        // the corner (100, 100) of lines 0 and 3 measured in its 270-degree sector: the rays swap so the sweep runs from line 3
        var reflex = await Dimension("projected_angular", views["P Front"], new { line_indices = new[] { 0, 3 } }, [90, 90]);
        Assert.Equal(("[100,100,0]", "[100,110,0]", "[120,100,0]"), (At(reflex, "definition.center_point"), At(reflex, "definition.xline1_point"), At(reflex, "definition.xline2_point")));
        // the cam's 270-degree end arc: the arc length spans the arc's long side, where its dimline point lies
        var camView = await Primitives(views["K Front"]);
        var camLength = await Dimension("projected_arc_length", views["K Front"], new { arc_index = Array.FindIndex(camView, p => At(p, "geometry.kind") == "circular_arc") }, [490, 105]);
        Assert.Equal(("ArcDimension", "[470,100,0]", "[470,110,0]"), (At(camLength, "dimension_kind"), At(camLength, "definition.XLine1Point"), At(camLength, "definition.XLine2Point")));
        var diameter = await Dimension("projected_diametric", views["C Front"], new { arc_index = 0 }, [270, 100]);
        Assert.Equal(("[297.5,100,0]", "[302.5,100,0]", "2"), (At(diameter, "definition.chord_point"), At(diameter, "definition.far_chord_point"), At(diameter, "format.linear_factor")));
        Assert.Equal(("true", (arc + 1).ToString(), "[120,110,0]"), (At(length, "view_association.native_associative"), At(length, "view_association.anchors.1.gs_marker"), At(length, "view_association.anchors.1.evaluated_point_wcs")));
    }
}

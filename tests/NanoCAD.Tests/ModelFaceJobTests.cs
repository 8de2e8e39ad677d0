using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [3D model: every operation]: the faces a feature leaves on the part, read back by inspect_solid_topology and
// inspect_objects and compared with hand-computed areas and volumes (a boss joined onto a face, a profile with an arc edge).
public sealed class ModelFaceJobTests
{
    static readonly object XY = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } };

    static async Task<string> Create(JobSession s, object entity)
    {
        var created = await Call(s, "create_entities", new { entities = new[] { entity } }, true);
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        return created.GetProperty("data").GetProperty("created")[0].GetProperty("handle").GetString()!;
    }

    static async Task<(double[] Areas, string[] Surfaces, double Volume)> Body(JobSession s, string handle)
    {
        var faces = (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("faces").EnumerateArray().ToList();
        var volume = (await Read(s, "inspect_objects", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble();
        return (faces.Select(f => Math.Round(f.GetProperty("area").GetDouble(), 3)).Order().ToArray(), faces.Select(f => f.GetProperty("surface_runtime_type").GetString()!).ToArray(), volume);
    }

    // A r3 boss joined on the top of the 40x20x10 box (height 5): the top face loses the footprint, the boss adds its top and side (no footprint face).
    [Fact]
    public async Task Joined_boss_trims_the_face_it_stands_on()
    {
        await using var s = await Start();
        var rectangle = new[] { (0, 0, 40, 0), (40, 0, 40, 20), (40, 20, 0, 20), (0, 20, 0, 0) }
            .Select((l, i) => new { key = "k" + i, kind = "line", points = new[] { new double[] { l.Item1, l.Item2, 0 }, new double[] { l.Item3, l.Item4, 0 } } }).ToArray();
        var handle = await Create(s, new { type = "Solid3d", kind = "model_extrusion", name = "Box", distance = 10, direction = "positive", plane = XY, native_geometry = rectangle, region_point = new[] { 20, 10, 0 } });
        var last = (await Read(s, "inspect_model_history", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("last_item_id").GetString();
        var joined = await Call(s, "modify_entities", new { operations = new[] { new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = last, part_operation = "join",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 20, 10 }, radius = 3 }, distance = 5, direction = "positive", name = "Boss" } } } }, true);
        Assert.True(joined.GetProperty("success").GetBoolean(), joined.ToString());
        var (areas, _, volume) = await Body(s, handle);
        Assert.Equal(new[] { 28.274, 94.248, 200, 200, 400, 400, Math.Round(800 - 9 * Math.PI, 3), 800 }, areas);
        Assert.Equal(8000 + 45 * Math.PI, volume, 6);
        Assert.Equal(8, (await Read(s, "inspect_solid_topology", new { handle, include_native_model_faces = true })).GetProperty("native_model_faces").GetProperty("faces").GetArrayLength());
    }

    // A 40x20 outline whose right edge is a half circle (bulge 1), extruded 10: one cylinder side, caps and volume of rectangle plus half disc.
    [Fact]
    public async Task Arc_edge_extrudes_to_one_cylinder_face()
    {
        await using var s = await Start();
        var handle = await Create(s, new { type = "Solid3d", kind = "model_extrusion", name = "Bulged", distance = 10, direction = "positive", editable_profile = true, plane = XY,
            profile = new { kind = "polycurve", vertices = new[] { new[] { 0, 0 }, new[] { 40, 0 }, new[] { 40, 20 }, new[] { 0, 20 } }, bulges = new[] { 0, 1, 0, 0 } } });
        var (areas, surfaces, volume) = await Body(s, handle);
        var cap = Math.Round(800 + 50 * Math.PI, 3);
        Assert.Equal(new[] { 200, Math.Round(100 * Math.PI, 3), 400, 400, cap, cap }, areas);
        Assert.Equal(1, surfaces.Count(k => k == "Cylinder"));
        Assert.Equal(10 * (800 + 50 * Math.PI), volume, 6);
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [3D model: every operation]: the body a feature builds follows the plane of its sketch, a cut
// takes only what lies within the part, a loft of two circles has a conical side, and a sweep runs
// along a path of several curves; on the 40x20x10 part made as ModelFeatureJobTests makes it, through
// the server and the bridge in the stand-in host, read back against hand computation.
public sealed class ModelGeometryJobTests
{
    static object Plane(double z) => new { origin = new[] { 0, 0, z }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } };

    static async Task<string[]> Drawn(JobSession s, params object[] entities)
    {
        var created = await Call(s, "create_entities", new { entities }, true);
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        return created.GetProperty("data").GetProperty("created").EnumerateArray().Select(c => c.GetProperty("handle").GetString()!).ToArray();
    }

    static async Task<string> Part(JobSession s, object entity) => (await Drawn(s, entity))[0];

    static async Task<double> Volume(JobSession s, string handle) =>
        (await Read(s, "inspect_objects", new { handles = new[] { handle }, sections = new[] { "geometry" } })).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble();

    static async Task<JsonElement[]> Faces(JobSession s, string handle) => (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("faces").EnumerateArray().ToArray();

    static async Task<double[]> Heights(JobSession s, string handle) =>
        (await Faces(s, handle)).SelectMany(f => new[] { f.GetProperty("bounds").GetProperty("min")[2].GetDouble(), f.GetProperty("bounds").GetProperty("max")[2].GetDouble() }).Distinct().Order().ToArray();

    // A boss from a sketch on a datum plane at z = 10; the datum moved to z = 12 takes the boss to 12..17.
    // The box's own sketch set on XY offset 2 takes the box to 2..12.
    [Fact]
    public async Task Features_follow_the_plane_their_sketch_rests_on()
    {
        await using var s = await Start();
        var (handle, creation) = await Box(s);
        var plane = (await Edit(s, new { operation = "create_model_datum_plane", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "DP",
            definition = new { kind = "fixed", workplane = Plane(10) } })).GetProperty("model_datum_planes")[0].GetProperty("datum");
        var planeId = plane.GetProperty("plane_id").GetString();
        var sketch = (await Edit(s, new { operation = "create_model_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "S",
            support = new { kind = "workplane", plane_id = planeId, expected_datum_token = plane.GetProperty("datum_token").GetString() },
            native_geometry = new[] { new { key = "c", kind = "circle", points = new[] { new[] { 20, 10, 10 } }, radius = 3 } } })).GetProperty("model_sketch_lifecycle")[0];
        var profile = (await Edit(s, new { operation = "create_model_profile_on_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "P",
            sketch_id = sketch.GetProperty("sketch_id").GetString(), expected_sketch_token = sketch.GetProperty("sketch_token").GetString(), region_point = new[] { 20, 10, 10 } })).GetProperty("model_sketch_lifecycle")[0];
        await Edit(s, new { operation = "add_model_extrusion_from_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "Boss", profile_id = profile.GetProperty("profile_id").GetString(),
            expected_sketch_id = profile.GetProperty("sketch_id").GetString(), expected_profile_token = profile.GetProperty("profile_token").GetString(), part_operation = "join", distance = 5, direction = "positive" });
        Assert.Equal(new[] { 0.0, 10, 15 }, await Heights(s, handle));
        var revision = (await Read(s, "inspect_model_history", new { handles = new[] { handle }, datum_plane_revision_ids = new[] { planeId } })).GetProperty("datum_plane_revisions")[0];
        await Edit(s, new { operation = "set_model_datum_plane", handles = new[] { handle }, plane_id = planeId, expected_datum_token = revision.GetProperty("datum").GetProperty("datum_token").GetString(),
            expected_revision_token = revision.GetProperty("revision_token").GetString(), expected_last_item_id = await Last(s, handle),
            expected_direct_consumer_ids = revision.GetProperty("direct_consumer_ids"), definition = new { kind = "fixed", workplane = Plane(12) } });
        Assert.Equal(new[] { 0.0, 10, 12, 17 }, await Heights(s, handle));

        await Edit(s, new { operation = "set_model_sketch_support", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), feature_id = creation.GetProperty("sketch_id").GetString(),
            definition = new { reference_plane = "XY", offset = 2 } });
        Assert.Equal(new[] { 2.0, 12, 17 }, await Heights(s, handle));
    }

    // A cut of a circle r3 centred on the edge x = 40 takes half its disc (8000 - 45 pi); one 25 deep
    // from the top takes only the part's 10 (8000 - 90 pi).
    [Fact]
    public async Task A_cut_takes_only_what_lies_within_the_part()
    {
        await using var s = await Start();
        foreach (var (x, depth, removed) in new[] { (40, 10, 45 * Math.PI), (20, 25, 90 * Math.PI) })
        {
            var (handle, _) = await Box(s);
            await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), part_operation = "cut",
                definition = new { plane = Plane(10), profile = new { kind = "circle", center = new[] { x, 10 }, radius = 3 }, distance = depth, direction = "negative", name = "C" } });
            Assert.Equal(8000 - removed, await Volume(s, handle), 6);
        }
    }

    // A loft from a circle r3 to a circle r6 4 higher: a frustum of volume pi h/3 (9 + 36 + 18) whose
    // side is a cone of area pi (3 + 6) 5.
    [Fact]
    public async Task Loft_of_two_circles_has_a_conical_side()
    {
        await using var s = await Start();
        object Section(double z, double r) => new { plane = new { origin = new[] { 400, 0, z }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, profile = new { kind = "circle", center = new[] { 0, 0 }, radius = r } };
        var handle = await Part(s, new { type = "Solid3d", kind = "model_loft", sections = new[] { Section(0, 3), Section(4, 6) }, guide_handles = Array.Empty<string>() });
        Assert.Equal(Math.PI * 4 / 3 * 63, await Volume(s, handle), 6);
        var side = (await Faces(s, handle)).Single(f => f.GetProperty("surface_runtime_type").GetString() == "Cone");
        Assert.Equal(Math.PI * 9 * 5, side.GetProperty("area").GetDouble(), 9);
    }

    // Sweeps of a circle r1 along a line of 20 then a quarter arc r10, and along a polyline of 20 and 10:
    // pi (20 + 5 pi) and 30 pi.
    [Fact]
    public async Task Sweeps_run_along_paths_of_several_curves()
    {
        await using var s = await Start();
        var xz = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 0, 1 } };
        var lineAndArc = await Drawn(s, new { type = "Line", workplane = xz, start = new[] { 300, 0 }, end = new[] { 300, 20 } },
            new { type = "Arc", workplane = xz, center = new[] { 310, 20 }, radius = 10, start_angle = Math.PI / 2, sweep_angle = Math.PI / 2 });
        var polyline = await Drawn(s, new { type = "Polyline", vertices = new[] { new { point = new[] { 500, 0 } }, new { point = new[] { 520, 0 } }, new { point = new[] { 520, 10 } } } });
        object Sweep(string[] path, object plane) => new { type = "Solid3d", kind = "model_sweep", name = "Rod", plane, profile = new { kind = "circle", center = new[] { 0, 0 }, radius = 1 }, path_handles = path, orientation = "normal_to_path", taper_angle = 0 };
        Assert.Equal(Math.PI * (20 + 5 * Math.PI), await Volume(s, await Part(s, Sweep(lineAndArc, new { origin = new[] { 300, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }))), 6);
        Assert.Equal(Math.PI * 30, await Volume(s, await Part(s, Sweep(polyline, new { origin = new[] { 500, 0, 0 }, x_axis = new[] { 0, 1, 0 }, y_axis = new[] { 0, 0, 1 } }))), 6);
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issues [stand-in: native model history] and [3D model: every operation]: the writes that reach the native
// model-history module for sketch supports, through the server and the bridge in the stand-in host; each
// change read back and compared with hand-computed values.
public sealed class ModelSupportJobTests
{
    static async Task<JsonElement[]> Nodes(JobSession s, string handle) =>
        (await Read(s, "inspect_model_history", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("nodes").EnumerateArray().ToArray();

    static async Task<JsonElement> Faces(JobSession s, string handle) =>
        (await Read(s, "inspect_solid_topology", new { handle, include_native_model_faces = true })).GetProperty("native_model_faces");

    // A sketch on a boss's top face (z = 15) with a r = 2 pin extruded 3 from it; the boss suppressed, the sketch
    // loses its face, and recover_lost_support puts it on a datum plane at z = 12: the pin is rebuilt from 12 to 15.
    // Both frame policies (each its own native export): keep the sketch's frame references, or take the datum's frame.
    [Theory]
    [InlineData("preserve")]
    [InlineData("use_target_datum")]
    public async Task Lost_sketch_support_is_recovered_onto_a_datum_plane(string policy)
    {
        await using var s = await Start();
        var handle = (await Box(s)).Handle;
        await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), part_operation = "join",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 20, 10 }, radius = 8 }, distance = 5, direction = "positive", name = "Boss" } });
        var boss = await Last(s, handle);
        var faces = await Faces(s, handle);
        var face = faces.GetProperty("faces").EnumerateArray().Single(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 15);
        var sketch = (await Edit(s, new { operation = "create_model_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "S",
            support = new { kind = "face", face_id = face.GetProperty("model_face_id").GetString(), face_token = faces.GetProperty("face_token").GetString() },
            native_geometry = new[] { new { key = "c", kind = "circle", points = new[] { new[] { 20, 10, 15 } }, radius = 2 } } })).GetProperty("model_sketch_lifecycle")[0];
        var profile = (await Edit(s, new { operation = "create_model_profile_on_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "P",
            sketch_id = sketch.GetProperty("sketch_id").GetString(), expected_sketch_token = sketch.GetProperty("sketch_token").GetString(), region_point = new[] { 20, 10, 15 } })).GetProperty("model_sketch_lifecycle")[0];
        await Edit(s, new { operation = "add_model_extrusion_from_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "Pin", profile_id = profile.GetProperty("profile_id").GetString(),
            expected_sketch_id = profile.GetProperty("sketch_id").GetString(), expected_profile_token = profile.GetProperty("profile_token").GetString(), part_operation = "join", distance = 3, direction = "positive" });
        var datum = (await Edit(s, new { operation = "create_model_datum_plane", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "DP",
            definition = new { kind = "fixed", workplane = new { origin = new[] { 0, 0, 12 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } } } })).GetProperty("model_datum_planes")[0].GetProperty("datum");

        // The suppression writer refuses to verify a history whose sketch lost its face (its outcome is unknown); the history shows the failed sketch.
        await Call(s, "modify_entities", new { operations = new[] { new { operation = "set_model_feature_suppressed", handles = new[] { handle }, expected_last_item_id = await Last(s, handle),
            feature_id = boss, expected_suppressed = false, suppressed = true } } }, true);
        var sketchId = sketch.GetProperty("sketch_id").GetString();
        var failed = (await Nodes(s, handle)).Single(n => n.GetProperty("mc_id").GetString() == sketchId);
        Assert.Equal("Error", failed.GetProperty("status").GetString());

        var recovered = (await Edit(s, new { operation = "set_model_sketch_support", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), feature_id = sketchId,
            definition = new { kind = "workplane", plane_id = datum.GetProperty("plane_id").GetString(), expected_datum_token = datum.GetProperty("datum_token").GetString(),
                recover_lost_support = true, expected_support_id = failed.GetProperty("parameters").GetProperty("support_id").GetString(), frame_reference_policy = policy } })).GetProperty("manufacturing_changes")[0].GetProperty("parameters");
        Assert.Equal(policy, recovered.GetProperty("recovery").GetProperty("policy").GetString());
        Assert.Equal(12, recovered.GetProperty("recovery").GetProperty("actual_wcs_frame").GetProperty("Origin").GetProperty("Z").GetDouble(), 9);
        var nodes = await Nodes(s, handle);
        Assert.Equal(datum.GetProperty("plane_id").GetString(), nodes.Single(n => n.GetProperty("mc_id").GetString() == sketchId).GetProperty("parameters").GetProperty("support_id").GetString());
        Assert.All(nodes.Where(n => n.GetProperty("status").ValueKind == JsonValueKind.String && !n.GetProperty("suppressed").GetBoolean()), n => Assert.Equal("Ok", n.GetProperty("status").GetString()));
        // The pin: bottom and top disks of pi * 2^2 at z = 12 and z = 15, its side 2 pi * 2 * 3.
        var pin = (await Faces(s, handle)).GetProperty("faces").EnumerateArray().Where(f => f.GetProperty("plane").ValueKind == JsonValueKind.Object && f.GetProperty("plane").GetProperty("origin")[2].GetDouble() > 10)
            .Select(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble()).OrderBy(z => z).ToArray();
        Assert.Equal([12.0, 15.0], pin);
        var areas = (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("faces").EnumerateArray().Select(f => Math.Round(f.GetProperty("area").GetDouble(), 3)).ToArray();
        Assert.Equal(2, areas.Count(a => a == Math.Round(4 * Math.PI, 3)));
        Assert.Contains(Math.Round(12 * Math.PI, 3), areas);
    }

    // A sketch of a slanted line and a cubic spline on the top face; a horizontal relation on the line is solved through
    // the editor (the body's raw transparency read before and after): it commits, the line's end comes level with its
    // start (15, 6) -> (15, 5), and the spline is kept as drawn.
    [Fact]
    public async Task Sketch_with_a_spline_takes_a_relation_and_keeps_the_spline()
    {
        await using var s = await Start();
        var handle = (await Box(s)).Handle;
        var controls = new[] { new[] { 20, 5, 10 }, new[] { 24, 12, 10 }, new[] { 28, 3, 10 }, new[] { 32, 10, 10 } };
        var sketch = (await Edit(s, new { operation = "create_model_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "SS", plane = Top,
            native_geometry = new object[] { new { key = "l", kind = "line", points = new[] { new[] { 5, 5, 10 }, new[] { 15, 6, 10 } } },
                new { key = "s", kind = "spline", points = controls, degree = 3, knots = new[] { 0, 0, 0, 0, 1, 1, 1, 1 } } } })).GetProperty("model_sketch_lifecycle")[0].GetProperty("sketch_id").GetString();
        async Task<JsonElement> Inputs() => (await Read(s, "inspect_model_history", new { handles = new[] { handle }, sketch_ids = new[] { sketch } })).GetProperty("document_sketches")[0].GetProperty("native_inputs");
        var inputs = await Inputs();
        var line = inputs.GetProperty("members").EnumerateArray().Single(m => m.GetProperty("geometry").GetProperty("kind").GetString() == "line").GetProperty("member_id").GetString();
        await Edit(s, new { operation = "add_sketch_constraints", handles = new[] { handle }, sketch_id = sketch, expected_binding_token = inputs.GetProperty("binding_token").GetString(),
            constraints = new[] { new { kind = "horizontal", first = line } } });
        var constraints = (await Read(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch })).GetProperty("constraints").EnumerateArray();
        Assert.Contains(constraints, c => c.GetProperty("type").GetString() == "GeomHorizontal" && c.GetProperty("first").GetProperty("object_id").GetString() == line);
        var members = (await Inputs()).GetProperty("members").EnumerateArray().ToArray();
        Assert.Equal([15.0, 5, 10], members.Single(m => m.GetProperty("member_id").GetString() == line).GetProperty("geometry").GetProperty("end").EnumerateArray().Select(v => v.GetDouble()));
        var spline = members.Single(m => m.GetProperty("geometry").GetProperty("kind").GetString() == "spline").GetProperty("geometry").GetProperty("definition");
        Assert.Equal(controls.SelectMany(p => p.Select(v => (double)v)), spline.GetProperty("control_points").EnumerateArray().SelectMany(p => p.EnumerateArray().Select(v => v.GetDouble())));
    }
}

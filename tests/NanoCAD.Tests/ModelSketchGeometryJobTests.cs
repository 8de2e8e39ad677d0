using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [3D model: every operation]: set_model_sketch_geometry on the 40x20x10 part made as
// ModelFeatureJobTests makes it, through the server and the bridge in the stand-in host; the change
// read back and compared with hand-computed values.
public sealed class ModelSketchGeometryJobTests
{
    static async Task<JsonElement> History(JobSession s, string handle, object? extra = null)
    {
        var arguments = JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject(); arguments["handles"] = new JsonArray(handle);
        return (await Call(s, "inspect_model_history", arguments, false)).GetProperty("data").GetProperty("items")[0];
    }

    static JsonElement Circle(JsonElement item, string sketch) =>
        item.GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("mc_id").GetString() == sketch).GetProperty("parameters").GetProperty("elements")[0];

    // The sketch's one circle set to the given radius; returns the model_sketch_changes entry.
    static async Task<JsonElement> Widen(JobSession s, string handle, string sketch, double radius)
    {
        var before = await History(s, handle, new { sketch_geometry_ids = new[] { sketch } });
        var circle = Circle(before, sketch);
        var wider = JsonNode.Parse(circle.GetProperty("geometry").GetRawText())!; wider["radius"] = radius;
        return (await Edit(s, new { operation = "set_model_sketch_geometry", handles = new[] { handle }, expected_last_item_id = before.GetProperty("last_item_id").GetString(), sketch_id = sketch,
            elements = new[] { new { element_id = circle.GetProperty("element_id").GetString(), expected_geometry = circle.GetProperty("geometry"), geometry = wider } } })).GetProperty("model_sketch_changes")[0];
    }

    static async Task<double[]> Areas(JobSession s, string handle) =>
        (await Call(s, "inspect_solid_topology", new { handle }, false)).GetProperty("data").GetProperty("faces").EnumerateArray().Select(f => Math.Round(f.GetProperty("area").GetDouble(), 6)).ToArray();

    // A bore of radius 3 cut through the box from a retained (editable) circle; its sketch circle
    // set to radius 4: volume 8000 - 16*pi*10, top and bottom 800 - 16*pi, bore wall 2*pi*4*10.
    [Fact]
    public async Task Sketch_circle_edit_rebuilds_the_cut_it_drives()
    {
        await using var s = await Start();
        var handle = (await Box(s)).Handle;
        var sketch = (await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = (await History(s, handle)).GetProperty("last_item_id").GetString(), part_operation = "cut",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 20, 10 }, radius = 3 }, distance = 10, direction = "negative", name = "Bore", editable_profile = true } }))
            .GetProperty("model_history_changes")[0].GetProperty("sketch_id").GetString()!;
        Assert.Equal(8000 - 160 * Math.PI, (await Widen(s, handle, sketch, 4)).GetProperty("volume_after").GetDouble(), 6);
        Assert.Equal(4, Circle(await History(s, handle, new { sketch_geometry_ids = new[] { sketch } }), sketch).GetProperty("geometry").GetProperty("radius").GetDouble(), 9);
        Assert.Equal(new[] { 200, 200, 80 * Math.PI, 400, 400, 800 - 16 * Math.PI, 800 - 16 * Math.PI }.Select(a => Math.Round(a, 6)).Order(), (await Areas(s, handle)).Order());
    }

    // A boss of radius 3 and height 5 joined from a retained circle and threaded: the thread puts
    // the body on the route that rebuilds native consumers together. Radius 4: volume 8000 + 16*pi*5,
    // boss wall 2*pi*4*5.
    [Fact]
    public async Task Sketch_circle_edit_rebuilds_a_threaded_boss()
    {
        await using var s = await Start();
        var handle = (await Box(s)).Handle;
        var sketch = (await Edit(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = (await History(s, handle)).GetProperty("last_item_id").GetString(), part_operation = "join",
            definition = new { plane = Top, profile = new { kind = "circle", center = new[] { 20, 10 }, radius = 3 }, distance = 5, direction = "positive", name = "Boss", editable_profile = true } }))
            .GetProperty("model_history_changes")[0].GetProperty("sketch_id").GetString()!;
        var native = (await Call(s, "inspect_solid_topology", new { handle, include_native_model_faces = true, include_native_model_edges = true }, false)).GetProperty("data");
        var cylinder = native.GetProperty("native_model_faces").GetProperty("faces").EnumerateArray().Single(f => f.TryGetProperty("cylinder", out var c) && c.ValueKind == JsonValueKind.Object);
        var rim = native.GetProperty("native_model_edges").GetProperty("edges").EnumerateArray().First(e => e.GetProperty("curve_type").GetString() != "LineSeg3d" && e.GetProperty("start")[2].GetDouble() == 15);
        await Edit(s, new { operation = "add_model_thread", handles = new[] { handle }, expected_last_item_id = (await History(s, handle)).GetProperty("last_item_id").GetString(), definition = new { pitch = 1, right_handed = true, @internal = false, full_length = true,
            face_token = native.GetProperty("native_model_faces").GetProperty("face_token").GetString(), face_id = cylinder.GetProperty("model_face_id").GetString(),
            edge_token = native.GetProperty("native_model_edges").GetProperty("edge_token").GetString(), front_edge_id = rim.GetProperty("model_edge_id").GetString() } });
        Assert.Equal(8000 + 80 * Math.PI, (await Widen(s, handle, sketch, 4)).GetProperty("volume_after").GetDouble(), 6);
        Assert.Contains(Math.Round(40 * Math.PI, 6), await Areas(s, handle));
    }
}

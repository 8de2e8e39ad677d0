/*
 * Exercises writes on the native model-history path through the server: rebuilding a part,
 * deleting a feature, deleting a sketch relation, handing one solid's shape to another, and
 * changing a hole's extent. Box starts a session, saves the document, and creates a 40x20x10 model
 * extrusion from a four-line constrained sketch, optionally cutting a r 2 bore. It hands the
 * session to the test, which disposes it. Every call goes through Ok, which fails the test with
 * the reply's text when success is false. Results are checked as plane-face areas or volumes
 * worked out by hand.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [stand-in: native model history]: the model writes that load NanoCAD.NativeModelHistory421.dll
// (the stand-in module nCad.exe hands its functions at start) through the server and the bridge in the
// stand-in host: a 40x20x10 box with a r=2 through cut at (10, 10).
public sealed class NativeModelHistoryJobTests
{
    /// <summary>
    /// Asserts success with the whole reply as the message, so a failure shows what the server
    /// said, then returns only the data payload.
    /// </summary>
    static JsonElement Ok(JsonElement reply)
    {
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    /// <summary>
    /// Wraps one operation in the operations array of modify_entities.
    /// </summary>
    static Task<JsonElement> Modify(JobSession s, object operation) => Call(s, "modify_entities", new { operations = new[] { operation } }, true);

    /// <summary>
    /// Serializes the extra query fields (or an empty object) to a JSON object and sets handles to
    /// this one handle, overwriting any handles the caller passed.
    /// </summary>
    static async Task<JsonElement> Item(JobSession s, string handle, object? extra = null)
    {
        var arguments = JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject();
        arguments["handles"] = new JsonArray(handle);
        return Ok(await Call(s, "inspect_model_history", arguments, false));
    }

    /// <summary>
    /// The part's current last history item id, which edits pass as expected_last_item_id.
    /// </summary>
    static async Task<string> Last(JobSession s, string handle) => (await Item(s, handle)).GetProperty("items")[0].GetProperty("last_item_id").GetString()!;

    /// <summary>
    /// Only faces whose surface_runtime_type is Plane are kept, so cylindrical walls are left out
    /// and each case checks six or seven flat faces; areas are rounded to 3 decimals and sorted
    /// ascending.
    /// </summary>
    static async Task<double[]> PlaneAreas(JobSession s, string handle) =>
        Ok(await Call(s, "inspect_solid_topology", new { handle }, false)).GetProperty("faces").EnumerateArray()
            .Where(f => f.GetProperty("surface_runtime_type").GetString() == "Plane").Select(f => Math.Round(f.GetProperty("area").GetDouble(), 3)).OrderBy(a => a).ToArray();

    /// <summary>The box (its sketch with three relations), optionally with the cut; answers the handle and the box's creation record.</summary>
    static async Task<(JobSession Session, string Handle, JsonElement Creation)> Box(bool cut)
    {
        // The session is returned, not disposed here: each caller takes it over with await using.
        var s = await JobSession.StartAsync();
        Ok(await Call(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "part.dwg") }, true));
        // A keyed two-point line for native_geometry; initial_constraints refer to lines by these
        // keys.
        static object Line(string key, double[] a, double[] b) => new { key, kind = "line", points = new[] { a, b } };
        // The rectangle (0,0)-(40,20) at z = 0 is picked at its middle (20, 10, 0) and extruded 10
        // upward; horizontal on b, vertical on r, and b perpendicular to l are the sketch's three
        // relations.
        var created = Ok(await Call(s, "create_entities", new { entities = new[] { new {
            type = "Solid3d", kind = "model_extrusion", name = "Box", distance = 10, direction = "positive",
            plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } },
            native_geometry = new[] { Line("b", [0, 0, 0], [40, 0, 0]), Line("r", [40, 0, 0], [40, 20, 0]), Line("t", [40, 20, 0], [0, 20, 0]), Line("l", [0, 20, 0], [0, 0, 0]) },
            region_point = new[] { 20, 10, 0 },
            initial_constraints = new object[] { new { kind = "horizontal", first = "b" }, new { kind = "vertical", first = "r" }, new { kind = "perpendicular", first = "b", second = "l" } } } } }, true));
        var handle = created.GetProperty("created")[0].GetProperty("handle").GetString()!;
        // The cut's plane sits on the top at z = 10 and goes 10 downward, so the r 2 circle at
        // (10, 10) bores right through.
        if (cut)
            Ok(await Modify(s, new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), part_operation = "cut", definition = new {
                plane = new { origin = new[] { 0, 0, 10 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, profile = new { kind = "circle", center = new[] { 10, 10 }, radius = 2 }, distance = 10, direction = "negative", name = "Cut" } }));
        // model_sketch_creation carries the box's feature id and sketch id, which the deletion and
        // constraint tests use.
        return (s, handle, created.GetProperty("model_sketch_creation")[0]);
    }

    /// <summary>
    /// A top or bottom face with the r 2 bore: 800 - 4 pi = 787.434.
    /// </summary>
    static readonly double Face = Math.Round(800 - Math.PI * 4, 3);

    [Fact]
    public async Task RebuildModelReEvaluatesThePart()
    {
        var (s, handle, _) = await Box(true);
        await using var _s = s;
        var last = await Last(s, handle);
        var rebuilt = Ok(await Modify(s, new { operation = "rebuild_model", handles = new[] { handle }, expected_last_item_id = last })).GetProperty("model_rebuilds")[0];
        Assert.True(rebuilt.GetProperty("native_rebuild_accepted").GetBoolean());
        Assert.True(rebuilt.GetProperty("model_healthy").GetBoolean());
        // The rebuild adds no history item, so the last item id is unchanged, and the plane faces
        // match the cut box.
        Assert.Equal(last, rebuilt.GetProperty("last_item_id").GetString());
        Assert.Equal(new[] { 200, 200, 400, 400, Face, Face }, await PlaneAreas(s, handle));
    }

    [Fact]
    public async Task DeleteModelFeatureRemovesTheCutAndRebuilds()
    {
        var (s, handle, box) = await Box(true);
        await using var _s = s;
        var cut = await Last(s, handle);
        // The deletion read for the cut gives its eligibility and what the delete must echo back:
        // the token, the last item id after deletion, the retirable driver ids (passed on as the
        // JSON array read), and the retained profile.
        var read = (await Item(s, handle, new { feature_deletion_ids = new[] { cut } })).GetProperty("feature_deletions")[0];
        Assert.True(read.GetProperty("eligible").GetBoolean(), read.ToString());
        // expected_last_item_id is the cut itself because the cut is the last item.
        var deleted = Ok(await Modify(s, new { operation = "delete_model_feature", handles = new[] { handle }, feature_id = cut, expected_last_item_id = cut,
            expected_deletion_token = read.GetProperty("deletion_token").GetString(), expected_remaining_last_item_id = read.GetProperty("resulting_last_item_id").GetString(),
            retirable_driver_ids = read.GetProperty("retirable_driver_ids"), expected_retained_profile_id = read.GetProperty("retained_profile").GetProperty("profile_id").GetString() }));
        Assert.Equal(cut, deleted.GetProperty("model_feature_deletions")[0].GetProperty("deleted_history_ids")[0].GetString());
        var item = (await Item(s, handle)).GetProperty("items")[0];
        // With the cut gone, the box feature is last again and the top and bottom are full 800
        // faces.
        Assert.Equal(box.GetProperty("feature_id").GetString(), item.GetProperty("last_item_id").GetString());
        Assert.DoesNotContain(item.GetProperty("nodes").EnumerateArray(), n => n.GetProperty("mc_id").GetString() == cut);
        Assert.Equal(new double[] { 200, 200, 400, 400, 800, 800 }, await PlaneAreas(s, handle));
    }

    [Fact]
    public async Task DeleteSketchConstraintsRemovesTheRelation()
    {
        var (s, handle, box) = await Box(false);
        await using var _s = s;
        var sketch = box.GetProperty("sketch_id").GetString()!;
        // The binding token from the sketch's native inputs is read before any change and passed
        // with the constraint deletion.
        var token = (await Item(s, handle, new { sketch_ids = new[] { sketch } })).GetProperty("document_sketches")[0].GetProperty("native_inputs").GetProperty("binding_token").GetString();
        async Task<string[]> Kinds() => Ok(await Call(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch }, false)).GetProperty("constraints").EnumerateArray()
            .Select(c => c.GetProperty("type").GetString()!).OrderBy(k => k).ToArray();
        var horizontal = Ok(await Call(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch }, false)).GetProperty("constraints").EnumerateArray()
            .Single(c => c.GetProperty("type").GetString() == "GeomHorizontal").GetProperty("mc_id").GetString();
        var deleted = Ok(await Modify(s, new { operation = "delete_sketch_constraints", handles = new[] { handle }, sketch_id = sketch, expected_binding_token = token, constraint_ids = new[] { horizontal } }))
            .GetProperty("sketch_constraint_deletions")[0];
        Assert.Equal(horizontal, deleted.GetProperty("deleted_constraint_ids")[0].GetString());
        Assert.True(deleted.GetProperty("native_rebuild_accepted").GetBoolean());
        // Of the three relations made with the box, perpendicular and vertical remain (sorted by
        // name), and the plane faces are unchanged.
        Assert.Equal(new[] { "GeomPerpendicular", "GeomVertical" }, await Kinds());
        Assert.Equal(new double[] { 200, 200, 400, 400, 800, 800 }, await PlaneAreas(s, handle));
    }

    [Fact]
    public async Task ReplaceSolidHandsTheSourceShapeToTheTarget()
    {
        await using var s = await JobSession.StartAsync();
        Ok(await Call(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "solids.dwg") }, true));
        // A 10 x 20 x 30 box (volume 6000) is the target and a r 3, height 10 cylinder (volume 90
        // pi, about 282.743) is the source, placed far apart.
        var created = Ok(await Call(s, "create_entities", new { entities = new object[] {
            new { type = "Solid3d", kind = "box", center = new[] { 100, 0, 0 }, size = new[] { 10, 20, 30 } },
            new { type = "Solid3d", kind = "cylinder", center = new[] { 0, 300, 0 }, radius = 3, height = 10 } } }, true)).GetProperty("created");
        string target = created[0].GetProperty("handle").GetString()!, source = created[1].GetProperty("handle").GetString()!;
        async Task<double> Volume(string handle) => Ok(await Call(s, "inspect_objects", new { handles = new[] { handle }, sections = new[] { "geometry" } }, false))
            .GetProperty("items")[0].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble();
        Assert.Equal(6000, await Volume(target), 6);
        // After replace_solid the target has the cylinder's volume, while the source still exists
        // with its own.
        var replaced = Ok(await Modify(s, new { operation = "replace_solid", handles = new[] { target }, source_handle = source }));
        Assert.Equal(target, replaced.GetProperty("modified")[0].GetProperty("handle").GetString());
        Assert.Equal(Math.PI * 90, await Volume(target), 6);
        Assert.Equal(Math.PI * 90, await Volume(source), 6);
    }

    [Fact]
    public async Task SetModelHoleChangesTheHoleExtent()
    {
        var (s, handle, _) = await Box(false);
        await using var _s = s;
        var faces = Ok(await Call(s, "inspect_solid_topology", new { handle, include_native_model_faces = true }, false)).GetProperty("native_model_faces");
        // The top face is the native face whose plane normal has z = 1; its id and the face token
        // locate the hole.
        var top = faces.GetProperty("faces").EnumerateArray().Single(f => f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1).GetProperty("model_face_id").GetString();
        // A diameter 5 through hole at (30, 10) from the top face: r 2.5, disk area 6.25 pi, about
        // 19.635.
        Ok(await Modify(s, new { operation = "add_model_hole", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), definition = new {
            diameter = 5, through = true, depth = 0, seat = "none", flat_bottom = true, face_token = faces.GetProperty("face_token").GetString(), face_id = top, center = new[] { 30, 10, 10 } } }));
        var item = (await Item(s, handle)).GetProperty("items")[0];
        // The hole is the last history item, and the last node in the list holds its parameters.
        var hole = item.GetProperty("last_item_id").GetString()!;
        // a plain through hole (no thread) reads back unthreaded
        var parameters = item.GetProperty("nodes").EnumerateArray().Last().GetProperty("parameters");
        Assert.Equal("hole", parameters.GetProperty("kind").GetString());
        Assert.False(parameters.GetProperty("threaded").GetBoolean());
        // through is the top or bottom face with a 6.25 pi opening, 780.365; floor is a blind
        // hole's flat bottom, 19.635.
        double through = Math.Round(800 - Math.PI * 6.25, 3), floor = Math.Round(Math.PI * 6.25, 3);
        Assert.Equal(new[] { 200, 200, 400, 400, through, through }, await PlaneAreas(s, handle));
        // through -> blind 4 deep: the top keeps the bore, the bottom closes and the bore gets a floor
        Ok(await Modify(s, new { operation = "set_model_hole", handles = new[] { handle }, expected_last_item_id = hole, feature_id = hole, definition = new { diameter = 5, through = false, depth = 4, seat = "none", flat_bottom = true, center = new[] { 30, 10, 10 } } }));
        // Blind 4 deep: the top keeps its opening, the bottom is whole at 800, and the floor adds
        // a seventh plane face that sorts first.
        Assert.Equal(new[] { floor, 200, 200, 400, 400, through, 800 }, await PlaneAreas(s, handle));
    }
}

/*
 * Builds a 40x20x10 box part from a four-line native sketch through job calls, then checks what is
 * read back and written to it: sketch constraints, model variables, history order, topology, cut
 * holes, suppression, drawing views, feature reordering and deletion, and refusals of stale
 * inputs. Create saves the drawing first so the part lands in a named document, and Start wraps
 * that in a fresh session and pulls out the solid's handle and its sketch-creation record. Read
 * and Write pass false or true to the shared Call helper, and History always targets the one part
 * handle. Each test owns its session and disposes it when it ends.
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [job: 3D model]: a part built from a native rectangular sketch through the server and the
// bridge in the stand-in host, then its history, variables, topology and constraints read back.
public sealed class ModelJobTests
{
    /// <summary>
    /// Session is handed back with the part, so a test that deconstructs it must dispose it itself,
    /// as every test here does with await using.
    /// </summary>
    sealed record Part(JobSession Session, string Handle, JsonElement Creation);

    /// <summary>
    /// The four edges b, r, t, l run head to tail around (0,0)-(40,0)-(40,20)-(0,20), closing the
    /// loop the extrusion needs; their keys are what initial_constraints refer to.
    /// </summary>
    static object[] Rectangle() =>
    [
        new { key = "b", kind = "line", points = new[] { new[] { 0d, 0, 0 }, new[] { 40d, 0, 0 } } },
        new { key = "r", kind = "line", points = new[] { new[] { 40d, 0, 0 }, new[] { 40d, 20, 0 } } },
        new { key = "t", kind = "line", points = new[] { new[] { 40d, 20, 0 }, new[] { 0d, 20, 0 } } },
        new { key = "l", kind = "line", points = new[] { new[] { 0d, 20, 0 }, new[] { 0d, 0, 0 } } },
    ];

    /// <summary>
    /// With save true the drawing is saved to part.dwg in the session's data folder, and the
    /// revision from the save's context replaces the one read before it, because the save advances
    /// the revision that create_entities must match. With save false the revision read by Context
    /// is used as is.
    /// </summary>
    static async Task<JsonElement> Create(JobSession s, bool save = true)
    {
        var (_, document, revision) = await Context(s);
        // Stale revision ids would make create_entities fail, so the revision is only reused when
        // no save took place.
        if (save)
        {
            var saved = await s.Call("manage_document", new { operation_id = Guid.NewGuid().ToString(), action = "save", document_id = document, expected_revision = revision, path = Path.Combine(s.Data, "part.dwg") });
            Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
            revision = saved.GetProperty("context").GetProperty("revision").GetString()!;
        }
        return await s.Call("create_entities", new
        {
            operation_id = Guid.NewGuid().ToString(), document_id = document, expected_revision = revision,
            entities = new[] { new {
                // A 40x20 rectangle extruded 10 gives the 8000 volume later tests build on;
                // region_point (20,10,0) is the rectangle's centre, picking the one closed region,
                // and the three constraints are the count the tests expect back in
                // constraint_changes.
                type = "Solid3d", kind = "model_extrusion", name = "Box", distance = 10, direction = "positive",
                plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } },
                native_geometry = Rectangle(), region_point = new[] { 20, 10, 0 },
                initial_constraints = new object[] { new { kind = "horizontal", first = "b" }, new { kind = "vertical", first = "r" }, new { kind = "perpendicular", first = "b", second = "l" } } } }
        });
    }

    /// <summary>
    /// Fails the test at once if creation did not succeed, so every later test starts from a built
    /// part.
    /// </summary>
    static async Task<Part> Start()
    {
        var s = await JobSession.StartAsync();
        var created = await Create(s);
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        var data = created.GetProperty("data");
        // The handle is that of the first created entity, and the creation record is the first
        // model_sketch_creation entry, holding sketch_id, feature_id, last_item_id and
        // constraint_changes.
        return new(s, data.GetProperty("created")[0].GetProperty("handle").GetString()!, data.GetProperty("model_sketch_creation")[0]);
    }

    static Task<JsonElement> Read(JobSession s, string operation, object extra) => Call(s, operation, extra, false);

    static Task<JsonElement> Write(JobSession s, string operation, object extra) => Call(s, operation, extra, true);

    /// <summary>
    /// Cuts a circle of radius 3 at (x, 10) from the top face z = 10 down 10, so it passes through
    /// the whole thickness and removes 90 pi. The last argument must be the part's current last
    /// item id; the history node then reads back as name plus " Extrusion", as "Hole Extrusion"
    /// shows.
    /// </summary>
    static async Task<JsonElement> Hole(JobSession s, string handle, string last, string name, double x) =>
        await Write(s, "modify_entities", new { operations = new[] { new { operation = "add_model_extrusion", handles = new[] { handle }, expected_last_item_id = last, part_operation = "cut", definition = new {
            plane = new { origin = new[] { 0, 0, 10 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, profile = new { kind = "circle", center = new[] { x, 10 }, radius = 3 }, distance = 10, direction = "negative", name } } } });

    static async Task<JsonElement> History(JobSession s, string handle, object? extra = null)
    {
        // The extra arguments are turned into a JSON object and handles is set afterwards, so any
        // handles given in extra are overwritten by the single part handle.
        var arguments = JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject(); arguments["handles"] = new System.Text.Json.Nodes.JsonArray(handle);
        return (await Read(s, "inspect_model_history", arguments)).GetProperty("data");
    }

    // HoleA moved after HoleB (a B-rep with holes passes validation); HoleA's deletion is scoped, its
    // erase refused before start (the project's native history module is absent here).
    static JsonElement Distance(JsonElement variables) =>
        variables.GetProperty("data").GetProperty("variables").EnumerateArray().First(v => v.GetProperty("type").GetString() == "Model3D");

    /// <summary>
    /// A user variable H is created on the part, and a plain line's constraint inspection is then
    /// used to show the drawing-level variable list stays empty.
    /// </summary>
    [Fact]
    public async Task Part_is_built_from_a_constrained_rectangle_with_a_user_variable()
    {
        var (s, handle, creation) = await Start();
        await using var _ = s;
        Assert.Equal(3, creation.GetProperty("constraint_changes").GetArrayLength());
        var variable = await Write(s, "modify_entities", new { operations = new[] { new { operation = "create_model_variable", handles = new[] { handle }, name = "H", value = 20 } } });
        Assert.Equal("H", variable.GetProperty("data").GetProperty("model_variables_created")[0].GetProperty("name").GetString());
        // model variables (the extrusion's distance, H) stay out of the drawing's ACAD variable network
        var line = await Write(s, "create_entities", new { entities = new[] { new { type = "Line", start = new[] { 100.0, 0 }, end = new[] { 130.0, 0 } } } });
        var drawing = await Read(s, "inspect_constraints", new { handles = new[] { line.GetProperty("data").GetProperty("created")[0].GetProperty("handle").GetString() }, include_variables = true });
        Assert.Equal(0, drawing.GetProperty("data").GetProperty("variables").GetProperty("variables").GetArrayLength());
    }

    // A sketch arc may be given clockwise (start, through, end): its start stays the point named
    // start, so a verified coincidence with the end of the line before it is certified, not refused.
    [Fact]
    public async Task Part_is_built_from_a_sketch_with_a_clockwise_arc_joined_at_its_start()
    {
        // Here the part is built inline rather than through Create, because the sketch is a line
        // and an arc instead of the rectangle and asks for verified constraints.
        await using var s = await JobSession.StartAsync();
        var (_, document, revision) = await Context(s);
        var saved = await s.Call("manage_document", new { operation_id = Guid.NewGuid().ToString(), action = "save", document_id = document, expected_revision = revision, path = Path.Combine(s.Data, "part.dwg") });
        var created = await s.Call("create_entities", new
        {
            operation_id = Guid.NewGuid().ToString(), document_id = document, expected_revision = saved.GetProperty("context").GetProperty("revision").GetString(),
            entities = new[] { new {
                // Line b runs from (40,0) to (0,0), so its end is the arc's start (0,0); the arc
                // passes through (20,8) to (40,0), and region_point (20,4) sits between the chord
                // and the arc's peak of 8.
                type = "Solid3d", kind = "model_extrusion", name = "Arch", distance = 10, direction = "positive",
                plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } },
                native_geometry = new object[] {
                    new { key = "b", kind = "line", points = new[] { new[] { 40d, 0, 0 }, new[] { 0d, 0, 0 } } },
                    new { key = "a", kind = "arc", points = new[] { new[] { 0d, 0, 0 }, new[] { 20d, 8, 0 }, new[] { 40d, 0, 0 } } } },
                region_point = new[] { 20, 4, 0 }, require_verified_constraints = true,
                initial_constraints = new object[] { new { kind = "horizontal", first = "b" }, new { kind = "coincident", first = "b", first_point = "end", second = "a", second_point = "start" } } } }
        });
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        // Two changes: the horizontal on b and the coincidence of b's end with a's start.
        Assert.Equal(2, created.GetProperty("data").GetProperty("model_sketch_creation")[0].GetProperty("constraint_changes").GetArrayLength());
    }

    [Fact]
    public async Task History_variables_topology_and_constraints_read_back()
    {
        var (s, handle, creation) = await Start();
        await using var _ = s;
        // History is read for the single part handle, so items[0] is that part.
        var history = (await History(s, handle)).GetProperty("items")[0];
        // Expected order: the solid, its sketch, the profile on that sketch, then the extrusion;
        // nodes[3] is therefore the extrusion, whose distance is checked below.
        Assert.Equal(["Multicad.Mc3D.Mc3dSolid", "Multicad.Mc3D.PlanarSketch", "Multicad.Mc3D.SketchProfile", "Multicad.Mc3D.ExtrudeFeature"],
            history.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("runtime_type").GetString()));
        Assert.Equal(creation.GetProperty("feature_id").GetString(), history.GetProperty("last_item_id").GetString());
        Assert.Equal(10, history.GetProperty("nodes")[3].GetProperty("parameters").GetProperty("distance").GetDouble());

        var topology = (await Read(s, "inspect_solid_topology", new { handle, include_native_model_edges = true })).GetProperty("data");
        // A plain box gives 6 faces and 12 edges.
        Assert.Equal(6, topology.GetProperty("faces").GetArrayLength());
        Assert.Equal(12, topology.GetProperty("edges").GetArrayLength());

        var sketch = creation.GetProperty("sketch_id").GetString();
        var constraints = await Read(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch });
        Assert.Equal(3, constraints.GetProperty("data").GetProperty("constraints").GetArrayLength());
        var inputs = (await History(s, handle, new { sketch_ids = new[] { sketch } })).GetProperty("document_sketches")[0].GetProperty("native_inputs");
        // Line t is the only member whose start is (40,20), which identifies it among the four
        // sketch members.
        var top = inputs.GetProperty("members").EnumerateArray().Single(m => m.GetProperty("geometry").GetProperty("start")[1].GetDouble() == 20 && m.GetProperty("geometry").GetProperty("start")[0].GetDouble() == 40);
        // The binding token read with the native inputs must be passed back; adding a horizontal
        // to t raises the constraint count from 3 to 4.
        var added = await Write(s, "modify_entities", new { operations = new[] { new { operation = "add_sketch_constraints", handles = new[] { handle }, sketch_id = sketch,
            expected_binding_token = inputs.GetProperty("binding_token").GetString(), constraints = new[] { new { kind = "horizontal", first = top.GetProperty("member_id").GetString() } } } } });
        Assert.True(added.GetProperty("success").GetBoolean(), added.ToString());
        constraints = await Read(s, "inspect_sketch_constraints", new { handle, sketch_id = sketch });
        Assert.Equal(4, constraints.GetProperty("data").GetProperty("constraints").GetArrayLength());
    }

    [Fact]
    public async Task Extrusion_distance_follows_a_value_then_a_user_variable()
    {
        var (s, handle, _) = await Start();
        await using var __ = s;
        // Distance picks the first variable of type Model3D, which here is the extrusion's
        // distance with expression "10"; First throws if none is present.
        var distance = Distance(await Read(s, "get_model_variables", new { handle }));
        // The write names the expression it expects to replace: "10" at first, then "15" once the
        // value write has stored it. 40 x 20 x 15 gives 12000, and H = 20 gives 16000.
        var byValue = await Write(s, "set_model_parameter", new { handle, variable_id = distance.GetProperty("mc_id").GetString(), expected_expression = "10", value = 15 });
        Assert.Equal(12000, byValue.GetProperty("data").GetProperty("volume").GetDouble(), 6);
        await Write(s, "modify_entities", new { operations = new[] { new { operation = "create_model_variable", handles = new[] { handle }, name = "H", value = 20 } } });
        var byName = await Write(s, "set_model_parameter", new { handle, variable_id = distance.GetProperty("mc_id").GetString(), expected_expression = "15", expression = "H" });
        Assert.Equal(16000, byName.GetProperty("data").GetProperty("volume").GetDouble(), 6);
        Assert.Equal("H", Distance(await Read(s, "get_model_variables", new { handle })).GetProperty("expression").GetString());
    }

    [Fact]
    public async Task Hole_is_cut_suppressed_and_the_part_drawn_in_views()
    {
        var (s, handle, creation) = await Start();
        await using var _ = s;
        // The hole is centred at x = 20, the middle of the box.
        var hole = await Hole(s, handle, creation.GetProperty("last_item_id").GetString()!, "Hole", 20);
        Assert.True(hole.GetProperty("success").GetBoolean(), hole.ToString());
        var history = (await History(s, handle)).GetProperty("items")[0];
        var cut = history.GetProperty("nodes").EnumerateArray().Last();
        Assert.Equal("Hole Extrusion", cut.GetProperty("name").GetString());
        Assert.Equal("Cut", cut.GetProperty("parameters").GetProperty("part_operation").GetString());

        // Suppression needs the last item id just read and the current suppressed state false;
        // with the cut suppressed the topology falls back to the box's 6 faces.
        var suppressed = await Write(s, "modify_entities", new { operations = new[] { new { operation = "set_model_feature_suppressed", handles = new[] { handle },
            expected_last_item_id = history.GetProperty("last_item_id").GetString(), feature_id = cut.GetProperty("mc_id").GetString(), expected_suppressed = false, suppressed = true } } });
        Assert.True(suppressed.GetProperty("success").GetBoolean(), suppressed.ToString());
        history = (await History(s, handle)).GetProperty("items")[0];
        Assert.True(history.GetProperty("nodes").EnumerateArray().Last().GetProperty("suppressed").GetBoolean());
        Assert.Equal(6, (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("data").GetProperty("faces").GetArrayLength());

        // A VIEWS layer is created before the views.
        await Write(s, "modify_structure", new { operations = new[] { new { operation = "create_layer", name = "VIEWS" } } });
        var views = await Write(s, "modify_structure", new { operations = new[] { new { operation = "create_drawing_views", source_handle = handle, name_prefix = "P", front_origin = new[] { 100, 0 }, top_origin = new[] { 100, 60 }, scale = 1 } } });
        Assert.True(views.GetProperty("success").GetBoolean(), views.ToString());
        var layouts = (await Read(s, "get_structure", new { section = "layouts" })).GetProperty("data").GetProperty("items");
        // The views are placed in model space, so they are read back by the handle of the layout
        // named Model.
        var model = layouts.EnumerateArray().Single(l => l.GetProperty("name").GetString() == "Model").GetProperty("ref").GetProperty("handle").GetString();
        var read = (await Read(s, "get_drawing_views", new { layout_handle = model })).GetProperty("data").GetProperty("items");
        Assert.Equal(["P Front", "P Top"], read.EnumerateArray().Select(v => v.GetProperty("name").GetString()));
        Assert.Equal(["FrontLeftBottom", "TopDown"], read.EnumerateArray().Select(v => v.GetProperty("direction").GetString()));
    }

    [Fact]
    public async Task Holes_are_reordered_and_a_deletion_is_scoped()
    {
        var (s, handle, creation) = await Start();
        await using var _ = s;
        // HoleA at x = 10 is added on the creation's last item; HoleB at x = 30 needs the last
        // item id read again from history, since HoleA has become the terminal.
        Assert.True((await Hole(s, handle, creation.GetProperty("last_item_id").GetString()!, "HoleA", 10)).GetProperty("success").GetBoolean());
        Assert.True((await Hole(s, handle, (await History(s, handle)).GetProperty("items")[0].GetProperty("last_item_id").GetString()!, "HoleB", 30)).GetProperty("success").GetBoolean());
        var history = (await History(s, handle)).GetProperty("items")[0];
        // The box extrusion is also an ExtrudeFeature, so cuts[0] is the box, cuts[1] HoleA and
        // cuts[2] HoleB.
        var cuts = history.GetProperty("nodes").EnumerateArray().Where(x => x.GetProperty("runtime_type").GetString() == "Multicad.Mc3D.ExtrudeFeature").ToArray();
        string a = cuts[1].GetProperty("mc_id").GetString()!, b = cuts[2].GetProperty("mc_id").GetString()!;
        // Moving HoleA after HoleB names both its current predecessor and the expected terminals:
        // B before the move, A after it.
        var moved = await Write(s, "modify_entities", new { operations = new[] { new { operation = "reorder_model_feature", handles = new[] { handle }, feature_id = a, predecessor_id = b,
            expected_current_predecessor_id = cuts[1].GetProperty("native_order_before_id").GetString(), expected_last_item_id = b, expected_resulting_last_item_id = a } } });
        Assert.True(moved.GetProperty("success").GetBoolean(), moved.ToString());
        history = (await History(s, handle)).GetProperty("items")[0];
        Assert.Equal(a, history.GetProperty("last_item_id").GetString());
        Assert.Equal(b, history.GetProperty("nodes").EnumerateArray().Single(x => x.GetProperty("mc_id").GetString() == a).GetProperty("native_order_before_id").GetString());

        // The deletion preview for A must report it eligible with B as the resulting terminal; its
        // token, retirable drivers and retained profile are then passed back unchanged to the
        // delete.
        var deletion = (await History(s, handle, new { feature_deletion_ids = new[] { a } })).GetProperty("feature_deletions")[0];
        Assert.True(deletion.GetProperty("eligible").GetBoolean(), deletion.ToString());
        Assert.Equal(b, deletion.GetProperty("resulting_last_item_id").GetString());
        var deleted = await Write(s, "modify_entities", new { operations = new[] { new { operation = "delete_model_feature", handles = new[] { handle }, feature_id = a,
            expected_deletion_token = deletion.GetProperty("deletion_token").GetString(), expected_last_item_id = a, expected_remaining_last_item_id = b,
            retirable_driver_ids = deletion.GetProperty("retirable_driver_ids"), expected_retained_profile_id = deletion.GetProperty("retained_profile").GetProperty("profile_id").GetString() } } });
        Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.ToString());
        Assert.Equal(b, (await History(s, handle)).GetProperty("items")[0].GetProperty("last_item_id").GetString());
    }

    // Rules the jobs rest on: history writes bind the current terminal, parameter writes the
    // stored expression, and native history needs the named drawing.
    [Fact]
    public async Task Stale_terminal_expression_and_unnamed_drawing_are_refused()
    {
        var (s, handle, creation) = await Start();
        await using var _ = s;
        // A made-up last item id that matches no feature must be refused as a precondition
        // failure.
        var stale = await Write(s, "modify_entities", new { operations = new[] { new { operation = "set_model_feature_suppressed", handles = new[] { handle },
            expected_last_item_id = "{00000000-0000-0000-0000-000000000001}", feature_id = creation.GetProperty("feature_id").GetString(), expected_suppressed = false, suppressed = true } } });
        Assert.Equal("PRECONDITION_FAILED", stale.GetProperty("error").GetProperty("code").GetString());

        var distance = Distance(await Read(s, "get_model_variables", new { handle }));
        // The stored expression is "10", so naming "11" is refused and the value stays 10.
        var wrong = await Write(s, "set_model_parameter", new { handle, variable_id = distance.GetProperty("mc_id").GetString(), expected_expression = "11", value = 15 });
        Assert.False(wrong.GetProperty("success").GetBoolean());
        Assert.Equal(10, Distance(await Read(s, "get_model_variables", new { handle })).GetProperty("value").GetDouble());

        var (_, _, revision) = await Context(s);
        // A new document is opened and Create reads the context afresh without saving, so the part
        // is aimed at a drawing that has never been saved, which the call refuses with a context
        // mismatch.
        var fresh = await s.Call("manage_document", new { operation_id = Guid.NewGuid().ToString(), action = "new" });
        Assert.True(fresh.GetProperty("success").GetBoolean(), fresh.ToString());
        var unnamed = await Create(s, save: false);
        Assert.Contains("DOCUMENT_CONTEXT_MISMATCH", unnamed.ToString());
    }
}

/*
 * Runs 2D and annotation edits end to end. Each test starts its own JobSession, creates entities
 * through create_entities, reads the tokens or current values that inspect_objects or
 * inspect_block report, and sends them back with a modify_entities or modify_structure operation.
 * Most edits must match what is stored at that moment, so each test inspects right before editing
 * and inspects again afterwards to assert the result. Small helpers build the requests (Edit,
 * Structure, Create, P, Polyline) and pull answers out of the JSON (Made, Geometry, Block, Loop).
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// 2D and annotation edits end to end through the server and the bridge in the stand-in host: jobs on
// plain (non-annotative) entities and blocks, curve corners and the associative Hatch that follows its
// boundary, MLeader and Hatch boundary edits, and dimension association.
public class AnnotationJobTests
{
    /// <summary>
    /// Sends one operation as the operations payload of modify_entities and returns the answer
    /// unchecked, so callers assert its outcome themselves.
    /// </summary>
    static Task<JsonElement> Edit(JobSession s, object operation) => Write(s, "modify_entities", "operations", operation);

    /// <summary>
    /// Same as Edit but for modify_structure, which the block test uses for definitions, inserts
    /// and their text.
    /// </summary>
    static Task<JsonElement> Structure(JobSession s, object operation) => Write(s, "modify_structure", "operations", operation);

    /// <summary>
    /// Creates all given entities in one create_entities call and returns their handles in the
    /// order of the created array; the tests index that array by argument position as h[0], h[1]
    /// and so on.
    /// </summary>
    static async Task<string[]> Create(JobSession s, params object[] entities)
    {
        var r = await Write(s, "create_entities", "entities", entities);
        // Fails the test at once if creation did not succeed, before any handle is read.
        Assert.Equal("ok", Outcome(r));
        return r.GetProperty("data").GetProperty("created").EnumerateArray().Select(c => At(c, "handle")).ToArray();
    }

    /// <summary>
    /// Handle of the first entity an answer reports as created, such as the arc a fillet makes or a
    /// new Region.
    /// </summary>
    static string Made(JsonElement r) => At(r, "data.created.0.handle");

    // inspect_objects geometry (with its editing sections) of one entity.
    static async Task<JsonElement> Geometry(JobSession s, string handle) =>
        (await s.Call("inspect_objects", new { document_id = At(await Context(s), "document_id"), handles = new[] { handle }, sections = new[] { "geometry", "editing" } }))
            .GetProperty("data").GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");

    /// <summary>
    /// Returns inspect_block data; the tests read definition_text_editing for a definition handle
    /// and nodes.0.insert.attributes for an insert handle.
    /// </summary>
    static async Task<JsonElement> Block(JobSession s, string handle) =>
        (await s.Call("inspect_block", new { document_id = At(await Context(s), "document_id"), handle })).GetProperty("data");

    static double[] P(double x, double y) => new[] { x, y };

    /// <summary>
    /// Closed polyline through the given points; with four points it bounds a region or hatch.
    /// </summary>
    static object Polyline(params double[][] points) => new { type = "Polyline", closed = true, vertices = points.Select(p => new { point = p }).ToArray() };

    /// <summary>
    /// Joins the point_ocs values of one hatch loop with spaces, e.g. "[300,0] [340,0] [335,40]
    /// [310,30]", so a whole loop is compared as one string.
    /// </summary>
    static string Loop(JsonElement hatch, int index) => string.Join(" ", hatch.GetProperty("loops")[index].GetProperty("vertices").EnumerateArray().Select(v => At(v, "point_ocs")));

    [Fact]
    public async Task Plain_entities_stretch_explode_as_a_region_and_take_a_new_hatch_fill()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Create(s, new { type = "Line", start = P(0, 600), end = P(20, 600) }, Polyline(P(0, 0), P(30, 0), P(30, 20), P(0, 20)),
            new { type = "Hatch", boundary = new[] { P(300, 0), P(340, 0), P(340, 30), P(300, 30) }, pattern_name = "ANSI31", pattern_scale = 1.0, pattern_angle = 0.0 });
        // native_stretch lists the line's grip points with their indices plus a stretch_token that
        // the stretch must send back.
        var stretch = (await Geometry(s, h[0])).GetProperty("native_stretch");
        // Keeps only the grip at the end point [20,600,0], so the stretch moves that end alone.
        var end = stretch.GetProperty("points").EnumerateArray().Where(p => At(p, "point_wcs") == "[20,600,0]").Select(p => p.GetProperty("index").GetInt32()).ToArray();
        Assert.Equal("ok", Outcome(await Edit(s, new { operation = "stretch_curve", mode = "native", handles = new[] { h[0] }, expected_stretch_token = At(stretch, "stretch_token"), indices = end, displacement_wcs = new[] { 10.0, 5.0, 0.0 } })));
        // Worked: end [20,600] plus displacement (10,5) gives [30,605].
        Assert.Equal("[30,605,0]", At(await Geometry(s, h[0]), "end_point"));

        // Builds a Region from the closed rectangle h[1] with no subtracted boundaries.
        var region = Made(await Write(s, "create_entities", "entities", new { type = "Region", layer = "0", boundary_handles = new[] { h[1] }, subtract_boundaries = Array.Empty<string>() }));
        var exploded = await Edit(s, new { operation = "explode_native", handles = new[] { region }, source_mode = "retain" });
        // With the source retained, exploding the four-sided region creates four entities, one per
        // edge.
        Assert.Equal(("ok", 4), (Outcome(exploded), exploded.GetProperty("data").GetProperty("created").GetArrayLength()));

        // The fill token from the current geometry must accompany the fill change.
        var token = At(await Geometry(s, h[2]), "fill_editing.fill_token");
        var fill = await Edit(s, new { operation = "set_hatch_fill", handles = new[] { h[2] }, fill_token = token,
            fill = new { kind = "pattern", pattern_type = "predefined", pattern_name = "ANSI37", angle = 0.5, scale = 2.0, origin_ocs = P(0, 0), pattern_double = false, spacing = (double?)null } });
        var hatch = await Geometry(s, h[2]);
        // Scale and angle read back as strings: "2" and "0.5" radians.
        Assert.Equal(("ok", "ANSI37", "2", "0.5"), (Outcome(fill), At(hatch, "pattern_name"), At(hatch, "pattern_scale"), At(hatch, "pattern_angle_radians")));
    }

    [Fact]
    public async Task A_plain_block_label_and_an_insert_attribute_take_new_text()
    {
        await using var s = await JobSession.StartAsync();
        // Defines block Pump with a circle, an MText label and one attribute NO whose default is
        // 1.
        var defined = await Structure(s, new { operation = "define_block", name = "Pump", base_point = P(0, 0),
            entities = new object[] { new { type = "Circle", center = P(0, 0), radius = 5.0 }, new { type = "MText", paragraphs = new[] { "Pump" }, position = P(-3, 8), height = 2.5, width = 20.0, text_style = "Standard" } },
            attributes = new[] { new { tag = "NO", default_text = "1", position = P(-2, -1), height = 2.5 } } });
        // The first change reported by define_block carries the new definition's handle.
        var definition = At(defined, "data.changes.0.ref.handle");
        // Inserts Pump at (100,50) with NO set to 7, the value the attribute edit below must
        // match.
        var insert = At(await Structure(s, new { operation = "insert_block", definition_handle = definition, position = P(100, 50), layer = "0", attribute_values = new Dictionary<string, string> { ["NO"] = "7" } }), "data.changes.0.ref.handle");

        // definition_text_editing lists the definition's text members together with the
        // definition_token the edit needs.
        var labels = (await Block(s, definition)).GetProperty("definition_text_editing");
        var label = labels.GetProperty("members")[0];
        // The member is named by handle and type and must still read Pump.
        var text = await Structure(s, new { operation = "set_block_definition_text", definition_handle = definition, expected_definition_token = At(labels, "definition_token"),
            members = new[] { new { handle = At(label, "ref.handle"), type = "MText", expected_text = "Pump", text = "Valve" } } });
        Assert.Equal(("ok", "Valve"), (Outcome(text), At(await Block(s, definition), "definition_text_editing.members.0.contents")));

        var attribute = At(await Block(s, insert), "nodes.0.insert.attributes.0.ref.handle");
        // expected_text 7 is the value given at insert time.
        var value = await Structure(s, new { operation = "set_attribute_text", block_handle = insert, attribute_handle = attribute, expected_text = "7", text = "8" });
        Assert.Equal(("ok", "8"), (Outcome(value), At(await Block(s, insert), "nodes.0.insert.attributes.0.text")));
    }

    [Fact]
    public async Task Curve_corners_are_cut_and_an_associative_hatch_follows_its_boundary_edits()
    {
        await using var s = await JobSession.StartAsync();
        // h[0] and h[1] meet at (260,-100) for the fillet, h[2] and h[3] meet at (460,-100) for
        // the chamfer, h[4] and h[5] bound hatches, and circle h[6] lies inside h[5] to serve as a
        // hole.
        var h = await Create(s, new { type = "Line", start = P(200, -100), end = P(260, -100) }, new { type = "Line", start = P(260, -100), end = P(260, -60) },
            new { type = "Line", start = P(400, -100), end = P(460, -100) }, new { type = "Line", start = P(460, -100), end = P(460, -60) },
            Polyline(P(300, 0), P(340, 0), P(330, 30), P(310, 30)), Polyline(P(0, 0), P(60, 0), P(60, 40), P(0, 40)), new { type = "Circle", center = P(30, 20), radius = 5.0 });
        // Reads the curve_token of each line concurrently; fillet and chamfer expect one token per
        // handle in the order of handles.
        async Task<string[]> Tokens(params string[] lines) => await Task.WhenAll(lines.Select(async l => At(await Geometry(s, l), "native_curve.curve_token")));
        // The ends choose the end of the first line and the start of the second, their shared
        // corner; trim_sources shortens both lines to meet the arc.
        var fillet = await Edit(s, new { operation = "fillet_curves", handles = new[] { h[0], h[1] }, expected_curve_tokens = await Tokens(h[0], h[1]), ends = new[] { "end", "start" }, trim_sources = true, radius = 10.0 });
        var arc = await Geometry(s, Made(fillet));
        // Worked: a radius-10 fillet between y=-100 and x=260 is centred at (250,-90), so the
        // first line now ends at (250,-100) and the second starts at (260,-90).
        Assert.Equal(("ok", "[250,-90,0]", "10", "[250,-100,0]", "[260,-90,0]"), (Outcome(fillet), At(arc, "center"), At(arc, "radius"), At(await Geometry(s, h[0]), "end_point"), At(await Geometry(s, h[1]), "start_point")));
        // With trim_sources false the two lines keep their lengths and only the cutting segment is
        // added.
        var chamfer = await Edit(s, new { operation = "chamfer_curves", handles = new[] { h[2], h[3] }, expected_curve_tokens = await Tokens(h[2], h[3]), ends = new[] { "end", "start" }, trim_sources = false, distances = new[] { 10.0, 10.0 } });
        var cut = await Geometry(s, Made(chamfer));
        // Worked: distances 10 and 10 back from corner (460,-100) give the segment from (450,-100)
        // to (460,-90).
        Assert.Equal(("ok", "[450,-100,0]", "[460,-90,0]"), (Outcome(chamfer), At(cut, "start_point"), At(cut, "end_point")));

        // A SOLID hatch bound to polyline h[4] by handle, so it follows that polyline's later
        // edits.
        var solid = Made(await Write(s, "create_entities", "entities", new { type = "Hatch", boundary_handle = h[4], pattern_name = "SOLID" }));
        // Moves vertex 2 from (330,30), the position it must still have, to (335,40).
        Assert.Equal("ok", Outcome(await Edit(s, new { operation = "set_polyline_vertices", handles = new[] { h[4] }, vertices = new[] { new { index = 2, expected_position = P(330, 30), position = P(335, 40) } } })));
        Assert.Equal("[300,0] [340,0] [335,40] [310,30]", Loop(await Geometry(s, solid), 0));
        Assert.Equal("ok", Outcome(await Edit(s, new { operation = "move", handles = new[] { h[4] }, displacement = P(10, 5) })));
        // Worked: moving the boundary by (10,5) shifts every hatch vertex, e.g. [300,0] to [310,5]
        // and [335,40] to [345,45].
        Assert.Equal("[310,5] [350,5] [345,45] [320,35]", Loop(await Geometry(s, solid), 0));

        var holed = Made(await Write(s, "create_entities", "entities", new { type = "Hatch", boundary_handle = h[5], pattern_name = "SOLID" }));
        // Rebinding makes h[5] the outer loop and circle h[6] a hole, using the hatch_token read
        // just before.
        Assert.Equal("ok", Outcome(await Edit(s, new { operation = "set_hatch_association", handles = new[] { holed }, hatch_token = At(await Geometry(s, holed), "editing.hatch_token"), action = "rebind", outer_boundary_handle = h[5], hole_boundary_handles = new[] { h[6] } })));
        var circle = await Edit(s, new { operation = "set_curve_geometry", handles = new[] { h[6] }, expected_geometry = new { type = "Circle", center = P(30, 20), radius = 5.0 }, geometry = new { type = "Circle", center = P(25, 20), radius = 8.0 } });
        // Loop 1 is the hole; its first curve is the circle.
        var hole = (await Geometry(s, holed)).GetProperty("loops")[1].GetProperty("curves_ocs")[0];
        // The hole takes the circle's new centre (25,20) and radius 8.
        Assert.Equal(("ok", "[25,20]", "8"), (Outcome(circle), At(hole, "center"), At(hole, "radius")));
    }

    [Fact]
    public async Task Mleader_text_vertices_and_lines_and_a_hatch_boundary_are_replaced()
    {
        await using var s = await JobSession.StartAsync();
        // h[0] is an MLeader with one leader line from (0,0) to (20,20); h[1] is a rectangular
        // ANSI31 hatch.
        var h = await Create(s, new { type = "MLeader", vertices = new[] { P(0, 0), P(20, 20) }, text_position = P(22, 20), text = "Note A", text_height = 2.5, mleader_style = "Standard" },
            new { type = "Hatch", boundary = new[] { P(300, 0), P(340, 0), P(340, 30), P(300, 30) }, pattern_name = "ANSI31", pattern_scale = 1.0, pattern_angle = 0.0 });
        Assert.Equal("ok", Outcome(await Edit(s, new { operation = "replace_mleader_text", handles = new[] { h[0] }, expected_text = "Note A", text = "Note B" })));
        Assert.Equal("Note B", At(await Geometry(s, h[0]), "plain_text"));
        var vertices = await Edit(s, new { operation = "set_mleader_vertices", handles = new[] { h[0] }, expected_geometry_token = At(await Geometry(s, h[0]), "leader_editing.geometry_token"),
            leader_line_index = 0, vertices = new[] { new { index = 0, point_wcs = new[] { 5.0, -5.0, 0.0 } } } });
        // Only vertex 0 moves; vertex 1 stays at (20,20).
        Assert.Equal(("ok", "[[5,-5,0],[20,20,0]]"), (Outcome(vertices), At(await Geometry(s, h[0]), "lines.0.vertices")));
        var topology = await Edit(s, new { operation = "edit_mleader_topology", handles = new[] { h[0] }, expected_geometry_token = At(await Geometry(s, h[0]), "leader_editing.geometry_token"),
            edits = new object[] { new { action = "add_line", vertices_wcs = new[] { new[] { 40.0, 0.0, 0.0 }, new[] { 22.0, 20.0, 0.0 } } }, new { action = "insert_vertex", leader_line_index = 0, vertex_index = 1, point_wcs = new[] { 10.0, 10.0, 0.0 } } } });
        var leader = await Geometry(s, h[0]);
        // Worked: inserting at index 1 places (10,10) between (5,-5) and (20,20); the new line
        // keeps its two given vertices.
        Assert.Equal(("ok", "[[5,-5,0],[10,10,0],[20,20,0]]", "[[40,0,0],[22,20,0]]"), (Outcome(topology), At(leader, "lines.0.vertices"), At(leader, "lines.1.vertices")));

        // Replaces the outer loop with a 60 by 40 rectangle and adds one circular hole.
        var boundary = await Edit(s, new { operation = "set_hatch_boundary", handles = new[] { h[1] }, hatch_token = At(await Geometry(s, h[1]), "editing.hatch_token"),
            outer_loop = new { kind = "polygon", vertices = new[] { P(300, 0), P(360, 0), P(360, 40), P(300, 40) } }, holes = new[] { new { kind = "circle", center = P(330, 20), radius = 5.0 } } });
        var hatch = await Geometry(s, h[1]);
        // Two loops result: the outer polygon and the hole.
        Assert.Equal(("ok", "[300,0] [360,0] [360,40] [300,40]", 2), (Outcome(boundary), Loop(hatch, 0), hatch.GetProperty("loops").GetArrayLength()));
    }

    [Fact]
    public async Task A_dimension_is_associated_retargeted_and_detached()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Create(s, new { type = "Line", start = P(0, 0), end = P(40, 0) }, new { type = "Line", start = P(40, 0), end = P(40, 30) }, new { type = "Line", start = P(0, 50), end = P(70, 50) },
            new { type = "Dimension", kind = "aligned", dimension_style = "Standard", xline1 = P(0, 0), xline2 = P(40, 30), dimline_point = P(10, 20) });
        // Reads the association section fresh each time, because each edit needs the current
        // association_token.
        async Task<JsonElement> Association() => (await Geometry(s, h[3])).GetProperty("association");
        // Binds xline1 to the start of h[0], at (0,0), and xline2 to the end of h[1], at (40,30).
        var associate = await Edit(s, new { operation = "associate_dimension", handles = new[] { h[3] }, association_token = At(await Association(), "association_token"),
            bindings = new[] { new { role = "xline1", source_handle = h[0], snap = "start" }, new { role = "xline2", source_handle = h[1], snap = "end" } } });
        // Worked: the aligned distance from (0,0) to (40,30) is sqrt(40²+30²) = 50.
        Assert.Equal(("ok", "true", "50"), (Outcome(associate), At(await Association(), "active"), At(await Geometry(s, h[3]), "measurement")));
        // Retargets both extension lines to the two ends of h[2].
        var update = await Edit(s, new { operation = "update_dimension_association", handles = new[] { h[3] }, association_token = At(await Association(), "association_token"),
            bindings = new[] { new { role = "xline1", source_handle = h[2], snap = "start" }, new { role = "xline2", source_handle = h[2], snap = "end" } } });
        // Worked: h[2] runs from (0,50) to (70,50), so the measurement becomes 70.
        Assert.Equal(("ok", "70"), (Outcome(update), At(await Geometry(s, h[3]), "measurement")));
        var detach = await Edit(s, new { operation = "detach_dimension_association", handles = new[] { h[3] }, association_token = At(await Association(), "association_token") });
        // After detaching, the association reads inactive with binding_state no_native_dimassoc.
        Assert.Equal(("ok", "false", "no_native_dimassoc"), (Outcome(detach), At(await Association(), "active"), At(await Association(), "binding_state")));
    }
}

/*
 * Drives the 2D entity tools end to end through JobSession and checks both results and refusals in
 * the JSON replies. Drawing creates nine entities of different types in one batch and returns
 * their handles by index, and later tests edit, query, inspect and measure them through those
 * indices. Writes go through DrawingCalls.Write, which reads the context first and sends its
 * write_revision with a fresh operation id. Inspect asks for the geometry and appearance sections,
 * and Geometry reads one dotted path under entity.geometry. The refusal tests compare the revision
 * before and after to show that nothing was written.
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// 2D entity jobs end to end (create_entities, query_objects, inspect_objects, modify_entities,
// analyze_geometry) through the server and the bridge in the stand-in host, then the rules they
// rest on: validation bounds, revision and expectation checks, the create request budget.
public class EntityJobTests
{
    /// <summary>
    /// One operation per modify_entities call, with the context read again each time by Write.
    /// </summary>
    static Task<JsonElement> Edit(JobSession s, object operation) => Write(s, "modify_entities", "operations", operation);

    static double[] P(double x, double y) => new[] { x, y };
    static string[] H(params string[] handles) => handles;

    // Line, Circle, Arc, closed Polyline, Text, MText, Point, Dimension, Table in one batch: their handles in order.
    static async Task<string[]> Drawing(JobSession s)
    {
        // The order matters, because tests index the returned handles: h[0] is the Line, h[3] the
        // Polyline and h[8] the Table.
        var r = await Write(s, "create_entities", "entities",
            new { type = "Line", start = P(0, 0), end = P(100, 0) },
            new { type = "Circle", center = P(50, 50), radius = 10.0 },
            new { type = "Arc", center = P(0, 0), radius = 20.0, start_angle = 0.0, sweep_angle = Math.PI / 2 },
            new { type = "Polyline", closed = true, vertices = new[] { new { point = P(200, 0) }, new { point = P(300, 0) }, new { point = P(300, 50) }, new { point = P(200, 50) } } },
            new { type = "Text", text = "Hello", position = P(0, 100), height = 5.0 },
            new { type = "MText", paragraphs = new[] { "First", "Second" }, position = P(0, 150), height = 3.5, width = 60.0, text_style = "Standard" },
            new { type = "Point", position = new[] { 10.0, 10.0, 0.0 } },
            new { type = "Dimension", kind = "aligned", dimension_style = "Standard", xline1 = P(0, 0), xline2 = P(100, 0), dimline_point = P(50, -10) },
            new { type = "Table", position = P(400, 0), row_height = 8.0, column_width = 30.0, table_style = "Standard", cells = new[] { new[] { "A", "B" }, new[] { "1", "2" } } });
        Assert.Equal("ok", Outcome(r));
        return r.GetProperty("data").GetProperty("created").EnumerateArray().Select(c => At(c, "handle")).ToArray();
    }

    static async Task<JsonElement> Inspect(JobSession s, params string[] handles) =>
        (await s.Call("inspect_objects", new { document_id = At(await Context(s), "document_id"), handles, sections = new[] { "geometry", "appearance" } })).GetProperty("data").GetProperty("items");

    static async Task<string> Geometry(JobSession s, string handle, string path) => At((await Inspect(s, handle))[0], "entity.geometry." + path);

    [Fact]
    public async Task Create_entities_makes_each_kind_a_hatch_and_a_block_insert_and_advances_the_revision()
    {
        await using var s = await JobSession.StartAsync();
        // The revision is numeric text, so it is parsed for the comparison below.
        var before = long.Parse(At(await Context(s), "revision"));
        var h = await Drawing(s);
        // Nine distinct handles, one for each created entity.
        Assert.Equal(9, h.Distinct().Count());
        // The hatch takes the closed polyline h[3] as its boundary, and the inspection below finds
        // that handle among its loop's associated handles.
        var hatch = await Write(s, "create_entities", "entities", new { type = "Hatch", boundary_handle = h[3], pattern_name = "SOLID" });
        var define = await Write(s, "modify_structure", "operations", new { operation = "define_block", name = "MARK", base_point = P(0, 0),
            entities = new object[] { new { type = "Line", start = P(-5, 0), end = P(5, 0) }, new { type = "Circle", center = P(0, 0), radius = 3.0 } } });
        // The insert names the block definition by the handle reported in define_block's first
        // change.
        var insert = await Write(s, "modify_structure", "operations", new { operation = "insert_block", definition_handle = At(define, "data.changes.0.ref.handle"), position = P(150, 100), layer = "0", scale = 2.0 });
        Assert.Equal(("ok", "ok", "ok"), (Outcome(hatch), Outcome(define), Outcome(insert)));
        Assert.True(long.Parse(At(await Context(s), "revision")) > before);
        var items = await Inspect(s, At(hatch, "data.created.0.handle"), At(insert, "data.changes.0.ref.handle"));
        Assert.Equal(("Hatch", "[\"" + h[3] + "\"]", "BlockReference", "[150,100,0]"), (At(items[0], "entity.type"), At(items[0], "entity.geometry.loops.0.associated_handles"),
            At(items[1], "entity.type"), At(items[1], "entity.geometry.position")));
    }

    [Fact]
    public async Task Query_objects_filters_by_type_layer_and_bounds()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Drawing(s);
        var r = await s.Call("query_objects", new { document_id = At(await Context(s), "document_id"), types = new[] { "Line", "Circle", "Polyline" },
            layers = new[] { "0" }, bounds = new { min = P(-10, -10), max = P(310, 70), mode = "within" } });
        // Trace: the within box spans x -10..310 and y -10..70; the Line (0..100 on y=0), the
        // Circle (40..60) and the Polyline (200..300, 0..50) all fit, so the three come back in
        // creation order.
        Assert.Equal(new[] { h[0], h[1], h[3] }, r.GetProperty("data").GetProperty("items").EnumerateArray().Select(i => At(i, "ref.handle")));
    }

    [Fact]
    public async Task Inspect_objects_reads_back_what_was_created()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Drawing(s);
        var items = await Inspect(s, h);
        string G(int i, string path) => At(items[i], "entity.geometry." + path);
        Assert.Equal(("[0,0,0]", "[100,0,0]"), (G(0, "start_point"), G(0, "end_point")));
        Assert.Equal(("[50,50,0]", "10"), (G(1, "center"), G(1, "radius")));
        // The arc's quarter sweep is reported as total_angle π/2.
        Assert.Equal(("20", "1.5707963267948966"), (G(2, "radius"), G(2, "total_angle")));
        // Polyline vertices carry 2D xy values, while the other points are 3D.
        Assert.Equal(("true", "[200,0]", "[300,50]"), (G(3, "closed"), G(3, "vertices.0.xy"), G(3, "vertices.2.xy")));
        // The MText paragraphs are joined with a newline in plain_text.
        Assert.Equal(("Hello", "First\nSecond", "[10,10,0]"), (G(4, "text"), G(5, "plain_text"), G(6, "position")));
        Assert.Equal(("100", "[50,-10,0]"), (G(7, "measurement"), G(7, "definition.dimline_point")));
        // cells.3 is row 1, column 1 of the 2 by 2 table, which holds '2'.
        Assert.Equal(("2", "[\"2\"]"), (G(8, "rows"), G(8, "cells.3.fragments")));
    }

    [Fact]
    public async Task Modify_entities_applies_each_edit_and_refuses_a_stale_revision_and_a_missing_handle()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Drawing(s);
        // A pattern hatch built from its own boundary points, so set_hatch_pattern has an angle
        // and a scale to expect.
        var ansi = At(await Write(s, "create_entities", "entities", new { type = "Hatch", boundary = new[] { P(500, 0), P(560, 0), P(560, 40), P(500, 40) }, pattern_name = "ANSI31", pattern_scale = 1.0 }), "data.created.0.handle");
        await Write(s, "modify_structure", "operations", new { operation = "create_layer", name = "EDGES" });
        // The edits run in order: set_curve_geometry expects radius 20 because the scale by 2
        // before it doubled the circle's radius of 10.
        var edits = new object[]
        {
            new { operation = "move", handles = H(h[0]), displacement = P(10, 5) },
            new { operation = "scale", handles = H(h[1]), center = P(50, 50), factor = 2.0 },
            new { operation = "mirror", handles = H(h[6]), axis_start = P(0, 0), axis_end = P(0, 1), copy = false },
            new { operation = "set_properties", handles = H(h[3]), properties = new { layer = "EDGES", color_aci = 1 } },
            new { operation = "set_curve_geometry", handles = H(h[1]), expected_geometry = new { type = "Circle", center = P(50, 50), radius = 20.0 }, geometry = new { type = "Circle", center = P(60, 60), radius = 25.0 } },
            new { operation = "replace_text", handles = H(h[4]), expected_text = "Hello", text = "World" },
            new { operation = "replace_mtext", handles = H(h[5]), expected_paragraphs = new[] { "First", "Second" }, paragraphs = new[] { "Alpha" } },
            new { operation = "set_dimension_line", handles = H(h[7]), expected_dimline_point = P(50, -10), dimline_point = P(50, -20) },
            new { operation = "set_hatch_pattern", handles = H(ansi), expected_angle = 0.0, expected_scale = 1.0, angle = Math.PI / 4, scale = 2.0 },
            new { operation = "replace_table_text", handles = H(h[8]), cells = new[] { new { row = 1, column = 1, expected_text = "2", text = "42" } } },
        };
        foreach (var edit in edits) Assert.Equal("ok", Outcome(await Edit(s, edit)));
        // Trace: the start (0,0) was moved by (10,5).
        Assert.Equal("[10,5,0]", await Geometry(s, h[0], "start_point"));
        // Mirroring (10,10) across the y axis gives (-10,10).
        Assert.Equal("[-10,10,0]", await Geometry(s, h[6], "position"));
        var polyline = (await Inspect(s, h[3]))[0];
        Assert.Equal(("EDGES", "1"), (At(polyline, "entity.layer.name"), At(polyline, "entity.properties.color.aci")));
        Assert.Equal(("[60,60,0]", "25"), (await Geometry(s, h[1], "center"), await Geometry(s, h[1], "radius")));
        Assert.Equal(("World", "Alpha"), (await Geometry(s, h[4], "text"), await Geometry(s, h[5], "plain_text")));
        Assert.Equal("[50,-20,0]", await Geometry(s, h[7], "definition.dimline_point"));
        // π/4 reads back as 0.7853981633974483, and the scale as 2.
        Assert.Equal(("0.7853981633974483", "2"), (await Geometry(s, ansi, "pattern_angle_radians"), await Geometry(s, ansi, "pattern_scale")));
        Assert.Equal("[\"42\"]", await Geometry(s, h[8], "cells.3.fragments"));
        Assert.Equal("ok", Outcome(await Edit(s, new { operation = "erase", handles = H(h[6]) })));
        // An erased handle still answers inspect, with OBJECT_ERASED in the reply.
        Assert.Contains("OBJECT_ERASED", (await s.Call("inspect_objects", new { document_id = At(await Context(s), "document_id"), handles = H(h[6]) })).GetRawText());

        var revision = At(await Context(s), "revision");
        // Revision '1' is old by now.
        var stale = await s.Call("modify_entities", new { document_id = At(await Context(s), "document_id"), expected_revision = "1", operation_id = Guid.NewGuid().ToString("D"),
            operations = new[] { new { operation = "erase", handles = H(h[4]) } } });
        var missing = await Edit(s, new { operation = "erase", handles = H("FFFF") });
        // Neither refused write moves the revision, and h[4] keeps 'World'.
        Assert.Equal(("STALE_DOCUMENT", "OBJECT_NOT_FOUND", revision), (Outcome(stale), Outcome(missing), At(await Context(s), "revision")));
        Assert.Equal("World", await Geometry(s, h[4], "text"));
    }

    [Fact]
    public async Task Analyze_geometry_measures_the_polyline_and_the_gap_between_two_curves()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Drawing(s);
        var context = await Context(s);
        Task<JsonElement> Analyze(string mode, params string[] handles) => s.Call("analyze_geometry", new { bridge_instance_id = At(context, "bridge_instance_id"),
            document_id = At(context, "document_id"), expected_revision = At(context, "revision"), mode, handles });
        var metrics = await Analyze("metrics", h[3]);
        // Trace: the 100 by 50 polyline has a perimeter of 300 and an area of 5000.
        Assert.Equal(("300", "5000"), (At(metrics, "data.measurements.0.length"), At(metrics, "data.measurements.0.area")));
        var distance = await Analyze("distance", h[0], h[1]);
        // The line lies on y=0 and the circle, centre (50,50) radius 10, is nearest at y=40, so
        // the gap is 40.
        Assert.Equal(40, double.Parse(At(distance, "data.distance")), 6);
    }

    // Each out-of-range item is refused by its field before anything is written, and the create
    // request as a whole stays within its byte budget.
    [Fact]
    public async Task Create_refuses_out_of_range_items_and_an_oversized_request_without_writing()
    {
        await using var s = await JobSession.StartAsync();
        var before = At(await Context(s), "revision");
        // Each case names the field expected in details.path; an empty name refers to the item
        // itself, and TrimEnd drops the trailing dot.
        var cases = new (object item, string path)[]
        {
            (new { type = "Circle", center = P(0, 0), radius = 0.0 }, "radius"),
            (new { type = "Arc", center = P(0, 0), radius = 5.0, start_angle = 0.0, sweep_angle = 6.3 }, "sweep_angle"),
            (new { type = "MText", paragraphs = new[] { "a" }, position = P(0, 0), height = 0.05, width = 10.0, text_style = "Standard" }, "height"),
            (new { type = "Line", start = P(0, 0), end = P(2e9, 0) }, "end[0]"),
            (new { type = "Line", start = P(1, 1), end = P(1, 1) }, ""),
        };
        foreach (var (item, path) in cases)
        {
            var r = await Write(s, "create_entities", "entities", item);
            Assert.Equal(("INVALID_GEOMETRY", ("$.entities[0]." + path).TrimEnd('.')), (Outcome(r), At(r, "error.details.path")));
        }
        // Seventy texts of 4000 characters each, about 280,000 characters in all, exceed the
        // request budget, which is reported at $ for the whole request.
        var big = Enumerable.Range(0, 70).Select(i => (object)new { type = "Text", text = new string('x', 4000), position = P(0, i), height = 1.0 }).ToArray();
        var oversized = await Write(s, "create_entities", "entities", big);
        Assert.Equal(("INVALID_ARGUMENT", "$"), (Outcome(oversized), At(oversized, "error.details.path")));
        // None of the refusals changed the revision.
        Assert.Equal(before, At(await Context(s), "revision"));
    }

    // Reads and writes name the state they expect: a stale read revision, a changed curve and a
    // changed text are refused and leave the entities as they were.
    [Fact]
    public async Task Expectations_on_revision_geometry_and_text_are_checked()
    {
        await using var s = await JobSession.StartAsync();
        var h = await Drawing(s);
        // expected_revision '0' is stale for the read.
        var stale = await s.Call("query_objects", new { document_id = At(await Context(s), "document_id"), expected_revision = "0" });
        // The circle has radius 10, so an expected radius of 11 is GEOMETRY_CHANGED.
        var curve = await Edit(s, new { operation = "set_curve_geometry", handles = H(h[1]), expected_geometry = new { type = "Circle", center = P(50, 50), radius = 11.0 }, geometry = new { type = "Circle", center = P(0, 0), radius = 1.0 } });
        var text = await Edit(s, new { operation = "replace_text", handles = H(h[4]), expected_text = "Bye", text = "World" });
        Assert.Equal(("STALE_DOCUMENT", "GEOMETRY_CHANGED", "TEXT_CONTENT_CHANGED"), (Outcome(stale), Outcome(curve), Outcome(text)));
        // The radius and the text are unchanged after both refusals.
        Assert.Equal(("10", "Hello"), (await Geometry(s, h[1], "radius"), await Geometry(s, h[4], "text")));
    }
}

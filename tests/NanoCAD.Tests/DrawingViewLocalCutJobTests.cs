/*
 * Creates a box solid, projects it into plain front and top views and a section view on Layout1,
 * and then deletes the section view with its Section, followed by a plain view. The view list is
 * read after each step. All calls go through DrawingCalls.Call, which adds the active drawing's id
 * and current revision, plus the bridge id for reads or a fresh operation id for writes.
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Deleting drawing views, end to end through the server and the bridge in the stand-in host. A section view goes
// with its Section through the retirement route, which reads the local cut of every retained sketch through the
// native model-history module; the views the program makes carry no local cut (no operation of it makes one).
public class DrawingViewLocalCutJobTests
{
    /// <summary>
    /// A model extrusion of distance 10 in the positive direction from the XY plane, whose profile
    /// is the four edges of the rectangle (x0,y0)-(x1,y1); region_point is the rectangle's centre,
    /// so it falls inside the profile.
    /// </summary>
    static object Box(string name, double x0, double y0, double x1, double y1) => new
    {
        type = "Solid3d", kind = "model_extrusion", name, distance = 10, direction = "positive",
        plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, region_point = new[] { (x0 + x1) / 2, (y0 + y1) / 2, 0 },
        native_geometry = new[] { new { key = "b", kind = "line", points = new[] { new[] { x0, y0, 0 }, new[] { x1, y0, 0 } } }, new { key = "r", kind = "line", points = new[] { new[] { x1, y0, 0 }, new[] { x1, y1, 0 } } },
            new { key = "t", kind = "line", points = new[] { new[] { x1, y1, 0 }, new[] { x0, y1, 0 } } }, new { key = "l", kind = "line", points = new[] { new[] { x0, y1, 0 }, new[] { x0, y0, 0 } } } }
    };

    [Fact]
    public async Task Section_and_plain_views_of_a_paper_layout_are_deleted_and_carry_no_local_cut()
    {
        await using var s = await JobSession.StartAsync();
        // The drawing is saved to a file under s.Data before anything is made.
        await Call(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "part.dwg") }, true);
        var box = At(await Call(s, "create_entities", new { entities = new[] { Box("Box", 0, 0, 40, 20) } }, true), "created.0.handle");
        await Call(s, "modify_structure", new { operations = new[] { new { operation = "create_layer", name = "VIEWS" } } }, true);
        // Layout1's handle is read from the layouts section, and the views are placed on that
        // sheet once it is active.
        var sheet = At((await Call(s, "get_structure", new { section = "layouts" }, false)).GetProperty("items").EnumerateArray().Single(l => At(l, "name") == "Layout1"), "ref.handle");
        await Call(s, "manage_document", new { action = "activate_layout", layout_handle = sheet }, true);
        // name_prefix P yields the views 'P Front' and 'P Top', as the list below shows.
        await Call(s, "modify_structure", new { target_space = "paper", operations = new[] { new { operation = "create_drawing_views", layout_handle = sheet, source_handle = box, name_prefix = "P",
            front_origin = new[] { 100.0, 100.0 }, top_origin = new[] { 100.0, 160.0 }, scale = 1.0 } } }, true);
        // The section line crosses the 40 by 20 box at x=20 and runs from y=-5 to y=25, beyond
        // both edges.
        await Call(s, "modify_structure", new { target_space = "paper", operations = new[] { new { operation = "create_section_view", layout_handle = sheet, source_handles = new[] { box }, name = "S1",
            section_line = new[] { new[] { 20.0, -5, 0 }, new[] { 20.0, 25, 0 } }, origin = new[] { 200.0, 100.0 }, scale = 1.0 } } }, true);
        // The views are keyed by name, and ToDictionary throws on a repeated name.
        async Task<Dictionary<string, JsonElement>> Views() => (await Call(s, "get_drawing_views", new { layout_handle = sheet }, false)).GetProperty("items").EnumerateArray().ToDictionary(v => At(v, "name"));
        var views = await Views();
        Assert.Equal(new[] { "P Front", "P Top", "S1" }, views.Keys.Order());
        // The section view reports its origin with z=0 added, and the section line vertices as
        // they were given.
        Assert.Equal(("[200,100,0]", "[[20,-5,0],[20,25,0]]"), (At(views["S1"], "view_plane.origin"), At(views["S1"], "section.vertices")));
        // None of the three views has attached local cut ids or an outer cut sketch.
        Assert.All(views.Values, v => Assert.Equal(("[]", "null"), (At(v, "attached_local_cut_ids"), At(v, "outer_cut_sketch_id"))));

        // the section view with its Section, through the retirement route (it checks every retained sketch for a local cut)
        var section = views["S1"];
        // Deleting a section view names both the view, with its expected name, and its Section, by
        // the id and token read from the view.
        var deleted = await Call(s, "modify_structure", new { target_space = "paper", operations = new[] { new { operation = "delete_drawing_views",
            targets = new[] { new { layout_handle = sheet, handle = At(section, "ref.handle"), expected_name = "S1" } },
            section_targets = new[] { new { section_id = At(section, "section_cut.section_id"), section_token = At(section, "section_cut.section_token") } } } } }, true);
        // Two changes are committed: the drawing view first, then the section.
        Assert.Equal(("committed", "drawing_view", "section"), (At(deleted, "status"), At(deleted, "changes.0.kind"), At(deleted, "changes.1.kind")));
        Assert.Equal(new[] { "P Front", "P Top" }, (await Views()).Keys.Order());

        // a plain view
        await Call(s, "modify_structure", new { target_space = "paper", operations = new[] { new { operation = "delete_drawing_views",
            targets = new[] { new { layout_handle = sheet, handle = At(views["P Top"], "ref.handle"), expected_name = "P Top" } } } } }, true);
        // A plain view is deleted without section_targets.
        Assert.Equal(new[] { "P Front" }, (await Views()).Keys);
    }
}

/*
 * Drives set_model_extrusion_profile end to end. A box part is built and a circular bore is cut
 * from a sketch profile. That cut is then rebound twice: first to a rectangle profile on a second
 * sketch, then to a fresh selection of two regions on that sketch. After each step, face areas,
 * volume and history parameters are compared with hand-worked values. Each edit fetches the
 * current last history item just before it, because the edits before it add history items.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [3D model: every operation]: set_model_extrusion_profile on a 40x20x10 part made as
// ModelFeatureJobTests makes it, through the server and the bridge in the stand-in host; the
// rebound cut read back and compared with hand-computed values.
public sealed class ModelRebindJobTests
{
    /// <summary>
    /// Reads the current profile_token of one profile from the document_profiles section of the
    /// history read; each edit that consumes a profile fetches it just before the call.
    /// </summary>
    static async Task<string> Token(JobSession s, string handle, string profile) =>
        (await Read(s, "inspect_model_history", new { handles = new[] { handle }, profile_ids = new[] { profile } }))
            .GetProperty("document_profiles")[0].GetProperty("profile_editing").GetProperty("profile_token").GetString()!;

    /// <summary>
    /// Face areas are rounded to 3 decimals and sorted ascending, so the asserts compare against
    /// literal arrays written in ascending order whatever order the faces are reported in.
    /// </summary>
    static async Task<double[]> Areas(JobSession s, string handle) =>
        (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("faces").EnumerateArray()
            .Select(f => Math.Round(f.GetProperty("area").GetDouble(), 3)).Order().ToArray();

    /// <summary>
    /// Volume from the geometry section of inspect_objects for the single handle.
    /// </summary>
    static async Task<double> Volume(JobSession s, string handle) =>
        (await Read(s, "inspect_objects", new { handles = new[] { handle }, sections = new[] { "geometry" } })).GetProperty("items")[0]
            .GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble();

    // A bore cut from a circle profile on a top-face sketch, rebound to a rectangle profile on a
    // second top-face sketch, then to a fresh selection of that rectangle and a circle beside it.
    [Fact]
    public async Task Cut_rebound_to_another_sketch_profile_and_to_selected_regions()
    {
        await using var s = await Start();
        var (handle, _) = await Box(s);
        // Draws the given entities, gathers their handles into a new sketch on the top workplane,
        // then makes a profile from the region containing (x, 10, 10), a point on the top face at
        // z = 10, and returns the sketch and profile ids; only the picked region goes into the
        // profile, so the slot sketch's circle stays out of it until the second rebind.
        async Task<(string Sketch, string Profile)> Sketch(double x, params object[] sources)
        {
            var drawn = (await Call(s, "create_entities", new { entities = sources }, true)).GetProperty("data").GetProperty("created").EnumerateArray().Select(c => c.GetProperty("handle").GetString()).ToArray();
            var sketch = (await Edit(s, new { operation = "create_model_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), plane = Top, source_handles = drawn }))
                .GetProperty("model_sketch_lifecycle")[0];
            var id = sketch.GetProperty("sketch_id").GetString()!;
            var profile = (await Edit(s, new { operation = "create_model_profile_on_sketch", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), sketch_id = id,
                expected_sketch_token = sketch.GetProperty("sketch_token").GetString(), region_point = new double[] { x, 10, 10 } })).GetProperty("model_sketch_lifecycle")[0];
            return (id, profile.GetProperty("profile_id").GetString()!);
        }
        // A top-workplane line from (x0, y0) to (x1, y1).
        object Line(double x0, double y0, double x1, double y1) => new { type = "Line", workplane = Top, start = new[] { x0, y0 }, end = new[] { x1, y1 } };
        var (circleSketch, circle) = await Sketch(20, new { type = "Circle", workplane = Top, center = new[] { 20, 10 }, radius = 3 });
        // Cuts 10 downward from the top face, through the full 10 thickness.
        await Edit(s, new { operation = "add_model_extrusion_from_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "Bore", profile_id = circle,
            expected_sketch_id = circleSketch, expected_profile_token = await Token(s, handle, circle), part_operation = "cut", distance = 10, direction = "negative" });
        // The cut is now the last history item; its id is the feature id both rebinds target.
        var bore = await Last(s, handle);
        // Four lines close the 10 x 6 rectangle from (5, 7) to (15, 13), plus a r 2 circle at (30,
        // 10) outside it; the region point at x = 10 lies inside the rectangle.
        var (slotSketch, slot) = await Sketch(10, Line(5, 7, 15, 7), Line(15, 7, 15, 13), Line(15, 13, 5, 13), Line(5, 13, 5, 7),
            new { type = "Circle", workplane = Top, center = new[] { 30, 10 }, radius = 2 });

        // expected_current_profile_id names the profile the cut is bound to now (the circle),
        // while the target profile comes with its own sketch id and token.
        var rebound = (await Edit(s, new { operation = "set_model_extrusion_profile", handles = new[] { handle }, feature_id = bore, expected_current_profile_id = circle, expected_last_item_id = await Last(s, handle),
            profile_id = slot, expected_sketch_id = slotSketch, expected_profile_token = await Token(s, handle, slot) })).GetProperty("model_profile_rebinds")[0];
        Assert.Equal(slot, rebound.GetProperty("profile_id").GetString());
        // Rectangle slot through the box: walls 10 x 10 = 100 and 6 x 10 = 60, top and bottom 800
        // - 60 = 740, sides 200 and 400 unchanged; the circle bore's faces are gone.
        Assert.Equal(new double[] { 60, 60, 100, 100, 200, 200, 400, 400, 740, 740 }, await Areas(s, handle));
        // 8000 minus the 10 x 6 x 10 slot gives 7400.
        Assert.Equal(8000 - 10 * 6 * 10, await Volume(s, handle), 6);
        // The rebound feature keeps its id, and its node now records the slot profile.
        var node = (await Read(s, "inspect_model_history", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("mc_id").GetString() == bore);
        Assert.Equal(slot, node.GetProperty("parameters").GetProperty("profile_id").GetString());

        // There is no profile_id here: replacement_regions picks the rectangle at (10, 10, 10) and
        // the circle at (30, 10, 10) on the cut's current sketch, and the receipt reports that a
        // new profile selection was made.
        var selected = (await Edit(s, new { operation = "set_model_extrusion_profile", handles = new[] { handle }, feature_id = bore, expected_current_profile_id = slot, expected_last_item_id = await Last(s, handle),
            expected_sketch_id = slotSketch, expected_profile_token = await Token(s, handle, slot), replacement_regions = new[] { new[] { 10, 10, 10 }, new[] { 30, 10, 10 } } })).GetProperty("model_profile_rebinds")[0];
        Assert.True(selected.GetProperty("profile_selection_created").GetBoolean());
        // Adds the r 2 bore: wall 2 pi 2 10 = 125.664, top and bottom 740 - 4 pi = 727.434.
        Assert.Equal(new[] { 60, 60, 100, 100, 125.664, 200, 200, 400, 400, 727.434, 727.434 }, await Areas(s, handle));
        Assert.Equal(8000 - 10 * 6 * 10 - Math.PI * 4 * 10, await Volume(s, handle), 6);
    }
}

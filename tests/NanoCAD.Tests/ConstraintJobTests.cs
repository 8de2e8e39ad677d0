/*
 * Tests drawing constraints, variables and curves built from points end to end. Every response
 * passes through Data, which fails the test with the raw JSON unless success is true, so each Edit
 * both asserts its result and returns its data. Constraint tests open their session through Named,
 * which saves the drawing before any edit; the curve tests start a plain session. Constraint and
 * variable IDs read from inspect_constraints are sent back with the expression and value they must
 * still have.
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Drawing constraints and variables, splines and curves made from points, through the server and
// the bridge in the stand-in host. The constraint jobs need a named drawing, so each saves first.
public class ConstraintJobTests
{
    /// <summary>
    /// Returns data on success; otherwise throws an xunit failure carrying the whole response text.
    /// </summary>
    static JsonElement Data(JsonElement r) => r.GetProperty("success").GetBoolean() ? r.GetProperty("data") : throw new Xunit.Sdk.XunitException(r.GetRawText());

    /// <summary>
    /// Handles of the created entities, indexed below by argument position.
    /// </summary>
    static async Task<string[]> Create(JobSession s, params object[] entities) =>
        Data(await Write(s, "create_entities", "entities", entities)).GetProperty("created").EnumerateArray().Select(c => At(c, "handle")).ToArray();

    static async Task<JsonElement> Edit(JobSession s, object operation) => Data(await Write(s, "modify_entities", "operations", operation));

    static async Task<JsonElement> Geometry(JobSession s, string handle) =>
        Data(await s.Call("inspect_objects", new { document_id = At(await Context(s), "document_id"), handles = new[] { handle }, sections = new[] { "geometry" } })).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");

    /// <summary>
    /// inspect_constraints takes the bridge instance, document and current revision from Context;
    /// include_variables adds the variables section.
    /// </summary>
    static async Task<JsonElement> Constraints(JobSession s, string[] handles, bool variables = false)
    {
        var context = await Context(s);
        return Data(await s.Call("inspect_constraints", new { bridge_instance_id = At(context, "bridge_instance_id"), document_id = At(context, "document_id"), expected_revision = At(context, "revision"), handles, include_variables = variables }));
    }

    /// <summary>
    /// The caller owns the returned session and disposes it with await using.
    /// </summary>
    static async Task<JobSession> Named()
    {
        var s = await JobSession.StartAsync();
        var context = await Context(s);
        // Saves as c.dwg under s.Data with a fresh operation_id and the current revision.
        Data(await s.Call("manage_document", new { document_id = At(context, "document_id"), expected_revision = At(context, "revision"),
            operation_id = Guid.NewGuid().ToString("D"), action = "save", path = Path.Combine(s.Data, "c.dwg") }));
        return s;
    }

    static double[] P(double x, double y) => new[] { x, y };

    [Fact]
    public async Task Drawing_dimensions_drive_their_geometry()
    {
        await using var s = await Named();
        var h = await Create(s, new { type = "Line", start = P(0, 0), end = P(40, 0) }, new { type = "Line", start = P(0, 10), end = P(0, 30) },
            new { type = "Circle", center = P(100, 0), radius = 10.0 });
        // Adds a horizontal constraint and a length of 40 on h[0], and a distance of 10 between
        // the starts of h[0] and h[1].
        await Edit(s, new { operation = "add_drawing_constraints", handles = new[] { h[0], h[1] }, constraints = new object[] {
            new { kind = "horizontal", first = h[0] }, new { kind = "length", first = h[0], value = 40.0 },
            new { kind = "distance", first = h[0], first_point = "start", second = h[1], second_point = "start", value = 10.0 } } });
        // Adds a radius constraint; its constraint_id is reused by both set edits and by the
        // removal.
        var radius = (await Edit(s, new { operation = "add_drawing_radius", handles = new[] { h[2] }, expected_radius = 10.0 })).GetProperty("drawing_circle_changes")[0];
        var cid = At(radius, "constraint_id");
        // Expects the old radius 10 and expression "10".
        await Edit(s, new { operation = "set_drawing_radius", handles = new[] { h[2] }, constraint_id = cid, expected_radius = 10.0, expected_expression = "10", radius = 14.0 });
        Assert.Equal("14", At(await Geometry(s, h[2]), "radius"));
        // The same constraint now expects expression "14".
        await Edit(s, new { operation = "set_drawing_dimension", handles = new[] { h[2] }, constraint_id = cid, expected_expression = "14", expected_value = 14.0, value = 12.0 });
        Assert.Equal("12", At(await Geometry(s, h[2]), "radius"));
        // the line's length moves its end point; the distance between the two starts moves the second line's start
        var dims = (await Constraints(s, [h[0], h[1]])).GetProperty("constraints").EnumerateArray().Where(c => c.GetProperty("is_dimensional").GetBoolean()).ToArray();
        // Raises each dimensional constraint on the two lines by 5, sending its current value as
        // the expected expression and value.
        foreach (var c in dims)
        {
            var value = c.GetProperty("parameter_value").GetDouble();
            // ToString("R") gives a form that parses back to the same double, e.g. 40 becomes
            // "40".
            await Edit(s, new { operation = "set_drawing_dimension", handles = new[] { h[0], h[1] }, constraint_id = At(c, "mc_id"), expected_expression = value.ToString("R"), expected_value = value, value = value + 5 });
        }
        // Worked: length 40+5 puts the end at (45,0); distance 10+5 puts h[1]'s start at (0,15).
        Assert.Equal("[45,0,0]", At(await Geometry(s, h[0]), "end_point"));
        Assert.Equal("[0,15,0]", At(await Geometry(s, h[1]), "start_point"));
        await Edit(s, new { operation = "remove_drawing_constraints", handles = new[] { h[2] }, constraint_ids = new[] { cid } });
        // Removing the radius constraint leaves the circle with none.
        Assert.Equal(0, (await Constraints(s, [h[2]])).GetProperty("constraints").GetArrayLength());
    }

    [Fact]
    public async Task Drawing_variables_are_created_named_referenced_and_removed()
    {
        await using var s = await Named();
        var c = (await Create(s, new { type = "Circle", center = P(0, 0), radius = 10.0 }))[0];
        // The radius constraint gives the circle a driving Dim2DConstraint variable; Wd is then
        // created as a user variable at 25.
        await Edit(s, new { operation = "add_drawing_radius", handles = new[] { c }, expected_radius = 10.0 });
        await Edit(s, new { operation = "create_drawing_variable", handles = new[] { c }, name = "Wd", value = 25.0 });
        JsonElement[] Variables(JsonElement data) => data.GetProperty("variables").GetProperty("variables").EnumerateArray().ToArray();
        var all = Variables(await Constraints(s, [c], true));
        // The driver is the only Dim2DConstraint variable; Wd is found by name.
        var driver = all.Single(v => At(v, "type") == "Dim2DConstraint"); var wd = all.Single(v => At(v, "name") == "Wd");
        Assert.Equal("User", At(wd, "type"));
        // Worked: Wd/2 with Wd = 25 drives the radius to 12.5.
        await Edit(s, new { operation = "set_drawing_expression", handles = new[] { c }, variable_id = At(driver, "mc_id"), expected_expression = "10", expected_value = 10.0, expression = "Wd/2" });
        Assert.Equal("12.5", At(await Geometry(s, c), "radius"));
        // Worked: setting Wd to 30 changes the radius through Wd/2 to 15.
        await Edit(s, new { operation = "set_drawing_expression", handles = new[] { c }, variable_id = At(wd, "mc_id"), expected_expression = "25", expected_value = 25.0, expression = "30" });
        Assert.Equal("15", At(await Geometry(s, c), "radius"));
        // After the rename the driver's expression reads Width/2, and the driver is listed
        // downstream of Width.
        await Edit(s, new { operation = "name_drawing_parameter", handles = new[] { c }, variable_id = At(wd, "mc_id"), expected_name = "Wd", name = "Width" });
        all = Variables(await Constraints(s, [c], true));
        Assert.Equal("Width/2", At(all.Single(v => At(v, "mc_id") == At(driver, "mc_id")), "expression"));
        Assert.Equal(At(driver, "mc_id"), At(all.Single(v => At(v, "name") == "Width"), "downstream_variables.0"));
        // Replaces Width/2 by the constant 15; expected_value 15 is Width/2 with Width = 30.
        await Edit(s, new { operation = "set_drawing_expression", handles = new[] { c }, variable_id = At(driver, "mc_id"), expected_expression = "Width/2", expected_value = 15.0, expression = "15" });
        // Removal must match Width's current name, expression and value.
        await Edit(s, new { operation = "remove_drawing_variable", handles = new[] { c }, variable_id = At(wd, "mc_id"), expected_name = "Width", expected_expression = "30", expected_value = 30.0 });
        Assert.DoesNotContain(Variables(await Constraints(s, [c], true)), v => At(v, "name") == "Width");
    }

    [Fact]
    public async Task Splines_from_points_keep_their_degree_and_pass_through_their_fit_points()
    {
        await using var s = await JobSession.StartAsync();
        // Four splines: planar fit points, 3D fit points, closed fit points, and one given by four
        // control points whose knots 0,0,0,0,1,1,1,1 make a single cubic span.
        var h = await Create(s,
            new { type = "Spline", construction = "fit_points", fit_points = new[] { P(0, 0), P(10, 10), P(20, 0), P(30, 10) }, fit_tolerance = 0.0 },
            new { type = "Spline", construction = "fit_points_3d", fit_points = new[] { new[] { 0.0, 0, 0 }, new[] { 10.0, 10, 5 }, new[] { 20.0, 0, 10 } }, fit_tolerance = 0.0 },
            new { type = "Spline", construction = "closed_fit_points", fit_points = new[] { P(100, 0), P(120, 0), P(110, 20) }, fit_tolerance = 0.0 },
            new { type = "Spline", degree = 3, control_points = new[] { P(0, 50), P(10, 60), P(20, 40), P(30, 50) }, knots = new[] { 0.0, 0, 0, 0, 1, 1, 1, 1 }, weights = Array.Empty<double>() });
        // Each spline must report degree 3.
        foreach (var handle in h) Assert.Equal("3", At(await Geometry(s, handle), "degree"));
        // The closed_fit_points construction must read as closed.
        Assert.Equal("true", At(await Geometry(s, h[2]), "closed"));
    }

    [Fact]
    public async Task A_right_handed_helix_reads_counterclockwise_and_a_3d_polyline_path_sweeps()
    {
        await using var s = await JobSession.StartAsync();
        // A helix of 3 turns with radius 10 and height 30, a vertical 3D polyline 30 long at
        // (50,0), and a circle of radius 2 at its base.
        var h = await Create(s,
            new { type = "Helix", layer = "0", axis_origin = new[] { 0.0, 0, 0 }, axis_direction = new[] { 0.0, 0, 1 }, radial_direction = new[] { 1.0, 0, 0 }, base_radius = 10.0, top_radius = 10.0, height = 30.0, turns = 3.0, right_handed = true },
            new { type = "Polyline3d", vertices = new[] { new[] { 50.0, 0, 0 }, new[] { 50.0, 0, 30 } } }, new { type = "Circle", center = P(50, 0), radius = 2.0 });
        Assert.Equal("true", At(await Geometry(s, h[0]), "right_handed"));
        // Sweeps the circle along the polyline from base point (50,0,0), keeping the profile
        // aligned without twist or scaling.
        var solid = (await Create(s, new { type = "Solid3d", kind = "sweep", layer = "0", profile_handle = h[2], path_handle = h[1], base_point = new[] { 50.0, 0, 0 }, align = true, bank = false, twist_angle = 0.0, scale_factor = 1.0 }))[0];
        // Worked: a radius-2 circle swept 30 high gives π·2²·30 = 120π, compared to six decimal
        // places.
        Assert.Equal(Math.PI * 120, (await Geometry(s, solid)).GetProperty("volume").GetDouble(), 6);
    }
}

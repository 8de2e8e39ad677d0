/*
 * Exercises direct solid edits and cylinder measurements end to end through a JobSession. Every
 * tool call goes through Call, which first reads the active document's id, revision and bridge id
 * from get_documents, so each request carries a current expected_revision. Writes add a fresh
 * operation_id, and reads add the bridge id instead. Topology snapshots supply the face ids, edge
 * ids and snapshot token that each modify_entities operation needs. The resulting bodies are
 * checked against volumes, areas, counts and centroids worked out by hand.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace NanoCAD.Tests;

// Issue [solids: every operation]: direct solid edits and the cylinder measurements through the
// server and the bridge in the stand-in host, read back with inspect_solid_topology and analyze_geometry.
public sealed class SolidJobTests
{
    /// <summary>
    /// Single throws unless exactly one document is flagged active, which fails the test. The
    /// revision is read anew on each call, so it reflects the writes made before it.
    /// </summary>
    static async Task<(string Bridge, string Document, string Revision)> Context(JobSession s)
    {
        var data = (await s.Call("get_documents", new { })).GetProperty("data");
        var active = data.GetProperty("documents").EnumerateArray().Single(d => d.GetProperty("is_active").GetBoolean());
        return (data.GetProperty("bridge_instance_id").GetString()!, active.GetProperty("document_id").GetString()!, active.GetProperty("revision").GetString()!);
    }

    /// <summary>
    /// Context is fetched again before every call, so a chain of writes never sends a stale
    /// expected_revision. A reply without success fails with the whole reply as the message;
    /// otherwise only its data part is returned.
    /// </summary>
    static async Task<JsonElement> Call(JobSession s, string operation, object extra, bool write)
    {
        var (bridge, document, revision) = await Context(s);
        var arguments = JsonSerializer.SerializeToNode(extra)!.AsObject();
        // A write gets a new operation_id per call, and a read names the bridge instance instead;
        // no request carries both.
        if (write) arguments["operation_id"] = Guid.NewGuid().ToString(); else arguments["bridge_instance_id"] = bridge;
        arguments["document_id"] = document; arguments["expected_revision"] = revision;
        var result = await s.Call(operation, arguments);
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    /// <summary>
    /// The handles come back in the order of the created array, and callers index them as the order
    /// of the entities passed in.
    /// </summary>
    static async Task<string[]> Create(JobSession s, params object[] entities) =>
        (await Call(s, "create_entities", new { entities }, true)).GetProperty("created").EnumerateArray().Select(c => c.GetProperty("handle").GetString()!).ToArray();

    /// <summary>
    /// A 10 x 20 x 30 box centred at (x, y, 0) spans x ± 5, y -10..10 and z -15..15, so its volume
    /// is 6000. TopEdge and Face rely on these extents.
    /// </summary>
    static object Box(double x, double y) => new { type = "Solid3d", kind = "box", center = new[] { x, y, 0 }, size = new[] { 10d, 20, 30 } };

    static Task<JsonElement> Topology(JobSession s, string handle) => Call(s, "inspect_solid_topology", new { handle }, false);

    /// <summary>
    /// Reads only the geometry section of the single requested handle and takes its volume.
    /// </summary>
    static async Task<double> Volume(JobSession s, string handle) =>
        (await Call(s, "inspect_objects", new { handles = new[] { handle }, sections = new[] { "geometry" } }, false)).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble();

    /// <summary>
    /// Takes the first face that is flat at value on the given axis, with both bound min and bound
    /// max within 1e-9. For a box, Face(t, 2, 15) is the top face at z = 15 and Face(t, 0, 5) is
    /// the side at x = 5.
    /// </summary>
    static string Face(JsonElement t, int axis, double value) => t.GetProperty("faces").EnumerateArray().First(f =>
        Math.Abs(f.GetProperty("bounds").GetProperty("min")[axis].GetDouble() - value) < 1e-9 && Math.Abs(f.GetProperty("bounds").GetProperty("max")[axis].GetDouble() - value) < 1e-9).GetProperty("native_id").GetString()!;

    // The top edge of a box running along x on the side y = -10.
    static string TopEdge(JsonElement t) => t.GetProperty("edges").EnumerateArray().First(e =>
        e.GetProperty("start_vertex")[1].GetDouble() == -10 && e.GetProperty("end_vertex")[1].GetDouble() == -10 &&
        e.GetProperty("start_vertex")[2].GetDouble() == 15 && e.GetProperty("end_vertex")[2].GetDouble() == 15).GetProperty("native_id").GetString()!;

    [Fact]
    public async Task Fillet_chamfer_and_shell_change_the_body_as_computed()
    {
        await using var s = await JobSession.StartAsync();
        // The three boxes sit 40 apart in x so that each edit works on its own body; the tuple
        // names them by the operation they get.
        var h = await Create(s, Box(0, 0), Box(40, 0), Box(80, 0)); var (fillet, chamfer, shell) = (h[0], h[1], h[2]);
        var t = await Topology(s, fillet);
        // The edge id and snapshot_token come from the topology read just before the edit.
        // Topology is read again afterwards because ids and counts change.
        await Call(s, "modify_entities", new { operations = new[] { new { operation = "fillet_solid", handles = new[] { fillet }, topology_token = t.GetProperty("snapshot_token").GetString(), edges = new[] { TopEdge(t) }, radius = 2.0 } } }, true);
        // A 10 mm edge rounded with radius 2 loses (1 - pi/4) * 4 * 10 and becomes one cylinder face: 7 faces, 15 edges.
        Assert.Equal(6000 - (1 - Math.PI / 4) * 40, await Volume(s, fillet), 6);
        t = await Topology(s, fillet);
        // A box has 6 faces and 12 edges. Rounding one edge replaces it with a cylinder face
        // bounded by two lines and two arcs, giving 7 faces and 12 - 1 + 4 = 15 edges.
        Assert.Equal((7, 15), (t.GetProperty("faces").GetArrayLength(), t.GetProperty("edges").GetArrayLength()));
        var round = t.GetProperty("faces").EnumerateArray().Single(f => f.GetProperty("analytic_surface").GetString() == "circular_cylinder");
        // A quarter cylinder of radius 2 and length 10 has area (2π·2 / 4)·10 = 10π ≈ 31.416.
        Assert.Equal(2 * Math.PI / 2 * 10, round.GetProperty("area").GetDouble(), 6);

        t = await Topology(s, chamfer);
        // The chamfer is cut 1 along the top face, which is the base face, and 2 down the side.
        await Call(s, "modify_entities", new { operations = new[] { new { operation = "chamfer_solid", handles = new[] { chamfer }, topology_token = t.GetProperty("snapshot_token").GetString(), edges = new[] { TopEdge(t) }, base_face = Face(t, 2, 15), base_distance = 1.0, other_distance = 2.0 } } }, true);
        // The cut removes a right triangle of legs 1 and 2 along the 10 mm edge: 0.5·1·2·10 = 10,
        // leaving 5990.
        Assert.Equal(6000 - 0.5 * 1 * 2 * 10, await Volume(s, chamfer), 6);
        // The edge becomes one new planar face: 6 + 1 = 7.
        Assert.Equal(7, (await Topology(s, chamfer)).GetProperty("faces").GetArrayLength());

        // Shelled 1 mm inward with the top face removed: 6000 - 8 * 18 * 29, an open box of 11 faces and 24 edges.
        t = await Topology(s, shell);
        await Call(s, "modify_entities", new { operations = new[] { new { operation = "shell_solid", handles = new[] { shell }, topology_token = t.GetProperty("snapshot_token").GetString(), remove_faces = new[] { Face(t, 2, 15) }, thickness = 1.0, side = "inward" } } }, true);
        // The hollow is 8 x 18 x 29, which is 4176, and 6000 - 4176 = 1824. Only the bottom wall
        // takes thickness in z, because the top is open.
        Assert.Equal(1824, await Volume(s, shell), 6);
        t = await Topology(s, shell);
        // Five outer faces, five inner faces and the rim make 11 faces. The outer and inner shells
        // each have 12 edges, making 24.
        Assert.Equal((11, 24), (t.GetProperty("faces").GetArrayLength(), t.GetProperty("edges").GetArrayLength()));
    }

    [Fact]
    public async Task Cylinder_faces_answer_diameter_axis_distances_and_fit()
    {
        await using var s = await JobSession.StartAsync();
        // Cylinders of radius 5 and height 10 whose axes pass through (x, 100).
        object Cylinder(double x, double r) => new { type = "Solid3d", kind = "cylinder", center = new[] { x, 100, 0 }, radius = r, height = 10 };
        // h[2] is a plain box near the origin that provides a plane. h[3] is a 30 x 30 x 10 block
        // centred on the same point as h[0], ready to be bored.
        var h = await Create(s, Cylinder(0, 5), Cylinder(30, 5), Box(0, 0), new { type = "Solid3d", kind = "box", center = new[] { 0, 100, 0 }, size = new[] { 30d, 30, 10 } });
        // A radius 6 hole drilled down -z for depth 20 from z = 10 runs through the 10 mm block on
        // the axis x = 0, y = 100, which is coaxial with h[0].
        var bore = (await Create(s, new { type = "Solid3d", kind = "drilled_copy", source_handle = h[3], start = new[] { 0, 100, 10 }, direction = new[] { 0, 0, -1 }, radius = 6, depth = 20 }))[0];
        async Task<object> Side(string handle)
        {
            // The ValueKind check lets faces whose analytic_surface is not a string be skipped
            // without GetString throwing. Single requires exactly one cylindrical face per body.
            var side = (await Topology(s, handle)).GetProperty("faces").EnumerateArray().Single(f => f.GetProperty("analytic_surface").ValueKind == JsonValueKind.String && f.GetProperty("analytic_surface").GetString() == "circular_cylinder");
            return new { handle, native_id = side.GetProperty("native_id").GetString() };
        }
        // The x = 5 side face of the box at the origin.
        var plane = new { handle = h[2], native_id = Face(await Topology(s, h[2]), 0, 5) };
        Task<JsonElement> Analyze(string mode, string[] handles, object[] faces) => Call(s, "analyze_geometry", new { mode, handles, faces }, false);

        var diameter = await Analyze("cylinder_diameter", [h[0]], [await Side(h[0])]);
        // The diameter 2·5 = 10 is only looked for as text anywhere in the reply.
        Assert.Contains("10", diameter.ToString());
        // The axes lie at x = 0 and x = 30 with the same y, so they are 30 apart.
        Assert.Equal(30, (await Analyze("axis_axis_distance", [h[0], h[1]], [await Side(h[0]), await Side(h[1])])).GetProperty("distance").GetDouble(), 9);
        // The axis at x = 0 lies 5 from the plane x = 5.
        Assert.Equal(5, (await Analyze("axis_plane_distance", [h[0], h[2]], [await Side(h[0]), plane])).GetProperty("distance").GetDouble(), 9);
        // Shaft radius 5 in a bore of radius 6 on the same axis: a radial clearance of 1.
        var fit = await Analyze("cylindrical_fit", [h[0], bore], [await Side(h[0]), await Side(bore)]);
        Assert.Equal(1, fit.GetProperty("minimum_radial_clearance").GetDouble(), 6);
    }

    [Fact]
    public async Task Drawn_rectangle_is_extruded_and_revolved_into_bodies_of_computed_volume()
    {
        await using var s = await JobSession.StartAsync();
        await Call(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "profile.dwg") }, true); // model history needs a named drawing
        object Line(double x0, double y0, double x1, double y1) => new { type = "Line", start = new[] { x0, y0 }, end = new[] { x1, y1 } };
        // Four lines chained corner to corner close the rectangle; their handles are returned in
        // drawing order.
        Task<string[]> Rectangle(double x0, double y0, double x1, double y1) => Create(s, Line(x0, y0, x1, y0), Line(x1, y0, x1, y1), Line(x1, y1, x0, y1), Line(x0, y1, x0, y0));
        // Each call sends one operation and takes the handle of the first body it creates.
        async Task<string> Made(object item) => (await Call(s, "modify_entities", new { operations = new[] { item } }, true)).GetProperty("created")[0].GetProperty("handle").GetString()!;

        // 20 x 10 extruded 5: 1000.
        var plate = await Made(new { operation = "extrude_drawing_profile", handles = await Rectangle(0, 0, 20, 10), distance = 5.0, direction = "positive", name = "Plate" });
        // 20·10·5 = 1000.
        Assert.Equal(1000, await Volume(s, plate), 6);
        // The rectangle x 2..10 turned about the line x = 0: a ring pi * (10^2 - 2^2) * 10 in full, a quarter of it for 90 degrees.
        var axis = (await Create(s, Line(0, 90, 0, 120)))[0];
        // The axis runs up x = 0 from y = 90 to y = 120, covering the profile's y range of
        // 100..110, so the profile's height along the axis is 10.
        var ring = await Made(new { operation = "revolve_drawing_profile", handles = await Rectangle(2, 100, 10, 110), axis_handle = axis, name = "Ring" });
        // 10² - 2² = 96, so the volume is 960π ≈ 3015.93.
        Assert.Equal(Math.PI * 96 * 10, await Volume(s, ring), 6);
        // A second axis at x = 100 with a profile at x 102..110 keeps the same radii of 2 and 10,
        // away from the first ring.
        axis = (await Create(s, Line(100, 90, 100, 120)))[0];
        var quarter = await Made(new { operation = "revolve_drawing_profile", handles = await Rectangle(102, 100, 110, 110), axis_handle = axis, name = "Quarter", angle_degrees = 90.0 });
        Assert.Equal(Math.PI * 96 * 10 / 4, await Volume(s, quarter), 6);
        // Its centroid lies 4 (10^3 - 2^3) / (3 pi (10^2 - 2^2)) from the axis along each side of the quarter turn (+x, -z).
        var centroid = (await Call(s, "inspect_objects", new { handles = new[] { quarter }, sections = new[] { "geometry" } }, false)).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry").GetProperty("centroid");
        // 10³ - 2³ = 992, so the offset is 3968 / (288π) ≈ 4.386.
        var offset = 4 * 992 / (3 * Math.PI * 96);
        // The y value is 105, the middle of the profile's 100..110 span along the axis.
        foreach (var (expected, axisIndex) in new[] { (100 + offset, 0), (105, 1), (-offset, 2) }) Assert.Equal(expected, centroid[axisIndex].GetDouble(), 6);
    }
}

/*
 * Writes a fixed 49-point cloud to a text file, attaches it through a host command, and checks the
 * inspect_point_cloud and analyze_point_cloud tools against values derived from its geometry.
 * Attach combines the host's reply with the get_documents listing to build the request fields that
 * name the cloud. Analyze merges a per-test query into those fields before calling the server.
 * Points is the single source of coordinates: it is used both to write the file and to check
 * returned points by index. Tests that write to the document refresh the expected revision held in
 * the cloud fields, so later calls match.
 */
using System.Globalization;
using System.Text.Json;
using Xunit;

namespace NanoCAD.Tests;

// Point-cloud jobs through the server and the bridge in the stand-in host: a cloud made of a 5x5
// grid on the plane z=0 (indices 0-24, (i, j, 0)) and three rings of a cylinder of radius 2 about
// the axis x=10, y=0 (indices 25-48, eight points each at z=0, 1, 2), attached by the host command.
public sealed class PointCloudJobTests
{
    /// <summary>
    /// 25 grid points plus three rings of eight points each.
    /// </summary>
    const int Count = 49;

    /// <summary>
    /// The index order is fixed: grid point (i, j) is index 5i+j, and step a of ring k is index
    /// 25+8k+a at an angle of a·45°, so index 33 is (12, 0, 1) and index 29 is (8, 0, 0).
    /// </summary>
    static List<double[]> Points()
    {
        var points = new List<double[]>();
        for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++) points.Add([i, j, 0]);
        for (int k = 0; k < 3; k++) for (int a = 0; a < 8; a++) points.Add([10 + 2 * Math.Cos(a * Math.PI / 4), 2 * Math.Sin(a * Math.PI / 4), k]);
        return points;
    }

    static string WriteFile(JobSession s)
    {
        var path = Path.Combine(s.Data, "cloud.txt");
        // One point per line, with coordinates separated by spaces and written in round-trip
        // format with the invariant culture, so values such as 10+√2 parse back to the same
        // doubles and comparisons to 1e-9 hold.
        File.WriteAllLines(path, Points().Select(p => string.Join(' ', p.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
        return path;
    }

    // Attaches the cloud (optionally moved) and returns the request fields naming it.
    static async Task<Dictionary<string, object?>> Attach(JobSession s, string path, string offset = "")
    {
        // The handle is the last space-separated word of the host's reply; Trim drops the trailing
        // space left when no offset is given.
        var handle = s.Host(("attach-pointcloud " + path + " " + offset).Trim()).Split(' ').Last();
        var documents = (await s.Call("get_documents", new { })).GetProperty("data");
        // The first listed document supplies the document id and the current revision.
        var document = documents.GetProperty("documents")[0];
        return new()
        {
            ["bridge_instance_id"] = documents.GetProperty("bridge_instance_id").GetString(),
            ["document_id"] = document.GetProperty("document_id").GetString(),
            ["expected_revision"] = document.GetProperty("revision").GetString(),
            ["handle"] = handle
        };
    }

    static Task<JsonElement> Analyze(JobSession s, Dictionary<string, object?> cloud, object query)
    {
        // Copies the cloud fields, so the caller's dictionary is left untouched, and fixes the
        // units to drawing units.
        var arguments = new Dictionary<string, object?>(cloud) { ["units"] = "drawing_units" };
        // The query, which may be an anonymous object or a dictionary, is serialized and its
        // top-level fields are copied in, overriding any field with the same name.
        foreach (var field in JsonSerializer.SerializeToElement(query).EnumerateObject()) arguments[field.Name] = field.Value;
        return s.Call("analyze_point_cloud", arguments);
    }

    static JsonElement Data(JsonElement result) => result.GetProperty("success").GetBoolean() ? result.GetProperty("data") : throw new Xunit.Sdk.XunitException(result.GetRawText());
    static string Code(JsonElement result) => result.GetProperty("error").GetProperty("code").GetString()!;
    static double[] Vector(JsonElement array) => array.EnumerateArray().Select(v => v.GetDouble()).ToArray();
    /// <summary>
    /// Compares element by element within 1e-9; the sequences must also have the same length.
    /// </summary>
    static void Near(double[] expected, JsonElement actual) => Assert.Equal(expected, Vector(actual), (a, b) => Math.Abs(a - b) < 1e-9);

    /// <summary>
    /// The attachment must be reported as loaded, with the written path and the file name without
    /// its extension as its name.
    /// </summary>
    [Fact]
    public async Task Attached_cloud_is_a_loaded_model_insertion_of_its_file()
    {
        await using var s = await JobSession.StartAsync();
        var path = WriteFile(s);
        var data = Data(await s.Call("inspect_point_cloud", await Attach(s, path)));
        Assert.True(data.GetProperty("loaded").GetBoolean());
        Assert.Equal(path, data.GetProperty("path").GetString());
        Assert.Equal("cloud", data.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Inspect_reports_the_count_bounds_and_points_of_the_file()
    {
        await using var s = await JobSession.StartAsync();
        var cloud = await Attach(s, WriteFile(s));
        var data = Data(await s.Call("inspect_point_cloud", cloud));
        Assert.Equal(Count.ToString(), data.GetProperty("points").GetString());
        // The grid spans x 0..4 and y 0..4, and the rings span x 8..12, y -2..2 and z 0..2, so the
        // bounds are min (0,-2,0) and max (12,4,2).
        Near([0, -2, 0], data.GetProperty("bounds").GetProperty("min"));
        Near([12, 4, 2], data.GetProperty("bounds").GetProperty("max"));
        var items = Data(await Analyze(s, cloud, new { mode = "points" })).GetProperty("items");
        Assert.Equal(Count, items.GetArrayLength());
        var points = Points();
        // Each returned point is checked against Points by its own point_index, so the order of
        // the items does not matter here.
        foreach (var item in items.EnumerateArray()) Near(points[int.Parse(item.GetProperty("point_index").GetString()!)], item.GetProperty("point_wcs"));
    }

    [Fact]
    public async Task Analyze_measures_the_plane_and_the_cylinder_and_refuses_a_definition_handle()
    {
        await using var s = await JobSession.StartAsync();
        var cloud = await Attach(s, WriteFile(s));
        // Population statistics: the grid's mean is (2, 2, 0), the rings' (10, 0, 1).
        var statistics = Data(await Analyze(s, cloud, new { mode = "statistics" })).GetProperty("statistics");
        // Worked sums over all 49 points: x is 50 from the grid plus 8·3·10 = 240 from the rings,
        // where the cosines cancel, giving 290; y is 50 from the grid, since the sines cancel; z
        // is 8·(0+1+2) = 24.
        Near([290.0 / Count, 50.0 / Count, 24.0 / Count], statistics.GetProperty("mean"));
        // A slab through z=1 holds the middle ring only: eight points at radius 2 from the axis.
        var ring = Data(await Analyze(s, cloud, new { mode = "section", section = new { origin = new[] { 0, 0, 1 }, normal = new[] { 0, 0, 1 }, x_axis = new[] { 1, 0, 0 }, thickness = 0.5 } })).GetProperty("items");
        Assert.Equal(8, ring.GetArrayLength());
        // Each point's distance from the axis x=10, y=0 must equal 2 to nine decimal places.
        Assert.All(ring.EnumerateArray(), p => { var v = Vector(p.GetProperty("point_wcs")); Assert.Equal(2, Math.Sqrt((v[0] - 10) * (v[0] - 10) + v[1] * v[1]), 9); });
        // The far corner of the grid from the first: diagonal 4*sqrt(2) on the plane.
        var distance = Data(await Analyze(s, cloud, new { mode = "measure", measurement = new { kind = "point_distance", point_index = "0", second_point_index = "24" } }));
        Assert.Equal(4 * Math.Sqrt(2), distance.GetProperty("measurement").GetProperty("value").GetDouble(), 9);
        var definition = Data(await s.Call("inspect_point_cloud", cloud)).GetProperty("definition").GetProperty("handle").GetString();
        // The insertion has a separate definition object, and analysing the definition's handle is
        // answered with OUT_OF_SCOPE.
        Assert.Equal("OUT_OF_SCOPE", Code(await Analyze(s, new(cloud) { ["handle"] = definition }, new { mode = "statistics" })));
    }

    [Fact]
    public async Task Slab_region_nearest_point_and_paging_follow_their_rules()
    {
        await using var s = await JobSession.StartAsync();
        var cloud = await Attach(s, WriteFile(s));
        // The slab is inclusive at |offset| = thickness/2 and its normal is normalized: z in [1, 2]
        // gives the two upper rings; coordinates are along x_axis=(0,1,0) and y_axis=normal x x_axis=(-1,0,0).
        var slab = Data(await Analyze(s, cloud, new { mode = "section", section = new { origin = new[] { 0, 0, 1.5 }, normal = new[] { 0, 0, 2 }, x_axis = new[] { 0, 1, 0 }, thickness = 1 } })).GetProperty("items");
        Assert.Equal(16, slab.GetArrayLength());
        var first = slab[0];
        // Index 33 is step 0 of ring 1, the point (12, 0, 1), and it is listed first.
        Assert.Equal("33", first.GetProperty("point_index").GetString());
        // Worked: the offset from the origin is (12, 0, -0.5); along x_axis (0,1,0) it gives 0,
        // along y_axis (-1,0,0) it gives -12, and along the unit normal it gives the signed
        // distance -0.5.
        Near([0, -12], first.GetProperty("section_coordinates"));
        Assert.Equal(-0.5, first.GetProperty("signed_section_distance").GetDouble(), 9);
        // Region and nearest point: five points of each ring have x >= 9; (12, 0, 2) is nearest to (13, 0, 2.2).
        var statistics = Data(await Analyze(s, cloud, new { mode = "statistics", region = new { min = new[] { 9, -3, -1 }, max = new[] { 13, 3, 2 } }, query_point = new[] { 13, 0, 2.2 } })).GetProperty("statistics");
        // All grid points have x <= 4 and fall outside; ring steps a = 0, 1, 2, 6, 7 have x of 12,
        // 11.41, 10, 10 and 11.41, and all three ring heights lie within z -1..2, giving 3·5 = 15.
        Assert.Equal("15", statistics.GetProperty("count").GetString());
        Assert.Equal("41", statistics.GetProperty("nearest").GetProperty("point_index").GetString());
        // The distance from (12,0,2), which is index 41 = 25+16+0, to (13,0,2.2) is sqrt(1 +
        // 0.04).
        Assert.Equal(Math.Sqrt(1.04), statistics.GetProperty("nearest_distance").GetDouble(), 9);
        // Pages of three continue by cursor to the five matches of the lowest ring; a cursor is bound to its query.
        var query = new Dictionary<string, object?> { ["mode"] = "points", ["region"] = new { min = new[] { 9, -3, -1 }, max = new[] { 13, 3, 0.5 } }, ["page_size"] = 3 };
        var page = Data(await Analyze(s, cloud, query));
        var cursor = page.GetProperty("scan").GetProperty("next_cursor").GetString();
        Assert.False(page.GetProperty("scan").GetProperty("complete").GetBoolean());
        // The second page repeats the same query with the cursor added and finishes the scan with
        // the remaining two points.
        var last = Data(await Analyze(s, cloud, new Dictionary<string, object?>(query) { ["cursor"] = cursor }));
        Assert.True(last.GetProperty("scan").GetProperty("complete").GetBoolean());
        Assert.Equal(new[] { "25", "26", "27", "31", "32" }, page.GetProperty("items").EnumerateArray().Concat(last.GetProperty("items").EnumerateArray()).Select(p => p.GetProperty("point_index").GetString()!).ToArray());
        // Changing page_size alongside the cursor makes it a different query, so the cursor is
        // refused with INVALID_CURSOR.
        Assert.Equal("INVALID_CURSOR", Code(await Analyze(s, cloud, new Dictionary<string, object?>(query) { ["cursor"] = cursor, ["page_size"] = 4 })));
    }

    [Fact]
    public async Task Measurements_are_signed_and_follow_the_insertion_offset()
    {
        await using var s = await JobSession.StartAsync();
        var path = WriteFile(s);
        var cloud = await Attach(s, path);
        // (8, 0, 0) lies 2 behind the plane x=10 whose normal (3, 0, 0) is normalized.
        var plane = Data(await Analyze(s, cloud, new { mode = "measure", measurement = new { kind = "point_plane_distance", point_index = "29", reference_plane = new { origin = new[] { 10, 0, 0 }, normal = new[] { 3, 0, 0 } } } })).GetProperty("measurement");
        Assert.Equal(2, plane.GetProperty("value").GetDouble(), 9);
        Assert.Equal(-2, plane.GetProperty("signed_value").GetDouble(), 9);
        // A second insertion moved by (100, 0, 5): WCS points and bounds move, the stored base point does not.
        var moved = await Attach(s, path, "100 0 5");
        var point = Data(await Analyze(s, moved, new { mode = "points", page_size = 1 })).GetProperty("items")[0];
        // Index 0, the point (0,0,0), comes first with page_size 1, so its WCS position equals the
        // offset.
        Near([100, 0, 5], point.GetProperty("point_wcs"));
        Near([0, 0, 0], point.GetProperty("base_point"));
        // The min bound (0,-2,0) shifts by the offset to (100,-2,5).
        Near([100, -2, 5], Data(await s.Call("inspect_point_cloud", moved)).GetProperty("bounds").GetProperty("min"));
    }

    [Fact]
    public async Task Transform_moves_and_turns_the_insertion()
    {
        await using var s = await JobSession.StartAsync();
        var cloud = await Attach(s, WriteFile(s));
        // Each transform reads the revision just before writing and afterwards stores the new
        // revision in the cloud fields, so the following inspect and transform calls carry the
        // current one.
        async Task Transform(object transform)
        {
            var documents = (await s.Call("get_documents", new { })).GetProperty("data").GetProperty("documents")[0];
            Data(await s.Call("modify_entities", new { document_id = cloud["document_id"], expected_revision = documents.GetProperty("revision").GetString(), operation_id = Guid.NewGuid().ToString("D"),
                operations = new[] { new { operation = "transform_point_cloud", handles = new[] { cloud["handle"] }, transform } } }));
            cloud["expected_revision"] = (await s.Call("get_documents", new { })).GetProperty("data").GetProperty("documents")[0].GetProperty("revision").GetString();
        }
        // bounds (0, -2, 0)..(12, 4, 2) moved by (100, -50, 7), then turned a quarter about the vertical axis through (100, -50, 7)
        await Transform(new { kind = "translation", displacement = new[] { 100, -50, 7 } });
        // (0,-2,0) plus (100,-50,7).
        Near([100, -52, 7], Data(await s.Call("inspect_point_cloud", cloud)).GetProperty("bounds").GetProperty("min"));
        await Transform(new { kind = "rotation", axis_origin = new[] { 100, -50, 7 }, axis_direction = new[] { 0, 0, 1 }, angle = Math.PI / 2 });
        var bounds = Data(await s.Call("inspect_point_cloud", cloud)).GetProperty("bounds");
        // Worked: relative to the axis point, the bounds span x 0..12 and y -2..4; a quarter turn
        // maps (x,y) to (-y,x), giving x -4..2 and y 0..12, hence x 96..102 and y -50..-38, with z
        // unchanged at 7..9.
        Near([96, -50, 7], bounds.GetProperty("min"));
        Near([102, -38, 9], bounds.GetProperty("max"));
    }

    [Fact]
    public async Task Invalid_analysis_requests_answer_their_codes()
    {
        await using var s = await JobSession.StartAsync();
        var cloud = await Attach(s, WriteFile(s));
        // Builds a section of thickness 1 at the origin from a given normal and x axis.
        object Slab(double[] normal, double[] axis) => new { origin = new[] { 0, 0, 0 }, normal, x_axis = axis, thickness = 1 };
        // The x axis (1,0,1) is not perpendicular to the normal (0,0,1).
        Assert.Equal("INVALID_ARGUMENT", Code(await Analyze(s, cloud, new { mode = "section", section = Slab([0, 0, 1], [1, 0, 1]) })));
        // A zero normal cannot be normalized.
        Assert.Equal("INVALID_ARGUMENT", Code(await Analyze(s, cloud, new { mode = "section", section = Slab([0, 0, 0], [1, 0, 0]) })));
        // The region's min x of 5 exceeds its max x of 1.
        Assert.Equal("INVALID_ARGUMENT", Code(await Analyze(s, cloud, new { mode = "points", region = new { min = new[] { 5, 0, 0 }, max = new[] { 1, 1, 1 } } })));
        // A query point is refused in points mode.
        Assert.Equal("INVALID_ARGUMENT", Code(await Analyze(s, cloud, new { mode = "points", query_point = new[] { 1, 2, 3 } })));
        // Index 49 is one past the last point, which is index 48.
        Assert.Equal("POINT_CLOUD_POINT_NOT_FOUND", Code(await Analyze(s, cloud, new { mode = "measure", measurement = new { kind = "point_distance", point_index = "0", second_point_index = Count.ToString() } })));
        Assert.Equal("POINT_CLOUD_FEATURE_NOT_FOUND", Code(await Analyze(s, cloud, new { mode = "measure", measurement = new { kind = "feature_diameter", feature_id = 0 } })));
        // The cloud fields with a handle that names no object.
        Assert.Equal("OBJECT_NOT_FOUND", Code(await Analyze(s, new(cloud) { ["handle"] = "FFFF" }, new { mode = "points" })));
    }
}

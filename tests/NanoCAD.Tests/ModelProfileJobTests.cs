using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using ModelContextProtocol.Client;
using Xunit;
using static NanoCAD.Tests.ModelCalls;

namespace NanoCAD.Tests;

// Issue [3D model: every operation]: the region and element edits of a consumed circle profile, on
// a 40x20x10 part made as ModelJobTests makes it with a bore cut from a drawn circle on its top,
// through the server and the bridge in the stand-in host; the body read back against hand-computed
// face areas (top/bottom 800 - sum(pi r^2), bore walls 2 pi r 10).
public sealed class ModelProfileJobTests
{
    static async Task<string[]> Circle(JobSession s, double x, double r) =>
        (await Call(s, "create_entities", new { entities = new[] { new { type = "Circle", workplane = Top, center = new[] { x, 10 }, radius = r } } }, true))
            .GetProperty("data").GetProperty("created").EnumerateArray().Select(c => c.GetProperty("handle").GetString()!).ToArray();

    // The box with a through bore of r 3 at (10,10) cut from a profile of a drawn circle.
    static async Task<(string Handle, JsonElement Profile)> Bored(JobSession s)
    {
        var handle = (await Box(s)).Handle;
        var profile = (await Edit(s, new { operation = "create_model_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "P", plane = Top,
            source_handles = await Circle(s, 10, 3) })).GetProperty("model_profile_changes")[0];
        await Edit(s, new { operation = "add_model_extrusion_from_profile", handles = new[] { handle }, expected_last_item_id = await Last(s, handle), name = "Bore", profile_id = profile.GetProperty("profile_id").GetString(),
            expected_sketch_id = profile.GetProperty("sketch_id").GetString(), expected_profile_token = profile.GetProperty("profile_token").GetString(), part_operation = "cut", distance = 10, direction = "negative" });
        return (handle, profile);
    }

    static async Task<double[]> Areas(JobSession s, string handle) =>
        (await Read(s, "inspect_solid_topology", new { handle })).GetProperty("faces").EnumerateArray()
            .Select(f => Math.Round(f.GetProperty("area").GetDouble(), 3)).Order().ToArray();

    static double[] Expected(params double[] radii) =>
        new[] { 200.0, 200, 400, 400, 800 - radii.Sum(r => Math.PI * r * r), 800 - radii.Sum(r => Math.PI * r * r) }.Concat(radii.Select(r => 2 * Math.PI * r * 10))
            .Select(a => Math.Round(a, 3)).Order().ToArray();

    // A second circle (r 4, whose end point at 2 pi differs from its start in the last bit) added
    // to the bore's sketch and both circles selected: two bores.
    [Fact]
    public async Task Profile_regions_add_a_circle_and_select_both()
    {
        await using var s = await Start();
        var (handle, profile) = await Bored(s);
        var id = profile.GetProperty("profile_id").GetString();
        var regions = (await Read(s, "inspect_model_history", new { handles = new[] { handle }, profile_region_ids = new[] { id } })).GetProperty("profile_regions")[0];
        var change = (await Edit(s, new { operation = "set_model_profile_regions", handles = new[] { handle }, feature_id = regions.GetProperty("feature_id").GetString(), profile_id = id,
            expected_sketch_id = profile.GetProperty("sketch_id").GetString(), expected_region_token = regions.GetProperty("region_token").GetString(), expected_last_item_id = await Last(s, handle),
            add_source_handles = await Circle(s, 30, 4), region_points = new[] { new[] { 10, 10, 10 }, new[] { 30, 10, 10 } } })).GetProperty("model_profile_regions")[0];
        Assert.Equal(2, change.GetProperty("region_count").GetInt32());
        Assert.Equal(Expected(3, 4), await Areas(s, handle));
        // The two-area profile reads back with its token.
        Assert.True((await Read(s, "inspect_model_history", new { handles = new[] { handle }, profile_ids = new[] { id } })).GetProperty("document_profiles")[0]
            .GetProperty("profile_editing").TryGetProperty("profile_token", out _));
    }

    // The bore's circle removed while a new circle of r 1.5 is added and selected: the bore moves
    // and shrinks; in structured mode the receipt conforms to the published output schema.
    [Fact]
    public async Task Profile_elements_remove_one_circle_and_add_another()
    {
        await using var s = await Start("structured");
        var (handle, profile) = await Bored(s);
        var id = profile.GetProperty("profile_id").GetString();
        var elements = (await Read(s, "inspect_model_history", new { handles = new[] { handle }, profile_element_ids = new[] { id } })).GetProperty("profile_elements")[0];
        var item = new { operation = "edit_model_profile_elements", handles = new[] { handle }, profile_id = id, expected_sketch_id = profile.GetProperty("sketch_id").GetString(),
            expected_element_token = elements.GetProperty("element_token").GetString(), expected_last_item_id = await Last(s, handle),
            remove_element_ids = new[] { elements.GetProperty("elements")[0].GetProperty("element_id").GetString() }, add_source_handles = await Circle(s, 22, 1.5), region_points = new[] { new[] { 22, 10, 10 } } };
        var (_, document, revision) = await Context(s);
        var arguments = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(new { operation_id = Guid.NewGuid().ToString(), document_id = document, expected_revision = revision, operations = new[] { item } }));
        var reply = Assert.IsType<JsonElement>((await s.Client.CallToolAsync("nanocad.modify_entities", arguments)).StructuredContent, exactMatch: false);
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        var tool = (await s.Client.ListToolsAsync()).Single(t => t.Name == "nanocad.modify_entities").ProtocolTool;
        Assert.True(JsonSchema.FromText(tool.OutputSchema!.Value.GetRawText()).Evaluate(reply).IsValid);
        Assert.Equal(Expected(1.5), await Areas(s, handle));
    }
}

/*
 * Runs the server in structured response mode and checks each tool's structuredContent reply
 * against the output schema that tools/list publishes for it. Schemas are keyed by tool name with
 * the prefix cut off. The local Call sends a request, requires success, validates the reply
 * against that tool's schema and records the tool as checked. The test builds, step by step, the
 * state later calls need: entities, a selection, a block, a point cloud, and a saved drawing with
 * a modelled solid and its views. It ends by requiring that every tool with a schema was checked
 * at least once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using ModelContextProtocol.Client;
using Xunit;

namespace NanoCAD.Tests;

// Issue [server: structured mode]: with NANOCAD_MCP_RESPONSE_MODE=structured every tool's reply
// carries structuredContent that conforms to the outputSchema tools/list publishes for it.
public sealed class StructuredModeTests
{
    [Fact]
    public async Task Every_tool_reply_conforms_to_its_published_output_schema()
    {
        await using var s = await JobSession.StartAsync("structured", []);
        // Tools without an OutputSchema are left out. The key drops the "nanocad." prefix by its
        // length, and each schema gets its own base URI built from the tool name.
        var schemas = (await s.Client.ListToolsAsync()).Where(t => t.ProtocolTool.OutputSchema is not null)
            .ToDictionary(t => t.Name["nanocad.".Length..], t => JsonSchema.FromText(t.ProtocolTool.OutputSchema!.Value.GetRawText(), null, new Uri("https://schemas.test/" + t.Name)));
        var checkedTools = new HashSet<string>();

        async Task<JsonElement> Call(string tool, object arguments)
        {
            // The arguments go through a JSON round trip to become the name-to-value dictionary
            // that CallToolAsync takes.
            var values = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments));
            var response = await s.Client.CallToolAsync("nanocad." + tool, values);
            // The call fails unless structured content is present as a JsonElement.
            var reply = Assert.IsType<JsonElement>(response.StructuredContent, exactMatch: false);
            Assert.True(reply.GetProperty("success").GetBoolean(), tool + ": " + reply);
            // The List output format gives per-location details, and the failure message shows at
            // most 8 locations that have errors.
            var result = schemas[tool].Evaluate(reply, new EvaluationOptions { OutputFormat = OutputFormat.List });
            Assert.True(result.IsValid, tool + ": " + string.Join("; ", (result.Details ?? []).Where(d => d.Errors is not null)
                .Select(d => d.InstanceLocation + " " + string.Join(",", d.Errors!.Values)).Take(8)));
            // A tool counts as checked only after its reply passes both success and the schema.
            checkedTools.Add(tool);
            return reply;
        }
        // These lookups go through s.Call rather than the local Call, so they are not validated or
        // counted.
        async Task<(string Bridge, string Document, string Revision)> Context()
        {
            var data = (await s.Call("get_documents", new { })).GetProperty("data");
            var active = data.GetProperty("documents").EnumerateArray().Single(d => d.GetProperty("is_active").GetBoolean());
            return (data.GetProperty("bridge_instance_id").GetString()!, active.GetProperty("document_id").GetString()!, active.GetProperty("revision").GetString()!);
        }
        async Task<JsonElement> With(string tool, object extra, bool write)
        {
            var (bridge, document, revision) = await Context();
            var arguments = JsonSerializer.SerializeToNode(extra)!.AsObject();
            arguments["document_id"] = document; arguments["expected_revision"] = revision;
            // Writes get a fresh operation_id and reads the bridge id, as in the other job tests.
            if (write) arguments["operation_id"] = Guid.NewGuid().ToString(); else arguments["bridge_instance_id"] = bridge;
            return await Call(tool, arguments);
        }
        Task<JsonElement> Read(string tool, object extra) => With(tool, extra, false);
        Task<JsonElement> Write(string tool, object extra) => With(tool, extra, true);
        static JsonElement D(JsonElement reply) => reply.GetProperty("data");
        // Takes the handle at the given index of the created array.
        static string Handle(JsonElement created, int index = 0) => D(created).GetProperty("created")[index].GetProperty("handle").GetString()!;

        await Call("get_status", new { });
        await Call("get_documents", new { });
        await Call("get_document", new { });
        var created = await Write("create_entities", new { entities = new object[] {
            new { type = "Line", start = new[] { 0, 0 }, end = new[] { 30, 40 } }, new { type = "Circle", center = new[] { 50, 5 }, radius = 2.0 } } });
        var (line, circle) = (Handle(created), Handle(created, 1));
        // Selecting both entities through the host gives get_selection something to report.
        s.Host($"select {line} {circle}");
        // get_selection and query_objects take a document id without a revision.
        await Call("get_selection", new { document_id = (await Context()).Document });
        await Call("query_objects", new { document_id = (await Context()).Document, types = new[] { "Line" } });
        await Read("inspect_objects", new { handles = new[] { line, circle } });
        await Read("analyze_geometry", new { mode = "distance", handles = new[] { line, circle } });
        var moved = await Write("modify_entities", new { operations = new[] { new { operation = "move", handles = new[] { line }, displacement = new[] { 5, 5 } } } });
        // The move's result is looked up by its operation id on the current bridge.
        await Call("get_operation_result", new { bridge_instance_id = (await Context()).Bridge, operation_id = D(moved).GetProperty("operation_id").GetString() });
        await Read("get_structure", new { section = "layers" });
        await Write("modify_structure", new { operations = new[] { new { operation = "create_block_from_objects", name = "Pump", handles = new[] { line, circle }, base_point = new[] { 10, 10 } } } });
        var pump = D(await Read("get_structure", new { section = "blocks" })).GetProperty("items").EnumerateArray().Single(b => b.GetProperty("name").GetString() == "Pump");
        await Read("inspect_block", new { handle = pump.GetProperty("ref").GetProperty("handle").GetString() });
        // include_view provides the camera_token that set_view requires, together with the
        // write_revision.
        var current = await Call("get_document", new { include_view = true });
        await Call("set_view", new { operation_id = Guid.NewGuid().ToString(), expected_revision = current.GetProperty("context").GetProperty("write_revision").GetString(),
            expected_camera_token = D(current).GetProperty("view").GetProperty("camera_token").GetString(), action = "preset", preset = "top" });
        await Read("capture_view", new { source = "current_drawing" });

        var cloud = Path.Combine(s.Data, "cloud.txt");
        // Writes 30 points with x = i % 5, y = i / 5 and z = 0.1·i, a 5 x 6 grid. The R format
        // keeps each double's full value.
        File.WriteAllLines(cloud, Enumerable.Range(0, 30).Select(i => $"{i % 5} {i / 5} {0.1 * i:R}"));
        // The cloud's handle is the last space-separated word of the host's reply.
        var cloudHandle = s.Host("attach-pointcloud " + cloud).Split(' ').Last();
        await Read("inspect_point_cloud", new { handle = cloudHandle });
        await Read("analyze_point_cloud", new { handle = cloudHandle, units = "drawing_units", mode = "statistics" });

        await Write("manage_document", new { action = "save", path = Path.Combine(s.Data, "part.dwg") });
        // A 40 x 20 rectangle of four lines, each keyed by the letter at its index in "brtl". Key
        // b is the first line, along x, and r is the second, along y, matching the horizontal and
        // vertical constraints below.
        var rectangle = new[] { (0, 0, 40, 0), (40, 0, 40, 20), (40, 20, 0, 20), (0, 20, 0, 0) }.Select((p, i) =>
            new { key = "brtl"[i].ToString(), kind = "line", points = new[] { new[] { p.Item1, p.Item2, 0 }, new[] { p.Item3, p.Item4, 0 } } }).ToArray();
        // region_point (20, 10, 0) lies inside the rectangle and picks the region to extrude by
        // 10.
        var part = await Write("create_entities", new { entities = new[] { new { type = "Solid3d", kind = "model_extrusion", name = "Box", distance = 10, direction = "positive",
            plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, native_geometry = rectangle, region_point = new[] { 20, 10, 0 },
            initial_constraints = new object[] { new { kind = "horizontal", first = "b" }, new { kind = "vertical", first = "r" } } } } });
        // The sketch id comes from the first entry of model_sketch_creation.
        var (box, sketch) = (Handle(part), D(part).GetProperty("model_sketch_creation")[0].GetProperty("sketch_id").GetString());
        await Read("inspect_model_history", new { handles = new[] { box } });
        // The first Model3D variable is used; its expression is expected to be "10", the extrusion
        // distance, before being set to 15.
        var distance = D(await Read("get_model_variables", new { handle = box })).GetProperty("variables").EnumerateArray().First(v => v.GetProperty("type").GetString() == "Model3D");
        await Read("inspect_solid_topology", new { handle = box });
        await Read("inspect_sketch_constraints", new { handle = box, sketch_id = sketch });
        await Write("set_model_parameter", new { handle = box, variable_id = distance.GetProperty("mc_id").GetString(), expected_expression = "10", value = 15 });
        // A separate free line gives inspect_constraints a handle of its own.
        var other = Handle(await Write("create_entities", new { entities = new[] { new { type = "Line", start = new[] { 100, 0 }, end = new[] { 130, 0 } } } }));
        await Read("inspect_constraints", new { handles = new[] { other }, include_variables = true });
        await Write("modify_structure", new { operations = new[] { new { operation = "create_layer", name = "VIEWS" } } });
        await Write("modify_structure", new { operations = new[] { new { operation = "create_drawing_views", source_handle = box, name_prefix = "P", front_origin = new[] { 100, 0 }, top_origin = new[] { 100, 60 }, scale = 2 } } });
        // The Model layout's handle is what get_drawing_views is asked about.
        var model = D(await Read("get_structure", new { section = "layouts" })).GetProperty("items").EnumerateArray().Single(l => l.GetProperty("name").GetString() == "Model");
        await Read("get_drawing_views", new { layout_handle = model.GetProperty("ref").GetProperty("handle").GetString() });

        // Any tool that publishes a schema but was never called makes this fail, listing its name.
        Assert.Empty(schemas.Keys.Except(checkedTools));
    }
}

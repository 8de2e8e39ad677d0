/*
 * Helpers the model job tests share. Each read or write first calls get_documents to find the
 * active document and its revision, so every request carries the revision current at that moment.
 * Writes get a fresh operation_id, while reads carry the bridge ID instead. Start opens a session
 * and saves the drawing as part.dwg in the session's data folder, and Box and Last build on Call
 * and Read.
 */
using System.Text.Json;
using Xunit;

namespace NanoCAD.Tests;

// The calls the model job tests share: the active document's context, reads and writes that carry its current
// revision, a started session with the drawing saved as part.dwg, and the 40x20x10 box of the model tests.
internal static class ModelCalls
{
    /// <summary>
    /// A plane at z = 10 with unit axes, which is the height of the top face of the box from Box.
    /// </summary>
    internal static readonly object Top = new { origin = new[] { 0, 0, 10 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } };

    internal static async Task<(string Bridge, string Document, string Revision)> Context(JobSession s)
    {
        var data = (await s.Call("get_documents", new { })).GetProperty("data");
        // Single throws unless exactly one document reports is_active.
        var active = data.GetProperty("documents").EnumerateArray().Single(d => d.GetProperty("is_active").GetBoolean());
        return (data.GetProperty("bridge_instance_id").GetString()!, active.GetProperty("document_id").GetString()!, active.GetProperty("revision").GetString()!);
    }

    internal static async Task<JsonElement> Call(JobSession s, string operation, object extra, bool write)
    {
        var (bridge, document, revision) = await Context(s);
        var arguments = JsonSerializer.SerializeToNode(extra)!.AsObject();
        // A new GUID for every write means the ledger never replays a test's edit; reads name the
        // bridge instead.
        if (write) arguments["operation_id"] = Guid.NewGuid().ToString(); else arguments["bridge_instance_id"] = bridge;
        arguments["document_id"] = document; arguments["expected_revision"] = revision;
        return await s.Call(operation, arguments);
    }

    internal static async Task<JsonElement> Edit(JobSession s, object item)
    {
        var result = await Call(s, "modify_entities", new { operations = new[] { item } }, true);
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    internal static async Task<JsonElement> Read(JobSession s, string operation, object extra) => (await Call(s, operation, extra, false)).GetProperty("data");

    internal static async Task<JobSession> Start(string? mode = null)
    {
        // The mode goes to the server as NANOCAD_MCP_RESPONSE_MODE, and null leaves it unset.
        var s = await JobSession.StartAsync(mode, []);
        var (_, document, revision) = await Context(s);
        var saved = await s.Call("manage_document", new { operation_id = Guid.NewGuid().ToString(), action = "save", document_id = document, expected_revision = revision, path = Path.Combine(s.Data, "part.dwg") });
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
        return s;
    }

    // A 40x20x10 box from a native rectangle on XY; returns its handle and the creation receipt.
    internal static async Task<(string Handle, JsonElement Creation)> Box(JobSession s)
    {
        double[] P(double x, double y) => [x, y, 0];
        // Four lines run corner to corner and close the rectangle from (0,0) to (40,20), keyed k0
        // to k3; region_point (20,10) is its centre, and the extrusion adds 10 in the positive
        // direction.
        var rectangle = new[] { (P(0, 0), P(40, 0)), (P(40, 0), P(40, 20)), (P(40, 20), P(0, 20)), (P(0, 20), P(0, 0)) }
            .Select((l, i) => new { key = "k" + i, kind = "line", points = new[] { l.Item1, l.Item2 } }).ToArray();
        var created = await Call(s, "create_entities", new { entities = new[] { new { type = "Solid3d", kind = "model_extrusion", name = "Box", distance = 10, direction = "positive",
            plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, native_geometry = rectangle, region_point = new[] { 20, 10, 0 } } } }, true);
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        var data = created.GetProperty("data");
        // Only the first created entity and the first model_sketch_creation entry are returned,
        // since one solid is created.
        return (data.GetProperty("created")[0].GetProperty("handle").GetString()!, data.GetProperty("model_sketch_creation")[0]);
    }

    /// <summary>
    /// Reads the handle's model history and returns the last_item_id of its first item.
    /// </summary>
    internal static async Task<string> Last(JobSession s, string handle) =>
        (await Read(s, "inspect_model_history", new { handles = new[] { handle } })).GetProperty("items")[0].GetProperty("last_item_id").GetString()!;
}

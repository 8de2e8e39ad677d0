using System.Text.Json;
using Xunit;

namespace NanoCAD.Tests;

// The reply reading and the calls the drawing job tests share: a value at a dotted path, a reply's outcome, the
// active document's context, and writes and reads that carry its current revision.
internal static class DrawingCalls
{
    internal static string At(JsonElement e, string path)
    {
        foreach (var name in path.Split('.')) e = e.ValueKind == JsonValueKind.Array ? e[int.Parse(name)] : e.GetProperty(name);
        return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();
    }

    internal static string Outcome(JsonElement r) => r.GetProperty("success").GetBoolean() ? "ok" : At(r, "error.code");

    internal static async Task<JsonElement> Context(JobSession s) => (await s.Call("get_document", new { })).GetProperty("context");

    internal static async Task<JsonElement> Write(JobSession s, string tool, string field, params object[] items)
    {
        var context = await Context(s);
        return await s.Call(tool, new Dictionary<string, object> { ["document_id"] = At(context, "document_id"), ["expected_revision"] = At(context, "write_revision"),
            ["operation_id"] = Guid.NewGuid().ToString("D"), [field] = items });
    }

    // A successful call's data; reads name the bridge, writes carry a fresh operation id.
    internal static async Task<JsonElement> Call(JobSession s, string tool, object fields, bool write)
    {
        var context = await Context(s);
        var arguments = JsonSerializer.SerializeToNode(fields)!.AsObject();
        arguments["document_id"] = At(context, "document_id"); arguments["expected_revision"] = At(context, "revision");
        if (write) arguments["operation_id"] = Guid.NewGuid().ToString("D"); else arguments["bridge_instance_id"] = At(context, "bridge_instance_id");
        var reply = await s.Call(tool, arguments);
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.GetRawText());
        return reply.GetProperty("data");
    }
}

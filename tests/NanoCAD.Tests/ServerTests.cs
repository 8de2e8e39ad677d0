/*
 * Checks the MCP server from outside and its pieces directly. The first test launches the built
 * server assembly over stdio with an empty data folder, then checks the tool list, guidance
 * topics, protocol errors and the status reported with no bridge. The other tests call
 * ToolService.Present, InputError.Complete and WriteRequestOptions.BindAsync in process. Binding
 * uses a fixed bridge descriptor and a fake document list whose revision and document count each
 * case picks, so the scope rules are checked without a live bridge.
 */
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using NanoCAD.Contracts;
using NanoCAD.McpServer;
using Xunit;
using Result = NanoCAD.Contracts.Result;

namespace NanoCAD.Tests;

public class ServerTests
{
    /// <summary>
    /// Parses the first content block as JSON text, so a response is expected to open with its text
    /// block.
    /// </summary>
    static JsonElement Payload(CallToolResult response) => JsonDocument.Parse(((TextContentBlock)response.Content[0]).Text).RootElement;

    [Fact]
    public async Task Server_over_stdio_lists_every_tool_answers_guidance_and_reports_no_bridge()
    {
        // A fresh data folder holds no bridge descriptors, so the server sees no live bridge.
        var data = Directory.CreateTempSubdirectory("nanocad-server-").FullName;
        // The server runs under dotnet from the assembly that holds ToolCatalog. HOME and
        // XDG_DATA_HOME both point at the temp folder.
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "nanocad", Command = "dotnet", Arguments = [typeof(ToolCatalog).Assembly.Location],
            EnvironmentVariables = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = data, ["HOME"] = data }
        });
        await using var client = await McpClient.CreateAsync(transport);
        Assert.Equal("nanocad", client.ServerInfo.Name);
        Assert.Equal(ServerGuidance.Version, client.ServerInfo.Version);
        Assert.False(string.IsNullOrWhiteSpace(client.ServerInstructions));

        var tools = await client.ListToolsAsync();
        // Every wire operation plus capture_view and get_guidance, each prefixed with "nanocad.".
        // Both sides are ordered before comparing, so the names and their count must match
        // exactly.
        var expected = Wire.Operations.Append("capture_view").Append("get_guidance").Select(name => "nanocad." + name).Order();
        Assert.Equal(expected, tools.Select(tool => tool.Name).Order());
        Assert.All(tools, tool => Assert.Equal("object", tool.ProtocolTool.InputSchema.GetProperty("type").GetString()));

        foreach (var topic in new[] { "parametric", "documentation", "point_clouds", "recovery", "commands" })
        {
            var help = await client.CallToolAsync("nanocad.get_guidance", new Dictionary<string, object?> { ["topic"] = topic });
            Assert.NotEqual(true, help.IsError);
            Assert.False(string.IsNullOrWhiteSpace(((TextContentBlock)help.Content[0]).Text));
        }
        var operation = await client.CallToolAsync("nanocad.get_guidance", new Dictionary<string, object?> { ["topic"] = "operation", ["operation"] = "modify_entities" });
        Assert.Contains("Actual input contract", ((TextContentBlock)operation.Content[0]).Text);
        // An unknown topic and an unknown tool surface as McpException at the client, not as error
        // results.
        await Assert.ThrowsAnyAsync<McpException>(async () => await client.CallToolAsync("nanocad.get_guidance", new Dictionary<string, object?> { ["topic"] = "weather" }));
        await Assert.ThrowsAnyAsync<McpException>(async () => await client.CallToolAsync("nanocad.no_such_tool"));

        var status = Payload(await client.CallToolAsync("nanocad.get_status", new Dictionary<string, object?>()));
        Assert.True(status.GetProperty("success").GetBoolean());
        Assert.False(status.GetProperty("data").GetProperty("has_instance").GetBoolean());

        // With no bridge, the call returns an error result whose JSON payload carries the
        // BRIDGE_UNAVAILABLE code.
        var query = await client.CallToolAsync("nanocad.query_objects", new Dictionary<string, object?> { ["document_id"] = DocumentId });
        Assert.True(query.IsError);
        Assert.Equal("BRIDGE_UNAVAILABLE", Payload(query).GetProperty("error").GetProperty("code").GetString());
    }

    /// <summary>
    /// Measures the whole response as serialised UTF-8 JSON, which is the size compared against
    /// Budget.
    /// </summary>
    static int Bytes(CallToolResult response) => JsonSerializer.SerializeToUtf8Bytes(response).Length;
    const int Budget = 1_032_192;

    [Fact]
    public void Response_budget_fitting_never_sends_an_oversized_or_mismatched_response()
    {
        // The text alone has Budget characters, so its serialised form is already over the limit.
        var huge = new { text = new string('x', Budget) };
        // An oversized read becomes a fitted RESPONSE_LIMIT_EXCEEDED failure, never truncated data.
        var (read, readResponse) = ToolService.Present(Result.Ok("r", huge), "query_objects", null, null, null, null);
        Assert.Equal("RESPONSE_LIMIT_EXCEEDED", read.error!.code);
        Assert.True(readResponse.IsError);
        Assert.True(Bytes(readResponse) <= Budget);
        // An oversized write still gets a response within the budget that matches the returned result.
        var (write, writeResponse) = ToolService.Present(Result.Ok("w", huge), "modify_entities", null, null, null, null);
        Assert.True(Bytes(writeResponse) <= Budget);
        Assert.Equal(!write.success, writeResponse.IsError);
        // A small result passes unchanged.
        var (small, smallResponse) = ToolService.Present(Result.Ok("s", new { n = 1 }), "query_objects", null, null, null, null);
        Assert.True(small.success);
        Assert.NotEqual(true, smallResponse.IsError);
        // An image that cannot fit is replaced by a failure without an image block.
        var (image, imageResponse) = ToolService.Present(Result.Ok("i", new { }), "capture_view", new byte[Budget], null, null, null);
        Assert.Equal("RESPONSE_LIMIT_EXCEEDED", image.error!.code);
        Assert.DoesNotContain(imageResponse.Content, block => block is ImageContentBlock);
    }

    [Fact]
    public void Input_errors_are_completed_with_path_and_rule_and_other_errors_are_kept()
    {
        // An INVALID_ARGUMENT whose details hold only a path gets its message split at "$.a: ",
        // giving path "$.a" and rule "Expected a UUID.".
        var completed = Wire.Element(InputError.Complete(new DomainError("INVALID_ARGUMENT", "$.a: Expected a UUID.", false, new { path = "$.a" })).details!);
        Assert.Equal("$.a", completed.GetProperty("path").GetString());
        Assert.Equal("Expected a UUID.", completed.GetProperty("rule").GetString());
        var transport = new DomainError("BRIDGE_UNAVAILABLE", "$.a: down", true, new { path = "$.a" });
        // Other codes, and details with more than a path, come back as the very same instance.
        Assert.Same(transport, InputError.Complete(transport));
        var rich = new DomainError("INVALID_GEOMETRY", "bad", false, new { path = "$.a", index = 2 });
        Assert.Same(rich, InputError.Complete(rich));
    }

    const string BridgeId = "11111111-1111-1111-1111-111111111111", DocumentId = "22222222-2222-2222-2222-222222222222";
    static readonly Descriptor Bridge = new(Wire.Version, BridgeId, "pipe", 1, 0, 0, "host", "bridge", "now");
    static Descriptor Choose(string? id) => Bridge;
    /// <summary>
    /// The first listed document is always DocumentId and is the only one with the sixth flag set.
    /// Extra documents get random ids, and all share the given revision, so a count of 2 makes the
    /// scope ambiguous.
    /// </summary>
    static Func<Descriptor, CancellationToken, Task<DocumentList>> Documents(string revision, int count = 1) => (_, _) => Task.FromResult(
        new DocumentList(BridgeId, DocumentId, Enumerable.Range(0, count).Select(i => new DocumentInfo(i == 0 ? DocumentId : Guid.NewGuid().ToString("D"), "a.dwg", "/a.dwg", true, false, i == 0, revision)).ToArray()));
    /// <summary>
    /// Choose ignores the requested id and always returns the single bridge descriptor.
    /// </summary>
    static Task<WriteRequestOptions> Bind(string operation, object arguments, string revision = "7", int documents = 1) =>
        WriteRequestOptions.BindAsync(operation, Wire.Element(arguments), Choose, Documents(revision, documents), CancellationToken.None);

    [Fact]
    public async Task Write_options_are_bound_before_the_request_is_built()
    {
        // Flags are taken out of the arguments, units default to millimeters and the only bridge is chosen.
        var plain = await Bind("create_entities", new { document_id = DocumentId, expected_revision = "7", validate_only = true });
        Assert.True(plain.ValidateOnly);
        Assert.False(plain.Arguments.TryGetProperty("validate_only", out _));
        Assert.Equal("Millimeters", plain.Arguments.GetProperty("units").GetString());
        Assert.Equal(BridgeId, plain.Arguments.GetProperty("bridge_instance_id").GetString());
        // A qualified revision implies the only active drawing and is reduced to its number.
        var scoped = await Bind("modify_entities", new { expected_revision = $"{BridgeId}/{DocumentId}/7" });
        Assert.Equal(DocumentId, scoped.Arguments.GetProperty("document_id").GetString());
        Assert.Equal("7", scoped.Arguments.GetProperty("expected_revision").GetString());
        // manage_document needs no document scope.
        Assert.False((await Bind("manage_document", new { action = "new" })).Arguments.TryGetProperty("document_id", out _));
    }

    [Theory]
    [InlineData("{\"document_id\":\"" + DocumentId + "\",\"validate_only\":true,\"return_state\":true}", "7", 1, "INVALID_ARGUMENT")]
    [InlineData("{\"document_id\":\"" + DocumentId + "\",\"validate_only\":\"yes\"}", "7", 1, "INVALID_ARGUMENT")]
    [InlineData("{\"expected_revision\":\"7\"}", "7", 1, "INVALID_ARGUMENT")]
    [InlineData("{\"bridge_instance_id\":\"not-a-uuid\",\"document_id\":\"" + DocumentId + "\"}", "7", 1, "INVALID_ARGUMENT")]
    [InlineData("{\"expected_revision\":\"" + BridgeId + "/" + DocumentId + "/7\"}", "8", 1, "STALE_DOCUMENT")]
    [InlineData("{\"expected_revision\":\"" + BridgeId + "/" + DocumentId + "/7\"}", "7", 2, "AMBIGUOUS_DOCUMENT")]
    [InlineData("{\"bridge_instance_id\":\"33333333-3333-3333-3333-333333333333\",\"expected_revision\":\"" + BridgeId + "/" + DocumentId + "/7\"}", "7", 1, "INVALID_ARGUMENT")]
    public async Task Write_option_binding_rejects_conflicting_or_stale_scope(string arguments, string revision, int documents, string code)
    {
        // In order, the cases are: validate_only combined with return_state, a non-boolean
        // validate_only, a plain revision with no document, a malformed bridge id, a qualified
        // revision 7 against a current 8, two open documents, and a bridge id that differs from
        // the qualified revision's.
        var error = await Assert.ThrowsAsync<DomainException>(() => Bind("modify_entities", JsonDocument.Parse(arguments).RootElement, revision, documents));
        Assert.Equal(code, error.Error.code);
    }
}

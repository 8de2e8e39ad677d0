using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCAD.McpServer;

/// <summary>
/// capture_view: checks the requested document and revision against the bridge, completes the
/// camera token when the capture needs one, calls capture_window and returns the PNG separately
/// from the Result (the base64 copy is removed from the data).
/// </summary>
public static class VisualCaptureService
{
    const int TimeoutMilliseconds = 10_000;

    public static async Task<(Result Result, byte[]? Image)> CaptureAsync(BridgeClient client, string requestId, JsonElement arguments, CancellationToken cancellationToken)
    {
        var capture = VisualCaptureSchema.Parse(arguments);
        var descriptor = Discovery.Choose(capture.BridgeId);
        // Drawing sources and region bounds need the observed camera token; the current one is
        // read together with the document when the caller omitted it.
        var needsCamera = capture.CameraToken is null && (capture.NativeGraphics || capture.Bounds is not null);
        var document = await client.CallAsync(descriptor, new Request(Wire.Version, requestId, "get_document", TimeoutMilliseconds,
            Wire.Element(new { bridge_instance_id = capture.BridgeId, include_view = needsCamera })), cancellationToken);
        if (!document.success) return (document, null);
        var data = document.data as JsonElement? ?? Wire.Element(document.data!);
        if (Text(data, "document_id") != capture.DocumentId)
            return (Result.Fail(requestId, new DomainError("DOCUMENT_NOT_ACTIVE", "The requested document is not the active drawing. Obtain get_document again.", false), document.context), null);
        if (Text(data, "revision") != capture.Revision)
            return (Result.Fail(requestId, new DomainError("STALE_DOCUMENT", "Read the current document before capturing it.", true), document.context), null);
        var camera = capture.CameraToken;
        if (needsCamera)
        {
            camera = data.TryGetProperty("view", out var view) && view.ValueKind == JsonValueKind.Object ? Text(view, "camera_token") : null;
            if (camera is null)
                return (Result.Fail(requestId, new DomainError("VIEW_UNAVAILABLE", "The current camera cannot be observed: " + (Text(data, "view_unavailable_reason") ?? "no verified view."), false), document.context), null);
        }
        var request = new JsonObject
        {
            ["bridge_instance_id"] = capture.BridgeId,
            ["capture_id"] = Guid.NewGuid().ToString("N"),
            ["max_edge"] = capture.MaxEdge,
            ["inline_image"] = true,
            ["source"] = capture.SelectedSource
        };
        if (capture.ViewportOnly) request["viewport_only"] = true;
        if (arguments.TryGetProperty("bounds", out var bounds)) request["bounds"] = JsonNode.Parse(bounds.GetRawText());
        if (camera is not null) request["expected_camera_token"] = camera;
        if (capture.ExternalPng) request["raster_pixels"] = "external_png";
        var result = await client.CallAsync(descriptor, new Request(Wire.Version, requestId, "capture_window", TimeoutMilliseconds, Wire.Element(request)), cancellationToken);
        if (!result.success || result.data is null) return (result, null);
        // The image travels as its own content block, so only the metadata stays in the data.
        if (JsonSerializer.SerializeToNode(result.data, Wire.Json) is not JsonObject captured || captured["png_base64"] is not JsonValue png) return (result, null);
        captured.Remove("png_base64");
        return (result with { data = Wire.Element(captured) }, Convert.FromBase64String(png.GetValue<string>()));
    }

    static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
}

/*
 * Drives set_view and capture_view through the MCP client and checks the camera, the returned
 * image and the error codes. Current reads the document context and camera token that both tools
 * need. SetView and Capture add a fresh operation_id, or the bridge, document and revision, to
 * each test's extra arguments. PngSize reads the image size from the PNG header so the size can be
 * checked without decoding. Writes and view changes move the revision or the camera, so tests read
 * Current again after them when the next call needs the new values.
 */
using System.Buffers.Binary;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using Xunit;

namespace NanoCAD.Tests;

// Jobs set_view and capture_view, from the server's tool call through the bridge in the stand-in host.
public class ViewJobTests
{
    // The active document's context and its current camera token, as get_document(include_view) reports them.
    static async Task<(JsonElement Context, string Camera)> Current(JobSession s)
    {
        // include_view adds the view section, whose camera_token names the camera set_view
        // expects.
        var d = await s.Call("get_document", new { include_view = true });
        return (d.GetProperty("context"), d.GetProperty("data").GetProperty("view").GetProperty("camera_token").GetString()!);
    }

    static string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;
    static string Code(JsonElement r) => r.GetProperty("error").GetProperty("code").GetString()!;

    /// <summary>
    /// Extra entries are copied over the common ones, so a test can add the action and its
    /// arguments or replace any common value.
    /// </summary>
    static Task<JsonElement> SetView(JobSession s, JsonElement context, string camera, Dictionary<string, object?> extra)
    {
        var args = new Dictionary<string, object?> { ["operation_id"] = Guid.NewGuid().ToString(), ["expected_revision"] = Text(context, "write_revision"), ["expected_camera_token"] = camera };
        foreach (var (k, v) in extra) args[k] = v;
        return s.Call("set_view", args);
    }

    // capture_view returns the Result as text and the PNG as its own image block.
    static async Task<(JsonElement Result, byte[]? Png)> Capture(JobSession s, JsonElement context, Dictionary<string, object?> extra)
    {
        // Pins the capture to the document's revision, not its write_revision, so a later write
        // makes the capture stale.
        var args = new Dictionary<string, object?> { ["bridge_instance_id"] = Text(context, "bridge_instance_id"), ["document_id"] = Text(context, "document_id"), ["expected_revision"] = Text(context, "revision") };
        foreach (var (k, v) in extra) args[k] = v;
        // Calls the client directly instead of s.Call, so the image block of the response is
        // reached as well as the text.
        var response = await s.Client.CallToolAsync("nanocad.capture_view", args);
        // The text block is parsed as JSON and cloned so the element stays usable apart from its
        // JsonDocument. A response with no image block yields null.
        var result = JsonDocument.Parse(((TextContentBlock)response.Content[0]).Text).RootElement.Clone();
        return (result, response.Content.OfType<ImageContentBlock>().FirstOrDefault()?.DecodedData.ToArray());
    }

    /// <summary>
    /// A PNG begins with an 8-byte signature followed by the IHDR chunk, whose length and type take
    /// 8 more bytes. Width therefore sits at offset 16 and height at 20, both big-endian.
    /// </summary>
    static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public async Task Set_view_frames_created_entities_and_the_camera_reads_back_changed()
    {
        await using var s = await JobSession.StartAsync();
        var (context, before) = await Current(s);
        // A line from (0,0) to (400,300) and a circle of radius 50 at (200,150) lie inside that
        // box, so the drawn extent is (0,0)-(400,300).
        var created = await s.Call("create_entities", new
        {
            operation_id = Guid.NewGuid().ToString(), expected_revision = Text(context, "write_revision"),
            entities = new object[] { new { type = "Line", start = new[] { 0, 0 }, end = new[] { 400, 300 } }, new { type = "Circle", center = new[] { 200, 150 }, radius = 50 } }
        });
        // The handles of both created entities are framed below. The create changed the revision,
        // so the context and camera token are then read again.
        var handles = created.GetProperty("data").GetProperty("created").EnumerateArray().Select(e => Text(e, "handle")).ToArray();
        (context, before) = await Current(s);
        var view = await SetView(s, context, before, new() { ["action"] = "preset", ["preset"] = "top", ["frame_handles"] = handles });
        Assert.True(view.GetProperty("success").GetBoolean(), view.ToString());
        var after = view.GetProperty("data").GetProperty("after");
        // Bounds (0,0)-(400,300) with 10% padding per side, widened to the 16:9 viewport.
        Assert.Equal(new[] { 200.0, 150.0 }, after.GetProperty("center_view").EnumerateArray().Select(v => v.GetDouble()));
        // Padding of 10% per side turns 400×300 into 480×360. At height 360, 16:9 needs width 640,
        // which is wider than 480, so the width grows and the height stays 360, centred at
        // (200,150).
        Assert.Equal(360, after.GetProperty("height").GetDouble(), 6);
        Assert.NotEqual(before, Text(after, "camera_token"));
        // The new token is what get_document now reports.
        Assert.Equal(Text(after, "camera_token"), (await Current(s)).Camera);
    }

    [Fact]
    public async Task Capture_view_returns_a_png_of_the_asked_size_and_answers_mistakes_with_codes()
    {
        await using var s = await JobSession.StartAsync();
        var (context, _) = await Current(s);
        // max_edge 512 caps the longer edge; at 16:9 the shorter edge is 512×9/16 = 288.
        var (drawing, png) = await Capture(s, context, new() { ["source"] = "current_drawing", ["max_edge"] = 512 });
        Assert.True(drawing.GetProperty("success").GetBoolean(), drawing.ToString());
        Assert.Equal((512, 288), PngSize(png!));
        // The image comes back only as the image block, not inside the result data.
        Assert.False(drawing.GetProperty("data").TryGetProperty("png_base64", out _));
        // The window source reads the viewport target, then refuses: the host offers no window image.
        var (window, none) = await Capture(s, context, new() { ["max_edge"] = 512 });
        Assert.Equal("CAPABILITY_UNAVAILABLE", Code(window));
        Assert.Null(none);
        // A max_edge of 4096 is refused as an argument error.
        Assert.Equal("INVALID_ARGUMENT", Code((await Capture(s, context, new() { ["source"] = "current_drawing", ["max_edge"] = 4096 })).Result));
    }

    [Fact]
    public async Task Max_edge_bounds_the_longer_edge_inclusively_and_saved_drawing_needs_a_saved_file()
    {
        await using var s = await JobSession.StartAsync();
        var (context, _) = await Current(s);
        // Both ends of the accepted range: 256 gives 256×144 and 2048 gives 2048×1152, each at
        // 16:9, and each PNG stays within 614400 bytes.
        foreach (var (edge, height) in new[] { (256, 144), (2048, 1152) })
        {
            var (result, png) = await Capture(s, context, new() { ["source"] = "current_drawing", ["max_edge"] = edge });
            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            Assert.Equal((edge, height), PngSize(png!));
            Assert.True(png!.Length <= 614400);
        }
        // 255, one below the smallest accepted value, is refused.
        Assert.Equal("INVALID_ARGUMENT", Code((await Capture(s, context, new() { ["source"] = "current_drawing", ["max_edge"] = 255 })).Result));
        // The session's document has no saved file, so a saved_drawing capture is refused with its
        // own code.
        Assert.Equal("SAVED_DRAWING_UNAVAILABLE", Code((await Capture(s, context, new() { ["source"] = "saved_drawing", ["max_edge"] = 256 })).Result));
    }

    [Fact]
    public async Task Camera_tokens_and_revisions_pin_the_view_and_restore_brings_the_camera_back()
    {
        await using var s = await JobSession.StartAsync();
        var (context, original) = await Current(s);
        // A 64-character token that does not match the current camera.
        var wrong = new string('0', 64);
        Assert.Equal("CAMERA_CONTEXT_CHANGED", Code((await Capture(s, context, new() { ["source"] = "current_drawing", ["expected_camera_token"] = wrong })).Result));
        var refused = await SetView(s, context, wrong, new() { ["action"] = "preset", ["preset"] = "top" });
        Assert.Equal("CAMERA_CONTEXT_CHANGED", Code(refused));
        // The refusal reports outcome not_started, so the camera did not move.
        Assert.Equal("not_started", refused.GetProperty("error").GetProperty("details").GetProperty("outcome").GetString());
        // Zooming to the 50×50 box with the original token succeeds and returns a restore_token
        // for going back.
        var zoomed = await SetView(s, context, original, new() { ["action"] = "preset", ["preset"] = "top", ["frame_bounds_wcs"] = new[] { new[] { 0, 0, 0 }, new[] { 50, 50, 0 } } });
        Assert.True(zoomed.GetProperty("success").GetBoolean(), zoomed.ToString());
        // The token read before the change no longer pins the view.
        Assert.Equal("CAMERA_CONTEXT_CHANGED", Code((await Capture(s, context, new() { ["source"] = "current_drawing", ["expected_camera_token"] = original })).Result));
        var (_, changed) = await Current(s);
        // Restoring needs the token of the changed camera. Afterwards, get_document reports the
        // original token again.
        var restored = await SetView(s, context, changed, new() { ["action"] = "restore", ["restore_token"] = Text(zoomed.GetProperty("data"), "restore_token") });
        Assert.True(restored.GetProperty("success").GetBoolean(), restored.ToString());
        Assert.Equal(original, (await Current(s)).Camera);
        // A revision that no longer matches the document is refused before capturing.
        await s.Call("create_entities", new { operation_id = Guid.NewGuid().ToString(), expected_revision = Text(context, "write_revision"), entities = new[] { new { type = "Point", position = new[] { 1, 1, 0 } } } });
        // context still holds the revision read at the start of the test, which the create above
        // made stale.
        Assert.Equal("STALE_DOCUMENT", Code((await Capture(s, context, new() { ["source"] = "current_drawing" })).Result));
    }
}

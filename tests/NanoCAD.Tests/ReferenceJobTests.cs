/*
 * Runs end-to-end jobs through a JobSession, where each test starts its own session and writes the
 * DWG, PNG and PDF files it needs into the session's data folder. Each tool call then goes through
 * Write or Read, which fetch the document context first so the call carries the current document
 * id and revision. Writes also get a fresh operation id, and reads get the bridge instance id.
 * Reference, clip and view edits follow a read-then-write rhythm: a token taken from the latest
 * geometry or structure read is sent back with the change, so the tests re-read after every edit.
 * Local helpers build the PNG bytes and the keyed box solids.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Block membership, library blocks, external references and images, viewport clipping and drawing views
// end to end through the server and the bridge in the stand-in host; the files they read are made here.
public class ReferenceJobTests
{
    static async Task<string> Document(JobSession s) => At(await s.Call("get_document", new { }), "context.document_id");

    /// <summary>
    /// The context is read again on every call, so expected_revision is always the revision left by
    /// the previous write in the test. The whole reply is returned, data included, and the test
    /// fails with the raw reply text whenever success is false.
    /// </summary>
    static async Task<JsonElement> Write(JobSession s, string tool, object fields)
    {
        var context = (await s.Call("get_document", new { })).GetProperty("context");
        var arguments = JsonSerializer.SerializeToNode(fields)!.AsObject();
        // These keys are set after fields is serialised, so they replace any same-named values a
        // caller passes. Each write gets a new UUID as its operation_id.
        arguments["document_id"] = At(context, "document_id"); arguments["expected_revision"] = At(context, "revision"); arguments["operation_id"] = Guid.NewGuid().ToString("D");
        var reply = await s.Call(tool, arguments);
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.GetRawText());
        return reply;
    }

    /// <summary>
    /// target_space is added only when a space is given, so model-space operations send no
    /// target_space key at all.
    /// </summary>
    static Task<JsonElement> Structure(JobSession s, object operation, string? space = null) =>
        Write(s, "modify_structure", space is null ? new { operations = new[] { operation } } : new { operations = new[] { operation }, target_space = space });

    /// <summary>
    /// Reads the handle in the first entry of data.changes, which is where the creating operations
    /// below report their new object.
    /// </summary>
    static string Made(JsonElement r) => At(r, "data.changes.0.ref.handle");

    /// <summary>
    /// Uses the same context step as Write, but adds bridge_instance_id instead of an operation id.
    /// It returns only the data member, so callers navigate from inside data.
    /// </summary>
    static async Task<JsonElement> Read(JobSession s, string tool, object fields)
    {
        var context = (await s.Call("get_document", new { })).GetProperty("context");
        var arguments = JsonSerializer.SerializeToNode(fields)!.AsObject();
        arguments["bridge_instance_id"] = At(context, "bridge_instance_id"); arguments["document_id"] = At(context, "document_id"); arguments["expected_revision"] = At(context, "revision");
        var reply = await s.Call(tool, arguments);
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.GetRawText());
        return reply.GetProperty("data");
    }

    /// <summary>
    /// Inspects one handle with only the geometry section and returns that item's entity geometry,
    /// where the reference and placement tokens are read.
    /// </summary>
    static async Task<JsonElement> Geometry(JobSession s, string handle) =>
        (await Read(s, "inspect_objects", new { handles = new[] { handle }, sections = new[] { "geometry" } })).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");

    static async Task<JsonElement[]> Nodes(JobSession s, string block) => (await Read(s, "inspect_block", new { handle = block })).GetProperty("nodes").EnumerateArray().ToArray();

    /// <summary>
    /// Keys the items of one structure section by name. ToDictionary throws on a repeated name, so
    /// the sections read through this helper must have unique names.
    /// </summary>
    static async Task<Dictionary<string, JsonElement>> Items(JobSession s, string section) =>
        (await Read(s, "get_structure", new { section })).GetProperty("items").EnumerateArray().ToDictionary(i => At(i, "name"));

    /// <summary>
    /// Produces the uppercase hex SHA-256 of the file's bytes. It is passed as
    /// expected_file_sha256, which ties each import to the exact file saved just before.
    /// </summary>
    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task Block_members_are_added_nested_and_imported_from_saved_drawings()
    {
        await using var s = await JobSession.StartAsync();
        string a = Path.Combine(s.Data, "a.dwg"), b = Path.Combine(s.Data, "b.dwg");
        await Write(s, "create_entities", new { entities = new[] { new { type = "Line", start = new[] { 0.0, 0.0 }, end = new[] { 30.0, 40.0 } } } });
        // a.dwg holds only the line. b.dwg is saved after the circle is added, so it holds both,
        // which is why the redefinition below expects a circle and a line.
        await Write(s, "manage_document", new { action = "save", path = a });
        await Write(s, "create_entities", new { entities = new[] { new { type = "Circle", center = new[] { 100.0, 100.0 }, radius = 7.0 } } });
        await Write(s, "manage_document", new { action = "save", path = b });

        var imported = Made(await Structure(s, new { operation = "import_block_dwg", path = a, name = "ImpA", expected_file_sha256 = Sha(a) }));
        var line = (await Nodes(s, imported)).Single().GetProperty("entity").GetProperty("geometry");
        Assert.Equal("[30,40,0]", At(line, "end_point"));
        // The definition token is read just before the redefinition and sent back as
        // expected_definition_token.
        var token = At(await Read(s, "inspect_block", new { handle = imported }), "definition_membership.definition_token");
        await Structure(s, new { operation = "redefine_block_from_dwg", path = b, definition_handle = imported, expected_definition_token = token, expected_file_sha256 = Sha(b) });
        // Each node becomes "type:radius", with the radius raw text only when the geometry has
        // one. The list is then ordered, so the check does not depend on node order.
        Assert.Equal(new[] { "Circle:7", "Line:" }, (await Nodes(s, imported)).Select(n => At(n, "summary.type") + ":" + (n.GetProperty("entity").GetProperty("geometry").TryGetProperty("radius", out var r) ? r.GetRawText() : "")).Order());

        var cell = Made(await Structure(s, new { operation = "define_block", name = "Cell", base_point = new[] { 0.0, 0.0 }, entities = new[] { new { type = "Circle", center = new[] { 0.0, 0.0 }, radius = 1.5 } } }));
        token = At(await Read(s, "inspect_block", new { handle = cell }), "definition_membership.definition_token");
        // Cell needs its own token for the member edit. The expected order is compared without
        // sorting: the existing circle comes first, then the added line.
        await Structure(s, new { operation = "set_block_definition_members", definition_handle = cell, expected_definition_token = token, add_entities = new[] { new { type = "Line", start = new[] { 0.0, -3.0 }, end = new[] { 0.0, 3.0 } } } });
        Assert.Equal(new[] { "Circle", "Line" }, (await Nodes(s, cell)).Select(n => At(n, "summary.type")));

        // Nest holds a single reference to Cell at (10, 5). Its first node is read for the
        // referenced definition's name and the insert position.
        var nest = Made(await Structure(s, new { operation = "define_block", name = "Nest", base_point = new[] { 0.0, 0.0 },
            entities = new object[] { new { type = "BlockReference", definition_handle = cell, position = new[] { 10.0, 5.0 } } } }));
        Assert.Equal(("Cell", "[10,5,0]"), (At((await Nodes(s, nest))[0], "insert.definition.name"), At((await Nodes(s, nest))[0], "insert.position")));
    }

    [Fact]
    public async Task Images_xrefs_and_underlays_are_placed_reloaded_and_removed()
    {
        await using var s = await JobSession.StartAsync();
        await Write(s, "create_entities", new { entities = new[] { new { type = "Line", start = new[] { 0.0, 0.0 }, end = new[] { 30.0, 40.0 } } } });
        await Write(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "src.dwg") });
        // Both saves hold the line, and the session's drawing ends as host.dwg. The source paths
        // below are bare file names of files in s.Data.
        await Write(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "host.dwg") });
        // The two images differ in pixel size, so the reload shows up in image_pixel_size as
        // [30,30].
        Png(Path.Combine(s.Data, "img.png"), 40, 20); Png(Path.Combine(s.Data, "img2.png"), 30, 30);
        // Writes a minimal one-page PDF whose page box is 200 by 100. The underlay later names
        // that page with item_name "1".
        File.WriteAllText(Path.Combine(s.Data, "sheet.pdf"), "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

        var image = Made(await Structure(s, new { operation = "insert_raster_image", source_path = "img.png", name = "Img", position = new[] { 300.0, 100.0 }, layer = "0", width = 80.0, height = 40.0 }));
        var g = await Geometry(s, image);
        // The display change and each later edit send the reference_token from the latest Geometry
        // read, which is why g is read again after every step.
        await Structure(s, new { operation = "set_raster_image_display", reference_kind = "raster_image", handle = image, reference_token = At(g, "reference_token"), properties = new { brightness = 70, fade = 10 } });
        g = await Geometry(s, image);
        await Structure(s, new { operation = "set_reference_placement", reference_kind = "raster_image", handle = image, reference_token = At(g, "reference_token"), properties = new { position = new[] { 400.0, 200.0 }, width = 60.0, height = 30.0 } });
        g = await Geometry(s, image);
        // After placement, width 60 is reported as the x_axis vector [60,0,0] and height 30 as
        // component 1 of y_axis.
        Assert.Equal(("70", "10", "[400,200,0]", "[60,0,0]", "30"), (At(g, "placement.brightness"), At(g, "placement.fade"), At(g, "placement.position"), At(g, "placement.x_axis"), At(g, "placement.y_axis.1")));
        // The reload acts on the image definition, so it takes the definition's handle and the
        // definition's own token rather than the image entity's.
        await Structure(s, new { operation = "reload_reference", reference_kind = "raster_image", handle = At(g, "definition.definition_ref.handle"), reference_token = At(g, "definition.reference_token"), source_path = "img2.png" });
        g = await Geometry(s, image);
        Assert.Equal(("img2.png", "[30,30]"), (At(g, "definition.source_path"), At(g, "definition.image_pixel_size")));
        // The polygon clip is the rectangle x 410..440, y 210..220 inside the placed image.
        // boundary_world entry 2 is its third vertex, (440, 220).
        await Structure(s, new { operation = "set_raster_image_clip", reference_kind = "raster_image", handle = image, reference_token = At(g, "reference_token"), mode = "polygon",
            boundary = new[] { new[] { 410.0, 210.0, 0 }, new[] { 440.0, 210.0, 0 }, new[] { 440.0, 220.0, 0 }, new[] { 410.0, 220.0, 0 } } });
        g = await Geometry(s, image);
        Assert.Equal(("true", "[440,220,0]"), (At(g, "placement.clip_editing.enabled"), At(g, "placement.clip_editing.boundary_world.2")));
        await Structure(s, new { operation = "delete_reference", reference_kind = "raster_image", handle = image, reference_token = At(g, "reference_token") });

        // The xref is attached at scale 2 with rotation 0.5. Its placement is then moved and
        // rotated through the same token pattern as the image.
        var xref = Made(await Structure(s, new { operation = "attach_xref", source_path = "src.dwg", name = "XSrc", position = new[] { 500.0, 0.0 }, layer = "0", rotation = 0.5, scale = 2.0 }));
        g = await Geometry(s, xref);
        await Structure(s, new { operation = "set_reference_placement", reference_kind = "xref", handle = xref, reference_token = At(g, "reference_token"), properties = new { position = new[] { 600.0, 50.0 }, rotation = 1.0 } });
        Assert.Equal("[600,50,0]", At(await Geometry(s, xref), "placement.position"));
        // Reload and detach act on the XSrc block definition taken from the blocks section, with
        // its token under properties.external_reference.
        var definition = (await Items(s, "blocks"))["XSrc"];
        await Structure(s, new { operation = "reload_xref", reference_kind = "xref", handle = At(definition, "ref.handle"), reference_token = At(definition, "properties.external_reference.reference_token") });
        // The definition is read again after the reload so that detach gets the token current at
        // that point. After detaching, XSrc is no longer listed among the blocks.
        definition = (await Items(s, "blocks"))["XSrc"];
        await Structure(s, new { operation = "detach_xref", reference_kind = "xref", handle = At(definition, "ref.handle"), reference_token = At(definition, "properties.external_reference.reference_token") });
        Assert.DoesNotContain("XSrc", (await Items(s, "blocks")).Keys);

        // A single scale of 3 is reported as the uniform scale_factors [3,3,3].
        var underlay = Made(await Structure(s, new { operation = "attach_underlay", format = "pdf", source_path = "sheet.pdf", item_name = "1", name = "Sheet", position = new[] { 0.0, -200.0 }, layer = "0", rotation = 0.0, scale = 3.0 }));
        g = await Geometry(s, underlay);
        Assert.Equal("[3,3,3]", At(g, "placement.scale_factors"));
        await Structure(s, new { operation = "reload_reference", reference_kind = "pdf", handle = At(g, "definition.definition_ref.handle"), reference_token = At(g, "definition.reference_token") });
        await Structure(s, new { operation = "delete_reference", reference_kind = "pdf", handle = underlay, reference_token = At(await Geometry(s, underlay), "reference_token") });
    }

    /// <summary>
    /// This is the bitwise CRC-32 used for PNG chunks. It starts with all bits set, shifts each
    /// byte's eight bits through the reflected polynomial, and inverts the result.
    /// </summary>
    static uint Crc(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in data) { c ^= b; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
        return ~c;
    }

    /// <summary>
    /// Writes a minimal PNG of the given size: the format signature, then an IHDR chunk, one
    /// zlib-compressed IDAT chunk and an empty IEND chunk.
    /// </summary>
    static void Png(string path, int width, int height)
    {
        // A PNG chunk is the big-endian length of the data only, then the type and data, then a
        // big-endian CRC taken over type plus data. BitConverter writes in machine order, so
        // ReverseEndianness gives big-endian bytes on a little-endian machine.
        static byte[] Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            return BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data.Length)).Concat(body)
                .Concat(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(Crc(body)))).ToArray();
        }
        // IHDR carries big-endian width and height, then bit depth 8 and colour type 2 (truecolour
        // RGB). The last three bytes stay zero for the default compression, filter and interlace
        // methods.
        var header = new byte[13]; System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width); System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height); header[8] = 8; header[9] = 2;
        var raw = new MemoryStream();
        // Each scanline is one filter byte plus 3 bytes per pixel, all zero here, so a 40 x 20
        // image compresses (40 * 3 + 1) * 20 = 2420 bytes. leaveOpen keeps raw readable after
        // disposing the zlib stream flushes it.
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true)) z.Write(new byte[(width * 3 + 1) * height]);
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.Concat(Chunk("IHDR", header)).Concat(Chunk("IDAT", raw.ToArray())).Concat(Chunk("IEND", [])).ToArray());
    }

    [Fact]
    public async Task Viewport_clipping_fits_the_frame_to_the_boundary_and_clears()
    {
        await using var s = await JobSession.StartAsync();
        var layout = At((await Items(s, "layouts"))["Layout1"], "ref.handle");
        await Write(s, "manage_document", new { action = "activate_layout", layout_handle = layout });
        // The 60-high frame shows 120 model units of height, a scale of 0.5 sheet units per model
        // unit, centred on model point (50, 25).
        var viewport = Made(await Structure(s, new { operation = "create_viewport", layout_handle = layout, layer_handle = At((await Items(s, "layers"))["0"], "ref.handle"), center = new[] { 100.0, 80.0 },
            width = 120.0, height = 60.0, view_center = new[] { 50.0, 25.0 }, view_height = 120.0, twist_angle = 0.0, is_on = true, is_locked = false }, "paper"));
        // The paper circle at (110, 90) with radius 25 has 50 x 50 extents. It becomes the clip
        // boundary below.
        var circle = At(await Write(s, "create_entities", new { entities = new[] { new { type = "Circle", center = new[] { 110.0, 90.0 }, radius = 25.0 } }, target_space = "paper" }), "data.created.0.handle");
        async Task<JsonElement> Clip() => (await Read(s, "get_structure", new { section = "viewport_clipping" })).GetProperty("items").EnumerateArray().Single(i => At(i, "ref.handle") == viewport);
        // The native curve token comes from the editing section and is sent as
        // boundary_curve_token together with the circle's handle.
        var curve = At((await Read(s, "inspect_objects", new { handles = new[] { circle }, sections = new[] { "editing" } })).GetProperty("items")[0], "entity.geometry.native_curve.curve_token");
        // Clip is called for each change, so every set_viewport_clipping sends the clipping_token
        // current at that moment.
        await Structure(s, new { operation = "set_viewport_clipping", layout_handle = layout, handle = viewport, clipping_token = At(await Clip(), "properties.clipping_token"), action = "set_boundary",
            boundary_handle = circle, boundary_curve_token = curve, enabled = true }, "paper");
        // The frame centre moves from (100, 80) to (110, 90), which is 10 sheet units. At 0.5 that
        // is 20 model units, taking view_center from (50, 25) to (70, 45).
        var view = (await Read(s, "get_structure", new { section = "viewports" })).GetProperty("items").EnumerateArray().Single(i => At(i, "ref.handle") == viewport).GetProperty("properties");
        // frame = the circle's 50 x 50 extents; scale 0.5 kept, so the view is 100 high, centred 20 model units further right and up
        Assert.Equal(("[110,90,0]", "50", "50", "100", "[70,45]"), (At(view, "center"), At(view, "width"), At(view, "height"), At(view, "view_height"), At(view, "view_center")));
        await Structure(s, new { operation = "set_viewport_clipping", layout_handle = layout, handle = viewport, clipping_token = At(await Clip(), "properties.clipping_token"), action = "clear" }, "paper");
        // Clearing turns non-rectangular clipping off and drops the boundary reference, which
        // reads as null.
        Assert.Equal(("false", "null"), (At(await Clip(), "properties.viewport.non_rect_clip_on"), At(await Clip(), "properties.boundary_ref")));
    }

    /// <summary>
    /// Describes a 10-deep extrusion of the rectangle x0..x1 by y0..y1 on the world XY plane, built
    /// from four keyed edge lines, with region_point at the rectangle's centre. The constraints
    /// refer to the edges by key: b is horizontal, r is vertical, and b is perpendicular to l.
    /// </summary>
    static object Box(string name, double x0, double y0, double x1, double y1) => new
    {
        type = "Solid3d", kind = "model_extrusion", name, distance = 10, direction = "positive",
        plane = new { origin = new[] { 0, 0, 0 }, x_axis = new[] { 1, 0, 0 }, y_axis = new[] { 0, 1, 0 } }, region_point = new[] { (x0 + x1) / 2, (y0 + y1) / 2, 0 },
        native_geometry = new[] { new { key = "b", kind = "line", points = new[] { new[] { x0, y0, 0 }, new[] { x1, y0, 0 } } }, new { key = "r", kind = "line", points = new[] { new[] { x1, y0, 0 }, new[] { x1, y1, 0 } } },
            new { key = "t", kind = "line", points = new[] { new[] { x1, y1, 0 }, new[] { x0, y1, 0 } } }, new { key = "l", kind = "line", points = new[] { new[] { x0, y1, 0 }, new[] { x0, y0, 0 } } } },
        initial_constraints = new object[] { new { kind = "horizontal", first = "b" }, new { kind = "vertical", first = "r" }, new { kind = "perpendicular", first = "b", second = "l" } }
    };

    [Fact]
    public async Task Drawing_views_are_edited_in_model_and_made_on_a_paper_layout()
    {
        await using var s = await JobSession.StartAsync();
        await Write(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "host.dwg") });
        var box = At(await Write(s, "create_entities", new { entities = new[] { Box("Box", 0, 0, 40, 20) } }), "data.created.0.handle");
        var box2 = At(await Write(s, "create_entities", new { entities = new[] { Box("Box2", 0, 30, 20, 50) } }), "data.created.0.handle");
        await Structure(s, new { operation = "create_layer", name = "VIEWS" });
        var layouts = await Items(s, "layouts");
        var model = At(layouts["Model"], "ref.handle");
        // The views are made in model space at scale 1, with the front at (200, 0) and the top at
        // (200, 60).
        await Structure(s, new { operation = "create_drawing_views", source_handle = box, name_prefix = "P", front_origin = new[] { 200.0, 0.0 }, top_origin = new[] { 200.0, 60.0 }, scale = 1.0 });
        async Task<Dictionary<string, JsonElement>> Views(string layout) => (await Read(s, "get_drawing_views", new { layout_handle = layout })).GetProperty("items").EnumerateArray().ToDictionary(v => At(v, "name"));
        // Builds a view target with or without its view_token. The refresh and delete calls here
        // pass none, while set_drawing_view_sources passes each view's token.
        object Target(JsonElement v, bool token = true) => token ? new { layout_handle = model, handle = At(v, "ref.handle"), expected_name = At(v, "name"), view_token = At(v, "view_token") } : new { layout_handle = model, handle = At(v, "ref.handle"), expected_name = At(v, "name") };

        var top = (await Views(model))["P Top"];
        await Structure(s, new { operation = "rename_drawing_view", layout_handle = model, handle = At(top, "ref.handle"), expected_name = "P Top", view_token = At(top, "view_token"), name = "P Plan" });
        var front = (await Views(model))["P Front"];
        // This change sends no view_token. The origin shows [210,-5,0] only after the refresh and
        // a fresh read.
        await Structure(s, new { operation = "set_drawing_view_properties", layout_handle = model, handle = At(front, "ref.handle"), expected_name = "P Front", origin = new[] { 210.0, -5.0 }, show_hidden_lines = true });
        await Structure(s, new { operation = "refresh_drawing_views", targets = new[] { Target(front, false) } });
        front = (await Views(model))["P Front"];
        Assert.Equal("[210,-5,0]", At(front, "view_plane.origin"));
        // The iso child is added under the front view with its own origin and model_scale 2. View
        // names are then compared sorted.
        await Structure(s, new { operation = "add_drawing_view_child", layout_handle = model, handle = At(front, "ref.handle"), expected_name = "P Front", view_token = At(front, "view_token"), name = "P Iso", direction = "iso_top_right", origin = new[] { 320.0, 100.0 }, model_scale = 2.0 });
        var views = await Views(model);
        Assert.Equal(new[] { "P Front", "P Iso", "P Plan" }, views.Keys.Order());
        // Every target takes the token read at the line just above, after the child was added, and
        // each view is given both boxes as sources.
        await Structure(s, new { operation = "set_drawing_view_sources", targets = views.Values.Select(v => Target(v)).ToArray(), source_handles = new[] { box, box2 } });
        views = await Views(model);
        Assert.Equal(2, views["P Front"].GetProperty("top_source_ids").GetArrayLength());
        await Structure(s, new { operation = "delete_drawing_views", targets = new[] { Target(views["P Iso"], false) } });
        Assert.Equal(new[] { "P Front", "P Plan" }, (await Views(model)).Keys.Order());

        var sheet = At(layouts["Layout1"], "ref.handle");
        await Write(s, "manage_document", new { action = "activate_layout", layout_handle = sheet });
        // After the layout is activated, views are made directly on the paper sheet, and their
        // origin is in sheet coordinates.
        await Structure(s, new { operation = "create_drawing_views", layout_handle = sheet, source_handle = box, name_prefix = "S", front_origin = new[] { 100.0, 100.0 }, scale = 1.0 }, "paper");
        Assert.Equal("[100,100,0]", At((await Views(sheet))["S Front"], "view_plane.origin"));
    }

    [Fact]
    public async Task Section_view_is_cut_through_the_model_solids_and_its_cut_moved()
    {
        await using var s = await JobSession.StartAsync();
        await Write(s, "manage_document", new { action = "save", path = Path.Combine(s.Data, "host.dwg") });
        var box = At(await Write(s, "create_entities", new { entities = new[] { Box("Box", 0, 0, 40, 20) } }), "data.created.0.handle");
        var box2 = At(await Write(s, "create_entities", new { entities = new[] { Box("Box2", 0, 30, 20, 50) } }), "data.created.0.handle");
        await Structure(s, new { operation = "create_layer", name = "VIEWS" });
        var model = At((await Items(s, "layouts"))["Model"], "ref.handle");
        await Structure(s, new { operation = "create_drawing_views", source_handle = box, name_prefix = "P", front_origin = new[] { 200.0, 0.0 }, scale = 1.0 });
        // Each call reads the view list again, so tokens and section data reflect the last edit.
        async Task<JsonElement> View(string name) => (await Read(s, "get_drawing_views", new { layout_handle = model })).GetProperty("items").EnumerateArray().Single(v => At(v, "name") == name);

        // the default viewing direction is +X, so the line runs along +Y through the middle of Box (x 0..40)
        await Structure(s, new { operation = "create_section_view", source_handles = new[] { box, box2 }, name = "S1", section_line = new[] { new[] { 20.0, -5, 0 }, new[] { 20.0, 60, 0 } }, origin = new[] { 200.0, -150 }, scale = 1.0 });
        var view = await View("S1");
        Assert.Equal("[[20,-5,0],[20,60,0]]", At(view, "section.vertices"));
        Assert.Equal("[200,-150,0]", At(view, "view_plane.origin"));
        Assert.Equal(2, view.GetProperty("top_source_ids").GetArrayLength());
        Assert.Equal(1, view.GetProperty("section").GetProperty("top_source_ids").GetArrayLength()); // Box2 (x 0..20) only touches the plane x=20
        // Moving the cut needs the section id and section token from section_cut, as well as a
        // target for the S1 view carrying its own view token.
        await Structure(s, new { operation = "set_section_view_cut", section_id = At(view, "section_cut.section_id"), section_token = At(view, "section_cut.section_token"),
            targets = new[] { new { layout_handle = model, handle = At(view, "ref.handle"), expected_name = "S1", view_token = At(view, "view_token") } }, section_line = new[] { new[] { 10.0, -5, 0 }, new[] { 10.0, 60, 0 } } });
        view = await View("S1");
        Assert.Equal("[[10,-5,0],[10,60,0]]", At(view, "section.vertices"));
        Assert.Equal(2, view.GetProperty("section").GetProperty("top_source_ids").GetArrayLength()); // x=10 passes through both boxes
    }

    [Fact]
    public async Task Prepare_for_a_write_whose_schema_is_only_variants_still_reads()
    {
        await using var s = await JobSession.StartAsync();
        // The write named in prepare_for only accompanies a read. The call still succeeds and
        // reports the preparation as observed.
        var read = await s.Call("get_document", new { prepare_for = new { operation = "manage_document" } });
        Assert.Equal(("true", "observed"), (At(read, "success"), At(read, "preparation.status")));
    }
}

/*
 * Runs the document tools end to end: each test starts a JobSession whose host loads the bridge,
 * calls tools through the server, and reads success, data and error.code from the JSON replies.
 * Helpers list the documents, pick the active drawing or look one up again by id, and build
 * manage_document arguments that carry a fresh operation id plus a drawing's id and revision. A
 * drawing element carries the revision it was read at, so tests call Current or Active again
 * before a write that must be current, and reuse an old element when a stale revision is wanted.
 * s.Host sends commands straight to the host, such as selecting entities or closing a drawing.
 */
using System.Text.Json;
using Xunit;

namespace NanoCAD.Tests;

// The document jobs from the program's start: the stand-in host loads the bridge and calls Entry.Initialize,
// the server reaches it through the real listener, and each call goes tool -> bridge -> host and back.
public class DocumentJobTests
{
    /// <summary>
    /// A new GUID in D format, used as the operation id so each write is distinct.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("D");
    static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;
    /// <summary>
    /// Asserts success, showing the whole reply if it fails, and returns data.
    /// </summary>
    static JsonElement Data(JsonElement r) { Assert.True(r.GetProperty("success").GetBoolean(), r.ToString()); return r.GetProperty("data"); }
    /// <summary>
    /// Asserts failure and returns the error code.
    /// </summary>
    static string Code(JsonElement r) { Assert.False(r.GetProperty("success").GetBoolean(), r.ToString()); return S(r.GetProperty("error"), "code"); }
    static async Task<JsonElement[]> Documents(JobSession s) => Data(await s.Call("get_documents", new { })).GetProperty("documents").EnumerateArray().ToArray();
    /// <summary>
    /// Single throws unless exactly one drawing is active, so every caller relies on that.
    /// </summary>
    static async Task<JsonElement> Active(JobSession s) => (await Documents(s)).Single(d => d.GetProperty("is_active").GetBoolean());
    /// <summary>
    /// Reads the drawing again by id to get its revision as it is now.
    /// </summary>
    static async Task<JsonElement> Current(JobSession s, JsonElement d) => (await Documents(s)).Single(x => S(x, "document_id") == S(d, "document_id"));

    // manage_document; with a drawing, addressed by its id at the revision given.
    static Task<JsonElement> Manage(JobSession s, string action, JsonElement? document = null, object? extra = null)
    {
        var args = new Dictionary<string, object?> { ["operation_id"] = Id(), ["action"] = action };
        // The revision comes from the element passed in, so an element read before a change gives
        // a stale revision, which the revision test relies on.
        if (document is { } d) { args["document_id"] = S(d, "document_id"); args["expected_revision"] = S(d, "revision"); }
        // Extra fields are copied by name after the document fields, so an extra field with the
        // same name replaces them.
        if (extra != null) foreach (var p in JsonSerializer.SerializeToElement(extra).EnumerateObject()) args[p.Name] = p.Value;
        return s.Call("manage_document", args);
    }

    /// <summary>
    /// Creates two Lines from the origin, along x and along y, each of length 10, at the active
    /// drawing's current revision, and returns their handles in creation order.
    /// </summary>
    static async Task<string[]> TwoLines(JobSession s)
    {
        var d = await Active(s);
        var created = Data(await s.Call("create_entities", new
        {
            document_id = S(d, "document_id"), operation_id = Id(), expected_revision = S(d, "revision"),
            entities = new object[] { new { type = "Line", start = new[] { 0.0, 0 }, end = new[] { 10.0, 0 } }, new { type = "Line", start = new[] { 0.0, 0 }, end = new[] { 0.0, 10 } } }
        }));
        return created.GetProperty("created").EnumerateArray().Select(c => S(c, "handle")).ToArray();
    }

    /// <summary>
    /// The handles are sorted so comparisons do not depend on reply order.
    /// </summary>
    static string[] Handles(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(i => S(i.GetProperty("ref"), "handle")).Order().ToArray();

    /// <summary>
    /// Finds the layout by name in the layouts section; Single fails if the name is absent or
    /// appears twice.
    /// </summary>
    static async Task<string> LayoutHandle(JobSession s, JsonElement d, string name) =>
        S(Data(await s.Call("get_structure", new { document_id = S(d, "document_id"), section = "layouts" })).GetProperty("items").EnumerateArray()
            .Single(i => S(i, "name") == name).GetProperty("ref"), "handle");

    [Fact]
    public async Task Initialize_in_the_host_then_get_status_through_the_listener()
    {
        await using var s = await JobSession.StartAsync();
        // Exactly one bridge instance is expected.
        var instance = Data(await s.Call("get_status", new { })).GetProperty("instances").EnumerateArray().Single();
        Assert.True(instance.GetProperty("reachable").GetBoolean());
        var bridge = instance.GetProperty("data");
        // The descriptor the server found and the status the bridge returns name the same
        // instance.
        Assert.Equal(S(instance.GetProperty("descriptor"), "bridge_instance_id"), S(bridge, "bridge_instance_id"));
        Assert.True(bridge.GetProperty("ui_thread_verified").GetBoolean());
        Assert.True(bridge.GetProperty("document_checks_ready").GetBoolean());
        Assert.True(bridge.GetProperty("ready").GetBoolean());
        Assert.False(string.IsNullOrEmpty(S(bridge, "host_version")) || string.IsNullOrEmpty(S(bridge, "bridge_version")));
        // In a fresh session no reads are queued and the write queue is empty.
        Assert.Equal((0, 0), (bridge.GetProperty("reads_queued").GetInt32(), bridge.GetProperty("write_queue").GetInt32()));
    }

    [Fact]
    public async Task Get_documents_and_get_document_describe_the_open_drawing()
    {
        await using var s = await JobSession.StartAsync();
        var list = Data(await s.Call("get_documents", new { }));
        var d = list.GetProperty("documents").EnumerateArray().Single();
        Assert.Equal(S(list, "active_document_id"), S(d, "document_id"));
        // The session opens with a single drawing named Drawing1.dwg.
        Assert.Equal("Drawing1.dwg", S(d, "name"));
        var one = await s.Call("get_document", new { });
        var context = one.GetProperty("context");
        // get_document with no arguments resolves to the active drawing, and its context matches
        // the list entry.
        Assert.Equal((S(list, "bridge_instance_id"), S(d, "document_id"), S(d, "revision")), (S(context, "bridge_instance_id"), S(context, "document_id"), S(context, "revision")));
        Assert.Equal(S(d, "document_id"), S(Data(one), "document_id"));
    }

    [Fact]
    public async Task Get_selection_is_empty_then_holds_the_two_entities_the_host_selected()
    {
        await using var s = await JobSession.StartAsync();
        var id = S(await Active(s), "document_id");
        Assert.Equal(0, Data(await s.Call("get_selection", new { document_id = id })).GetProperty("total_count").GetInt32());
        var lines = await TwoLines(s);
        // The selection is made by the host, not through a tool.
        s.Host("select " + string.Join(' ', lines));
        var selection = Data(await s.Call("get_selection", new { document_id = id }));
        Assert.Equal(lines.Order(), Handles(selection));
        Assert.All(selection.GetProperty("items").EnumerateArray(), i => Assert.Equal("Line", S(i, "type")));
    }

    [Fact]
    public async Task Manage_document_new_then_activate_switches_the_active_drawing()
    {
        await using var s = await JobSession.StartAsync();
        var first = await Active(s);
        // new makes the created drawing the active one.
        var created = S(Data(await Manage(s, "new")).GetProperty("document"), "document_id");
        Assert.Equal(2, (await Documents(s)).Length);
        Assert.Equal(created, S(await Active(s), "document_id"));
        // activate needs the first drawing's revision as it is now, so Current reads it again
        // instead of reusing the earlier element.
        Data(await Manage(s, "activate", await Current(s, first)));
        Assert.Equal(S(first, "document_id"), S(await Active(s), "document_id"));
    }

    [Fact]
    public async Task Manage_document_save_then_open_brings_the_entities_back()
    {
        await using var s = await JobSession.StartAsync();
        var folder = Directory.CreateTempSubdirectory("nanocad-docs-").FullName;
        var path = Path.Combine(folder, "a.dwg");
        var lines = await TwoLines(s);
        // save takes the active drawing and a path, and reports the path it wrote.
        var saved = Data(await Manage(s, "save", await Active(s), new { path }));
        Assert.Equal(path, S(saved, "written_path"));
        Assert.True(File.Exists(path));
        // The host closes the drawing, so the open below loads the file as a new drawing with a
        // different id.
        s.Host("close");
        var opened = Data(await Manage(s, "open", null, new { path })).GetProperty("document");
        Assert.NotEqual(S(saved.GetProperty("document"), "document_id"), S(opened, "document_id"));
        // The lines come back after the round trip with the same handles.
        Assert.Equal(lines.Order(), Handles(Data(await s.Call("query_objects", new { document_id = S(opened, "document_id") }))));
    }

    [Fact]
    public async Task Manage_document_export_dxf_writes_the_entities()
    {
        await using var s = await JobSession.StartAsync();
        var path = Path.Combine(Directory.CreateTempSubdirectory("nanocad-docs-").FullName, "a.dxf");
        await TwoLines(s);
        Assert.Equal(path, S(Data(await Manage(s, "export_dxf", await Active(s), new { path })), "written_path"));
        // The DXF text holds one LINE entry for each created line.
        Assert.Equal(2, File.ReadAllLines(path).Count(l => l.Trim() == "LINE"));
    }

    [Fact]
    public async Task Manage_document_activate_layout_makes_the_sheet_current()
    {
        await using var s = await JobSession.StartAsync();
        var d = await Active(s);
        // Activating Layout1 switches the active space to paper and marks that layout as the
        // selected tab.
        Data(await Manage(s, "activate_layout", d, new { layout_handle = await LayoutHandle(s, d, "Layout1") }));
        Assert.Equal("paper", S(Data(await s.Call("get_document", new { })), "active_space"));
        var layouts = Data(await s.Call("get_structure", new { document_id = S(d, "document_id"), section = "layouts" })).GetProperty("items").EnumerateArray();
        Assert.Equal("Layout1", S(layouts.Single(l => l.GetProperty("properties").GetProperty("tab_selected").GetBoolean()), "name"));
    }

    [Fact]
    public async Task Revision_and_document_id_checks_refuse_before_the_host_is_touched()
    {
        await using var s = await JobSession.StartAsync();
        var folder = Directory.CreateTempSubdirectory("nanocad-docs-").FullName;
        var first = await Active(s);
        // A layout switch is a change of the drawing's context: the revision read before it is stale.
        Data(await Manage(s, "activate_layout", first, new { layout_handle = await LayoutHandle(s, first, "Layout1") }));
        // first still holds the revision read before the layout switch.
        var stale = await Manage(s, "save", first, new { path = Path.Combine(folder, "stale.dwg") });
        Assert.Equal("STALE_DOCUMENT", Code(stale));
        // The refusal reports outcome not_started, and no file is written.
        Assert.Equal("not_started", S(stale.GetProperty("error").GetProperty("details"), "outcome"));
        Assert.False(File.Exists(Path.Combine(folder, "stale.dwg")));
        // Saving acts through the active drawing only.
        var second = Data(await Manage(s, "new")).GetProperty("document");
        // After new, the first drawing is no longer active, so saving it is refused even at its
        // current revision.
        Assert.Equal("DOCUMENT_NOT_ACTIVE", Code(await Manage(s, "save", await Current(s, first), new { path = Path.Combine(folder, "inactive.dwg") })));
        // A closed drawing's id stops matching.
        s.Host("close");
        // second was the active drawing that the host closed, so its id no longer resolves.
        Assert.Equal("DOCUMENT_CLOSED", Code(await Manage(s, "activate", second)));
        Assert.Single(await Documents(s));
    }

    [Fact]
    public async Task File_path_policy_is_applied_by_the_bridge_before_writing()
    {
        await using var s = await JobSession.StartAsync();
        var folder = Directory.CreateTempSubdirectory("nanocad-docs-").FullName;
        var first = await Active(s);
        Assert.Equal("PATH_REQUIRED", Code(await Manage(s, "save", first)));
        Assert.Equal("DIRECTORY_NOT_FOUND", Code(await Manage(s, "save", first, new { path = Path.Combine(folder, "missing", "a.dwg") })));
        // The missing folder is not created.
        Assert.False(Directory.Exists(Path.Combine(folder, "missing")));
        var a = Path.Combine(folder, "a.dwg");
        // Read again so the save uses the drawing's current revision.
        Data(await Manage(s, "save", await Current(s, first), new { path = a }));
        // The file of another open drawing is never overwritten; opening it again reuses that drawing.
        Data(await Manage(s, "new"));
        var before = File.ReadAllBytes(a);
        // overwrite=true does not lift the guard on a file that another open drawing uses, and
        // comparing the bytes shows the file is untouched.
        Assert.Equal("FILE_OPEN_IN_HOST", Code(await Manage(s, "save", await Active(s), new { path = a, overwrite = true })));
        Assert.Equal(before, File.ReadAllBytes(a));
        // Opening a path that is already open returns that drawing, here the first one.
        var reopened = Data(await Manage(s, "open", null, new { path = a }));
        Assert.True(reopened.GetProperty("reused_open_document").GetBoolean());
        Assert.Equal(S(first, "document_id"), S(reopened.GetProperty("document"), "document_id"));
        // An existing file is replaced only with overwrite=true.
        var other = Path.Combine(folder, "other.dwg");
        File.WriteAllText(other, "x");
        Data(await Manage(s, "new"));
        // Without overwrite the existing file is refused and keeps its content.
        Assert.Equal("FILE_EXISTS", Code(await Manage(s, "save", await Active(s), new { path = other })));
        Assert.Equal("x", File.ReadAllText(other));
        // With overwrite=true the drawing replaces the one-character file.
        Data(await Manage(s, "save", await Active(s), new { path = other, overwrite = true }));
        Assert.NotEqual("x", File.ReadAllText(other));
    }
}

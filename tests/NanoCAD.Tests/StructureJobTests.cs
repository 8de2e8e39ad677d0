/*
 * Drives get_structure, inspect_block and modify_structure end to end through a JobSession and
 * reads the results back. Reads go straight to get_structure with a document id and section. Write
 * fetches the document's write_revision again before every write and sends a fresh operation_id,
 * so a chain of writes in one test carries the current revision. Records keys a section's first
 * page by name, and Made takes the handle of the first change a write reports. At, from
 * DrawingCalls, is given dotted paths with numeric steps. Its string results, and the codes
 * Outcome gives, are what the tests compare.
 */
using System.Text.Json;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Structure jobs end to end (get_structure, inspect_block, modify_structure) through the server and
// the bridge in the stand-in host, then the rules they rest on: names, in-use refusal, paging.
public class StructureJobTests
{
    /// <summary>
    /// The document id is read from the context block of get_document.
    /// </summary>
    static async Task<string> Document(JobSession s) => At(await s.Call("get_document", new { }), "context.document_id");

    /// <summary>
    /// No page size or cursor is sent, so only the first page the server chooses comes back.
    /// </summary>
    static Task<JsonElement> Section(JobSession s, string doc, string section) => s.Call("get_structure", new { document_id = doc, section });

    // name -> record of a section's first page
    static async Task<Dictionary<string, JsonElement>> Records(JobSession s, string doc, string section) =>
        (await Section(s, doc, section)).GetProperty("data").GetProperty("items").EnumerateArray().ToDictionary(i => At(i, "name"));

    /// <summary>
    /// A name missing from the first page throws KeyNotFoundException, which fails the test.
    /// </summary>
    static async Task<JsonElement> Read(JobSession s, string doc, string section, string name) => (await Records(s, doc, section))[name];

    /// <summary>
    /// A record's handle sits under ref.handle.
    /// </summary>
    static async Task<string> Handle(JobSession s, string doc, string section, string name) => At(await Read(s, doc, section, name), "ref.handle");

    /// <summary>
    /// Only the first entry of changes is read, so a multi-operation write yields the handle of its
    /// first change.
    /// </summary>
    static string Made(JsonElement r) => At(r, "data.changes.0.ref.handle");

    /// <summary>
    /// The reply is returned without checking success, so tests can assert refusal codes with
    /// Outcome. The items array goes under the named field, such as entities or operations.
    /// </summary>
    static async Task<JsonElement> Write(JobSession s, string doc, string tool, string field, params object[] items)
    {
        var revision = At(await s.Call("get_document", new { }), "context.write_revision");
        // The revision comes from write_revision, not revision, and the operation_id is a
        // hyphenated GUID.
        var arguments = new Dictionary<string, object> { ["document_id"] = doc, ["expected_revision"] = revision, ["operation_id"] = Guid.NewGuid().ToString("D"), [field] = items };
        return await s.Call(tool, arguments);
    }

    /// <summary>
    /// Each call is one modify_structure request carrying the given operations in order.
    /// </summary>
    static Task<JsonElement> Structure(JobSession s, string doc, params object[] operations) => Write(s, doc, "modify_structure", "operations", operations);

    [Fact]
    public async Task Get_structure_lists_what_a_new_drawing_holds()
    {
        await using var s = await JobSession.StartAsync();
        var doc = await Document(s);
        // One default record per section that a new drawing is expected to hold.
        var expected = new (string section, string name)[] { ("layers", "0"), ("linetypes", "Continuous"), ("text_styles", "Standard"), ("dimension_styles", "Standard"),
            ("table_styles", "Standard"), ("mleader_styles", "Standard"), ("blocks", "*Model_Space"), ("layouts", "Layout1") };
        foreach (var (section, name) in expected) Assert.Contains(name, (await Records(s, doc, section)).Keys);
        // Layer 0 starts as the current layer.
        Assert.Equal("true", At(await Read(s, doc, "layers", "0"), "properties.is_current"));
    }

    [Fact]
    public async Task Inspect_block_reads_a_block_made_from_objects_its_attributes_and_references()
    {
        await using var s = await JobSession.StartAsync();
        var doc = await Document(s);
        var created = await Write(s, doc, "create_entities", "entities",
            new { type = "Line", start = new[] { 0.0, 0.0 }, end = new[] { 10.0, 0.0 } }, new { type = "Circle", center = new[] { 5.0, 5.0 }, radius = 2.0 });
        // The block is built from the line and the circle just created, in that order, and the
        // first change gives the block's handle.
        var block = await Structure(s, doc, new { operation = "create_block_from_objects", name = "Pump", handles = new[] { At(created, "data.created.0.handle"), At(created, "data.created.1.handle") }, base_point = new[] { 0.0, 0.0 } });
        var pump = Made(block);
        var members = await s.Call("inspect_block", new { document_id = doc, handle = pump });
        // The block's nodes list its members in the order they were given: Line, then Circle.
        Assert.Equal(new[] { "Line", "Circle" }, members.GetProperty("data").GetProperty("nodes").EnumerateArray().Select(n => At(n, "summary.type")));

        // This definition holds one circle and one attribute definition, NO, whose default is 1
        // and whose position is (-2, -1).
        var tag = await Structure(s, doc, new { operation = "define_block", name = "Tag", base_point = new[] { 0.0, 0.0 }, entities = new[] { new { type = "Circle", center = new[] { 0.0, 0.0 }, radius = 5.0 } },
            attributes = new[] { new { tag = "NO", default_text = "1", position = new[] { -2.0, -1.0 }, height = 2.5 } } });
        var definition = Made(tag);
        // The insertion at (100, 50) overrides NO with 7.
        var inserted = await Structure(s, doc, new { operation = "insert_block", definition_handle = definition, position = new[] { 100.0, 50.0 }, layer = "0", attribute_values = new Dictionary<string, string> { ["NO"] = "7" } });
        var reference = Made(inserted);
        var read = await s.Call("inspect_block", new { document_id = doc, handle = definition });
        // Node 1 follows the circle at node 0 and still carries the default text 1, not the
        // inserted value.
        Assert.Equal(("NO", "1"), (At(read, "data.nodes.1.attribute_definition.tag"), At(read, "data.nodes.1.attribute_definition.text")));
        // The definition lists the new insertion as its first reference.
        Assert.Equal(reference, At(read, "data.definition_editing.references.0.handle"));
        var occurrence = await s.Call("inspect_block", new { document_id = doc, handle = reference });
        // The attribute position (-2, -1) moved by the insertion point (100, 50) gives (98, 49,
        // 0).
        Assert.Equal(("Tag", "7", "[98,49,0]"), (At(occurrence, "data.nodes.0.insert.definition.name"), At(occurrence, "data.nodes.0.insert.attributes.0.text"), At(occurrence, "data.nodes.0.insert.attributes.0.position")));
    }

    [Fact]
    public async Task Modify_structure_creates_and_edits_each_kind_and_reads_it_back()
    {
        await using var s = await JobSession.StartAsync();
        var doc = await Document(s);
        // The pattern is a dash of 5 followed by a gap of 2, the gap given as negative.
        await Structure(s, doc, new { operation = "create_linetype", name = "DASH5", description = "Dash", pattern = new[] { 5.0, -2.0 } });
        await Structure(s, doc, new { operation = "create_layer", name = "Walls", properties = new { color_aci = 1, linetype = "DASH5" } });
        var walls = await Read(s, doc, "layers", "Walls");
        // The colour index and the linetype handle must match the DASH5 record created above.
        Assert.Equal(("1", await Handle(s, doc, "linetypes", "DASH5")), (At(walls, "properties.color.index"), At(walls, "properties.linetype.handle")));
        // Only lineweight is sent, and it reads back as 50.
        await Structure(s, doc, new { operation = "set_layer_properties", handle = At(walls, "ref.handle"), properties = new { lineweight_hundredth_mm = 50 } });
        Assert.Equal("50", At(await Read(s, doc, "layers", "Walls"), "properties.lineweight"));

        var standard = await Handle(s, doc, "text_styles", "Standard");
        var notes = Made(await Structure(s, doc, new { operation = "create_text_style", name = "Notes", base_style_handle = standard, properties = new { height = 3.5 } }));
        // The expected name and the expected current handle make the change conditional on the
        // record still being named Notes and Standard still being current.
        await Structure(s, doc, new { operation = "set_current_text_style", handle = notes, expected_name = "Notes", expected_current_handle = standard });
        await Structure(s, doc, new { operation = "rename_text_style", handle = notes, expected_name = "Notes", name = "Labels" });
        var labels = await Read(s, doc, "text_styles", "Labels");
        // After the rename the same handle appears under Labels, still with height 3.5 and still
        // current.
        Assert.Equal((notes, "3.5", "true"), (At(labels, "ref.handle"), At(labels, "properties.height"), At(labels, "properties.is_current")));

        var dimension = await Handle(s, doc, "dimension_styles", "Standard");
        var mech = Made(await Structure(s, doc, new { operation = "create_dimension_style", name = "Mech", base_style_handle = dimension, properties = new { text_height = 3.5 } }));
        await Structure(s, doc, new { operation = "set_dimension_style_properties", handle = mech, expected_name = "Mech", properties = new { dimension_scale = 2.0 } });
        var read = await Read(s, doc, "dimension_styles", "Mech");
        // The dimension scale sent as 2.0 reads back as "2".
        Assert.Equal(("3.5", "2"), (At(read, "properties.text_height"), At(read, "properties.dimension_scale")));

        var table = await Read(s, doc, "table_styles", "Standard");
        // Creating a table style needs the base style's table_style_token from its editing
        // properties as well as its handle.
        await Structure(s, doc, new { operation = "create_table_style", name = "Parts", base_style_handle = At(table, "ref.handle"),
            base_style_token = At(table, "properties.properties.editing.table_style_token"), properties = new { horizontal_margin = 1.5 } });
        var parts = await Read(s, doc, "table_styles", "Parts");
        // The token for the edit is read from the Parts record just written, not reused from
        // Standard.
        await Structure(s, doc, new { operation = "set_table_style_properties", handle = At(parts, "ref.handle"), expected_name = "Parts",
            table_style_token = At(parts, "properties.properties.editing.table_style_token"), properties = new { vertical_margin = 1.0 } });
        parts = await Read(s, doc, "table_styles", "Parts");
        // The margin set at creation survives the later edit of the other margin.
        Assert.Equal(("1.5", "1"), (At(parts, "properties.properties.horizontal_margin"), At(parts, "properties.properties.vertical_margin")));

        var leader = await Read(s, doc, "mleader_styles", "Standard");
        await Structure(s, doc, new { operation = "create_mleader_style", name = "Callout", base_style_handle = At(leader, "ref.handle"),
            base_style_token = At(leader, "properties.editing.style_token"), properties = new { text_height = 3.0 } });
        var callout = await Read(s, doc, "mleader_styles", "Callout");
        await Structure(s, doc, new { operation = "rename_mleader_style", handle = At(callout, "ref.handle"), expected_name = "Callout", name = "Tag", style_token = At(callout, "properties.lifecycle.style_token") });
        // The text height 3.0 set at creation is still there under the new name, read as "3".
        Assert.Equal("3", At(await Read(s, doc, "mleader_styles", "Tag"), "properties.settings.text_height"));

        var sheet = Made(await Structure(s, doc, new { operation = "create_layout", name = "Sheet A", base_layout_handle = await Handle(s, doc, "layouts", "Layout1") }));
        await Structure(s, doc, new { operation = "rename_layout", handle = sheet, expected_name = "Sheet A", name = "Sheet B" });
        // Renaming keeps the layout's handle.
        Assert.Equal(sheet, await Handle(s, doc, "layouts", "Sheet B"));
    }

    [Fact]
    public async Task Names_must_be_ordinary_and_new_ignoring_case()
    {
        await using var s = await JobSession.StartAsync();
        var doc = await Document(s);
        Assert.Equal("ok", Outcome(await Structure(s, doc, new { operation = "create_layer", name = "Walls" })));
        // WALLS collides with Walls, so name clashes ignore case.
        Assert.Equal("LAYER_EXISTS", Outcome(await Structure(s, doc, new { operation = "create_layer", name = "WALLS" })));
        // A name containing | is rejected as an invalid argument.
        Assert.Equal("INVALID_ARGUMENT", Outcome(await Structure(s, doc, new { operation = "create_layer", name = "Bad|Name" })));
        // Creating a linetype named Continuous, which a new drawing already has, is answered with
        // INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", Outcome(await Structure(s, doc, new { operation = "create_linetype", name = "Continuous", description = "", pattern = new[] { 1.0, -1.0 } })));
        // The lowercase standard clashes with Standard and gets STYLE_EXISTS.
        Assert.Equal("STYLE_EXISTS", Outcome(await Structure(s, doc, new { operation = "create_text_style", name = "standard", base_style_handle = await Handle(s, doc, "text_styles", "Standard"), properties = new { height = 2.0 } })));
        var layout = await Handle(s, doc, "layouts", "Layout1");
        // A layout cannot be renamed to Model.
        Assert.Equal("INVALID_ARGUMENT", Outcome(await Structure(s, doc, new { operation = "rename_layout", handle = layout, expected_name = "Layout1", name = "Model" })));
        // Only the first create succeeded, so layer 0 and Walls are all that exist, in that order.
        Assert.Equal(new[] { "0", "Walls" }, (await Records(s, doc, "layers")).Keys);
    }

    [Fact]
    public async Task Records_in_use_or_current_are_refused_and_unused_ones_deleted()
    {
        await using var s = await JobSession.StartAsync();
        var doc = await Document(s);
        var walls = Made(await Structure(s, doc, new { operation = "create_layer", name = "Walls" }));
        var spare = Made(await Structure(s, doc, new { operation = "create_layer", name = "Spare" }));
        // A line on Walls puts that layer in use.
        await Write(s, doc, "create_entities", "entities", new { type = "Line", layer = "Walls", start = new[] { 0.0, 0.0 }, end = new[] { 10.0, 0.0 } });
        // Walls is refused as in use, while the unused Spare is deleted.
        Assert.Equal("STRUCTURE_IN_USE", Outcome(await Structure(s, doc, new { operation = "delete_layer", handle = walls, expected_name = "Walls" })));
        Assert.Equal("ok", Outcome(await Structure(s, doc, new { operation = "delete_layer", handle = spare, expected_name = "Spare" })));
        // Spare is gone and Walls remains.
        Assert.Equal(new[] { "0", "Walls" }, (await Records(s, doc, "layers")).Keys);
        var standard = await Handle(s, doc, "text_styles", "Standard");
        // The default text style cannot be deleted even though nothing here uses it.
        Assert.Equal("STRUCTURE_PROTECTED", Outcome(await Structure(s, doc, new { operation = "delete_text_style", handle = standard, expected_name = "Standard" })));
        // Layer 0, passed as the expected current handle, guards the switch of the current layer
        // to Walls.
        Assert.Equal("ok", Outcome(await Structure(s, doc, new { operation = "set_current_layer", handle = walls, expected_current_handle = await Handle(s, doc, "layers", "0") })));
        Assert.Equal("true", At(await Read(s, doc, "layers", "Walls"), "properties.is_current"));
        var sheet = Made(await Structure(s, doc, new { operation = "create_layout", name = "Spare sheet", base_layout_handle = await Handle(s, doc, "layouts", "Layout1") }));
        // A newly copied layout that nothing uses can be deleted.
        Assert.Equal("ok", Outcome(await Structure(s, doc, new { operation = "delete_layout", handle = sheet, expected_name = "Spare sheet" })));
        Assert.DoesNotContain("Spare sheet", (await Records(s, doc, "layouts")).Keys);
    }

    [Fact]
    public async Task Get_structure_pages_by_cursor_and_reads_single_records()
    {
        await using var s = await JobSession.StartAsync();
        var doc = await Document(s);
        foreach (var name in new[] { "A", "B", "C" }) await Structure(s, doc, new { operation = "create_layer", name });
        var first = await s.Call("get_structure", new { document_id = doc, section = "layers", page_size = 2 });
        // Three new layers plus layer 0 give a total of 4. A page of 2 leaves the list incomplete.
        Assert.Equal(("4", "2", "false"), (At(first, "data.total_count"), At(first, "data.returned_count"), At(first, "data.complete")));
        // The follow-up request sends only the cursor, with no page size.
        var rest = await s.Call("get_structure", new { document_id = doc, section = "layers", cursor = At(first, "data.next_cursor") });
        // The second page holds B and C, so the first page held 0 and A.
        Assert.Equal(new[] { "B", "C" }, rest.GetProperty("data").GetProperty("items").EnumerateArray().Select(i => At(i, "name")));
        // The last page reports complete, with a null next_cursor read back as the text "null".
        Assert.Equal(("true", "null"), (At(rest, "data.complete"), At(rest, "data.next_cursor")));
        Assert.Equal("INVALID_CURSOR", Outcome(await s.Call("get_structure", new { document_id = doc, section = "layers", cursor = "bogus" })));
        // Item 1 of the first page is layer A.
        var a = At(first, "data.items.1.ref.handle");
        // Given record_handle, the request returns just that record.
        Assert.Equal("A", At(await s.Call("get_structure", new { document_id = doc, section = "layers", record_handle = a }), "data.items.0.name"));
        // A page_size cannot be combined with record_handle.
        Assert.Equal("INVALID_ARGUMENT", Outcome(await s.Call("get_structure", new { document_id = doc, section = "layers", record_handle = a, page_size = 2 })));
        // A layer handle asked for under text_styles is reported as out of scope.
        Assert.Equal("OUT_OF_SCOPE", Outcome(await s.Call("get_structure", new { document_id = doc, section = "text_styles", record_handle = a })));
    }
}

/*
 * Runs tool calls through a JobSession to check edits on object kinds that exist only after a
 * drawing has been rewritten on disk and reopened. Each tool call reads a fresh context first, so
 * its document id and expected revision match the current state. Data turns any failed response
 * into a test failure. Reopen is the central step: it saves the drawing, walks the saved JSON tree
 * handing each typed object to a rewrite supplied by the test, writes the result under a new name
 * and has the host open it. The tests then keep addressing objects by handles obtained before the
 * save.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static NanoCAD.Tests.DrawingCalls;

namespace NanoCAD.Tests;

// Objects no tool makes (a legacy 2D polyline, a dynamic block) edited on a drawing opened from a
// file: the test saves a drawing, rewrites the saved objects in the stand-in's file format into
// those kinds, and has the host open it.
public class OpenedDrawingJobTests
{
    /// <summary>
    /// Returns the "data" element when "success" is true, and otherwise fails the test with the
    /// whole raw response, so callers never handle an error payload.
    /// </summary>
    static JsonElement Data(JsonElement r) => r.GetProperty("success").GetBoolean() ? r.GetProperty("data") : throw new Xunit.Sdk.XunitException(r.GetRawText());

    /// <summary>
    /// Wraps one operation in the "operations" array, passing the context's write_revision as the
    /// expected revision and a new GUID as the operation id, so each call is a distinct operation;
    /// a refused write fails the test through Data.
    /// </summary>
    static async Task<JsonElement> Write(JobSession s, string tool, object operation)
    {
        var context = await Context(s);
        return Data(await s.Call(tool, new Dictionary<string, object> { ["document_id"] = At(context, "document_id"), ["expected_revision"] = At(context, "write_revision"),
            ["operation_id"] = Guid.NewGuid().ToString("D"), ["operations"] = new[] { operation } }));
    }

    /// <summary>
    /// Inspects a single handle with the geometry and editing sections and returns the first item's
    /// entity geometry; the editing token that later writes must echo is read from this result.
    /// </summary>
    static async Task<JsonElement> Geometry(JobSession s, string handle) =>
        Data(await s.Call("inspect_objects", new { document_id = At(await Context(s), "document_id"), handles = new[] { handle }, sections = new[] { "geometry", "editing" } })).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");

    // Saves the drawing, lets change rewrite each saved object (a JSON object with "$t" and "v.f"), and opens the result.
    static async Task Reopen(JobSession s, Action<JsonObject> change)
    {
        var context = await Context(s); var path = Path.Combine(s.Data, "saved.dwg");
        Data(await s.Call("manage_document", new { document_id = At(context, "document_id"), expected_revision = At(context, "revision"), operation_id = Guid.NewGuid().ToString("D"), action = "save", path }));
        // The saved file is parsed as JSON, and the null-forgiving operator relies on the save
        // having written a non-empty document.
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        void Walk(JsonNode? node)
        {
            // An object qualifies only when "$t" is a scalar value and "v.f" is an object; change
            // runs before the children are visited, so any fields it adds are walked too, and the
            // children are snapshotted with ToList before recursion.
            if (node is JsonObject o) { if (o["$t"] is JsonValue && o["v"] is JsonObject v && v["f"] is JsonObject) change(o); foreach (var child in o.Select(p => p.Value).ToList()) Walk(child); }
            else if (node is JsonArray a) foreach (var child in a.ToList()) Walk(child);
        }
        Walk(root);
        // The root's "path" field is set to the new file name before writing, so the file's
        // recorded path agrees with where it now lives.
        var opened = Path.Combine(s.Data, "opened.dwg"); root["path"] = opened; File.WriteAllText(opened, root.ToJsonString());
        s.Host("open " + opened);
    }

    /// <summary>
    /// Every value becomes a JSON string, which is the form the saved file uses for scalars such as
    /// "0" or "False"; a repeated name keeps its last value.
    /// </summary>
    static JsonObject Scalars(params (string Name, string Value)[] fields) { var f = new JsonObject(); foreach (var (name, value) in fields) f[name] = value; return f; }

    /// <summary>
    /// Creates a three-vertex 3D polyline, turns it into a legacy 2D polyline on disk, then closes
    /// it, moves one vertex, inserts one and removes one in a single set_legacy_polyline operation.
    /// </summary>
    [Fact]
    public async Task A_legacy_polyline_is_closed_and_its_vertices_edited()
    {
        await using var s = await JobSession.StartAsync();
        var context = await Context(s);
        var created = Data(await s.Call("create_entities", new { document_id = At(context, "document_id"), expected_revision = At(context, "write_revision"), operation_id = Guid.NewGuid().ToString("D"),
            entities = new[] { new { type = "Polyline3d", vertices = new[] { new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 0 }, new[] { 10.0, 10, 0 } } } } }));
        // This handle is used again after the reopen, so the rewrite must leave handles as they
        // were and change only types and fields.
        var handle = At(created, "created.0.handle");
        // the 3D polyline becomes a plain 2D one in the XY plane, its vertices plain 2D vertices
        await Reopen(s, o =>
        {
            // Type names are matched by prefix up to the comma, so the assembly part of "$t" does
            // not affect the match.
            var f = o["v"]!["f"]!.AsObject(); var type = (string)o["$t"]!;
            if (type.StartsWith("Teigha.DatabaseServices.Polyline3d,"))
            {
                // The 3D PolyType field is dropped and every 2D field starts at zero, giving a
                // simple polyline at elevation 0 with no width or thickness.
                o["$t"] = "Teigha.DatabaseServices.Polyline2d, hostdbmgd"; f.Remove("Polyline3d.<PolyType>k__BackingField");
                foreach (var (name, value) in new[] { ("PolyType", "0"), ("Elevation", "0"), ("Thickness", "0"), ("DefaultStartWidth", "0"), ("DefaultEndWidth", "0") }) f["Polyline2d.<" + name + ">k__BackingField"] = value;
                // A normal of (0,0,1) puts the 2D polyline in the XY plane, which matches the
                // original vertices, all at Z 0.
                f["Polyline2d.<Normal>k__BackingField"] = new JsonObject { ["f"] = Scalars(("Vector3d.<X>k__BackingField", "0"), ("Vector3d.<Y>k__BackingField", "0"), ("Vector3d.<Z>k__BackingField", "1")) };
            }
            else if (type.StartsWith("Teigha.DatabaseServices.PolylineVertex3d,"))
            {
                // The position is cloned before its field is removed, so it can be stored
                // unchanged under the Vertex2d field name.
                o["$t"] = "Teigha.DatabaseServices.Vertex2d, hostdbmgd"; var position = f["PolylineVertex3d.<Position>k__BackingField"]!.DeepClone();
                f.Remove("PolylineVertex3d.<Position>k__BackingField"); f.Remove("PolylineVertex3d.<VertexType>k__BackingField"); f["Vertex2d.<Position>k__BackingField"] = position;
                // Each vertex gets zero bulge and widths, no tangent and vertex type 0, so its
                // position is the only data carried over.
                foreach (var (name, value) in new[] { ("Bulge", "0"), ("StartWidth", "0"), ("EndWidth", "0"), ("Tangent", "0"), ("TangentUsed", "False"), ("VertexType", "0") }) f["Vertex2d.<" + name + ">k__BackingField"] = value;
            }
        });
        var g = await Geometry(s, handle);
        // The kind confirms that the rewritten object was read as a legacy 2D polyline before any
        // edit is attempted.
        Assert.Equal("legacy_native_polyline2d", At(g, "kind"));
        var vertices = g.GetProperty("vertices").EnumerateArray().Select(v => At(v, "handle")).ToArray();
        // Worked result: (10,0) moves to (20,0) with bulge 0.5, (5,-5) is inserted after (0,0),
        // and (10,10) is removed, leaving (0,0), (5,-5), (20,0); the polyline token from the
        // inspection just before is echoed back.
        await Write(s, "modify_entities", new { operation = "set_legacy_polyline", handles = new[] { handle }, polyline_token = At(g, "editing.token"), closed = true,
            vertices = new[] { new { vertex_handle = vertices[1], position = new[] { 20.0, 0 }, bulge = 0.5 } },
            inserts = new[] { new { after_vertex_handle = vertices[0], position = new[] { 5.0, -5 }, bulge = 0.0, start_width = 0.0, end_width = 0.0 } }, remove_vertices = new[] { vertices[2] } });
        g = await Geometry(s, handle);
        Assert.Equal("true", At(g, "closed"));
        Assert.Equal(new[] { "[0,0,0]", "[5,-5,0]", "[20,0,0]" }, g.GetProperty("vertices").EnumerateArray().Select(v => At(v, "storedPoint")).ToArray());
        // The moved vertex is now third in the list, so its bulge of 0.5 is read at index 2.
        Assert.Equal("0.5", At(g, "vertices.2.bulge"));
    }

    /// <summary>
    /// Adds two dynamic parameters to the block definition DYN on disk, sets each of them on the
    /// inserted reference, and checks that a value outside the visibility's allowed list is
    /// refused.
    /// </summary>
    [Fact]
    public async Task A_dynamic_block_property_takes_a_value_and_refuses_one_not_allowed()
    {
        await using var s = await JobSession.StartAsync();
        // The first change in the define_block response carries the new definition's handle, which
        // insert_block needs; the first change of the insert carries the reference handle.
        var define = await Write(s, "modify_structure", new { operation = "define_block", name = "DYN", base_point = new[] { 0.0, 0 }, entities = new[] { new { type = "Line", start = new[] { 0.0, 0 }, end = new[] { 10.0, 0 } } } });
        var insert = await Write(s, "modify_structure", new { operation = "insert_block", definition_handle = At(define, "changes.0.ref.handle"), position = new[] { 100.0, 50 }, layer = "0" });
        var handle = At(insert, "changes.0.ref.handle");
        // the definition gets two parameters: a distance (default 10) and a visibility of "Short" or "Long"
        JsonObject Value(object v) => v is string text ? new JsonObject { ["$t"] = "System.String", ["v"] = text } : new JsonObject { ["$t"] = "System.Double", ["v"] = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) };
        // Each allowed list, parameter and parameter list takes the next number from this counter
        // as its "$id", so no two written objects share one.
        var id = 900000;
        JsonObject Parameter(string name, object value, object[] allowed, int units)
        {
            var f = Scalars(("DynamicBlockReferenceProperty.<PropertyName>k__BackingField", name), ("DynamicBlockReferenceProperty.<ReadOnly>k__BackingField", "False"), ("DynamicBlockReferenceProperty.<Show>k__BackingField", "True"),
                ("DynamicBlockReferenceProperty.<Description>k__BackingField", ""), ("DynamicBlockReferenceProperty.<UnitsType>k__BackingField", units.ToString()), ("DynamicBlockReferenceProperty.<PropertyTypeCode>k__BackingField", "1"),
                ("DynamicBlockReferenceProperty.<VisibleInCurrentVisibilityState>k__BackingField", "True"));
            f["DynamicBlockReferenceProperty.value"] = Value(value);
            // The allowed list takes its id before the parameter itself, so for the first
            // parameter these are 900001 and 900002; Distance1's empty list still accepts 25
            // below.
            f["DynamicBlockReferenceProperty.allowed"] = new JsonObject { ["items"] = new JsonArray(allowed.Select(a => (JsonNode)Value(a)).ToArray()), ["$id"] = ++id };
            return new JsonObject { ["f"] = f, ["$id"] = ++id };
        }
        await Reopen(s, o =>
        {
            var f = o["v"]!["f"]!.AsObject();
            // Only the block table record named DYN gets the list; both parameters are built
            // first, so the list's own id is 900005, after the parameters have taken 900001 to
            // 900004.
            if (((string)o["$t"]!).StartsWith("Teigha.DatabaseServices.BlockTableRecord,") && (string?)f["SymbolTableRecord.name"] == "DYN")
                f["BlockTableRecord.dynamicProperties"] = new JsonObject { ["items"] = new JsonArray(Parameter("Distance1", 10.0, [], 2), Parameter("Visibility", "Short", ["Short", "Long"], 0)), ["$id"] = ++id };
        });
        // The properties are read fresh on every call, so each Set echoes the properties token as
        // it stands after any earlier change.
        async Task<JsonElement> Properties() => (await Geometry(s, handle)).GetProperty("dynamic_properties");
        // Calls the tool directly rather than through Write, so a refused request returns its
        // error instead of failing the test; the property is named by both its index and its name.
        async Task<JsonElement> Set(int index, string name, object value)
        {
            var context = await Context(s);
            return await s.Call("modify_entities", new Dictionary<string, object> { ["document_id"] = At(context, "document_id"), ["expected_revision"] = At(context, "write_revision"), ["operation_id"] = Guid.NewGuid().ToString("D"),
                ["operations"] = new[] { new { operation = "set_dynamic_block_property", handles = new[] { handle }, expected_properties_token = At(await Properties(), "properties_token"), property_index = index, property_name = name, value } } });
        }
        Data(await Set(0, "Distance1", new { type = "double", value = 25.0 }));
        Data(await Set(1, "Visibility", new { type = "string", value = "Long" }));
        // "Medium" is not in the allowed list, so the request is refused with INVALID_ARGUMENT and
        // the earlier "Long" remains in place.
        Assert.Equal("INVALID_ARGUMENT", At(await Set(1, "Visibility", new { type = "string", value = "Medium" }), "error.code"));
        var properties = (await Properties()).GetProperty("properties");
        // Values come back as text, so the double 25.0 is reported as "25".
        Assert.Equal(("25", "Long"), (At(properties, "0.value.value"), At(properties, "1.value.value")));
    }
}

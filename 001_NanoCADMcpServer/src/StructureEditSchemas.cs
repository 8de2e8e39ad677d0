/*
 * Builds the input schemas for creating and editing dimension styles, editing, refreshing and
 * deleting drawing views, and importing or redefining blocks from DWG files. These operations
 * carry their own target fields (a style handle, a layout/view triple or a file path) instead of
 * the SchemaParts.Edit handles array, and every object is closed with additionalProperties false.
 * The dimension style and drawing view schemas are serialized to JsonElement on return. The DWG
 * schemas are yielded lazily as JsonNodes, so each enumeration builds new nodes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static NanoCAD.McpServer.SchemaParts;

namespace NanoCAD.McpServer;

/// <summary>
/// create_dimension_style and set_dimension_style_properties, mirroring
/// DimensionStyleWriteValidation.ParseCreate/ParseSet.
/// </summary>
internal static class DimensionStyleWriteSchema
{
    static JsonObject Changes()
    {
        // A lambda, so each scalar property gets its own node with the range [1e-9, 1e6].
        var positive = () => Number(1e-9, 1_000_000);
        var properties = new JsonObject { ["dimension_scale"] = positive(), ["text_height"] = positive(), ["arrow_size"] = positive() };
        // The properties object receives the default-variable fields before it is wrapped by
        // Object, so those fields fall under the same additionalProperties false rule.
        DimensionStyleDefaultsSchema364.Add(properties);
        var schema = Object(properties);
        // No property is required, but an empty properties object is rejected.
        schema["minProperties"] = 1;
        // This runs on the finished object, after its properties and minProperties are in place.
        DimensionStyleDefaultsSchema364.Deviations(schema);
        return schema;
    }

    internal static JsonElement Create()
    {
        // properties is optional here, so an omitted block keeps every base value. If the block is
        // present, it still needs at least one entry because of Changes.
        var schema = Object(new JsonObject
        {
            ["operation"] = Const("create_dimension_style"), ["name"] = Text(255),
            ["base_style_handle"] = Handle(), ["properties"] = Changes()
        }, "operation", "name", "base_style_handle");
        schema["description"] = "Derive a new ordinary dimension style from an existing native style (base_style_handle from get_structure dimension_styles). The name must be ordinary, unqualified and without a dimension-family suffix. Absent properties inherit from the base.";
        return JsonSerializer.SerializeToElement(schema);
    }

    internal static JsonElement SetProperties()
    {
        // Unlike Create, properties is required, so a set operation always carries at least one
        // change.
        var schema = Object(new JsonObject
        {
            ["operation"] = Const("set_dimension_style_properties"), ["handle"] = Handle(),
            ["expected_name"] = Text(255), ["properties"] = Changes()
        }, "operation", "handle", "expected_name", "properties");
        schema["description"] = "Edit an existing ordinary dimension style by handle and exact current name from get_structure dimension_styles. Supply at least one property; read the style and dependent dimensions after commit.";
        return JsonSerializer.SerializeToElement(schema);
    }
}

/// <summary>
/// set_drawing_view_properties, refresh_drawing_views and delete_drawing_views, mirroring
/// DrawingViewEditValidation.Parse.
/// </summary>
internal static class DrawingViewEditSchema
{
    /// <summary>
    /// Every call returns new nodes, so Properties, Refresh and Delete can each embed their own
    /// copy.
    /// </summary>
    static JsonObject Target() => Object(new JsonObject
    {
        ["layout_handle"] = Handle(), ["handle"] = Handle(), ["expected_name"] = Text(4096)
    }, "layout_handle", "handle", "expected_name");

    internal static JsonElement Properties()
    {
        // The properties node is taken from a new Target object and then extended with the
        // operation, origin, scale and display flags.
        var properties = Target()["properties"]!.AsObject();
        properties["operation"] = Const("set_drawing_view_properties");
        properties["origin"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = new JsonObject { ["type"] = "number" }, ["description"] = "WCS [x,y] in millimeters; the view plane axes and Z stay unchanged." };
        properties["model_scale"] = new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0, ["description"] = "Positive native model-scale denominator." };
        foreach (var flag in new[] { "show_hidden_lines", "show_hatches", "show_tangent_edges", "preview_mode" }) properties[flag] = Bool();
        // The node still has the Target object as its parent and cannot be attached to a second
        // parent, so it is deep-cloned first.
        var schema = Object(properties.DeepClone().AsObject(), "operation", "layout_handle", "handle", "expected_name");
        // Four properties are required (operation, layout_handle, handle, expected_name), so
        // minProperties 5 demands at least one change.
        schema["minProperties"] = 5;
        schema["description"] = "Edit placement, scale or display of one existing native drawing view, selected by layout_handle, handle and exact current name from get_drawing_views. Supply at least one change; combine the changes of one view in one operation.";
        return JsonSerializer.SerializeToElement(schema);
    }

    internal static JsonElement Refresh()
    {
        // targets is a nonempty array, and identical target objects are rejected as duplicates.
        var schema = Object(new JsonObject { ["operation"] = Const("refresh_drawing_views"), ["targets"] = Unique(Target()) }, "operation", "targets");
        schema["description"] = "Refresh an explicit nonempty set of current native drawing views, each selected once. Sole operation.";
        return JsonSerializer.SerializeToElement(schema);
    }

    internal static JsonElement Delete()
    {
        // section_targets is optional and may be empty, and each entry needs both a section_id and
        // a section_token.
        var section = Object(new JsonObject { ["section_id"] = Id(), ["section_token"] = Token() }, "section_id", "section_token");
        var schema = Object(new JsonObject
        {
            ["operation"] = Const("delete_drawing_views"), ["targets"] = Unique(Target()),
            ["section_targets"] = Array(section, 0)
        }, "operation", "targets");
        schema["description"] = "Delete an explicit native view leaf/subtree, each view selected once. Optional section_targets retires exact native Sections (section_id and current section_cut token); omit it to retain them. Sole operation.";
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// The array has a minimum of one item and rejects duplicate entries.
    /// </summary>
    static JsonObject Unique(JsonObject items) { var array = Array(items); array["uniqueItems"] = true; return array; }
}

/// <summary>import_block_dwg and redefine_block_from_dwg, mirroring LibraryBlockDwgValidation.Parse.</summary>
internal static class LibraryBlockDwgSchema
{
    internal static IEnumerable<JsonNode> Operations()
    {
        var import = Object(new JsonObject
        {
            ["operation"] = Const("import_block_dwg"), ["path"] = Text(240), ["name"] = Text(255), ["expected_file_sha256"] = Token()
        }, "operation", "path", "name");
        import["description"] = "Import one DWG file as a new ordinary non-anonymous local block definition. Optional expected_file_sha256 binds the exact file. Sole operation of its request.";
        // expected_file_sha256 is optional for an import, while path and name are required.
        yield return import;
        var redefine = Object(new JsonObject
        {
            ["operation"] = Const("redefine_block_from_dwg"), ["path"] = Text(240), ["definition_handle"] = Handle(),
            ["expected_definition_token"] = Token(), ["expected_file_sha256"] = Token()
        }, "operation", "path", "definition_handle", "expected_definition_token");
        // A redefinition additionally requires the current definition handle and token, and the
        // file hash stays optional.
        redefine["description"] = "Redefine an existing block definition from a DWG file, bound to its current definition token. Optional expected_file_sha256 binds the exact file. Sole operation of its request.";
        yield return redefine;
    }
}

/*
 * Builds JSON Schema objects for modify_entities items that edit native model bodies, MLeader
 * leader vertices, hatches, draw order and legacy polylines, plus two read schemas. Most classes
 * pass their fields to SchemaParts.Edit, which adds the operation const, a unique handles array
 * (maxItems 1 when single is true) and the required list, then attach cross-field rules such as
 * oneOf, if/then/else or minProperties to the returned object. Read schemas are exported from
 * contract records through ContractRecordSchema.Of. Every call builds fresh nodes, so a result can
 * be placed under a new parent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using static NanoCAD.McpServer.SchemaParts;

namespace NanoCAD.McpServer;

/// <summary>set_model_revolution, mirroring ModifyValidation.ParseModelRevolution.</summary>
internal static class ModelRevolutionSchema
{
    internal static JsonObject Operation()
    {
        // A JsonNode can belong to only one parent, so this local function builds a new angle node
        // for each field. Adding exclusiveMinimum 0 to Number(0, 360) makes the range (0, 360]: 0
        // is rejected and 360 is accepted.
        static JsonObject Angle() { var angle = Number(0, 360); angle["exclusiveMinimum"] = 0; return angle; }
        // single is true, so at most one handle is allowed, and all three angle and id fields are
        // required.
        return Edit("set_model_revolution", true,
            "Change the angle of an existing native revolution of one model body. Read the current braced last_item_id and the current angle from inspect_model_history; angles are positive degrees, at most 360. ROLLBACK_NOT_GUARANTEED.",
            ("expected_last_item_id", Id(), true), ("expected_angle_degrees", Angle(), true), ("angle_degrees", Angle(), true));
    }
}

/// <summary>add_model_placement and set_model_placement, mirroring ModifyValidation.ParseModelPlacement.</summary>
internal static class ModelPlacementSchema
{
    /// <summary>
    /// Each oneOf branch pins kind to a different const, so at most one branch can match. A move
    /// needs a 3-number displacement within ±1e6. A rotate needs a center within ±1e6 and three
    /// angles within ±360.
    /// </summary>
    static JsonObject Placement() => new()
    {
        ["oneOf"] = new JsonArray(
            Object(new JsonObject { ["kind"] = Const("move"), ["displacement"] = Point(3) }, "kind", "displacement"),
            Object(new JsonObject { ["kind"] = Const("rotate"), ["center"] = Point(3), ["angles_degrees"] = Point(3, 360) }, "kind", "center", "angles_degrees"))
    };

    /// <summary>
    /// The update form requires both placement and expected_placement. Placement() is called once
    /// for each field so that the two properties do not share a node.
    /// </summary>
    internal static JsonObject Operation(bool update) => update
        ? Edit("set_model_placement", true,
            "Edit the final native placement of one model body: expected_placement is the current placement, placement the replacement of the same kind; a rotation keeps its center. Append another placement to rotate around a new center. Read last_item_id from inspect_model_history. ROLLBACK_NOT_GUARANTEED.",
            ("expected_last_item_id", Id(), true), ("placement", Placement(), true), ("expected_placement", Placement(), true))
        : Edit("add_model_placement", true,
            "Append one native placement to one model body: move by a WCS displacement, or rotate by XYZ angles in degrees about a WCS center. No scaling, reflection or copy. Read last_item_id from inspect_model_history. ROLLBACK_NOT_GUARANTEED.",
            ("expected_last_item_id", Id(), true), ("placement", Placement(), true));
}

/// <summary>add_model_shell and set_model_shell_thickness, mirroring ModifyValidation.ParseModelShell/ParseModelShellThickness.</summary>
internal static class ModelShellSchema
{
    internal static JsonObject Operation()
    {
        // open_face_id is a single face id of 1 to 128 characters, and open_face_ids is a nonempty
        // array of such ids with duplicates rejected.
        var face = Text(128);
        var many = Array(Text(128));
        many["uniqueItems"] = true;
        var schema = Edit("add_model_shell", true,
            "Append a native shell to one model body, opening the selected faces. Read face_token and model_face_id values from inspect_solid_topology(include_native_model_faces=true); supply exactly one of open_face_id or open_face_ids. ROLLBACK_NOT_GUARANTEED.",
            ("expected_last_item_id", Id(), true), ("face_token", Token(), true), ("open_face_id", face, false), ("open_face_ids", many, false), ("thickness", Number(0.001, 1_000_000), true));
        // Edit leaves both face fields optional, so this oneOf enforces exactly one of them.
        // Supplying both satisfies both branches and fails the oneOf, and supplying neither
        // satisfies no branch.
        schema["oneOf"] = new JsonArray(new JsonObject { ["required"] = new JsonArray("open_face_id") }, new JsonObject { ["required"] = new JsonArray("open_face_ids") });
        return schema;
    }

    /// <summary>
    /// Both thickness values share the range 0.001 to 1e6. replace_driver_formulas is optional and
    /// defaults to false.
    /// </summary>
    internal static JsonObject ThicknessOperation() => Edit("set_model_shell_thickness", true,
        "Change the thickness of an existing native shell feature of one model body. The requested thickness must differ from expected_thickness. A formula-driven value changes only with replace_driver_formulas=true. ROLLBACK_NOT_GUARANTEED.",
        ("expected_last_item_id", Id(), true), ("feature_id", Id(), true), ("expected_thickness", Number(0.001, 1_000_000), true),
        ("thickness", Number(0.001, 1_000_000), true), ("replace_driver_formulas", new JsonObject { ["type"] = "boolean", ["default"] = false }, false));
}

/// <summary>add_model_fillet and add_model_chamfer, mirroring ModifyValidation.ParseModelEdgeFeature.</summary>
internal static class ModelEdgeFeatureSchema
{
    internal static JsonObject Operation(string operation)
    {
        // Only the exact name "add_model_fillet" selects the radius field; any other operation
        // string gets a distance field, and the description then says chamfer.
        var magnitude = operation == "add_model_fillet" ? "radius" : "distance";
        // B-rep edges are decimal digit strings such as "12", while native model edges are braced
        // GUIDs. Both arrays are nonempty and reject duplicates.
        var brepEdges = Array(new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9]+$" });
        brepEdges["uniqueItems"] = true;
        var nativeEdges = Array(Id());
        nativeEdges["uniqueItems"] = true;
        var schema = Edit(operation, true,
            "Append one native edge " + (magnitude == "radius" ? "fillet" : "chamfer") + " to one model body. Select current edges either as B-rep edges with topology_token, or as model_edge_ids with edge_token, from inspect_solid_topology. Read last_item_id from inspect_model_history. ROLLBACK_NOT_GUARANTEED.",
            ("expected_last_item_id", Id(), true), ("topology_token", Token(), false), ("edges", brepEdges, false),
            ("edge_token", Token(), false), ("model_edge_ids", nativeEdges, false), (magnitude, Number(0.001, 1_000_000), true));
        // The edges must come as one complete pair: either topology_token with edges, or
        // edge_token with model_edge_ids. Giving both pairs matches two branches, and mixing
        // topology_token with model_edge_ids matches neither, so both cases fail.
        schema["oneOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray("topology_token", "edges") },
            new JsonObject { ["required"] = new JsonArray("edge_token", "model_edge_ids") });
        return schema;
    }
}

/// <summary>rebuild_model, mirroring ModifyValidation.ParseModelRebuild419.</summary>
internal static class ModelRebuildSchema419
{
    /// <summary>
    /// Besides operation and handles, the only field is the required expected_last_item_id.
    /// </summary>
    internal static JsonObject Operation() => Edit("rebuild_model", true,
        "Rebuild the native history of one current part representation. Read the exact current last_item_id from inspect_model_history; the result reports unresolved and suppressed history nodes.",
        ("expected_last_item_id", Id(), true));
}

/// <summary>set_mleader_vertices, mirroring MLeaderGeometryValidation388.Parse; Read is the leader_editing observation.</summary>
internal static class MLeaderGeometrySchema388
{
    internal static JsonObject Operation()
    {
        var point = Point(3);
        // The description only documents the Z = 0 rule; the schema itself checks three numbers
        // within ±1e6.
        point["description"] = "WCS XY point; Z must be 0.";
        // Each vertex entry requires a non-negative index and a point, and accepts no other keys.
        var vertex = Object(new JsonObject { ["index"] = Integer(0), ["point_wcs"] = point }, "index", "point_wcs");
        return Edit("set_mleader_vertices", true,
            "Move vertices of one leader line of an existing native MText-content MLeader. Read geometry.leader_editing.geometry_token and the leader_line_index from inspect_objects; vertex indices are distinct. Sole operation.",
            ("expected_geometry_token", Token(), true), ("leader_line_index", Integer(0), true), ("vertices", Array(vertex), true));
    }

    /// <summary>
    /// This schema is exported from the MLeaderGeometryRead388 contract record, so it lists exactly
    /// that record's serialized fields.
    /// </summary>
    internal static JsonObject Read() => ContractRecordSchema.Of<MLeaderGeometryRead388>();
}

/// <summary>set_hatch_properties, mirroring ModifyValidation.ParseHatchProperties; Read is the hatch editing observation.</summary>
internal static class HatchPropertiesSchema
{
    internal static JsonObject Edit()
    {
        // After exclusiveMaximum is set, maximum is removed so that exclusiveMaximum is the only
        // upper bound, giving the range [0, 2π). For example, 6.28 passes but 2π itself fails.
        var angle = Number(0, Math.PI * 2);
        angle["exclusiveMaximum"] = Math.PI * 2;
        angle.Remove("maximum");
        // A local function, so that pattern_scale and pattern_space each get their own strictly
        // positive number node.
        JsonObject Positive() => new() { ["type"] = "number", ["exclusiveMinimum"] = 0 };
        // No names are passed as required, so every hatch property is optional here.
        var properties = Object(new JsonObject
        {
            ["pattern_name"] = Text(255), ["pattern_angle"] = angle, ["pattern_scale"] = Positive(), ["pattern_space"] = Positive(),
            ["origin_ocs"] = new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = new JsonObject { ["type"] = "number" } },
            ["hatch_style"] = Enum("normal", "outer", "ignore"), ["pattern_double"] = Bool()
        });
        // Requires at least one of the optional hatch properties, so an empty properties object is
        // rejected.
        properties["minProperties"] = 1;
        return SchemaParts.Edit("set_hatch_properties", true,
            "Edit pattern and island properties of one exact native Hatch. Read the fresh hatch_token from inspect_objects geometry.editing. pattern_name is an installed predefined pattern (or SOLID), not a file; pattern_angle is OCS radians.",
            ("hatch_token", Token(), true), ("properties", properties, true));
    }

    internal static JsonObject Read()
    {
        // hatch_token, scope and source_handles are always present, and source_handles may be
        // empty. The boundary_replacement and association_lifecycle blocks are optional records
        // exported from their contracts.
        var schema = Object(new JsonObject
        {
            ["hatch_token"] = Token(), ["scope"] = new JsonObject { ["type"] = "string" },
            ["source_handles"] = Array(Handle(), 0),
            ["boundary_replacement"] = ContractRecordSchema.Of<HatchBoundaryRead349>(),
            ["association_lifecycle"] = ContractRecordSchema.Of<HatchAssociationRead358>()
        }, "hatch_token", "scope", "source_handles");
        return schema;
    }
}

/// <summary>set_draw_order, mirroring DrawOrderValidation407.Parse.</summary>
internal static class DrawOrderSchema407
{
    internal static JsonObject Operation()
    {
        // single is false, so several entities can be reordered in one operation.
        var schema = Edit("set_draw_order", false,
            "Move the selected entities to the top or bottom of their space's drawing order, or above/below relative_to, an entity that is not moved. Use a batch of set_draw_order operations only; apply geometry/content changes first.",
            ("position", Enum("top", "bottom", "above", "below"), true), ("relative_to", Handle(), false));
        // position is always required. When it is above or below, relative_to must be present; for
        // top or bottom, relative_to is forbidden. For example, {position: "top", relative_to:
        // "1A"} fails.
        schema["if"] = new JsonObject { ["properties"] = new JsonObject { ["position"] = Enum("above", "below") } };
        schema["then"] = new JsonObject { ["required"] = new JsonArray("relative_to") };
        schema["else"] = new JsonObject { ["not"] = new JsonObject { ["required"] = new JsonArray("relative_to") } };
        return schema;
    }
}

/// <summary>set_legacy_polyline, mirroring ModifyValidation.ParseLegacyPolyline408.</summary>
internal static class LegacyPolylineEditingSchema408
{
    internal static JsonObject Operation()
    {
        // XY pairs and bulges use a ±1e9 range, and widths range from 0 to 1e9.
        JsonObject Xy() => new() { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Number(-1e9, 1e9) };
        var vertex = Object(new JsonObject
        {
            ["vertex_handle"] = Handle(), ["position"] = Xy(), ["bulge"] = Number(-1e9, 1e9),
            ["start_width"] = Number(0, 1e9), ["end_width"] = Number(0, 1e9)
        }, "vertex_handle");
        // vertex_handle is the only required key, so minProperties 2 forces at least one actual
        // change (position, bulge or a width) for each listed vertex.
        vertex["minProperties"] = 2;
        // An insertion must give its anchor and all four geometry values.
        var insert = Object(new JsonObject
        {
            ["after_vertex_handle"] = Handle(), ["position"] = Xy(), ["bulge"] = Number(-1e9, 1e9),
            ["start_width"] = Number(0, 1e9), ["end_width"] = Number(0, 1e9)
        }, "after_vertex_handle", "position", "bulge", "start_width", "end_width");
        var schema = Edit("set_legacy_polyline", true,
            "Sparse edit of one actual native Polyline2d root, bound to its complete current polyline_token from editing detail: closure, vertex changes by vertex handle, insertions after a vertex and removals. A removed vertex cannot also be edited or used as an insertion anchor. Supply at least one change.",
            ("polyline_token", Token(), true), ("closed", Bool(), false), ("vertices", Array(vertex, 0), false),
            ("inserts", Array(insert, 0), false), ("remove_vertices", Array(Handle(), 0), false));
        // operation, handles and polyline_token are always required, which accounts for three
        // properties. minProperties 4 therefore demands at least one of closed, vertices, inserts
        // or remove_vertices.
        schema["minProperties"] = 4;
        return schema;
    }
}

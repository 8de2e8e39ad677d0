/*
 * Builds the JSON Schema for the reply envelope of one named operation and returns it as a
 * JsonElement. A shared table of definitions is filled first: errors, context, refs, layers, the
 * geometry shape of each entity kind, display properties and created-entity records. These are
 * then patched with optional editing blocks. Next an operation-specific data schema is chosen; a
 * caller-supplied selectedData replaces the built-in switch. That data is wrapped in the common
 * envelope, which write operations and readers extend. The definitions are kept through
 * KeepReferencedDefinitions and attached as $defs before serialization.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    /// <summary>
    /// The operation string is matched exactly and case-sensitively by == and switch patterns.
    /// Names the switch does not list fall through to the generic items/complete/failed_count
    /// shape.
    /// </summary>
    private static JsonElement For(string operation, JsonObject? selectedData)
    {
        // Returns before any shared definitions are built, so selectedData and every envelope
        // extension below are ignored for this operation.
        if (operation == "get_operation_result") return OperationResultSchema432.Output();
        // Object(...) yields a node with a "properties" object, which is why fields can be added
        // afterwards by indexing ["properties"].
        var body = Object(("name", Text()), ("ref", Ref("ref")));
        body["properties"]!["description"] = Text();
        // Every Ref(...) target used below must be a key of this table, since the whole table ends
        // up under $defs. Each slot calls its factory again instead of reusing a node, because a
        // JsonNode can have only one parent and re-adding an attached node throws
        // InvalidOperationException.
        var definitions = new JsonObject();
        definitions["error"] = Object(
            ("code", Text()), ("message", Text()), ("retryable", Bool()), ("details", Nullable(AnyObject())));
        definitions["context"] = Object(
            ("bridge_instance_id", Text()), ("document_id", Text()), ("revision", Text()), ("captured_at_utc", Text()));
        definitions["ref"] = Object(("bridge_instance_id", Text()), ("document_id", Text()), ("handle", Text()));
        definitions["body_name_group"] = body;
        definitions["projected_design_source"] = ProjectedDesignSource();
        definitions["projected_feature"] = ProjectedFeature();
        // creating_feature_id and subelement_creator are nullable, so a topology marker with no
        // known creating feature still validates.
        definitions["original_marker_topology"] = Object(
            ("original_marker", Text()), ("native_subelement_id", Text()), ("native_subelement_kind", Text()),
            ("native_ref_key", Text()), ("creating_feature_id", Nullable(Text())),
            ("subelement_creator", Nullable(Ref("projected_feature"))));
        definitions["layer"] = Object(("name", Text()), ("handle", Nullable(Text())));
        definitions["summary"] = Object(
            ("ref", Ref("ref")), ("type", Text()), ("runtime_type", Text()), ("layer", Nullable(Ref("layer"))),
            ("space", Text()), ("detail_support", Text()));
        definitions["descriptor"] = Object(
            ("protocol_version", Text()), ("bridge_instance_id", Text()), ("pipe_name", Text()),
            ("process_id", Integer()), ("process_start_utc_ticks", Integer()), ("session_id", Integer()),
            ("host_version", Text()), ("bridge_version", Text()), ("created_at_utc", Text()));
        definitions["line"] = Object(("start_point", Point(3)), ("end_point", Point(3)), ("normal", Point(3)), ("thickness", Number()));
        definitions["point"] = Object(("coordinate_frame", Text()), ("position", Point(3)), ("normal", Point(3)), ("thickness", Number()), ("ecs_rotation", Number()));
        // Ray and xline have identical fields apart from the const extent. Under the oneOf in
        // entity, a value matching both would fail, so this constant is what can tell them apart.
        definitions["ray"] = Object(
            ("base_point", Point(3)), ("unit_direction", Point(3)),
            ("extent", new JsonObject { ["const"] = "half_infinite" }));
        definitions["xline"] = Object(
            ("base_point", Point(3)), ("unit_direction", Point(3)),
            ("extent", new JsonObject { ["const"] = "infinite_both_directions" }));
        definitions["circle"] = Object(("center", Point(3)), ("radius", Number()), ("normal", Point(3)), ("thickness", Number()));
        definitions["ellipse"] = Object(
            ("center", Point(3)), ("major_axis", Point(3)), ("minor_axis", Point(3)), ("major_radius", Number()),
            ("minor_radius", Number()), ("radius_ratio", Number()), ("normal", Point(3)), ("start_point", Point(3)),
            ("end_point", Point(3)), ("start_parameter", Number()), ("end_parameter", Number()), ("closed", Bool()));
        definitions["spline"] = SplineGeometry();
        definitions["polyline3d"] = Object(
            ("kind", new JsonObject { ["const"] = "polyline3d" }), ("polyline_type", Text()), ("closed", Bool()),
            ("planar", Bool()), ("vertex_count", Integer()), ("vertices", Array(Point(3))));
        definitions["region"] = RegionWithOptionalBooleanGeometry();
        definitions["helix"] = Object(
            ("axis_origin", Point(3)), ("axis_direction", Point(3)), ("start_point", Point(3)),
            ("base_radius", Number()), ("top_radius", Number()), ("height", Number()), ("turns", Number()),
            ("right_handed", Bool()));
        // The const scope string documents in the schema itself that only the insertion is read,
        // not the block definition contents.
        definitions["block_reference"] = Object(
            ("inspection_scope", new JsonObject
            {
                ["const"] = "reference_only",
                ["description"] = "Stored placement, owner/definition identities and common display properties of the selected top-level native insertion in Model or Paper. Definition members, attributes and evaluated dynamic geometry are not inspected."
            }),
            ("owner_ref", Ref("ref")), ("definition_ref", Ref("ref")), ("position", Point(3)), ("rotation", Number()),
            ("scale_factors", Point(3)), ("normal", Point(3)), ("is_dynamic", Bool()));
        definitions["wipeout"] = Object(
            ("geometry_token", Nullable(Text())), ("boundary_world", Nullable(Array(Point(3)))),
            ("normal", Nullable(Point(3))), ("native_mask", Bool()), ("frame_display_scope", Text()),
            ("editing_unavailable_reason", Nullable(Text())));
        // The same Ref("ref") target is handed to the block-array and external-reference builders
        // so their nested identities point at the shared ref definition.
        definitions["block_array"] = NativeBlockArraySchema384.Read(Ref("ref"));
        definitions["external_reference"] = ExternalReferenceSchema385.Read(Ref("ref"));
        definitions["arc"] = Object(
            ("center", Point(3)), ("radius", Number()), ("normal", Point(3)), ("start_point", Point(3)),
            ("end_point", Point(3)), ("start_angle", Number()), ("end_angle", Number()),
            ("total_angle", Number()), ("thickness", Number()));
        definitions["polyline"] = Object(
            ("closed", Bool()), ("elevation", Number()), ("normal", Point(3)), ("thickness", Number()),
            ("constant_width", Number()), ("vertex_count", Integer()),
            ("vertices", Array(Object(
                ("point", Point(3)), ("xy", Point(2)), ("bulge", Number()),
                ("start_width", Number()), ("end_width", Number())))));
        definitions["polyline2d"] = Object(
            ("representation", new JsonObject { ["const"] = "legacy_native_polyline2d" }), ("polyline_type", Text()),
            ("closed", Bool()), ("elevation", Number()), ("normal", Point(3)), ("thickness", Number()),
            ("constant_width", Number()), ("vertex_count", Integer()),
            ("vertices", Array(Object(
                ("handle", Text()), ("point_wcs", Point(3)), ("stored_position_ocs", Point(3)), ("vertex_type", Text()),
                ("bulge", Number()), ("start_width", Number()), ("end_width", Number())))),
            ("vertex_semantics", Text()), ("editing_scope", Text()));
        definitions["text_formatting"] = TextFormatSchema442.ExtendRead(Object(
            ("text_style_ref", Ref("ref")), ("oblique", Number()), ("thickness", Number()),
            ("mirrored_in_x", Bool()), ("mirrored_in_y", Bool())));
        definitions["text"] = Object(
            ("text", Text()), ("position", Point(3)), ("alignment_point", Point(3)), ("height", Number()),
            ("width_factor", Number()), ("rotation", Number()), ("normal", Point(3)), ("horizontal_mode", Text()),
            ("vertical_mode", Text()), ("text_style", Text()), ("formatting", Ref("text_formatting")));
        definitions["mtext_formatting"] = MTextFormattingOutput();
        definitions["mtext"] = Object(
            ("contents", Text()), ("plain_text", Nullable(Text())), ("location", Point(3)), ("normal", Point(3)),
            ("direction", Point(3)), ("text_height", Number()), ("width", Number()), ("attachment", Text()),
            ("text_style", Text()), ("formatting", Ref("mtext_formatting")));
        definitions["tolerance"] = ExtendedAnnotationSchema356.Read();
        definitions["dimension"] = DimensionGeometry();
        // body_state separates an empty solid from one with a body. volume, centroid and bounds
        // are nullable, which lets the empty case carry no measurements.
        definitions["solid3d"] = Object(
            ("solid_kind", new JsonObject { ["const"] = "Solid3d" }),
            ("body_state", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("empty", "body") }),
            ("volume", Nullable(Number())), ("centroid", Nullable(Point(3))),
            ("bounds", Nullable(Object(("min", Point(3)), ("max", Point(3))))),
            ("volume_unit", new JsonObject { ["const"] = "drawing_units_cubed" }),
            ("record_history", Bool()), ("show_history", Bool()),
            ("history_scope", new JsonObject { ["const"] = "native_flags_only_feature_graph_not_exposed" }),
            ("inspection_duration_ms", Integer()), ("budget_notice", Nullable(Text())));
        definitions["mleader"] = Object(
            ("annotation_kind", new JsonObject { ["const"] = "MLeader" }), ("content_type", Text()),
            ("contents", Nullable(Text())), ("plain_text", Nullable(Text())), ("content_location", Nullable(Point(3))),
            ("block_ref", Nullable(Ref("ref"))), ("normal", Point(3)), ("line_type", Text()),
            ("lines", Array(Object(("leader_index", Integer()), ("line_index", Integer()), ("vertices", Array(Point(3)))))));
        definitions["hatch"] = Object(
            ("annotation_kind", new JsonObject { ["const"] = "Hatch" }), ("pattern_name", Text()),
            ("pattern_type", Text()), ("pattern_angle_radians", Number()), ("pattern_scale", Number()),
            ("pattern_double", Bool()), ("associative", Bool()), ("normal", Point(3)), ("elevation", Number()),
            ("boundary_complete", Bool()),
            ("loops", Array(Object(
                ("loop_type", Text()), ("boundary_kind", Text()),
                ("vertices", Array(Object(("point_ocs", Point(2)), ("bulge", Number())))),
                ("curves_ocs", Nullable(Array(new JsonObject { ["type"] = "object" }))),
                ("associated_handles", Array(Nullable(Text())))))));
        definitions["table"] = Object(
            ("annotation_kind", new JsonObject { ["const"] = "Table" }), ("position", Point(3)),
            ("direction", Point(3)), ("normal", Point(3)), ("width", Number()), ("height", Number()),
            ("rows", Integer()), ("columns", Integer()), ("row_heights", Array(Number())),
            ("column_widths", Array(Number())),
            ("cells", Array(Object(
                ("row", Integer()), ("column", Integer()), ("fragments", Array(Text())),
                ("text_observations", Array(Object(
                    ("content_index", Integer()), ("text_source", Text()),
                    ("text_unavailable_reason", Nullable(Text())))))))),
            ("content_scope", Text()));
        // lineweight keeps native_value as a required integer and makes value_hundredth_mm
        // nullable, so modes without a millimetre value still validate.
        definitions["properties"] = Object(
            ("visible", Bool()), ("color", Color()), ("linetype", Text()),
            ("lineweight", Object(("mode", Text()), ("value_hundredth_mm", Nullable(Integer())), ("native_value", Integer()))));
        // Only these eight curve kinds receive native_curve; point, ray and xline do not.
        var geometries = new[] { "line", "arc", "circle", "polyline", "polyline3d", "ellipse", "spline", "helix" };
        // Measurement definitions are added only for analyze_geometry, before the data schema for
        // that operation is chosen further down.
        if (operation == "analyze_geometry") SolidSectionSchema.AddMeasurementDefinitions(definitions);
        foreach (var typeName in geometries)
            definitions[typeName]!["properties"]!["native_curve"] = NativeCurveInspectionSchema342.ReadProperties();
        // This must come after the loop above, because it reads the native_curve node that the
        // loop just attached; earlier, the null-forgiving index would throw.
        var helixReadSchema = definitions["helix"]!["properties"]!["native_curve"]!;
        // Overrides planar only inside the helix copy, since each curve kind received its own
        // separate ReadProperties node.
        helixReadSchema["properties"]!["planar"] = Nullable(Bool());
        helixReadSchema["properties"]!["planar_unavailable_reason"] = Nullable(Text());
        helixReadSchema["description"] = "Current retained native Helix observation. planar may be null with planar_unavailable_reason if that optional getter is unavailable. curve_token covers complete native NURBS and Helix parameters; optional fit construction metadata and length/plane availability do not gate native face modeling.";
        // Each optional editing block is paired with a nullable *_unavailable_reason string, a
        // pattern repeated for mleader, table, hatch and blocks below.
        foreach (var typeName in new[] { "line", "polyline" })
        {
            definitions[typeName]!["properties"]!["native_stretch"] = Nullable(NativeStretchSchema345.ReadProperties());
            definitions[typeName]!["properties"]!["native_stretch_unavailable_reason"] = Nullable(Text());
        }
        // linetype_scale is added before AppearancePropertySchema.ExtendRead runs on the same
        // object, so the extension sees it. The false argument is passed unchanged.
        definitions["properties"]!["properties"]!["linetype_scale"] = Number();
        AppearancePropertySchema.ExtendRead(definitions["properties"]!.AsObject(), false);
        definitions["mleader"]!["properties"]!["style"] = Nullable(MLeaderStyleSchema337.LeaderReadSchema());
        definitions["mleader"]!["properties"]!["style_unavailable_reason"] = Nullable(Text());
        definitions["mleader"]!["properties"]!["leader_editing"] = Nullable(MLeaderGeometrySchema388.Read());
        definitions["mleader"]!["properties"]!["instance_editing"] = Nullable(MLeaderInstanceSchema442.Read());
        definitions["mleader"]!["properties"]!["instance_editing_unavailable_reason"] = Nullable(Text());
        definitions["mleader"]!["properties"]!["leader_editing_unavailable_reason"] = Nullable(Text());
        definitions["table"]!["properties"]!["contents_editing"] = Nullable(TableContentsSchema364.Read());
        definitions["table"]!["properties"]!["contents_editing_unavailable_reason"] = Nullable(Text());
        definitions["table"]!["properties"]!["editing"] = Nullable(TableEditingSchema.Read());
        definitions["table"]!["properties"]!["editing_unavailable_reason"] = Nullable(Text());
        definitions["hatch"]!["properties"]!["fill_editing"] = Nullable(HatchFillSchema377.Read());
        definitions["hatch"]!["properties"]!["fill_editing_unavailable_reason"] = Nullable(Text());
        definitions["hatch"]!["properties"]!["editing"] = Nullable(HatchPropertiesSchema.Read());
        definitions["hatch"]!["properties"]!["editing_unavailable_reason"] = Nullable(Text());
        // These assignments replace the non-nullable pattern fields declared in the hatch
        // definition above with nullable ones. The JsonObject indexer overwrites existing keys, so
        // a hatch may omit pattern data by sending null.
        definitions["hatch"]!["properties"]!["pattern_name"] = Nullable(Text());
        definitions["hatch"]!["properties"]!["pattern_type"] = Nullable(Text());
        definitions["hatch"]!["properties"]!["pattern_angle_radians"] = Nullable(Number());
        definitions["hatch"]!["properties"]!["pattern_scale"] = Nullable(Number());
        definitions["hatch"]!["properties"]!["pattern_double"] = Nullable(Bool());
        definitions["hatch"]!["properties"]!["pattern_space"] = Nullable(Number());
        definitions["hatch"]!["properties"]!["origin_ocs"] = Nullable(Point(2));
        definitions["hatch"]!["properties"]!["hatch_style"] = Nullable(Text());
        // Block references and block arrays share the same associative-array and dynamic-property
        // additions. Ref("ref") is called on each pass so each definition gets its own node.
        foreach (var blockType in new[] { "block_reference", "block_array" })
        {
            definitions[blockType]!["properties"]!["associative_array"] =
                AssociativeArraySchema431.Observation();
            definitions[blockType]!["properties"]!["dynamic_properties"] =
                Nullable(DynamicBlockPropertiesSchema.Inventory(Ref("ref")));
            definitions[blockType]!["properties"]!["dynamic_properties_unavailable_reason"] =
                Nullable(Text());
        }
        // geometry is a oneOf over 25 definitions. A new geometry definition is not reachable from
        // entity until it is listed here.
        definitions["entity"] = Object(
            ("ref", Ref("ref")), ("type", Text()), ("runtime_type", Text()), ("layer", Nullable(Ref("layer"))),
            ("space", Text()), ("detail_support", Text()), ("coordinate_system", Text()),
            ("geometry", new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    Ref("line"), Ref("point"), Ref("ray"), Ref("xline"), Ref("circle"), Ref("ellipse"), Ref("spline"),
                    Ref("region"), Ref("helix"), Ref("block_reference"), Ref("block_array"), Ref("wipeout"),
                    Ref("external_reference"), Ref("arc"), Ref("polyline"), Ref("polyline2d"), Ref("polyline3d"),
                    Ref("text"), Ref("mtext"), Ref("dimension"), Ref("tolerance"), Ref("mleader"), Ref("hatch"),
                    Ref("table"), Ref("solid3d"))
            }),
            ("properties", Ref("properties")), ("warnings", Array(Text())));
        // body_name and its provenance fields are added to both summary and entity.
        // body_name_match_source is given only to summary.
        definitions["summary"]!["properties"]!["body_name"] = Text();
        definitions["entity"]!["properties"]!["body_name"] = Text();
        AddBodyNameProvenance(definitions["summary"]!["properties"]!, false);
        definitions["summary"]!["properties"]!["body_name_match_source"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("native_part_name", "native_tree", "dwg_group_description")
        };
        AddBodyNameProvenance(definitions["entity"]!["properties"]!, false);
        // compact_entity exists only for inspect_objects, matching the item definition below,
        // which references it only in that case. No other operation gets a dangling Ref.
        if (operation == "inspect_objects")
        {
            definitions["compact_entity"] = TargetedReadSchema407.CompactEntityOutput(Ref("ref"));
            AddBodyNameProvenance(definitions["compact_entity"]!["properties"]!, false);
        }
        // For inspect_objects an item's entity may be a full or a compact entity (anyOf). Other
        // operations allow only the full entity. entity is null when success is false and error
        // explains why.
        definitions["item"] = Object(
            ("handle", Text()), ("success", Bool()),
            ("entity", Nullable(operation == "inspect_objects" ? new JsonObject
            { ["anyOf"] = new JsonArray(Ref("entity"), Ref("compact_entity")) } : Ref("entity"))),
            ("error", Nullable(Ref("error"))));
        definitions["document_info"] = Object(
            ("document_id", Text()), ("name", Text()), ("path", Nullable(Text())), ("is_named", Bool()),
            ("is_read_only", Bool()), ("is_active", Bool()), ("revision", Text()));
        // createdEntity is not registered in definitions; it is built inline and passed only to
        // StructureData for modify_structure.
        var createdEntity = Object(
            ("operation_index", Integer()), ("operation", Text()), ("ref", Ref("ref")),
            ("kind", Text()), ("name", Text()), ("created", Bool()));
        // Children reference their source request through source_index. tag is nullable because
        // only attribute children carry one.
        var createdChild = Array(Object(
            ("ref", Ref("ref")), ("kind", Text()), ("source_index", Integer()), ("tag", Nullable(Text()))));
        createdChild["description"] =
            "Complete created native children. For define_block, entity/attribute_definition source_index identifies the requested array member. nested_attribute identifies a newly owned attribute of the BlockReference at that entities source_index; tag is its actual tag. inspect_block supplies the actual parent/occurrence path. For set_block_definition_members, added_member/added_nested_attribute source_index identifies add_entities; retired_member/retired_nested_attribute identifies remove_handles, including the actual owned attribute tag. block_reference children are actual retained consumers marked for redraw. Retired IDs are inactive and must not be reused for a later edit. No fixed child-count truncation.";
        createdEntity["properties"]!["children"] = createdChild;
        createdEntity["properties"]!["raster_calibration"] = Object(("mm_per_pixel", Number()), ("check_error_mm", Nullable(Number())));
        createdEntity["properties"]!["decoration_copies"] = Array(Object(
            ("source_ref", Ref("ref")), ("copy_ref", Ref("ref")),
            ("attributes", Array(Object(("source_ref", Ref("ref")), ("copy_ref", Ref("ref")), ("tag", Text())))) ));
        var data = selectedData ?? operation switch
        {
            "analyze_geometry" => GeometryAnalysis(),
            "inspect_model_history" => ModelHistory(),
            "get_model_variables" => ModelVariables(),
            "inspect_sketch_constraints" => SketchConstraints(),
            "inspect_constraints" => DocumentConstraints(),
            "get_drawing_views" => DrawingViews(),
            "inspect_solid_topology" => SolidTopology(null),
            "inspect_point_cloud" => PointCloudSchemas.InspectData(Ref("ref")),
            "analyze_point_cloud" => PointCloudSchemas.AnalysisData(Ref("ref")),
            "get_documents" => Object(
                ("bridge_instance_id", Text()), ("active_document_id", Nullable(Text())),
                ("documents", Array(Ref("document_info")))),
            "manage_document" => Object(
                ("operation_id", Text()), ("status", new JsonObject{["type"] = "string", ["const"] = "completed"}),
                ("replayed", Bool()), ("action", Text()), ("document", Ref("document_info")), ("written_path", Nullable(Text())),
                ("written_bytes", Nullable(Integer())), ("reused_open_document", Bool())),
            "get_structure" or "inspect_block" => StructureSchema.Output(operation, definitions),
            "set_model_parameter" => ModelParameterData(),
            "modify_structure" => StructureData(createdEntity),
            "modify_entities" => ModifiedData(),
            "create_entities" => CreateData(),
            "get_status" => Object(
                ("nanocad_version", Text()), ("schema_version", Text()), ("has_instance", Bool()),
                ("instances", Array(Object(
                    ("descriptor", Ref("descriptor")), ("reachable", Bool()), ("data", Nullable(AnyObject())),
                    ("error", Nullable(Ref("error")))))), ("guidance", Nullable(Text()))),
            "get_document" => DocumentWithOptionalView(),
            "set_view" => Object(
                ("operation_id", Text()),
                ("status", new JsonObject { ["const"] = "committed" }),
                ("replayed", Bool()), ("before", CameraViewData()), ("after", CameraViewData()),
                ("restore_token", Text()), ("scope", Text()),
                ("saved", new JsonObject { ["const"] = false }),
                ("renderer_before", Nullable(CameraRendererData())),
                ("renderer_after", Nullable(CameraRendererData())),
                ("renderer_scope", Text())),
            "query_objects" or "get_selection" => Object(
                ("items", Array(Ref("summary"))), ("total_count", Nullable(Integer())), ("returned_count", Integer()),
                ("complete", Bool()), ("next_cursor", Nullable(Text())), ("selection_revision", Nullable(Text()))),
            _ => Object(("items", Array(Ref("item"))), ("complete", Bool()), ("failed_count", Integer()))
        };
        // match_semantics must be added before the wrap on the next line. Afterwards data is an
        // anyOf object without "properties", and indexing it would throw.
        if (operation == "query_objects")
        {
            data["properties"]!["match_semantics"] = TargetedReadSchema407.MatchSemanticsOutput();
            // data has no parent yet, so it can be moved into the new JsonArray. The reply may
            // then be either the full page or the summary output.
            data = new JsonObject { ["anyOf"] = new JsonArray(data, TargetedReadSchema407.SummaryOutput()) };
        }
        if (operation == "inspect_objects")
        {
            // This relies on data having a "properties" object. That holds for the default branch
            // inspect_objects reaches, but a selectedData passed in without one would throw here.
            data["properties"]!["erase_assessment"] = EraseAssessmentSchema444.Output();
        }
        // context gains write_revision for every operation, after the data schemas are built. The
        // context property itself stays nullable in the envelope.
        definitions["context"]!["properties"]!["write_revision"] = Nullable(Text());
        // The write set comes from the shared contracts list, so adding an operation there changes
        // this envelope without touching this file.
        var write = NanoCAD.Contracts.Wire.WriteOperations.Contains(operation);
        // Receipt-only replies pin status to validated and document_changed to false, describing a
        // validation run that changed nothing.
        var receiptOnly = Object(
            ("operation", Text()), ("status", new JsonObject { ["const"] = "validated" }),
            ("document_changed", new JsonObject { ["const"] = false }), ("validation_scope", Text()),
            ("predicted_effects", Nullable(AnyObject())));
        // For writes, data may be the full data, the compact write data or the receipt-only shape
        // (anyOf). Reads keep the plain data schema. data and error are both nullable, so failures
        // can omit data.
        var final = Object(
            ("contract_version", Text()), ("request_id", Text()), ("success", Bool()),
            ("context", Nullable(Ref("context"))), ("data", Nullable(write
                ? new JsonObject { ["anyOf"] = new JsonArray(data, OperationResultSchema432.CompactWriteData(), receiptOnly) } : data)),
            ("error", Nullable(Ref("error"))), ("warnings", Array(Text())));
        // receipt is added to every envelope, reads and writes alike. write_state below is added
        // only for writes.
        final["properties"]!["receipt"] = OperationResultSchema432.Receipt();
        if (write)
            final["properties"]!["write_state"] = Nullable(Object(
                ("status", Text()), ("context", Nullable(Ref("context"))), ("observations", Nullable(AnyObject())),
                ("reason", Nullable(Text()))));
        // Ordinal comparison keeps reader matching exact and case-sensitive, consistent with the
        // == checks above.
        if (ReadPreparation433.Readers.Contains(operation, System.StringComparer.Ordinal))
            final["properties"]!["preparation"] = ReadPreparationSchema433.Output();
        // Runs while definitions is still separate from final, before it is attached as $defs on
        // the next line.
        KeepReferencedDefinitions(final, definitions);
        final["$defs"] = definitions;
        // SerializeToElement produces a standalone JsonElement, so later changes to these nodes do
        // not alter the returned schema.
        return JsonSerializer.SerializeToElement(final);
    }
}

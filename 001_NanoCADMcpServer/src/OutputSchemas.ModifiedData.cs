/*
 * Builds the JSON Schema, as a mutable System.Text.Json node tree, for the data returned after a
 * modification is committed. A base object lists the operation id, the committed status, the
 * replay flag, the reference lists and the copies. The method then adds many result arrays to that
 * object's property map. Each array's item schema comes from local helpers or from another schema
 * class's factory. Nested shapes are put together first and then edited in place by walking their
 * "items" and "properties" paths, so every edit has to come after the assignment it walks into.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    /// <summary>
    /// Builds a new schema tree on each call and returns its root, so callers cannot change a
    /// shared instance. The result arrays added after the base object follow one pattern: an array
    /// whose items come either from a local Object(...) call or from a Change/ChangeOutput/Result
    /// factory on another schema class.
    /// </summary>
    private static JsonObject ModifiedData()
    {
        // Holds the fields every committed result carries. Because status uses "const", any status
        // string other than "committed" fails validation. Each copies entry links one source ref
        // to the one ref created from it, keyed by its operation_index.
        var schema = Object(
            ("operation_id", Text()),
            ("status", new JsonObject { ["type"] = "string", ["const"] = "committed" }),
            ("replayed", Bool()),
            ("modified", Array(Ref())),
            ("erased", Array(Ref())),
            ("created", Array(Ref())),
            ("copies", Array(Object(
                ("operation_index", Integer()), ("source", Ref()), ("created", Ref())))),
            ("undo_history", Text()));
        // The property map is taken once, and every later assignment writes into this one node.
        // This relies on Object putting its fields under "properties"; if that key were missing,
        // the null-forgiving indexing below would throw.
        var properties = schema["properties"]!;

        // From here on, properties are added by assignment instead of through the Object call.
        // Most external factories get their own fresh Ref() node, so no node ends up with two
        // parents.
        properties["dynamic_block_changes"] = Array(DynamicBlockPropertiesSchema.Change(Ref()));
        // A separation maps one source to any number of parts. A slice, below, instead records
        // exactly one positive and one negative ref.
        properties["solid_separation_results"] = Array(Object(
            ("operation_index", Integer()), ("source", Ref()), ("parts", Array(Ref()))));
        properties["repetition_results"] = Array(CopyTransforms2dSchema407.Result(Ref()));
        properties["solid_slice_results"] = Array(Object(
            ("operation_index", Integer()), ("source", Ref()), ("positive", Ref()), ("negative", Ref())));
        properties["native_explode_changes"] = Array(NativeExplodeSchema386.Change(Ref()));
        // contour_results has one entry per source, with a per-source erased flag.
        // contour_assembly_results, next, combines several sources under a single sources_erased
        // flag and has no operation_index.
        properties["contour_results"] = Array(Object(
            ("operation_index", Integer()), ("operation", Text()), ("source", Ref()),
            ("generated", Array(Ref())), ("source_erased", Bool())));
        properties["contour_assembly_results"] = Array(Object(
            ("operation", Text()), ("sources", Array(Ref())),
            ("generated", Array(Ref())), ("sources_erased", Bool())));
        properties["contour_corner_results"] = Array(IndependentContourCornersSchema343.ReadResult());
        // Records the angle both before and after the change, so a consumer can compare the two
        // values in degrees.
        properties["model_revolution_changes"] = Array(Object(
            ("body_ref", Ref()), ("feature_id", Text()), ("variable_id", Text()),
            ("previous_angle_degrees", Number()), ("angle_degrees", Number())));
        properties["text_format_changes"] = Array(TextFormatSchema442.Change());
        properties["mtext_format_changes"] = Array(Object(
            ("source_ref", Ref()), ("mtext_token", Text()), ("text_style_ref", Ref()),
            ("text_height", Number()), ("width", Number()), ("attachment", Text()),
            ("line_spacing_style", Text()), ("line_spacing_factor", Number()),
            ("direction_wcs", Point(3))));
        // Walks properties → items → properties of the array built just above and adds a warnings
        // list of strings to each mtext item. It only works after the assignment above it.
        properties["mtext_format_changes"]!["items"]!["properties"]!["warnings"] = Array(Text());
        properties["model_history_changes"] = Array(Object(
            ("operation_index", Integer()), ("source", Ref()), ("body_ref", Ref()),
            ("body_mc_id", Text()), ("sketch_id", Text()), ("profile_id", Text()),
            ("feature_id", Text()), ("distance_variable_id", Text()), ("part_operation", Text()),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        // Adds a list of source refs to each history item, alongside the single source field
        // already declared there.
        properties["model_history_changes"]!["items"]!["properties"]!["source_refs"] = Array(Ref());
        properties["model_profile_changes"] = Array(ModelProfileLifecycleSchema340.ChangeOutput(Ref()));
        properties["model_sketch_lifecycle"] = Array(ModelSketchLifecycleSchema362.ChangeOutput(Ref()));
        properties["model_feature_reorders"] = Array(ModelFeatureReorderSchema345.ChangeOutput(Ref()));
        properties["model_feature_deletions"] = Array(ModelFeatureDeletionSchema378.ChangeOutput(Ref()));
        properties["sketch_constraint_parameter_changes"] = Array(ModelSketchConstraintParameterSchema379.ChangeOutput(Ref()));
        properties["sketch_constraint_deletions"] = Array(ModelSketchConstraintRemovalSchema430.Change());
        properties["model_sketch_visibility_changes"] = Array(ModelSketchVisibilitySchema436.Change(Ref()));
        properties["model_profile_rebinds"] = Array(ModelProfileRebindSchema349.ChangeOutput(Ref()));
        properties["model_profile_regions"] = Array(ModelProfileRegionsSchema350.ChangeOutput(Ref()));
        properties["model_profile_elements"] = Array(ModelProfileElementsSchema358.ChangeOutput(Ref()));
        properties["model_extrusion_extents"] = Array(ModelExtrusionExtentsSchema351.ChangeOutput(Ref()));

        // Datum plane items let requested_native_angle_radians and created_variable_ids be null.
        // Its recovery_preparation property is attached further down, once that nested shape is
        // finished.
        var datumPlane = Object(
            ("operation_index", Integer()), ("body_ref", Ref()), ("body_mc_id", Text()),
            ("last_item_id", Text()), ("datum", ModelDatumPlaneSchema353.Read()),
            ("native_representations", Array(Ref())),
            ("requested_native_angle_radians", Nullable(Number())),
            ("created_variable_ids", Nullable(Array(Text()))));
        // A template for a three-component vector. Frame cloned it for Origin, XAxis and YAxis.
        var vector = Object(("X", Number()), ("Y", Number()), ("Z", Number()));
        // DeepClone is needed because a System.Text.Json node can have only one parent. Adding the
        // same vector node three times would throw InvalidOperationException on the second insert.
        var frame = Object(
            ("Origin", (JsonObject)vector.DeepClone()),
            ("XAxis", (JsonObject)vector.DeepClone()),
            ("YAxis", (JsonObject)vector.DeepClone()));
        // The coordinate system and length unit are fixed by "const", so only
        // "native_sketch_local" and "Millimeters" validate. Each geometry item pairs an id with an
        // unconstrained object. original_frame_wcs may be null.
        var recoveryPreparation = Object(
            ("sketch_id", Text()),
            ("retained_support_id", Text()),
            ("coordinate_system", new JsonObject { ["type"] = "string", ["const"] = "native_sketch_local" }),
            ("length_unit", new JsonObject { ["type"] = "string", ["const"] = "Millimeters" }),
            ("geometry", Array(Object(("id", Text()), ("geometry", AnyObject())))),
            ("controls", Array(AnyObject())),
            ("original_frame_wcs", Nullable(frame)),
            ("placement_policy", Text()));
        // complex_form accepts only the three listed strings. parameter_bits must be exactly 16
        // uppercase hexadecimal digits: "00FF00FF00FF00FF" passes, while a lowercase value or a
        // 15-digit value fails.
        var entityReference = Object(
            ("is_empty", Bool()),
            ("native_id", Nullable(Text())),
            ("complex_form", new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("empty", "simple_id_only", "canonical_simple_complex_id"),
            }),
            ("parameter", Nullable(Number())),
            ("parameter_bits", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{16}$" }),
            ("gs_marker", Integer()),
            ("data", Integer()));
        // Adds frame_references to the recovery shape after it was built. Each of the three
        // reference slots gets its own clone of entityReference for the same single-parent reason
        // as the frame vectors.
        recoveryPreparation["properties"]!["frame_references"] = Object(
            ("point_ref", (JsonObject)entityReference.DeepClone()),
            ("axis_ref", (JsonObject)entityReference.DeepClone()),
            ("axis_ref2", (JsonObject)entityReference.DeepClone()),
            ("axis_is_x", Bool()),
            ("invert_axis", Bool()));
        // Attaches the finished recovery shape under each datum plane item, and then the datum
        // plane item becomes the items schema of model_datum_planes.
        datumPlane["properties"]!["recovery_preparation"] = recoveryPreparation;
        properties["model_datum_planes"] = Array(datumPlane);

        properties["datum_plane_revisions"] = Array(ModelDatumPlaneRevisionSchema354.Change(Ref()));
        properties["hatch_fill_changes"] = Array(HatchFillSchema377.Change(Ref()));
        properties["dimension_association_changes"] = Array(DimensionAssociationSchema385.Change(Ref()));
        properties["hatch_boundary_changes"] = Array(HatchBoundarySchema349.Change(Ref()));
        properties["hatch_association_changes"] = Array(HatchAssociationSchema358.Change(Ref()));
        properties["model_revolution_features"] = Array(Object(
            ("operation_index", Integer()), ("source", Ref()), ("body_ref", Ref()),
            ("body_mc_id", Text()), ("sketch_id", Text()), ("profile_id", Text()),
            ("feature_id", Text()), ("angle_variable_id", Text()), ("part_operation", Text()),
            ("angle_degrees", Number()), ("axis_ref", Ref()), ("source_refs", Array(Ref())),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        properties["model_edge_features"] = Array(Object(
            ("source", Ref()), ("body_ref", Ref()), ("body_mc_id", Text()),
            ("feature_id", Text()), ("variable_id", Text()), ("kind", Text()),
            ("edge_ids", Array(Text())), ("size", Number()),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        properties["manufacturing_changes"] = Array(Object(
            ("operation", Text()), ("body_ref", Ref()), ("body_mc_id", Text()),
            ("feature_id", Text()), ("parameters", AnyObject())));
        // Adds datum_plane to each manufacturing item after the fact.
        // ModelDatumPlaneSchema353.Read() is called again here instead of reusing the node from
        // datumPlane, which already has a parent.
        properties["manufacturing_changes"]!["items"]!["properties"]!["datum_plane"] = ModelDatumPlaneSchema353.Read();
        properties["model_pattern_changes"] = Array(Object(
            ("operation", Text()), ("source", Ref()), ("body_ref", Ref()),
            ("body_mc_id", Text()), ("feature_id", Text()),
            ("source_feature_id", Nullable(Text())),
            ("direction_x_ref", Nullable(Ref())), ("direction_y_ref", Nullable(Ref())),
            ("count_x", Integer()), ("count_y", Integer()),
            ("step_x", Number()), ("step_y", Number()),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        // Keeps the pattern item property map so the following lines can add to it without walking
        // the path again each time.
        var patternProperties = properties["model_pattern_changes"]!["items"]!["properties"]!;
        patternProperties["source_feature_ids"] = Array(Text());
        patternProperties["native_source_item_ids"] = Array(Text());
        patternProperties["source_binding_scope"] = Text();
        patternProperties["previous_source_feature_ids"] = Array(Text());
        patternProperties["sources_retargeted"] = Bool();
        // Binding() is called separately for X and Y so that each direction gets its own node.
        patternProperties["direction_x"] = ModelPatternDirectionSchema439.Binding();
        patternProperties["direction_y"] = ModelPatternDirectionSchema439.Binding();
        // Describes one pattern instance by index_x and index_y, with a suppression flag and the
        // body volume before and after.
        properties["model_pattern_element_changes"] = Array(Object(
            ("source", Ref()), ("body_ref", Ref()), ("body_mc_id", Text()),
            ("feature_id", Text()), ("source_feature_id", Text()),
            ("index_x", Integer()), ("index_y", Integer()), ("suppressed", Bool()),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        properties["model_shell_changes"] = Array(Object(
            ("operation", Text()), ("source", Ref()), ("body_ref", Ref()),
            ("body_mc_id", Text()), ("feature_id", Text()), ("open_face_id", Text()),
            ("open_face_ids", Array(Text())), ("thickness", Number()),
            ("previous_thickness", Nullable(Number())),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        properties["model_feature_suppression_changes"] = Array(Object(
            ("source", Ref()), ("body_ref", Ref()), ("body_mc_id", Text()),
            ("feature_id", Text()), ("feature_type", Text()), ("suppressed", Bool()),
            ("volume_before", Number()), ("volume_after", Number()),
            ("source_representation_replaced", Bool())));
        // Each rebuild entry pairs the unresolved node list with unresolved_count and
        // unresolved_nodes_complete, and the suppressed id list with its own count and complete
        // flag. A node's source_verification_error may be null.
        properties["model_rebuilds"] = Array(Object(
            ("source", Ref()), ("body_ref", Ref()), ("body_mc_id", Text()),
            ("last_item_id", Text()), ("native_rebuild_accepted", Bool()),
            ("model_healthy", Bool()), ("source_representation_replaced", Bool()),
            ("unresolved_nodes", Array(Object(
                ("mc_id", Text()), ("type", Text()), ("status", Text()),
                ("suppressed", Bool()), ("beyond_end_of_part", Bool()),
                ("source_verification_error", Nullable(Text()))))),
            ("unresolved_count", Integer()),
            ("unresolved_nodes_complete", Bool()),
            ("suppressed_feature_ids", Array(Text())),
            ("suppressed_feature_count", Integer()),
            ("suppressed_feature_ids_complete", Bool())));
        properties["associative_array_changes"] = Array(AssociativeArraySchema431.Change(Ref()));
        properties["model_sketch_changes"] = Array(Object(
            ("body_ref", Ref()), ("sketch_id", Text()), ("element_ids", Array(Text())),
            ("volume_before", Number()), ("volume_after", Number())));
        properties["model_placement_changes"] = Array(Object(
            ("body_ref", Ref()), ("feature_id", Text()), ("kind", Text()),
            ("variable_ids", Array(Text())), ("anchor_ref", Nullable(Ref()))));
        properties["sketch_constraint_changes"] = Array(Object(
            ("sketch_id", Text()), ("constraint_id", Text()), ("kind", Text()),
            ("first_element_id", Text()), ("second_element_id", Nullable(Text())),
            ("variable_id", Nullable(Text())), ("value", Nullable(Number()))));
        properties["model_variables_created"] = Array(Object(
            ("source_ref", Ref()), ("variable_id", Text()), ("name", Text()),
            ("expression", Text()), ("value", Number()), ("value_unit", Text())));
        properties["drawing_circle_changes"] = Array(Object(
            ("operation", Text()), ("source_ref", Ref()),
            ("constraint_id", Nullable(Text())), ("variable_id", Nullable(Text())),
            ("radius", Number()), ("body_ref", Nullable(Ref())),
            ("sketch_id", Nullable(Text())), ("projection_id", Nullable(Text())),
            ("feature_id", Nullable(Text())), ("rebuilt_bodies", Array(Ref()))));
        properties["drawing_profile_changes"] = Array(Object(
            ("operation", Text()),
            ("source_refs", Array(Ref())),
            ("constraints", Array(Object(
                ("constraint_id", Text()), ("kind", Text()), ("first_handle", Text()),
                ("second_handle", Nullable(Text())), ("variable_id", Nullable(Text())),
                ("value", Nullable(Number()))))),
            ("body_ref", Nullable(Ref())),
            ("sketch_id", Nullable(Text())),
            ("projection_ids", Array(Text())),
            ("feature_id", Nullable(Text())),
            ("rebuilt_bodies", Array(Ref()))));
        // rewritten_expression_ids lists the expressions that were changed along with the variable
        // rename.
        properties["model_parameter_names"] = Array(Object(
            ("body_ref", Ref()), ("variable_id", Text()), ("previous_name", Text()),
            ("name", Text()), ("rewritten_expression_ids", Array(Text()))));
        properties["model_body_names"] = Array(Object(
            ("body_ref", Ref()), ("previous_name", Text()), ("name", Text())));
        // Hands the model_body_names item property map, together with true, to
        // AddBodyNameProvenance. It runs after the array above exists.
        AddBodyNameProvenance(properties["model_body_names"]!["items"]!["properties"]!, true);
        // Mobility() is called once for each slot, both here and in the loop below, so none of its
        // nodes is shared.
        properties["sketch_mobility_plan"] = Mobility();
        properties["sketch_mobility_after"] = Mobility();
        // Gives both drawing change item schemas the same mobility and mobility_after pair. Both
        // arrays are defined above, so the paths can be resolved.
        foreach (var name in new[] { "drawing_profile_changes", "drawing_circle_changes" })
        {
            properties[name]!["items"]!["properties"]!["mobility"] = Mobility();
            properties[name]!["items"]!["properties"]!["mobility_after"] = Mobility();
        }

        var profileProperties = properties["drawing_profile_changes"]!["items"]!["properties"]!;
        // AsObject returns the constraint item property map as a JsonObject, and it throws if that
        // node is not an object.
        var constraintProperties = profileProperties["constraints"]!["items"]!["properties"]!.AsObject();
        constraintProperties["third_handle"] = Nullable(Text());
        // Adds three nullable segment indexes next to the nullable third_handle, so constraints
        // that use only one or two handles can leave the rest null.
        foreach (var name in new[] { "first_segment_index", "second_segment_index", "third_segment_index" })
        {
            constraintProperties[name] = Nullable(Integer());
        }

        // The following fields belong to each drawing_profile_changes item, not to the top-level
        // schema, because they are written through profileProperties.
        profileProperties["variable_changes"] = Array(Object(
            ("variable_id", Text()), ("name", Text()), ("expression", Text()),
            ("value", Number()), ("value_unit", Text())));
        profileProperties["removed_constraint_ids"] = Array(Text());
        profileProperties["removed_variable_ids"] = Array(Text());
        // Each retained sweep part records the source radius before and after the edit, and lists
        // the consumers that read that source. driven_by_requested_source is given per consumer.
        profileProperties["retained_sweep_parts"] = Array(Object(
            ("body_ref", Ref()), ("body_id", Text()), ("owner_document_id", Text()),
            ("sketch_id", Text()), ("constraint_id", Text()), ("source_variable_id", Text()),
            ("edited_source_id", Text()), ("source_radius_before", Number()),
            ("source_radius_after", Number()),
            ("consumers", Array(Object(
                ("source_id", Text()), ("source_handle", Text()), ("projection_id", Text()),
                ("profile_id", Text()), ("feature_id", Text()), ("path_ids", Array(Text())),
                ("taper_variable_id", Text()), ("part_operation", Text()),
                ("source_radius", Number()), ("profile_radius", Number()),
                ("driven_by_requested_source", Bool())))),
            ("observation_scope", Text())));
        // A boolean result names one target and any number of tools, and records the volume before
        // and after.
        properties["solid_boolean_results"] = Array(Object(
            ("operation_index", Integer()), ("operator", Text()), ("target", Ref()),
            ("tools", Array(Ref())), ("volume_before", Number()), ("volume_after", Number())));
        properties["solid_imprint_changes"] = Array(SolidImprintSchema393.Change(Ref()));
        properties["solid_stock_changes"] = Array(SolidStockSchema353.Change(Ref()));
        properties["tolerance_changes"] = Array(ExtendedAnnotationSchema356.Change(Ref()));
        // native_value is given an empty schema object. Under JSON Schema, this accepts any JSON
        // value. The neighbouring cell fields can be null.
        properties["table_cell_changes"] = Array(Object(
            ("operation_index", Integer()), ("source", Ref()), ("table_token", Text()),
            ("cells", Array(Object(
                ("row", Integer()), ("column", Integer()), ("origin", Text()),
                ("formula", Nullable(Text())), ("data_type", Nullable(Text())),
                ("unit_type", Nullable(Text())), ("native_value", new JsonObject()),
                ("value_source", Nullable(Text())),
                ("evaluation_unavailable_reason", Nullable(Text())))))));
        properties["table_topology_changes"] = Array(TableTopologySchema354.Change(Ref()));
        // RegionBooleanSchema.Change is called with no Ref() argument, unlike most of the
        // factories above.
        properties["region_boolean_changes"] = Array(RegionBooleanSchema.Change());
        // Returns the root. All the later additions are already in it, because they changed nodes
        // inside this same tree.
        return schema;
    }
}

/*
 * Builds the JSON Schema output descriptions for drawing-view reports, sketch mobility and sketch
 * constraint inventories as System.Text.Json node trees, composed from the shared type helpers of
 * this partial class. Each builder starts from Object(...) calls that declare its base properties,
 * then writes more entries straight into the resulting properties object, either through the local
 * AddOptional or by direct indexer assignment. Small local factory functions return a new node on
 * every call, because a JsonNode can belong to only one parent and the same sub-schema appears in
 * several places. SketchConstraints embeds a freshly built Mobility schema as its nullable
 * mobility property.
 */
namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    /// <summary>
    /// Returns the schema of a layout's drawing-view report: layout and scope fields, a list of
    /// views, a nullable geometry page for a selected view, and optional sections for body
    /// dependencies, sheet placement checks and marker dimensions.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject DrawingViews()
    {
        // Writes one entry into target's properties object and changes nothing else on target. It
        // expects target to already carry a properties object, which holds for every Object result
        // passed here; reusing an existing name replaces that entry.
        void AddOptional(System.Text.Json.Nodes.JsonObject target,
            string name,
            System.Text.Json.Nodes.JsonObject schema)
        {
            target["properties"][name] = schema;
        }

        // Plane, Section and Break build a new tree on each call, so view_plane and
        // projection_plane below each get their own instance rather than sharing one node, which
        // System.Text.Json would reject with an exception.
        System.Text.Json.Nodes.JsonObject Plane() =>
            Object(("origin", Point(3)),
                ("axis_u", Point(3)),
                ("axis_v", Point(3)),
                ("normal", Point(3)));

        System.Text.Json.Nodes.JsonObject Section() =>
            Object(("mc_id", Text()),
                ("state", Text()),
                ("status", Text()),
                ("vertices", Array(Point(3))),
                ("vertical_direction", Point(3)),
                ("viewing_direction", Point(3)),
                ("associated_plane_id", Nullable(Text())),
                ("depth", Number()),
                ("height_above", Number()),
                ("height_below", Number()),
                ("live_section_enabled", Bool()),
                ("view_ids", Array(Text())),
                ("top_source_ids", Array(Text())));

        // Break trees appear only inside the nullable breaks array of a view item.
        System.Text.Json.Nodes.JsonObject Break() =>
            Object(("ref", Ref("ref")),
                ("mc_id", Text()),
                ("adapter_schema", Text()),
                ("class_id", Text()),
                ("parameter_space", Text()),
                ("break_type", Text()),
                ("break_type_index", Integer()),
                ("gap_between_lines", Number()),
                ("skew_vector", Point(3)),
                ("target_view_id", Text()));

        // Describes one projected geometry element of the selected view; geometry and
        // unavailable_reason are both nullable, which lets an element be listed even when its
        // geometry is not reported.
        var geometryItem = Object(
            ("index", Integer()),
            ("native_geometry_type", Nullable(Text())),
            ("status", Text()),
            ("geometry", Nullable(AnyObject())),
            ("unavailable_reason", Nullable(Text())));
        AddOptional(geometryItem, "view_marker", Nullable(Text()));
        AddOptional(geometryItem, "dimension_edge_binding", AnyObject());
        AddOptional(geometryItem, "projection_visibility", AnyObject());
        // This projection source schema is built once and used twice: a deep copy goes into each
        // geometry item here, and the original node is attached later under
        // selected_marker_source. Adding the same node under two parents would throw, since a node
        // that already has a parent cannot be added elsewhere.
        var geometryProjectionSource = ProjectionSource();
        AddOptional(geometryItem, "projection_source", geometryProjectionSource.DeepClone().AsObject());
        // Paging fields (geometry_scope, total_elements, start_index, next_index, complete) are
        // added below through AddOptional; next_index is nullable, so a page can carry no
        // following index.
        var viewGeometry = Object(
            ("view_ref", Ref("ref")),
            ("coordinate_system", Text()),
            ("unit", Text()),
            ("geometry_details_complete", Bool()),
            ("element_identity", Text()),
            ("items", Array(geometryItem)));
        AddOptional(viewGeometry, "geometry_scope", Text());
        AddOptional(viewGeometry, "total_elements", Integer());
        AddOptional(viewGeometry, "start_index", Integer());
        AddOptional(viewGeometry, "next_index", Nullable(Integer()));
        AddOptional(viewGeometry, "complete", Bool());

        // Each view records its hierarchy as id lists (parent, root, children, attached breaks)
        // plus a nullable full Section and Break array; the AddOptional entries that follow add
        // token, cut and source reference fields, most of them paired with a nullable reason
        // field.
        var viewItem = Object(
            ("ref", Ref("ref")),
            ("mc_id", Text()),
            ("name", Text()),
            ("status", Text()),
            ("suppressed", Bool()),
            ("direction", Text()),
            ("section_id", Nullable(Text())),
            ("section", Nullable(Section())),
            ("parent_view_id", Nullable(Text())),
            ("root_view_id", Nullable(Text())),
            ("child_view_ids", Array(Text())),
            ("attached_break_ids", Array(Text())),
            ("breaks", Nullable(Array(Break()))),
            ("breaks_unavailable_reason", Nullable(Text())),
            ("top_source_ids", Nullable(Array(Text()))),
            ("source_inventory_available", Bool()),
            ("view_plane", Plane()),
            ("projection_plane", Plane()),
            ("model_scale", Number()),
            ("design_scale", Number()),
            ("is_slice", Bool()),
            ("is_based_on_section", Bool()),
            ("is_root_section_view", Bool()),
            ("depends_on_slice", Bool()),
            ("auto_update_enabled", Bool()),
            ("show_hidden_lines", Bool()),
            ("show_hatches", Bool()),
            ("show_tangent_edges", Bool()),
            ("preview_mode", Bool()));
        AddOptional(viewItem, "native_owner_document_id", Nullable(Text()));
        AddOptional(viewItem, "align_on_parent", Bool());
        AddOptional(viewItem, "attached_local_cut_ids", Nullable(Array(Text())));
        AddOptional(viewItem, "outer_cut_sketch_id", Nullable(Text()));
        // This and the selected_source_identity schema below each receive their own fresh Ref
        // result.
        AddOptional(viewItem, "section_cut", Nullable(SectionCutSchema351.Read(Ref("ref"))));
        AddOptional(viewItem, "section_cut_unavailable_reason", Nullable(Text()));
        AddOptional(viewItem, "view_token", Nullable(Text()));
        AddOptional(viewItem, "view_token_unavailable_reason", Nullable(Text()));
        AddOptional(viewItem, "source_refs", Nullable(Array(Ref("ref"))));
        AddOptional(viewItem, "source_refs_unavailable_reason", Nullable(Text()));

        // Top-level report schema; viewGeometry is attached here exactly once, under the nullable
        // selected_geometry.
        var schema = Object(
            ("layout_ref", Ref("ref")),
            ("layout_name", Text()),
            ("space", Text()),
            ("identity_scope", Text()),
            ("reference_scope", Text()),
            ("coordinate_system", Text()),
            ("geometry_state", Text()),
            ("selected_geometry", Nullable(viewGeometry)),
            ("scanned_entities", Integer()),
            ("complete", Bool()),
            ("items", Array(viewItem)));
        AddOptional(schema, "selected_source_identity", PaperDrawingViewsSchema.SelectedSources(Ref("ref")));
        // Lists the views and dimensions tied to one source body, with separate arrays for those
        // that could not be classified; an unclassified dimension's reason is nullable while an
        // unclassified view's reason is plain Text.
        AddOptional(schema, "body_dependencies", Object(
            ("source_body_ref", Ref("ref")),
            ("complete", Bool()),
            ("views", Array(Object(
                ("view_handle", Text()),
                ("source_scope", Text())))),
            ("dimensions", Array(Object(
                ("dimension_handle", Text()),
                ("view_handle", Text()),
                ("source_scope", Text()),
                ("anchor_slots", Array(Integer()))))),
            ("unclassified_views", Array(Object(
                ("view_handle", Text()),
                ("reason", Text())))),
            ("unclassified_dimensions", Array(Object(
                ("dimension_handle", Text()),
                ("reason", Nullable(Text())))))));

        // Uses a JSON Schema if/then pair on top of AnyObject: when an instance contains
        // label_handle, it must also match the detailed object under then; an instance without
        // label_handle is checked only against AnyObject's own constraints.
        var sheetPlacement = AnyObject();
        sheetPlacement["if"] = new System.Text.Json.Nodes.JsonObject
        {
            ["required"] = new System.Text.Json.Nodes.JsonArray("label_handle")
        };
        sheetPlacement["then"] = Object(
            ("view_handle", Text()),
            ("label_handle", Text()),
            ("coordinate_system", Text()),
            ("current_text_position", Array(Number())),
            ("checked_text_position", Array(Number())),
            ("placement_basis", Text()),
            ("text_bounds", Array(Array(Number()))),
            ("clearance", Number()),
            ("checked_primitives", Integer()),
            ("unavailable_primitives", Integer()),
            ("conflicting_primitives", Integer()),
            ("first_conflicting_view_marker", Nullable(Integer())),
            ("clear_of_selected_projection", Nullable(Bool())),
            ("unavailable_reason", Nullable(Text())),
            ("effective_text_movement", Integer()),
            ("scope", Text()));
        AddOptional(schema, "sheet_placement", sheetPlacement);
        // A paged list of dimensions bound to one marker of a view: start_index, examined_count
        // and the nullable next_index describe the page, and dimensions that could not be
        // classified go to unclassified.
        AddOptional(schema, "marker_dimensions", Object(
            ("view_ref", Ref("ref")),
            ("marker", Integer()),
            ("scope", Text()),
            ("start_index", Integer()),
            ("total_dimensions", Integer()),
            ("examined_count", Integer()),
            ("next_index", Nullable(Integer())),
            ("page_complete", Bool()),
            ("items", Array(Object(
                ("dimension_ref", Ref("ref")),
                ("dimension_type", Text()),
                ("anchor_slots", Array(Integer()))))),
            ("unclassified", Array(Object(
                ("dimension_ref", Ref("ref")),
                ("reason", Nullable(Text())))))));
        // Receives the original projection source node; its deep copy already sits inside
        // geometryItem, so no node ends up with two parents.
        AddOptional(schema, "selected_marker_source", Nullable(Object(
            ("view_handle", Text()),
            ("marker", Integer()),
            ("scope", Text()),
            ("visible_uniqueness_evaluated", Bool()),
            ("projection_source", geometryProjectionSource))));
        return schema;
    }

    /// <summary>
    /// Returns the schema for degree-of-freedom analysis: overall remaining and planned counts,
    /// per-component membership with movement lists before and after, and one decision per
    /// candidate index. Every DOF count is nullable, matching the description's rule that
    /// components with incomplete information report null.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject Mobility()
    {
        // Called twice per component, so movements_before and movements_after hold separate nodes.
        System.Text.Json.Nodes.JsonObject Movement() =>
            Object(
                ("name", Text()),
                ("status", Text()),
                ("witnesses", Array(Text())),
                ("requested", Bool()));

        var existingIssue = Object(
            ("constraint_id", Text()),
            ("classification", Text()),
            ("witnesses", Array(Text())),
            ("reason", Text()));
        var component = Object(
            ("members", Array(Text())),
            ("remaining_dof", Nullable(Integer())),
            ("planned_dof", Nullable(Integer())),
            ("reasons", Array(Text())),
            ("movements_before", Array(Movement())),
            ("movements_after", Array(Movement())),
            ("existing_issues", Array(existingIssue)));
        // dof_before and dof_after are nullable, so a decision can carry a classification, reason
        // and witnesses with no count.
        var decision = Object(
            ("candidate_index", Integer()),
            ("classification", Text()),
            ("dof_before", Nullable(Integer())),
            ("dof_after", Nullable(Integer())),
            ("reason", Text()),
            ("witnesses", Array(Text())));
        var schema = Object(
            ("remaining_dof", Nullable(Integer())),
            ("planned_dof", Nullable(Integer())),
            ("state", Text()),
            ("source", Text()),
            ("components", Array(component)),
            ("decisions", Array(decision)));
        schema["description"] =
            "Local geometric freedom with driver values held fixed. Components with incomplete information report a null count.";
        return schema;
    }

    /// <summary>
    /// Returns the schema for a sketch's constraint inventory. The base fields come from Object;
    /// every later property is assigned directly into the properties object, the same effect
    /// AddOptional has in DrawingViews.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject SketchConstraints()
    {
        // Each call yields a new nullable reference schema, so first, second and third are
        // distinct nodes and any of them may be null in an instance.
        System.Text.Json.Nodes.JsonObject Reference() =>
            Nullable(Object(
                ("object_id", Text()),
                ("subentity_id", Nullable(Text())),
                ("polyline_segment_index", Integer()),
                ("point", Nullable(Point(3))),
                ("point_unavailable_reason", Nullable(Text()))));

        // parameter_value and the variable and dimension fields are nullable, while
        // parameter_value_unit is always plain Text.
        var constraint = Object(
            ("mc_id", Text()),
            ("type", Text()),
            ("is_geometrical", Bool()),
            ("is_dimensional", Bool()),
            ("first", Reference()),
            ("second", Reference()),
            ("third", Reference()),
            ("parameter_value", Nullable(Number())),
            ("parameter_value_unit", Text()),
            ("variable_id", Nullable(Text())),
            ("variable_name", Nullable(Text())),
            ("variable_expression", Nullable(Text())),
            ("dimension_id", Nullable(Text())));
        var schema = Object(
            ("source_ref", Ref("ref")),
            ("sketch_id", Text()),
            ("network", Text()),
            ("manager_document_id", Nullable(Text())),
            ("scope_id", Nullable(Text())),
            ("identity_scope", Text()),
            ("reference_coordinate_system", Text()),
            ("solver_status", Text()),
            ("constraints", Array(constraint)));
        // Mobility() builds a fresh tree on this call, so the embedded copy shares no nodes with
        // any other result of Mobility.
        schema["properties"]["mobility"] = Nullable(Mobility());
        schema["properties"]["constraints_complete"] = Bool();
        // An open map: any property name is accepted, and each value must match Text().
        schema["properties"]["inventory_routes"] = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = Text()
        };
        schema["properties"]["inventory_source"] = Text();
        schema["properties"]["inventory_unavailable_reason"] = Nullable(Text());
        schema["properties"]["mobility_unavailable_reason"] = Nullable(Text());
        schema["properties"]["native_fully_constrained"] = Nullable(Bool());
        schema["properties"]["native_mobility_agreement"] = Text();
        schema["properties"]["proposal_binding"] = Nullable(Object(
            ("editable", Bool()),
            ("reason", Nullable(Text()))));
        schema["properties"]["presentation"] =
            ModelSketchVisibilitySchema436.Presentation();
        // Items are constrained only to be objects; no properties are declared for them.
        schema["properties"]["smooth_measurements"] = Nullable(Array(new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object"
        }));
        schema["properties"]["sketch_membership"] = Text();
        return schema;
    }
}

/*
 * Builds the JSON Schema output descriptions for three results: document constraints with their
 * variables, model variables with parameter impact, and model feature history with its sketch,
 * profile, datum plane and diagnosis sections. Each method first composes a base schema from the
 * shared Object, Array, Nullable and scalar helpers, then adds entries by writing straight into
 * the returned schema's "properties" map. None of the three methods reads or writes a field, so
 * they can be called in any order.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    private static JsonObject DocumentConstraints()
    {
        // Reference is a local function rather than a shared variable because first, second and
        // third each call it and get their own node, and System.Text.Json throws when a node that
        // already has a parent is attached to a second parent.
        JsonObject Reference() => Nullable(Object(
            ("object_id", Text()),
            ("source_ref", Nullable(Ref("ref"))),
            ("subentity_id", Nullable(Text())),
            ("polyline_segment_index", Integer()),
            ("point", Nullable(Point(3))),
            ("point_unavailable_reason", Nullable(Text()))));
        // The base schema holds the scalar summary plus the constraints array; the extra sections
        // below are attached to its "properties" node afterwards.
        JsonObject output = Object(
            ("source_refs", Array(Ref("ref"))),
            ("network", Text()),
            ("plane", Text()),
            ("manager_document_id", Nullable(Text())),
            ("scope_id", Nullable(Text())),
            ("identity_scope", Text()),
            ("reference_coordinate_system", Text()),
            ("solver_status", Text()),
            ("scanned_constraints", Integer()),
            ("complete", Bool()),
            ("completeness_scope", Text()),
            ("constraints", Array(Object(
                ("mc_id", Text()),
                ("type", Text()),
                ("is_geometrical", Bool()),
                ("is_dimensional", Bool()),
                ("first", Reference()),
                ("second", Reference()),
                ("third", Reference()),
                ("parameter_value", Nullable(Number())),
                ("parameter_value_unit", Text()),
                ("parameter_value_source", new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("constraint_manager", "document_variable", "unavailable", "not_applicable")
                }),
                ("variable_id", Nullable(Text())),
                ("variable_name", Nullable(Text())),
                ("variable_expression", Nullable(Text())),
                ("dimension_id", Nullable(Text())),
                ("references_outside_selection", Array(Text()))))));
        // inventory_routes is an open map: any key is allowed, and each value must be a string.
        // The "!" assumes Object always emits a "properties" node; without one, these writes throw
        // a NullReferenceException.
        output["properties"]!["inventory_routes"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = Text() };
        output["properties"]!["inventory_source"] = Text();
        output["properties"]!["inventory_unavailable_reason"] = Nullable(Text());
        output["properties"]!["mobility"] = Mobility();
        output["properties"]!["workplane"] = WorkplaneSchema.Input();
        // The nullable variables block repeats the model variable row but also carries
        // metadata_source, downstream_constraints, constraint_ids and source_refs, which tie each
        // variable back to the constraints listed above.
        output["properties"]!["variables"] = Nullable(Object(
            ("scope", Text()),
            ("dependency_direction", Text()),
            ("value_scope", Text()),
            ("variables", Array(Object(
                ("mc_id", Text()),
                ("name", Text()),
                ("type", Text()),
                ("expression", Text()),
                ("value", Nullable(Number())),
                ("value_available", Bool()),
                ("value_unit", Text()),
                ("metadata_source", Text()),
                ("host_object_id", Nullable(Text())),
                ("downstream_variables", Nullable(Array(Text()))),
                ("downstream_objects", Nullable(Array(Text()))),
                ("downstream_constraints", Nullable(Array(Text()))),
                ("constraint_ids", Array(Text())),
                ("source_refs", Array(Ref("ref"))))))));
        return output;
    }

    /// <summary>
    /// Describes the variable list for one document, then widens each variable row and adds the
    /// parameter impact sections after the base build.
    /// </summary>
    private static JsonObject ModelVariables()
    {
        JsonObject output = Object(
            ("network", Text()),
            ("identity_scope", Text()),
            ("dependency_direction", Text()),
            ("value_scope", Text()),
            ("mc_document_id", Text()),
            ("source_ref", Ref("ref")),
            ("variables", Array(Object(
                ("mc_id", Text()),
                ("name", Text()),
                ("type", Text()),
                ("expression", Text()),
                ("value", Nullable(Number())),
                ("value_available", Bool()),
                ("value_unit", Text()),
                ("host_object_id", Nullable(Text())),
                ("downstream_variables", Nullable(Array(Text()))),
                ("downstream_objects", Nullable(Array(Text()))))))
        );
        // Walks output, then "properties", "variables", "items", "properties" to reach the schema
        // of a single variable row. This relies on Array placing its element schema under "items",
        // and AsObject throws if that node is not an object.
        JsonObject properties = output["properties"]!["variables"]!["items"]!["properties"]!.AsObject();
        // Each of these four names becomes its own nullable string property on every variable row.
        foreach (string name in new[] { "owner_kind", "sketch_id", "constraint_id", "control_kind" }) properties[name] = Nullable(Text());
        // native_control is null when there is no native control; otherwise its two native fields
        // are integers.
        properties["native_control"] = Nullable(Object(("native_value_category", Integer()), ("native_extent", Integer()), ("value_unit", Text()), ("scope", Text())));
        output["properties"]!["focused_feature_id"] = Nullable(Text());
        // parameter_impact nests a fixed-hole support report. center and support_normal_wcs are
        // nullable number arrays with no length limit, and each *_unavailable_reason field is the
        // nullable partner of the value it explains.
        output["properties"]!["parameter_impact"] = Object(
            ("variable_id", Text()), ("part_mc_id", Text()), ("variable_consumer_feature_ids", Array(Text())),
            ("downstream_history_ids", Nullable(Array(Text()))), ("other_consumer_ids", Array(Text())),
            ("unavailable_inventories", Array(Object(("variable_id", Text()), ("inventory", Text())))),
            ("history_unavailable_reason", Nullable(Text())), ("fixed_hole_supports", Object(
                ("coverage", Text()), ("holes", Array(Object(("hole_feature_id", Text()), ("support_face_id", Nullable(Text())),
                    ("support_ref_key", Nullable(Text())), ("support_creator_feature_id", Nullable(Text())),
                    ("creator_unavailable_reason", Nullable(Text())), ("center", Nullable(Array(Number()))),
                    ("support_normal_wcs", Nullable(Array(Number()))), ("position_unavailable_reason", Nullable(Text())),
                    ("parameter_path", Text())))), ("unclassified_features", Array(Object(("feature_id", Text()), ("reason", Text())))))));
        output["properties"]!["unavailable_consumer_inventories"] = Array(Text());
        // Each note is keyed by host_object_id and pairs a code string with a reason string.
        output["properties"]!["parameter_binding_notes"] = Array(Object(("host_object_id", Text()), ("code", Text()), ("reason", Text())));
        return output;
    }

    /// <summary>
    /// Builds one schema per history item, wraps the items in a result array, and adds
    /// document-wide sketch, profile, extrusion, deletion and datum plane sections at the top
    /// level.
    /// </summary>
    private static JsonObject ModelHistory()
    {
        // parameters accepts either the profile read schema or any object through anyOf, and the
        // whole field may also be null.
        JsonObject row = Object(
            ("mc_id", Text()),
            ("runtime_type", Text()),
            ("name", Nullable(Text())),
            ("status", Nullable(Text())),
            ("suppressed", Nullable(Bool())),
            ("host_solid_id", Nullable(Text())),
            ("dependencies", Array(Text())),
            ("parameters", Nullable(new JsonObject { ["anyOf"] = new JsonArray(ModelProfileLifecycleSchema340.ReadProperties(), AnyObject()) })),
            ("detail_unavailable_reason", Nullable(Text())));
        row["properties"]!["native_order_before_id"] = Nullable(Text());
        JsonObject output = Object(
            ("ref", Ref("ref")),
            ("mc_id", Text()),
            ("mc_document_id", Text()),
            ("last_item_id", Nullable(Text())),
            ("complete", Bool()),
            ("nodes", Array(row)));
        output["properties"]!["body_name"] = Nullable(Text());
        // Receives the item's properties map after body_name has been set on it.
        AddBodyNameProvenance(output["properties"]!.AsObject(), false);
        output["properties"]!["edit_routes"] = AnyObject();
        output["properties"]!["support_recovery_preview"] = Object(
            ("preflight", Text()), ("rebuild_outcome", Text()), ("part_id", Text()),
            ("owner_document_id", Text()), ("profile_ids", Array(Text())),
            ("affected_history_ids", Array(Text())), ("original_sketch_frame_wcs", Nullable(AnyObject())),
            ("target_workplane_frame_wcs", AnyObject()), ("original_frame_references", AnyObject()),
            ("frame_reference_ids_to_retire", Array(Text())), ("operation", Object(
                ("operation", Text()), ("handles", Array(Text())), ("expected_last_item_id", Text()),
                ("feature_id", Text()), ("definition", AnyObject()))));
        // The diagnosis schema is built from the inside out: sketch support sits inside evidence,
        // evidence inside issue, and issue inside issue_diagnosis.
        JsonObject sketchSupport = Object(("id", Nullable(Text())), ("kind", Nullable(Text())), ("state", Text()), ("detail", Nullable(AnyObject())));
        JsonObject evidence = Object(("notices", Array(Object(("severity", Text()), ("description", Nullable(Text()))))),
            ("notice_state", Text()), ("sketch_support", Nullable(sketchSupport)));
        JsonObject issue = Object(("id", Text()), ("name", Nullable(Text())), ("status", Text()),
            ("role", Text()), ("native_evidence", Nullable(evidence)));
        // Each error link joins an upstream error to a downstream error through an ordered list of
        // ids in dependency_path.
        JsonObject errorLinks = Object(("upstream_error_id", Text()), ("downstream_error_id", Text()), ("dependency_path", Array(Text())));
        JsonObject issueEdges = Object(("consumer_id", Text()), ("dependency_id", Nullable(Text())), ("reason", Text()));
        JsonObject issueDiagnosis = Object(("part_id", Text()), ("state", Text()), ("issues", Array(issue)),
            ("error_links", Array(errorLinks)), ("unresolved_edges", Array(issueEdges)), ("unknown_status_ids", Array(Text())));
        // dependency_trace is a raw object schema whose only listed property is the nullable
        // issue_diagnosis.
        output["properties"]!["dependency_trace"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["issue_diagnosis"] = Nullable(issueDiagnosis) }
        };
        output["properties"]!["reference_planes"] = Array(Object(("name", Text()), ("plane_id", Text()), ("scope", Text())));
        // items repeats the per-history output schema. Every section added below belongs to the
        // whole document, not to a single item.
        JsonObject result = Object(("identity_scope", Text()), ("graph_scope", Text()), ("items", Array(output)));
        result["properties"]!["document_sketch_inventory"] = Nullable(ModelSketchLifecycleSchema362.InventoryOutput());
        result["properties"]!["document_sketches"] = Array(ModelSketchLifecycleSchema362.ReadOutput());
        result["properties"]!["document_profile_inventory"] = Nullable(ModelProfileLifecycleSchema340.InventoryOutput());
        result["properties"]!["document_profiles"] = Array(ModelProfileLifecycleSchema340.ReadProperties());
        result["properties"]!["profile_regions"] = Array(ModelProfileRegionsSchema350.ReadOutput());
        // The element and deletion builders take the same Ref("ref") schema used elsewhere in this
        // file, so their references match the item refs.
        result["properties"]!["profile_elements"] = Array(ModelProfileElementsSchema358.ReadOutput(Ref("ref")));
        result["properties"]!["extrusion_extents"] = Array(ModelExtrusionExtentsSchema351.ReadOutput());
        result["properties"]!["feature_deletions"] = Array(ModelFeatureDeletionSchema378.ReadOutput(Ref("ref")));
        result["properties"]!["sketch_constraint_parameter_edits"] = Array(ModelSketchConstraintParameterSchema379.ReadOutput());
        // The datum plane inventory may be null, while datum_planes and datum_plane_revisions are
        // always arrays, which may be empty.
        result["properties"]!["document_datum_plane_inventory"] = Nullable(ModelDatumPlaneSchema353.Inventory());
        result["properties"]!["datum_planes"] = Array(ModelDatumPlaneSchema353.Read());
        result["properties"]!["datum_plane_revisions"] = Array(ModelDatumPlaneRevisionSchema354.Read(Ref("ref")));
        return result;
    }
}

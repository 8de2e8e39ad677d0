/*
 * Builds JSON Schema fragments as System.Text.Json JsonObject trees that describe tool results:
 * MText formatting, the geometry of nine dimension kinds, projection sources, and the links
 * between a projected dimension and its drawing views. Each fragment is composed from the class's
 * builder helpers, such as Object, Text, Ref, Nullable and Array. Several methods first build with
 * Object and then add more properties by indexing into "properties", so they depend on Object
 * producing that member. FocusedResult chooses a narrowed schema for two operations and passes a
 * detached copy to For.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    private static JsonObject MTextFormattingOutput()
    {
        var schema = Object(
            ("text_style_ref", Ref("ref")),
            ("line_spacing_style", Text()),
            ("line_spacing_factor", Number()),
            ("flow_direction", Text()),
            ("column_type", Text()),
            ("background", Object(
                ("enabled", Bool()),
                ("use_drawing_background", Bool()),
                ("scale_factor", Number()),
                ("color", Color()))));
        var editing = Object(("editable", Bool()));
        // mtext_token is inserted as a raw schema after the editing object is built; the anchored
        // pattern accepts exactly 64 characters from 0-9 and A-F, so a 63-character token or one
        // with lowercase hex fails.
        editing["properties"]!["mtext_token"] = new JsonObject {
            ["type"] = "string",
            ["pattern"] = "^[0-9A-F]{64}$"
        };
        editing["properties"]!["unavailable_reason"] = Text();
        // The editing object is attached only after its extra properties are added, so it is
        // complete before it becomes a child of the schema.
        schema["properties"]!["editing"] = editing;
        return schema;
    }

    private static JsonObject DimensionGeometry()
    {
        var schema = new JsonObject();
        // Each oneOf branch is one named dimension kind wrapped by Dimension, and a value must
        // match exactly one branch. Point3AngularDimension and ArcDimension list the same four
        // point fields, so only what Dimension adds for each name can tell them apart.
        schema["oneOf"] = new JsonArray(
            Dimension("AlignedDimension", Object(
                ("xline1_point", Point(3)), ("xline2_point", Point(3)), ("dimline_point", Point(3)))),
            Dimension("RotatedDimension", Object(
                ("xline1_point", Point(3)), ("xline2_point", Point(3)), ("dimline_point", Point(3)), ("rotation", Number()))),
            Dimension("RadialDimension", Object(("center", Point(3)), ("chord_point", Point(3)), ("leader_length", Number()))),
            Dimension("DiametricDimension", Object(("chord_point", Point(3)), ("far_chord_point", Point(3)), ("leader_length", Number()))),
            Dimension("LineAngularDimension2", Object(
                ("xline1_start", Point(3)), ("xline1_end", Point(3)), ("xline2_start", Point(3)), ("xline2_end", Point(3)), ("arc_point", Point(3)))),
            Dimension("Point3AngularDimension", Object(
                ("center_point", Point(3)), ("xline1_point", Point(3)), ("xline2_point", Point(3)), ("arc_point", Point(3)))),
            Dimension("ArcDimension", Object(
                ("center_point", Point(3)), ("xline1_point", Point(3)), ("xline2_point", Point(3)), ("arc_point", Point(3)))),
            Dimension("RadialDimensionLarge", Object(
                ("center", Point(3)), ("chord_point", Point(3)), ("override_center", Point(3)), ("jog_point", Point(3)), ("jog_angle", Number()))),
            Dimension("OrdinateDimension", Object(
                ("origin", Point(3)), ("defining_point", Point(3)), ("leader_end_point", Point(3)), ("using_x_axis", Bool()))));
        return schema;
    }

    private static JsonObject ProjectionSource()
    {
        // Every field except status is nullable, so an unavailable source can report its status
        // and reason with all native identifiers set to null.
        var schema = Object(
            ("status", Text()),
            ("unavailable_reason", Nullable(Text())),
            ("view_marker", Nullable(Text())),
            ("source_ref", Nullable(Ref("ref"))),
            ("native_edge_id", Nullable(Text())),
            ("native_ref_key", Nullable(Text())));
        // These three nullable identifiers are added through the indexer after construction
        // instead of in the tuple list above.
        schema["properties"]!["creating_feature_id"] = Nullable(Text());
        schema["properties"]!["native_subelement_id"] = Nullable(Text());
        schema["properties"]!["native_subelement_kind"] = Nullable(Text());
        return schema;
    }

    private static JsonObject ProjectedDimensionViewAssociation()
    {
        // kind is a const and status is limited to "observed" or "unavailable"; classification is
        // either null or one of two named strings.
        var schema = Object(
            ("kind", new JsonObject { ["const"] = "mcs_dimension_view" }),
            ("active", Bool()),
            ("status", new JsonObject {
                ["enum"] = new JsonArray("observed", "unavailable")
            }),
            ("native_associative", Nullable(Bool())),
            ("native_view_classifier", Nullable(Bool())),
            ("classification", Nullable(new JsonObject {
                ["enum"] = new JsonArray("native_drawing_view_classifier", "stored_native_view_anchors")
            })),
            ("dimension_mc_id", Nullable(Text())),
            ("owner_document_id", Nullable(Text())),
            ("links_complete", Bool()),
            ("drawing_view_mc_id", Nullable(Text())),
            ("native_view_snap_indicator", Nullable(Integer())),
            ("dimension_type", Nullable(Integer())),
            ("anchors", Array(Object(
                ("slot", Integer()), ("is_null", Bool()), ("source_mc_id", Nullable(Text())),
                ("gs_marker", Nullable(Integer())), ("parameter", Nullable(Number())),
                ("data", Nullable(Text())), ("complex_reference", Nullable(Text())),
                ("viewport_reference", Nullable(Text())), ("evaluated_point_wcs", Nullable(Point(3))),
                ("dimension_snap_point", Nullable(Point(3))),
                ("dimension_snap_point_scope", Text()),
                ("evaluation_unavailable_reason", Nullable(Text()))))),
            ("links", Array(Object(
                ("view_ref", Ref("ref")), ("view_mc_id", Text()), ("owner_document_id", Text()),
                ("native_anchor_count", Integer()), ("source_refs", Array(Ref("ref"))),
                ("source_mc_ids", Array(Text())), ("view_status", Text()),
                ("is_suppressed", Bool()), ("auto_update_enabled", Bool()),
                ("scale", Number()), ("drawing_scale", Number()), ("healthy", Bool()),
                ("source_gs_marker", Nullable(Integer())),
                ("source_gs_marker_unavailable_reason", Nullable(Text()))))),
            ("unavailable_reason", Nullable(Text())),
            ("stored_anchor_parameters_available", Bool()),
            ("stored_anchor_parameters_unavailable_reason", Nullable(Text())),
            ("scope", Text()));
        // measurement is either null or any object, with no structure checked.
        schema["properties"]!["measurement"] = Nullable(AnyObject());
        // The path goes links, then items, then properties, so the next additions extend every
        // element of the links array rather than the top-level schema.
        var linkProperties = schema["properties"]!["links"]!["items"]!["properties"]!;
        linkProperties["source_parts"] = Array(Object(
            ("ref", Ref("ref")), ("mc_id", Text()), ("body_name", Nullable(Text())),
            ("dwg_material_handle", Nullable(Text()))));
        // AddBodyNameProvenance extends the properties of each source_parts item in place after
        // body_name is defined; false is passed as it stands.
        AddBodyNameProvenance(linkProperties["source_parts"]!["items"]!["properties"]!, false);
        // design_source points to the shared definition named projected_design_source instead of
        // nesting a schema, and projection_source embeds a fresh ProjectionSource tree.
        linkProperties["marker_sources"] = Array(Object(
            ("marker", Integer()), ("projection_source", ProjectionSource()),
            ("design_source", Ref("projected_design_source"))));
        return schema;
    }

    /// <summary>
    /// Each parameter pairs a numeric value with its unit; variable is null when no named variable
    /// drives it, and otherwise gives its id with an optional name and expression.
    /// </summary>
    private static JsonObject ProjectedFeature() => Object(
        ("mc_id", Text()), ("name", Nullable(Text())),
        ("runtime_type", Text()), ("status", Text()), ("suppressed", Bool()),
        ("parameters", Array(Object(
            ("property", Text()), ("value", Number()), ("unit", Text()),
            ("variable", Nullable(Object(("mc_id", Text()), ("name", Nullable(Text())), ("expression", Nullable(Text()))))))))
    );

    /// <summary>
    /// Most evidence fields come with a matching unavailable_reason field, so a null
    /// creating_feature or measurement_driver can carry an explanation beside it.
    /// </summary>
    private static JsonObject ProjectedDesignSource() => Object(
        ("view_source_ref", Nullable(Ref("ref"))), ("section_mc_id", Nullable(Text())),
        ("marker_source_evidence", Nullable(Text())),
        ("original_marker_topology", Nullable(Ref("original_marker_topology"))),
        ("creating_feature", Nullable(Ref("projected_feature"))),
        ("feature_unavailable_reason", Nullable(Text())),
        ("measurement_driver", Nullable(Object(
            ("feature_mc_id", Text()), ("property", Text()), ("value", Number()),
            ("unit", Text()), ("evidence", Text())))),
        ("measurement_driver_unavailable_reason", Nullable(Text())));

    internal static JsonElement? FocusedResult(string operation, string variant)
    {
        // Only these two operation names return a narrowed schema; any other name gives null, and
        // the method then returns null rather than a full schema.
        var focused = operation switch
        {
            "analyze_geometry" => GeometryModeSchema.Select(GeometryAnalysis(), variant),
            "inspect_solid_topology" => SolidTopology(variant),
            _ => null,
        };
        // DeepClone gives For a new node with no parent. A JsonNode can belong to only one parent,
        // so attaching a node that is already in a tree would throw, and the copy keeps later
        // changes off the selected schema.
        return focused is null ? null : For(operation, focused.DeepClone().AsObject());
    }

    /// <summary>
    /// Passing null for the focused part gives the operation's full result schema, with no variant
    /// narrowing.
    /// </summary>
    public static JsonElement For(string operation) => For(operation, null);
}

/*
 * Builds JSON Schema fragments as System.Text.Json node trees that describe the output data of
 * camera, colour, spline and solid-topology results. Each method assembles a new JsonObject from
 * the class's schema helpers such as Object, Array, Nullable and Point, so every call returns its
 * own tree. SolidTopology builds the B-rep and model-level face and edge shapes in one pass and
 * reuses item schemas by deep cloning. It then returns one shape chosen by a variant key, or all
 * of them as alternatives under oneOf.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    /// <summary>
    /// Observed renderer state: eye, target and up are 3-component points and viewport_pixels is a
    /// 2-component pair. requested_projection_matches is nullable, so a result where no projection
    /// was requested still validates.
    /// </summary>
    private static JsonObject CameraRendererData() => Object(
        ("view_document_id", Text()),
        ("view_window_handle", Text()),
        ("eye_mm", Point(3)),
        ("target_mm", Point(3)),
        ("up_direction_wcs", Point(3)),
        ("perspective", Bool()),
        ("native_scale_or_angle", Number()),
        ("pixel_size_mm", Number()),
        ("viewport_pixels", Point(2)),
        ("requested_projection_matches", Nullable(Bool())),
        ("observation_scope", Text()));

    /// <summary>
    /// Uses const values to pin projection to orthographic and both clip flags to false, so a
    /// validator rejects any view that is perspective or clipped.
    /// </summary>
    private static JsonObject CameraViewData()
    {
        var token = Text();
        // The token must be exactly 64 uppercase hexadecimal characters, so a lowercase digest or
        // a 63-character string fails validation.
        token["pattern"] = "^[0-9A-F]{64}$";
        var width = Number();
        // For example, a view height of 100 with a 1.6 pixel aspect ratio gives a width of 160.
        width["description"] = "Effective orthographic width in drawing units: view height times current viewport pixel aspect ratio; a saved DXF record may contain a stale width.";
        var styleHandle = Text();
        styleHandle["description"] = "Opaque native view style handle within this camera lifetime; never resolve it as a drawing entity handle.";
        var renderMode = Text();
        renderMode["description"] = "Actual NativeView render mode; FaceNEdgeFine means shaded surfaces with edges.";
        return Object(
            ("camera_token", token),
            ("viewport_number", Integer()),
            ("viewport_handle", Nullable(Text())),
            ("target_wcs", Point(3)),
            ("direction_wcs", Point(3)),
            ("center_view", Point(2)),
            ("width", width),
            ("height", Number()),
            ("twist_radians", Number()),
            ("projection", new JsonObject { ["const"] = "orthographic" }),
            ("front_clip_enabled", new JsonObject { ["const"] = false }),
            ("back_clip_enabled", new JsonObject { ["const"] = false }),
            ("front_clip_distance", Number()),
            ("back_clip_distance", Number()),
            ("render_mode", renderMode),
            ("visual_style_handle", Nullable(styleHandle)));
    }

    /// <summary>
    /// Both the ACI index and the RGB triple are nullable, so a colour described only by its method
    /// string still validates.
    /// </summary>
    private static JsonObject Color() => Object(
        ("method", Text()),
        ("aci", Nullable(Integer())),
        ("rgb", Nullable(Point(3))));

    /// <summary>
    /// Takes the spline shape from the curve inspection schema, so both schemas share one
    /// definition.
    /// </summary>
    private static JsonObject SplineGeometry() => NativeCurveInspectionSchema342.Spline();

    /// <summary>
    /// The variant selects a single result shape, such as "brep.face_query". Passing null returns a
    /// oneOf over the solid body and all four query results.
    /// </summary>
    private static JsonObject SolidTopology(string? variant = null)
    {
        // Per-face items of the B-rep solid body. The indexers below assume that Array places the
        // item schema under "items" and that Object exposes a "properties" map. If either key were
        // missing, the null-forgiving indexing would throw.
        var faces = Array(
            Object(
                ("native_id", Text()),
                ("surface_runtime_type", Text()),
                ("area", Nullable(Number())),
                ("area_unavailable_reason", Nullable(Text())),
                ("bounds", Object(("min", Point(3)), ("max", Point(3)))),
                ("forward", Bool())));
        // bounds_kind and analytic_surface are added to the item's property map after construction
        // because they carry a description or an enum.
        faces["items"]!["properties"]!["bounds_kind"] = new JsonObject
        {
            ["type"] = "string",
            ["description"] = "planar_boundary gives extrema of the complete planar face boundary; body_conservative encloses a curved face using the source body bounds and cannot locate that face precisely. Omitted by older bridges."
        };
        faces["items"]!["properties"]!["analytic_surface"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("plane", "circular_cylinder"),
            ["description"] = "Native supporting surface hint when available. Use the face's native_id with analyze_geometry to read a diameter or measure supporting axes and planes."
        };
        var boundaryEdges = Array(
            Object(
                ("native_id", Text()),
                ("curve_runtime_type", Text()),
                ("start_vertex", Nullable(Point(3))),
                ("end_vertex", Nullable(Point(3))),
                ("forward", Bool())));
        // The circle detail is nullable because only circular edges have a center, normal and
        // radius.
        boundaryEdges["items"]!["properties"]!["circle"] = Nullable(Object(
            ("center", Point(3)),
            ("normal", Point(3)),
            ("radius", Number())));
        // The solid body keeps its snapshot token to the same 64-character uppercase hex pattern
        // as the camera token.
        var solidBody = Object(
            ("source_ref", Ref("ref")),
            ("coordinate_system", Text()),
            ("reference_scope", Text()),
            ("snapshot_token", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" }),
            ("complete", Bool()),
            ("record_history", Bool()),
            ("show_history", Bool()),
            ("faces", faces),
            ("edges", boundaryEdges));
        var modelFaces = Array(
            Object(
                ("marker", Text()),
                ("model_face_id", Text()),
                ("surface_type", Nullable(Text())),
                ("plane", Nullable(Object(("origin", Point(3)), ("normal", Point(3))))),
                ("detail_unavailable_reason", Nullable(Text()))));
        // Cylinder detail is nullable and attached afterwards, like the circle on boundary edges.
        modelFaces["items"]!["properties"]!["cylinder"] = Nullable(Object(
            ("axis_origin", Point(3)),
            ("axis_direction", Point(3)),
            ("radius", Number()),
            ("length", Number())));
        var modelEdges = Array(
            Object(
                ("marker", Text()),
                ("model_edge_id", Text()),
                ("curve_type", Text()),
                ("start", Point(3)),
                ("end", Point(3)),
                ("length", Number()),
                ("circle", Nullable(Object(
                    ("center", Point(3)),
                    ("normal", Point(3)),
                    ("radius", Number()))))));
        // Attaching here makes modelEdges a child of this node, which is why the edge query below
        // has to clone it.
        solidBody["properties"]!["native_model_edges"] = Object(
            ("source_ref", Ref("ref")),
            ("body_mc_id", Text()),
            ("last_item_id", Text()),
            ("edge_token", Text()),
            ("edges", modelEdges));
        // modelFaces becomes a child of native_model_faces here. Its item schema is cloned before
        // the face query reuses it.
        solidBody["properties"]!["native_model_faces"] = Object(
            ("source_ref", Ref("ref")),
            ("body_mc_id", Text()),
            ("last_item_id", Text()),
            ("face_token", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" }),
            ("identity_scope", Text()),
            ("complete", Bool()),
            ("faces", modelFaces));
        // A paged candidate list: start_index and a nullable next_index describe the page. Each
        // candidate embeds a deep clone of the model face item, because a JsonNode can have only
        // one parent and attaching the original again would throw.
        var modelFaceQueryCandidate = Object(
            ("source_ref", Ref("ref")),
            ("body_mc_id", Text()),
            ("face_token", Text()),
            ("selection_scope", Text()),
            ("surface", Text()),
            ("distance_reference", Text()),
            ("scanned_faces", Integer()),
            ("unavailable_supports", Integer()),
            ("inventory_complete", Bool()),
            ("total_matches", Integer()),
            ("start_index", Integer()),
            ("next_index", Nullable(Integer())),
            ("complete", Bool()),
            ("candidates", Array(
                Object(
                    ("face", modelFaces["items"]!.DeepClone().AsObject()),
                    ("datum_distance", Nullable(Number())),
                    ("feature", Nullable(AnyObject())),
                    ("feature_unavailable_reason", Nullable(Text()))))));
        // Reuses the model edge array schema through a clone, because the original is already
        // attached under native_model_edges.
        var modelEdgeQueryResult = Object(
            ("source_ref", Ref("ref")),
            ("body_mc_id", Text()),
            ("last_item_id", Text()),
            ("source_revision", Text()),
            ("edge_token", Text()),
            ("boundary_of_face_id", Text()),
            ("curve", Nullable(Text())),
            ("boundary_edges", Integer()),
            ("unavailable_curve_classifications", Integer()),
            ("inventory_complete", Bool()),
            ("total_matches", Integer()),
            ("start_index", Integer()),
            ("next_index", Nullable(Integer())),
            ("complete", Bool()),
            ("edges", modelEdges.DeepClone().AsObject()));
        // A single B-rep face match. It is placed into bRepFaceQueryResult only once, so it needs
        // no clone.
        var bRepFaceFeature = Object(
            ("native_id", Text()),
            ("measurement_face", Object(("handle", Text()), ("native_id", Text()))),
            ("support_origin", Point(3)),
            ("support_direction", Point(3)),
            ("radius", Nullable(Number())),
            ("datum_distance", Nullable(Number())),
            ("cylinder_role", Nullable(Text())),
            ("boundary_edge_ids", Array(Text())));
        // page_filters_resolved, candidates and unresolved split one page into features that were
        // matched and face ids that came back with a reason object instead.
        var bRepFaceQueryResult = Object(
            ("source_ref", Ref("ref")),
            ("identity_space", new JsonObject { ["const"] = "brep" }),
            ("snapshot_token", Text()),
            ("surface", Text()),
            ("coordinate_system", Text()),
            ("candidate_faces_before_geometry_filters", Integer()),
            ("start_index", Integer()),
            ("next_index", Nullable(Integer())),
            ("complete", Bool()),
            ("page_filters_resolved", Bool()),
            ("candidates", Array(bRepFaceFeature)),
            ("unresolved", Array(Object(("native_id", Text()), ("reason", AnyObject())))),
            ("result_scope", Text()));
        // length and the vertices are nullable, while bounds is always required, so a closed or
        // unmeasured edge still validates.
        var bRepEdgeFeature = Object(
            ("native_id", Text()),
            ("curve_type", Text()),
            ("start_vertex", Nullable(Point(3))),
            ("end_vertex", Nullable(Point(3))),
            ("length", Nullable(Number())),
            ("circular_support", Nullable(Object(("center", Point(3)), ("normal", Point(3)), ("radius", Number())))),
            ("bounds", Object(("min", Point(3)), ("max", Point(3)))));
        var bRepEdgeQueryResult = Object(
            ("source_ref", Ref("ref")),
            ("identity_space", new JsonObject { ["const"] = "brep" }),
            ("snapshot_token", Text()),
            ("native_change_count", Nullable(Integer())),
            ("coordinate_system", Text()),
            ("boundary_of_face_id", Text()),
            ("curve", Nullable(Text())),
            ("boundary_edges", Integer()),
            ("total_matches", Integer()),
            ("start_index", Integer()),
            ("next_index", Nullable(Integer())),
            ("complete", Bool()),
            ("edges", Array(bRepEdgeFeature)));
        // Only the selected object is returned. With null, each of the five shapes is placed into
        // the oneOf array exactly once, so no node ends up with two parents.
        var data = variant switch
        {
            "brep.face_query" => bRepFaceQueryResult,
            "brep.edge_query" => bRepEdgeQueryResult,
            "model.face_query" => modelFaceQueryCandidate,
            "model.edge_query" => modelEdgeQueryResult,
            null => new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    solidBody,
                    modelFaceQueryCandidate,
                    modelEdgeQueryResult,
                    bRepFaceQueryResult,
                    bRepEdgeQueryResult)
            },
            _ => null
        };
        return data!;
    }
}

/*
 * Builds the JSON Schemas for two point-cloud tools, one that inspects a cloud insertion and one
 * that analyses its points, covering both the request input and the returned data. Small private
 * factories each return a fresh JsonNode tree. Object turns a list of named fields into a closed
 * object schema that requires every field. The public builders start from those shapes, then add
 * optional properties and conditional allOf rules. InspectInput and AnalysisInput serialize the
 * finished tree to a JsonElement, while InspectData and AnalysisData return mutable JsonObject
 * trees that embed deep copies of a caller-supplied reference schema.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>MCP JSON Schemas for point-cloud disclosure.</summary>
internal static class PointCloudSchemas
{
    /// <summary>
    /// These two texts become the top-level "description" of the input schemas, set at the end of
    /// InspectInput and AnalysisInput.
    /// </summary>
    internal const string InspectDescription = "Read one top-level Model point-cloud insertion. mode=metadata (default) discloses loaded state, available source metadata, drawing units and insertion bounds; unavailable observations remain null. The observed native counter is not a verified raw-point total. mode=features requires an already-loaded source and pages existing native feature identities and observed geometry, without fitting or changing features. Keep the same explicit bridge/document/revision/handle and request on cursor continuation. No loading, import, display, clipping or storage mutation.";

    internal const string AnalysisDescription = "Read raw point-cloud data in drawing_units. points pages actual insertion iterator Vertex coordinates and native indices. section reads an oriented slab. compare_section compares slab points in a WCS region with an actual Model solid section and reports signed residuals, witness indices and gaps by arclength segment. statistics can find the nearest point to query_point. measure reads native point_distance, point_plane_distance or a stored feature_diameter. Continue each query/revision-bound scan cursor until complete, including empty incomplete pages. CloudInfo matrices are diagnostic. The operation leaves cloud data and CAD entities intact.";

    private static JsonObject Object(params (string Name, JsonNode Node)[] fields) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = new JsonObject(fields.Select(f => KeyValuePair.Create(f.Name, (JsonNode?)f.Node))),
        ["required"] = new JsonArray(fields.Select(f => (JsonNode?)JsonValue.Create(f.Name)).ToArray())
    };

    /// <summary>
    /// Returns a plain string schema and adds "description" only when one is given, so Text()
    /// yields just {"type":"string"}.
    /// </summary>
    private static JsonObject Text(string? description = null)
    {
        var schema = new JsonObject { ["type"] = "string" };
        if (description != null)
        {
            schema["description"] = description;
        }
        return schema;
    }

    private static JsonObject Number() => new() { ["type"] = "number" };

    private static JsonObject Boolean() => new() { ["type"] = "boolean" };

    /// <summary>
    /// Mutates the passed schema in place and returns that same instance. Callers only hand it
    /// freshly built nodes, so no other schema picks up the description.
    /// </summary>
    private static JsonObject Described(JsonObject schema, string description)
    {
        schema["description"] = description;
        return schema;
    }

    /// <summary>
    /// The item schema becomes the child of the new array schema, so it must be a node that has no
    /// parent yet.
    /// </summary>
    private static JsonObject Array(JsonNode item) => new() { ["type"] = "array", ["items"] = item };

    /// <summary>
    /// A coordinate triple of exactly three numbers. Like every factory here it builds a new node
    /// on each call, because a System.Text.Json node can belong to only one parent and reusing one
    /// instance in two places would throw.
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array",
        ["minItems"] = 3,
        ["maxItems"] = 3,
        ["items"] = Number()
    };

    /// <summary>
    /// The pattern accepts "0" or up to twenty digits without a leading zero, so "42" matches while
    /// "042" and "" do not. Indices are strings rather than JSON integers, so large values are not
    /// passed through floating-point numbers.
    /// </summary>
    private static JsonObject Index() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^(0|[1-9][0-9]{0,19})$",
        ["description"] = "Returned native index in this cloud and revision. Canonical UInt64 decimal text, maximum 18446744073709551615."
    };

    /// <summary>
    /// Valid IDs run from 0 to 4294967294 inclusive, so the sentinel value is rejected as an input
    /// ID.
    /// </summary>
    private static JsonObject FeatureId() => new()
    {
        ["type"] = "integer",
        ["minimum"] = 0,
        ["maximum"] = 4294967294L,
        ["description"] = "Current native feature ID from mode=features;4294967295 is the null sentinel."
    };

    /// <summary>
    /// "default" is only an annotation: a validator does not insert 100, so the consumer must apply
    /// the default itself when page_size is absent.
    /// </summary>
    private static JsonObject PageSize() => new()
    {
        ["type"] = "integer",
        ["minimum"] = 1,
        ["maximum"] = int.MaxValue,
        ["default"] = 100,
        ["description"] = "Requested page size; actual byte and scan-time budgets can return a shorter or empty incomplete page. This does not impose a total cloud-size limit."
    };

    /// <summary>
    /// Cursor text must be between 1 and 8192 characters, so an empty string is not a valid
    /// continuation.
    /// </summary>
    private static JsonObject Cursor() => new()
    {
        ["type"] = "string",
        ["minLength"] = 1,
        ["maxLength"] = 8192,
        ["description"] = "Opaque continuation from the preceding response. Keep every query field and the bridge/document/revision/handle unchanged; continue until complete=true. It is not a native point index."
    };

    /// <summary>
    /// The shared request base, with all four fields required through Object. Unlike Index,
    /// expected_revision allows leading zeros ("007" matches), and handle accepts 1 to 16 hex
    /// digits in either case.
    /// </summary>
    private static JsonObject Context() => Object(
        ("bridge_instance_id", new JsonObject { ["type"] = "string", ["format"] = "uuid" }),
        ("document_id", new JsonObject { ["type"] = "string", ["format"] = "uuid" }),
        ("expected_revision", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9]{1,20}$" }),
        ("handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$", ["description"] = "One existing top-level Model cloud insertion handle; not its definition handle or a file path." }));

    /// <summary>
    /// The condition omits both "required" and "type" for mode. When mode is absent, "properties"
    /// has nothing to check and the condition holds. For example, {} satisfies IsMode("metadata"),
    /// which matches the metadata default in InspectInput.
    /// </summary>
    private static JsonObject IsMode(string mode) => new() { ["properties"] = new JsonObject { ["mode"] = new JsonObject { ["const"] = mode } } };

    /// <summary>
    /// Fails as soon as any one of the named keys is present, whatever its value.
    /// Forbidden("page_size","cursor") rejects {"cursor":"x"} and accepts {}.
    /// </summary>
    private static JsonObject Forbidden(params string[] names) => new()
    {
        ["not"] = new JsonObject { ["anyOf"] = new JsonArray(names.Select(n => (JsonNode)new JsonObject { ["required"] = new JsonArray(n) }).ToArray()) }
    };

    internal static JsonElement InspectInput()
    {
        // Context requires only the four locator fields. mode, page_size and cursor are added to
        // properties but not to required, so all three stay optional.
        var value = Context();
        var p = value["properties"]!.AsObject();
        p["mode"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("metadata", "features"), ["default"] = "metadata" };
        p["page_size"] = PageSize();
        p["cursor"] = Cursor();
        // Metadata requests may not carry paging fields. Because an absent mode also satisfies
        // IsMode("metadata"), a request with a cursor must state mode=features explicitly.
        value["allOf"] = new JsonArray(new JsonObject
        {
            ["if"] = IsMode("metadata"),
            ["then"] = Forbidden("page_size", "cursor")
        });
        value["description"] = InspectDescription;
        return JsonSerializer.SerializeToElement(value);
    }

    internal static JsonElement AnalysisInput()
    {
        // Local helper for the fixed "kind" discriminator of each measurement variant.
        static JsonObject Kind(string kind) => new() { ["type"] = "string", ["const"] = kind };

        var value = Context();
        var p = value["properties"]!.AsObject();
        // Unlike the inspect schema, mode and units are appended to the required list that Context
        // already holds, so both must appear in every analysis request.
        var required = value["required"]!.AsArray();
        required.Add("mode");
        required.Add("units");

        p["mode"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("points", "section", "statistics", "measure", "compare_section") };
        // Object makes solid_handle, segment_length and capture_distance required.
        // exclusiveMinimum 0 rejects zero and negative lengths.
        p["comparison"] = Object(
            ("solid_handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }),
            ("segment_length", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 }),
            ("capture_distance", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 }));
        // Added after Object, so start_segment is not in the comparison's required list and may be
        // omitted.
        p["comparison"]!["properties"]!["start_segment"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 };
        p["comparison"]!["description"] = "Compare the cloud slab inside the WCS region to a section through this Model Solid3d. segment_length is the maximum arclength per coverage bin, capture_distance is the largest accepted point-to-profile distance. Both are drawing units. Continue scan.next_cursor for this segment group, then comparison.next_start_segment for remaining groups.";
        p["units"] = new JsonObject { ["type"] = "string", ["const"] = "drawing_units", ["description"] = "Coordinates, slab thickness and linear results use actual drawing units. No millimeter or import-source unit assumption or conversion is made." };
        // All four slab fields are required whenever a section object is present. thickness must
        // be strictly positive.
        p["section"] = Object(
            ("origin", Point()),
            ("normal", Point()),
            ("x_axis", Point()),
            ("thickness", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 }));
        p["section"]!["description"] = "Oriented WCS slab centered on origin. Nonzero normal and perpendicular x_axis are normalized; y_axis=normal cross x_axis. thickness is the total width, so accepted points have absolute normal offset<=thickness/2. Statistics can use the same slab. No drawing/UCS/visibility change.";
        p["region"] = Object(("min", Point()), ("max", Point()));
        p["region"]!["description"] = "Optional inclusive WCS box, min<=max on each axis; intersects the slab when both are present. It filters actual returned/scanned points, without changing cloud clipping.";
        p["page_size"] = PageSize();
        p["cursor"] = Cursor();
        // Point() creates a new node, so attaching the description next affects only query_point.
        p["query_point"] = Point();
        p["query_point"]!["description"] = "Statistics only: WCS query point for the nearest actual raw point in the requested subset. A partial scan is not a final nearest-point answer.";
        p["include_attributes"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "points/section only: request available native point attributes. Unavailable attributes are reported explicitly; default pages contain indices and coordinates only." };
        // Each variant is a closed Object with a const kind, so at most one branch can match and
        // oneOf selects the variant by kind. For example,
        // {"kind":"feature_diameter","feature_id":3} matches only the third branch, and adding
        // point_index would make it match none.
        p["measurement"] = new JsonObject
        {
            ["oneOf"] = new JsonArray(Object(("kind", Kind("point_distance")), ("point_index", Index()), ("second_point_index", Index())),
                Object(("kind", Kind("point_plane_distance")), ("point_index", Index()),
                    ("reference_plane", Object(("origin", Point()), ("normal", Point())))),
                Object(("kind", Kind("feature_diameter")), ("feature_id", FeatureId())))
        };
        p["measurement"]!["description"] = "point_distance reads two current native cloud points; point_plane_distance reads one native cloud point and an explicit reference plane with nonzero normal. feature_diameter reads the stored native Cylinder/Sphere radius; it does not fit raw points or establish manufacturing tolerance.";

        // Cross-field rules that hold together. measure requires measurement and forbids the scan
        // fields, and any other mode forbids measurement. section requires a slab. compare_section
        // requires section, region and comparison, and other modes forbid comparison. points
        // forbids section. query_point is allowed only with statistics. include_attributes is
        // allowed only with points or section. Presence is what counts: mode=measure with
        // include_attributes=false still fails. region and section stay allowed for statistics.
        value["allOf"] = new JsonArray(
            new JsonObject
            {
                ["if"] = IsMode("measure"),
                ["then"] = new JsonObject { ["required"] = new JsonArray("measurement"), ["allOf"] = new JsonArray(Forbidden("section", "region", "page_size", "cursor", "query_point", "include_attributes")) },
                ["else"] = Forbidden("measurement")
            },
            new JsonObject { ["if"] = IsMode("section"), ["then"] = new JsonObject { ["required"] = new JsonArray("section") } },
            new JsonObject
            {
                ["if"] = IsMode("compare_section"),
                ["then"] = new JsonObject { ["required"] = new JsonArray("section", "region", "comparison") },
                ["else"] = Forbidden("comparison")
            },
            new JsonObject
            {
                ["if"] = IsMode("points"),
                ["then"] = Forbidden("section")
            },
            new JsonObject
            {
                ["if"] = new JsonObject { ["required"] = new JsonArray("query_point") },
                ["then"] = IsMode("statistics")
            },
            new JsonObject
            {
                ["if"] = new JsonObject { ["required"] = new JsonArray("include_attributes") },
                ["then"] = new JsonObject
                {
                    ["properties"] = new JsonObject { ["mode"] = new JsonObject { ["enum"] = new JsonArray("points", "section") } }
                }
            });
        // SerializeToElement turns the mutable node tree into an immutable JsonElement snapshot.
        value["description"] = AnalysisDescription;
        return JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// Nullable wraps the given schema in anyOf with null. The wrapped node becomes a child here,
    /// so it must be freshly built.
    /// </summary>
    private static JsonObject Nullable(JsonNode value) => new()
    {
        ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" })
    };

    private static JsonObject Integer() => new() { ["type"] = "integer" };

    /// <summary>
    /// Counts are returned as digit strings with the same no-leading-zero pattern as Index, for
    /// example "0" or "1500".
    /// </summary>
    private static JsonObject DecimalCount() => new() { ["type"] = "string", ["pattern"] = "^(0|[1-9][0-9]{0,19})$" };

    /// <summary>
    /// The analysis payload names this pair name/value, while InspectData's drawing_units uses
    /// unit/value.
    /// </summary>
    private static JsonObject DrawingUnit() => Object(
        ("name", Text()),
        ("value", Integer()));

    private static JsonObject Bounds() => Object(
        ("min", Point()),
        ("max", Point()));

    /// <summary>
    /// A two-number pair used for in-plane section coordinates.
    /// </summary>
    private static JsonObject Pair() => new()
    {
        ["type"] = "array",
        ["minItems"] = 2,
        ["maxItems"] = 2,
        ["items"] = Number()
    };

    /// <summary>
    /// Exactly sixteen numbers, used only for the CloudInfo transformation fields in InspectData.
    /// </summary>
    private static JsonObject Matrix() => new()
    {
        ["type"] = "array",
        ["minItems"] = 16,
        ["maxItems"] = 16,
        ["items"] = Number()
    };

    /// <summary>
    /// Every geometry key is required but nullable, so each feature lists all geometry slots and
    /// sets the ones that do not apply to null. plane_ids reuses the FeatureId range.
    /// </summary>
    private static JsonObject Feature()
    {
        var geometry = Object(
            ("coordinate_frame", new JsonObject { ["type"] = "string", ["const"] = "native_feature" }),
            ("origin", Nullable(Point())),
            ("normal", Nullable(Point())),
            ("center", Nullable(Point())),
            ("guide", Nullable(Point())),
            ("start", Nullable(Point())),
            ("end", Nullable(Point())),
            ("point", Nullable(Point())),
            ("radius", Nullable(Number())),
            ("radius1", Nullable(Number())),
            ("radius2", Nullable(Number())),
            ("height", Nullable(Number())),
            ("major_radius", Nullable(Number())),
            ("minor_radius", Nullable(Number())),
            ("plane_ids", Nullable(Array(FeatureId()))));
        // Because of Object, feature_id, kind, native_type, population and deviation must always
        // be present. Of these, population is a decimal string rather than a number.
        return Object(
            ("feature_id", FeatureId()),
            ("kind", Text()),
            ("native_type", Integer()),
            ("name", Nullable(Text())),
            ("population", DecimalCount()),
            ("deviation", Number()),
            ("geometry", Nullable(geometry)));
    }

    /// <summary>
    /// Within a point record, the attribute ranges are 0–65535 for intensity, 0–255 for
    /// classification and 0–4294967295 for rgb, each nullable. attributes itself is null when
    /// attributes were not requested.
    /// </summary>
    private static JsonObject PointRecord() => Object(
        ("point_index", Index()),
        ("point_wcs", Described(Point(), "Actual insertion-scoped native iterator Vertex in WCS. Native samples followed translation and rotation of a loaded insertion. Use the coordinate directly for filtering and measurement.")),
        ("base_point", Described(Point(), "Native BaseVertex observation. Do not infer its WCS mapping from the reported CloudInfo matrices.")),
        ("section_coordinates", Nullable(Pair())),
        ("signed_section_distance", Nullable(Number())),
        ("attributes", Nullable(Object(
            ("intensity", Nullable(new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 65535 })),
            ("classification", Nullable(new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 255 })),
            ("rgb", Nullable(new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 4294967295L }))))));

    /// <summary>
    /// All aggregate fields are nullable except count and note. This lets an empty subset report
    /// count "0" with null bounds, mean and deviation instead of omitting keys.
    /// </summary>
    private static JsonObject Statistics() => Object(
        ("count", DecimalCount()),
        ("bounds", Nullable(Bounds())),
        ("mean", Nullable(Point())),
        ("population_standard_deviation", Nullable(Point())),
        ("section_bounds", Nullable(Object(("min", Pair()), ("max", Pair())))),
        ("signed_section_distance", Nullable(Object(("min", Number()), ("max", Number())))),
        ("query_point", Nullable(Point())),
        ("nearest", Nullable(PointRecord())),
        ("nearest_distance", Nullable(Number())),
        ("note", Text()));

    /// <summary>
    /// status is either available or unavailable. value, signed_value and reason are nullable, so
    /// an unavailable result still carries every key. The reference_plane provenance is fixed to
    /// the explicit-input constant.
    /// </summary>
    private static JsonObject Measurement() => Object(
        ("kind", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("point_distance", "point_plane_distance", "feature_diameter") }),
        ("status", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("available", "unavailable") }),
        ("value", Nullable(Number())),
        ("signed_value", Nullable(Number())),
        ("reason", Nullable(Text())),
        ("point", Nullable(PointRecord())),
        ("second_point", Nullable(PointRecord())),
        ("reference_plane", Nullable(Object(
            ("origin", Point()),
            ("normal", Point()),
            ("provenance", new JsonObject { ["type"] = "string", ["const"] = "explicit_input_reference" })))),
        ("feature", Nullable(Feature())),
        ("provenance", Text()),
        ("coordinate_frame", new JsonObject { ["type"] = "string", ["const"] = "WCS" }),
        ("native_value", Nullable(Number())));

    /// <summary>
    /// The reference schema is deep-cloned for each slot because one JsonNode cannot have two
    /// parents. Inserting the same node as both insertion and definition would throw.
    /// source_units_known is constrained to the constant false.
    /// </summary>
    internal static JsonObject InspectData(JsonNode reference) => Object(
        ("mode", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("metadata", "features") }),
        ("insertion", reference.DeepClone()),
        ("definition", reference.DeepClone()),
        ("loaded", Boolean()),
        ("path", Nullable(Text())),
        ("name", Nullable(Text())),
        ("points", Nullable(DecimalCount())),
        ("bounds", Nullable(Bounds())),
        ("coordinate_system", new JsonObject { ["type"] = "string", ["const"] = "WCS" }),
        ("drawing_units", Object(("unit", Text()), ("value", Integer()))),
        ("source_units_known", new JsonObject { ["type"] = "boolean", ["const"] = false }),
        ("source_units_note", Text()),
        ("scope_note", Text()),
        ("data_scheme", Nullable(DecimalCount())),
        ("local_data_valid", Nullable(Boolean())),
        ("layer_attributes_valid", Nullable(Boolean())),
        ("native_features_valid", Nullable(Boolean())),
        ("depth", Nullable(Integer())),
        ("transformation", Described(Nullable(Matrix()), "Native CloudInfo metadata, not a further transformation to apply to point_wcs or a confirmed BaseVertex-to-WCS mapping.")),
        ("back_transformation", Described(Nullable(Matrix()), "Native CloudInfo inverse metadata; its relationship to Vertex/BaseVertex is a diagnostic observation, not a guaranteed coordinate conversion.")),
        ("features", Nullable(Array(Feature()))),
        ("feature_scope", Text()),
        ("complete", Nullable(Boolean())),
        ("next_cursor", Nullable(Text())));

    /// <summary>
    /// Describes one page of solid-versus-cloud comparison. start_segment, total_segments and
    /// next_start_segment page over segment groups, and a null next_start_segment means no group
    /// remains. Each segment's coverage comes from a fixed three-value enum.
    /// </summary>
    private static JsonObject ProfileComparison(JsonNode reference) => Object(
        ("solid_ref", reference.DeepClone()),
        ("coordinate_space", Object(("kind", Text()), ("origin", Point()), ("x_axis", Point()), ("y_axis", Point()), ("normal", Point()))),
        ("section", Object(("origin", Point()), ("normal", Point()), ("x_axis", Point()), ("thickness", Number()))),
        ("observation_region_wcs", Bounds()),
        ("segment_length", Number()),
        ("capture_distance", Number()),
        ("start_segment", Integer()),
        ("total_segments", Integer()),
        ("next_start_segment", Nullable(Integer())),
        ("outside_capture_distance", DecimalCount()),
        ("ambiguous_points", DecimalCount()),
        ("method", Text()),
        ("segments", Array(Object(
            ("segment", Integer()),
            ("curve_type", Text()),
            ("edge_first_segment", Integer()),
            ("station_from", Number()),
            ("station_to", Number()),
            ("from_uv", Pair()),
            ("to_uv", Pair()),
            ("midpoint_uv", Pair()),
            ("coverage", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("observed", "unobserved_in_subset", "scan_incomplete") }),
            ("observed_points", DecimalCount()),
            ("signed_points", DecimalCount()),
            ("first_point_index", Nullable(Index())),
            ("largest_absolute_residual_point_index", Nullable(Index())),
            ("signed_residual", Nullable(Object(
                ("min", Number()), ("max", Number()), ("mean", Number()))))))));

    /// <summary>
    /// The analysis result schema clones the reference twice here, and ProfileComparison clones it
    /// once more, so each of the three slots gets its own copy. Every listed key is required, so
    /// modes without statistics, measurement or comparison send those keys as null.
    /// selection_method is one of two fixed strings.
    /// </summary>
    internal static JsonObject AnalysisData(JsonNode reference) => Object(
        ("mode", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("points", "section", "statistics", "measure", "compare_section") }),
        ("source_ref", reference.DeepClone()),
        ("definition_ref", reference.DeepClone()),
        ("units", new JsonObject { ["type"] = "string", ["const"] = "drawing_units" }),
        ("drawing_unit", DrawingUnit()),
        ("source_units_known", new JsonObject { ["type"] = "boolean", ["const"] = false }),
        ("source_units_note", Text()),
        ("coordinate_frame", new JsonObject { ["type"] = "string", ["const"] = "WCS" }),
        ("selection_method", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("native_all_iterator_exact_predicate", "native_feature_identity") }),
        ("items", Array(PointRecord())),
        ("scan", Object(
            ("page_scanned_count", DecimalCount()),
            ("total_scanned_count", DecimalCount()),
            ("total_matched_count", DecimalCount()),
            ("complete", Boolean()),
            ("next_cursor", Nullable(Text())),
            ("metadata_point_count", Nullable(DecimalCount())))),
        ("frame_observation", Described(Object(
            ("checked_point_count", DecimalCount()),
            ("vertex_matches_transformed_base", Described(Nullable(Boolean()), "Cumulative diagnostic comparison of native Vertex with CloudInfo-transformed BaseVertex. false is an observed mismatch; null means the comparison is unavailable. Neither rejects returned native points.")),
            ("back_transform_matches_base", Described(Nullable(Boolean()), "Cumulative diagnostic comparison of CloudInfo-back-transformed Vertex with native BaseVertex. false or null does not invalidate the returned native Vertex.")),
            ("status", Text())), "Coordinates use actual insertion-scoped native Vertex. CloudInfo/BaseVertex agreement is diagnostic and may be false or unavailable. Sampled WCS vertices followed rigid placement on the assessed loaded insertion.")),
        ("statistics", Nullable(Statistics())),
        ("measurement", Nullable(Measurement())),
        ("comparison", Nullable(ProfileComparison(reference))));
}

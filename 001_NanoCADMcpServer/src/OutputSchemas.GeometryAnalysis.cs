/*
 * Builds the JSON Schema for the geometry analysis tool's output as one root object whose oneOf
 * lists one variant per analysis mode. Most variants start from the local Common helper, which
 * sets the mode constant, the WCS coordinate system, units and a default solver constant. Each
 * variant then gains its own required fields. Variants built by other schema classes go into the
 * same oneOf array. SolidGeometryAnalysisSchema.ExtendOutput is called once the first five
 * variants are in place and before the rest are added.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static partial class OutputSchemas
{
    private static JsonObject GeometryAnalysis()
    {
        // Every mode variant shares these four fields. The mode const lets a validator pick the
        // right oneOf branch, since only the matching branch accepts a given mode string.
        static JsonObject Common(string mode) => Object(
            ("mode", new JsonObject { ["const"] = mode }),
            ("coordinate_system", new JsonObject { ["const"] = "WCS" }),
            ("units", Object(("name", Text()), ("value", Integer()))),
            ("solver", new JsonObject { ["const"] = "native_kernel" }));
        // Builds a const discriminator for the station status values used below.
        static JsonObject Status(string value) => new() { ["const"] = value };

        var metrics = Common("metrics");
        // Replaces the solver const set by Common with an enum, so metrics may come from the
        // native kernel or the analytic fallback. Distance and containment overwrite solver in the
        // same way.
        metrics["properties"]!["solver"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("native_kernel", "native_kernel_with_analytic_linear_spline_metrics") };
        Required(metrics, "measurements", Array(Object(
            ("ref", Ref("ref")), ("type", Text()), ("length", Number()), ("closed", Bool()), ("area", Nullable(Number())),
            ("area_source", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("native_kernel", "analytic_degree1_simple_xy_polygon", "unavailable") }),
            ("bounds", Object(("min", Point(3)), ("max", Point(3)))),
            ("nearest", Nullable(Object(("point", Point(3)), ("distance", Number())))),
            ("metric_source", new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("native_kernel", "analytic_degree1_nurbs_length_and_bounds") }))));
        Required(metrics, "complete", Bool());
        Required(metrics, "remaining_handles", Array(Text()));
        Required(metrics, "area_scope", Text());
        Required(metrics, "distance_scope", Text());
        var intersections = Common("intersections");
        Required(intersections, "first", Ref("ref"));
        Required(intersections, "second", Ref("ref"));
        Required(intersections, "points", Array(Point(3)));
        Required(intersections, "result_scope", Text());
        // Intersections and distance fix overlap_evaluated to false, while relations fixes it to
        // true. A consumer can tell from this flag alone whether overlaps were considered.
        Required(intersections, "overlap_evaluated", new JsonObject { ["const"] = false });
        Required(intersections, "warning", Text());
        var distance = Common("distance");
        distance["properties"]!["solver"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("native_kernel", "analytic_finite_segments", "analytic_segment_circle", "analytic_segment_arc") };
        Required(distance, "first", Ref("ref"));
        Required(distance, "second", Ref("ref"));
        Required(distance, "first_point", Point(3));
        Required(distance, "second_point", Point(3));
        var distanceValue = Number();
        // The minimum is inclusive, so touching curves can report a distance of 0.
        distanceValue["minimum"] = 0;
        Required(distance, "distance", distanceValue);
        Required(distance, "result_scope", new JsonObject { ["const"] = "minimum_euclidean_distance_between_finite_curves" });
        Required(distance, "overlap_evaluated", new JsonObject { ["const"] = false });
        Required(distance, "warning", Text());
        var relations = Common("relations");
        Required(relations, "first", Ref("ref"));
        Required(relations, "second", Ref("ref"));
        Required(relations, "points", Array(Point(3)));
        var overlapLength = Number();
        // exclusiveMinimum makes an overlap of length 0 invalid, so every overlap entry must span
        // a positive length.
        overlapLength["exclusiveMinimum"] = 0;
        Required(relations, "overlaps", Array(Object(
            ("first_start", Point(3)), ("first_end", Point(3)), ("second_start", Point(3)), ("second_end", Point(3)),
            ("length", overlapLength))));
        Required(relations, "overlap_evaluated", new JsonObject { ["const"] = true });
        Required(relations, "result_scope", new JsonObject { ["enum"] = new JsonArray("finite_curves_in_WCS_XY_Z0", "finite_curves_in_explicit_workplane") });
        Required(relations, "warning", Text());
        var containment = Common("containment");
        Required(containment, "boundary", Ref("ref"));
        Required(containment, "point", Point(3));
        containment["properties"]!["solver"] = new JsonObject { ["const"] = "native_bounds_and_brep" };
        Required(containment, "classification", new JsonObject { ["enum"] = new JsonArray("inside", "outside", "boundary") });
        Required(containment, "method", new JsonObject { ["const"] = "native_bounds_then_brep_face" });
        Required(containment, "tolerance_policy", new JsonObject { ["const"] = "native_kernel_with_conservative_bounds_exclusion" });
        Required(containment, "result_scope", new JsonObject { ["enum"] = new JsonArray("single_simple_contour_in_WCS_XY_Z0", "single_simple_contour_in_explicit_workplane") });
        // ExtendOutput is called on root while only these five variants are present. The variants
        // appended later are outside what it receives.
        var root = new JsonObject { ["oneOf"] = new JsonArray(metrics, intersections, distance, relations, containment) };
        SolidGeometryAnalysisSchema.ExtendOutput(root);
        var stations = Common("curve_stations");
        Required(stations, "source", Ref("ref"));
        Required(stations, "station_from", new JsonObject { ["enum"] = new JsonArray("start", "end") });
        Required(stations, "workplane", Object(("origin", Point(3)), ("x_axis", Point(3)), ("y_axis", Point(3))));
        Required(stations, "length", Number());
        // Each station is matched by its status const. Oriented carries one tangent, corner
        // carries incoming and outgoing tangents, direction_unavailable carries only a point, and
        // out_of_range carries no point at all.
        Required(stations, "stations", Array(new JsonObject
        {
            ["oneOf"] = new JsonArray(
                Object(("distance", Number()), ("status", Status("oriented")), ("point", Point(3)), ("tangent", Point(3))),
                Object(("distance", Number()), ("status", Status("corner")), ("point", Point(3)), ("incoming_tangent", Point(3)), ("outgoing_tangent", Point(3))),
                Object(("distance", Number()), ("status", Status("direction_unavailable")), ("point", Point(3))),
                Object(("distance", Number()), ("status", Status("out_of_range")))),
        }));
        root["oneOf"]!.AsArray().Add(stations);
        root["oneOf"]!.AsArray().Add(BoundaryTraceSchema.Output());
        root["oneOf"]!.AsArray().Add(SolidMeasurementSchema409.Output());
        // SolidSectionSchema contributes two variants, one for each value of its boolean argument.
        root["oneOf"]!.AsArray().Add(SolidSectionSchema.Output(false));
        root["oneOf"]!.AsArray().Add(SolidSectionSchema.Output(true));
        var guideContacts = Common("loft_guide_contacts");
        var sectionStatus = new JsonObject { ["enum"] = new JsonArray("points_reported", "no_points_reported", "unavailable") };
        var guideSections = Array(Object(
            ("section", Ref("ref")),
            ("status", sectionStatus),
            ("points", Array(Point(3))),
            ("reason", Nullable(Text()))));
        var guideContactProperties = guideContacts["properties"]!.AsObject();
        guideContactProperties["guide"] = Ref("ref");
        guideContactProperties["sections"] = guideSections;
        // The sections schema is deep-cloned because a JsonNode may have only one parent, and
        // guideSections is already attached under sections. Adding the same node again would
        // throw.
        guideContactProperties["guides"] = Array(Object(("guide", Ref("ref")), ("sections", guideSections.DeepClone().AsObject())));
        // Guide, sections, guides and loft_sources are set directly as properties rather than
        // through Required, so none is required on its own. The oneOf on the next line then
        // decides which set must be present.
        guideContactProperties["loft_sources"] = Nullable(Object(("guide_handles", Array(Text())), ("section_handles", Array(Text())), ("path_handle", new JsonObject { ["type"] = "null" })));
        // A report must carry either a single guide with its sections or a guides list with
        // loft_sources. Because this is oneOf, an object holding both complete sets matches both
        // branches and fails validation.
        guideContacts["oneOf"] = JsonNode.Parse("[{\"required\":[\"guide\",\"sections\"]},{\"required\":[\"guides\",\"loft_sources\"]}]");
        Required(guideContacts, "overlap_evaluated", new JsonObject { ["const"] = false });
        root["oneOf"]!.AsArray().Add(guideContacts);
        // The selected_contours variant is parsed from a literal and does not use Common. It
        // accepts either the full contour report, from workplane through classification_complete,
        // or just hatch_boundary. Hatch_boundary is either ordered, with at least one group each
        // holding at least one string, or unavailable with a reason and an optional integer
        // component.
        root["oneOf"]!.AsArray().Add(JsonNode.Parse(@"{""type"":""object"",""required"":[""mode""],""oneOf"":[{""required"":[""workplane"",""units"",""endpoint_tolerance"",""components"",""nearest_gaps"",""contacts"",""confirmed_hole_count"",""classification_complete""]},{""required"":[""hatch_boundary""]}],
 ""properties"":{""mode"":{""const"":""selected_contours""},""components"":{""type"":""array""},""nearest_gaps"":{""type"":""array""},""contacts"":{""type"":""array""},""confirmed_hole_count"":{""type"":""integer""},""classification_complete"":{""type"":""boolean""},
 ""hatch_boundary"":{""type"":""object"",""required"":[""status""],""oneOf"":[{""required"":[""boundary_groups""],""properties"":{""status"":{""const"":""ordered""},""boundary_groups"":{""type"":""array"",""minItems"":1,""items"":{""type"":""array"",""minItems"":1,""items"":{""type"":""string""}}}}},{""required"":[""reason""],""properties"":{""status"":{""const"":""unavailable""},""reason"":{""type"":""string""},""component"":{""type"":""integer""}}}]}}}"));
        return root;
    }
}

/*
 * Builds the geometry analysis tool's input schema as one oneOf over eight request shapes and
 * serializes it to a JsonElement. A base curve-analysis object is parsed from literal JSON and
 * then edited in place. The selected_contours, loft_guide_contacts and curve_stations variants are
 * made by deep-cloning that object, or each other, and editing the copies. Boundary tracing, solid
 * measurement and the two solid-section shapes come from their own builders. The order of the
 * clone and edit steps decides which variant inherits which change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class GeometryAnalysisSchema
{
    public static JsonElement Input()
    {
        // The allOf rules tie handle counts to mode. Intersections, distance and relations take
        // exactly two handles and no point. Containment takes exactly one handle plus a point. A
        // workplane limits mode to relations or containment, and without one a containment point
        // must have a third coordinate of 0.
        var schema = JsonNode.Parse("""
{"type":"object","additionalProperties":false,
 "required":["bridge_instance_id","document_id","expected_revision","mode","handles"],
 "properties":{
   "bridge_instance_id":{"type":"string","format":"uuid"},
   "document_id":{"type":"string","format":"uuid"},
   "expected_revision":{"type":"string","pattern":"^[0-9]{1,20}$"},
   "mode":{"type":"string"},
   "handles":{"type":"array","minItems":1,"uniqueItems":true,"items":{"type":"string","pattern":"^[0-9A-Fa-f]{1,16}$"}},
   "point":{"type":"array","minItems":3,"maxItems":3,"items":{"type":"number","minimum":-1e12,"maximum":1e12}}
 },
 "allOf":[{"if":{"properties":{"mode":{"enum":["intersections","distance","relations"]}}},
"then":{"properties":{"handles":{"minItems":2,"maxItems":2}},"not":{"required":["point"]}}},
{"if":{"properties":{"mode":{"const":"containment"}}},
"then":{"required":["point"],"properties":{"handles":{"minItems":1,"maxItems":1}}}},
{"if":{"required":["workplane"]},"then":{"properties":{"mode":{"enum":["relations","containment"]}}},
"else":{"if":{"properties":{"mode":{"const":"containment"}}},"then":{"properties":{"point":{"prefixItems":[{},{},{"const":0}]}}}}}]
}
""")!.AsObject();
        var selectedWorkplane = WorkplaneSchema.Input();
        selectedWorkplane["description"] = "Optional plane for relations/containment on native Line/Circle/Arc/Polyline. Origin uses drawing units; axes are perpendicular unit WCS vectors. Input point and all output witness points remain WCS triples. No projection or UCS change. Omit for existing WCSXY/Z0 behavior.";
        schema["properties"]!["workplane"] = selectedWorkplane;
        // The mode enum is filled from GeometryAnalysisValidation.CurveModes, so the schema
        // accepts exactly the strings in that list.
        schema["properties"]!["mode"]!["enum"] = new JsonArray(GeometryAnalysisValidation.CurveModes.Select(m => (JsonNode?)JsonValue.Create(m)).ToArray());
        // The clone is taken before SolidGeometryAnalysisSchema.Extend runs, so selected_contours
        // and the variants copied from it do not get whatever Extend adds to the base. Removing
        // allOf and point drops the curve-mode rules from the copy.
        var selectedPoint = (JsonObject)schema.DeepClone();
        selectedPoint.Remove("allOf");
        selectedPoint["properties"]!.AsObject().Remove("point");
        selectedPoint["properties"]!["mode"] = new JsonObject { ["const"] = "selected_contours" };
        // A fresh workplane node replaces the cloned one, so selected_contours does not carry the
        // relations/containment description set above.
        selectedPoint["properties"]!["workplane"] = WorkplaneSchema.Input();
        // loft_guide_contacts starts from the selected_contours copy, drops its workplane and adds
        // the guide fields. The oneOf set below accepts guide_handle or guide_handles but rejects
        // a request with both or neither.
        var loftGuide = (JsonObject)selectedPoint.DeepClone();
        loftGuide["properties"]!.AsObject().Remove("workplane");
        loftGuide["properties"]!["mode"] = new JsonObject { ["const"] = "loft_guide_contacts" };
        loftGuide["properties"]!["guide_handle"] = BasicModelingSchema.Handle();
        loftGuide["properties"]!["guide_handles"] = new JsonObject { ["type"]="array",["minItems"]=1,["uniqueItems"]=true,["items"]=BasicModelingSchema.Handle() };
        loftGuide["oneOf"] = JsonNode.Parse("[{\"required\":[\"guide_handle\"]},{\"required\":[\"guide_handles\"]}]");
        loftGuide["description"] = "Inspect point contacts in WCS between one finite spatial guide and each selected closed curve or Region boundary, in handles order. Supply guide_handle for one guide or guide_handles to compare the proposed direct Loft guides at the same revision. With one point reported per guide and section, loft_sources returns the corresponding create fields. An empty point list leaves coincident spans unresolved. The solid kernel decides whether the loft can be built.";
        SolidGeometryAnalysisSchema.Extend(schema);
        // curve_stations is cloned before consumer is added to selected_contours, so it inherits
        // that variant's fields but not the hatch consumer. Its workplane is a separate copy, so
        // rewriting the description here leaves selected_contours unchanged.
        var stations = (JsonObject)selectedPoint.DeepClone();
        stations["properties"]!["mode"] = new JsonObject { ["const"] = "curve_stations" };
        stations["properties"]!["workplane"]!["description"] = "Required plane containing the curve centerline. The origin uses drawing units and the two perpendicular unit axes are in WCS. Station points and tangents are returned in WCS.";
        stations["properties"]!["handles"]!["maxItems"] = 1;
        stations["properties"]!["station_from"] = new JsonObject { ["enum"] = new JsonArray("start", "end") };
        stations["properties"]!["distances"] = JsonNode.Parse("{\"type\":\"array\",\"minItems\":1,\"items\":{\"type\":\"number\"}}");
        // The additions land in the cloned required array. curve_stations therefore requires the
        // base identifiers, mode, handles, station_from, distances and workplane. With the
        // inherited minItems of 1 and maxItems of 1, handles must hold exactly one entry.
        foreach (var required in new[] { "station_from", "distances", "workplane" }) stations["required"]!.AsArray().Add(required);
        stations["description"] = "Locate distances along one open Line, Arc or lightweight Polyline centerline in an explicit plane. Distances are in drawing units from the chosen end. Results follow input order. Points and unit tangents use WCS; traversal from end reverses tangent directions. A corner has separate incoming and outgoing directions. Distances outside [0,length] have no witness. These positions do not create DWG associations.";
        selectedPoint["properties"]!["consumer"] = new JsonObject { ["const"] = "hatch" };
        // oneOf accepts a request only when it validates against exactly one of these eight
        // branches.
        var variants = new JsonObject { ["type"] = "object", ["oneOf"] = new JsonArray(schema, BoundaryTraceSchema.Input(), SolidMeasurementSchema409.Input(), SolidSectionSchema.Input(false), SolidSectionSchema.Input(true), selectedPoint, loftGuide, stations) };
        return JsonSerializer.SerializeToElement(variants);
    }
}

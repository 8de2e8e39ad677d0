/*
 * Builds JSON Schema objects for the input and output of a solid-section tool. One boolean
 * switches between plain section mode and material-interval probe mode. Input and Output each
 * parse a fixed skeleton, then attach the mode constant and the properties that belong to that
 * mode. The interval output refers to #/$defs/section_probe, which AddMeasurementDefinitions
 * registers together with section_station, so a caller using that output must add those
 * definitions to the same $defs object.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
/// <summary>
/// The skeleton already lists mode and workplane as required even though it does not define them;
/// both are attached below before the schema is returned. expected_revision must be a decimal
/// string of 1 to 20 digits, and handles must hold exactly one hex handle of up to 16 digits.
/// </summary>
internal static class SolidSectionSchema { internal static JsonObject Input(bool intervals) {
JsonObject s=JsonNode.Parse("""
{"type":"object","additionalProperties":false,"required":["bridge_instance_id","document_id","expected_revision","mode","handles","workplane"],
 "properties":{"bridge_instance_id":{"type":"string","format":"uuid"},"document_id":{"type":"string","format":"uuid"},
   "expected_revision":{"type":"string","pattern":"^[0-9]{1,20}$"},"handles":{"type":"array","minItems":1,"maxItems":1,"items":{"type":"string","pattern":"^[0-9A-Fa-f]{1,16}$"}}}}
""")!.AsObject();
 JsonObject p=s["properties"]!.AsObject(); p["mode"]=new JsonObject{["const"]=intervals?"section_material_intervals":"solid_section"}; p["workplane"]=WorkplaneSchema.Input();
 // A 2x2 numeric array holding two points with two local coordinates each, for example
 // [[0,0],[10,5]].
 JsonObject w=JsonNode.Parse("""{"type":"array","minItems":2,"maxItems":2,"items":{"type":"array","minItems":2,"maxItems":2,"items":{"type":"number"}}}""")!.AsObject();
 // In section mode this array becomes window, which stays optional because it is not in required.
 w["description"]=intervals?"Ordered finite segment endpoints in local coordinates of the section workplane, in drawing units.":"Optional local XY minimum and maximum corners. The returned section is the actual planar area clipped to this rectangle; its boundary can include window edges.";
 // The clone is needed because a JsonNode can have only one parent and w is already attached as
 // segment. oneOf makes exactly one of segment or segments mandatory, so supplying both or neither
 // fails.
 if(intervals){w["uniqueItems"]=true;p["segment"]=w;p["segments"]=new JsonObject{["type"]="array",["minItems"]=1,["items"]=w.DeepClone()};s["oneOf"]=JsonNode.Parse("""[{"required":["segment"]},{"required":["segments"]}]""");}
 else p["window"]=w; return s;
}
internal static JsonObject Output(bool intervals){JsonObject s=JsonNode.Parse("""
{"type":"object","additionalProperties":false,"required":["mode","body","units","solver","workplane","status","area","perimeter","faces","window","measurement"],
  "properties":{"body":{"$ref":"#/$defs/ref"},"units":{"type":"object"},"solver":{"type":"string"},"workplane":{"type":"object"},
  "status":{"type":"string"},"area":{"type":["number","null"]},"perimeter":{"type":["number","null"]},"faces":{"type":["array","null"],"items":{"type":"object"}},
  "window":{"type":["array","null"]},"measurement":{"type":["object","null"]}}}
""")!.AsObject();
// In interval mode the nullable measurement object is replaced by either a single probe or an
// object with a non-empty segments list of probes. In section mode, measurement may be any object
// or null.
s["properties"]!["mode"]=new JsonObject{["const"]=intervals?"section_material_intervals":"solid_section"}; if(intervals)s["properties"]!["measurement"]=JsonNode.Parse("""
{"oneOf":[{"$ref":"#/$defs/section_probe"},{"type":"object","required":["segments"],"properties":{
 "segments":{"type":"array","minItems":1,"items":{"$ref":"#/$defs/section_probe"}}}}]}
"""); return s;}
internal static void AddMeasurementDefinitions(JsonObject definitions)
{definitions["section_station"]=JsonNode.Parse("""
{"type":"object","required":["distance","local","wcs"],"properties":{"distance":{"type":"number"},
 "local":{"type":"array","minItems":2,"maxItems":2,"items":{"type":"number"}},
 "wcs":{"type":"array","minItems":3,"maxItems":3,"items":{"type":"number"}}}}
""");
 // Every probe must carry status and intervals, but intervals may be null; each boundary contact
 // is a section station that may also carry a kind.
 definitions["section_probe"]=JsonNode.Parse("""
{"type":"object","required":["status","intervals"],"properties":{
 "status":{"enum":["complete","partial","unsupported_boundary","unavailable"]},
 "segment":{"type":"array","minItems":2,"maxItems":2,"items":{"$ref":"#/$defs/section_station"}},
 "length":{"type":"number"},"point_tolerance":{"type":"number"},"unavailable_reason":{"type":"string"},
 "local_endpoints":{"type":"array","minItems":2,"maxItems":2,"items":{"type":"array","minItems":2,"maxItems":2,"items":{"type":"number"}}},
 "boundary_contacts":{"type":"array","items":{"$ref":"#/$defs/section_station","properties":{
  "kind":{"enum":["endpoint","touch","crossing","boundary_span","undetermined"]}}}},
 "intervals":{"type":["array","null"],"items":{"type":"object","required":["classification","start","end","length"],
  "properties":{"classification":{"enum":["material","void","boundary","undetermined"]},"length":{"type":"number"},
                "start":{"$ref":"#/$defs/section_station"},"end":{"$ref":"#/$defs/section_station"}}}}}}
""");}
}

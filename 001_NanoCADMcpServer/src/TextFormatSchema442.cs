/*
 * Builds JSON Schema fragments as JsonObject trees for native TEXT formatting. They cover an
 * optional creation-time format object, a single-target set_text_format operation, an editing
 * block grafted onto an existing read schema, and the reported change record. Small private
 * helpers compose every fragment. Object closes each schema against unknown keys. The shared
 * formatting fields come from Fields, whose enum values are taken from the
 * NanoCAD.Contracts.TextFormatValidation442 Horizontal and Vertical arrays.
 */
using System; using System.Linq; using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
internal static class TextFormatSchema442 {
 /// <summary>
 /// Accepts 1 to 16 hex digits in either case: "2A" passes, while "" and "G1" fail.
 /// </summary>
 static JsonObject Handle()=>new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"};
 /// <summary>
 /// With positive set, exclusiveMinimum 0 rejects 0 but accepts 0.001.
 /// </summary>
 static JsonObject Number(bool positive=false)=>positive?new JsonObject{["type"]="number",["exclusiveMinimum"]=0}:new JsonObject{["type"]="number"};
 /// <summary>
 /// Setting minItems and maxItems to the same size fixes the length: Point(2) is an XY pair,
 /// Point() a 3-element coordinate.
 /// </summary>
 static JsonObject Point(int size=3)=>new JsonObject{["type"]="array",["minItems"]=size,["maxItems"]=size,["items"]=Number()};
 /// <summary>
 /// The JsonNode? cast matches the JsonArray params constructor; the schema carries no type, only
 /// the listed values.
 /// </summary>
 static JsonObject Enum(string[] values)=>new JsonObject{["enum"]=new JsonArray(values.Select(v=>(JsonNode?)JsonValue.Create(v)).ToArray())};
 /// <summary>
 /// With additionalProperties false, unknown keys are rejected; an empty required list, as
 /// CreateFormat passes, leaves every property optional.
 /// </summary>
 static JsonObject Object(JsonObject properties,params string[] required)=>new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=properties,
  ["required"]=new JsonArray(required.Select(v=>(JsonNode?)JsonValue.Create(v)).ToArray())};
 /// <summary>
 /// Oblique is the open interval (-π/2, π/2), about ±1.5708 rad. Each call builds new nodes, so
 /// callers can add keys without touching other schemas.
 /// </summary>
 static JsonObject Fields()=>new JsonObject{["width_factor"]=Number(true),["rotation"]=Number(),["oblique"]=new JsonObject{["type"]="number",["exclusiveMinimum"]=-Math.PI/2,["exclusiveMaximum"]=Math.PI/2},
  ["horizontal_mode"]=Enum(NanoCAD.Contracts.TextFormatValidation442.Horizontal),["vertical_mode"]=Enum(NanoCAD.Contracts.TextFormatValidation442.Vertical)};
 /// <summary>
 /// second_anchor is a two-element XY pair, matching the local XY position used at creation.
 /// </summary>
 internal static JsonObject CreateFormat(){JsonObject p=Fields();p["second_anchor"]=Point(2);
  JsonObject o=Object(p);
  o["description"]="Optional native TEXT typography at creation. position is the authoritative local XY anchor; center/right/top/bottom retain it as AlignmentPoint. Aligned/Fit require baseline and explicit distinct second_anchor; native fitting derives rotation/width and Aligned height. Do not also supply width_factor or rotation for fitted modes. Radians; no manual glyph-width or text-bound approximation. Omission retains the existing left-baseline creation.";
  return o;}
 internal static JsonObject Operation(){JsonObject c=Fields();c["text_style_handle"]=Handle();c["text_height"]=Number(true);c["anchor_wcs"]=Point(3);c["second_anchor_wcs"]=Point(3);
  // minProperties 1 rejects an empty properties object, since none of its keys is required.
  JsonObject a=Object(c);a["minProperties"]=1;
  // handles holds exactly one handle, and text_token must be exactly 64 hex characters.
  JsonObject v=Object(new JsonObject{["operation"]=new JsonObject{["const"]="set_text_format"},["handles"]=new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=Handle()},
  ["text_token"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{64}$"},["properties"]=a},new[]{"operation","handles","text_token","properties"});
  v["description"]="Format native TEXT using fresh geometry.formatting.editing.text_token. Change existing local text_style_handle, text_height, width_factor, radians rotation/oblique, native horizontal/vertical modes or authoritative anchor_wcs in the retained text plane. Keep exact contents, unrelated display/user data and identity. Omitted anchor retains the current meaningful insertion/alignment anchor. Entering Aligned/Fit requires an explicit second_anchor_wcs; these modes derive rotation/width, and Aligned derives height (use Fit for explicit fixed height). Do not set width_factor/rotation in fitted modes or text_height in Aligned. Native middle horizontal mode uses baseline vertical. Multiple distinct notes can be formatted in one TEXT-format batch; combine each target's properties and read tokens once. Model or active ordinary Paper. Field/annotative contexts require their owning adapter. Inspect returned actual values and readable layout; started recovery/Undo is not guaranteed and unknown must not be duplicated.";
  return v;}
 /// <summary>
 /// text_token may be null, and unavailable_reason is optional.
 /// </summary>
 internal static JsonObject Editing()=>Object(new JsonObject{["text_token"]=new JsonObject{["type"]=new JsonArray("string","null")},["editable"]=new JsonObject{["type"]="boolean"},["unavailable_reason"]=new JsonObject{["type"]="string"}},new[]{"text_token","editable"});
 /// <summary>
 /// Mutates and returns the same object. If existing has no "properties" key, indexing the null
 /// result throws.
 /// </summary>
 internal static JsonObject ExtendRead(JsonObject existing){existing["properties"]!["editing"]=Editing();return existing;}
 /// <summary>
 /// h.DeepClone is needed because a JsonNode can have only one parent. All twelve keys are
 /// required, so second_anchor_wcs must be sent as null when absent. Here oblique is unbounded,
 /// unlike in Fields.
 /// </summary>
 internal static JsonObject Change(){JsonObject h=Object(new JsonObject{["bridge_instance_id"]=new JsonObject{["type"]="string"},["document_id"]=new JsonObject{["type"]="string"},["handle"]=Handle()},
  new[]{"bridge_instance_id","document_id","handle"});return Object(new JsonObject{["source_ref"]=h,["text_token"]=new JsonObject{["type"]="string"},["text_style_ref"]=h.DeepClone(),["text_height"]=Number(true),["width_factor"]=Number(true),["rotation"]=Number(),
  ["oblique"]=Number(),["horizontal_mode"]=Enum(NanoCAD.Contracts.TextFormatValidation442.Horizontal),["vertical_mode"]=Enum(NanoCAD.Contracts.TextFormatValidation442.Vertical),
  ["anchor_wcs"]=Point(),["second_anchor_wcs"]=new JsonObject{["oneOf"]=new JsonArray(Point(),new JsonObject{["type"]="null"})},["warnings"]=new JsonObject{["type"]="array",["items"]=new JsonObject{["type"]="string"}}},
  new[]{"source_ref","text_token","text_style_ref","text_height","width_factor","rotation","oblique","horizontal_mode","vertical_mode","anchor_wcs","second_anchor_wcs","warnings"});}
}

/*
 * Builds the JSON Schemas for the define_block and insert_block operations. Define starts from the
 * entity schema of CreateSchema.Input. It prunes the entity variants and fields a block definition
 * does not accept, rewrites WCS wording to block-local wording, and wraps the result with name,
 * base point and attribute rules. Insert is assembled from the same small helpers. Both return the
 * finished schema serialized to a JsonElement.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer{public static class BlockWriteSchema{const string TagPattern="^[A-Z_][A-Z0-9_]{0,63}$";
/// <summary>
/// PlainText caps length at 4096. Its pattern rejects any string that contains "%&lt;" or "%%"
/// anywhere, and any character in U+0000–U+001F or U+007F–U+009F. With min 0 it accepts the empty
/// string.
/// </summary>
static JsonObject Text(int max,int min=1)=>new(){["type"]="string",["minLength"]=min,["maxLength"]=max};static JsonObject PlainText(int min=0){var t=Text(4096,min);t["pattern"]="^(?!.*(?:%<|%%))[^\\u0000-\\u001f\\u007f-\\u009f]*$";return t;}
static JsonObject Number(double min=-1e9,double max=1e9)=>new(){["type"]="number",["minimum"]=min,["maximum"]=max};
/// <summary>
/// A point is exactly two numbers, each within Number's default ±1e9 range.
/// </summary>
static JsonObject Point(string context)=>new(){["type"]="array",["minItems"]=2,["maxItems"]=2,["items"]=Number(),["description"]=context+" XY in millimeters; Z=0."};
static JsonObject Object(JsonObject properties,params string[] required)=>new(){["type"]="object",["additionalProperties"]=false,["properties"]=properties,["required"]=new JsonArray(required.Select(s=>(JsonNode)s).ToArray())};
static JsonObject Kind(string name)=>new(){["type"]="string",["const"]=name};
/// <summary>
/// Reparsing the raw text gives a private tree, and DeepClone detaches the entities node from its
/// parent so it can be attached under the new input object. The loop runs backwards so RemoveAt
/// does not shift indices it has not yet visited. It keeps only the nine listed types and also
/// drops Spline and Polyline variants that declare a construction property.
/// </summary>
public static JsonElement Define(){var entities=JsonNode.Parse(CreateSchema.Input().GetRawText())!.AsObject()["properties"]!["entities"]!.DeepClone().AsObject();var oneOf=entities["items"]!["oneOf"]!.AsArray();for(int i=oneOf.Count-1;i>=0;i--){var p=oneOf[i]!["properties"]!.AsObject();var type=p["type"]!["const"]!.GetValue<string>();if(type is not ("Line" or "Text" or "Circle" or "Spline" or "Arc" or "Ellipse" or "Polyline" or "MText" or "Hatch")||((type is "Spline" or "Polyline")&&p["construction"]!=null))oneOf.RemoveAt(i);}
// Each remaining variant loses workplane and is pinned to layer "0". Polyline vertices lose
// point_snap and their allOf rules, and then require only point.
foreach(var shape in entities["items"]!["oneOf"]!.AsArray()){var p=shape!["properties"]!.AsObject();p.Remove("workplane");p["layer"]=new JsonObject{["type"]="string",["const"]="0",["default"]="0"};if(p["type"]!["const"]!.GetValue<string>()=="Polyline"){var vertex=p["vertices"]!["items"]!.AsObject();vertex["properties"]!.AsObject().Remove("point_snap");vertex.Remove("allOf");vertex["required"]=new JsonArray("point");}
if(p["type"]!["const"]!.GetValue<string>()=="Text")p["text"]=PlainText(1);}
// This runs before the template reference is appended, so only the pruned entity variants are
// rewritten.
RedactLiteralOnlyPlaceholderRules(entities);
oneOf.Add(BlockTemplateSchema391.Reference());
// ToArray takes a snapshot because removing from oneOf while enumerating it would break the loop.
// A Hatch variant is dropped if it declares boundary_handle or boundary_groups.
foreach(var variant in oneOf.Where(v=>v?["properties"]?["type"]?["const"]?.GetValue<string>()=="Hatch").ToArray())if(variant?["properties"]?["boundary_handle"]!=null||variant?["properties"]?["boundary_groups"]!=null)oneOf.Remove(variant);
var tag=Text(64,1);tag["pattern"]=TagPattern;
// The height minimum of 1e-9 rejects zero and negative heights. text_style and rotation are
// optional.
var attribute=Object(new JsonObject{["tag"]=tag,["default_text"]=PlainText(0),["position"]=Point("Block-definition local"),["height"]=Number(1e-9,1e9),["text_style"]=Text(255,1),["rotation"]=Number(-1e6,1e6)},"tag","default_text","position","height");attribute["description"]="Variable single-line attribute only. Unique uppercase tag; left/baseline, layer 0, normal +Z. Defaults: Standard style, zero rotation; no constant, field, MText or hidden flags.";
var input=Object(new JsonObject{["operation"]=Kind("define_block"),["name"]=Text(255,1),["base_point"]=Point("Block-definition local"),["entities"]=entities,["attributes"]=new JsonObject{["type"]="array",["minItems"]=0,["items"]=attribute}},"operation","name","base_point","entities");input["description"]="Create a new ordinary static Millimeters definition, never overwrite. Local coordinates are stored as supplied; base_point is not subtracted from member values. Layer-0 ordinary curves/Text, literal MText, independent polygon/circle-hole SOLID or ANSI31 Hatch and existing ordinary static BlockReference members with positive uniform scale are supported. Nested definition handles/styles must already exist; no Fields/dynamic/xref/custom graph or assembly mates. Local base_point is retained. Use its returned handle in a later insertion request; inspect_block exposes local hierarchy, MText and Hatch loops.";return JsonSerializer.SerializeToElement(input);}
/// <summary>
/// Handles are 1–16 hex digits, e.g. "2A3F". attribute_values keys must match TagPattern and values
/// follow PlainText(0), so "" is a valid value. Scale is bounded to 1e-6..1e6.
/// </summary>
public static JsonElement Insert(){var handle=Text(16,1);handle["pattern"]="^[0-9A-Fa-f]{1,16}$";var input=Object(new JsonObject{["operation"]=Kind("insert_block"),["definition_handle"]=handle,["position"]=Point("Requested Model or paper space"),["layer"]=Text(255,1),["rotation"]=Number(-1e6,1e6),["scale"]=Number(1e-6,1e6),["attribute_values"]=new JsonObject{["type"]="object",["propertyNames"]=new JsonObject{["pattern"]=TagPattern},["additionalProperties"]=PlainText(0)}},"operation","definition_handle","position","layer");input["description"]="Insert an existing supported ordinary static Millimeters definition in the requested active space. modify_structure target_space defaults to model; paper requires the active sheet outside its model viewport. position uses the selected space's XY millimeters. Preserve the shared definition; positive uniform scale(default1), radians rotation(default0). Missing attribute values use read definition defaults; unknown tags fail the batch. Ordinary nested static references, literal MText and independent native Hatch leaves remain shared and are supported. Dynamic/xref/Field/custom/associative graphs retain their owning routes. Only the requested root variable attributes are initialized; existing nested occurrences keep their values. Inspect the resulting Model/Paper hierarchy and useful view.";return JsonSerializer.SerializeToElement(input);}
/// <summary>
/// Walks the tree recursively and replaces "WCS XY" with ordinal comparison in each description
/// string that contains it, descending into every other property. The properties are copied with
/// ToArray because assigning o[key] would otherwise change the collection being enumerated. A null
/// value matches neither branch and returns.
/// </summary>
internal static void RedactLiteralOnlyPlaceholderRules(JsonNode node){if(node is JsonObject o){foreach(var property in o.ToArray()){if(property.Key=="description"&&(property.Value?.ToString().Contains("WCS XY")??false))o[property.Key]=property.Value.ToString().Replace("WCS XY","Block-definition local XY",StringComparison.Ordinal);else RedactLiteralOnlyPlaceholderRules(property.Value!);}return;}if(node is JsonArray a)foreach(var item in a)if(item!=null)RedactLiteralOnlyPlaceholderRules(item);}}}

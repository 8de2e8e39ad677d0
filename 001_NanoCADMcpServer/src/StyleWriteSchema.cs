/*
 * Builds JSON Schema documents, returned as JsonElement values, for three text-style write
 * requests. CreateTextStyle assembles the create schema from JsonObject nodes. SetProperties
 * serializes that result, reparses it into a fresh tree and rewrites it into an edit-by-handle
 * schema, so both requests share one height/width_factor definition. SetFont is separate and
 * serializes an anonymous object, where the @const member becomes the schema keyword const.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;

public static class StyleWriteSchema {
    /// <summary>
    /// Reparsing the raw text gives a mutable copy, since a JsonElement can't be edited.
    /// root["properties"] here is the outer request's property map, not the inner
    /// height/width_factor object, which is kept with its minProperties of 1. Unlike create, the
    /// edit requires that nested object and names the style by handle plus expected_name instead of
    /// name and base_style_handle.
    /// </summary>
    public static JsonElement SetProperties() { var root=(JsonObject)JsonNode.Parse(CreateTextStyle().GetRawText())!; var properties=(JsonObject)root["properties"]!; properties["operation"]!["const"]="set_text_style_properties"; properties.Remove("name"); properties.Remove("base_style_handle"); properties["handle"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}; properties["expected_name"]=new JsonObject{["type"]="string",["minLength"]=1,["maxLength"]=255}; root["required"]=new JsonArray("operation","handle","expected_name","properties"); root["description"]="Edit the existing ordinary native text style height/width_factor by handle and exact current name from get_structure text_styles. Preserve identity, font and other metadata. Height zero means variable-height style; stored entity text heights and widths are not automatically replaced. Changes affect style defaults and rendering according to native inheritance. Read the style and dependent annotations after commit. One style per request; allowed from Model or Paper."; return JsonSerializer.SerializeToElement(root); }
    /// <summary>
    /// expected_typeface allows null but is still in required, so the caller must send the key as
    /// either a string or an explicit null. typeface is capped at 31 characters.
    /// </summary>
    public static JsonElement SetFont() => JsonSerializer.SerializeToElement(new {type="object",additionalProperties=false,properties=new{operation=new{type="string",@const="set_text_style_font"},handle=new{type="string",pattern="^[0-9A-Fa-f]{1,16}$"},expected_typeface=new{type=new[]{"string","null"},minLength=1,maxLength=255,description="Exact font_descriptor.typeface from the current text-style read; explicit null binds a native descriptor with no family. The field is required; never guess a family from the font filename."},typeface=new{type="string",minLength=1,maxLength=31},required_text=new{type="string",minLength=1,maxLength=4096}},required=new[]{"operation","handle","expected_typeface","typeface","required_text"},description="Change an existing ordinary text style to an installed TrueType family. Affects all text using that style, including dimensions; text can reflow. Supply required literal characters in required_text; existing text is checked too. Missing glyphs or a substituted family are rejected before writing. Use a separate request before annotation creation. Font size and width remain unchanged."});
    /// <summary>
    /// The two height branches never overlap, so oneOf accepts exactly 0 or a value in 1e-9..1e6.
    /// For example, 0 matches the first branch, 2.5 the second, and -1 or 2e6 neither. defaults is
    /// the same object as root and becomes the optional properties member of the outer schema,
    /// which requires only operation, name and base_style_handle.
    /// </summary>
    public static JsonElement CreateTextStyle() { var root=new JsonObject{["type"]="object",["additionalProperties"]=false,["minProperties"]=1}; var properties=new JsonObject(); var height=new JsonObject{["oneOf"]=new JsonArray(new JsonObject{["type"]="number",["const"]=0},new JsonObject{["type"]="number",["minimum"]=1e-9,["maximum"]=1e6})}; properties["height"]=height; properties["width_factor"]=new JsonObject{["type"]="number",["minimum"]=.01,["maximum"]=100}; root["properties"]=properties; root["description"]="Absent fields inherit from base. Height zero means variable height. No font/flags/current-style mutation."; var defaults=root; var schema=new JsonObject{["type"]="object",["additionalProperties"]=false}; schema["properties"]=new JsonObject{["operation"]=new JsonObject{["type"]="string",["const"]="create_text_style"},["name"]=new JsonObject{["type"]="string",["minLength"]=1,["maxLength"]=255,["description"]="New ordinary unqualified name; never overwrite or change an existing style."},["base_style_handle"]=new JsonObject{["type"]="string",["minLength"]=1,["maxLength"]=16,["pattern"]="^[0-9A-Fa-f]{1,16}$"},["properties"]=defaults}; schema["required"]=new JsonArray("operation","name","base_style_handle"); schema["description"]="Derive a new ordinary horizontal text style from an existing committed native style. Fonts are inherited; no paths supplied. Source must satisfy the bounded metadata policy."; return JsonSerializer.SerializeToElement(schema); }
}

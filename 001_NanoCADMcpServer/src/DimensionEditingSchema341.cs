/*
 * Builds JSON Schema objects that describe two dimension-editing operations, set_dimension_display
 * and set_dimension_definition, plus a read-side schema for display values. Field names and the
 * list of dimension kinds come from DimensionEditingValidation341, so the schemas follow whatever
 * those lists contain. Small factory methods create a fresh node for every use. Each operation
 * schema fixes its operation constant, takes exactly one hex handle and forbids unknown
 * properties.
 */
using System.Linq;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
namespace NanoCAD.McpServer;
public static class DimensionEditingSchema341{
    /// <summary>
    /// The sign argument picks the range. 0 allows -1e9 to 1e9. 1 gives an inclusive minimum of 0.
    /// 2 gives an exclusive minimum of 0, so 0 itself is rejected. Any other value also falls into
    /// the signed branch.
    /// </summary>
    static JsonObject Number(int sign=0)=>sign!=2?new JsonObject{["type"]="number",["minimum"]=sign==1?0.0:-1000000000.0,["maximum"]=1000000000.0}:new JsonObject{["type"]="number",["exclusiveMinimum"]=0,["maximum"]=1000000000.0};
    static JsonObject Integer(int min,int max)=>new JsonObject{["type"]="integer",["minimum"]=min,["maximum"]=max};
    static JsonObject Boolean()=>new JsonObject{["type"]="boolean"};
    static JsonObject Text(string description)=>new JsonObject{["type"]="string",["description"]=description};
    /// <summary>
    /// Exactly one handle is allowed. It must be 1 to 16 hex digits in either case: "2A" passes,
    /// while "" or "0x2A" fails.
    /// </summary>
    static JsonObject Handles()=>new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}};
    /// <summary>
    /// Each name in DisplayNames is mapped to an integer range, a boolean, a text field or a number
    /// range. Any name that no case matches falls through to a signed Number(). For example,
    /// text_gap becomes -1e9..1e9.
    /// </summary>
    public static JsonObject DisplayFields(){var p=new JsonObject();foreach(string f in DimensionEditingValidation341.DisplayNames){p[f]=f switch{
        "linear_unit_format"=>Integer(1,6),"angular_unit_format"=>Integer(0,4),"alternate_unit_format"=>Integer(1,8),"linear_zero_suppression" or "alternate_zero_suppression"=>Integer(0,15),
        "angular_zero_suppression"=>Integer(0,3),"alternate_precision"=>Integer(0,8),"primary_prefix" or "primary_suffix" or "alternate_prefix" or "alternate_suffix"=>Text("Literal visible Unicode affix; no fields, CAD format/percent codes or measurement markers. Supply both prefix and suffix, including empty strings, to replace the entire native template."),
        "suppress_extension1" or "suppress_extension2" or "suppress_dimension1" or "suppress_dimension2" or "alternate_enabled"=>Boolean(),
        "alternate_factor"=>Number(2),"alternate_rounding" or "extension_offset" or "extension_beyond" or "rounding"=>Number(1),_=>Number()};}
        // These assignments index the schema by fixed keys. Each key must be present in
        // DisplayNames, otherwise the indexer yields null and the chained access throws.
        p["linear_factor"]["description"]="Literal native DIMLFAC display multiplier; signed/zero native semantics retained. This does not scale measured geometry or change document units; no automatic conversion.";
        p["linear_unit_format"]["description"]="Native DIMLUNIT:1 scientific,2 decimal,3 engineering,4 architectural,5 fractional,6 Windows environment.";
        p["angular_unit_format"]["description"]="Native DIMAUNIT:0 decimal degrees,1 degrees/minutes/seconds,2 gradians,3 radians,4 surveyor. geometry.measurement stays radians.";
        p["alternate_unit_format"]["description"]="Native DIMALTU:1 scientific,2 decimal,3 engineering,4 stacked architectural,5 stacked fractional,6 architectural,7 fractional,8 Windows environment.";
        p["rounding"]["description"]="Native DIMRND display increment,0 disables rounding; not source-geometry rounding or automatically radians.";
        p["alternate_rounding"]["description"]="Literal native DIMALTRND display increment,0 disables; alternate_factor and format define the display convention.";
        p["text_gap"]["description"]="Signed native DIMGAP in drawing millimeters; negative native box semantics retained.";
        foreach(string f in new[]{"extension_offset","extension_beyond"})p[f]["description"]="Native DIMEXO/DIMEXE stored drawing millimeters; native dimension scale may affect visible size.";
        return p;}
    /// <summary>
    /// The inner properties object needs at least one display field and rejects names outside
    /// DisplayFields(). An empty {} therefore fails validation.
    /// </summary>
    public static JsonObject DisplayOperation()=>new(){["type"]="object",["additionalProperties"]=false,["required"]=new JsonArray("operation","handles","properties"),["properties"]=new JsonObject{["operation"]=new JsonObject{["const"]="set_dimension_display"},["handles"]=Handles(),["properties"]=new JsonObject{["type"]="object",["additionalProperties"]=false,["minProperties"]=1,["properties"]=DisplayFields()}},["description"]="Change supported effective native display/unit fields of one exact ordinary existing dimension in Model or active ordinary Paper. Read geometry.display, format and definition first. Primary/alternate formats/factors/rounding change labels, never measured CAD geometry or driving constraints. Prefix/suffix replace native DIMPOST or DIMAPOST with prefix<>suffix (installed SDK measurement marker); requested literal glyphs are checked before writing. A retained explicit DimensionText override may mask these visible changes. Style identity, measured references, raw text override, plane, manual text position and DIMTMOVE policy remain. Automatic native text layout may reflow. Associations/fields/annotation contexts need their owning route. No guaranteed Undo/rollback; target cannot share another mutation in this request."};
    static JsonObject Definition(string kind){var p=new JsonObject();var req=new JsonArray();
        // Every definition name for the kind becomes required. Names other than the four listed
        // cases are treated as points: exactly three items, with x and y signed and z fixed at 0.
        // Setting items to false forbids a fourth element.
        foreach(string n in DimensionEditingValidation341.DefinitionNames(kind)){req.Add(n);p[n]=n switch{
        "rotation" or "jog_angle"=>Number(),"leader_length"=>Number(1),"using_x_axis"=>Boolean(),
        _=>new JsonObject{["type"]="array",["minItems"]=3,["maxItems"]=3,["prefixItems"]=new JsonArray(Number(),Number(),new JsonObject{["const"]=0}),["items"]=false}};}
        return new(){["type"]="object",["additionalProperties"]=false,["required"]=req,["properties"]=p};}
    public static JsonObject DefinitionOperation(){var branches=new JsonArray();
        // Definition(k) is called twice rather than reusing one object. A System.Text.Json node
        // can have only one parent, so attaching the same instance twice would throw.
        foreach(string k in DimensionEditingValidation341.Kinds)branches.Add(new JsonObject{["properties"]=new JsonObject{["dimension_kind"]=new JsonObject{["const"]=k},
            ["expected_definition"]=Definition(k),["definition"]=Definition(k)}});
        // At the top level, expected_definition and definition are only checked as objects. The
        // oneOf branch whose dimension_kind constant matches the request applies that kind's exact
        // required fields, provided the names in Kinds are distinct.
        return new JsonObject{["type"]="object",["additionalProperties"]=false,["required"]=new JsonArray("operation","handles","dimension_kind","expected_definition","definition"),
        ["properties"]=new JsonObject{["operation"]=new JsonObject{["const"]="set_dimension_definition"},["handles"]=Handles(),
        ["dimension_kind"]=new JsonObject{["type"]="string",["enum"]=new JsonArray(DimensionEditingValidation341.Kinds.Select(s=>(JsonNode)s).ToArray())},
        ["expected_definition"]=new JsonObject{["type"]="object"},["definition"]=new JsonObject{["type"]="object"}},["oneOf"]=branches,
        ["description"]="Edit the complete stored native definition of one existing independent aligned, rotated, radial, diametric, two-line/three-point angular, ordinate, arc-length or jogged-radius dimension. Read exact dimension_kind and complete geometry.definition; use expected_definition to bind those current anchors. XYZ points remain in WCS XY/Z0, drawing millimeters; rotated rotation is radians. Changes affect dimension references only, not the referenced CAD source or driving constraints. Native style/text/owner/metadata/plane/movement remain; manual diameter DIMTMOVE0/1 stays excluded. Automatic label/line/arc placement may normalize along the same physical line/arc. No primitive reconstruction, new association or guaranteed rollback. Target must have only this operation in the request."};
    }
    /// <summary>
    /// Starts from the write schema but omits the four affix fields, keeping only each field's type
    /// and description. Ranges and minimums are dropped here. DeepClone is needed because those
    /// nodes still belong to the fields tree.
    /// </summary>
    public static JsonObject ReadDisplay(){var fields=DisplayFields();var p=new JsonObject();foreach(var kv in fields){if(kv.Key is not "primary_prefix" and not "primary_suffix" and not "alternate_prefix" and not "alternate_suffix"){p[kv.Key]=new JsonObject{["type"]=kv.Value!["type"]!.DeepClone()};if(kv.Value["description"]is JsonNode d)p[kv.Key]!["description"]=d.DeepClone();}}
        // The raw templates and DIMTMOVE are read-only additions here; neither write operation
        // declares them.
        p["primary_template"]=Text("Actual native DIMPOST including <> if present; raw formatting is retained, not parsed as requested literal affixes.");p["alternate_template"]=Text("Actual native DIMAPOST; the installed SDK declares prefix<>suffix. Existing raw strings are retained.");p["text_movement"]=new JsonObject{["type"]="integer",["description"]="Actual native DIMTMOVE; these operations never change it. Manual diametric policy0/1 remains excluded from definition editing."};
        p["automatic_text_position"]=Boolean();p["units"]=Text("Display fields use native DIM-variable conventions, no implicit conversion; geometry.measurement is separate.");
        // No property is marked required, so a partial read result still validates, but unlisted
        // names are rejected.
        return new(){["type"]="object",["additionalProperties"]=false,["properties"]=p};}}

/*
 * Builds the JSON Schema for a set_table_cell_layout request and a small three-field
 * content-layout schema. Operation nests from the inside out: margins and the other editable
 * fields form a cell body, each cell adds a row and column to that body, and the request wraps a
 * list of cells with one table handle and a token. The helpers return new nodes on each call,
 * because a System.Text.Json node can belong to only one parent.
 */
using System.Linq;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
internal static class TableCellLayoutSchema340 {
    /// <summary>
    /// Every number is bounded to ±1e9, and passing minimum raises only the lower bound, so
    /// Number(0) allows 0..1e9.
    /// </summary>
    static JsonObject Number(double? minimum=null)=>new(){["type"]="number",["maximum"]=1e9,["minimum"]=minimum??-1e9};
    /// <summary>
    /// Each name is cast to JsonNode? so the array fits JsonArray's params constructor. With no
    /// names, required is an empty array.
    /// </summary>
    static JsonObject Object(JsonObject properties,params string[] required)=>new(){["type"]="object",["additionalProperties"]=false,["properties"]=properties,["required"]=new JsonArray(required.Select(v=>(JsonNode?)JsonValue.Create(v)).ToArray())};
    /// <summary>
    /// Index is a local factory rather than a shared object, so row and column each get their own
    /// node in the range 0..int.MaxValue.
    /// </summary>
    internal static JsonObject Operation() { JsonObject Index()=>new(){["type"]="integer",["minimum"]=0,["maximum"]=int.MaxValue};
 // No side is required, but minProperties 1 rejects an empty margins object.
 var margins = Object(new JsonObject{["top"]=Number(0),["left"]=Number(0),["bottom"]=Number(0),["right"]=Number(0)});margins["minProperties"]=1;margins["description"]="Stored native margins in drawing millimeters; each requested side is independent. Unrequested explicit overrides remain. Native minimum sizes/layout can reflow; derived bounds are observed rather than an equality oracle.";
        // Swapping minimum for exclusiveMinimum makes scale strictly above 0. The allOf rule
        // applies only when scale is present: {"scale":2} fails, {"scale":2,"auto_scale":false}
        // passes, and {"auto_scale":true} alone passes because the if does not match.
        var positiveNumber = Number(0);positiveNumber.Remove("minimum");positiveNumber["exclusiveMinimum"]=0;var body = Object(new(){["margins"]=margins,["rotation"]=Number(),["scale"]=positiveNumber,["auto_scale"]=new JsonObject{["type"]="boolean"},["cell_style"]=new JsonObject{["type"]="string",["minLength"]=1,["description"]="Exact existing native cell-style name in the current TableStyle. Use get_structure table_styles properties.properties.cell_style_names; no TableStyle reassignment or new style creation. Explicit native cell/content/grid overrides remain; inherited effective defaults may follow this cell style."},["data_format"]=new JsonObject{["type"]="string",["description"]="Native scalar data-format string; no value/type/unit conversion. Empty requests native default, whose resolved nonempty stored string may be reported with a warning."}});body["minProperties"]=1;var bodySchema=body;bodySchema["allOf"]=new JsonArray(new JsonObject{["if"]=new JsonObject{["required"]=new JsonArray("scale")},["then"]=new JsonObject{["required"]=new JsonArray("auto_scale"),["properties"]=new JsonObject{["auto_scale"]=new JsonObject{["const"]=false}}}});var cell = Object(new(){["row"]=Index(),["column"]=Index(),["properties"]=body},"row","column","properties");
        // handles must hold exactly one hex handle, the token must be 64 uppercase hex characters,
        // and cells needs at least one entry with no upper limit.
        var operation = Object(new(){["operation"]=new JsonObject{["type"]="string",["const"]="set_table_cell_layout"},["handles"]=new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}},["table_token"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-F]{64}$"},["cells"]=new JsonObject{["type"]="array",["minItems"]=1,["items"]=cell}},"operation","handles","table_token","cells");
        operation["description"]="Edit native margins, cell-style defaults and scalar data format in one exact existing Table in Model or active ordinary Paper, retaining its native identity/owner/plane and exact raw scalar contents. Read geometry.editing first and use its fresh complete table_token. Select merged cells by their top-left anchors. Rotation is native radians; content scale is dimensionless and strictly positive with explicit auto_scale:false; rotation/scale/auto_scale require an existing single scalar. Margins/style/data-format also support empty anchors without creating contents. One operation per request. Retained single-content formulas are supported; their stored expressions remain and actual native results/reflow are observed. No external/non-formula fields, external data links, blocks or multiple contents. Native font coverage is checked for changed base fonts; inline or unavailable coverage requires visual review. Native regeneration may legitimately reflow table minimum sizes and automatic content scale. No replacement primitives or override clearing; native rollback/Undo is not guaranteed.";
        return operation;
    }
    /// <summary>
    /// Unlike Number, these fields have no bounds, and all three are required.
    /// </summary>
    internal static JsonObject ReadContentLayout() => Object(new(){["rotation"]=new JsonObject{["type"]="number"},["scale"]=new JsonObject{["type"]="number"},["auto_scale"]=new JsonObject{["type"]="boolean"}},"rotation","scale","auto_scale");
}

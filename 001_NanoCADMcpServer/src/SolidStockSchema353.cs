/*
 * Builds JSON Schema fragments for a whole-body offset_solid edit and for the per-change report it
 * returns. Small helpers create fresh number, string, array and closed-object schemas, so every
 * property gets its own node. OffsetOperation describes the request, which requires a current
 * topology token and a nonzero signed distance. Change describes the before/after geometry record
 * and embeds a caller-supplied reference schema as source_ref.
 */
using System.Linq;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
internal static class SolidStockSchema353
{
    /// <summary>
    /// The tail of the offset_solid description repeats this text word for word as a separate
    /// literal, so editing one leaves the other unchanged.
    /// </summary>
    internal const string Scope="Direct independent native Solid3d wall/stock editing retains its handle and root display/XData/dependency identities. Native geometry is checked on detached preview before resident editing and as finite nonempty geometry afterwards, including actual BRep validation when the native modeler implements it. An explicitly unavailable BRep check is disclosed, not treated as invalid geometry; a false validation or other actual failure remains an error. Healthy owned drawing views/sections use the existing post-Commit refresh route. Native histories, fields and unknown dependencies require their owning adapter. No scale approximation, target replacement or parametric feature. Started writes have no guaranteed rollback/Undo; preserve and inspect an unresolved outcome. Reacquire current topology after every shape change. Whole-body volume/WCS bounds are observations, not general wall-thickness or clearance measurements. Native geometry/modeler applicability remains case dependent.";
    static JsonObject Number()=>new(){["type"]="number"};static JsonObject Text()=>new(){["type"]="string"};
    static JsonObject Array(JsonObject item)=>new(){["type"]="array",["items"]=item};
    /// <summary>
    /// Every listed field becomes required and no other field is allowed. A repeated name keeps its
    /// last schema under properties but appears twice in required. Each passed node is attached
    /// under properties, so it must not already have a parent.
    /// </summary>
    static JsonObject Object(params (string,JsonObject)[] fields){JsonObject p=new();foreach(var f in fields)p[f.Item1]=f.Item2;
        return new(){["type"]="object",["properties"]=p,["required"]=new JsonArray(fields.Select(f=>JsonValue.Create(f.Item1)).ToArray()),["additionalProperties"]=false};}
    internal static JsonObject OffsetOperation()
    {
        // handles must hold exactly one hex handle. The token must be exactly 64 characters of
        // digits and uppercase A-F, so a lowercase token fails.
        var id=Text();id["pattern"]="^[0-9A-Fa-f]{1,16}$";var ids=Array(id);ids["minItems"]=1;ids["maxItems"]=1;var tok=Text();tok["pattern"]="^[0-9A-F]{64}$";
        // The two ranges are disjoint and leave out a band around zero. For example, -2 matches
        // only the first branch and 0.5 only the second, while 0 or 0.0005 match neither and fail.
        // Disjoint ranges matter because oneOf also rejects a value that matches both branches.
        var distance=new JsonObject{["oneOf"]=new JsonArray(new JsonObject{["type"]="number",["minimum"]=-1_000_000d,["maximum"]=-.001},new JsonObject{["type"]="number",["minimum"]=.001,["maximum"]=1_000_000d}),["description"]="Signed native face-normal offset in millimeters: positive outward, negative inward; changes every face through OffsetBody."};
        var o=Object(("operation",new JsonObject{["const"]="offset_solid"}),("handles",ids),("topology_token",tok),("distance",distance));
        o["description"]="Offset every face of one current direct body by a signed native distance. Read inspect_solid_topology and its exact token. The offset may heal or remove locally infeasible faces; assess the intended whole-part shape. A stock-edited target cannot have another edit in this batch. Direct independent native Solid3d wall/stock editing retains its handle and root display/XData/dependency identities. Native geometry is checked on detached preview before resident editing and as finite nonempty geometry afterwards, including actual BRep validation when the native modeler implements it. An explicitly unavailable BRep check is disclosed, not treated as invalid geometry; a false validation or other actual failure remains an error. Healthy owned drawing views/sections use the existing post-Commit refresh route. Native histories, fields and unknown dependencies require their owning adapter. No scale approximation, target replacement or parametric feature. Started writes have no guaranteed rollback/Undo; preserve and inspect an unresolved outcome. Reacquire current topology after every shape change. Whole-body volume/WCS bounds are observations, not general wall-thickness or clearance measurements. Native geometry/modeler applicability remains case dependent.";
        return o;
    }
    internal static JsonObject Change(JsonObject reference)
    {
        // Point and Geometry are called once per use, so before and after, and min and max, each
        // get their own nodes.
        JsonObject Point(){var a=Array(Number());a["minItems"]=3;a["maxItems"]=3;return a;}
        JsonObject Geometry()=>Object(("volume",Number()),("bounds_wcs",Object(("min",Point()),("max",Point()))),
            ("native_brep_validated",new JsonObject{["type"]=new JsonArray("boolean","null")}),("native_brep_validation_unavailable_reason",new JsonObject{["type"]=new JsonArray("string","null")}));
        // The reference node is attached directly as source_ref, so the caller must pass a node
        // without a parent. Because Object marks every field required, native_offset_distance,
        // removed_face_ids and both geometry records must appear in every change. Within Geometry,
        // only the two validation fields accept null.
        var o=Object(("operation_index",new JsonObject{["type"]="integer",["minimum"]=0}),("operation",Text()),("source_ref",reference),("boundary_mode",Text()),
            ("side",Text()),("native_offset_distance",Number()),("removed_face_ids",Array(Text())),("before",Geometry()),("after",Geometry()),
            ("observation_scope",Text()),("construction_method",Text()));
        o["description"]="Actual same-body before/after native volume and WCS bounds. construction_method distinguishes native_shell_body for open walls, native_offset_difference for a closed cavity, and native_offset_body for signed machining stock. A closed cavity uses the native offset/difference of the original shape because this host rejects ShellBody with no opening faces. The retained target is not replaced. native_offset_distance records the exact argument passed to the kernel; it is not a persisted parametric driver or independent thickness measurement.";
        return o;
    }
}

/*
 * Returns three closed schema variants for creating, revising and dissolving a named group, each
 * selected by a const operation. Create needs a name and at least one handle. Revising and
 * dissolving identify the group by handle and check both its expected name and a 64-hex-digit
 * token.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
static class DrawingGroupSchema431
{
    /// <summary>
    /// Defaults give a non-empty string of up to 255 characters; passing min 0 allows an empty
    /// string.
    /// </summary>
    private static JsonObject Text(int max=255,int min=1)=>new(){["type"]="string",["minLength"]=min,["maxLength"]=max};
    /// <summary>
    /// Handles must be distinct, but no minimum count is set here, so the add and remove lists in
    /// set_group may be empty.
    /// </summary>
    private static JsonObject Handles()=>new(){["type"]="array",["uniqueItems"]=true,["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}};
    internal static JsonObject[] Input()=>new[]{"create_group","set_group","dissolve_group"}.Select(action=>{var p=new JsonObject{["operation"]=new JsonObject{["type"]="string",["const"]=action}};var req=new JsonArray("operation");
            // Only create_group requires name and handles, with at least one handle. Every other
            // action falls to the branch below, which requires handle, expected_name and
            // expected_group_token.
            if(action=="create_group"){p["name"]=Text();var hs=Handles();hs["minItems"]=1;p["handles"]=hs;req.Add("name");req.Add("handles");}
            else {p["handle"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"};p["expected_name"]=Text();p["expected_group_token"]=new JsonObject{["type"]="string",["pattern"]="^[A-Fa-f0-9]{64}$"};req.Add("handle");req.Add("expected_name");req.Add("expected_group_token");}
            // Description may be empty and up to 4096 characters; description and selectable are
            // offered on create and set but not on dissolve.
            if(action!="dissolve_group"){p["description"]=Text(4096,0);p["selectable"]=new JsonObject{["type"]="boolean"};}
            // None of these is added to req, so set_group changes only the fields it is given.
            if(action=="set_group"){p["name"]=Text();p["add_handles"]=Handles();p["remove_handles"]=Handles();}
            return new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=p,["required"]=req,["description"]=action=="dissolve_group"?"Remove the native named Group only, retaining every member entity. Read get_structure(section=groups) for current identity and token; Undo is not guaranteed.":"Create or sparsely revise a native named Group. Members retain their original identity, geometry and ownership; grouping is selection organization, not a block, pattern or geometric constraint. Read groups for current membership/token. Added entities must be top-level in the requested Model/Paper space. Separate group-only batches; Undo is not guaranteed."};
        }).ToArray();
}

/*
 * Produces the document tool's input schema as a oneOf with one closed object variant per action.
 * Each variant shares the bridge and operation ids, and the action is pinned by const so exactly
 * one variant matches.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
static class DocumentSchema
{
    private static JsonObject Text(int maximum = 240) => new(){["type"]="string",["minLength"]=1,["maxLength"]=maximum};
    /// <summary>
    /// A UUID-formatted string capped at 36 characters, the length of a hyphenated UUID.
    /// </summary>
    private static JsonObject Id() { var j=Text(36); j["format"]="uuid"; return j; }
    private static JsonObject Flag()=>new(){["type"]="boolean",["default"]=false};
    public static System.Text.Json.JsonElement Input(){ var variants=new JsonArray();
        foreach(var action in new[]{"new","open","activate","save","export_dxf","activate_layout"}){ var p=new JsonObject{["bridge_instance_id"]=Id(),["operation_id"]=Id(),["action"]=new JsonObject{["type"]="string",["const"]=action}}; var r=new JsonArray("bridge_instance_id","operation_id","action");
            // Only new and open work without an existing document; every other action must name it
            // and give its revision as 1 to 20 decimal digits.
            if(action is not ("new" or "open")){ p["document_id"]=Id(); r.Add("document_id"); p["expected_revision"]=new JsonObject{["type"]="string",["pattern"]="^[0-9]{1,20}$"}; r.Add("expected_revision"); }
            // Path is allowed for open, save and export_dxf but required only for open and
            // export_dxf, so save may omit it and write to the current DWG.
            if(action is not ("new" or "activate" or "activate_layout")){ p["path"]=Text(); if(action is "open" or "export_dxf") r.Add("path"); }
            // read_only applies only to open, layout_handle only to activate_layout, and overwrite
            // only to the two writing actions, save and export_dxf.
            if(action=="open") p["read_only"]=Flag(); if(action=="activate_layout"){ p["layout_handle"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}; r.Add("layout_handle"); } if(action is "save" or "export_dxf") { var ow=Flag(); ow["description"]="True for an existing destination, including the current DWG when path is omitted."; p["overwrite"]=ow; }
            // additionalProperties false rejects any key not listed for that action, such as path
            // on activate.
            variants.Add(new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=p,["required"]=r});
        }
        return System.Text.Json.JsonSerializer.SerializeToElement(new JsonObject{["type"]="object",["oneOf"]=variants});
    }
}

/*
 * Builds the JSON Schema for the rename_block_definition request: a closed object whose four
 * fields are all required, plus a description that states the operation's rules.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
internal static class BlockDefinitionRenameSchema349
{
    internal static JsonElement Input()
    {
        // The handle is capped at 16 characters and limited to hex digits, for example "1F3"; the
        // pattern also enforces the same length bound.
        var handle=BoundedString(16);handle["pattern"]="^[0-9A-Fa-f]{1,16}$";
        // expected_name and name share the 1 to 255 character bound, and nothing here ties the two
        // together, so the schema itself does not reject identical names.
        var input=new JsonObject{["type"]="object",["additionalProperties"]=false,
            ["properties"]=new JsonObject
            {
                ["operation"]=new JsonObject{["type"]="string",["const"]="rename_block_definition"},
                ["handle"]=handle,
                ["expected_name"]=BoundedString(255),
                ["name"]=BoundedString(255)
            },
            ["required"]=new JsonArray("operation","handle","expected_name","name")
        };input["description"]="Rename one ordinary local static shared block definition, using its handle and exact name from get_structure blocks. Choose an unused name ignoring case; no case-only rename or overwrite. This changes the shared name seen by every insertion, using only the native Name setter; it does not redefine content or reassign insertions/attributes. Actual native definition/member/reference identities, owners, appearance and readable stored state are retained; typed geometry is additionally checked where an adapter is available. Field-derived layout and opaque native content/owned internals are disclosed as unobserved rather than requiring child-edit support. Stored application data/external text containing the old name are not rewritten. Target dynamic/anonymous/xref/dependent definitions are protected. One operation in a separate request, allowed from Model or Paper without switching layouts. Recovery/Undo is not guaranteed.";return JsonSerializer.SerializeToElement(input)!;
    }
    /// <summary>
    /// Returns a new node on each call, so each property owns its own schema object; minLength 1
    /// rejects empty strings.
    /// </summary>
    internal static JsonObject BoundedString(int max)=>new(){["type"]="string",["minLength"]=1,["maxLength"]=max};
}

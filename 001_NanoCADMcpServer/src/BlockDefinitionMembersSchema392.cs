/*
 * Builds JSON Schema documents as System.Text.Json nodes for the set_block_definition_members
 * operation. Input describes the request, and Read describes the membership report, with a
 * caller-supplied reference schema nested inside it. Small helpers return a new node on each call
 * because a JsonNode can have only one parent. Object turns an ordered field list into a closed
 * schema where every listed field is required. The add-entity schema is taken from
 * BlockWriteSchema.Define, so changes there carry into this request.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
internal static class BlockDefinitionMembersSchema392
{
    /// <summary>
    /// Handles are 1 to 16 hex digits in either case, for example "2A" or "00ff".
    /// </summary>
    static JsonObject Text()=>new(){["type"]="string"};static JsonObject Handle()=>new(){["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$",["minLength"]=1,["maxLength"]=16};
    /// <summary>
    /// Tokens must be exactly 64 uppercase hex digits. Object adds each field under both properties
    /// and required, in the given order, and forbids any other property.
    /// </summary>
    static JsonObject Token()=>new(){["type"]="string",["pattern"]="^[0-9A-F]{64}$"};static JsonObject Object(params (string,JsonObject)[] fields){var p=new JsonObject();var r=new JsonArray();foreach(var(name,s)in fields){p[name]=s;r.Add(name);}return new(){["type"]="object",["additionalProperties"]=false,["properties"]=p,["required"]=r};}
    /// <summary>
    /// The define_block entities schema is copied by a JSON round trip, so removing minItems does
    /// not change the source schema. add_entities and remove_handles are optional on their own, but
    /// anyOf requires at least one of them to be present with one or more items. So
    /// {"remove_handles":["1A"]} passes, while two empty lists fail.
    /// </summary>
    internal static JsonElement Input(){var entity=JsonNode.Parse(BlockWriteSchema.Define().GetRawText())!.AsObject()["properties"]!["entities"]!.ToJsonString();var addEntity=JsonNode.Parse(entity)!.AsObject();addEntity.Remove("minItems");var input=Object(("operation",new JsonObject(){["type"]="string",["const"]="set_block_definition_members"}),("definition_handle",Handle()),("expected_definition_token",Token()));input["properties"]!["add_entities"]=addEntity;input["properties"]!["remove_handles"]=new JsonObject(){["type"]="array",["uniqueItems"]=true,["items"]=Handle()};var b=input;b["anyOf"]=new JsonArray(new JsonObject{["required"]=new JsonArray("add_entities"),["properties"]=new JsonObject{["add_entities"]=new JsonObject{["minItems"]=1}}},new JsonObject{["required"]=new JsonArray("remove_handles"),["properties"]=new JsonObject{["remove_handles"]=new JsonObject{["minItems"]=1}}});input["description"]="Change one ordinary local shared static definition in-place, using inspect_block.definition_membership's fresh token and actual direct member handles. Append native curve/Text/MText/independent Hatch/existing nested static BlockReference specs from define_block; new members use layer0/ByLayer and definition-local XY millimeters. Dependencies must already exist and must not introduce a nesting cycle. Retire explicitly selected independent ordinary direct members with native Erase; a retired nested occurrence's owned attributes retire with it, while its shared child definition remains. AttributeDefinition additions/removals and attribute synchronization require their owning lifecycle; existing definition defaults and all retained occurrence values remain. The definition, retained native members and every actual Model/Paper/nested consumer keep their identities and placement. No redefine, explode, flatten or occurrence replacement. Read eligibility for each removal and can_add/add_unavailable_reason. Additions require a Millimeters drawing and Unitless/Millimeters target; retirement alone does not convert drawing units. Selected members and actual consumer layers must be writable. Proven Field/reactor/native-model links, dynamic/annotative/custom/external graphs remain protected. One operation in a separate request; at least one addition/removal, no artificial member-count ceiling. Receipt children identifies added members/nested attributes, retired members/owned attributes and retained consumers notified for redraw. Refresh inspection and assess the useful shared symbol/titleblock view. Undo/rollback is not guaranteed.";return JsonSerializer.SerializeToElement(input)!;
    }
    /// <summary>
    /// Returns the schema of the membership report, where reference is the schema for one object
    /// reference.
    /// </summary>
    internal static JsonObject Read(JsonObject reference)
    {
        // Each call parses reference again into a new detached copy, because one node cannot sit
        // under several parents.
        JsonObject Ref()=>JsonNode.Parse(reference.ToJsonString())!.AsObject();
        // Accepts either the given schema or JSON null.
        JsonObject Nullable(JsonObject value)=>new(){["anyOf"]=new JsonArray(value,new JsonObject{["type"]="null"})};
        var member=Object(("ref",Ref()),("type",Text()),("can_remove",new JsonObject(){["type"]="boolean"}),("unavailable_reason",Nullable(Text())));
        return Object(("definition_ref",Ref()),("definition_name",Text()),("coordinate_system",new JsonObject(){["const"]="parent_definition"}),("definition_token",Nullable(Token())),("can_edit",new JsonObject(){["type"]="boolean"}),("unavailable_reason",Nullable(Text())),("can_add",new JsonObject(){["type"]="boolean"}),("add_unavailable_reason",Nullable(Text())),("members",new JsonObject(){["type"]="array",["items"]=member}),("referencing_insertions",new JsonObject(){["type"]="array",["items"]=Ref()}));
    }
}

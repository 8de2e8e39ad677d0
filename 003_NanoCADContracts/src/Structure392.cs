/*
 * Validates a set_block_definition_members request that adds entities to one block definition and
 * retires direct members from it. The definition is named by a handle and an exact 64-character
 * hex token. Added entities are checked by reusing the define_block validator, and Batch requires
 * this edit to stand alone in its request.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
/// <summary>Atomic direct visible-member composition edit for one exact local definition token.</summary>
public sealed record SetBlockDefinitionMembers392(string DefinitionHandle,string ExpectedDefinitionToken,EntitySpec[] AddEntities,string[] RemoveHandles):StructureEdit("set_block_definition_members");
public static class BlockDefinitionMembersValidation392
{
    public static SetBlockDefinitionMembers392 Parse(JsonElement value,string path)
    {
        StructureWriteValidation.Shape(value,path,["operation","definition_handle","expected_definition_token","add_entities","remove_handles"]);
        if(StructureWriteValidation.Text(value,"operation",path)!="set_block_definition_members")throw StructureWriteValidation.Invalid(path+".operation","Expected set_block_definition_members.");
        string handle=Validation.NormalizeHandle(StructureWriteValidation.Text(value,"definition_handle",path));
        string token=StructureWriteValidation.Text(value,"expected_definition_token",path);
        // Only 0-9 and uppercase A-F are accepted, so lowercase hex fails.
        if(token.Length!=64||token.Any(c=>!"0123456789ABCDEF".Contains(c)))throw StructureWriteValidation.Invalid(path+".expected_definition_token","Read the exact current token from inspect_block.definition_membership.");
        EntitySpec[] added=[];
        if(value.TryGetProperty("add_entities",out var additions)){
            if(additions.ValueKind!=JsonValueKind.Array)throw StructureWriteValidation.Invalid(path+".add_entities","Expected an entity array.");
            if(additions.GetArrayLength()>0)
            {
                // The additions are wrapped in a synthetic define_block request with a fixed name
                // and base point [0,0], so ParseDefine validates them, and only its Entities are
                // kept. An empty array skips this and leaves added empty.
                var template=BlockWriteValidation.ParseDefine(JsonSerializer.SerializeToElement(new{operation="define_block",name="MCP_MEMBER_TEMPLATE",base_point=new[]{0,0},entities=additions},Wire.Json),path+".add_entities");
                added=template.Entities;
            }
        }
        List<string> remove=[];HashSet<string> seen=new(StringComparer.OrdinalIgnoreCase);
        if(value.TryGetProperty("remove_handles",out var removals)){
            if(removals.ValueKind!=JsonValueKind.Array)throw StructureWriteValidation.Invalid(path+".remove_handles","Expected direct existing member handles.");
            // Null, non-string and empty entries fail before normalization. Duplicates are caught
            // after NormalizeHandle and ignore case, so "2F" and "2f" collide.
            foreach(var element in removals.EnumerateArray()){if(element.ValueKind!=JsonValueKind.String||(element.GetString() ?? "").Length==0)throw StructureWriteValidation.Invalid(path+".remove_handles","Each member handle must be a string.");
                string no=Validation.NormalizeHandle(element.GetString()!);if(!seen.Add(no))throw StructureWriteValidation.Invalid(path+".remove_handles","Each retired member may appear once.");remove.Add(no);}
        }
        // Both keys are optional, but a request with neither additions nor removals is refused.
        if(added.Length==0&&remove.Count==0)throw StructureWriteValidation.Invalid(path,"Supply at least one added entity or retired direct member.");
        return new(handle,token,added,remove.ToArray());
    }
    /// <summary>
    /// As with the geometry edit, this edit must be the only one in its batch.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> edits){if(edits.Any(e=>e is SetBlockDefinitionMembers392)&&edits.Count!=1)throw StructureWriteValidation.Invalid("operations","Edit one shared definition's composition in a separate request.","INVALID_OPERATION_ORDER");}
}

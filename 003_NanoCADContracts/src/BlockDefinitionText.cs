/*
 * Turns a JSON set_block_definition_text operation into a typed record. The record pairs one block
 * definition handle and its expected state token with member rows. Each row carries a member
 * handle, its Text or MText kind, the text expected now and the replacement. Parse checks the
 * shape, the operation name, the token format and every row before building anything, and throws
 * an INVALID_ARGUMENT error at the first failing path. Batch is a separate check over the parsed
 * list of edits, and it keeps this operation alone in its request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace NanoCAD.Contracts;

/// <summary>One prevalidated row binds a member handle to its pre-read literal text.</summary>
public sealed record BlockMemberText391(string Handle,string Type,string ExpectedText,string Text);
public sealed record SetBlockDefinitionText391(string DefinitionHandle,string ExpectedDefinitionToken,BlockMemberText391[] Members):StructureEdit("set_block_definition_text");
public static class BlockDefinitionTextValidation391
{
    public static SetBlockDefinitionText391 Parse(JsonElement value,string path)
    {
        StructureWriteValidation.Shape(value,path,"operation","definition_handle","expected_definition_token","members");
        if(StructureWriteValidation.Text(value,"operation",path,48,false)!="set_block_definition_text")throw StructureWriteValidation.Invalid(path+".operation","Expected set_block_definition_text.","INVALID_ARGUMENT");
        var handle=Validation.NormalizeHandle(StructureWriteValidation.Text(value,"definition_handle",path,16,false)); var token=StructureWriteValidation.Text(value,"expected_definition_token",path,64,false);
        // The token must be exactly 64 characters, all uppercase hexadecimal digits, so a token
        // with lowercase letters or one of 63 characters is rejected.
        if(token.Length!=64||token.Any(c=>!"0123456789ABCDEF".Contains(c)))throw StructureWriteValidation.Invalid(path+".expected_definition_token","Read the exact current token from inspect_block.definition_text_editing.","INVALID_ARGUMENT");
        const int fieldLimit=4096,mtextLimit=8192; var members=StructureWriteValidation.Required(value,"members",path);
        if(members.ValueKind!=JsonValueKind.Array||members.GetArrayLength()==0)throw StructureWriteValidation.Invalid(path+".members","Supply existing direct Text/MText members to edit.","INVALID_ARGUMENT");
        var rows=new List<BlockMemberText391>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Handles are normalized before the duplicate check and compared ignoring case, so rows
        // whose handles differ only in letter case still count as a repeat. The bracketed index in
        // the error path is the row's array position.
        int index=0; foreach(var row in members.EnumerateArray()){var p=path+$".members[{index++}]";StructureWriteValidation.Shape(row,p,"handle","type","expected_text","text");var parsedHandle=Validation.NormalizeHandle(StructureWriteValidation.Text(row,"handle",p,16,false)); if(!seen.Add(parsedHandle))throw StructureWriteValidation.Invalid(p+".handle","Each existing member may appear once.","INVALID_ARGUMENT");var type=StructureWriteValidation.Text(row,"type",p,16,false);if(type is not("Text" or "MText"))throw StructureWriteValidation.Invalid(p+".type","Supported direct definition labels: Text, MText.","INVALID_ARGUMENT");
 // Both texts share the cap for their kind, 4096 characters for Text and 8192 for MText. Both must
 // also pass that kind's literal-content check: plain single-line content for Text, canonical
 // contents for MText.
 var oldText=StructureWriteValidation.Text(row,"expected_text",p,type=="Text"?fieldLimit:mtextLimit,true);var newText=StructureWriteValidation.Text(row,"text",p,type=="Text"?fieldLimit:mtextLimit,true);if(type=="Text"?!StructureWriteValidation.IsPlainAttribute(oldText)||!StructureWriteValidation.IsPlainAttribute(newText):!MTextEditContent.IsCanonical(oldText)||!MTextEditContent.IsCanonical(newText))throw StructureWriteValidation.Invalid(p,"Text requires literal single-line content; MText requires exact canonical literal Contents. Fields, percent codes, controls and inline formatting need their owning route.","INVALID_ARGUMENT");rows.Add(new(parsedHandle,type,oldText,newText));}
        return new(handle,token,rows.ToArray());
    }
    public static void Batch(IReadOnlyList<StructureEdit> edits)
    {
        // If any edit is this operation, the list must hold exactly one edit, so pairing it with
        // any other operation fails.
        if(edits.Any(e=>e is SetBlockDefinitionText391)&&edits.Count!=1)throw StructureWriteValidation.Invalid("operations","Edit one shared definition's literal labels in a separate structural request.","INVALID_OPERATION_ORDER");
    }
}

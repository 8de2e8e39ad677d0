/*
 * Validates a JSON rename_block_definition operation into a record holding the definition handle,
 * the name expected now and the new name. Batch then requires such a rename to travel alone in its
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace NanoCAD.Contracts;

/// <summary>Names only the addressed shared definition.</summary>
public sealed record RenameBlockDefinition349(string Handle,string ExpectedName,string Name):StructureEdit("rename_block_definition");
public static class BlockDefinitionRenameValidation349
{
    public static RenameBlockDefinition349 Parse(JsonElement value,string path="$")
    {
        StructureWriteValidation.Shape(value,path,"operation","handle","expected_name","name");
        if(StructureWriteValidation.Text(value,"operation",path,32,false)!="rename_block_definition")throw StructureWriteValidation.Invalid(path+".operation","Expected rename_block_definition.","INVALID_ARGUMENT");
        var expected=StructureWriteValidation.Text(value,"expected_name",path,255,false); var name=StructureWriteValidation.Text(value,"name",path,255,false);
        if(!BlockWriteValidation.OrdinaryName(expected)||!BlockWriteValidation.OrdinaryName(name))throw StructureWriteValidation.Invalid(path,"Expected ordinary local non-anonymous block names.","INVALID_ARGUMENT");
        // The comparison ignores case, so renaming Door to DOOR is refused along with an identical
        // name.
        if(string.Equals(expected,name,StringComparison.OrdinalIgnoreCase))throw StructureWriteValidation.Invalid(path+".name","Choose a different unused name; no no-op or case-only rename.","INVALID_ARGUMENT");
        // The handle is read last, so any name error is reported before a handle problem.
        return new(Validation.NormalizeHandle(StructureWriteValidation.Text(value,"handle",path,16,false)),expected,name);
    }
    public static void Batch(IReadOnlyList<StructureEdit> edits)
    {
        // Any rename in a list of two or more edits fails.
        if(edits.Any(edit=>edit is RenameBlockDefinition349)&&edits.Count!=1)throw StructureWriteValidation.Invalid("operations","Rename one shared block definition in a separate request.","INVALID_OPERATION_ORDER");
    }
}

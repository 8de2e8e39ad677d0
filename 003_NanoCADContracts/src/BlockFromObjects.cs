/*
 * Validates a JSON create_block_from_objects operation into a record with a new block name, a list
 * of distinct normalized entity handles and a two-coordinate base point. Each field is checked in
 * turn, and the first failure throws INVALID_ARGUMENT with its path. Batch later rejects a request
 * in which this operation shares the list with any other edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace NanoCAD.Contracts;

public sealed record CreateBlockFromObjects407(string Name,string[] Handles,Point2 BasePoint):StructureEdit("create_block_from_objects");
public static class BlockFromObjectsValidation407
{
    public static CreateBlockFromObjects407 Parse(JsonElement value,string path)
    {
        StructureWriteValidation.Shape(value,path,"operation","name","handles","base_point");
        if(StructureWriteValidation.Text(value,"operation",path,48,false)!="create_block_from_objects")throw StructureWriteValidation.Invalid(path+".operation","Expected create_block_from_objects.","INVALID_ARGUMENT");
        var name=StructureWriteValidation.Text(value,"name",path,255,false);if(!BlockWriteValidation.OrdinaryName(name))throw StructureWriteValidation.Invalid(path+".name","Use a new ordinary local block name.","INVALID_ARGUMENT");
        var handles=StructureWriteValidation.Required(value,"handles",path);if(handles.ValueKind!=JsonValueKind.Array||handles.GetArrayLength()==0)throw StructureWriteValidation.Invalid(path+".handles","Select existing top-level objects to clone into the definition.","INVALID_ARGUMENT");var parsed=new List<string>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Non-string items are rejected outright. Handles are normalized before the
        // case-insensitive duplicate check, and their original order is kept.
        foreach(var item in handles.EnumerateArray()){if(item.ValueKind!=JsonValueKind.String)throw StructureWriteValidation.Invalid(path+".handles","Use actual current entity handles.","INVALID_ARGUMENT");var handle=Validation.NormalizeHandle(item.GetString()!);if(!seen.Add(handle))throw StructureWriteValidation.Invalid(path+".handles","Select each original once.","INVALID_ARGUMENT");parsed.Add(handle);}
        var basePoint=StructureWriteValidation.Required(value,"base_point",path);if(basePoint.ValueKind!=JsonValueKind.Array||basePoint.GetArrayLength()!=2)throw StructureWriteValidation.Invalid(path+".base_point","Use an XY pair.","INVALID_ARGUMENT");
        // The first array element becomes X and the second Y, each checked by Number.
        return new(name,parsed.ToArray(),new(Number(basePoint[0]),Number(basePoint[1])));
        // Accepts only finite JSON numbers whose magnitude is at most one billion, so 1e9 passes
        // and 1000000001 fails.
        double Number(JsonElement v){if(v.ValueKind!=JsonValueKind.Number||!v.TryGetDouble(out var n)||!double.IsFinite(n)||Math.Abs(n)>1_000_000_000)throw StructureWriteValidation.Invalid(path+".base_point","Use a finite XY base point in drawing millimeters.","INVALID_ARGUMENT");return n;}
    }
    /// <summary>
    /// With a single edit the index check always holds, so in effect this operation must be the
    /// only edit.
    /// </summary>
    public static void Batch(IReadOnlyList<StructureEdit> operations){if(operations.Any(op=>op is CreateBlockFromObjects407)&&(operations.Count!=1||operations[0] is not CreateBlockFromObjects407))throw StructureWriteValidation.Invalid("operations","Create a block from existing objects in a separate structural request.","INVALID_OPERATION_ORDER");}
}

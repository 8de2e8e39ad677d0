/*
 * Defines a block-reference entity spec and parses one from JSON. Parsing rebuilds the item as an
 * insert_block operation, so references reuse the insert edit's validation.
 */
using System.Collections.Generic;
namespace NanoCAD.Contracts;
public sealed record BlockReferenceSpec391(string DefinitionHandle,Point2 Position,double Rotation,double Scale,SortedDictionary<string,string> AttributeValues,string LayerName): EntitySpec("BlockReference",LayerName)
{ public InsertBlockEdit Insertion()=>new(DefinitionHandle,Position,LayerName,Rotation,Scale,AttributeValues); }
public static class BlockTemplateValidation391
{
    internal static BlockReferenceSpec391 ParseReference(System.Text.Json.JsonElement item,string path,string layer)
    {
        StructureWriteValidation.Shape(item,path,new[]{"type","layer","definition_handle","position","rotation","scale","attribute_values"});
        // The layer comes from the caller, not from the item. Optional fields are copied only when
        // present, so ParseInsert applies its own handling for absent ones.
        var fields=new Dictionary<string,object> { ["operation"]="insert_block",["definition_handle"]=StructureWriteValidation.Required(item,"definition_handle",path),["position"]=StructureWriteValidation.Required(item,"position",path),["layer"]=layer };
        foreach(var name in new[]{"rotation","scale","attribute_values"}) if(item.TryGetProperty(name,out var value))fields.Add(name,value);
        var op=BlockWriteValidation.ParseInsert(System.Text.Json.JsonSerializer.SerializeToElement(fields,Wire.Json),path);
        return new(op.DefinitionHandle,op.Position,op.Rotation,op.Scale,op.AttributeValues,layer);
    }
}

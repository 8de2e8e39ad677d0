/*
 * Builds the expected block-reference JSON after property changes. It copies the before snapshot
 * and writes only the fields whose change is set.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace NanoCAD.Contracts;
public static class BlockRootProperties
{
    public static JsonElement Expected(JsonElement before,PropertyChanges changes,BlockPropertySymbols symbols)
    {
        // Parsing the raw text gives an editable copy of the snapshot to mutate.
        var root=JsonNode.Parse(before.GetRawText())!;
        var stored=root["state"]!["properties"]!; var common=stored["stored"]!["common"]!;
        // Layer and linetype changes write the resolved symbols, not the change value, and throw
        // when either part of the symbol is missing.
        if(changes.Layer is not null){ if(symbols.LayerName is null||symbols.LayerHandle is null)throw new InvalidOperationException("Resolved layer identity required.");root["layer_name"]=symbols.LayerName;stored["layer"]=symbols.LayerHandle;}
        // A value of 256 maps to by_layer and 0 to by_block; aci is set only for 1..255 and is
        // null otherwise.
        if(changes.ColorAci is {} color){stored["color"]=color;common["color"]=new JsonObject{["method"]=color==256?"by_layer":color==0?"by_block":"aci",["aci"]=color is >=1 and <=255?color:null,["rgb"]=null};}
        if(changes.Linetype is not null){ if(symbols.LinetypeName is null||symbols.LinetypeHandle is null)throw new InvalidOperationException("Resolved linetype identity required.");stored["linetype"]=symbols.LinetypeHandle;common["linetype"]=symbols.LinetypeName; }
        // Codes -1, -2 and -3 are modes with a null value; e.g. 35 becomes explicit with value 35.
        if(changes.LineweightHundredthMm is {} lineweight){stored["lineweight"]=lineweight;common["lineweight"]=new JsonObject{["mode"]=lineweight switch{-1=>"by_layer",-2=>"by_block",-3=>"default",_=>"explicit"},["value_hundredth_mm"]=lineweight>=0?lineweight:null,["native_value"]=lineweight};}
        if(changes.LinetypeScale is {} scale){stored["stored"]!["LinetypeScale"]=scale;common["linetype_scale"]=scale;}
        if(changes.Visible is {} visible)common["visible"]=visible;
        return Wire.Element(root);
    }
}

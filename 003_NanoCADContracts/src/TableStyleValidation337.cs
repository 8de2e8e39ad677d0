/*
 * Checks the JSON for the two reusable TableStyle operations and turns it into a
 * TableStyleEdit337, throwing StructureWriteValidation.Invalid with a JSON path on the first bad
 * field. Parse reads the operation and picks the allowed key set for create or set. It then reads
 * the handle, name, optional properties and a 64-hex token. Properties checks the margins and each
 * row entry. Batch is a separate check that keeps any table style edit alone in its request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace NanoCAD.Contracts;

public static class TableStyleValidation337
{
    /// <summary>
    /// Lookups against these arrays are ordinal, so matching is case-sensitive and "titlerow" is
    /// rejected.
    /// </summary>
    public static readonly string[] Operations = new[]{"create_table_style","set_table_style_properties"}, RowTypes = new[]{"TitleRow","HeaderRow","DataRow"}, Alignments = new[]{"TopLeft","TopCenter","TopRight","MiddleLeft","MiddleCenter","MiddleRight","BottomLeft","BottomCenter","BottomRight"};
    public static bool Handles(string operation) => Operations.Contains(operation, StringComparer.Ordinal);
    /// <summary>
    /// Null Rows counts as settings-only because ?.All yields null and null != false is true. With
    /// no margins, rows that set only alignment give true, while any row with a TextHeight gives
    /// false.
    /// </summary>
    public static bool IsSettingsOnly(TableStyleEdit337 edit) => edit.Properties.HorizontalMargin is null && edit.Properties.VerticalMargin is null && edit.Properties.Rows?.All(row=>row.TextHeight is null)!=false;
    /// <summary>
    /// Throws only when at least one edit is a TableStyleEdit337 and the batch holds more than one
    /// edit. Batches with no table style edit pass whatever their size.
    /// </summary>
    public static void Batch(IReadOnlyCollection<StructureEdit> edits)
    { if(edits.Any(edit=>edit is TableStyleEdit337) && edits.Count!=1) throw StructureWriteValidation.Invalid("operations","Create or edit one reusable TableStyle per request; referenced tables are inspected before any style setter.","INVALID_OPERATION_ORDER"); }
    /// <summary>
    /// Requires exactly 64 hex digits and returns them upper-cased, so "ab…" and "AB…" give the
    /// same token.
    /// </summary>
    static string Token(JsonElement input,string name,string path)
    { var t=StructureWriteValidation.Text(input,name,path,64,false); if(t.Length!=64||t.Any(c=>!Uri.IsHexDigit(c))) throw StructureWriteValidation.Invalid(path+"."+name,"Read the fresh64-hex table_style_token from get_structure table_styles properties.table_style.editing.","INVALID_ARGUMENT"); return t.ToUpperInvariant(); }
    /// <summary>
    /// An absent key gives null. A present key must be a finite number from 0 to 1e6. Zero passes
    /// only when zero is true: margins pass true, text_height passes false.
    /// </summary>
    static double? Length(JsonElement input,string name,string path,bool zero)
    { if(!input.TryGetProperty(name,out var v)) return null; if(v.ValueKind!=JsonValueKind.Number||!v.TryGetDouble(out var d)||!double.IsFinite(d)||d>1e6||d<0||(!zero&&d==0)) throw StructureWriteValidation.Invalid(path+"."+name,zero?"Use a finite nonnegative native drawing length <=1e6.":"Use a positive finite native drawing length <=1e6.","INVALID_ARGUMENT"); return d; }
    /// <summary>
    /// Shape limits the object to these four keys, and an empty object is rejected so that at least
    /// one default is supplied.
    /// </summary>
    static TableStyleProperties337 Properties(JsonElement value,string path)
    { StructureWriteValidation.Shape(value,path,"description","horizontal_margin","vertical_margin","rows"); if(!value.EnumerateObject().Any()) throw StructureWriteValidation.Invalid(path,"Supply at least one reusable style default.","INVALID_ARGUMENT");
      string text=value.TryGetProperty("description",out var d)? AppearanceValidation.Description(d,path+".description"):null; TableStyleRowChanges337[] rows=null;
      if(value.TryGetProperty("rows",out var rj))
      { if(rj.ValueKind!=JsonValueKind.Array||rj.GetArrayLength()==0) throw StructureWriteValidation.Invalid(path+".rows","Supply distinct selected TitleRow/HeaderRow/DataRow defaults.","INVALID_ARGUMENT");
        var result=new List<TableStyleRowChanges337>();var seen=new HashSet<string>(StringComparer.Ordinal);
        // result.Count matches the loop index because each row is either added or throws.
        // Count()==1 means only row_type was given, leaving nothing to change.
        foreach(var r in rj.EnumerateArray()){string x=path+".rows["+result.Count+"]";StructureWriteValidation.Shape(r,x,"row_type","text_height","alignment","text_style_handle","color_aci","color_rgb","background","grids"); string type=StructureWriteValidation.Text(r,"row_type",x,16,false); if(!RowTypes.Contains(type,StringComparer.Ordinal)||!seen.Add(type)) throw StructureWriteValidation.Invalid(x+".row_type","Use a distinct TitleRow/HeaderRow/DataRow native role.","INVALID_ARGUMENT"); if(r.EnumerateObject().Count()==1) throw StructureWriteValidation.Invalid(x,"Supply a row default to change.","INVALID_ARGUMENT");
          string alignment=r.TryGetProperty("alignment",out var a)?StructureWriteValidation.Text(r,"alignment",x,16,false):null; if(alignment!=null&&!Alignments.Contains(alignment,StringComparer.Ordinal)) throw StructureWriteValidation.Invalid(x+".alignment","Use a supported native cell alignment.","INVALID_ARGUMENT");
          string style=r.TryGetProperty("text_style_handle",out var h)?Validation.NormalizeHandle(StructureWriteValidation.Text(r,"text_style_handle",x,16,false)):null;
          // TryGetInt32 fails on fractional or out-of-int values, so 3.5 is rejected like 0 or
          // 256.
          int? aci=null; if(r.TryGetProperty("color_aci",out var ah)){ if(ah.ValueKind!=JsonValueKind.Number||!ah.TryGetInt32(out var v)||v<1||v>255) throw StructureWriteValidation.Invalid(x+".color_aci","Use explicit ACI1..255.","INVALID_ARGUMENT"); aci=v; }
          var appearance=AppearanceValidation.Parse(r,x,false);
          result.Add(new(type,Length(r,"text_height",x,false),alignment,style,aci,appearance.ColorRgb,r.TryGetProperty("background",out var bg)?TableStyleRoleDefaults365.Background(bg,x+".background"):null,r.TryGetProperty("grids",out var grids)?TableStyleRoleDefaults365.Grids(grids,x+".grids"):null));}
        rows=result.ToArray();}
      return new(text,Length(value,"horizontal_margin",path,true),Length(value,"vertical_margin",path,true),rows); }
    public static TableStyleEdit337 Parse(JsonElement input,string path)
    { var op=StructureWriteValidation.Text(input,"operation",path,32,false); var create=op=="create_table_style"; if(!Handles(op)) throw StructureWriteValidation.Invalid(path+".operation","Unknown reusable TableStyle operation.","INVALID_ARGUMENT"); StructureWriteValidation.Shape(input,path,create?new[]{"operation","name","base_style_handle","base_style_token","properties"}:new[]{"operation","handle","expected_name","table_style_token","properties"});
      // For create this is the base style being copied; for set it is the handle of the style
      // being edited.
      string styleOrExpected=Validation.NormalizeHandle(StructureWriteValidation.Text(input,create?"base_style_handle":"handle",path,16,false));
      string name=StructureWriteValidation.Text(input,create?"name":"expected_name",path,255,false);
      if(!BlockWriteValidation.OrdinaryName(name))throw StructureWriteValidation.Invalid(path+(create?".name":".expected_name"),"Use an ordinary unqualified native style name.","INVALID_ARGUMENT");
      // Create may omit properties and then gets all-null defaults; the next check makes
      // properties required for set.
      var properties=input.TryGetProperty("properties",out var p)?Properties(p,path+".properties"):new(null,null,null,null);
      if(!create&&!input.TryGetProperty("properties",out _))throw StructureWriteValidation.Invalid(path+".properties","Supply requested reusable defaults.","INVALID_ARGUMENT");
      // The checked name lands in the new-name slot for create and the expected-name slot for set,
      // with null in the other slot.
      return new(op,styleOrExpected,Token(input,create?"base_style_token":"table_style_token",path),create?name:null,create?null:name,properties); }
}

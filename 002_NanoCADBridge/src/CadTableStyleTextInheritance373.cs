/*
 * Checks how native table cells inherit text font and height from a stored table style, and raises
 * structured domain errors when an identity cannot be proven. RowRoles records each row's role.
 * Resolve picks a cell's style defaults from its role or its assigned cell-style name.
 * EffectiveFont reads the text style handle a cell actually uses. VerifyText compares the observed
 * font and height with the defaults before and after a reset. Every error is built through
 * Failure, which caps the diagnostic size.
 */
namespace NanoCADBridge;
using NanoCAD.Contracts; using Teigha.DatabaseServices; using System; using System.Collections.Generic; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json;
internal static class CadTableStyleTextInheritance373
{
 internal static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
 /// <summary>
 /// Names up to 512 UTF-8 bytes are kept whole; longer ones are cut to their first 128 characters
 /// plus a marker.
 /// </summary>
 private static string Label(string value) => Encoding.UTF8.GetByteCount(value) is <=512 ? value : value[..Math.Min(value.Length,128)]+" [diagnostic truncated]";
 private static object Details(string handle,int row,int column,string name,string role,string phase,object evidence)
 {
  // The hash covers the full name, so a truncated label still identifies it exactly.
  return new{handle,row,column,role,cell_style_label=Label(name),cell_style_label_sha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))),phase,evidence};
 }
 private static DomainException Failure(string code,string reason,string handle,int row,int column,string name,string role,string phase,object evidence)
 {
  var details=Details(handle,row,column,name,role,phase,evidence);
  // If the serialized details exceed 4096 bytes, the label and evidence are dropped and only the
  // hash and a truncation flag are kept.
  return JsonSerializer.SerializeToUtf8Bytes(details,Wire.Json).Length is <=4096 ? new(code,reason,false,details) : new(code,reason,false,new{handle,row,column,role,phase,diagnostic_truncated=true,cell_style_label_sha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))});
 }
 internal static string[] RowRoles(Table table,Action cancel)
 {
  // Only TitleRow, HeaderRow and DataRow are accepted; any other role fails with column -1 and an
  // empty name.
  var roles=new string[table.Rows.Count]; for(int r=0;r<roles.Length;r++){cancel(); roles[r]=table.RowType(r).ToString(); if(roles[r] is not ("TitleRow" or "HeaderRow" or "DataRow")) throw Failure("UNSUPPORTED_TABLE_STYLE_CONSUMER","Actual native Table row-role identity is unavailable.",Handle(table.ObjectId),r,-1,"",roles[r],"capture_row_roles",new{accepted=true});} return roles;
 }
 internal static Defaults Resolve(CadTableStyleWriter337.Stored style,string role,string name,string handle,int row,int column,string phase,Action cancel)
 {
  cancel();
  // An empty name falls back to the defaults of the role's row type, which must match exactly one
  // stored row; zero or several matches fail.
  if(name.Length is 0)
  {
   var rows=style.rows.Where(value=>value.row_type==role).ToArray(); if(rows.Length is not 1)throw Failure("UNSUPPORTED_TABLE_STYLE_CONSUMER","Empty assigned native cell-style name needs its unique observed RowType defaults.",handle,row,column,name,role,phase,new{candidates=rows.Length});
   return new(rows[0].text_style_handle,rows[0].text_height,null,"empty_name_actual_native_RowType");
  }
  // Matching is an exact string comparison, so duplicate names fail like missing ones; the
  // examined count goes into the error.
  var matches=new List<JsonElement>(); int examined=0; foreach(var value in style.named_cell_styles.EnumerateArray()){cancel();examined++;if(value.GetProperty("name").GetString()==name)matches.Add(value);}
  if(matches.Count is not 1) throw Failure("UNSUPPORTED_TABLE_STYLE_CONSUMER","Assigned nonempty native cell-style name has no unique observed style identity; its scoped native alias adapter is required.",handle,row,column,name,role,phase,new{named_styles_examined=examined,exact_matches=matches.Count,alias_adapter_stable=false});
  var item=matches[0]; return new(item.GetProperty("text_style_handle").GetString(),item.GetProperty("text_height").GetDouble(),item,"exact_native_named_cell_style");
 }
 internal static void VerifyText(string handle,int row,int column,string name,string role,Defaults before,Defaults after,string priorFont,string actualFont,double priorHeight,double actualHeight,bool fontSelected,bool heightSelected,bool explicitFont,bool explicitHeight)
 {
  // The ternary binds after all the ORs. A value counts as inherited only when it is selected, not
  // explicit, the reset changed the default, and the prior value equalled the old default. An
  // inherited value may then be the prior or the new default; otherwise it must equal the prior.
  // Example: old "A", new "B", prior "A" allows "A" or "B", while "C" fails.
  bool fontOk=explicitFont||!fontSelected||before.Font==after.Font||priorFont!=before.Font?actualFont==priorFont:(actualFont==priorFont||actualFont==after.Font), heightOk=explicitHeight||!heightSelected||before.Height==after.Height||priorHeight!=before.Height?actualHeight==priorHeight:(actualHeight==priorHeight||actualHeight==after.Height);
  if(!fontOk||!heightOk)throw Failure("NATIVE_TABLE_STYLE_MISMATCH","Native Table text inheritance changed an explicit/unrequested value or an unproved third effective font/height.",handle,row,column,name,role,"after_native_layout",new{font_verified=fontOk,height_verified=heightOk,explicit_font=explicitFont,explicit_height=explicitHeight,style_font_default=before.Font,style_font_after_reset=after.Font,prior_font=priorFont,actual_font=actualFont,style_height_default=before.Height,style_height_after_reset=after.Height,prior_height=priorHeight,actual_height=actualHeight,style_provenance=before.Provenance,reset_style_provenance=after.Provenance});
 }
 /// <summary>
 /// Handle of the text style a cell actually renders with: that of the given content, or the
 /// cell's own text style when no content index is given. It must be a text style of this drawing.
 /// </summary>
 internal static string EffectiveFont(Table table,int row,int column,int? content,Database db,Transaction tr,Action cancel)
 {
  cancel();
  // A content index reads that content's text style; without one, the cell-level style is read.
  var id=content is int index?table.GetTextStyleId(row,column,index):table.TextStyle(row,column);
  // The id must be live, belong to this database, and open as a text style record.
  if(id.IsNull||!id.IsValid||id.IsErased||id.Database?.UnmanagedObject!=db.UnmanagedObject||tr.GetObject(id,OpenMode.ForRead) is not TextStyleTableRecord)
   throw Failure("UNSUPPORTED_TABLE_STYLE_CONSUMER","Actual native effective cell text style is unavailable.",Handle(table.ObjectId),row,column,"","","effective_font",new{content_index=content});
  return Handle(id);
 }
 /// <summary>
 /// Named holds the matched JSON entry, or null when defaults came from the row type; Provenance
 /// records which path produced them.
 /// </summary>
 internal sealed record Defaults(string Font,double Height,JsonElement? Named,string Provenance);
}

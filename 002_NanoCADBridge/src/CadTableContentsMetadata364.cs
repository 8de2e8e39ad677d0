/*
 * Checks that an indexed edit of a native Table's contents changed only what it was allowed to
 * change, by comparing the Table metadata before and after. Verify indexes both snapshots' owned
 * records by handle and requires every root property other than owned to match exactly. Records
 * present on both sides must be equal once MText carrier roles are normalized by ComparableCarrier
 * and Bindings. Records that appear or disappear must be bare MText carriers with no Field. Any
 * failed check throws a DomainException with the code NATIVE_TABLE_MISMATCH.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json; using System.Text.Json.Nodes; using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class CadTableContentsMetadata364 {
 static void Need(bool value,string message,object? details=null) { if(!value) throw new DomainException("NATIVE_TABLE_MISMATCH",message,false,details); }
 /// <summary>
 /// Compares the serialized JSON text, so a change in property order or number formatting also
 /// counts as a difference.
 /// </summary>
 static bool Exact(object a,object b)=>JsonSerializer.Serialize(a,Wire.Json)==JsonSerializer.Serialize(b,Wire.Json);
 static string Id(JsonElement record)=>record.GetProperty("common").GetProperty("handle").GetString()!;
 static Dictionary<string,JsonElement> Records(JsonElement metadata) {
  var result=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
  // A repeated handle fails here instead of letting one record silently replace another.
  foreach(var item in metadata.GetProperty("owned").EnumerateArray()) Need(result.TryAdd(Id(item),item),"Indexed content storage repeats a native object identity.");
  return result;
 }
 /// <summary>
 /// Checks a carrier's cell_bindings against the snapshot and returns them in a normalized form:
 /// content indices are mapped through origins, and the bindings are sorted by row, column and
 /// index.
 /// </summary>
 static object Bindings(JsonElement role,CadTableContentsReader364.Snapshot snapshot,int[][] origins,Action cancel) {
  var matched=new List<(int Row,int Column,int Index,string Field)>(); var used=new HashSet<(int,int,int)>(); var field=role.GetProperty("field_handle").GetString();
  foreach(var binding in role.GetProperty("cell_bindings").EnumerateArray()) { cancel(); int row=binding.GetProperty("row").GetInt32(),column=binding.GetProperty("column").GetInt32(),index=binding.GetProperty("content_index").GetInt32();
   // Contents is a flat row-major array, so cell (1,2) in a 3-column table is at 1*3+2=5. The used
   // set rejects a binding that repeats a (row, column, index) slot.
   Need(row>=0&&column>=0&&row<snapshot.Rows&&column<snapshot.Columns&&index>=0&&index<snapshot.Contents[row*snapshot.Columns+column].Length&&used.Add((row,column,index)),"Native MText role repeats or misplaces an indexed Field slot.");
   var slot=snapshot.Contents[row*snapshot.Columns+column][index]; Need(field!=null&&slot.field_handle==field&&binding.GetProperty("field_handle").GetString()==field,"Native MText role has no matching indexed Field binding.");
   // Each binding keeps the slot index mapped through origins: if origins[5] is [1,0], a binding
   // at index 0 of cell 5 is recorded as 1.
   matched.Add((row,column,origins[row*snapshot.Columns+column][index],field!));
  }
  Need(field==null?matched.Count==0:matched.Count==snapshot.Contents.SelectMany(slots=>slots).Count(slot=>slot.field_handle==field),"Native MText role does not expose every matching indexed Field binding.");
  return matched.OrderBy(slot=>slot.Row).ThenBy(slot=>slot.Column).ThenBy(slot=>slot.Index).Select(slot=>new{row=slot.Row,column=slot.Column,content_index=slot.Index,field_handle=slot.Field}).ToArray();
 }
 static JsonElement ComparableCarrier(JsonElement record,CadTableContentsReader364.Snapshot snapshot,int[][] origins,Action cancel) {
  // Only the part of Identity before the first ':' is compared as the table handle. The carrier's
  // block must also be the record's owner.
  var common=record.GetProperty("common");var role=record.GetProperty("table_cell_mtext_owner"); Need(common.GetProperty("runtime_type").GetString()=="Teigha.DatabaseServices.MText"&&role.GetProperty("table_handle").GetString()==snapshot.Identity.Split(':')[0]&&role.GetProperty("block_handle").GetString()==common.GetProperty("owner_handle").GetString(),"Actual indexed MText owner role differs from its Table/layout.");
  // cached_contents is removed, so changes to cached text are never compared. The raw bindings are
  // replaced with the normalized ones.
  var comparable=JsonNode.Parse(record.GetRawText())!.AsObject(); comparable.Remove("cached_contents"); comparable["table_cell_mtext_owner"]!["cell_bindings"]=JsonSerializer.SerializeToNode(Bindings(role,snapshot,origins,cancel),Wire.Json);
  return Wire.Element(comparable);
 }
 internal static void Verify(CadTableContentsReader364.Snapshot before,CadTableContentsReader364.Snapshot after,int[][] origins,Action cancel) {
  // The before snapshot is its own reference, so each of its slots maps to itself.
  var oldRecords=Records(before.Metadata);var newRecords=Records(after.Metadata); var oldOrigins=before.Contents.Select(slots=>Enumerable.Range(0,slots.Length).ToArray()).ToArray();
  foreach(var property in before.Metadata.EnumerateObject()) { cancel();if(property.Name=="owned")continue; Need(after.Metadata.TryGetProperty(property.Name,out var value)&&Exact(property.Value,value),"Indexed editing changed Table root owned metadata."); }
  // The loop above only proves that the old keys still exist, so this count check catches keys
  // that were added.
  Need(before.Metadata.EnumerateObject().Count()==after.Metadata.EnumerateObject().Count(),"Indexed Table metadata shape changed.");
  foreach(var id in oldRecords.Keys.Concat(newRecords.Keys).Distinct(StringComparer.Ordinal)) { cancel();bool hadOld=oldRecords.TryGetValue(id,out var oldRecord),hadNew=newRecords.TryGetValue(id,out var newRecord);bool oldRole=hadOld&&oldRecord.TryGetProperty("table_cell_mtext_owner",out _),newRole=hadNew&&newRecord.TryGetProperty("table_cell_mtext_owner",out _);
   if(hadOld&&hadNew){Need(oldRole==newRole,"Native indexed metadata changed an unrelated record into/out of an MText carrier.");
    Need(Exact(oldRole?ComparableCarrier(oldRecord,before,oldOrigins,cancel):oldRecord,newRole?ComparableCarrier(newRecord,after,origins,cancel):newRecord),"Indexed editing changed unselected Field/block ownership, readable settings, XData, reactors, siblings or dictionary order.",new{id});
   } else {var wholeRecord=hadOld?oldRecord:newRecord;var common=wholeRecord.GetProperty("common"); Need((hadOld?oldRole:newRole)&&common.GetProperty("xdata").ValueKind==JsonValueKind.Null&&common.GetProperty("reactors").GetArrayLength()==0&&common.GetProperty("extension_handle").ValueKind==JsonValueKind.Null&&wholeRecord.GetProperty("table_cell_mtext_owner").GetProperty("field_handle").ValueKind==JsonValueKind.Null,"Native layout introduced/lost retained unrelated metadata or an unselected Field carrier.",new{id,owner_handle=common.GetProperty("owner_handle").ToString(),runtime_type=common.GetProperty("runtime_type").ToString(),carrier=hadOld?"lost":"introduced",xdata=common.GetProperty("xdata").ValueKind.ToString(),reactors=common.GetProperty("reactors").GetArrayLength(),extension=common.GetProperty("extension_handle").ToString()});ComparableCarrier(wholeRecord,hadOld?before:after,hadOld?oldOrigins:origins,cancel);} }
 }
}

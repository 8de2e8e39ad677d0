/*
 * Decides whether an object's reactor list agrees with a hard-owning dictionary. A record with no
 * reactors passes. Otherwise it needs exactly one reactor, and that reactor must name its owner.
 * The owner must be a hard-owned dictionary record found in the lookup, and that dictionary must
 * list the object exactly once as an owned entry of matching type. The cancel callback runs first
 * and again before each entry is checked.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class NativeTableSelectedFieldStorage364
{
 public static bool ReactorsMatchOwningDictionary(JsonElement record,IReadOnlyDictionary<string,JsonElement> records,Action cancel)
 {
  cancel(); var common=record.GetProperty("common"); var reactors=common.GetProperty("reactors");
  // Two or more reactors fail outright, before the record's kind is examined.
  if(reactors.GetArrayLength()==0)return true; if(reactors.GetArrayLength()!=1)return false;
  var type=common.GetProperty("runtime_type").GetString();
  var field=type=="Teigha.DatabaseServices.DBDictionary"&&record.TryGetProperty("dictionary_hard_owned",out var owned)&&owned.ValueKind==JsonValueKind.True;
  // A Field qualifies only when its table_bound_field repeats the same handle, owner and runtime
  // type.
  var table=type=="Teigha.DatabaseServices.Field"&&record.TryGetProperty("table_bound_field",out var bound)&&bound.GetProperty("handle").GetString()==common.GetProperty("handle").GetString()&&bound.GetProperty("owner_handle").GetString()==common.GetProperty("owner_handle").GetString()&&bound.GetProperty("runtime_type").GetString()==type;
  if(!field&&!table)return false;
  var handle=common.GetProperty("handle").GetString(); var owner=common.GetProperty("owner_handle");
  if(owner.ValueKind!=JsonValueKind.String||reactors[0].ValueKind!=JsonValueKind.String||owner.GetString()==handle||reactors[0].GetString()!=owner.GetString()||!records.TryGetValue(owner.GetString()!,out var owningRecord))return false;
  var owning=owningRecord.GetProperty("common");
  if(owning.GetProperty("runtime_type").GetString()!="Teigha.DatabaseServices.DBDictionary"||owning.GetProperty("handle").GetString()!=owner.GetString()||!owningRecord.TryGetProperty("dictionary_hard_owned",out var hard)||hard.ValueKind!=JsonValueKind.True||!owningRecord.TryGetProperty("entries",out var entries))return false;
  // Two matching entries give a count of 2 and fail, and zero means the dictionary does not list
  // the object at all.
  int count=0; foreach(var entry in entries.EnumerateArray()){cancel();if(entry.GetProperty("handle").GetString()==handle){if(!entry.GetProperty("owned").GetBoolean()||entry.GetProperty("owner_handle").GetString()!=owner.GetString()||entry.GetProperty("runtime_type").GetString()!=common.GetProperty("runtime_type").GetString())return false;count++;}}
  return count==1;
 }
}

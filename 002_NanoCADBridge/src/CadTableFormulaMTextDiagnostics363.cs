/*
 * Builds size-bounded JSON diagnostics for a Table MText carrier that failed a metadata check, so
 * the failure details stay within a fixed serialized-byte budget. Carrier walks the carrier's
 * extension dictionary graph depth-first. It hashes every reached record in full and keeps only
 * capped per-record summaries from Record. Observation and Small replace oversized values with
 * counts, byte lengths and SHA-256 hashes, so dropped content can still be compared. If the full
 * details exceed the budget, a compact form with hashes in place of samples is tried before the
 * method gives up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
namespace NanoCADBridge;
/// <summary>
/// All limits are measured on UTF-8 bytes serialized with the shared Wire.Json options, and
/// DetailsBytes caps the whole result of Carrier.
/// </summary>
internal static class CadTableFormulaMTextDiagnostics363
{ private const int DetailsBytes=8192; private static byte[] Bytes(object value)=>JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json);
  private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
  /// <summary>
  /// Returns the value unchanged when its encoding fits within cap, otherwise a stub with the
  /// reason, byte count and hash. A cap of 0 always gives the stub, because any JSON encoding has
  /// at least one byte.
  /// </summary>
  private static object Small(JsonElement value,int cap,string reason)=>Bytes(value).Length<=cap?value:new{observed=false,omitted_reason=reason,byte_count=(long)Bytes(value).Length,ordered_sha256=Hash(Bytes(value))};
  /// <summary>
  /// Treats an array as its items, null as no items and any other value as one item, then samples
  /// item summaries up to sampleBytes. used starts at 2 for the brackets, and each item costs its
  /// size plus 1 for a separator. With sampleBytes 384, a 100-byte summary brings used to 103. An
  /// item that does not fit is counted as omitted, but smaller items after it can still be taken.
  /// </summary>
  private static object Observation(JsonElement value,int sampleBytes,Action cancel)
  { var bytes=Bytes(value);var sample=new List<object>();int used=2;
     long total=value.ValueKind==JsonValueKind.Array?value.GetArrayLength():value.ValueKind==JsonValueKind.Null?0:1,omitted=0,large=0;
     IEnumerable<JsonElement> Values()=>value.ValueKind==JsonValueKind.Array?(IEnumerable<JsonElement>)value.EnumerateArray():value.ValueKind==JsonValueKind.Null?Array.Empty<JsonElement>():new[]{value};
     foreach(var item in Values()){cancel();var itemBytes=Bytes(item);var summary=Small(item,384,"large_diagnostic_item_omitted");if(itemBytes.Length>384)large++;int cost=Bytes(summary).Length+1;if(used+cost<=sampleBytes){sample.Add(summary);used+=cost;}else omitted++;}
     // lossless holds only when no item was left out of the sample and none was replaced by a stub
     // for exceeding 384 bytes.
     return new{shape=value.ValueKind.ToString(),observed_count=total,sample,omitted_count=omitted,large_count=large,encoded_bytes=(long)bytes.Length,ordered_sha256=Hash(bytes),lossless=omitted==0&&large==0};
  }
  /// <summary>
  /// Projects one owned record into a small fixed set of fields and marks whether its handle is a
  /// selected formula field or a field-only container. Dictionary entries, Xrecord data and a
  /// readable field are added only when the record has them.
  /// </summary>
  private static object Record(JsonElement value,HashSet<string> fields,HashSet<string> containers,Action cancel)
  { var common=value.GetProperty("common");var handle=common.GetProperty("handle").GetString()!;var drillable=new Dictionary<string,object?>{["handle"]=handle,["owner_handle"]=common.GetProperty("owner_handle"),["runtime_type"]=Small(common.GetProperty("runtime_type"),384,"large_runtime_type_omitted"),["extension_handle"]=common.GetProperty("extension_handle"),["xdata"]=Observation(common.GetProperty("xdata"),384,cancel),["reactors"]=Observation(common.GetProperty("reactors"),384,cancel),["selected_formula_field"]=fields.Contains(handle),["selected_field_only_container"]=containers.Contains(handle)};
     if(value.TryGetProperty("entries",out var entries)){drillable["dictionary_hard_owned"]=value.GetProperty("dictionary_hard_owned");drillable["entries"]=Observation(entries,768,cancel);}
     if(value.TryGetProperty("data",out var data))drillable["xrecord_data"]=Observation(data,768,cancel);
     if(value.TryGetProperty("table_formula_field",out var role))drillable["readable_field"]=Small(role,768,"large_readable_field_omitted");
     return drillable;
  }
  internal static JsonElement Carrier(JsonElement record,IReadOnlyDictionary<string,JsonElement> records,HashSet<string> fields,HashSet<string> containers,string change,bool xdataAbsent,bool reactorsEmpty,bool extensionAllowed,bool fieldAllowed,CadTableEditingReader.Snapshot before,CadTableEditingReader.Snapshot after,Action cancel)
  { JsonElement graph;
     cancel();var common=record.GetProperty("common");var role=record.GetProperty("table_cell_mtext_owner");var carrier=common.GetProperty("handle").GetString()!;var extension=common.GetProperty("extension_handle");var queue=new Stack<string>();var seen=new HashSet<string>(StringComparer.Ordinal);var products=new List<object>();long reported=0,scanEntries=0,omitted=0,observedBytes=0;int used=2;
     // Captures graph, which is assigned after the walk and before the first call. With compact
     // true, carrier XData, reactors and cell bindings become hash stubs, and the selected-field
     // sample shrinks from 512 to 128 bytes. The owned graph then keeps only its count, byte total
     // and hash.
     JsonElement Build(bool compact)=>Wire.Element(new{table_handle=role.GetProperty("table_handle"),carrier_handle=carrier,owner_handle=common.GetProperty("owner_handle"),runtime_type=Small(common.GetProperty("runtime_type"),384,"large_carrier_runtime_type_omitted"),block_handle=role.GetProperty("block_handle"),change,field_handle=role.GetProperty("field_handle"),disposition=new{xdata_absent=xdataAbsent,reactors_empty=reactorsEmpty,extension_allowed=extensionAllowed,field_allowed=fieldAllowed},xdata_shape=common.GetProperty("xdata").ValueKind.ToString(),reactor_count=common.GetProperty("reactors").GetArrayLength(),cell_binding_count=role.GetProperty("cell_bindings").GetArrayLength(),xdata=compact?Small(common.GetProperty("xdata"),0,"carrier_xdata_sample_omitted_to_retain_failure_essentials"):Observation(common.GetProperty("xdata"),768,cancel),reactors=compact?Small(common.GetProperty("reactors"),0,"carrier_reactor_sample_omitted_to_retain_failure_essentials"):Observation(common.GetProperty("reactors"),768,cancel),extension,cell_bindings=compact?Small(role.GetProperty("cell_bindings"),0,"cell_binding_sample_omitted_to_retain_failure_essentials"):Observation(role.GetProperty("cell_bindings"),768,cancel),
      selected_fields_observation=Observation(Wire.Element(fields.OrderBy(id=>id,StringComparer.Ordinal).ToArray()),compact?128:512,cancel),
      owned_graph=compact?new{observed=false,omitted_reason="owned_graph_sample_omitted_to_retain_failure_essentials",observed_count=reported,encoded_bytes=observedBytes,ordered_sha256=graph.GetProperty("ordered_sha256").GetString()}:(object)graph,cached_contents=Small(record.GetProperty("cached_contents"),0,"generated_display_cache_not_used_as_ownership_or_data_loss_proof"),before=before.Token,after=after.Token,details_byte_limit=DetailsBytes,policy="bounded_actual_carrier_failure_predicates_and_owned_graph_diagnostics; exact_verification_unchanged; no_generated_metadata_waiver_or_rollback_claim"});
     if(extension.ValueKind==JsonValueKind.String)queue.Push(extension.GetString()!);
     // Each reached record is hashed in pop order as its full encoding plus a newline byte, so the
     // hash covers whole records even when their summaries are dropped. A handle with no record is
     // hashed as an absent marker and counted among the omissions. The seen set stops revisits and
     // cycles. A summary over 1536 bytes becomes a stub, and summaries are kept only while their
     // running total stays within 3072.
     using var graphHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
     while(queue.Count>0){cancel();var id=queue.Pop();if(!seen.Add(id))continue;if(!records.TryGetValue(id,out var item)){var missing=Bytes(new{id,present=false});graphHash.AppendData(missing);graphHash.AppendData(new byte[]{10});reported++;scanEntries++;observedBytes+=missing.Length+1;continue;}var bytes=Bytes(item);graphHash.AppendData(bytes);graphHash.AppendData(new byte[]{10});reported++;observedBytes+=bytes.Length+1;var product=Record(item,fields,containers,cancel);var e=Bytes(product).Length+1;if(e>1536){product=Small(item,0,"large_owned_record_omitted_from_diagnostics");e=Bytes(product).Length+1;omitted++;}if(used+e<=3072){products.Add(product);used+=e;}else scanEntries++;
        // A child is followed only when the entry claims ownership and both the entry and the
        // child's own record name the current record as owner.
        if(item.TryGetProperty("entries",out var inventory))foreach(var entry in inventory.EnumerateArray()){cancel();var entryId=entry.GetProperty("handle").GetString()!;if(entry.GetProperty("owned").GetBoolean()&&entry.GetProperty("owner_handle").GetString()==id&&records.TryGetValue(entryId,out var reached)&&reached.GetProperty("common").GetProperty("owner_handle").GetString()==id)queue.Push(entryId);}
        // This is pushed after the entries, so a record's extension dictionary is popped and
        // walked before its entries.
        var next=item.GetProperty("common").GetProperty("extension_handle");if(next.ValueKind==JsonValueKind.String)queue.Push(next.GetString()!);
     }
     graph=Wire.Element(new{observed_count=reported,records=products.ToArray(),omitted_count=scanEntries,large_count=omitted,encoded_bytes=observedBytes,ordered_sha256=Convert.ToHexString(graphHash.GetHashAndReset()),lossless=scanEntries==0&&omitted==0,encoded_bytes_contains_owned_json=false,policy="diagnostic_record_fields_only; full_owned_record_bytes_hashed; complete_verification_inventory_unchanged"});
     // The full form is tried first, and the compact form is used only when the full one exceeds
     // DetailsBytes. If even the compact form is too large, the method throws rather than return
     // truncated details.
     var output=Build(false);if(Bytes(output).Length>DetailsBytes)output=Build(true);if(Bytes(output).Length>DetailsBytes)throw new InvalidOperationException("Bounded Table MText failure details exceed the serialized-byte budget.");return output;
  }
}

/*
 * Builds a JSON snapshot of a native object's identity and attached metadata: its handle, owner,
 * reactor links, extended data and owned data. Metadata first tries NativeOwnedMetadata.Capture.
 * If that rejects the object with one of three specific unsupported-metadata messages, it falls
 * back to OpaqueOwned, which walks the extension dictionary tree itself. Broken state is raised
 * through Need as a DomainException with code NATIVE_STYLE_STATE_CHANGED. Handles are normalized,
 * and reactor lists are sorted case-insensitively, so the output does not depend on native
 * enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge{
 // Exact Q8.8.P.2 native identity and metadata only.
 internal static partial class CadNativeStyleIdentityMetadata352{
  private static void Need(bool value,string message){if(!value)throw new DomainException("NATIVE_STYLE_STATE_CHANGED",message,false);}
  private static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
  private static string Id(ObjectId id)=>id.IsNull?null:Validation.NormalizeHandle(id.Handle.ToString());
  /// <summary>
  /// A value type that NativeOwnedMetadata cannot convert is recorded as its type name with an
  /// unobserved marker instead of failing the whole buffer. Any other DomainException still
  /// propagates.
  /// </summary>
  private static object[] Buffer(ResultBuffer data,Action cancel){var rows=new List<object>();var budget=new ModelInventoryBudget(cancel);foreach(TypedValue v in data.AsArray()){cancel();object value;try{value=NativeOwnedMetadata.Value(v.Value);}catch(DomainException x)when(x.Error.code=="UNSUPPORTED_OWNED_METADATA"){value=new{type=v.Value?.GetType().FullName,state="opaque_typed_value_unobserved"};}var item=new{type=v.TypeCode,value};budget.Add(item);rows.Add(item);}return rows.ToArray();}
  internal static JsonElement Metadata(DBObject item,Database db,Transaction tr,Action cancel){
   cancel();Need(Live(item.ObjectId)&&Live(item.OwnerId)&&SameDatabase(item,db),"Native identity member identity/database/owner is unavailable.");
   using var reactors=item.GetPersistentReactorIds();var links=new List<string>();foreach(ObjectId r in reactors){cancel();links.Add(Id(r));}
   // Only these three message prefixes switch to the fallback walk. Any other unsupported-metadata
   // error or other exception propagates to the caller.
   JsonElement unsupported;try{unsupported=NativeOwnedMetadata.Capture(item,tr,cancel);}
   catch(DomainException x)when(x.Error.code=="UNSUPPORTED_OWNED_METADATA"&&(x.Error.message.StartsWith("Field-bearing owned metadata",StringComparison.Ordinal)||x.Error.message.StartsWith("Native owned data needs",StringComparison.Ordinal)||x.Error.message.StartsWith("A native metadata value needs",StringComparison.Ordinal)))
   {unsupported=OpaqueOwned(item,db,tr,cancel);}
   using ResultBuffer data=item.XData;
   // xdata is null when the object carries no extended data. The id and owner_id are normalized
   // handles.
   var result=Wire.Element(new{id=Id(item.ObjectId),owner_id=Id(item.OwnerId),type=item.GetType().FullName,has_fields=item.HasFields,extension_dictionary=Id(item.ExtensionDictionary),reactor_links=links.OrderBy(link=>link,StringComparer.OrdinalIgnoreCase).ToArray(),xdata=data==null?null:Buffer(data,cancel),owned_unsupported=unsupported});
   // The finished element is charged to a fresh budget as a whole, after its parts were charged
   // separately.
   new ModelInventoryBudget(cancel).Add(result);return result;
  }
  private static JsonElement OpaqueOwned(DBObject root,Database db,Transaction tr,Action cancel){
   // The stack holds pairs of object id and expected owner, walked depth-first. The seen set makes
   // a repeated id an error rather than a second visit.
   var evidence=new List<object>();var seen=new HashSet<ObjectId>();var stack=new Stack<(ObjectId Id,ObjectId Owner)>();var budget=new ModelInventoryBudget(cancel);
   ObjectId extensionId=root.ExtensionDictionary;if(!extensionId.IsNull)stack.Push((root.ExtensionDictionary,root.ObjectId));
   while(stack.Count>0){cancel();var(id,owner)=stack.Pop();Need(Live(id)&&seen.Add(id),"Owned metadata identity is unavailable/repeated.");var item=tr.GetObject(id,OpenMode.ForRead);Need(item.OwnerId==owner&&SameDatabase(item,db),"Owned metadata has inconsistent actual owner/database.");
    using var reactors=item.GetPersistentReactorIds();var links=new List<string>();foreach(ObjectId p in reactors){cancel();links.Add(Id(p));}
    using var data=item.XData;
    var entries=new List<object>();var entryBudget=new ModelInventoryBudget(cancel);
    // Every entry must be live. Only children owned directly by this dictionary are descended
    // into; the others are recorded with direct_owned false and not visited.
    if(item is DBDictionary di){foreach(DBDictionaryEntry de in di){cancel();Need(Live(de.Value),"Owned dictionary entry is unavailable.");var child=tr.GetObject(de.Value,OpenMode.ForRead);bool directOwned=child.OwnerId==item.ObjectId&&SameDatabase(child,db);var entry=new{key=de.Key,target_id=Id(de.Value),target_owner_id=Id(child.OwnerId),target_type=child.GetType().FullName,direct_owned=directOwned};entryBudget.Add(entry);entries.Add(entry);if(directOwned)stack.Push((de.Value,item.ObjectId));}}
    object xlate=null;
    // Only an exact Xrecord qualifies; a subclass is treated as opaque inner state.
    if(item.GetType()==typeof(Xrecord)){var record=item as Xrecord;if(record!=null){using var recordData=record.Data;xlate=new{external_reference=record.XlateReferences,merge_style=record.MergeStyle.ToString(),values=recordData==null?null:Buffer(recordData,cancel)};}}
    // inner_state is readable_stored_metadata for dictionaries and exact Xrecords, and opaque
    // otherwise.
    var parsed=new{source_id=Id(item.ObjectId),owner_id=Id(item.OwnerId),type=item.GetType().FullName,has_fields=item.HasFields,extension_dictionary_id=Id(item.ExtensionDictionary),reactor_links=links.OrderBy(link=>link,StringComparer.OrdinalIgnoreCase).ToArray(),xdata=data==null?null:Buffer(data,cancel),dictionary_policy=item is DBDictionary td?(bool?)td.TreatElementsAsHard:null,dictionary_entries=entries,xrecord_values=xlate,inner_state=xlate==null&&!(item is DBDictionary)?"opaque_native_inner_state_unobserved":"readable_stored_metadata"};
    // Each visited item's own extension dictionary is pushed too, so nested extension dictionaries
    // are included.
    budget.Add(parsed);evidence.Add(parsed);var extension=item.ExtensionDictionary;if(!extension.IsNull)stack.Push((item.ExtensionDictionary,item.ObjectId));
   }
   // Items appear in depth-first visit order, starting with the root's extension dictionary. The
   // root has no extension dictionary exactly when the list is empty.
   return Wire.Element(new{source_state="generic_owned_identity_and_readable_data_opaque_native_internals_unobserved",items=evidence});
  }
 }
}

/*
 * Performs validated set-current, rename and delete edits on layer, text style and dimension style
 * records in a native drawing database. Resolve checks the target and captures a snapshot of it,
 * and Preview and Apply both re-verify that snapshot before acting. The snapshot holds the
 * record's metadata, the table's name inventory and the three current-record ids. Apply then
 * performs the single native call and checks that only the expected identities, names and current
 * selections changed. Any check that fails raises a DomainException carrying an error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using StructureDisp = NanoCAD.Contracts.Validation;
namespace NanoCADBridge;
internal static class CadStructureLifecycleWriter {
 /// <summary>
 /// Guard used by every check below; a false condition throws a DomainException with the given
 /// code, or STRUCTURE_UNAVAILABLE when no code is given.
 /// </summary>
 private static void Need(bool ok,string message,string code="STRUCTURE_UNAVAILABLE"){if(!ok)throw new DomainException(code,message,false);}
 /// <summary>
 /// Keeps the bridge and document ids of the context and swaps in the normalized handle of the id,
 /// so nested references inside a record's metadata point to the same document.
 /// </summary>
 private static EntityRef Ref(EntityRef context,ObjectId id)=>new(context.bridge_instance_id,context.document_id,StructureDisp.NormalizeHandle(id.Handle.ToString()));
 /// <summary>
 /// Kind strings outside the three supported ones map to ObjectId.Null, so owner checks against
 /// this id fail instead of matching some other table.
 /// </summary>
 private static ObjectId Table(string kind,Database db)=>kind switch{"layer"=>db.LayerTableId,"text_style"=>db.TextStyleTableId,"dimension_style"=>db.DimStyleTableId,_=>ObjectId.Null};
 /// <summary>
 /// An unknown kind yields typeof(void), which no record's runtime type can equal, so exact-type
 /// checks reject it.
 /// </summary>
 private static Type Type(string kind)=>kind switch{"layer"=>typeof(LayerTableRecord),"text_style"=>typeof(TextStyleTableRecord),"dimension_style"=>typeof(DimStyleTableRecord),_=>typeof(void)};
 private static ObjectId Current(string kind,Database db)=>kind switch{"layer"=>db.Clayer,"text_style"=>db.Textstyle,"dimension_style"=>db.Dimstyle,_=>ObjectId.Null};
 /// <summary>
 /// Has and Named dispatch on the concrete table class; any other table reports the name as absent
 /// or as ObjectId.Null.
 /// </summary>
 private static bool Has(SymbolTable table,string name)=>table is LayerTable layers?layers.Has(name):table is TextStyleTable styles?styles.Has(name):table is DimStyleTable dimensions?dimensions.Has(name):false;
 private static ObjectId Named(SymbolTable table,string name)=>table is LayerTable layers?layers[name]:table is TextStyleTable styles?styles[name]:table is DimStyleTable dimensions?dimensions[name]:ObjectId.Null;
 /// <summary>
 /// Rename and delete are refused when the record holds fields or any persistent reactor, because
 /// those objects depend on the record.
 /// </summary>
 private static void Dependencies(DBObject item){using var reactors=item.GetPersistentReactorIds();Need(!item.HasFields&&reactors.Count==0,"Native rename/delete excludes fields and persistent dependencies; use the owning source route.");}
 /// <summary>
 /// Builds the comparison snapshot: type-specific metadata, XData as code/value pairs with ObjectId
 /// values reduced to normalized handles, and the extension dictionary handle or null. For
 /// dimension styles, family_name_candidate is forced to false so that flag cannot make two
 /// snapshots differ.
 /// </summary>
 private static JsonElement Properties(SymbolTableRecord item,EntityRef context,Transaction tr,Database db,Action cancel){cancel();var metadata=item switch{TextStyleTableRecord style=>(object)TextStyleMetadataReader.Read(style,cancel),DimStyleTableRecord dimension=>(object)(DimensionStyleMetadataReader.Read(dimension,tr,db,id=>Ref(context,id),cancel,cancel) with{family_name_candidate=false}),LayerTableRecord layer=>CadLayerRenamer.Properties(layer),_=>throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Expected an exact native symbol record.",false)};using var xdata=item.XData;var values=xdata?.AsArray().Select(x=>new{code=x.TypeCode,value=x.Value is ObjectId id?Validation.NormalizeHandle(id.Handle.ToString()):x.Value}).ToArray();return Wire.Element(new{metadata,xdata=values,extension=item.ExtensionDictionary.IsNull?null:item.ExtensionDictionary.Handle.ToString()});}
 /// <summary>
 /// Metadata is compared semantically through ModelParameterSnapshot.Equivalent, while XData and
 /// the extension dictionary must match as exact JSON text.
 /// </summary>
 private static bool SameProperties(JsonElement expected,JsonElement actual)=>ModelParameterSnapshot.Equivalent(expected.GetProperty("metadata"),actual.GetProperty("metadata"))&&expected.GetProperty("xdata").GetRawText()==actual.GetProperty("xdata").GetRawText()&&expected.GetProperty("extension").GetRawText()==actual.GetProperty("extension").GetRawText();
 /// <summary>
 /// Lists the live records of a table by handle, name, runtime type and owner handle. Each entry is
 /// sorted by its own serialized JSON under ordinal order, so the result does not depend on the
 /// order in which the table is enumerated.
 /// </summary>
 private static JsonElement Inventory(SymbolTable table,Transaction tr,ObjectId? excluded,Action cancel){var items=new List<object>();foreach(ObjectId id in table){cancel();if(id==excluded||id.IsErased||id.IsEffectivelyErased)continue;var item=(SymbolTableRecord)tr.GetObject(id,OpenMode.ForRead);items.Add(new{handle=Validation.NormalizeHandle(id.Handle.ToString()),Name=item.Name,type=item.GetType().FullName,owner=item.OwnerId.Handle.ToString()});}return Wire.Element(items.OrderBy(x=>JsonSerializer.Serialize(x,Wire.Json),StringComparer.Ordinal));}
 /// <summary>
 /// Database.Purge removes ids that are still referenced from the collection. The target is
 /// therefore purge-eligible only when it is the one id left, and the call itself erases nothing.
 /// </summary>
 private static void PurgeEligible(ObjectId target,Database db,Action cancel){cancel();using var ids=new ObjectIdCollection(new[]{target});db.Purge(ids);cancel();Need(ids.Count==1&&ids[0]==target,"Native record is in use or not purge eligible; no entity or definition was deleted/reassigned.","STRUCTURE_IN_USE");}
 /// <summary>
 /// Layout deletion is refused at the start. For the other edits, the target must be found through
 /// its handle before any type or owner test.
 /// </summary>
 internal static Resolved Resolve(StructureWriteArguments args,StructureLifecycleEdit edit,Database db,Transaction tr,Action cancel){Need(edit.Operation!="delete_layout","Native layout deletion uses its separate transaction-free adapter.","INVALID_ARGUMENT");var kind=StructureLifecycleValidation.Kind(edit);var tableId=Table(kind,db);var target=CadStructureWriter.Find(db,edit.Handle);CadUsedDimensionStyleRename.State? usedStyleRename=null;var item=tr.GetObject(target,OpenMode.ForRead) as SymbolTableRecord;
  // The record must have exactly the kind's record type and be owned by that kind's table, which
  // rules out subclasses and records found in other tables.
  Need(item!=null&&item.GetType()==Type(kind)&&item.OwnerId==tableId,"Expected an exact native record from this document's matching symbol table.","OUT_OF_SCOPE");
  Need(!item.IsDependent&&!item.Name.Contains('|')&&BlockWriteValidation.OrdinaryName(item.Name),"Dependent/special record names require their owning route.");
  Need(item.Name==edit.ExpectedName,"Native record name differs from expected_name; refresh get_structure.","STRUCTURE_NAME_MISMATCH");
  // Guards against a corrupt index: looking up the record's own name must return the target
  // itself.
  var table=(SymbolTable)tr.GetObject(tableId,OpenMode.ForRead);Need(Has(table,item.Name)&&Named(table,item.Name)==target,"Native symbol-table name index is inconsistent.");
  // For a dimension style, each default reference it carries must be null or resolved. Each
  // resolved one must point to a local symbol record that is not dependent and not from an
  // external or overlay reference, so that making the style current cannot import a foreign
  // reference.
  if(StructureLifecycleValidation.IsCurrent(edit)){if(item is TextStyleTableRecord text)Need(!text.IsShapeFile,"Shape-file records are not ordinary current text styles.");var current=CadStructureWriter.Find(db,edit.ExpectedCurrentHandle);Need(current==Current(kind,db),"Current native style differs from expected_current_handle; refresh get_structure is_current.","CURRENT_STYLE_MISMATCH");var currentObject=tr.GetObject(current,OpenMode.ForRead);Need(currentObject.GetType()==Type(kind)&&currentObject.OwnerId==tableId,"Current style identity/owner is inconsistent.");if(item is DimStyleTableRecord dimension){var selectedRef=new EntityRef(args.BridgeId,args.DocumentId,edit.Handle);var selected=DimensionStyleMetadataReader.Read(dimension,tr,db,id=>Ref(selectedRef,id),cancel,cancel);Need(DimensionStyleWriteValidation.Dependencies(selected).All(dependency=>dependency.state is "null" or "resolved"),"Selected dimension style has an unavailable native default reference.");foreach(var dependency in DimensionStyleWriteValidation.Dependencies(selected).Where(dependency=>dependency.state=="resolved")){cancel();var referenced=tr.GetObject(CadStructureWriter.Find(db,dependency.@ref!.handle),OpenMode.ForRead);Need(referenced is SymbolTableRecord { IsDependent:false} and not BlockTableRecord { IsFromExternalReference:true} and not BlockTableRecord { IsFromOverlayReference:true},"Selected dimension style defaults must retain local native references.");}}
  }else{if(edit.Operation=="rename_dimension_style")usedStyleRename=CadUsedDimensionStyleRename.Capture((DimStyleTableRecord)item,new(args.BridgeId,args.DocumentId,edit.Handle),db,tr,cancel);else Dependencies(item);if(StructureLifecycleValidation.IsRename(edit))Need(!Has(table,edit.Name!),"Destination native style name already exists.","STYLE_EXISTS");else{Need(target!=Current(kind,db),"The current native record cannot be deleted; select a different current record first.","STRUCTURE_PROTECTED");Need(kind!="layer"||target!=db.LayerZero,"The native Database.LayerZero record is protected.","STRUCTURE_PROTECTED");PurgeEligible(target,db,cancel);}}
  // The reference uses the handle string from the edit, not the handle read back from the
  // database.
  var reference=new EntityRef(args.BridgeId,args.DocumentId,edit.Handle);
  // Captures the current layer, text style and dimension style together with the snapshots, so
  // that later steps can detect an unrelated change.
  return new(edit,target,tableId,reference,Properties(item,reference,tr,db,cancel),Inventory(table,tr,null,cancel),db.Clayer,db.Textstyle,db.Dimstyle,usedStyleRename);}
 /// <summary>
 /// Only plain renames get a dry run. The clone is added to owned before its type and detachment
 /// checks, so it stays listed even if those checks throw. The new name is set only on the detached
 /// copy, and the resident record is left untouched.
 /// </summary>
 internal static void Preview(Resolved resolved,Database db,Transaction tr,List<DBObject> owned,Action cancel){VerifySource(resolved,db,tr,cancel);if(!StructureLifecycleValidation.IsRename(resolved.Edit))return;if(resolved.UsedDimensionRename is not null)return;cancel();var item=(SymbolTableRecord)tr.GetObject(resolved.Target,OpenMode.ForRead);var preview=((RXObject)item).Clone();Need(!ReferenceEquals(preview,item),"Native style preview returned its resident source; no setter was called.","API_EXCEPTION");if(preview is not SymbolTableRecord detached){(preview as IDisposable)?.Dispose();throw new DomainException("API_EXCEPTION","Native style preview did not produce a symbol record.",false);}owned.Add(detached);Need(detached.GetType()==item.GetType()&&detached.ObjectId.IsNull,"Native style preview must be exact and detached.","API_EXCEPTION");detached.Name=resolved.Edit.Name!;Need(detached.Name==resolved.Edit.Name,"Native name preview did not retain the requested name.","NATIVE_STRUCTURE_MISMATCH");}
 /// <summary>
 /// Repeats the Resolve checks on the live database: identity, expected name, metadata, table
 /// inventory, current selections and any captured used-style rename state must all still match.
 /// </summary>
 private static void VerifySource(Resolved resolved,Database db,Transaction tr,Action cancel){cancel();var item=(SymbolTableRecord)tr.GetObject(resolved.Target,OpenMode.ForRead);Need(item.GetType()==Type(StructureLifecycleValidation.Kind(resolved.Edit))&&item.OwnerId==resolved.Table&&item.Name==resolved.Edit.ExpectedName,"Native structure identity/name/owner changed before apply.","STRUCTURE_NAME_MISMATCH");Need(SameProperties(resolved.Properties,Properties(item,resolved.Reference,tr,db,cancel))&&ModelParameterSnapshot.Equivalent(resolved.Inventory,Inventory((SymbolTable)tr.GetObject(resolved.Table,OpenMode.ForRead),tr,null,cancel)),"Native structure metadata/name inventory changed before apply.","STRUCTURE_STATE_CHANGED");Need(db.Clayer==resolved.CurrentLayer&&db.Textstyle==resolved.CurrentTextStyle&&db.Dimstyle==resolved.CurrentDimensionStyle,"Current native record selection changed before apply.","CURRENT_STYLE_MISMATCH");if(resolved.UsedDimensionRename is not null)CadUsedDimensionStyleRename.Verify(resolved.UsedDimensionRename,resolved.Reference,db,tr,cancel,"STRUCTURE_STATE_CHANGED");}
 /// <summary>
 /// Selects the subset of dimension style values that must survive being copied into the database's
 /// current DIM variables.
 /// </summary>
 private static JsonElement DimensionDefaults(DimensionStyleProperties value)=>Wire.Element(new{value.dimension_scale,value.text_height,value.arrow_size,value.variables,value.references,value.colors,value.lineweights});
 internal static StructureChange Apply(int index,Resolved resolved,Database db,Transaction tr,WriteJob job){
  // Verifies the source again inside the write transaction, because the state may have changed
  // since Preview.
  VerifySource(resolved,db,tr,job.CheckCancellation);var edit=resolved.Edit;var kind=StructureLifecycleValidation.Kind(edit);var item=(SymbolTableRecord)tr.GetObject(resolved.Target,OpenMode.ForRead);var table=(SymbolTable)tr.GetObject(resolved.Table,OpenMode.ForRead);
  // For a dimension style, the metadata read before the switch acts as the reference. After
  // Dimstyle is set and SetDimstyleData copies the variables, GetDimstyleData is read back and its
  // defaults must be equivalent to that reference.
  if(StructureLifecycleValidation.IsCurrent(edit)){if(kind=="text_style")db.Textstyle=resolved.Target;else{var dimension=(DimStyleTableRecord)item;var golden=DimensionStyleMetadataReader.Read(dimension,tr,db,id=>Ref(resolved.Reference,id),job.CheckCancellation,job.CheckCancellation);db.Dimstyle=resolved.Target;db.SetDimstyleData(dimension);using var check=db.GetDimstyleData();var after=DimensionStyleMetadataReader.ReadDetached(check,resolved.Reference,tr,db,id=>Ref(resolved.Reference,id),job.CheckCancellation,job.CheckCancellation);Need(ModelParameterSnapshot.Equivalent(DimensionDefaults(golden),DimensionDefaults(after)),"Native current DIM defaults differ from the selected style.","NATIVE_STRUCTURE_MISMATCH");}Need(Current(kind,db)==resolved.Target,"Native current style setter did not retain the selected identity.","NATIVE_STRUCTURE_MISMATCH");}
  else if(StructureLifecycleValidation.IsRename(edit)){if(resolved.UsedDimensionRename is null)Dependencies(item);Need(!Has(table,edit.Name!),"Destination native style name already exists.","STYLE_EXISTS");item.UpgradeOpen();item.Name=edit.Name!;Need(item.Name==edit.Name&&Has(table,edit.Name!)&&Named(table,edit.Name!)==resolved.Target&&!Has(table,edit.ExpectedName),"Native rename did not retain the exact name/index/root identity.","NATIVE_STRUCTURE_MISMATCH");}
  else{Dependencies(item);Need(resolved.Target!=Current(kind,db),"Current native record cannot be deleted.","STRUCTURE_PROTECTED");PurgeEligible(resolved.Target,db,job.CheckCancellation);item.UpgradeOpen();item.Erase();Need(resolved.Target.IsErased&&!Has(table,edit.ExpectedName),"Native record deletion did not erase the requested record/name index.","NATIVE_STRUCTURE_MISMATCH");}
  // Deleted records are not read back, because the erased object no longer has live properties to
  // compare.
  var deleting=StructureLifecycleValidation.IsDelete(edit);
  // For rename and set-current, the record must keep its id, owner and snapshot properties after
  // the native call.
  if(!deleting)Need(item.ObjectId==resolved.Target&&item.OwnerId==resolved.Table&&SameProperties(resolved.Properties,Properties(item,resolved.Reference,tr,db,job.CheckCancellation)),"Native operation changed the retained record's metadata/identity/owner.","NATIVE_STRUCTURE_MISMATCH");if(resolved.UsedDimensionRename is not null)CadUsedDimensionStyleRename.Verify(resolved.UsedDimensionRename,resolved.Reference,db,tr,job.CheckCancellation,"NATIVE_STRUCTURE_MISMATCH");
  // Rebuilds the expected inventory from the snapshot: a delete drops the target's entry, and a
  // rename replaces only the target's name. Entries are then re-sorted with the same key Inventory
  // uses. For example, renaming A from "Old" to "New" expects the entry for A with Name "New" and
  // all other entries unchanged.
  var expectedInventory=resolved.Inventory;if(deleting||StructureLifecycleValidation.IsRename(edit))expectedInventory=Wire.Element(resolved.Inventory.EnumerateArray().Where(entry=>!deleting||entry.GetProperty("handle").GetString()!=edit.Handle).Select(entry=>Wire.Element(new{handle=entry.GetProperty("handle").GetString(),Name=entry.GetProperty("handle").GetString()==edit.Handle?edit.Name!:entry.GetProperty("Name").GetString(),type=entry.GetProperty("type").GetString(),owner=entry.GetProperty("owner").GetString()})).OrderBy(entry=>JsonSerializer.Serialize(entry,Wire.Json),StringComparer.Ordinal));Need(ModelParameterSnapshot.Equivalent(expectedInventory,Inventory(table,tr,null,job.CheckCancellation)),"Native operation changed unselected symbol-table identities/names.","NATIVE_STRUCTURE_MISMATCH");
  // Only the current selection that matches the operation may change; the current layer must
  // always stay as captured.
  Need(db.Clayer==resolved.CurrentLayer&&db.Textstyle==(edit.Operation=="set_current_text_style"?resolved.Target:resolved.CurrentTextStyle)&&db.Dimstyle==(edit.Operation=="set_current_dimension_style"?resolved.Target:resolved.CurrentDimensionStyle),"Native operation changed an unrelated current record identity.","NATIVE_STRUCTURE_MISMATCH");
  // Reports the new name for renames and the expected name for deletes and set-current edits.
  return new StructureChange(index,edit.Operation,resolved.Reference,kind,edit.Name??edit.ExpectedName, false);
 }
 /// <summary>
 /// Snapshot passed from Resolve to Preview and Apply; UsedDimensionRename is set only for
 /// rename_dimension_style.
 /// </summary>
 internal sealed record Resolved(StructureLifecycleEdit Edit,ObjectId Target,ObjectId Table,EntityRef Reference,JsonElement Properties,JsonElement Inventory,ObjectId CurrentLayer,ObjectId CurrentTextStyle,ObjectId CurrentDimensionStyle,CadUsedDimensionStyleRename.State? UsedDimensionRename=null);
}

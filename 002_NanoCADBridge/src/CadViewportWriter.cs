/*
 * Edits a viewport's view on an explicit paper layout in stages. Resolve validates the layout,
 * viewport, layers and native data. Preview applies the edit to a detached clone to learn the
 * expected result. Apply repeats the edit on the resident viewport inside the caller's
 * transaction. VerifyCommitted rereads each viewport in a fresh transaction. Every stage compares
 * against the Resolved snapshot and Prepared expectation and passes cancellation checks down to
 * each read and write.
 */
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class CadViewportWriter
{
 /// <summary>
 /// Keeps the context's bridge and document ids and swaps in the normalized handle of the given
 /// object.
 /// </summary>
 private static EntityRef Reference(EntityRef context, ObjectId id)=>new(context.bridge_instance_id,context.document_id,Validation.NormalizeHandle(id.Handle.ToString()));
 /// <summary>
 /// Snapshot that later stages compare against: Before holds the viewport as read, NativeData its
 /// XData, and FrozenLayers is null when the edit leaves frozen layers alone.
 /// </summary>
 internal sealed record Resolved(ObjectId Layout,ObjectId Viewport,ObjectId Owner,EntityRef Context,string Name,SetViewportViewEdit Edit,ViewportProperties Before,ViewportDataValue[] NativeData,ObjectId[] FrozenLayers);
 /// <summary>
 /// Each check must pass in order before any write, and each failure throws a non-retryable
 /// DomainException. The layout must be a plain paper layout, its block record must belong to this
 /// database, the viewport must be owned by that record, and its layer must be usable.
 /// </summary>
 public static Resolved Resolve(StructureWriteArguments args,SetViewportViewEdit edit,Database db,Transaction tr,System.Action check)
 {
  check();
  var lid=CadStructureWriter.Find(db,edit.LayoutHandle);
  var vid=CadStructureWriter.Find(db,edit.Handle);
  if(tr.GetObject(lid,OpenMode.ForRead) is not Layout l||l.GetType()!=typeof(Layout)||l.OwnerId!=db.LayoutDictionaryId||l.ModelType)throw new DomainException("UNSUPPORTED_VIEWPORT","Expected an ordinary paper layout from this database.",false);
  var blockObj=tr.GetObject(l.BlockTableRecordId,OpenMode.ForRead);if(blockObj.GetType()!=typeof(BlockTableRecord)||blockObj.OwnerId!=db.BlockTableId)throw new DomainException("UNSUPPORTED_VIEWPORT","Layout block record has an unexpected owner/type.",false);
  var vo=tr.GetObject(vid,OpenMode.ForRead);if(vo is not Viewport v||vo.GetType()!=typeof(Viewport)||vo.OwnerId!=blockObj.ObjectId)throw new DomainException("VIEWPORT_NOT_IN_LAYOUT","Viewport is not owned by the explicit paper layout.",false);
  var layer=(LayerTableRecord)tr.GetObject(v.LayerId,OpenMode.ForRead);if(layer.GetType()!=typeof(LayerTableRecord)||layer.OwnerId!=db.LayerTableId||layer.IsDependent||layer.IsLocked||layer.IsOff||layer.IsFrozen)throw new DomainException("LAYER_NOT_WRITABLE","Viewport layer must be local, visible, thawed and unlocked.",false);
  var id=new EntityRef(args.BridgeId,args.DocumentId,edit.Handle);
  var before=LayoutMetadataReader.ReadViewport(v,l,tr,db,value=>Reference(id,value),check,check);
  ViewportWriteValidation.RequireWritable(before,edit);check();
  // Turning a viewport on is only allowed while its layout is the current paper space.
  if(edit.Properties.IsOn==true&&(db.TileMode||db.CurrentSpaceId!=blockObj.ObjectId))throw new DomainException("LAYOUT_NOT_ACTIVE","Activate the explicit paper layout before enabling this viewport.",false);
  // Each handle must name an independent local layer; a '|' in the name is rejected as well. A
  // null list leaves the layers as they are, while an empty list thaws every layer.
  ObjectId[] frozen=edit.Properties.FrozenLayerHandles is null?null:[.. edit.Properties.FrozenLayerHandles.Select(handle=>{check();var lr=CadStructureWriter.Find(db,handle);if(tr.GetObject(lr,OpenMode.ForRead) is not LayerTableRecord r||r.GetType()!=typeof(LayerTableRecord)||r.OwnerId!=db.LayerTableId||r.IsDependent||r.Name.Contains('|'))throw new DomainException("LAYER_UNAVAILABLE","Viewport frozen layers must be existing independent native layers in this document.",false);return lr;})];
  RequireNoExtensionContent(v,tr,check);
  var data=ReadNativeData(v,check);
  // The display name joins the layout name and viewport number, for example "Sheet1:2", using
  // invariant digits.
  return new(lid,vid,blockObj.ObjectId,id,l.LayoutName+":"+v.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),edit,before,data,frozen);
 }
 /// <summary>
 /// Returns an empty array when the viewport has no XData. Otherwise points and vectors become
 /// three-element double arrays so they can be compared by value.
 /// </summary>
 internal static ViewportDataValue[] ReadNativeData(Viewport viewport,System.Action check)
 {
  check();
  using var buffer=viewport.XData;check();return buffer is null?[]:ViewportMviewData.Read(buffer.GetEnumerator(),value=>{
   if(value is not TypedValue tv)throw new DomainException("UNSUPPORTED_VIEWPORT","Unexpected native viewport XData element.",false);
   return new ViewportDataValue(tv.TypeCode,tv.Value switch{Teigha.Geometry.Point3d p=>new[]{p.X,p.Y,p.Z},Teigha.Geometry.Vector3d d=>new[]{d.X,d.Y,d.Z},var x=>x});
  },check);
 }
 /// <summary>
 /// Rejects viewports that have fields or any extension dictionary entry. At most eight keys are
 /// collected for the error details, and finding a ninth sets the truncated flag.
 /// </summary>
 internal static void RequireNoExtensionContent(Viewport viewport,Transaction tr,System.Action check)
 {
  check();var hasFields=viewport.HasFields;var dictionaryId=viewport.ExtensionDictionary;string[] names=[];bool truncated=false;
  if(!dictionaryId.IsNull)
  {
   check();var o=tr.GetObject(dictionaryId,OpenMode.ForRead);if(o is not DBDictionary d||o.GetType()!=typeof(DBDictionary)||o.OwnerId!=viewport.ObjectId)throw new DomainException("UNSUPPORTED_VIEWPORT","Viewport extension dictionary has an unexpected owner/type.",false);
   var visible=new System.Collections.Generic.List<string>();
   // Keys over 128 characters are replaced by a marker so the error payload stays bounded.
   using var enumerator=d.GetEnumerator();while(true){check();bool more=enumerator.MoveNext();check();if(!more)break;if(visible.Count==8){truncated=true;break;}var key=enumerator.Key;visible.Add(key.Length<=128?key:"name_exceeds_128_characters");}
   names=[.. visible];
  }
  check();if(hasFields||names.Length!=0||truncated)throw new DomainException("UNSUPPORTED_VIEWPORT","Viewport contains extension content outside the supported view edit scope.",false,new
{
    has_fields=hasFields,
    extension_dictionary_names=names,
    extension_dictionary_names_truncated=truncated
});
 }
 /// <summary>
 /// The order matters: unlock first so later properties can be written, and lock last. On is only
 /// set on a resident viewport, never on a detached clone.
 /// </summary>
 private static void Set(Viewport target,Resolved resolved,bool resident,System.Action check)
 {
  var p=resolved.Edit.Properties;
  var oldHeight=target.ViewHeight;var twistIsBeingSet=p.TwistAngle.HasValue;var oldCenter=target.ViewCenter;
  if(p.IsLocked is false){check();target.Locked=false;}
  if(p.Center is{}c){check();target.CenterPoint=new Teigha.Geometry.Point3d(c[0],c[1],target.CenterPoint.Z);}
  if(p.Width is{}w){check();target.Width=w;}if(p.Height is{}h){check();target.Height=h;}
  // Resizing is followed by restoring the earlier view height and center, so a width-only edit
  // keeps the view. An explicit ViewCenter or ViewHeight below still overrides this.
  if(p.Width is not null||p.Height is not null){target.ViewHeight=oldHeight;target.ViewCenter=oldCenter;}
  if(p.ViewDirection is{}vd){check();target.ViewDirection=new Teigha.Geometry.Vector3d(vd[0],vd[1],vd[2]);}
  if(p.ViewTarget is{}vt){check();target.ViewTarget=new Teigha.Geometry.Point3d(vt[0],vt[1],vt[2]);}
  if(p.ViewCenter is{}vc){check();target.ViewCenter=new Teigha.Geometry.Point2d(vc[0],vc[1]);}
  if(p.ViewHeight is{}vh){check();target.ViewHeight=vh;}
  if(twistIsBeingSet){double twist=p.TwistAngle!.Value;check();target.TwistAngle=twist;}
  // Frozen layers are replaced, not merged: everything is thawed before the requested list is
  // frozen.
  if(resolved.FrozenLayers is{} frozen){check();target.ThawAllLayersInViewport();if(frozen.Length!=0){System.Collections.IEnumerator any=frozen.GetEnumerator();check();target.FreezeLayersInViewport(any);}}
  if(resident&&p.IsOn is{} on){bool visible=on;check();target.On=visible;}
  if(p.IsLocked==true){check();target.Locked=true;}
  check();
 }
 /// <summary>
 /// Works on a detached clone so the real viewport is untouched. The clone goes into owned before
 /// its type check, so the caller holds it even when this method throws.
 /// </summary>
 public static Prepared Preview(Resolved resolved,Transaction tr,Database db,List<DBObject> owned,System.Action check)
 {
  check();
  var source=tr.GetObject(resolved.Viewport,OpenMode.ForRead);
  var clone=(DBObject)source.Clone();
  if(!clone.ObjectId.IsNull||!clone.OwnerId.IsNull||clone.UnmanagedObject==System.IntPtr.Zero||clone.UnmanagedObject==source.UnmanagedObject||owned.Any(item=>item.UnmanagedObject==clone.UnmanagedObject))throw new DomainException("API_EXCEPTION","Viewport clone returned a resident/source/owned alias; unsafe ownership was not adopted.",false);
  owned.Add(clone);
  if(clone is not Viewport viewport||clone.GetType()!=typeof(Viewport))throw new DomainException("API_EXCEPTION","Viewport clone is not an exact detached preview.",false);
  var layout=(Layout)tr.GetObject(resolved.Layout,OpenMode.ForRead);
  var edited=false;
  // A detached clone has no real number or on state, so these come from Before. After the edit,
  // is_on reports the requested value because Set skips On here.
  ViewportProperties ReadDetached()
  {
   var read=LayoutMetadataReader.ReadViewportDetached(viewport,layout,tr,db,resolved.Context,id=>Reference(resolved.Context,id),check,check) with{number=resolved.Before.number};
   return read with{is_on=edited?resolved.Edit.Properties.IsOn??resolved.Before.is_on:resolved.Before.is_on};
  }
  // The untouched clone must read the same as the original, or the preview could not be trusted.
  ViewportWriteValidation.RequireSame(resolved.Before,ReadDetached());
  ViewportMviewData.RequireSame(resolved.NativeData,ReadNativeData(viewport,check),check);
  Set(viewport,resolved,false,check);
  edited=true;
  var expected=ReadDetached();
  ViewportWriteValidation.RequireDesired(resolved.Before,expected,resolved.Edit);
  var data=ReadNativeData(viewport,check);
  ViewportMviewData.RequireDesired(resolved.NativeData,data,resolved.Edit,check);
  return new(expected,data);
 }
 /// <summary>
 /// CommittedNumber is filled by VerifyCommitted once an activation has been committed, and later
 /// checks expect it. Before that, a changed on state takes its number from the actual read, and
 /// before commit also its is_on. After commit, number 0 or 1 fails, and -1 fails only when on: for
 /// example -1 with off passes, 2 with on passes.
 /// </summary>
 internal sealed record Prepared(ViewportProperties Expected,ViewportDataValue[] NativeData){internal int? CommittedNumber{get;set;}}private static bool ActivationChanged(Resolved resolved)=>resolved.Edit.Properties.IsOn is{} on&&on!=resolved.Before.is_on;private static void VerifyState(Resolved resolved,Prepared prepared,ViewportProperties actual,bool finalized){var expected=prepared.Expected;bool changed=ActivationChanged(resolved);if(prepared.CommittedNumber is{} committed)expected=expected with{number=committed};else if(changed){if(finalized&&(actual.number==1||actual.number<=1&&actual.number!=-1||actual.is_on&&actual.number<=1))throw new DomainException("API_EXCEPTION","Committed viewport activation has an invalid/reserved native number.",false,new{expected_on=expected.is_on,actual_on=actual.is_on,actual_number=actual.number});expected=expected with{number=actual.number};}if(changed&&!finalized)expected=expected with{is_on=actual.is_on};ViewportWriteValidation.RequireSame(expected,actual);}
 /// <summary>
 /// Repeats the preview's edit on the write-opened viewport. The result must match the preview
 /// apart from the activation fields, which VerifyState relaxes.
 /// </summary>
 public static StructureChange Apply(int index,Resolved resolved,Prepared prepared,Transaction tr,Database db,WriteJob job)
 {
  job.CheckCancellation();
  var mutable=(Viewport)tr.GetObject(resolved.Viewport,OpenMode.ForWrite);
  if(mutable.GetType()!=typeof(Viewport)||mutable.OwnerId!=resolved.Owner)throw new DomainException("API_EXCEPTION","Viewport identity or owner changed before apply.",false);
  Set(mutable,resolved,true,job.CheckCancellation);
  // Checked again after writing, since the edit must not leave extension content behind.
  RequireNoExtensionContent(mutable,tr,job.CheckCancellation);
  var layout=(Layout)tr.GetObject(resolved.Layout,OpenMode.ForRead);
  var actual=LayoutMetadataReader.ReadViewport(mutable,layout,tr,db,id=>Reference(resolved.Context,id),job.CheckCancellation,job.CheckCancellation);
  VerifyState(resolved,prepared,actual,false);
  ViewportMviewData.RequireSame(prepared.NativeData,ReadNativeData(mutable,job.CheckCancellation),job.CheckCancellation);
  return new(index,"set_viewport_view",resolved.Context,"viewport",resolved.Name,false,null,null,null);
 }
 /// <summary>
 /// Uses its own transaction so it reads the state after commit, not the writer's view of it.
 /// </summary>
 public static void VerifyCommitted(IReadOnlyDictionary<int,Resolved> resolved,IReadOnlyDictionary<int,Prepared> prepared,Database db,System.Action check)
 {
  using var tr=db.TransactionManager.StartTransaction();
  foreach(var (key,item) in resolved)
  {
   check();
   if(tr.GetObject(item.Viewport,OpenMode.ForRead) is not Viewport v||v.GetType()!=typeof(Viewport)||v.OwnerId!=item.Owner)throw new DomainException("API_EXCEPTION","Committed viewport has an unexpected identity or owner.",false);
   var layout=(Layout)tr.GetObject(item.Layout,OpenMode.ForRead);var actual=LayoutMetadataReader.ReadViewport(v,layout,tr,db,id=>Reference(item.Context,id),check,check);
   VerifyState(item,prepared[key],actual,true);
   ViewportMviewData.RequireSame(prepared[key].NativeData,ReadNativeData(v,check),check);
   // Recording the number makes any later verification of this viewport exact instead of tolerant.
   if(ActivationChanged(item))prepared[key].CommittedNumber=actual.number;
  }
 }
}

/*
 * Creates a new dimension style, or edits an existing one, in a Teigha database in two phases.
 * Resolve finds the base style by handle, reads its properties, computes the expected result and
 * rejects unsupported dependencies. Preview builds a detached clone of the base style carrying the
 * new name, scale, text height, arrow size and optional defaults. Apply either inserts that clone
 * into the style table or, when editing, writes the same values onto the source record and
 * recomputes the dimensions that use it. Each phase re-reads the source style to confirm it has
 * not changed since Resolve, and the check delegates run between steps so cancellation can stop
 * the work.
 */
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
namespace NanoCADBridge;
internal static class CadDimensionStyleWriter
{
 /// <summary>
 /// Original holds the source properties as read during Resolve, and Expected holds the properties
 /// the written style must read back as. RetainedDefaults and NotationWarning are filled only when
 /// the request carries Defaults.
 /// </summary>
 internal sealed record Resolved(
  ObjectId Table,ObjectId Source,string SourceName,string Name,
  EntityRef SourceRef,DimensionStyleProperties Original,
  DimensionStyleProperties Expected,bool Editing=false,
  DimensionStyleChanges? Changes=null,CadDimensionStyleDefaults364.State? RetainedDefaults=null,string? NotationWarning=null);
 /// <summary>
 /// Keeps the bridge and document of the given context and swaps in the normalized handle of id.
 /// </summary>
 static EntityRef Reference(EntityRef context,ObjectId id)=>new(context.bridge_instance_id,context.document_id,Validation.NormalizeHandle(id.Handle.ToString()));
 static DimensionStyleProperties Read(DimStyleTableRecord record,EntityRef context,Transaction tr,Database db,Action check)
  =>DimensionStyleMetadataReader.Read(record,tr,db,id=>Reference(context,id),check,check);
 public static Resolved Resolve(StructureWriteArguments args,CreateDimensionStyleEdit operation,Database db,Transaction tr,Action check)
  =>Resolve(args,operation,db,tr,check,false);
 /// <summary>
 /// The edit path reuses the create path: ExpectedName becomes the name and Handle becomes the base
 /// handle. With editing true, the existence check is skipped and the record's name must equal
 /// ExpectedName.
 /// </summary>
 public static Resolved Resolve(StructureWriteArguments args,SetDimensionStylePropertiesEdit operation,Database db,Transaction tr,Action check)
  =>Resolve(args,new CreateDimensionStyleEdit(operation.ExpectedName,operation.Handle,operation.Properties),db,tr,check,true);
 static Resolved Resolve(StructureWriteArguments args,CreateDimensionStyleEdit operation,Database db,Transaction tr,Action check,bool editing)
 {
  check(); var table=(DimStyleTable)tr.GetObject(db.DimStyleTableId,OpenMode.ForRead);
  // Only creation checks the name. Creating "A" when "A" is already in the table throws before
  // anything is read.
  if(!editing&&table.Has(operation.Name))throw new DomainException("STYLE_EXISTS","Dimension style already exists; creation never overwrites it.",false,new{name=operation.Name});
  // Only not-found and erased errors become STYLE_UNAVAILABLE; any other DomainException
  // propagates unchanged.
  ObjectId source;try{source=CadStructureWriter.Find(db,operation.BaseStyleHandle);}catch(DomainException ex)when(ex.Error.code=="OBJECT_NOT_FOUND"||ex.Error.code=="OBJECT_ERASED"){throw new DomainException("STYLE_UNAVAILABLE","Base dimension style is missing or erased.",false,null);}
  // The exact-type test rejects subclasses, and the owner test rejects records that do not belong
  // to this database's style table.
  if(tr.GetObject(source,OpenMode.ForRead)is not DimStyleTableRecord record||record.GetType()!=typeof(DimStyleTableRecord)||record.OwnerId!=table.ObjectId)throw new DomainException("STYLE_UNAVAILABLE","Base handle must refer to an exact native dimension style in this document's table.",false,null);
  var sourceRef=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(source.Handle.ToString()));var properties=Read(record,sourceRef,tr,db,check);
  if(editing&&record.Name!=operation.Name)throw new DomainException("STYLE_NAME_MISMATCH","Dimension style name differs from expected_name; refresh get_structure dimension_styles.",false,null);
  var expected=DimensionStyleWriteValidation.Expected(record.Name,sourceRef,properties,operation.Properties);
  // Dependencies whose state is "null" are skipped. Every other dependency must be a non-dependent
  // symbol table record. Anonymous, dynamic, layout and referenced blocks are rejected, as are
  // shape-file and vertical text styles.
  foreach(var dependency in DimensionStyleWriteValidation.Dependencies(properties)){check();if(dependency.state=="null")continue;var dependencyId=CadStructureWriter.Find(db,dependency.@ref.handle);var dependencyObject=tr.GetObject(dependencyId,OpenMode.ForRead);if(dependencyObject is not SymbolTableRecord refName||refName.IsDependent||(dependencyObject is BlockTableRecord block&&(block.IsAnonymous||block.IsDynamicBlock||block.IsLayout||block.IsFromExternalReference||block.IsFromOverlayReference))||(dependencyObject is TextStyleTableRecord text&&(text.IsShapeFile||text.IsVertical)))throw new DomainException("UNSUPPORTED_STYLE_TYPE","Dimension style dependencies must be ordinary local records.",false,null);}
  // Both calls run only when defaults were requested; otherwise both fields stay null.
  var defaults=operation.Properties.Defaults==null?null:CadDimensionStyleDefaults364.Capture(source,sourceRef,db,tr,check,editing);
  var notation=operation.Properties.Defaults==null?null:CadDimensionStyleDefaults364.RequireNotation(record,operation.Properties.Defaults,tr,check);
  return new Resolved(table.ObjectId,source,record.Name,operation.Name,sourceRef,properties,expected,editing,operation.Properties,defaults,notation);
 }
 static void VerifySource(Resolved resolved,Transaction tr,Database db,Action check)
 {check();var source=(DimStyleTableRecord)tr.GetObject(resolved.Source,OpenMode.ForRead);if(source.ObjectId!=resolved.Source||source.OwnerId!=resolved.Table||source.Name!=resolved.SourceName)throw new DomainException("API_EXCEPTION","Source dimension style identity or name changed during creation.",false,null);DimensionStyleWriteValidation.RequireSame(resolved.Original,Read(source,resolved.SourceRef,tr,db,check));}
 public static DimStyleTableRecord Preview(Resolved resolved,Transaction tr,Database db,List<DBObject> owned,Action check)
 {
  VerifySource(resolved,tr,db,check);var source=(DimStyleTableRecord)tr.GetObject(resolved.Source,OpenMode.ForRead);
  // The clone must be a separate object. A non-DBObject result is disposed before throwing,
  // because it never reaches the owned list.
  object raw=source.Clone();if(ReferenceEquals(raw,source))throw new DomainException("API_EXCEPTION","Clone returned the source wrapper; no setters were called.",false,null);if(raw is not DBObject cloned){(raw as IDisposable)?.Dispose();throw new DomainException("API_EXCEPTION","Clone did not return a database object.",false,null);}
  // The clone is added to owned before the exact-type and detached checks, so the caller's list
  // still tracks it when those checks throw.
  owned.Add(cloned);if(cloned.GetType()!=typeof(DimStyleTableRecord)||!cloned.ObjectId.IsNull)throw new DomainException("API_EXCEPTION","Dimension style clone is not exact and detached; no setters were called.",false,null);
  var copy=(DimStyleTableRecord)cloned;if(copy.Name!=resolved.SourceName)throw new DomainException("API_EXCEPTION","Clone changed the original style name.",false,null);
  // Before any setter runs, the clone must read the same as Original.
  DimensionStyleWriteValidation.RequireSame(resolved.Original,read());
  // check runs before each setter so cancellation can stop between individual changes.
  check();copy.Name=resolved.Name;
  check();copy.Dimscale=resolved.Expected.dimension_scale;
  check();copy.Dimtxt=resolved.Expected.text_height;
  check();copy.Dimasz=resolved.Expected.arrow_size;var defaults=resolved.Changes?.Defaults;if(defaults!=null)CadDimensionStyleDefaults364.Set(copy,defaults,check);
  // The name is checked again because later setters could have altered it.
  if(copy.Name!=resolved.Name)throw new DomainException("API_EXCEPTION","Native setter changed the requested style name.",false,null);
  DimensionStyleWriteValidation.RequireSame(resolved.Expected,read());
  // Re-reading the source after the setters confirms that changing the clone did not touch the
  // original record.
  VerifySource(resolved,tr,db,check);
  var retained=resolved.RetainedDefaults;if(retained!=null)CadDimensionStyleDefaults364.Verify(retained,resolved.SourceRef,resolved.Changes,resolved.Expected,false,db,tr,check);
  return copy;
  // The detached copy is read using the source reference as context, so any ids it resolves are
  // expressed as handles in the source's document.
  DimensionStyleProperties read()=>DimensionStyleMetadataReader.ReadDetached(copy,resolved.SourceRef,tr,db,id=>Reference(resolved.SourceRef,id),check,check);
 }
 public static StructureChange Apply(StructureWriteArguments args,int index,Resolved resolved,DimStyleTableRecord prepared,Transaction tr,Database db,WriteJob job)
 {
  job.CheckCancellation();
  if(resolved.Editing)
  {
   VerifySource(resolved,tr,db,job.CheckCancellation);
   var style=(DimStyleTableRecord)tr.GetObject(resolved.Source,OpenMode.ForWrite);
   // These setters match Preview's order, and the read-back must equal Expected before any
   // dimension is touched.
   style.Dimscale=resolved.Expected.dimension_scale;style.Dimtxt=resolved.Expected.text_height;style.Dimasz=resolved.Expected.arrow_size;var defaults=resolved.Changes?.Defaults;if(defaults!=null)CadDimensionStyleDefaults364.Set(style,defaults,job.CheckCancellation);
   DimensionStyleWriteValidation.RequireSame(resolved.Expected,Read(style,resolved.SourceRef,tr,db,job.CheckCancellation));
   var blockIds=new List<ObjectId>();
   // Matching dimensions are collected first, in read mode, across non-erased, non-dependent,
   // non-referenced blocks. Only afterwards is each one opened for write.
   foreach(ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead)){job.CheckCancellation();if(id.IsErased||id.IsEffectivelyErased)continue;var block=(BlockTableRecord)tr.GetObject(id,OpenMode.ForRead);if(block.IsDependent||block.IsFromExternalReference||block.IsFromOverlayReference)continue;foreach(ObjectId childId in block){job.CheckCancellation();if(childId.IsErased||childId.IsEffectivelyErased)continue;if(tr.GetObject(childId,OpenMode.ForRead)is Dimension dimension&&dimension.DimensionStyle==resolved.Source)blockIds.Add(childId);}}
   // Each collected dimension recomputes its block so it reflects the new style values.
   foreach(ObjectId id in blockIds){job.CheckCancellation();((Dimension)tr.GetObject(id,OpenMode.ForWrite)).RecomputeDimensionBlock(true);}
   var retained=resolved.RetainedDefaults;if(retained!=null)CadDimensionStyleDefaults364.Verify(retained,resolved.SourceRef,resolved.Changes,resolved.Expected,true,db,tr,job.CheckCancellation);
   // The edit result refers to the existing style through SourceRef and reports its current name.
   return new(index,"set_dimension_style_properties",resolved.SourceRef,"dimension_style",style.Name,false,null,null,null);
  }
  // After Add, the record is registered with the transaction so the transaction manages it from
  // then on.
  var addedId=((DimStyleTable)tr.GetObject(resolved.Table,OpenMode.ForWrite)).Add(prepared);tr.AddNewlyCreatedDBObject(prepared,true);
  // The inserted record must have a real id that matches the one Add returned, be owned by the
  // table and keep the requested name.
  if(addedId.IsNull||prepared.ObjectId!=addedId||prepared.OwnerId!=resolved.Table||prepared.Name!=resolved.Name)throw new DomainException("API_EXCEPTION","Native dimension style insertion produced an unexpected identity/owner/name.",false,null);
  DimensionStyleWriteValidation.RequireSame(resolved.Expected,Read(prepared,resolved.SourceRef,tr,db,job.CheckCancellation));
  // The source is verified once more after insertion, and retained defaults are checked with the
  // same false flag that Preview uses.
  VerifySource(resolved,tr,db,job.CheckCancellation);var defaults3=resolved.RetainedDefaults;if(defaults3!=null)CadDimensionStyleDefaults364.Verify(defaults3,resolved.SourceRef,resolved.Changes,resolved.Expected,false,db,tr,job.CheckCancellation);
  // The create result refers to the newly added style by its own id, unlike the edit result.
  return new(index,"create_dimension_style",Reference(resolved.SourceRef,addedId),"dimension_style",prepared.Name,true,null,null,null);
 }
}

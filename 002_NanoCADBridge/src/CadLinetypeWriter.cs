/*
 * Creates a new linetype in three calls that must run in order. Resolve reads the linetype table,
 * rejects a name that already exists and captures the expected properties. Preview builds and
 * fills a detached record, then reads it back against those expectations. Apply adds that same
 * record to the table, opened for writing, registers it with the transaction, reads it again and
 * reports the change. The Resolved record carries the table id, name, reference context and
 * expected properties between the calls, and the check callbacks run between native steps.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using GET=Teigha.DatabaseServices;
using GEO=Teigha.Geometry;
namespace NanoCADBridge;
internal static class CadLinetypeWriter {
internal sealed record Resolved(GET.ObjectId Table,string Name,EntityRef Context,LinetypeProperties Expected);
/// <summary>
/// Keeps the bridge and document of the context and substitutes the normalized handle of id, so
/// each reference shares the table's context.
/// </summary>
static EntityRef Reference(EntityRef context,GET.ObjectId id)=>new(context.bridge_instance_id,context.document_id,Validation.NormalizeHandle(id.Handle.ToString()));
public static Resolved Resolve(StructureWriteArguments args,CreateLinetypeEdit operation,GET.Database db,GET.Transaction tr,Action check){
check();
var expected=LinetypeWriteValidation.Expected(operation);var table=(GET.LinetypeTable)tr.GetObject(db.LinetypeTableId,GET.OpenMode.ForRead);
if(table.Has(operation.Name))throw new DomainException("LINETYPE_EXISTS","Linetype already exists; creation never overwrites it.",false,new {name=operation.Name});
return new(table.ObjectId,operation.Name,new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(table.Handle.ToString())),expected);}
public static GET.LinetypeTableRecord Preview(Resolved resolved,GET.Transaction tr,GET.Database db,List<GET.DBObject> owned,Action check){
var reference=(GET.ObjectId id)=>Reference(resolved.Context,id);
check();
var record=new GET.LinetypeTableRecord();
// The record goes into owned right after construction, before any setter runs, so the caller's
// list holds it even if a later step throws.
owned.Add(record);
if(record.GetType()!=typeof(GET.LinetypeTableRecord)||!record.ObjectId.IsNull)throw new DomainException("API_EXCEPTION","Linetype constructor did not return an exact detached record.",false,null);
check();
record.Name=resolved.Name;
check();
record.AsciiDescription=resolved.Expected.description;
check();
record.NumDashes=resolved.Expected.dash_count;
// NumDashes is set first so that indices 0 to dash_count-1 exist; with dash_count 3, elements[0],
// [1] and [2] supply the lengths, so elements must hold at least dash_count entries.
for(var i=0;i<resolved.Expected.dash_count;i++){check();
record.SetDashLengthAt(i,resolved.Expected.elements[i].length);}
check();
record.PatternLength=resolved.Expected.pattern_length;
check();
record.IsScaledToFit=false;
if(record.Name!=resolved.Name)throw new DomainException("API_EXCEPTION","Linetype name setter changed the requested name.",false,null);
LinetypeWriteValidation.RequireSame(resolved.Expected,LinetypeMetadataReader.ReadDetached(record,resolved.Context,tr,db,reference,check,check));
return record;}
public static StructureChange Apply(int index,Resolved resolved,GET.LinetypeTableRecord record,GET.Transaction tr,GET.Database db,WriteJob job){
var reference=(GET.ObjectId id)=>Reference(resolved.Context,id);
job.CheckCancellation();
var table=(GET.LinetypeTable)tr.GetObject(resolved.Table,GET.OpenMode.ForWrite);
var inserted=table.Add(record);
tr.AddNewlyCreatedDBObject(record,true);
// The id returned by Add must be the record's own id and the resolved table its owner, otherwise
// the insertion is rejected.
if(inserted.IsNull||record.ObjectId!=inserted||record.OwnerId!=resolved.Table||record.Name!=resolved.Name)throw new DomainException("API_EXCEPTION","Linetype insertion produced an unexpected identity, owner or name.",false,null);
LinetypeWriteValidation.RequireSame(resolved.Expected,LinetypeMetadataReader.Read(record,tr,db,reference,job.CheckCancellation,job.CheckCancellation));
return new StructureChange(index,"create_linetype",reference(inserted),"linetype",record.Name,true,null,null,null);
}
}

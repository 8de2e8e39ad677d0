/*
 * Checks and applies a change of the database's current layer. Resolve accepts only an exact
 * LayerTableRecord owned by this database's layer table, rejects dependent, piped, off, frozen or
 * locked layers, and requires the current layer to still match the expected handle. Apply runs
 * Resolve again, requires the same target, sets Clayer and reads it back.
 */
using System; using Teigha.DatabaseServices;
namespace NanoCADBridge {
internal static class CadCurrentLayerWriter {
 public static ObjectId Resolve(NanoCAD.Contracts.SetCurrentLayerEdit edit,Database db,Transaction tr){
  var target=CadStructureWriter.Find(db,edit.Handle);var record=tr.GetObject(target,OpenMode.ForRead)as LayerTableRecord;
  if(record==null||record.GetType()!=typeof(LayerTableRecord)||record.OwnerId!=db.LayerTableId)throw new NanoCAD.Contracts.DomainException("OUT_OF_SCOPE","Current layer must be an existing native layer from this document.",false);
  if(record.IsDependent||record.Name.Contains('|')||record.IsOff||record.IsFrozen||record.IsLocked)throw new NanoCAD.Contracts.DomainException("LAYER_UNAVAILABLE","Current layer target must be local, visible, thawed and unlocked.",false);
  // A stale expected handle is rejected, so a current layer that was changed elsewhere is never
  // silently overwritten.
  if(db.Clayer!=CadStructureWriter.Find(db,edit.ExpectedCurrentHandle))throw new NanoCAD.Contracts.DomainException("CURRENT_LAYER_MISMATCH","Current layer differs from expected_current_handle; refresh get_structure layers.",false);
  return target;
 }
 public static void Apply(NanoCAD.Contracts.SetCurrentLayerEdit edit,ObjectId target,Database db,Transaction tr){
  // Resolve runs again because layer state may have changed since the target was first resolved.
  if(Resolve(edit,db,tr)!=target)throw new NanoCAD.Contracts.DomainException("API_EXCEPTION","Current layer identity changed before apply.",false);
  db.Clayer=target;if(db.Clayer!=target)throw new NanoCAD.Contracts.DomainException("API_EXCEPTION","Native current layer setter did not retain the requested handle.",false);
 }
}}

/*
 * Renames one layer-table record while keeping its identity and properties. Resolve checks that
 * the handle names an exact layer record owned by this database's layer table and that it has no
 * fields or persistent reactors, then validates the requested name. Preview checks that the native
 * setter keeps the exact name on a scratch record that the caller owns. Apply repeats the same
 * checks on the record opened for write, renames it, and confirms afterward that the table index,
 * the current layer and the property snapshot are unchanged.
 */
using System.Collections.Generic;
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    /// <summary>Exact-name layer-table rename through the owning native LayerTable.</summary>
    internal static class CadLayerRenamer
    {
        /// <summary>
        /// The JSON snapshot covers visibility, lock, plot, color, linetype handle and lineweight,
        /// and Apply compares one taken before the rename with one taken after.
        /// </summary>
        internal static JsonElement Properties(LayerTableRecord layer)
        {
            using var c = layer.Color;
            return Wire.Element(new { off = layer.IsOff, frozen = layer.IsFrozen, locked = layer.IsLocked, dependent = layer.IsDependent, plottable = layer.IsPlottable, color = new { method = (int)c.ColorMethod, index = c.ColorIndex, r = c.Red, g = c.Green, b = c.Blue }, linetype = layer.LinetypeObjectId.Handle.ToString(), lineweight = (int)layer.LineWeight });
        }
        private static void Dependencies(LayerTableRecord layer)
        {
            using var r = layer.GetPersistentReactorIds();
            // Any persistent reactor at all blocks the rename, as does any field.
            if (layer.HasFields || r.Count != 0) throw new DomainException("LAYER_UNAVAILABLE", "Layer renaming excludes fields and persistent dependencies.");
        }
        internal static ObjectId Resolve(RenameLayerEdit edit, Database db, Transaction tr)
        {
            ObjectId id = CadStructureWriter.Find(db, edit.Handle);
            LayerTableRecord layer = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
            // The exact type check excludes subclasses of LayerTableRecord.
            if (layer == null || layer.GetType() != typeof(LayerTableRecord) || layer.OwnerId != db.LayerTableId) throw new DomainException("OUT_OF_SCOPE", "Expected an exact native layer-table record in this database.");
            Dependencies(layer);
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            LayerRenameValidation.Source(layer.Name, layer.IsDependent, edit, table.Has(edit.Name));
            return id;
        }
        internal static void Preview(RenameLayerEdit edit, List<DBObject> owned)
        {
            // The scratch record goes into the caller's list before the name is set, so the list
            // still holds it if the setter or the check throws.
            var scratch = new LayerTableRecord(); owned.Add(scratch); scratch.Name = edit.Name;
            if (scratch.Name != edit.Name) throw new DomainException("NATIVE_LAYER_MISMATCH", "Native setter did not retain the exact requested name.");
        }
        internal static void Apply(RenameLayerEdit edit, ObjectId id, Database db, Transaction tr)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            // Validation runs again on the write-opened record, so Apply does not rely on the
            // state seen by Resolve.
            LayerRenameValidation.Source(layer.Name, layer.IsDependent, edit, table.Has(edit.Name));
            Dependencies(layer);
            var before = Properties(layer);
            ObjectId current = db.Clayer;
            layer.Name = edit.Name;
            // The old expected name must be gone from the table, and the new name must map back to
            // the same id.
            if (layer.Name != edit.Name || layer.ObjectId != id || layer.OwnerId != db.LayerTableId || !table.Has(edit.Name) || table[edit.Name] != id || table.Has(edit.ExpectedName) || db.Clayer != current || !BlockMoveGeometry.SameProperties(before, Properties(layer))) throw new DomainException("NATIVE_LAYER_MISMATCH", "Rename changed identity/properties/current layer or failed to update the table name index.");
        }
    }
}

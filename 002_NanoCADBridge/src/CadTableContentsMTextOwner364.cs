/*
 * Builds an inventory of the MText members of a native Table's anonymous layout block and rejects
 * any layout it cannot account for. Capture first checks that the block is a local anonymous,
 * non-layout, non-xref block table record whose only direct reference is this Table. It then maps
 * each cell Field to the cell contents that use it, and classifies every member MText's Field
 * against that map. Finally it serializes the block's own metadata. Prove later checks an MText
 * against the returned Owners map, so it needs an Inventory from Capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge;

internal static partial class CadTableContentsMTextOwner364
{
    /// <summary>
    /// An id counts as usable only when it is non-null, valid, and neither erased nor effectively
    /// erased.
    /// </summary>
    private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// Null ids become null, so diagnostics show a missing object as JSON null rather than a zero
    /// handle.
    /// </summary>
    private static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Every rule in Capture and Prove goes through here, so any single violation aborts the whole
    /// call with an OUT_OF_SCOPE DomainException; nothing is skipped.
    /// </summary>
    private static void Need(bool value, string message, object details)
    {
        if (!value) throw new DomainException("OUT_OF_SCOPE", message, false, details);
    }
    internal static Inventory Capture(Table table, Transaction tr, Action cancel,
        IReadOnlyDictionary<ObjectId, JsonElement> fields)
    {
        var entries = new Dictionary<ObjectId, Owner>();
        var block = table.BlockTableRecord;
        // A Table with no layout block yields a JSON null block role and an empty owner map.
        if (block.IsNull) return new Inventory(JsonSerializer.SerializeToElement<object?>(null, Wire.Json), entries);
        Need(Live(block), "Native Table layout block is unavailable.",
            new { table = Id(table.ObjectId), block = Id(block) });
        var role = tr.GetObject(block, OpenMode.ForRead);
        // The exact type comparison rejects subclasses of BlockTableRecord, and the owner must be
        // the database's block table.
        Need(role.GetType() == typeof(BlockTableRecord) && Local(role, table) &&
             role.OwnerId == table.Database.BlockTableId,
            "Native Table layout storage has no actual local block-table ownership.",
            new { table = Id(table.ObjectId), block = Id(block), owner = Id(role.OwnerId), type = role.GetType().FullName });
        var record = (BlockTableRecord)role;
        Need(record.IsAnonymous && !record.IsLayout && !record.IsFromExternalReference,
            "Native Table cell storage requires its local anonymous layout block.",
            new { table = Id(table.ObjectId), block = Id(block), record.IsAnonymous, record.IsLayout,
                record.IsFromExternalReference });
        // Only direct references are requested; the collection is disposed after its ids are
        // copied out.
        using var referencesCollection = record.GetBlockReferenceIds(true, false);
        var references = referencesCollection.Cast<ObjectId>().ToArray();
        // With 20 references the details list the first 16 handles and rest = 4.
        Need(references.Length == 1 && references[0] == table.ObjectId,
            "Native Table cell storage has no exact exclusive reverse Table reference.",
            new { table = Id(table.ObjectId), block = Id(block), count = references.Length,
                references = references.Take(16).Select(Id).ToArray(), rest = Math.Max(0, references.Length - 16) });
        var budget = new ModelInventoryBudget(cancel);
        var bindings = new Dictionary<ObjectId, List<Binding>>();
        // Walks cells in row-major order, then each content index, so every Field's path list
        // follows that order.
        for (var row = 0; row < table.Rows.Count; row++)
            for (var column = 0; column < table.Columns.Count; column++)
                for (var index = 0; index < table.Cells[row, column].Contents.Count; index++)
                {
                    cancel();
                    // Block contents and contents without a Field contribute no binding.
                    if (table.GetContentTypes(row, column, index) == CellContentTypes.Block) continue;
                    var field = table.GetFieldId(row, column, index);
                    if (field.IsNull) continue;
                    // Each cell Field must already appear in the caller's Field inventory.
                    Need(fields.ContainsKey(field), "Native Table layout Field is outside its actual indexed cell Field inventory.",
                        new { table = Id(table.ObjectId), row, column, field = Id(field) });
                    // One Field may back several cell contents, so bindings keeps a list per
                    // Field.
                    if (!bindings.TryGetValue(field, out var paths)) bindings.Add(field, paths = []);
                    var path = new Binding(row, column, index, Id(field)!);
                    budget.Add(path);
                    paths.Add(path);
                }
        // Every member is checked for liveness and ownership, but only MText members are recorded.
        foreach (ObjectId id in record)
        {
            cancel();
            Need(Live(id), "Native Table layout member is unavailable.",
                new { table = Id(table.ObjectId), block = Id(block), member = Id(id) });
            var owned = tr.GetObject(id, OpenMode.ForRead);
            Need(Local(owned, table) && owned.OwnerId == block, "Native Table layout membership disagrees with its actual member owner.",
                new { table = Id(table.ObjectId), block = Id(block), member = Id(id), owner = Id(owned.OwnerId), type = owned.GetType().FullName });
            // The exact type test means subclasses of MText are checked but not recorded.
            if (owned.GetType() != typeof(MText)) continue;
            var text = (MText)owned;
            var field = text.HasFields ? text.GetField() : ObjectId.Null;
            Need(text.Annotative != AnnotativeStates.True,
                "Annotative native Table layout MText requires its context owner adapter.",
                new { table = Id(table.ObjectId), block = Id(block), text = Id(id), Annotative = text.Annotative.ToString() });
            // A Field counts as classified only when no cell uses it, it is live, it is in the
            // inventory, and OwnedBy ties it to this MText; the short-circuit keeps GetObject from
            // running on a dead or cell-bound id.
            var classified = !field.IsNull && !bindings.ContainsKey(field) && Live(field) && fields.ContainsKey(field) &&
                tr.GetObject(field, OpenMode.ForRead) is Field fieldObject &&
                CadTableFieldDeletion379.OwnedBy(fieldObject, text, tr, cancel);
            // Three outcomes are accepted: no Field, a live inventoried Field bound to a cell, or
            // a classified Field.
            Need(field.IsNull || (Live(field) && fields.ContainsKey(field) && bindings.ContainsKey(field)) || classified,
                "Native Table layout MText has an unclassified/non-cell Field.",
                new { table = Id(table.ObjectId), block = Id(block), text = Id(id), field = Id(field) });
            // An MText that reports fields but returns a null default Field is rejected.
            Need(!text.HasFields || !field.IsNull,
                "Field-bearing native Table layout MText has no actual default Field binding.",
                new { table = Id(table.ObjectId), block = Id(block), text = Id(id) });
            // Classified or absent Fields get an empty path list; cell-bound Fields carry all
            // their cell bindings.
            var textRole = Wire.Element(new
            {
                table = Id(table.ObjectId),
                block = Id(block),
                field = Id(field),
                paths = field.IsNull || classified ? [] : bindings[field].ToArray(),
                proof = "actual_exclusive_Table_layout_block_member_and_MText_GetField; block_not_Table_owned"
            });
            budget.Add(new { range = textRole, text = text.Contents });
            entries.Add(id, new Owner(id, block, field, textRole, text.Contents));
        }
        // The nested finally blocks dispose the XData buffer and the reactor id collection even
        // when serialization throws.
        var xdata = record.XData;
        try
        {
            var reactorIds = record.GetPersistentReactorIds();
            try
            {
                // The block role records the block's handle, owner, type flags, its single
                // reference, extension dictionary, XData and persistent reactors.
                var blockRole = Wire.Element(new
                {
                    handle = Id(block),
                    owner_handle = Id(record.OwnerId),
                    runtime_type = record.GetType().FullName,
                    anonymous = record.IsAnonymous,
                    layout = record.IsLayout,
                    externalReference = record.IsFromExternalReference,
                    references = references.Select(Id).ToArray(),
                    extension_handle = Id(record.ExtensionDictionary),
                    xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, budget.Add, "buffer"),
                    reactors = reactorIds.Cast<ObjectId>().Select(Id).ToArray(),
                    extension = NativeOwnedMetadata.Capture(
                        record, tr, cancel, false, null, false, null)
                });
                budget.Add(blockRole);
                return new Inventory(blockRole, entries);
            }
            finally { reactorIds?.Dispose(); }
        }
        finally { xdata?.Dispose(); }
    }
    /// <summary>
    /// Fails when the MText was not inventoried, when its recorded Field differs from the requested
    /// one, or when child is not exactly the MText's extension dictionary as a plain DBDictionary.
    /// An uninventoried text reports owner as null.
    /// </summary>
    internal static void Prove(MText text, DBObject child, ObjectId field, Inventory inventory)
    {
        Need(inventory.Owners.TryGetValue(text.ObjectId, out var owner) &&
                owner.FieldId == field && text.ExtensionDictionary == child.ObjectId &&
                child.GetType() == typeof(DBDictionary),
            "Native MText does not expose this actual cell Field through its retained extension dictionary and exclusive Table layout storage.",
            new { text = Id(text.ObjectId), ownerTable = Id(text.OwnerId), owner = Id(owner?.FieldId ?? ObjectId.Null),
                expected = Id(field), extensionDictionary = Id(text.ExtensionDictionary), child = Id(child.ObjectId),
                childType = child.GetType().FullName });
    }
    /// <summary>
    /// Names are lowercase to match the wire property names written into the role JSON.
    /// </summary>
    internal sealed record Binding(int row, int column, int content_index, string field_handle);
    /// <summary>
    /// OwnerId is the layout block, not the Table.
    /// </summary>
    internal sealed record Owner(ObjectId Id, ObjectId OwnerId, ObjectId FieldId, JsonElement Role, string Contents);
    /// <summary>
    /// Block is the serialized block role, or JSON null when the Table has no layout block.
    /// </summary>
    internal sealed record Inventory(JsonElement Block, Dictionary<ObjectId, Owner> Owners);
}

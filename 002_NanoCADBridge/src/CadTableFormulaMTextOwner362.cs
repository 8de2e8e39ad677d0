/*
 * Captures the anonymous block that stores a Table's cell contents and builds an inventory of its
 * MText members, each tied to the cells that share its Field; Prove later checks a single MText
 * against that inventory. Capture validates the block step by step: it must be live, be exactly a
 * BlockTableRecord owned by the database block table, be anonymous, be neither a layout nor an
 * external reference, and be referenced only by this table. It then maps each single-content
 * cell's Field to its row and column before walking the block members. Every failed check throws
 * through Need, so a capture either completes or aborts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge
{
    internal static partial class CadTableFormulaMTextOwner362
    {
        /// <summary>
        /// A handle counts as live only when it is non-null, valid, and neither directly nor
        /// effectively erased. Each check applies this before opening the object.
        /// </summary>
        private static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;

        /// <summary>
        /// A null ObjectId maps to null, so error details and role JSON show null instead of a
        /// handle string.
        /// </summary>
        private static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString()!);

        /// <summary>
        /// Throws a DomainException with code "OUT_OF_SCOPE", the false flag and the details
        /// object. Every check here goes through this method, so the first failed check ends the
        /// call.
        /// </summary>
        private static void Need(bool value, string message, object details)
        {
            if (!value)
            {
                throw new DomainException("OUT_OF_SCOPE", message, false, details);
            }
        }

        /// <summary>
        /// One cell whose content index 0 carries a Field. The property names are serialized as
        /// written into each owner's role JSON.
        /// </summary>
        internal sealed record Binding(int row, int column, string? field_handle);

        /// <summary>
        /// Describes one MText member of the layout block. FieldId is ObjectId.Null when the text
        /// has no Field, and Role is the serialized role built in Capture.
        /// </summary>
        internal sealed record Owner(
            ObjectId Id,
            ObjectId OwnerId,
            ObjectId FieldId,
            JsonElement Role,
            string Contents);

        internal sealed record Inventory(
            JsonElement Block,
            Dictionary<ObjectId, Owner> Owners);

        /// <summary>
        /// The fields dictionary holds the proved cell formula Fields, and every Field met here
        /// must be one of its keys. cancel is called once per cell and once per block member.
        /// </summary>
        internal static Inventory Capture(
            Table table,
            Transaction tr,
            Action cancel,
            IReadOnlyDictionary<ObjectId, JsonElement> fields)
        {
            var owners = new Dictionary<ObjectId, Owner>();
            var layoutId = table.BlockTableRecord;
            // A table with no layout block gets an inventory whose Block is JSON null and whose
            // owner map is empty.
            if (layoutId.IsNull)
            {
                return new Inventory(JsonSerializer.SerializeToElement<object?>(null, Wire.Json), owners);
            }

            Need(
                Live(layoutId),
                "Native Table layout block is unavailable.",
                new { table = Id(table.ObjectId), layout = Id(layoutId) });
            var layout = tr.GetObject(layoutId, OpenMode.ForRead);
            // The runtime type is compared exactly, so a subclass of BlockTableRecord is rejected.
            Need(
                layout.GetType() == typeof(BlockTableRecord) && Local(layout, table) && layout.OwnerId == table.Database.BlockTableId,
                "Native Table layout storage has no actual local block-table ownership.",
                new
                {
                    table = Id(table.ObjectId),
                    layout = Id(layoutId),
                    owner = Id(layout.OwnerId),
                    type = layout.GetType().FullName
                });
            var block = (BlockTableRecord)layout;
            Need(
                block.IsAnonymous && !block.IsLayout && !block.IsFromExternalReference,
                "Native Table cell storage requires its local anonymous layout block.",
                new
                {
                    table = Id(table.ObjectId),
                    layout = Id(layoutId),
                    anonymous = block.IsAnonymous,
                    layout_storage = block.IsLayout,
                    external = block.IsFromExternalReference
                });

            // Only the table itself may reference the block. For example, with 20 references the
            // details list 16 handles and more is 4.
            using var references = block.GetBlockReferenceIds(true, false);
            var exact = references.Cast<ObjectId>().ToArray();
            Need(
                exact.Length == 1 && exact[0] == table.ObjectId,
                "Native Table cell storage has no exact exclusive reverse Table reference.",
                new
                {
                    table = Id(table.ObjectId),
                    layout = Id(layoutId),
                    count = exact.Length,
                    refs = exact.Take(16).Select(Id).ToArray(),
                    more = Math.Max(0, exact.Length - 16)
                });

            // The budget receives each binding, each owner role and the final block JSON as they
            // are produced.
            var budget = new ModelInventoryBudget(cancel);
            var bindings = new Dictionary<ObjectId, List<Binding>>();
            for (var row = 0; row < table.Rows.Count; row++)
            {
                for (var col = 0; col < table.Columns.Count; col++)
                {
                    cancel();
                    // Cells with zero contents or several contents are skipped, so only content 0
                    // of single-content cells is inspected.
                    if (table.Cells[row, col].Contents.Count != 1)
                    {
                        continue;
                    }

                    var fieldId = table.GetFieldId(row, col, 0);
                    if (fieldId.IsNull)
                    {
                        continue;
                    }

                    Need(
                        fields.ContainsKey(fieldId),
                        "Native Table layout Field is outside its proved cell formula inventory.",
                        new { table = Id(table.ObjectId), row, column = col, field = Id(fieldId) });
                    // A Field shared by several cells collects all of their bindings in a single
                    // list.
                    if (!bindings.TryGetValue(fieldId, out var rows))
                    {
                        bindings.Add(fieldId, rows = new List<Binding>());
                    }

                    // Every non-null fieldId reaching here has passed the check against fields and
                    // is then added to the budget.
                    var binding = new Binding(row, col, Id(fieldId));
                    budget.Add(binding);
                    rows.Add(binding);
                }
            }

            // Each member is checked for liveness and ownership before its type is tested. A
            // non-MText member therefore still fails the capture if its owner is wrong.
            foreach (var memberId in block)
            {
                cancel();
                Need(
                    Live(memberId),
                    "Native Table layout member is unavailable.",
                    new { table = Id(table.ObjectId), layout = Id(layoutId), member = Id(memberId) });
                var member = tr.GetObject(memberId, OpenMode.ForRead);
                Need(
                    Local(member, table) && member.OwnerId == layoutId,
                    "Native Table layout membership disagrees with its actual member owner.",
                    new
                    {
                        table = Id(table.ObjectId),
                        layout = Id(layoutId),
                        member = Id(memberId),
                        owner = Id(member.OwnerId),
                        type = member.GetType().FullName
                    });
                if (member.GetType() != typeof(MText))
                {
                    continue;
                }

                var text = (MText)member;
                // GetField returns the default Field only when HasFields is true. Otherwise the id
                // stays null.
                var fieldId = text.HasFields ? text.GetField() : ObjectId.Null;
                // AnnotativeStates.True marks an annotative MText, which is rejected here.
                Need(
                    text.Annotative != AnnotativeStates.True,
                    "Annotative native Table layout MText requires its context owner adapter.",
                    new
                    {
                        table = Id(table.ObjectId),
                        layout = Id(layoutId),
                        member = Id(memberId),
                        annotative = text.Annotative.ToString()
                    });
                // This check depends on the cell loop having run first. A Field is accepted only
                // if it is live, belongs to fields, and is bound to at least one cell.
                Need(
                    fieldId.IsNull || Live(fieldId) && fields.ContainsKey(fieldId) && bindings.ContainsKey(fieldId),
                    "Native Table layout MText has an unclassified/non-cell Field.",
                    new
                    {
                        table = Id(table.ObjectId),
                        layout = Id(layoutId),
                        member = Id(memberId),
                        field = Id(fieldId)
                    });
                // This rejects text that reports fields while GetField returned a null id.
                Need(
                    !text.HasFields || !fieldId.IsNull,
                    "Field-bearing native Table layout MText has no actual default Field binding.",
                    new
                    {
                        table = Id(table.ObjectId),
                        layout = Id(layoutId),
                        member = Id(memberId)
                    });
                // Role bundles the table, block and Field handles with the cell bindings. Text
                // without a Field gets an empty bindings array.
                var role = Wire.Element(new
                {
                    owner = Id(table.ObjectId),
                    layout = Id(layoutId),
                    field = Id(fieldId),
                    bindings = fieldId.IsNull ? Array.Empty<Binding>() : bindings[fieldId].ToArray(),
                    authority = "actual_exclusive_Table_layout_block_member_and_MText_GetField; block_not_Table_owned"
                });
                var owner = new Owner(memberId, layoutId, fieldId, role, text.Contents);
                budget.Add(new { role, owner.Contents });
                owners.Add(memberId, owner);
            }

            // Both collections are disposed when Capture returns, after they have been serialized
            // below.
            using var xdata = block.XData;
            using var reactors = block.GetPersistentReactorIds();
            // The members entry holds the handles from the reverse-reference check. xdata items
            // are fed to the budget as they are buffered.
            var fullBlock = Wire.Element(new
            {
                handle = Id(layoutId),
                owner_handle = Id(block.OwnerId),
                runtime_type = block.GetType().FullName,
                anonymous = block.IsAnonymous,
                layout = block.IsLayout,
                external = block.IsFromExternalReference,
                members = exact.Select(Id).ToArray(),
                extension_handle = Id(block.ExtensionDictionary),
                xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, item => budget.Add(item), "buffer"),
                reactors = reactors.Cast<ObjectId>().Select(Id).ToArray(),
                metadata = NativeOwnedMetadata.Capture(block, tr, cancel, false, null, false)
            });
            budget.Add(fullBlock);
            // The returned Block is the same element that was added to the budget.
            return new Inventory(fullBlock, owners);
        }

        /// <summary>
        /// Passes only when the text is an owner in the inventory with the same Field id, its
        /// extension dictionary is child, and child is exactly a DBDictionary. When no owner is
        /// found, first_field in the details is null.
        /// </summary>
        internal static void Prove(
            MText text,
            DBObject child,
            ObjectId field,
            Inventory inventory)
        {
            Need(
                inventory.Owners.TryGetValue(text.ObjectId, out var owner) &&
                owner.FieldId == field &&
                text.ExtensionDictionary == child.ObjectId &&
                child.GetType() == typeof(DBDictionary),
                "Native MText does not expose this actual cell Field through its retained extension dictionary and exclusive Table layout storage.",
                new
                {
                    text = Id(text.ObjectId),
                    owner = Id(text.OwnerId),
                    first_field = Id(owner?.FieldId ?? ObjectId.Null),
                    second_field = Id(field),
                    extension = Id(text.ExtensionDictionary),
                    child = Id(child.ObjectId),
                    child_type = child.GetType().FullName
                });
        }
    }
}

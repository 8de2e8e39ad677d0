/*
 * Deletes one empty Paper layout from a native drawing in two phases, with checks on both sides of
 * the native call. Resolve checks the request against the live layout dictionary and block table.
 * It requires a non-active Paper layout whose space holds at most one viewport numbered 1, and it
 * snapshots layouts, entities and blocks outside the target space. Apply re-resolves in a fresh
 * transaction and compares the result with that snapshot, then asks the layout manager to delete
 * the layout. It then re-reads the drawing to confirm that only the target layout, its block and
 * its viewport disappeared.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static class CadEmptyLayoutDeletionWriter
{
    /// <summary>
    /// Turns a failed condition into a DomainException. The default code is LAYOUT_UNAVAILABLE;
    /// callers pass their own code for argument, protection and state errors.
    /// </summary>
    private static void Need(bool value, string message, string code = "LAYOUT_UNAVAILABLE")
    { if (!value) throw new DomainException(code, message); }

    /// <summary>
    /// Keeps the bridge and document ids of the context and swaps in the normalized handle of the
    /// given id. It is passed as a callback to LayoutMetadataReader.
    /// </summary>
    private static EntityRef Ref(EntityRef context, ObjectId id) =>
        new(context.bridge_instance_id, context.document_id, Validation.NormalizeHandle(id.Handle.ToString()));

    /// <summary>
    /// Treats invalid, erased or effectively erased ids as absent. Scans use it to skip stale
    /// entries, and Apply uses it to prove that deleted objects are gone.
    /// </summary>
    private static bool Gone(ObjectId id) => !id.IsValid || id.IsErased || id.IsEffectivelyErased;
    /// <summary>
    /// Runs on the target layout, its block and each reserved viewport. An object passes only when
    /// it has no fields and every persistent reactor id equals its owner id; an empty reactor
    /// collection passes.
    /// </summary>
    private static void Dependencies(DBObject item)
    {
        using var ids = item.GetPersistentReactorIds();
        // Fields or persistent reactors other than the owner mean other objects depend on this
        // one, so it is not treated as removable.
        Need(!item.HasFields && ids.Cast<ObjectId>().All(id => id == item.OwnerId),
            "Empty layout deletion excludes fields and persistent external dependencies.");
    }

    /// <summary>
    /// Reads every live layout dictionary entry in enumeration order. The entry must be exactly a
    /// Layout owned by the dictionary and named as its key. Its block must be exactly a
    /// BlockTableRecord in the block table, marked as a layout, linked back to this layout, and not
    /// dependent, xref or overlay. Any mismatch aborts the whole read instead of skipping the
    /// entry.
    /// </summary>
    private static Existing[] Layouts(EntityRef context, Database db,
        Transaction tr, Action cancel)
    {
        var dictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        var result = new List<Existing>();
        foreach (DBDictionaryEntry entry in dictionary) {
            // Cancellation is checked once per entry, so a long dictionary scan can stop part way.
            cancel();
            if (Gone(entry.Value)) continue;
            var layout = tr.GetObject(entry.Value, OpenMode.ForRead) as Layout;
            Need(layout is not null && layout.GetType() == typeof(Layout) &&
                 layout.OwnerId == dictionary.ObjectId && layout.LayoutName == entry.Key,
                "Native layout dictionary identity/name/owner is inconsistent.");
            var block = tr.GetObject(layout.BlockTableRecordId,
                OpenMode.ForRead) as BlockTableRecord;
            Need(block is not null && block.GetType() == typeof(BlockTableRecord) &&
                 block.OwnerId == db.BlockTableId && block.IsLayout &&
                 block.LayoutId == layout.ObjectId && !block.IsDependent &&
                 !block.IsFromExternalReference && !block.IsFromOverlayReference,
                "Layout space has inconsistent/dependent native ownership.");
            result.Add(new(layout.ObjectId, layout.LayoutName, block.ObjectId,
                LayoutMetadataReader.ReadLayout(layout, tr, db,
                    id => Ref(context, id), cancel, cancel)));
        }
        return [.. result];
    }

    /// <summary>
    /// Builds an inventory of live entities in every block record except excludedSpace. Each item
    /// records its handle, owning space, runtime type name and stored properties. When
    /// excludedSpace is null, every space is included; after deletion the target block is erased,
    /// so this covers the same set as the pre-deletion snapshot.
    /// </summary>
    private static JsonElement Entities(Database db, Transaction tr,
        ObjectId? excludedSpace, Action cancel)
    {
        var items = new List<JsonElement>();
        foreach (ObjectId space in (SymbolTable)tr.GetObject(db.BlockTableId,
            OpenMode.ForRead)) {
            cancel();
            if (space == excludedSpace || Gone(space)) continue;
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space,
                OpenMode.ForRead)) {
                cancel();
                if (Gone(id)) continue;
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Aborts if an id in the record is not an Entity or names a different owner than
                // the record being walked.
                Need(entity is not null && entity.OwnerId == space,
                    "Native block-space entity ownership is inconsistent.");
                items.Add(Wire.Element(new {
                    handle = Validation.NormalizeHandle(id.Handle.ToString()),
                    space = Validation.NormalizeHandle(space.Handle.ToString()),
                    type_name = entity!.GetType().FullName,
                    properties = EntityAdapter.StoredProperties(entity),
                }));
            }
        }
        // Sorting by handle with ordinal comparison makes the inventory independent of enumeration
        // order, so before/after snapshots can be compared directly. For example, "1A" sorts
        // before "2".
        return Wire.Element(items.OrderBy(item => item.GetProperty("handle").GetString(),
            StringComparer.Ordinal));
    }

    /// <summary>
    /// Inventories every live block record except excludedSpace, recording owner, layout link and
    /// dependency flags. A name is stored only for non-layout blocks, so layout blocks are compared
    /// without their names.
    /// </summary>
    private static JsonElement Blocks(Database db, Transaction tr,
        ObjectId? excludedSpace, Action cancel)
    {
        var items = new List<JsonElement>();
        foreach (ObjectId id in (SymbolTable)tr.GetObject(db.BlockTableId,
            OpenMode.ForRead)) {
            cancel();
            if (id == excludedSpace || Gone(id)) continue;
            var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            items.Add(Wire.Element(new {
                handle = Validation.NormalizeHandle(id.Handle.ToString()),
                owner = Validation.NormalizeHandle(block.OwnerId.Handle.ToString()),
                layout = block.LayoutId.IsNull ? null :
                    Validation.NormalizeHandle(block.LayoutId.Handle.ToString()),
                name = block.IsLayout ? null : block.Name,
                is_layout = block.IsLayout,
                dependent = block.IsDependent,
                external = block.IsFromExternalReference,
                overlay = block.IsFromOverlayReference,
            }));
        }
        return Wire.Element(items.OrderBy(item => item.GetProperty("handle").GetString(),
            StringComparer.Ordinal));
    }

    /// <summary>
    /// Checks the request in a fixed order: operation, current-layout consistency, target kind,
    /// expected name, not active, a Paper layout survives, sane tab order, then empty content. It
    /// returns the snapshot that Apply later re-checks.
    /// </summary>
    internal static Resolved Resolve(StructureWriteArguments args,
        StructureLifecycleEdit edit, Database db, Transaction tr, Action cancel)
    {
        Need(edit.Operation == "delete_layout", "Expected the sole delete_layout operation.",
            "INVALID_ARGUMENT");
        var target = CadStructureWriter.Find(db, edit.Handle);
        var reference = new EntityRef(args.BridgeId, args.DocumentId, edit.Handle);
        var layouts = Layouts(reference, db, tr, cancel);
        // Null when the handle does not resolve to any live layout, for example a block or entity
        // handle. The STRUCTURE_PROTECTED check below catches that case.
        var existing = layouts.SingleOrDefault(item => item.Id == target);
        var activeName = LayoutManager.Current.CurrentLayout;
        var activeLayout = LayoutManager.Current.GetLayoutId(activeName);
        var active = layouts.SingleOrDefault(item =>
            item.Id == activeLayout && item.Name == activeName);
        // The layout manager's current layout must be found in this database's dictionary, and its
        // model flag must agree with TileMode. This ties the global manager to the drawing being
        // edited.
        Need(active is not null && active.Properties.is_model == db.TileMode,
            "Native current layout does not belong to this active document/context.",
            "LAYOUT_UNAVAILABLE");
        Need(existing is not null && !existing.Properties.is_model,
            "Model or a non-layout record cannot be deleted.", "STRUCTURE_PROTECTED");
        Need(existing!.Name == edit.ExpectedName,
            "Layout name differs from expected_name; refresh get_structure layouts.",
            "STRUCTURE_NAME_MISMATCH");
        Need(existing.Id != activeLayout && existing.Block != db.CurrentSpaceId,
            "The active Paper layout cannot be deleted; activate a retained layout or Model first.",
            "STRUCTURE_PROTECTED");
        // At least two Paper layouts must exist before deletion, so one still remains afterwards.
        Need(layouts.Count(item => !item.Properties.is_model) > 1,
            "Keep at least one native Paper layout.", "STRUCTURE_PROTECTED");
        var papers = layouts.Where(item => !item.Properties.is_model).ToArray();
        // Paper tab orders must be positive and distinct. For example, 1,2,3 passes, but 1,2,2 or
        // 0,1 fails, and nothing is renumbered.
        Need(papers.All(item => item.Properties.tab_order > 0) &&
            papers.Select(item => item.Properties.tab_order).Distinct().Count() == papers.Length,
            "Existing Paper tab order is inconsistent; no automatic repair.",
            "LAYOUT_UNAVAILABLE");
        var layout = (Layout)tr.GetObject(existing.Id, OpenMode.ForRead);
        var block = (BlockTableRecord)tr.GetObject(existing.Block, OpenMode.ForRead);
        Dependencies(layout);
        Dependencies(block);
        var reserved = new List<ObjectId>();
        // Every live object in the target space must be exactly a Viewport owned by that space
        // with Number 1. A line, or a viewport numbered 2, fails with STRUCTURE_IN_USE.
        foreach (ObjectId id in block) {
            cancel();
            if (Gone(id)) continue;
            var entity = tr.GetObject(id, OpenMode.ForRead);
            Need(entity.GetType() == typeof(Viewport) && entity.OwnerId == existing.Block &&
                ((Viewport)entity).Number == 1,
                "Native Paper layout contains drawing content or an ordinary viewport; empty-layout deletion never removes sheet content.",
                "STRUCTURE_IN_USE");
            Dependencies(entity);
            reserved.Add(id);
        }
        // Allows zero or one reserved viewport.
        Need(reserved.Count <= 1,
            "Native empty Paper layout contains more than one reserved viewport1.",
            "LAYOUT_UNAVAILABLE");
        // The inventories exclude the target block, so they can be compared with full inventories
        // taken after that block is erased.
        return new(edit, reference, existing.Id, existing.Block, db.CurrentSpaceId,
            activeLayout, db.TileMode, layouts,
            Entities(db, tr, existing.Block, cancel),
            Blocks(db, tr, existing.Block, cancel), [.. reserved]);
    }

    /// <summary>
    /// Compares a fresh resolution with the stored one. Reserved viewports are compared as sets,
    /// ignoring order. Layouts must match in count and each stored layout must have a current match
    /// in id, name, block and serialized metadata.
    /// </summary>
    private static void VerifySelection(Resolved expected, Resolved actual)
    {
        Need(expected.Layout == actual.Layout && expected.Block == actual.Block &&
            expected.ActiveSpace == actual.ActiveSpace &&
            expected.ActiveLayout == actual.ActiveLayout &&
            expected.TileMode == actual.TileMode &&
            expected.ReservedEntities.ToHashSet()
                .SetEquals(actual.ReservedEntities) &&
            ModelParameterSnapshot.Equivalent(expected.EntityInventory, actual.EntityInventory) &&
            ModelParameterSnapshot.Equivalent(expected.BlockInventory, actual.BlockInventory),
            "Native layout/entity/space state changed after the selector snapshot.",
            "STRUCTURE_STATE_CHANGED");
        Need(expected.Existing.Length == actual.Existing.Length && expected.Existing.All(item =>
            actual.Existing.Any(now => now.Id == item.Id && now.Name == item.Name &&
                now.Block == item.Block &&
                ModelParameterSnapshot.Equivalent(Wire.Element(item.Properties),
                    Wire.Element(now.Properties)))),
            "Native layout metadata changed after selection.", "STRUCTURE_STATE_CHANGED");
    }

    internal static StructureChange Apply(int index, StructureWriteArguments args,
        Resolved resolved, Database db, WriteJob job, Action beforeNative)
    {
        // Resolving again runs every precondition a second time against live state. The read
        // transaction is disposed before the native delete runs.
        using (var tr = db.TransactionManager.StartTransaction()) {
            VerifySelection(resolved, Resolve(args, resolved.Edit, db, tr, job.CheckCancellation));
        }
        job.CheckCancellation();
        beforeNative();
        // Deletes by name; Resolve has already confirmed that this name belongs to the target
        // layout id.
        LayoutManager.Current.DeleteLayout(resolved.Edit.ExpectedName);
        job.CheckCancellation();
        using var verify = db.TransactionManager.StartTransaction();
        var layouts = Layouts(resolved.Reference, db, verify, job.CheckCancellation);
        // Confirms the layout, its block and any reserved viewport are gone and the name is no
        // longer a dictionary key.
        Need(Gone(resolved.Layout) && Gone(resolved.Block) &&
            resolved.ReservedEntities.All(Gone) &&
            !((DBDictionary)verify.GetObject(db.LayoutDictionaryId,
                OpenMode.ForRead)).Contains(resolved.Edit.ExpectedName),
            "Native layout removal did not remove the requested layout/owned empty space.",
            "NATIVE_STRUCTURE_MISMATCH");
        var retained = resolved.Existing.Where(item => item.Id != resolved.Layout).ToArray();
        // Retained layouts must keep id, name, block and metadata, except tab_order, which is
        // copied from the new value before comparing. For example, deleting tab 2 of 1,2,3 may
        // renumber the last tab to 2.
        Need(layouts.Length == retained.Length && retained.All(item => layouts.Any(now =>
            now.Id == item.Id && now.Name == item.Name && now.Block == item.Block &&
            ModelParameterSnapshot.Equivalent(Wire.Element(item.Properties with {
                tab_order = now.Properties.tab_order }), Wire.Element(now.Properties)))),
            "Native empty-layout deletion changed retained layout identity/name/settings/content ownership.",
            "NATIVE_STRUCTURE_MISMATCH");
        var papers = layouts.Where(item => !item.Properties.is_model);
        // Relative order is checked instead of exact numbers: retained Paper ids sorted by their
        // old tab order must equal the same ids sorted by their new tab order, and the new orders
        // must stay positive and distinct.
        var originalOrder = retained.Where(item => !item.Properties.is_model)
            .OrderBy(item => item.Properties.tab_order).Select(item => item.Id).ToArray();
        var postOrder = papers.OrderBy(item => item.Properties.tab_order)
            .Select(item => item.Id).ToArray();
        Need(originalOrder.SequenceEqual(postOrder) &&
            papers.All(item => item.Properties.tab_order > 0) &&
            papers.Select(item => item.Properties.tab_order).Distinct().Count() == postOrder.Length,
            "Native empty-layout deletion changed retained relative Paper tab order.",
            "NATIVE_STRUCTURE_MISMATCH");
        // The current space, current layout and TileMode must be unchanged. Full inventories must
        // also equal the snapshots, which shows no other entity or block was touched.
        Need(db.CurrentSpaceId == resolved.ActiveSpace &&
            LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout) ==
                resolved.ActiveLayout && db.TileMode == resolved.TileMode &&
            ModelParameterSnapshot.Equivalent(resolved.EntityInventory,
                Entities(db, verify, null, job.CheckCancellation)) &&
            ModelParameterSnapshot.Equivalent(resolved.BlockInventory,
                Blocks(db, verify, null, job.CheckCancellation)),
            "Native empty-layout deletion changed retained drawing content/current space.",
            "NATIVE_STRUCTURE_MISMATCH");
        return new(index, resolved.Edit.Operation, resolved.Reference, "layout",
            resolved.Edit.ExpectedName, false);
    }

    /// <summary>
    /// A layout's id, name, space block and metadata as read by Layouts.
    /// </summary>
    internal sealed record Existing(ObjectId Id, string Name, ObjectId Block,
        LayoutProperties Properties);

    /// <summary>
    /// Everything Apply needs to re-validate the selection and check the drawing after deletion.
    /// </summary>
    internal sealed record Resolved(StructureLifecycleEdit Edit, EntityRef Reference,
        ObjectId Layout, ObjectId Block, ObjectId ActiveSpace, ObjectId ActiveLayout,
        bool TileMode, Existing[] Existing, JsonElement EntityInventory,
        JsonElement BlockInventory, ObjectId[] ReservedEntities);
}

/*
 * Creates a new paper layout in a drawing by copying a chosen base layout, and checks every step
 * so that no other layout is touched. The work runs in three phases that the caller must call in
 * order. Resolve only reads: it checks the layout dictionary, takes a snapshot of every layout,
 * and picks the tab order and a free paper block name. Preview builds the new layout and its block
 * as detached objects and compares their settings with the expected values. Apply is the only
 * phase that writes: it inserts both objects, then checks again that their identity, the existing
 * layouts and the base layout's metadata did not change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static class CadLayoutWriter
{
    /// <summary>
    /// Keeps the bridge and document ids from the context and swaps in the normalized handle of id,
    /// so that handles can be compared as strings with operation.BaseLayoutHandle.
    /// </summary>
    private static EntityRef Reference(EntityRef context, Teigha.DatabaseServices.ObjectId id) =>
        new(context.bridge_instance_id, context.document_id, Validation.NormalizeHandle(id.Handle.ToString()));

    private static LayoutProperties Read(
        Teigha.DatabaseServices.Layout source,
        EntityRef context,
        Teigha.DatabaseServices.Transaction tr,
        Teigha.DatabaseServices.Database db,
        Action check) => LayoutMetadataReader.ReadLayout(source, tr, db, id => Reference(context, id), check, check);

    /// <summary>
    /// Rejects a base layout that has fields, XData, or an extension dictionary of any type other
    /// than a plain DBDictionary. When selectedDecoration is false, the dictionary must also be
    /// empty, and the method returns null. When it is true, it returns a JSON snapshot of the
    /// dictionary, which Apply later compares against a fresh read.
    /// </summary>
    private static JsonElement? CheckBase(Teigha.DatabaseServices.Layout source, Teigha.DatabaseServices.Transaction tr, Action check, bool selectedDecoration)
    {
        check();
        if (source.HasFields) throw new DomainException("UNSUPPORTED_LAYOUT", "Base layout contains fields.");
        using var xdata = source.XData;
        if (xdata is not null) throw new DomainException("UNSUPPORTED_LAYOUT", "Base layout has extension application data.");
        var extension = source.ExtensionDictionary;
        if (extension.IsNull) return null;
        check();
        var rawDictionary = tr.GetObject(extension, Teigha.DatabaseServices.OpenMode.ForRead);
        // Compares the exact runtime type, so subclasses of DBDictionary are rejected as well.
        if (rawDictionary.GetType() != typeof(Teigha.DatabaseServices.DBDictionary) || (!selectedDecoration && ((Teigha.DatabaseServices.DBDictionary)rawDictionary).Count != 0))
            throw new DomainException("UNSUPPORTED_LAYOUT", "Base layout has nonempty extension dictionary data.");
        if (!selectedDecoration) return null;
        var records = new List<object?>();
        // Each entry is recorded by key, handle, owner handle and runtime type. Only Xrecord
        // entries carry data, and each record's buffer is read against its own new
        // ModelInventoryBudget.
        foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in (Teigha.DatabaseServices.DBDictionary)rawDictionary)
        {
            check();
            var raw = tr.GetObject(entry.Value, Teigha.DatabaseServices.OpenMode.ForRead);
            object? data = null;
            if (raw is Teigha.DatabaseServices.Xrecord record)
            {
                using var resultBuffer = record.Data;
                if (resultBuffer is not null)
                    data = NativeOwnedMetadata.Buffer(resultBuffer, check, new ModelInventoryBudget(check).Add, "buffer");
            }
            records.Add(new { name = entry.Key, handle = raw.ObjectId.Handle.ToString(),
                owner = raw.OwnerId.IsNull ? null : raw.OwnerId.Handle.ToString(), type = raw.GetType().FullName, data });
        }
        return Wire.Element(new { handle = rawDictionary.ObjectId.Handle.ToString(), entries = records });
    }

    /// <summary>
    /// Reads the dictionary and block table only, and opens nothing for write. The result is a
    /// snapshot that Preview and Apply re-verify before they rely on it.
    /// </summary>
    public static Resolved Resolve(StructureWriteArguments args, CreateLayoutEdit operation, int index, Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr, Action check)
    {
        LayoutCreateValidation.Validate(operation);
        check();
        var dictionary = (Teigha.DatabaseServices.DBDictionary)tr.GetObject(db.LayoutDictionaryId, Teigha.DatabaseServices.OpenMode.ForRead);
        var blockTable = (Teigha.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Teigha.DatabaseServices.OpenMode.ForRead);
        // The context carries the base layout handle, but Reference replaces the handle each time,
        // so only its bridge and document ids are reused.
        var context = new EntityRef(args.BridgeId, args.DocumentId, operation.BaseLayoutHandle);
        var existing = new List<Existing>();
        foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dictionary)
        {
            check();
            // Every dictionary entry must be exactly a Layout that is owned by this dictionary and
            // whose name matches its key. A single mismatch rejects the whole operation.
            if (tr.GetObject(entry.Value, Teigha.DatabaseServices.OpenMode.ForRead) is not Teigha.DatabaseServices.Layout layout
                || layout.GetType() != typeof(Teigha.DatabaseServices.Layout) || layout.OwnerId != dictionary.ObjectId || layout.LayoutName != entry.Key)
                throw new DomainException("UNSUPPORTED_LAYOUT", "Layout dictionary has unsupported objects or inconsistent names.");
            // The name check ignores case, so a request for "SHEET1" fails when "Sheet1" already
            // exists.
            if (string.Equals(layout.LayoutName, operation.Name, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("LAYOUT_EXISTS", "Layout name already exists; creation never overwrites it.");
            var properties = Read(layout, context, tr, db, check);
            var block = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, Teigha.DatabaseServices.OpenMode.ForRead);
            // The layout's block must point back to this layout and must not come from a
            // dependent, xref or overlay source.
            if (!block.IsLayout || block.LayoutId != layout.ObjectId || ((Teigha.DatabaseServices.SymbolTableRecord)block).IsDependent || block.IsFromExternalReference || block.IsFromOverlayReference)
                throw new DomainException("UNSUPPORTED_LAYOUT", "Layout block ownership is inconsistent or dependent.");
            existing.Add(new Existing(layout.ObjectId, LayoutMetadata.Text(layout.LayoutName), block.ObjectId,
                LayoutMetadata.Text(((Teigha.DatabaseServices.SymbolTableRecord)block).Name), properties));
        }
        // SingleOrDefault also throws if two layouts normalize to the same handle. A model layout
        // fails with the same message.
        var source = existing.SingleOrDefault(item => Reference(context, item.Id).handle == operation.BaseLayoutHandle)
            ?? throw new DomainException("LAYOUT_UNAVAILABLE", "Base handle must refer to an existing native paper layout.");
        if (source.Properties.is_model) throw new DomainException("LAYOUT_UNAVAILABLE", "Base handle must refer to an existing native paper layout.");
        var rawSource = (Teigha.DatabaseServices.Layout)tr.GetObject(source.Id, Teigha.DatabaseServices.OpenMode.ForRead);
        // The expression DecorationHandles?.Length > 0 is false when the array is null, so a
        // dictionary snapshot is taken only when decorations are requested.
        var sourceDictionary = CheckBase(rawSource, tr, check, operation.DecorationHandles?.Length > 0);
        var order = LayoutCreateValidation.NextTabOrder(existing.Select(item => item.Properties.tab_order), index, args.Operations.Length);
        string? blockName = null;
        var next = 0;
        // Picks the index-th unused name (counting from zero) instead of the first one. Nothing is
        // written before Apply, so this gives other operations in the same batch, which have other
        // indexes, different names. For example, if *Paper_Space0 and *Paper_Space1 exist, index 0
        // gets *Paper_Space2 and index 1 gets *Paper_Space3.
        for (var candidate = 0; candidate < 4096; candidate++)
        {
            check();
            var name = "*Paper_Space" + candidate.ToString(CultureInfo.InvariantCulture);
            if (!blockTable.Has(name)) { if (next++ == index) { blockName = name; break; } }
        }
        if (blockName is null) throw new DomainException("UNSUPPORTED_LAYOUT", "No unused paper block name within the bounded search.");
        var decorations = CadLayoutDecoration.Resolve(operation.DecorationHandles, source.Block, db, tr, check);
        return new(dictionary.ObjectId, blockTable.ObjectId, source, existing.ToArray(), context, operation.Name, blockName, order, decorations, sourceDictionary);
    }

    /// <summary>
    /// Re-reads each layout in the snapshot. Its owner, name, paper block, the block's back-link
    /// and name, and its full properties must all still match what Resolve recorded.
    /// </summary>
    private static void VerifyExisting(Resolved resolved, Teigha.DatabaseServices.Transaction tr, Teigha.DatabaseServices.Database db, Action check)
    {
        foreach (var item in resolved.Existing)
        {
            check();
            var layout = (Teigha.DatabaseServices.Layout)tr.GetObject(item.Id, Teigha.DatabaseServices.OpenMode.ForRead);
            var block = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(item.Block, Teigha.DatabaseServices.OpenMode.ForRead);
            if (layout.OwnerId != resolved.Dictionary || layout.LayoutName != item.Name || layout.BlockTableRecordId != item.Block
                || block.OwnerId != resolved.BlockTable || block.LayoutId != item.Id || ((Teigha.DatabaseServices.SymbolTableRecord)block).Name != item.BlockName)
                throw new DomainException("API_EXCEPTION", "Existing layout identity, name or paper block changed.");
            LayoutCreateValidation.RequireSame(item.Properties, Read(layout, resolved.Context, tr, db, check));
        }
    }

    /// <summary>
    /// Each detached object is added to owned right after it is created, before any step that can
    /// throw. The existing layouts are checked both before and after the detached work.
    /// </summary>
    public static Prepared Preview(Resolved resolved, Teigha.DatabaseServices.Transaction tr, Teigha.DatabaseServices.Database db, List<Teigha.DatabaseServices.DBObject> owned, Action check)
    {
        VerifyExisting(resolved, tr, db, check);
        var clone = new Teigha.DatabaseServices.Layout();
        owned.Add(clone);
        check();
        ((Teigha.Runtime.RXObject)clone).CopyFrom(tr.GetObject(resolved.Source.Id, Teigha.DatabaseServices.OpenMode.ForRead));
        if (!clone.ObjectId.IsNull)
            throw new DomainException("API_EXCEPTION", "Copied layout is not detached; no database write was opened.");
        // When the base has a dictionary snapshot, the detached copy must not have taken over its
        // fields, extension dictionary or XData.
        if (resolved.SourceDictionary.HasValue)
        {
            using var detachedXdata = clone.XData;
            if (clone.HasFields || !clone.ExtensionDictionary.IsNull || detachedXdata is not null)
                throw new DomainException("UNSUPPORTED_LAYOUT", "Detached plot settings copied layout-owned metadata from the base sheet.");
        }
        check();
        clone.LayoutName = resolved.Name;
        check();
        clone.TabOrder = resolved.TabOrder;
        check();
        clone.TabSelected = false;
        // Expected values are the source properties with the new tab order and the source's block
        // reference. Apply later replaces the block reference with the real one.
        var expected = LayoutCreateValidation.Expected(resolved.Source.Properties, resolved.TabOrder, resolved.Source.Properties.block_record);
        if (clone.LayoutName != resolved.Name)
            throw new DomainException("API_EXCEPTION", "Native layout name differs from the requested name.");
        LayoutCreateValidation.RequireNew(expected, LayoutMetadataReader.ReadLayoutDetached(clone, resolved.Context, expected.block_record, check));
        // The paper block is created detached and only given its name. It is linked to the layout
        // in Apply.
        var block = new Teigha.DatabaseServices.BlockTableRecord();
        owned.Add(block);
        check();
        ((Teigha.DatabaseServices.SymbolTableRecord)block).Name = resolved.BlockName;
        if (!block.ObjectId.IsNull || ((Teigha.DatabaseServices.SymbolTableRecord)block).Name != resolved.BlockName)
            throw new DomainException("API_EXCEPTION", "Paper block preview is not detached or changed its name.");
        VerifyExisting(resolved, tr, db, check);
        return new(clone, block, expected, CadLayoutDecoration.Prepare(resolved.Decorations, tr, owned, check));
    }

    /// <summary>
    /// The block is added to the block table first, because its id is needed by
    /// AddToLayoutDictionary. The dictionary is opened for write before the layout is inserted into
    /// it.
    /// </summary>
    public static StructureChange Apply(int index, Resolved resolved, Prepared prepared,
        Teigha.DatabaseServices.Transaction tr, Teigha.DatabaseServices.Database db, WriteJob job)
    {
        job.CheckCancellation();
        var blocks = (Teigha.DatabaseServices.BlockTable)tr.GetObject(resolved.BlockTable, Teigha.DatabaseServices.OpenMode.ForWrite);
        var blockId = blocks.Add(prepared.Block);
        tr.AddNewlyCreatedDBObject(prepared.Block, true);
        job.CheckCancellation();
        tr.GetObject(resolved.Dictionary, Teigha.DatabaseServices.OpenMode.ForWrite);
        prepared.Layout.AddToLayoutDictionary(db, blockId);
        tr.AddNewlyCreatedDBObject(prepared.Layout, true);
        var layoutId = prepared.Layout.ObjectId;
        if (layoutId.IsNull) throw new DomainException("API_EXCEPTION", "Native layout insertion did not assign an identity.");
        // Sets the block's back-link only if the insertion did not set it already.
        if (prepared.Block.LayoutId.IsNull)
        {
            job.CheckCancellation();
            prepared.Block.LayoutId = layoutId;
        }
        var actualName = LayoutMetadata.Text(((Teigha.DatabaseServices.SymbolTableRecord)prepared.Block).Name);
        // The block must be indexed under a name of 1 to 255 characters that resolves back to the
        // same id.
        if (actualName.Length is < 1 or > 255 || !blocks.Has(actualName) || blocks[actualName] != blockId)
            throw new DomainException("API_EXCEPTION", "New paper block is not indexed under its native name.");
        // A full identity and ownership check. On failure, the exception carries one flag per
        // relation, which shows which relation broke.
        if (layoutId.IsNull || prepared.Layout.OwnerId != resolved.Dictionary || prepared.Layout.LayoutName != resolved.Name
            || prepared.Layout.BlockTableRecordId != blockId || prepared.Block.ObjectId != blockId || prepared.Block.OwnerId != resolved.BlockTable
            || !prepared.Block.IsLayout || prepared.Block.LayoutId != layoutId)
            throw new DomainException("API_EXCEPTION",
                "Native layout insertion has unexpected identity, name or ownership.", false,
                new { layoutOwnerMatches = prepared.Layout.OwnerId == resolved.Dictionary, layoutNameMatches = prepared.Layout.LayoutName == resolved.Name,
                    layoutBlockMatches = prepared.Layout.BlockTableRecordId == blockId, blockIdMatches = prepared.Block.ObjectId == blockId,
                    blockOwnerMatches = prepared.Block.OwnerId == resolved.BlockTable, blockRole = prepared.Block.IsLayout,
                    blockLayoutMatches = prepared.Block.LayoutId == layoutId, blockNameMatches = ((Teigha.DatabaseServices.SymbolTableRecord)prepared.Block).Name == resolved.BlockName });
        // The new block must be empty, so the loop throws on its first entity and never repeats.
        foreach (Teigha.DatabaseServices.ObjectId unused in prepared.Block)
        {
            job.CheckCancellation();
            throw new DomainException("API_EXCEPTION", "New layout contains unexpected entities; batch cannot commit.");
        }
        // Compares the inserted layout's properties with the Preview expectation, using the actual
        // block id as its block reference.
        LayoutCreateValidation.RequireNew(prepared.Expected with { block_record = Reference(resolved.Context, blockId) },
            Read(prepared.Layout, resolved.Context, tr, db, job.CheckCancellation));
        VerifyExisting(resolved, tr, db, job.CheckCancellation);
        var decorations = CadLayoutDecoration.Copy(resolved.Decorations, prepared.Decorations, resolved.Source.Block, prepared.Block,
            resolved.Context, tr, job.CheckCancellation);
        // Reads the base layout's dictionary again and compares it with the snapshot from Resolve.
        // Passing false to CheckBase then requires the new layout's dictionary to be absent or
        // empty.
        if (resolved.SourceDictionary is { } originalDictionary)
        {
            var source = tr.GetObject(resolved.Source.Id, Teigha.DatabaseServices.OpenMode.ForRead);
            var current = CheckBase((Teigha.DatabaseServices.Layout)source, tr, job.CheckCancellation, true);
            if (current is null || !NativeMetadataEquality.Same(originalDictionary, current.Value))
                throw new DomainException("UNSUPPORTED_LAYOUT", "Creating the new sheet changed the source layout's dictionary membership or stored records.");
            CheckBase(prepared.Layout, tr, job.CheckCancellation, false);
        }
        return new(index, "create_layout", Reference(resolved.Context, layoutId), "layout", resolved.Name, true,
            decoration_copies: decorations);
    }
    /// <summary>
    /// A snapshot of one existing layout taken in Resolve, used by VerifyExisting to detect
    /// changes.
    /// </summary>
    internal sealed record Existing(Teigha.DatabaseServices.ObjectId Id, string Name, Teigha.DatabaseServices.ObjectId Block, string BlockName, LayoutProperties Properties);
    /// <summary>
    /// Everything Resolve decided: target container ids, the source layout, all snapshots, and the
    /// chosen name, block name and tab order. It also holds the resolved decorations and the
    /// optional base dictionary snapshot.
    /// </summary>
    internal sealed record Resolved(Teigha.DatabaseServices.ObjectId Dictionary, Teigha.DatabaseServices.ObjectId BlockTable,
        Existing Source, Existing[] Existing, EntityRef Context, string Name, string BlockName, int TabOrder,
        CadLayoutDecoration.Item[] Decorations, JsonElement? SourceDictionary);
    /// <summary>
    /// The detached layout and block built by Preview, with the expected properties and the
    /// prepared decorations that Apply consumes.
    /// </summary>
    internal sealed record Prepared(Teigha.DatabaseServices.Layout Layout, Teigha.DatabaseServices.BlockTableRecord Block, LayoutProperties Expected,
        CadLayoutDecoration.Prepared[] Decorations);
}

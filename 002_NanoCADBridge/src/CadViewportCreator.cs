/*
 * Creates paper-space viewports in stages that share a Resolved snapshot. Resolve validates the
 * target layout, its paper-space block and the requested layer, then records the layout's
 * properties, the block's live entity ids and every existing viewport's properties. Preview builds
 * a detached viewport with the requested settings and checks what reads back. Apply appends that
 * same viewport to the block inside the write transaction and switches it on. After commit,
 * VerifyCommitted compares each new viewport with its request and each touched layout with its
 * snapshot in a fresh transaction, and the check action runs between steps throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;

/// <summary>Creates paper-space viewports on explicitly validated native layouts.</summary>
internal static class CadViewportCreator
{
    /// <summary>
    /// Viewport id with the properties read during Resolve, used after commit to show the viewport
    /// was left unchanged.
    /// </summary>
    internal sealed record ExistingViewport(ObjectId Id, ViewportProperties Properties);
    /// <summary>
    /// Snapshot passed from Resolve to Preview, Apply and verification; Entities holds the block's
    /// non-erased ids as they were at resolve time.
    /// </summary>
    internal sealed record Resolved(ObjectId Layout, ObjectId Block, ObjectId Layer, EntityRef Context,
        string Name, CreateViewportEdit Edit, LayoutProperties LayoutBefore, ObjectId[] Entities,
        ExistingViewport[] Viewports);
    /// <summary>
    /// Detached viewport from Preview together with the properties read back from it, before it is
    /// added to the database.
    /// </summary>
    internal sealed record Prepared(Viewport Viewport, ViewportProperties Expected);
    /// <summary>
    /// Keeps the bridge and document of the context but swaps in the normalized handle of the given
    /// id.
    /// </summary>
    static EntityRef Reference(EntityRef context, ObjectId id) => new(context.bridge_instance_id,
        context.document_id, Validation.NormalizeHandle(id.Handle.ToString()));
    static LayoutProperties Read(Layout layout, EntityRef context, Transaction tr, Database db,
        Action check) => LayoutMetadataReader.ReadLayout(layout, tr, db,
            id => Reference(context, id), check, check);
    /// <summary>
    /// Skips erased and effectively erased ids, so the result can be compared as a set before and
    /// after the write.
    /// </summary>
    static ObjectId[] EntityIds(BlockTableRecord block, Action check)
    {
        List<ObjectId> result = new();
        foreach (ObjectId id in block)
        {
            check();
            if (!id.IsErased && !id.IsEffectivelyErased) result.Add(id);
        }
        return result.ToArray();
    }
    public static Resolved Resolve(StructureWriteArguments args, CreateViewportEdit edit, Database db,
        Transaction tr, Action check)
    {
        // The edit is validated before any database lookup, so malformed input fails without
        // touching the document.
        ViewportCreateValidation.Validate(edit); check();
        ObjectId layoutId = CadStructureWriter.Find(db, edit.LayoutHandle);
        // The exact type check rejects derived layout types; the layout must be owned by this
        // database's layout dictionary and must not be the model layout.
        if (tr.GetObject(layoutId, OpenMode.ForRead) is not Layout layout || layout.GetType() != typeof(Layout) ||
            layout.OwnerId != db.LayoutDictionaryId || layout.ModelType)
            throw new DomainException("UNSUPPORTED_LAYOUT", "Expected a native paper layout from this database.");
        // The block must be an ordinary layout record in this block table, link back to this
        // layout and not come from an external reference or overlay.
        if (tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) is not BlockTableRecord block ||
            block.GetType() != typeof(BlockTableRecord) || block.OwnerId != db.BlockTableId ||
            !block.IsLayout || block.LayoutId != layoutId || block.IsDependent ||
            block.IsFromExternalReference || block.IsFromOverlayReference)
            throw new DomainException("UNSUPPORTED_LAYOUT", "Invalid paper-space ownership.");
        ObjectId layerId = CadStructureWriter.Find(db, edit.LayerHandle);
        // A layer from a referenced file, or one that is off, frozen or locked, is refused.
        if (tr.GetObject(layerId, OpenMode.ForRead) is not LayerTableRecord layer ||
            layer.GetType() != typeof(LayerTableRecord) || layer.OwnerId != db.LayerTableId ||
            layer.IsDependent || layer.IsOff || layer.IsFrozen || layer.IsLocked)
            throw new DomainException("LAYER_NOT_WRITABLE", "Explicit viewport layer must be local, visible, thawed and unlocked.");
        EntityRef context = new(args.BridgeId, args.DocumentId, edit.LayoutHandle);
        LayoutProperties layoutBefore = Read(layout, context, tr, db, check);
        ObjectId[] ids = EntityIds(block, check);
        List<ExistingViewport> existing = new();
        foreach (ObjectId id in ids) { check(); if (tr.GetObject(id, OpenMode.ForRead) is Viewport vp)
            existing.Add(new(id, LayoutMetadataReader.ReadViewport(vp, layout, tr, db, value => Reference(context, value), check, check))); }
        // Counts every create operation in the batch aimed at this layout, this one included, so
        // RequireLayout sees the combined load; three creates on one layout give 3 each time.
        int plannedOnLayout = args.Operations.OfType<CreateViewportEdit>()
            .Count(op => op.LayoutHandle == edit.LayoutHandle);
        ViewportCreateValidation.RequireLayout(layoutBefore,
            existing.Select(static v => v.Properties.number), plannedOnLayout);
        // An enabled viewport needs paper space active (TileMode false) with this layout's block
        // as the current space.
        if (edit.IsOn && (db.TileMode || db.CurrentSpaceId != block.ObjectId))
            throw new DomainException("LAYOUT_NOT_ACTIVE", "Activate the requested paper layout before creating an enabled viewport.");
        return new(layoutId, block.ObjectId, layerId, context, LayoutMetadata.Text(layout.LayoutName),
            edit, layoutBefore, ids, existing.ToArray());
    }
    public static Prepared Preview(Resolved resolved, Transaction tr, Database db,
        List<DBObject> owned, Action check)
    {
        // The viewport joins owned before any setter runs, so the caller still holds it if a later
        // step throws.
        check(); Viewport viewport = new(); owned.Add(viewport);
        CreateViewportEdit edit = resolved.Edit;
        Set(viewport, resolved, check);
        // The detached reader is used because the viewport has no owner or handle yet.
        ViewportProperties expected = LayoutMetadataReader.ReadViewportDetached(viewport,
            (Layout)tr.GetObject(resolved.Layout, OpenMode.ForRead), tr, db, resolved.Context,
            id => Reference(resolved.Context, id), check, check);
        // Called with false here and with true in VerifyCommitted, on the committed viewport.
        ViewportCreateValidation.RequireDesired(edit, expected, false);
        return new(viewport, expected);
    }
    /// <summary>
    /// Unlocks first and applies the requested lock last, because Apply calls this again on the
    /// viewport that Preview may already have locked.
    /// </summary>
    static void Set(Viewport viewport, Resolved resolved, Action check)
    {
        CreateViewportEdit edit = resolved.Edit;
        check(); viewport.Locked = false;
        check(); viewport.LayerId = resolved.Layer;
        check(); viewport.CenterPoint = new Point3d(edit.Center[0], edit.Center[1], 0);
        check(); viewport.Width = edit.Width;
        check(); viewport.Height = edit.Height;
        // A Z-axis view direction with the target at the origin gives a plan view, so ViewCenter
        // is read in paper coordinates.
        check(); viewport.ViewDirection = Vector3d.ZAxis;
        check(); viewport.ViewTarget = Point3d.Origin;
        check(); viewport.ViewCenter = new Point2d(edit.ViewCenter[0], edit.ViewCenter[1]);
        check(); viewport.ViewHeight = edit.ViewHeight;
        check(); viewport.TwistAngle = edit.TwistAngle;
        check(); viewport.Locked = edit.IsLocked;
    }
    public static StructureChange Apply(int index, Resolved resolved, Prepared prepared,
        Transaction tr, Database db, WriteJob job, Action<string> trace = null)
    {
        // Trace names carry the operation index, for example viewport_2_append_begin.
        void Stage(string value) => trace?.Invoke($"viewport_{index}_{value}");
        Stage("open_begin");
        job.CheckCancellation();
        BlockTableRecord block = (BlockTableRecord)tr.GetObject(resolved.Block, OpenMode.ForWrite);
        Stage("append_begin");
        Viewport viewport = prepared.Viewport;
        // The object prepared in Preview is appended, not a new one, so the owned list still
        // refers to it.
        ObjectId id = block.AppendEntity(viewport);
        Stage("register_begin");
        tr.AddNewlyCreatedDBObject(viewport, true);
        Stage("set_begin");
        // Settings are applied again after the append, with cancellation now coming from the job
        // instead of the caller's check.
        Set(viewport, resolved, job.CheckCancellation);
        Stage("on_begin");
        // On is set only here, after the append, and is not part of Set.
        job.CheckCancellation(); viewport.On = resolved.Edit.IsOn;
        Stage("identity_begin");
        // A null id, or a viewport that did not land in the resolved block on the resolved layer,
        // aborts the write.
        if (id.IsNull || viewport.OwnerId != resolved.Block || viewport.LayerId != resolved.Layer)
            throw new DomainException("API_EXCEPTION", "New viewport has unexpected owner or layer.");
        Stage("verification_deferred_until_commit_disposal");
        // The description joins the layout name and the new handle, and the reference's handle is
        // what VerifyCommitted looks up later.
        return new(index, "create_viewport", Reference(resolved.Context, id), "viewport",
            $"{resolved.Name}:{id.Handle}", true, null, null, null);
    }
    public static void VerifyCommitted(IReadOnlyDictionary<int, Resolved> resolved,
        IReadOnlyList<StructureChange> changes, Database db, Action check)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        foreach (var pair in resolved)
        {
            check(); Resolved item = pair.Value;
            // Single throws unless exactly one change matches this operation index.
            StructureChange change = changes.Single(c => c.operation_index == pair.Key);
            Viewport viewport = (Viewport)tr.GetObject(CadStructureWriter.Find(db, change.@ref.handle),
                OpenMode.ForRead);
            Layout layout = (Layout)tr.GetObject(item.Layout, OpenMode.ForRead);
            if (viewport.OwnerId != item.Block || viewport.LayerId != item.Layer)
                throw new DomainException("VIEWPORT_VERIFICATION_FAILED", "Committed viewport owner/layer differs from request.");
            ViewportProperties actual = LayoutMetadataReader.ReadViewport(viewport, layout, tr,
                db, id => Reference(item.Context, id), check, check);
            ViewportCreateValidation.RequireDesired(item.Edit, actual, true);
        }
        // Runs in the same fresh transaction, after every new viewport has passed.
        VerifyExisting(resolved, changes, tr, db, check);
    }

    /// <summary>Verifies paper-space semantics after an outer write transaction has committed.</summary>
    public static void VerifyExisting(IReadOnlyDictionary<int, Resolved> resolved,
        IReadOnlyList<StructureChange> changes, Transaction tr, Database db, Action check)
    {
        // Each layout is checked once, using the snapshot of the first operation that targets it.
        foreach (var group in resolved.GroupBy(static pair => pair.Value.Layout))
        {
            Resolved source = group.First().Value; check();
            Layout layout = (Layout)tr.GetObject(source.Layout, OpenMode.ForRead);
            BlockTableRecord block = (BlockTableRecord)tr.GetObject(source.Block, OpenMode.ForRead);
            if (layout.LayoutName != source.Name || block.LayoutId != source.Layout)
                throw new DomainException("API_EXCEPTION", "Existing layout identity changed.");
            LayoutCreateValidation.RequireSame(source.LayoutBefore,
                Read(layout, source.Context, tr, db, check));
            // Resolve-time entities plus this layout's new viewports must equal the current
            // entities; 5 old ids and 2 creates must give exactly 7 ids.
            if (!source.Entities.Concat(group.Select(pair => CadStructureWriter.Find(db,
                changes.Single(c => c.operation_index == pair.Key).@ref.handle))).ToHashSet()
                .SetEquals(EntityIds(block, check)))
                throw new DomainException("API_EXCEPTION", "Unexpected paper-space entities after viewport creation.");
            // Every viewport that existed at resolve time must read back with identical
            // properties.
            foreach (ExistingViewport existing in source.Viewports)
            {
                check();
                Viewport actual = (Viewport)tr.GetObject(existing.Id, OpenMode.ForRead);
                ViewportWriteValidation.RequireSame(existing.Properties,
                    LayoutMetadataReader.ReadViewport(actual, layout, tr, db,
                        id => Reference(source.Context, id), check, check));
            }
        }
    }
}

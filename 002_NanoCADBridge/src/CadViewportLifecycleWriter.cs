/*
 * Plans, applies and audits copy and delete edits on viewports of an explicit Paper layout in the
 * active drawing. Resolve checks the layout, its block, the source viewport and its layer, then
 * snapshots the sheet: a digest for each entity, the one overview viewport, named-view links and
 * the source's native data. Later edits on the same layout can pass an earlier result as a
 * baseline to reuse that snapshot. Preview rehearses a copy on a detached clone, and Apply erases
 * the source or appends the clone inside the caller's transaction. VerifyCommitted then reopens
 * the database and checks each layout's sheet against its baseline, the recorded copies and their
 * sources.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using TeighaDocument = HostMgd.ApplicationServices.Document;

namespace NanoCADBridge;

/// <summary>
/// Every check failure is raised as a DomainException whose code names the failed rule, so callers
/// receive a code rather than a partial edit.
/// </summary>
internal static class CadViewportLifecycleWriter
{
    /// <summary>
    /// Per-entity snapshot of the sheet; ViewDigest is null for entities that are not viewports,
    /// and Overview marks the viewport whose number is 1.
    /// </summary>
    internal sealed record ExistingEntity(
        ObjectId Id,
        string AppearanceDigest,
        string? ViewDigest,
        bool Overview);

    /// <summary>
    /// Everything Resolve learned about one edit; VerifyCommitted compares the committed sheet
    /// against this snapshot, so its fields must describe the sheet as it was before any edit in
    /// the batch.
    /// </summary>
    internal sealed record Resolved(
        ViewportLifecycleEdit Edit,
        ObjectId Layout,
        ObjectId Block,
        ObjectId Source,
        ObjectId Overview,
        EntityRef Context,
        string Name,
        LayoutProperties LayoutBefore,
        ViewportProperties Before,
        JsonElement Appearance,
        ViewportDataValue[] NativeData,
        JsonElement NamedViews,
        ExistingEntity[] Entities);

    /// <summary>
    /// DetachedViewport stays null for deletes; for copies it holds the rehearsed clone that Apply
    /// appends.
    /// </summary>
    internal sealed record Prepared(ViewportProperties Expected, Viewport? DetachedViewport = null);

    /// <summary>
    /// Builds the reported change without touching the database: the layout ref is formed from the
    /// layout's own handle, a copy reports the source context with its handle set to a fixed
    /// string, and the final flag is true only for deletes.
    /// </summary>
    internal static ViewportLifecycleChange ProjectResult(int index, Resolved resolved)
        => new(index,
            resolved.Edit.Operation,
            Ref(resolved.Context, resolved.Layout),
            resolved.Context,
            resolved.Edit is CopyViewportEdit
                ? resolved.Context with { handle = "FFFFFFFFFFFFFFFF" }
                : null,
            resolved.Edit is DeleteViewportEdit);

    /// <summary>
    /// Central guard: a false condition throws a DomainException with the given code (default
    /// UNSUPPORTED_VIEWPORT) and the message.
    /// </summary>
    private static void Need(bool value, string message, string code = "UNSUPPORTED_VIEWPORT")
    { if (!value) throw new DomainException(code, message, false); }

    /// <summary>
    /// Rebuilds a reference for any object id under the same bridge and document as the edit, using
    /// the normalized handle text.
    /// </summary>
    private static EntityRef Ref(EntityRef context, ObjectId id) => new(
        context.bridge_instance_id, context.document_id,
        Validation.NormalizeHandle(id.Handle.ToString()));

    /// <summary>
    /// Treats invalid, erased and effectively erased ids alike, so block and table scans skip all
    /// three.
    /// </summary>
    private static bool Gone(ObjectId id) => !id.IsValid || id.IsErased || id.IsEffectivelyErased;

    /// <summary>
    /// Captures the display identity of an entity: its runtime type, layer and linetype handles and
    /// its stored properties, serialized as one JSON element.
    /// </summary>
    private static JsonElement Appearance(Entity entity) => Wire.Element(new
    {
        entity.GetType().FullName,
        layer = Validation.NormalizeHandle(entity.LayerId.Handle.ToString()),
        linetype = Validation.NormalizeHandle(entity.LinetypeId.Handle.ToString()),
        properties = EntityAdapter.StoredProperties(entity)
    });

    /// <summary>
    /// Compares the raw JSON text, so any difference in property order or formatting also counts as
    /// a change.
    /// </summary>
    private static void Same(JsonElement expected, JsonElement actual, string message)
    { Need(expected.GetRawText() == actual.GetRawText(), message, "VIEWPORT_VERIFICATION_FAILED"); }

    /// <summary>
    /// SHA-256 over the JSON serialized with the shared Wire options, written as uppercase hex; the
    /// serialized bytes must be stable for digests taken at different times to match.
    /// </summary>
    private static string Digest(JsonElement value)
        => Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));

    /// <summary>
    /// Clears the viewport number and sorts frozen layers by handle before hashing, so only the
    /// view matters: two viewports that differ only as number 3 versus 5 and frozen layers [B, A]
    /// versus [A, B] give the same digest.
    /// </summary>
    private static string ViewDigest(ViewportProperties value)
        => Digest(Wire.Element(value with
            {
                number = 0,
                frozen_layers = value.frozen_layers
                    .OrderBy(layer => layer.@ref?.handle, StringComparer.Ordinal)
                    .ToArray()
            }));

    /// <summary>
    /// Reads viewport metadata with references scoped to the resolved edit's bridge and document.
    /// </summary>
    private static ViewportProperties Read(Viewport source,
        Layout layout, Resolved context, Transaction tr, Database db, Action cancel)
        => LayoutMetadataReader.ReadViewport(source, layout, tr, db,
            id => Ref(context.Context, id), cancel, cancel);

    /// <summary>
    /// Guards that the user is on the target Paper layout in Paper space with the overview viewport
    /// current, so no model viewport being edited by the user is touched; it runs before every
    /// phase.
    /// </summary>
    private static void Active(Database db, ObjectId layoutId,
        ObjectId blockId, ObjectId overview, Transaction tr, Action cancel)
    {
        cancel();
        TeighaDocument document = Application.DocumentManager.MdiActiveDocument;
        Need(document != null && document.Database == db &&
             !db.TileMode && db.CurrentSpaceId == blockId,
             "Activate the explicit Paper layout outside its model viewport before viewport lifecycle edits.",
             "LAYOUT_NOT_ACTIVE");
        // CVPORT may come back as an int or a short; any other type throws VIEW_UNAVAILABLE.
        int cvport = Application.GetSystemVariable("CVPORT") switch
        {
            int value => value,
            short value => value,
            _ => throw new DomainException("VIEW_UNAVAILABLE",
                "Unexpected native CVPORT value.")
        };
        // A value of 1 means the Paper overview viewport is current; any other number is a model
        // viewport and is refused.
        Need(cvport == 1, "Viewport lifecycle requires Paper CVPORT1; the active model viewport is protected.",
            "ACTIVE_VIEWPORT_PROTECTED");
        string current = LayoutManager.Current.CurrentLayout;
        ObjectId currentId = LayoutManager.Current.GetLayoutId(current);
        // The current layout must be the same object as the target and an exact Paper Layout in
        // the layout dictionary, with a matching name and block.
        Need(currentId == layoutId && tr.GetObject(currentId, OpenMode.ForRead)
            is Layout activeLayout && activeLayout.GetType() == typeof(Layout) &&
            activeLayout.OwnerId == db.LayoutDictionaryId && activeLayout.LayoutName == current &&
            !activeLayout.ModelType && activeLayout.BlockTableRecordId == blockId,
            "Native active layout identity differs from the explicit Paper layout.",
            "LAYOUT_NOT_ACTIVE");
        // The editor's current viewport must be the overview found in the sheet inventory, not
        // merely any viewport numbered 1.
        Need(document!.Editor.CurrentViewportObjectId == overview,
            "Native current viewport is not the explicit layout's reserved overview viewport1.",
            "ACTIVE_VIEWPORT_PROTECTED");
        cancel();
    }

    /// <summary>
    /// Refuses viewports with extension content or persistent reactors, whose owners would need to
    /// handle the copy or delete, and returns the native data used to compare copy against source.
    /// </summary>
    private static ViewportDataValue[] Plain(Viewport viewport,
        Transaction tr, Action cancel)
    {
        cancel();
        CadViewportWriter.RequireNoExtensionContent(viewport, tr, cancel);
        // The reactor collection is disposable, so it is released once the count is checked.
        using var reactors = viewport.GetPersistentReactorIds();
        Need(reactors.Count == 0,
            "Viewport has persistent dependencies; its owning adapter must manage copying/deletion.",
            "LINKED_VIEWPORT_PROTECTED");
        var data = CadViewportWriter.ReadNativeData(viewport, cancel);
        cancel();
        return data;
    }

    /// <summary>
    /// Snapshots every named view as JSON and refuses the edit when a view is tied to a viewport on
    /// this sheet or has an owner that cannot be resolved; VerifyCommitted compares this snapshot
    /// before and after.
    /// </summary>
    private static JsonElement NamedViews(
        Database db, Transaction tr, ObjectId layout, Action cancel)
    {
        var table = (ViewTable)tr.GetObject(db.ViewTableId, OpenMode.ForRead);
        var values = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (ObjectId id in table)
        {
            cancel();
            if (Gone(id)) continue;
            var view = tr.GetObject(id, OpenMode.ForRead) as ViewTableRecord;
            Need(view != null && view.GetType() == typeof(ViewTableRecord) &&
                view.OwnerId == table.ObjectId,
                "A named view has an unsupported native owner/type; viewport linkage is uncertain.", "LINKED_VIEWPORT_PROTECTED");
            // Layout gives the view's association owner; IsPaperspaceView is checked separately
            // because a Paper view needs a readable owner even when it is not linked.
            bool linked = view!.ViewAssociatedToViewport;
            ObjectId owner = view.Layout;
            bool paper = view.IsPaperspaceView;
            bool ownerValid = !owner.IsNull && !Gone(owner);
            bool ownerPaper = false;
            if (ownerValid)
            {
                DBObject association = tr.GetObject(owner, OpenMode.ForRead);
                ownerValid = association.GetType() == typeof(Layout) &&
                    association.OwnerId == db.LayoutDictionaryId;
                // A link is acceptable only if its owner is another Paper layout; an owner equal
                // to the target layout leaves ownerPaper false.
                ownerPaper = ownerValid &&
                    association is Layout layoutAssociation &&
                    !layoutAssociation.ModelType &&
                    owner != layout;
            }
            // Linked views must point at another Paper layout; a link to this sheet, a Model
            // layout or an invalid owner all fail here.
            Need(!linked || ownerPaper,
                "A named view is associated with a viewport on this sheet, or its association owner is unavailable. Preserve it through the owning sheet-view route.",
                "LINKED_VIEWPORT_PROTECTED");
            // Unlinked Paper views still need a valid owner Layout, otherwise the edit is refused.
            Need(!paper || ownerValid,
                "A Paper named view has unavailable layout ownership; viewport linkage is uncertain.",
                "LINKED_VIEWPORT_PROTECTED");
            var value = new
            {
                handle = Validation.NormalizeHandle(id.Handle.ToString()),
                name = view.Name,
                associated = linked,
                paperspace = paper,
                layout = owner.IsNull ? null : Validation.NormalizeHandle(owner.Handle.ToString())
            };
            // The budget sees each entry before it is kept, so a very large view table stops
            // through the budget rather than building an unbounded list.
            budget.Add(value);
            values.Add(value);
        }
        cancel();
        return Wire.Element(values);
    }

    /// <summary>
    /// Validates one edit and builds its Resolved snapshot; with a baseline, the sheet-wide data is
    /// reused and only the source-specific data is read again when the source differs.
    /// </summary>
    internal static Resolved Resolve(StructureWriteArguments args,
        ViewportLifecycleEdit edit, Database db, Transaction tr, Action cancel,
        Resolved? baseline = null)
    {
        ViewportLifecycleValidation.Validate(edit);
        cancel();
        ObjectId layoutId = CadStructureWriter.Find(db, edit.LayoutHandle);
        ObjectId sourceId = CadStructureWriter.Find(db, edit.Handle);
        Layout layout = tr.GetObject(layoutId, OpenMode.ForRead) as Layout ??
            throw new DomainException("UNSUPPORTED_VIEWPORT", "Expected an exact native Paper layout from this document.");
        Need(layout.GetType() == typeof(Layout) && layout.OwnerId == db.LayoutDictionaryId &&
            !layout.ModelType, "Expected an exact native Paper layout from this document.",
            "UNSUPPORTED_VIEWPORT");
        BlockTableRecord block = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)
            as BlockTableRecord ?? throw new DomainException("UNSUPPORTED_VIEWPORT",
                "Paper-space ownership is inconsistent or dependent.");
        Need(block.GetType() == typeof(BlockTableRecord) &&
            block.OwnerId == db.BlockTableId && block.IsLayout &&
            block.LayoutId == layoutId && !block.IsDependent &&
            !block.IsFromExternalReference && !block.IsFromOverlayReference,
            "Paper-space ownership is inconsistent or dependent.",
            "UNSUPPORTED_VIEWPORT");
        Viewport source = tr.GetObject(sourceId, OpenMode.ForRead) as Viewport ??
            throw new DomainException("VIEWPORT_NOT_IN_LAYOUT",
                "Viewport is not owned by the explicit Paper layout.", false);
        Need(source.GetType() == typeof(Viewport) && source.OwnerId == block.ObjectId,
            "Viewport is not owned by the explicit Paper layout.",
            "VIEWPORT_NOT_IN_LAYOUT");
        LayerTableRecord layer = tr.GetObject(source.LayerId, OpenMode.ForRead) as LayerTableRecord
            ?? throw new DomainException("LAYER_NOT_WRITABLE", "Viewport layer must be local, visible, thawed and unlocked.", false);
        Need(layer.GetType() == typeof(LayerTableRecord) && layer.OwnerId == db.LayerTableId &&
            !layer.IsDependent && !layer.IsLocked && !layer.IsOff && !layer.IsFrozen,
            "Viewport layer must be local, visible, thawed and unlocked.",
            "LAYER_NOT_WRITABLE");
        var context = new EntityRef(args.BridgeId, args.DocumentId, edit.Handle);
        // A baseline may only be reused for the same layout, block, bridge and document, otherwise
        // its cached inventory would describe another sheet.
        Need(baseline is null ||
             (baseline.Layout == layoutId && baseline.Block == block.ObjectId &&
              baseline.Context.bridge_instance_id == args.BridgeId &&
              baseline.Context.document_id == args.DocumentId),
            "Viewport lifecycle baseline belongs to a different layout/document.",
            "OUT_OF_SCOPE");
        // Layout metadata comes from the baseline when one is given, so all edits in a batch
        // compare against the same pre-edit layout.
        var layoutBefore = baseline?.LayoutBefore ?? LayoutMetadataReader.ReadLayout(
            layout, tr, db, id => Ref(context, id), cancel, cancel);
        // The layout's plot paper_units_native_value must equal 1; the message ties this to
        // millimeters.
        Need(layoutBefore.plot.paper_units_native_value == 1,
            "Viewport lifecycle requires a Paper layout using millimeters.",
            "UNSUPPORTED_VIEWPORT");
        // Properties, native data and appearance of the source are taken from the baseline only
        // when it resolved the same viewport.
        bool cachedSource = baseline is not null && baseline.Source == sourceId;
        var before = cachedSource ? baseline!.Before :
            LayoutMetadataReader.ReadViewport(source, layout, tr, db,
            id => Ref(context, id), cancel, cancel);
        ViewportLifecycleValidation.RequireOrdinary(before);
        var nativeData = cachedSource ? baseline!.NativeData :
            Plain(source, tr, cancel);
        if (edit is CopyViewportEdit copy)
        {
            // Both frame edges must stay within 1e9 of the origin: center x 999_999_990 with width
            // 40 gives 999_999_990 + 20 = 1_000_000_010, which fails with INVALID_ARGUMENT.
            Need(Math.Abs(copy.Center[0]) + before.width / 2d <= 1_000_000_000d &&
                 Math.Abs(copy.Center[1]) + before.height / 2d <= 1_000_000_000d,
                "Copied paper frame exceeds the supported coordinate bound.",
                "INVALID_ARGUMENT");
        }
        ExistingEntity[] entities;
        ObjectId presentOverview;
        // With a baseline, the sheet inventory and overview are reused instead of rescanned, so
        // later edits are judged against the pre-batch sheet.
        if (baseline is not null)
        {
            entities = baseline.Entities;
            presentOverview = baseline.Overview;
        }
        else
        {
        var existing = new List<ExistingEntity>();
        var overviews = new List<ObjectId>();
        var entityBudget = new ModelInventoryBudget(cancel);
        // Each live entity in the Paper block gets an appearance digest, and each viewport also
        // gets a view digest and overview flag; any non-entity or foreign owner aborts.
        foreach (ObjectId id in block)
        {
            cancel();
            if (Gone(id)) continue;
            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity
                ?? throw new DomainException("UNSUPPORTED_VIEWPORT",
                    "Paper-space entity ownership is inconsistent.");
            Need(entity.OwnerId == block.ObjectId, "Paper-space entity ownership is inconsistent.");
            ViewportProperties? metadata = null;
            if (entity is Viewport paperViewport)
            {
                metadata = LayoutMetadataReader.ReadViewport(paperViewport, layout, tr,
                    db, value => Ref(context, value), cancel, cancel);
                // Viewport number 1 is the overview; the count check below needs exactly one.
                if (metadata.number == 1) overviews.Add(id);
            }
            var item = new ExistingEntity(id, Digest(Appearance(entity)),
                metadata is null ? null : ViewDigest(metadata),
                metadata?.number == 1);
            entityBudget.Add(new
            {
                handle = Validation.NormalizeHandle(id.Handle.ToString()),
                appearance_digest = item.AppearanceDigest,
                view_digest = item.ViewDigest,
                overview = item.Overview
            });
            existing.Add(item);
        }
        // Zero or several overviews fail with LAYOUT_NOT_INITIALIZED, so overviews[0] below is the
        // only one.
        Need(overviews.Count == 1, "Paper layout must contain exactly one native overview viewport1.",
            "LAYOUT_NOT_INITIALIZED");
        entities = existing.ToArray();
        presentOverview = overviews[0];
        }
        // The active-layout check runs only after the overview is known, because it compares the
        // editor's current viewport to that id.
        Active(db, layoutId, block.ObjectId, presentOverview, tr, cancel);
        JsonElement appearance = cachedSource ? baseline!.Appearance : Appearance(source);
        // Named views are sheet-wide, so a baseline's snapshot is reused even when the source
        // differs.
        JsonElement namedViews = baseline?.NamedViews ?? NamedViews(db, tr, layoutId, cancel);
        // Name joins layout name and viewport number with invariant digits, so layout Sheet1 and
        // number 3 give Sheet1:3.
        var resolved = new Resolved(edit, layoutId, block.ObjectId, sourceId,
            presentOverview, context, string.Concat(layout.LayoutName, ":",
            before.number.ToString(System.Globalization.CultureInfo.InvariantCulture)), layoutBefore,
            before, appearance, nativeData,
            namedViews, entities);
        return resolved;
    }

    /// <summary>
    /// Rechecks the active sheet and the source against the resolved baseline. A copy is rehearsed
    /// on a detached clone moved to the requested center; the expected copy is the source with
    /// that center and the requested on state.
    /// </summary>
    internal static Prepared Preview(Resolved resolved, Transaction tr, Database db,
        List<DBObject> owned, Action cancel)
    {
        // The sheet may have changed since Resolve, so the active state is checked again before
        // any rehearsal.
        Active(db, resolved.Layout, resolved.Block, resolved.Overview, tr, cancel);
        var layout = (Layout)tr.GetObject(resolved.Layout, OpenMode.ForRead);
        var source = (Viewport)tr.GetObject(resolved.Source, OpenMode.ForRead);
        // Erased or re-owned sources are rejected before their properties are compared.
        Need(source.GetType() == typeof(Viewport) && source.OwnerId == resolved.Block && !Gone(resolved.Source),
            "Viewport is not owned by the explicit Paper layout.", "VIEWPORT_NOT_IN_LAYOUT");
        ViewportWriteValidation.RequireSame(resolved.Before, Read(source, layout, resolved, tr, db, cancel));
        Same(resolved.Appearance, Appearance(source), "Viewport display settings changed before the lifecycle edit.");
        // A delete needs no rehearsal; its expected state is just the resolved source.
        if (resolved.Edit is not CopyViewportEdit copy) return new Prepared(resolved.Before);
        // The clone goes into the caller's owned list before checks run, so the caller keeps hold
        // of it if a later step throws.
        var detached = (Viewport)source.Clone();
        owned.Add(detached);
        // A clone with an object id would already be in the database; the copy must stay detached
        // until Apply appends it.
        Need(detached.ObjectId.IsNull && detached.GetType() == typeof(Viewport),
            "Viewport preview clone is not detached.", "API_EXCEPTION");
        SetCenter(detached, copy.Center, cancel);
        // Only center x and y and the on state differ from the source; z and every other property
        // must read back unchanged.
        var expected = resolved.Before with
        {
            center = [copy.Center[0], copy.Center[1], resolved.Before.center[2]],
            is_on = copy.IsOn ?? resolved.Before.is_on,
        };
        return new Prepared(expected, detached);
    }

    /// <summary>
    /// Deletes the source, or appends the rehearsed copy to the sheet and switches it on as
    /// requested; a copy must read back as the expected viewport with the source's display and
    /// native data, and the source must keep its own.
    /// </summary>
    internal static Applied Apply(int index, Resolved resolved, Prepared prepared, Transaction tr,
        Database db, NanoCAD.Ipc.WriteJob job, Action<string>? trace)
    {
        // Collects the trace sink and operation index so that every trace and Check failure in
        // this call carries the same index.
        var scope = new TraceScope { trace = trace, index = index };
        Active(db, resolved.Layout, resolved.Block, resolved.Overview, tr, job.CheckCancellation);
        var layout = (Layout)tr.GetObject(resolved.Layout, OpenMode.ForRead);
        var source = (Viewport)tr.GetObject(resolved.Source, OpenMode.ForRead);
        ViewportWriteValidation.RequireSame(resolved.Before, Read(source, layout, resolved, tr, db, job.CheckCancellation));
        var layoutRef = Ref(resolved.Context, resolved.Layout);
        if (resolved.Edit is DeleteViewportEdit)
        {
            Trace("erase", ref scope);
            job.CheckCancellation();
            ((Viewport)tr.GetObject(resolved.Source, OpenMode.ForWrite)).Erase();
            // Reads IsErased through the earlier read handle to confirm the erase reached the
            // object.
            Need(source.IsErased, "Native viewport erase did not take effect.", "VIEWPORT_VERIFICATION_FAILED");
            return new Applied(
                new StructureChange(index, resolved.Edit.Operation, resolved.Context, "viewport", resolved.Name, false),
                new ViewportLifecycleChange(index, resolved.Edit.Operation, layoutRef, resolved.Context, null, true));
        }
        // A copy needs the clone made by Preview; without it the prepared state does not match the
        // edit.
        var copy = prepared.DetachedViewport ?? throw new DomainException("API_EXCEPTION", "The viewport copy was not prepared.");
        var block = (BlockTableRecord)tr.GetObject(resolved.Block, OpenMode.ForWrite);
        Trace("append", ref scope);
        job.CheckCancellation();
        var id = block.AppendEntity(copy);
        tr.AddNewlyCreatedDBObject(copy, true);
        // A viewport can only be switched on once it is on its sheet.
        if (copy.On != prepared.Expected.is_on) copy.On = prepared.Expected.is_on;
        Trace("verify", ref scope);
        // Check traces the failed stage and reports the observed owner handle before throwing
        // VIEWPORT_COPY_MISMATCH.
        Check(id == copy.ObjectId && copy.OwnerId == resolved.Block, "The viewport copy did not join the explicit Paper layout.", "owner",
            new { owner = Validation.NormalizeHandle(copy.OwnerId.Handle.ToString()) }, ref scope);
        var actual = Read(copy, layout, resolved, tr, db, job.CheckCancellation);
        // Reads the appended copy back through the same reader as the source, so the rehearsed
        // expectation is compared field by field.
        ViewportLifecycleValidation.RequireCopy(prepared.Expected, actual, true);
        Check(Digest(resolved.Appearance) == Digest(Appearance(copy)), "The viewport copy changed display settings.", "appearance", null, ref scope);
        // The copy must carry the source's native viewport data, and the source is then re-read to
        // confirm appending did not change its own data.
        ViewportMviewData.RequireSame(resolved.NativeData, CadViewportWriter.ReadNativeData(copy, job.CheckCancellation), job.CheckCancellation);
        ViewportMviewData.RequireSame(resolved.NativeData, CadViewportWriter.ReadNativeData(source, job.CheckCancellation), job.CheckCancellation);
        var created = Ref(resolved.Context, id);
        return new Applied(
            new StructureChange(index, resolved.Edit.Operation, created, "viewport", resolved.Name, true),
            new ViewportLifecycleChange(index, resolved.Edit.Operation, layoutRef, resolved.Context, created, false));
    }

    /// <summary>
    /// Clears the lock just long enough to move the center, keeps the existing z and restores the
    /// lock that was read first.
    /// </summary>
    private static void SetCenter(Viewport viewport, double[] center, Action cancel)
    {
        // The original lock state is captured before unlocking so it can be restored after the
        // move.
        bool locked = viewport.Locked;
        cancel();
        viewport.Locked = false;
        cancel();
        viewport.CenterPoint = new Point3d(center[0], center[1], viewport.CenterPoint.Z);
        cancel();
        viewport.Locked = locked;
    }

    /// <summary>
    /// Runs after commit in a fresh transaction and proves each touched sheet holds exactly the
    /// expected entities, with unchanged retained ones and faithful copies.
    /// </summary>
    internal static void VerifyCommitted(
        IReadOnlyDictionary<int, Resolved> resolved,
        IReadOnlyDictionary<int, Prepared> prepared,
        IReadOnlyList<StructureChange> changes,
        Database db, Action cancel)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        // Edits are grouped by layout, and the first edit's snapshot serves as that sheet's
        // baseline, which holds when later edits were resolved with it as baseline.
        foreach (var byLayout in resolved.GroupBy(item => item.Value.Layout))
        {
            var baseline = byLayout.First().Value;
            Active(db, baseline.Layout, baseline.Block, baseline.Overview, tr, cancel);
            Layout layout = (Layout)tr.GetObject(
                baseline.Layout, OpenMode.ForRead);
            BlockTableRecord block = (BlockTableRecord)tr.GetObject(
                baseline.Block, OpenMode.ForRead);
            Need(layout.BlockTableRecordId == baseline.Block &&
                block.LayoutId == baseline.Layout && block.OwnerId == db.BlockTableId,
                "Committed Paper layout ownership changed.", "VIEWPORT_VERIFICATION_FAILED");
            LayoutCreateValidation.RequireSame(baseline.LayoutBefore,
                LayoutMetadataReader.ReadLayout(layout, tr, db,
                    id => Ref(baseline.Context, id), cancel, cancel));
            Same(baseline.NamedViews, NamedViews(db, tr, baseline.Layout, cancel),
                "Viewport lifecycle changed named-view associations.");
            var deleted = byLayout
                .Where(item => item.Value.Edit is DeleteViewportEdit)
                .Select(item => item.Value.Source)
                .ToHashSet();
            // Each copy's new object is found through the StructureChange whose operation_index
            // matches the edit's key; Single throws if there is no such change or more than one.
            var copies = byLayout
                .Where(item => item.Value.Edit is CopyViewportEdit)
                .ToDictionary(item => item.Key,
                    item => CadStructureWriter.Find(db, changes
                        .Single(change => change.operation_index == item.Key).@ref.handle));
            // Copies must have distinct ids and none may reuse an id from the pre-edit inventory.
            Need(copies.Values.Distinct().Count() == copies.Count &&
                 !baseline.Entities.Any(item => copies.Values.Contains(item.Id)),
                 "Committed copy provenance reused an old or another newly created identity.",
                 "VIEWPORT_VERIFICATION_FAILED");
            // Expected ids are the old inventory minus deleted sources plus new copies; any extra
            // or missing live entity breaks the set equality below.
            var expectedIds = baseline.Entities.Where(item => !deleted.Contains(item.Id))
                .Select(item => item.Id).Concat(copies.Values).ToHashSet();
            var present = new HashSet<ObjectId>();
            var activeNumbers = new HashSet<int>();
            foreach (ObjectId id in block)
            {
                cancel();
                if (Gone(id)) continue;
                present.Add(id);
                // Only viewports that are on are checked; each needs a positive number not held by
                // another viewport that is on.
                if (tr.GetObject(id, OpenMode.ForRead) is Viewport viewport && viewport.On)
                {
                    Need(viewport.Number > 0 && activeNumbers.Add(viewport.Number),
                        "Native active viewport numbers are invalid/repeated.",
                        "VIEWPORT_VERIFICATION_FAILED");
                }
            }
            // SetEquals catches both entities that appeared unexpectedly and retained ones that
            // vanished.
            Need(expectedIds.SetEquals(present),
                "Viewport lifecycle changed unexpected Paper entity identities.",
                "VIEWPORT_VERIFICATION_FAILED");
            foreach (ExistingEntity item in baseline.Entities)
            {
                cancel();
                // A deleted source only has to be gone; its digests are not checked.
                if (deleted.Contains(item.Id))
                {
                    Need(Gone(item.Id),
                        "Requested viewport remains after committed deletion.",
                        "VIEWPORT_VERIFICATION_FAILED");
                    continue;
                }
                Entity? entity = tr.GetObject(item.Id, OpenMode.ForRead) as Entity;
                Need(entity != null && entity.OwnerId == baseline.Block,
                    "Retained sheet entity ownership changed.",
                    "VIEWPORT_VERIFICATION_FAILED");
                Need(item.AppearanceDigest == Digest(Appearance(entity!)),
                    "Viewport lifecycle changed retained sheet display settings/type/layer.",
                    "VIEWPORT_VERIFICATION_FAILED");
                // Non-viewport entities are verified by appearance alone.
                if (item.ViewDigest is null) continue;
                var value = Read((Viewport)entity!, layout, baseline, tr, db, cancel);
                // The overview flag must match the current number, so a retained viewport cannot
                // gain or lose number 1.
                Need(item.Overview == (value.number == 1),
                    "Reserved overview viewport identity changed.",
                    "VIEWPORT_VERIFICATION_FAILED");
                Need(item.ViewDigest == ViewDigest(value),
                    "Viewport lifecycle changed a retained native view/camera/frozen set.",
                    "VIEWPORT_VERIFICATION_FAILED");
            }
            // Deletes are skipped; each copy is rechecked against its Preview expectation, the
            // source's appearance and native data.
            foreach (var item in byLayout)
            {
                cancel();
                if (item.Value.Edit is DeleteViewportEdit) continue;
                var copy = (Viewport)tr.GetObject(copies[item.Key], OpenMode.ForRead);
                Need(copy.GetType() == typeof(Viewport) && copy.OwnerId == baseline.Block,
                    "Committed viewport copy type/owner differs from provenance.",
                    "VIEWPORT_VERIFICATION_FAILED");
                // Plain is called for its guards only, rejecting a committed copy that gained
                // extension content or reactors.
                Plain(copy, tr, cancel);
                ViewportLifecycleValidation.RequireCopy(
                    prepared[item.Key].Expected,
                    Read(copy, layout, baseline, tr, db, cancel),
                    true);
                Same(item.Value.Appearance, Appearance(copy),
                    "Committed viewport copy changed display settings.");
                ViewportMviewData.RequireSame(item.Value.NativeData,
                    CadViewportWriter.ReadNativeData(copy, cancel), cancel);
                // The source is checked again after commit to confirm its native data still
                // matches.
                var source = (Viewport)tr.GetObject(
                    item.Value.Source, OpenMode.ForRead);
                Plain(source, tr, cancel);
                ViewportMviewData.RequireSame(item.Value.NativeData,
                    CadViewportWriter.ReadNativeData(source, cancel), cancel);
            }
        }
        cancel();
    }

    /// <summary>
    /// Holds the trace sink and index; passed by ref so the helpers share one instance without
    /// copying.
    /// </summary>
    private struct TraceScope
    {
        public Action<string>? trace;
        public int index;
    }

    internal sealed record Applied(StructureChange Change, ViewportLifecycleChange Result);

    /// <summary>
    /// Builds names such as viewport_lifecycle_2_append for operation index 2 and step append; with
    /// no sink, nothing happens.
    /// </summary>
    private static void Trace(string value, ref TraceScope scope)
    {
        scope.trace?.Invoke(string.Concat("viewport_lifecycle_",
            scope.index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "_", value));
    }

    /// <summary>
    /// On failure, traces verification_failed_ plus the stage name, then throws with the operation
    /// index, stage and optional observation as details.
    /// </summary>
    private static void Check(bool value, string message, string stage,
        object? observation, ref TraceScope scope)
    {
        if (value) return;
        Trace(string.Concat("verification_failed_", stage), ref scope);
        throw new DomainException(
            "VIEWPORT_COPY_MISMATCH",
            message,
            false,
            new
            {
                operation_index = scope.index,
                stage,
                observation
            });
    }
}

/*
 * Captures and re-checks the native drawing views that pick an edited solid as a source but are
 * not in that solid's own history view chain, along with their whole parent/child view trees, the
 * Sections they cut and every top-level solid they project. Capture inventories resident views in
 * one read transaction, groups the affected trees and serializes views, Sections and sources as
 * JSON evidence in a Snapshot. PrepareRefresh flags auto-updating views for regeneration at most
 * once per Snapshot. Verify recaptures and compares, letting only the edited body's geometry
 * differ. Collected observations become warning strings that Warnings and Reserve merge into a
 * Result.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using NanoCAD.Contracts;
using static System.Linq.Enumerable;

namespace NanoCADBridge;

internal static class ModelStandaloneViewFollowers353
{
    /// <summary>
    /// Warnings adds this text only when at least one standalone snapshot holds follower views;
    /// Reserve adds it together with every observation text.
    /// </summary>
    internal const string Warning = "NATIVE_SELECTED_SOURCE_VIEW_FOLLOWERS: Automatic resident views selecting an edited part were refreshed through native projection caches, including standalone multi-source groups. Native IDs, selected sources, layout owners, tree, placement and readable stored settings remain verified; opaque owned internals are not certified. Manually frozen or suppressed projections retain that state. Projection element order is not a persistent edge identity. Inspect the affected drawing through MCP before relying on displayed detail; recovery and Undo are not guaranteed.";
    /// <summary>
    /// Added by Group when a view's source list comes back null; such a view is skipped and never
    /// treated as selecting or not selecting the body.
    /// </summary>
    internal const string SelectorWarning = "VIEW_SOURCE_SELECTION_UNOBSERVED: Some resident native views did not expose their source selector. Complete selected-source follower coverage is not claimed for those views; no source membership, refresh or preservation is inferred from a null list.";
    /// <summary>
    /// Reserve adds all of these when views exist. They are identical to the texts added at
    /// runtime, so the ordinal Distinct in Warnings and Reserve merges them.
    /// </summary>
    private static readonly string[] ObservationWarnings =
    [
        SelectorWarning,
        "VIEW_AUTO_UPDATE_DISABLED_OR_SUPPRESSED: The stored manual/frozen projection state was retained; its pixels are not claimed updated.",
        "VIEW_PROJECTION_UNOBSERVED: Native projection reader is unavailable; selected sources and healthy view state remain observed.",
        "VIEW_PROJECTION_EMPTY: Native projection is empty; inspect the affected drawing, since a valid section can lie outside material.",
        "VIEW_PROJECTION_PARTIALLY_OBSERVED: Some native projected curve types have no detailed serializer; their actual types/count are observed without a fabricated edge identity."
    ];

    /// <summary>
    /// Throws DomainException with the given code when the check fails. The DoesNotReturnIf(false)
    /// attribute lets the compiler treat the condition as true afterwards, so null tests inside ok
    /// narrow nullability for later lines, such as layout after the check at 82.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string message, string code = "MODEL_VIEW_FOLLOWER_MISMATCH")
    {
        if (!ok) throw new DomainException(code, message);
    }
    /// <summary>
    /// Every stored, owned, geometry and metadata comparison in Verify goes through this JSON
    /// equivalence.
    /// </summary>
    private static bool Same(JsonElement a, JsonElement b) => ModelParameterSnapshot.Equivalent(a, b);
    /// <summary>
    /// Normalized handle strings let evidence from two captures compare equal when the underlying
    /// handle is the same.
    /// </summary>
    private static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    private static bool Gone(ObjectId id) => CadDrawingViewEditState.Gone(id);

    /// <summary>
    /// Stored holds the view's handles, layout, display properties and metadata; Owned holds the
    /// lifecycle-owned data. Verify compares both across captures.
    /// </summary>
    internal sealed record Entry(CadDrawingViewEditState.View View, JsonElement Stored, JsonElement Owned);
    /// <summary>
    /// One projected top-level solid: its Multicad id, its Teigha ObjectId, owner/display evidence,
    /// geometry read by ModelFeatureOracle, and readable style/reference metadata.
    /// </summary>
    internal sealed record Source(McObjectId Id, ObjectId Entity, JsonElement Stored, JsonElement Geometry,
        JsonElement ReadableMetadata);

    /// <summary>
    /// State passed from Capture to PrepareRefresh and Verify. Views and Sources are sorted by
    /// ordinal id string, so two captures of an unchanged drawing line up.
    /// </summary>
    internal sealed class Snapshot(HostMgd.ApplicationServices.Document document, McObjectId drawing,
        McObjectId body, Entry[] views, Source[] sources,
        Dictionary<McObjectId, JsonElement> sections)
    {
        internal HostMgd.ApplicationServices.Document Document { get; } = document;
        internal McObjectId Drawing { get; } = drawing;
        internal McObjectId Body { get; } = body;
        internal Entry[] Views { get; } = views;
        internal Source[] Sources { get; } = sources;
        internal Dictionary<McObjectId, JsonElement> Sections { get; } = sections;
        /// <summary>
        /// Holds only the edited body at first, so Verify lets that one source alone change its
        /// geometry and readable metadata.
        /// </summary>
        internal HashSet<McObjectId> MutableSources { get; } = [body];
        /// <summary>
        /// Set by PrepareRefresh so the refresh runs at most once. Verify observes projection
        /// geometry only when this is set.
        /// </summary>
        internal bool Refreshed { get; set; }
        /// <summary>
        /// Ordinal set of warning texts. It removes duplicates when several views report the same
        /// condition.
        /// </summary>
        internal HashSet<string> Observations { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Requires the host's active document to be a named drawing whose full path matches the
    /// Multicad active document's path, ignoring case. When expected is given, the Multicad drawing
    /// id must also match, so a drawing reopened or switched between Capture and Verify is
    /// rejected.
    /// </summary>
    private static HostMgd.ApplicationServices.Document Context(Mc3dSolid body, McObjectId? expected = null)
    {
        var doc = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        var drawing = McDocument.ActiveDocument;
        Need(doc != null && doc.IsNamedDrawing && drawing is not null
            && string.Equals(Path.GetFullPath(doc.Name), Path.GetFullPath(drawing.Path),
                             StringComparison.OrdinalIgnoreCase),
            "Selected-source documentation needs the same active named host drawing.",
            "DOCUMENT_CONTEXT_MISMATCH");
        Need(!expected.HasValue || drawing.ID == expected.Value,
            "Native drawing lifetime/context changed.", "DOCUMENT_CONTEXT_MISMATCH");
        // The body must still belong to a document and have a non-null id before anything is read
        // from it.
        Need(body.DbEntity.Document is not null && !body.ID.IsNull,
            "Native part owner identity is unavailable.", "OBJECT_IDENTITY_MISMATCH");
        return doc;
    }

    /// <summary>
    /// Maps every resident DrawingView to its representation by walking each layout in the layout
    /// dictionary and each entity in that layout's block record. Ownership inconsistencies throw
    /// instead of being skipped, so the map is either complete or absent.
    /// </summary>
    private static Dictionary<McObjectId, CadDrawingViewEditState.View> Inventory(
        HostMgd.ApplicationServices.Document document, McDocument drawing, Transaction tx, Action cancel)
    {
        var db = document.Database;
        var root = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        var views = new Dictionary<McObjectId, CadDrawingViewEditState.View>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (DBDictionaryEntry entry in root)
        {
            // Cancellation is polled once per layout and once per entity, so a long walk over a
            // large drawing can be stopped.
            cancel();
            var layout = tx.GetObject(entry.Value, OpenMode.ForRead) as Layout;
            // The layout must be owned by the layout dictionary and stored under its own name; the
            // space checks below then tie the layout and its block record to each other.
            Need(layout != null && layout.OwnerId == root.ObjectId && layout.LayoutName == entry.Key,
                "Layout dictionary identity/owner changed.");
            var space = tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
            Need(space != null && space.IsLayout && space.LayoutId == layout.ObjectId
                && space.OwnerId == db.BlockTableId, "Layout space has inconsistent ownership.");
            foreach (ObjectId id in space)
            {
                cancel();
                if (Gone(id)) continue;
                // An entity is kept if either its class name or its opened runtime type names the
                // ImpCurve representation. The object is opened only when the class name alone
                // does not match.
                if (id.ObjectClass.Name != "AcDbImpCurve"
                    && tx.GetObject(id, OpenMode.ForRead).GetType().FullName != "Teigha.DatabaseServices.ImpCurve") continue;
                // The Teigha handle is mapped to a Multicad id in the same drawing. Entities that
                // do not resolve to a DrawingView are skipped.
                var native = McObjectId.FromHandle(id.Handle.Value, drawing.ID);
                var view = native.IsNull ? null : native.GetObjectOfType<DrawingView>();
                if (view is null) continue;
                var resident = tx.GetObject(id, OpenMode.ForRead) as Entity;
                // The representation must be exactly an ImpCurve owned by this layout space, and
                // the native id must map back to the same view.
                Need(resident != null && resident.GetType().FullName == "Teigha.DatabaseServices.ImpCurve"
                    && resident.OwnerId == space.ObjectId && view.ID == native,
                    "DrawingView must have one exact resident layout representation.");
                // TryAdd fails when two resident entities map to one native view, which turns an
                // ambiguous representation into an error.
                Need(views.TryAdd(native, new(native, id, layout.ObjectId, space.ObjectId, view,
                    default)),
                    "Native DrawingView has ambiguous physical representations.");
                budget.Add(new { view = native.ToString(), entityHandle = Handle(id), layoutHandle = Handle(layout.ObjectId) });
            }
        }
        return views;
    }

    /// <summary>
    /// Finds the view trees that select the body. For each view outside historyViews whose sources
    /// include the body, it climbs ParentViewID to the root, then collects the roots' descendants
    /// breadth-first. Example: a detail view D under base B, with B also parenting projected view
    /// P, where D selects the body, gives root B and group {B, D, P}.
    /// </summary>
    private static HashSet<McObjectId> Group(Dictionary<McObjectId, CadDrawingViewEditState.View> all, McObjectId body,
        HashSet<McObjectId> historyViews, HashSet<string> observations, Action cancel)
    {
        HashSet<McObjectId> selected = [];
        foreach (var view in all.Values)
        {
            cancel();
            // History views are excluded from this scan. The check at 149 still rejects the group
            // if expansion from a root reaches one of them.
            if (historyViews.Contains(view.Id)) continue;
            var sources = view.Native.GetTop3dEntitiesInView();
            if (sources is null)
            {
                observations.Add(SelectorWarning);
                continue;
            }
            if (!sources.Contains(body)) continue;
            var cursor = view;
            HashSet<McObjectId> path = [];
            // path.Add fails when a view repeats, so a parent cycle throws instead of looping
            // forever. A parent missing from the inventory throws too.
            while (!cursor.Native.ParentViewID.IsNull)
            {
                cancel();
                Need(path.Add(cursor.Id) && all.ContainsKey(cursor.Native.ParentViewID),
                    "Selected view parent chain is incomplete or cyclic.");
                cursor = all[cursor.Native.ParentViewID];
            }
            // Several selecting views in one tree collapse to the same root, so the tree is
            // expanded once.
            selected.Add(cursor.Id);
        }
        HashSet<McObjectId> group = [];
        Queue<McObjectId> pending = new(selected);
        while (pending.Count > 0)
        {
            cancel();
            var id = pending.Dequeue();
            // group.Add fails when a view is reached twice, through two parents or a cycle.
            Need(group.Add(id) && all.ContainsKey(id), "Selected view child tree is ambiguous or cyclic.");
            var children = all[id].Native.ChildViews;
            // ChildViews must be present and free of duplicates before it is compared with the
            // reverse links.
            Need(children is not null && children.Distinct().Count() == children.Count,
                "Selected view child inventory is unavailable/duplicated.");
            // The listed children must equal exactly the resident views whose ParentViewID is this
            // id, so downward and upward links agree.
            Need(children!.ToHashSet().SetEquals(all.Values.Where(v => v.Native.ParentViewID == id)
                .Select(v => v.Id)), "Selected view child/parent backlinks disagree.");
            foreach (var child in children) { Need(all.ContainsKey(child), "Selected child is not resident in this drawing."); pending.Enqueue(child); }
        }
        Need(!group.Overlaps(historyViews), "A standalone selected-source group overlaps the body's terminal view chain.",
            "MODEL_VIEW_FOLLOWER_MISMATCH");
        return group;
    }

    /// <summary>
    /// Runs everything inside one read transaction: inventory, grouping, per-view evidence in
    /// ordinal id order, Section evidence once per Section, then model-space source evidence. Any
    /// identity, ownership or health mismatch throws, so a returned Snapshot describes the whole
    /// group.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body, McObjectId[] historyViews, Action? cancellation = null)
    {
        // A missing cancellation callback is replaced by a no-op, so later code can call cancel()
        // without null checks.
        var cancel = cancellation ?? (static () => { });
        var document = Context(body);
        var drawing = McDocument.ActiveDocument!;
        using var tx = document.Database.TransactionManager.StartTransaction();
        var all = Inventory(document, drawing, tx, cancel);
        HashSet<string> observations = new(StringComparer.Ordinal);
        var group = Group(all, body.ID, historyViews.ToHashSet(), observations, cancel);
        List<Entry> entries = [];
        HashSet<McObjectId> sourceIds = [];
        Dictionary<McObjectId, JsonElement> sectionEvidence = [];
        var inventory = new ModelInventoryBudget(cancel);
        // Ordinal id ordering keeps entries and budget entries in a fixed sequence across
        // captures.
        foreach (var id in group.OrderBy(static id => id.ToString(), StringComparer.Ordinal))
        {
            cancel();
            var view = all[id];
            var native = view.Native;
            Need(native.Status.ToString() == "Ok", "Selected follower native state is unhealthy.", "MODEL_NOT_READY");
            CadDrawingViewEditState.Placement(view);
            var sources = native.GetTop3dEntitiesInView();
            // Each follower must name at least one source. All of them are collected so the
            // model-space scan below can require each one.
            Need(CadDrawingViewEditState.Ids(sources, "Selected follower sources").Length > 0,
                "Selected follower has no native source.");
            foreach (var source in sources) sourceIds.Add(source);
            // A hosted view's host solid must be one of its sources and must list this view in its
            // history. An unhosted view must have no predecessor link.
            if (!native.HostSolidID.IsNull)
            {
                var host = native.HostSolidID.GetObjectOfType<Mc3dSolid>();
                Need(host is not null && sources.Contains(host.ID) && ModelInventoryBudget.History(host, cancel).Contains(native.ID),
                    "A claimed follower host is not an actual selected source/history owner.");
            }
            else Need(native.OrderObjBefore.IsNull,
                "An unhosted follower has an unclassified predecessor link.");
            // The root is recomputed by climbing parents. The view's stored RootViewID must equal
            // it, or, for the root itself, RootViewID may be null.
            var top = view; HashSet<McObjectId> seen = [];
            while (!top.Native.ParentViewID.IsNull) { Need(seen.Add(top.Id), "Selected view root chain contains a cycle."); top = all[top.Native.ParentViewID]; }
            Need(native.RootViewID == top.Id || native.ID == top.Id && native.RootViewID.IsNull,
                "Selected view root differs from the observed tree.");
            // A view with a Section must be backed by a healthy Section with live sectioning off
            // that lists the view back. A view without one must not claim to be section-based, a
            // slice, or dependent on a slice.
            if (!native.SectionID.IsNull)
            {
                var section = native.SectionID.GetObjectOfType<Multicad.Mc3D.Section>();
                Need(section is not null && section.ID == native.SectionID && section.Status.ToString() == "Ok"
                    && !section.LiveSectionEnabled && section.GetViews().Contains(native.ID),
                    "Selected section follower lacks its healthy actual Section/backlink.");
                // Evidence is built once per Section even when several followers share it.
                if (!sectionEvidence.ContainsKey(section.ID))
                {
                    // The Section's handle must resolve in the host database to a live id that
                    // maps back to the same Multicad Section.
                    Need(document.Database.TryGetObjectId(new Handle(section.ID.Handle), out var sectionId)
                        && !sectionId.IsNull && !Gone(sectionId)
                        && McObjectId.FromHandle(sectionId.Handle.Value, drawing.ID) == section.ID,
                        "Follower Section lacks an exact resident representation.", "OBJECT_IDENTITY_MISMATCH");
                    var actual = tx.GetObject(sectionId, OpenMode.ForRead) as Teigha.DatabaseServices.Section;
                    // The exact type is compared, so a subclass of Section is rejected.
                    Need(actual != null && actual.GetType() == typeof(Teigha.DatabaseServices.Section),
                        "Follower Section representation is not an ordinary native Section.");
                    var owner = tx.GetObject(actual.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                    // The Section must be a member of a layout block record owned by the block
                    // table.
                    Need(owner != null && owner.IsLayout && owner.OwnerId == document.Database.BlockTableId
                        && owner.Cast<ObjectId>().Contains(sectionId),
                        "Follower Section is not a retained local layout member.");
                    var boundary = actual.Boundary;
                    var sectionStored = SectionViewState.Read(section, cancel);
                    var vertices = sectionStored.GetProperty("vertices");
                    // Counts must match first. Then each vertex must agree per coordinate within
                    // 1e-08: a native point (10, 0, 0) against stored [10.000000005, 0, 0] passes,
                    // and a difference of 0.001 throws.
                    Need(boundary is not null && boundary.Count == vertices.GetArrayLength(),
                        "Section representation and actual native cut vertices disagree.");
                    for (var i = 0; i < boundary.Count; i++)
                    {
                        cancel();
                        var actualPoint = boundary[i];
                        var actualCoordinates = new[] { actualPoint.X, actualPoint.Y, actualPoint.Z };
                        Need(actualCoordinates.All(double.IsFinite)
                            && actualCoordinates.Zip(vertices[i].EnumerateArray()).All(pair =>
                                Math.Abs(pair.First - pair.Second.GetDouble()) <= 1e-08),
                            "Section representation and native WCS cut points disagree.");
                    }
                    var sectionMetadata = NativeOwnedMetadata.Capture(actual, tx, cancel);
                    // XData, the reactor id collection and the color below are disposed when this
                    // block ends, after the evidence has been serialized.
                    using var extension = actual.XData;
                    using var ids = actual.GetPersistentReactorIds();
                    List<object> reactors = [];
                    // Every persistent reactor must be live and in the same database. Each one is
                    // recorded by handle, owner handle and runtime type.
                    foreach (ObjectId reactorId in ids)
                    {
                        cancel();
                        Need(!reactorId.IsNull && !Gone(reactorId),
                            "Follower Section has an unavailable persistent reference.");
                        var reactor = tx.GetObject(reactorId, OpenMode.ForRead);
                        Need(reactor.Database == actual.Database,
                            "Follower Section persistent reference belongs to another drawing.");
                        reactors.Add(new { handle = Handle(reactorId),
                            ownerHandle = reactor.OwnerId.IsNull ? null : Handle(reactor.OwnerId),
                            type = reactor.GetType().FullName });
                    }
                    using var color = actual.IndicatorFillColor;
                    // Reactors are sorted by handle so their order does not affect the JSON
                    // comparison in Verify.
                    sectionEvidence.Add(section.ID, Wire.Element(new {
                        section = sectionStored, entityHandle = Handle(sectionId),
                        ownerHandle = Handle(actual.OwnerId), drawingId = section.DbEntity.Document!.ID.ToString(),
                        layerHandle = Handle(actual.LayerId), linetypeHandle = Handle(actual.LinetypeId),
                        stored = EntityAdapter.StoredProperties(actual), type = actual.Name,
                        state = actual.State.ToString(), autoUpdate = actual.IsLiveSectionEnabled,
                        indicatorFillColor = new { method = color.ColorMethod.ToString(),
                            index = color.ColorIndex, red = color.Red, green = color.Green,
                            blue = color.Blue, hasName = color.HasColorName, name = color.ColorName,
                            book = color.BookName },
                        transparency = actual.IndicatorTransparency,
                        native = sectionMetadata, xdata = extension == null ? null : NativeOwnedMetadata.Buffer(extension, cancel, inventory.Add, "buffer"),
                        reactors = reactors.OrderBy(static x => Wire.Element(x)
                            .GetProperty("handle").GetString(), StringComparer.Ordinal).ToArray(),
                        relationshipBundle = CadSectionCutState351.Settings(actual, tx, cancel) }));
                }
            }
            else Need(!native.IsBasedOnSection && !native.IsSlice && !native.DependsOnSlice,
                "Section-derived follower has no addressable native Section.");
            var entity = (Entity)tx.GetObject(view.Entity, OpenMode.ForRead);
            var layout = (Layout)tx.GetObject(view.Layout, OpenMode.ForRead);
            var metadata = CadDrawingViewEditState.Metadata(native);
            // Stored evidence joins entity, space and layout handles, layout name and model flag,
            // drawing id, layer and linetype, entity stored properties and the native metadata.
            // Any change to these fails Verify.
            var stored = Wire.Element(new
            {
                entityHandle = Handle(view.Entity), spaceHandle = Handle(view.Space), layoutHandle = Handle(view.Layout),
                layoutName = layout.LayoutName, isModelSpaceLayout = layout.ModelType,
                drawingId = native.DbEntity.Document!.ID.ToString(), layerHandle = Handle(entity.LayerId),
                linetypeHandle = Handle(entity.LinetypeId), stored = EntityAdapter.StoredProperties(entity),
                owned = metadata
            });
            // The with-expression gives the entry a copy of the view that carries the metadata,
            // which Owned then reads.
            var viewWithMetadata = view with { Metadata = metadata };
            var owned = CadDrawingViewLifecycleState345.Owned(viewWithMetadata, tx, cancel);
            entries.Add(new(viewWithMetadata, stored, owned));
            inventory.Add(new { stored, owned });
        }
        // Sources are found by scanning model space, so a source that lives elsewhere is never
        // matched.
        List<Source> selectedSources = [];
        var blockTable = (BlockTable)tx.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)tx.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId entityId in model)
        {
            cancel();
            if (Gone(entityId)) continue;
            var native = McObjectId.FromHandle(entityId.Handle.Value, drawing.ID);
            // Only entities whose native id some follower selected are examined.
            if (!sourceIds.Contains(native)) continue;
            var raw = tx.GetObject(entityId, OpenMode.ForRead);
            var source = raw as Solid3d;
            var document3d = native.GetObjectOfType<Mc3dSolid>();
            // Each source must be exactly a Solid3d owned by model space that also resolves as a
            // Multicad solid with the same id.
            Need(source != null && raw.GetType() == typeof(Solid3d)
                && raw.OwnerId == model.ObjectId && document3d is not null && document3d.ID == native,
                "Every selected follower source must retain one current top-level native solid representation.",
                "DRAWING_VIEW_SOURCE_UNAVAILABLE");
            // A second model-space entity mapping to an already recorded id is rejected.
            Need(selectedSources.All(s => s.Id != native), "Follower source has duplicate physical representations.");
            var stored = Wire.Element(new
            {
                id = native.ToString(), drawingId = document3d.DbEntity.Document!.ID.ToString(),
                ownerHandle = Handle(source.OwnerId), layerHandle = Handle(source.LayerId),
                linetypeHandle = Handle(source.LinetypeId), stored = EntityAdapter.StoredProperties(source)
            });
            // ModelFeatureOracle geometry and the readable metadata are the parts Verify lets
            // change only for the edited body.
            var geometry = Wire.Element(ModelFeatureOracle.Read(source));
            var readable = CadNativeStyleIdentityMetadata352.Metadata(source, document.Database, tx, cancel);
            selectedSources.Add(new(native, entityId, stored, geometry, readable));
            inventory.Add(new { stored, geometry, readable });
        }
        // Each recorded source is unique and drawn from sourceIds, so equal counts mean every
        // selected id was found exactly once in model space.
        Need(selectedSources.Count == sourceIds.Count,
            "Selected follower source IDs are foreign, missing or ambiguous.", "DRAWING_VIEW_SOURCE_UNAVAILABLE");
        // Section evidence is added to the budget after views and sources.
        foreach (var evidence in sectionEvidence.Values) inventory.Add(evidence);
        var result = new Snapshot(document, drawing.ID, body.ID, entries.ToArray(),
            selectedSources.OrderBy(static s => s.Id.ToString(), StringComparer.Ordinal).ToArray(),
            sectionEvidence);
        result.Observations.UnionWith(observations);
        return result;
    }

    /// <summary>
    /// True when id is a captured follower view or follower Section; false for a null snapshot.
    /// </summary>
    internal static bool OwnsDependent(Snapshot? snapshot, McObjectId id)
        => snapshot is not null && (snapshot.Views.Any(item => item.View.Id == id)
            || snapshot.Sections.ContainsKey(id));

    /// <summary>
    /// Marks each follower that still auto-updates and is not suppressed as geometry-changed, then
    /// runs one global update if any were marked. Manual or suppressed views only add an
    /// observation. Refreshed is set even when nothing was marked, which later lets Verify observe
    /// geometry.
    /// </summary>
    internal static void PrepareRefresh(Mc3dSolid body, Snapshot before, Action? cancellation = null)
    {
        var cancel = cancellation ?? (static () => { });
        Need(Context(body, before.Drawing) == before.Document
            && body.ID == before.Body, "Follower host/body context changed.");
        // A second call on the same Snapshot only repeats the context check.
        if (before.Refreshed) return;
        var changed = false;
        foreach (var item in before.Views)
        {
            cancel();
            var native = item.View.Id.GetObjectOfType<DrawingView>();
            Need(native is not null, "Follower disappeared before native refresh.");
            if (!native.EnableAutoUpdate || native.IsSuppressed)
                before.Observations.Add("VIEW_AUTO_UPDATE_DISABLED_OR_SUPPRESSED: The stored manual/frozen projection state was retained; its pixels are not claimed updated.");
            else { native.GeomChanged = true; changed = true; }
        }
        // Cancellation is checked just before the single global update, after all flags are set.
        if (changed) { cancel(); McObjectManager.UpdateAll(); }
        before.Refreshed = true;
    }

    /// <summary>
    /// Checks the context, optionally refreshes, then recaptures with the same historyViews and
    /// compares: same view membership and per-view identity and evidence, identical Section
    /// evidence, same source ids, and for unedited sources also the same representation, geometry
    /// and metadata.
    /// </summary>
    internal static void Verify(Mc3dSolid body, Snapshot before, McObjectId[] historyViews,
        Action? cancellation = null, bool refresh = false)
    {
        var cancel = cancellation ?? (static () => { });
        Need(Context(body, before.Drawing) == before.Document && body.ID == before.Body,
            "Follower host/body context changed.");
        if (refresh)
            PrepareRefresh(body, before, cancel);
        var after = Capture(body, historyViews, cancel);
        // Observations from the recapture are merged into the original Snapshot, which is the one
        // the warning builders later read.
        before.Observations.UnionWith(after.Observations);
        Need(before.Views.Select(v => v.View.Id).ToHashSet().SetEquals(after.Views.Select(v => v.View.Id)),
            "Selected-source follower group membership changed.");
        foreach (var entry in before.Views)
        {
            cancel();
            // Capture keys views by unique id and membership was just checked equal, so exactly
            // one candidate matches.
            var candidate = after.Views.Single(v => v.View.Id == entry.View.Id);
            Need(candidate.View.Entity == entry.View.Entity && candidate.View.Layout == entry.View.Layout
                && candidate.View.Space == entry.View.Space && Same(entry.Stored, candidate.Stored)
                && Same(entry.Owned, candidate.Owned),
                "Follower identity, owner, source/tree/history, placement/settings or owned data changed.");
            // Projection geometry is read only after a refresh, and only for views that still
            // auto-update and are not suppressed.
            if (before.Refreshed && candidate.View.Native.EnableAutoUpdate && !candidate.View.Native.IsSuppressed)
                ObserveGeometry(candidate.View.Native, before, cancel);
        }
        // Section evidence must be identical, so even Sections cutting the edited body must keep
        // their stored geometry and links.
        Need(before.Sections.Count == after.Sections.Count
            && before.Sections.All(s => after.Sections.TryGetValue(s.Key, out var candidate)
                && Same(s.Value, candidate)),
            "Follower Section identity, geometry, basis, support or observed processing/backlinks changed.");
        Need(before.Sources.Select(s => s.Id).ToHashSet().SetEquals(after.Sources.Select(s => s.Id)),
            "Follower selected Model source identities changed.");
        foreach (var source in before.Sources)
        {
            cancel();
            var candidate = after.Sources.Single(s => s.Id == source.Id);
            Need(Same(source.Stored, candidate.Stored),
                "A selected source native owner/display identity changed.");
            // The edited body must keep its stored owner/display evidence but may change geometry
            // and metadata. Every other source must match in all respects.
            if (!before.MutableSources.Contains(source.Id))
                Need(source.Entity == candidate.Entity && Same(source.Geometry, candidate.Geometry)
                    && Same(source.ReadableMetadata, candidate.ReadableMetadata),
                    "An unedited selected source representation, native geometry or readable owned/reference metadata changed.");
        }
    }

    /// <summary>
    /// Reads the regenerated projection. An unavailable reader or an empty result only adds an
    /// observation. Line and arc elements are serialized in detail; other types add a
    /// partial-observation note but are still counted. Every disposable element is disposed in the
    /// finally block.
    /// </summary>
    private static void ObserveGeometry(DrawingView view, Snapshot result, Action cancel)
    {
        cancel();
        List<EntityGeometry>? geometry;
        // NotSupportedException, or a native exception with a not-implemented status, means the
        // reader is unavailable; other exceptions propagate.
        try { geometry = view.GetViewGeometry(true, 0); }
        catch (NotSupportedException) { cancel(); result.Observations.Add("VIEW_PROJECTION_UNOBSERVED: Native projection reader is unavailable; selected sources and healthy view state remain observed."); return; }
        catch (Teigha.Runtime.Exception e) when (e.ErrorStatus.ToString() is "NotImplemented" or "NotImplementedYet")
        { cancel(); result.Observations.Add("VIEW_PROJECTION_UNOBSERVED: Native projection reader is unavailable; selected sources and healthy view state remain observed."); return; }
        try
        {
            if (geometry is null || geometry.Count == 0)
            {
                result.Observations.Add("VIEW_PROJECTION_EMPTY: Native projection is empty; inspect the affected drawing, since a valid section can lie outside material.");
                return;
            }
            var budget = new ModelInventoryBudget(cancel);
            foreach (var item in geometry)
            {
                cancel();
                // A null element throws INVALID_GEOMETRY instead of being skipped.
                Need(item != null, "Native projection contains a null geometry element.", "INVALID_GEOMETRY");
                object? detail = null;
                if (item.GeometryType == EntityType.etLineSeg3d)
                {
                    using var value = item.LineSeg;
                    detail = SketchGeometryReader.Line(value);
                }
                else if (item.GeometryType == EntityType.etCircArc3d)
                {
                    using var value = item.CircArc;
                    detail = SketchGeometryReader.Arc(value);
                }
                if (detail is null) result.Observations.Add("VIEW_PROJECTION_PARTIALLY_OBSERVED: Some native projected curve types have no detailed serializer; their actual types/count are observed without a fabricated edge identity.");
                // Every element, detailed or not, is added to the budget with its type name.
                budget.Add(new { type = item!.GeometryType.ToString(), detail });
            }
        }
        finally
        {
            // Distinct by reference means an element object that appears more than once in the
            // list is disposed only once.
            if (geometry is not null)
                foreach (var item in geometry.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>())
                    item.Dispose();
        }
    }

    /// <summary>
    /// Only for a successful result with some standalone content, appends the main Warning when any
    /// snapshot has views, then all observations, with ordinal duplicates removed. The serialized
    /// result must fit within 245760 bytes or RESPONSE_LIMIT_EXCEEDED is thrown.
    /// </summary>
    internal static Result Warnings(Result result, IEnumerable<ModelViewFollowers.Snapshot> snapshots)
    {
        var standalone = snapshots.Select(value => value.Standalone)
            .Where(value => value is not null && (value.Views.Length > 0 || value.Observations.Count > 0)).ToArray();
        if (standalone.Length == 0 || !result.success) return result;
        var items = result.warnings.Concat(
            standalone.Any(value => value.Views.Length > 0) ? new[] { Warning } : Array.Empty<string>()).Concat(
                standalone.SelectMany(value => value.Observations))
            .Distinct(StringComparer.Ordinal).ToArray();
        var actual = result with { warnings = items };
        Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(actual, Wire.Json).Length
            <= 245760,
            "The complete native model/follower receipt exceeds actual transport bytes.", "RESPONSE_LIMIT_EXCEEDED");
        return actual;
    }

    /// <summary>
    /// Appends warning texts before the outcome is known, whatever the result's success. With views
    /// present it adds Warning and every observation text. Without views, Group is the only step
    /// that can add an observation, so only SelectorWarning is added.
    /// </summary>
    internal static Result Reserve(Result result, IEnumerable<ModelViewFollowers.Snapshot> snapshots)
    {
        var standalone = snapshots.Select(value => value.Standalone)
            .Where(value => value is not null && (value.Views.Length > 0 || value.Observations.Count > 0)).ToArray();
        if (standalone.Length == 0) return result;
        var warning = standalone.Any(value => value.Views.Length > 0)
            ? new[] { Warning }.Concat(ObservationWarnings)
            : new[] { SelectorWarning };
        return result with { warnings = result.warnings.Concat(warning).Distinct(StringComparer.Ordinal).ToArray() };
    }
}

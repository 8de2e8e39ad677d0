/*
 * Captures a read-only, validated picture of the active drawing inside a host transaction and
 * checks requested drawing-view operations against it. Capture walks every layout and its
 * top-level entities and turns them into JSON. Along the way it picks out MultiCAD drawing views,
 * sections and exact Solid3d bodies with their part history, and returns them as a Snapshot.
 * Resolve, Tree, Plain and Placement then check a requested view against that snapshot. Expected
 * predicts the view metadata after a property edit or deletions. Every failed check goes through
 * Need, which throws a DomainException with an error code; the cancel callback runs between steps
 * so long scans can be stopped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using HostMgd.ApplicationServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Section = Multicad.Mc3D.Section;
using Entities = System.Collections.Generic.List<System.Text.Json.JsonElement>;
using Layouts = System.Collections.Generic.List<System.Text.Json.JsonElement>;
using Views = System.Collections.Generic.List<NanoCADBridge.CadDrawingViewEditState.View>;
namespace NanoCADBridge;
internal static class CadDrawingViewEditState
{
    /// <summary>
    /// Central guard: a false condition throws a DomainException carrying the code, which defaults
    /// to the generic state-unavailable code.
    /// </summary>
    internal static void Need(bool value, string message, string code = "DRAWING_VIEW_STATE_UNAVAILABLE")
    {
        if (!value) throw new DomainException(code, message);
    }
    /// <summary>
    /// Treats invalid, erased or effectively erased ids as absent. Capture silently skips such
    /// block members but rejects them as layout dictionary entries.
    /// </summary>
    internal static bool Gone(ObjectId id) => !id.IsValid || id.IsErased || id.IsEffectivelyErased;
    /// <summary>
    /// The normalized handle string is the identity used in every JSON "id" field and in the
    /// comparisons with target handles in Resolve.
    /// </summary>
    private static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// A null MultiCAD id becomes JSON null instead of a string.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
    /// <summary>
    /// Any NaN or infinite coordinate or scale aborts the capture, so all serialized numbers are
    /// finite.
    /// </summary>
    private static double Finite(double value) { Need(double.IsFinite(value), "Native view/source metadata contains a nonfinite number."); return value; }
    private static double[] Point(Point3d point) => [Finite(point.X), Finite(point.Y), Finite(point.Z)];
    private static double[] Vector(Vector3d vector) => [Finite(vector.X), Finite(vector.Y), Finite(vector.Z)];
    internal static object Plane(Plane3d plane) => new { origin = Point(plane.Origin), dir_u = Vector(plane.DirU), dir_v = Vector(plane.DirV), normal = Vector(plane.Normal) };
    /// <summary>
    /// A null inventory fails, and so does one with a null or repeated id. The result is sorted
    /// ordinally so the JSON does not depend on native enumeration order; for example, ids printing
    /// as "b","a" yield ["a","b"], and an empty input yields [].
    /// </summary>
    internal static string[] Ids(IEnumerable<McObjectId>? ids, string description)
    {
        Need(ids is not null, description + " inventory is unavailable.");
        var raw = ids.ToArray(); Need(raw.All(id => !id.IsNull) && raw.Distinct().Count() == raw.Length, description + " inventory has null/duplicate identities.");
        return [.. raw.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal)];
    }
    /// <summary>
    /// Performs three checks before any MultiCAD access. The requested document must be the host's
    /// active one. The MultiCAD assemblies must already be loaded, which is checked by name and not
    /// done here. The MultiCAD active document path must equal the drawing's full path, ignoring
    /// case. An unnamed drawing always fails.
    /// </summary>
    internal static McDocument Context(DocumentState state)
    {
        Need(ReferenceEquals(Application.DocumentManager.MdiActiveDocument, state.Document), "Requested host drawing is no longer active.", "DOCUMENT_CONTEXT_MISMATCH");
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetName().Name!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "MultiCAD runtime is not already loaded.", "CAPABILITY_UNAVAILABLE");
        if (McDocument.ActiveDocument is not { } active || !state.Document.IsNamedDrawing || !string.Equals(Path.GetFullPath(active.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase)) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Named MultiCAD document must match the active requested drawing.");
        return active;
    }
    /// <summary>
    /// Builds the flat view record that Expected later edits, so its property names and the sorted
    /// id arrays must stay in step with Expected. A missing native entity or any nonfinite plane or
    /// scale value fails.
    /// </summary>
    internal static JsonElement Metadata(DrawingView view)
    {
        var native = view.DbEntity; Need(native is not null, "Native view representation is unavailable.");
        return Wire.Element(new
        {
            id = view.ID.ToString(),
            name = view.Name,
            status = view.Status.ToString(),
            suppressed = view.IsSuppressed,
            direction = view.DirectionType.ToString(),
            parent = Id(view.ParentViewID),
            root = Id(view.RootViewID),
            children = Ids(view.ChildViews, "View children"),
            previous = Id(view.OrderObjBefore),
            host_solid = Id(view.HostSolidID),
            sources = Ids(view.GetTop3dEntitiesInView(), "View sources"),
            tree = Id(native.ParentId),
            db_children = Ids(native.ChildrenIds, "Native entity children"),
            section = Id(view.SectionID),
            breaks = Ids(view.Attached2dBreaks, "View breaks"),
            cuts = Ids(view.AttachedLocalCuts, "View local cuts"),
            outer_sketch = Id(view.OuterCutSketch),
            slice = view.IsSlice,
            section_based = view.IsBasedOnSection,
            root_section = view.IsRootSectionView,
            depends_slice = view.DependsOnSlice,
            sectioned_models = view.UseSectionedModels,
            auto_update = view.EnableAutoUpdate,
            preview_mode = view.PreviewMode,
            align = view.AlignOnParent,
            auto_projection_plane = view.AutoCalcProjPlaneByViewDirection,
            view_plane = Plane(view.ViewPlane),
            projection_plane = Plane(view.ProjPlane),
            dscale = Finite(native.DScale),
            model_scale = Finite(native.Scale),
            hidden = view.ShowHiddenLines,
            hatches = view.ShowHatches,
            tangent = view.ShowTangentEdges
        });
    }
    /// <summary>
    /// A section needs at least two vertices; fewer, or a null list, fails before any field is
    /// read.
    /// </summary>
    private static JsonElement SectionMetadata(Section section, Action cancel)
    {
        cancel();
        var vertices = section.GetVertices(); Need(vertices is not null && vertices.Count >= 2, "Section vertices are unavailable/invalid.");
        return Wire.Element(new
        {
            id = section.ID.ToString(),
            state = section.State.ToString(),
            status = section.Status.ToString(),
            vertices = vertices.Select(Point).ToArray(),
            vertical = Vector(section.VerticalDirection),
            view = Vector(section.ViewingDirection),
            plane = Id(section.AssociatedPlanarObjectID),
            depth = Finite(section.Depth),
            above = Finite(section.HeightAboveSection),
            below = Finite(section.HeightBelowSection),
            live = section.LiveSectionEnabled,
            views = Ids(section.GetViews(), "Section views"),
            sources = Ids(section.GetTop3dEntitiesForSectioning(), "Section sources")
        });
    }
    internal static Snapshot Capture(DocumentState state, Transaction tx, Action cancel, Action<JsonElement>? account = null, bool allowUnselectedForeignSources = false)
    {
        // The layout dictionary is the starting point; layouts are reached through its entries,
        // not through the block table.
        var mc = Context(state); var database = state.Document.Database; var root = (DBDictionary)tx.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        Layouts layouts = []; Entities entities = []; Views views = [];
        var bodies = new List<Body>(); var sectionIds = new HashSet<McObjectId>();
        var entitiesById = new Dictionary<McObjectId, ObjectId>();
        foreach (DBDictionaryEntry entry in root) { cancel(); Need(!Gone(entry.Value), "Layout dictionary contains an unavailable record.");
            var layout = tx.GetObject(entry.Value, OpenMode.ForRead) as Layout;
            // Only an exact Layout owned by this dictionary and named like its key is accepted;
            // subclasses fail.
            Need(layout is not null && layout.GetType() == typeof(Layout) && layout.OwnerId == root.ObjectId && layout.LayoutName == entry.Key, "Layout identity/name/owner is inconsistent.");
            var record = tx.GetObject(layout!.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
            // The layout's space must be a local layout block owned by the block table and linked
            // back to this layout, not one brought in from an external or overlay reference.
            Need(record is not null && record.GetType() == typeof(BlockTableRecord) && record.IsLayout && record.LayoutId == layout.ObjectId && record.OwnerId == database.BlockTableId && !record.IsDependent && !record.IsFromExternalReference && !record.IsFromOverlayReference, "Layout space has inconsistent/dependent ownership.");
            layouts.Add(Wire.Element(new { id = Handle(layout.ObjectId), space = Handle(record.ObjectId), name = layout.LayoutName, model = layout.ModelType, order = layout.TabOrder, current = database.CurrentSpaceId == record.ObjectId })); account?.Invoke(layouts[^1]);
            // Erased members are skipped here, unlike layout entries, which must all be live.
            foreach (var item in record) { cancel(); if (Gone(item)) continue;
                var entity = tx.GetObject(item, OpenMode.ForRead) as Entity;
                Need(entity is not null && entity.OwnerId == record.ObjectId, "Layout member has inconsistent native ownership.");
                entities.Add(Wire.Element(new { id = Handle(item), parent = Handle(entity.OwnerId), type = entity.GetType().FullName!, layer = Handle(entity.LayerId), props = EntityAdapter.StoredProperties(entity) })); account?.Invoke(entities[^1]);
                // The MultiCAD id is derived from the native handle within this drawing. If two
                // native entities map to the same id, TryAdd fails the capture.
                var mid = McObjectId.FromHandle((long)item.Handle.Value, mc.ID); if (!mid.IsNull) Need(entitiesById.TryAdd(mid, item), "Native entity has ambiguous layout representations.");
                var view = mid.IsNull ? null : mid.GetObjectOfType<DrawingView>();
                // A drawing view is accepted only when its native entity's type name is exactly
                // ImpCurve.
                if (view is not null) { Need(view.ID == mid && entity.GetType().FullName == "Teigha.DatabaseServices.ImpCurve", "DrawingView must have one exact native ImpCurve representation.");
                    views.Add(new View(mid, item, layout.ObjectId, record.ObjectId, view, Metadata(view))); account?.Invoke(views[^1].Metadata);
                    // Section ids come both from views' SectionID and from sections found
                    // directly; the set removes the overlap.
                    if (!view.SectionID.IsNull) sectionIds.Add(view.SectionID); }
                var section = mid.IsNull ? null : mid.GetObjectOfType<Section>();
                if (section is not null) { Need(section.ID == mid, "Section identity differs from its representation."); sectionIds.Add(mid); }
                // Only exact Solid3d instances count as bodies; derived solid types are not
                // captured.
                if (entity is Solid3d solid && entity.GetType() == typeof(Solid3d))
                { var mass = solid.MassProperties; var extents = solid.GeometricExtents;
                    var geometry = Wire.Element(new { volume = Finite(mass.Volume), centroid = new[]{Finite(mass.Centroid.X),Finite(mass.Centroid.Y),Finite(mass.Centroid.Z)}, bounds_min = new[]{Finite(extents.MinPoint.X),Finite(extents.MinPoint.Y),Finite(extents.MinPoint.Z)}, bounds_max = new[]{Finite(extents.MaxPoint.X),Finite(extents.MaxPoint.Y),Finite(extents.MaxPoint.Z)} });
                    var part = mid.IsNull ? null : mid.GetObjectOfType<Mc3dSolid>();
                    var content = part is null ? null : part.GetPartContents();
                    // A plain Solid3d with no MultiCAD part gets an empty history. A part that
                    // exists but returns no contents fails.
                    Need(part is null || part.ID == mid && content is not null, "Native source body history is unavailable.");
                    var history = content?.ToArray() ?? [];
                    // Called only for its null/duplicate validation; the sorted result is
                    // discarded and history keeps native order.
                    Ids(history, "Body history");
                    var predecessors = new Dictionary<McObjectId, McObjectId>(); var nodes = new List<JsonElement>();
                    foreach (var source in history) { cancel(); var native = source.GetObjectOfType<HistoryItem>();
                        // Only history entries that resolve as HistoryItem get a predecessor link.
                        // Entries that do not still get a node, with null previous, status and
                        // off.
                        if (native is not null) { Need(native.ID == source, "History identity differs from its native lookup."); predecessors.Add(source, native.OrderObjBefore); }
                        nodes.Add(Wire.Element(new { id = source.ToString(), previous = native is null ? null : Id(native.OrderObjBefore), status = native?.Status.ToString(), off = native?.IsSuppressed })); account?.Invoke(nodes[^1]); }
                    // Geometry is reported to account after the history nodes, though it was built
                    // before them.
                    if (account is not null) account(geometry);
                    // Model records whether the body lies in model space. Last falls back to the
                    // null id when there is no part. Nodes are sorted by id string.
                    bodies.Add(new(mid, item, layout.ModelType, geometry, history, part?.LastPartItemID ?? McObjectId.Null, predecessors, Wire.Element(nodes.OrderBy(node => node.GetProperty("id").GetString(), StringComparer.Ordinal))));
                } } }
        // Unless the caller allows it, every source of every view must be a body captured from the
        // model layout; otherwise the scope is rejected.
        if (!allowUnselectedForeignSources)
            foreach (var view in views)
                foreach (var source in view.Native.GetTop3dEntitiesInView())
                    Need(bodies.Any(body => body.Id == source && body.Model), "A drawing view references a source outside the addressable top-level Model solids.", "OUT_OF_SCOPE");
        Entities bodyNodes = [];
        // Sections are serialized in ordinal id order so the Sections array is deterministic.
        foreach (var id in sectionIds.OrderBy(id => id.ToString(), StringComparer.Ordinal)) { cancel(); var section = id.GetObjectOfType<Section>(); Need(section is not null && section.ID == id, "Associated section identity is unavailable."); bodyNodes.Add(SectionMetadata(section, cancel)); account?.Invoke(bodyNodes[^1]); }
        var activeName = LayoutManager.Current.CurrentLayout; var activeLayout = LayoutManager.Current.GetLayoutId(activeName);
        // The host's current layout must match a captured layout by handle and name, and its model
        // flag must equal TileMode; a mismatch means the layout manager is looking at another
        // context.
        Need(layouts.Any(item => item.GetProperty("id").GetString() == Handle(activeLayout) && item.GetProperty("name").GetString() == activeName && item.GetProperty("model").GetBoolean() == database.TileMode), "Native current layout does not belong to this drawing/context.", "DOCUMENT_CONTEXT_MISMATCH");
        // Layouts and entities are sorted by handle, while views and bodies keep discovery order.
        return new(Wire.Element(new { id = Handle(activeLayout), name = activeName, model = database.TileMode, space = Handle(database.CurrentSpaceId), drawing_mc_id = mc.ID.ToString() }), Wire.Element(layouts.OrderBy(item => item.GetProperty("id").GetString(), StringComparer.Ordinal)), Wire.Element(entities.OrderBy(item => item.GetProperty("id").GetString(), StringComparer.Ordinal)), [.. views], [.. bodies], Wire.Element(bodyNodes));
    }
    /// <summary>
    /// Narrows a target to one captured view and checks it step by step: layout membership,
    /// expected name, ready state, layer, fields, scale and host history. Each step has its own
    /// error code.
    /// </summary>
    internal static View Resolve(DrawingViewTarget target, Snapshot snapshot, Transaction tx, Action cancel)
    {
        cancel(); var selected = snapshot.Views.SingleOrDefault(view => Handle(view.Entity) == target.Handle);
        Need(selected is not null && Handle(selected.Layout) == target.LayoutHandle, "Exact DrawingView is not a top-level member of the requested layout.", "OUT_OF_SCOPE");
        Need(selected!.Native.Name == target.ExpectedName, "View name differs from expected_name; refresh get_drawing_views.", "STRUCTURE_NAME_MISMATCH");
        // The status must print exactly as "Ok". A suppressed view or one with auto-update
        // disabled is reported as not ready.
        Need(selected.Native.Status.ToString() == "Ok" && !selected.Native.IsSuppressed && selected.Native.EnableAutoUpdate, "Requested view must be unsuppressed, auto-updating and native status Ok.", "MODEL_NOT_READY");
        var native = (Entity)tx.GetObject(selected.Entity, OpenMode.ForRead); var layer = (LayerTableRecord)tx.GetObject(native.LayerId, OpenMode.ForRead);
        Need(native.Visible && !layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent, "View must be visible on a local visible/thawed/unlocked layer.", "LAYER_UNAVAILABLE");
        Need(!native.HasFields, "Native view fields require their owning edit route.", "OUT_OF_SCOPE");
        // Both stored scales must be strictly positive; zero fails like a negative value.
        Need(selected.Native.DbEntity!.DScale > 0 && selected.Native.DbEntity.Scale > 0, "Native view has invalid stored scale.");
        // A view that names a host solid is accepted only if that solid is a captured model body
        // whose history contains this view.
        if (!selected.Native.HostSolidID.IsNull)
            Need(snapshot.Bodies.Any(body => body.Model && body.Id == selected.Native.HostSolidID && body.Contents.Contains(selected.Id)), "Claimed native host body/history does not contain this view; its owning history cannot be observed safely.", "OUT_OF_SCOPE");
        return selected;
    }
    /// <summary>
    /// Checks the view hierarchy both ways. Every child must point back to its parent, and every
    /// parent must list the child. Each view's stored root must match the top ancestor found by
    /// walking parents.
    /// </summary>
    internal static void Tree(Snapshot snapshot, Action cancel)
    {
        var by = snapshot.Views.ToDictionary(view => view.Id);
        foreach (var view in snapshot.Views) { cancel();
            var children = view.Native.ChildViews; Need(children is not null, "View child inventory is unavailable.");
            foreach (var child in children) Need(by.TryGetValue(child, out var node) && node.Native.ParentViewID == view.Id, "View child/parent relation is inconsistent.");
            if (!view.Native.ParentViewID.IsNull) Need(by.TryGetValue(view.Native.ParentViewID, out var parent) && parent.Native.ChildViews.Contains(view.Id), "View parent/child relation is inconsistent.");
            // The seen set stops the upward walk on a cycle. A view with no parent is its own top
            // ancestor.
            var seen = new HashSet<McObjectId>(); var root = view; while (!root.Native.ParentViewID.IsNull)
            { cancel(); Need(seen.Add(root.Id), "View parent tree contains a cycle."); root = by[root.Native.ParentViewID]; }
            // For example, if A is B's parent and A has none, B's root must be A, and A's root may
            // be A or null.
            Need(view.Native.RootViewID == root.Id || view.Id == root.Id && view.Native.RootViewID.IsNull, "Native root view identity is inconsistent.");
        }
    }
    internal static void Plain(View view)
    {
        // Allows only views with no section, slice, breaks, local cuts or outer sketch. Null break
        // or cut arrays also fail, because the pattern requires a non-null array of length 0.
        var native = view.Native; Need(native.SectionID.IsNull && !native.IsSlice && !native.IsBasedOnSection && !native.IsRootSectionView && !native.DependsOnSlice && native.Attached2dBreaks is { Length: 0 } && native.AttachedLocalCuts is { Length: 0 } && native.OuterCutSketch.IsNull, "Section/slice views or views with breaks/local cuts require their owning deletion adapter.", "OUT_OF_SCOPE");
    }
    internal static void Placement(View view)
    {
        var native = view.Native;
        // A looser check than Plain: section and slice views pass here, and only breaks, local
        // cuts and an outer sketch are refused.
        Need(native.Attached2dBreaks is { Length: 0 } && native.AttachedLocalCuts is { Length: 0 } && native.OuterCutSketch.IsNull,
            "Placement/scale of a view with breaks/local cuts requires its owning adapter.", "OUT_OF_SCOPE");
    }
    internal static JsonElement Expected(View before, SetDrawingViewPropertiesEdit? edit, HashSet<McObjectId> deleted, Dictionary<McObjectId, McObjectId> predecessors)
    {
        // Reparsing the raw text gives an editable copy, so the snapshot's metadata is left
        // unchanged.
        var expected = JsonNode.Parse(before.Metadata.GetRawText())!.AsObject();
        if (edit is not null)
        {
            // Only x and y of the plane origin are replaced and z is kept; an origin of (10,20)
            // over [1,2,3] gives [10,20,3].
            if (edit.Origin is { } origin) { var xy = expected["view_plane"]!["origin"]!.AsArray(); xy[0] = origin.X; xy[1] = origin.Y; }
            if (edit.ModelScale is { } scale) expected["model_scale"] = scale;
            if (edit.ShowHiddenLines is { } hidden) expected["hidden"] = hidden;
            if (edit.ShowHatches is { } hatches) expected["hatches"] = hatches;
            if (edit.ShowTangentEdges is { } tangent) expected["tangent"] = tangent;
            if (edit.PreviewMode is { } preview) expected["preview_mode"] = preview;
        }
        if (deleted.Count > 0)
        {
            var removed = deleted.Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
            // Deleted ids are filtered out of both child arrays, keeping the order they were
            // sorted in at capture.
            foreach (var property in new[] { "children", "db_children" })
                expected[property] = JsonSerializer.SerializeToNode(before.Metadata.GetProperty(property).EnumerateArray().Select(item => item.GetString()!).Where(id => !removed.Contains(id)), Wire.Json);
            // The predecessor is recomputed by skipping deleted entries. With A before B before C
            // and B deleted, C's previous becomes A.
            expected["previous"] = Id(Skip(predecessors[before.Id], deleted, predecessors));
        }
        return JsonSerializer.SerializeToElement(expected, Wire.Json);
    }
    /// <summary>
    /// Follows predecessor links while the current id is deleted and returns the first surviving
    /// id, which may be null. A missing link or a revisited id fails. An id that was not deleted
    /// comes back unchanged.
    /// </summary>
    internal static McObjectId Skip(McObjectId id, HashSet<McObjectId> deleted, Dictionary<McObjectId, McObjectId> previous)
    {
        var seen = new HashSet<McObjectId>();
        while (deleted.Contains(id)) { Need(seen.Add(id) && previous.ContainsKey(id), "Erased view predecessor chain is unavailable/cyclic."); id = previous[id]; }
        return id;
    }
    /// <summary>
    /// Pairs a captured view's MultiCAD id with its native entity, owning layout and space, the
    /// live DrawingView, and the metadata taken at capture.
    /// </summary>
    internal sealed record View(McObjectId Id, ObjectId Entity, ObjectId Layout, ObjectId Space, DrawingView Native, JsonElement Metadata);
    /// <summary>
    /// Contents is the body's history in native order, Previous maps each resolvable history item
    /// to its predecessor, and Nodes is the sorted JSON form.
    /// </summary>
    internal sealed record Body(McObjectId Id, ObjectId Entity, bool Model, JsonElement Geometry, McObjectId[] Contents, McObjectId Last, Dictionary<McObjectId, McObjectId> Previous, JsonElement Nodes);
    /// <summary>
    /// Context describes the current layout and drawing; Sections holds section records in id
    /// order.
    /// </summary>
    internal sealed record Snapshot(JsonElement Context, JsonElement Layouts, JsonElement Entities, View[] Views, Body[] Bodies, JsonElement Sections);
}

/*
 * Validates and applies one native drawing-view lifecycle edit, then checks that the document
 * changed only as requested. The edit is one of three kinds: replacing the source solids of a view
 * group, renaming a view, or adding a projected child to a root view. Execute runs Prepare in a
 * read transaction to capture a before snapshot, resolve the targets and reject unsupported
 * requests. It then starts an undo point, makes the native call and captures an after snapshot in
 * a second transaction. Verify compares the two snapshots view by view and body by body, Child
 * checks a created child against the request, and Geometry confirms that each changed projection
 * still yields geometry. Once the undo point starts, a failure is reported as an unknown outcome
 * unless the job already holds a committed result.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Nodes;
using View = Multicad.Mc3D.DrawingView;
using Body = NanoCADBridge.CadDrawingViewEditState.Body;
using V = NanoCADBridge.CadDrawingViewEditState.View;

namespace NanoCADBridge;

internal static class DrawingViewLifecycleWriter345
{
    /// <summary>
    /// Carries Prepare's findings into Execute: the before snapshot, the resolved target views in
    /// request order, the validated source solid ids (empty unless sources are being set) and each
    /// selected view's owned metadata keyed by view id, which Verify later compares as raw text.
    /// </summary>
    internal sealed record Prepared(CadDrawingViewEditState.Snapshot Before, V[] Selected, McObjectId[] Sources, Dictionary<McObjectId, JsonElement> Owned);
    /// <summary>
    /// Accepts only a request with exactly one operation of the three lifecycle kinds; a batch that
    /// holds two of them, or mixes one with any other edit, is not handled here.
    /// </summary>
    public static bool Handles(StructureWriteArguments args) => args.Operations.Length == 1 && args.Operations[0] is SetDrawingViewSources345 or RenameDrawingView345 or AddDrawingViewChild345;
    /// <summary>
    /// Turns each operation into its list of target views: every target for a source replacement,
    /// the single target for a rename, and the parent for an add-child. Any other edit type is
    /// rejected with INVALID_OPERATION_ORDER.
    /// </summary>
    private static DrawingViewLifecycleTarget345[] Targets(StructureEdit edit) => edit is SetDrawingViewSources345 s ? s.Targets : edit is RenameDrawingView345 r ? new[] { r.Target } : edit is AddDrawingViewChild345 c ? new[] { c.Parent } : throw new DomainException("INVALID_OPERATION_ORDER", "Use one native view lifecycle operation.");
    /// <summary>
    /// Matching is exact and case-sensitive, so "Top" or an unlisted value such as "front" raises
    /// INVALID_ARGUMENT. Execute uses this to create the child and Child uses it to check the
    /// child's direction afterwards.
    /// </summary>
    private static View.ViewDirectionType Direction(string value) => value switch
    {
        "top" => View.ViewDirectionType.Top,
        "bottom" => View.ViewDirectionType.Bottom,
        "left" => View.ViewDirectionType.Left,
        "right" => View.ViewDirectionType.Right,
        "iso_top_left" => View.ViewDirectionType.IsometricLeftTop,
        "iso_top_right" => View.ViewDirectionType.IsometricRightTop,
        "iso_bottom_left" => View.ViewDirectionType.IsometricLeftBottom,
        "iso_bottom_right" => View.ViewDirectionType.IsometricRightBottom,
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported native child direction.") };
    /// <summary>
    /// Resolves each requested handle to a Model body in the snapshot and returns the body ids in
    /// request order. A handle must match a Model body with a non-null id; SingleOrDefault throws
    /// if two Model bodies share the handle. Duplicate handles are rejected only after the loop, so
    /// [A, B, A] fails with DRAWING_VIEW_STATE_UNAVAILABLE.
    /// </summary>
    private static McObjectId[] Sources(SetDrawingViewSources345 edit, CadDrawingViewEditState.Snapshot snapshot, Transaction tx, Action cancel)
    {
        var ids = new List<McObjectId>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var handle in edit.SourceHandles)
        {
            cancel();
            var body = snapshot.Bodies.SingleOrDefault(body => body.Model && CadDrawingViewLifecycleState345.Handle(body.Entity) == handle);
            CadDrawingViewEditState.Need(body is not null && !body.Id.IsNull, "Source is not an addressable top-level Model solid.", "DRAWING_VIEW_SOURCE_UNAVAILABLE");
            // The object is reopened read-only in this transaction so its runtime type and layer
            // state are read live. The type test uses GetType(), so a class derived from Solid3d
            // fails with OUT_OF_SCOPE.
            var solid = tx.GetObject(body!.Entity, OpenMode.ForRead) as Solid3d;
            CadDrawingViewEditState.Need(solid is not null && solid.GetType() == typeof(Solid3d), "Source must be an exact current ordinary native Solid3d.", "OUT_OF_SCOPE");
            var layer = (LayerTableRecord)tx.GetObject(solid!.LayerId, OpenMode.ForRead);
            CadDrawingViewEditState.Need(solid.Visible && !layer.IsDependent && !layer.IsLocked && !layer.IsOff && !layer.IsFrozen, "Source layer must be local, visible, thawed and unlocked.", "LAYER_UNAVAILABLE");
            budget.Add(body.Id.ToString());
            ids.Add(body.Id);
        }
        CadDrawingViewEditState.Need(ids.Distinct().Count() == ids.Count, "Source identities are duplicated.", "DRAWING_VIEW_STATE_UNAVAILABLE");
        return ids.ToArray();
    }
    /// <summary>
    /// Runs every check that can be made before mutation, shared by Preflight and Execute. The
    /// snapshot and its tree check come first because target resolution, the name-collision test
    /// and the dependency checks all read that snapshot.
    /// </summary>
    private static Prepared Prepare(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        CadDrawingViewEditState.Need(Handles(args), "Native lifecycle operation must be sole.", "INVALID_OPERATION_ORDER");
        var snapshot = CadDrawingViewLifecycleState345.Capture(state, tx, cancel);
        CadDrawingViewEditState.Tree(snapshot, cancel);
        // Targets are resolved in request order, so Selected[0] is the rename target or the
        // add-child parent.
        var selected = Targets(args.Operations[0]).Select(target => CadDrawingViewLifecycleState345.Resolve(target, snapshot, tx, cancel)).ToArray();
        CadDrawingViewEditWriter.RequireSupportedViews(selected, cancel);
        var selectedIds = selected.Select(view => view.Id).ToHashSet();
        // Rejects a request whose targets resolve to the same view id more than once.
        CadDrawingViewEditState.Need(selectedIds.Count == selected.Length, "Each view appears once.", "DRAWING_VIEW_STATE_UNAVAILABLE");
        var owned = new Dictionary<McObjectId, JsonElement>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var view in selected)
        {
            cancel();
            // Owned metadata is captured now so Verify can require it to be unchanged. Add cannot
            // collide here because duplicate ids were rejected above.
            owned.Add(view.Id, CadDrawingViewLifecycleState345.Owned(view, tx, cancel));
            budget.Add(owned[view.Id]);
            // For all three operations, SourceRefs must resolve the current sources of every
            // selected view; only the first tuple item is inspected.
            CadDrawingViewEditState.Need(CadDrawingViewLifecycleState345.SourceRefs(view.Native.GetTop3dEntitiesInView(), state.Document.Database, tx, args.BridgeId, args.DocumentId, cancel).Item1 is not null, "Current selected view sources need their owning source adapter.", "DRAWING_VIEW_SOURCE_UNAVAILABLE");
        }
        McObjectId[] sources = Array.Empty<McObjectId>();
        // For a source replacement the selection must be a closed group. Each view must be
        // ordinary, its parent must be absent or selected, every child must be selected, and its
        // history host must be among the new sources. For example, selecting a root and only one
        // of its two children fails the child check.
        if (args.Operations[0] is SetDrawingViewSources345 update)
        {
            sources = Sources(update, snapshot, tx, cancel);
            var sourceSet = sources.ToHashSet();
            foreach (var view in selected)
            {
                cancel();
                CadDrawingViewLifecycleState345.Ordinary(view);
                CadDrawingViewEditState.Need(view.Native.ParentViewID.IsNull || selectedIds.Contains(view.Native.ParentViewID), "Select the ordinary root and its complete descendants explicitly.", "DRAWING_VIEW_DEPENDENTS");
                CadDrawingViewEditState.Need(view.Native.ChildViews.All(child => { cancel(); return selectedIds.Contains(child); }), "Include every existing descendant in the explicit source group.", "DRAWING_VIEW_DEPENDENTS");
                // A view with no history host passes this check; a view hosted on solid S passes
                // only when S is among the requested sources.
                CadDrawingViewEditState.Need(view.Native.HostSolidID.IsNull || sourceSet.Contains(view.Native.HostSolidID), "Retain the current native history host in the requested sources; host reassignment requires its owning adapter.", "DRAWING_VIEW_DEPENDENTS");
                Dependencies(view, selectedIds, cancel);
                CadDrawingViewLifecycleState345.ReactorGroup(view, snapshot, selectedIds, tx, cancel);
            }
        }
        // Rename and add-child carry a name. A source replacement has no name and skips the
        // collision test.
        var name = args.Operations[0] switch { RenameDrawingView345 rename => rename.Name, AddDrawingViewChild345 child => child.Name, _ => null };
        // The comparison ignores case and skips every selected view, so renaming a view to a case
        // variant of its own name is allowed.
        if (name is not null) CadDrawingViewEditState.Need(!snapshot.Views.Any(view => !selectedIds.Contains(view.Id) && string.Equals(view.Native.Name, name, StringComparison.OrdinalIgnoreCase)), "View name already exists.", "NAME_COLLISION");
        // The parent must be an ordinary root in the current space with a non-empty source set.
        // The group its dependents and reactors must stay within is the parent plus every view
        // whose RootViewID is the parent.
        if (args.Operations[0] is AddDrawingViewChild345)
        {
            var parent = selected[0]; CadDrawingViewLifecycleState345.Ordinary(parent); CadDrawingViewEditState.Need(parent.Native.ParentViewID.IsNull, "Add a child to an ordinary root projection.", "OUT_OF_SCOPE");
            CadDrawingViewEditState.Need(state.Document.Database.CurrentSpaceId == parent.Space, "Activate the parent's owning Model/Paper space before adding its child.", "DOCUMENT_CONTEXT_MISMATCH");
            var parentSources = CadDrawingViewLifecycleState345.SourceRefs(parent.Native.GetTop3dEntitiesInView(), state.Document.Database, tx, args.BridgeId, args.DocumentId, cancel).Item1;
            CadDrawingViewEditState.Need(parentSources is { Length: > 0 }, "Parent must have an explicit addressable Model solid source set.", "DRAWING_VIEW_SOURCE_UNAVAILABLE");
            var tree = snapshot.Views.Where(view => view.Id == parent.Id || view.Native.RootViewID == parent.Id).Select(view => view.Id).ToHashSet();
            Dependencies(parent, tree, cancel);
            CadDrawingViewLifecycleState345.ReactorGroup(parent, snapshot, tree, tx, cancel);
        }
        // The response size is checked last, after the source ids are known, so an oversized
        // result is refused before anything changes.
        CheckResultBudget(args, selected, sources, cancel);
        return new Prepared(snapshot, selected, sources, owned);
    }
    /// <summary>
    /// Requires every native dependent of the view, and every database child entity the view owns,
    /// to lie inside the given group of view ids. A null dependent inventory also fails with
    /// DRAWING_VIEW_DEPENDENTS. Both loops add to the same ModelInventoryBudget instance.
    /// </summary>
    private static void Dependencies(V view, HashSet<McObjectId> group, Action cancel)
    {
        cancel();
        var inventory = view.Native.GetAllDependent(false);
        CadDrawingViewEditState.Need(inventory is not null, "Native view dependent inventory is unavailable.", "DRAWING_VIEW_DEPENDENTS");
        var budget = new ModelInventoryBudget(cancel);
        foreach (var id in inventory!) { cancel(); budget.Add(id.ToString()); CadDrawingViewEditState.Need(group.Contains(id), "A selected view has an unselected native dependent; use its owning lifecycle route.", "DRAWING_VIEW_DEPENDENTS"); }
        foreach (var id in view.Native.DbEntity.ChildrenIds) { cancel(); budget.Add(id.ToString()); CadDrawingViewEditState.Need(group.Contains(id), "Selected view owns an entity outside its native view group.", "DRAWING_VIEW_DEPENDENTS"); }
    }
    /// <summary>
    /// Serialises a result with the same shape as the committed one and passes it to Bytes with the
    /// same 229,376-byte (224 KiB) limit used at commit. Every handle is the 16-digit value
    /// FFFFFFFFFFFFFFFF and every record hash is 64 F characters, so ids of any length are sized as
    /// the longest.
    /// </summary>
    private static void CheckResultBudget(StructureWriteArguments args, V[] selected, McObjectId[] sources, Action cancel)
    {
        const string maximumHandle = "FFFFFFFFFFFFFFFF";
        var adds = args.Operations[0] is AddDrawingViewChild345;
        var entityPage = new List<object>();
        foreach (var view in selected)
        {
            // A source replacement lists the requested sources for every view; otherwise each view
            // keeps its current top-level sources, with a null list treated as empty.
            cancel(); var viewSources = args.Operations[0] is SetDrawingViewSources345 ? sources : (view.Native.GetTop3dEntitiesInView()?.ToArray() ?? Array.Empty<McObjectId>());
            // For an add-child, each entry's direct_children list also gains a 128-character id,
            // so the parent's longer child list is counted.
            entityPage.Add(new { schema = 0, entity = new EntityRef(args.BridgeId, args.DocumentId, maximumHandle), record_hash = new string('F', 64), sources = viewSources.Select(_ => new EntityRef(args.BridgeId, args.DocumentId, maximumHandle)), source_ids = viewSources.Select(id => id.ToString()), parent_view_id = CadDrawingViewEditState.Id(view.Native.ParentViewID), root_view_id = CadDrawingViewEditState.Id(view.Native.RootViewID), direct_children = view.Native.ChildViews.Select(id => id.ToString()).Concat(adds ? new[] { new string('F', 128) } : Array.Empty<string>()) });
        }
        // The created child is sized as a copy of the first (parent) entry. A rename or source
        // replacement therefore sizes one entry per selected view, and an add-child sizes two.
        if (adds) entityPage.Add(entityPage[0]);
        var viewName = args.Operations[0] switch { RenameDrawingView345 rename => rename.Name, AddDrawingViewChild345 child => child.Name, _ => selected[0].Native.Name };
        var viewChanges = selected.Select(view => new StructureChange(0, args.Operations[0].Operation, new EntityRef(args.BridgeId, args.DocumentId, maximumHandle), "drawing_view", args.Operations[0] is RenameDrawingView345 rename ? rename.Name : view.Native.Name, false)).ToList();
        // An add-child result carries one more change, flagged as created and named with the
        // requested child name.
        if (adds) viewChanges.Add(new StructureChange(0, args.Operations[0].Operation, new EntityRef(args.BridgeId, args.DocumentId, maximumHandle), "drawing_view", viewName, true));
        CadDrawingViewLifecycleState345.Bytes(new { operation_id = args.OperationId, status = "committed", verified = false, changes = viewChanges, generation_after = "not_guaranteed", view_changes = entityPage }, cancel, 229_376);
    }
    /// <summary>
    /// Runs the same Prepare as Execute and discards its result. It opens no transaction itself, so
    /// the caller supplies one.
    /// </summary>
    public static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel) => Prepare(args, state, tx, cancel);
    /// <summary>
    /// Builds the metadata a retained view should have after the edit, starting from its before
    /// metadata. The rename target gets the new name. The add-child parent gets the child id
    /// appended to children, and also to db_children when the child's database parent is that view.
    /// Both arrays are re-sorted ordinally, so ["B","D"] plus child "C" becomes ["B","C","D"];
    /// every other view is returned unchanged.
    /// </summary>
    private static JsonElement Expected(V view, StructureEdit edit, V? child)
    {
        var object_ = JsonNode.Parse(view.Metadata.GetRawText())!.AsObject();
        if (edit is RenameDrawingView345 rename && rename.Target.Target.Handle == CadDrawingViewLifecycleState345.Handle(view.Entity)) object_["name"] = rename.Name;
        if (child is not null && edit is AddDrawingViewChild345 added && added.Parent.Target.Handle == CadDrawingViewLifecycleState345.Handle(view.Entity))
        {
            object_["children"] = JsonSerializer.SerializeToNode(view.Metadata.GetProperty("children").EnumerateArray().Select(item => item.GetString()!).Append(child.Id.ToString()).OrderBy(id => id, StringComparer.Ordinal), Wire.Json);
            if (child.Native.DbEntity.ParentId == view.Id) object_["db_children"] = JsonSerializer.SerializeToNode(view.Metadata.GetProperty("db_children").EnumerateArray().Select(item => item.GetString()!).Append(child.Id.ToString()).OrderBy(id => id, StringComparer.Ordinal), Wire.Json);
        }
        return JsonSerializer.SerializeToElement(object_, Wire.Json);
    }
    /// <summary>
    /// Compares the before snapshot with the after snapshot and fails on the first difference the
    /// requested edit does not account for. Before each check it passes a component name and the
    /// two compared values to the optional callback, so the callback's last values name the failing
    /// check. It returns the Detached ids of the observed source-history plan, which is empty
    /// unless sources were replaced.
    /// </summary>
    private static McObjectId[] Verify(Prepared plan, CadDrawingViewEditState.Snapshot after, StructureEdit edit, V? child, Transaction tx, Action cancel, Action<string, JsonElement?, JsonElement?>? diagnostic = null)
    {
        var before = plan.Before;
        if (diagnostic is not null) diagnostic("document_context_and_layouts", Wire.Element(new { before.Context, before.Layouts }), Wire.Element(new { after.Context, after.Layouts }));
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(before.Context, after.Context) && ModelParameterSnapshot.Equivalent(before.Layouts, after.Layouts), "Native view lifecycle changed drawing/layout context.", "DOCUMENT_CONTEXT_MISMATCH");
        // The views present after but absent before must be exactly the created child, or none
        // when no child was requested.
        var added = after.Views.Where(view => before.Views.All(old => old.Id != view.Id)).ToArray();
        if (diagnostic is not null) diagnostic("view_addition_identity", null, null);
        CadDrawingViewEditState.Need(child is null ? added.Length == 0 : added.Length == 1 && added[0].Id == child.Id, "Native lifecycle added an unexpected view.", "DRAWING_VIEW_UPDATE_MISMATCH");
        // The child's own entity row is dropped from the after list, so creating it does not count
        // as a change to the other entities.
        var retained = after.Entities.EnumerateArray().Where(item => child is null || item.GetProperty("id").GetString() != CadDrawingViewLifecycleState345.Handle(child.Entity)).ToArray();
        var retainedEntities = Wire.Element(retained);
        if (diagnostic is not null) diagnostic("retained_entity_identity_owner_display", before.Entities, retainedEntities);
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(before.Entities, retainedEntities), "Unselected native entity identity, ownership or display changed.", "DRAWING_VIEW_UPDATE_MISMATCH");
        if (diagnostic is not null) diagnostic("section_global_processing", before.Sections, after.Sections);
        CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(before.Sections, after.Sections), "Ordinary view lifecycle changed a section/global processing set.", "DRAWING_VIEW_UPDATE_MISMATCH");
        var selected = plan.Selected.Select(view => view.Id).ToHashSet();
        if (diagnostic is not null) diagnostic("source_history_transition", null, null);
        // Only a source replacement observes history changes. The other edits use an empty plan,
        // so every body must keep its before history.
        var sourcePlan = edit is SetDrawingViewSources345 ? DrawingViewSourceHistory349.Observe(before, after, plan.Selected, plan.Sources, cancel) : new(new(), new());
        foreach (var old in before.Views)
        {
            cancel();
            // A view that disappeared yields null here and fails the representation check.
            var new_ = after.Views.SingleOrDefault(view => view.Id == old.Id);
            if (diagnostic is not null) diagnostic("retained_view_representation_owner", old.Metadata, new_?.Metadata);
            CadDrawingViewEditState.Need(new_ is not null && new_.Entity == old.Entity && new_.Layout == old.Layout && new_.Space == old.Space, "Retained view lost its exact native representation/owner.", "DRAWING_VIEW_UPDATE_MISMATCH");
            var viewBefore = Expected(old, edit, child);
            var expected = JsonNode.Parse(viewBefore.GetRawText())!.AsObject();
            // Selected views in a source replacement must list the new sources in ordinal order,
            // plus the history fields derived from the source plan. When the projection plane is
            // automatic, its origin is copied from the after metadata, so only that origin may
            // differ.
            if (edit is SetDrawingViewSources345 && selected.Contains(old.Id))
            {
                expected["sources"] = JsonSerializer.SerializeToNode(plan.Sources.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal), Wire.Json);
                DrawingViewSourceHistory349.ExpectedView(expected, old.Id, sourcePlan);
                if (old.Metadata.GetProperty("auto_projection_plane").GetBoolean()) expected["projection_plane"]!["origin"] = JsonNode.Parse(new_!.Metadata.GetProperty("projection_plane").GetProperty("origin").GetRawText());
            }
            var expectedView = JsonSerializer.SerializeToElement(expected, Wire.Json);
            if (diagnostic is not null) diagnostic("expected_view_sources_tree_history_properties", expectedView, new_!.Metadata);
            CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(expectedView, new_!.Metadata), "Native sources/tree/history or unrequested view properties changed.", "DRAWING_VIEW_UPDATE_MISMATCH");
            // Selected views must also keep their owned metadata, compared as raw JSON text rather
            // than by numeric equivalence, so even a reordered property fails.
            if (selected.Contains(old.Id))
            {
                var owned = CadDrawingViewLifecycleState345.Owned(new_, tx, cancel);
                var expectedOwned = plan.Owned[old.Id];
                // The allowance applies only to the add-child parent, and only when the after
                // reactor list already contains the child's handle.
                if (child is not null && edit is AddDrawingViewChild345 addOwner && addOwner.Parent.Target.Handle == CadDrawingViewLifecycleState345.Handle(old.Entity))
                {
                    // The owning add-child route adds its reactor after this shared
                    // view-lifecycle verifier. Account only for that exact
                    // completed child link; every other foreign field still
                    // participates in the equality check.
                    var childHandle = CadDrawingViewLifecycleState345.Handle(child.Entity);
                    if (owned.GetProperty("persistent_reactors").EnumerateArray().Any(item => item.GetProperty("handle").GetString() == childHandle))
                    {
                        // The expected reactor list is the before list plus one entry for the
                        // child, holding its handle, the handle of its owner (or null) and its
                        // runtime type name. The list is re-sorted ordinally by handle before the
                        // raw-text comparison.
                        var ownedObject = JsonNode.Parse(expectedOwned.GetRawText())!.AsObject();
                        var previous = expectedOwned.GetProperty("persistent_reactors").EnumerateArray().Select(item => item.Clone()).ToList();
                        var childEntity = (DBObject)tx.GetObject(child.Entity, OpenMode.ForRead);
                        previous.Add(Wire.Element(new
                        {
                            handle = childHandle,
                            managed_by = childEntity.OwnerId.IsNull ? null : CadDrawingViewLifecycleState345.Handle(childEntity.OwnerId),
                            runtime_type = childEntity.GetType().FullName
                        }));
                        ownedObject["persistent_reactors"] = JsonSerializer.SerializeToNode(previous.OrderBy(item => item.GetProperty("handle").GetString(), StringComparer.Ordinal), Wire.Json);
                        expectedOwned = JsonSerializer.SerializeToElement(ownedObject, Wire.Json);
                    }
                }
                if (diagnostic is not null) diagnostic("selected_view_owned_metadata", expectedOwned, owned);
                CadDrawingViewEditState.Need(expectedOwned.GetRawText() == owned.GetRawText(), "Selected view foreign owned metadata changed.", "DRAWING_VIEW_UPDATE_MISMATCH");
            }
        }
        if (diagnostic is not null) diagnostic("source_body_inventory_count", null, null);
        // The body count must match, and each before body is then looked up by its entity in the
        // after snapshot.
        CadDrawingViewEditState.Need(before.Bodies.Length == after.Bodies.Length, "Native view lifecycle added/removed a source body.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var old in before.Bodies)
        {
            cancel(); var new_ = after.Bodies.SingleOrDefault(body => body.Entity == old.Entity);
            if (diagnostic is not null) diagnostic("retained_source_body_identity_geometry", old.Geometry, new_?.Geometry);
            CadDrawingViewEditState.Need(new_ is not null && new_.Id == old.Id && new_.Model == old.Model && ModelParameterSnapshot.Equivalent(old.Geometry, new_.Geometry), "Source body identity/geometry changed.", "DRAWING_VIEW_UPDATE_MISMATCH");
            // attached is true only for the body that hosts the created child's history. That body
            // may gain the child in its contents and may show the child as its new last item.
            var attached = child is not null && child.Native.HostSolidID == old.Id;
            // Bodies changed by a source replacement take their expected contents, last item and
            // nodes from the observed plan; all other bodies keep their before values.
            sourcePlan.Bodies.TryGetValue(old.Id, out var updated);
            var contents = (updated?.Contents ?? old.Contents).ToHashSet();
            if (attached) contents.Add(child!.Id);
            var last = updated?.Last ?? old.Last;
            var nodes = updated?.Nodes ?? old.Nodes;
            if (diagnostic is not null) diagnostic("source_body_history_membership_terminal", nodes, new_!.Nodes);
            CadDrawingViewEditState.Need(contents.SetEquals(new_!.Contents) && (new_.Last == last || attached && new_.Last == child!.Id), "Source body history membership/terminal changed unexpectedly.", "DRAWING_VIEW_UPDATE_MISMATCH");
            // The child's own node is removed from the after nodes, so the retained features must
            // match in status and order.
            var expectedNodes = Wire.Element(new_.Nodes.EnumerateArray().Where(item => !attached || item.GetProperty("id").GetString() != child!.Id.ToString()).ToArray());
            if (diagnostic is not null) diagnostic("retained_source_feature_status_order", nodes, expectedNodes);
            CadDrawingViewEditState.Need(ModelParameterSnapshot.Equivalent(nodes, expectedNodes), "Retained source feature status/order changed.", "DRAWING_VIEW_UPDATE_MISMATCH");
            if (attached)
            {
                if (diagnostic is not null) diagnostic("created_child_retained_predecessor", null, null);
                // The child must follow a real history item that already belonged to the host
                // before the edit.
                CadDrawingViewEditState.Need(new_.Previous.TryGetValue(child!.Id, out var predecessor) && !predecessor.IsNull && old.Contents.Contains(predecessor), "New child history predecessor is not a retained item in its native host.", "DRAWING_VIEW_UPDATE_MISMATCH");
            }
        }
        if (diagnostic is not null) diagnostic("complete_view_tree", null, null);
        // The after tree is checked for consistency after all the comparisons.
        CadDrawingViewEditState.Tree(after, cancel);
        return sourcePlan.Detached.ToArray();
    }
    /// <summary>
    /// Turns the values captured at a failed comparison into a bounded list of differing JSON
    /// paths. Each path carries SHA-256 hashes of its expected and current values instead of the
    /// values themselves.
    /// </summary>
    private static object? VerificationDetails(string component, JsonElement? before, JsonElement? after, Action cancel)
    {
        try
        {
            // Only captured, already serialized predecessor/successor
            // snapshots are walked. The number of examined fields may outgrow
            // the returned list; the 8 KiB receipt budget remains exact.
            var fields = new List<VerificationFingerprint>();
            // 1024 bytes are held back for the envelope. Each fingerprint costs its UTF-8 JSON
            // length plus one byte and is kept only while the running total stays within 8192.
            // Later differences are still counted in different.
            int different = 0, bytes = 1024;
            static string? Hash(JsonElement? value, Action cancel)
            {
                cancel();
                // An absent side hashes to null, so an added or removed field shows a null on one
                // side.
                if (value is null) return null;
                var bytesValue = System.Text.Encoding.UTF8.GetBytes(value.Value.GetRawText());
                cancel();
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytesValue));
                cancel();
                return hash;
            }
            void Record(string path, JsonElement? first, JsonElement? second)
            {
                cancel();
                if (Equal(first, second)) return;
                different++;
                var fingerprint = new VerificationFingerprint(path, Hash(first, cancel), Hash(second, cancel));
                var size = JsonSerializer.SerializeToUtf8Bytes(fingerprint, Wire.Json).Length + 1;
                if (bytes + size <= 8192) { fields.Add(fingerprint); bytes += size; }
            }
            void Walk(string path, JsonElement? first, JsonElement? second)
            {
                cancel();
                // A differing node is recorded before the walk descends into it, so every ancestor
                // of a changed leaf is listed too. Comparing {"a":{"b":1}} with {"a":{"b":2}}
                // records /snapshot, /snapshot/a and /snapshot/a/b. The descent stops when either
                // side is absent or the two kinds differ.
                if (Equal(first, second)) return;
                Record(path, first, second);
                if (first is not { ValueKind: var firstKind } || second is not { ValueKind: var secondKind } || firstKind != secondKind) return;
                if (firstKind == JsonValueKind.Object)
                {
                    foreach (var property in first.Value.EnumerateObject())
                    {
                        cancel();
                        // The properties of the first object are walked first; the second loop
                        // adds only the properties that exist in the second object alone.
                        Walk(path + "/" + property.Name, new JsonElement?(property.Value), second.Value.TryGetProperty(property.Name, out var value) ? value : null);
                    }
                    foreach (var property in second.Value.EnumerateObject())
                    {
                        cancel();
                        if (!first.Value.TryGetProperty(property.Name, out _)) Walk(path + "/" + property.Name, null, new JsonElement?(property.Value));
                    }
                }
                else if (firstKind == JsonValueKind.Array)
                    for (int count = Math.Max(first.Value.GetArrayLength(), second.Value.GetArrayLength()), i = 0; i < count; i++) { cancel(); Walk(path + "/" + i, i < first.Value.GetArrayLength() ? new JsonElement?(first.Value[i]) : null, i < second.Value.GetArrayLength() ? new JsonElement?(second.Value[i]) : null); }
            }
            Walk("/snapshot", before, after);
            var detail = new
            {
                schema = "completed_view_verification_component_fingerprints_only", component,
                comparison = "Already computed expected/current snapshots; raw serialized differences are diagnostic and do not replace the existing numeric-equivalence predicate.",
                snapshots_captured = before is not null && after is not null,
                changed_count = different, changed_fields = fields.ToArray(), changed_suppressed_count = different - fields.Count
            };
            // If even the bounded detail exceeds 8192 bytes, a short message replaces it.
            if (JsonSerializer.SerializeToUtf8Bytes(detail, Wire.Json).Length > 8192) return new { diagnostics = "Captured view verification diagnostics exceed their byte budget; no complete changed-field list is claimed." };
            return detail;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { return new { diagnostics = "Captured view verification diagnostics unavailable: " + error.GetType().Name }; }
    }
    /// <summary>
    /// Both values absent, or both present with identical raw text. Textual differences such as 1.0
    /// versus 1 count as unequal here.
    /// </summary>
    internal static bool Equal(JsonElement? first, JsonElement? second) => first is null == second is null && (first is null || first.Value.GetRawText() == second!.Value.GetRawText());
    private sealed record VerificationFingerprint(string path, string? expected_sha256, string? current_sha256);
    /// <summary>
    /// Checks a created child against its parent and the request. The child must be an ordinary
    /// view with no children, with the parent as both its parent and its root, the same layout,
    /// space and history host, and the same sources in the same order. Scales are compared with
    /// exact equality, and the drawing scale must be exactly 1.
    /// </summary>
    private static void Child(V parent, V child, AddDrawingViewChild345 edit, CadDrawingViewEditState.Snapshot after, Action cancel)
    {
        cancel(); CadDrawingViewLifecycleState345.Ordinary(child);
        CadDrawingViewEditState.Need(child.Layout == parent.Layout && child.Space == parent.Space && child.Native.ParentViewID == parent.Id && child.Native.RootViewID == parent.Id, "New native child has incorrect layout/root/parent ownership.", "DRAWING_VIEW_UPDATE_MISMATCH");
        CadDrawingViewEditState.Need(child.Native.HostSolidID == parent.Native.HostSolidID, "New child changed its parent's native history host.", "DRAWING_VIEW_UPDATE_MISMATCH");
        var storageParent = child.Native.DbEntity.ParentId;
        // The child's storage parent may be none, the parent view, or the shared history host, and
        // nothing else.
        CadDrawingViewEditState.Need(storageParent.IsNull || storageParent == parent.Id || !child.Native.HostSolidID.IsNull && storageParent == child.Native.HostSolidID, "New child has an unrelated native storage parent.", "DRAWING_VIEW_UPDATE_MISMATCH");
        CadDrawingViewEditState.Need(child.Native.Name == edit.Name && child.Native.DirectionType == Direction(edit.Direction) && child.Native.DbEntity.DScale == edit.ModelScale && child.Native.DbEntity.Scale == 1d && child.Native.AlignOnParent == edit.AlignOnParent, "New child name/direction/scale/alignment differs from the request.", "DRAWING_VIEW_UPDATE_MISMATCH");
        CadDrawingViewEditState.Need(child.Native.ChildViews.Count == 0 &&
            CadDrawingViewEditState.Ids(parent.Native.GetTop3dEntitiesInView(), "Parent sources").SequenceEqual(CadDrawingViewEditState.Ids(child.Native.GetTop3dEntitiesInView(), "Child sources")), "New child source set/descendants differ.", "DRAWING_VIEW_UPDATE_MISMATCH");
        var plane = child.Native.ViewPlane;
        // The expected plane uses the requested X and Y with the parent's Z and axes, the same
        // plane Execute passed to CreateChildView. A native shift of the plane fails with both
        // planes in the details.
        var expectedPlane = new Plane3d(new Point3d(edit.Origin.X, edit.Origin.Y, parent.Native.ViewPlane.Origin.Z), parent.Native.ViewPlane.DirU, parent.Native.ViewPlane.DirV);
        if (!ModelParameterSnapshot.Equivalent(Wire.Element(CadDrawingViewEditState.Plane(plane)), Wire.Element(CadDrawingViewEditState.Plane(expectedPlane)))) throw new DomainException("DRAWING_VIEW_UPDATE_MISMATCH", "New child placed view plane differs from request.", false, new { component = "child_view_plane", expected = CadDrawingViewEditState.Plane(expectedPlane), current = CadDrawingViewEditState.Plane(plane) });
    }
    /// <summary>
    /// Requires the view to yield non-empty projection geometry and disposes each disposable
    /// returned item, with each distinct object released once by reference.
    /// </summary>
    private static void Geometry(V view, Action cancel)
    {
        cancel();
        var geometry = view.Native.GetViewGeometry(true, 0);
        List<Exception> failures = new();
        // The emptiness failure is collected rather than thrown at once, so the disposal below
        // still runs.
        try { CadDrawingViewEditState.Need(geometry is { Count: > 0 }, "Native selected projection is empty/unavailable.", "VIEW_GEOMETRY_UNAVAILABLE"); }
        catch (Exception error) { failures.Add(error); }
        foreach (var item in geometry?.Distinct(ReferenceEqualityComparer.Instance) ?? Enumerable.Empty<object>()) { try { if (item is IDisposable disposable) disposable.Dispose(); } catch (Exception error) { failures.Add(error); } }
        // A single failure is rethrown with its original stack; several failures become one
        // AggregateException.
        if (failures.Count == 1) ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1) throw new AggregateException("Native projection inspection/resource release failed.", failures);
        cancel();
    }
    /// <summary>
    /// Applies the edit and returns the verified result. Before the undo point starts, a failure
    /// reports its own code as not_started. After it starts, a failure reports
    /// WRITE_OUTCOME_UNKNOWN.
    /// </summary>
    public static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        McUndoPoint? tracker = null; var committed = false;
        // Clears the field before stopping, so a second call, such as the one in the catch path
        // after a release on the success path, does nothing. Dispose runs even if Stop throws.
        void ReleaseTracker() { var current = tracker; tracker = null; if (current is not null) { try { current.Stop(); } finally { current.Dispose(); } } }
        try
        {
            // Prepare runs in its own transaction, which is closed before any mutation.
            Prepared plan; using (var tx = state.Document.Database.TransactionManager.StartTransaction()) plan = Prepare(args, state, tx, job.CheckCancellation);
            job.CheckCancellation(); CadDrawingViewEditState.Context(state);
            // committed is set as soon as the undo point starts, before the log write and the
            // native call, so a failure in either is already reported as an unknown outcome.
            tracker = new McUndoPoint(false); tracker.Start(); committed = true; log.Write(job.Operation, job.OriginalRequestId, "drawing_view_lifecycle_started", 0, operationId: job.OperationId);
            View? newChild = null;
            // The requested header was validated as the sole owned operation
            // before this StartUndoMark/protected native transaction. Its
            // native transaction still verifies every semantic mutation.
            var edit = args.Operations[0];
            // A rename changes only the single resolved target and requires TryModify to succeed
            // first.
            if (edit is RenameDrawingView345 rename) { if (!plan.Selected[0].Native.TryModify()) throw new DomainException("WRITE_FAILED", "Native view metadata cannot be modified.", false); plan.Selected[0].Native.Name = rename.Name; }
            else if (edit is SetDrawingViewSources345) foreach (var view in plan.Selected) { job.CheckCancellation(); if (!view.Native.TryModify()) throw new DomainException("WRITE_FAILED", "Native view/source relation cannot be locked after validation.", false); view.Native.Set3dEntsIds(plan.Sources); }
            else
            {
                var add = (AddDrawingViewChild345)edit; var parent = plan.Selected[0];
                var parentPlane = parent.Native.ViewPlane;
                if (!parent.Native.TryModify()) throw new DomainException("WRITE_FAILED", "Native parent view cannot be locked after validation.", false);
                // The child's plane uses the requested X and Y with the parent plane's Z and axes.
                newChild = parent.Native.CreateChildView(Direction(add.Direction), new(new Point3d(add.Origin.X, add.Origin.Y, parentPlane.Origin.Z), parentPlane.DirU, parentPlane.DirV));
                // The factory must return a new, non-null identity that was not in the before
                // snapshot.
                CadDrawingViewEditState.Need(newChild is not null && !newChild.ID.IsNull && plan.Before.Views.All(view => view.Id != newChild.ID), "Native child factory returned an invalid/existing identity.", "OBJECT_IDENTITY_MISMATCH");
                // AlignOnParent is set before insertion into the document; the name and scales are
                // set after insertion.
                newChild!.AlignOnParent = add.AlignOnParent;
                CadDrawingViewEditState.Need(newChild!.DbEntity.AddToCurrentDocument(), "Native child insertion refused.", "NATIVE_INSERT_FAILED");
                newChild.Name = add.Name; newChild.DbEntity.DScale = add.ModelScale; newChild.DbEntity.Scale = 1;
            }
            // After the native change, objects are updated and the history barrier runs.
            // BeginCommit is called before the undo point is released, and the result is then
            // verified in a fresh transaction.
            McObjectManager.UpdateAll(); job.CheckCancellation();
            ModelParameterHistoryBarrier386.Run(state, job);
            job.CheckCancellation(); job.BeginCommit(); ReleaseTracker();
            McObjectId[] detachedSources;
            StructureChange[] changes; DrawingViewLifecycleChange345[] viewChanges;
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                var after = CadDrawingViewLifecycleState345.Capture(state, tx, job.CheckCancellation);
                var childView = newChild is null ? null : after.Views.SingleOrDefault(view => view.Id == newChild.ID);
                // When a child was created, it must appear exactly once among the after views.
                CadDrawingViewEditState.Need(newChild is null || childView is not null, "Created child has no unique native drawing representation.", "OBJECT_IDENTITY_MISMATCH");
                // The callback keeps only the latest component and pair of values. When Verify
                // fails with one of the two mismatch codes, the error is rethrown with the same
                // code, message and retry flag plus fingerprints of that last compared pair; other
                // errors pass through unchanged.
                string component = "verification_entry"; JsonElement? expectedSnapshot = default; JsonElement? currentSnapshot = default;
                try { detachedSources = Verify(plan, after, edit, childView, tx, job.CheckCancellation, (name, expected, actual) => { component = name; expectedSnapshot = expected; currentSnapshot = actual; }); }
                catch (DomainException error) when (error.Error.code is "DRAWING_VIEW_UPDATE_MISMATCH" or "DOCUMENT_CONTEXT_MISMATCH") { throw new DomainException(error.Error.code, error.Error.message, error.Error.retryable, VerificationDetails(component, expectedSnapshot, currentSnapshot, job.CheckCancellation)); }
                // Only an add-child has a childView, so the cast to AddDrawingViewChild345 holds
                // here.
                if (childView is not null) Child(plan.Selected[0], childView, (AddDrawingViewChild345)edit, after, job.CheckCancellation);
                // The changed views are the selected views plus the created child, listed in
                // after-snapshot order.
                var changed = after.Views.Where(view => plan.Selected.Any(old => old.Id == view.Id) || childView?.Id == view.Id).ToArray();
                var structureChanges = new List<StructureChange>();
                var viewLifecycleChanges = new List<DrawingViewLifecycleChange345>();
                foreach (var view in changed)
                {
                    job.CheckCancellation();
                    // A rename skips the geometry check; source replacement and add-child require
                    // each changed view to still project.
                    if (edit is not RenameDrawingView345) Geometry(view, job.CheckCancellation);
                    structureChanges.Add(new(0, edit.Operation, new EntityRef(args.BridgeId, args.DocumentId, CadDrawingViewLifecycleState345.Handle(view.Entity)), "drawing_view", view.Native.Name, childView?.Id == view.Id));
                    viewLifecycleChanges.Add(CadDrawingViewLifecycleState345.Change(view, after, tx, args, job.CheckCancellation));
                }
                // The real result is checked against the same 229,376-byte limit used in
                // preflight.
                CadDrawingViewLifecycleState345.Bytes(new ModifiedStructure(args.OperationId, "committed", false, structureChanges.ToArray(), "not_guaranteed", Array.Empty<ViewportLifecycleChange>(), Array.Empty<TableStyleChange337>(), viewLifecycleChanges.ToArray()), job.CheckCancellation, 229_376);
                changes = structureChanges.ToArray(); viewChanges = viewLifecycleChanges.ToArray();
            }
            var notes = new List<string> { "Native drawing-view lifecycle retains sources and native links; recovery/Undo is not guaranteed. A section's processing inventory is separate from the view's selected sources. Multi-body model-follower edits and association-aware annotation updates require their owning routes." };
            // The history note is added only when the source plan detached some sources.
            if (detachedSources.Length > 0) notes.Add("MULTI_SOURCE_VIEW_HISTORY: The selected projections retain the requested sources and view tree, and no longer occupy one part's native history. Remaining source history was verified; refresh view/source references before further edits.");
            if (edit is SetDrawingViewSources345 && plan.Selected.Any(view => view.Metadata.GetProperty("auto_projection_plane").GetBoolean())) notes.Add("Native automatic projection may recenter its projection-plane origin after source changes; the placed view origin, scale and direction remain retained. Inspect the resulting view.");
            var result = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed", false, changes, "not_guaranteed", Array.Empty<ViewportLifecycleChange>(), Array.Empty<TableStyleChange337>(), viewChanges), context, notes.ToArray());
            // The result is recorded on the job before it is returned, so a later failure path can
            // return it in place of an error.
            job.RecordCommit(result); return result;
        }
        catch (Exception error)
        {
            // A result already recorded on the job takes precedence over the error.
            var cachedResult = job.CommittedResult; if (cachedResult is not null) return cachedResult;
            // A failure while releasing the undo point is kept for the report and not thrown.
            Exception? cleanupError = null; try { ReleaseTracker(); } catch (Exception ex) { cleanupError = ex; }
            var codeFor = error as DomainException;
            // The code is the DomainException code when there is one, CANCELLED for cancellation,
            // and MODEL_UPDATE_FAILED otherwise.
            var code = codeFor?.Error.code ?? (error is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED");
            var rejectedDiffer = error is DomainException rejectedDetail && rejectedDetail.Error.code is "DRAWING_VIEW_UPDATE_MISMATCH" or "DOCUMENT_CONTEXT_MISMATCH";
            // Once committed is set, the reported code is WRITE_OUTCOME_UNKNOWN with status
            // unknown, and the underlying code is kept in native_error. Rejection details are
            // passed through only for the two mismatch codes.
            return job.Error(committed ? "WRITE_OUTCOME_UNKNOWN" : code, committed ? "Native view lifecycle started but its complete outcome was not verified. Inspect its exact source/tree/history before another mutation; replay only the identical request." : "Native view lifecycle request failed before changes started.", committed ? "unknown" : "not_started", context, new { native_error = code, native_error_type = error.GetType().Name, native_error_message_sha256 = codeFor?.Error.message, cleanup_error_type = cleanupError?.GetType().Name, native_rejection_details = rejectedDiffer ? (object?)codeFor!.Error.details : null });
        }
    }
}

/*
 * Captures and rechecks the drawing views that follow a solid body at the end of its history, so a
 * model edit can be rejected if it disturbs them. Resolve walks back from the history terminal
 * over the view chain, checks the predecessor chain and the parent tree, and stores a JSON record
 * for each view built by State. The Verify methods later rebuild those records with geometry
 * checked and compare them to the snapshot. Inserting a feature runs in order: PrepareInsertion
 * moves End-of-Part before the views, CompleteInsertion restores it and relinks the first view,
 * and VerifyAfterInsertion confirms the result. Standalone views are handled by
 * ModelStandaloneViewFollowers353 when they were captured.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Multicad;
using Multicad.Mc3D;
using Multicad.DatabaseServices;
using Multicad.Geometry;

namespace NanoCADBridge;

internal static class ModelViewFollowers
{
    private static void Need(bool ok, string message)
    {
        if (!ok) throw new DomainException("OUT_OF_SCOPE", message);
    }
    /// <summary>
    /// LastModelItem is the history item just before the view chain, and LastHistoryItem is the
    /// history terminal at capture. With no owned views, both hold the terminal.
    /// </summary>
    internal sealed record Snapshot(McObjectId LastModelItem, McObjectId LastHistoryItem, McObjectId[] ViewIds, JsonElement Metadata, ModelStandaloneViewFollowers353.Snapshot? Standalone = null)
    {
        /// <summary>
        /// True when chain views or captured standalone views exist, so a snapshot holding only
        /// standalone views still counts.
        /// </summary>
        internal bool HasFollowers => ViewIds.Length != 0 || Standalone?.Views?.Length > 0;
    }

    internal static Snapshot Resolve(Mc3dSolid body, McObjectId[] contents, Action? cancel = null,
        bool includeStandalone = false)
    {
        ModelInventoryBudget.Ids(contents, cancel);
        var owned = contents.Where(id => { cancel?.Invoke(); return id.GetObjectOfType<DrawingView>() != null; }).ToArray();
        // With no drawing views, Metadata is an empty JSON array, so Verify returns right after
        // any standalone check.
        if (owned.Length == 0) return new(body.LastPartItemID, body.LastPartItemID, Array.Empty<McObjectId>(),
            Wire.Element(Array.Empty<object>()),
            includeStandalone ? ModelStandaloneViewFollowers353.Capture(body, owned, cancel) : null);
        var set = owned.ToHashSet();
        var chain = new HashSet<McObjectId>();
        var current = body.LastPartItemID;
        // Walks predecessors back from the terminal while they are views. For history F, V1, V2
        // with terminal V2, it visits V2 and then V1 and stops at F. A repeated id means a cycle.
        while (set.Contains(current)) { cancel?.Invoke(); Need(chain.Add(current), "Drawing view predecessor chain contains a cycle."); current = current.GetObjectOfType<DrawingView>().OrderObjBefore; }
        // Matching counts proves that every view lies in one unbroken run at the end of history.
        // The item reached after the run, F in the example, must exist in contents and becomes
        // LastModelItem.
        Need(chain.Count == owned.Length && !current.IsNull && contents.Contains(current), "Drawing views must form a terminal history chain after the model feature.");
        Need(owned.Where(id => id.GetObjectOfType<DrawingView>().ParentViewID.IsNull).ToArray().Length != 0, "Drawing views require a root projection or section.");
        foreach (var id in owned)
        {
            cancel?.Invoke();
            var view = id.GetObjectOfType<DrawingView>();
            var chain1 = new HashSet<McObjectId>();
            var scan = id;
            // Climbs to the top ancestor, and every parent must be an owned view. A root view
            // skips the loop, so its RootViewID must be its own id.
            while (!scan.GetObjectOfType<DrawingView>().ParentViewID.IsNull)
            { cancel?.Invoke(); Need(chain1.Add(scan), "Drawing view parent tree contains a cycle."); scan = scan.GetObjectOfType<DrawingView>().ParentViewID; Need(set.Contains(scan), "Drawing view parent is outside the retained group."); }
            Need(view.RootViewID == scan, "Drawing view root and parent tree disagree.");
            // ChildViews must equal, as a set, exactly the owned views that name this view as
            // parent, so a missing or an extra child reference fails.
            Need(view.ChildViews != null && view.ChildViews.ToHashSet().SetEquals(owned.Where(child => { cancel?.Invoke(); return child.GetObjectOfType<DrawingView>().ParentViewID == id; })), "Drawing view child references are incomplete.");
        }
        // Geometry is not inspected here. Verify passes true, which only adds a check and no
        // fields, so the records stay comparable.
        return new(current, body.LastPartItemID, owned, State(body, owned, false, cancel),
            includeStandalone ? ModelStandaloneViewFollowers353.Capture(body, owned, cancel) : null);
    }
    private static object Plane(Plane3d plane) => new
    {
        origin = new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z }, dir_u = new[] { plane.DirU.X, plane.DirU.Y, plane.DirU.Z },
        dir_v = new[] { plane.DirV.X, plane.DirV.Y, plane.DirV.Z }, normal = new[] { plane.Normal.X, plane.Normal.Y, plane.Normal.Z },
    };
    /// <summary>
    /// Builds one record per view in the given order and throws at the first view that fails a
    /// health or linkage check.
    /// </summary>
    private static JsonElement State(Mc3dSolid body, McObjectId[] views, bool inspectGeometry, Action? cancel = null)
    {
        var result = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var id in views)
        {
            cancel?.Invoke();
            var view = id.GetObjectOfType<DrawingView>();
            // A view must belong to this body, report Ok, be unsuppressed, update automatically
            // and carry an empty 2D break list.
            Need(view is not null && view.ID == id && view.HostSolidID == body.ID && view.Status.ToString() == "Ok" && !view.IsSuppressed &&
                view.EnableAutoUpdate && view.Attached2dBreaks is { Length: 0 }, "Only healthy, unbroken associative model views may follow an edited body.");
            // The view must project exactly one top-level entity, and it must be this body.
            var projections = view!.GetTop3dEntitiesInView(); Need(projections is { Count: 1 } && projections.Single() == body.ID, "Drawing view must retain this one source body.");
            var children = view.ChildViews; Need(children != null && children.All(child => { cancel?.Invoke(); return views.Contains(child); }), "Drawing view children must remain inside the retained group.");
            JsonElement? sectionState = null;
            if (!view.SectionID.IsNull)
            {
                var section = view.SectionID.GetObjectOfType<Section>();
                // A live section is refused along with an unhealthy one. Its own state goes into
                // the construction field.
                Need(section != null && section.Status.ToString() == "Ok" && !section.LiveSectionEnabled, "The dependent section must be healthy and non-live.");
                var sectioned = section.GetTop3dEntitiesForSectioning();
                Need(sectioned is { Count: 1 } && sectioned.Single() == body.ID, "The dependent section must retain this source body.");
                // A no-op callback is passed when the caller supplied none.
                sectionState = SectionViewState.Read(section, cancel ?? (() => { }));
            }
            else Need(!view.IsBasedOnSection && !view.IsSlice && !view.DependsOnSlice, "Section-derived view has no addressable section definition.");
            if (inspectGeometry)
            {
                cancel?.Invoke();
                var geometry = view.GetViewGeometry(true, 0);
                cancel?.Invoke();
                Need(geometry is { Count: > 0 }, "Updated drawing view geometry is empty or unavailable.");
            }
            result.Add(new
            {
                id = id.ToString(), name = view.Name, previous = view.OrderObjBefore.ToString(),
                root_view = view.RootViewID.ToString(),
                parent_view = view.ParentViewID.ToString(),
                children = children.Select(x => x.ToString()).OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                source_body = projections is { Count: 1 } ? projections.Single().ToString() : string.Empty,
                direction = view.DirectionType.ToString(), scale = view.DbEntity.DScale, target_scale = view.DbEntity.Scale,
                view_plane = Plane(view.ViewPlane), projection_plane = Plane(view.ProjPlane),
                show_hidden = view.ShowHiddenLines, show_hatches = view.ShowHatches, show_tangent_edges = view.ShowTangentEdges,
                construction = sectionState, is_slice = view.IsSlice, based_on_section = view.IsBasedOnSection, dependent_slice = view.DependsOnSlice,
            });
            // Each finished record is charged against the inventory budget.
            budget.Add(result[^1]);
        }
        return Wire.Element(result);
    }
    internal static void Verify(Mc3dSolid body, Snapshot before, Action? cancel = null,
        bool refreshStandalone = false)
    {
        // Standalone views are checked first, even when there are no chain views.
        if (before.Standalone is { } action)
            ModelStandaloneViewFollowers353.Verify(body, action, before.ViewIds, cancel, refreshStandalone);
        if (before.ViewIds.Length == 0) return;
        var history = ModelInventoryBudget.History(body, cancel);
        // The terminal must still be the same item, and every retained view must still be in
        // history.
        Need(history is not null && body.LastPartItemID == before.LastHistoryItem && before.ViewIds.All(history.Contains), "Drawing view history membership changed.");
        var metadata = State(body, before.ViewIds, true, cancel);
        // Any difference in identity, settings, planes, section state or links from the captured
        // records fails.
        Need(ModelParameterSnapshot.Equivalent(before.Metadata, metadata), "Drawing view identities, settings or source links changed after model rebuild.");
    }

    internal static void CheckStandalone(Mc3dSolid body, Snapshot before, Action? cancel = null)
    {
        if (before.Standalone is { } action)
            ModelStandaloneViewFollowers353.Verify(body, action, before.ViewIds, cancel, false);
    }

    internal static void PrepareStandaloneRefresh(Mc3dSolid body, Snapshot before, Action? cancel = null)
    {
        if (before.Standalone is { } action)
            ModelStandaloneViewFollowers353.PrepareRefresh(body, action, cancel);
    }

    internal static void VerifyConstruction(Mc3dSolid body, Snapshot before, McObjectId construction, Action? cancel = null, bool refreshStandalone = false)
    {
        if (before.Standalone is { } action)
            ModelStandaloneViewFollowers353.Verify(body, action, before.ViewIds, cancel, refreshStandalone);
        var history = ModelInventoryBudget.History(body, cancel);
        var sketch = construction.GetObjectOfType<PlanarSketch>();
        // The terminal may stay unchanged or become the new sketch, but the sketch must be hosted
        // by this body and present in history.
        Need(sketch != null && sketch.ID == construction && sketch.HostSolidID == body.ID && history.Contains(construction) &&
             (body.LastPartItemID == before.LastHistoryItem || body.LastPartItemID == construction),
            "Only the exact new owned sketch may extend construction history.");
        // Checks by set equality that the history contains exactly the same drawing views as
        // before, no more and no fewer.
        var current = history.Where(id => { cancel?.Invoke(); return id.GetObjectOfType<DrawingView>() != null; }).ToHashSet();
        Need(current.SetEquals(before.ViewIds), "Creating supported construction changed the retained drawing view inventory.");
        if (before.ViewIds.Length != 0)
        {
            var metadata = State(body, before.ViewIds, true, cancel);
            Need(ModelParameterSnapshot.Equivalent(before.Metadata, metadata),
                "Creating supported construction changed retained drawing view identities/settings/geometry/source links.");
        }
    }

    internal static Result WithWarnings(Result result, params Snapshot[] snapshots) =>
        ModelStandaloneViewFollowers353.Warnings(result, snapshots);
    internal static Result ReserveWarnings(Result result, params Snapshot[] snapshots) =>
        ModelStandaloneViewFollowers353.Reserve(result, snapshots);
    internal static bool OwnsDependent(Snapshot views, McObjectId id) =>
        ModelStandaloneViewFollowers353.OwnsDependent(views.Standalone, id);

    internal static void PrepareInsertion(Snapshot before, bool tryOnly)
    {
        if (before.ViewIds.Length == 0) return;
        var last = before.LastModelItem.GetObjectOfType<HistoryItem>();
        // Making LastModelItem the last part item places a new feature between it and the first
        // view. tryOnly is forwarded as given.
        Need(last is not null && last.SetAsLastPartItem(tryOnly), "Native End-of-Part cannot move before the drawing view chain.");
    }

    internal static void CompleteInsertion(Snapshot before, McObjectId featureId)
    {
        if (before.ViewIds.Length == 0) return;
        var restore = before.LastHistoryItem.GetObjectOfType<HistoryItem>();
        // Moves End-of-Part back to the terminal view that was recorded at capture.
        Need(restore is not null && restore.SetAsLastPartItem(false), "Native End-of-Part could not restore the terminal drawing view.");
        // The first view is the only record whose previous field is LastModelItem. Single throws
        // unless exactly one record matches.
        var first = before.Metadata.EnumerateArray().Single(node => node.GetProperty("previous").GetString() == before.LastModelItem.ToString()).GetProperty("id").GetString()!;
        // Relinks that first view so the inserted feature becomes its predecessor and the chain
        // stays terminal.
        Need(before.ViewIds.Single(id => id.ToString() == first).GetObjectOfType<DrawingView>()!.SetOrderObjBefore(featureId, false), "Drawing view did not accept the inserted feature as predecessor.");
    }

    internal static void VerifyAfterInsertion(Mc3dSolid body, Snapshot before, McObjectId featureId, Action? cancel = null,
        bool refreshStandalone = false)
    {
        if (before.Standalone is { } action)
            ModelStandaloneViewFollowers353.Verify(body, action, before.ViewIds, cancel, refreshStandalone);
        if (before.ViewIds.Length == 0)
        {
            // With no chain views, nothing follows the feature, so it must itself be the terminal.
            Need(body.LastPartItemID == featureId,
                "Inserted feature must remain the actual history terminal; standalone views are not appended to it.");
            return;
        }

        var history = ModelInventoryBudget.History(body, cancel);
        // Re-resolving the full history revalidates the chain, parent tree and children.
        // Standalone views are not captured again.
        var resolved = Resolve(body, history!.ToArray(), cancel);
        Need(resolved.LastModelItem == featureId && resolved.LastHistoryItem == before.LastHistoryItem && resolved.ViewIds.ToHashSet().SetEquals(before.ViewIds),
            "New feature did not become the predecessor of the unchanged terminal view chain.");
        var root = before.Metadata.EnumerateArray().Single(node => node.GetProperty("previous").GetString() == before.LastModelItem.ToString()).GetProperty("id").GetString()!;
        var metadata = State(body, before.ViewIds, true, cancel);
        // The first view's previous field legitimately changes, for example from F to the new
        // feature N. It is nulled in both copies so that every other field must still match.
        JsonElement Strip(JsonElement value)
        {
            var copy = System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText())!.AsArray();
            foreach (var node in copy) if (node!["id"]!.GetValue<string>() == root) node["previous"] = null;
            return Wire.Element(copy);
        }
        Need(ModelParameterSnapshot.Equivalent(Strip(before.Metadata), Strip(metadata)),
            "Drawing view identity, settings, source or projection chain changed after insertion.");
    }
}

/*
 * Guards sketch writes against drawing-view cut sketches, and checks that a drawing-view update
 * released selected projections from their former solid hosts only in the permitted way. Observe
 * compares a before and an after snapshot and marks selected views whose host_solid or previous
 * changed, enforcing the single-host to multi-source rule for each. It then rebuilds each affected
 * body's expected contents, last entry and node JSON without those views, and compares them with
 * the after snapshot. ExpectedView uses the returned Plan to null host_solid and previous in the
 * expected metadata of released views.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class DrawingViewSketchWriteScope282 {
    /// <summary>
    /// Rejects a sketch in any of these cases: it is flagged as a local or drawing-view cut, it
    /// carries a non-null local or outer cut view id, or its parent resolves to a DrawingView. The
    /// exception details echo every tested value, with null ids reported as null.
    /// </summary>
    internal static void RequireSupported(PlanarSketch sketch) {
        bool localCut = sketch.IsLocalCutSketch;
        bool drawingViewCut = sketch.IsDrawingViewCutSketch;
        McObjectId viewForLocalCut = sketch.ViewIdForLocalCut;
        McObjectId viewForOuterCut = sketch.ViewIdForOuterCut;
        McObjectId parentId = sketch.DbEntity.ParentId;
        // viewOwned only matters when none of the cut markers apply, so it catches plain sketches
        // under a DrawingView parent. Either the type test on the id or a successful lookup is
        // enough.
        bool viewOwned = !localCut &&
            !drawingViewCut &&
            viewForLocalCut.IsNull &&
            viewForOuterCut.IsNull &&
            !parentId.IsNull &&
            (parentId.IdentifiesObjectOfType<DrawingView>() ||
                parentId.GetObjectOfType<DrawingView>() is not null);
        if (localCut || drawingViewCut || !viewForLocalCut.IsNull ||
               !viewForOuterCut.IsNull || viewOwned)
            throw new DomainException(
                "UNSUPPORTED_DRAWING_VIEW_CUT_WRITE",
                "Writes to local/outer-cut or drawing-view-owned sketches are excluded.",
                false,
                new {
                    sketch = sketch.ID.ToString(),
                    localCut,
                    drawingViewCut,
                    viewForLocalCut = viewForLocalCut.IsNull ? null : viewForLocalCut.ToString(),
                    viewForOuterCut = viewForOuterCut.IsNull ? null : viewForOuterCut.ToString(),
                    parentId = parentId.IsNull ? null : parentId.ToString(),
                    viewOwned
                });
    }
}

internal static class DrawingViewSourceHistory349 {
    /// <summary>
    /// Expected post-release history of one body: contents without the released views, the
    /// recomputed last entry, and node JSON with predecessor links rewritten.
    /// </summary>
    internal sealed record BodyState(McObjectId[] Contents, McObjectId Last, System.Text.Json.JsonElement Nodes);
    /// <summary>
    /// Detached holds the released selected views. Bodies maps each body that held one of them to
    /// its expected state.
    /// </summary>
    internal sealed record Plan(HashSet<McObjectId> Detached, Dictionary<McObjectId, BodyState> Bodies);

    /// <summary>
    /// Returns null for an explicit JSON null. GetProperty throws when the key is absent, so every
    /// metadata record must carry the field.
    /// </summary>
    static string Field(CadDrawingViewEditState.View view, string name) {
        var property = view.Metadata.GetProperty(name);
        return property.ValueKind == System.Text.Json.JsonValueKind.Null
            ? null : view.Metadata.GetProperty(name).GetString();
    }
    /// <summary>
    /// Ordinal comparison: two nulls compare equal, and null never equals a string.
    /// </summary>
    static bool Equal(string first, string second) => string.Equals(first, second, StringComparison.Ordinal);
    static void Check(bool ok, string message) =>
        CadDrawingViewEditState.Need(ok, message, "DRAWING_VIEW_UPDATE_MISMATCH");

    internal static Plan Observe(
        CadDrawingViewEditState.Snapshot before, CadDrawingViewEditState.Snapshot after,
        CadDrawingViewEditState.View[] selected, McObjectId[] sources, Action cancel) {
        var selectedIds = selected.Select(static view => view.Id).ToHashSet();
        var allowedHosts = sources.Select(static id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        var oldResults = before.Views.Where(view => selectedIds.Contains(view.Id))
            .ToDictionary(static view => view.Id.ToString(), StringComparer.Ordinal);
        var detached = new HashSet<McObjectId>();
        foreach (var old in before.Views.Where(view => selectedIds.Contains(view.Id))) {
            cancel();
            // SingleOrDefault throws when the after snapshot holds the id twice, and yields null
            // when the id is gone, which Check rejects.
            var replacement = after.Views.SingleOrDefault(view => view.Id == old.Id);
            Check(replacement is not null, "A selected projection has no unique retained representation.");
            var host = Field(old, "host_solid");
            var previous = Field(old, "previous");
            // Views whose host and predecessor are both unchanged are left out of the plan.
            if (!Equal(host, Field(replacement, "host_solid")) || !Equal(previous, Field(replacement, "previous"))) {
                var oldSources = old.Metadata.GetProperty("sources")
                    .EnumerateArray().Select(static id => id.GetString()).ToArray();
                // Example: a view with sources [S1] and host S1 passes when the call's sources are
                // [S1, S2] and the replacement has neither a host nor a predecessor.
                Check(host is not null && sources.Length > 1 && allowedHosts.Contains(host) && oldSources.Length == 1 && Equal(oldSources[0], host) &&
                    Field(replacement, "host_solid") is null && Field(replacement, "previous") is null,
                    "Only a verified single-host to retained-host multi-source projection may release its host and assigned predecessor together.");
                var formerHost = before.Bodies.SingleOrDefault(body => body.Model && Equal(body.Id.ToString(), host));
                Check(formerHost is not null && formerHost.Contents.Contains(old.Id),
                    "The former host does not contain the selected projection in its captured native history.");
                // The predecessor must be the host itself or another selected view on the same
                // host, so the release never cuts into a chain outside the selection.
                var predecessorStays = previous is not null && oldResults.TryGetValue(previous, out var predecessor) &&
                    Equal(Field(predecessor, "host_solid"), host);
                Check(Equal(previous, host) || predecessorStays,
                    "The released view predecessor is outside its explicitly selected ordinary host group.");
                detached.Add(old.Id);
            }
        }
        // All selected views on a released host must have been released together; a partial
        // transition on one host fails here.
        foreach (var old in before.Views.Where(view => detached.Contains(view.Id))) {
            cancel();
            var host = Field(old, "host_solid");
            var cut = before.Views.Where(view => selectedIds.Contains(view.Id) && Equal(Field(view, "host_solid"), host));
            Check(cut.All(view => detached.Contains(view.Id)),
                "Selected projections on one former host did not complete the same multi-source history transition.");
        }

        var bodies = new Dictionary<McObjectId, BodyState>();
        foreach (var old in before.Bodies) {
            cancel();
            var removed = old.Contents.Where(detached.Contains).ToHashSet();
            if (removed.Count == 0) continue;
            var replacement = after.Bodies.SingleOrDefault(body => body.Entity == old.Entity && body.Id == old.Id);
            Check(replacement is not null, "The former source host lost its unique retained body identity.");
            var contents = old.Contents.Where(id => !removed.Contains(id)).ToArray();
            // The last entry is recomputed with Skip, using the removed set and the old
            // predecessor map.
            var last = CadDrawingViewEditState.Skip(old.Last, removed, old.Previous);
            var byId = old.Contents.ToDictionary(static id => id.ToString(), StringComparer.Ordinal);
            var removedJson = removed.Select(static id => id.ToString()).ToHashSet(StringComparer.Ordinal);
            var nodes = new List<System.Text.Json.JsonElement>();
            foreach (var node in old.Nodes.EnumerateArray()) {
                cancel();
                if (removedJson.Contains(node.GetProperty("id").GetString())) continue;
                var copy = System.Text.Json.Nodes.JsonNode.Parse(node.GetRawText())!.AsObject();
                // Example: with contents A, B, C where C's previous is B and B is released, C's
                // node is kept and its previous becomes Skip of B, written as null when that is a
                // null id.
                if (old.Previous.TryGetValue(byId[node.GetProperty("id").GetString()], out var previous) && removed.Contains(previous)) {
                    var skipped = CadDrawingViewEditState.Skip(previous, removed, old.Previous);
                    copy["previous"] = skipped.IsNull ? null : skipped.ToString();
                }
                nodes.Add(System.Text.Json.JsonSerializer.SerializeToElement(copy, Wire.Json));
            }
            var nodesElement = Wire.Element(nodes);
            // Contents are compared as sets, while the last entry must match exactly and the nodes
            // must be equivalent under ModelParameterSnapshot.Equivalent.
            Check(contents.ToHashSet().SetEquals(replacement.Contents) && replacement.Last == last &&
                ModelParameterSnapshot.Equivalent(nodesElement, replacement.Nodes),
                "Multi-source view release changed body history beyond the exact selected views and their predecessor bypass.");
            bodies.Add(old.Id, new BodyState(contents, last, nodesElement));
        }
        // No body in the after snapshot may list a released view, including bodies that were never
        // its host.
        var acquired = after.Bodies.SelectMany(static body => body.Contents).ToHashSet();
        Check(!detached.Overlaps(acquired), "A released multi-source view still occupies a body history or acquired another host.");
        return new Plan(detached, bodies);
    }

    /// <summary>
    /// Views outside the plan keep their expected metadata unchanged; released ones must show
    /// neither a host nor a predecessor.
    /// </summary>
    internal static void ExpectedView(System.Text.Json.Nodes.JsonObject expected, McObjectId id, Plan plan) {
        if (!plan.Detached.Contains(id)) return;
        expected["host_solid"] = null;
        expected["previous"] = null;
    }
}

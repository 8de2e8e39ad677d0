/*
 * Captures a solid part's history, driver variables, sketches and profiles as JSON snapshots, then
 * checks that a feature suppression left everything it did not target unchanged. Capture is called
 * once before the change and once after it. It fails with a DomainException on any ownership or
 * completeness gap. An optional recovery context replaces the completeness and health checks with
 * recovery-specific ones and supplies the affected and pending sets. Verify masks the selected
 * feature, pending nodes and the affected closure, then compares the masked snapshots. It returns
 * any warnings about constraint inventories that could not be read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Multicad.Mc3D.Operations;
using Multicad.Symbols;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class ModelFeatureSuppressionState414
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable analysis treat the checked value as
    /// non-null after a call such as Need(x != null, ...), so later lines can use it without a null
    /// check.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// Produces a sorted, case-insensitively distinct key list after the budget call. For example,
    /// keys "b", "A", "a" become "b", "A" after Distinct keeps the first of each case group, then
    /// "A", "b" after sorting.
    /// </summary>
    private static string[] Ids(IEnumerable<McObjectId> ids, Action cancel)
    { ModelInventoryBudget.Ids(ids, cancel); return ids.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(); }

    /// <summary>
    /// Builds a Snapshot in which lists are sorted and arrays normalized, so a Capture before
    /// suppression and one after it can be compared structurally by Verify. A null recovery means
    /// the strict path: history must be complete and projected sources healthy.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body, ObjectId representation, McObjectId selected,
        ModelViewFollowers.Snapshot views, ModifyArguments args, DocumentState state, Transaction tx, Action cancel,
        ModelFeatureSuppressionRecovery420.Context? recovery = null)
    {
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var nativeHistory = ModelInventoryBudget.History(body, cancel).ToArray();
        // The query names only the representation's normalized handle, and only the first item the
        // reader returns is used.
        var query = new Arguments(args.BridgeId, args.DocumentId, args.ExpectedRevision, 100, null, null, null, Handles: new[] { Validation.NormalizeHandle(representation.Handle.ToString()) });
        var ms = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var item = Wire.Element(ModelHistoryReader.Read(query, state, tx, ms, args.BridgeId, CancellationToken.None, cancel))
            .GetProperty("items")[0];
        ProjectedHistorySources.Source[]? pathEvidence = null;
        NativePathSources.Inspection? pathRecovery = null;
        // On the recovery path, the projected sources read here are kept and reused later, so they
        // are not read twice.
        if (recovery != null)
        {
            pathEvidence = ProjectedHistorySources.Read(body, nativeHistory, state, tx, cancel);
            pathRecovery = ModelFeatureSuppressionRecovery420.RequireHistory(
                body, nativeHistory, pathEvidence, recovery, cancel, true);
        }
        if (recovery is null)
        {
            bool complete = item.GetProperty("complete").GetBoolean();
            Need(complete, "HISTORY_UNAVAILABLE",
                "Nonterminal suppression needs complete typed history and actual native source bindings.");
        }
        // Nodes are sorted by mc_id on the strict path, so their order does not depend on reader
        // enumeration. The recovery path takes the nodes that the recovery helper observes
        // instead.
        var nodes = recovery is null
            ? Wire.Element(item.GetProperty("nodes").EnumerateArray().OrderBy(node => node.GetProperty("mc_id").GetString(), StringComparer.OrdinalIgnoreCase).ToArray())
            : ModelFeatureSuppressionRecovery420.ObservedNodes(item.GetProperty("nodes"), nativeHistory, pathRecovery, pathEvidence, cancel);
        var graph = ModelDependencyGraph410.Nodes(nodes, nativeHistory, cancel);
        var variables = Wire.Element(ModelVariablesReader.Read(query, state, tx, ms, args.BridgeId, CancellationToken.None, cancel));
        var drivers = new List<JsonElement>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var driver in variables.GetProperty("variables").EnumerateArray())
        {
            cancel();
            // Each variable row is copied into a mutable node so its downstream id arrays can be
            // sorted in place. For example, ["b","A"] becomes ["A","b"], so only real link changes
            // make before and after differ.
            var row = JsonNode.Parse(driver.GetRawText())!.AsObject();
            foreach (var field in new[] { "downstream_variables", "downstream_objects" })
                if (row[field] is JsonArray arr) row[field] = JsonSerializer.SerializeToNode(
                    arr.Select(id => id!.GetValue<string>()).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(), Wire.Json);
            drivers.Add(Wire.Element(row));
        }
        var sources = pathEvidence ?? ProjectedHistorySources.Read(body, nativeHistory, state, tx, cancel);
        // The health check runs only on the strict path. On the recovery path, the source evidence
        // was already validated by RequireHistory.
        if (recovery is null) ProjectedHistorySources.Healthy(nativeHistory, sources);
        var model = Wire.Element(new
        {
            mc_id = Key(body.ID),
            last_part_item_id = Key(body.LastPartItemID),
            owner_document_id = Key(owner.ID),
            mc_document_id = variables.GetProperty("mc_document_id"),
            drivers = drivers.OrderBy(value => value.GetProperty("mc_id").GetString(), StringComparer.OrdinalIgnoreCase).ToArray(),
            projected_sources = sources,
            native_path_source_object_ids = (recovery is null
                ? NativePathSources.Read(nativeHistory, cancel) : pathRecovery!.Sources)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            nodes = graph
        });
        var sketches = new List<object>();
        var profiles = new List<object>();
        var observedSketches = new HashSet<McObjectId>();
        var constraints = new Dictionary<string, JsonElement?>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        // History is walked in key order, so the sketches and profiles lists come out in the same
        // order on both captures.
        foreach (var id in nativeHistory.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            var history = id.GetObjectOfType<HistoryItem>();
            if (history is null) continue;
            // A sketch or profile with no host solid is accepted as document-level construction.
            // Any other history item must be hosted by this body.
            var unboundConstruction = history.HostSolidID.IsNull
                && (id.GetObjectOfType<PlanarSketch>() != null || id.GetObjectOfType<SketchProfile>() != null);
            Need(history.ID == id && (history.HostSolidID == body.ID || unboundConstruction)
                && history.DbEntity.Document?.ID == owner.ID && !history.IsBeyondEndOfPart,
                "DEPENDENCY_OWNERSHIP_MISMATCH", "Every retained history item must remain in this actual part owner before End-of-Part.");
            if (ModelFeatureReorderState345.Forming(id))
            {
                // Single throws unless the graph holds exactly one row for this id. A forming
                // feature must also carry a parameters object.
                var graphRow = graph.EnumerateArray().Single(node => node.GetProperty("mc_id").GetString() == Key(id));
                var parameters = graphRow.GetProperty("parameters");
                Need(parameters.ValueKind == JsonValueKind.Object,
                    "MODEL_PARAMETERS_UNAVAILABLE", "A retained forming feature lacks its public typed design observation.");
            }
            if (id.GetObjectOfType<PlanarSketch>() is { } sketch) ObserveSketch(sketch);
            if (id.GetObjectOfType<SketchProfile>() is { } profile)
            {
                // The parent sketch must belong to the same document and either have no host or be
                // hosted by this body. It is checked here before its geometry is observed.
                var parent = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
                Need(parent is not null && parent.ID == profile.ParentSketchID
                    && parent.DbEntity.Document?.ID == owner.ID
                    && (((HistoryItem)parent).HostSolidID.IsNull || ((HistoryItem)parent).HostSolidID == body.ID),
                    "PROFILE_OWNERSHIP_MISMATCH", "A retained profile lacks its actual same-owner parent sketch or has foreign part affinity.");
                var consumers = ModelProfileConsumers410.Capture(profile, owner, cancel, recovery?.Affected);
                ModelProfileConsumers410.RequireBody(consumers, body);
                // The parent may already have been observed as its own history item. ObserveSketch
                // then re-checks and returns its geometry without adding a second row, and its
                // frame is used to read every loop of this profile.
                var parentGeometry = ObserveSketch(parent);
                var areas = profile.GetContours(false);
                Need(areas != null, "PROFILE_GEOMETRY_UNAVAILABLE", "Retained selected profile areas are unavailable.");
                var holes = new List<object>();
                // Contour areas and their loops are disposed in finally blocks even when a Need
                // check throws. Distinct by reference ensures an object that appears twice is
                // disposed only once.
                try
                {
                    foreach (var area in areas)
                    {
                        cancel();
                        Need(area != null, "PROFILE_GEOMETRY_UNAVAILABLE", "A retained selected area is unavailable.");
                        using var outer = area.External;
                        var external = ModelProfileElementsReader358.Loop(outer, parentGeometry.GetProperty("frame"), cancel);
                        var internalLoops = area.Internal;
                        Need(internalLoops != null, "PROFILE_GEOMETRY_UNAVAILABLE", "Retained profile hole inventory is unavailable.");
                        try
                        {
                            // ToArray forces the lazy Select over the internal loops to run inside
                            // the try block, before those loops are disposed in the finally block.
                            holes.Add(new
                            {
                                external,
                                holes = internalLoops.Select(hole =>
                                {
                                    cancel();
                                    return ModelProfileElementsReader358.Loop(hole, parentGeometry.GetProperty("frame"), cancel);
                                }).ToArray()
                            });
                        }
                        finally
                        {
                            foreach (var disposable in internalLoops.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) disposable.Dispose();
                        }
                    }
                }
                finally
                {
                    foreach (var disposable in areas.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) disposable.Dispose();
                }
                // The plane's coordinates are copied into new arrays while the plane is still in
                // scope, before the using disposes it.
                using var plane = profile.Plane;
                profiles.Add(new
                {
                    profile_id = Key(id),
                    parent_sketch_id = Key(profile.ParentSketchID),
                    owner_document_id = Key(owner.ID),
                    host_solid_id = ModelProfileDiscovery348.Id(profile.HostSolidID),
                    name = profile.Name,
                    dependent_feature_id = ModelProfileDiscovery348.Id(profile.Dependent3dFeatureID),
                    consumers = consumers.Consumers,
                    sketch = parentGeometry,
                    areas = holes.ToArray(),
                    local_plane = new { origin = new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z }, normal = new[] { plane.Normal.X, plane.Normal.Y, plane.Normal.Z } }
                });
            }
        }
        if (recovery != null)
            ModelFeatureSuppressionRecovery420.RequireClosureOwnership(body, selected, nativeHistory, views, cancel);
        // The affected set comes from the recovery context when one is given. Otherwise it is the
        // owned dependency closure of the selected feature, including view followers.
        var affected = recovery?.Affected ?? ModelDependencyGraph410.OwnedClosure(
            body, new[] { selected }, cancel, views);
        // Warnings are de-duplicated, so the repeated constraint warning text appears once however
        // many sketches produced it.
        var result = new Snapshot(
            model,
            Wire.Element(new { nodes = graph, sketches, profiles }),
            constraints, affected,
            warnings.Distinct(StringComparer.Ordinal).ToArray(), recovery?.Pending);
        // The finished model and construction are passed to the same budget that received each
        // sketch geometry read.
        budget.Add(new { result.Model, result.Construction });
        return result;

        // This local function captures owner, body, budget and the collection lists. Ownership and
        // geometry completeness are checked on every call, but a sketch's row and constraint entry
        // are recorded only the first time it is seen.
        JsonElement ObserveSketch(PlanarSketch sketch)
        {
            Need(sketch.DbEntity.Document?.ID == owner.ID
                && (((HistoryItem)sketch).HostSolidID.IsNull || ((HistoryItem)sketch).HostSolidID == body.ID)
                && !sketch.IsInEditMode,
                "SKETCH_OWNERSHIP_MISMATCH", "A retained sketch needs its actual same-owner document construction or selected-part affinity outside edit mode.");
            var geometry = Wire.Element(SketchGeometryReader.Read(sketch, cancel, budget.Add));
            Need(geometry.GetProperty("geometry_details_complete").GetBoolean(), "SKETCH_GEOMETRY_UNAVAILABLE", "Retained sketch geometry is incomplete.");
            // The early return keeps a repeated sketch from being added twice. Adding it twice
            // would also make constraints.Add throw on the duplicate key.
            if (!observedSketches.Add(sketch.ID)) return geometry;
            var objects = sketch.GetContainingObjects(true, true, true);
            Need(objects != null, "SKETCH_BINDING_UNAVAILABLE", "Retained sketch membership is unavailable.");
            sketches.Add(new
            {
                id = Key(sketch.ID),
                owner_document_id = Key(owner.ID),
                host_solid_id = ModelProfileDiscovery348.Id(((HistoryItem)sketch).HostSolidID),
                name = ((HistoryItem)sketch).Name,
                planar_entity_id = ModelProfileDiscovery348.Id(sketch.PlanarEntityID),
                geometry,
                containing_object_ids = Ids(objects, cancel)
            });
            JsonElement? value = null;
            // Cancellation is rethrown. Any other failure becomes a warning and a null value, so
            // the sketch is still recorded but its constraints are not compared.
            try { value = ModelSketchConstraintObservation353.Read(body, sketch, cancel); }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                warnings.Add("SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: " +
                    "Native sketch constraints could not be enumerated. This is not an empty-network or complete " +
                    "constraint-preservation claim; actual sketch geometry, source/feature identities and owning " +
                    "drivers remain checked. This readonly observation does not itself request a setter or solver.");
            }
            // A null entry is still stored, so the constraint key sets of the two captures stay
            // comparable.
            constraints.Add(Key(sketch.ID), value);
            // A readable but incomplete observation raises the same warning as a failed read.
            if (value is { } observed && !ModelSketchConstraintObservation353.Complete(observed))
                warnings.Add("SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: " +
                    "Native sketch constraints could not be enumerated. This is not an empty-network or complete " +
                    "constraint-preservation claim; actual sketch geometry, source/feature identities and owning " +
                    "drivers remain checked. This readonly observation does not itself request a setter or solver.");
            return geometry;
        }
    }

    /// <summary>
    /// Model holds the part-level JSON and Construction holds graph nodes, sketches and profiles.
    /// Constraints is keyed by sketch id, and a null value means unread. Affected is the closure
    /// that is allowed to change, and Pending lists nodes handled by recovery.
    /// </summary>
    internal sealed record Snapshot(
        JsonElement Model,
        JsonElement Construction,
        Dictionary<string, JsonElement?> Constraints,
        HashSet<string> Affected,
        string[] Warnings,
        HashSet<string>? Pending = null);

    /// <summary>
    /// Returns the model with its nodes passed through ProtectedNodes for the affected set. Pending
    /// nodes and the selected node get marker statuses, so their legitimate changes do not count as
    /// differences.
    /// </summary>
    private static JsonElement Protected(Snapshot snapshot, IReadOnlySet<string> affected, McObjectId selected, Action cancel)
    {
        var model = JsonNode.Parse(snapshot.Model.GetRawText())!.AsObject();
        var nodes = JsonNode.Parse(ModelDependencyGraph410.ProtectedNodes(
            snapshot.Model, affected, cancel: cancel).GetRawText())!.AsArray();
        foreach (var node in nodes)
        {
            cancel();
            var id = node!["mc_id"]!.GetValue<string>();
            if (snapshot.Pending?.Contains(id) == true) node["status"] = "pending_recovery_verified_separately";
            // The selected node is checked after the pending one, so its marker wins when an id is
            // both. Its suppressed flag is nulled because this flag is the value expected to
            // change.
            if (id == Key(selected))
            {
                node["suppressed"] = null;
                node["status"] = "selected_suppression_verified_separately";
            }
        }
        model["nodes"] = nodes;
        return Wire.Element(model);
    }

    /// <summary>
    /// Throws MODEL_STATE_UNAVAILABLE on any unexpected difference between the two captures. Both
    /// sides are masked with before.Affected, so the same nodes are excluded from each. Returns the
    /// combined, de-duplicated warnings.
    /// </summary>
    internal static string[] Verify(Snapshot before, Snapshot after, McObjectId selected, Action cancel)
    {
        Need(ModelParameterSnapshot.Equivalent(Protected(before, before.Affected, selected, cancel), Protected(after, before.Affected, selected, cancel)),
            "MODEL_STATE_UNAVAILABLE", "Nonterminal suppression changed a retained feature/source/profile/driver/formula link, an unselected suppression choice or native order.");
        // Sketches outside the affected closure count as stationary and are passed to
        // ProtectPartDerived along with the affected set.
        var stationary = before.Construction.GetProperty("sketches").EnumerateArray()
            .Select(row => row.GetProperty("id").GetString()!)
            .Where(id => !before.Affected.Contains(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        JsonElement Construction(Snapshot value)
        {
            var protectedValue = JsonNode.Parse(ModelDependencyGraph410.ProtectPartDerived(
                value.Construction, before.Affected, stationary, cancel).GetRawText())!.AsObject();
            // Graph nodes are removed from the construction comparison because the model
            // comparison has already covered them.
            protectedValue.Remove("nodes");
            return Wire.Element(protectedValue);
        }
        Need(ModelParameterSnapshot.Equivalent(Construction(before), Construction(after)),
            "MODEL_STATE_UNAVAILABLE", "Nonterminal suppression changed retained sketch membership, profile region topology, parent/consumer ownership or independent construction geometry.");
        // Equal key sets also guarantee that the after.Constraints lookup below cannot miss. Both
        // dictionaries compare ignoring case.
        Need(before.Constraints.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Constraints.Keys),
            "MODEL_STATE_UNAVAILABLE", "Retained sketch constraint scopes changed.");
        var warnings = before.Warnings.Concat(after.Warnings).ToList();
        foreach (var pair in before.Constraints)
        {
            cancel();
            // Constraints are compared only when both captures read them. Affected sketches are
            // compared through their ConstraintPoints projection and the others in full. A null on
            // either side adds the warning instead.
            if (pair.Value is { } beforeConstraints && after.Constraints[pair.Key] is { } afterConstraints)
            {
                var beforeValue = before.Affected.Contains(pair.Key)
                    ? ModelDependencyGraph410.ConstraintPoints(beforeConstraints, cancel) : beforeConstraints;
                var afterValue = before.Affected.Contains(pair.Key)
                    ? ModelDependencyGraph410.ConstraintPoints(afterConstraints, cancel) : afterConstraints;
                Need(ModelSketchConstraintObservation353.Equivalent(beforeValue, afterValue, cancel),
                    "MODEL_STATE_UNAVAILABLE", "An observed retained sketch constraint or its actual scope changed.");
            }
            else
                warnings.Add("SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: " +
                    "Native sketch constraints could not be enumerated. This is not an empty-network or complete " +
                    "constraint-preservation claim; actual sketch geometry, source/feature identities and owning " +
                    "drivers remain checked. This readonly observation does not itself request a setter or solver.");
        }
        return warnings.Distinct(StringComparer.Ordinal).ToArray();
    }
}

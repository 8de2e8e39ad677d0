/*
 * Checks a solid's feature history before a source-driven profile edit, and plans and carries out
 * removal of drawing constraints or a User variable. ReadProcessed walks the body's history and
 * requires that the selected source projections sit in one sketch and that every projection of
 * that sketch is selected. It also requires healthy downstream features, one-to-one sketch,
 * profile and extrusion bindings, and exactly one additive base with a resolvable following order,
 * then records the state as a JSON fingerprint. PrepareRemoval only validates and returns a
 * RemovalPlan, which WriteRemoval then executes natively. Every check goes through Need with an
 * error code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static partial class DrawingProfileWriter
{
    /// <summary>
    /// Builds a ProcessedBody from the root sketch, base extrusion, retained projection ids and
    /// their text keys, the signed distance, the fingerprint and the sketch touched by the
    /// selection. All checks run before the result is built, so a single mismatch yields no result.
    /// </summary>
    private static ProcessedBody ReadProcessed(Mc3dSolid body,
        Dictionary<string, Source> selected, DocumentState state,
        Transaction tx, Action cancel)
    {
        // History is materialised once, so the many filters below and the final set comparison all
        // see the same ordered snapshot.
        var history = ModelInventoryBudget.History(body, cancel).ToArray();
        // The pre-edit follower snapshot is reused later: LastModelItem bounds the feature order,
        // ViewIds join the expected inventory, and Metadata goes into the fingerprint.
        ModelViewFollowers.Snapshot before =
            ModelViewFollowers.Resolve(body, history, cancel, false);
        ModelViewFollowers.Verify(body, before, cancel, false);
        var external = ProjectedHistorySources.Read(
            body, history, state, tx, cancel);
        ProjectedHistorySources.Healthy(history, external, null, null);
        var projections = history.Select(id => id.GetObjectOfType<ProjectionSketchEnt>())
            .Where(v => v != null).ToArray();
        // Selected sources are matched to projections by native id here, but by text key when
        // retained projections are chosen below.
        var selectedIds = selected.Values.Select(s => s.Native).ToHashSet();
        ProjectionSketchEnt[] sources = projections.Where(v =>
            selectedIds.Contains(v.SrcObjectID)).ToArray();
        // Example: if sketch S holds projections of A and B and only A is selected, the third
        // check fails. If A is selected from S and C from another sketch, the second check fails.
        Need(sources.Length >= 1, "OUT_OF_SCOPE",
            "Expected explicit source projections in one consuming sketch.");
        var touchedSketchId = sources[0].HostSketchID;
        Need(sources.All(v => v.HostSketchID == touchedSketchId), "OUT_OF_SCOPE",
            "Select sources from one consuming sketch of this body per write.");
        Need(projections.Where(v => v.HostSketchID == touchedSketchId)
            .All(v => selectedIds.Contains(v.SrcObjectID)),
            "INCOMPLETE_PROFILE_SELECTION",
            "Include every projected source of the affected sketch.");

        var sketches = history.Where(id => id.GetObjectOfType<PlanarSketch>() != null)
            .ToHashSet();
        var profiles = history.Select(id => id.GetObjectOfType<SketchProfile>())
            .Where(p => p != null).ToDictionary(p => p!.ID, p => p!);
        var placements = ModelPlacementHistory.Ids(history);
        // Downstream features kept across the edit. Each is checked in the loop below, and its
        // settings are later copied into the fingerprint.
        var capture = history.Where(id =>
            id.GetObjectOfType<ThicknessFeature>() != null ||
            id.GetObjectOfType<RectangularPatternFeature>() != null ||
            id.GetObjectOfType<FilletFeature>() != null ||
            id.GetObjectOfType<ChamferFeature>() != null).ToArray();
        foreach (McObjectId segment in capture)
        {
            cancel();
            var f = segment.GetObjectOfType<HistoryItem>();
            // Health is judged by the status's text form being exactly "Ok".
            Need(f != null && f.HostSolidID == body.ID && !f.IsSuppressed &&
                f.Status.ToString() == "Ok", "MODEL_STATE_UNAVAILABLE",
                "Downstream feature must remain healthy and owned by this body.");
            if (segment.GetObjectOfType<ThicknessFeature>() is { } thickness)
            {
                // A shell is accepted only when it has no surface id and grows inward.
                Need(thickness.SurfaceId.IsNull && thickness.Direction ==
                    FeatureExtentDirection.Inside, "OUT_OF_SCOPE",
                    "Source-driven profile editing supports inward solid shells.");
            }
            if (segment.GetObjectOfType<RectangularPatternFeature>() is { } pattern)
            {
                ModelInventoryBudget.Pattern(pattern, cancel);
            }
        }

        var extrusions = history.Select(id => id.GetObjectOfType<ExtrudeFeature>())
            .Where(f => f != null).ToDictionary(f => f!.ID, f => f!);
        // Equal counts give each extrusion its own profile and sketch. For example, two extrusions
        // with two profiles but one sketch are rejected.
        Need(extrusions.Count >= 1 && profiles.Count == extrusions.Count &&
            sketches.Count == extrusions.Count, "OUT_OF_SCOPE",
            "Require an additive base with distinct sketch/profile/extrusion bindings.");
        var profileSketch = new Dictionary<McObjectId, McObjectId>();
        foreach (SketchProfile profile in profiles.Values)
        {
            var owners = profile.GetDependsOn(false, false);
            Need(owners != null, "HISTORY_UNAVAILABLE", "Profile dependencies unavailable.");
            // Dependencies are narrowed to sketches in this history, and Distinct makes a sketch
            // listed twice count once.
            var referenced = owners!.Where(sketches.Contains).Distinct().ToArray();
            Need(referenced.Length == 1 && profile.HostSolidID == body.ID,
                "OUT_OF_SCOPE", "Each profile must reference exactly one sketch of this body.");
            profileSketch[profile.ID] = referenced[0];
        }
        // Three conditions: every sketch owns some profile, no two extrusions share a profile, and
        // each extrusion also depends directly on its profile's sketch.
        Need(profileSketch.Values.Distinct().Count() == sketches.Count &&
            extrusions.Values.Select(f => f.ProfileID).Distinct().Count() ==
                profiles.Count && extrusions.Values.All(f =>
                    profileSketch.TryGetValue(f.ProfileID, out var owner) &&
                    f.DependsOn.Contains(owner)), "OUT_OF_SCOPE",
            "Profiles/sketches must bind one-to-one with features.");
        foreach (ExtrudeFeature extrusion in extrusions.Values)
            StraightExtrusion(extrusion, body);

        // Resolve one base through the body's actual ordered following
        // features. A single-entry rebuild order is not evidence of an
        // additive base, and ambiguity must reject.
        var sequence = history.Select(Selectors.Instance.SequenceLink).ToArray();
        // Each Add extrusion is tried as the base. A candidate whose order cannot be built is
        // dropped through the MODEL_ORDER_UNAVAILABLE filter, while any other error propagates.
        var bases = new List<(ExtrudeFeature Feature, string[] Order)>();
        foreach (ExtrudeFeature candidate in extrusions.Values.Where(f =>
            f.PartOperation == PartFeatureOperation.Add))
        {
            try
            {
                cancel();
                // The order covers extrusions, placements and captured features, running from the
                // candidate to the last model item of the pre-edit snapshot.
                bases.Add((candidate, ModelFeatureSequence.FromHistory(sequence,
                    extrusions.Keys.Concat(placements)
                        .Concat(capture).Select(Key).ToArray(),
                    Key(candidate.ID), Key(before.LastModelItem), cancel)));
            }
            catch (DomainException ex) when (ex.Error.code == "MODEL_ORDER_UNAVAILABLE")
            {
            }
        }
        // Both zero and several viable bases reject, so a base is never picked arbitrarily.
        Need(bases.Count == 1, "MODEL_ORDER_UNAVAILABLE",
            "Cannot identify one additive base and its ordered following features.");
        ExtrudeFeature selectedExtrusion = bases[0].Feature;
        string[] order = bases[0].Order;
        var rootSketchId = profileSketch[selectedExtrusion.ProfileID];

        // Retained projections are those in the root sketch whose source key was not selected.
        // Every other projection, selected ones included, counts as unrelated.
        var retained = projections.Where(p => p.HostSketchID == rootSketchId &&
            !selected.ContainsKey(Key(p.SrcObjectID))).ToArray();
        ProjectionSketchEnt[] unrelated = projections.Except(retained).ToArray();
        Need(projections.Select(p => p.SrcObjectID).Distinct().Count() ==
                projections.Length && unrelated.All(p =>
                    sketches.Contains(p.HostSketchID) &&
                    p.HostSketchID != selectedExtrusion.ID),
            "OUT_OF_SCOPE",
            "Retained source projections must be distinct and belong to this body's sketches.");
        // Every id the checks account for. Overlapping entries collapse in the set, and comparing
        // against history.Length also rejects a history that lists an id twice.
        var expected = sketches.Concat(profiles.Keys).Concat(extrusions.Keys)
            .Concat(placements).Concat(capture).Concat(before.ViewIds)
            .Concat(projections.Select(p => p.ID)).Concat(unrelated.Select(p => p.ID))
            .Append(body.ID).ToHashSet();
        Need(history.Length == expected.Count &&
            expected.SetEquals(history), "OUT_OF_SCOPE",
            "Additional history items are outside processed extrusion scope.");
        var root = rootSketchId.GetObjectOfType<PlanarSketch>();
        Need(root != null && root.HostSolidID == body.ID && !root.IsInEditMode,
            "OUT_OF_SCOPE", "Base sketch unavailable.");
        string[] touched = retained.Select(p => Key(p.ID)).ToArray();
        // Uses the workplane of the selected entry keyed by the first retained projection's key
        // when the touched sketch is the root. Otherwise it derives the workplane from the root
        // sketch.
        SketchPlaneSpec basis = touchedSketchId == rootSketchId && retained.Length != 0 &&
            selected.TryGetValue(touched[0], out Source? any) ? any.Workplane
                : DrawingWorkplaneNative.FromSketch(root, null);
        // Sign combines orientation and direction. For example, Distance 10 with Orientation -1
        // and an Inside extrusion gives 10 * -1 * -1 = 10.
        double distance = selectedExtrusion.Distance
            * DrawingWorkplaneNative.Orientation(root, basis)
            * (selectedExtrusion.Direction == FeatureExtentDirection.Outside ? 1 : -1);
        var byText = extrusions.Values.ToDictionary(f => Key(f.ID),
            StringComparer.OrdinalIgnoreCase);
        // Read immutable feature settings before the native boundary.
        var followerNodes = new Dictionary<string, JsonElement>(
            StringComparer.OrdinalIgnoreCase);
        if (capture.Length != 0)
        {
            var nodes = ModelHistoryEditGuard.FeatureNodes(body, state, capture, cancel);
            foreach (JsonElement node in nodes.EnumerateArray())
            {
                // Nodes whose mc_id is not a captured feature are ignored.
                if (!capture.Any(id => Key(id) == node.GetProperty("mc_id").GetString()))
                    continue;
                var copy = System.Text.Json.Nodes.JsonNode.Parse(node.GetRawText())!;
                var values = copy["parameters"]!.AsObject();
                // Edge ids are replaced by their count, so three ids become edge_count 3 in the
                // stored settings.
                if (values["edge_ids"] is { } ids)
                {
                    values["edge_count"] = ids.AsArray().Count;
                    values.Remove("edge_ids");
                }
                followerNodes.Add(node.GetProperty("mc_id").GetString()!,
                    Wire.Element(copy));
            }
            // A captured feature with no node leaves the count short and rejects. A repeated mc_id
            // would make Add throw.
            Need(followerNodes.Count == capture.Length, "HISTORY_UNAVAILABLE",
                "Downstream feature settings unavailable.");
        }
        var fingerprintBudget = new ModelInventoryBudget(cancel);
        // The first entry of order is skipped. Each remaining id must have a settings node in
        // followerNodes and is paired with its external source entry, if any.
        object[] historyContributions = order.Skip(1).Select(id => new
        {
            feature_id = id, settings = followerNodes[id],
            external_sources = external.FirstOrDefault(s =>
                string.Equals(s.id, id, StringComparison.OrdinalIgnoreCase))
        }).ToArray();
        // Inventory and projections are sorted ordinally, so an identical state serialises to
        // identical text whatever the enumeration order.
        string fingerprint = Wire.Element(new
        {
            inventory = history.Select(Key)
                .OrderBy(v => v, StringComparer.Ordinal).ToArray(),
            order, base_feature = Key(selectedExtrusion.ID),
            base_sketch = Key(rootSketchId), distance,
            projections = retained.Select(p => new { id = Key(p.ID),
                source = Key(p.SrcObjectID), sketch = Key(p.HostSketchID) })
                .OrderBy(p => p.id, StringComparer.Ordinal).ToArray(),
            histories = historyContributions, before = before.Metadata
        }).GetRawText();
        using (JsonDocument parsed = JsonDocument.Parse(fingerprint))
        {
            // The serialised fingerprint is parsed and passed through a fresh inventory budget
            // that carries the cancel callback.
            new ModelInventoryBudget(cancel).Add(parsed.RootElement);
        }
        return new(rootSketchId, selectedExtrusion.ID, retained.Select(p => p.ID).ToArray(),
                touched, distance, fingerprint, touchedSketchId);
    }

    /// <summary>
    /// Only these two action names are treated as removals.
    /// </summary>
    private static bool IsRemoval(DrawingProfileEdit edit) =>
        edit.Action is "remove_drawing_constraints" or "remove_drawing_variable";

    /// <summary>
    /// Validates only and deletes nothing. The plan carries the relations to drop, all variable
    /// states, and either the User variable id or McObjectId.Null.
    /// </summary>
    private static RemovalPlan PrepareRemoval(DrawingProfileEdit edit,
        Binding binding, Action cancel)
    {
        Need(binding.Network.Available, "CONSTRAINTS_UNAVAILABLE",
            "Read the existing ACAD network before removing constraints or variables.");
        DrawingVariableState[] all = DrawingVariablesAccess.Read(binding.Sheet, cancel);
        // Requiring values and consumer lists on every variable lets the dependent checks below
        // read Downstream, Objects and Constraints without null checks.
        Need(all.All(v => v.Value.HasValue && v.Downstream != null &&
            v.Objects != null && v.Constraints != null), "VARIABLES_UNAVAILABLE",
            "Complete stored values and direct consumers required before removal.");
        if (edit.Action == "remove_drawing_variable")
        {
            DrawingVariableState[] byTextId = all.Where(v =>
                Key(v.Id).Equals(edit.VariableId, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            Need(byTextId.Length == 1, "OBJECT_NOT_FOUND",
                "Variable no longer exists; obtain a fresh ID.");
            DrawingVariableState target = byTextId[0];
            // Name and expression must match exactly, while the value is compared with Near rather
            // than strict equality.
            Need(target.Name == edit.ExpectedName && target.Expression ==
                    edit.ExpectedExpression && DrawingProfileGeometry.Near(
                        target.Value!.Value, edit.ExpectedValue!.Value), "PRECONDITION_FAILED",
                "Variable name, expression or value changed.");
            Need(ModelVariableMetadata.IsUser(target.Type) &&
                target.Host.IsNull && !target.Angular,
                "OUT_OF_SCOPE", "Only a document-owned User scalar can be removed directly; " +
                "remove its dimensional constraint first.");
            // Any dependent expression, object or constraint blocks deletion, even a single one.
            Need(target.Downstream.Length == 0 && target.Objects.Length == 0 &&
                target.Constraints.Length == 0, "VARIABLE_HAS_DEPENDENTS",
                "Detach all dependent expressions and geometric consumers before deleting a User variable.");
            using DocumentVariablesManager? manager =
                DrawingVariablesAccess.Manager(binding.Sheet);
            Need(manager != null && manager.CanVariableBeDeleted(target.Id),
                "VARIABLE_DELETE_REJECTED", "Native manager does not permit removing this variable.");
            // Empty relations plus a target id mark this as a variable removal for WriteRemoval.
            return new(Array.Empty<Relation>(), all, target.Id);
        }
        var relations = new List<Relation>();
        foreach (string id in edit.ConstraintIds)
        {
            Relation[] matches = binding.Network.Relations.Where(l =>
                Key(l.Id).Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Each requested id must match exactly one relation of the bound network that has a
            // spec.
            Need(matches.Length == 1 && matches[0].Spec != null, "OBJECT_NOT_FOUND",
                "Constraint is absent or outside the complete selected component.");
            Relation relation = matches[0];
            if (!relation.Variable.IsNull)
            {
                DrawingVariableState? variable = all.SingleOrDefault(v => v.Id == relation.Variable);
                // A dimensional constraint's variable must be used by this constraint alone. For
                // example, a variable also referenced by one expression has Downstream length 1
                // and rejects.
                Need(variable != null && variable.Downstream.Length == 0 &&
                    variable.Objects.Length == 0 && variable.Constraints.Length == 1 &&
                    variable.Constraints[0] == relation.Id, "PARAMETER_HAS_DEPENDENTS",
                    "A removed dimensional variable must belong only to this constraint and have no other consumers. " +
                    "Detach dependent expressions first.");
            }
            relations.Add(relation);
        }
        // A Null user id tells WriteRemoval to delete the listed constraints instead of a
        // variable.
        return new(relations.ToArray(), all, McObjectId.Null);
    }

    private static void WriteRemoval(
        Binding binding, RemovalPlan plan, Action cancel)
    {
        // A non-null User id selects variable deletion, and the relation list is not used.
        if (!plan.User.IsNull)
        {
            using var manager = DrawingVariablesAccess.Manager(binding.Sheet);
            Need(manager != null && manager.DeleteVariable(plan.User),
                "VARIABLE_DELETE_FAILED", "Native variable deletion was not confirmed.");
            return;
        }
        // The constraint manager is opened on the workplane of the first selected source, so
        // Selected must hold at least one entry.
        using var constraints = Manager(binding.Sheet, binding.Selected.Values.First().Workplane);
        Need(constraints != null, "CONSTRAINTS_UNAVAILABLE", "ACAD manager became unavailable.");
        foreach (Relation relation in plan.Relations)
        {
            // Cancellation is checked before each deletion, so a cancel can also stop the loop
            // after some constraints are already gone.
            cancel();
            Need(constraints.DeleteConstraint(relation.Id), "CONSTRAINT_DELETE_FAILED",
                "Native constraint deletion was not confirmed; earlier removals may remain.");
        }
    }
}

/*
 * Verifies a sketch-constraint write by reading the sketch again in a new transaction and
 * comparing it with the snapshot captured before the write. It picks the expected before state and
 * captures the after state. On the editor add route it also maps the before identities and the
 * requested specs through the exit correspondence. It then checks composition, downstream closure,
 * member identities and fixed anchors. Next it branches between the add route, which verifies the
 * created relations, and the selected-control route, which verifies one literal, and it finishes
 * by comparing protected design and body metadata. Along the way it rewrites the session's
 * current, correspondenceReceipt and added.
 */
using System.Collections.Generic;
using System.Linq;

namespace NanoCADBridge
{
    internal static partial class NativeSketchConstraintWriter385
    {
        private sealed partial class WriteSession
        {
            /// <summary>
            /// Observes the written sketch in a fresh transaction and checks it against the state
            /// captured before the write: the same part composition and downstream closure, the
            /// prior relations retained, exactly the requested new relations (or the selected
            /// control at its requested literal), solved geometry, fixed anchors and the protected
            /// design. Runs twice on the direct routes, so it only recomputes its results.
            /// </summary>
            private (NativeSketchConstraintState385.Snapshot after, NanoCAD.Contracts.SketchConstraintChange[] changes, bool storageChanged, object? details) Compute()
            {
                // A single cancellation callback is handed to every helper, so long reads can stop
                // between steps.
                void cancel() => job.CheckCancellation();
                ack("native_observation_before");
                // The editor literal route compares with the before state re-expressed in the
                // solver's current identities.
                var expected = literalExpectedBefore ?? before!;
                NativeSketchConstraintState385.Snapshot after;
                // The transaction is only read from and is disposed without a commit, so nothing
                // observed here persists.
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                {
                    // The body's current representation is resolved again after the write, and
                    // current is rebound to its normalized handle before the after snapshot is
                    // captured through it.
                    var representation = ModelHistoryEditGuard.CurrentRepresentation(before!.Part.Body, state, tx, cancel);
                    current = new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, NanoCAD.Contracts.Validation.NormalizeHandle(representation.Handle.ToString()));
                    after = NativeSketchConstraintState385.Capture(current.handle, Sketch(args), args, state, tx, cancel);
                }
                // Requested stays as the caller's specs except on the editor add route, where it
                // is re-expressed in post-exit identities.
                var requested = specs;
                // The editor add route may renumber inputs and relations; the markers captured
                // before entry map the prior identities to the persistent ones after exit.
                if (selected is null && !persistentAdd)
                {
                    // The add route cannot be verified without the markers recorded before editor
                    // entry.
                    Need(nativeMarkers is not null, "SKETCH_CORRESPONDENCE_UNAVAILABLE", "Pre-entry native marker receipts are unavailable.");
                    var exit = NativeSketchCorrespondence410.Resolve(nativeMarkers!, after.Inputs, after.Relations, cancel, "persistent_after_add", false);
                    // The receipt pairs the entry mapping's receipt, which may be null, with the
                    // exit mapping's receipt.
                    correspondenceReceipt = NanoCAD.Contracts.Wire.Element(new { entered = enteredMapping?.Receipt, persistent = exit.Receipt });
                    // Both the expected snapshot and the specs go through the same exit mapping,
                    // so every later comparison uses one identity space.
                    expected = Mapped(expected, exit, cancel);
                    requested = specs.Select(spec => NativeSketchCorrespondence410.Spec(spec, exit)).ToArray();
                }
                // Composition must match on several points: the same body ID, the same content set
                // in any order, features in the same order, and equal Previous maps (equal counts
                // plus every key holding the same value).
                Need(expected.Part.Body.ID == after.Part.Body.ID && expected.Part.Contents.ToHashSet().SetEquals(after.Part.Contents) &&
                    expected.Part.Features.SequenceEqual(after.Part.Features) && expected.Part.Previous.Count == after.Part.Previous.Count &&
                    expected.Part.Previous.All(p => after.Part.Previous.TryGetValue(p.Key, out var v) && p.Value == v),
                    "MODEL_DEPENDENCY_CHANGED", "A sketch constraint edit changed native composition or feature ordering.");
                // The downstream closure recomputed from the after body, starting from the before
                // graph roots, must equal the set that was affected before.
                Need(expected.Affected.SetEquals(ModelDependencyGraph410.OwnedClosure(after.Part.Body, expected.GraphRoots, cancel, after.Part.Views)),
                    "MODEL_DEPENDENCY_CHANGED", "The actual native downstream sketch/profile consumer closure changed.");
                // The member identity sets must match, ignoring order.
                Need(expected.Inputs.Members.Select(m => m.Id).ToHashSet().SetEquals(after.Inputs.Members.Select(m => m.Id)),
                    "SKETCH_BINDING_UNAVAILABLE", "A native member identity changed during the sketch constraint edit.");
                NativeSketchConstraintState385.FixedAnchors(expected, after, cancel);
                // These collect the relation, dimension and variable ids the write may add. They
                // are passed to both Protected projections below so that those ids are excused on
                // both sides.
                var changes = new List<NanoCAD.Contracts.SketchConstraintChange>();
                var newObjects = new List<string>();
                var newVariables = new List<string>();
                string? selectedVariable = null;
                using (var manager = NativeSketchMembers385.Manager(after.Sketch.Sketch, false))
                {
                    if (selected is null)
                    {
                        // Baseline relation ids are compared case-insensitively, matching
                        // Key-produced ids.
                        var baselineIds = expected.Relations.GetProperty("constraints").EnumerateArray()
                            .Select(row => row.GetProperty("id").GetString()!).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                        NativeSketchRelations410.Retained(NativeSketchRelations410.Capture(expected.Relations, expected.Inputs, cancel), after.Relations, after.Inputs, cancel);
                        // The created relations replace the contents of added rather than
                        // extending it, so a second run of Compute leaves one copy.
                        var created = NativeSketchRelations410.RequestedPersistent(manager, requested, after.Inputs, baselineIds, cancel);
                        added.Clear(); added.AddRange(created);
                        var createdIds = created.Select(Key).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                        // Besides the requested relations, only a GeomFix on a witnessed native
                        // construction point (made by editor entry) may be new.
                        foreach (var row in after.Relations.GetProperty("constraints").EnumerateArray())
                        {
                            cancel();
                            var id = row.GetProperty("id").GetString()!;
                            // Baseline and requested relations are expected; every other new row
                            // must pass the next check.
                            if (baselineIds.Contains(id) || createdIds.Contains(id)) continue;
                            // An extra row is allowed only off the persistent-add route, only as a
                            // GeomFix, and only when its first operand is an object whose
                            // object_id is one of the after state's construction points. It is
                            // then recorded as a new object.
                            Need(!persistentAdd && row.GetProperty("type").GetString() == "GeomFix" && row.GetProperty("first").ValueKind == System.Text.Json.JsonValueKind.Object &&
                                after.Inputs.Construction.Any(point => Key(point.Id) == row.GetProperty("first").GetProperty("object_id").GetString()),
                                "CONSTRAINT_BASELINE_CHANGED", "The native write created a relation outside the requested ones.");
                            newObjects.Add(id);
                        }
                        NativeSketchMembers385.ValidateSolved(requested, after.Inputs);
                        NativeSketchMembers385.FixedRequested(requested, expected.Inputs, after.Inputs);
                        // Pairs created[i] with requested[i] by position, so RequestedPersistent
                        // must return its relations in the order of the specs.
                        for (var i = 0; i < requested.Length; i++)
                        {
                            cancel();
                            var spec = requested[i];
                            using var info = manager.GetConstraintInfo(created[i]);
                            Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A created native relation became unreadable.");
                            newObjects.Add(Key(created[i]));
                            // A created relation's dimension and variable also count as new
                            // objects; the variable is recorded again as a new variable.
                            if (!info!.DimId.IsNull) newObjects.Add(Key(info.DimId));
                            if (!info.VarId.IsNull) { newObjects.Add(Key(info.VarId)); newVariables.Add(Key(info.VarId)); }
                            // The reported value is the spec's literal if it has one, else the
                            // solved Param of a dimensional relation when it is finite, else null.
                            // For example, a spec without a value on a dimensional relation solved
                            // at 12.5 reports 12.5.
                            changes.Add(new NanoCAD.Contracts.SketchConstraintChange(Sketch(args), Key(created[i]), spec.Kind, spec.First, spec.Second,
                                info.VarId.IsNull ? null : Key(info.VarId), spec.Value ?? (info.IsDimensional && double.IsFinite(info.Param) ? info.Param : null), spec.Third));
                        }
                    }
                    else
                    {
                        // This route reads the literal from the first operation, cast to the
                        // parameter spec type.
                        var value = ((NanoCAD.Contracts.ModelSketchConstraintParameterSpec379)args.Operations[0]).Value;
                        var control = NativeSketchConstraintState385.ControlOf(after, Key(selected.Constraint), cancel);
                        // The same relation must still be driven by the same variable, now holding
                        // the requested literal, and the solved geometry must satisfy it.
                        Need(control.Constraint == selected.Constraint && control.Variable == selected.Variable && control.Kind == selected.Kind &&
                            ModelParameterSnapshot.Near(control.Value, value) && ModelParameterSnapshot.Near(control.RelationValue, value),
                            "CONSTRAINT_PARAMETER_REJECTED", "The solved relation does not hold the requested literal on its exact existing control.");
                        // The control is rebuilt as a spec so that the same solved-geometry check
                        // used on the add route applies.
                        var spec = ControlSpec(control, value);
                        NativeSketchMembers385.ValidateSolved(new[] { spec }, after.Inputs);
                        // Only this variable is passed to the Protected projections as allowed to
                        // change.
                        selectedVariable = Key(selected.Variable);
                        // Only the selected relation's value and expression may differ.
                        Need(ModelParameterSnapshot.Equivalent(
                                NativeSketchConstraintState385.Intent(expected.Relations, Key(selected.Constraint), null, expected.Inputs),
                                NativeSketchConstraintState385.Intent(after.Relations, Key(selected.Constraint), null, after.Inputs)),
                            "CONSTRAINT_BASELINE_CHANGED", "A prior relation/variable identity or retained native intent changed.");
                        // The smooth relations are validated against the after inputs, as the add
                        // route does not do.
                        NativeSketchMembers385.ValidateSmoothRelations(after.Relations, after.Inputs, cancel);
                        changes.Add(new NanoCAD.Contracts.SketchConstraintChange(Sketch(args), Key(control.Constraint), spec.Kind, spec.First, spec.Second,
                            Key(control.Variable), value, spec.Third));
                    }
                }
                var (beforeBoundaries, afterBoundaries) = NativeSketchClosedProfile.Pair(expected, after, cancel);
                // One pair of arrays feeds both projections, so the before and after sides exclude
                // exactly the same ids.
                var added0 = newObjects.ToArray(); var variables0 = newVariables.ToArray();
                // Both projections use the before affected set, so the after design is judged over
                // the same consumer set.
                var rawBefore = NativeSketchConstraintState385.Protected(expected.Part, expected.Sketch, expected.Inputs, variables0, selectedVariable, cancel,
                    added0, expected.Affected, null, beforeBoundaries);
                var rawAfter = NativeSketchConstraintState385.Protected(after.Part, after.Sketch, after.Inputs, variables0, selectedVariable, cancel,
                    added0, expected.Affected, null, afterBoundaries);
                var comparison = ModelSketchConstraintMetadata379.Compare(rawBefore, rawAfter, expected.Part.BodyMetadata, after.Part.BodyMetadata,
                    expected.Storage, after.Storage, cancel);
                // The comparison's design and body must each equal the corresponding before value.
                var protectedEqual = ModelParameterSnapshot.Equivalent(rawBefore, comparison.design);
                var bodyEqual = ModelParameterSnapshot.Equivalent(expected.Part.BodyMetadata, comparison.body);
                // A failure raises one error whose details say which of the three checks failed,
                // plus the comparison's reason.
                if (!comparison.retained || !protectedEqual || !bodyEqual)
                    throw new NanoCAD.Contracts.DomainException("MODEL_DEPENDENCY_CHANGED",
                        "A sketch constraint edit changed retained sketch/profile/consumer design, foreign links or meaningful metadata.", false,
                        new { sketch_id = Sketch(args), storage_retained = comparison.retained, protected_design_retained = protectedEqual, body_metadata_retained = bodyEqual, reason = comparison.reason });
                // Details are produced only when storage changed; they then report the reason and
                // the binding counts on each side.
                object? details = comparison.changed ? new { storage_observation = comparison.reason, storage_bindings_before = expected.Storage.Length, storage_bindings_after = after.Storage.Length } : null;
                return (after, changes.ToArray(), comparison.changed, details);
            }

            /// <summary>
            /// The before state with every native identity mapped through an observed editor
            /// correspondence, so it compares with a state read after the editor exit.
            /// </summary>
            private static NativeSketchConstraintState385.Snapshot Mapped(NativeSketchConstraintState385.Snapshot value,
                NativeSketchCorrespondence410.Mapping map, System.Action cancel) => value with
            {
                Part = value.Part with
                {
                    Contents = value.Part.Contents.Select(map.Map).ToArray(),
                    Preserved = NativeSketchCorrespondence410.Identities(value.Part.Preserved, map, cancel),
                    Constraints = value.Part.Constraints.ToDictionary(pair => map.Map(pair.Key),
                        pair => NativeSketchCorrespondence410.Identities(pair.Value, map, cancel), System.StringComparer.OrdinalIgnoreCase)
                },
                Sketch = value.Sketch with
                {
                    Geometry = NativeSketchCorrespondence410.Identities(value.Sketch.Geometry, map, cancel),
                    Elements = value.Sketch.Elements.Select(map.Map).ToArray(),
                    Containing = value.Sketch.Containing.Select(map.Map).ToArray(),
                    Constraints = NativeSketchCorrespondence410.Identities(value.Sketch.Constraints, map, cancel),
                    Profiles = NativeSketchCorrespondence410.Identities(value.Sketch.Profiles, map, cancel),
                    Stored = NativeSketchCorrespondence410.Identities(value.Sketch.Stored, map, cancel)
                },
                Inputs = NativeSketchCorrespondence410.Inputs(value.Inputs, map, cancel),
                Relations = NativeSketchCorrespondence410.Relations(value.Relations, map, cancel),
                Protected = NativeSketchCorrespondence410.Identities(value.Protected, map, cancel),
                Storage = value.Storage.Select(binding => binding with { native_id = map.Map(binding.native_id) }).ToArray(),
                GraphRoots = value.GraphRoots.Select(map.Map).ToArray(),
                Affected = value.Affected.Select(map.Map).ToHashSet(System.StringComparer.OrdinalIgnoreCase)
            };
        }
    }
}

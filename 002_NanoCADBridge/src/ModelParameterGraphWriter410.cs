/*
 * Changes the expression of one native MultiCAD document variable and then checks that the linked
 * parameter graph rebuilt as planned. Resolve runs before any write. It validates units and the
 * expected expression, plans the new values, and binds each planned variable to its owning sketch
 * dimension or feature control. It also confirms that every native consumer lies inside the scoped
 * bodies and records the affected closures, layers and model-space inventory. Execute then sets
 * the expression, updates objects, re-solves the affected sketches and refreshes through holes
 * before the commit boundary. After that it defers Verify, which re-captures every body and checks
 * geometry, inventory membership and the whole variable table. Any failure goes through Fail,
 * which reports the outcome as unknown once native work has started.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Entity = Teigha.DatabaseServices.Entity;

namespace NanoCADBridge;

internal static class ModelParameterGraphWriter410
{
    /// <summary>
    /// Turns a failed condition into a DomainException carrying the given code, so callers can
    /// state each precondition on one line.
    /// </summary>
    private static void Need(bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// Ties a planned variable to the body that owns its control and to either a feature control or
    /// a sketch dimension control.
    /// </summary>
    private sealed record Bound(ModelParameterBody Body, ModelFeatureVariable? Feature = null, ModelSketchParameter411.Control? Sketch = null)
    {
        /// <summary>
        /// Uses the feature's ID when one is set and otherwise the sketch control's ID, so one of
        /// the two must be present.
        /// </summary>
        internal McObjectId ID => Feature?.ID ?? Sketch!.ID;
        /// <summary>
        /// Sketch-dimension controls report Millimeters, because Resolve only binds them after
        /// checking that the variable's stored unit is Millimeters.
        /// </summary>
        internal string Unit => Feature?.Unit ?? "Millimeters";
    }
    /// <summary>
    /// Holds everything Resolve gathers before the write: the scoped bodies, the plan, native IDs
    /// by variable id, bound controls, affected closures per body handle, the model-space
    /// inventory, the original body IDs and the original layers.
    /// </summary>
    private sealed record Binding(
        ModelParameterBody[] Bodies, ModelParameterBody Primary, ModelExpressionPlan Plan,
        Dictionary<string, McObjectId> Variables, Dictionary<string, Bound> Controls,
        Dictionary<string, HashSet<string>> Affected,
        HashSet<ObjectId> Inventory, HashSet<ObjectId> OriginalBodies, Dictionary<string, string> Layers)
    {
        /// <summary>
        /// Init-only; filled in by Resolve with the drawing-dimension snapshots of the bodies whose
        /// affected set is not empty.
        /// </summary>
        internal ModelParameterDimensionBinding.Snapshot[] Dimensions { get; init; }
        /// <summary>
        /// Replaced by Verify with the warnings returned by the sketch graph check, and later
        /// merged into the result warnings.
        /// </summary>
        internal string[] SketchWarnings { get; set; } = [];
        /// <summary>
        /// Keyed by body handle, without regard to case; ObserveSupportedHoles fills it and Verify
        /// and Execute read it.
        /// </summary>
        internal Dictionary<string, ModelThroughHole.Support> ThroughHoles { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, List<ModelFixedHoleMotion.Witness>> FixedHoleMotions { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Pairs the handle a body has after the rebuild with the parameter snapshot captured under
    /// that handle.
    /// </summary>
    private sealed record Observed(string Handle, JsonElement State);

    /// <summary>
    /// Builds the diagnostic object attached to a failure: a read of the target variable's native
    /// state, plus per-body history status for at most eight affected bodies.
    /// </summary>
    private static object FailureObservation(ModelParameterArguments args, Binding? binding)
    {
        // Binding is null when Resolve itself failed, so no native read is tried.
        if (binding is null) return new { reason = "no_resolved_parameter_binding" };
        object native;
        // Any exception from the native read is reduced to its type name, so the failure report
        // can always be built.
        try
        {
            using DocumentVariablesManager? native_manager =
                binding.Primary.Body.DbEntity.Document.GetDocumentVariablesManager();
            // Looks up the target's native id from the bound variables; a missing key throws here
            // and is caught below.
            var id = binding.Variables[args.VariableId];
            string? expression = native_manager?.GetVariableInfo(id)?.Expression;
            double value = 0;
            bool value_ok = native_manager is not null &&
                native_manager.GetVariableValue(id, out value) && double.IsFinite(value);
            // Reports the stored expression only as its first 256 characters, its length and a
            // SHA-256 hex digest. It also reports whether the expression exactly matches the
            // request and the value when it is finite.
            native = new
            {
                mc_id = id.ToString(), basis = "actual_native_read_not_write_outcome",
                expression_available = expression is not null,
                exact_request_retained = expression is null ? (bool?)null : string.Equals(expression, args.Expression, StringComparison.Ordinal),
                expression_prefix = expression?[..Math.Min(expression.Length, 256)],
                expression_characters = expression?.Length,
                expression_sha256 = expression is null
                    ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(expression))),
                observed_value = value_ok ? value : (double?)null,
                value_available = value_ok
            };
        }
        catch (Exception e) { native = new { code = "native_expression_read_unavailable", error_type = e.GetType().Name }; }
        var affected = new List<object>();
        int total = 0;
        // Only bodies whose affected closure is not empty are counted; total counts all of them,
        // even past the cap of eight.
        foreach (var body in binding.Bodies.Where(body => binding.Affected[body.Handle].Count > 0))
        {
            total++;
            // After eight entries the loop keeps counting for unexamined_bodies but stops reading
            // history; for example, 11 affected bodies give 8 entries and unexamined_bodies = 3.
            if (affected.Count == 8) continue;
            try
            {
                var failed = new List<object>();
                var deferred = new List<object>();
                int history = 0, unresolved = 0, need_update = 0;
                foreach (McObjectId item in ModelInventoryBudget.History(body.Body))
                {
                    if (item.GetObjectOfType<HistoryItem>() is not HistoryItem h) continue;
                    history++;
                    string state = h.Status.ToString();
                    bool suppressed = h.IsSuppressed;
                    // Items in NeedUpdate state go to the failed bucket; any other non-Ok state,
                    // or any suppressed item, goes to the deferred bucket.
                    if (state == "NeedUpdate") need_update++;
                    if (state is not ("Ok") || suppressed)
                    {
                        unresolved++;
                        var bucket = state == "NeedUpdate" ? failed : deferred;
                        // Each bucket keeps at most 16 samples, while unresolved still counts
                        // every item.
                        if (bucket.Count < 16) bucket.Add(new { mc_id = item.ToString(), status = state, suppressed });
                    }
                }
                // Takes failed items before deferred ones, 16 in total at most; unexamined_items
                // is the number of unresolved items left out of that sample.
                var selected = failed.Concat(deferred).Take(16).ToArray();
                affected.Add(new
                {
                    mc_id = body.Body.ID.ToString(), handle = body.Handle,
                    graph_items_examined = history, need_update_items_seen = need_update,
                    unresolved_items_seen = unresolved, representative_unresolved = selected,
                    unexamined_items = unresolved - selected.Length
                });
            }
            catch (Exception e) { affected.Add(new { mc_id = body.Body.ID.ToString(), handle = body.Handle, error_type = e.GetType().Name }); }
        }
        return new { native_state = native, affected_bounded = affected, unexamined_bodies = total - affected.Count };
    }

    /// <summary>
    /// Collects the model-space entity IDs that are not erased or effectively erased, calling
    /// cancel once per entry. Resolve and Verify compare two such sets to detect top-level
    /// membership changes.
    /// </summary>
    private static HashSet<ObjectId> Inventory(DocumentState state, Transaction tx, Action? cancel)
    {
        var database = state.Document.Database;
        var model = (BlockTableRecord)tx.GetObject(((BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var result = new HashSet<ObjectId>();
        foreach (ObjectId id in model) { cancel?.Invoke(); if (!id.IsErased && !id.IsEffectivelyErased) result.Add(id); }
        return result;
    }

    /// <summary>
    /// Runs the full Resolve validation without writing and discards the binding, after checking
    /// that the MultiCAD assemblies are already loaded.
    /// </summary>
    internal static void Preflight(ModelParameterArguments args, DocumentState state, Transaction tx,
        Action? cancel = null, bool numeric = false)
    {
        // Assembly names are compared without regard to case.
        HashSet<string> loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        // A null cancel becomes a no-op so that Resolve can call it without checks.
        Resolve(args, state, tx, cancel ?? (() => { }), numeric);
    }

    /// <summary>
    /// Validates the request against current native state and builds the Binding. Every
    /// precondition failure throws a DomainException before any native write happens.
    /// </summary>
    private static Binding Resolve(ModelParameterArguments args, DocumentState state, Transaction tx, Action cancel, bool numeric)
    {
        // Both the requested units and the drawing's INSUNITS must be millimeters; no conversion
        // is attempted.
        Need(args.Units == "Millimeters" &&
             state.Document.Database.Insunits == UnitsValue.Millimeters,
            "OUT_OF_SCOPE", "Native control values require a verified Millimeters drawing; this route does not infer a unit conversion.");

        var bodies = ModelParameterBodies.Resolve(args, state, tx, cancel);
        // The primary body must occur exactly once among the resolved bodies; Single throws
        // otherwise.
        var primary = bodies.Single(b => b.Handle == args.Handle);
        // Indexes the primary body's pre-edit variable snapshot by mc_id, without regard to case.
        var variables = primary.Before.GetProperty("variables").EnumerateArray()
            .ToDictionary(v => v.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        Need(variables.TryGetValue(args.VariableId, out var target), "OBJECT_NOT_FOUND", "Target variable is absent from the owning MCS network.");
        // Compares the stored expression with the caller's expected expression so that an edit
        // based on a stale read is refused.
        Need(target.GetProperty("expression").GetString() == args.ExpectedExpression, "PRECONDITION_FAILED", "Target expression changed.");
        // On the numeric route, the current expression must itself parse as a finite
        // invariant-culture number; a stored formula is left to the expression route.
        if (numeric) Need(double.TryParse(args.ExpectedExpression, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed), "PARAMETER_HAS_EXPRESSION", "A numeric request cannot replace a retained formula; use the explicit expression route.");
        // Converts each snapshot variable into the planner's model. A variable with no
        // downstream_variables array stops the whole operation, because its dependencies would be
        // unknown.
        var variableModel = variables.Values.Select(v =>
        {
            string mc = v.GetProperty("mc_id").GetString()!;
            string name = v.GetProperty("name").GetString()!;
            string expression = v.GetProperty("expression").GetString()!;
            double? witness = v.GetProperty("value_available").GetBoolean() ? v.GetProperty("value").GetDouble() : null;
            if (v.GetProperty("downstream_variables").ValueKind != JsonValueKind.Array)
                throw new DomainException("VARIABLES_UNAVAILABLE", "Variable dependency inventory is unknown.");
            // The non-user flag is passed in two argument positions, and the angle flag comes from
            // a stored unit of "degrees".
            return new ModelExpressionVariable(mc, name, expression, witness,
                v.GetProperty("downstream_variables").EnumerateArray().Select(x => x.GetString()!).ToArray(),
                !ModelVariableMetadata.IsUser(v.GetProperty("type").GetString()),
                v.GetProperty("value_unit").GetString() == "degrees",
                false, !ModelVariableMetadata.IsUser(v.GetProperty("type").GetString()));
        }).ToArray();
        // The plan yields the affected ids, the referenced ids and the expected value of every id
        // that will change.
        var plan = ModelExpressionPlanning.Prepare(variableModel, args.VariableId,
            args.Expression, args.Propagate, cancel, false);
        using DocumentVariablesManager manager = primary.Body.DbEntity.Document.GetDocumentVariablesManager() ??
            throw new DomainException("CAPABILITY_UNAVAILABLE", "MCS variables manager is unavailable.");

        // Native ids are indexed by their string form so that plan ids, which are strings, can be
        // matched without regard to case.
        var native = manager.GetAllVariables();
        Need(native is not null, "VARIABLES_UNAVAILABLE", "Current native variable inventory is unavailable.");
        ModelInventoryBudget.Ids(native!, cancel);
        var nativeById = native!.ToDictionary(id => id.ToString(), StringComparer.OrdinalIgnoreCase);
        var controls = new Dictionary<string, Bound>(StringComparer.OrdinalIgnoreCase);
        var sketchStates = new Dictionary<string, NativeSketchConstraintState385.Snapshot>(StringComparer.OrdinalIgnoreCase);
        // Each body starts with an empty seed set; owners and consumers found below are added to
        // it and later expanded into the affected closure.
        var seeds = bodies.ToDictionary(b => b.Handle, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        // Every affected or referenced variable must still exist natively and hold a finite value,
        // even when it will not change.
        foreach (string id in plan.AffectedIds.Concat(plan.ReferencedIds).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            Need(nativeById.TryGetValue(id, out var native_id), "VARIABLES_UNAVAILABLE", "A required variable disappeared.");
            Need(manager.GetVariableValue(native_id, out double value) && double.IsFinite(value),
                "VARIABLE_VALUE_UNAVAILABLE", "A required variable has no finite actual native value.");
            // Only variables with a planned new value are bound to an owner and checked for
            // consumers.
            if (plan.ExpectedValues.ContainsKey(id))
            {
                var owner = manager.GetVariableHostObjectId(native_id);
                string type = variables[id].GetProperty("type").GetString()!;
                ModelParameterBody body;
                // User variables get no control binding: they must have no host object and must
                // not be angular.
                if (ModelVariableMetadata.IsUser(type))
                {
                    Need(owner.IsNull && !manager.IsAngularValue(native_id),
                        "CAPABILITY_UNAVAILABLE", "User drivers must be document-owned non-angular scalars.");
                }
                else
                {
                    body = ModelParameterBodies.Owner(bodies, owner, cancel);
                    if (owner.GetObjectOfType<PlanarSketch>() is not null)
                    {
                        // Sketch state is captured once per owning sketch and reused, so several
                        // dimensions in one sketch share a snapshot; the grouping by sketch ID
                        // below relies on this.
                        if (!sketchStates.TryGetValue(owner.ToString(), out var sketch_state))
                        {
                            sketch_state = ModelSketchParameter411.Capture(args, body, owner, state, tx, cancel);
                            sketchStates.Add(owner.ToString(), sketch_state);
                        }
                        var sketch = ModelSketchParameter411.Resolve(sketch_state, native_id, cancel);
                        sketch.ValidateRequested(plan.ExpectedValues[id]);
                        // The sketch dimension's value must match the native variable value, and
                        // the variable's stored unit must be Millimeters.
                        Need(ModelParameterSnapshot.Near(sketch.Value, value) && variables[id].GetProperty("value_unit").GetString() == "Millimeters",
                            "MODEL_STATE_UNAVAILABLE", "The exact internal dimension and MCS value/units disagree.");
                        controls.Add(id, new Bound(body, null, sketch));
                    }
                    else
                    {
                        var feature = ModelFeatureVariable.Resolve(body.Body, owner, native_id, manager.IsAngularValue(native_id),
                            true, false, cancel);
                        // The feature's own value must match the native value, and angular
                        // features must have their unit stored as degrees.
                        Need(ModelParameterSnapshot.Near(feature.Value, value) &&
                             (!feature.IsAngle || variables[id].GetProperty("value_unit").GetString() == "degrees"),
                            "MODEL_STATE_UNAVAILABLE", "The exact feature getter and native variable value/units disagree.");
                        feature.ValidateRequested(plan.ExpectedValues[id]);
                        // The target is validated against the requested expression; every other
                        // variable against its stored one.
                        string expression = !id.Equals(args.VariableId, StringComparison.OrdinalIgnoreCase)
                            ? variables[id].GetProperty("expression").GetString()! : args.Expression;
                        if (feature.Role == "shell_thickness") ModelShellParameter412.ValidateExpression(expression, cancel);
                        // Placement controls accept only literal expressions, with no references
                        // to other variables.
                        if (feature.IsPlacement) Need(ModelArithmetic.ParseStored(expression, cancel).References.Length == 0,
                            "CAPABILITY_UNAVAILABLE", "Native placement-reference formulas did not survive the216 rebuild; literal component editing remains available.");
                        controls.Add(id, new Bound(body, feature));
                    }
                    // The owning sketch or feature becomes a seed of that body's affected closure.
                    seeds[body.Handle].Add(owner.ToString());
                }
                var consumers = manager.GetDependentOn3dObjects(native_id);
                Need(consumers is not null, "VARIABLES_UNAVAILABLE", "Affected native consumer inventory is unknown.");
                foreach (McObjectId consumer in consumers!)
                {
                    cancel();
                    // A consumer counts as part of a body when it appears among that body's
                    // pre-edit graph nodes.
                    var same_graph = bodies.Where(b => b.Before.GetProperty("nodes").EnumerateArray().Any(n =>
                        n.GetProperty("mc_id").GetString()!.Equals(consumer.ToString(), StringComparison.OrdinalIgnoreCase))).ToArray();
                    // A consumer found in exactly one body seeds that body. Otherwise it must be
                    // in no body's graph and owned as a dependent by some body's views; a consumer
                    // in two bodies fails.
                    if (same_graph.Length == 1) seeds[same_graph[0].Handle].Add(consumer.ToString());
                    else Need(same_graph.Length == 0 && bodies.Any(b => ModelViewFollowers.OwnsDependent(b.Views, consumer)), "OUT_OF_SCOPE", "A native consumer is outside explicit scope_handles or has ambiguous ownership.");
                }
                // The bound control's own object must appear among the variable's native
                // consumers.
                if (controls.TryGetValue(id, out var control))
                    Need(consumers.Contains(control.ID), "MODEL_STATE_UNAVAILABLE", "The native variable does not retain its actual control owner as a consumer.");
            }
        }
        // Groups sketch controls by sketch, then checks that the sketch's constraint system can
        // take all of the planned dimension values together.
        foreach (var group in controls.Values.Select(c => c.Sketch).OfType<ModelSketchParameter411.Control>()
             .GroupBy(c => c.State.Sketch.Sketch.ID))
        {
            var sketch_controls = group.ToArray();
            var sketch = sketch_controls[0].State;
            // Each control's constraint spec is copied with its planned value; the updated set
            // marks which constraints change.
            var next = sketch_controls.Select(c => c.Spec with { Value = plan.ExpectedValues[c.Variable.ToString()] }).ToArray();
            var updated = sketch_controls.Select(c => c.Constraint).ToHashSet();
            var manager_2d = NativeSketchMembers385.Manager(sketch.Sketch.Sketch, false);
            try
            {
                var incident = sketch.Relations.GetProperty("constraints").EnumerateArray().Select(r =>
                    new McObjectId(Guid.Parse(r.GetProperty("id").GetString()!))).ToArray();
                NativeSketchMobility.Plan(sketch.Inputs, manager_2d, incident,
                    true, next, cancel, updated).RequireCompatibleReplacement();
            }
            finally { manager_2d?.Dispose(); }
        }
        // Before the native rebuild, each variable graph already identifies the
        // old expression-bearing consumers, including all transitive dependents.
        var affected = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var body in bodies)
        {
            cancel();
            // Expands the seeds through the body's pre-edit dependency graph, then adds the owned
            // closure of the seeds that are present as history items.
            var closure = ModelDependencyGraph410.Closure(body.Before, seeds[body.Handle], cancel);
            var observed = ModelInventoryBudget.History(body.Body, cancel)
                .Where(id => seeds[body.Handle].Contains(id.ToString()) && id.GetObjectOfType<HistoryItem>() is not null).ToArray();
            closure.UnionWith(ModelDependencyGraph410.OwnedClosure(body.Body, observed, cancel, body.Views));
            affected.Add(body.Handle, closure);
        }
        // Records each body's current layer by handle; Verify requires the rebuilt body to keep
        // it.
        var original_layers = bodies.ToDictionary(b => b.Handle, b =>
            ((Entity)tx.GetObject(CadStructureWriter.Find(state.Document.Database, b.Handle), OpenMode.ForRead)).Layer,
            StringComparer.OrdinalIgnoreCase);
        // Original body IDs may leave the model-space inventory after the rebuild, because the
        // rebuild can replace a body's representation.
        var originalBodies = bodies.Select(b => CadStructureWriter.Find(state.Document.Database, b.Handle)).ToHashSet();
        // Drawing dimensions are captured only for bodies whose affected set is not empty.
        return new Binding(bodies, primary, plan, nativeById, controls, affected, Inventory(state, tx, cancel),
            originalBodies, original_layers){ Dimensions = ModelParameterDrawingDimensions.Before(
                args, state, tx, bodies.Where(body => affected[body.Handle].Count != 0)
                    .Select(body => body.Body.ID.ToString()), cancel) };
    }

    /// <summary>
    /// Before the write, records hole-related expectations for bodies whose planned extrusion
    /// distances change.
    /// </summary>
    private static void ObserveSupportedHoles(Binding binding, DocumentState state, Action cancel)
    {
        foreach (var body in binding.Bodies)
        {
            // Planned controls of this body whose feature role is either extrusion distance.
            var controls = binding.Plan.AffectedIds.Where(id => binding.Controls.TryGetValue(id, out var p) &&
                p.Body == body && p.Feature?.Role is "extrusion_distance" or "extrusion_distance2").ToArray();
            // Maps control ID to planned value, but only for the first-distance role.
            var depths = controls.Where(id => binding.Controls[id].Feature!.Role == "extrusion_distance").ToDictionary(
                id => binding.Controls[id].ID.ToString(), id => binding.Plan.ExpectedValues[id],
                StringComparer.OrdinalIgnoreCase);
            var fixedHoles = ModelFixedHoleMotion.Before(body, depths, cancel);
            // A body is added only when at least one fixed-hole witness was found.
            if (fixedHoles.Count > 0) binding.FixedHoleMotions.Add(body.Handle, fixedHoles);
            // Through-hole support is observed only when exactly one extrusion-distance control of
            // the body changes.
            if (controls.Length != 1) continue;
            string handle = controls[0];
            double after = binding.Plan.ExpectedValues[handle];
            double previous = ModelParameterSnapshot.Variable(body.Before, handle).GetProperty("value").GetDouble();
            // Passes the change in distance; for example, a value of 10 planned as 15 gives 5.
            double http = after - previous;
            var support = ModelThroughHole.Observe(body, state, http, cancel);
            if (support is not null) binding.ThroughHoles.Add(body.Handle, support);
        }
    }

    /// <summary>
    /// Re-reads every scoped body after the command and compares it with the expected state. It
    /// returns the new handle and snapshot of each body, keyed by the original handle.
    /// </summary>
    private static Dictionary<string, Observed> Verify(ModelParameterArguments args, DocumentState state,
        Binding binding, IReadOnlyCollection<NativeSketchEditorSolve445.Transition> transitions, Action cancel)
    {
        var observed = new Dictionary<string, Observed>(StringComparer.OrdinalIgnoreCase);
        var rebuilt = new HashSet<ObjectId>();
        // Affected ids are mapped through the sketch editor transitions, because re-solved sketch
        // objects can carry different IDs after completion.
        var expectedModels = binding.Bodies.ToDictionary(body => body.Handle, body =>
        {
            var map = NativeSketchSolveExpected445.Mapping(transitions, body.Body.ID, cancel);
            return binding.Affected[body.Handle].Select(map.Map).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }, StringComparer.OrdinalIgnoreCase);
        foreach (var body in binding.Bodies)
        {
            cancel();
            string handle;
            ModelFeatureVariable[] controls;
            bool same_sketch;
            List<ModelFixedHoleMotion.Witness>? fixedHoles;
            ModelThroughHole.Support? support;
            using (Transaction tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // Looks up the body's current representation, which can differ from the original
                // entity, and records it as a rebuilt entity for the membership check below.
                ObjectId representation = ModelHistoryEditGuard.CurrentRepresentation(body.Body, state, tx, cancel);
                rebuilt.Add(representation);
                var solid = (Solid3d)tx.GetObject(representation, OpenMode.ForRead);
                Need(solid.Layer == binding.Layers[body.Handle], "MODEL_STATE_UNAVAILABLE", "Native body layer changed during parameter rebuild.");
                ModelFeatureOracle.Read(solid);
                // The normalized handle of the representation becomes the body's handle in the
                // observed result.
                handle = Validation.NormalizeHandle(representation.Handle.ToString());
            }
            var after = ModelParameterSnapshot.Capture(args with { Handle = handle }, state, cancel);
            ModelParameterSnapshot.Healthy(after);
            ModelViewFollowers.Verify(body.Body, body.Views, cancel, false);
            controls = binding.Controls.Values.Where(p => p.Body == body && p.Feature is not null).Select(p => p.Feature!).ToArray();
            same_sketch = binding.Controls.Values.Any(p => p.Body == body && p.Sketch is not null);
            var expectedBody = NativeSketchSolveExpected445.Body(body, transitions, cancel);
            // Fixed-hole witnesses recorded before the edit adjust the expected body.
            if (binding.FixedHoleMotions.TryGetValue(body.Handle, out fixedHoles))
                expectedBody = ModelFixedHoleMotion.Expected(body.Body, expectedBody, after, fixedHoles, cancel);
            if (binding.ThroughHoles.TryGetValue(body.Handle, out support))
            {
                var checkedSupport = ModelThroughHole.RetainedSupport(body, support);
                // A through hole observed before the edit must still have no physical depth; its
                // expectation then replaces the expected body.
                Need(ModelThroughHole.PhysicalDepth(body.Body, checkedSupport.Feature.GetObjectOfType<HoleFeature>()!, state, cancel) is null,
                    "HOLE_EXTENT_UNVERIFIED", "The previously open through hole contains material after the parent edit.");
                expectedBody = ModelThroughHole.Expected(expectedBody, support, checkedSupport);
            }
            // Hole-native scalar controls are replaced with witnesses built from the expected and
            // observed bodies and the planned value.
            controls = controls.Select(control => control.Role == "hole_native_scalar"
                ? ModelHoleNativeControl.Witness(control, expectedBody, after,
                    binding.Plan.ExpectedValues[control.Variable.ToString()], cancel)
                : control).ToArray();
            // Writes the witnessed controls back into the binding so that VerifyVariables reads
            // them instead of the pre-edit features.
            foreach (var control in controls.Where(control => control.Role == "hole_native_scalar"))
                binding.Controls[control.Variable.ToString()] = binding.Controls[control.Variable.ToString()] with { Feature = control };
            ModelDependencyGraph410.Verify(expectedBody, after, expectedModels[body.Handle],
                controls, cancel, same_sketch);
            // A body with no affected items must keep native geometry equivalent to its expected
            // state.
            if (expectedModels[body.Handle].Count == 0)
                Need(ModelParameterSnapshot.Equivalent(expectedBody.GetProperty("native"), after.GetProperty("native")),
                    "MODEL_STATE_UNAVAILABLE", "An unaffected explicitly scoped body changed geometry.");
            observed.Add(body.Handle, new Observed(handle, after));
        }
        using (Transaction tx = state.Document.Database.TransactionManager.StartTransaction())
        {
            var current = Inventory(state, tx, cancel);
            // New top-level entities are allowed only if they are rebuilt representations, and
            // removed ones only if they were original bodies.
            Need(current.Except(binding.Inventory).All(rebuilt.Contains)
              && binding.Inventory.Except(current).All(binding.OriginalBodies.Contains),
                "MODEL_STATE_UNAVAILABLE", "Unrelated top-level native entities changed membership.");
        }
        // Variables are checked against the primary body's snapshot only, because that is where
        // Resolve read the variable table.
        VerifyVariables(args, binding, observed[binding.Primary.Handle].State, cancel);
        binding.SketchWarnings = ModelSketchParameterGraph411.Verify(args, state,
            binding.Controls.Values.Where(c => c.Sketch is not null).Select(c =>
                NativeSketchSolveExpected445.Control(c.Sketch!, transitions, cancel)),
            expectedModels,
            observed.ToDictionary(p => p.Key, p => p.Value.Handle, StringComparer.OrdinalIgnoreCase),
            binding.Plan.ExpectedValues, binding.Controls.Values.Where(c => c.Feature is not null).Select(c => c.Feature!), cancel,
            transitions);
        return observed;
    }

    /// <summary>
    /// Compares the primary body's variable table before and after the edit, one variable at a
    /// time. Counts, names, owners, units, types, expressions, values and dependency lists must all
    /// match the plan.
    /// </summary>
    private static void VerifyVariables(ModelParameterArguments args, Binding binding, JsonElement after, Action cancel)
    {
        var before = binding.Primary.Before.GetProperty("variables").EnumerateArray().ToArray();
        var later = after.GetProperty("variables").EnumerateArray().ToDictionary(v => v.GetProperty("mc_id").GetString()!, StringComparer.OrdinalIgnoreCase);
        Need(before.Length == later.Count, "MODEL_STATE_UNAVAILABLE", "Native variable inventory changed.");
        // The requested expression is parsed with Parse, while the expected (old) expression and
        // the stored expressions use ParseStored.
        var parsed = ModelArithmetic.Parse(args.Expression);
        var previous_dependencies = ModelArithmetic.ParseStored(args.ExpectedExpression, cancel).References.ToHashSet(StringComparer.Ordinal);
        var current_dependencies = parsed.References.ToHashSet(StringComparer.Ordinal);
        foreach (var old in before)
        {
            cancel();
            string id = old.GetProperty("mc_id").GetString()!;
            Need(later.TryGetValue(id, out var current), "VARIABLES_UNAVAILABLE", "An existing native variable disappeared.");
            bool target = id.Equals(args.VariableId, StringComparison.OrdinalIgnoreCase);
            // Name, host object and unit of every variable must be unchanged.
            foreach (string kept in new[] { "name", "host_object_id", "value_unit" })
                Need(ModelParameterSnapshot.Equivalent(old.GetProperty(kept), current.GetProperty(kept)),
                    "MODEL_STATE_UNAVAILABLE", "Native variable name, owner or units changed.");
            string old_type = old.GetProperty("type").GetString()!;
            string new_type = current.GetProperty("type").GetString()!;
            // The type may change only in the cases the metadata rule allows for the target,
            // depending on whether the new expression has references and whether the target is a
            // sketch control.
            Need(ModelVariableMetadata.SameTypeOrTargetReference(old_type, new_type, target, parsed.References.Length > 0,
                    binding.Controls.TryGetValue(id, out var control) && control.Sketch is not null),
                "MODEL_STATE_UNAVAILABLE", "Unexpected native variable type change.");
            if (target)
            {
                var expression = ModelArithmetic.ParseStored(current.GetProperty("expression").GetString()!, cancel);
                // The stored target must be canonically equal to the request, or both must be
                // literals evaluating near the planned value. The resolver only throws if a
                // reference is resolved, and the literal branch has none.
                Need(expression.Canonical == parsed.Canonical ||
                     (parsed.References.Length == 0 && expression.References.Length == 0 &&
                      ModelParameterSnapshot.Near(expression.Evaluate(_ => throw new InvalidOperationException()), binding.Plan.ExpectedValues[id])),
                    "MODEL_UPDATE_FAILED", "The requested expression/formula was not retained.");
            }
            else Need(old.GetProperty("expression").GetString() == current.GetProperty("expression").GetString(), "MODEL_STATE_UNAVAILABLE", "A non-target native formula changed.");

            if (binding.Plan.ExpectedValues.TryGetValue(id, out double expected))
            {
                // Every planned variable must report a value near its expected value.
                Need(current.GetProperty("value_available").GetBoolean() && ModelParameterSnapshot.Near(current.GetProperty("value").GetDouble(), expected),
                    "MODEL_UPDATE_FAILED", "A planned native variable did not reach the requested value.");
                if (binding.Controls.TryGetValue(id, out var owned) && owned.Feature is { } feature)
                {
                    // Feature-owned controls are read again natively and must keep their role,
                    // placement component and planned value.
                    var read = ModelFeatureVariable.Resolve(owned.Body.Body, feature.ID, binding.Variables[id], feature.IsAngle,
                        true, false, cancel);
                    double actual = read.Value;
                    if (read.Role != feature.Role || read.PlacementComponent != feature.PlacementComponent ||
                        !ModelParameterSnapshot.Near(actual, expected))
                        throw new DomainException("MODEL_UPDATE_FAILED", "The actual owning control did not retain its planned value/binding.", false,
                            new { variable_id = id, mc_id = read.ID.ToString(), expected_role = feature.Role, actual_role = read.Role,
                                expected, actual = double.IsFinite(actual) ? (double?)actual : null, unit = read.Unit });
                }
            }
            else foreach (string kept in new[] { "value", "value_available" })
                Need(ModelParameterSnapshot.Equivalent(old.GetProperty(kept), current.GetProperty(kept)),
                    "MODEL_STATE_UNAVAILABLE", "An unplanned native variable value changed.");

            Need(old.GetProperty("downstream_variables").ValueKind == JsonValueKind.Array &&
                 current.GetProperty("downstream_variables").ValueKind == JsonValueKind.Array,
                "VARIABLES_UNAVAILABLE", "Native expression consumer inventory is unavailable.");
            var old_dependencies = old.GetProperty("downstream_variables").EnumerateArray()
                .Select(x => x.GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string old_name = old.GetProperty("name").GetString()!;
            // Expected dependents are derived from the old ones: a variable named in the old
            // expression loses the target, and one named in the new expression gains it. For
            // example, a change from "A*2" to "B+1" drops the target from A and adds it to B.
            if (previous_dependencies.Contains(old_name)) old_dependencies.Remove(args.VariableId);
            if (current_dependencies.Contains(old_name)) old_dependencies.Add(args.VariableId);
            Need(old_dependencies.SetEquals(current.GetProperty("downstream_variables").EnumerateArray().Select(x => x.GetString()!)),
                "MODEL_UPDATE_FAILED", "Native arithmetic references differ from the requested retained variable graph.");
            // The set of dependent objects of each variable must be the same before and after.
            Need(old.GetProperty("downstream_objects").ValueKind == JsonValueKind.Array &&
                 current.GetProperty("downstream_objects").ValueKind == JsonValueKind.Array &&
                 old.GetProperty("downstream_objects").EnumerateArray().Select(x => x.GetString()!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(current.GetProperty("downstream_objects").EnumerateArray().Select(x => x.GetString()!)),
                "MODEL_STATE_UNAVAILABLE", "Native parameter consumers changed during a value/expression edit.");
        }
    }

    /// <summary>
    /// Runs the whole write: resolve, write the expression, update and re-solve, commit, then
    /// deferred verification. Any exception becomes a structured failure result.
    /// </summary>
    internal static Result Execute(ModelParameterArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log, bool numeric = false)
    {
        McUndoPoint? tracker = null;
        bool started = false;
        string stage = "preparation";
        Binding? binding = null;
        var pendingSolves = new List<NativeSketchEditorSolve445.Pending>();
        var transitions = new List<NativeSketchEditorSolve445.Transition>();
        EntityRef Ref(string handle) => new(args.BridgeId, args.DocumentId, handle);
        // Clears the tracker before stopping it, so a second call does nothing, and disposes it
        // even when Stop throws.
        void DisableUndo()
        {
            McUndoPoint? active = tracker;
            tracker = null;
            if (active is null) return;
            try { active.Stop(); } finally { active.Dispose(); }
        }
        // Builds the failure result. If the job has already recorded a committed result, that
        // result is returned instead.
        Result Fail(Exception ex)
        {
            Result? committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanup_failure = null;
            try
            {
                DisableUndo();
            }
            catch (Exception disable_error) { cleanup_failure = disable_error; }
            // Once native work has started, or if stopping the undo point failed, the code is
            // WRITE_OUTCOME_UNKNOWN with outcome "unknown"; otherwise it is the real error code
            // with "not_started".
            bool unknown = started || cleanup_failure is not null;
            var error_code = ex is DomainException de ? de.Error.code :
                ex is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            log.Write(job.Operation, job.OriginalRequestId, "model_graph410_failure", 0, stage, job.OperationId);
            return job.Error(
                unknown ? "WRITE_OUTCOME_UNKNOWN" : error_code,
                unknown ? "Native linked parameter changes remain unverified. Refresh affected bodies/history/variables before another dependent edit; no rollback is claimed." : ex.Message,
                unknown ? "unknown" : "not_started",
                context,
                new
                {
                    final_code = error_code,
                    stage,
                    final_error = ex.Message,
                    affected_ids = binding?.Plan.AffectedIds,
                    primary_disable_error = cleanup_failure is null ? null : cleanup_failure.Message,
                    observation = FailureObservation(args, binding),
                    details = ex is DomainException de2 ? (object?)de2.Error.details : null
                }) with { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
        try
        {
            // The read transaction covers only Resolve and ends before any native write.
            using (Transaction tx = state.Document.Database.TransactionManager.StartTransaction())
            binding = Resolve(args, state, tx, job.CheckCancellation, numeric);
            ObserveSupportedHoles(binding, state, job.CheckCancellation);
            foreach (var body in binding.Bodies)
                ModelViewFollowers.CheckStandalone(body.Body, body.Views, job.CheckCancellation);

            // The undo point is started before the last cancellation check; started becomes true
            // only after that check passes.
            tracker = new McUndoPoint(false);
            tracker.Start();
            job.CheckCancellation();
            started = true;

            // stage names the step in progress, and failure reports include it.
            stage = "expression";
            using (DocumentVariablesManager? manager = binding.Primary.Body.DbEntity.Document.GetDocumentVariablesManager())
                Need(manager is not null && manager.SetVariableExpression(binding.Variables[args.VariableId], args.Expression), "MODEL_UPDATE_FAILED", "Native expression update was rejected.");
            stage = "update_variable_consumers";
            // Updates all objects so that the new expression reaches the variable's consumers
            // before any sketch is re-solved.
            McObjectManager.UpdateAll();
            // Only bodies with at least one sketch-dimension control are re-solved; each uses the
            // first such control's captured sketch state.
            var complete_consumers = binding.Bodies.Where(body => binding.Controls.Values.Any(control => control.Body == body && control.Sketch is not null)).ToArray();
            stage = "solve_affected_sketches";
            foreach (var body in complete_consumers)
            {
                var representative = binding.Controls.Values.First(c => c.Body == body && c.Sketch is not null).Sketch!.State;
                pendingSolves.AddRange(ModelSketchParameterGraph411.Solve(body, binding.Affected[body.Handle],
                    state, representative, job.CheckCancellation));
            }
            McObjectManager.UpdateAll();
            // Bodies with observed through-hole support are rebuilt and updated before the hole is
            // checked to be clear.
            foreach (var body in binding.Bodies)
                if (binding.ThroughHoles.TryGetValue(body.Handle, out var support))
                {
                    stage = "refresh_dependent_through_hole";
                    Need(body.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "The upstream extrusion did not rebuild before the through-hole check.");
                    McObjectManager.UpdateAll();
                    var current = ModelThroughHole.RetainedSupport(body, support);
                    ModelThroughHole.EnsureClear(body.Body, current.Feature.GetObjectOfType<HoleFeature>()!, state, job.CheckCancellation);
                }
            foreach (var body in binding.Bodies)
                ModelViewFollowers.PrepareStandaloneRefresh(body.Body, body.Views, job.CheckCancellation);
            stage = "preserve_native_body_transparency";
            foreach (var pending in pendingSolves)
                NativeSketchEditorSolve445.PreserveTransparency(pending, state, job.CheckCancellation);
            // The commit boundary begins before the undo point stops, and verification runs only
            // afterwards inside the deferred callback.
            job.BeginCommit();
            // Stop the MCS undo point once the commit boundary has begun.
            DisableUndo();
            // The verification closure is passed to NativePostCommandVerification422.Defer
            // together with Fail.
            return NativePostCommandVerification422.Defer(job, () =>
            {
            stage = "finalize_native_editor_identity";
            // Completing each pending solve produces the transitions that Verify uses to map old
            // sketch IDs.
            foreach (var pending in pendingSolves)
                transitions.Add(NativeSketchEditorSolve445.Complete(pending, state, job.CheckCancellation));
            stage = "verify_after_command";
            var observed = Verify(args, state, binding, transitions, job.CheckCancellation);
            var primary = observed[binding.Primary.Handle];
            // Builds one change per affected id. Owner kind is "user" without a control,
            // "sketch_dimension" with a sketch control, and "feature" otherwise.
            var changes = binding.Plan.AffectedIds.Select(id =>
            {
                var before = ModelParameterSnapshot.Variable(binding.Primary.Before, id);
                var after = ModelParameterSnapshot.Variable(primary.State, id);
                binding.Controls.TryGetValue(id, out var c);
                var sketch = c?.Sketch is null ? null : NativeSketchSolveExpected445.Control(c.Sketch, transitions, job.CheckCancellation);
                return new ModelParameterChange(id, c?.Feature?.ID.ToString(),
                    before.GetProperty("expression").GetString()!, after.GetProperty("expression").GetString()!,
                    before.GetProperty("value").GetDouble(), after.GetProperty("value").GetDouble(),
                    c?.Unit ?? "native_variable_units", c is null ? null : Ref(observed[c.Body.Handle].Handle),
                    c is null ? "user" : sketch is null ? "feature" : "sketch_dimension",
                    sketch?.ID.ToString(), sketch?.Constraint.ToString())
                {
                    native_control_effect = c?.Feature?.NativeHoleEffect
                };
            }).ToArray();
            // The target must appear exactly once among the affected changes.
            var target = changes.Single(change => change.variable_id.Equals(args.VariableId, StringComparison.OrdinalIgnoreCase));
            var primary_volume = primary.State.GetProperty("native").GetProperty("volume").GetDouble();
            var result = new ModelParameterResult(
                args.OperationId, "committed", false, Ref(primary.Handle), target.feature_id,
                args.VariableId, args.ExpectedExpression, target.expression, target.value, target.value_unit,
                primary_volume, "not_guaranteed", changes,
                binding.Bodies.Where(body => binding.Affected[body.Handle].Count > 0).Select(body => Ref(observed[body.Handle].Handle)).ToArray(),
                target.owner_kind, target.sketch_id, target.constraint_id)
            {
                model_healthy = true,
                observed_dimensions = ModelParameterDrawingDimensions.After(binding.Dimensions, args, state, job.CheckCancellation),
                downstream_values_changed = changes.Any(change =>
                    !change.variable_id.Equals(target.variable_id, StringComparison.OrdinalIgnoreCase) &&
                    !ModelParameterSnapshot.Near(change.previous_value, change.value))
            };
            var warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                "MODEL_PARAMETERS_REBUILT: Requested controls, retained formulas, native dependencies and healthy stored suppression were verified; inspect the affected geometry and a visual checkpoint for the engineering result." };
            var model_result = Result.Ok(job.OriginalRequestId, result, context, warnings);
            model_result = ModelViewFollowers.WithWarnings(model_result,
                binding.Bodies.Select(static body => body.Views).ToArray());
            // Sketch warnings are appended, and duplicates removed by ordinal comparison.
            if (binding.SketchWarnings.Length > 0)
                model_result = model_result with
                {
                    warnings = [.. (model_result.warnings ?? []).Concat(binding.SketchWarnings).Distinct(StringComparer.Ordinal)]
                };
            if (result.observed_dimensions is not null)
            {
                // The model result remains committed. This adjacent diagnostic
                // simply reports whether the explicitly requested nominal
                // binding still agrees with the requested driving value.
                if (result.observed_dimensions.Any(static item => item.association_status != "same_stored_anchors"))
                    model_result = model_result with { warnings = [.. model_result.warnings,
                        "DRAWING_DIMENSION_CHECK: One or more requested stored associations changed or could not be read after the model edit. Inspect the indicated dimensions."] };
                // Adds a warning when a current reading's nominal value or factor does not match.
                if (result.observed_dimensions.Any(static item => item.current is { } reading &&
                        (reading.nominal_vs_projected_model != "match" || reading.factor_vs_view_scale != "match")))
                    model_result = model_result with { warnings = [.. model_result.warnings,
                        "DRAWING_DIMENSION_MEASUREMENT: A native nominal or measurement factor disagrees with the projection or could not be verified. Inspect the dimension readings."] };
                // The dimension receipt is passed through ModelParameterDimensionReceipt.Fit with
                // its fixed argument before the commit is recorded.
                model_result = ModelParameterDimensionReceipt.Fit(model_result, 237568);
            }
            // The result is recorded on the job before it is returned, so a later Fail call
            // returns it.
            job.RecordCommit(model_result);
            return model_result;
            },
            Fail);
        }
        catch (Exception ex)
        {
            // Exceptions thrown before the deferral, including those from Resolve, end here.
            return Fail(ex);
        }
    }
}

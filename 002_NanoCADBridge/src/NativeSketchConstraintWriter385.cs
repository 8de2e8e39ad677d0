/*
 * Checks and applies requests that either add relations to a native nanoCAD sketch or change the
 * numeric literal of one existing dimensional control, and builds read reports for such controls.
 * Resolve captures a snapshot, checks the caller's token, rejects duplicates and attaches a
 * mobility plan. WriteSession.Run calls Resolve twice (once to plan, once just before the first
 * write) and then takes one of three routes: a persistent add outside the editor, an add inside
 * the sketch editor with ID correspondence, or the variable-expression setter. After the solve and
 * rebuild it verifies the result and records the commit. WriteSession fields carry the stage, undo
 * point and submitted IDs across these steps so that fail can report how far the write got.
 */
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;

namespace NanoCADBridge
{
    internal static partial class NativeSketchConstraintWriter385
    {
        /// <summary>
        /// Added to every successful receipt that result builds, next to the rollback warning;
        /// Distinct removes repeats when part warnings contain the same text.
        /// </summary>
        private const string Warning = "INTERNAL_SKETCH_SOLVED: Native relations/control and rebuilt retained profile consumers were observed. Connected internal geometry may move according to the solver. Inspect the intended useful part through MCP; full private MCS status and native Undo/rollback are not guaranteed.";
        /// <summary>
        /// Forwards to the shared guard. The DoesNotReturnIf(false) attribute tells nullable flow
        /// analysis that ok is true after the call, so later code can dereference values that were
        /// checked inside the condition.
        /// </summary>
        private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
        { NativeSketchMembers385.Need(ok, code, message); }
        /// <summary>
        /// String form of a native object ID. It is used in every payload and comparison here, and
        /// most set and equality checks on these strings ignore case.
        /// </summary>
        private static string Key(Multicad.McObjectId id) => id.ToString();
        /// <summary>
        /// Reads the sketch ID from the first operation only. Only the relation-edit and
        /// parameter-control request types are accepted; any other type throws INVALID_ARGUMENT.
        /// </summary>
        private static string Sketch(NanoCAD.Contracts.ModifyArguments args) => args.Operations[0] is NanoCAD.Contracts.SketchConstraintsEdit edit ? edit.SketchId : args.Operations[0] is NanoCAD.Contracts.ModelSketchConstraintParameterSpec379 control ? control.SketchId : throw new NanoCAD.Contracts.DomainException("INVALID_ARGUMENT", "Unsupported native sketch request.");
        /// <summary>
        /// Used by Preflight and twice by Run. It returns the captured snapshot with its
        /// MobilityPlan replaced by the plan for this request; any failed check throws a
        /// DomainException.
        /// </summary>
        private static NativeSketchConstraintState385.Snapshot Resolve(NanoCAD.Contracts.ModifyArguments args, DocumentState state, Transaction tx, System.Action cancel)
        {
            // The request must hold exactly one operation. The Handles.Single call on the next
            // line also throws unless that operation names exactly one handle.
            Need(args.Operations.Length == 1, "INVALID_OPERATION_ORDER", "Native sketch constraint edits are sole operations.");
            var before = NativeSketchConstraintState385.Capture(args.Operations[0].Handles.Single(), Sketch(args), args, state, tx, cancel);
            DrawingViewSketchWriteScope282.RequireSupported(before.Sketch.Sketch);
            if (args.Operations[0] is NanoCAD.Contracts.SketchConstraintsEdit edit)
            {
                // Optimistic concurrency: a null token or a token that differs from the freshly
                // captured binding token fails PRECONDITION_FAILED, so edits made against a stale
                // read are refused.
                Need(edit.ExpectedBindingToken != null && before.Inputs.Token == edit.ExpectedBindingToken, "PRECONDITION_FAILED", "Read the current native_inputs.binding_token from inspect_model_history(sketch_ids).");
                NativeSketchMembers385.ValidateInputs(edit.Constraints, before.Inputs);
                // Plans mobility for the requested relations. EffectiveCandidates then keeps only
                // those the plan treats as adding something, and Run uses the same call, so an
                // empty result there becomes a no-op commit.
                var requestPlan = NativeSketchMobility.Plan(before, edit.Constraints, cancel, null, edit.PreserveMotion);
                var effective = requestPlan.EffectiveCandidates(edit.Constraints, edit.RequireVerifiedConstraints);
                before = before with { MobilityPlan = requestPlan };
                using var m = NativeSketchMembers385.Manager(before.Sketch.Sketch, false);
                // A null inventory means the constraint list could not be fully read; it is not
                // the same as an empty sketch, so it fails instead of skipping the duplicate
                // check.
                var inventory = NativeSketchInventory.CompleteIds(m, cancel, before.Sketch.Sketch);
                Need(inventory != null, "CONSTRAINTS_UNAVAILABLE", "The exact current constraint inventory is unavailable.");
                // The duplicate check compares every effective candidate with every existing
                // relation, so its cost is candidates times inventory. That is why the cancel
                // callback runs in the inner loop.
                foreach (var source in effective)
                    using (var candidate = NativeSketchMembers385.Info(source, before.Inputs))
                        foreach (var id in inventory)
                        {
                            cancel();
                            using var actual = m.GetConstraintInfo(id);
                            Need(actual != null, "CONSTRAINTS_UNAVAILABLE", "An existing native relation became unreadable.");
                            var same = NativeSketchMembers385.RequestedReferences(actual, candidate, source, before.Inputs, true);
                            // For kinds whose two references are interchangeable, a miss is
                            // retried with first and second swapped (members, points and segment
                            // indices), so a requested parallel(A,B) also matches an existing
                            // parallel(B,A). Kinds such as distance or angle are not swapped.
                            if (!same && source.Second != null && source.Kind is "parallel" or "perpendicular" or "collinear" or "symmetric" or "tangent" or "smooth" or "equal" or "concentric" or "coincident")
                            {
                                var reversed = source with { First = source.Second, Second = source.First, FirstPoint = source.SecondPoint, SecondPoint = source.FirstPoint, FirstSegmentIndex = source.SecondSegmentIndex, SecondSegmentIndex = source.FirstSegmentIndex };
                                using var actualInfo = NativeSketchMembers385.Info(reversed, before.Inputs);
                                same = NativeSketchMembers385.RequestedReferences(actual, actualInfo, reversed, before.Inputs, true);
                            }
                            // A match means the relation would duplicate an existing binding. The
                            // thrown details name the existing constraint ID so the caller can
                            // edit that control instead.
                            if (same)
                                throw new NanoCAD.Contracts.DomainException("PRECONDITION_FAILED", "An existing same-type relation already binds these members and points; edit its existing control instead of adding a duplicate.", false, new { sketch_id = Key(before.Sketch.Sketch.ID), constraint_id = Key(id), requested_kind = source.Kind, incompatibility = "duplicate_binding", value_evaluation = "not_evaluated" });
                        }
            }
            else
            {
                // The control route: the selected relation is looked up by ID. Both its parameter
                // token (exact, case-sensitive string match) and its variable ID
                // (case-insensitive) must equal what the caller last read.
                var control = (NanoCAD.Contracts.ModelSketchConstraintParameterSpec379)args.Operations[0];
                var selected = NativeSketchConstraintState385.ControlOf(before, control.ConstraintId, cancel);
                Need(control.ExpectedParameterToken == ParameterToken(selected) && control.ExpectedVariableId.Equals(Key(selected.Variable), System.StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED", "Read the fresh actual relation/parameter token and variable ID.");
                // Lengths must be greater than zero. Angles are in radians and must lie strictly
                // between 0 and pi: 1.5708 passes, while 3.2 or 0 fails INVALID_ARGUMENT.
                Need(control.Value > 0 && (selected.Kind != "angle" || control.Value < System.Math.PI), "INVALID_ARGUMENT", "Use a positive millimeter control or an angle strictly between zero and pi radians.");
                // The new value is turned into an ordinary constraint spec, and the plan is built
                // with the selected constraint passed as the one being replaced.
                // RequireCompatibleReplacement then rejects values the plan cannot take in place
                // of the old one.
                var controlSpecs = new[] { ControlSpec(selected, control.Value) };
                var controlPlan = NativeSketchMobility.Plan(before, controlSpecs, cancel, selected.Constraint);
                controlPlan.RequireCompatibleReplacement();
                before = before with { MobilityPlan = controlPlan };
            }
            return before;
        }
        /// <summary>
        /// Runs every Resolve check without writing anything. A missing cancel callback becomes a
        /// no-op so the checks still run.
        /// </summary>
        internal static void Preflight(NanoCAD.Contracts.ModifyArguments args, DocumentState state, Transaction tx, System.Action cancel = null)
        { Resolve(args, state, tx, cancel ?? (static () => { })); }
        /// <summary>
        /// Builds the token the control route compares: uppercase hex SHA-256 of the JSON form of
        /// the snapshot token plus every control, parameter and relation field. A change in any one
        /// of them, for example the relation expression, gives a different token.
        /// </summary>
        internal static string ParameterToken(NativeSketchConstraintState385.Control value)
        { return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { contract = value.State.Token, constraint_id = Key(value.Constraint), variable_id = Key(value.Variable), kind = value.Kind, value = value.Value, expression = value.Expression, parameter_variable_id = value.ParameterVariable.IsNull ? null : Key(value.ParameterVariable), parameter_value = value.ParameterValue, parameter_raw_value = value.ParameterRawValue, relation_value = value.RelationValue, relation_expression = value.RelationExpression }, NanoCAD.Contracts.Wire.Json))); }
        /// <summary>
        /// Rebuilds an existing dimensional relation as a SketchConstraintSpec with a new value, so
        /// the mobility planner and validators can treat it like a requested relation. It opens its
        /// own manager, and each reference must map to exactly one sketch input.
        /// </summary>
        internal static NanoCAD.Contracts.SketchConstraintSpec ControlSpec(NativeSketchConstraintState385.Control value, double requested)
        {
            using var manager = NativeSketchMembers385.Manager(value.State.Sketch.Sketch, false);
            using var info = manager.GetConstraintInfo(value.Constraint);
            Need(info != null, "CONSTRAINTS_UNAVAILABLE", "The current control relation is unavailable.");
            // Finds the input member behind a relation reference. A member matches either by its
            // own ID or, for polyline segments, by its object ID together with the same segment
            // index; zero or several matches fail SKETCH_BINDING_UNAVAILABLE.
            NativeSketchMembers385.Member first(Multicad.DatabaseServices.Constraints.IConstraintObjectInfo reference)
            {
                Need(reference != null && !reference.ObjectId.IsNull, "SKETCH_BINDING_UNAVAILABLE", "The actual dimensional member is unavailable.");
                var matches = value.State.Inputs.Members.Where(m => m.Id == reference.ObjectId || (m.ObjectId == reference.ObjectId && m.Segment == reference.PolylineSegmentIndex)).ToArray();
                Need(matches.Length == 1, "SKETCH_BINDING_UNAVAILABLE", "The actual control reference is not one unique native member/segment.");
                return matches[0];
            }
            // Gives the point role (such as start or end) of a reference on a member. A null role
            // means the point could not be classified, and that is reported OUT_OF_SCOPE rather
            // than guessed.
            string role(Multicad.DatabaseServices.Constraints.IConstraintObjectInfo reference, NativeSketchMembers385.Member member)
            {
                Need(reference != null, "SKETCH_BINDING_UNAVAILABLE", "The dimensional point is unavailable.");
                var result = NativeSketchMembers385.PointRole(value.State.Inputs, member, reference);
                Need(result != null, "OUT_OF_SCOPE", "This control requires a decoded native endpoint/center selector or an exact finite WCS pick; arbitrary reference frames and point semantics are not guessed.");
                return result!;
            }
            var item = first(info.FirstObject);
            // Radius and diameter use only the first member and no point roles, so the second
            // reference is never read for them.
            if (value.Kind is "radius" or "diameter") return new NanoCAD.Contracts.SketchConstraintSpec(value.Kind, Key(item.Id), null, null, null, requested);
            var second = first(info.SecondObject);
            // Angle controls name two members but no point roles.
            if (value.Kind == "angle") return new NanoCAD.Contracts.SketchConstraintSpec("angle", Key(item.Id), Key(second.Id), null, null, requested);
            var firstRole = role(info.FirstObject, item);
            var secondRole = role(info.SecondObject, second);
            // A distance whose two points are the start and end of the same line is expressed as a
            // length of that line. For example, distance(L.start, L.end)=25 becomes length(L)=25.
            if (value.Kind == "distance" && item.Curve.Kind == "line" && item.Id == second.Id && firstRole == "start" && secondRole == "end") return new NanoCAD.Contracts.SketchConstraintSpec("length", Key(item.Id), null, null, null, requested);
            // Rejects a distance whose two references are the same point on the same member, since
            // it has no distinct pair of points.
            Need(item.Id != second.Id || firstRole != secondRole, "OUT_OF_SCOPE", "This control needs distinct actual point references; its dimensional type is retained.");
            return new NanoCAD.Contracts.SketchConstraintSpec(value.Kind, Key(item.Id), Key(second.Id), firstRole, secondRole, requested);
        }
        /// <summary>
        /// Reports one control for reads. Any failure other than cancellation becomes a read with
        /// its availability flag false and the error code and message, instead of an exception.
        /// </summary>
        internal static NanoCAD.Contracts.ModelSketchConstraintParameterRead379 ReadControl(NanoCAD.Contracts.Arguments args, DocumentState state, Transaction tx, string id, System.Action cancel)
        {
            try
            {
                // Capture needs ModifyArguments. This one only carries the bridge, document and
                // revision and has no operations; the sketch ID is passed separately.
                var op = new NanoCAD.Contracts.ModifyArguments(args.BridgeId, args.DocumentId, args.ExpectedRevision, "", "Millimeters", System.Array.Empty<NanoCAD.Contracts.EditSpec>());
                var snap = NativeSketchConstraintState385.Capture(args.Handles.Single(), args.ModelSketchIds.Single(), op, state, tx, cancel);
                var c = NativeSketchConstraintState385.ControlOf(snap, id, cancel);
                // The control's current value is rebuilt as a spec, so the validation below tests
                // whether the existing literal is itself solvable.
                var spec = ControlSpec(c, c.Value);
                var defaultSolvable = true;
                // Only DRAWING_RELATION_MISMATCH and CONSTRAINT_SOLVE_FAILED mark the current
                // literal as not solvable; any other domain error goes to the outer catch and
                // makes the whole read unavailable.
                try { NativeSketchMembers385.ValidateSolved(new[] { spec }, snap.Inputs); }
                catch (NanoCAD.Contracts.DomainException ex) when (ex.Error.code is "DRAWING_RELATION_MISMATCH" or "CONSTRAINT_SOLVE_FAILED") { defaultSolvable = false; }
                // Null when no parameter value is bound, so the report can tell "no value" apart
                // from "value differs".
                var valueEligible = c.ParameterValue is null ? (bool?)null : ModelParameterSnapshot.Near(c.ParameterValue.Value, c.Value);
                // The relation agrees when its numeric value is near the literal and its
                // expression is blank or parses (invariant culture) to a number near the literal.
                // For example, expression "10" with value 10 agrees, while "d1*2" does not parse
                // and so does not agree.
                var relationEligible = ModelParameterSnapshot.Near(c.RelationValue, c.Value)
                    && (string.IsNullOrWhiteSpace(c.RelationExpression) || double.TryParse(c.RelationExpression, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var literal)
                        && ModelParameterSnapshot.Near(literal, c.Value));
                // The literal counts as eligible for reconciliation when the current literal fails
                // to solve or a bound parameter value differs from it. A missing parameter value
                // (null) alone does not make it eligible.
                var eligible = !defaultSolvable || valueEligible == false;
                var changes = ControlLinks(c, cancel);
                var smooth = SmoothObservations(snap, cancel);
                // Available read: spec.Kind can differ from c.Kind when a start-to-end distance
                // was turned into a length. The unit is radians for angles and millimeters
                // otherwise.
                return new NanoCAD.Contracts.ModelSketchConstraintParameterRead379(id, true, ParameterToken(c), null, Key(c.Variable), Key(c.Member), spec.Kind, c.Value, c.Kind == "angle" ? "radians" : "millimeters", c.Expression, c.VariableState.GetProperty("host_object_id").GetString(), null, snap.Sketch.Profiles.EnumerateArray().Select(p => p.GetProperty("profile_id").GetString()!).ToArray(), Consumers(snap), "Native owned Line/Circle/Arc/Spline/Ellipse and actual SDK polyline-segment relations with exact same-sketch source projections as immutable references; persistent dimensional numeric controls in millimeters or radians. Explicit solve/rebuild may move connected owned geometry. Native construction anchors, source geometry, relation intent/formulas, profile/feature IDs and consumer links remain retained; initial value alone is not proof of reactive driving and no globally constrained-state claim is made." + (eligible ? " The exact retained literal is eligible for native reconciliation; current geometry/bound evaluated parameter differs and is not claimed coherent. A write must verify requested literal, control and solved geometry agree." : ""), NanoCAD.Contracts.Wire.Element(new { relations = snap.Relations, control_links = changes, smooth_relations = smooth, value_evaluation = "not_evaluated", native_inputs = snap.Inputs.Stored, default_solvable = defaultSolvable, value_eligible = valueEligible, numeric_control = true, literal_eligible = eligible, parameter_bound = !c.ParameterVariable.IsNull, parameter_value_available = c.ParameterValue is not null, parameter_raw_value_available = c.ParameterRawValue is not null, parameter_variable_id = c.ParameterVariable.IsNull ? null : Key(c.ParameterVariable), parameter_value = c.ParameterValue, parameter_raw_value = c.ParameterRawValue, parameter_raw_value_eligible = c.ParameterRawValue is not null ? ModelParameterSnapshot.Near(c.ParameterRawValue.Value, c.Value) : (bool?)null, relation_value = c.RelationValue, relation_expression = c.RelationExpression, relation_eligible = relationEligible, synchronization = "dynamic synchronization with the owner MCS value is not guaranteed", literal_value = c.Value }));
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception ex)
            { return new NanoCAD.Contracts.ModelSketchConstraintParameterRead379(id, false, null, ex is NanoCAD.Contracts.DomainException error ? error.Error.code + ": " + error.Message : ex.GetType().Name, null, null, null, null, "relation_declared_mm_or_radians", null, null, null, System.Array.Empty<string>(), System.Array.Empty<string>(), "Native owned Line/Circle/Arc/Spline/Ellipse and actual SDK polyline-segment relations with exact same-sketch source projections as immutable references; persistent dimensional numeric controls in millimeters or radians. Explicit solve/rebuild may move connected owned geometry. Native construction anchors, source geometry, relation intent/formulas, profile/feature IDs and consumer links remain retained; initial value alone is not proof of reactive driving and no globally constrained-state claim is made.", ex is NanoCAD.Contracts.DomainException failure ? NanoCAD.Contracts.Wire.Element(new { constraint_id = id, details = failure.Error.details, code = failure.Error.code, value_evaluation = "not_evaluated" }) : null); }
        }
        /// <summary>
        /// Finds the preserved part variables whose downstream_variables list contains this
        /// control's variable. A variable without such an array marks the list incomplete, but the
        /// scan goes on over the others.
        /// </summary>
        private static object ControlLinks(NativeSketchConstraintState385.Control control, System.Action cancel)
        {
            var ids = new List<string>();
            var inventoryComplete = true;
            foreach (var variable in control.State.Part.Preserved.GetProperty("variables").EnumerateArray())
            {
                cancel();
                if (!variable.TryGetProperty("downstream_variables", out var downstream) || downstream.ValueKind != System.Text.Json.JsonValueKind.Array)
                { inventoryComplete = false; continue; }
                // Comparison uses Same, not plain equality, so ID spelling differences that Same
                // accepts still match.
                if (downstream.EnumerateArray().Any(id => NativeSketchConstraintState385.Same(id.GetString(), Key(control.Variable))))
                    ids.Add(variable.GetProperty("mc_id").GetString()!);
            }
            var status = "observed_native_variable_inventory";
            var variableId = Key(control.Variable);
            var member = Key(control.Member);
            var downstreamIds = ids;
            var complete = inventoryComplete;
            // The control's own direct downstream lists are passed on as raw JSON and are not
            // checked here.
            var downstreamVariables = control.VariableState.GetProperty("downstream_variables");
            var downstreamObjects = control.VariableState.GetProperty("downstream_objects");
            return new { inventory_status = status, control_variable_id = variableId, control_member_id = member, downstream_variable_ids = downstreamIds, downstream_inventory_complete = complete, direct_native_downstream_variables = downstreamVariables, direct_native_downstream_objects = downstreamObjects };
        }
        /// <summary>
        /// Lowercase property names are kept as they are because the record goes into JSON payloads
        /// directly.
        /// </summary>
        private sealed record NumericControlAvailability(string constraint_id, bool eligible, string variable_id, string member_id, string unavailable_reason);
        /// <summary>
        /// Tries every dimensional relation as a numeric control. Eligible means both ControlOf and
        /// ControlSpec succeed; otherwise the error code or exception type name is recorded.
        /// Cancellation is never caught.
        /// </summary>
        private static NumericControlAvailability[] NumericControls(NativeSketchConstraintState385.Snapshot state, System.Action cancel)
        {
            var result = new List<NumericControlAvailability>();
            foreach (var row in state.Relations.GetProperty("constraints").EnumerateArray())
            {
                cancel();
                // Non-dimensional rows are skipped entirely and do not appear in the result.
                if (!row.GetProperty("dimensional").GetBoolean()) continue;
                var id = row.GetProperty("id").GetString()!;
                try
                {
                    var control = NativeSketchConstraintState385.ControlOf(state, id, cancel);
                    _ = ControlSpec(control, control.Value);
                    result.Add(new NumericControlAvailability(id, true, Key(control.Variable), Key(control.Member), null));
                }
                catch (NanoCAD.Contracts.DomainException ex) { result.Add(new NumericControlAvailability(id, false, null, null, ex.Error.code)); }
                catch (System.Exception ex) when (ex is not System.OperationCanceledException) { result.Add(new NumericControlAvailability(id, false, null, null, ex.GetType().Name)); }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Checks each GeomSmooth relation on its own by wrapping its single row in a constraints
        /// array. A pass is reported as G1 (coincident ends, shared tangent); a failure is reported
        /// with its code instead of being thrown.
        /// </summary>
        private static object[] SmoothObservations(NativeSketchConstraintState385.Snapshot state, System.Action cancel)
        {
            var result = new List<object>();
            foreach (var row in state.Relations.GetProperty("constraints").EnumerateArray())
            {
                cancel();
                if (row.GetProperty("type").GetString() != "GeomSmooth") continue;
                var id = row.GetProperty("id").GetString()!;
                try { NativeSketchMembers385.ValidateSmoothRelations(NanoCAD.Contracts.Wire.Element(new { constraints = new[] { row } }), state.Inputs, cancel); result.Add(new { id, relation = "G1", meaning = "coincident_endpoints_and_common_tangent" }); }
                catch (NanoCAD.Contracts.DomainException ex) { result.Add(new { id, relation = (string?)null, code = ex.Error.code, message = ex.Message }); }
                catch (System.Exception ex) when (ex is not System.OperationCanceledException) { result.Add(new { id, relation = (string?)null, code = ex.GetType().Name }); }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Lists the part features that use one of this sketch's profiles: extrude, revolve,
        /// extrude along path and loft. For lofts both the main profile and every section are
        /// checked.
        /// </summary>
        private static string[] Consumers(NativeSketchConstraintState385.Snapshot state)
        {
            var profiles = state.Sketch.Profiles.EnumerateArray().Select(p => p.GetProperty("profile_id").GetString()!).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // A HashSet so a loft that matches both its profile and a section appears once; the
            // final sort makes the output order stable.
            var consumers = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (Multicad.McObjectId raw in state.Part.Contents)
            {
                var e = raw.GetObjectOfType<Multicad.Mc3D.ExtrudeFeature>();
                if (e is not null && profiles.Contains(Key(e.ProfileID))) consumers.Add(Key(raw));
                var r = raw.GetObjectOfType<Multicad.Mc3D.RevolveFeature>();
                if (r is not null && profiles.Contains(Key(r.ProfileID))) consumers.Add(Key(raw));
                var p = raw.GetObjectOfType<Multicad.Mc3D.ExtrudeAlongPathFeature>();
                if (p is not null && profiles.Contains(Key(p.ProfileID))) consumers.Add(Key(raw));
                var l = raw.GetObjectOfType<Multicad.Mc3D.LoftFeature>();
                if (l is not null)
                {
                    if (profiles.Contains(Key(l.ProfileID))) consumers.Add(Key(raw));
                    for (var i = 0; i < l.SectionsCount; i++)
                        if (l.GetSection(i) is { } section && profiles.Contains(Key(section.ID))) consumers.Add(Key(raw));
                }
            }
            return consumers.OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Fails RESPONSE_LIMIT_EXCEEDED when the serialized result is over 245,760 bytes (240
        /// KiB). Run applies it to a padded preview before any write and to the real receipt before
        /// recording it.
        /// </summary>
        private static void Bytes(NanoCAD.Contracts.Result result, System.Action cancel)
        {
            cancel(); Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, NanoCAD.Contracts.Wire.Json).Length <= 245_760, "RESPONSE_LIMIT_EXCEEDED", "The actual native sketch receipt exceeds transport bytes.");
        }
        /// <summary>
        /// True when any request fixes the center of a whole owned circle that is not
        /// reference-only (no segment index, native type kCircArc, kind circle). Run sends such
        /// requests through the editor route instead of the persistent add.
        /// </summary>
        private static bool EditorCircleCenterFix(NanoCAD.Contracts.SketchConstraintSpec[] specs, NativeSketchMembers385.Snapshot inputs)
            => specs.Any(spec => spec.Kind == "fix_point" && spec.FirstPoint == "center" && inputs.Members.Any(member => Key(member.Id).Equals(spec.First, System.StringComparison.OrdinalIgnoreCase) && member.Owned && !member.ReferenceOnly && member.Id == member.ObjectId && (!member.Segment.HasValue && member.NativeType == "kCircArc" ? member.Curve.Kind == "circle" : false)));
        /// <summary>
        /// Returns null when any input member is not owned or is reference-only, which selects the
        /// editor route. Otherwise it fails unless the sketch is outside edit mode and the sketch,
        /// body and stored input context all point to the same document.
        /// </summary>
        private static NativeSketchRelations410.Baseline? PersistentBaseline(NativeSketchConstraintState385.Snapshot before, System.Action cancel)
        {
            if (!before.Inputs.Members.All(member => member.Owned && !member.ReferenceOnly)) return null;
            var sketch = before.Sketch.Sketch;
            var document = sketch.DbEntity.Document;
            Need(!sketch.IsInEditMode && document is not null && !document.ID.IsNull && before.Part.Body.DbEntity.Document?.ID == document.ID && NativeSketchConstraintState385.Same(before.Inputs.Stored.GetProperty("owner_document_id").GetString(), Key(document.ID)) && NativeSketchConstraintState385.Same(before.Inputs.Stored.GetProperty("member_context_document_id").GetString(), Key(document.ID)), "CONSTRAINT_SCOPE_MISMATCH", "The persistent relation route requires its exact outside-editor sketch/owner/input context.");
            using var manager = NativeSketchMembers385.Manager(sketch, false);
            // The manager must belong to this document and this sketch and have a scope. Its scope
            // ID and network type are kept in the baseline so later checks can compare against
            // them.
            Need(manager.DocumentId == document.ID && manager.PlanarSketchId == sketch.ID && !manager.ScopeId.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "The persistent manager lost its exact current sketch scope.");
            // A null inventory throws instead of counting as empty, so the baseline is never built
            // from a partial list.
            var inventory = NativeSketchInventory.CompleteIds(manager, cancel, sketch) ?? throw new NanoCAD.Contracts.DomainException("CONSTRAINTS_UNAVAILABLE", "The persistent pre-add inventory is unavailable, not observed empty.");
            var baseline = NativeSketchRelations410.Capture(manager, before.Inputs, cancel, inventory);
            // The freshly read relations must be complete and equivalent to the snapshot's
            // relations; otherwise something changed between Resolve and the add.
            Need(baseline.Complete && ModelFeatureReorderState345.Equivalent(baseline.Relations, before.Relations, cancel), "PRECONDITION_FAILED", "The exact complete persistent relation baseline changed before AddConstraint.");
            return baseline;
        }
        /// <summary>
        /// Every exception, including cancellation, goes to session.fail, which turns it into an
        /// error result or returns an already recorded commit.
        /// </summary>
        internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.ModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext context, NanoCAD.Ipc.JsonLog log)
        {
            var session = new WriteSession(args, state, job, context, log);
            try { return session.Run(); }
            catch (System.Exception error) { return session.fail(error); }
        }
        private sealed partial class WriteSession
        {
            private NanoCAD.Contracts.ModifyArguments args;
            private DocumentState state;
            private NanoCAD.Ipc.WriteJob job;
            private NanoCAD.Contracts.ReadContext context;
            private NanoCAD.Ipc.JsonLog log;
            /// <summary>
            /// Reference to the caller's original entity, built from the single handle; result
            /// compares it with the current representation to decide whether the part changed
            /// identity.
            /// </summary>
            private NanoCAD.Contracts.EntityRef source;
            /// <summary>
            /// Name of the last checkpoint passed (set by ack). fail puts it into the diagnostics
            /// to show where the write stopped.
            /// </summary>
            private string stage = "preparation";
            private NativeSketchConstraintState385.Snapshot? before;
            private NanoCAD.Contracts.EntityRef? current;
            /// <summary>
            /// Undo point around the native work. It is started in Run and stopped by stopTracker,
            /// which is reached on both success and failure.
            /// </summary>
            private Multicad.DatabaseServices.McUndoPoint? tracker;
            /// <summary>
            /// started turns on when the undo point starts, after which failures are reported as
            /// outcome unknown. editing means fail must try to leave sketch edit mode.
            /// nativeVariableSetterReportedFalse only adds a warning.
            /// </summary>
            private bool started, editing, persistentAdd, nativeVariableSetterReportedFalse;
            private List<Multicad.McObjectId> added = new List<Multicad.McObjectId>();
            /// <summary>
            /// Each non-null relation ID that AddConstraint returned, recorded at once so failure
            /// diagnostics list relations that may already exist.
            /// </summary>
            private List<Multicad.McObjectId> submittedRelations = new List<Multicad.McObjectId>();
            private NativeSketchConstraintState385.Control? selected;
            private NativeSketchRelations410.Baseline? writeBaseline;
            private NativeSketchCorrespondence410.Markers? nativeMarkers;
            private NativeSketchCorrespondence410.Mapping? enteredMapping;
            private System.Text.Json.JsonElement? correspondenceReceipt;
            private Multicad.Mc3D.PlanarSketch? activeEditor;
            private NativeSketchConstraintState385.Snapshot? literalExpectedBefore;
            private NativeSketchEditorSolve445.Pending? pendingLiteralSolve;
            private NativeSketchEditorSolve445.Transition? completedLiteralTransition;
            /// <summary>
            /// Numeric-control availability captured before a control write; result compares it
            /// with the state after the write.
            /// </summary>
            private NumericControlAvailability[] beforeControls = System.Array.Empty<NumericControlAvailability>();
            private object? originalControlLinks;
            private NanoCAD.Contracts.SketchConstraintSpec[] specs = System.Array.Empty<NanoCAD.Contracts.SketchConstraintSpec>();

            internal WriteSession(NanoCAD.Contracts.ModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext context, NanoCAD.Ipc.JsonLog log)
            {
                this.args = args; this.state = state; this.job = job; this.context = context; this.log = log;
                source = new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, args.Operations[0].Handles.Single());
            }
            /// <summary>
            /// Records a checkpoint: updates stage first, then logs it, so a failure right after
            /// still reports this stage.
            /// </summary>
            private void ack(string value) { stage = value; log.Write(job.Operation, job.OriginalRequestId, "native_sketch385_checkpoint", 0, value, job.OperationId); }
            /// <summary>
            /// Leaves edit mode on the active editor when one was found, otherwise on the selected
            /// sketch. editing is cleared before the final check, so a failed check does not make
            /// fail exit a second time.
            /// </summary>
            private void finishEditor()
            {
                if (!editing) return; var target = activeEditor ?? before!.Sketch.Sketch;
                Need(target.ExitEditMode(), "MODEL_UPDATE_FAILED", "Native sketch edit mode did not close.");
                editing = false; Need(!target.IsInEditMode && !before!.Sketch.Sketch.IsInEditMode, "MODEL_UPDATE_FAILED", "Native sketch edit mode remains active.");
            }
            /// <summary>
            /// Clears the field before stopping, so a second call does nothing. Dispose runs even
            /// if Stop throws.
            /// </summary>
            private void stopTracker() { var value = tracker; tracker = null; if (value is null) return; try { value.Stop(); } finally { value.Dispose(); } }
            /// <summary>
            /// Turns an exception into a result. When the job already holds a committed result,
            /// that is returned, because the write did complete.
            /// </summary>
            internal NanoCAD.Contracts.Result fail(System.Exception error)
            {
                if (job.CommittedResult is { } durableResult) return durableResult;
                System.Exception? cleanupFailure = null;
                // Cleanup runs in order: editor first, then the undo point. Only the first cleanup
                // failure is kept, and it goes into the diagnostics.
                try { finishEditor(); } catch (System.Exception cleanupError) { cleanupFailure = cleanupError; }
                try { stopTracker(); } catch (System.Exception cleanupError) { cleanupFailure ??= cleanupError; }
                // Once native work has started, or when cleanup itself failed, the document may
                // already differ. The error is then reported as WRITE_OUTCOME_UNKNOWN with state
                // "unknown" instead of its own code.
                var mayHaveChanged = started || cleanupFailure is not null;
                var code = error is NanoCAD.Contracts.DomainException domain ? domain.Error.code : error is System.OperationCanceledException ? "CANCELLED" : "SKETCH_CONSTRAINT_WRITE_FAILED";
                var diagnostic = ModelRepresentationDiagnostics377.Error(code, stage, error.Message, before is null ? null : Key(before.Part.Body.ID), selected is null ? null : Key(selected.Constraint), cleanupFailure?.Message, new { source = current, sketch_id = before is null ? null : Key(before.Sketch.Sketch.ID), relation_route = persistentAdd ? "persistent_auto_outside_editor" : "editor_or_existing_control", new_constraint_ids = added.Select(Key).ToArray(), submitted_constraint_ids = submittedRelations.Select(Key).ToArray(), correspondence = correspondenceReceipt, details = (object?)(error as NanoCAD.Contracts.DomainException)?.Error.details }, source.handle);
                return job.Error(mayHaveChanged ? "WRITE_OUTCOME_UNKNOWN" : code, mayHaveChanged ? "Native sketch solver state is unverified; constraints or geometry changes may remain. No rollback is claimed." : error.Message, mayHaveChanged ? "unknown" : "not_started", context, diagnostic) with { warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." } };
            }
            /// <summary>
            /// Builds the success receipt. With project set it builds a worst-case preview for the
            /// size check instead: a placeholder handle, every storage warning and a
            /// 5,120-character padding block, without reading the after state.
            /// </summary>
            private NanoCAD.Contracts.Result result(NativeSketchConstraintState385.Snapshot after, NanoCAD.Contracts.SketchConstraintChange[] changes, bool project = false, bool storageChanged = false, object? details = null)
            {
                var representation = current ?? new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, project ? "FFFFFFFFFFFFFFFF" : after.Part.Representation.Handle.ToString());
                // The part counts as changed when it is a preview or when the representation
                // handle differs from the source handle; only then are source and new
                // representation listed as replaced.
                var changed = project || source.handle != representation.handle;
                var warnings = new List<string> { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", Warning };
                warnings.AddRange(after.Part.Warnings);
                if (nativeVariableSetterReportedFalse)
                    warnings.Add("NATIVE_VARIABLE_SETTER_REPORTED_FALSE: The expression setter returned false; the exact requested literal control, solved geometry and retained rebuilt part were independently verified.");
                // Adds a warning when any correspondence phase has an item whose original and
                // current IDs differ, meaning the editor renumbered inputs or relations.
                if (correspondenceReceipt is { } receipt && receipt.EnumerateObject().Any(static phase => phase.Value.GetProperty("items").EnumerateArray().Any(static item => !NativeSketchConstraintState385.Same(item.GetProperty("original_id").GetString(), item.GetProperty("current_id").GetString()))))
                    warnings.Add("NATIVE_SKETCH_MEMBER_IDS_UPDATED: The native editor updated sketch input or relation IDs through observed native bindings; inspect current history for persistent input and relation IDs.");
                if (project)
                    warnings.AddRange(new[] { "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.", "SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver.", "NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed." });
                else if (storageChanged)
                    warnings.Add("NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed.");
                // Relation-add route: the receipt carries the mobility plan before and after the
                // write. The preview skips the after plan because no after state exists yet.
                if (selected is null)
                    return NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, new NanoCAD.Contracts.ModifiedEntities(args.OperationId, "committed", false, new[] { representation }, changed ? new[] { source } : System.Array.Empty<NanoCAD.Contracts.EntityRef>(), changed ? new[] { representation } : System.Array.Empty<NanoCAD.Contracts.EntityRef>(), System.Array.Empty<NanoCAD.Contracts.CopyMapping>(), "not_guaranteed", null, null, null, changes, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null) { sketch_mobility_plan = before?.MobilityPlan, sketch_mobility_after = project ? null : NativeSketchMobility.Plan(after, System.Array.Empty<NanoCAD.Contracts.SketchConstraintSpec>(), () => job.CheckCancellation(), null) }, context, warnings.Distinct().ToArray());
                // Control route: the control is read again from the after snapshot by its
                // constraint ID; the preview reuses the selected control.
                var control = project ? selected! : NativeSketchConstraintState385.ControlOf(after, Key(selected.Constraint), () => job.CheckCancellation());
                var member = control.Member;
                var payload = (NanoCAD.Contracts.ModelSketchConstraintParameterSpec379)args.Operations[0];
                var control0 = new NanoCAD.Contracts.ModelSketchConstraintParameterChange379(0, source, representation, Key(after.Part.Body.ID), Sketch(args), Key(selected.Constraint), Key(selected.Variable), Key(member), selected.Kind, selected.Value, payload.Value, selected.Kind == "angle" ? "radians" : "millimeters", selected.Expression, payload.Value, null, null, after.Sketch.Profiles.EnumerateArray().Select(p => p.GetProperty("profile_id").GetString()!).ToArray(), Consumers(after), changed, storageChanged ? "unverified_native_storage_changes" : "exact_observed_storage", project ? NanoCAD.Contracts.Wire.Element(new { reserved_details = new string('X', 5120) }) : details is null ? (System.Text.Json.JsonElement?)null : NanoCAD.Contracts.Wire.Element(details)) with
                {
                    control_observation = NanoCAD.Contracts.Wire.Element(new { originals = originalControlLinks, current = ControlLinks(control, () => job.CheckCancellation()), mobility = before?.MobilityPlan, post_mutation_mobility = project ? null : NativeSketchMobility.Plan(after, System.Array.Empty<NanoCAD.Contracts.SketchConstraintSpec>(), () => job.CheckCancellation(), null), smooth = SmoothObservations(after, () => job.CheckCancellation()), value_evaluation = "not_evaluated" })
                };
                var updatedControls = project ? beforeControls : NumericControls(after, () => job.CheckCancellation());
                // IDs from before are passed through the editor-solve mapping when there is one,
                // so a control that kept its identity under a new ID is not listed as both lost
                // and gained.
                var beforeNames = beforeControls.Where(row => row.eligible).Select(row => completedLiteralTransition?.Mapping.Map(row.constraint_id) ?? row.constraint_id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                var afterNames = updatedControls.Where(row => row.eligible).Select(row => row.constraint_id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                control0 = control0 with
                {
                    control_availability = NanoCAD.Contracts.Wire.Element(new
                    {
                        evaluation = "numeric_literal_editor_in_selected_native_sketch",
                        body_id = Key(after.Part.Body.ID),
                        sketch_id = Sketch(args),
                        before = beforeControls,
                        updated = updatedControls,
                        correspondence_status = completedLiteralTransition is null ? "same_native_ids" : "verified_local_native_correspondence",
                        available_before = beforeNames.OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase).ToArray(),
                        newly_available = afterNames.Except(beforeNames, System.StringComparer.OrdinalIgnoreCase).ToArray(),
                        became_unavailable = beforeNames.Except(afterNames, System.StringComparer.OrdinalIgnoreCase).ToArray()
                    })
                };
                var control1 = control0 with { };
                return NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, new NanoCAD.Contracts.ModelSketchConstraintParameterOutput379(args.OperationId, "committed", false, new[] { representation }, changed ? new[] { source } : System.Array.Empty<NanoCAD.Contracts.EntityRef>(), changed ? new[] { representation } : System.Array.Empty<NanoCAD.Contracts.EntityRef>(), System.Array.Empty<NanoCAD.Contracts.CopyMapping>(), "not_guaranteed", new[] { control1 }), context, warnings.Distinct().ToArray());
            }
            /// <summary>
            /// Continuation for the deferred spline path. It maps the selected control and the
            /// specs through the editor transition's ID mapping, computes the after state, checks
            /// the views, checks the receipt size and records the commit.
            /// </summary>
            private NanoCAD.Contracts.Result complete()
            {
                ack("native_post_command_completion_before");
                var transition = NativeSketchEditorSolve445.Complete(pendingLiteralSolve!, state, () => job.CheckCancellation());
                completedLiteralTransition = transition;
                // Keeps only the entered, applied and persistent phases of the transition receipt;
                // result scans these phases for renumbered IDs.
                correspondenceReceipt = NanoCAD.Contracts.Wire.Element(new { entered = transition.Receipt.GetProperty("entered"), applied = transition.Receipt.GetProperty("applied"), persistent = transition.Receipt.GetProperty("persistent") });
                Need(selected is not null, "CONSTRAINT_PARAMETER_UNAVAILABLE", "The original selected literal control is unavailable for final native correspondence.");
                // The selected control is replaced by its expected form after the transition, and
                // its state becomes the reference for later checks.
                selected = NativeSketchSolveExpected445.Literal(selected, new[] { transition }, () => job.CheckCancellation());
                literalExpectedBefore = selected.State;
                specs = specs.Select(spec => NativeSketchCorrespondence410.Spec(spec, transition.Mapping)).ToArray();
                var (after, actualChanges, storageChanged, details) = Compute();
                ModelViewFollowers.Verify(after.Part.Body, before!.Part.Views, () => job.CheckCancellation(), false);
                job.CheckCancellation();
                var committed = result(after, actualChanges, false, storageChanged, details);
                Bytes(committed, () => job.CheckCancellation());
                job.RecordCommit(committed);
                ack("commit_recorded");
                return committed;
            }
            /// <summary>
            /// Main write sequence. Checks run first, then the size preview, a second Resolve, the
            /// undo point, the chosen route, solve and rebuild, and finally verification and
            /// commit. From the undo point onward a failure reports an unknown outcome.
            /// </summary>
            internal NanoCAD.Contracts.Result Run()
            {
                var op = args.Operations[0] as NanoCAD.Contracts.SketchConstraintsEdit;
                // The first Resolve runs in its own transaction, which is disposed before any
                // write.
                using (var preflight = state.Document.Database.TransactionManager.StartTransaction())
                    before = Resolve(args, state, preflight, () => job.CheckCancellation());
                // Control route: selected is set here and gives a single spec with the requested
                // value. Add route: the specs are the effective candidates of the already attached
                // plan.
                specs = op is null ? new[] { ControlSpec(selected = NativeSketchConstraintState385.ControlOf(before, ((NanoCAD.Contracts.ModelSketchConstraintParameterSpec379)args.Operations[0]).ConstraintId, () => job.CheckCancellation()), ((NanoCAD.Contracts.ModelSketchConstraintParameterSpec379)args.Operations[0]).Value) } : before.MobilityPlan.EffectiveCandidates(op.Constraints, op.RequireVerifiedConstraints);
                // Nothing left to add because every request already follows from existing
                // constraints. A committed no-op is recorded without starting an undo point.
                if (specs.Length == 0)
                {
                    job.CheckCancellation();
                    var empty = new NanoCAD.Contracts.ModifiedEntities(args.OperationId, "committed", false, System.Array.Empty<NanoCAD.Contracts.EntityRef>(), System.Array.Empty<NanoCAD.Contracts.EntityRef>(), System.Array.Empty<NanoCAD.Contracts.EntityRef>(), System.Array.Empty<NanoCAD.Contracts.CopyMapping>(), "not_applicable", null, null, null, System.Array.Empty<NanoCAD.Contracts.SketchConstraintChange>(), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null) { sketch_mobility_plan = before.MobilityPlan, sketch_mobility_after = NativeSketchMobility.Plan(before, System.Array.Empty<NanoCAD.Contracts.SketchConstraintSpec>(), job.CheckCancellation, null) };
                    var noop = NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, empty, context, new[] { "All requested geometric relations already follow from the existing constraints. No native relation was added." });
                    Bytes(noop, job.CheckCancellation); job.BeginCommit(); job.RecordCommit(noop);
                    return noop;
                }
                if (selected is not null)
                {
                    beforeControls = NumericControls(before, () => job.CheckCancellation());
                    originalControlLinks = ControlLinks(selected, () => job.CheckCancellation());
                }
                // Placeholder GUIDs stand in for relation IDs that do not exist yet; the entries
                // are used only for the size preview on the next line.
                var changes = specs.Select(s => new NanoCAD.Contracts.SketchConstraintChange(Sketch(args), "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", s.Kind, s.First, s.Second, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", s.Value, s.Third)).ToArray();
                // Checks that the largest receipt would fit before anything is written, so an
                // oversized result fails as not started.
                Bytes(result(before, changes, true), job.CheckCancellation);
                if (selected is null)
                {
                    // Route choice for adds: persistent outside the editor when a baseline is
                    // available and the request is not a circle-center fix; otherwise the editor
                    // route, which needs markers captured now.
                    writeBaseline = EditorCircleCenterFix(specs, before.Inputs) ? null : PersistentBaseline(before, () => job.CheckCancellation());
                    persistentAdd = writeBaseline is not null;
                    if (!persistentAdd)
                    {
                        ack("native_marker_capture_before");
                        // Captures markers before entering the editor so input and relation IDs
                        // can be matched up again after entry.
                        nativeMarkers = NativeSketchCorrespondence410.Capture(before.Inputs, before.Relations, () => job.CheckCancellation());
                    }
                }
                // The second Resolve must return the same token as the first, so a change made in
                // the document between planning and the first write fails as not started.
                using (var preflight = state.Document.Database.TransactionManager.StartTransaction()) Need(Resolve(args, state, preflight, () => job.CheckCancellation()).Token == before.Token, "PRECONDITION_FAILED", "Native sketch state changed before its first setter.");
                // From here failures count as possibly changed; started is set right after the
                // undo point starts.
                job.CheckCancellation(); tracker = new Multicad.DatabaseServices.McUndoPoint(false); tracker.Start(); started = true;
                if (selected is null && persistentAdd)
                {
                    // The persistent baseline is checked once more after the undo point starts,
                    // directly before AddConstraint.
                    Need(writeBaseline is not null && PersistentBaseline(before, () => job.CheckCancellation()) is not null, "CONSTRAINT_BASELINE_CHANGED", "The persistent pre-write baseline is unavailable.");
                    using var manager = NativeSketchMembers385.Manager(before.Sketch.Sketch, false);
                    // Checks the sketch is still outside edit mode and the manager keeps its scope
                    // and network. If edit mode was entered, editing is set first so fail will
                    // exit it.
                    void assertPersistentManagerScope()
                    {
                        if (before.Sketch.Sketch.IsInEditMode) editing = true;
                        Need(!editing, "CONSTRAINT_SCOPE_MISMATCH", "The persistent relation route unexpectedly entered sketch edit mode.");
                        NativeSketchMembers385.RequireManagerScope(manager, before.Sketch.Sketch, before.Sketch.Sketch.DbEntity.Document, false);
                        Need(Key(manager.ScopeId) == writeBaseline!.Relations.GetProperty("scope_id").GetString() && manager.ConstraintsNetworkType.ToString() == writeBaseline.Relations.GetProperty("network").GetString(), "CONSTRAINT_SCOPE_MISMATCH", "Persistent AddConstraint changed its actual native scope/network.");
                    }
                    assertPersistentManagerScope();
                    foreach (var spec in specs)
                    {
                        job.CheckCancellation();
                        using var info = NativeSketchMembers385.Info(spec, before.Inputs);
                        ack("persistent_constraint_add_before");
                        var id = manager.AddConstraint(info, false);
                        // The ID is recorded before the null check, so relations returned earlier
                        // in the loop stay in the diagnostics even if a later step fails.
                        if (!id.IsNull) submittedRelations.Add(id);
                        Need(!id.IsNull, "CONSTRAINT_REJECTED", "The persistent sketch manager returned no relation ID.");
                        assertPersistentManagerScope();
                    }
                    ack("native_solve_before");
                    // One grouped solve after all adds, not one solve per relation.
                    Need(before.Sketch.Sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED", "The persistent native sketch refused its grouped solve.");
                }
                else if (selected is null)
                {
                    Need(nativeMarkers is not null, "SKETCH_CORRESPONDENCE_UNAVAILABLE", "Pre-entry native marker receipts are unavailable.");
                    // editing is set before EnterEditMode, so fail tries ExitEditMode even when
                    // entry throws or fails partway.
                    editing = true; ack("native_editor_entry_before"); Need(before.Sketch.Sketch.EnterEditMode(), "SKETCH_EDIT_UNAVAILABLE", "Native sketch edit mode is unavailable.");
                    var sheet = Multicad.DatabaseServices.McDocumentsManager.GetActiveSheet();
                    Need(sheet is not null && !sheet.ID.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "The active sketch edit sheet is unavailable.");
                    var activeSketchId = Multicad.Mc3D.Service.GetActiveEditSketchID();
                    activeEditor = Multicad.Mc3D.Service.GetActiveEditSketch();
                    // The active sketch, its ID and its document must all match the selected
                    // sketch. The details record what was found in the editor.
                    if (activeEditor is null || activeSketchId != before.Sketch.Sketch.ID || activeEditor.ID != activeSketchId || !activeEditor.IsInEditMode || activeEditor.DbEntity.Document?.ID != before.Sketch.Sketch.DbEntity.Document.ID)
                        throw new NanoCAD.Contracts.DomainException("CONSTRAINT_SCOPE_MISMATCH", "The SDK active editable sketch/ID does not identify the selected native sketch and its permanent owner.", false, new { source = "active_editable_sketch_observation", expected_sketch_id = Key(before.Sketch.Sketch.ID), expected_owner_document_id = Key(before.Sketch.Sketch.DbEntity.Document.ID), expected_sheet_id = Key(sheet.ID), active_sketch_id = activeSketchId.IsNull ? null : Key(activeSketchId), active_sketch_object_id = activeEditor is null ? null : Key(activeEditor.ID), active_sketch_document_id = activeEditor?.DbEntity.Document?.ID.ToString(), active_sketch_in_edit_mode = activeEditor?.IsInEditMode });
                    using var editorManager = NativeSketchMembers385.Manager(activeEditor, true);
                    // Editor baseline: a missing inventory fails instead of being treated as
                    // empty.
                    var editorIds = NativeSketchInventory.CompleteIds(editorManager, () => job.CheckCancellation(), activeEditor) ?? throw new NanoCAD.Contracts.DomainException("CONSTRAINTS_UNAVAILABLE", "The actual editor sketch baseline is unavailable, not observed empty.");
                    NativeSketchMembers385.Snapshot editorBaseline; using (var baseline = state.Document.Database.TransactionManager.StartTransaction()) editorBaseline = NativeSketchMembers385.Capture(activeEditor, state, baseline, () => job.CheckCancellation(), editorManager, editorIds);
                    var editorInputs = NativeSketchConstraintState385.Relations(editorManager, () => job.CheckCancellation(), null, editorIds);
                    // Maps the pre-entry markers onto the editor's inputs and relations. Its
                    // receipt becomes the entered phase of the correspondence.
                    enteredMapping = NativeSketchCorrespondence410.Resolve(nativeMarkers, editorBaseline, editorInputs, () => job.CheckCancellation(), "editor_before_add", true, editorManager);
                    correspondenceReceipt = NanoCAD.Contracts.Wire.Element(new { entered = enteredMapping.Receipt });
                    writeBaseline = NativeSketchRelations410.Capture(editorManager, editorBaseline, () => job.CheckCancellation(), editorIds);
                    var modeBefore = NativeSketchCorrespondence410.Inputs(before.Inputs, enteredMapping, () => job.CheckCancellation());
                    var modeBeforeRelations = NativeSketchCorrespondence410.Relations(before.Relations, enteredMapping, () => job.CheckCancellation());
                    // Relations in the editor that match relations known before entry. Any other
                    // relation must be a GeomFix on one of the editor's construction points, or
                    // the entry is treated as having changed the baseline.
                    var priorIds = NativeSketchRelations410.Retained(NativeSketchRelations410.Capture(modeBeforeRelations, modeBefore, () => job.CheckCancellation()), writeBaseline.Relations, editorBaseline, () => job.CheckCancellation(), true).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var row in writeBaseline.Relations.GetProperty("constraints").EnumerateArray().Where(row => !priorIds.Contains(row.GetProperty("id").GetString()!)))
                        Need(row.GetProperty("type").GetString() == "GeomFix" && row.GetProperty("first").ValueKind == System.Text.Json.JsonValueKind.Object && editorBaseline.Construction.Any(point => Key(point.Id) == row.GetProperty("first").GetProperty("object_id").GetString()), "CONSTRAINT_BASELINE_CHANGED", "Editor entry created a relation outside its witnessed native construction point.");
                    var modeSpecs = specs.Select(spec => NativeSketchCorrespondence410.Spec(spec, enteredMapping)).ToArray();
                    // Preserve-motion object IDs are mapped into the editor's IDs, like the specs.
                    var modePreserve = op?.PreserveMotion?.Select(m => m with { object_ids = m.object_ids.Select(id => enteredMapping.Map(id)).ToArray() }).ToArray();
                    var modeMotion = NativeSketchMobility.Plan(editorBaseline, editorManager, editorIds, true, modeSpecs, () => job.CheckCancellation(), null, modePreserve, false);
                    // Every mapped spec must still count as effective in the editor; if entry made
                    // some of them redundant, the batch is refused.
                    Need(modeMotion.EffectiveCandidates(modeSpecs, op is not null && op.RequireVerifiedConstraints).Length == modeSpecs.Length, "CONSTRAINT_BASELINE_CHANGED", "Editor entry changed the independence of the requested relations. Refresh the sketch before adding constraints.");
                    foreach (var spec in modeSpecs)
                    {
                        job.CheckCancellation(); using var info = NativeSketchMembers385.Info(spec, editorBaseline);
                        ack("constraint_add_before");
                        var id = editorManager.AddConstraint(info, false);
                        if (!id.IsNull) submittedRelations.Add(id);
                        Need(!id.IsNull, "CONSTRAINT_REJECTED", "The native editor sketch manager returned no relation ID.");
                        // After each add the active editable sketch and the batch context must be
                        // unchanged.
                        Need(Multicad.Mc3D.Service.GetActiveEditSketchID() == activeEditor.ID, "CONSTRAINT_SCOPE_MISMATCH", "The active editable sketch changed during its relation batch.");
                        NativeSketchMembers385.RequireEditBatchContext(editorManager, activeEditor, sheet);
                    }
                    ack("native_solve_before");
                    // Grouped editor solve, then leave edit mode before the rebuild.
                    Need(editorManager.ApplyAllConstraints(), "CONSTRAINT_SOLVE_FAILED", "The native editor sketch manager refused its grouped solve.");
                    finishEditor();
                }
                else
                {
                    // Control route: value written as the new literal of the existing variable.
                    var requested = ((NanoCAD.Contracts.ModelSketchConstraintParameterSpec379)args.Operations[0]).Value;
                    using (var value = NativeSketchMembers385.Manager(before.Sketch.Sketch, false))
                    using (var info = value.GetConstraintInfo(selected.Constraint))
                    {
                        var parameter = value.GetConstraintParamId(selected.Constraint);
                        // The relation must still be dimensional, of the same kind, bound to the
                        // same variable, and hold the same value and expression as when it was
                        // selected.
                        Need(info is not null && info.IsDimensional && info.Type == NativeSketchMembers385.Type(selected.Kind) && info.VarId == selected.Variable && (parameter.IsNull || parameter == selected.Variable) && ModelParameterSnapshot.Near(info.Param, selected.RelationValue) && info.VarExpression == selected.RelationExpression, "PRECONDITION_FAILED", "The actual persistent dimensional relation/literal binding changed before its variable setter.");
                    }
                    var document = before.Part.Body.DbEntity.Document;
                    using (var variables = document.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.kPlanar))
                    {
                        Need(variables is not null && variables.DocumentId == document.ID && variables.ConstraintsNetworkType == Multicad.DatabaseServices.Constraints.Constraint2dNetType.kPlanar, "CONSTRAINT_SCOPE_MISMATCH", "The exact owning MCS variable manager is unavailable before the literal setter.");
                        var allVariables = variables.GetAllVariables();
                        // The selected variable must appear exactly once among the document's
                        // planar variables.
                        Need(allVariables is not null && allVariables.Count(id => id == selected.Variable) == 1, "CONSTRAINT_PARAMETER_UNAVAILABLE", "The exact selected variable is not unique in its owner MCS inventory.");
                        var variableInfo = variables.GetVariableInfo(selected.Variable);
                        var variableHost = variables.GetVariableHostObjectId(selected.Variable);
                        // Name, type, expression, current value and host must all match the
                        // captured state before the setter runs.
                        Need(variableInfo is not null && variableInfo.Name == selected.VariableState.GetProperty("name").GetString() && variableInfo.Type.ToString() == selected.VariableState.GetProperty("type").GetString() && variableInfo.Expression == selected.Expression && variables.GetVariableValue(selected.Variable, out var beforeValue) && ModelParameterSnapshot.Near(beforeValue, selected.Value) && NativeSketchConstraintState385.Same(variableHost.IsNull ? null : Key(variableHost), selected.VariableState.GetProperty("host_object_id").GetString()), "PRECONDITION_FAILED", "The exact owning variable metadata/literal/value/host changed before its setter.");
                        ack("control_literal_set_before");
                        // The value is written as an invariant round-trip ("R") string, for
                        // example 12.5 becomes "12.5". A false return is only recorded; the check
                        // below decides success.
                        nativeVariableSetterReportedFalse = !variables.SetVariableExpression(selected.Variable, requested.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        ack("control_literal_update_before");
                        // Objects are updated before the variable is read back, so the check sees
                        // the value after the setter.
                        Multicad.DatabaseServices.McObjectManager.UpdateAll();
                        variableInfo = variables.GetVariableInfo(selected.Variable);
                        // The expression must now parse to the requested number and the variable
                        // must evaluate to it; otherwise the write fails
                        // CONSTRAINT_PARAMETER_REJECTED.
                        Need(variableInfo is not null && variableInfo.Name == selected.VariableState.GetProperty("name").GetString() && variableInfo.Type.ToString() == selected.VariableState.GetProperty("type").GetString() && double.TryParse(variableInfo.Expression, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var literal) && ModelParameterSnapshot.Near(literal, requested) && variables.GetVariableValue(selected.Variable, out var committedValue) && ModelParameterSnapshot.Near(committedValue, requested), "CONSTRAINT_PARAMETER_REJECTED", "The variable-expression setter did not establish the requested numeric literal on the exact existing MCS variable.");
                    }
                    ack("native_solve_before");
                    // Sketches with owned splines are solved through the editor-solve helper,
                    // which leaves a pending result to be finished after the native command. Other
                    // sketches use an explicit solve.
                    if (NativeSketchEditorSolve445.HasOwnedSpline(before.Sketch.Sketch, () => job.CheckCancellation()))
                    {
                        pendingLiteralSolve = NativeSketchEditorSolve445.Solve(before.Sketch.Sketch, state, before, () => job.CheckCancellation());
                        correspondenceReceipt = pendingLiteralSolve.Receipt;
                    }
                    else
                        Need(before.Sketch.Sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED", "Native explicit sketch solve failed.");
                }
                // Immediate path: update the sketch, rebuild the part, and refresh objects before
                // and after the rebuild.
                if (pendingLiteralSolve is null)
                {
                    before.Sketch.Sketch.DbEntity.Update();
                    Multicad.DatabaseServices.McObjectManager.UpdateAll();
                    ack("native_rebuild_before");
                    Need(before.Part.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native retained part rebuild failed.");
                    Multicad.DatabaseServices.McObjectManager.UpdateAll();
                    ack("native_rebuild_returned");
                }
                // Deferred path: views are prepared and the commit is started before the undo
                // point stops; complete or fail then runs later through the post-command verifier.
                if (pendingLiteralSolve is not null)
                {
                    Multicad.DatabaseServices.McObjectManager.UpdateAll();
                    ModelViewFollowers.PrepareStandaloneRefresh(before.Part.Body, before.Part.Views, () => job.CheckCancellation());
                    NativeSketchEditorSolve445.PreserveTransparency(pendingLiteralSolve, state, () => job.CheckCancellation());
                    job.CheckCancellation(); job.BeginCommit();
                    stopTracker();
                    return NativePostCommandVerification422.Defer(job, complete, fail);
                }
                // The after state is computed and the views checked before BeginCommit. After the
                // undo point stops, the state is computed again, and the receipt uses that second
                // observation.
                var (after, actualChanges, storageChanged, details) = Compute();
                ModelViewFollowers.Verify(after.Part.Body, before.Part.Views, () => job.CheckCancellation(), true);
                job.CheckCancellation(); job.BeginCommit();
                stopTracker();
                (after, actualChanges, storageChanged, details) = Compute();
                var committed = result(after, actualChanges, false, storageChanged, details);
                Bytes(committed, () => job.CheckCancellation());
                // After the commit is recorded, fail returns this result instead of an error.
                job.RecordCommit(committed);
                ack("commit_recorded");
                return committed;
            }
        }
    }
}

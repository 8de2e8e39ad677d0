// Sketch editing is intentionally a command-local paired-transaction operation:
// initial objects are proven in one transaction, the native graph must leave edit mode,
// and relation state is then proven independently with its return ID.
namespace NanoCADBridge;

/// <summary>
/// Builds requested geometry inside a native planar sketch while it is in edit mode, and checks
/// each new ID against fresh member snapshots. It then adds and solves the requested relations,
/// leaves edit mode, and checks objects and relations again against the persistent network.
/// VerifyCreated repeats the post-exit checks later inside a transaction that the caller supplies.
/// The Created record carries every ID and snapshot that this later check needs.
/// </summary>
internal static class NativeSketchInitialization385
{
    /// <summary>
    /// Geometry items are added first, then the owned-member set is proven, operand keys are bound
    /// to native IDs, and an optional mobility plan is made. Relations are then added one at a time
    /// with Add(false) and solved once, and edit mode is left. When splines were added, every
    /// stored ID is remapped through the exit witness. Each requested relation must finally match
    /// exactly one persistent constraint. cancel is invoked before each unit of work. observed
    /// receives every ID created or read, often before the checks that could still reject it.
    /// </summary>
    internal static NativeSketchInitialization385.Created Create(
        Multicad.Mc3D.PlanarSketch sketch,
        NanoCAD.Contracts.NativeSketchInitialization385 input,
        DocumentState state,
        Action cancel,
        Action<Multicad.McObjectId> observed)
    {
        // Formats an exception as the reason for an unavailable baseline. Domain errors show their
        // own code. Any other error shows its type name and its HResult as eight uppercase hex
        // digits, so an HResult of -1 prints as 0xFFFFFFFF.
        string ObservationFailure(Exception error) => error is NanoCAD.Contracts.DomainException domainError
            ? $"{domainError.Error.code}: {error.Message}"
            : $"{error.GetType().Name} (0x{error.HResult:X8}): {error.Message}";

        // Tells the finally block whether ExitEditMode is still owed. It is cleared right after
        // the normal exit, so a successful run does not exit twice.
        var entered = false;
        // Holds the IDs of created inputs in input order. The set of owned members is later
        // compared to this list, and it is remapped after exit when splines exist.
        var objectIds = new List<Multicad.McObjectId>();
        // Collects the IDs returned by AddConstraint during edit mode. The persistent IDs returned
        // to the caller are found again after exit and kept in a separate list.
        var constraintIds = new List<Multicad.McObjectId>();
        // Holds one result row per geometry item. Each row stores the item key, its native ID and
        // a member-ID list holding only that ID.
        var createdObjects = new List<NanoCAD.Contracts.NativeSketchCreated385>();
        // Maps each concrete spline ID to its request. This lets the splines be checked against
        // the NURBS inventory, carried through the exit mapping, and counted again after exit.
        var requestedSplines = new Dictionary<Multicad.McObjectId, NanoCAD.Contracts.NativeSketchPrimitive385>();
        try
        {
            entered = true;
            // The edit-mode result is guarded under SKETCH_EDIT_UNAVAILABLE, so a refused entry
            // stops the run before any geometry is added.
            NativeSketchMembers385.Need(sketch.EnterEditMode(), "SKETCH_EDIT_UNAVAILABLE", "Native sketch edit mode is unavailable.");
            // The active sheet is read once as the edit sheet. Each non-spline input must live in
            // this sheet's document, and every relation Add is checked against its ID.
            var baseSheet = Multicad.DatabaseServices.McDocumentsManager.GetActiveSheet();
            NativeSketchMembers385.Need(baseSheet != null && !baseSheet.ID.IsNull, "CONSTRAINT_SCOPE_MISMATCH",
                "The current sketch edit sheet is unavailable.");
            // Items are processed in input order. That order fixes the order of objectIds and
            // createdObjects.
            foreach (var item in input.Geometry)
            {
                cancel();
                // Splines skip document registration and go through AddGeometry with a
                // pre-allocated ID. The sketch entity is updated before each identity capture, so
                // the before and after captures see committed state.
                if (item.Kind == "spline")
                {
                    ((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)sketch).DbEntity).Update();
                    // This capture is taken before the spline is added. CreatedSpline compares it
                    // with the capture taken afterwards to find which ID the sketch really
                    // assigned.
                    var before = NativeSketchInitializationIdentity445.Capture(sketch, state, cancel);
                    var id = Multicad.McObjectId.NewID();
                    // The pre-allocated ID must be non-null and must not yet resolve to an object,
                    // so it cannot alias existing geometry.
                    NativeSketchMembers385.Need(!id.IsNull && id.GetObject() == null, "SKETCH_BINDING_UNAVAILABLE",
                        "Native Spline geometry requires a fresh unique identity.");
                    using var curve = NativeSketchCurveGeometry445.CreateSpline(item);
                    using var geometry = new Multicad.Geometry.EntityGeometry(curve);
                    // A false return stops the run under SKETCH_BINDING_UNAVAILABLE. The
                    // diagnostics name the item key, the requested ID, the sketch and the
                    // edit-mode flag.
                    var known = sketch.AddGeometry(id, geometry, true);
                    if (!known)
                    {
                        throw new NanoCAD.Contracts.DomainException(
                            "SKETCH_BINDING_UNAVAILABLE",
                            "The native sketch rejected AddGeometry for the new Spline.",
                            false,
                            new { stage = "input_native_spline_add", item = item.Key,
                                requested_id = id.ToString(), sketch_id = ((Multicad.McObject)sketch).ID.ToString(),
                                edit_mode = sketch.IsInEditMode, insert_at_start = known, frame = "WCS" });
                    }
                    ((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)sketch).DbEntity).Update();
                    var after = NativeSketchInitializationIdentity445.Capture(sketch, state, cancel);
                    // The ID that CreatedSpline resolves is recorded everywhere in place of the
                    // requested id: in objectIds, in the observer call, in requestedSplines and in
                    // the result row.
                    var concrete = NativeSketchInitializationIdentity445.CreatedSpline(sketch, before, after, item, id, cancel);
                    objectIds.Add(concrete);
                    observed(concrete);
                    requestedSplines.Add(concrete, item);
                    createdObjects.Add(new NanoCAD.Contracts.NativeSketchCreated385(
                        item.Key, concrete.ToString(), [concrete.ToString()]));
                    // Skips the document-registration and AddObject path, which applies only to
                    // the other kinds.
                    continue;
                }
                // Every other kind becomes a DbGeometry. The branches are line, three-point arc
                // and ellipse, and any unmatched kind is built as a full circle.
                Multicad.DatabaseServices.StandardObjects.DbGeometry drawing;
                if (item.Kind == "line")
                {
                    // A line runs from Points[0] to Points[1]. RequireRequested later compares
                    // these same two points as its start and end.
                    using var line = new Multicad.Geometry.LineSeg3d(Point(item.Points[0]), Point(item.Points[1]));
                    drawing = (Multicad.DatabaseServices.StandardObjects.DbLine)line;
                }
                else if (item.Kind == "arc")
                {
                    // The arc passes through three points. RequireRequested treats Points[0] as
                    // the start and Points[2] as the end, so Points[1] lies on the arc between
                    // them.
                    using var arc = new Multicad.Geometry.CircArc3d(Point(item.Points[0]), Point(item.Points[1]), Point(item.Points[2]));
                    drawing = (Multicad.DatabaseServices.StandardObjects.DbCircArc)arc;
                }
                else if (item.Kind == "ellipse")
                {
                    // Building the ellipse is delegated. Its check before solve also goes through
                    // NativeSketchCurveGeometry445.Requested.
                    drawing = NativeSketchCurveGeometry445.Create(item);
                }
                else
                {
                    // Any unmatched kind is built as a circle. The center is moved into sketch
                    // coordinates so the circle can be built around the sketch Z axis with Radius.
                    // It is then moved back to world coordinates, so its normal follows the sketch
                    // plane. Radius must be present, because its Value is read directly.
                    var local = sketch.TransformPointWorldToSketch(Point(item.Points[0]));
                    using var arc = new Multicad.Geometry.CircArc3d(local, Multicad.Geometry.Vector3d.ZAxis, item.Radius!.Value);
                    arc.TransformBy(sketch.GetSketchToWorldTransform());
                    drawing = new Multicad.DatabaseServices.StandardObjects.DbGeometry { Geometry = arc };
                }
                // Registration must succeed before the ID is used. The ID is then observed before
                // the residency checks, so the observer learns of the entity even if a later check
                // throws.
                NativeSketchMembers385.Need(drawing.DbEntity.AddToCurrentDocument(), "MODEL_UPDATE_FAILED", "Native input registration failed.");
                objectIds.Add(drawing.ID);
                observed(drawing.ID);
                drawing.DbEntity.Update();
                // The entity's owning document must equal the edit sheet captured earlier. If it
                // does not, the run throws before AddObject, as the message states.
                if (drawing.ID.IsNull || drawing.DbEntity.Document?.ID != baseSheet.ID)
                {
                    throw new NanoCAD.Contracts.DomainException(
                        "SKETCH_BINDING_UNAVAILABLE",
                        "The registered input lacks exact current edit-sheet residency; AddObject was not called.",
                        false,
                        new { stage = "input_residency", item = item.Key,
                            requested_id = drawing.ID.ToString(), actual_document_id = drawing.DbEntity.Document?.ID.ToString(),
                            base_sheet_id = baseSheet.ID.ToString(), sketch_id = ((Multicad.McObject)sketch).ID.ToString(),
                            edit_mode = sketch.IsInEditMode });
                }
                // Both the AddObject result and a separate ContainsObject query must be true. Both
                // values are reported in the diagnostics when either is false.
                var reference = sketch.AddObject(drawing.ID);
                var contains = sketch.ContainsObject(drawing.ID);
                if (!reference || !contains)
                {
                    throw new NanoCAD.Contracts.DomainException(
                        "SKETCH_BINDING_UNAVAILABLE",
                        "The registered input lacks verified native AddObject and exact sketch membership.",
                        false,
                        new { stage = "input_sketch_membership", item = item.Key,
                            requested_id = drawing.ID.ToString(),
                            actual_document_id = drawing.DbEntity.Document?.ID.ToString(),
                            base_sheet_id = baseSheet.ID.ToString(), sketch_id = ((Multicad.McObject)sketch).ID.ToString(),
                            edit_mode = sketch.IsInEditMode, add_object = reference, contains });
                }
                createdObjects.Add(new NanoCAD.Contracts.NativeSketchCreated385(item.Key,
                    drawing.ID.ToString(), [drawing.ID.ToString()]));
            }
            ((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)sketch).DbEntity).Update();
            // Each snapshot is read inside its own short transaction, which is disposed without
            // Commit.
            NativeSketchMembers385.Snapshot captured;
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                captured = NativeSketchMembers385.Capture(sketch, state, tx, cancel);
            }
            // Every member must be either owned or reference-only. The set of owned object IDs
            // must equal the created IDs exactly. For example, two created lines plus one extra
            // owned member fail, and so does a missing created ID.
            NativeSketchMembers385.Need(captured.Members.All(m => m.Owned || m.ReferenceOnly)
                && captured.Members.Where(m => m.Owned).Select(m => m.ObjectId)
                    .ToHashSet().SetEquals(objectIds),
                "SKETCH_BINDING_UNAVAILABLE", "Fresh owned input membership differs from returned IDs, or a projection lacks its immutable reference role.");
            // Splines are checked against the full native NURBS geometry, because the member
            // snapshot alone is not used to prove their definition.
            RequireNativeSplines(sketch, requestedSplines, captured.Plane, cancel);
            // Each created input must match its requested WCS geometry before any relation can
            // move it.
            RequireRequested(input, createdObjects.ToArray(), captured, cancel);
            // Replaces the operand keys in each constraint spec with native IDs, taken from the
            // created rows or from verified projection references.
            var requested = BindSpecs(input, createdObjects.ToArray(), captured, cancel);
            NativeSketchMembers385.ValidateInputs(requested, captured);
            NativeSketchRelations410.Baseline baseline;
            // prior is set only when splines exist. It is the witness used to map IDs after edit
            // mode is left.
            NativeSketchInitializationIdentity445.ExitWitness prior = null;
            NanoCAD.Contracts.SketchMobilityReport? mobility = null;
            // Stays empty when no plan runs. It stores the mobility decisions that were really
            // submitted, as indices into the full bound spec array.
            int[] submittedIndices = [];
            // Planning runs when relations are requested or when preserve-motion entries exist,
            // even if no relation is requested.
            if (requested.Length > 0 || (input.PreserveMotion is { Length: > 0 }))
            {
                using var manager = NativeSketchMembers385.Manager(sketch, true);
                var inventory = NativeSketchInventory.Read(manager, sketch, cancel);
                // The preserve-motion object IDs are written as keys or reference IDs. The
                // dictionary indexer translates them to native IDs, and an unknown key throws
                // KeyNotFoundException.
                var resolvedBindings = InputBindings(input, createdObjects.ToArray(), captured, cancel);
                mobility = NativeSketchMobility.Plan(captured, manager,
                    inventory.Ids, inventory.Complete, requested, cancel,
                    preserve: input.PreserveMotion?.Select(
                        m => m with { object_ids = m.object_ids.Select(id => resolvedBindings[id]).ToArray() }).ToArray());
                // Planning may drop candidates, so requested becomes the effective list. Only
                // decisions not classified "implied" are recorded as submitted.
                requested = mobility.EffectiveCandidates(requested, input.RequireVerifiedConstraints);
                submittedIndices = mobility.decisions.Where(d => d.classification != "implied")
                    .Select(d => d.candidate_index).ToArray();
            }
            if (requested.Length > 0)
            {
                using var manager = NativeSketchMembers385.Manager(sketch, true);
                // A null result means the relation inventory could not be read before the first
                // Add. In that case the baseline is marked unavailable with the reason given
                // below.
                var beforeAdd = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
                NativeSketchMembers385.Snapshot preAdd;
                // When the inventory is readable, members are captured again through the manager.
                // PreserveBeforeSolve proves that acquiring the manager changed no input ID, type,
                // owner, plane or reference role, and that snapshot then becomes captured.
                if (beforeAdd != null)
                {
                    using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                        preAdd = NativeSketchMembers385.Capture(sketch, state, tx, cancel, manager, beforeAdd);
                    PreserveBeforeSolve(captured, preAdd, input, createdObjects.ToArray(), cancel);
                    captured = preAdd;
                }
                baseline = beforeAdd == null
                    ? NativeSketchRelations410.Unavailable(captured,
                        "native_GetAllConstraints_returned_null_before_first_requested_Add_false")
                    : NativeSketchRelations410.Capture(manager, captured, cancel, beforeAdd);
                // A pre-Add probe may materialize an empty private network. Publish once,
                // immediately before the first persistent Add, from current read observations.
                foreach (var id in baseline.NativeIds) observed(id);
                // Relations are added one by one without solving. A single ApplyAllConstraints
                // call follows after the last Add.
                foreach (var spec in requested)
                {
                    cancel();
                    using var info = NativeSketchMembers385.Info(spec, captured);
                    // The diagnostic is built before the Add, so a rejection can report it. The
                    // count of relations added so far is passed in.
                    var diagnostic = NativeSketchRelations410.AddRequest(manager, info, spec, captured,
                        baseSheet.ID, ModelProfileDiscovery348.DrawingDocument(state).ID,
                        constraintIds.Count, baseline);
                    // An Add that returns a null ID stops the run under CONSTRAINT_REJECTED. A
                    // non-null ID is recorded and observed at once.
                    var added = manager.AddConstraint(info, false);
                    if (!added.IsNull)
                    {
                        constraintIds.Add(added);
                        observed(added);
                    }
                    else
                    {
                        throw new NanoCAD.Contracts.DomainException(
                            "CONSTRAINT_REJECTED", "Native relation creation returned no ID.", false, diagnostic);
                    }
                    // The manager's edit context must still match this sketch and edit sheet after
                    // every Add.
                    NativeSketchMembers385.RequireEditBatchContext(manager, sketch, baseSheet);
                    // With an unavailable baseline, the first Add must make the inventory appear
                    // and must contain the added ID. Members are re-proven, the new relation must
                    // keep its exact binding, and the baseline is rebuilt from that inventory. If
                    // the rebuilt baseline reports Complete, later iterations skip this block.
                    if (!baseline.Complete)
                    {
                        var after = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
                        NativeSketchMembers385.Need(after != null && after.Contains(added),
                            "CONSTRAINTS_UNAVAILABLE",
                            "The native relation inventory did not materialize after the first requested Add(false); no solve was requested.");
                        NativeSketchMembers385.Snapshot postAdd;
                        using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                            postAdd = NativeSketchMembers385.Capture(sketch, state, tx, cancel, manager, after);
                        PreserveBeforeSolve(captured, postAdd, input, createdObjects.ToArray(), cancel);
                        captured = postAdd;
                        var materialized = NativeSketchRelations410.Capture(
                            manager, postAdd, cancel, after);
                        using var newInfo = manager.GetConstraintInfo(added);
                        NativeSketchMembers385.Need(newInfo != null
                            && NativeSketchMembers385.RequestedReferences(newInfo, info, spec, postAdd),
                            "CONSTRAINT_SCOPE_MISMATCH",
                            "The first requested relation lacks its exact native type/member binding.");
                        NativeSketchRelations410.RequirePointReceipt(spec, newInfo, postAdd);
                        foreach (var id in materialized.NativeIds) observed(id);
                        // The just-added relation is removed from the materialized baseline, so
                        // the baseline holds only relations that existed before. The earlier
                        // unavailable reason is kept.
                        baseline = materialized with
                        {
                            Relations = NativeSketchRelations410.Without(materialized.Relations,
                                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { added.ToString() }),
                            ObservationStage = "materialized_after_first_requested_add_before_solve",
                            PreAddUnavailableReason = baseline.UnavailableReason
                        };
                    }
                }
                if (requested.Length > 0)
                {
                    // One solve covers all added relations. A false result stops the run before
                    // any exit work.
                    NativeSketchMembers385.Need(manager.ApplyAllConstraints(), "CONSTRAINT_SOLVE_FAILED", "Native initialization solve failed.");
                }
                NativeSketchMembers385.Snapshot solved;
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                    solved = NativeSketchMembers385.Capture(sketch, state, tx, cancel, manager);
                var solvedState = NativeSketchConstraintState385.Relations(manager, cancel);
                // Solving must not alter any immutable reference member recorded before the Add.
                NativeSketchRelations410.ImmutableReferences(captured, solved, cancel);
                // Returns the baseline relation IDs still present after the solve, compared
                // case-insensitively.
                var retained = NativeSketchRelations410.Retained(
                    baseline, solvedState, solved, cancel).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // With splines present, the baseline and the exit witness are captured while still
                // in edit mode. After exit, the witness is resolved into an ID mapping.
                if (requestedSplines.Count > 0)
                {
                    baseline = NativeSketchInitializationIdentity445.CapturePriorBaseline(
                        manager, solved, retained, cancel) with
                    { ObservationStage = baseline.ObservationStage,
                        PreAddUnavailableReason = baseline.PreAddUnavailableReason };
                    prior = NativeSketchInitializationIdentity445.CaptureExit(solved, baseline.Relations, cancel);
                }
            }
            else
            {
                // Geometry-only input keeps its prior native solver state; do not seed an empty network.
                try
                {
                    // The geometry-only path still opens a manager, but only to read the existing
                    // relations. Any failure other than cancellation becomes an unavailable
                    // baseline with a formatted reason.
                    using var manager = NativeSketchMembers385.Manager(sketch, true);
                    baseline = NativeSketchRelations410.Capture(manager, captured, cancel);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    baseline = NativeSketchRelations410.Unavailable(captured, ObservationFailure(error));
                }
                if (requestedSplines.Count > 0)
                {
                    NativeSketchMembers385.Snapshot noRelationExit;
                    using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                        noRelationExit = NativeSketchMembers385.Capture(sketch, state, tx, cancel);
                    // The returned set is discarded, so only Retained's checks against the
                    // pre-exit snapshot matter here.
                    if (baseline.Complete)
                        NativeSketchRelations410.Retained(baseline, baseline.Relations, noRelationExit, cancel);
                    // An incomplete baseline passes null relations. The exit mapping then uses
                    // geometry alone.
                    prior = NativeSketchInitializationIdentity445.CaptureExit(
                        noRelationExit, baseline.Complete ? baseline.Relations : null, cancel);
                }
            }
            // entered is cleared right after the call, so the finally block does not exit again.
            // Leaving edit mode is then checked separately.
            sketch.ExitEditMode();
            entered = false;
            NativeSketchMembers385.Need(!sketch.IsInEditMode, "MODEL_UPDATE_FAILED", "Native sketch did not leave edit mode.");
            ((Multicad.DatabaseServices.McDbObject)((Multicad.DatabaseServices.McEntity)sketch).DbEntity).Update();
            // All objects are refreshed before the post-exit snapshot, so captured2 reflects the
            // persistent state.
            Multicad.DatabaseServices.McObjectManager.UpdateAll();
            NativeSketchMembers385.Snapshot captured2;
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                captured2 = NativeSketchMembers385.Capture(sketch, state, tx, cancel);
            }
            // Runs only when splines were added. Every stored ID is translated through one
            // mapping: objects, result rows, specs, initial inputs, spline keys and the baseline.
            if (prior != null)
            {
                NativeSketchCorrespondence410.Mapping mapping;
                if (prior.Relations != null)
                {
                    // The manager is opened outside edit mode, and the relations read from it help
                    // resolve the mapping.
                    using var manager = NativeSketchMembers385.Manager(sketch, false);
                    var exitRelationState = NativeSketchConstraintState385.Relations(manager, cancel);
                    mapping = NativeSketchInitializationIdentity445.ResolveExit(
                        prior, captured2, exitRelationState, cancel, manager);
                }
                else
                {
                    mapping = NativeSketchInitializationIdentity445.ResolveExit(
                        prior, captured2, null, cancel);
                }
                objectIds = objectIds.Select(mapping.Map).ToList();
                createdObjects = createdObjects.Select(row => row with
                {
                    object_id = mapping.Map(row.object_id),
                    member_ids = row.member_ids.Select(value => mapping.Map(value)).ToArray()
                }).ToList();
                requested = requested.Select(spec => NativeSketchCorrespondence410.Spec(spec, mapping)).ToArray();
                captured = NativeSketchCorrespondence410.Inputs(captured, mapping, cancel);
                requestedSplines = requestedSplines.ToDictionary(
                    pair => mapping.Map(pair.Key), pair => pair.Value);
                baseline = baseline with
                {
                    Relations = baseline.Complete
                        ? NativeSketchCorrespondence410.Relations(baseline.Relations, mapping, cancel)
                        : baseline.Relations,
                    NativeIds = baseline.NativeIds.Select(mapping.Map).ToArray(),
                    Inputs = baseline.Inputs is null
                        ? null : NativeSketchCorrespondence410.Inputs(baseline.Inputs, mapping, cancel)
                };
                // The mapped IDs are published again, with duplicates removed, once the
                // translation is done.
                foreach (var id in objectIds.Concat(baseline.NativeIds).Distinct())
                    observed(id);
            }
            foreach (var pair in requestedSplines)
            {
                cancel();
                // Each spline must appear exactly once after exit as a whole member: no segment,
                // owned, not reference-only, and with Id and ObjectId both equal to its mapped ID.
                // Zero matches or two matches both fail.
                if (captured2.Members.Count(member =>
                    member.Id == pair.Key && member.ObjectId == pair.Key
                    && member.Segment is null && member.Owned && !member.ReferenceOnly) != 1)
                {
                    throw new NanoCAD.Contracts.DomainException(
                        "SKETCH_BINDING_UNAVAILABLE",
                        "Leaving native edit mode changed the new Spline identity or ownership; no coordinate-based alias is inferred.",
                        false,
                        new { stage = "native_spline_identity_after_exit", item = pair.Value.Key,
                            requested_id = pair.Key.ToString(), sketch_id = ((Multicad.McObject)sketch).ID.ToString(),
                            inference = "actual_native_geometry_ID_and_WCS_getters" });
                }
            }
            // Only geometry-only runs recheck exact requested geometry after exit. When relations
            // were solved, ValidateSolved and FixedRequested cover the result instead.
            if (requested.Length == 0)
                RequireRequested(input, createdObjects.ToArray(), captured2, cancel);
            NativeSketchMembers385.ValidateSolved(requested, captured2);
            NativeSketchMembers385.FixedRequested(requested, captured, captured2);
            // Compares references from the pre-exit inputs with captured2, so leaving edit mode is
            // also shown to keep them unchanged.
            NativeSketchRelations410.ImmutableReferences(captured, captured2, cancel);
            // Geometry-only result: the baseline is captured again outside edit mode. A complete
            // prior baseline must be retained in it, and failures other than cancellation become
            // an unavailable baseline.
            if (requested.Length == 0)
            {
                try
                {
                    using var raw = NativeSketchMembers385.Manager(sketch, false);
                    var current = NativeSketchRelations410.Capture(raw, captured2, cancel);
                    if (baseline.Complete)
                        NativeSketchRelations410.Retained(baseline, current.Relations, captured2, cancel, true);
                    baseline = current;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    baseline = NativeSketchRelations410.Unavailable(captured2, ObservationFailure(error));
                }
                // Publish central residency only after acceptance confirms the exact identities and roles.
                foreach (var id in baseline.NativeIds) observed(id);
                // Returns empty constraint, dimension, variable and change arrays. Mobility is
                // null unless preserve-motion entries caused a plan.
                return new NativeSketchInitialization385.Created(
                    createdObjects.ToArray(), objectIds.ToArray(), [], [], [], [], baseline, captured,
                    submittedIndices, mobility);
            }
            // This read-only manager stays open for the rest of the method, and each later read of
            // persistent relations uses it.
            using var relationManager = NativeSketchMembers385.Manager(sketch, false);
            var solvedRelations = NativeSketchConstraintState385.Relations(relationManager, cancel);
            // These are the pre-existing relations that survived the exit. They are excluded when
            // searching for each requested relation's persistent counterpart.
            var retentionStable = NativeSketchRelations410.Retained(
                baseline, solvedRelations, captured2, cancel, true).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var persistentIds = new List<Multicad.McObjectId>();
            var dimensions = new List<Multicad.McObjectId>();
            var variables = new List<Multicad.McObjectId>();
            var changes = new List<NanoCAD.Contracts.SketchConstraintChange>();
            // For each spec, the complete persistent inventory is scanned. A candidate is skipped
            // if it is a retained baseline relation, if it is unreadable, or if its type and
            // members do not match. It is also skipped if it fails the stricter match required for
            // the listed kinds, or if it fails the value check.
            foreach (var spec in requested)
            {
                cancel();
                using var expected = NativeSketchMembers385.Info(spec, captured2);
                var ownCreated = new List<Multicad.McObjectId>();
                // A null inventory throws CONSTRAINTS_UNAVAILABLE here instead of being treated as
                // empty.
                foreach (var id in NativeSketchInventory.CompleteIds(relationManager, cancel, sketch)
                    ?? throw new NanoCAD.Contracts.DomainException("CONSTRAINTS_UNAVAILABLE",
                        "The persistent relation inventory is unavailable."))
                {
                    if (retentionStable.Contains(id.ToString())) continue;
                    using var candidateInfo = relationManager.GetConstraintInfo(id);
                    if (candidateInfo is null) continue;
                    if (!NativeSketchMembers385.RequestedReferences(candidateInfo, expected, spec, captured2)) continue;
                    // The pattern binds before &&. So only the listed kinds must also pass the
                    // stricter match, called with the extra true argument.
                    if (spec.Kind is "fix_point" or "coincident" or "distance_x" or "distance_y" or "smooth" or "length" or "distance"
                        && !NativeSketchMembers385.RequestedReferences(candidateInfo, expected, spec, captured2, true)) continue;
                    // A valued spec needs a dimensional candidate with a variable. That variable
                    // must be the one the manager reports for the constraint, and its value must
                    // be near the requested value.
                    if (spec.Value is { } value)
                    {
                        if (!candidateInfo.IsDimensional || candidateInfo.VarId.IsNull)
                            continue;
                        if (relationManager.GetConstraintParamId(id) != candidateInfo.VarId
                            || !ModelParameterSnapshot.Near(relationManager.GetConstraintParamValue(id), value)) continue;
                    }
                    ownCreated.Add(id);
                }
                // Exactly one candidate must match, and it must not already be claimed by an
                // earlier spec. Two identical specs therefore need two distinct persistent
                // relations.
                if (ownCreated.Count != 1 || persistentIds.Contains(ownCreated[0]))
                {
                    throw new NanoCAD.Contracts.DomainException(
                        "CONSTRAINT_PERSISTENCE_UNAVAILABLE",
                        "The requested relation did not transfer uniquely to the persistent sketch network with its exact point/control binding.",
                        false,
                        new { stage = "requested_relation_persistence", request = spec, matches = ownCreated.Count,
                            expected = NativeSketchMembers385.DescribeRelation(expected),
                            candidates = solvedRelations.GetProperty("constraints").EnumerateArray()
                                .Where(row => row.GetProperty("type").GetString() == expected.Type.ToString()).ToArray() });
                }
                var constraint = ownCreated[0];
                persistentIds.Add(constraint);
                observed(constraint);
                using var info = relationManager.GetConstraintInfo(constraint);
                NativeSketchMembers385.Need(info != null, "CONSTRAINTS_UNAVAILABLE",
                    "A persistent requested relation lost its readable native receipt.");
                NativeSketchRelations410.RequirePointReceipt(spec, info, captured2);
                // New drivers are verified only for valued specs, and only when splines were
                // created.
                if (requestedSplines.Count > 0 && spec.Value is not null)
                    NativeSketchInitializationIdentity445.VerifyNewDriver(
                        relationManager, constraint, info, captured2, spec, cancel);
                // Dimension and variable IDs are recorded only when non-null. Variables are
                // removed as duplicates when the result is built.
                if (!info.DimId.IsNull)
                {
                    dimensions.Add(info.DimId);
                    observed(info.DimId);
                }
                if (!info.VarId.IsNull)
                {
                    variables.Add(info.VarId);
                    observed(info.VarId);
                }
                // Each change row records the sketch, the persistent relation, its kind and
                // operands, the variable (or null) and the requested value.
                changes.Add(new NanoCAD.Contracts.SketchConstraintChange(
                    ((Multicad.McObject)sketch).ID.ToString(), constraint.ToString(), spec.Kind,
                    spec.First, spec.Second, info.VarId.IsNull ? null : info.VarId.ToString(),
                    spec.Value, spec.Third));
            }
            // Every persistent relation must be either a retained baseline relation or one claimed
            // above. Anything else fails under CONSTRAINT_BASELINE_CHANGED.
            var allowed = retentionStable.Concat(persistentIds.Select(id => id.ToString())).ToHashSet(StringComparer.OrdinalIgnoreCase);
            NativeSketchMembers385.Need(solvedRelations.GetProperty("constraints").EnumerateArray()
                    .All(row => allowed.Contains(row.GetProperty("id").GetString()!)),
                "CONSTRAINT_BASELINE_CHANGED", "The persistent sketch network contains an unrelated or unobserved relation.");
            // This is a mutable copy of the relation JSON, trimmed to the retained baseline
            // relations. It walks backwards, so each RemoveAt leaves the unvisited indices in
            // place.
            var returned = System.Text.Json.Nodes.JsonNode.Parse(solvedRelations.GetRawText())!.AsObject();
            var constraints = returned["constraints"]!.AsArray();
            for (var index = constraints.Count - 1; index >= 0; index--)
                if (!retentionStable.Contains(constraints[index]!["id"]!.GetValue<string>()))
                    constraints.RemoveAt(index);
            // Without splines, a fresh capture is taken and its relations are replaced by the
            // trimmed JSON. With splines, the prior-baseline capture is used over the same
            // retained set.
            var retainedBaseline = prior is null
                ? NativeSketchRelations410.Capture(relationManager, captured2, cancel) with
                { Relations = NanoCAD.Contracts.Wire.Element(returned) }
                : NativeSketchInitializationIdentity445.CapturePriorBaseline(
                    relationManager, captured2, retentionStable, cancel);
            // Keeps the observation stage and the pre-add unavailable reason from the edit-mode
            // baseline.
            var postAcceptanceBaseline = retainedBaseline with
            {
                ObservationStage = baseline.ObservationStage,
                PreAddUnavailableReason = baseline.PreAddUnavailableReason
            };
            return new NativeSketchInitialization385.Created(
                createdObjects.ToArray(), objectIds.ToArray(), persistentIds.ToArray(),
                dimensions.ToArray(), variables.Distinct().ToArray(), changes.ToArray(),
                postAcceptanceBaseline, captured,
                submittedIndices, mobility);
        }
        finally
        {
            // Reached with entered still true only on an exception before the normal exit, so edit
            // mode is not left open.
            if (entered) sketch.ExitEditMode();
        }

        // Converts a contract point to a native point component by component.
        Multicad.Geometry.Point3d Point(NanoCAD.Contracts.Point3 p) => new(p.X, p.Y, p.Z);
    }

    /// <summary>
    /// Does nothing when no splines were requested. Otherwise it reads the full WCS item geometry
    /// and checks the size of its ID inventory. Each spline ID must be present as a NURBS curve
    /// whose full definition matches the request on the sketch plane. Every distinct runtime holder
    /// is disposed once, compared by reference, even when a check fails.
    /// </summary>
    private static void RequireNativeSplines(Multicad.Mc3D.PlanarSketch sketch,
        IReadOnlyDictionary<Multicad.McObjectId, NanoCAD.Contracts.NativeSketchPrimitive385> requested,
        NanoCAD.Contracts.SketchPlaneSpec plane, Action cancel)
    {
        if (requested.Count == 0) return;
        var geometry = sketch.GetAllItemsGeometry(false);
        NativeSketchMembers385.Need(geometry != null, "SKETCH_GEOMETRY_UNAVAILABLE",
            "Native Spline initialization requires the actual complete WCS element inventory.");
        try
        {
            ModelInventoryBudget.Ids(geometry.Keys, cancel);
            foreach (var pair in requested)
            {
                cancel();
                NativeSketchMembers385.Need(geometry.TryGetValue(pair.Key, out var member) && member != null
                    && member.GeometryType == Multicad.Geometry.GeEntityType.NurbsCurve,
                    "SKETCH_BINDING_UNAVAILABLE",
                    "The exact new Spline ID is absent from the native WCS element inventory.");
                using var spline = geometry[pair.Key].Nurb;
                NativeSketchMembers385.Need(NativeSketchCurveGeometry445.Requested(
                    pair.Value, NativeSketchCurveGeometry445.Spline(spline, cancel), plane, cancel),
                    "SKETCH_GEOMETRY_MISMATCH",
                    "The full native AddGeometry Spline differs from its requested WCS definition before constraints.");
            }
        }
        finally
        {
            // A sketch may expose one disposable runtime holder for multiple IDs.
            foreach (var entity in geometry.Values.Distinct<object>(ReferenceEqualityComparer.Instance))
                (entity as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Proves that acquiring or materializing the manager left the inputs unchanged. Member counts
    /// must be equal, and each earlier member needs a counterpart with the same ID, object,
    /// segment, native type, owned flag and reference flag. The owner and member-context document
    /// IDs must match, and the planes must be equivalent. Requested geometry and immutable
    /// references are then checked again.
    /// </summary>
    private static void PreserveBeforeSolve(
        NativeSketchMembers385.Snapshot before,
        NativeSketchMembers385.Snapshot after,
        NanoCAD.Contracts.NativeSketchInitialization385 input,
        NanoCAD.Contracts.NativeSketchCreated385[] objects,
        Action cancel)
    {
        NativeSketchMembers385.Need(before.Members.Length == after.Members.Length
            && before.Members.All(prior => after.Members.Any(current =>
                current.Id == prior.Id && current.ObjectId == prior.ObjectId
                && current.Segment == prior.Segment && current.NativeType == prior.NativeType
                && current.Owned == prior.Owned && current.ReferenceOnly == prior.ReferenceOnly))
            && before.Stored.GetProperty("owner_document_id").GetString()
                == after.Stored.GetProperty("owner_document_id").GetString()
            && before.Stored.GetProperty("member_context_document_id").GetString()
                == after.Stored.GetProperty("member_context_document_id").GetString()
            && ModelFeatureReorderState345.Equivalent(
                NanoCAD.Contracts.Wire.Element(before.Plane),
                NanoCAD.Contracts.Wire.Element(after.Plane), cancel),
            "SKETCH_BINDING_UNAVAILABLE",
            "Native manager acquisition changed an existing input ID/type/owner/frame/reference role before solve.");
        RequireRequested(input, objects, after, cancel);
        NativeSketchRelations410.ImmutableReferences(before, after, cancel);
    }

    /// <summary>
    /// Checks an earlier result again inside the caller's transaction. Owned membership must still
    /// equal the created IDs, and specs are re-bound and filtered to the submitted indices. Solved
    /// and fixed state, references and persistent relations are checked again. With a complete
    /// baseline, no relation may exist outside the retained baseline and the created constraint
    /// IDs.
    /// </summary>
    internal static void VerifyCreated(Multicad.Mc3D.PlanarSketch sketch,
        NanoCAD.Contracts.NativeSketchInitialization385 input,
        NativeSketchInitialization385.Created created, DocumentState state,
        Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        var captured = NativeSketchMembers385.Capture(sketch, state, tx, cancel);
        NativeSketchMembers385.Need(captured.Members.All(m => m.Owned || m.ReferenceOnly)
            && captured.Members.Where(m => m.Owned).Select(m => m.ObjectId)
                .ToHashSet().SetEquals(created.ObjectIds),
            "SKETCH_BINDING_UNAVAILABLE", "Created internal inputs changed native membership or ownership.");
        var allRequested = BindSpecs(input, created.Objects, captured, cancel);
        // Selects from the full bound list. For example, with three specs and SubmittedIndices
        // [0,2], only the first and third are checked.
        var requested = created.SubmittedIndices.Select(i => allRequested[i]).ToArray();
        if (requested.Length == 0)
            RequireRequested(input, created.Objects, captured, cancel);
        NativeSketchMembers385.ValidateSolved(requested, captured);
        // PreserveMotion allocates native variables before the product request; prove
        // that allocation left the requested fixed state and existing references exact.
        NativeSketchMembers385.FixedRequested(requested, created.InitialInputs, captured);
        NativeSketchRelations410.ImmutableReferences(created.InitialInputs, captured, cancel);
        VerifyRelations(sketch, requested, captured, created.ConstraintIds, created.Changes, cancel,
            input.Geometry.Any(item => item.Kind == "spline"));
        if (created.Baseline.Complete)
        {
            using var manager = NativeSketchMembers385.Manager(sketch, false);
            var current = NativeSketchConstraintState385.Relations(manager, cancel);
            var baselineRelations = NativeSketchRelations410.Retained(
                created.Baseline, current, captured, cancel).ToHashSet(StringComparer.OrdinalIgnoreCase);
            baselineRelations.UnionWith(created.ConstraintIds.Select(id => id.ToString()));
            NativeSketchMembers385.Need(current.GetProperty("constraints").EnumerateArray()
                    .All(row => baselineRelations.Contains(row.GetProperty("id").GetString()!)),
                "CONSTRAINT_BASELINE_CHANGED", "A relation appeared outside the captured baseline and requested persistent relations.");
        }
        else
        {
            // An incomplete baseline is accepted only when no relation was requested or created.
            NativeSketchMembers385.Need(requested.Length == 0 && created.ConstraintIds.Length == 0,
                "CONSTRAINTS_UNAVAILABLE",
                "Requested relation writes require an observed complete baseline; geometry-only initialization does not infer constraint preservation.");
        }
    }

    // References selected from live source geometry are valid initial-input inputs, not an
    // operator-supplied ID contract. Bind the return ID from the immutable projection created in
    // this same native transaction before constraint specs must use object_id.
    private static Dictionary<string, string> InputBindings(NanoCAD.Contracts.NativeSketchInitialization385 input,
        NanoCAD.Contracts.NativeSketchCreated385[] objects, NativeSketchMembers385.Snapshot members, Action cancel)
    {
        // Starts from key to object_id for every created row. Keys compare ordinally, and a
        // duplicate key makes ToDictionary throw.
        var bindings = objects.ToDictionary(row => row.key, row => row.object_id, StringComparer.Ordinal);
        foreach (var reference in input.ReferenceIds ?? [])
        {
            cancel();
            // Immutable external inputs are reference-only members whose ID also belongs to
            // the projected object. A synchronized owned projection, selected source, or boundary
            // relation is not an initial-reference substitute.
            var matches = new List<NativeSketchMembers385.Member>();
            // Only reference-only, unowned, whole members whose Id equals their ObjectId are
            // considered, and each must resolve to a projection entity.
            foreach (var member in members.Members.Where(m => m.ReferenceOnly && !m.Owned
                && m.Segment is null && m.Id == m.ObjectId))
            {
                var source = member.ObjectId;
                if (source.GetObjectOfType<Multicad.Mc3D.ProjectionSketchEnt>() is not { } projection)
                    continue;
                source = projection.SrcObjectID;
                if (!source.ToString().Equals(reference, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A projection whose source matches must also be listed in the snapshot's
                // projection_ids and hosted by this sketch. It must have status Ok, be
                // unsuppressed and live in the sketch's document. A failure here stops the run
                // instead of skipping the member.
                var exactProjection = projection.ID == member.ObjectId
                    && projection.HostSketchID == members.Sketch.ID
                    && members.Stored.GetProperty("projection_ids").EnumerateArray().Any(id =>
                        id.GetString().Equals(projection.ID.ToString(), StringComparison.OrdinalIgnoreCase))
                    && projection.Status.ToString() == "Ok" && !projection.IsSuppressed
                    && projection.DbEntity.Document?.ID == members.Sketch.DbEntity.Document.ID;
                NativeSketchMembers385.Need(exactProjection, "SKETCH_BINDING_UNAVAILABLE",
                    "An initial native reference lost its exact source/projected member/sketch/owner binding.");
                matches.Add(member);
            }
            // Each reference needs exactly one matching projection and must not collide with a
            // created key. Its binding is the member ID, not the source ID.
            NativeSketchMembers385.Need(matches.Count == 1 && !bindings.ContainsKey(reference),
                "SKETCH_BINDING_UNAVAILABLE",
                "An initial source reference must map to one exact current immutable projection in this sketch.");
            bindings.Add(reference, matches[0].Id.ToString());
        }
        return bindings;
    }

    internal static NanoCAD.Contracts.SketchConstraintSpec[] BindSpecs(
        NanoCAD.Contracts.NativeSketchInitialization385 input,
        NanoCAD.Contracts.NativeSketchCreated385[] objects,
        NativeSketchMembers385.Snapshot members,
        Action cancel)
    {
        // Each operand passes through the same bindings. First is required, while a null Second or
        // Third stays null.
        var bindings = InputBindings(input, objects, members, cancel);
        string Map(string key)
        {
            NativeSketchMembers385.Need(bindings.TryGetValue(key, out var id), "SKETCH_BINDING_UNAVAILABLE",
                "An initial constraint operand is neither a created geometry key nor a verified declared native projection source.");
            return id;
        }
        return input.Constraints.Select(spec => spec with
        {
            First = Map(spec.First), Second = spec.Second is null ? null : Map(spec.Second),
            Third = spec.Third is null ? null : Map(spec.Third)
        }).ToArray();
    }

    /// <summary>
    /// For each item, exactly one created row with its key and exactly one whole member with that
    /// ID must exist, or Single throws. Lines compare start and end points, and arcs compare the
    /// curve plus local start at Points[0] and end at Points[2]. Splines and ellipses are
    /// delegated. Any other kind is checked as a full circle.
    /// </summary>
    internal static void RequireRequested(NanoCAD.Contracts.NativeSketchInitialization385 input,
        NanoCAD.Contracts.NativeSketchCreated385[] objects, NativeSketchMembers385.Snapshot current,
        Action cancel)
    {
        foreach (var requested in input.Geometry)
        {
            cancel();
            var id = objects.Single(o => o.key == requested.Key).object_id;
            var member = current.Members.Single(m => m.ObjectId.ToString() == id && m.Segment is null);
            var geometry = member.Geometry;
            // The JSON array is read as X, Y, Z at indices 0 to 2, and each coordinate is compared
            // with the Near tolerance.
            bool Point(System.Text.Json.JsonElement value, NanoCAD.Contracts.Point3 expected) =>
                ModelParameterSnapshot.Near(value[0].GetDouble(), expected.X)
                && ModelParameterSnapshot.Near(value[1].GetDouble(), expected.Y)
                && ModelParameterSnapshot.Near(value[2].GetDouble(), expected.Z);
            // Requires a circular_arc whose center and radius match and whose sweep is 2π. The dot
            // product of its normal with the plane normal must be within 1e-8 of 1. A reversed
            // normal gives -1 and fails.
            bool Circle()
            {
                var normal = NanoCAD.Contracts.DrawingWorkplane.Normal(current.Plane);
                var n = geometry.GetProperty("normal");
                return geometry.GetProperty("kind").GetString() == "circular_arc"
                    && Point(geometry.GetProperty("center"), requested.Points[0])
                    && ModelParameterSnapshot.Near(geometry.GetProperty("radius").GetDouble(), requested.Radius!.Value)
                    && ModelParameterSnapshot.Near(Math.Abs(geometry.GetProperty("end_angle").GetDouble()
                        - geometry.GetProperty("start_angle").GetDouble()), Math.PI * 2)
                    && Math.Abs(n[0].GetDouble() * normal.X + n[1].GetDouble() * normal.Y + n[2].GetDouble() * normal.Z - 1) <= 1e-8;
            }
            var ok = requested.Kind switch
            {
                "line" => geometry.GetProperty("kind").GetString() == "line"
                    && Point(geometry.GetProperty("start"), requested.Points[0])
                    && Point(geometry.GetProperty("end"), requested.Points[1]),
                "arc" => NanoCAD.Contracts.DrawingProfileGeometry.Same(
                        member.Curve,
                        NanoCAD.Contracts.NativeSketchArcGeometry390.Curve(requested.Points, current.Plane, "native_geometry." + requested.Key))
                    && NanoCAD.Contracts.DrawingProfileGeometry.Same(
                        NativeSketchMembers385.PointLocal(current, member, "start"),
                        NanoCAD.Contracts.DrawingWorkplane.Local(current.Plane, requested.Points[0]))
                    && NanoCAD.Contracts.DrawingProfileGeometry.Same(
                        NativeSketchMembers385.PointLocal(current, member, "end"),
                        NanoCAD.Contracts.DrawingWorkplane.Local(current.Plane, requested.Points[2])),
                "spline" or "ellipse" => NativeSketchCurveGeometry445.Requested(
                    requested, geometry, current.Plane, cancel),
                _ => Circle()
            };
            NativeSketchMembers385.Need(ok, "SKETCH_GEOMETRY_MISMATCH",
                "The actual new native input differs from its requested WCS geometry before solve; no local-frame convention is guessed.");
        }
    }

    // A direct AddConstraint return is necessary but not the proof: the parsed native
    // constraint must match the validated object IDs, type, and atomically returned value.
    internal static void VerifyRelations(Multicad.Mc3D.PlanarSketch sketch, NanoCAD.Contracts.SketchConstraintSpec[] specs,
        NativeSketchMembers385.Snapshot members, Multicad.McObjectId[] ids,
        NanoCAD.Contracts.SketchConstraintChange[] changes, Action cancel,
        bool verifyNewDrivers = false)
    {
        // With no specs there is nothing to check. Otherwise ids and changes must have the same
        // length as specs, pair up by index, and every ID must be in the complete inventory.
        if (specs.Length == 0) return;
        using var manager = NativeSketchMembers385.Manager(sketch, false);
        var inventory = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
        NativeSketchMembers385.Need(inventory != null && ids.All(inventory.Contains)
            && ids.Length == specs.Length && changes.Length == specs.Length,
            "CONSTRAINT_SCOPE_MISMATCH", "Requested persistent relations are absent from the current sketch network.");
        for (var index = 0; index < specs.Length; index++)
        {
            cancel();
            using var actual = manager.GetConstraintInfo(ids[index]);
            using var expected = NativeSketchMembers385.Info(specs[index], members);
            // Each relation must keep its type and member binding and its point receipt after the
            // solve.
            NativeSketchMembers385.Need(actual != null && NativeSketchMembers385.RequestedReferences(actual, expected, specs[index], members),
                "CONSTRAINT_SCOPE_MISMATCH", "A created relation changed type/member binding after solve.");
            NativeSketchRelations410.RequirePointReceipt(specs[index], actual, members);
            if (specs[index].Value.HasValue)
            {
                // A valued spec must stay dimensional. Its variable must equal the change row's
                // variable_id and the manager's parameter ID, and its value must be near the
                // request.
                NativeSketchMembers385.Need(actual.IsDimensional && !actual.VarId.IsNull
                    && actual.VarId.ToString() == changes[index].variable_id
                    && manager.GetConstraintParamId(ids[index]) == actual.VarId
                    && ModelParameterSnapshot.Near(manager.GetConstraintParamValue(ids[index]), specs[index].Value!.Value),
                    "CONSTRAINT_PARAMETER_UNAVAILABLE", "A created control changed persistent dimensional/variable binding/value after solve.");
                if (verifyNewDrivers)
                    NativeSketchInitializationIdentity445.VerifyNewDriver(
                        manager, ids[index], actual, members, specs[index], cancel);
            }
        }
    }

    /// <summary>
    /// Holds the result of an initialization. ConstraintIds, Changes and the specs selected by
    /// SubmittedIndices run in parallel by index. InitialInputs is the snapshot taken before exit,
    /// remapped when splines were added. Baseline describes the relations that existed before.
    /// VariableIds has no duplicates. Mobility stays null when no plan ran.
    /// </summary>
    internal sealed record Created(NanoCAD.Contracts.NativeSketchCreated385[] Objects, Multicad.McObjectId[] ObjectIds,
        Multicad.McObjectId[] ConstraintIds, Multicad.McObjectId[] DimensionIds,
        Multicad.McObjectId[] VariableIds, NanoCAD.Contracts.SketchConstraintChange[] Changes,
        NativeSketchRelations410.Baseline Baseline, NativeSketchMembers385.Snapshot InitialInputs,
        int[] SubmittedIndices, NanoCAD.Contracts.SketchMobilityReport Mobility);
}

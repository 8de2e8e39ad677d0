/*
 * Decides whether a planar sketch owns Spline curves that no projection or peer sketch shares, and
 * runs the native constraint solver on such a sketch inside the native sketch editor. Solve
 * captures solver inputs, relations, markers and owner variables outside the editor. It then
 * enters edit mode, re-captures and checks them before and after ApplyAllConstraints, and leaves
 * the editor in a guarded cleanup step before returning a Pending record. PreserveTransparency and
 * Complete take that Pending afterwards. Complete re-observes the sketch outside any editor and
 * returns a Transition. Missing or disagreeing native data raises a DomainException with a code,
 * and the cancel delegate is invoked between steps.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class NativeSketchEditorSolve445
{
    /// <summary>
    /// Throws a non-retryable DomainException carrying the code when ok is false; the
    /// DoesNotReturnIf attribute lets nullable analysis treat the checked condition as true after
    /// the call.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message, false, null); }
    /// <summary>
    /// Returns false when the sketch has no Spline, when any Spline is projected, contained or not
    /// a DbGeometry of this sketch, when a projection in the document uses one as its source, or
    /// when another sketch lists it. It returns true only when none of these hold. Missing native
    /// data throws instead of returning false.
    /// </summary>
    internal static bool HasOwnedSpline(PlanarSketch sketch, Action cancel)
    {
        cancel();
        var document = sketch.DbEntity.Document;
        // Ownership is checked only on a sketch that is not in edit mode and belongs to a document
        // with a non-null ID.
        Need(document is not null && !document.ID.IsNull && !sketch.IsInEditMode, "CONSTRAINT_SCOPE_MISMATCH", "Spline solve selection requires the actual outside-editor sketch owner.");
        var containing = sketch.GetContainingObjects(false, true, false);
        Need(containing is not null, "SKETCH_BINDING_UNAVAILABLE", "Current source-projection membership is unavailable for Spline solve selection.");
        var native = sketch.GetAllItemsGeometry(false);
        Need(native is not null, "SKETCH_GEOMETRY_UNAVAILABLE", "Actual native WCS geometry is unavailable for Spline solve selection.");
        var splines = new HashSet<McObjectId>();
        // A single projected or foreign Spline clears this flag, and the method then returns false
        // even if other Splines qualified.
        var noProjection = true;
        Dictionary<McObjectId, System.Text.Json.JsonElement>? abstractSplines = null;
        // The finally block disposes each geometry value from the map once, using
        // reference-distinct values, even when a check throws midway.
        try
        {
            ModelInventoryBudget.Ids(native.Keys, cancel);
            foreach (var pair in native)
            {
                cancel();
                // Items with null geometry also skip here, because the null-conditional access
                // compares null with NurbCurve3d.
                if (pair.Value?.GeometryType != GeometryType.NurbCurve3d) continue;
                Need(!pair.Key.IsNull, "SKETCH_BINDING_UNAVAILABLE", "A current native Spline has no actual identity.");
                if (containing.Contains(pair.Key) || pair.Key.GetObjectOfType<ProjectionSketchEnt>() is not null) { noProjection = false; continue; }
                var dbItem = pair.Key.GetObjectOfType<DbGeometry>();
                // An item without a database object is treated as abstract; the abstract-Spline
                // evidence is loaded once on first need and reused for later items.
                if (pair.Key.GetObject() is null)
                {
                    abstractSplines ??= NativeSketchMembership445.AbstractSplines(sketch, cancel, containing.ToHashSet());
                    Need(abstractSplines.ContainsKey(pair.Key), "SKETCH_BINDING_UNAVAILABLE", "An abstract Spline lacks exact native map/item/frame evidence.");
                }
                else if (dbItem is null || dbItem.ID != pair.Key || dbItem.DbEntity.Document?.ID != document.ID ||
                    !sketch.ContainsObject(pair.Key))
                { noProjection = false; continue; }
                // The map geometry and the per-item getter must describe an equivalent Spline,
                // compared through their converted forms.
                using var ownerGeometry = sketch.GetItemGeometry(pair.Key, false);
                Need(ownerGeometry is not null && ownerGeometry.GeometryType == GeometryType.NurbCurve3d,
                    "SKETCH_GEOMETRY_UNAVAILABLE", "The current exact Spline item geometry is unavailable.");
                using var map = pair.Value.Nurb;
                using var item = ownerGeometry.Nurb;
                Need(ModelParameterSnapshot.Equivalent(NativeSketchCurveGeometry445.Spline(map, cancel),
                    NativeSketchCurveGeometry445.Spline(item, cancel)), "SKETCH_GEOMETRY_UNAVAILABLE",
                    "Native Spline map and exact WCS item getter disagree during solve selection.");
                splines.Add(pair.Key);
            }
        }
        finally { foreach (var value in native.Values.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) value.Dispose(); }
        // Projection and peer scans run only when at least one Spline passed and none was
        // projected.
        if (splines.Count == 0 || !noProjection) return false;
        foreach (var id in ModelProfileDiscovery348.Ids<ProjectionSketchEnt>(document, cancel))
        {
            cancel();
            var projection = id.GetObjectOfType<ProjectionSketchEnt>();
            // A matching projection ends the search with false, but only after its identity,
            // document and host-sketch binding check out; otherwise it throws.
            if (projection is not null && splines.Contains(projection.SrcObjectID))
            { Need(projection.ID == id && projection.DbEntity.Document?.ID == document.ID && !projection.HostSketchID.IsNull,
                "SKETCH_BINDING_UNAVAILABLE", "A current Spline projection source lacks its exact native identity, owner or sketch binding."); return false; }
        }
        foreach (var id in ModelProfileDiscovery348.Ids<PlanarSketch>(document, cancel))
        {
            cancel();
            // The sketch under test is skipped, so only other sketches in the same document can
            // disprove ownership.
            if (id == sketch.ID) continue;
            var peer = id.GetObjectOfType<PlanarSketch>();
            Need(peer is not null && peer.ID == id && peer.DbEntity.Document?.ID == document.ID,
                "SKETCH_BINDING_UNAVAILABLE", "The current peer-sketch owner inventory is unavailable.");
            var peerItems = peer.GetAllItemsGeometry(false);
            Need(peerItems is not null, "SKETCH_BINDING_UNAVAILABLE", "The current peer geometry inventory is unavailable for Spline ownership proof.");
            // Each peer's geometry is disposed before the next peer is read, whether or not a
            // shared key was found.
            try { if (splines.Any(peerItems.ContainsKey)) return false; }
            finally { foreach (var value in peerItems.Values.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) value.Dispose(); }
        }
        return true;
    }
    /// <summary>
    /// Captures the live member snapshot and relation JSON from one relation-ID inventory, so both
    /// describe the same set of relations.
    /// </summary>
    static (NativeSketchMembers385.Snapshot BeforeInputs, JsonElement BeforeRelations) Capture(PlanarSketch sketch, DocumentState document,
        Constraints2D manager, Action cancel)
    {
        cancel();
        var relationIds = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
        // A null inventory is treated as unavailable data, distinct from a sketch with zero
        // relations.
        Need(relationIds is not null, "CONSTRAINTS_UNAVAILABLE", "The live native solver relation inventory is unavailable, not empty.");
        NativeSketchMembers385.Snapshot inputs;
        using (var transaction = document.Document.Database.TransactionManager.StartTransaction())
            inputs = NativeSketchMembers385.Capture(sketch, document, transaction, cancel, manager, relationIds);
        // Requires at least one owned member, and every member must be either owned or
        // reference-only.
        Need(inputs.Members.Any(member => member.Owned) && inputs.Members.All(member => member.Owned || member.ReferenceOnly),
            "OUT_OF_SCOPE", "The live solver inputs are not owned members with immutable same-sketch references.");
        var relations = NativeSketchRelations410.Capture(manager, inputs, cancel, relationIds).Relations;
        return (inputs, relations);
    }
    /// <summary>
    /// Maps each distinct variable string in the constraint rows to the one helper ID whose text
    /// matches it, ignoring case. For example, rows naming "Ab1" and "ab1" yield one entry. Rows
    /// whose variable is not a JSON string are ignored. Zero or several matching helpers throw.
    /// </summary>
    static Dictionary<McObjectId, JsonElement> Variables(NativeSketchMembers385.Snapshot inputs, JsonElement relations, Action cancel)
    {
        var result = new Dictionary<McObjectId, JsonElement>();
        foreach (var key in relations.GetProperty("constraints").EnumerateArray()
            .Where(row => row.GetProperty("variable").ValueKind == JsonValueKind.String).Select(row => row.GetProperty("variable").GetString()!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            var helpers = inputs.Helpers.Where(id => string.Equals(id.ToString(), key, StringComparison.OrdinalIgnoreCase)).ToArray();
            Need(helpers.Length == 1, "VARIABLES_UNAVAILABLE", "A live solver variable has no exact observed helper identity.");
            result.Add(helpers[0], NativeSketchCorrespondence410.OwnerVariable(inputs, helpers[0], cancel));
        }
        return result;
    }
    static void SameVariables(Dictionary<McObjectId, JsonElement> before, NativeSketchMembers385.Snapshot current, JsonElement relations, Action cancel)
    {
        var after = Variables(current, relations, cancel);
        // The key sets must match exactly. After this check the indexer below cannot miss a key.
        Need(before.Keys.ToHashSet().SetEquals(after.Keys), "VARIABLES_UNAVAILABLE", "The editor transition changed permanent owner variable identities.");
        foreach (var pair in before) { cancel(); Need(ModelParameterSnapshot.Equivalent(pair.Value, after[pair.Key]), "CONSTRAINT_PARAMETER_UNAVAILABLE",
            "The native editor changed a retained variable's exact owner, host, type, name, expression or evaluated value."); }
    }
    /// <summary>
    /// Runs the editor solve and returns the evidence Complete needs later. The editor is closed
    /// here, so Complete can run only after the sketch is outside edit mode.
    /// </summary>
    internal static Pending Solve(PlanarSketch sketch, DocumentState document,
        NativeSketchConstraintState385.Snapshot original, Action cancel)
    {
        var masks = original.BodyTransparency;
        // The transparency witness must already exist and name this body and this document; it is
        // carried unchanged into Pending.
        Need(masks is not null && masks.BodyId == original.Part.Body.ID && masks.OwnerId == sketch.DbEntity.Document?.ID,
            "MODEL_APPEARANCE_UNAVAILABLE", "The original owned-Spline snapshot has no exact pre-setter native body-transparency witness.");
        (NativeSketchMembers385.Snapshot BeforeInputs, JsonElement BeforeRelations) before;
        // The outside-editor solver manager is disposed before edit mode is entered.
        using (var manager = NativeSketchMembers385.Manager(sketch, false))
            before = Capture(sketch, document, manager, cancel);
        var roles = NativeSketchSolveExpected445.PointRoles(original, before.BeforeInputs, before.BeforeRelations, cancel);
        // These outside-editor markers, roles and variables are the single reference that every
        // later in-editor and final resolution is checked against.
        var markers = NativeSketchCorrespondence410.Capture(before.BeforeInputs, before.BeforeRelations, cancel) with { PointRoles = roles };
        var beforeVariables = Variables(before.BeforeInputs, before.BeforeRelations, cancel);
        // Solve and cleanup errors are kept apart so that exiting the editor still runs after a
        // failure and both errors can be reported.
        Exception? failure = null, cleanup = null;
        var entered = false;
        PlanarSketch? editable = null;
        var initialDocument = sketch.DbEntity.Document;
        NativeSketchCorrespondence410.Mapping? entering = null, parameterSolved = null;
        try
        {
            cancel();
            Need(initialDocument is not null && !initialDocument.ID.IsNull && !sketch.IsInEditMode && Service.GetActiveEditSketchID().IsNull,
                "CONSTRAINT_SCOPE_MISMATCH", "Native editor solve requires the exact retained sketch outside edit mode and no other active sketch editor.");
            // Set before EnterEditMode so that cleanup also runs if entering refuses or throws.
            entered = true;
            Need(sketch.EnterEditMode(), "SKETCH_EDIT_UNAVAILABLE", "The retained Spline sketch refused native edit mode.");
            var active = McDocumentsManager.GetActiveSheet();
            var activeSketch = Service.GetActiveEditSketchID();
            editable = Service.GetActiveEditSketch();
            Need(active is not null && !active.ID.IsNull && activeSketch == sketch.ID && editable is not null &&
                editable.ID == sketch.ID && editable.IsInEditMode && editable.DbEntity.Document?.ID == initialDocument.ID,
                "CONSTRAINT_SCOPE_MISMATCH", "The current native editable sketch does not identify the selected sketch and its permanent owner.");
            using var editorManager = NativeSketchMembers385.Manager(editable, false);
            Need(editorManager.ConstraintsNetworkType == Constraint2dNetType.CntMCS && editorManager.DocumentId == active.ID &&
                editorManager.PlanarSketchId == sketch.ID && !editorManager.ScopeId.IsNull,
                "CONSTRAINT_SCOPE_MISMATCH", "The editor solver does not bind the actual sheet/MCS/sketch network.");
            // Checks that merely entering the editor left the markers and owner variables intact
            // before anything is solved.
            var current = Capture(editable, document, editorManager, cancel);
            entering = NativeSketchCorrespondence410.ResolveForSolve(markers, current.BeforeInputs, current.BeforeRelations,
                cancel, "editor_before_parameter_solve", false, false, editorManager);
            SameVariables(beforeVariables, current.BeforeInputs, current.BeforeRelations, cancel);
            cancel();
            // A false return from the solver becomes CONSTRAINT_SOLVE_FAILED; the after-solve
            // capture is then never taken.
            Need(editorManager.ApplyAllConstraints(true),
                "CONSTRAINT_SOLVE_FAILED", "The native editor/MCS solver refused the retained Spline sketch.");
            cancel();
            // The post-solve state must still resolve against the original markers and keep every
            // owner variable equivalent.
            var afterParameters = Capture(editable, document, editorManager, cancel);
            parameterSolved = NativeSketchCorrespondence410.ResolveForSolve(markers, afterParameters.BeforeInputs, afterParameters.BeforeRelations,
                cancel, "editor_after_parameter_solve", false, false, editorManager);
            SameVariables(beforeVariables, afterParameters.BeforeInputs, afterParameters.BeforeRelations, cancel);
        }
        catch (Exception caught) { failure = caught; }
        finally
        {
            if (entered) try
            {
                var activeSketch = Service.GetActiveEditSketchID();
                // The exit path runs only if some signal shows this sketch is still being edited;
                // a sketch that never entered edit mode is left alone.
                if (sketch.IsInEditMode || editable?.IsInEditMode == true || activeSketch == sketch.ID)
                {
                    // Refuses to close an editor that belongs to another sketch.
                    Need(activeSketch.IsNull || activeSketch == sketch.ID,
                        "CONSTRAINT_SCOPE_MISMATCH", "Another native sketch became active; its editor is not closed by this operation.");
                    // Exits through the editor's sketch instance when one was obtained, and
                    // otherwise through the retained sketch.
                    Need((editable ?? sketch).ID == sketch.ID && (editable ?? sketch).ExitEditMode(),
                        "SKETCH_EDITOR_CLEANUP_FAILED", "The selected Spline sketch did not leave native edit mode.");
                    Need(!sketch.IsInEditMode && editable?.IsInEditMode != true && Service.GetActiveEditSketchID() != sketch.ID,
                        "SKETCH_EDITOR_CLEANUP_FAILED", "The selected Spline sketch remains active in native edit mode.");
                    // Updated only after exit has been confirmed by all three checks.
                    sketch.DbEntity.Update();
                }
            }
            catch (Exception caught) { cleanup = caught; }
        }
        // A cleanup failure outranks the solve failure. Its payload records both errors so that
        // the editor state can be inspected.
        if (cleanup is not null) throw new DomainException("SKETCH_EDITOR_CLEANUP_FAILED", "Native Spline editor cleanup failed; inspect the current editor before further writes.",
            false, new { initial = failure?.GetType().Name, initialCode = (failure as DomainException)?.Error.code, initialMessage = failure?.Message, cleanup = cleanup.GetType().Name,
                cleanupCode = (cleanup as DomainException)?.Error.code, cleanupMessage = cleanup.Message, sketch = sketch.ID.ToString() });
        // Rethrows the original solve error with its original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        Need(parameterSolved is not null && entering is not null, "SKETCH_CORRESPONDENCE_UNAVAILABLE", "The native apply/context witnesses are unavailable.");
        var receipt = Wire.Element(new { sketch = sketch.ID.ToString(), entered = entering.Receipt, applied = parameterSolved.Receipt,
            captured = true, persistence = "after_matching_native_command_end; no_editor_cached_geometry_result_claim" });
        // Pending keeps the outside-editor snapshot and variables, not the in-editor captures, as
        // the baseline for Complete.
        return new Pending(sketch.ID, before.BeforeInputs, before.BeforeRelations, markers, beforeVariables, roles, receipt, masks);
    }
    internal static void PreserveTransparency(Pending pending, DocumentState document, Action cancel)
    {
        // The pending sketch must still match its ID and the document recorded in the transparency
        // witness before transparency is preserved.
        Need(pending.BeforeInputs.Sketch.ID == pending.SketchId &&
            pending.BeforeInputs.Sketch.DbEntity.Document?.ID == pending.BodyTransparency.OwnerId,
            "OBJECT_IDENTITY_MISMATCH", "The pending transparency witness does not identify the selected native sketch owner.");
        NativeBodyTransparency445.Preserve(pending.BodyTransparency, document, cancel);
    }
    /// <summary>
    /// Final check once the sketch is outside every editor. It resolves the same markers again and
    /// compares owner variables with the pre-editor baseline. It also verifies body transparency.
    /// </summary>
    internal static Transition Complete(Pending pending, DocumentState document, Action cancel)
    {
        cancel();
        var sketch = pending.BeforeInputs.Sketch;
        Need(sketch.ID == pending.SketchId && !sketch.IsInEditMode && Service.GetActiveEditSketchID().IsNull,
            "CONSTRAINT_SCOPE_MISMATCH", "Final native solver observation requires the exact retained sketch outside all active editors.");
        using var manager = NativeSketchMembers385.Manager(sketch, false);
        var current = Capture(sketch, document, manager, cancel);
        // This call differs from the in-editor ones only in its label and in the second boolean
        // flag, which is true here.
        var parameterSolved = NativeSketchCorrespondence410.ResolveForSolve(pending.Markers,
            current.BeforeInputs, current.BeforeRelations, cancel, "persistent_after_command_parameter_solve",
            false, true, manager);
        SameVariables(pending.Variables, current.BeforeInputs, current.BeforeRelations, cancel);
        NativeBodyTransparency445.Verify(pending.BodyTransparency, document, cancel);
        // Combines the entry and apply receipts stored in Pending with the final resolution
        // receipt.
        var receipt = Wire.Element(new { sketch = sketch.ID.ToString(), entered = pending.Receipt.GetProperty("entered"), applied = pending.Receipt.GetProperty("applied"),
            parameterSolved = parameterSolved.Receipt, proof = "strict_final_native_marker_endpoint_and_owner_variable_proof_after_command; original_expected_geometry_metadata_not_replaced" });
        // The Transition still reports the pre-editor inputs and relations, paired with the final
        // mapping.
        return new Transition(sketch.ID, pending.BeforeInputs, pending.BeforeRelations,
            parameterSolved, receipt, pending.PointRoles);
    }
    /// <summary>
    /// Result of a completed solve: the original baseline, the final marker mapping, the combined
    /// receipt and the point roles.
    /// </summary>
    internal sealed record Transition(McObjectId SketchId, NativeSketchMembers385.Snapshot BeforeInputs,
        JsonElement BeforeRelations, NativeSketchCorrespondence410.Mapping Mapping,
        JsonElement Receipt, NativeSketchCorrespondence410.PointRoleWitness[] PointRoles);
    /// <summary>
    /// Evidence carried from Solve to Complete, including the body-transparency witness that
    /// PreserveTransparency and Complete check.
    /// </summary>
    internal sealed record Pending(McObjectId SketchId, NativeSketchMembers385.Snapshot BeforeInputs,
        JsonElement BeforeRelations, NativeSketchCorrespondence410.Markers Markers,
        Dictionary<McObjectId, JsonElement> Variables,
        NativeSketchCorrespondence410.PointRoleWitness[] PointRoles, JsonElement Receipt, NativeBodyTransparency445.Witness BodyTransparency);
}

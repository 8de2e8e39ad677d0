/*
 * Deletes chosen persistent relations from one native planar sketch of a top-level Model Space
 * part, then regenerates the model and checks that nothing else moved. Resolve runs every
 * read-only precondition and captures a Binding snapshot: the sketch members, the relations, the
 * document variables, the dimensional variables allowed to retire, the part history links, the
 * last part item and the network scope. Preflight runs Resolve alone. Execute runs Resolve in its
 * own transaction, opens an undo point, deletes and re-checks each relation, updates and rebuilds,
 * then defers a verification that re-observes the committed state and compares it with the
 * Binding. Failures after the first deletion are reported as an unknown outcome through
 * ReportUnknown.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TTransaction = Teigha.DatabaseServices.Transaction;
using Wire = NanoCAD.Contracts.Wire;
using VContracts = NanoCAD.Contracts.Validation;

namespace NanoCADBridge;

/// <summary>
/// Stateless; all data passed between the preflight checks, the native writes and the deferred
/// verification travels in the Binding record.
/// </summary>
internal static class NativeSketchConstraintRemoval430
{
    /// <summary>
    /// Matches on any operation of this kind; Resolve later rejects a request unless it holds
    /// exactly one such operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(op => op is ModelSketchConstraintRemoval430);

    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable flow analysis treat the condition as true
    /// after the call, so later lines can dereference values such as info or network without extra
    /// checks.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message, object? details = null)
    {
        if (!ok) throw new DomainException(code, message, false, details);
    }

    /// <summary>
    /// String form of a native ID; every comparison of these keys in the class uses
    /// OrdinalIgnoreCase sets, dictionaries or sorts.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();

    /// <summary>
    /// A record, so the == in the deferred verification compares all five fields by value; any
    /// change to name, expression, type text or host fails it.
    /// </summary>
    private sealed record Variable(
        string Id,
        string Name,
        string Expression,
        string Type,
        string? Host);

    /// <summary>
    /// Reads every variable of the document's Csmbd network into rows. Each row is passed to a
    /// ModelInventoryBudget built with the same cancel callback. The result is sorted so that two
    /// captures of an unchanged network give the same order.
    /// </summary>
    private static Variable[] Variables(McDocument owner, Action cancel)
    {
        using var network = owner.GetDocumentVariablesManager(Constraint2dNetType.Csmbd);
        // Rejects a manager that belongs to another document or reports another network type, so
        // the rows are known to come from this owner.
        Need(network is not null && network.DocumentId == owner.ID
            && network.ConstraintsNetworkType == Constraint2dNetType.Csmbd,
            "VARIABLES_UNAVAILABLE", "The selected sketch's owning variable network is unavailable.");
        var actual = network.GetAllVariables();
        Need(actual is not null, "VARIABLES_UNAVAILABLE", "The actual owning variable inventory is unavailable.");
        var rows = new List<Variable>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var id in actual)
        {
            cancel();
            var info = network.GetVariableInfo(id);
            Need(info is not null, "VARIABLES_UNAVAILABLE", "An existing variable is unreadable.");
            var host = network.GetVariableHostObjectId(id);
            var row = new Variable(
                Key(id),
                info.Name,
                info.Expression,
                info.Type.ToString(),
                host.IsNull ? null : Key(host));
            budget.Add(row);
            rows.Add(row);
        }
        // Sorting by Id makes the array independent of the order GetAllVariables returns.
        return rows.OrderBy(v => v.Id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Builds a JSON fingerprint of the part history: per item its type, host, suppression,
    /// beyond-end flag, the profile IDs consumed by features, a profile's parent sketch and a
    /// sketch's planar support. Execute compares two fingerprints by raw text, so any difference
    /// fails the check.
    /// </summary>
    private static JsonElement Links(Mc3dSolid body, Action cancel)
    {
        var rows = new List<object>();
        var budget = new ModelInventoryBudget(cancel);
        // Sorting the history keys keeps the raw JSON text stable between the capture before
        // deletion and the capture after it.
        foreach (var id in ModelInventoryBudget.History(body, cancel).OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            // Items that do not resolve to a HistoryItem are left out of the fingerprint entirely.
            if (id.GetObjectOfType<HistoryItem>() is not { } item) continue;
            var profiles = new List<string>();
            string? supportingSketch = null;
            string? supportingEntity = null;
            // These checks are independent, so an object matching several feature types adds one
            // profile entry per match.
            if (id.GetObjectOfType<ExtrudeFeature>() is { } e) profiles.Add(Key(e.ProfileID));
            if (id.GetObjectOfType<RevolveFeature>() is { } r) profiles.Add(Key(r.ProfileID));
            if (id.GetObjectOfType<ExtrudeAlongPathFeature>() is { } p) profiles.Add(Key(p.ProfileID));
            if (id.GetObjectOfType<LoftFeature>() is { } l)
            {
                profiles.Add(Key(l.ProfileID));
                // A loft records its main profile first and then each section in index order;
                // empty section slots are skipped.
                for (var index = 0; index < l.SectionsCount; index++)
                    if (l.GetSection(index) is { } sec) profiles.Add(Key(sec.ID));
            }
            if (id.GetObjectOfType<SketchProfile>() is { } profile)
                supportingSketch = Key(profile.ParentSketchID);
            if (id.GetObjectOfType<PlanarSketch>() is { } sketch)
                supportingEntity = sketch.PlanarEntityID.IsNull ? null : Key(sketch.PlanarEntityID);
            var row = new
            {
                item_id = Key(id), type = id.QueryObjectType()?.FullName,
                host = item.HostSolidID.IsNull ? null : Key(item.HostSolidID),
                suppressed = item.IsSuppressed,
                beyond_end = item.IsBeyondEndOfPart,
                profiles,
                supporting_sketch = supportingSketch,
                supporting_entity = supportingEntity,
            };
            budget.Add(row);
            rows.Add(row);
        }
        return Wire.Element(rows);
    }

    /// <summary>
    /// Fails unless the sketch members after deletion match the snapshot taken before it: same
    /// sketch and plane, same boundary, same member set with the same object, segment, type,
    /// ownership, reference role and geometry, and the same projections and sources.
    /// </summary>
    private static void VerifyInputs(NativeSketchMembers385.Snapshot before,
        NativeSketchMembers385.Snapshot after, Action cancel)
    {
        Need(before.Sketch.ID == after.Sketch.ID
            && ModelParameterSnapshot.Equivalent(Wire.Element(before.Plane), Wire.Element(after.Plane)),
            "SKETCH_GEOMETRY_CHANGED", "Relation deletion changed the selected native sketch or its actual frame.");
        Need(ModelProfileElementGeometry358.SameBoundary(
                before.Members.Select(member => member.Curve).ToArray(),
                after.Members.Select(member => member.Curve).ToArray(),
                cancel), "SKETCH_GEOMETRY_CHANGED",
            "Relation deletion changed the retained boundary in native sketch coordinates.");

        // ToDictionary throws on a duplicate member Id. The count check below and the per-member
        // lookup together require an identical key set: with three members before and three after,
        // one of them replaced, the counts match but the lookup of the missing Id fails.
        var actual = after.Members.ToDictionary(member => member.Id);
        Need(actual.Count == before.Members.Length, "SKETCH_BINDING_CHANGED",
            "Relation deletion changed the actual native input inventory.");
        foreach (var expected in before.Members)
        {
            cancel();
            Need(actual.TryGetValue(expected.Id, out var observed)
                && observed.ObjectId == expected.ObjectId
                && observed.Segment == expected.Segment && observed.NativeType == expected.NativeType
                && observed.Owned == expected.Owned && observed.ReferenceOnly == expected.ReferenceOnly
                && ModelParameterSnapshot.Equivalent(expected.Geometry, observed.Geometry),
                "SKETCH_BINDING_CHANGED",
                "Relation deletion replaced a native member, changed its ownership/reference role, or moved its actual WCS geometry.", new { member_id = Key(expected.Id) });
        }
        // Collects the id and source pairs of stored objects that carry a source_object_id, sorted
        // by id, so the before and after lists can be compared regardless of stored order.
        JsonElement Sources(NativeSketchMembers385.Snapshot snapshot)
        {
            var objects = snapshot.Stored.GetProperty("objects");
            return Wire.Element(objects.EnumerateArray()
                .Where(row => row.TryGetProperty("source_object_id", out _))
                .Select(row => new
                {
                    id = row.GetProperty("id").GetString(),
                    source = row.GetProperty("source_object_id").GetString(),
                })
                .OrderBy(row => row.id, StringComparer.OrdinalIgnoreCase)
                .ToArray());
        }
        // Both the projection ID list and every projection's source identity must be unchanged.
        Need(ModelParameterSnapshot.Equivalent(before.Stored.GetProperty("projection_ids"),
                after.Stored.GetProperty("projection_ids"))
            && ModelParameterSnapshot.Equivalent(Sources(before), Sources(after)),
            "PROJECTION_REFERENCE_CHANGED", "Relation deletion changed an actual retained projection or its source identity.");
        NativeSketchRelations410.ImmutableReferences(before, after, cancel);
    }

    /// <summary>
    /// Re-resolves the sketch after commit, opens a transient relation manager on its current
    /// plane, and returns the relation capture while reporting mobility through the out parameter.
    /// The scope checks depend on whether the network is expected to be empty.
    /// </summary>
    private static JsonElement FinalRelations(Binding before, NativeSketchMembers385.Snapshot inputs,
        Action cancel, out SketchMobilityReport mobility)
    {
        var sketch = before.Sketch;
        var owner = sketch.DbEntity.Document;
        // The sketch must be out of edit mode, still belong to the recorded owner document, and
        // resolve to the same ID in that document.
        Need(!sketch.IsInEditMode && owner is not null && owner.ID.ToString()
                == before.Inputs.Stored.GetProperty("owner_document_id").GetString()
            && ModelNativeObjectResolver415.Sketch(sketch.ID, owner, cancel).ID == sketch.ID,
            "CONSTRAINT_SCOPE_MISMATCH",
            "The exact persistent sketch and owner changed before final relation observation.");
        using var plane = sketch.Plane;
        using var manager = owner.Get2dConstraintsManager(
            Constraint2dNetType.Transient, sketch.ID, plane);
        // The network type is compared as text against the type recorded in the relation capture
        // taken before deletion.
        Need(manager is not null && manager.DocumentId == owner.ID
            && manager.ConstraintsNetworkType.ToString() == before.Relations.GetProperty("network").GetString(),
            "CONSTRAINT_SCOPE_MISMATCH",
            "The final native relation manager is not the selected sketch's actual owner/network.");
        var ids = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
        // A null inventory is an error rather than an empty network, so a read failure cannot pass
        // as a successful removal.
        Need(ids is not null, "CONSTRAINTS_UNAVAILABLE",
            "The final selected-sketch relation inventory is unavailable, not observed empty.");
        ModelInventoryBudget.Ids(ids, cancel);
        // True when every relation captured before deletion was selected; for example four
        // captured relations and four selected IDs mean nothing should remain.
        var expectedEmpty = before.Relations.GetProperty("constraints").GetArrayLength() == before.Selected.Length;
        // An emptied network may lose its scope, so this branch accepts a manager linked to this
        // sketch or one with neither sketch nor scope set, and skips the scope identity checks
        // below.
        if (ids.Count == 0 && expectedEmpty)
        {
            Need(manager.PlanarSketchId == sketch.ID
                || (manager.PlanarSketchId.IsNull && manager.ScopeId.IsNull),
                "CONSTRAINT_SCOPE_MISMATCH",
                "The empty native network is linked to another sketch or an unexplained scope.");
            mobility = NativeSketchMobility.Plan(inputs, manager, ids, true, null, cancel);
            return NativeSketchConstraintState385.Relations(manager, cancel, null, ids);
        }
        // In every other case, including an empty network that was not expected, the manager must
        // match the sketch's scope and keep the scope key recorded before deletion.
        NativeSketchMembers385.RequireManagerScope(manager, sketch, owner, false);
        Need(Key(manager.ScopeId) == before.NetworkScope,
            "CONSTRAINT_SCOPE_MISMATCH",
            "The retained native relation network changed identity.");
        mobility = NativeSketchMobility.Plan(inputs, manager, ids, true, null, cancel);
        return NativeSketchRelations410.Capture(manager, inputs, cancel, ids).Relations;
    }

    /// <summary>
    /// Everything captured before deletion. Retirable holds keys of the only variables allowed to
    /// disappear; LastItem and NetworkScope pin the part's last history item and the relation
    /// network identity.
    /// </summary>
    private sealed record Binding(
        ModelSketchConstraintRemoval430 Edit,
        Mc3dSolid Body, PlanarSketch Sketch, Teigha.DatabaseServices.ObjectId Representation,
        NativeSketchMembers385.Snapshot Inputs, JsonElement Relations, McObjectId[] Selected,
        Variable[] Variables, HashSet<string> Retirable, JsonElement Links, McObjectId LastItem, string NetworkScope);

    /// <summary>
    /// Runs every read-only precondition inside the caller's transaction and returns the snapshot
    /// used later to verify the write. Nothing here modifies the document.
    /// </summary>
    private static Binding Resolve(ModifyArguments args, DocumentState state,
        TTransaction tx, Action cancel)
    {
        // The request must hold this one operation and no other operations.
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelSketchConstraintRemoval430,
            "INVALID_OPERATION_ORDER",
            "Select one existing native sketch and its relation IDs in one operation.");
        var edit = (ModelSketchConstraintRemoval430)args.Operations[0];
        var owner = ModelProfileDiscovery348.DrawingDocument(state);
        // Single throws unless the operation carries exactly one handle.
        var handle = CadStructureWriter.Find(state.Document.Database, edit.Handles.Single());
        var representation = tx.GetObject(handle, Teigha.DatabaseServices.OpenMode.ForRead)
            as Teigha.DatabaseServices.Solid3d;
        // An exact type check rejects Solid3d subclasses, and the owner must be the Model Space
        // record resolved in this transaction.
        Need(args.TargetSpace == "model" && representation != null
            && representation.GetType() == typeof(Teigha.DatabaseServices.Solid3d)
            && representation.OwnerId == CadWriteSpace.Resolve(state.Document.Database, tx, "model"),
            "OUT_OF_SCOPE", "Select the current top-level native part in Model Space.");
        var layer = (Teigha.DatabaseServices.LayerTableRecord)tx.GetObject(
            representation.LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsDependent, "LAYER_UNAVAILABLE",
            "The selected part's layer is locked or externally owned.");
        // Converts the drawing handle into a native object ID in the drawing document so the part
        // body can be looked up.
        var itemId = McObjectId.FromHandle(handle.Handle.Value, owner.ID);
        var body = itemId.GetObjectOfType<Mc3dSolid>();
        // The body must map back to the same handle as its current representation, so the
        // selection is the current part and not a stale one.
        Need(body is not null && body.ID == itemId
            && ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == handle,
            "OBJECT_IDENTITY_MISMATCH", "The selected native part is not the actual current representation.");
        var ownerDocument = ModelProfileDiscovery348.OwnerDocument(body, state);
        // The sketch is resolved in the body's owner document, not necessarily the drawing
        // document used above.
        var sketch = ModelNativeObjectResolver415.Sketch(
            new McObjectId(Guid.Parse(edit.SketchId)), ownerDocument, cancel);
        DrawingViewSketchWriteScope282.RequireSupported(sketch);
        Need(!sketch.IsInEditMode, "HOST_BUSY",
            "Finish editing the sketch before modifying its persistent relations.");
        var history = ModelInventoryBudget.History(body, cancel);
        // The sketch must appear in the part history directly, or as the parent of a history
        // profile hosted on this body; its own host must be empty or this body.
        Need((history.Contains(sketch.ID)
            || history.Select(x => x.GetObjectOfType<SketchProfile>())
                .Any(p => p is not null && p.ParentSketchID == sketch.ID
                    && ((HistoryItem)p).HostSolidID == body.ID))
            && (((HistoryItem)sketch).HostSolidID.IsNull || ((HistoryItem)sketch).HostSolidID == body.ID),
            "SKETCH_OWNERSHIP_MISMATCH", "The selected sketch is not acquired or consumed by this part.");
        var inputs = NativeSketchMembers385.Capture(sketch, state, tx, cancel);
        // Ordinal comparison, so the caller must send the token from a fresh read of this sketch.
        Need(inputs.Token.Equals(edit.ExpectedBindingToken, StringComparison.Ordinal),
            "PRECONDITION_FAILED",
            "Refresh the selected sketch's native_inputs.binding_token.");
        using var manager = NativeSketchMembers385.Manager(sketch, false);
        var ids = NativeSketchInventory.CompleteIds(manager, cancel, sketch);
        Need(ids is not null, "CONSTRAINTS_UNAVAILABLE",
            "The current selected-sketch relation inventory is unavailable.");
        var selected = edit.ConstraintIds.Select(text => new McObjectId(Guid.Parse(text))).ToArray();
        // Every selected ID must be in the sketch's complete current network, not merely somewhere
        // in the document.
        Need(selected.All(ids.Contains), "PRECONDITION_FAILED",
            "One selected relation is not in this sketch's current native network.");
        // Captured before any deletion; the deferred check removes the selected rows from this
        // capture to form the expected final state.
        var selectedRelations = NativeSketchRelations410.Capture(
            manager, inputs, cancel, ids).Relations;
        var variables = Variables(ownerDocument, cancel);
        var dimVars = new HashSet<McObjectId>();
        // Starts with the selected relations and gains each one's dimension and variable IDs; with
        // the sketch added it forms the scope that may own a retiring variable.
        var removableIds = new HashSet<McObjectId>(selected);
        foreach (var id in selected)
        {
            cancel();
            using var info = manager.GetConstraintInfo(id);
            Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A selected native relation is unreadable.");
            // Only dimensional relations that carry a variable can retire a variable.
            if (info.IsDimensional && !info.VarId.IsNull) dimVars.Add(info.VarId);
            if (!info.DimId.IsNull) removableIds.Add(info.DimId);
            if (!info.VarId.IsNull) removableIds.Add(info.VarId);
        }
        var retirable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without selected dimensional variables nothing can retire, so every variable must later
        // be unchanged.
        if (dimVars.Count > 0)
        {
            using var network = ownerDocument.GetDocumentVariablesManager(Constraint2dNetType.Csmbd);
            Need(network is not null && network.DocumentId == ownerDocument.ID
                && network.ConstraintsNetworkType == Constraint2dNetType.Csmbd,
                "VARIABLES_UNAVAILABLE",
                "The selected dimensional controls need their actual variable ownership.");
            var selectedIds = selected.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Variable IDs referenced by relations that stay in the sketch; any of them in use
            // blocks the removal.
            var retainedRefs = selectedRelations.GetProperty("constraints")
                .EnumerateArray()
                .Where(row => !selectedIds.Contains(row.GetProperty("id").GetString()!))
                .Select(row => row.GetProperty("variable").GetString())
                .Where(id => id is not null)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var selectedScope = removableIds.Append(sketch.ID).ToHashSet();
            var variableOwned = new HashSet<McObjectId>();
            foreach (var id in dimVars)
            {
                cancel();
                var owner3 = network.GetVariableHostObjectId(id);
                var info3 = network.GetVariableInfo(id);
                Need(info3 is not null, "VARIABLES_UNAVAILABLE",
                    "A selected control's actual variable is unreadable.");
                // Sharing a variable with a retained relation is an error rather than a reason to
                // keep it.
                Need(!retainedRefs.Contains(Key(id)), "CONSTRAINT_VARIABLE_HAS_DEPENDENTS",
                    "An unselected native relation still uses this dimensional variable; remove only an exclusive selected control.",
                    new { variable_id = Key(id) });
                // The type text is split on commas; text with Dim2DConstraint or Model3D and no
                // flag outside those two and Reference counts as dimensional, and text with any
                // other flag does not.
                var flags = info3.Type.ToString().Split(',', StringSplitOptions.TrimEntries);
                var dimensional = flags.Any(flag => flag is "Dim2DConstraint" or "Model3D")
                    && flags.All(flag => flag is "Dim2DConstraint" or "Model3D" or "Reference");
                // A variable hosted outside the selected scope or not dimensional is not rejected;
                // it simply stays non-retirable and must be unchanged after deletion.
                if (!owner3.IsNull && selectedScope.Contains(owner3) && dimensional)
                    variableOwned.Add(id);
            }
            foreach (var id in variableOwned)
            {
                cancel();
                var dependentVariables = network.GetDependentOnVariables(id);
                var dependentEntities = network.GetDependentOn3dObjects(id);
                // Null consumer lists fail the request instead of being read as having no
                // consumers.
                Need(dependentVariables is not null && dependentEntities is not null,
                    "VARIABLES_UNAVAILABLE",
                    "The selected control variable's actual consumers are unavailable.");
                // Dependency closure: every dependent variable must itself be retirable here and
                // every dependent 3D object must be in the selected scope, otherwise the removal
                // is refused.
                Need(dependentVariables.All(variableOwned.Contains)
                    && dependentEntities.All(selectedScope.Contains),
                    "CONSTRAINT_VARIABLE_HAS_DEPENDENTS",
                    "A selected control variable has another retained formula or model consumer; resolve that dependency before removing the control.",
                    new { variable_id = Key(id) });
                retirable.Add(Key(id));
            }
        }
        // History fingerprint taken before any write, compared by raw text after the rebuild.
        var links = Links(body, cancel);
        return new Binding(edit, body, sketch, handle, inputs, selectedRelations,
            selected, variables, retirable, links, body.LastPartItemID, Key(manager.ScopeId));
    }

    /// <summary>
    /// Runs the full validation with a no-op cancel callback when none is given and discards the
    /// Binding; a failure surfaces as the thrown DomainException.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, TTransaction tx,
        Action? cancel = null) => Resolve(args, state, tx, cancel ?? (() => { }));

    /// <summary>
    /// Shares tracker, started, rebuild, before and stage with the local functions, so the error
    /// path can report how far the write progressed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state,
        NanoCAD.Ipc.WriteJob job, ReadContext context, NanoCAD.Ipc.JsonLog log)
    {
        Multicad.DatabaseServices.McUndoPoint? tracker = null;
        var started = false;
        var rebuild = false;
        Binding? before = null;
        var stage = "preparation";
        try
        {
            // Resolve uses its own transaction, disposed before any native write begins.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                before = Resolve(args, state, tx, job.CheckCancellation);
            // The undo point is opened only after every precondition has passed.
            tracker = new Multicad.DatabaseServices.McUndoPoint(false);
            tracker.Start();
            using (var manager = NativeSketchMembers385.Manager(before.Sketch, false))
            {
                // Guards against the network being replaced between Resolve and deletion.
                Need(Key(manager.ScopeId) == before.NetworkScope,
                    "PRECONDITION_FAILED", "The selected native sketch network changed before deletion.");
                foreach (var id in before.Selected)
                {
                    job.CheckCancellation();
                    stage = "native_delete_constraint";
                    // Set before the first deletion, so any later failure is reported as an
                    // unknown outcome instead of not started.
                    started = true;
                    log.Write(job.Operation, job.OriginalRequestId,
                        "native_sketch_constraint_delete", 0, Key(id), job.OperationId);
                    // The return value is not relied on; the complete inventory is re-read and the
                    // ID must be absent, with the returned value kept in the error details.
                    var returned = manager.DeleteConstraint(id);
                    var after = NativeSketchInventory.CompleteIds(manager, job.CheckCancellation, before.Sketch);
                    Need(after is not null && !after.Contains(id), "SKETCH_CONSTRAINT_DELETE_FAILED",
                        "The native sketch manager retained a requested relation.",
                        new { constraint_id = Key(id), returned });
                }
            }

            stage = "native_update";
            before.Sketch.DbEntity.Update();
            McObjectManager.UpdateAll();
            job.CheckCancellation();

            // A deleted relation may free its exact geometry. The only accepted repair is
            // native document regeneration. Support links, edit state, projections and
            // other dimensions remain untouched; never write a replacement solver status.
            stage = "native_rebuild";
            // The rebuild result is reported in the receipt but does not decide success; history
            // status does.
            rebuild = NativeModelHistory421.Rebuild(before.Body);
            McObjectManager.UpdateAll();
            // The commit begins and the undo point is stopped before verification, so the checks
            // below see the committed state.
            job.BeginCommit();
            FinishTracking();
            stage = "post_command_verification";
            // The error handler returns the recorded committed result if there is one, otherwise
            // an unknown-outcome error.
            return NativePostCommandVerification422.Defer(job, () =>
            {
                Teigha.DatabaseServices.ObjectId representation;
                NativeSketchMembers385.Snapshot actual;
                JsonElement finalRelations;
                SketchMobilityReport mobility;
                // Observe the committed result through a fresh read transaction before
                // accepting the retained part. A failure becomes an unknown-outcome error
                // and remains scoped to circumstances actually observed here.
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                {
                    // The rebuild may give the part a new representation handle, so it is looked
                    // up again and its geometry checked.
                    representation = ModelHistoryEditGuard.CurrentRepresentation(
                        before.Body, state, tx, job.CheckCancellation);
                    CadSolidEditor.CheckGeometry(
                        (Teigha.DatabaseServices.Solid3d)tx.GetObject(
                            representation,
                            Teigha.DatabaseServices.OpenMode.ForRead), job.CheckCancellation);
                    actual = NativeSketchMembers385.Capture(
                        before.Sketch, state, tx, job.CheckCancellation);
                    finalRelations = FinalRelations(before, actual, job.CheckCancellation,
                        out mobility);
                }
                // Case-insensitive, matching how IDs are compared throughout the relation
                // captures.
                var remove = before.Edit.ConstraintIds
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                Need(!finalRelations.GetProperty("constraints").EnumerateArray()
                        .Any(row => remove.Contains(row.GetProperty("id").GetString()!)),
                    "SKETCH_CONSTRAINT_DELETE_FAILED",
                    "A selected native relation remains after command completion.");
                // Expected state is the earlier relation capture minus the selected rows,
                // re-captured against the earlier inputs; the retained relations in the final
                // capture must match it.
                NativeSketchRelations410.Retained(
                    NativeSketchRelations410.Capture(
                        NativeSketchRelations410.Without(before.Relations, remove),
                        before.Inputs, job.CheckCancellation),
                    finalRelations, actual, job.CheckCancellation);
                VerifyInputs(before.Inputs, actual, job.CheckCancellation);
                // Both the last part item and the raw fingerprint text must be identical.
                Need(before.Body.LastPartItemID == before.LastItem
                    && Links(before.Body, job.CheckCancellation).GetRawText()
                        == before.Links.GetRawText(),
                    "MODEL_STATE_UNAVAILABLE",
                    "Relation deletion changed retained profiles, features, supports or suppression choices.");
                var document = before.Sketch.DbEntity.Document;
                var variables = Variables(document, job.CheckCancellation);
                var byId = variables.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
                // Each variable outside Retirable must still exist and equal its earlier row field
                // for field.
                foreach (var original in before.Variables.Where(v => !before.Retirable.Contains(v.Id)))
                    Need(byId.TryGetValue(original.Id, out var observed) && observed == original,
                        "MODEL_STATE_UNAVAILABLE",
                        "Relation deletion changed a retained variable, formula, name or owner.",
                        new { variable_id = original.Id });
                // Removing a constraint may retire only its exactly matched, dependency-closed
                // control variable. Unrelated variables remain owned and consumed.
                var history = ModelInventoryBudget.History(before.Body, job.CheckCancellation);
                // Only unsuppressed history items whose status text is not Ok are reported.
                var problems = history.Where(
                    id => id.GetObjectOfType<HistoryItem>() is { IsSuppressed: false } item
                        && item.Status.ToString() != "Ok")
                    .Select(Key).ToArray();
                // False marks a committed result whose model still needs correction, not a
                // failure.
                var final = before.Body.Status.ToString() == "Ok" && problems.Length == 0;
                var selectedEntity = new EntityRef(args.BridgeId, args.DocumentId,
                    before.Edit.Handles.Single());
                var resultEntity = new EntityRef(args.BridgeId, args.DocumentId,
                    Validation.NormalizeHandle(representation.Handle.ToString()));
                // When the rebuild produced a new handle, the selected and resulting references
                // are also listed in the two extra arrays.
                var changed = selectedEntity.handle != resultEntity.handle;
                // Retirable variables are split into those now absent and those still present
                // after the rebuild.
                var detail = new ModelSketchConstraintDeletion430(
                    Key(before.Sketch.ID), before.Edit.ConstraintIds,
                    before.Retirable.Where(id => !byId.ContainsKey(id)).ToArray(),
                    before.Retirable.Where(byId.ContainsKey).ToArray(),
                    rebuild, final, problems, mobility);
                var output = new ModelSketchConstraintRemovalOutput430(
                    args.OperationId, "committed", false,
                    new[] { resultEntity }, changed ? new[] { selectedEntity } : Array.Empty<EntityRef>(),
                    changed ? new[] { resultEntity } : Array.Empty<EntityRef>(),
                    Array.Empty<CopyMapping>(), "not_guaranteed", new[] { detail });
                var model = new List<string>
                {
                    "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                    "NATIVE_SKETCH_RELATIONS_REMOVED: Selected relations are absent; retained sketch geometry, other relations, profile/feature/support identities and independent formulas were observed. Freed geometry can be changed by a subsequent supported edit.",
                };
                if (!final) model.Add("MODEL_NEEDS_CORRECTION: Selected relations were removed, but remaining history is not fully solved; inspect reported unresolved IDs before dependent changes.");
                var response = Result.Ok(job.OriginalRequestId, output, context, model.ToArray());
                // 245760 bytes is 240 KiB; the serialized receipt must fit within it.
                Need(JsonSerializer.SerializeToUtf8Bytes(response, Wire.Json).Length <= 245760,
                    "RESPONSE_LIMIT_EXCEEDED", "The actual deletion receipt exceeds response bytes.");
                // Recorded before returning, so any later error handling returns this committed
                // result.
                job.RecordCommit(response);
                return response;
            }, error => job.CommittedResult
                ?? ReportUnknown(error, started, context, before, job));
        }
        catch (Exception error)
        {
            return ReportUnknown(error, started, context, before, job);
        }

        // Clears the field before stopping, so teardown runs at most once; Dispose runs even when
        // Stop throws.
        void FinishTracking()
        {
            var next = tracker;
            tracker = null;
            if (next is null) return;
            try
            {
                next.Stop();
            }
            finally
            {
                next.Dispose();
            }
        }

        // A recorded commit wins over any error. Otherwise a failure becomes an unknown outcome
        // once deletion started or teardown failed, and keeps its own code with not_started
        // otherwise.
        Result ReportUnknown(Exception error, bool started, ReadContext context,
            Binding? before, NanoCAD.Ipc.WriteJob job)
        {
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? teardown = null;
            // A teardown failure is kept for the details and also forces the unknown outcome.
            try { FinishTracking(); }
            catch (Exception tracking) { teardown = tracking; }
            // Domain errors keep their code, cancellation becomes CANCELLED, and anything else
            // becomes SKETCH_CONSTRAINT_DELETE_FAILED.
            var failure = error is DomainException domain ? domain.Error.code
                : error is OperationCanceledException ? "CANCELLED"
                : "SKETCH_CONSTRAINT_DELETE_FAILED";
            var unknown = started || teardown is not null;
            return job.Error(
                unknown ? "WRITE_OUTCOME_UNKNOWN" : failure,
                unknown
                    ? "Selected sketch relation deletion needs actual-state inspection; no rollback is claimed."
                    : error.Message,
                unknown ? "unknown" : "not_started", context, new
                {
                    native_error = failure,
                    failed_stage = stage,
                    exception_message = error.Message,
                    teardown_exception_message = teardown?.Message,
                    sketch_id = before?.Edit.SketchId,
                    requested_constraint_ids = before?.Edit.ConstraintIds,
                    error_detail = (error as DomainException)?.Error.details,
                }) with
            {
                warnings = new[]
                {
                    "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."
                }
            };
        }
    }
}

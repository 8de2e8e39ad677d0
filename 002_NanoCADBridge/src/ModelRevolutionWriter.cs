/*
 * Changes the angle of the single revolution feature on a model-space solid by rewriting the
 * literal expression of its native angle variable, rebuilding the part and then checking that
 * nothing else moved. Preflight and Execute both call Resolve, which checks the document scope,
 * the body, its layer, the last item id, the revolution's extent and its angle variable, then
 * captures a before snapshot into a Binding. Execute resolves again in a transaction it never
 * commits and confirms the native document id. It then opens an undo point, writes the expression
 * and rebuilds. Committed runs twice, once before and once after BeginCommit and StopTracker,
 * comparing the result against the Binding. Any failure after the mutation starts is reported as
 * an unknown outcome, unless the job already recorded a committed result.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Tx = Teigha.DatabaseServices;
using Mc = Multicad;
using Contracts = NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// 3.15: Edits a positive angle on an existing one-shot revolution only when all
/// model/body/current-last/native-variable witnesses agree.
/// </summary>
internal static class ModelRevolutionWriter
{
    /// <summary>
    /// Throws a DomainException carrying the code when ok is false. The attribute lets nullable
    /// analysis treat the checked condition as true afterwards, which is why later lines can use
    /// `!` on values tested here.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// Matches as soon as any operation is a revolution edit. Resolve and Execute then call
    /// Single(), so a request holding more than one operation throws there.
    /// </summary>
    internal static bool Handles(ModifyArguments args)
        => args.Operations.Any(e => e is ModelRevolutionEdit);

    /// <summary>
    /// Requires the active native document to be a named drawing whose full path equals the state's
    /// document name, ignoring case. It also requires Model Space to be the current space. Returns
    /// the active document so its ID can be captured and checked again later.
    /// </summary>
    private static Mc.DatabaseServices.McDocument Scope(
        DocumentState state,
        Tx.Transaction tx,
        string? expectedDocument = null)
    {
        var d = Mc.DatabaseServices.McDocument.ActiveDocument;
        Need(d is not null && state.Document.IsNamedDrawing &&
            !string.IsNullOrWhiteSpace(d.Path) &&
            string.Equals(Path.GetFullPath(d.Path), Path.GetFullPath(state.Document.Name),
                StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Matching named drawing required.");
        // expectedDocument is null on the first resolve. Execute passes the captured
        // Binding.NativeDocumentId, so a document switch between transactions fails with the same
        // code.
        Need(expectedDocument is null || d!.ID.ToString() == expectedDocument,
            "DOCUMENT_CONTEXT_MISMATCH", "Native document identity changed.");
        var space = ((Tx.BlockTable)tx.GetObject(state.Document.Database.BlockTableId, Tx.OpenMode.ForRead))[Tx.BlockTableRecord.ModelSpace];
        Need(state.Document.Database.CurrentSpaceId == space, "OUT_OF_SCOPE", "Activate Model Space.");
        return d!;
    }

    /// <summary>
    /// Collects the ids of every live model-space entity. cancel is called once per entity, and
    /// each kept handle is also fed to a ModelInventoryBudget built on the same callback. The
    /// resulting set is compared before and after the rebuild in Committed.
    /// </summary>
    private static HashSet<Tx.ObjectId> Inventory(DocumentState state, Tx.Transaction tx, Action cancel)
    {
        var space = ((Tx.BlockTable)tx.GetObject(state.Document.Database.BlockTableId, Tx.OpenMode.ForRead))[Tx.BlockTableRecord.ModelSpace];
        var ids = new HashSet<Tx.ObjectId>();
        var budget = new ModelInventoryBudget(cancel);
        var record = (Tx.BlockTableRecord)tx.GetObject(space, Tx.OpenMode.ForRead);
        foreach (Tx.ObjectId id in record)
        {
            cancel();
            // IsEffectivelyErased also covers entities whose owner is erased, so both flags are
            // checked.
            if (!id.IsErased && !id.IsEffectivelyErased)
            {
                budget.Add(id.Handle.ToString());
                ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Refuses to proceed unless the MultiCAD assemblies are already loaded, checked by name and
    /// ignoring case. It then runs the full Resolve and discards the result, so preflight fails
    /// with the same codes Execute would. cancel defaults to a no-op.
    /// </summary>
    internal static void Preflight(
        ModifyArguments args,
        DocumentState state,
        Tx.Transaction tx,
        Action? cancel = null)
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        _ = Resolve(args, state, tx, cancel ?? (() => { }));
    }

    /// <summary>JIT this optional namespace only inside its dispatched writer.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(
        ModifyArguments args,
        DocumentState state,
        Tx.Transaction tx,
        Action cancel)
    {
        // Handles[0] is the only body considered, and it is resolved through its drawing handle.
        var edit = (ModelRevolutionEdit)args.Operations.Single();
        var db = state.Document.Database;
        var scope = Scope(state, tx);
        var space = ((Tx.BlockTable)tx.GetObject(db.BlockTableId, Tx.OpenMode.ForRead))[Tx.BlockTableRecord.ModelSpace];
        var source = CadStructureWriter.Find(db, edit.Handles[0]);
        var body = tx.GetObject(source, Tx.OpenMode.ForRead) as Tx.Solid3d;
        // The exact type is compared, so Solid3d subclasses are rejected. OwnerId must be Model
        // Space, which excludes bodies inside blocks.
        Need(body is not null && body.GetType() == typeof(Tx.Solid3d) && body.OwnerId == space,
            "OUT_OF_SCOPE", "Choose one top-level native model representation.");
        var layer = (Tx.LayerTableRecord)tx.GetObject(body!.LayerId, Tx.OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Body layer unavailable.");
        // Maps the same handle into the Multicad object model of the active document to get the
        // parametric solid.
        var mc = Mc.McObjectId.FromHandle(source.Handle.Value, scope.ID).GetObjectOfType<Mc.Mc3D.Mc3dSolid>();
        Need(mc is not null, "OBJECT_IDENTITY_MISMATCH", "Native body unavailable.");
        // Optimistic concurrency check: the caller's ExpectedLastItemId must equal the current
        // last part item, compared case-insensitively.
        Need(mc!.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Refresh last_item_id.");
        var history = ModelInventoryBudget.History(mc, cancel);
        var features = history.Select(i => { cancel(); return i.GetObjectOfType<Mc.Mc3D.RevolveFeature>(); })
            .Where(f => f is not null).Cast<Mc.Mc3D.RevolveFeature>().ToArray();
        // Only bodies with exactly one RevolveFeature anywhere in their history are accepted; zero
        // or several are both out of scope.
        Need(features.Length == 1, "OUT_OF_SCOPE",
            "Select a body with one retained revolution.");
        var feature = features[0];
        // Angle2 near 0 means no second extent. The host check ties the feature to this solid
        // rather than another one in the history.
        Need(feature.Extent == Mc.Mc3D.RevolveParamExtType.Angle &&
            feature.Direction == Mc.Mc3D.FeatureExtentDirection.Normal &&
            !feature.IsSuppressed && feature.HostSolidID == mc.ID &&
            DrawingProfileGeometry.Near(feature.Angle2, 0),
            "OUT_OF_SCOPE", "Use an existing positive Angle extent, with no second extent; legacy All extent is not converted implicitly.");
        // Feature.Angle is stored in radians while the request is in degrees. For example, an
        // expected 90 degrees is compared with 90·π/180 ≈ 1.5708.
        Need(DrawingProfileGeometry.Near(
                feature.Angle,
                edit.ExpectedAngleDegrees * Math.PI / 180d),
            "PRECONDITION_FAILED", "Angle differs from expected_angle_degrees.");
        var views = ModelViewFollowers.Resolve(
            mc,
            history.ToArray(),
            cancel,
            true);
        // The angle is edited through this variable rather than the feature property, so a missing
        // variable stops the edit.
        var variable = feature.RotationAngleParamVarID;
        Need(!variable.IsNull, "CAPABILITY_UNAVAILABLE",
            "Native angle variable must be available for ownership/formula checks.");
        // The manager comes from the body's own document using the script constraint network. A
        // null manager throws instead of being used.
        using (var variables = ((Mc.DatabaseServices.McDbObject)((Mc.DatabaseServices.McEntity)mc).DbEntity).Document
            .GetDocumentVariablesManager(Mc.DatabaseServices.Constraints.Constraint2dNetType.mc2dConstrNetScript)
            ?? throw new DomainException(
                "CAPABILITY_UNAVAILABLE", "MCS variable manager unavailable."))
        {
            var info = variables.GetVariableInfo(variable);
            // Only a plain invariant-culture finite number passes. For example, "90" is accepted,
            // while an expression like "d1*2" fails here.
            Need(info is not null && double.TryParse(info.Expression,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var directFormula) && double.IsFinite(directFormula),
                "CAPABILITY_UNAVAILABLE",
                "Formula-driven angles require their owning expression adapter.");
            // Checks four things: the variable is angular, its value can be read and is near the
            // expected degrees, that value equals its own literal, and it is hosted by the
            // revolution feature.
            Need(variables.IsAngularValue(variable) &&
                variables.GetVariableValue(variable, out var degrees) &&
                DrawingProfileGeometry.Near(degrees, edit.ExpectedAngleDegrees) &&
                double.TryParse(info!.Expression,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var numericExpression) &&
                DrawingProfileGeometry.Near(degrees, numericExpression) &&
                variables.GetVariableHostObjectId(variable) == feature.ID,
                "MODEL_STATE_UNAVAILABLE",
                "Native degree variable value/literal/owner disagree with the revolution's radian property.");
            var dependents = variables.GetDependentOnVariables(variable);
            // Empty means no live referrers; null means host-unavailable. The
            // latter must not be rewritten as a standalone angle.
            var consumers = variables.GetDependentOn3dObjects(variable);
            // No variable may depend on this one. Every 3D consumer must be either the feature
            // itself or a dependent owned by the resolved view followers, and the feature must be
            // among them.
            Need(dependents is { Count: 0 } && consumers is { Count: > 0 } &&
                consumers.Contains(feature.ID) && consumers.All(consumer =>
                    consumer == feature.ID || ModelViewFollowers.OwnsDependent(views, consumer)),
                "CAPABILITY_UNAVAILABLE",
                "Shared or formula-driven angle consumers are protected.");
        }
        // Snapshot arguments target this body handle and the variable id. Committed reuses them
        // with only Handle replaced, because the rebuild may assign a new handle.
        var snapshotArgs = new ModelParameterArguments(
            args.BridgeId,
            args.DocumentId,
            args.ExpectedRevision,
            args.OperationId,
            args.Units,
            edit.Handles[0],
            variable.ToString(),
            "1",
            1,
            null,
            false);
        // The before snapshot must be healthy. Its fields are the baseline for every comparison in
        // Committed.
        var before = ModelParameterSnapshot.Capture(snapshotArgs, state, cancel);
        ModelParameterSnapshot.Healthy(before);
        _ = ModelFeatureOracle.Read(body!);
        var inventory = Inventory(state, tx, cancel);
        var properties = Wire.Element(EntityAdapter.StoredProperties(body!));
        // One budget is charged for the snapshot, the stored properties, the view metadata and
        // every inventory handle together.
        var inventoryBudget = new ModelInventoryBudget(cancel);
        inventoryBudget.Add(before);
        inventoryBudget.Add(properties);
        inventoryBudget.Add(views.Metadata);
        foreach (var id in inventory)
            inventoryBudget.Add(id.Handle.ToString());
        // The Binding carries everything Execute needs afterwards, so Resolve is not run again
        // after the mutation.
        return new Binding(
            mc, feature, variable, snapshotArgs, before, source, body!.Layer, properties,
            scope.ID.ToString(), inventory, views);
    }

    internal static Contracts.Result Execute(
        ModifyArguments args,
        DocumentState state,
        WriteJob job,
        ReadContext context,
        JsonLog log)
    {
        // stage, mutationStarted and tracker are shared with the local functions and the catch
        // block. They decide how a failure is reported.
        string stage = "preparation";
        bool mutationStarted = false;
        Mc.DatabaseServices.McUndoPoint? tracker = null;
        // Each checkpoint updates stage before logging, so an error report names the last stage
        // that was reached.
        void Checkpoint(string value)
        {
            stage = value;
            log.Write(job.Operation, job.OriginalRequestId,
                "revolution_angle_checkpoint", 0, stage, job.OperationId);
        }
        // The field is cleared before Stop, so a second call does nothing. Dispose runs even if
        // Stop throws.
        void StopTracker()
        {
            var local = tracker;
            tracker = null;
            if (local is null) return;
            try { local.Stop(); }
            finally { local.Dispose(); }
        }
        try
        {
            var edit = (ModelRevolutionEdit)args.Operations.Single();
            Binding binding;
            // The read transaction is disposed without Commit, so Resolve only reads.
            using (var read = state.Document.Database.TransactionManager.StartTransaction())
            {
                binding = Resolve(args, state, read, job.CheckCancellation);
            }
            // Repeats the scope check with the captured native id in a fresh transaction, catching
            // a document switch since Resolve.
            using (var scope = state.Document.Database.TransactionManager.StartTransaction())
                Scope(state, scope, binding.NativeDocumentId);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(
                binding.Body, binding.Views, job.CheckCancellation);
            // The undo point opens just before the first change. From here on any failure is
            // reported as an unknown outcome.
            tracker = new Mc.DatabaseServices.McUndoPoint(false);
            tracker.Start();
            mutationStarted = true;
            Checkpoint("degree_expression_before");
            using (var variables = ((Mc.DatabaseServices.McDbObject)((Mc.DatabaseServices.McEntity)binding.Body).DbEntity).Document
                .GetDocumentVariablesManager(Mc.DatabaseServices.Constraints.Constraint2dNetType.mc2dConstrNetScript))
            {
                // The new angle is written as a round-trip invariant string; for example, 120.5
                // becomes "120.5". A null manager or a rejected expression fails with
                // MODEL_UPDATE_FAILED.
                Need(variables is not null && variables.SetVariableExpression(
                        binding.Variable,
                        edit.AngleDegrees.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
                    "MODEL_UPDATE_FAILED", "Native angle expression rejected.");
            }
            Mc.DatabaseServices.McObjectManager.UpdateAll();
            // The rebuild runs between two UpdateAll calls, and a false return from RebuildPart
            // fails the edit.
            Need(binding.Body.RebuildPart(), "MODEL_UPDATE_FAILED",
                "Revolution chain rebuild rejected.");
            Mc.DatabaseServices.McObjectManager.UpdateAll();
            Checkpoint("rebuild_returned");
            // Verifies the rebuilt state and returns a reference to the current body. It is called
            // twice, so it must work both while the undo point is open and after it is stopped.
            EntityRef Committed()
            {
                job.CheckCancellation();
                string handle;
                JsonElement after;
                HashSet<Tx.ObjectId> must;
                using (var scope = state.Document.Database.TransactionManager.StartTransaction())
                {
                    Scope(state, scope, binding.NativeDocumentId);
                    var current = ModelHistoryEditGuard.CurrentRepresentation(
                        binding.Body, state, scope, job.CheckCancellation);
                    must = Inventory(state, scope, job.CheckCancellation);
                    // Either the body kept its id, or the old id is gone entirely; all other ids
                    // must match. Example: before {S,A,B} and after {N,A,B} with current N passes.
                    // After {S,N,A,B} fails because S still exists beside N.
                    Need((current == binding.Source || !must.Contains(binding.Source)) &&
                        binding.Inventory
                            .Where(id => id != binding.Source)
                            .ToHashSet()
                            .SetEquals(must.Where(id => id != current)), "OBJECT_IDENTITY_MISMATCH",
                        "Angle rebuild changed unrelated drawing identities or retained two body representations.");
                    var body = (Tx.Solid3d)scope.GetObject(current, Tx.OpenMode.ForRead);
                    // Layer and stored display properties are compared as raw JSON text, so any
                    // difference in stored values fails.
                    Need(body.Layer == binding.Layer &&
                        binding.Properties.GetRawText() == Wire.Element(EntityAdapter.StoredProperties(body)).GetRawText(),
                        "MODEL_STATE_UNAVAILABLE",
                        "Angle rebuild changed the body's stored display properties.");
                    _ = ModelFeatureOracle.Read(body);
                    handle = Validation.NormalizeHandle(current.Handle.ToString());
                }
                // The after snapshot is taken at the possibly new handle.
                after = ModelParameterSnapshot.Capture(
                    binding.SnapshotArgs with { Handle = handle },
                    state,
                    job.CheckCancellation);
                ModelParameterSnapshot.Healthy(after);
                ModelViewFollowers.Verify(
                    binding.Body, binding.Views, job.CheckCancellation,
                    true);
                // Sources, owner, body and last item must be equivalent before and after.
                foreach (var field in new[] { "external_sources", "native_source_ids", "owner", "body", "last_item" })
                    Need(ModelParameterSnapshot.Equivalent(
                            binding.Before.GetProperty(field),
                            after.GetProperty(field)),
                        "MODEL_STATE_UNAVAILABLE", $"Angle edit changed {field}.");
                // Feature order is compared as sequences of ids, ignoring case.
                Need(ModelSecondaryRevolutionHistory.Sequence(binding.Before, binding.Views, job.CheckCancellation)
                    .SequenceEqual(ModelSecondaryRevolutionHistory.Sequence(after, binding.Views, job.CheckCancellation),
                        StringComparer.OrdinalIgnoreCase),
                    "MODEL_STATE_UNAVAILABLE", "Angle edit changed feature order.");
                // Removes only the values the edit is meant to change: the target variable's
                // expression and value, and the target feature's angle and full_turn. For nodes it
                // also drops order links, so every remaining difference counts as unrelated
                // change.
                static JsonElement WithoutTargetParameters(
                    ModifyArguments args,
                    JsonElement snapshot,
                    string field,
                    ModelRevolutionEdit edit,
                    Binding binding,
                    WriteJob job)
                {
                    var content = System.Text.Json.Nodes.JsonNode.Parse(
                        snapshot.GetProperty(field).GetRawText())!.AsArray();
                    foreach (var node in content)
                    {
                        job.CheckCancellation();
                        if (field == "variables" &&
                            node!["mc_id"]!.GetValue<string>() == binding.Variable.ToString())
                        {
                            node.AsObject().Remove("expression");
                            node.AsObject().Remove("value");
                        }
                        if (field == "nodes" &&
                            node!["mc_id"]!.GetValue<string>() == binding.Feature.ID.ToString())
                        {
                            node["parameters"]!.AsObject().Remove("angle");
                            node["parameters"]!.AsObject().Remove("full_turn");
                        }
                    }
                    var result = Wire.Element(content);
                    return field == "nodes"
                        ? ModelPlacementHistory.WithoutOrderLinks(result.EnumerateArray().ToArray())
                        : result;
                }
                foreach (var field in new[] { "variables", "nodes" })
                    Need(ModelParameterSnapshot.Equivalent(
                            WithoutTargetParameters(
                                args, binding.Before, field, edit, binding, job),
                            WithoutTargetParameters(
                                args, after, field, edit, binding, job)),
                        "MODEL_STATE_UNAVAILABLE", "Unrelated history/variables changed.");
                // Final check in both units: the variable must report a positive value in degrees
                // near the request, and Feature.Angle must be positive and near the requested
                // degrees times π/180.
                var v = ModelParameterSnapshot.Variable(after, binding.Variable.ToString());
                Need(v.GetProperty("value_available").GetBoolean() &&
                    v.GetProperty("value_unit").GetString() == "degrees" &&
                    v.GetProperty("value").GetDouble() > 0 &&
                    DrawingProfileGeometry.Near(v.GetProperty("value").GetDouble(), edit.AngleDegrees) &&
                    binding.Feature.Angle > 0 &&
                    DrawingProfileGeometry.Near(
                        binding.Feature.Angle, edit.AngleDegrees * Math.PI / 180d),
                    "MODEL_UPDATE_FAILED",
                    "Degree variable/radian feature angle did not retain requested positive value.");
                return new EntityRef(args.BridgeId, args.DocumentId, handle);
            }
            // The first pass runs with the undo point still open. After BeginCommit and
            // StopTracker the second pass checks again, and its reference is the one reported.
            var target = Committed();
            job.CheckCancellation();
            job.BeginCommit();
            StopTracker();
            target = Committed();
            var originalEdit = new EntityRef(
                args.BridgeId, args.DocumentId, edit.Handles[0]);
            // When the rebuild produced a new handle, the original and new references also appear
            // in the two following lists; otherwise both lists are empty.
            var changedTarget = originalEdit.handle != target.handle;
            var business = Contracts.Result.Ok(job.OriginalRequestId, new ModifiedEntities(
                args.OperationId, "committed", false,
                new[] { target },
                changedTarget ? new[] { originalEdit } : [],
                changedTarget ? new[] { target } : [],
                [],
                undo_history: "not_guaranteed",
                model_revolution_changes: new[]
                {
                    new ModelRevolutionChange(
                        target,
                        binding.Feature.ID.ToString(),
                        binding.Variable.ToString(),
                        edit.ExpectedAngleDegrees,
                        edit.AngleDegrees)
                }), context,
                warnings: [
                    "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."
                ]);
            // RecordCommit stores the result before returning, so a later exception returns this
            // same result through the catch block.
            business = ModelViewFollowers.WithWarnings(business, [binding.Views]);
            job.RecordCommit(business);
            return business;
        }
        catch (Exception ex)
        {
            // A result recorded by RecordCommit wins over any exception thrown after it.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanupFailure = null;
            // The undo point is still stopped on failure. An error during cleanup is kept for the
            // report rather than replacing the original exception.
            try { StopTracker(); }
            catch (Exception e) { cleanupFailure = e; }
            // The outcome is unknown once the mutation has started or cleanup has failed.
            // Otherwise the DomainException code is reported, or MODEL_UPDATE_FAILED for any other
            // exception, with status not_started.
            var unknown = mutationStarted || cleanupFailure is not null;
            return job.Error(
                unknown ? "WRITE_OUTCOME_UNKNOWN" : (ex as DomainException)?.Error.code ?? "MODEL_UPDATE_FAILED",
                unknown
                    ? "Revolution edit cannot be verified. Refresh this model and its angle before another dependent edit; no rollback is claimed."
                    : ex.Message,
                unknown ? "unknown" : "not_started",
                context,
                new { stage, error = ex.Message, cleanup_error = cleanupFailure?.Message });
        }
    }

    /// <summary>
    /// Resolve's output: the native body, feature and variable, the before snapshot and its
    /// arguments, the source id, layer and properties, the native document id, the model-space
    /// inventory and the view followers, all used by Committed.
    /// </summary>
    private sealed record Binding(
        Mc.Mc3D.Mc3dSolid Body,
        Mc.Mc3D.RevolveFeature Feature,
        Mc.McObjectId Variable,
        ModelParameterArguments SnapshotArgs,
        JsonElement Before,
        Tx.ObjectId Source,
        string Layer,
        JsonElement Properties,
        string NativeDocumentId,
        HashSet<Tx.ObjectId> Inventory,
        ModelViewFollowers.Snapshot Views);
}

/*
 * Suppresses or restores one history feature of a MultiCAD solid in model space, then checks that
 * nothing else changed. Resolve checks the document context, the body, the feature and the health
 * of its history, and captures a Binding snapshot of that state. Preflight runs only those checks.
 * Execute runs them in a short transaction, changes the feature inside a native undo point, and
 * defers verification until the owning command has ended. VerifyAfter re-reads history,
 * dependencies, views, top-level entities and layer, and compares them with the Binding before the
 * commit is recorded.
 */
namespace NanoCADBridge;

using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Exception = System.Exception;

/// <summary>Truthfully suppress or restore one native top-level model feature.</summary>
internal static class ModelFeatureSuppressionWriter
{
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(e => e is ModelFeatureSuppressionSpec);

    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullable analysis that the checked condition
    /// holds after the call, which is why later code can dereference values such as item after a
    /// Need that tests them for null.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message); }

    /// <summary>
    /// Snapshot taken by Resolve before any native change; VerifyAfter compares the post-command
    /// model against each of these captured values.
    /// </summary>
    private sealed record Binding(
        Mc3dSolid Body,
        ObjectId Source,
        string Layer,
        McObjectId[] Contents,
        McObjectId Feature,
        string FeatureType,
        McObjectId[] Dependencies,
        ModelViewFollowers.Snapshot Views,
        ModelFeatureOracle.Metrics Before,
        HashSet<ObjectId> Inventory,
        ModelFeatureSuppressionState414.Snapshot? RetainedDesign,
        ModelFeatureSuppressionRecovery420.Context? Recovery);

    private static ObjectId Model(Database db, Transaction tx) =>
        ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Opens its own short transaction, so it can be called after the Resolve transaction has been
    /// disposed; the returned set is the before or after inventory of model-space entities.
    /// </summary>
    private static HashSet<ObjectId> TopLevel(DocumentState state)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead))
            .Cast<ObjectId>().ToHashSet();
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins; null marks a feature kind this writer
    /// does not handle, and Resolve rejects it.
    /// </summary>
    private static string? FeatureType(McObjectId id)
    {
        if (id.GetObjectOfType<ExtrudeFeature>() is not null) return "extrusion";
        if (id.GetObjectOfType<RevolveFeature>() is not null) return "revolution";
        if (id.GetObjectOfType<ExtrudeAlongPathFeature>() is not null) return "sweep";
        if (id.GetObjectOfType<LoftFeature>() is not null) return "loft";
        if (id.GetObjectOfType<HoleFeature>() is not null) return "hole";
        if (id.GetObjectOfType<ThreadFeature>() is not null) return "thread";
        if (id.GetObjectOfType<CircularPatternFeature>() is not null) return "circular_pattern";
        if (id.GetObjectOfType<MirrorFeature>() is not null) return "mirror";
        if (id.GetObjectOfType<RectangularPatternFeature>() is not null) return "rectangular_pattern";
        if (id.GetObjectOfType<FilletFeature>() is not null) return "fillet";
        if (id.GetObjectOfType<ChamferFeature>() is not null) return "chamfer";
        if (id.GetObjectOfType<ThicknessFeature>() is not null) return "shell";
        return null;
    }

    /// <summary>
    /// Counts only healthy, unsuppressed items hosted by this body that add material. Resolve uses
    /// it to make sure another base-producing feature stays active when one is suppressed.
    /// </summary>
    private static bool ActiveAdditiveFeature(McObjectId id, McObjectId body)
    {
        var item = id.GetObjectOfType<HistoryItem>();
        if (item is null || item.HostSolidID != body || item.IsSuppressed || item.Status.ToString() != "Ok")
            return false;
        return id.GetObjectOfType<ExtrudeFeature>() is { PartOperation: PartFeatureOperation.Add }
            ||
            id.GetObjectOfType<RevolveFeature>() is { PartOperation: PartFeatureOperation.Add }
            ||
            id.GetObjectOfType<ExtrudeAlongPathFeature>() is { PartOperation: PartFeatureOperation.Add }
            ||
            id.GetObjectOfType<LoftFeature>() is { PartOperation: PartFeatureOperation.Add };
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModelFeatureSuppressionSpec edit, ModifyArguments args,
        DocumentState state, Transaction tx, System.Action? cancel = null)
    {
        // Checks run cheapest and most contextual first, so a wrong document or space fails before
        // any native history is read.
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "Feature suppression must be the sole operation.");
        var runtime = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only checks that these assemblies are already present in the AppDomain; this method
        // never loads them.
        Need(runtime.Contains("mapimgd") && runtime.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");
        var db = state.Document.Database;
        var model = Model(db, tx);
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
        var native = McDocument.ActiveDocument;
        // The native active document and the bridge document must resolve to the same full path,
        // compared case-insensitively; unnamed drawings are rejected, so history is never read
        // from a different open drawing.
        Need(state.Document.IsNamedDrawing
             && native is not null
             && !string.IsNullOrWhiteSpace(native.Path)
             && string.Equals(Path.GetFullPath(native.Path), Path.GetFullPath(state.Document.Name),
                 StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Feature suppression requires this exact active named DWG.");
        ObjectId source = CadStructureWriter.Find(db, edit.Handles[0]);
        // The exact type test rejects Solid3d subclasses, and the owner test rejects solids nested
        // in blocks.
        if (tx.GetObject(source, OpenMode.ForRead) is not Solid3d sdk
            || sdk.GetType() != typeof(Solid3d) || sdk.OwnerId != model || sdk.IsNull)
            throw new DomainException("UNSUPPORTED_ENTITY_TYPE",
                "Select one nonempty top-level Mc3dSolid representation.");
        var layer = (LayerTableRecord)tx.GetObject(sdk.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Body layer is unavailable.");
        var id = McObjectId.FromHandle(source.Handle.Value, native!.ID);
        var body = id.GetObjectOfType<Mc3dSolid>();
        // ExpectedLastItemId works as an optimistic concurrency token: if the body's last part
        // item moved since the caller read it, nothing is changed.
        Need(body is not null && body.ID == id
             && body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Body or last history item changed.");
        var items = ModelInventoryBudget.History(body, cancel);
        Need(items.Count > 0, "HISTORY_UNAVAILABLE", "Native history is unavailable.");
        // Matches the feature by its string id, ignoring case. When no item matches, the default
        // McObjectId comes back and is rejected by the IsNull test that follows.
        var feature = items.SingleOrDefault(id => id.ToString().Equals(edit.FeatureId,
            StringComparison.OrdinalIgnoreCase));
        var item = feature.GetObjectOfType<HistoryItem>();
        string? type = FeatureType(feature);
        var before = ModelViewFollowers.Resolve(body, items.ToArray(), cancel, true);
        Need(!feature.IsNull && item is not null && type is not null,
            "PRECONDITION_FAILED", "Selected native forming feature is unavailable.");
        var recovery = ModelFeatureSuppressionRecovery420.Create(body, feature, items.ToArray(),
            before, cancel ?? (() => { }));
        // Besides owner and End-of-Part scope, the current suppression flag must equal
        // ExpectedSuppressed. The item must be healthy for that state, or be admitted by a
        // recovery context when one was created.
        Need(!feature.IsNull && item is not null && type is not null && !item.IsBeyondEndOfPart
             && item.HostSolidID == body.ID && item.IsSuppressed == edit.ExpectedSuppressed
             && ((edit.ExpectedSuppressed
                 ? ProjectedHistorySources.HealthySuppressed(item)
                 : item.Status.ToString() == "Ok")
                 || (recovery is not null
                     && ModelFeatureSuppressionRecovery420.Admitted(item, recovery))),
            "PRECONDITION_FAILED",
            "Selected model feature, owner, End-of-Part scope or expected suppression state changed.");
        Need(edit.Suppressed || item.CanBeSafelyUnsuppressed,
            "NATIVE_UNSUPPRESSION_REJECTED",
            "Native dependencies do not permit restoring this feature while its required " +
            "constructions remain suppressed; no state change started.");
        // When restoring a feature that is suppressed now, its id is passed as allowed to the
        // source-health check, which is otherwise strict.
        var allow = edit.ExpectedSuppressed ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { feature.ToString() } : null;
        var sources = ProjectedHistorySources.Read(body, items.ToArray(), state, tx, cancel);
        // Without a recovery context the plain health check applies. With one, RequireHistory runs
        // with its final argument true here and false in VerifyAfter.
        if (recovery is null) ProjectedHistorySources.Healthy(items.ToArray(), sources, null, allow);
        else ModelFeatureSuppressionRecovery420.RequireHistory(body, items.ToArray(), sources,
            recovery, cancel ?? (() => { }), true);
        // Suppression needs at least one other active additive feature on the body. For example,
        // if a single Add extrusion is the only base, suppressing it is refused.
        if (edit.Suppressed)
            Need(items.Any(id => id != feature && ActiveAdditiveFeature(id, body.ID)),
                "OUT_OF_SCOPE", "The sole base-producing feature cannot be suppressed into an empty body.");
        var dependencies = item.GetDependsOn(recovery is not null, false);
        Need(dependencies is not null, "HISTORY_UNAVAILABLE", "Feature dependency inventory is unavailable.");
        ModelFeatureSuppressionState414.Snapshot? design = null;
        // Design state is captured only when the feature is not the last model item or a recovery
        // context exists; VerifyAfter compares against it only when it was captured.
        if (before.LastModelItem != feature || recovery is not null)
            design = ModelFeatureSuppressionState414.Capture(body, source, feature, before, args, state, tx,
                cancel ?? (() => { }), recovery);
        return new Binding(body, source, sdk.Layer, items.ToArray(), feature, type,
            dependencies.ToArray(), before, ModelFeatureOracle.Read(sdk), TopLevel(state),
            design, recovery);
    }

    /// <summary>
    /// Validation-only entry point: the Binding is discarded. The cast requires the single
    /// operation to be a ModelFeatureSuppressionSpec.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx,
        Action? cancel = null)
        => Resolve((ModelFeatureSuppressionSpec)args.Operations.Single(), args, state, tx, cancel);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log)
    {
        // Stage names the last checkpoint reached, and fail includes it in error details.
        string stage = "preparation";
        void checkpoint(string value)
        {
            stage = value;
            log.Write(job.Operation, job.OriginalRequestId, "model_feature_suppression_checkpoint",
                0, value, job.OperationId);
        }
        McUndoPoint? tracker = null;
        bool started = false;
        Binding? binding = null;
        ModelFeatureSuppressionSpec edit;
        string[] designWarnings;
        // Nulls the field before stopping, so a second call, for example from fail after a
        // successful arm, does nothing. Dispose runs even if Stop throws.
        void arm()
        {
            var owned = tracker;
            tracker = null;
            if (owned is null) return;
            try { owned.Stop(); }
            finally { owned.Dispose(); }
        }
        Result fail(Exception error)
        {
            // Once a commit has been recorded, that committed result is returned instead of any
            // later error.
            if (job.CommittedResult is { } committed) return committed;
            Exception? cleanup = null;
            try { arm(); } catch (Exception cleanupError) { cleanup = cleanupError; }
            // Once the undo point has started, or cleanup itself failed, the specific error is
            // replaced by WRITE_OUTCOME_UNKNOWN with status "unknown". Earlier failures keep their
            // code and report "not_started".
            bool unknown = started || cleanup is not null;
            string code = error is DomainException domain ? domain.Error.code
                : error is OperationCanceledException ? "CANCELLED" : "MODEL_FEATURE_SUPPRESSION_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown
                    ? "Native feature state is unverified; inspect this model and its history before a dependent write."
                    : error.Message,
                unknown ? "unknown" : "not_started", context,
                new { code, stage, message = error.Message,
                    body = binding?.Body.ID.ToString(), feature = binding?.Feature.ToString(),
                    cleanup = cleanup?.GetType().Name, detail = (error as DomainException)?.Error.details }) with
            {
                warnings = new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts " +
                    "can leave partial changes. If the outcome is unknown, inspect the affected document " +
                    "state before further writes and retain the original operation_id." }
            };
        }
        try
        {
            edit = (ModelFeatureSuppressionSpec)args.Operations.Single();
            // The read transaction is disposed before any native edit begins, so no Teigha
            // transaction is open while MultiCAD changes the model.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(edit, args, state, tx, job.CheckCancellation);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
            tracker = new McUndoPoint(false);
            tracker.Start();
            // Set right after Start, so any failure from here on is reported as an unknown
            // outcome.
            started = true;
            // Re-fetched after the transaction closed; the feature may have gone away in between.
            var feature = binding.Feature.GetObjectOfType<HistoryItem>();
            Need(feature is not null, "MODEL_STATE_UNAVAILABLE", "Selected feature disappeared before the edit.");
            checkpoint("suppression_before");
            // The boolean returned by Suppress or Unsuppress is checked, so a native rejection is
            // raised as MODEL_UPDATE_FAILED.
            Need(edit.Suppressed ? feature!.Suppress(false) : feature!.Unsuppress(false),
                "MODEL_UPDATE_FAILED", "Native feature suppression state change was rejected.");
            feature!.DbEntity.Update();
            checkpoint("update_before");
            // Checkpoints bracket the global update, so a failure inside it is logged with stage
            // "update_before".
            McObjectManager.UpdateAll();
            checkpoint("update_returned");
            // Initialized here so the deferred callback always has a value; VerifyAfter replaces
            // it when design state was captured.
            designWarnings = Array.Empty<string>();
            ModelViewFollowers.PrepareStandaloneRefresh(binding.Body, binding.Views, job.CheckCancellation);
            job.BeginCommit();
            // The undo point is stopped after BeginCommit and before the deferred verification;
            // the later arm call inside fail then does nothing.
            arm();
            // End the owning command before verifying or committing its work.
            return NativePostCommandVerification422.Defer(job, () =>
            {
                var (entity, after) = VerifyAfter();
                checkpoint("suppression_verified_after_command");
                var reference = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
                // The body may come back under a new top-level handle. In that case the original
                // reference and the new entity are each reported in their own list, and both lists
                // stay empty when the handle is unchanged.
                bool handleChanged = reference.handle != entity.handle;
                var change = new ModelFeatureSuppressionChange(reference, entity,
                    binding.Body.ID.ToString(), binding.Feature.ToString(), binding.FeatureType,
                    edit.Suppressed, binding.Before.Volume, after.Volume, handleChanged);
                var result = new ModifiedEntities(args.OperationId, "committed", false,
                    new[] { entity },
                    handleChanged ? new[] { reference } : Array.Empty<EntityRef>(),
                    handleChanged ? new[] { entity } : Array.Empty<EntityRef>(),
                    Array.Empty<CopyMapping>(), "not_guaranteed",
                    model_feature_suppression_changes: new[] { change });
                var complete = Result.Ok(job.OriginalRequestId, result, context,
                    new[] { "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can " +
                        "leave partial changes. If the outcome is unknown, inspect the affected document " +
                        "state before further writes and retain the original operation_id.",
                        "NATIVE_FEATURE_STATE_CHANGED: Inspect the resulting model and any linked views " +
                        "through MCP capture_view; refresh history before further edits." });
                // Design warnings are appended to the fixed warnings and deduplicated with an
                // ordinal comparison.
                if (designWarnings.Length != 0)
                    complete = complete with
                    {
                        warnings = complete.warnings.Concat(designWarnings)
                            .Distinct(StringComparer.Ordinal).ToArray()
                    };
                complete = ModelViewFollowers.WithWarnings(complete, binding.Views);
                // Recording the commit makes fail return this result from then on.
                job.RecordCommit(complete);
                checkpoint("commit_recorded");
                return complete;
            }, fail);
        }
        catch (Exception error) { return fail(error); }

        (EntityRef Entity, ModelFeatureOracle.Metrics Oracle) VerifyAfter()
        {
            // Runs after the command has ended. Every mismatch with the Binding raises
            // MODEL_STATE_UNAVAILABLE or OBJECT_IDENTITY_MISMATCH, and the deferral routes that to
            // fail.
            job.CheckCancellation();
            var items = ModelInventoryBudget.History(binding!.Body, job.CheckCancellation);
            // History must keep the same item identities and count, and the body's last item must
            // still equal the one recorded in the views snapshot.
            Need(items is not null && items.Count == binding.Contents.Length
                && items.ToHashSet().SetEquals(binding.Contents)
                && binding.Body.LastPartItemID == binding.Views.LastHistoryItem,
                "MODEL_STATE_UNAVAILABLE", "Feature suppression changed history identities.");
            var feature = binding.Feature.GetObjectOfType<HistoryItem>();
            var dependencies = feature?.GetDependsOn(binding.Recovery is not null, false)?.ToArray()
                ?? Array.Empty<McObjectId>();
            // The dependency set must equal the one captured before the change; the same recovery
            // flag is passed so both reads are comparable.
            Need(feature is not null && feature.HostSolidID == binding.Body.ID
                && feature.IsSuppressed == edit.Suppressed
                && (edit.Suppressed ? ProjectedHistorySources.HealthySuppressed(feature)
                    : feature.Status.ToString() == "Ok")
                && dependencies.ToHashSet().SetEquals(binding.Dependencies),
                "MODEL_STATE_UNAVAILABLE", "Feature state, owner or dependencies changed unexpectedly.");
            ModelViewFollowers.Verify(binding.Body, binding.Views, job.CheckCancellation, false);
            var top = TopLevel(state);
            using var tx = state.Document.Database.TransactionManager.StartTransaction();
            // After a suppression the feature is now suppressed, so its id is the one allowed in
            // the health check; this mirrors the allow set in Resolve.
            var allow = edit.Suppressed
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { binding.Feature.ToString() } : null;
            var sources = ProjectedHistorySources.Read(binding.Body, items.ToArray(), state, tx,
                job.CheckCancellation);
            if (binding.Recovery is null)
                ProjectedHistorySources.Healthy(items.ToArray(), sources, null, allow);
            else ModelFeatureSuppressionRecovery420.RequireHistory(binding.Body, items.ToArray(),
                sources, binding.Recovery, job.CheckCancellation, false);
            // Finds the top-level solids whose handle maps back to the native body. Exactly one
            // must exist, and it is either the original source or a replacement for a source that
            // is gone.
            ObjectId[] matches = top.Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d
                && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID) == binding.Body.ID)
                .ToArray();
            Need(matches.Length == 1 && (matches[0] == binding.Source || !top.Contains(binding.Source)),
                "OBJECT_IDENTITY_MISMATCH", "Changed body has no unique current representation.");
            // The only added entity may be the matched body and the only removed one the original
            // source. For example, with {A,B} before and {C,B} after, where C maps to the body,
            // the check passes; an extra entity D would fail it.
            Need(top.Except(binding.Inventory).All(id => id == matches[0])
                && binding.Inventory.Except(top).All(id => id == binding.Source),
                "MODEL_STATE_UNAVAILABLE", "Feature suppression altered other top-level entities.");
            var solid = (Solid3d)tx.GetObject(matches[0], OpenMode.ForRead);
            var oracle = ModelFeatureOracle.Read(solid);
            // The body must stay on the same layer, compared by name as captured in Resolve.
            Need(solid.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE",
                "Feature suppression changed the body's layer.");
            if (binding.RetainedDesign is not null)
            {
                // Design state is re-captured against the current representation matches[0], which
                // may differ from the original source.
                var after = ModelFeatureSuppressionState414.Capture(binding.Body, matches[0],
                    binding.Feature, binding.Views, args, state, tx, job.CheckCancellation,
                    binding.Recovery);
                designWarnings = ModelFeatureSuppressionState414.Verify(binding.RetainedDesign, after,
                    binding.Feature, job.CheckCancellation);
            }
            return (new EntityRef(args.BridgeId, args.DocumentId,
                Validation.NormalizeHandle(matches[0].Handle.ToString())), oracle);
        }
    }
}

/*
 * Suppresses or unsuppresses one element of a native rectangular pattern on a top-level 3D solid
 * in model space, then checks that nothing else changed. Preflight and Execute both run Resolve,
 * which checks the document, body, layer, history and pattern against the values the request
 * expects and captures a Binding snapshot. Execute opens an undo point, changes the element and
 * rebuilds the body. It then calls Verify twice, before and after BeginCommit, comparing history,
 * pattern parameters, the suppression mask and the top-level entities with that snapshot. Failed
 * checks throw DomainException through Need, and the catch block turns them into an error result
 * or an unknown-outcome result.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using TModifiedEntities = NanoCAD.Contracts.ModifiedEntities;
using TModifyArguments = NanoCAD.Contracts.ModifyArguments;
using TModelPatternElementChange = NanoCAD.Contracts.ModelPatternElementChange;
using TModelPatternElementSpec = NanoCAD.Contracts.ModelPatternElementSpec;
using TResult = NanoCAD.Contracts.Result;

namespace NanoCADBridge;

internal static class ModelPatternElementWriter
{
    /// <summary>
    /// True if any operation is a pattern element spec, so a mixed request is routed here too;
    /// Resolve then rejects it because the spec must be the sole operation.
    /// </summary>
    internal static bool Handles(TModifyArguments args)
        => args.Operations.Any(e => e is TModelPatternElementSpec);

    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable analysis treat the condition as true
    /// after the call, which is why later code dereferences values checked inside Need.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool okay, string code, string message)
    {
        if (!okay) throw new NanoCAD.Contracts.DomainException(code, message, false, null);
    }

    /// <summary>
    /// Looks up the model-space record id through the caller's transaction.
    /// </summary>
    private static ObjectId Model(Database db, Transaction tx)
        => ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Uses its own read-only transaction, disposed without commit. It returns every entity id
    /// owned directly by model space, which serves as the before and after inventory.
    /// </summary>
    private static HashSet<ObjectId> TopLevel(DocumentState state)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tx.GetObject(Model(state.Document.Database, tx), OpenMode.ForRead))
            .Cast<ObjectId>().ToHashSet();
    }

    /// <summary>
    /// Reads suppression flags row by row, so element (i, j) lands at i * y + j; for x = 3 and y =
    /// 2, element (2, 1) is at index 5. The cancel callback runs for each element, and each flag
    /// also passes through the capacity object before it is kept.
    /// </summary>
    private static bool[] Mask(RectangularPatternFeature pattern, int x, int y, Action? cancel = null)
    {
        var values = new List<bool>();
        var capacity = new NanoCAD.Contracts.SerializedCapacity357(8_388_608, cancel);
        for (var i = 0; i < x; ++i) for (var j = 0; j < y; ++j)
        {
            cancel?.Invoke();
            var element = pattern.IsElementSuppressed(new ArrayElementIndex(i, j));
            capacity.Add(element);
            values.Add(element);
        }
        return values.ToArray();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(
        TModelPatternElementSpec edit,
        TModifyArguments args,
        DocumentState state,
        Transaction tx,
        Action? cancel = null)
    {
        // Preflight has already used Single(), but Execute also relies on this check to turn mixed
        // requests into an INVALID_ARGUMENT error.
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "Native pattern element change must be the sole operation.");
        // Assembly names are compared case-insensitively; this code only checks that the MultiCAD
        // assemblies are present and never loads them.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes"),
            "CAPABILITY_UNAVAILABLE", "MultiCAD must already be loaded.");
        var db = state.Document.Database;
        var model = Model(db, tx);
        Need(db.CurrentSpaceId == model, "OUT_OF_SCOPE", "Activate Model Space.");
        var mc = McDocument.ActiveDocument;
        // The MultiCAD active document must be the same file as the bridge's document, compared by
        // full path ignoring case; unnamed drawings are rejected.
        Need(state.Document.IsNamedDrawing && mc is not null && !string.IsNullOrWhiteSpace(mc.Path) &&
            string.Equals(Path.GetFullPath(mc.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Native pattern requires this exact named document.");
        var source = CadStructureWriter.Find(db, edit.Handles[0]);
        var body = tx.GetObject(source, OpenMode.ForRead) as Solid3d;
        // The exact type comparison rejects Solid3d subclasses, and the owner check limits the
        // edit to bodies owned directly by model space.
        Need(body is not null && body.GetType() == typeof(Solid3d) && body.OwnerId == model && !body.IsNull,
            "UNSUPPORTED_ENTITY_TYPE", "Select one top-level native Mc3dSolid representation.");
        var layer = (LayerTableRecord)tx.GetObject(body.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Body layer is unavailable.");
        // The same handle is wrapped in the MultiCAD document's id space. The expected last
        // history item acts as a concurrency check, so any later history edit fails the request.
        var wrapped = McObjectId.FromHandle(source.Handle.Value, mc!.ID);
        var mcBody = wrapped.GetObjectOfType<Mc3dSolid>();
        Need(mcBody is not null && mcBody.ID == wrapped && mcBody.LastPartItemID.ToString()
            .Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED",
            "Body identity or last history item changed.");
        var oldContents = ModelInventoryBudget.History(mcBody, cancel);
        Need(oldContents.Count > 0, "HISTORY_UNAVAILABLE", "Pattern needs healthy existing history.");
        var contents = oldContents.ToArray();
        var views = ModelViewFollowers.Resolve(mcBody, contents, cancel, true);
        // SingleOrDefault throws if two history items match; if none matches, the default id is
        // rejected by the IsNull check below.
        McObjectId feature = contents.SingleOrDefault(id => id.ToString().Equals(edit.FeatureId, StringComparison.OrdinalIgnoreCase));
        var pattern = feature.GetObjectOfType<RectangularPatternFeature>();
        Need(!feature.IsNull && pattern is not null && pattern.HostSolidID == mcBody.ID &&
            !pattern.IsSuppressed && pattern.Status.ToString() == "Ok" && pattern.SourceItemsCount == 1 &&
            pattern.HasSubFeatureItems, "OUT_OF_SCOPE", "Select one healthy native subfeature array owned by this body.");
        // The feature ordered just before the pattern must be the expected extrude feature, still
        // healthy, owned by this body, present in history and a dependency of the pattern.
        var sourceFeature = pattern.OrderObjBefore;
        var sourceFeatureBody = sourceFeature.GetObjectOfType<ExtrudeFeature>();
        Need(sourceFeature.ToString().Equals(edit.ExpectedSourceFeatureId, StringComparison.OrdinalIgnoreCase) && contents.Contains(sourceFeature) &&
            sourceFeatureBody is not null && sourceFeatureBody.HostSolidID == mcBody.ID &&
            !sourceFeatureBody.IsSuppressed && sourceFeatureBody.Status.ToString() == "Ok" &&
            !pattern.GetSourceItemFeature(0).IsNull && pattern.GetDependsOn(false, false)?.Contains(sourceFeature) == true,
            "MODEL_STATE_UNAVAILABLE", "Pattern lost its original source feature dependency.");
        Need(pattern.SizeX == edit.ExpectedCountX && pattern.SizeY == edit.ExpectedCountY &&
            ModelParameterSnapshot.Near(pattern.DistancesX, edit.ExpectedStepX) &&
            ModelParameterSnapshot.Near(pattern.DistancesY, edit.ExpectedStepY),
            "PRECONDITION_FAILED", "Pattern count or step changed.");
        // The mask is read with the expected counts, which the previous check proved equal to the
        // pattern's real sizes. The selected element must still be in the state the caller saw.
        var suppressed = Mask(pattern, edit.ExpectedCountX, edit.ExpectedCountY, cancel);
        Need(suppressed[edit.IndexX * edit.ExpectedCountY + edit.IndexY] == edit.ExpectedSuppressed,
            "PRECONDITION_FAILED", "Selected array element state changed.");
        // Captures everything Verify compares against later. The before metrics supply the
        // original volume reported in the change record.
        return new Binding(mcBody, source, body.Layer, contents, feature, sourceFeature, suppressed, ModelFeatureOracle.Read(body),
            TopLevel(state), views, ModelHistoryEditGuard.Capture(args, state, feature, null, cancel));
    }

    /// <summary>
    /// Runs the full Resolve inside the caller's transaction and discards the binding, so its only
    /// effect is to throw when a precondition fails. The cast throws if the single operation is
    /// another type.
    /// </summary>
    internal static void Preflight(TModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        => Resolve((TModelPatternElementSpec)args.Operations.Single(), args, state, tx, cancel);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static TResult Execute(TModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext? context, NanoCAD.Ipc.JsonLog log)
    {
        // Holds the last checkpoint name, which is reported in the error details on failure.
        string stage = "preparation";
        McUndoPoint? tracker = null;
        Binding? binding = null;
        // Set as soon as the undo point starts, so any later failure is reported as an unknown
        // outcome rather than not started.
        var updateCompleted = false;
        void Checkpoint(string value)
        {
            stage = value;
            log.Write(job.Operation, job.OriginalRequestId, "model_pattern_element_checkpoint", 0, value, job.OperationId);
        }
        // Clears the field before stopping, so a second call, such as from the catch block, does
        // nothing. Dispose runs even if Stop throws.
        void CompleteTracking()
        {
            if (tracker is null) return;
            var active = tracker;
            tracker = null;
            try { active.Stop(); } finally { active.Dispose(); }
        }
        try
        {
            var edit = (TModelPatternElementSpec)args.Operations.Single();
            // Resolve's transaction is disposed before any native change begins.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(edit, args, state, tx, job.CheckCancellation);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
            tracker = new McUndoPoint(false);
            tracker.Start();
            updateCompleted = true;
            // The pattern object is fetched again here because the binding keeps only its id.
            var pattern = binding.Feature.GetObjectOfType<RectangularPatternFeature>();
            Need(pattern is not null, "MODEL_STATE_UNAVAILABLE", "Native pattern disappeared before update.");
            var index = new ArrayElementIndex(edit.IndexX, edit.IndexY);
            Checkpoint("element_before");
            // A false return from the native call means the element change was rejected.
            Need(edit.Suppressed ? pattern.SuppressElement(index) : pattern.UnsuppressElement(index),
                "MODEL_UPDATE_FAILED", "Native array element state change was rejected.");
            pattern.DbEntity.Update();
            Checkpoint("rebuild_before");
            // Objects are updated both before and after the part rebuild.
            McObjectManager.UpdateAll();
            Need(binding.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Pattern body rebuild failed.");
            McObjectManager.UpdateAll();
            Checkpoint("rebuild_returned");
            (NanoCAD.Contracts.EntityRef after, var metrics) = Verify();
            Checkpoint("element_verified");
            job.CheckCancellation();
            job.BeginCommit();
            CompleteTracking();
            (after, metrics) = Verify();
            var original = new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
            // When the body's top-level handle changed, the original is reported as removed and
            // the new entity as added.
            var replacement = original.handle != after.handle;
            var change = new TModelPatternElementChange(original, after, binding.Body.ID.ToString(),
                binding.Feature.ToString(), binding.SourceFeature.ToString(), edit.IndexX, edit.IndexY,
                edit.Suppressed, binding.Before.Volume, metrics.Volume, replacement);
            var modified = new TModifiedEntities(args.OperationId, "committed", false, [after],
                replacement ? [original] : [], replacement ? [after] : [],
                [], "not_guaranteed", null, null, null, null, null, null, null, null,
                null, null, null, null, null, [change],
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null);
            var result = TResult.Ok(job.OriginalRequestId, modified, context, [
                "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
                "NATIVE_PATTERN_ELEMENT_CHANGED: Refresh history and visually inspect the selected array position through MCP capture_view. The native pattern and its source dependency were retained.",
            ]);
            result = ModelViewFollowers.WithWarnings(result, [binding.Views]);
            // The commit is recorded before checkpointing, so if anything after this throws, the
            // catch block returns this recorded result.
            job.RecordCommit(result);
            Checkpoint("commit_recorded");
            return result;

            (NanoCAD.Contracts.EntityRef Before, ModelFeatureOracle.Metrics Metrics) Verify()
            {
                job.CheckCancellation();
                var contents = ModelInventoryBudget.History(binding!.Body, job.CheckCancellation);
                // History must hold the same set and count of items, and the body's last item must
                // equal the one in the view snapshot.
                Need(contents is not null && contents.Count == binding.Contents.Length &&
                    contents.ToHashSet().SetEquals(binding.Contents) && binding.Body.LastPartItemID == binding.Views.LastHistoryItem,
                    "MODEL_STATE_UNAVAILABLE", "Pattern or preceding history changed identity.");
                var owner = binding!.Feature.GetObjectOfType<RectangularPatternFeature>();
                Need(owner is not null && owner.HostSolidID == binding!.Body.ID &&
                    !owner.IsSuppressed && owner.Status.ToString() == "Ok" && owner.OrderObjBefore == binding.SourceFeature &&
                    owner.SourceItemsCount == 1 && owner.HasSubFeatureItems && !owner.GetSourceItemFeature(0).IsNull &&
                    owner.GetDependsOn(false, false)?.Contains(binding.SourceFeature) == true,
                    "MODEL_STATE_UNAVAILABLE", "Pattern lost its native source or owner.");
                Need(owner.SizeX == edit.ExpectedCountX && owner.SizeY == edit.ExpectedCountY &&
                    ModelParameterSnapshot.Near(owner.DistancesX, edit.ExpectedStepX) &&
                    ModelParameterSnapshot.Near(owner.DistancesY, edit.ExpectedStepY),
                    "MODEL_UPDATE_FAILED", "Pattern count or step changed unexpectedly.");
                // Only the selected index may differ, and it must now match the requested state.
                // In a 3 × 2 grid with IndexX = 1 and IndexY = 0, the selected index is 2, so
                // every other flag must equal the captured mask.
                var values = Mask(owner, edit.ExpectedCountX, edit.ExpectedCountY, job.CheckCancellation);
                var selected = edit.IndexX * edit.ExpectedCountY + edit.IndexY;
                Need(values.Length == binding!.Suppressed.Length && values.Select((value, i) => i == selected
                        ? value == edit.Suppressed : value == binding.Suppressed[i]).All(value => value),
                    "MODEL_UPDATE_FAILED", "Selected element did not change or another element changed.");
                var top = TopLevel(state);
                // This read-only transaction is disposed in the finally block without commit.
                var tx = state.Document.Database.TransactionManager.StartTransaction();
                ObjectId[]? matches = null;
                try
                {
                    // Finds every top-level solid whose MultiCAD id resolves to the pattern body.
                    matches = top.Where(id => tx.GetObject(id, OpenMode.ForRead) is Solid3d && McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID) == binding.Body.ID).ToArray();
                    // There must be exactly one match. It must be the original entity, unless the
                    // original has left model space because it was replaced.
                    Need(matches.Length == 1 && (matches[0] == binding.Source || !top.Contains(binding.Source)), "OBJECT_IDENTITY_MISMATCH", "Pattern body has no unique current native representation.");
                    // The only new top-level id allowed is the match, and the only removed id
                    // allowed is the original source.
                    Need(top.Except(binding.Inventory).All(id => id == matches[0]) && binding.Inventory.Except(top).All(id => id == binding.Source),
                        "MODEL_STATE_UNAVAILABLE", "Pattern unexpectedly changed top-level entities.");
                    var refreshed = (Solid3d)tx.GetObject(matches[0], OpenMode.ForRead);
                    Need(refreshed.Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Pattern changed the body's layer.");
                    var metrics = ModelFeatureOracle.Read(refreshed);
                    ModelViewFollowers.Verify(binding.Body, binding.Views, job.CheckCancellation, true);
                    ModelHistoryEditGuard.Verify(binding.ProtectedHistory, args, state, binding.Feature,
                        NanoCAD.Contracts.Validation.NormalizeHandle(matches[0].Handle.ToString()), job.CheckCancellation);
                    return (new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId,
                        NanoCAD.Contracts.Validation.NormalizeHandle(matches[0].Handle.ToString())), metrics);
                }
                finally { tx?.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            // Once a commit is recorded, that result wins over the exception.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanup = null;
            try { CompleteTracking(); } catch (Exception cleanupFailure) { cleanup = cleanupFailure; }
            // The outcome is unknown if native work began or the undo point could not be stopped
            // cleanly.
            var unknown = updateCompleted || cleanup != null;
            // The code comes from a DomainException, from cancellation, or from a generic
            // fallback. It is kept in the details as the operation even when the reported error is
            // unknown.
            var code = ex is NanoCAD.Contracts.DomainException domain ? domain.Error.code :
                ex is OperationCanceledException ? "CANCELLED" : "MODEL_PATTERN_ELEMENT_FAILED";
            var result = job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown ? "Native pattern element outcome is unverified; inspect the affected body and history before dependent work." : ex.Message,
                unknown ? "unknown" : "not_started", context, new
                {
                    operation = code,
                    stage,
                    error = ex.Message,
                    bodyId = binding?.Body.ID.ToString(),
                    feature = binding?.Feature.ToString(),
                    cleanupError = cleanup?.GetType().Name,
                });
            return result with { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
        }
    }

    /// <summary>
    /// Snapshot taken by Resolve that Verify checks the rebuilt model against: identities, layer
    /// name, history ids, mask, metrics, top-level inventory, view state and protected history.
    /// </summary>
    private sealed record Binding(
        Mc3dSolid Body,
        ObjectId Source,
        string Layer,
        McObjectId[] Contents,
        McObjectId Feature,
        McObjectId SourceFeature,
        bool[] Suppressed,
        ModelFeatureOracle.Metrics Before,
        HashSet<ObjectId> Inventory,
        ModelViewFollowers.Snapshot Views,
        JsonElement ProtectedHistory);
}

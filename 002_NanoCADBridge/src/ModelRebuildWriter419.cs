/*
 * Checks, runs and verifies one native part rebuild request. Resolve checks the argument shape,
 * that the runtime assemblies are loaded, the selected solid, its layer and the expected last
 * history item. It then captures a Binding that holds a Snapshot built by Observe. Execute
 * resolves inside a short transaction, runs the native rebuild inside an undo point, flushes host
 * updates and begins the commit. It then defers a check that observes history and variables again,
 * compares them with the earlier snapshot and checks which top-level entities exist. Every failure
 * goes through Fail, which reports an unknown outcome once native work has started.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using DocumentModel = HostMgd.ApplicationServices.Document;
using DatabaseModel = Teigha.DatabaseServices.Database;
using EntityModel = Teigha.DatabaseServices.Entity;
using LayerTableRecordModel = Teigha.DatabaseServices.LayerTableRecord;
using ObjectIdModel = Teigha.DatabaseServices.ObjectId;
using OpenModeModel = Teigha.DatabaseServices.OpenMode;
using Solid3dModel = Teigha.DatabaseServices.Solid3d;
using SymbolTableRecordModel = Teigha.DatabaseServices.SymbolTableRecord;
using TransactionModel = Teigha.DatabaseServices.Transaction;

namespace NanoCADBridge;

/// <summary>
///     Rebuild is a global native model/filter update, not a reversible property
///     assignment. It may be accepted even when host computation leaves Warn/pending
///     history, so neither success nor failure is silently normalized.
/// </summary>
internal static class ModelRebuildWriter419
{
    /// <summary>
    /// Attached to every failure result and to every successful result, because neither path can
    /// undo native changes.
    /// </summary>
    private const string RollbackWarning =
        "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";

    /// <summary>
    /// This only detects a rebuild operation anywhere in the batch; Resolve later rejects any batch
    /// where it is not the sole operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(static e => e is ModelRebuildSpec419);

    /// <summary>
    /// The DoesNotReturnIf attribute lets later code treat the checked condition as proven, for
    /// example that document and variables are not null.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// A null native id becomes JSON null, so a missing host or order link serializes as null, not
    /// as the text of an empty id.
    /// </summary>
    private static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();

    /// <summary>
    /// Keeps the longest leading run of rows whose serialized JSON fits the byte budget. The count
    /// starts at 2 for the array brackets, and each row adds one byte for its separator. Example:
    /// with a budget of 10 and rows that serialize to 3 bytes, each row costs 4, so two rows bring
    /// the total to 10 and a third would reach 14, so the loop stops there. It stops at the first
    /// row that does not fit, even if a later, smaller row would.
    /// </summary>
    private static T[] Prefix<T>(IEnumerable<T> rows, int byteBudget)
    {
        var bytes = 2;
        var output = new List<T>();
        foreach (var row in rows)
        {
            var rowBytes = JsonSerializer.SerializeToUtf8Bytes(row, Wire.Json).Length + 1;
            if (bytes + rowBytes > byteBudget) break;
            output.Add(row);
            bytes += rowBytes;
        }
        return [.. output];
    }

    /// <summary>
    /// Builds a comparable snapshot of one part: the history ids, one row per node for reporting,
    /// and a JSON signature of history and document variables. It throws DomainException if the
    /// document, the history, dependencies or variables cannot be read, or if a node belongs to
    /// another part or document.
    /// </summary>
    private static Snapshot Observe(Mc3dSolid body, DocumentState state, Action cancel)
    {
        var document = ((McDbObject)((McEntity)body).DbEntity).Document;
        Need(document is not null, "DOCUMENT_CONTEXT_MISMATCH", "The actual native part owner is unavailable.");
        var history = ModelInventoryBudget.History(body, cancel).ToArray();
        Need(
            history.Length != 0
            && history.Distinct().Count() == history.Length,
            "HISTORY_UNAVAILABLE",
            "Part history is empty or contains duplicate identities.");

        // Both keyed case-insensitively because ids are matched by their string form; reportError
        // records a failure of the whole path inspection rather than a per-node failure.
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var verificationErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? reportError = null;
        try
        {
            var inspection = NativePathSources.Inspect(history, cancel);
            sources.UnionWith(inspection.Sources);
            // Independent failures are preserved; neither failure proves absence.
            foreach (var pair in inspection.Failures) verificationErrors[pair.Key] = pair.Value;
        }
        catch (DomainException error)
        {
            reportError = error.Error.code;
        }
        // A second, separate source pass; a failure here marks only projection sketch, revolve and
        // rotate feature nodes as unverified, leaving the other nodes unaffected.
        try
        {
            using var transaction = state.Document.Database.TransactionManager.StartTransaction();
            sources.UnionWith(ProjectedHistorySources.Read(body, history, state, transaction, cancel).Select(static source => source.id));
        }
        catch (DomainException error)
        {
            foreach (var id in history)
            {
                cancel();
                if (id.GetObjectOfType<ProjectionSketchEnt>() is not null
                    || id.GetObjectOfType<RevolveFeature>() is not null
                    || id.GetObjectOfType<AssocRotateFeature>() is not null)
                    verificationErrors[id.ToString()] = $"PROJECTED_SOURCE_CHECK_UNAVAILABLE: {error.Error.code}";
            }
        }
        var nodes = new List<ModelRebuildNode419>();
        var signature = new List<object>();
        var inventoryBudget = new ModelInventoryBudget(cancel);

        // Sorting by id text makes the signature independent of the order in which history is
        // enumerated; the real order is kept per node in order_before_id.
        foreach (var id in history.OrderBy(static id => id.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            var item = id.GetObjectOfType<HistoryItem>();
            // Ids that are not HistoryItems are recorded as native sources: status Ok only if
            // either source pass found them, else UnverifiedSource, which Unresolved later counts
            // as unresolved.
            if (item is null)
            {
                bool verifiedSource = sources.Contains(id.ToString());
                nodes.Add(new ModelRebuildNode419(
                    id.ToString(), "native_source",
                    verifiedSource ? "Ok" : "UnverifiedSource",
                    false, false, null));
                signature.Add(new { mc_id = id.ToString(), kind = "native_source" });
                inventoryBudget.Add(signature[^1]);
                continue;
            }

            var hostId = item.HostSolidID;
            // A node with no host solid is accepted only when it is a planar sketch or a sketch
            // profile; every other node must be hosted by this body.
            bool verifiedPathSketch = hostId.IsNull
                && (id.GetObjectOfType<PlanarSketch>() is not null || id.GetObjectOfType<SketchProfile>() is not null);
            // Each node must resolve to its own id, belong to this body (or be such a path sketch)
            // and live in the same document as the body.
            Need(((McObject)item).ID == id
                && (item.HostSolidID == ((McObject)body).ID || verifiedPathSketch)
                && ((McDbObject)((McEntity)item).DbEntity).Document?.ID == ((McObject)document).ID,
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "Part history contains a missing or foreign native node.");
            var sketch = id.GetObjectOfType<PlanarSketch>();
            if (sketch is not null)
                Need(!sketch.IsInEditMode, "HOST_BUSY", "Finish editing the actual sketch before rebuilding this part.");
            // Read bounded metadata only.
            var dependencies = ((McEntity)item).GetDependsOn(true, false);
            Need(dependencies is not null, "HISTORY_UNAVAILABLE", "Native source dependencies are unavailable.");
            ModelInventoryBudget.Ids(dependencies, cancel);
            verificationErrors.TryGetValue(id.ToString(), out var verificationError);
            nodes.Add(new ModelRebuildNode419(
                id.ToString(),
                item.GetType().Name,
                item.Status.ToString(),
                item.IsSuppressed,
                item.IsBeyondEndOfPart,
                reportError ?? verificationError));
            // The signature holds stored facts that a rebuild should not change; dependencies are
            // sorted so their enumeration order does not affect the comparison.
            signature.Add(new
            {
                mc_id = id.ToString(),
                kind = item.GetType().FullName!,
                host_solid_id = Id(item.HostSolidID),
                owner_document_id = Id(((McObject)((McDbObject)((McEntity)item).DbEntity).Document!).ID)!,
                order_before_id = Id(item.OrderObjBefore),
                suppressed = item.IsSuppressed,
                beyond_end_of_part = item.IsBeyondEndOfPart,
                dependencies = dependencies.Select(Id).OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToArray()
            });
            inventoryBudget.Add(signature[^1]);
        }

        // The manager is disposed in the finally block even when a Need inside the try throws.
        var variables = document.GetDocumentVariablesManager(Constraint2dNetType.Integer);
        try
        {
            Need(variables is not null, "VARIABLES_UNAVAILABLE", "The native variable manager is unavailable.");
            var ids = variables.GetAllVariables();
            Need(ids is not null, "VARIABLES_UNAVAILABLE", "The native variable inventory is unavailable.");
            ModelInventoryBudget.Ids(ids, cancel);
            var definitions = new List<object>();
            foreach (var id in ids.OrderBy(static id => id.ToString(), StringComparer.OrdinalIgnoreCase))
            {
                cancel();
                var info = variables.GetVariableInfo(id);
                Need(info is not null, "VARIABLES_UNAVAILABLE", "A retained variable has no readable native definition.");
                // Each variable contributes its name, expression, type and host object, so a
                // rebuild that rewrites an expression changes the Design element.
                definitions.Add(new { mc_id = id.ToString(), name = info!.Name, expression = info.Expression, type = info.Type.ToString(), host_id = Id(variables.GetVariableHostObjectId(id)) });
                inventoryBudget.Add(definitions[^1]);
            }

            // Contents keeps the history in its original enumeration order, while Design carries
            // the sorted signature used for equivalence.
            return new Snapshot(
                history,
                body.LastPartItemID,
                Wire.Element(new
                {
                    body = Id(((McObject)body).ID),
                    document = Id(((McObject)document).ID),
                    last = Id(body.LastPartItemID),
                    nodes = signature,
                    variables = definitions
                }),
                nodes.ToArray());
        }
        finally { variables?.Dispose(); }
    }

    /// <summary>
    /// Nodes beyond the end of the part never count. A suppressed node is unresolved unless its
    /// status is Ok or Suppressed. An unsuppressed node is unresolved unless its status is Ok or
    /// Warn and it has no source verification error. Example: an unsuppressed Warn node with no
    /// error passes, but an unsuppressed Ok node carrying "PROJECTED_SOURCE_CHECK_UNAVAILABLE: …"
    /// is unresolved.
    /// </summary>
    private static ModelRebuildNode419[] Unresolved(Snapshot snapshot) =>
        [.. snapshot.Nodes.Where(static node => !node.beyond_end_of_part && (!(node.suppressed
            ? node.status is "Ok" or "Suppressed"
            : node.status is "Ok" or "Warn")
            || !node.suppressed && node.source_verification_error is not null))];

    /// <summary>
    /// Counts always cover the full lists; the arrays are trimmed to 120 KiB for nodes and 60 KiB
    /// for ids, and the complete flags show whether trimming happened.
    /// </summary>
    private static Report Summarize(Snapshot snapshot)
    {
        var unresolved = Unresolved(snapshot);
        var suppressedIds = snapshot.Nodes.Where(static node => node.suppressed).Select(static node => node.mc_id).ToArray();
        const int nodeBudget = 122_880;
        const int idBudget = 61_440;
        var nodes = Prefix(unresolved, nodeBudget);
        var suppressed = Prefix(suppressedIds, idBudget);
        return new Report(nodes, unresolved.Length, nodes.Length == unresolved.Length, suppressed, suppressedIds.Length, suppressed.Length == suppressedIds.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Binding Resolve(
        ModifyArguments args,
        DocumentState state,
        TransactionModel tx,
        Action? cancel)
    {
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelRebuildSpec419,
            "INVALID_ARGUMENT", "Rebuild must be the sole operation on one native part.");
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .Select(static assembly => assembly.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only checks that the assemblies are already loaded and never loads them; when either is
        // missing the request fails with CAPABILITY_UNAVAILABLE.
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");
        var spec = (ModelRebuildSpec419)args.Operations[0];
        var scope = ModelFeatureReorderState345.Scope(state, tx, null);
        // Single throws InvalidOperationException unless there is exactly one handle, and Execute
        // reports that as MODEL_REBUILD_FAILED.
        var source = CadStructureWriter.Find(state.Document.Database, spec.Handles.Single());
        var sourceBody = tx.GetObject(source, OpenModeModel.ForRead) as Solid3dModel;
        // An exact type match excludes derived solid types, and the owner must equal the id that
        // ModelFeatureReorderState345.Model returns.
        Need(sourceBody is not null &&
                sourceBody.GetType() == typeof(Solid3dModel) &&
                sourceBody.OwnerId == ModelFeatureReorderState345.Model(state.Document.Database, tx) &&
                !sourceBody.IsNull,
            "UNSUPPORTED_ENTITY_TYPE", "Select one nonempty current top-level native part representation.");
        var layer = (LayerTableRecordModel)tx.GetObject(sourceBody.LayerId, OpenModeModel.ForRead);
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "The selected part layer is unavailable.");
        var body = McObjectId.FromHandle(source.Handle.Value, ((McObject)scope).ID)
                       .GetObjectOfType<Mc3dSolid>();
        // This is an optimistic concurrency check: the caller must send the part's current last
        // history item id, compared case-insensitively, or the request fails with
        // PRECONDITION_FAILED.
        Need(body is not null && ((McObject)body).ID == McObjectId.FromHandle(source.Handle.Value, ((McObject)scope).ID)
                               && body.LastPartItemID.ToString()
                                   .Equals(spec.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "The native part or its last history item changed; read current history.");
        NativeModelHistory421.EnsureAvailable();
        // The inventory of top-level entities and the snapshot are both taken before the rebuild,
        // so the post-command check can compare against them.
        return new Binding(body, source, sourceBody.Layer, ModelFeatureReorderState345.Inventory(state, tx, cancel), Observe(body, state, cancel));
    }

    /// <summary>
    /// Runs every Resolve check with a no-op cancel when none is given, and discards the binding; a
    /// failed check throws.
    /// </summary>
    internal static void Preflight(
        ModifyArguments args,
        DocumentState state,
        TransactionModel tx,
        Action? cancel = null) => Resolve(args, state, tx, cancel ?? (() => { }));

    /// <summary>
    /// Drives the write and converts every outcome into a Result. Failures before the undo point
    /// starts are reported with their own code, and later ones as WRITE_OUTCOME_UNKNOWN.
    /// </summary>
    internal static Result Execute(
        ModifyArguments args,
        DocumentState state,
        WriteJob job,
        ReadContext context,
        JsonLog log)
    {
        // These locals are shared with the local functions and the deferred callback; started
        // becomes true only after the undo point starts, and accepted stays null until the rebuild
        // returns or the error details supply it.
        Binding? binding = null;
        McUndoPoint? tracker = null;
        var started = false;
        bool? accepted = null;
        string stage = "preparation";

        // The field is cleared before Stop, so a second call does nothing; Dispose runs even if
        // Stop throws.
        void StopUndoTracker()
        {
            var active = tracker;
            tracker = null;
            if (active is not null)
            {
                try { active.Stop(); }
                finally { active.Dispose(); }
            }
        }

        // A best-effort read with no cancellation, used only in failure reports; it returns an
        // error code instead of throwing so that the report can still be built.
        object? ObserveCurrent()
        {
            if (binding is null) return null;
            try
            {
                var current = Observe(binding.Body, state, () => { });
                var currentReport = Summarize(current);
                return new { last_item = Id(current.Last), @report = currentReport };
            }
            catch (Exception observeError)
            {
                return new { available = false, error = observeError is DomainException observed ? observed.Error.code : observeError.GetType().Name };
            }
        }

        Result Fail(Exception error)
        {
            // If the job already recorded a committed result, that result wins over the late
            // failure.
            var committedAfterTimeout = job.CommittedResult;
            if (committedAfterTimeout is not null) return committedAfterTimeout;
            Exception? verificationError = null;
            try
            {
                // Disposing flushes undo/redo state; it is not a reliable final
                // Close/Update boundary, so the updates are performed above.
                StopUndoTracker();
            }
            catch (Exception cleanupError) { verificationError = cleanupError; }

            Exception? rawFailure = error;
            // When the rebuild threw before returning, the acceptance flag may still be recovered
            // from a boolean native_rebuild_accepted in the error details.
            if (!accepted.HasValue
                && error is DomainException visibleError
                && visibleError.Error.details is { } detailValue
                && Wire.Element(detailValue).TryGetProperty("native_rebuild_accepted", out var acceptedValue)
                && acceptedValue.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                accepted = acceptedValue.GetBoolean();
            }
            // Example: a PRECONDITION_FAILED from Resolve leaves started false, so the caller gets
            // that code with status not_started; the same error after Start gives
            // WRITE_OUTCOME_UNKNOWN with status unknown.
            bool interrupted = started || verificationError is not null;
            string code = error is DomainException failure ? failure.Error.code
                : error is OperationCanceledException ? "CANCELLED" : "MODEL_REBUILD_FAILED";
            return job.Error(interrupted ? "WRITE_OUTCOME_UNKNOWN" : code,
                interrupted ? "Native rebuild is unverified. Inspect the current part/history; no rollback or prior-write success is claimed." : error.Message,
                interrupted ? "unknown" : "not_started",
                context, new { code, stage, message = rawFailure.Message, native_rebuild_accepted = accepted,
                    part = binding is null ? null : (string?)((McObject)binding.Body).ID.ToString(),
                    observed = started ? ObserveCurrent() : null,
                    verification = verificationError?.Message }) with
                    { warnings = [RollbackWarning] };
        }

        try
        {
            // Resolution uses its own transaction, which ends before the undo point starts, so the
            // read is not part of the captured undo step.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                binding = Resolve(args, state, tx, job.CheckCancellation);
            job.CheckCancellation();
            // Scope the native undo/redo capture to the exact command call. The
            // verification transaction and later document flush stay outside it.
            tracker = new McUndoPoint(false);
            tracker.Start();
            // Set only after Start succeeds; a throw from Start is still reported as not started.
            started = true;
            stage = "native_rebuild";

            // Native API signals recalculation, not whether host meaning reached Ok.
            accepted = NativeModelHistory421.Rebuild(binding.Body);
            stage = "native_update";
            // Commit host-owned pending canonical edits before a separate fresh
            // verification transaction reads the model history.
            McObjectManager.UpdateAll();
            job.CheckCancellation();
            stage = "close_update";
            // Host update services may flush and replace the native document.
            // Make the close/stop boundary explicit, then start verification
            // transaction against that current generation.
            StopUndoTracker();
            McObjectManager.UpdateAll();
            // Verification is deferred after BeginCommit, and Fail is passed as the failure
            // handler, so a failed post-command check is reported with started already true.
            job.BeginCommit();

            // Native observation runs after the public Close/UpdateAll boundary.
            return NativePostCommandVerification422.Defer(job, () =>
            {
            // A recalculation that makes the model fail is still a real change.
            // Never collapse such a command into an ordinary failed call.
            stage = "observe_after_command";
            var after = Observe(binding.Body, state, job.CheckCancellation);
            // History ids are compared as sets, and the last item and design signature must also
            // match, so any change to identity, order, suppression, dependency or variable fails
            // the check.
            Need(binding.Before.Contents.ToHashSet().SetEquals(after.Contents)
                && binding.Before.Last == after.Last
                && ModelParameterSnapshot.Equivalent(binding.Before.Design, after.Design),
                "MODEL_STATE_UNAVAILABLE", "Rebuild changed a stored history identity, source, order, suppression choice or variable definition.");
            var report = Summarize(after);
            ObjectIdModel representation;
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // The representation may be a new solid; it must be nonempty and keep the original
                // layer name.
                representation = ModelHistoryEditGuard.CurrentRepresentation(
                    binding.Body, state, tx, job.CheckCancellation);
                var solid = (Solid3dModel)tx.GetObject(representation, OpenModeModel.ForRead);
                Need(!solid.IsNull && ((EntityModel)solid).Layer == binding.Layer, "MODEL_STATE_UNAVAILABLE", "Rebuild left an empty representation or changed its layer.");
                var inventory = ModelFeatureReorderState345.Inventory(state, tx, job.CheckCancellation);
                // Example: before {A, S} and after {A, R}, where R is the representation and S the
                // source, passes; an extra entity B appearing, or A vanishing, fails.
                Need(inventory.Except(binding.Inventory).All(id => id == representation)
                    && binding.Inventory.Except(inventory).All(id => id == binding.Source),
                    "MODEL_STATE_UNAVAILABLE", "Rebuild changed unrelated top-level entity membership.");
            }
            var sourceRef = new EntityRef(args.BridgeId, args.DocumentId, args.Operations[0].Handles.Single());
            var resultRef = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(representation.Handle.ToString()));
            // The source and result refs fill the two change lists only when the representation
            // was replaced by a different entity.
            bool changed = representation != binding.Source;
            // accepted.Value is safe to read here because Rebuild assigned it before this callback
            // can run.
            var change = new ModelRebuildChange419(sourceRef, resultRef, ((McObject)binding.Body).ID.ToString(), after.Last.ToString(), accepted.Value, report.unresolved_count == 0, changed, report.unresolved_nodes, report.unresolved_count, report.unresolved_nodes_complete, report.suppressed_feature_ids, report.suppressed_feature_count, report.suppressed_feature_ids_complete);
            var output = new ModelRebuildOutput419(args.OperationId, "committed", false, [resultRef],
                changed ? [sourceRef] : [], changed ? [resultRef] : [], [], "not_guaranteed", [change]);
            var result = Result.Ok(job.OriginalRequestId, output, context,
                [RollbackWarning,
                accepted.Value && report.unresolved_count == 0
                    ? "NATIVE_REBUILD_OBSERVED: No unresolved active history nodes were observed. Verify affected dimensions and the intended visual result; this does not certify a previous unknown write."
                    : "MODEL_REBUILD_INCOMPLETE: The native rebuild attempt finished, but its accepted flag or observed history still requires attention. Read unresolved_nodes and correct the indicated construction; do not repeat a previous unknown write."]);
            // Warn nodes are not unresolved when unsuppressed, yet each active Warn node still
            // adds to this separate warning count.
            var nonblockingWarnings = after.Nodes.Count(static node =>
                !node.beyond_end_of_part && node.status == "Warn");
            if (nonblockingWarnings > 0)
                result = result with
                {
                    warnings = result.warnings.Concat(new[]
                    {
                        $"MODEL_HISTORY_WARN: {nonblockingWarnings} native history nodes have nonblocking warnings; inspect their current history details."
                    }).ToArray()
                };
            // The commit is recorded before logging, so Fail can return this result if a later
            // step throws.
            job.RecordCommit(result);
            log.Write(job.Operation, job.OriginalRequestId, "model_rebuild419_observed", 0L, "committed", job.OperationId);
            return result;
            }, Fail);
        }
        catch (Exception error)
        {
            return Fail(error);
        }
    }

    /// <summary>
    /// Contents and Last support the identity comparison, Design the equivalence check, and Nodes
    /// the report.
    /// </summary>
    private sealed record Snapshot(
        McObjectId[] Contents,
        McObjectId Last,
        JsonElement Design,
        ModelRebuildNode419[] Nodes);

    /// <summary>
    /// Pairs the native body with its Teigha source id, layer name, top-level inventory and before
    /// snapshot.
    /// </summary>
    private sealed record Binding(
        Mc3dSolid Body,
        ObjectIdModel Source,
        string Layer,
        HashSet<ObjectIdModel> Inventory,
        Snapshot Before);

    /// <summary>
    /// The snake_case names match the fields copied directly into ModelRebuildChange419.
    /// </summary>
    private sealed record Report(
        ModelRebuildNode419[] unresolved_nodes,
        int unresolved_count,
        bool unresolved_nodes_complete,
        string[] suppressed_feature_ids,
        int suppressed_feature_count,
        bool suppressed_feature_ids_complete);
}

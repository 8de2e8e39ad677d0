/*
 * Replaces a target direct solid's body with a separate plain source solid through a native
 * routine, then proves by readback that nothing else moved. Execute resolves and previews the edit
 * in a short read transaction to get a Plan, optionally captures documentation, starts an undo
 * tracker and invokes the native hand-over. Verify then rereads both bodies in fresh transactions
 * after the native call, after documentation refresh and once more in a deferred post-command
 * check. The Plan holds JSON snapshots from Root and Geometry taken before the change. The flags
 * set along the way let fail report either the original error or an unknown outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using static NanoCADBridge.ModelParameterSnapshot;
using Exception = System.Exception;

namespace NanoCADBridge;

internal static class CadSolidReplacement409 {
    /// <summary>
    /// Attached to the success result and to every failure result produced by fail.
    /// </summary>
    private const string Warning =
        "SOLID_REPLACED_NATIVE: The direct-body target root and independent plain " +
        "source are verified after native hand-over and owning cleanup. Reacquire " +
        "face/edge topology; this does not replace parametric feature history. " +
        "Native Undo/rollback is not guaranteed.";

    /// <summary>
    /// Default code is the mismatch code; Require below takes the code as its first, mandatory
    /// argument instead.
    /// </summary>
    private static void Need(bool ok, string message,
        string code = "NATIVE_SOLID_REPLACEMENT_MISMATCH")
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>
    /// A null id yields null, so an absent owner, layer or extension dictionary serializes as JSON
    /// null rather than as a handle string.
    /// </summary>
    private static string? Handle(ObjectId id) =>
        id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>
    /// NumChanges is kept so a raw-text comparison of source geometry also catches any modification
    /// count change, while Verify compares only the four spatial keys against the target.
    /// </summary>
    private static JsonElement Geometry(Solid3d body)
    {
        var ex = body.GeometricExtents;
        var mass = body.MassProperties;
        return Wire.Element(new {
            volume = mass.Volume,
            min = new[] { ex.MinPoint.X, ex.MinPoint.Y, ex.MinPoint.Z },
            max = new[] { ex.MaxPoint.X, ex.MaxPoint.Y, ex.MaxPoint.Z },
            centroid = new[] { mass.Centroid.X, mass.Centroid.Y, mass.Centroid.Z },
            num_changes = body.NumChanges
        });
    }

    /// <summary>
    /// Snapshot of everything that must survive the hand-over: identity handles, flags, stored
    /// properties, xdata, reactor handles and owned metadata; Verify compares it by raw JSON text,
    /// so reactor order and any field difference count as a change.
    /// </summary>
    private static JsonElement Root(
        Solid3d body,
        Transaction tx,
        Action cancel)
    {
        // The budget accumulates across the xdata capture through budget.Add.
        var budget = new ModelInventoryBudget(cancel);
        using var buffer = body.XData;
        using var reactors = body.GetPersistentReactorIds();
        var actualReactors = new List<string>();
        foreach (ObjectId reactor in reactors) {
            cancel();
            actualReactors.Add(Handle(reactor)!);
        }
        var value = Wire.Element(new {
            handle = Handle(body.ObjectId),
            owner_handle = Handle(body.OwnerId),
            extension_dictionary_handle =
                Handle(body.ExtensionDictionary),
            has_fields = body.HasFields,
            history_recorded = body.RecordHistory,
            history_shown = body.ShowHistory,
            layer_handle = Handle(body.LayerId),
            properties = EntityAdapter.StoredProperties(body),
            retained_xdata = buffer == null
                ? null
                : NativeOwnedMetadata.Buffer(
                    buffer, cancel, budget.Add, "buffer"),
            actual_reactor_handles = actualReactors,
            owned = NativeOwnedMetadata.Capture(
                body, tx, cancel, true)
        });
        // Bounds the snapshot's serialized size with a 229376 capacity before it is stored in a
        // Plan.
        SerializedCapacity357.Check(value, 229376L, cancel);
        return value;
    }

    /// <summary>
    /// Builds the Plan from two distinct solids: the target may carry associations, fields or
    /// reactors, which Root records to prove they are retained, but the source must be bare because
    /// none of its owned data is transferred.
    /// </summary>
    internal static Plan Prepare(
        SolidReplacement409 edit,
        Database db,
        Transaction tx,
        ObjectId target,
        ObjectId source,
        Action cancel)
    {
        cancel();
        Need(target != source, "Replacement source and target cannot share an identity.");
        var targetBody = (Solid3d)tx.GetObject(target, OpenMode.ForRead);
        var sourceBody = (Solid3d)tx.GetObject(source, OpenMode.ForRead);
        CadSolidEditor.CheckSource(targetBody, db, cancel);
        bool sourceHasAssoc = CadSolidEditor.CheckSource(sourceBody, db, cancel);
        // Both a null buffer and an empty one count as having no xdata.
        using var xdata = sourceBody.XData;
        using var reactors = sourceBody.GetPersistentReactorIds();
        Need(!sourceHasAssoc &&
            !sourceBody.HasFields &&
            sourceBody.ExtensionDictionary.IsNull &&
            reactors.Count == 0 &&
            (xdata == null || xdata.AsArray().Length == 0),
            "Replacement input must be a plain direct shape without owned source data or documentation; source ownership is not transferred.",
            "UNSUPPORTED_SOLID_DEPENDENCIES");
        var targetRoot = Root(targetBody, tx, cancel);
        // Any owned record with an assoc_manager_observation marks the target as manager-owned,
        // which later adds the manager-scope warning to the success result.
        bool targetHasAssoc = targetRoot.GetProperty("owned")
            .EnumerateArray()
            .Any(record => record.TryGetProperty(
                "assoc_manager_observation", out _));
        // The source root and geometry are captured too, so Verify can prove the source itself was
        // left untouched.
        return new Plan(
            target, source, targetRoot, Root(sourceBody, tx, cancel),
            Geometry(sourceBody), targetHasAssoc);
    }

    internal static void Verify(
        Plan plan, Database db, Action cancel)
    {
        // A fresh transaction makes the reads reflect state after the native work rather than
        // objects opened before it.
        using var tx = db.TransactionManager.StartTransaction();
        cancel();
        var target = tx.GetObject(plan.Target, OpenMode.ForRead) as Solid3d;
        var source = tx.GetObject(plan.Source, OpenMode.ForRead) as Solid3d;
        // Exact type equality rejects any subclass, so a body replaced by a derived entity type
        // fails here.
        Need(target is not null && source is not null &&
            target.GetType() == typeof(Solid3d) &&
            source.GetType() == typeof(Solid3d),
            "Replacement lost a native body identity.");
        CadSolidEditor.CheckGeometry(target, cancel);
        Need(plan.TargetRoot.GetRawText() ==
            Root(target, tx, cancel).GetRawText(),
            "Native hand-over changed retained root data or dependencies.");
        Need(plan.SourceRoot.GetRawText() ==
            Root(source, tx, cancel).GetRawText() &&
            plan.SourceGeometry.GetRawText() ==
            Geometry(source).GetRawText(),
            "Replacement changed the original source.",
            "NATIVE_SOLID_REPLACEMENT_SOURCE_CHANGED");
        var actual = Geometry(target);
        // num_changes is skipped because the target's change counter is expected to differ from
        // the source's; the spatial values are compared with Equivalent, not raw text.
        foreach (string key in new[] { "volume", "min", "max", "centroid" })
        {
            Need(Equivalent(
                plan.SourceGeometry.GetProperty(key),
                actual.GetProperty(key)),
                "Replacement body differs from the committed source geometry observation.");
        }
    }

    /// <summary>
    /// The list pattern matches only a list of exactly one operation that is a SolidReplacement409.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations is [SolidReplacement409];

    private static void Require(bool ok, string code, string message)
    {
        if (!ok) throw new DomainException(code, message);
    }

    internal static Result Execute(
        ModifyArguments args,
        DocumentState state,
        WriteJob job,
        ReadContext context,
        JsonLog log)
    {
        Plan? plan = null;
        DirectSolidDocumentation.Snapshot? documentation = null;
        DirectSolidDocumentation.Snapshot? settledDocumentation = null;
        NativeSolidReplacement409.Observation? native = null;
        McUndoPoint? tracker = null;
        bool nativeInvoked = false;
        bool nativeReturned = false;
        bool started = false;
        // Starts at -1 and is logged by trace as it stands.
        int managedTransactionsBeforeNative = -1;
        string stage = "preparation";
        var document = state.Document;
        var database = document.Database;
        // Native pointer of this database, handed to the native call as the database to act on.
        nint expectedDatabase =
            ((DisposableWrapper)database).UnmanagedObject;
        void trace(string phase) {
            // Logging errors are swallowed so a diagnostic failure cannot change the reported
            // outcome.
            try {
                log.Write(job.Operation, job.OriginalRequestId,
                    "solid_replacement_native", 0L,
                    JsonSerializer.Serialize(new {
                        phase,
                        native_invoked = nativeInvoked,
                        native_returned = nativeReturned,
                        managed_transactions_before_native =
                            managedTransactionsBeforeNative,
                        started,
                        native
                    }, Wire.Json), job.OperationId);
            } catch (Exception) { }
        }
        // The field is cleared before stopping, so a second call from fail after tracker_close
        // does nothing; Dispose runs even when Stop throws.
        void stopTracker() {
            var stopping = tracker;
            tracker = null;
            if (stopping is null) return;
            try { stopping.Stop(); }
            finally { stopping.Dispose(); }
        }
        // Once RecordCommit has stored a result, a later error returns that committed result
        // instead of an error.
        Result fail(Exception error) {
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? cleanup = null;
            try { stopTracker(); }
            catch (Exception caught) { cleanup = caught; }
            // For example, an exception from Verify after the start callback ran gives
            // WRITE_OUTCOME_UNKNOWN with state unknown, while a preview failure before
            // line-of-native work keeps its own code and not_started.
            bool outcomeUnknown = started || cleanup is not null ||
                (nativeInvoked && (!nativeReturned || native is null ||
                !native.CleanupSucceeded));
            // Domain errors keep their code, cancellation maps to CANCELLED, and anything else to
            // a generic native failure code.
            string code = error is DomainException domain
                ? domain.Error.code
                : error is OperationCanceledException
                    ? "CANCELLED"
                    : "NATIVE_SOLID_REPLACEMENT_FAILED";
            var result = job.Error(
                outcomeUnknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                outcomeUnknown
                    ? "Native solid replacement or its cleanup is unverified. Inspect the retained target, source and views; no retry or rollback is claimed."
                    : error.Message,
                outcomeUnknown
                    ? "unknown"
                    : "not_started",
                context,
                new {
                    code,
                    stage,
                    native_invoked = nativeInvoked,
                    native_returned = nativeReturned,
                    outcome_unknown = started,
                    native,
                    original_error = error.Message,
                    details = (error as DomainException)?.Error.details,
                    cleanup_error = cleanup?.GetType().Name,
                    cleanup_message = cleanup?.Message
                });
            return result with {
                warnings = new[] { Warning,
                    "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id." }
            };
        }

        ReadContext afterContext() => new(
            args.BridgeId,
            args.DocumentId,
            state.Revision,
            DateTime.UtcNow.ToString("O"));
        // Besides cancellation, refuses to proceed while a document transaction is open on this
        // thread, raising a Busy domain error.
        void cancelBeforeNative(bool beforeNative) {
            job.CheckCancellation();
            if (CadThreadLane.IsOpenInCurrentThread(document)) {
                throw new DomainException(
                    ErrorCode.Busy,
                    "A native document transaction is open. No CAD write was started.",
                    beforeNative);
            }
        }
        try {
            Require(Handles(args),
                "INVALID_OPERATION_ORDER",
                "Solid replacement must be the sole existing replace_solid operation.");
            cancelBeforeNative(true);
            // This transaction only resolves, previews and captures; it is disposed before the
            // native call so no managed transaction is open while native code runs.
            using (var tx = database.TransactionManager.StartTransaction()) {
                var resolved = CadModifier.Resolve(
                    args, database, tx, job.CheckCancellation);
                CadModifier.Preview(
                    args,
                    resolved,
                    tx,
                    job.CheckCancellation);
                // Preview must have produced a replacement plan; without one nothing native has
                // started and the error reports not_started.
                plan = resolved.SolidReplacement ?? throw new DomainException(
                    "INVALID_OPERATION_ORDER",
                    "The current production replacement plan is unavailable.");
                // Documentation is captured only when the resolved edit touches documented solids,
                // and the targets come from the operations' handles.
                if (resolved.DocumentedSolids.Count > 0) {
                    documentation = DirectSolidDocumentation.Capture(
                        document,
                        args.Operations.SelectMany(edit => edit.Handles),
                        job.CheckCancellation);
                }
            }
            cancelBeforeNative(true);
            NativeSolidReplacement409.EnsureAvailable();
            var edit = (SolidReplacement409)args.Operations[0];
            // Handles are hexadecimal text parsed with the invariant culture; for example "1A3"
            // becomes 419.
            ulong target = ulong.Parse(edit.Handles[0],
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            ulong source = ulong.Parse(edit.SourceHandle,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            // The success payload is built and size-checked before any native work, so an oversize
            // payload fails while the document is still unchanged.
            var output = new ModifiedEntities(
                args.OperationId,
                "committed",
                false,
                new[] { new EntityRef(
                    args.BridgeId,
                    args.DocumentId,
                    edit.Handles[0]) },
                Array.Empty<EntityRef>(),
                Array.Empty<EntityRef>(),
                Array.Empty<CopyMapping>(),
                "not_guaranteed");
            SerializedCapacity357.Check(
                output, 237568L, job.CheckCancellation);
            // The undo point opens before the native call and is closed either at tracker_close or
            // by fail.
            tracker = new McUndoPoint(false);
            tracker.Start();
            cancelBeforeNative(true);
            stage = "native_hand_over_and_cleanup";
            nativeInvoked = true;
            // The callback runs just before the hand-over: it makes the last pre-change
            // cancellation check and then sets started, so any later error is reported as an
            // unknown outcome.
            native = NativeSolidReplacement409.Invoke(
                expectedDatabase, target, source, () => {
                    cancelBeforeNative(true);
                    started = true;
                    trace("native_hand_over_begin");
                });
            nativeReturned = true;
            // The native observation may report that the hand-over began even if the callback did
            // not set the flag.
            started = started || native.HandoverStarted;
            trace("native_returned");
            Require(NativeSolidReplacement409.Completed(
                native, target, source),
                "NATIVE_SOLID_REPLACEMENT_FAILED",
                "The owning native hand-over or its exact object cleanup did not complete.");
            // From here on cancellation arrives after CAD changed, and fail treats it as an
            // unknown outcome because started is set.
            cancelBeforeNative(false);
            stage = "fresh_native_readback";
            // Reacquire every predicate and owner fact in a fresh
            // transaction after the acquisition wrapper returned.
            Verify(plan, database, job.CheckCancellation);
            // Refreshing documentation can rewrite related objects, so the full Verify is repeated
            // afterwards.
            if (documentation is not null) {
                stage = "documentation_refresh";
                DirectSolidDocumentation.RefreshAndVerify(
                    document, documentation, null, null, null);
                Verify(
                    plan, database, job.CheckCancellation);
            }
            stage = "tracker_close";
            stopTracker();
            cancelBeforeNative(false);
            // Taken after the tracker closes, this capture is the baseline the post-command check
            // compares against.
            if (documentation is not null) {
                settledDocumentation = DirectSolidDocumentation.Capture(
                    document,
                    documentation.Targets,
                    job.CheckCancellation);
            }
            // A non-nullable copy of the plan for the deferred callback.
            Plan verifiedPlan = plan;
            stage = "awaiting_post_command_verification";
            job.CheckCancellation();
            // Native replacement and composite regeneration are complete.
            // No later polling loop or UI message may observe/apply a
            // cancel here and report NotStarted after CAD changed.
            job.BeginCommit();
            // The callback runs after command finalization and uses fail as its error handler, so
            // a mismatch there still returns the standard error shape.
            return NativePostCommandVerification422.Defer(
                job,
                () => {
                    stage = "post_command_readback";
                    cancelBeforeNative(false);
                    Verify(verifiedPlan, database,
                        job.CheckCancellation);
                    if (settledDocumentation is not null) {
                        var final = DirectSolidDocumentation.Capture(
                            document,
                            settledDocumentation.Targets,
                            job.CheckCancellation);
                        // Sections must match key by key with equal counts, so an added, missing
                        // or changed section fails the check.
                        Require(
                            Equivalent(
                                settledDocumentation.Common,
                                final.Common) &&
                            settledDocumentation.Sections.Count ==
                                final.Sections.Count &&
                            settledDocumentation.Sections.All(pair =>
                                final.Sections.TryGetValue(
                                    pair.Key, out var value) &&
                                Equivalent(pair.Value, value)),
                            "NATIVE_SOLID_REPLACEMENT_MISMATCH",
                            "Documentation or source/owner data changed after command finalization.");
                    }
                    var warnings = new List<string> {
                        Warning,
                        "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."
                    };
                    if (verifiedPlan.HasAssocManager) {
                        warnings.Add(
                            "SOLID_REPLACEMENT_MANAGER_SCOPE: Actual resident owner/data/reactor identities were retained; private AssocManager evaluation is not completely observed.");
                    }
                    var result = Result.Ok(
                        job.OriginalRequestId,
                        output,
                        afterContext(),
                        warnings.ToArray());
                    // After this, fail returns the recorded result for any later error instead of
                    // reporting failure.
                    job.RecordCommit(result);
                    trace("committed_after_command_readback");
                    return result;
                }, fail);
        } catch (Exception error) {
            return fail(error);
        }
    }

    /// <summary>
    /// Ids of both bodies, their pre-change root snapshots, the source geometry the target must
    /// match, and whether the target had an association manager record.
    /// </summary>
    internal sealed record Plan(
        ObjectId Target,
        ObjectId Source,
        JsonElement TargetRoot,
        JsonElement SourceRoot,
        JsonElement SourceGeometry,
        bool HasAssocManager);
}

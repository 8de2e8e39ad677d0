/*
 * Deletes one selected terminal forming feature from a native part and reports what actually
 * changed. Execute reads a snapshot through Resolve, which checks the caller's expected terminal,
 * token, drivers and profile. It then checks the size of a projected receipt, test-sets the
 * remaining terminal, starts an undo point, optionally releases the retained profile, erases the
 * feature, sets the terminal and rebuilds. A deferred callback then runs Verify, which re-reads
 * the part and compares it with the snapshot, and Outcome builds the receipt from that
 * observation. Failure turns any exception into an error, marked unknown once native work has
 * begun, unless a commit was already recorded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Ipc;
using NanoCAD.Contracts;
using static NanoCAD.Contracts.Validation;
using JsonLog = NanoCAD.Ipc.JsonLog;

namespace NanoCADBridge;

/// <summary>
/// Stateless helper; everything a single deletion needs is passed along as the snapshot and the
/// argument objects.
/// </summary>
internal static class ModelFeatureDeletionWriter378
{
    /// <summary>
    /// Appended to every receipt, both the projected one used for sizing and the final one.
    /// </summary>
    private const string ReviewWarning =
        "NATIVE_FEATURE_DELETED: Review the resulting part through MCP capture_view, refresh history/variables and use the current body_ref. Native auxiliary cleanup can be deferred; Undo and rollback are not guaranteed.";
    /// <summary>
    /// Storage scope reported unless the metadata comparison returns the reason
    /// "exact_body_owned_metadata"; Projected also uses it.
    /// </summary>
    private const string RetiredStorageScope = "exact_surviving_body_metadata_except_proved_selected_feature_storage_retirement";
    /// <summary>
    /// Forwards to the shared state helper; the attribute tells the compiler that execution
    /// continues only when ok is true.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) => ModelFeatureDeletionState378.Need(ok, code, message);
    /// <summary>
    /// True if any operation is a deletion spec, even when mixed with others; Resolve later rejects
    /// such mixtures.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(static edit => edit is ModelFeatureDeletionSpec378);

    /// <summary>
    /// Shared by Preflight and Execute: checks the request against a fresh snapshot and returns it,
    /// throwing PRECONDITION_FAILED on any mismatch. NoInlining keeps it a separate stack frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ModelFeatureDeletionState378.Snapshot Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // A deletion must be alone in the request, so Execute and Outcome can index Operations[0]
        // directly.
        Need(args.Operations.Length == 1 && args.Operations[0] is ModelFeatureDeletionSpec378, "INVALID_OPERATION_ORDER", "Native feature deletion must be the sole operation.");
        var edit = (ModelFeatureDeletionSpec378)args.Operations[0];
        // Single() requires exactly one handle; the snapshot's Token, RemainingLast and Drivers
        // are compared below.
        var before = ModelFeatureDeletionState378.Capture(edit.Handles.Single(), edit.FeatureId, args, state, tx, cancel);
        // All four must match the caller's values: current last item, remaining terminal, deletion
        // token (case-sensitive), and the exact driver set (case-insensitive, any order). For
        // example, the drivers {a,b} against accepted {B,A} pass, but {a,b,c} fails.
        Need(before.Part.Body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase)
            && (before.RemainingLast.ToString().Equals(edit.ExpectedRemainingLastItemId, StringComparison.OrdinalIgnoreCase)
                && before.Token.Equals(edit.ExpectedDeletionToken, StringComparison.Ordinal)
                && before.Drivers.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(edit.RetirableDriverIds)),
            "PRECONDITION_FAILED", "Refresh selected feature_deletion_ids and explicitly accept its current remaining terminal and exclusive native driver retirement scope.");
        // If no profile would be retained, the caller must omit the id. Otherwise the caller must
        // supply the retained profile's current id.
        Need(before.RetainedProfile is null
            ? edit.ExpectedRetainedProfileId is null
            : string.Equals(edit.ExpectedRetainedProfileId, before.RetainedProfile.Profile.Profile.ID.ToString(), StringComparison.OrdinalIgnoreCase),
            "PRECONDITION_FAILED", "Explicitly retain the current selected profile using expected_retained_profile_id from the fresh deletion read; omit it for finishing-feature deletion.");
        return before;
    }
    /// <summary>
    /// Runs the same checks without native work; a null cancel becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel ?? (static () => { }));

    /// <summary>
    /// Builds an observation from the snapshot alone, with every list at its largest possible
    /// extent. All drivers appear as both retired and retained, and every predecessor edge except
    /// the selected feature's own is reported as changed, so the size check in Execute covers any
    /// real receipt.
    /// </summary>
    private static Observed Projected(ModelFeatureDeletionState378.Snapshot before, ModifyArguments args) => new(
        before.Part,
        new EntityRef(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF"),
        before.Drivers, before.Drivers,
        before.Part.Previous.Where(pair => !pair.Key.Equals(before.Feature.ToString(), StringComparison.OrdinalIgnoreCase))
            .Select(pair => new ModelFeatureOrderChange345(pair.Key, pair.Value, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}")).ToArray(),
        RetiredStorageScope,
        before.RetainedProfile is null ? null : ModelFeatureProfileRetention384.Describe(
            before.RetainedProfile, "unused_same_owner_profile_and_sketch_retained;_refresh_before_reuse"));

    /// <summary>
    /// Builds the success Result from an observation. With project set, it produces the sizing
    /// variant that Execute checks before any native change.
    /// </summary>
    private static Result Outcome(ModelFeatureDeletionState378.Snapshot before, ModifyArguments args, WriteJob job, ReadContext context, Observed observed, bool project = false)
    {
        var feature = new EntityRef(args.BridgeId, args.DocumentId, args.Operations[0].Handles.Single());
        var body = observed.Body;
        // Projection always reports a handle change so the receipt includes both entity arrays.
        // Otherwise the selected feature handle is compared with the observed body handle.
        var body_handle_changed = project || feature.handle != body.handle;
        var change = new ModelFeatureDeletionChange378(0, feature, body, before.Part.Body.ID.ToString(), before.Feature.ToString(), before.Kind, before.RemainingLast.ToString(),
            new[] { before.Feature.ToString() }, observed.Retired, observed.RetainedDrivers, observed.Order,
            body_handle_changed, observed.StorageScope,
            "Actual history/driver/storage scope observed at native commit. Native auxiliary cleanup can be deferred; refresh current history before another dependent edit. Undo and rollback are not guaranteed.", observed.RetainedProfile);
        var data = new ModelFeatureDeletionOutput378(args.OperationId, "committed", false, new[] { body },
            body_handle_changed ? new[] { feature } : Array.Empty<EntityRef>(), body_handle_changed ? new[] { body } : Array.Empty<EntityRef>(),
            Array.Empty<CopyMapping>(), "not_guaranteed", new[] { change });
        // Warning order: the snapshot's warnings, then either both unavailability warnings
        // (projection) or the observed part's own warnings, then the profile-retention warning if
        // present, then rollback and review.
        var warnings = before.Part.Warnings
            .Concat(project ? new[] {
                "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.",
                "SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver." } : observed.Part.Warnings)
            .Concat(before.RetainedProfile is null ? System.Array.Empty<string>() : new[] {
                "NATIVE_PROFILE_RETENTION: This erase first releases the selected extrusion/revolution's exact profile links. Retained profile/sketch/source/control data are verified at native commit; later reuse requires a fresh current profile read. Native auxiliary cleanup, Undo and rollback are not guaranteed." })
            .Concat(new[] {
                "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.", ReviewWarning });
        // Duplicate warnings are removed using ordinal comparison, keeping the first occurrence.
        return Result.Ok(job.OriginalRequestId, data, context, warnings.Distinct(StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// Throws if the serialized Result would exceed the transport limit. It is used both before
    /// erase, on the projection, and after verification, on the real receipt.
    /// </summary>
    private static void ResultBytes(Result result, Action cancel)
    {
        cancel();
        // The size is measured with the same Wire.Json options used for the response itself.
        Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245_760,
            "RESPONSE_LIMIT_EXCEEDED", "The complete native deletion receipt exceeds the transport byte budget; no erase is started for an unreportable scope.");
    }
    /// <summary>
    /// Runs after the native command. It re-reads the part and computes every comparison before
    /// raising errors, so any failure's diagnostics carry all results. It throws DomainException on
    /// the first failed Require and returns the observation otherwise.
    /// </summary>
    private static Observed Verify(ModelFeatureDeletionState378.Snapshot before, ModifyArguments args, DocumentState state, Action cancel, Action<EntityRef> current)
    {
        ObjectId raw; ModelFeatureReorderState345.Snapshot after; Dictionary<string, string> bindings;
        ModelFeatureProfileRetention384.Binding? retained_profile = null;
        var body = before.Part.Body;
        // A new transaction, separate from the one Resolve used, so the read reflects the
        // committed rebuild.
        using (var tx = state.Document.Database.TransactionManager.StartTransaction())
        {
            raw = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
            var current_ref = new EntityRef(args.BridgeId, args.DocumentId, NormalizeHandle(raw.Handle.ToString()));
            // Reports the current body reference before any check can fail, so Failure in Execute
            // can include it in its diagnostics.
            current(current_ref);
            after = ModelFeatureReorderState345.Capture(body, raw, args, state, tx, cancel, true, default, true);
            bindings = ModelFeatureDeletionMetadata383.Bindings(after, state, tx, cancel);
            if (before.RetainedProfile is not null)
                retained_profile = ModelFeatureProfileRetention384.Verify(before.RetainedProfile, after, before.Feature, state, tx, cancel);
        }
        // The expected history is the snapshot contents minus the selected feature.
        var expected_contents = before.Part.Contents.Where(id => id != before.Feature).ToHashSet();
        // The only entity allowed to disappear is the old body representation, and the only one
        // allowed to appear is the current one.
        var inventory = before.Part.Inventory.Except(after.Inventory).All(id => id == before.Part.Representation)
            && after.Inventory.Except(before.Part.Inventory).All(id => id == raw);
        // The length check rejects duplicates in the after contents, which SetEquals alone would
        // accept.
        var history = expected_contents.SetEquals(after.Contents) && after.Contents.Length == expected_contents.Count;
        // Drivers still listed as variables count as retained; the rest count as retired. Both
        // keep the snapshot's driver order.
        var variables = after.Preserved.GetProperty("variables").EnumerateArray().Select(static value => value.GetProperty("mc_id").GetString()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var retired = before.Drivers.Where(id => !variables.Contains(id)).ToArray();
        var retained = before.Drivers.Where(variables.Contains).ToArray();
        var expected_design = ModelFeatureDeletionState378.ExpectedDesign(before, retired, cancel);
        var constraints = before.Part.Constraints.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(after.Constraints.Keys)
            && before.Part.Constraints.All(pair => { cancel(); return ModelSketchConstraintObservation353.Equivalent(pair.Value, after.Constraints[pair.Key], cancel); });
        var terminal = body.ID.ToString() == before.Part.Preserved.GetProperty("body").GetString()
            && before.Part.NativeDocument == after.NativeDocument
            && body.LastPartItemID == before.RemainingLast
            && after.Views.LastHistoryItem == before.RemainingLast && !after.Views.HasFollowers;
        // The selected feature must have been the last forming feature; the after order must equal
        // the before order with its final element dropped.
        var order = after.Features.AsSpan().SequenceEqual(before.Part.Features[..^1], StringComparer.OrdinalIgnoreCase);
        var order_changes = new List<ModelFeatureOrderChange345>();
        // Exactly one predecessor entry, the selected feature's, must disappear.
        var previous = before.Part.Previous.Count == after.Previous.Count + 1;
        foreach (var pair in before.Part.Previous)
        {
            cancel();
            if (pair.Key.Equals(before.Feature.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
            // Edges that pointed at the deleted feature must now point at the remaining terminal.
            // For example, X→F with F deleted and R remaining must become X→R; all other edges
            // stay unchanged.
            var expected = pair.Value is not null
                && pair.Value.Equals(before.Feature.ToString(), StringComparison.OrdinalIgnoreCase)
                ? before.RemainingLast.ToString() : pair.Value;
            if (!after.Previous.TryGetValue(pair.Key, out var observed) || !string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase)) previous = false;
            // Records any key whose predecessor differs, including one missing afterwards
            // (observed is then null).
            if (!string.Equals(pair.Value, observed, StringComparison.OrdinalIgnoreCase))
                order_changes.Add(new ModelFeatureOrderChange345(pair.Key, pair.Value, observed));
        }
        // Display properties must be byte-identical in their raw JSON text.
        var display = before.Part.Properties.GetRawText() == after.Properties.GetRawText();
        var metadata = ModelFeatureDeletionMetadata383.Retained(before.Part.BodyMetadata, after.BodyMetadata, expected_design, after.Preserved, before.Storage,
            bindings,
            NormalizeHandle(before.Part.Representation.Handle.ToString()), NormalizeHandle(raw.Handle.ToString()), cancel,
            out var storage_reason, out var normalized_before, out var normalized_design);
        var design = ModelFeatureReorderState345.Equivalent(normalized_design, after.Preserved, cancel);
        // Only the exact body-owned outcome is reported as such; any other reason reports the
        // retirement scope.
        var actual_storage_scope = storage_reason == "exact_body_owned_metadata" ? storage_reason : RetiredStorageScope;
        var actual_critical = ModelFeatureDeletionState378.Critical(after, ModelProfileDiscovery348.OwnerDocument(body, state), cancel);
        var expected_critical = ModelFeatureProfileRetention384.ExpectedCritical(before.Dependencies.GetProperty("retained_critical_inputs"), before.RetainedProfile, before.Feature, cancel);
        var critical = ModelFeatureReorderState345.Equivalent(expected_critical, actual_critical, cancel);
        // Checks run in this order, so the first failing group decides the error code.
        Require(inventory && history, "MODEL_STATE_UNAVAILABLE", "Native erase changed another entity or history identity outside the explicit selected feature scope.");
        Require(display, "MODEL_STATE_UNAVAILABLE", "Native erase changed the body display properties.");
        Require(metadata, "MODEL_STATE_UNAVAILABLE", "Native erase changed unrelated body fields/XData/reactors/owned data; selected typed storage retirement is the only admitted metadata delta.");
        Require(terminal && order && previous, "MODEL_ORDER_MISMATCH", "Native erase did not retain the requested remaining terminal and complete forming order.");
        Require(design && constraints && critical, "MODEL_STATE_UNAVAILABLE", "Native erase changed a retained source, profile/sketch, peer feature, variable/formula, owner, critical input or available constraint observation.");
        // A null lookup is accepted; an item still present must report the Erased status.
        var flag = before.Feature.GetObjectOfType<HistoryItem>();
        Require(flag is null || flag.Status.ToString() == "Erased", "NATIVE_ERASE_FAILED", "The selected native forming feature remains active after erase.");
        return new Observed(after, new EntityRef(args.BridgeId, args.DocumentId, NormalizeHandle(raw.Handle.ToString())), retired, retained, order_changes.ToArray(), actual_storage_scope,
            retained_profile is null ? null : ModelFeatureProfileRetention384.Describe(retained_profile, "unused_same_owner_profile_and_sketch_retained;_refresh_before_reuse"));

        // Builds diagnostics only when a check fails.
        void Require(bool ok, string code, string message)
        {
            if (!ok) throw new DomainException(code, message, false, Diagnostics());
        }

        // Captures the current values of raw and after, so it is only called after both are
        // assigned above.
        object Diagnostics() => new
        {
            diagnostics = ModelRepresentationDiagnostics377.Describe(new ModelRepresentationDiagnostics377.Identity("delete_model_feature",
                    body.ID.ToString(), before.Part.Representation.Handle.ToString(), raw.Handle.ToString(),
                    before.Part.NativeDocument, after.NativeDocument,
                    before.Part.Preserved.GetProperty("variables_owner").GetString(), after.Preserved.GetProperty("variables_owner").GetString(),
                    before.Part.BodyMetadata.GetProperty("root").GetProperty("owner").GetString(), after.BodyMetadata.GetProperty("root").GetProperty("owner").GetString(),
                    before.Part.BodyMetadata.GetProperty("owned").GetArrayLength(), after.BodyMetadata.GetProperty("owned").GetArrayLength()),
                new[] {
                    new ModelRepresentationDiagnostics377.Comparison("body_metadata", metadata, "only proved selected retired tree and its incoming reactors; all other stored data exact",
                        normalized_before, after.BodyMetadata, storage_reason),
                    new ModelRepresentationDiagnostics377.Comparison("body_display", display, "exact retained display",
                        before.Part.Properties, after.Properties, null),
                    new ModelRepresentationDiagnostics377.Comparison("retained_design", design, "selected feature/accepted exclusive drivers removed; exact selected profile backlink released; exact proved retired storage reactors normalized in current-bound shadows",
                        normalized_design, after.Preserved, null),
                    new ModelRepresentationDiagnostics377.Comparison("history", history, "exact selected feature removal",
                        Wire.Element(expected_contents.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal)),
                        Wire.Element(after.Contents.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal)), null),
                    new ModelRepresentationDiagnostics377.Comparison("inventory", inventory, "unique current body replacement only", null, null, null),
                    new ModelRepresentationDiagnostics377.Comparison("constraints", constraints, "same actual available observations; no solver evaluation", null, null, null),
                    new ModelRepresentationDiagnostics377.Comparison("terminal", terminal, "exact requested remaining native terminal",
                        Wire.Element(before.RemainingLast.ToString()), Wire.Element(body.LastPartItemID.ToString()), null),
                    new ModelRepresentationDiagnostics377.Comparison("forming_order", order, "remove selected terminal only",
                        Wire.Element(before.Part.Features[..^1]), Wire.Element(after.Features), null),
                    new ModelRepresentationDiagnostics377.Comparison("predecessors", previous, "remove selected assigned predecessor edge only", null, null, null),
                    new ModelRepresentationDiagnostics377.Comparison("retained_critical_inputs", critical, "same actual critical inputs of every retained item/body",
                        expected_critical, actual_critical, null)
                }, cancel),
            storage = before.Storage,
            retired,
            retained
        };
    }

    /// <summary>
    /// Runs the whole deletion. The native erase runs synchronously, and verification plus commit
    /// recording are deferred until after the command. Any exception before the deferral is
    /// returned through Failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // stage records the last checkpoint for error diagnostics; started becomes true once the
        // undo point begins, which is the point where native changes can exist.
        string stage = "preparation"; ModelFeatureDeletionState378.Snapshot? before = null; EntityRef? current = null;
        McUndoPoint? tracker = null; bool started = false;
        void Stage(string value) { stage = value; log.Write(job.Operation, job.OriginalRequestId, "model_feature_deletion_checkpoint", 0, value, job.OperationId); }
        // The atomic exchange lets the commit path and Failure both call Stop while stopping and
        // disposing the undo point at most once. Dispose runs even if Stop throws.
        void Stop()
        {
            var value = Interlocked.Exchange(ref tracker, null);
            if (value is null) return;
            try { value.Stop(); }
            finally { value.Dispose(); }
        }
        // Converts an exception into the job's error result. It also receives deferred
        // verification failures.
        Result Failure(Exception error)
        {
            // Once RecordCommit has stored a result, any later failure returns that committed
            // receipt instead.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? stop_error = null;
            try { Stop(); }
            catch (Exception stop) { stop_error = stop; }
            // The outcome is unknown after the undo point started, when stopping it threw, or when
            // the error already said so. Otherwise the error code passes through and the receipt
            // says "not_started".
            bool unknown = started || stop_error is not null || error is DomainException { Error.code: "WRITE_OUTCOME_UNKNOWN" };
            var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_FEATURE_DELETION_FAILED";
            var diagnostics = ModelRepresentationDiagnostics377.Error(code,
                stage, error.Message,
                before?.Part.Body.ID.ToString(), before?.Feature.ToString(), stop_error?.Message,
                new
                {
                    current,
                    details = error is DomainException typed ? (object?)typed.Error.details : null,
                    scope = "Actual history/driver/storage scope observed at native commit. Native auxiliary cleanup can be deferred; refresh current history before another dependent edit. Undo and rollback are not guaranteed."
                },
                before?.Part.Representation.Handle.ToString());
            // An unknown outcome replaces the message with a fixed one, whatever the underlying
            // error said.
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown ? "Native feature deletion is unverified; inspect the current model before a dependent write. No rollback is claimed." : error.Message,
                unknown ? "unknown" : "not_started", context, diagnostics);
        }
        try
        {
            // The snapshot is read in its own short transaction, which is disposed before any
            // native change.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                before = Resolve(args, state, tx, job.CheckCancellation);
            NativeModelHistory421.EnsureAvailable();
            // Rejects oversized receipts before anything is erased.
            ResultBytes(Outcome(before, args, job, context, Projected(before, args), true), job.CheckCancellation);
            var terminal = before.RemainingLast.GetObjectOfType<HistoryItem>();
            Need(terminal is not null && terminal.ID == before.RemainingLast, "MODEL_STATE_UNAVAILABLE", "The explicitly retained terminal disappeared before native eligibility observation.");
            // The terminal lookup and this checkpoint happen before any undo point, so a failure
            // here is reported as not started.
            Stage("native_terminal_try_only"); job.CheckCancellation();
            // The first call uses true, the try-only request named by the stage. Its answer is
            // checked only after the part is confirmed unchanged.
            var retain = terminal.SetAsLastPartItem(true);
            try
            {
                using var verify = state.Document.Database.TransactionManager.StartTransaction();
                Need(ModelFeatureDeletionState378.Capture(args.Operations[0].Handles.Single(), before.Feature.ToString(), args, state, verify, job.CheckCancellation).Token == before.Token,
                    "PRECONDITION_FAILED", "Native TryOnly changed the complete observed part state.");
            }
            catch (DomainException error)
            {
                // If the part can no longer be shown unchanged, the outcome is reported as
                // unknown, even though no undo point has started.
                throw new DomainException("WRITE_OUTCOME_UNKNOWN", "Native TryOnly did not retain the complete observed part state.", false,
                    ModelRepresentationDiagnostics377.Error(error.Error.code, "native_terminal_try_only_verification", error.Message,
                        before.Part.Body.ID.ToString(), before.Feature.ToString(), null, error.Error.details, before.Part.Representation.Handle.ToString()));
            }
            // A rejection is raised only after the state check above has shown the part unchanged.
            Need(retain, "NATIVE_TERMINAL_REJECTED", "Native dependency rules refuse the explicitly retained remaining terminal; erase was not started."); job.CheckCancellation();
            // started is set right after Start, so every failure from here on is reported as
            // unknown.
            tracker = new McUndoPoint(false); tracker.Start(); started = true;
            var feature = before.Feature.GetObjectOfType<HistoryItem>();
            Need(feature is not null && feature.ID == before.Feature, "MODEL_STATE_UNAVAILABLE", "The selected terminal disappeared before erase.");
            if (before.RetainedProfile is not null)
            {
                Stage("native_selected_profile_release");
                // Runs before the erase, so the retained profile is released from the feature
                // first.
                ModelFeatureProfileRetention384.Release(before.RetainedProfile, before.Feature, job.CheckCancellation);
            }
            Stage("native_erase_before");
            // Erase goes through the underlying database entity of the history item.
            Need(((McEntity)feature).DbEntity.Erase(), "NATIVE_ERASE_FAILED", "Native erase refused the selected terminal forming feature.");
            // After the erase, the retained item must still belong to the same body and must
            // accept becoming the last part item (false, unlike the try-only call).
            Need((before.RemainingLast.GetObjectOfType<HistoryItem>() is { } remaining && remaining.HostSolidID == before.Part.Body.ID && remaining.SetAsLastPartItem(false)),
                "NATIVE_TERMINAL_REJECTED", "Native erase did not permit the explicitly retained remaining terminal.");
            // Objects are updated before and after the rebuild; cancellation is checked between
            // the first update and the rebuild.
            Stage("native_update_before"); McObjectManager.UpdateAll();
            job.CheckCancellation();
            Need(NativeModelHistory421.Rebuild(before.Part.Body), "MODEL_UPDATE_FAILED", "Native part rebuild failed after feature deletion.");
            McObjectManager.UpdateAll(); Stage("native_rebuild_returned");
            // Commit begins and the undo point stops before verification, so verification observes
            // the finished command.
            job.BeginCommit(); Stop();
            // Verification, the final size check and RecordCommit run later inside the deferred
            // callback. Any exception there goes to Failure, which then sees started as true.
            return NativePostCommandVerification422.Defer(job,
                () => { var verified = Verify(before, args, state, job.CheckCancellation, value => current = value);
                    Stage("deletion_verified_after_command");
                    var data = Outcome(before, args, job, context, verified);
                    ResultBytes(data, job.CheckCancellation);
                    job.RecordCommit(data); Stage("commit_recorded");
                    return data; },
                Failure);
        }
        catch (Exception error) { return Failure(error); }
    }

    /// <summary>
    /// Verify's result and Projected's sizing variant. RetainedProfile is null when no profile is
    /// retained.
    /// </summary>
    private sealed record Observed(ModelFeatureReorderState345.Snapshot Part, EntityRef Body, string[] Retired, string[] RetainedDrivers, ModelFeatureOrderChange345[] Order, string StorageScope, ModelFeatureDeletionProfile384 RetainedProfile);
}

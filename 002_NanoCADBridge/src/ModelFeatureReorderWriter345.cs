/*
 * Moves one forming feature in a MultiCAD part's history so that it follows a chosen predecessor,
 * then checks that the rebuilt part matches a plan made beforehand. Execute first calls Resolve in
 * a short read transaction. Resolve checks scope, layer, identity and the caller's expected
 * history state, takes a Snapshot of the part, plans the complete forming order and records the
 * dependents of the two features. Execute then opens a native undo point and sets the feature's
 * predecessor. Verify takes a second Snapshot in a new transaction and compares it with the first,
 * throwing DomainException with per-check diagnostics on any mismatch. Outcome and ResultBytes
 * then build and size-check the receipt before the commit is recorded; Preflight runs only
 * Resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using static NanoCADBridge.ModelFeatureReorderState345;

namespace NanoCADBridge
{
    // Per-part native forming-feature repositioning. The caller supplies only the selected history
    // item, its native predecessor and the complete desired sequence; the result is verified against
    // a snapshot of the part captured before the move.
    internal static class ModelFeatureReorderWriter345
    {
        /// <summary>
        /// Appended to every successful result by Outcome, after all other warnings.
        /// </summary>
        private const string ReviewWarning = "NATIVE_FEATURE_ORDER_CHANGED: Inspect the rebuilt part and linked drawings through MCP capture_view; refresh history and use the returned current body_ref before another edit.";
        /// <summary>
        /// Added when the JSON inventory of downstream dependents differs between the two
        /// snapshots, and always in projected mode.
        /// </summary>
        private const string DependentWarning = "NATIVE_ORDER_REACTOR_OBSERVATION: Native reactor-derived downstream sets changed with the requested order. Their current IDs remain owned by this retained part; explicit source/profile/support/driver relationships were preserved independently.";

        /// <summary>
        /// The attribute tells the compiler that control does not continue when ok is false, so
        /// values checked by Need count as non-null afterwards.
        /// </summary>
        private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) => ModelFeatureReorderState345.Need(ok, code, message);

        /// <summary>
        /// Matches if any operation is a reorder spec; Resolve later rejects the request unless it
        /// is the only operation.
        /// </summary>
        internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is ModelFeatureReorderSpec345);

        /// <summary>
        /// Holds everything resolved before the native move for reuse by Verify, Change and
        /// Outcome. Dependents is the pre-move JSON inventory. TerminalChanged means the planned
        /// last forming feature differs from the part's current last model item.
        /// </summary>
        private sealed record Binding(
            ModelFeatureReorderSpec345 Edit,
            Snapshot Before,
            McObjectId Feature,
            McObjectId Predecessor,
            string[] ExpectedOrder,
            JsonElement Dependents,
            McObjectId ResultingLast,
            bool TerminalChanged);

        /// <summary>
        /// Builds one record per selected history item, listing its direct and full dependents. It
        /// also requires every dependent to belong to this part: the part itself, a follower-owned
        /// object, or a history item hosted by the same body. Any other dependent fails with
        /// DEPENDENCY_OWNERSHIP_MISMATCH.
        /// </summary>
        private static JsonElement Dependents(McObjectId[] selected, Snapshot before, System.Action cancel)
        {
            // Dependents are accepted against the snapshot's contents plus the body itself, not
            // the whole document.
            var retained = before.Contents.ToHashSet();
            retained.Add(((McObject)before.Body).ID);
            var items = new List<object>();
            var budget = new ModelInventoryBudget(cancel);
            foreach (var id in selected)
            {
                cancel();
                // The selected item is looked up again on each call, so a feature deleted between
                // snapshots fails here.
                var item = id.GetObjectOfType<HistoryItem>();
                Need(item is not null, "MODEL_STATE_UNAVAILABLE", "Selected history item disappeared.");
                var direct = ((McEntity)item).GetDependent();
                var all = item.GetAllDependent(false);
                // A null list from either native call is rejected rather than treated as having no
                // dependents.
                Need(direct is not null && all is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "Native downstream ownership is unknown; refresh the selected features' dependencies before reordering.");
                ModelInventoryBudget.Ids(direct, cancel);
                ModelInventoryBudget.Ids(all, cancel);
                // The full list is walked before the direct list; an id in both is checked twice,
                // which changes no result.
                foreach (var candidate in all.Concat(direct))
                {
                    cancel();
                    Need(!candidate.IsNull && (retained.Contains(candidate) || ModelViewFollowers.OwnsDependent(before.Views, candidate)),
                        "DEPENDENCY_OWNERSHIP_MISMATCH", "A selected feature has a dependent outside this retained part history.");
                    // The body and follower-owned dependents are accepted without the HostSolidID
                    // check that applies to the remaining history items.
                    if (candidate == ((McObject)before.Body).ID || ModelViewFollowers.OwnsDependent(before.Views, candidate))
                    {
                        continue;
                    }
                    var dependent = candidate.GetObjectOfType<HistoryItem>();
                    Need(dependent is not null && dependent.HostSolidID == ((McObject)before.Body).ID,
                        "DEPENDENCY_OWNERSHIP_MISMATCH", "A selected feature has an unclassified or foreign native dependent.");
                }
                // Both id lists are sorted ordinally, so equal sets give identical raw JSON.
                // Verify and Outcome depend on this when they compare GetRawText results.
                var value = new
                {
                    owner = id.ToString(),
                    direct = direct.Select(value => value.ToString()).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                    all = all.Select(value => value.ToString()).OrderBy(value => value, StringComparer.Ordinal).ToArray()
                };
                // The per-item budget accumulates across the loop, so many small records can still
                // exceed it together.
                budget.Add(value);
                items.Add(value);
            }
            var element = Wire.Element(items);
            // The serialized array is also checked on its own against a fresh budget.
            new ModelInventoryBudget(cancel).Add(element);
            return element;
        }

        /// <summary>
        /// Runs every read-only check shared by Preflight and Execute. It throws at the first unmet
        /// condition and changes nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Binding Resolve(ModifyArguments args, DocumentState state, Transaction tx, System.Action cancel)
        {
            // Reordering cannot be combined with other edits in one request.
            Need(args.Operations.Length == 1 && args.Operations[0] is ModelFeatureReorderSpec345,
                "INVALID_OPERATION_ORDER", "Native feature reorder must be the sole operation.");
            Need(args.TargetSpace == "model", "OUT_OF_SCOPE", "Native feature reorder requires Model Space.");
            // Only checks that the MultiCAD assemblies are already loaded in this AppDomain,
            // comparing names without case; it never loads them.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(value => value.GetName().Name!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");

            var edit = (ModelFeatureReorderSpec345)args.Operations[0];
            // Passes null for the native document; Verify later passes the document recorded in
            // the before snapshot.
            var document = ModelFeatureReorderState345.Scope(state, tx, null);
            // Single throws unless exactly one handle was supplied.
            var representation = CadStructureWriter.Find(state.Document.Database, edit.Handles.Single());
            var solid = tx.GetObject(representation, OpenMode.ForRead) as Solid3d;
            // The exact type comparison rejects objects derived from Solid3d as well as
            // non-solids.
            Need(solid is not null && solid.GetType() == typeof(Solid3d), "UNSUPPORTED_ENTITY_TYPE", "Select one existing native part representation.");
            var layer = (LayerTableRecord)tx.GetObject(solid.LayerId, OpenMode.ForRead);
            // The layer must be unlocked, not dependent, not frozen and switched on.
            Need(!layer.IsLocked && !layer.IsDependent && !layer.IsFrozen && !layer.IsOff, "LAYER_UNAVAILABLE", "The selected part layer is unavailable for editing.");
            var identity = McObjectId.FromHandle(representation.Handle.Value, ((McObject)document).ID);
            var body = identity.GetObjectOfType<Mc3dSolid>();
            Need(body is not null && ((McObject)body).ID == identity, "OBJECT_IDENTITY_MISMATCH", "The selected handle is not the current native part identity.");
            // Optimistic check: the caller's last_item_id must still match, compared as
            // case-insensitive strings.
            var last = body.LastPartItemID;
            Need(last.ToString().Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
                "PRECONDITION_FAILED", "The part's last_item_id changed; refresh history before reordering.");

            // The before snapshot is taken first; the next check then confirms that the selected
            // handle is the body's unique current representation.
            var before = Capture(body, representation, args, state, tx, cancel);
            Need(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == representation,
                "OBJECT_IDENTITY_MISMATCH", "Select the unique current native representation.");
            // Feature and predecessor ids are resolved only within the snapshot's contents. Ids
            // not found come back as Null and are rejected by the next check.
            var feature = Id(edit.FeatureId, before, cancel);
            var predecessor = Id(edit.PredecessorId, before, cancel);
            var item = feature.GetObjectOfType<HistoryItem>();
            var previousItem = predecessor.GetObjectOfType<HistoryItem>();
            Need(!feature.IsNull && !predecessor.IsNull && item is not null && previousItem is not null && Forming(feature) && Forming(predecessor)
                && item.HostSolidID == ((McObject)body).ID && previousItem.HostSolidID == ((McObject)body).ID,
                "OUT_OF_SCOPE", "Select two retained forming features owned by this same part.");
            // A second optimistic check, this time on the feature's current native predecessor.
            Need(item.OrderObjBefore.ToString().Equals(edit.ExpectedCurrentPredecessorId, StringComparison.OrdinalIgnoreCase),
                "PRECONDITION_FAILED", "The selected feature's native predecessor changed; refresh history.");
            // Plans the complete forming sequence after the move. The last argument is true only
            // when the caller stated the resulting last item.
            var order = ModelFeatureReorderPlanning345.MoveAfter(before.Features, edit.FeatureId, edit.PredecessorId, cancel,
                edit.ExpectedResultingLastItemId is not null);
            var resultingLast = Id(order[^1], before, cancel);
            // Example: if the planned sequence ends in B while the part's current last model item
            // is C, the move changes the terminal.
            var terminalChanged = resultingLast != before.Views.LastModelItem;
            if (edit.ExpectedResultingLastItemId is not null)
            {
                Need(resultingLast.ToString().Equals(edit.ExpectedResultingLastItemId, StringComparison.OrdinalIgnoreCase),
                    "PRECONDITION_FAILED", "The requested resulting terminal does not match the complete planned native forming sequence.");
            }
            if (terminalChanged)
            {
                // A terminal change is allowed only when the caller named the resulting last item
                // explicitly and the part has no view followers. The last history item must also
                // equal the last model item, which in turn must be the snapshot's final forming
                // feature.
                Need(edit.ExpectedResultingLastItemId is not null && !before.Views.HasFollowers
                    && before.Views.LastHistoryItem == before.Views.LastModelItem
                    && before.Views.LastModelItem.ToString().Equals(before.Features[^1], StringComparison.OrdinalIgnoreCase),
                    "OUT_OF_SCOPE", "Terminal-changing reorder requires explicit resulting-last intent and no retained drawing-view followers or nonforming terminal; their marker-preservation adapter is separate.");
            }
            // Captured before any write, so Verify and Outcome can compare the dependents of both
            // features.
            var dependents = Dependents(new[] { feature, predecessor }, before, cancel);
            return new Binding(edit, before, feature, predecessor, order, dependents, resultingLast, terminalChanged);
        }

        /// <summary>
        /// Runs every check and discards the Binding; failures surface as exceptions. A missing
        /// cancel callback becomes a no-op.
        /// </summary>
        internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, System.Action? cancel = null) =>
            Resolve(args, state, tx, cancel ?? (() => { }));

        /// <summary>
        /// Resolves in its own read transaction, moves the selected feature after its requested
        /// predecessor under one native undo point, verifies the rebuilt part against the planned
        /// order and records the receipt. Once the native move starts a failure is reported as an
        /// unknown outcome.
        /// </summary>
        internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        {
            // Carries the current stage for the checkpoint log and error details, and the undo
            // point so the catch block can release it.
            var progress = new WriteProgress { stage = "preparation", log = log, job = job };
            // Set just before the native call; from then on any failure is reported as
            // WRITE_OUTCOME_UNKNOWN instead of not_started.
            var started = false;
            try
            {
                Binding binding;
                // The read transaction is disposed before the undo point opens, so the native move
                // runs outside it.
                using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                    binding = Resolve(args, state, tx, job.CheckCancellation);
                Checkpoint("undo_point", ref progress);
                // The undo point is stored in progress before Start, so ReleaseTracker in the
                // catch block can still stop and dispose it.
                progress.tracker = new McUndoPoint(false);
                progress.tracker.Start();
                Checkpoint("native_reorder", ref progress);
                started = true;
                var item = binding.Feature.GetObjectOfType<HistoryItem>();
                // A rejected predecessor throws here, but because started is already true it is
                // reported as an unknown outcome.
                Need(item is not null && item.SetOrderObjBefore(binding.Predecessor, false), "MODEL_UPDATE_FAILED", "Native feature predecessor was rejected.");
                Checkpoint("verification", ref progress);
                var after = Verify(binding, args, state, job.CheckCancellation, true);
                var result = Outcome(binding, args, job, context, after, job.CheckCancellation);
                // The receipt is serialized and size-checked before BeginCommit, so an oversized
                // receipt fails before a commit is recorded.
                ResultBytes(result, job.CheckCancellation);
                Checkpoint("commit", ref progress);
                job.BeginCommit();
                // The undo point is closed between BeginCommit and RecordCommit.
                ReleaseTracker(ref progress);
                job.RecordCommit(result);
                return result;
            }
            catch (Exception error)
            {
                // Once a result has been recorded, a later exception still returns that committed
                // result.
                if (job.CommittedResult is { } committed) return committed;
                Exception? trackerFailure = null;
                // A failure to release the undo point is captured, not rethrown, and it alone
                // makes the outcome unknown.
                try { ReleaseTracker(ref progress); }
                catch (Exception failure) { trackerFailure = failure; }
                // The code comes from the domain error, from cancellation, or falls back to
                // MODEL_UPDATE_FAILED; when the outcome is unknown it goes only into the details.
                var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
                var unknown = started || trackerFailure is not null;
                return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                        unknown ? "Native feature reorder started; inspect the current part history before another edit. No rollback is claimed." : error.Message,
                        unknown ? "unknown" : "not_started", context,
                        new { code, stage = progress.stage, error = error.Message, tracker_failure = trackerFailure?.Message, error_details = (error as DomainException)?.Error.details })
                    with { warnings = ["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."] };
            }
        }

        /// <summary>
        /// Builds the per-edit change record. Predecessor links are walked in ordinal key order,
        /// and only links whose value differs after the move are kept. In projected mode every link
        /// is listed, with the all-F value as its new value, and the handle and terminal come from
        /// the plan rather than from an after snapshot.
        /// </summary>
        private static ModelFeatureReorderChange345 Change(Binding binding, ModifyArguments args, Snapshot after, System.Action cancel, bool project = false)
        {
            var changedPrevious = new List<ModelFeatureOrderChange345>();
            foreach (var previous in binding.Before.Previous.OrderBy(value => value.Key, StringComparer.Ordinal))
            {
                cancel();
                var now = project ? "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}" : after.Previous[previous.Key];
                if (project || previous.Value != now)
                {
                    changedPrevious.Add(new ModelFeatureOrderChange345(previous.Key, previous.Value, now));
                }
            }
            var source = new EntityRef(args.BridgeId, args.DocumentId, ((ModelFeatureReorderSpec345)binding.Edit).Handles.Single());
            // The current handle is normalized before it is compared with the request's source
            // handle; a difference marks the representation as replaced.
            var current = new EntityRef(args.BridgeId, args.DocumentId,
                project ? "FFFFFFFFFFFFFFFF" : Validation.NormalizeHandle(after.Representation.Handle.ToString()));
            // Reports the body id, the feature, both the requested and the previously expected
            // predecessor, the resulting last item, the replaced flag and the changed links.
            return new ModelFeatureReorderChange345(0, source, current, ((McObject)binding.Before.Body).ID.ToString(), binding.Feature.ToString(),
                binding.Predecessor.ToString(), ((ModelFeatureReorderSpec345)binding.Edit).ExpectedCurrentPredecessorId,
                (project && binding.TerminalChanged ? binding.ResultingLast : after.Body.LastPartItemID).ToString(),
                project || source.handle != current.handle, changedPrevious.ToArray());
        }

        /// <summary>
        /// Wraps the change in a committed output whose only affected entity is the body. Created
        /// and deleted lists are filled only when the representation was replaced.
        /// </summary>
        private static Result Outcome(Binding binding, ModifyArguments args, WriteJob job, ReadContext context, Snapshot after, System.Action cancel, bool project = false)
        {
            var change = Change(binding, args, after, cancel, project);
            var body = change.body_ref;
            var replaced = change.source_representation_replaced;
            var output = new ModelFeatureReorderOutput345(args.OperationId, "committed", false, new[] { body },
                replaced ? new[] { change.source } : System.Array.Empty<EntityRef>(),
                replaced ? new[] { body } : System.Array.Empty<EntityRef>(), System.Array.Empty<CopyMapping>(), "not_guaranteed", new[] { change });
            // Outside projected mode the dependents are inventoried again from the after snapshot,
            // so that changes in raw JSON trigger DependentWarning.
            var dependents = project ? binding.Dependents : Dependents(
                new[] { binding.Feature, binding.Predecessor }, after, cancel);
            // Warnings come from both snapshots plus the conditional ones, with the rollback and
            // review warnings last; Distinct drops exact duplicates.
            return Result.Ok(job.OriginalRequestId, output, context, binding.Before.Warnings.Concat(after.Warnings)
                .Concat(project ? new[] { "NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.", DependentWarning } : binding.Dependents.GetRawText() != dependents.GetRawText() ? new[] { DependentWarning } : System.Array.Empty<string>())
                .Append("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.")
                .Append(ReviewWarning).Distinct(StringComparer.Ordinal).ToArray());
        }

        // Mandatory pre-commit envelope gate: an already-written native movement cannot return a
        // successful change by failing JSON serialization afterwards.
        private static void ResultBytes(Result result, System.Action cancel)
        {
            cancel();
            // 245760 bytes is 240 × 1024, measured on the exact UTF-8 serialization used for the
            // wire.
            Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245760, "RESPONSE_LIMIT_EXCEEDED",
                "The complete native reorder receipt exceeds the transport byte budget; reduce the requested scope before a write.");
        }

        /// <summary>
        /// Re-reads the part in a fresh transaction and checks it against the plan. With reordered
        /// true it expects the planned order and the requested predecessor. With false it expects
        /// the before order and unchanged links. Checks are evaluated in full first and then
        /// enforced in a fixed order, so the first failing check sets the error code.
        /// </summary>
        private static Snapshot Verify(Binding binding, ModifyArguments args, DocumentState state, System.Action cancel, bool reordered)
        {
            using var tx = state.Document.Database.TransactionManager.StartTransaction();
            ModelFeatureReorderState345.Scope(state, tx, binding.Before.NativeDocument);
            // The current representation is looked up again, because the rebuild may replace the
            // handle held in the before snapshot.
            var current = ModelHistoryEditGuard.CurrentRepresentation(binding.Before.Body, state, tx, cancel);
            var after = Capture(binding.Before.Body, current, args, state, tx, cancel);
            // Only one top-level swap is allowed: the current representation may replace the prior
            // one, and nothing else may appear or vanish. Example: before {R1, X}, after {R2, X}
            // with R2 current passes; after {R2, X, Y} fails.
            var inventory = after.Inventory.Contains(current)
                && (current == binding.Before.Representation || !after.Inventory.Contains(binding.Before.Representation))
                && after.Inventory.Except(binding.Before.Inventory).All(id =>
                {
                    cancel();
                    return id == current;
                })
                && binding.Before.Inventory.Except(after.Inventory).All(id =>
                {
                    cancel();
                    return id == binding.Before.Representation;
                });
            // Display properties and body metadata must match exactly as raw JSON text.
            var display = binding.Before.Properties.GetRawText() == after.Properties.GetRawText();
            var metadata = binding.Before.BodyMetadata.GetRawText() == after.BodyMetadata.GetRawText();
            // The expected last item is the planned one only when a terminal change was approved;
            // otherwise it is the last history item from before.
            var expectedLast = reordered && binding.TerminalChanged ? binding.ResultingLast : binding.Before.Views.LastHistoryItem;
            var actualLast = after.Body.LastPartItemID;
            var terminal = actualLast == expectedLast;
            var preserved = ModelFeatureReorderState345.Preserved(binding.Before, after, expectedLast, cancel);
            var order = after.Features.SequenceEqual(reordered ? binding.ExpectedOrder : binding.Before.Features, StringComparer.OrdinalIgnoreCase);
            // After a reorder only the selected feature's predecessor is checked, and other link
            // changes pass. Without a reorder every link must match exactly.
            var previous = reordered
                ? after.Previous.TryGetValue(binding.Feature.ToString(), out var value)
                    && value?.Equals(binding.Predecessor.ToString(), StringComparison.OrdinalIgnoreCase) == true
                : after.Previous.OrderBy(value => value.Key, StringComparer.Ordinal)
                    .SequenceEqual(binding.Before.Previous.OrderBy(value => value.Key, StringComparer.Ordinal));
            JsonElement? dependents = null;
            Exception? dependentError = null;
            // Errors from the dependency inventory are held back so that the checks above are
            // enforced first and the error can appear in the diagnostics; cancellation still
            // propagates at once.
            try
            {
                dependents = Dependents(new[] { binding.Feature, binding.Predecessor }, after, cancel);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                dependentError = exception;
            }
            // Null means the inventory failed. After a reorder any owned inventory counts as
            // acceptable, since changes there are only observations.
            var downstream = dependents is null ? (bool?)null
                : reordered || ModelFeatureReorderState345.Equivalent(binding.Dependents, dependents.Value, cancel);

            // Captures every computed check so each failure path reports the same full set of
            // comparisons.
            object Diagnosed(bool? followers = null, string? followerReason = null) =>
                Diagnostics(binding, after, current, expectedLast, actualLast, reordered, inventory, display,
                    metadata, terminal, preserved, order, previous, downstream, dependents,
                    dependentError is DomainException failed ? failed.Error.code : dependentError?.GetType().Name,
                    followers, followerReason, cancel);

            // Follower state is reported as not evaluated here because a follower check can write
            // native geometry.
            void Require(bool ok, string code, string message)
            {
                if (!ok)
                {
                    throw new DomainException(code, message, false,
                        Diagnosed(null, "not_evaluated_after_failed_prerequisite; follower_refresh_can_write_native_geometry"));
                }
            }

            Require(inventory, "OBJECT_IDENTITY_MISMATCH",
                "Reordering changed another top-level object or left an ambiguous body representation.");
            Require(display, "MODEL_STATE_UNAVAILABLE", "Reordering changed the retained body display properties.");
            Require(metadata, "MODEL_STATE_UNAVAILABLE", "Reordering changed the retained body representation's fields, reactors, XData or classified owned dictionary/Xrecord data.");
            Require(terminal, "MODEL_ORDER_MISMATCH", "The current native End-of-Part does not match the explicitly retained/requested terminal.");
            Require(preserved, "MODEL_STATE_UNAVAILABLE", "Reordering changed a retained native identity, source, profile, sketch, driver, parameter or ownership relationship.");
            Require(order, "MODEL_ORDER_MISMATCH", "Observed native forming-feature order does not match the requested complete sequence.");
            Require(previous, reordered ? "MODEL_ORDER_MISMATCH" : "PRECONDITION_FAILED",
                reordered ? "The selected feature did not retain the requested native predecessor." : "Native predecessor links changed before the reorder was started.");
            // A dependency error is raised only after all the structural checks above have passed.
            if (dependentError is not null)
            {
                throw new DomainException(dependentError is DomainException domain ? domain.Error.code : "MODEL_FEATURE_REORDER_FAILED",
                    dependentError.Message, false, new
                    {
                        diagnostics = Diagnosed(null, "not_evaluated_after_failed_dependency_observation"),
                        dependency = dependentError is DomainException builtDomain ? builtDomain.Error.details : null
                    });
            }
            // Non-null at this point, since dependents is null only when dependentError is set,
            // which has already thrown.
            Require(downstream!.Value, "DEPENDENCY_OWNERSHIP_MISMATCH", "Native downstream identities changed before the reorder was started.");
            try
            {
                // Followers are checked last. Domain errors keep their code and retryable flag,
                // and other errors become MODEL_FEATURE_REORDER_FAILED; both are wrapped with
                // diagnostics marking followers as failed.
                ModelViewFollowers.Verify(binding.Before.Body, binding.Before.Views, cancel, reordered);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (DomainException exception)
            {
                throw new DomainException(exception.Error.code, exception.Message, exception.Error.retryable,
                    new
                    {
                        diagnostics = Diagnosed(false, "normal_path_follower_verification_failed; snapshots_precede_refresh"),
                        exception = exception.Error.details
                    });
            }
            catch (Exception exception)
            {
                throw new DomainException("MODEL_FEATURE_REORDER_FAILED", exception.Message, false,
                    new
                    {
                        diagnostics = Diagnosed(false, "normal_path_follower_verification_failed; snapshots_precede_refresh"),
                        exception_type = exception.GetType().Name
                    });
            }
            return after;
        }

        /// <summary>
        /// Turns the verification results into named comparisons, each pairing prior and actual
        /// values, plus an identity block, and passes them to Describe.
        /// </summary>
        private static object Diagnostics(Binding binding, Snapshot after, ObjectId current, McObjectId expectedLast, McObjectId actualLast,
            bool reordered, bool inventory, bool display, bool metadata, bool terminal, bool preserved, bool order, bool previous, bool? downstream,
            JsonElement? dependents, string? dependentError, bool? followers, string? followerReason, System.Action cancel)
        {
            JsonElement Constraints(Snapshot value) => Wire.Element(value.Constraints
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new { id = pair.Key, value = pair.Value }).ToArray());
            JsonElement Previous(Snapshot value) => Wire.Element(value.Previous
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new { id = pair.Key, previous = pair.Value }).ToArray());
            // GetProperty throws KeyNotFoundException if BodyMetadata lacks root or owned, so both
            // snapshots must carry them.
            var stored = binding.Before.BodyMetadata.GetProperty("root");
            var actual = after.BodyMetadata.GetProperty("root");
            var storedOwned = binding.Before.BodyMetadata.GetProperty("owned");
            var actualOwned = after.BodyMetadata.GetProperty("owned");
            var compared = new List<ModelRepresentationDiagnostics377.Comparison>();
            void Compare(string name, bool? retained, string comparison, JsonElement? prior, JsonElement? actual,
                string? reason = null)
            {
                cancel();
                compared.Add(new ModelRepresentationDiagnostics377.Comparison(name, retained, comparison, prior, actual, reason));
            }
            Compare("body_root", stored.GetRawText() == actual.GetRawText(), "exact_stored_root_metadata", stored, actual);
            Compare("body_owned_records", storedOwned.GetRawText() == actualOwned.GetRawText(),
                "exact_stored_owned_graph; only existing direct root-owner back-reference normalized", storedOwned, actualOwned);
            Compare("body_metadata", metadata, "original_exact_BodyMetadata_predicate", null, null);
            Compare("body_display", display, "original_exact_display_predicate", binding.Before.Properties, after.Properties);
            JsonElement Ids(Snapshot value) => Wire.Element(value.Inventory
                .Select(id =>
                {
                    cancel();
                    return id.Handle.ToString();
                })
                .OrderBy(id => id, StringComparer.Ordinal).ToArray());
            Compare("top_level_inventory", inventory, "only_unique_current_representation_may_replace_prior",
                Ids(binding.Before), Ids(after));
            Compare("terminal", terminal, "actual_native_expected_last_item",
                Wire.Element(expectedLast.ToString()), Wire.Element(actualLast.ToString()));
            // Copies the after Preserved object with last replaced by the before value, so an
            // approved terminal change does not show as a retained_design difference.
            var preservedValue = System.Text.Json.Nodes.JsonNode.Parse(after.Preserved.GetRawText())!.AsObject();
            preservedValue["last"] = System.Text.Json.Nodes.JsonNode.Parse(binding.Before.Preserved.GetProperty("last").GetRawText());
            var preservedCurrent = Wire.Element(preservedValue);
            Compare("retained_design", preserved, "original_Preserved_including_constraint_predicate; only independently requested terminal normalized",
                binding.Before.Preserved, preservedCurrent);
            // Key sets are compared case-insensitively through the before set's comparer, and each
            // shared key must also pass the constraint equivalence check.
            var constraints = binding.Before.Constraints.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(after.Constraints.Keys)
                && binding.Before.Constraints.All(pair =>
                {
                    cancel();
                    return ModelSketchConstraintObservation353.Equivalent(pair.Value, after.Constraints[pair.Key], cancel);
                });
            Compare("retained_constraints", constraints, "existing_available_constraint_observation_comparison",
                Constraints(binding.Before), Constraints(after));
            Compare("forming_order", order, "original_complete_forming_order_predicate",
                Wire.Element(reordered ? binding.ExpectedOrder : binding.Before.Features), Wire.Element(after.Features));
            Compare("predecessor_links", previous,
                reordered ? "selected_predecessor_only; other changes are observed" : "original_exact_prior_predecessor_links",
                Previous(binding.Before), Previous(after));
            Compare("selected_downstream", downstream, reordered
                ? "actual_owned_current_downstream; changes_are_observations"
                : "original_exact_prior_downstream", binding.Dependents, dependents, dependentError);
            Compare("followers", followers, "original_success_path_Verify; diagnostic never requests refresh",
                binding.Before.Views.Metadata, after.Views.Metadata, followerReason);
            var identity = new ModelRepresentationDiagnostics377.Identity(
                "reorder_model_feature",
                ((McObject)binding.Before.Body).ID.ToString(),
                binding.Before.Representation.Handle.ToString(),
                current.Handle.ToString(),
                binding.Before.NativeDocument,
                after.NativeDocument,
                VariablesOwner(binding.Before),
                VariablesOwner(after),
                stored.GetProperty("owner").GetString(),
                actual.GetProperty("owner").GetString(),
                storedOwned.GetArrayLength(),
                actualOwned.GetArrayLength());
            return ModelRepresentationDiagnostics377.Describe(identity, compared, cancel);
        }

        /// <summary>
        /// Linear, case-insensitive search of the snapshot contents; an id that is not found yields
        /// McObjectId.Null instead of throwing.
        /// </summary>
        private static McObjectId Id(string id, Snapshot before, System.Action cancel)
        {
            foreach (var value in before.Contents)
            {
                cancel();
                if (value.ToString().Equals(id, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return McObjectId.Null;
        }

        /// <summary>
        /// The stage is assigned inside the argument list, so the log line already carries the new
        /// stage.
        /// </summary>
        private static void Checkpoint(string value, ref WriteProgress progress) => progress.log.Write(progress.job.Operation, progress.job.OriginalRequestId, "model_feature_reorder_checkpoint", 0, progress.stage = value, progress.job.OperationId);
        /// <summary>
        /// Clears the field before stopping the undo point, so a second call does nothing. Dispose
        /// runs even if Stop throws.
        /// </summary>
        private static void ReleaseTracker(ref WriteProgress progress)
        {
            var tracker = progress.tracker;
            progress.tracker = null;
            if (tracker is not null)
            {
                try { tracker.Stop(); }
                finally { ((McObject)tracker).Dispose(); }
            }
        }

        /// <summary>
        /// A mutable struct, so Checkpoint and ReleaseTracker take it by ref to update the caller's
        /// copy.
        /// </summary>
        private struct WriteProgress
        {
            public string stage;
            public JsonLog log;
            public WriteJob job;
            public McUndoPoint? tracker;
        }

        /// <summary>
        /// Reads variables_owner from the Preserved JSON; the null-forgiving operator assumes a
        /// non-null string is present.
        /// </summary>
        internal static string VariablesOwner(Snapshot value) => value.Preserved.GetProperty("variables_owner").GetString()!;
    }
}

/*
 * Runs write jobs from a WriteQueue one at a time on the host UI thread that constructed the
 * dispatcher. Camera jobs run directly inside the pump. Document new/open/activate jobs go through
 * CadDocuments on the UI. All other jobs are preflighted, bound to a document and submitted as the
 * NCMCP_APPLY2D native command with a per-attempt token. Command events on the bound document push
 * and pop frames. ExecuteCommand matches the token and runs the write, and Finished resolves the
 * outcome or defers a final verification that a later Pump finishes. _scheduled, _native and
 * _commandFrames are the shared state, and Clear resets all three and detaches the attempt's
 * handlers.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge {
    internal sealed class WriteDispatcher : IDisposable {
        public const string CommandName = "NCMCP_APPLY2D";
        private readonly WriteQueue _queue;
        private readonly CadWriter _writer;
        private readonly CadDocuments _documents;
        private readonly CameraViewWriter _views;
        private readonly JsonLog _log;
        /// <summary>
        /// The single job in flight. While it is non-null, Pending is true, Preview reports
        /// HOST_BUSY and PumpCore takes nothing new from the queue.
        /// </summary>
        private WriteJob _scheduled;
        /// <summary>
        /// Set only for jobs submitted as a native command. Document UI jobs leave it null, and the
        /// event handlers compare against it to ignore stale attempts.
        /// </summary>
        private NativeDispatch _native;
        private volatile bool _disposed;
        /// <summary>
        /// Guards against PumpCore re-entering itself while an earlier pump is still on the stack.
        /// </summary>
        private bool _pumping;

        public bool Pending => _scheduled != null;
        /// <summary>
        /// False after Dispose, or while the queue reports an isolated operation id, which stops
        /// PumpCore from taking work.
        /// </summary>
        public bool Available => !_disposed && _queue.IsolatedByOperationId == null;
        public bool CameraAvailable => Available && _views.Available;
        public bool DocumentOperationRunning => _documents.ApplicationOperationRunning;
        /// <summary>
        /// Captured by the field initializer, so the dispatcher must be constructed on the host UI
        /// thread that later calls Pump and ExecuteCommand.
        /// </summary>
        private readonly int _uiThread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// One native command attempt. It stores its own handler delegates so Clear can detach
        /// exactly the instances that Subscribe attached.
        /// </summary>
        private sealed class NativeDispatch {
            internal NativeCommandAttempt409<WriteJob, HostMgd.ApplicationServices.Document> Identity { get; }
            internal DocumentState Bound { get; }
            internal Result Outcome { get; set; }
            internal HostMgd.ApplicationServices.CommandEventHandler StartedHandler { get; set; }
            internal HostMgd.ApplicationServices.CommandEventHandler FinishedHandler { get; set; }
            internal HostMgd.ApplicationServices.CommandEventHandler InterruptedHandler { get; set; }
            internal ReadContext EndedContext { get; set; }
            internal NativeDispatch(WriteJob job, DocumentState bound) {
                Identity = new NativeCommandAttempt409<WriteJob, HostMgd.ApplicationServices.Document>(job, bound.Document);
                Bound = bound;
            }
        }
        /// <summary>
        /// A stack because command events can nest. Started pushes a frame only for this command
        /// and the current attempt, and Finished pops it.
        /// </summary>
        private readonly Stack<CommandFrame> _commandFrames = new Stack<CommandFrame>();
        private sealed class CommandFrame {
            internal NativeDispatch Origin { get; }
            /// <summary>
            /// Set only after ExecuteCommand accepts the token. Finished passes it to CanComplete,
            /// so a frame that never entered cannot complete the job.
            /// </summary>
            internal NativeCommandAttempt409<WriteJob, HostMgd.ApplicationServices.Document> Entered { get; set; }
            internal CommandFrame(NativeDispatch origin) => Origin = origin;
        }
        public WriteDispatcher(WriteQueue queue, CadWriter writer, CadDocuments documents, CameraViewWriter views, JsonLog log) {
            _queue = queue; _writer = writer; _documents = documents; _views = views; _log = log;
            // Dispose removes this subscription. Closing reacts only to the bound document of the
            // current native attempt.
            HostMgd.ApplicationServices.Application.DocumentManager.DocumentToBeDestroyed += Closing;
        }
        /// <summary>
        /// Validates a request without writing and returns a "validated" result with any predicted
        /// effects. DomainExceptions become a failed Result rather than escaping.
        /// </summary>
        public Result Preview(Request request, CancellationToken cancellation) {
            try {
                cancellation.ThrowIfCancellationRequested();
                if (_scheduled != null || _documents.ApplicationOperationRunning) throw new DomainException("HOST_BUSY", "Wait for the active write before checking a new request.", true);
                var operation = WritePreviewRequest.Parse(request.arguments);
                object predicted = null;
                ReadContext context;
                switch (operation) {
                    case DocumentArguments documents:
                        (context, predicted) = _documents.Preview(documents, cancellation.ThrowIfCancellationRequested);
                        break;
                    case CameraChangeArguments camera:
                        (context, predicted) = _views.Preview(camera, cancellation.ThrowIfCancellationRequested);
                        break;
                    case IWriteArguments write:
                        // The writer reports predicted effects through the callback. If it never
                        // calls it, predicted stays null and the evidence label below is
                        // "input_and_available_native_preflight".
                        context = _writer.Context(_writer.Preflight(write, false, null, cancellation.ThrowIfCancellationRequested, value => predicted = value));
                        break;
                    default: throw new DomainException("INVALID_ARGUMENT", "Unknown write preview request.", false);
                }
                cancellation.ThrowIfCancellationRequested();
                return Result.Ok(request.requestId, new WritePreviewResult(
                    operation.Operation,
                    "validated",
                    false,
                    predicted == null ? "input_and_available_native_preflight" : "input_native_preflight_and_reported_effects",
                    predicted), context);
            } catch (DomainException error) { return Result.Fail(request.requestId, error.Error); }
        }
        /// <summary>
        /// The try/finally resets _pumping even when PumpCore throws, so a failure cannot leave the
        /// dispatcher permanently refusing to pump.
        /// </summary>
        public void Pump() {
            if (Environment.CurrentManagedThreadId != _uiThread) throw new System.InvalidOperationException("Write dispatch must stay on the host UI thread.");
            if (_pumping || !Available) return;
            _pumping = true;
            try { PumpCore(); } finally { _pumping = false; }
        }
        private void PumpCore() {
            var active = _native;
            // Command events can return to the pump while host-owned work still
            // has a document or transaction open. Finish at this isolated phase
            // boundary rather than dereferencing those objects in the event.
            if (active?.EndedContext != null) { FinishDeferred(active); return; }
            // A job that is waiting for final verification but has hit its cancellation or budget
            // loses its registration. It is completed with its committed result or
            // WRITE_OUTCOME_UNKNOWN instead of being verified.
            var finalizing = _scheduled;
            if (finalizing != null && NativePostCommandVerification422.Contains(finalizing)) {
                try { finalizing.CheckCancellation(); }
                catch (OperationCanceledException) {
                    NativePostCommandVerification422.Clear(finalizing);
                    finalizing.Complete(finalizing.CommittedResult ?? finalizing.Error(
                        "WRITE_OUTCOME_UNKNOWN",
                        "Final native observation was cancelled or exceeded its execution budget; do not repeat this operation with a new ID.",
                        "unknown"));
                }
            }
            // A job already in the Completing phase is cleared when there is no native attempt or
            // its attempt reports it can be retired as not started. This frees the dispatcher for
            // the next job.
            if (_scheduled?.Phase == WritePhase.Completing) {
                if (_native == null || _native.Identity.CanRetireNotStarted(_scheduled, true)) {
                    Trace(_scheduled, "write_not_started_attempt_retired");
                    Clear(_scheduled);
                }
            }
            // Only one job runs at a time, so nothing is taken while a job is scheduled or the
            // dispatcher is unavailable.
            if (_scheduled != null || !Available) return;
            var job = _queue.Take();
            if (job == null) return;
            NativeDispatch attempt = null;
            try {
                job.CheckCancellation();
                // Camera changes finish synchronously here and never set _scheduled, so they don't
                // block later jobs beyond this pump.
                if (job.Arguments is CameraChangeArguments) {
                    var viewResult = _views.Execute(job);
                    job.Complete(viewResult);
                    _log.Write(job.Operation, job.OriginalRequestId, viewResult.success ? "camera_committed" : viewResult.error.code);
                    return;
                }
                // _scheduled is set before ExecuteOnUi so the job counts as Pending during UI
                // work. The callback clears it only if the same job is still scheduled, because
                // Closing or another path may have cleared it already.
                if (job.Arguments is DocumentArguments { Action: "new" or "open" or "activate" or "activate_layout" }) {
                    _scheduled = job;
                    _log.Write(job.Operation, job.OriginalRequestId, "document_ui_enter", operationId: job.OperationId);
                    _documents.ExecuteOnUi(job, result => {
                        job.Complete(result);
                        _log.Write(job.Operation, job.OriginalRequestId,
                            result.success ? "document_completed" : result.error.code, operationId: job.OperationId);
                        if (ReferenceEquals(_scheduled, job)) Clear();
                    });
                    _log.Write(job.Operation, job.OriginalRequestId, "document_ui_return", operationId: job.OperationId);
                    return;
                }
                Trace(job, "write_preflight_enter");
                var preflightClock = Stopwatch.StartNew();
                // Save operations preflight through CadDocuments and every other write through
                // CadWriter. Both return the DocumentState that the native attempt is bound to.
                var state = job.Arguments is DocumentArguments documents
                    ? _documents.PreflightSave(documents, false, null, job.CheckCancellation)
                    : _writer.Preflight((IWriteArguments)job.Arguments, false, null, job.CheckCancellation, null);
                Trace(job, "write_preflight_return", elapsedMs: preflightClock.ElapsedMilliseconds);
                job.CheckCancellation();
                // The attempt is scheduled and its handlers are attached before Editor.Command, so
                // the start event already sees _native equal to this attempt.
                attempt = new NativeDispatch(job, state);
                _scheduled = job;
                _native = attempt;
                Subscribe(attempt);
                job.CheckCancellation();
                Trace(job, "write_command_submit_enter", CommandName);
                // The token names one native attempt. The handlers revalidate
                // the scheduled job, bound document and command dispatch phase.
                state.Document.Editor.Command(CommandName, attempt.Identity.Token);
                Trace(job, "write_command_submit_return", CommandName);
            } catch (DomainException error) {
                FailSubmission(job, attempt, error.Error.code, error.Error.message, error.Error.details);
            } catch (OperationCanceledException) {
                FailSubmission(job, attempt, "CANCELLED", "Cancelled before command execution.", null);
            } catch (Exception error) {
                FailSubmission(job, attempt, "UI_DISPATCH_UNAVAILABLE",
                    "Native command dispatch failed.", new { error = error.GetType().Name, entered = attempt != null });
            }
        }
        /// <summary>
        /// Completes a job whose submission threw. A job that entered the write but has no known
        /// outcome is passed to _queue.Isolate and reported as WRITE_OUTCOME_UNKNOWN. A job that
        /// never started keeps the thrown code, e.g. CANCELLED with "not_started".
        /// </summary>
        private void FailSubmission(WriteJob job, NativeDispatch attempt, string code,
            string message, object cause) {
            var started = attempt?.Identity.WriteStarted ?? false;
            var retiredFinalObservation = NativePostCommandVerification422.Contains(job);
            // When command end was already recorded for final verification, the job is left for
            // FinishDeferred to report and is not completed here.
            if (retiredFinalObservation && attempt?.EndedContext != null) {
                Trace(job, "write_submit_error_after_command_end", CommandName);
                return;
            }
            // A job awaiting verification reports only its committed result. Otherwise the outcome
            // ExecuteCommand stored takes priority over the committed result.
            var outcome = retiredFinalObservation ? job.CommittedResult : attempt?.Outcome ?? job.CommittedResult;
            if (started && outcome == null) _queue.Isolate(job);
            job.Complete(outcome ?? job.Error(started ? "WRITE_OUTCOME_UNKNOWN" : code,
                started ? "Native command dispatch ended without a known write outcome; do not retry with a new ID."
                    : message, started ? "unknown" : "not_started", null, cause));
            Clear(job);
        }
        /// <summary>
        /// Cancelled and Failed share one handler with ended false. Only CommandEnded counts as a
        /// normal end for final verification.
        /// </summary>
        private void Subscribe(NativeDispatch attempt) {
            attempt.StartedHandler = (_, args) => Started(attempt, args);
            attempt.FinishedHandler = (_, args) => Finished(attempt, args, ended: true);
            attempt.InterruptedHandler = (_, args) => Finished(attempt, args, ended: false);
            var document = attempt.Bound.Document;
            document.CommandWillStart += attempt.StartedHandler;
            document.CommandEnded += attempt.FinishedHandler;
            document.CommandCancelled += attempt.InterruptedHandler;
            document.CommandFailed += attempt.InterruptedHandler;
        }
        /// <summary>
        /// Events for other commands, and events for an attempt that is no longer current, are
        /// ignored without pushing a frame.
        /// </summary>
        private void Started(NativeDispatch attempt, HostMgd.ApplicationServices.CommandEventArgs args) {
            if (!string.Equals(args.GlobalCommandName, CommandName, StringComparison.OrdinalIgnoreCase) || _native != attempt) return;
            _commandFrames.Push(new CommandFrame(attempt));
            Trace(attempt.Identity.Job, "write_command_start_event", args.GlobalCommandName);
        }
        /// <summary>
        /// The prompt consumes the token string before any matching, so a token is always read from
        /// input even when it is then rejected.
        /// </summary>
        public void ExecuteCommand(HostMgd.ApplicationServices.Document commandDocument) {
            if (Environment.CurrentManagedThreadId != _uiThread) throw new System.InvalidOperationException("Native write command is on the wrong thread.");
            if (commandDocument == null) { Trace(null, "write_command_without_document"); return; }
            var frame = _commandFrames.TryPeek(out var peeked) ? peeked : null;
            var token = commandDocument.Editor.GetString(new HostMgd.EditorInput.PromptStringOptions("") { AllowSpaces = false });
            var attempt = _native;
            // A match needs a frame both before and after the prompt, the same top frame, that
            // frame belonging to the current attempt, and TryEnter accepting the token for the
            // scheduled job and this document.
            if (token.Status != HostMgd.EditorInput.PromptStatus.OK || attempt == null || frame == null
                || !_commandFrames.TryPeek(out var active) || !ReferenceEquals(active, frame)
                || !ReferenceEquals(frame.Origin, attempt)
                || !attempt.Identity.TryEnter(token.StringResult, _scheduled, commandDocument, attempt.Identity.Job.TryStart)) {
                Trace(null, "write_command_attempt_not_matched"); return;
            }
            frame.Entered = attempt.Identity;
            var job = attempt.Identity.Job;
            var bound = attempt.Bound;
            // TryEnter can accept the token while TryStart refuses the job. Nothing is written
            // then, and Finished resolves the attempt as not started.
            if (!attempt.Identity.WriteStarted) { Trace(job, "write_command_not_started"); return; }
            Trace(job, "write_command_running");
            // The outcome is only stored here. Reporting happens in Finished or FinishDeferred
            // after the command event.
            try {
                attempt.Outcome = job.Arguments is DocumentArguments documents
                    ? _documents.Save(job, bound)
                    : _writer.Execute(job, bound);
            } catch (Exception error) {
                attempt.Outcome = job.CommittedResult ?? job.Error("WRITE_OUTCOME_UNKNOWN",
                        "Unexpected dispatcher failure; do not retry with a new ID.", "unknown",
                        null, new { error = error.GetType().Name });
            }
        }
        /// <summary>
        /// The frame is popped before CanComplete is checked, so a completion that is rejected
        /// still unwinds the stack.
        /// </summary>
        private void Finished(NativeDispatch attempt, HostMgd.ApplicationServices.CommandEventArgs args, bool ended) {
            if (!string.Equals(args.GlobalCommandName, CommandName, StringComparison.OrdinalIgnoreCase) || _native != attempt || !_commandFrames.TryPeek(out var completed) || !ReferenceEquals(completed.Origin, attempt)) return;
            _commandFrames.Pop();
            // Nested native completions are ignored unless this exact dispatch
            // entered its request token and remains the current host operation.
            if (!attempt.Identity.CanComplete(_native.Identity, completed.Entered, _scheduled, attempt.Bound.Document)) { Trace(null, "write_command_completion_not_matched", args.GlobalCommandName); return; }
            var job = attempt.Identity.Job;
            var bound = attempt.Bound;
            Trace(job, "write_command_completion_event", args.GlobalCommandName);
            // A committed job that needs final verification and ended normally records the context
            // and is left scheduled. The next PumpCore sees EndedContext and calls FinishDeferred.
            // Cancel or failure completes it as unknown at once.
            if (NativePostCommandVerification422.Contains(job)) {
                if (ended && job.Phase == WritePhase.Committed) {
                    attempt.EndedContext = _writer.Context(bound);
                    Trace(job, "write_final_verification_scheduled", args.GlobalCommandName);
                } else {
                    NativePostCommandVerification422.Clear(job);
                    Complete(attempt, job.CommittedResult ?? job.Error("WRITE_OUTCOME_UNKNOWN",
                        "Native command was cancelled or failed before final observation; inspect the model and do not repeat this operation with a new ID.",
                        "unknown"));
                }
                return;
            }
            // ResolveCompletion picks between the stored outcome, the committed result and the
            // fallback error. The fallback's started flag decides WRITE_OUTCOME_UNKNOWN versus
            // CANCELLED, and retire moves the job to _queue.Isolate.
            var (outcome, retire) = attempt.Identity.ResolveCompletion(attempt.Outcome, job.CommittedResult,
                started => job.Error(started ? "WRITE_OUTCOME_UNKNOWN" : "CANCELLED",
                    started ? "Native command ended after write entry without a known outcome; do not retry with a new ID." : "Internal command ended without starting the write.", started ? "unknown" : "not_started"));
            if (retire) _queue.Isolate(job);
            Complete(attempt, outcome);
        }
        /// <summary>
        /// Runs final verification outside the command event. Returning without completing keeps
        /// EndedContext set, so a later pump retries.
        /// </summary>
        private void FinishDeferred(NativeDispatch attempt) {
            var job = attempt.Identity.Job;
            var bound = attempt.Bound;
            if (_native != attempt || _scheduled != job) return;
            if (job.Phase == WritePhase.Completing) {
                Clear(job); return;
            }
            try {
                job.CheckCancellation();
                // An unavailable read window or a busy document postpones verification to a later
                // pump instead of failing it.
                if (!HostReadGate.IsWindowAvailable()) return;
                var requestContext = _writer.Context(bound);
                var ended = attempt.EndedContext ?? throw new System.InvalidOperationException("Command end was not observed.");
                // Both the current and the command-end contexts must match the write's bridge and
                // document ids, and the bound document must still be active. Otherwise
                // verification fails as DOCUMENT_CONTEXT_MISMATCH.
                if (job.Arguments is not IWriteArguments write
                    || requestContext.bridge_instance_id != write.BridgeId
                    || requestContext.document_id != write.DocumentId
                    || ended.bridge_instance_id != requestContext.bridge_instance_id
                    || ended.document_id != requestContext.document_id
                    || !ReferenceEquals(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument, bound.Document)) {
                    throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Target document context changed before final native observation.", false);
                }
                if (HostReadGate.IsBusy(bound.Document)) return;
                job.CheckCancellation();
                if (!NativePostCommandVerification422.TryTake(job, out var verification))
                    throw new DomainException("MODEL_STATE_UNAVAILABLE", "Final native observation registration is unavailable.", false);
                Trace(job, "write_final_verification_enter", CommandName);
                // The verification is disposed whether Execute returns or throws. Any exception
                // falls to the catch below, which reports both observed and preliminary revisions.
                using (verification) {
                    Complete(attempt, verification.Execute(job));
                }
            } catch (Exception error) {
                Complete(attempt, job.CommittedResult ?? job.Error(
                    "WRITE_OUTCOME_UNKNOWN",
                    "Final native observation could not complete; inspect the model before a dependent write. Do not repeat this operation with a new ID.",
                    "unknown", null, new {
                        phase = "post_command_dispatch",
                        error = error.GetType().Name,
                        message = error.Message,
                        observedRevision = attempt.EndedContext?.revision,
                        preliminaryRevision = bound.Revision,
                        details = error is DomainException typed ? typed.Error.details : null
                    }));
            }
        }
        /// <summary>
        /// Reports a command outcome with a context refreshed from the bound document. Document
        /// results have their revision replaced by the bound state's revision.
        /// </summary>
        private void Complete(NativeDispatch attempt, Result outcome) {
            var job = attempt.Identity.Job;
            var bound = attempt.Bound;
            if (outcome.context != null) outcome = outcome with { context = _writer.Context(bound) };
            if (outcome.data is DocumentOperationResult document)
                outcome = outcome with { data = document with { document = document.document with { revision = bound.Revision } } };
            job.Complete(outcome);
            // Clear runs in finally so the dispatcher is released even if producing the trace text
            // throws.
            try { Trace(job, outcome.success ? "committed" : outcome.error.code); }
            finally { Clear(job); }
        }
        /// <summary>
        /// Logging failures are swallowed so tracing can never change dispatch state.
        /// </summary>
        private void Trace(WriteJob job, string outcome, string command = null, long elapsedMs = 0) {
            try { _log.Write(job?.Operation ?? "native_command", job?.OriginalRequestId ?? "", outcome, elapsedMs, command, job?.OperationId); }
            catch (Exception) {}
        }
        /// <summary>
        /// When expected is given, nothing happens unless that exact job is still scheduled. Each
        /// detach has its own try so one failure does not skip the rest.
        /// </summary>
        private void Clear(WriteJob expected = null) {
            if (expected != null && !ReferenceEquals(_scheduled, expected)) return;
            var attempt = _native;
            var job = _scheduled;
            _scheduled = null;
            _native = null;
            _commandFrames.Clear();
            if (job != null) NativePostCommandVerification422.Clear(job);
            if (attempt != null) {
                var document = attempt.Bound.Document;
                try { document.CommandWillStart -= attempt.StartedHandler; } catch (Exception) { Trace(job, "write_start_handler_detach_failed", CommandName); }
                try { document.CommandEnded -= attempt.FinishedHandler; } catch (Exception) { Trace(job, "write_end_handler_detach_failed", CommandName); }
                try { document.CommandCancelled -= attempt.InterruptedHandler; } catch (Exception) { Trace(job, "write_cancel_handler_detach_failed", CommandName); }
                try { document.CommandFailed -= attempt.InterruptedHandler; } catch (Exception) { Trace(job, "write_failure_handler_detach_failed", CommandName); }
            }
        }
        private void Closing(object sender, HostMgd.ApplicationServices.DocumentCollectionEventArgs args) {
            // Ignores documents other than the current attempt's bound document. Document UI jobs
            // have no _native and are not affected here.
            if (_native == null || !ReferenceEquals(_native.Bound.Document, args.Document)) return;
            try {
                // Finalization cannot safely touch a closing database. Only an
                // operation that never reached its native entry can be reported
                // as definitely not started.
                var job = _scheduled;
                // Queued or Preflight means not_started. A later phase means the native write may
                // have run, so the result is reported as unknown.
                job?.Complete(job.CommittedResult ?? job.Error("DOCUMENT_CLOSED",
                    "Target document closed before the operation finished.",
                    job.Phase is WritePhase.Queued or WritePhase.Preflight ? "not_started" : "unknown"));
            } finally { Clear(); }
        }
        /// <summary>
        /// _disposed makes Available false at once, stopping further pumps. A job awaiting final
        /// verification is completed as BRIDGE_UNAVAILABLE before state is cleared.
        /// </summary>
        public void Dispose() {
            _disposed = true;
            try {
                var finalizing = _scheduled;
                if (finalizing != null && NativePostCommandVerification422.Contains(finalizing))
                    finalizing.Complete(finalizing.CommittedResult ?? finalizing.Error(
                        "BRIDGE_UNAVAILABLE",
                        "Bridge stopped before final native observation; inspect the saved model before another edit.",
                        "unknown"));
            }
            finally {
                try { HostMgd.ApplicationServices.Application.DocumentManager.DocumentToBeDestroyed -= Closing; }
                catch (Exception) { Trace(_scheduled, "write_close_handler_detach_failed", CommandName); }
                Clear();
            }
        }
    }
}

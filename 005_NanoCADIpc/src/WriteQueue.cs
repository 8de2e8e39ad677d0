using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// The write ledger shared by the six write tools, keyed by operation_id for the bridge lifetime.
/// The same ID and payload replays the recorded Result without running again; the same ID with
/// another payload is refused. A write still running when the response is due answers a pending
/// code and goes on.
/// </summary>
public sealed class WriteQueue : IDisposable
{
    /// <summary>Cooperative execution deadline (write_response_timeout_ms).</summary>
    static readonly TimeSpan ExecutionBudget = TimeSpan.FromMilliseconds(300_000);
    readonly int _uiThread, _capacity;
    readonly object _gate = new();
    readonly Queue<WriteJob> _queue = new();
    readonly Dictionary<string, WriteJob> _ledger = new(StringComparer.Ordinal);
    readonly CancellationTokenSource _stopping = new();
    int _active;
    bool _disposed;
    string? _isolated;

    public WriteQueue(int uiThread, int capacity) { _uiThread = uiThread; _capacity = capacity; }

    /// <summary>Queued jobs not yet taken.</summary>
    public int Count { get { lock (_gate) return _queue.Count; } }
    public int LedgerCount { get { lock (_gate) return _ledger.Count; } }
    /// <summary>Taken jobs without a final response.</summary>
    public int ActiveExecutions => Volatile.Read(ref _active);
    /// <summary>Operation whose unknown outcome suspended new writes for this bridge lifetime.</summary>
    public string? IsolatedByOperationId { get { lock (_gate) return _isolated; } }

    public async Task<Result> SubmitAsync(Request request, CancellationToken cancellationToken)
    {
        IOperationArguments arguments; string fingerprint;
        try { arguments = WriteValidation.Parse(request.operation, request.arguments); fingerprint = arguments.Fingerprint(); }
        catch (DomainException error) { return Result.Fail(request.requestId, error.Error); }
        if (arguments.OperationId is null) return Result.Fail(request.requestId, InputError.Create("$.operation_id", "Required.").Error);
        WriteJob job; bool replay;
        lock (_gate)
        {
            if (_ledger.TryGetValue(arguments.OperationId, out var known))
            {
                if (known.Operation != request.operation || known.Fingerprint != fingerprint)
                    return Result.Fail(request.requestId, InputError.Create("$.operation_id",
                        "This operation_id was already used with a different payload; replay exactly the original request or read it with get_operation_result.").Error);
                job = known; replay = true;
            }
            else
            {
                // Admission refusals are not recorded in the ledger.
                if (_disposed) return Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "Bridge is stopping.", false));
                if (_isolated is not null) return Result.Fail(request.requestId, Isolated(_isolated));
                if (_queue.Count >= _capacity) return Result.Fail(request.requestId, new DomainError("HOST_BUSY", "The bridge write queue is full; retry shortly with the same operation_id.", true));
                job = new WriteJob(request, arguments, fingerprint, ExecutionBudget, taken => { if (taken) Interlocked.Decrement(ref _active); });
                _ledger.Add(arguments.OperationId, job); _queue.Enqueue(job); replay = false;
            }
        }
        // The server gives up at request.timeoutMs, so the answer is due about 2 s before that.
        var recorded = await WaitAsync(job, Math.Max(request.timeoutMs - 2000, request.timeoutMs / 2), cancellationToken).ConfigureAwait(false);
        if (recorded is not null) return replay ? Replay(recorded, request.requestId) : recorded;
        return Result.Fail(request.requestId, new DomainError(
            replay ? "OPERATION_PENDING" : job.Operation == "manage_document" ? "DOCUMENT_OUTCOME_PENDING" : "WRITE_OUTCOME_PENDING",
            "The write is still running and was not cancelled. Call get_operation_result with this bridge_instance_id and operation_id, or replay exactly the same request; do not use a new operation_id.",
            true, new { operation_id = job.OperationId, outcome = "pending", replayed = replay, undo_history = "not_guaranteed", phase = Name(job.Phase), job_finished = false, commit_recorded = job.CommittedResult is not null }));
    }

    /// <summary>get_operation_result, from the ledger only; the token ends the wait, never the write.</summary>
    public async Task<Result> ReadOperationAsync(Request request, CancellationToken cancellationToken)
    {
        try
        {
            var arguments = OperationResultArguments432.Parse(request.arguments);
            WriteJob? job;
            lock (_gate) _ledger.TryGetValue(arguments.OperationId, out job);
            if (job is null || job.Arguments.BridgeId != arguments.BridgeId) return OperationResult432.NotFound(request.requestId, arguments);
            var recorded = await WaitAsync(job, arguments.WaitMs, cancellationToken).ConfigureAwait(false);
            return OperationResult432.Recorded(request.requestId, arguments, job.Operation, job.OriginalRequestId, Name(job.Phase),
                recorded is not null, job.CommittedResult is not null, recorded);
        }
        catch (DomainException error) { return Result.Fail(request.requestId, error.Error); }
    }

    /// <summary>UI thread. The next live job, moved to Preflight; expired jobs are answered as not_started.</summary>
    public WriteJob? Take()
    {
        if (Environment.CurrentManagedThreadId != _uiThread) throw new InvalidOperationException("Writes must be taken on the host UI thread.");
        while (true)
        {
            WriteJob? job;
            lock (_gate) if (_disposed || !_queue.TryDequeue(out job)) return null;
            if (job.TryTake()) { Interlocked.Increment(ref _active); return job; }
            job.Complete(job.Error("CANCELLED", "The write expired in the queue; it did not start.", "not_started"));
        }
    }

    /// <summary>
    /// A started write has no known outcome: new writes are refused for the bridge lifetime and
    /// queued ones answered as not_started; replays and lookups are still served.
    /// </summary>
    public void Isolate(WriteJob job)
    {
        WriteJob[] queued; string isolated;
        lock (_gate) { isolated = _isolated ??= job.OperationId; queued = _queue.ToArray(); _queue.Clear(); }
        foreach (var waiting in queued) waiting.Complete(Result.Fail(waiting.OriginalRequestId, Isolated(isolated) with {
            details = new WriteErrorDetails(waiting.OperationId, "not_started", false, "not_guaranteed", new { isolated_by_operation_id = isolated }) }));
    }

    /// <summary>Answers queued jobs as not_started, cancels every job and releases waiters.</summary>
    public void Dispose()
    {
        WriteJob[] queued, all;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true; queued = _queue.ToArray(); _queue.Clear(); all = _ledger.Values.ToArray();
        }
        foreach (var job in queued) job.Complete(job.Error("BRIDGE_UNAVAILABLE", "Bridge stopped before the write started.", "not_started"));
        foreach (var job in all) job.Cancel();
        _stopping.Cancel();
    }

    async Task<Result?> WaitAsync(WriteJob job, int milliseconds, CancellationToken cancellationToken)
    {
        if (!job.Completion.IsCompleted && milliseconds > 0 && !_stopping.IsCancellationRequested)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopping.Token);
            wait.CancelAfter(milliseconds);
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using (wait.Token.Register(() => ended.TrySetResult()))
                await Task.WhenAny(job.Completion, ended.Task).ConfigureAwait(false);
        }
        return job.Completion.IsCompleted ? job.Completion.Result : null;
    }

    static DomainError Isolated(string operationId) => new("CAPABILITY_UNAVAILABLE",
        "Writes are suspended for this bridge lifetime because an earlier write has an unknown outcome; inspect the drawing, then restart nanoCAD.", false,
        new { isolated_by_operation_id = operationId });

    /// <summary>The recorded Result under the current request ID, with replayed=true where the payload reports it.</summary>
    static Result Replay(Result recorded, string requestId) => recorded with
    {
        request_id = requestId,
        data = Replayed(recorded.data),
        error = recorded.error is { } error ? error with { details = Replayed(error.details) } : null
    };

    static object? Replayed(object? value)
    {
        if (value is null || JsonSerializer.SerializeToNode(value, value.GetType(), Wire.Json) is not JsonObject node || !node.ContainsKey("replayed")) return value;
        node["replayed"] = true;
        return Wire.Element(node);
    }

    static string Name(WritePhase phase) => phase switch
    {
        WritePhase.Queued => "queued", WritePhase.Preflight => "preflight", WritePhase.BeforeCommit => "before_commit",
        WritePhase.Committed => "committed", _ => "completing"
    };
}

using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// Queued and Preflight have not touched the drawing; TryStart enters BeforeCommit, BeginCommit
/// enters Committed (from then a failure is an unknown outcome), and Complete enters Completing.
/// </summary>
public enum WritePhase { Queued, Preflight, BeforeCommit, Committed, Completing }

/// <summary>
/// One write in the ledger, keyed by the client's operation_id. Its own execution deadline and
/// bridge disposal cancel it (cooperatively, through CheckCancellation); the submitter does not.
/// </summary>
public sealed class WriteJob
{
    readonly object _gate = new();
    readonly CancellationTokenSource _cancel;
    readonly TaskCompletionSource<Result> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Action<bool> _completed;
    WritePhase _phase = WritePhase.Queued;
    Result? _committed;
    bool _taken;

    internal WriteJob(Request request, IOperationArguments arguments, string fingerprint, TimeSpan executionBudget, Action<bool> completed)
    {
        Operation = request.operation; OriginalRequestId = request.requestId; Arguments = arguments; Fingerprint = fingerprint;
        _completed = completed;
        _cancel = new CancellationTokenSource(executionBudget);
    }

    public string OperationId => Arguments.OperationId;
    public string Operation { get; }
    public IOperationArguments Arguments { get; }
    /// <summary>Request ID of the first submission; writers use it as the Result's request_id.</summary>
    public string OriginalRequestId { get; }
    internal string Fingerprint { get; }
    internal Task<Result> Completion => _done.Task;

    public WritePhase Phase { get { lock (_gate) return _phase; } }

    /// <summary>The last recorded committed Result; it wins over later failures.</summary>
    public Result? CommittedResult { get { lock (_gate) return _committed; } }

    /// <summary>Throws OperationCanceledException once the job expired or the bridge is stopping, also after commit.</summary>
    public void CheckCancellation() => _cancel.Token.ThrowIfCancellationRequested();

    /// <summary>Enters BeforeCommit from Preflight; false when expired, cancelled or no longer startable (not_started).</summary>
    public bool TryStart()
    {
        lock (_gate)
        {
            if (_phase != WritePhase.Preflight || _cancel.IsCancellationRequested) return false;
            _phase = WritePhase.BeforeCommit; return true;
        }
    }

    public void BeginCommit() { lock (_gate) if (_phase != WritePhase.Completing) _phase = WritePhase.Committed; }

    /// <summary>Repeatable; the last call wins.</summary>
    public void RecordCommit(Result result) { lock (_gate) _committed = result; }

    /// <summary>Final response; the first call wins and wakes every waiter.</summary>
    public void Complete(Result result)
    {
        bool taken;
        lock (_gate)
        {
            if (_done.Task.IsCompleted) return;
            _phase = WritePhase.Completing; taken = _taken;
            _done.TrySetResult(result);
        }
        _completed(taken);
    }

    /// <summary>A failed write Result whose details carry the operation ID and outcome (unknown, not_started, rolled_back).</summary>
    public Result Error(string code, string message, string outcome, ReadContext? context = null, object? details = null) =>
        Result.Fail(OriginalRequestId, new DomainError(code, message, false, new WriteErrorDetails(OperationId, outcome, false, "not_guaranteed", details)), context);

    /// <summary>Queued -> Preflight for the dispatcher; false for an expired or already answered job.</summary>
    internal bool TryTake()
    {
        lock (_gate)
        {
            if (_phase != WritePhase.Queued || _cancel.IsCancellationRequested) return false;
            _phase = WritePhase.Preflight; _taken = true; return true;
        }
    }

    internal void Cancel() { try { _cancel.Cancel(); } catch (AggregateException) { } }
}

using System.Diagnostics;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// Reads submitted from listener threads and executed by Pump on the host UI thread. Each item has
/// a deadline (the advertised 8 s read response timeout); its token fires on that deadline or when
/// the submitter leaves, and an item still queued then answers HOST_BUSY.
/// </summary>
public sealed class ReadQueue : IDisposable
{
    static readonly TimeSpan Deadline = TimeSpan.FromMilliseconds(8000);
    readonly int _uiThread, _capacity;
    readonly Queue<Item> _items = new();
    readonly object _gate = new();
    bool _disposed;

    sealed class Item(Request request, CancellationTokenSource cancel)
    {
        public Request Request { get; } = request;
        public CancellationTokenSource Cancel { get; } = cancel;
        public TaskCompletionSource<Result> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public ReadQueue(int uiThread, int capacity) { _uiThread = uiThread; _capacity = capacity; }

    public int Count { get { lock (_gate) return _items.Count; } }

    /// <summary>Any thread. A full queue answers HOST_BUSY and a stopped one BRIDGE_UNAVAILABLE, both retryable.</summary>
    public async Task<Result> SubmitAsync(Request request, CancellationToken cancellationToken)
    {
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var item = new Item(request, cancel);
        lock (_gate)
        {
            if (_disposed) { cancel.Dispose(); return Stopping(request); }
            if (_items.Count >= _capacity) { cancel.Dispose(); return Result.Fail(request.requestId, new DomainError("HOST_BUSY", "The bridge read queue is full; retry shortly.", true)); }
            _items.Enqueue(item);
        }
        cancel.CancelAfter(Deadline);
        // Fires for an item that never reached the UI thread; once running, the reader sees the token itself.
        using var registration = cancel.Token.Register(() => item.Done.TrySetResult(Result.Fail(request.requestId,
            new DomainError("HOST_BUSY", "nanoCAD did not reach this read in time; finish any command or dialog, then retry.", true))));
        return await item.Done.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// UI thread only. Runs queued reads until the budget is spent or yieldWhen() is true (checked
    /// before every item) and completes each with its Result.
    /// </summary>
    public void Pump(Func<Request, CancellationToken, Result> execute, TimeSpan budget, Func<bool> yieldWhen)
    {
        if (Environment.CurrentManagedThreadId != _uiThread) throw new InvalidOperationException("Reads must be pumped on the host UI thread.");
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < budget && !yieldWhen())
        {
            Item item;
            lock (_gate) { if (_disposed || !_items.TryDequeue(out item!)) return; }
            // Timed out or abandoned while queued: already answered.
            if (item.Done.Task.IsCompleted) continue;
            Result result;
            try { result = execute(item.Request, item.Cancel.Token); }
            catch (DomainException error) { result = Result.Fail(item.Request.requestId, error.Error); }
            catch (OperationCanceledException) { result = Result.Fail(item.Request.requestId, new DomainError("CANCELLED", "Read cancelled; late results discarded.", false)); }
            catch (Exception error) { result = Result.Fail(item.Request.requestId, new DomainError("INTERNAL_ERROR", "The bridge could not complete this read.", false, new { type = error.GetType().Name })); }
            item.Done.TrySetResult(result);
        }
    }

    /// <summary>Fails every queued read with BRIDGE_UNAVAILABLE and refuses new ones.</summary>
    public void Dispose()
    {
        Item[] queued;
        lock (_gate) { _disposed = true; queued = _items.ToArray(); _items.Clear(); }
        foreach (var item in queued) item.Done.TrySetResult(Stopping(item.Request));
    }

    static Result Stopping(Request request) => Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "Bridge is stopping.", true));
}

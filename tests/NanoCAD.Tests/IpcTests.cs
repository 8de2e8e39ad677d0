/*
 * Exercises the bridge IPC layer in-process, with the test thread standing in for the host: a
 * BridgeListener runs Handle as its request handler and a BridgeClient calls it, Discovery
 * descriptors are read from and written to disk, WriteQueue keeps a ledger of operation IDs, and
 * ReadQueue is a bounded queue pumped only on its owner thread. Requests are built by Call, and
 * set_view writes by View. Both queues are created with the current managed thread ID, so the test
 * itself takes the jobs, completes them and pumps the queue.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Xunit;

namespace NanoCAD.Tests;

public class IpcTests
{
    /// <summary>
    /// Each request gets a fresh GUID request ID, so the same operation can be sent again and
    /// again; timeoutMs is the deadline the client and the slow handler case both read.
    /// </summary>
    static Request Call(string operation, object arguments, int timeoutMs = 5000) =>
        new(Wire.Version, Guid.NewGuid().ToString("D"), operation, timeoutMs, Wire.Element(arguments));

    /// <summary>
    /// Dispatches on the operation name: ping echoes its text, fail throws a retryable HOST_BUSY
    /// DomainException, big builds an oversized answer, and any other name sleeps past the
    /// deadline.
    /// </summary>
    static async Task<Result> Handle(Request request, CancellationToken cancellation)
    {
        switch (request.operation)
        {
            case "ping": return Result.Ok(request.requestId, new { echo = request.arguments.GetProperty("text").GetString() });
            case "fail": throw new DomainException("HOST_BUSY", "busy", true);
            // The blob alone is exactly Wire.MaxResponseBytes characters, so the serialized
            // envelope around it goes over the limit.
            case "big": return Result.Ok(request.requestId, new { blob = new string('x', Wire.MaxResponseBytes) });
            // Outlives the client's deadline whatever the listener's own time budget does, so the client always gives up first.
            default: await Task.Delay(request.timeoutMs + 2000, CancellationToken.None); return Result.Ok(request.requestId, new { });
        }
    }

    [Fact]
    public async Task Listener_and_client_round_trip_over_a_real_pipe()
    {
        var descriptor = Discovery.Describe(Guid.NewGuid().ToString("D"), "test");
        using var listener = new BridgeListener(descriptor, Handle, new JsonLog("tests"));
        var client = new BridgeClient();

        // Task.WhenAll keeps the order of its input tasks, so calls[3] belongs to the request with
        // text "t3" whatever order the four concurrent calls finish in; a mixed-up reply would
        // fail the echo check.
        var calls = await Task.WhenAll(Enumerable.Range(0, 4).Select(i => client.CallAsync(descriptor, Call("ping", new { text = "t" + i }), default)));
        Assert.All(calls, result => Assert.True(result.success));
        Assert.Equal("t3", ((JsonElement)calls[3].data!).GetProperty("echo").GetString());

        // A DomainException thrown by the handler comes back as an error result, keeping its code
        // and retryable flag, not as an exception on the client.
        var failed = await client.CallAsync(descriptor, Call("fail", new { }), default);
        Assert.Equal(("HOST_BUSY", true), (failed.error!.code, failed.error.retryable));

        // An oversized answer arrives as a RESPONSE_TOO_LARGE error result, while an oversized
        // request is refused on the client side with a thrown INVALID_ARGUMENT exception.
        var big = await client.CallAsync(descriptor, Call("big", new { }), default);
        Assert.Equal("RESPONSE_TOO_LARGE", big.error!.code);
        var request = await Assert.ThrowsAsync<DomainException>(() => client.CallAsync(descriptor, Call("ping", new { text = new string('x', Wire.MaxRequestBytes) }), default));
        Assert.Equal("INVALID_ARGUMENT", request.Error.code);

        // With a 300 ms timeout the handler sleeps 2300 ms, so the client's deadline expires first
        // and it throws a retryable BRIDGE_UNAVAILABLE.
        var timeout = await Assert.ThrowsAsync<DomainException>(() => client.CallAsync(descriptor, Call("slow", new { }, 300), default));
        Assert.Equal(("BRIDGE_UNAVAILABLE", true), (timeout.Error.code, timeout.Error.retryable));
        // The caller's own cancellation stays an OperationCanceledException.
        using var cancel = new CancellationTokenSource(200);
        // The 200 ms token fires long before the default 5000 ms deadline, so it is the caller's
        // cancellation, not the timeout, that ends the call.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.CallAsync(descriptor, Call("slow", new { }), cancel.Token));
    }

    [Fact]
    public void Discovery_lists_live_bridges_and_ignores_stale_descriptors()
    {
        var live = Discovery.Describe(Guid.NewGuid().ToString("D"), "test");
        // Same process ID, another start time: a reused process ID, so the descriptor is stale.
        var stale = Discovery.Describe(Guid.NewGuid().ToString("D"), "test") with { process_start_utc_ticks = 1 };
        // The stale descriptor is written by hand into the bridges folder, named by its instance
        // ID and serialized with Wire.Json.
        var folder = LocalSecurity.SecureDirectory(Path.Combine(Discovery.Root, "bridges"));
        var staleFile = Path.Combine(folder, stale.bridge_instance_id + ".json");
        File.WriteAllBytes(staleFile, JsonSerializer.SerializeToUtf8Bytes(stale, Wire.Json));
        // The listener keeps the live descriptor listed only while it is open; after disposal
        // Choose must fail.
        using (new BridgeListener(live, Handle, new JsonLog("tests")))
        {
            var listed = Discovery.List().Select(d => d.bridge_instance_id).ToArray();
            Assert.Contains(live.bridge_instance_id, listed);
            Assert.DoesNotContain(stale.bridge_instance_id, listed);
            // List deletes a stale descriptor's file rather than only skipping it.
            Assert.False(File.Exists(staleFile));
            Assert.Equal(live, Discovery.Choose(live.bridge_instance_id));
        }
        var gone = Assert.Throws<DomainException>(() => Discovery.Choose(live.bridge_instance_id));
        Assert.Equal(("BRIDGE_UNAVAILABLE", true), (gone.Error.code, gone.Error.retryable));
    }

    /// <summary>
    /// Fixed bridge and document IDs for every View request, so only the operation ID, the preset
    /// and the timeout vary between writes.
    /// </summary>
    static readonly string Bridge = Guid.NewGuid().ToString("D"), Document = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Builds a set_view write with expected revision "1" and a 64-character camera token; changing
    /// only the preset is enough to make a different payload under the same operation ID.
    /// </summary>
    static Request View(string operationId, string preset, int timeoutMs = 5000) => Call("set_view", new
    {
        bridge_instance_id = Bridge, document_id = Document, expected_revision = "1", operation_id = operationId,
        expected_camera_token = new string('A', 64), action = "preset", preset
    }, timeoutMs);

    /// <summary>
    /// Unwraps data that is already a boxed JsonElement, and otherwise serializes the object with
    /// Wire.Element, so both kinds of result can be read the same way.
    /// </summary>
    static JsonElement Data(Result result) => result.data as JsonElement? ?? Wire.Element(result.data!);

    [Fact]
    public void Write_ledger_replays_refuses_a_changed_payload_and_reports_pending_work()
    {
        using var queue = new WriteQueue(Environment.CurrentManagedThreadId, 4);
        var operation = Guid.NewGuid().ToString("D");
        var first = View(operation, "top");
        // The submit task stays open until the job completes; Take hands the job to the test
        // thread, which drives TryStart, BeginCommit, RecordCommit and Complete in that order.
        var submitted = queue.SubmitAsync(first, default);
        var job = queue.Take()!;
        Assert.Equal((WritePhase.Preflight, 1, 0), (job.Phase, queue.ActiveExecutions, queue.Count));
        Assert.True(job.TryStart());
        job.BeginCommit();
        var committed = Result.Ok(job.OriginalRequestId, new { operation_id = job.OperationId, status = "committed", replayed = false });
        // RecordCommit stores the result in the ledger that the replay below reads; Complete
        // resolves the submit task with the same instance.
        job.RecordCommit(committed);
        job.Complete(committed);
        Assert.Same(committed, submitted.GetAwaiter().GetResult());
        Assert.Equal(0, queue.ActiveExecutions);

        // Same ID and payload: the recorded result under the new request ID, never run again.
        var again = View(operation, "top");
        // A replay is answered without queuing anything, so Take returns null, and the answer
        // carries the new request's ID.
        var replayed = queue.SubmitAsync(again, default).GetAwaiter().GetResult();
        Assert.Null(queue.Take());
        Assert.Equal(again.requestId, replayed.request_id);
        Assert.True(Data(replayed).GetProperty("replayed").GetBoolean());

        // The same operation ID with the "front" preset is refused, and LedgerCount stays 1
        // because neither the replay nor the conflict adds an entry.
        var conflict = queue.SubmitAsync(View(operation, "front"), default).GetAwaiter().GetResult();
        Assert.Equal("INVALID_ARGUMENT", conflict.error!.code);
        Assert.Equal(1, queue.LedgerCount);

        // A write still running when the answer is due reports pending and goes on.
        var slow = Guid.NewGuid().ToString("D");
        // Nobody takes this job within its 200 ms, so the submit task resolves with a retryable
        // WRITE_OUTCOME_PENDING while the job stays queued for Take.
        var pending = queue.SubmitAsync(View(slow, "top", 200), default).GetAwaiter().GetResult();
        Assert.Equal(("WRITE_OUTCOME_PENDING", true), (pending.error!.code, pending.error.retryable));
        var running = queue.Take()!;
        // wait_ms 0 asks for the current state at once, so the lookup shows the job as not
        // finished.
        var lookup = queue.ReadOperationAsync(Call("get_operation_result", new { bridge_instance_id = Bridge, operation_id = slow, wait_ms = 0 }), default).GetAwaiter().GetResult();
        Assert.False(Data(lookup).GetProperty("job_finished").GetBoolean());
        // Resubmitting while the job still runs gives OPERATION_PENDING, neither a replay nor a
        // conflict.
        Assert.Equal("OPERATION_PENDING", queue.SubmitAsync(View(slow, "top", 200), default).GetAwaiter().GetResult().error!.code);
        running.Complete(running.Error("CANCELLED", "stopped", "not_started"));
        lookup = queue.ReadOperationAsync(Call("get_operation_result", new { bridge_instance_id = Bridge, operation_id = slow }), default).GetAwaiter().GetResult();
        Assert.True(Data(lookup).GetProperty("job_finished").GetBoolean());
        // An unknown operation ID is answered with found false, not with an error.
        var missing = queue.ReadOperationAsync(Call("get_operation_result", new { bridge_instance_id = Bridge, operation_id = Guid.NewGuid().ToString("D") }), default).GetAwaiter().GetResult();
        Assert.False(Data(missing).GetProperty("found").GetBoolean());
    }

    [Fact]
    public void Read_queue_keeps_its_capacity_and_pumps_only_on_the_ui_thread()
    {
        // ReadQueue holds at most one waiting request, and only the test thread may pump it.
        var queue = new ReadQueue(Environment.CurrentManagedThreadId, 1);
        var queued = queue.SubmitAsync(Call("ping", new { }), default);
        // The second request finds the queue full and resolves at once with a retryable HOST_BUSY.
        var full = queue.SubmitAsync(Call("ping", new { }), default).GetAwaiter().GetResult();
        Assert.Equal(("HOST_BUSY", true), (full.error!.code, full.error.retryable));

        Exception? offThread = null;
        // The pump's exception is caught on the other thread and checked on the test thread after
        // Join.
        var other = new Thread(() => { try { queue.Pump((r, _) => Result.Ok(r.requestId, new { }), TimeSpan.FromSeconds(1), () => false); } catch (Exception e) { offThread = e; } });
        other.Start(); other.Join();
        Assert.IsType<InvalidOperationException>(offThread);
        // With the last argument returning true, the pump leaves the queued request in place.
        queue.Pump((r, _) => Result.Ok(r.requestId, new { }), TimeSpan.FromSeconds(1), () => true);
        Assert.Equal(1, queue.Count);
        // With false the handler runs, and its DomainException becomes the queued request's error
        // result.
        queue.Pump((r, _) => throw new DomainException("NO_DOCUMENT", "none"), TimeSpan.FromSeconds(1), () => false);
        Assert.Equal("NO_DOCUMENT", queued.GetAwaiter().GetResult().error!.code);

        // Dispose resolves waiting requests with BRIDGE_UNAVAILABLE, and later submits get the
        // same answer.
        var stopping = queue.SubmitAsync(Call("ping", new { }), default);
        queue.Dispose();
        Assert.Equal("BRIDGE_UNAVAILABLE", stopping.GetAwaiter().GetResult().error!.code);
        Assert.Equal("BRIDGE_UNAVAILABLE", queue.SubmitAsync(Call("ping", new { }), default).GetAwaiter().GetResult().error!.code);
    }
}

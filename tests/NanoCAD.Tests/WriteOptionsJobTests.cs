/*
 * Checks the write options first through tool calls in a session, then directly on the write
 * queue, the result-state reader and the published schemas. The session tests build
 * create_entities arguments with Line, pin them to the document and revision from Context, and
 * read values with At. The direct tests share one Bridge and one Document id, build queue requests
 * with Create, and bound every wait with Wait so a hung task fails within two seconds. Each test
 * starts its own session or queue, so no state passes between tests apart from the two static ids.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using NanoCAD.McpServer;
using Xunit;
using Result = NanoCAD.Contracts.Result;

namespace NanoCAD.Tests;

// Write options end to end (validate_only, return_state, operation_id, get_operation_result) through
// the server and the bridge in the stand-in host, then the ledger and binding rules they rest on.
public class WriteOptionsJobTests
{
    /// <summary>
    /// Operation and request ids are GUIDs in the hyphenated D form.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("D");
    // The value at a dotted path ("data.created.0.handle") as text: strings bare, the rest raw JSON.
    static string At(JsonElement e, string path)
    {
        // Array steps parse the segment as an index. A missing property, or an index that is not a
        // number, throws and fails the test at that read.
        foreach (var name in path.Split('.')) e = e.ValueKind == JsonValueKind.Array ? e[int.Parse(name)] : e.GetProperty(name);
        // Raw JSON keeps numbers, arrays and objects as text, so values such as "[5,5,0]" or
        // "false" can be compared as strings.
        return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();
    }

    static async Task<(string bridge, string document, string revision)> Context(JobSession s)
    {
        var c = await s.Call("get_document", new { });
        // revision here is the document's revision, used as expected_revision by the session
        // writes in these tests.
        return (At(c, "context.bridge_instance_id"), At(c, "context.document_id"), At(c, "context.revision"));
    }

    /// <summary>
    /// Builds one line on the given layer, from the origin along x. Changing layer or length
    /// changes the payload while the operation_id can stay the same.
    /// </summary>
    static object Line(string document, string revision, string operation, bool validateOnly = false, string layer = "0", double length = 10) => new
    {
        document_id = document, expected_revision = revision, operation_id = operation, validate_only = validateOnly,
        entities = new[] { new { type = "Line", layer, start = new[] { 0.0, 0.0 }, end = new[] { length, 0.0 } } }
    };

    /// <summary>
    /// Counts the document's objects through query_objects total_count, returned as raw text.
    /// </summary>
    static async Task<string> Count(JobSession s, string document) => At(await s.Call("query_objects", new { document_id = document }), "data.total_count");

    [Fact]
    public async Task Validate_only_previews_a_create_and_leaves_the_drawing_unchanged()
    {
        await using var s = await JobSession.StartAsync();
        var (_, document, revision) = await Context(s);
        // validate_only runs the create's checks without writing: status validated, document
        // unchanged.
        var preview = await s.Call("create_entities", Line(document, revision, Id(), validateOnly: true));
        Assert.Equal(("validated", "false"), (At(preview, "data.status"), At(preview, "data.document_changed")));
        // Checks still run in a preview, so a missing layer is reported as an error.
        var invalid = await s.Call("create_entities", Line(document, revision, Id(), validateOnly: true, layer: "Missing"));
        Assert.Equal("LAYER_UNAVAILABLE", At(invalid, "error.code"));
        // Both previews left the revision as it was and the drawing empty.
        Assert.Equal((revision, "0"), ((await Context(s)).revision, await Count(s, document)));
    }

    [Fact]
    public async Task Return_state_reports_the_observed_state_after_a_modify()
    {
        await using var s = await JobSession.StartAsync();
        var (_, document, revision) = await Context(s);
        var created = await s.Call("create_entities", Line(document, revision, Id()));
        var handle = At(created, "data.created.0.handle");
        // The move must name the revision after the create, taken from the create's own context.
        var moved = await s.Call("modify_entities", new
        {
            document_id = document, expected_revision = At(created, "context.revision"), operation_id = Id(), return_state = true,
            operations = new[] { new { operation = "move", handles = new[] { handle }, displacement = new[] { 5.0, 5.0 } } }
        });
        // The line started at the origin, so after a (5,5) move its observed start point is
        // [5,5,0].
        Assert.Equal(("observed", handle, "[5,5,0]"), (At(moved, "write_state.status"), At(moved, "write_state.observations.objects.0.ref.handle"),
            At(moved, "write_state.observations.objects.0.geometry.start_point")));
    }

    [Fact]
    public async Task Operation_id_writes_once_replays_the_recorded_result_and_refuses_another_payload()
    {
        await using var s = await JobSession.StartAsync();
        var (_, document, revision) = await Context(s);
        var operation = Id();
        var first = await s.Call("create_entities", Line(document, revision, operation));
        // The repeat sends the same payload and expected revision. It is served from the record as
        // a replay with the same created handles, and only one line exists.
        var second = await s.Call("create_entities", Line(document, revision, operation));
        Assert.Equal(("false", "true"), (At(first, "data.replayed"), At(second, "data.replayed")));
        Assert.Equal((At(first, "data.created"), "1"), (At(second, "data.created"), await Count(s, document)));
        // The same operation_id with length 20 is a different payload and is refused at
        // $.operation_id.
        var other = await s.Call("create_entities", Line(document, revision, operation, length: 20));
        Assert.Equal(("INVALID_ARGUMENT", "$.operation_id"), (At(other, "error.code"), At(other, "error.details.path")));
    }

    [Fact]
    public async Task Get_operation_result_reads_finished_unknown_and_running_operations()
    {
        await using var s = await JobSession.StartAsync();
        var (bridge, document, revision) = await Context(s);
        var done = Id();
        var created = await s.Call("create_entities", Line(document, revision, done));
        // A finished write reports its recorded result, whose created list matches the create's
        // reply.
        var finished = await s.Call("get_operation_result", new { bridge_instance_id = bridge, operation_id = done });
        Assert.Equal(("true", "committed", At(created, "data.created")), (At(finished, "data.job_finished"), At(finished, "data.outcome"), At(finished, "data.recorded_result.data.created")));
        // An operation_id never used is not found, and its outcome is unknown.
        var unknown = await s.Call("get_operation_result", new { bridge_instance_id = bridge, operation_id = Id() });
        Assert.Equal(("false", "unknown"), (At(unknown, "data.found"), At(unknown, "data.outcome")));

        // The host's UI thread is busy attaching a large point cloud, so a write waits in the queue.
        var cloud = Path.Combine(s.Data, "busy.xyz");
        // 8,000,000 lines of "1 2 3\n" make a 48,000,000-character file, which keeps the host busy
        // while the queued write is checked.
        await File.WriteAllTextAsync(cloud, string.Concat(Enumerable.Repeat("1 2 3\n", 8_000_000)));
        var busy = Task.Run(() => s.Host("attach-pointcloud " + cloud));
        // The delay gives the attach time to start before the write is sent.
        await Task.Delay(100);
        var running = Id();
        // Not awaited, so the write sits in the queue while the lookups run.
        var write = s.Call("manage_document", new { operation_id = running, action = "new" });
        var pending = "";
        // Polls with wait_ms 0, up to 50 times, until the lookup finds the operation. The
        // assertion below matches the fields in the order they are serialized.
        for (var i = 0; i < 50 && !pending.Contains("\"found\":true"); i++)
            pending = At(await s.Call("get_operation_result", new { bridge_instance_id = bridge, operation_id = running, wait_ms = 0 }), "data");
        Assert.Contains("\"phase\":\"queued\",\"job_finished\":false,\"commit_recorded\":false,\"outcome\":\"pending\"", pending);
        // Once the attach ends, the queued write runs and succeeds. manage_document reports
        // outcome completed, where the create above reported committed.
        await busy;
        Assert.Equal("true", At(await write, "success"));
        var completed = await s.Call("get_operation_result", new { bridge_instance_id = bridge, operation_id = running });
        Assert.Equal(("true", "completed"), (At(completed, "data.job_finished"), At(completed, "data.outcome")));
    }

    /// <summary>
    /// Shared ids for the direct tests; the requests and references built below all carry them.
    /// </summary>
    static readonly string Bridge = Id(), Document = Id();
    static object Ref(string handle) => new { bridge_instance_id = Bridge, document_id = Document, handle };
    /// <summary>
    /// Builds the wire request for one create_entities call, with a fresh request id, the given
    /// operation_id and expected revision "1".
    /// </summary>
    static Request Create(string operation) => new(Wire.Version, Id(), "create_entities", 5000, Wire.Element(new
    {
        bridge_instance_id = Bridge, document_id = Document, expected_revision = "1", operation_id = operation, units = "Millimeters",
        entities = new[] { new { type = "Line", start = new[] { 0.0, 0.0 }, end = new[] { 10.0, 0.0 } } }
    }));
    /// <summary>
    /// Waits up to 2000 ms for the result and throws TimeoutException otherwise, so a hung queue
    /// fails the test instead of stalling it.
    /// </summary>
    static Result Wait(Task<Result> task) => task.Wait(2000) ? task.Result : throw new TimeoutException();
    /// <summary>
    /// Turns a Result into JSON through Wire.Element so the same path reader applies.
    /// </summary>
    static string At(Result result, string path) => At(Wire.Element(result), path);

    [Fact]
    public void Ledger_refuses_admission_without_recording_it_and_suspends_writes_after_an_unknown_outcome()
    {
        // The queue is given the test thread's id and room for one write. A pool thread calling
        // Take throws, as checked below.
        var queue = new WriteQueue(Environment.CurrentManagedThreadId, 1);
        string a = Id(), c = Id();
        var first = queue.SubmitAsync(Create(a), default);
        // With the one slot taken, the second write is refused as retryable HOST_BUSY and not
        // added to the ledger, which still holds one entry.
        var full = Wait(queue.SubmitAsync(Create(Id()), default));
        Assert.Equal(("HOST_BUSY", true, 1), (full.error!.code, full.error.retryable, queue.LedgerCount));
        // Take hands over write a, which from here on stands as the running write.
        var started = queue.Take()!;
        Assert.Throws<InvalidOperationException>(() => Task.Run(queue.Take).GetAwaiter().GetResult());

        // A started write with no known outcome: queued writes are answered not_started, new ones
        // refused and not recorded, replays still served from the ledger.
        var waiting = queue.SubmitAsync(Create(c), default);
        // Isolating the running write answers queued write c with not_started and records a as the
        // cause.
        queue.Isolate(started);
        Assert.Equal(("CAPABILITY_UNAVAILABLE", "not_started", a), (At(Wait(waiting), "error.code"), At(Wait(waiting), "error.details.outcome"), queue.IsolatedByOperationId));
        // New writes are refused while the queue is isolated, and the ledger stays at two entries,
        // a and c.
        Assert.Equal(("CAPABILITY_UNAVAILABLE", 2), (Wait(queue.SubmitAsync(Create(Id()), default)).error!.code, queue.LedgerCount));
        // Resubmitting c is still answered from its recorded refusal, marked replayed.
        Assert.Equal("true", At(Wait(queue.SubmitAsync(Create(c), default)), "error.details.replayed"));

        // Stopping releases the waiter of the running write at once and refuses new writes.
        queue.Dispose();
        // The submitter of the running write a gets WRITE_OUTCOME_PENDING, and that job now sees
        // cancellation.
        Assert.Equal("WRITE_OUTCOME_PENDING", Wait(first).error!.code);
        Assert.Throws<OperationCanceledException>(started.CheckCancellation);
        Assert.Equal("BRIDGE_UNAVAILABLE", Wait(queue.SubmitAsync(Create(Id()), default)).error!.code);
    }

    [Fact]
    public void Write_job_phases_only_move_forward_and_the_first_final_answer_wins()
    {
        // Room for four writes here, so the one submission is queued.
        using var queue = new WriteQueue(Environment.CurrentManagedThreadId, 4);
        var operation = Id();
        var submitted = queue.SubmitAsync(Create(operation), default);
        var job = queue.Take()!;
        // TryStart succeeds once; the second call returns false.
        Assert.Equal((true, false), (job.TryStart(), job.TryStart()));
        job.BeginCommit();
        var early = Result.Ok(job.OriginalRequestId, new { status = "committed" });
        var late = Result.Ok(job.OriginalRequestId, new { status = "completed" });
        // Both commits are recorded while committing, and the later one is kept as
        // CommittedResult.
        job.RecordCommit(early); job.RecordCommit(late);
        Assert.Equal((WritePhase.Committed, late), (job.Phase, job.CommittedResult));
        // The first Complete settles the submitter's answer. The later error and the BeginCommit
        // after it change neither that answer nor the phase, which stays Completing, and no
        // execution remains active.
        job.Complete(late);
        job.Complete(job.Error("WRITE_OUTCOME_UNKNOWN", "late failure", "unknown"));
        job.BeginCommit();
        Assert.Equal((WritePhase.Completing, late, 0), (job.Phase, Wait(submitted), queue.ActiveExecutions));
        // A lookup names the bridge lifetime; the same operation_id under another write tool is refused.
        var lookup = new Request(Wire.Version, Id(), "get_operation_result", 5000, Wire.Element(new { bridge_instance_id = Id(), operation_id = operation }));
        // The operation is known, but the lookup names a different bridge instance, so it is not
        // found.
        Assert.Equal("false", At(Wait(queue.ReadOperationAsync(lookup, default)), "data.found"));
        var view = new Request(Wire.Version, Id(), "set_view", 5000, Wire.Element(new
        {
            bridge_instance_id = Bridge, document_id = Document, expected_revision = "1", operation_id = operation,
            expected_camera_token = new string('A', 64), action = "preset", preset = "top"
        }));
        // Reusing the create's operation_id for set_view is refused.
        Assert.Equal("INVALID_ARGUMENT", Wait(queue.SubmitAsync(view, default)).error!.code);
    }

    [Fact]
    public void Published_write_schemas_take_the_flags_and_read_schemas_stay_unchanged()
    {
        // A sample input schema with four fields that a write tool carries, all required, with
        // expected_revision capped at 20 characters.
        var schema = Wire.Element(new
        {
            type = "object",
            properties = new { document_id = new { type = "string" }, operation_id = new { type = "string" }, expected_revision = new { type = "string", maxLength = 20 }, units = new { type = "string" } },
            required = new[] { "document_id", "operation_id", "expected_revision", "units" }
        });
        // Publishing for a write tool adds validate_only and return_state, both defaulting to
        // false. It gives units the default Millimeters and cuts the required list to operation_id
        // and expected_revision.
        var write = WriteRequestOptions.Publish("nanocad.modify_entities", schema);
        Assert.Equal(("false", "false", "Millimeters", "[\"operation_id\",\"expected_revision\"]"), (At(write, "properties.validate_only.default"),
            At(write, "properties.return_state.default"), At(write, "properties.units.default"), At(write, "required")));
        // The maxLength on expected_revision is removed in the published form.
        Assert.False(write.GetProperty("properties").GetProperty("expected_revision").TryGetProperty("maxLength", out _));
        // allOf forbids sending validate_only and return_state together.
        Assert.Contains("{\"not\":{\"required\":[\"validate_only\",\"return_state\"]", At(write, "allOf"));
        // manage_document has no document scope, so document_id stays required; reads are unchanged.
        Assert.Contains("document_id", At(WriteRequestOptions.Publish("manage_document", schema), "required"));
        // A read tool's schema comes back with the same raw text.
        Assert.Equal(schema.GetRawText(), WriteRequestOptions.Publish("nanocad.query_objects", schema).GetRawText());
    }

    [Fact]
    public async Task Return_state_reads_back_with_the_readers_own_arguments_at_the_committed_revision()
    {
        // Revision 7 is the committed revision each read-back is compared with.
        var context = new ReadContext(Bridge, Document, "7", "now");
        var asked = new List<JsonElement>();
        // Reader builds a read tool for the test that reports the given revision. Validation.Parse
        // checks each call's arguments for its operation, and the arguments are then saved in
        // asked.
        Func<string, object, CancellationToken, Task<Result>> Reader(string revision) => (operation, arguments, _) =>
        {
            var element = Wire.Element(arguments);
            Validation.Parse(operation, element); // the reader itself refuses unknown fields
            asked.Add(element);
            // Whatever it is asked, the reply lists one Line, 2A, with its start point.
            return Task.FromResult(Result.Ok("read", new
            {
                items = new[] { new { handle = "2A", success = true, entity = new { @ref = Ref("2A"), type = "Line", geometry = new { start_point = new[] { 1.0, 2.0, 0.0 } } } } },
                complete = true, failed_count = 0
            }, context with { revision = revision }));
        };
        // 2A and 2B are modified and 2B is also erased, so only 2A is read back.
        var written = Result.Ok("write", new { status = "committed", modified = new[] { Ref("2A"), Ref("2B") }, erased = new[] { Ref("2B") } }, context);
        var state = await WriteResultState.ReadAsync("modify_entities", written, Reader("7"), default);
        // The read asked for ["2A"] at expected_revision 7, and its reply at 7 gives status
        // observed.
        Assert.Equal(("observed", "[\"2A\"]", "7"), (state.status, At(asked[0], "handles"), At(asked[0], "expected_revision")));
        var moved = await WriteResultState.ReadAsync("modify_entities", written, Reader("8"), default);
        // A reply at revision 8 differs from the committed 7, so the state is unavailable with
        // WRITE_CONTEXT_CHANGED.
        Assert.Equal(("unavailable", "WRITE_CONTEXT_CHANGED"), (moved.status, moved.reason));
        // A structure change names its object by ref. The read is still made, with handle 3C, but
        // the state comes back unavailable.
        var structure = Result.Ok("write", new { status = "committed", changes = new[] { new { kind = "block_insert", @ref = Ref("3C") } } }, context);
        Assert.Equal("unavailable", (await WriteResultState.ReadAsync("modify_structure", structure, Reader("7"), default)).status);
        Assert.Equal("3C", At(asked[^1], "handle"));
    }
}

using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// Bridge side of the pipe: publishes the descriptor, then serves one Request -> Result per
/// connection on descriptor.pipe_name, many connections at once. Handlers run off the UI thread
/// with a token that fires at request.timeoutMs or on dispose.
/// </summary>
public sealed class BridgeListener : IDisposable
{
    readonly Descriptor _descriptor;
    readonly Func<Request, CancellationToken, Task<Result>> _handler;
    readonly JsonLog _log;
    readonly CancellationTokenSource _stop = new();

    public BridgeListener(Descriptor descriptor, Func<Request, CancellationToken, Task<Result>> handler, JsonLog log)
    {
        _descriptor = descriptor; _handler = handler; _log = log;
        // The first server instance is created before publishing, so a listed bridge can be connected.
        var first = Create();
        Discovery.Publish(descriptor);
        _ = Task.Run(() => AcceptAsync(first));
    }

    NamedPipeServerStream Create() => new(_descriptor.pipe_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    async Task AcceptAsync(NamedPipeServerStream server)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                var connected = server;
                _ = Task.Run(() => ServeAsync(connected));
                server = Create();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error)
            {
                _log.Write("listener", "", error.GetType().Name);
                server.Dispose();
                if (_stop.IsCancellationRequested) return;
                await Task.Delay(100).ConfigureAwait(false);
                try { server = Create(); } catch (Exception) { }
            }
        }
        server.Dispose();
    }

    async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var watch = Stopwatch.StartNew(); string operation = "listener", requestId = "";
        try
        {
            using (pipe)
            {
                Result result;
                var (length, body) = await Frame.ReadAsync(pipe, Wire.MaxRequestBytes, _stop.Token).ConfigureAwait(false);
                if (body is null) result = Result.Fail("", InputError.Create("$", "Request exceeds IPC budget.").Error);
                else
                {
                    Request? request = null;
                    try { request = JsonSerializer.Deserialize<Request>(body, Wire.Json); } catch (JsonException) { }
                    if (request?.requestId is null || request.operation is null)
                        result = Result.Fail("", new DomainError("PROTOCOL_MISMATCH", "The request is not a valid bridge request.", false));
                    else
                    {
                        operation = request.operation; requestId = request.requestId;
                        result = request.protocolVersion != Wire.Version
                            ? Result.Fail(requestId, new DomainError("PROTOCOL_MISMATCH", "The server and bridge protocol versions differ.", false, new { bridge = Wire.Version, request = request.protocolVersion }))
                            : await HandleAsync(request).ConfigureAwait(false);
                    }
                }
                var bytes = JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json);
                if (bytes.Length > Wire.MaxResponseBytes)
                    bytes = JsonSerializer.SerializeToUtf8Bytes(Result.Fail(result.request_id, new DomainError("RESPONSE_TOO_LARGE",
                        "The bridge response exceeds the transport-byte budget; request a smaller page.", false, new { bytes = bytes.Length, limit = Wire.MaxResponseBytes }), result.context), Wire.Json);
                await Frame.WriteAsync(pipe, bytes, _stop.Token).ConfigureAwait(false);
                _log.Write(operation, requestId, result.success ? "served" : "served_" + result.error?.code, watch.ElapsedMilliseconds);
            }
        }
        catch (Exception error) { _log.Write(operation, requestId, "listener_" + error.GetType().Name, watch.ElapsedMilliseconds); }
    }

    async Task<Result> HandleAsync(Request request)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        if (request.timeoutMs > 0) deadline.CancelAfter(request.timeoutMs);
        try { return await _handler(request, deadline.Token).ConfigureAwait(false); }
        catch (DomainException error) { return Result.Fail(request.requestId, error.Error); }
        catch (OperationCanceledException) { return Result.Fail(request.requestId, new DomainError("CANCELLED", "The request was cancelled or exceeded its time budget.", true)); }
        catch (Exception error)
        {
            _log.Write(request.operation, request.requestId, "handler_" + error.GetType().Name);
            return Result.Fail(request.requestId, new DomainError("INTERNAL_ERROR", "The bridge could not complete this request.", false, new { type = error.GetType().Name }));
        }
    }

    /// <summary>Stops accepting, cancels running handlers and removes the descriptor.</summary>
    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        Discovery.Unpublish(_descriptor);
        _stop.Cancel();
    }
}

using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Host = HostMgd.ApplicationServices;

namespace NanoCADBridge;

/// <summary>
/// capture_window: drawing-backed sources are rendered by the queued native layout capture; a
/// desktop window capture first reads the viewport target on the UI thread.
/// </summary>
internal static class DesktopCaptureBridge
{
    internal const string ViewportTarget = "internal_capture_viewport_target";

    /// <summary>Runs off the UI thread; CAD work goes through the read queue.</summary>
    internal static async Task<Result> CaptureAsync(Request request, Descriptor descriptor, ReadQueue queue, CancellationToken cancellation)
    {
        VisualCaptureBridgeArguments arguments;
        try { arguments = VisualCaptureBridgeArguments.Parse(request.arguments); }
        catch (DomainException ex) { return Result.Fail(request.requestId, ex.Error); }
        if (arguments.BridgeId != descriptor.bridge_instance_id)
            return Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "The capture request names another bridge instance.", true));
        if (arguments.NativeGraphics)
            return await queue.SubmitAsync(request with { operation = OffscreenDrawingCapture.Operation }, cancellation).ConfigureAwait(false);
        var target = await queue.SubmitAsync(request with { operation = ViewportTarget }, cancellation).ConfigureAwait(false);
        if (!target.success) return target;
        return Result.Fail(request.requestId, new DomainError("CAPABILITY_UNAVAILABLE", "Desktop window capture is unavailable on this host; use a drawing-backed capture source.", false, target.data), target.context);
    }

    /// <summary>Runs on the UI thread: the active document and camera a window capture would show.</summary>
    internal static Result ReadViewportTarget(Request request, DocumentRegistry documents)
    {
        var arguments = VisualCaptureBridgeArguments.Parse(request.arguments);
        if (!HostReadGate.IsWindowAvailable()) throw new DomainException("HOST_BUSY", "The nanoCAD main window is unavailable or disabled by a modal dialog.", true);
        var document = Host.Application.DocumentManager.MdiActiveDocument ?? throw new DomainException("NO_DOCUMENT", "No drawing is active.");
        if (HostReadGate.IsBusy(document)) throw new DomainException("HOST_BUSY", "The active drawing is busy.", true);
        var state = documents.Get(document);
        var camera = CameraViewReader.Read(arguments.BridgeId, state);
        if (arguments.CameraToken is not null && camera.view?.camera_token != arguments.CameraToken)
            throw new DomainException("CAMERA_CONTEXT_CHANGED", "The active camera differs from the requested view.", true);
        var context = new ReadContext(arguments.BridgeId, state.Id, state.Revision, DateTime.UtcNow.ToString("O"));
        return Result.Ok(request.requestId, new { capture_id = arguments.CaptureId, bridge_id = state.Id, revision = state.Revision, viewport_only = arguments.ViewportOnly, camera = camera.view, view_unavailable_reason = camera.view_unavailable_reason }, context);
    }
}

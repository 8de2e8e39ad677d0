/*
 * Changes the active document's view camera on the host UI thread and tries to undo the change
 * when a started write fails. Preview and Execute both run Preflight to gate the thread, bridge,
 * dialogs, active document and revision, then Capture to snapshot the current camera, and then
 * Plan to derive a target snapshot from a preset, object framing, a WCS window, a display style or
 * a saved restore token. Execute files the captured snapshot under a fresh restore token in a
 * dictionary kept across calls, applies the plan with Apply, reads the view back and compares it.
 * If a failure comes after the commit began, Execute reapplies the captured snapshot and verifies
 * it. RequireScope runs repeatedly inside Apply so the work stops as soon as the document, space,
 * viewport, sheet or native view identity shifts.
 */
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Multicad;
using Multicad.ApplicationServices;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Application = HostMgd.ApplicationServices.Application;
using ContractView = NanoCAD.Contracts.CameraView;

namespace NanoCADBridge;

/// <summary>
/// Each instance is bound to one bridge id and to the thread that constructed it.
/// </summary>
internal sealed class CameraViewWriter
{
    internal bool Available => true;
    /// <summary>
    /// Holds the contract view together with the host identities that RequireScope compares and
    /// Apply restores; Renderer is null when no native renderer state was captured.
    /// </summary>
    private sealed record Snapshot(
        ContractView View, ObjectId Space, ObjectId Style, McObjectId SheetId,
        McObjectId ViewDocumentId, McObjectId VisualStyle, ViewRenderModesEnum Mode,
        NativeCameraRenderer370.Snapshot? Renderer);
    private readonly string _bridge;
    private readonly DocumentRegistry _documents;
    /// <summary>
    /// Preflight rejects any call made from a thread other than this one, so the writer must be
    /// constructed on the thread that will use it.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Maps a restore token to its document id and pre-change snapshot. Entries are added only
    /// after the job starts and are removed only when a start is refused or a rollback is verified.
    /// Committed entries stay so that a later restore action can find them. Tokens do not survive a
    /// new writer instance.
    /// </summary>
    private readonly Dictionary<string, (string Document, Snapshot Snapshot)> _saved =
        new(StringComparer.Ordinal);

    internal CameraViewWriter(string bridge, DocumentRegistry documents)
    {
        _bridge = bridge;
        _documents = documents;
    }

    /// <summary>
    /// A null view from the reader means the current view is not one this writer can drive, so it
    /// becomes VIEW_UNAVAILABLE.
    /// </summary>
    private ContractView Read(DocumentState state) =>
        CameraViewReader.Read(_bridge, state).view ??
        throw new DomainException("VIEW_UNAVAILABLE", "Use an unclipped orthographic Model view or the Paper sheet itself; an entered Paper model viewport requires its viewport adapter.", false);

    /// <summary>
    /// The round-trip "O" format gives an ISO 8601 UTC timestamp alongside the bridge, document id
    /// and revision.
    /// </summary>
    private ReadContext Context(DocumentState state) =>
        new(_bridge, state.Id, state.Revision, DateTime.UtcNow.ToString("O"));

    /// <summary>
    /// Tries an exact state match first. Otherwise it builds the plane whose normal is the expected
    /// direction, maps the world X and Y axes into that plane as an in-plane basis, and accepts an
    /// untwisted orthographic projection that is equivalent in that basis.
    /// </summary>
    private static bool Matches(ContractView expected, ContractView actual)
    {
        if (CameraChangeValidation.SameState(expected, actual)) return true;
        var plane = Matrix3d.PlaneToWorld(new Vector3d(
            expected.direction_wcs[0], expected.direction_wcs[1], expected.direction_wcs[2]));
        var x = Vector3d.XAxis.TransformBy(plane);
        var y = Vector3d.YAxis.TransformBy(plane);
        return CameraChangeValidation.SameUntwistedOrthographicProjection(
            expected, actual,
            new Point3(x.X, x.Y, x.Z), new Point3(y.X, y.Y, y.Z));
    }

    /// <summary>
    /// Weaker check, used only for presets. Clipped or non-orthographic readbacks fail outright.
    /// Otherwise both directions are normalized and their cosine must exceed 0.999999, which allows
    /// an angle of about acos(0.999999) ≈ 0.0014 rad, roughly 0.08 degrees.
    /// </summary>
    private static bool DirectionMatches(ContractView expected, ContractView actual)
    {
        if (actual.projection != "orthographic" ||
            actual.front_clip_enabled || actual.back_clip_enabled) return false;
        var left = new Vector3d(
            expected.direction_wcs[0], expected.direction_wcs[1], expected.direction_wcs[2]).GetNormal();
        var right = new Vector3d(
            actual.direction_wcs[0], actual.direction_wcs[1], actual.direction_wcs[2]).GetNormal();
        return left.DotProduct(right) > 0.999999;
    }

    /// <summary>
    /// Checks run from cheapest to most document-specific. Only the busy-host and stale-revision
    /// refusals are raised with true.
    /// </summary>
    private DocumentState Preflight(CameraChangeArguments a)
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new DomainException("UI_THREAD_MISMATCH",
                "Camera access requires the host UI thread.", false);
        if (a.BridgeId != _bridge) throw new DomainException("BRIDGE_UNAVAILABLE",
            "Camera request targets another bridge lifetime.", false);
        if (!HostReadGate.IsWindowAvailable()) throw new DomainException(
            "HOST_BUSY", "Close the modal dialog before changing the view.", true);
        var active = Application.DocumentManager.MdiActiveDocument ??
            throw new DomainException("NO_DOCUMENT", "No active document.", false);
        if (HostReadGate.IsBusy(active)) throw new DomainException(
            "HOST_BUSY", "Finish the active command before changing the view.", true);
        var state = _documents.Get(active);
        // A mismatched id is reported as DOCUMENT_NOT_ACTIVE while the registry still has it open,
        // and as DOCUMENT_CLOSED otherwise.
        if (state.Id != a.DocumentId) throw new DomainException(
            _documents.IsOpen(a.DocumentId)
                ? "DOCUMENT_NOT_ACTIVE" : "DOCUMENT_CLOSED",
                "The requested document is not active.", false);
        // The caller's last read must match the current revision, so the camera token it holds
        // refers to this document state.
        if (state.Revision != a.ExpectedRevision)
            throw new DomainException("STALE_DOCUMENT",
                "Read the current document before changing the view.", true);
        return state;
    }

    /// <summary>
    /// Builds the pre-change snapshot that serves both as the base for Plan and as the rollback
    /// target.
    /// </summary>
    private Snapshot Capture(DocumentState state)
    {
        var view = Read(state);
        // The record must be a fresh, non-database, auto-deleting copy, so that editing it cannot
        // alter a stored view and disposing it at the end of the using block releases it.
        using var current = state.Document.Editor.GetCurrentView();
        if (!current.ObjectId.IsNull || !current.IsNewObject ||
            !((Teigha.Runtime.DisposableWrapper)current).AutoDelete)
            throw new DomainException("VIEW_UNAVAILABLE", "Expected an owned camera snapshot.", false);
        var sheet = McDocumentsManager.GetActiveSheet();
        var native = sheet.ActiveView;
        // The native visual style is required here because a rollback reapplies it; Plan clears it
        // only when the caller asks for a new display style.
        if (native.VisualStyle.IsNull)
            throw new DomainException("VIEW_STYLE_UNAVAILABLE",
                "The original native visual style cannot be retained for restoration.", false);
        // The renderer state is captured only in Model space (TileMode) with Millimeters units.
        // Elsewhere it stays null, which Execute later reports as
        // CAMERA_NATIVE_RENDERER_UNOBSERVED.
        var renderer = state.Document.Database.TileMode &&
            state.Document.Database.Insunits == Teigha.DatabaseServices.UnitsValue.Millimeters
            ? NativeCameraRenderer370.Capture(native) : null;
        return new(view, state.Document.Database.CurrentSpaceId,
            current.VisualStyleId, sheet.ID, native.DocID, native.VisualStyle, native.ViewRenderMode, renderer);
    }

    /// <summary>
    /// Throws CAMERA_CONTEXT_CHANGED unless the active document, current space, viewport and native
    /// sheet/view all still match the snapshot.
    /// </summary>
    private static void RequireScope(DocumentState state, Snapshot snapshot)
    {
        if (Application.DocumentManager.MdiActiveDocument != state.Document ||
            state.Document.Database.CurrentSpaceId != snapshot.Space)
            throw new DomainException("CAMERA_CONTEXT_CHANGED",
                "Camera snapshot belongs to a different active document/native space.", false);
        var value = Application.GetSystemVariable("CVPORT");
        // CVPORT can come back boxed as int or short, and any other type becomes -1 for the
        // comparison.
        int current = value switch { int n => n, short n => n, _ => -1 };
        var viewport = state.Document.Editor.CurrentViewportObjectId;
        if (current != snapshot.View.viewport_number ||
            (viewport.IsNull ? null : viewport.Handle.ToString()) != snapshot.View.viewport_handle)
            throw new DomainException("CAMERA_CONTEXT_CHANGED",
                "The native viewport changed while applying the camera.", false);
        var sheet = McDocumentsManager.GetActiveSheet();
        // When a renderer is bound, the native view handle is compared as uppercase hex without a
        // prefix; a handle of 0x1A2B must equal the recorded string "1A2B".
        if (sheet.ID != snapshot.SheetId || sheet.ActiveView.DocID != snapshot.ViewDocumentId ||
            (snapshot.Renderer is { } bound && sheet.ActiveView.Handle.ToInt64()
                .ToString("X") != bound.State.view_window_handle))
            throw new DomainException("CAMERA_CONTEXT_CHANGED",
                "The native sheet/view identity changed while applying the camera.", false);
        if (snapshot.Renderer is not null)
            NativeCameraRenderer370.RequireBinding(sheet.ActiveView, snapshot.Renderer);
    }

    /// <summary>
    /// Writes the snapshot to the editor view and then to the native view, rechecking scope after
    /// each host call. The return value is the native Update result; rendererAfter receives the
    /// verified renderer state when the snapshot carries one.
    /// </summary>
    private static bool Apply(
        DocumentState state, Snapshot snapshot, out NativeCameraRenderer370.Snapshot? rendererAfter,
        Action? beforeSet = null)
    {
        rendererAfter = null;
        var view = snapshot.View;
        RequireScope(state, snapshot);
        using var current = state.Document.Editor.GetCurrentView();
        // Perspective or clipped records are refused because the contract view only describes
        // unclipped orthographic cameras.
        if (!current.ObjectId.IsNull || !current.IsNewObject ||
            !((Teigha.Runtime.DisposableWrapper)current).AutoDelete ||
            current.PerspectiveEnabled || current.FrontClipEnabled || current.BackClipEnabled)
            throw new DomainException("VIEW_UNAVAILABLE", "Camera record identity or projection changed.", false);
        current.Target = new Point3d(view.target_wcs[0], view.target_wcs[1], view.target_wcs[2]);
        current.ViewDirection = new Vector3d(view.direction_wcs[0], view.direction_wcs[1], view.direction_wcs[2]);
        current.CenterPoint = new Point2d(view.center_view[0], view.center_view[1]);
        current.Width = view.width;
        current.Height = view.height;
        current.ViewTwist = view.twist_radians;
        current.FrontClipDistance = view.front_clip_distance;
        current.BackClipDistance = view.back_clip_distance;
        // The render mode is validated before SetCurrentView, so an unknown mode fails while the
        // editor view is still untouched.
        if (!Enum.IsDefined(typeof(ViewRenderModesEnum), snapshot.Mode)) throw new DomainException(
            "VIEW_STYLE_UNAVAILABLE", "The recorded render mode cannot be restored.", false);
        if (current.VisualStyleId != snapshot.Style) current.VisualStyleId = snapshot.Style;
        // This is the last point before the host view changes. Execute uses it to check
        // cancellation and mark the commit as started, so any failure after this call goes through
        // rollback.
        beforeSet?.Invoke();
        state.Document.Editor.SetCurrentView(current);
        // Scope is rechecked so the native view fetched next is the one the snapshot was taken
        // from.
        RequireScope(state, snapshot);
        var native = McDocumentsManager.GetActiveSheet().ActiveView;
        if (native.ViewRenderMode != snapshot.Mode) native.ViewRenderMode = snapshot.Mode;
        // A null snapshot style means the host keeps whatever native style the new render mode
        // produces.
        if (!snapshot.VisualStyle.IsNull && native.VisualStyle != snapshot.VisualStyle)
            native.VisualStyle = snapshot.VisualStyle;
        // The callback lets the renderer step abort mid-apply if the scope changes.
        if (snapshot.Renderer is { } savedRenderer) NativeCameraRenderer370.Apply(
            native, savedRenderer, () => RequireScope(state, snapshot));
        // Editor regen first, then native regenerate and Update. A false Update result is returned
        // as a warning signal and is not treated as a failure.
        state.Document.Editor.Regen();
        RequireScope(state, snapshot);
        native = McDocumentsManager.GetActiveSheet().ActiveView;
        native.Regenerate(false);
        bool refreshed = native.Update();
        if (snapshot.Renderer is { } expected) rendererAfter = NativeCameraRenderer370.Verify(native, expected);
        RequireScope(state, snapshot);
        native = McDocumentsManager.GetActiveSheet().ActiveView;
        // The render mode and style are read back after regeneration because the host may reset
        // them while redrawing.
        if (native.ViewRenderMode != snapshot.Mode || (!snapshot.VisualStyle.IsNull &&
            native.VisualStyle != snapshot.VisualStyle))
            throw new DomainException("VIEW_STYLE_UNAVAILABLE",
                "The native display style did not retain the requested state.", false);
        // The record identity is checked once more after the whole apply.
        using var actual = state.Document.Editor.GetCurrentView();
        if (!actual.ObjectId.IsNull || !actual.IsNewObject ||
            !((Teigha.Runtime.DisposableWrapper)actual).AutoDelete)
            throw new DomainException("VIEW_UNAVAILABLE", "The applied camera record identity changed.", false);
        return refreshed;
    }

    /// <summary>
    /// Runs the same gates and planning as Execute but applies nothing, and returns the planned
    /// view with any framing warning.
    /// </summary>
    internal (ReadContext context, object payload) Preview(CameraChangeArguments args, Action check)
    {
        check();
        var state = Preflight(args);
        var before = Capture(state);
        var plan = Plan(args, state, before, check, out var framingWarning);
        return (Context(state), new { view = plan.View, framing_warning = framingWarning });
    }

    /// <summary>
    /// Builds the target snapshot. Identities come from before, so RequireScope binds the plan to
    /// the same document, space and view.
    /// </summary>
    private Snapshot Plan(
        CameraChangeArguments args, DocumentState state, Snapshot before, Action check,
        out string? framingWarning)
    {
        // Raised with true: the caller can re-inspect the camera and retry with the new token.
        if (before.View.camera_token != args.ExpectedCameraToken) throw new DomainException(
            "CAMERA_CONTEXT_CHANGED", "The camera changed since it was inspected.", true);
        framingWarning = null;
        Snapshot plan;
        // The restore token must exist in this writer and must match the document, space, viewport
        // number and viewport handle. RestoreToken is assumed non-null for restore actions.
        if (args.Action == "restore")
        {
            if (!_saved.TryGetValue(args.RestoreToken!, out var saved) ||
                saved.Document != state.Id || saved.Snapshot.Space != before.Space ||
                saved.Snapshot.View.viewport_number != before.View.viewport_number ||
                saved.Snapshot.View.viewport_handle != before.View.viewport_handle)
                throw new DomainException(
                    "CAMERA_SNAPSHOT_UNAVAILABLE",
                    "The restore token does not belong to this document, viewport and bridge lifetime.", false);
            plan = saved.Snapshot;
            // The aspect ratio must be unchanged. For example, a saved 200×100 view (ratio 2)
            // against a current 300×100 view (ratio 3) differs by 1, which exceeds 1e-10×3, so the
            // restore is refused.
            if (Math.Abs(plan.View.width / plan.View.height - before.View.width / before.View.height) >
                1e-10 * Math.Max(1.0, before.View.width / before.View.height))
                throw new DomainException("CAMERA_VIEWPORT_CHANGED",
                    "The viewport aspect ratio changed since this snapshot; restoration was not started.", false);
        }
        else
        {
            // Paper space accepts only the top preset with its existing style.
            if (!state.Document.Database.TileMode && (
                args.Preset != "top" || args.DisplayStyle != "preserve"))
                throw new DomainException("INVALID_ARGUMENT",
                    "Observe the Paper sheet using preset top with its existing display style; 3D directions/shading belong to Model.", false);
            // A preset keeps every captured field except the direction, and it zeroes the twist.
            plan = before with { View = before.View with
            {
                direction_wcs = CameraChangeValidation.Direction(args.Preset),
                twist_radians = 0
            } };
            if (args.FrameHandles is not null)
            {
                // Only missing bounds downgrade to a warning with the unframed preset; other
                // framing errors propagate.
                try
                {
                    plan = plan with
                    {
                        View = CameraObjectFraming.Frame(
                            state, plan.View, args.FrameHandles, args.FramePadding, check)
                    };
                }
                catch (DomainException ex) when (ex.Error.code == "FRAME_BOUNDS_UNAVAILABLE")
                {
                    framingWarning = "FRAMING_BOUNDS_UNAVAILABLE: Preset applied without object framing; inspect the rendered view and reframe after bounds become available.";
                }
            }
            // The WCS window is fitted after any handle framing, starting from the view that
            // framing produced.
            if (args.FrameBoundsWcs is CameraBounds window)
                plan = plan with
                {
                    View = CameraObjectFraming.Fit(plan.View, new[] { window }, args.FramePadding)
                };
            // Both display styles set a new render mode and clear the native style, so Apply
            // leaves the style to the host. The render_mode strings are what Execute compares
            // against the readback.
            if (args.DisplayStyle == "shaded_edges")
                plan = plan with
                {
                    View = plan.View with { render_mode = "FaceNEdgeFine" },
                    Mode = ViewRenderModesEnum.Shaded,
                    VisualStyle = McObjectId.Null
                };
            if (args.DisplayStyle == "wireframe_2d")
                plan = plan with
                {
                    View = plan.View with { render_mode = "Optimized2d" },
                    Mode = ViewRenderModesEnum.Wireframe2d,
                    VisualStyle = McObjectId.Null
                };
            // The renderer plan is rebuilt from the final view so it reflects the framing and
            // direction.
            if (plan.Renderer is { } bound)
                plan = plan with { Renderer = NativeCameraRenderer370.Plan(bound, plan.View) };
        }
        return plan;
    }

    /// <summary>
    /// Performs the write. The started flag decides whether a failure is simply refused or rolled
    /// back.
    /// </summary>
    internal Result Execute(WriteJob job)
    {
        DocumentState? state = null;
        Snapshot? before = null;
        string? restoreToken = null;
        bool started = false;
        try
        {
            var args = (CameraChangeArguments)job.Arguments;
            job.CheckCancellation();
            state = Preflight(args);
            before = Capture(state);
            var plan = Plan(args, state, before, job.CheckCancellation, out var framingWarning);
            job.CheckCancellation();
            // If TryStart fails, nothing has changed and no restore token exists yet.
            if (!job.TryStart()) return job.Error(
                "CANCELLED",
                "Camera operation was cancelled before execution.", "not_started");
            // The token is registered before Apply so the failure paths can drop it.
            restoreToken = Guid.NewGuid().ToString("D");
            _saved.Add(restoreToken, (state.Id, before));
            var refreshed = Apply(state, plan, out var rendererAfter, () =>
            {
                job.CheckCancellation();
                job.BeginCommit();
                started = true;
            });
            var after = Read(state);
            var observedState = rendererAfter?.State;
            // With a new display style the host chooses the visual style handle, so the expected
            // view adopts the actual handle before comparing.
            var effective = args.Action == "preset" &&
                args.DisplayStyle != "preserve" ? plan.View with { visual_style_handle = after.visual_style_handle } : plan.View;
            RequireScope(state, plan);
            if (effective.viewport_number != after.viewport_number ||
                effective.viewport_handle != after.viewport_handle ||
                effective.render_mode != after.render_mode ||
                effective.visual_style_handle != after.visual_style_handle)
                throw new DomainException(
                    "CAMERA_VERIFY_FAILED", "Camera viewport identity or display style differs from the requested state.", false);
            // A restore must match exactly. A preset may also pass when only its direction
            // survived and the host normalized the other fields, which adds a warning.
            bool exact = Matches(effective, after);
            if (!exact && (args.Action != "preset" || !DirectionMatches(effective, after)))
                throw new DomainException("CAMERA_VERIFY_FAILED",
                    "The native view does not match the requested projection.", false,
                    new { requested = effective, actual = after });
            var warnings = new List<string>();
            if (!refreshed) warnings.Add("CAMERA_REFRESH_UNCONFIRMED: Camera metadata changed, but the native view did not confirm its update. Verify the requested contents in an MCP image.");
            if (args.FrameHandles is not null)
                warnings.Add(framingWarning ?? "DISPLAY_FRAMING_BOUNDS: Native axis-aligned bounds are used only to frame the image; they are not exact profile/volume or visibility measurements. Inspect the rendered result.");
            if (!exact) warnings.Add("CAMERA_READBACK_DIFFERENCE: The host retained the requested direction but normalized other view metadata. Inspect an MCP image before judging framing.");
            if (plan.Renderer is null) warnings.Add("CAMERA_NATIVE_RENDERER_UNOBSERVED: Editor camera changed; direct native renderer synchronization is scoped to Millimeters Model. Verify actual contents in an MCP image.");
            if (rendererAfter?.State is { requested_projection_matches: false })
                warnings.Add("CAMERA_NATIVE_RENDERER_READBACK_DIFFERENCE: The actual native view normalized the requested centre/direction/pixel scale. Actual renderer data is retained; inspect the grouped image before judging framing.");
            // The mode string is built from parts. For example, Model space with handles that
            // framed successfully gives "orthographic_model_camera_with_selected_object_framing".
            // A WCS window takes precedence over handle framing.
            string mode = state.Document.Database.TileMode
                ? "orthographic_model_camera" : "orthographic_paper_camera";
            if (args.FrameBoundsWcs is not null) mode += "_with_wcs_window";
            else mode += args.FrameHandles is null || framingWarning is not null ? "_only" : "_with_selected_object_framing";
            var payload = new CameraChangeResult(
                args.OperationId, "committed", false, before.View, after, restoreToken, mode,
                false, before.Renderer?.State, observedState, observedState is null
                    ? "editor_view_only; native_renderer_unobserved"
                    : "existing_native_view_camera_applied_and_read; projection_comparison_reported; pixels_not_observed");
            var result = Result.Ok(job.OriginalRequestId, payload, Context(state), warnings.ToArray());
            // Once recorded, this result is returned even if an exception follows.
            job.RecordCommit(result);
            return result;
        }
        catch (Exception ex)
        {
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            // Domain codes pass through, cancellations map to CANCELLED, and anything else maps to
            // CAMERA_CHANGE_FAILED.
            var code = ex is DomainException d ? d.Error.code : ex is OperationCanceledException ? "CANCELLED" : "CAMERA_CHANGE_FAILED";
            var details = ex is DomainException dd
                ? new { message = dd.Error.message, details = (object?)dd.Error.details }
                : new { message = ex.Message, details = (object?)null };
            // Before beforeSet ran, the view is unchanged, so only the token needs discarding.
            if (!started)
            {
                if (restoreToken is not null) _saved.Remove(restoreToken);
                return job.Error(code, "Camera change was refused before applying a view.",
                    "not_started", state is null ? null : Context(state), details);
            }
            try
            {
                // A rollback is attempted only in the same active document. Any failure here lands
                // in the unknown-outcome branch.
                if (state is null || before is null ||
                    Application.DocumentManager.MdiActiveDocument != state.Document)
                    throw new InvalidOperationException("Cannot restore camera in a changed document.");
                // Reapplies the captured snapshot without a beforeSet hook, so cancellation cannot
                // interrupt the rollback.
                Apply(state, before, out var restored);
                if (before.Renderer is not null &&
                    (restored is null || restored.State.requested_projection_matches != true))
                    throw new InvalidOperationException("Native renderer restoration differs; no verified rollback claim.");
                // Unlike a preset, the rollback needs an exact or projection-equivalent match to
                // be called verified.
                if (!Matches(before.View, Read(state)))
                    throw new InvalidOperationException("Camera restoration differs.");
                // The token is dropped only after a verified rollback; on an unknown outcome it
                // stays available.
                if (restoreToken is not null) _saved.Remove(restoreToken);
                return job.Error(code, "Camera change failed; the previous camera state was restored and verified.",
                    "rolled_back", Context(state), details);
            }
            catch (Exception restoreError)
            {
                // Both the original error details and the rollback error are returned, because the
                // camera state is now unknown.
                return job.Error("WRITE_OUTCOME_UNKNOWN",
                    "Camera restoration could not be verified. Read the current camera before another view change; this operation remains unknown.",
                    "unknown", state is null ? null : Context(state),
                    new { error = details, restore_error = restoreError.Message });
            }
        }
    }
}

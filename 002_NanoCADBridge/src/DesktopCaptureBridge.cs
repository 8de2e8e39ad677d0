/*
 * Answers a window-capture request in one of two ways. Native-graphics requests are sent back
 * through the read queue as an off-screen drawing render. Any other request runs in two steps:
 * first the queue runs ReadViewportTarget on the UI thread, which checks that the host window and
 * active drawing are free and returns the document id, revision, camera and SCREENSIZE pixels.
 * Then, on Windows, the calling thread prints the host window with GDI, crops it to the whole
 * window, the drawing viewport or the projected world bounds, scales it down to max_edge and
 * returns an inline base64 PNG. Every result after the target step carries that step's read
 * context, whether it succeeds or fails; on other systems the target data comes back inside a
 * CAPABILITY_UNAVAILABLE error.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Host = HostMgd.ApplicationServices;

namespace NanoCADBridge;

/// <summary>
/// capture_window: drawing-backed sources are rendered by the queued native layout capture; a
/// desktop window capture first reads the viewport target on the UI thread, then, where the OS
/// can capture a window (Windows), captures the host's main window, its drawing viewport or the
/// projected world bounds; elsewhere it answers CAPABILITY_UNAVAILABLE.
/// </summary>
internal static class DesktopCaptureBridge
{
    /// <summary>
    /// Operation name that CaptureAsync gives a copy of the request so the queue runs
    /// ReadViewportTarget on the UI thread instead of the client-facing capture.
    /// </summary>
    internal const string ViewportTarget = "internal_capture_viewport_target";

    /// <summary>Runs off the UI thread; CAD work goes through the read queue.</summary>
    internal static async Task<Result> CaptureAsync(Request request, Descriptor descriptor, ReadQueue queue, CancellationToken cancellation)
    {
        VisualCaptureBridgeArguments arguments;
        // Argument errors become a failed result here rather than an exception, because this
        // method answers the request itself.
        try { arguments = VisualCaptureBridgeArguments.Parse(request.arguments); }
        catch (DomainException ex) { return Result.Fail(request.requestId, ex.Error); }
        // A request addressed to another bridge instance is refused as retryable (the true flag)
        // before any CAD work is queued.
        if (arguments.BridgeId != descriptor.bridge_instance_id)
            return Result.Fail(request.requestId, new DomainError("BRIDGE_UNAVAILABLE", "The capture request names another bridge instance.", true));
        // Native graphics skip the window path entirely; the `with` expression copies the record
        // with only the operation replaced, and the queued result is returned as it is.
        if (arguments.NativeGraphics)
            return await queue.SubmitAsync(request with { operation = OffscreenDrawingCapture.Operation }, cancellation).ConfigureAwait(false);
        // Step one of the desktop path; step two uses this result's data and context, so the order
        // cannot be swapped.
        var target = await queue.SubmitAsync(request with { operation = ViewportTarget }, cancellation).ConfigureAwait(false);
        // A failed target read (busy host, no document, camera mismatch) is returned unchanged,
        // keeping its error code for the client.
        if (!target.success) return target;
        if (OperatingSystem.IsWindows())
        {
            // The target data is turned into a JsonElement so WindowCapture reads camera and
            // viewport fields by name; any DomainException raised while capturing becomes a
            // failure that still carries the target's context.
            try { return WindowCapture.Capture(request.requestId, arguments, Wire.Element(target.data!), target.context); }
            catch (DomainException ex) { return Result.Fail(request.requestId, ex.Error, target.context); }
        }
        // The error is not retryable (false), and the target data goes along as details so the
        // client still sees the revision and camera that were read.
        return Result.Fail(request.requestId, new DomainError("CAPABILITY_UNAVAILABLE", "Desktop window capture is unavailable on this host; use a drawing-backed capture source.", false, target.data), target.context);
    }

    /// <summary>Runs on the UI thread: the active document and camera a window capture would show.</summary>
    internal static Result ReadViewportTarget(Request request, DocumentRegistry documents)
    {
        // Unlike CaptureAsync, this method throws DomainExceptions instead of returning failed
        // results.
        var arguments = VisualCaptureBridgeArguments.Parse(request.arguments);
        // Checked before any document is touched: a missing main window, or one disabled by a
        // modal dialog, gives a retryable HOST_BUSY.
        if (!HostReadGate.IsWindowAvailable()) throw new DomainException("HOST_BUSY", "The nanoCAD main window is unavailable or disabled by a modal dialog.", true);
        var document = Host.Application.DocumentManager.MdiActiveDocument ?? throw new DomainException("NO_DOCUMENT", "No drawing is active.");
        // A busy active drawing is also retryable, while a missing one (NO_DOCUMENT) uses the
        // exception's default flag.
        if (HostReadGate.IsBusy(document)) throw new DomainException("HOST_BUSY", "The active drawing is busy.", true);
        var state = documents.Get(document);
        var camera = CameraViewReader.Read(arguments.BridgeId, state);
        // Runs only when the request carries a camera token; if the camera view could not be read,
        // view is null, which never equals a given token, so the request fails here too.
        if (arguments.CameraToken is not null && camera.view?.camera_token != arguments.CameraToken)
            throw new DomainException("CAMERA_CONTEXT_CHANGED", "The active camera differs from the requested view.", true);
        // The context pins the document revision as read now, stamped with a round-trip ("O") UTC
        // time.
        var context = new ReadContext(arguments.BridgeId, state.Id, state.Revision, DateTime.UtcNow.ToString("O"));
        // SCREENSIZE is accepted only as a Point2d; any other value leaves screen null, so
        // viewport_pixels below is null.
        var screen = Host.Application.GetSystemVariable("SCREENSIZE") as Teigha.Geometry.Point2d?;
        // Viewport pixel sizes are truncated to int; a region capture later needs them as an
        // array.
        return Result.Ok(request.requestId, new { capture_id = arguments.CaptureId, bridge_id = state.Id, revision = state.Revision, viewport_only = arguments.ViewportOnly, camera = camera.view, view_unavailable_reason = camera.view_unavailable_reason, viewport_pixels = screen is { } size ? new[] { (int)size.X, (int)size.Y } : null }, context);
    }

    /// <summary>
    /// The Windows capture: the host's main window (this process's), or the active drawing window
    /// whose client size is the viewport's, checked through CaptureViewportPixels, cropped to the
    /// viewport or to the world bounds projected through the target's plan camera, scaled down to
    /// max_edge and encoded PNG.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static class WindowCapture
    {
        /// <summary>
        /// Field order follows the Win32 RECT and BITMAPINFOHEADER layouts; C# structs lay out
        /// sequentially by default, which P/Invoke relies on.
        /// </summary>
        struct Rect { public int Left, Top, Right, Bottom; }
        struct BitmapInfoHeader { public int Size, Width, Height; public short Planes, BitCount; public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant; }
        /// <summary>
        /// Callback for EnumChildWindows; returning false stops the enumeration.
        /// </summary>
        delegate bool EnumWindowsProc(nint window, nint parameter);
        [DllImport("user32.dll")] static extern bool GetClientRect(nint window, out Rect rect);
        [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out Rect rect);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern nint FindWindowExW(nint parent, nint after, string? className, string? title);
        [DllImport("user32.dll", ExactSpelling = true)] static extern nint SendMessageW(nint window, uint message, nint wParam, nint lParam);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);
        [DllImport("user32.dll")] static extern nint SetThreadDpiAwarenessContext(nint context);
        [DllImport("user32.dll")] static extern bool PrintWindow(nint window, nint dc, uint flags);
        [DllImport("user32.dll")] static extern nint GetDC(nint window);
        [DllImport("user32.dll")] static extern int ReleaseDC(nint window, nint dc);
        [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
        [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
        [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint gdiObject);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(nint gdiObject);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
        [DllImport("gdi32.dll")] static extern int SetStretchBltMode(nint dc, int mode);
        [DllImport("gdi32.dll")] static extern bool StretchBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint operation);
        [DllImport("gdi32.dll")] static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, nint bits, ref BitmapInfoHeader info, uint usage);

        /// <summary>
        /// Converts the current Stopwatch timestamp, measured from zero, into TimeSpan ticks as an
        /// invariant decimal string; the render start and finish fields are both produced this way.
        /// </summary>
        static string Ticks() => Stopwatch.GetElapsedTime(0, Stopwatch.GetTimestamp()).Ticks.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads one array entry as a double; a missing index or a non-number throws.
        /// </summary>
        static double Number(JsonElement array, int index) => array[index].GetDouble();

        internal static Result Capture(string requestId, VisualCaptureBridgeArguments arguments, JsonElement target, ReadContext? context)
        {
            var started = Ticks();
            // Window handle of this process's main window; zero means the host has none.
            var main = Process.GetCurrentProcess().MainWindowHandle;
            if (main == 0) throw new DomainException("CAPABILITY_UNAVAILABLE", "The host reports no main window to capture.");
            var camera = target.GetProperty("camera");
            // A region capture is one limited to the viewport or to world bounds; otherwise the
            // whole main window, frame included, is captured.
            var region = arguments.ViewportOnly || arguments.Bounds is not null;
            int viewportWidth = 0, viewportHeight = 0; var window = main; var logical = default(Rect);
            if (region)
            {
                // A region needs the viewport pixel size from the target read; a null value fails
                // here.
                if (target.GetProperty("viewport_pixels") is not { ValueKind: JsonValueKind.Array } size)
                    throw new DomainException("CAPTURE_VIEWPORT_UNAVAILABLE", "The active viewport pixel dimensions are unavailable.");
                viewportWidth = size[0].GetInt32(); viewportHeight = size[1].GetInt32();
                // DrawingWindow uses the viewport size to choose the child window that is the
                // drawing viewport.
                window = DrawingWindow(main, viewportWidth, viewportHeight);
                // Read before the DPI awareness change, so this client rectangle is in the
                // thread's default coordinates; together with the physical rectangle read later,
                // it gives CaptureViewportPixels the DPI ratio.
                GetClientRect(window, out logical);
            }
            // Per-monitor awareness (-4) makes the sizes and the captured pixels physical.
            var previous = SetThreadDpiAwarenessContext(-4);
            // The finally restores the thread's previous DPI context on every path, including
            // thrown errors.
            try
            {
                Rect physical; int x = 0, y = 0, width, height;
                // Whole-window capture uses the outer rectangle at origin 0,0, so no crop offset
                // applies.
                if (!region) { GetWindowRect(main, out physical); width = physical.Right - physical.Left; height = physical.Bottom - physical.Top; }
                else
                {
                    // The same client rectangle, now in physical pixels; Whole serves
                    // viewport-only captures and Bind serves bounds, and both return the pixel
                    // size and Scale used below.
                    GetClientRect(window, out physical);
                    var pixels = arguments.Bounds is null
                        ? CaptureViewportPixels.Whole(viewportWidth, viewportHeight, logical.Right, logical.Bottom, physical.Right, physical.Bottom)
                        : CaptureViewportPixels.Bind(viewportWidth, viewportHeight, logical.Right, logical.Bottom, physical.Right, physical.Bottom);
                    (width, height) = (pixels.Width, pixels.Height);
                    // A world-bounds capture turns the bounds into a pixel crop inside the
                    // viewport.
                    if (arguments.Bounds is { } bounds)
                    {
                        // A plan view (direction +Z, no twist) maps WCS XY onto view XY offset by the target.
                        if (camera.ValueKind != JsonValueKind.Object || Number(camera.GetProperty("direction_wcs"), 0) != 0 || Number(camera.GetProperty("direction_wcs"), 1) != 0
                            || Number(camera.GetProperty("direction_wcs"), 2) <= 0 || camera.GetProperty("twist_radians").GetDouble() != 0)
                            throw new DomainException("CAPTURE_BOUNDS_UNAVAILABLE", "World bounds need an untwisted plan view of WCS XY.");
                        // A plan view's target is subtracted from WCS X/Y to get view coordinates,
                        // and center_view locates the view inside them.
                        var (targetWcs, center) = (camera.GetProperty("target_wcs"), camera.GetProperty("center_view"));
                        double viewWidth = camera.GetProperty("width").GetDouble(), viewHeight = camera.GetProperty("height").GetDouble();
                        // The view's left and top edges in view units are its centre minus half
                        // the width and plus half the height.
                        double left = Number(center, 0) - viewWidth / 2, top = Number(center, 1) + viewHeight / 2;
                        // Pixels per drawing unit on each axis, multiplied by pixels.Scale to turn
                        // viewport pixels into physical ones.
                        double perUnitX = viewportWidth / viewWidth * pixels.Scale, perUnitY = viewportHeight / viewHeight * pixels.Scale;
                        // The minimum edges are floored and the maximum edges ceiled (below), so
                        // the crop fully covers the bounds; rows grow downward from top. Example
                        // with viewport 1000x500, Scale 1, view 200x100, centre (0,0), target
                        // (50,20): left=-100, top=50, 5 px per unit. Bounds X 0..60, Y 10..40 give
                        // x=floor(50*5)=250, y=floor((50-20)*5)=150, right=550, bottom=300, so the
                        // crop is 300x150.
                        x = (int)Math.Floor((bounds.MinX - Number(targetWcs, 0) - left) * perUnitX);
                        y = (int)Math.Floor((top - (bounds.MaxY - Number(targetWcs, 1))) * perUnitY);
                        var right = (int)Math.Ceiling((bounds.MaxX - Number(targetWcs, 0) - left) * perUnitX);
                        var bottom = (int)Math.Ceiling((top - (bounds.MinY - Number(targetWcs, 1))) * perUnitY);
                        // Rejects boxes that are partly outside the viewport or empty; the details
                        // give the computed box and the physical viewport size.
                        if (x < 0 || y < 0 || right > width || bottom > height || right <= x || bottom <= y)
                            throw new DomainException("CAPTURE_BOUNDS_UNAVAILABLE", "The bounds are not fully visible in the viewport.", details: new { pixels = new[] { x, y, right, bottom }, viewport = new[] { width, height } });
                        (width, height) = (right - x, bottom - y);
                    }
                }
                // Grab receives the printed window's full physical size plus the crop rectangle;
                // region also selects client-only printing.
                var image = Grab(window, region, physical.Right - physical.Left, physical.Bottom - physical.Top, x, y, width, height, arguments.MaxEdge, out var outputWidth, out var outputHeight);
                // The limit is checked on the encoded PNG bytes, so a smaller max_edge is the way
                // to get under it.
                if (image.Length > 614400) throw new DomainException("CAPTURE_IMAGE_LIMIT", "The window bitmap exceeds the inline PNG budget. Request a smaller max_edge.");
                // Bridge id and revision come from the UI-thread read, so the result describes the
                // state seen there, not state read again now.
                string bridge = target.GetProperty("bridge_id").GetString()!, revision = target.GetProperty("revision").GetString()!;
                var data = new { selected_source = arguments.SelectedSource, capture_mode = "desktop_window", bridge_id = bridge, revision, viewport_only = arguments.ViewportOnly, bounds = arguments.Bounds?.ToWire(), camera };
                // camera_token is null when the camera is not an object; max_rendered_edge_px is
                // the larger output side.
                return Result.Ok(requestId, new { capture_id = arguments.CaptureId, observed_pid = Environment.ProcessId, captured_source = arguments.SelectedSource, data, private_png_marshal = true, bridge_id = bridge, revision, camera_token = camera.ValueKind == JsonValueKind.Object ? camera.GetProperty("camera_token").GetString() : null, output_width_px = outputWidth, output_height_px = outputHeight, max_edge_px = arguments.MaxEdge, max_rendered_edge_px = Math.Max(outputWidth, outputHeight), render_started_ticks = started, render_finished_ticks = Ticks(), png_base64 = Convert.ToBase64String(image) }, context);
            }
            finally { SetThreadDpiAwarenessContext(previous); }
        }

        /// <summary>The active MDI drawing frame, or its child whose client size is the viewport's.</summary>
        static nint DrawingWindow(nint main, int viewportWidth, int viewportHeight)
        {
            // The MDIClient child of the main window; a zero handle leads straight to the failure
            // below.
            var mdi = FindWindowExW(main, 0, "MDIClient", null);
            // WM_MDIGETACTIVE (0x0229) answers the active document frame.
            var frame = mdi == 0 ? 0 : SendMessageW(mdi, 0x0229, 0, 0);
            // No MDI client or no active frame means the viewport cannot be located.
            if (frame == 0) throw new DomainException("CAPTURE_VIEWPORT_UNAVAILABLE", "The active drawing window could not be found.");
            // Written by the callback; stays zero when no descendant matches.
            nint found = 0;
            // EnumChildWindows visits descendants at every depth; the first one whose client size
            // equals the viewport exactly (for example 1000x500) wins and stops the enumeration.
            EnumChildWindows(frame, (child, _) => { GetClientRect(child, out var rect); if (rect.Right == viewportWidth && rect.Bottom == viewportHeight) { found = child; return false; } return true; }, 0);
            // Without a match the active frame itself is used, and its client area is what gets
            // printed.
            return found != 0 ? found : frame;
        }

        /// <summary>Prints the window, copies the crop scaled to max_edge and encodes it as PNG.</summary>
        static byte[] Grab(nint window, bool clientOnly, int windowWidth, int windowHeight, int x, int y, int width, int height, int maxEdge, out int outputWidth, out int outputHeight)
        {
            // Scale is capped at 1, so images are only ever reduced: a 300x150 crop with max_edge
            // 200 gives scale 0.667 and a 200x100 output.
            var scale = Math.Min(1d, maxEdge / (double)Math.Max(width, height));
            // Rounding could give zero for a thin strip, so each side is kept at least 1 pixel.
            outputWidth = Math.Max(1, (int)Math.Round(width * scale)); outputHeight = Math.Max(1, (int)Math.Round(height * scale));
            // The screen DC serves only as the template for compatible DCs and bitmaps; the
            // finally releases it.
            var screen = GetDC(0);
            nint source = CreateCompatibleDC(screen), target = CreateCompatibleDC(screen);
            // printed holds the whole window at its physical size; output holds the scaled crop.
            nint printed = CreateCompatibleBitmap(screen, windowWidth, windowHeight), output = CreateCompatibleBitmap(screen, outputWidth, outputHeight);
            try
            {
                // The previous objects are kept so both bitmaps can be deselected before GetDIBits
                // reads output and before the finally deletes them.
                var oldSource = SelectObject(source, printed); var oldTarget = SelectObject(target, output);
                // PW_CLIENTONLY (1) | PW_RENDERFULLCONTENT (2); the whole window keeps its frame.
                if (!PrintWindow(window, source, clientOnly ? 3u : 2u)) throw new DomainException("CAPABILITY_UNAVAILABLE", "The host window could not be captured.");
                SetStretchBltMode(target, 4); // HALFTONE
                // Copies the crop rectangle (x, y, width, height) of the printed window into the
                // whole output bitmap, resampling to the output size.
                StretchBlt(target, 0, 0, outputWidth, outputHeight, source, x, y, width, height, 0x00CC0020); // SRCCOPY
                SelectObject(source, oldSource); SelectObject(target, oldTarget);
                // The managed bitmap's 24-bit layout matches the DIB format asked for below, so
                // GetDIBits can write straight into its locked buffer.
                using var bitmap = new System.Drawing.Bitmap(outputWidth, outputHeight, PixelFormat.Format24bppRgb);
                var locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, outputWidth, outputHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // A negative height asks for top-down rows; 24-bit DIB rows are padded to 4 bytes like the bitmap's.
                    var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = outputWidth, Height = -outputHeight, Planes = 1, BitCount = 24 };
                    // GetDIBits returns the number of scan lines copied; anything other than the
                    // full height is treated as failure. A usage value of 0 is DIB_RGB_COLORS.
                    if (GetDIBits(target, output, 0, (uint)outputHeight, locked.Scan0, ref header, 0) != outputHeight)
                        throw new DomainException("CAPABILITY_UNAVAILABLE", "The captured window pixels could not be read.");
                }
                finally { bitmap.UnlockBits(locked); }
                // The unlocked bitmap is encoded as PNG in memory, and those bytes are what
                // Capture checks against its size limit.
                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
            finally { DeleteObject(printed); DeleteObject(output); DeleteDC(source); DeleteDC(target); ReleaseDC(0, screen); }
        }
    }
}

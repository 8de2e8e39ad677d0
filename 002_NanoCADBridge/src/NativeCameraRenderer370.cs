/*
 * Moves the active native view onto a requested unclipped, untwisted orthographic camera in four
 * steps that callers run in order. Capture records the current camera bound to its document id,
 * window handle and SCREENSIZE. Plan derives a new eye, target, up and millimetres-per-pixel from
 * a CameraView while keeping the captured eye-to-target distance. Apply writes that camera and
 * zooms to the planned pixel size, and Verify recaptures it and flags whether the rendered
 * bearing, screen-plane target and pixel size match. Apply and Verify recheck the binding, and
 * every refusal is a DomainException coded CAMERA_RENDERER_UNAVAILABLE.
 */
using System;
using System.Linq;
using Multicad.ApplicationServices;
using NanoCAD.Contracts;
using ApplicationProperties = HostMgd.ApplicationServices.Application;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Writes only a McDraw-recorded ordinary orthographic camera and proves the actual rendered bearing.
/// No clipping, twist, other renderer family, or inferred projection is synchronized here.
/// </summary>
internal static partial class NativeCameraRenderer370
{
    /// <summary>
    /// Converters between the native point and vector types and the three-element arrays stored in
    /// the state; the array overloads read indices 0 to 2 without checking length.
    /// </summary>
    private static double[] Point(Multicad.Geometry.Point3d value) => [value.X, value.Y, value.Z];
    private static double[] Vector(Multicad.Geometry.Vector3d value) => [value.X, value.Y, value.Z];
    private static Multicad.Geometry.Point3d Point(double[] value) => new(value[0], value[1], value[2]);
    private static Multicad.Geometry.Vector3d Vector(double[] value) => new(value[0], value[1], value[2]);
    private static double Length(double[] value) => new Vector3d(value[0], value[1], value[2]).Length;
    /// <summary>
    /// True only for exactly three finite components, so a NaN or infinite coordinate or a
    /// wrong-length array is rejected.
    /// </summary>
    private static bool Finite(double[] value) => value.Length == 3 && value.All(double.IsFinite);
    /// <summary>
    /// Relative tolerance of 1e-8 with a floor of 1: values up to 1 in magnitude must agree within
    /// 1e-8 absolutely, while for 5000 and 5000.00004 the allowed gap is 5e-5, so they count as
    /// equal.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-8 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Turns every failed precondition into the same coded DomainException, so callers see one
    /// error code with a step-specific message.
    /// </summary>
    private static void Need(bool value, string message) { if (!value) throw new DomainException("CAMERA_RENDERER_UNAVAILABLE", message); }

    internal sealed record Snapshot(CameraRendererState370 State);

    /// <summary>
    /// The camera the native view currently renders with, bound to its document, window and pixel
    /// size at the current SCREENSIZE. Any nonfinite or degenerate value is refused rather than
    /// recorded.
    /// </summary>
    internal static Snapshot Capture(NativeView active)
    {
        // A null document id means the view is not attached to a drawing, so there is nothing to
        // bind the snapshot to.
        Need(active is not null && !active.DocID.IsNull, "No native view is active.");
        Need(active!.GetCamera(out var eye, out var target, out var up, out var perspective, out var scaleOrAngle),
            "The native view did not report its camera.");
        // SCREENSIZE must come back as a Point2d with positive finite pixel width and height; it
        // is recorded so later steps can detect a resized viewport.
        var screen = ApplicationProperties.GetSystemVariable("SCREENSIZE");
        Need(screen is Point2d size && double.IsFinite(size.X) && double.IsFinite(size.Y) && size.X > 0 && size.Y > 0,
            "The active viewport pixel dimensions are unavailable.");
        var pixels = (Point2d)screen;
        var pixel = active.GetPixelSize();
        // A zero up vector or coincident eye and target would leave no defined view direction, so
        // those are refused along with nonfinite values and a nonpositive pixel size.
        double[] eyeValue = Point(eye), targetValue = Point(target), upValue = Vector(up);
        Need(Finite(eyeValue) && Finite(targetValue) && Finite(upValue) && Length(upValue) > 0 &&
             Length([eyeValue[0] - targetValue[0], eyeValue[1] - targetValue[1], eyeValue[2] - targetValue[2]]) > 0 &&
             double.IsFinite(scaleOrAngle) && double.IsFinite(pixel) && pixel > 0,
            "The native view camera is nonfinite or degenerate.");
        // The window handle is stored as uppercase hex text and the document id as its string
        // form; RequireBinding compares against exactly these strings.
        return new Snapshot(new CameraRendererState370(active.DocID.ToString(), active.Handle.ToInt64().ToString("X"),
            eyeValue, targetValue, upValue, perspective, scaleOrAngle, pixel, [pixels.X, pixels.Y], null,
            "native_view_camera"));
    }
    /// <summary>
    /// Throws unless the view has the snapshot's document and window and SCREENSIZE still equals
    /// the recorded pixels within Near tolerance, since a resized viewport changes what a pixel
    /// size means.
    /// </summary>
    internal static void RequireBinding(NativeView active, Snapshot before)
    {
        Need(active.DocID.ToString() == before.State.view_document_id &&
             active.Handle.ToInt64().ToString("X") == before.State.view_window_handle,
            "The native camera belongs to another existing view/document/window.");
        var screen = ApplicationProperties.GetSystemVariable("SCREENSIZE");
        Need(screen is Point2d size && Near(size.X, before.State.viewport_pixels[0]) && Near(size.Y, before.State.viewport_pixels[1]),
            "The native viewport pixel dimensions changed since this camera snapshot.");
    }

    internal static Snapshot Plan(Snapshot before, CameraView desired)
    {
        // Only this preset is synchronized; perspective, either clip plane or any nonzero twist is
        // refused before anything is computed.
        Need(desired.projection == "orthographic" && !desired.front_clip_enabled && !desired.back_clip_enabled && desired.twist_radians == 0,
            "Explicit native camera synchronization requires an unclipped untwisted orthographic preset.");
        Vector3d forward = new Vector3d(desired.direction_wcs[0], desired.direction_wcs[1], desired.direction_wcs[2]).GetNormal();
        // PlaneToWorld builds a frame whose normal is the requested direction, and its transformed
        // X and Y axes are taken as screen right and screen up.
        Matrix3d plane = Matrix3d.PlaneToWorld(forward);
        Vector3d right = Vector3d.XAxis.TransformBy(plane);
        Vector3d up = Vector3d.YAxis.TransformBy(plane);
        // center_view shifts the target within the screen plane, e.g. center_view (10, -5) moves
        // it 10 along right and 5 against up.
        Point3d target = new Point3d(desired.target_wcs[0], desired.target_wcs[1], desired.target_wcs[2])
            + right * desired.center_view[0] + up * desired.center_view[1];
        // The eye keeps the captured eye-to-target distance and sits on the direction side of the
        // target, so direction_wcs points from target toward eye.
        double distance = Length(new[] { before.State.eye_mm[0] - before.State.target_mm[0], before.State.eye_mm[1] - before.State.target_mm[1],
            before.State.eye_mm[2] - before.State.target_mm[2] });
        Point3d eye = target + forward * distance;

        var viewport = ApplicationProperties.GetSystemVariable("SCREENSIZE");
        Need(viewport is Point2d size && double.IsFinite(size.X) && double.IsFinite(size.Y) && size.X > 0 && size.Y > 0,
            "The active viewport pixel dimensions are unavailable.");
        // Pixel size is the requested view height divided by the viewport height in pixels, e.g.
        // 500 mm over 1000 px gives 0.5 mm per pixel.
        double height = desired.height / ((Point2d)viewport).Y;
        Need(double.IsFinite(height) && height > 0, "The requested native camera pixel scale is invalid.");
        // All other fields, including the binding, perspective flag and native scale-or-angle, are
        // carried over from the captured snapshot.
        return new Snapshot(before.State with {
            eye_mm = [eye.X, eye.Y, eye.Z], target_mm = [target.X, target.Y, target.Z], up_direction_wcs = [up.X, up.Y, up.Z],
            pixel_size_mm = height });
    }

    internal static void Apply(NativeView active, Snapshot desired, System.Action requireScope)
    {
        // The binding and the caller's scope check run before and after each native call, so a
        // view switch or scope loss between writes aborts the sequence.
        RequireBinding(active, desired); requireScope();
        var state = desired.State;
        // The camera is written with perspective off and the captured native scale-or-angle; the
        // planned pixel size is reached separately by zooming.
        Need(active.SetCamera(Point(state.eye_mm), Point(state.target_mm), Vector(state.up_direction_wcs), false, state.native_scale_or_angle, false),
            "The current native view did not confirm camera application.");
        requireScope(); RequireBinding(active, desired);
        // Try to preserve the recorded projected pixel scale after the camera change.
        var pixelAfterCamera = active.GetPixelSize();
        // factor is actual over planned pixel size, e.g. 1.0 actual against 0.5 planned gives 2;
        // Zoom is called only when the two differ beyond Near tolerance.
        var factor = pixelAfterCamera / state.pixel_size_mm;
        Need(double.IsFinite(factor) && factor > 0, "The native camera returned an invalid pixel scale after application.");
        if (!Near(pixelAfterCamera, state.pixel_size_mm))
            Need(active.Zoom(factor), "The current native view did not confirm requested pixel scaling.");
        requireScope(); RequireBinding(active, desired);
    }
    internal static Snapshot Verify(NativeView active, Snapshot desired)
    {
        // Only the binding is checked here; Capture then throws on a degenerate camera instead of
        // returning a mismatch.
        RequireBinding(active, desired);
        var after = Capture(active);
        var intent = desired.State;
        // Directions are compared as unit vectors, so a different eye distance alone does not
        // count as a mismatch.
        Vector3d desiredBack = new Vector3d(intent.eye_mm[0] - intent.target_mm[0], intent.eye_mm[1] - intent.target_mm[1],
            intent.eye_mm[2] - intent.target_mm[2]).GetNormal();
        Vector3d actualBack = new Vector3d(after.State.eye_mm[0] - after.State.target_mm[0], after.State.eye_mm[1] - after.State.target_mm[1],
            after.State.eye_mm[2] - after.State.target_mm[2]).GetNormal();
        Vector3d desiredUp = new Vector3d(intent.up_direction_wcs[0], intent.up_direction_wcs[1], intent.up_direction_wcs[2]).GetNormal();
        Vector3d actualUp = new Vector3d(after.State.up_direction_wcs[0], after.State.up_direction_wcs[1], after.State.up_direction_wcs[2]).GetNormal();
        // The target may drift along the view direction, but its components along screen right and
        // screen up must each be within 1e-8.
        Vector3d targetDelta = new Vector3d(after.State.target_mm[0] - intent.target_mm[0], after.State.target_mm[1] - intent.target_mm[1],
            after.State.target_mm[2] - intent.target_mm[2]);
        Vector3d screenRight = desiredUp.CrossProduct(desiredBack).GetNormal();
        // A dot product above 0.9999999999 allows roughly 1.4e-5 radians between the unit vectors.
        bool matched = desiredBack.DotProduct(actualBack) > 0.9999999999 && desiredUp.DotProduct(actualUp) > 0.9999999999 &&
            Near(targetDelta.DotProduct(screenRight), 0) && Near(targetDelta.DotProduct(desiredUp), 0) && Near(after.State.pixel_size_mm, intent.pixel_size_mm);
        // The returned state is the freshly captured camera, not the plan, with
        // requested_projection_matches set to the outcome.
        return new Snapshot(after.State with { requested_projection_matches = matched });
    }
}

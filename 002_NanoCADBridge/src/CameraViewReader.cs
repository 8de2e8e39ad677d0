/*
 * Reads the active viewport's camera into a CameraView, or returns a reason string when the view
 * cannot be verified. The editor supplies the current view as a detached record. Perspective,
 * clipping, or a model viewport on a sheet produce a reason instead of a view. In millimeter Model
 * space it also captures renderer state through NativeCameraRenderer370 and passes it both into
 * the view and the observation.
 */
using System;
using NanoCAD.Contracts;
using Multicad.ApplicationServices;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using HostMgdApplication=HostMgd.ApplicationServices.Application;

namespace NanoCADBridge;
/// <summary>
/// Either view is set and the reason is null, or view is null and the reason names what could not
/// be verified.
/// </summary>
internal sealed record CameraObservation(CameraView? view,string? view_unavailable_reason,CameraRendererState370? render_camera=null);
internal static class CameraViewReader
{
    internal static CameraObservation Read(string bridge, DocumentState state)
    {
        var raw = HostMgdApplication.GetSystemVariable("CVPORT");
        // CVPORT may come back boxed as an int or a short; any other type throws VIEW_UNAVAILABLE.
        var viewport = raw switch { int value => value, short value => value, _ => throw new DomainException("VIEW_UNAVAILABLE", "Unexpected current viewport number.") };
        // On a sheet, viewport 1 is the sheet itself, so any other number is a model viewport and
        // is reported as not verified.
        if (!state.Document.Database.TileMode && viewport != 1) return new(null, "paper_model_viewport_not_verified");
        using var native = state.Document.Editor.GetCurrentView(); var nativeId = native.ObjectId;
        // Requires a new, auto-deleting record with no ObjectId; anything else throws
        // VIEW_UNAVAILABLE.
        if (!nativeId.IsNull || !native.IsNewObject || !native.AutoDelete) throw new DomainException("VIEW_UNAVAILABLE","Expected an owned detached camera record.");
        if (native.PerspectiveEnabled || native.FrontClipEnabled || native.BackClipEnabled) return new(null,"perspective_or_clipping_not_verified");
        var viewId = state.Document.Editor.CurrentViewportObjectId;
        var screen = HostMgdApplication.GetSystemVariable("SCREENSIZE");
        if (!(screen is Point2d size && double.IsFinite(size.X) && double.IsFinite(size.Y) && size.X > 0 && size.Y > 0)) throw new DomainException("VIEW_UNAVAILABLE","The active viewport pixel dimensions are unavailable.");
        var style = native.VisualStyleId;
        var target = native.Target;
        var direction = native.ViewDirection;
        var center = native.CenterPoint;
        var sheet = McDocumentsManager.GetActiveSheet();
        var view = sheet.ActiveView;
        CameraRendererState370? rendererState=null;
        // Capture happens only when the MultiCAD model space id equals the current space. A
        // CAMERA_RENDERER_UNAVAILABLE failure leaves rendererState null, and other errors
        // propagate.
        if(state.Document.Database.TileMode&&state.Document.Database.Insunits==UnitsValue.Millimeters){try{var topDoc=McDocument.ActiveDocument?.TopDoc;var modelSpaceId=topDoc is null?null:new nint?(topDoc.ModelSpaceId.ToOldIdPtr());var current=state.Document.Database.CurrentSpaceId;if(modelSpaceId.HasValue&&modelSpaceId.Value==current.OldIdPtr)rendererState=NativeCameraRenderer370.Capture(view).State;}catch(DomainException error)when(error.Error.code=="CAMERA_RENDERER_UNAVAILABLE"){}}
        // Width is the height scaled by the screen aspect: for example, height 100 on a 1600 by
        // 900 screen gives about 177.8.
        return new(CameraViews.Create(bridge, state.Id, state.Revision, viewport, viewId.IsNull ? null : viewId.Handle.ToString(), [target.X, target.Y, target.Z], [direction.X, direction.Y, direction.Z], [center.X, center.Y], native.Height * size.X / size.Y, native.Height, native.ViewTwist, native.FrontClipDistance, native.BackClipDistance, view.ViewRenderMode.ToString(), style.IsNull ? null : style.Handle.ToString(),rendererState),null,rendererState);
    }
}

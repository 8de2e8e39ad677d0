/*
 * Renders the active drawing's layout to a PNG for a capture request and returns it base64-encoded
 * with the capture context. The source is either the current in-memory drawing or an acquired copy
 * of its saved DWG. Read checks the bridge instance and camera token first. It then takes a
 * revision baseline and a JSON source stamp, and for the current drawing runs a clone preflight.
 * After rendering it checks the document, stamp, revision and camera again. DrawingCaptureEvents
 * watches the database for the whole run, and its Finish result decides whether the capture is
 * accepted.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using CadTeigha = global::Teigha;
using CadGeom = global::Teigha.Geometry;
using CadDb = global::Teigha.DatabaseServices;
using CadHost = global::Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Host = HostMgd.ApplicationServices; using HostDb=HostMgd.DatabaseServices;

namespace NanoCADBridge;

internal static class OffscreenDrawingCapture
{
    internal const string Operation = "internal_capture_drawing_layout";
    /// <summary>
    /// Converts the Stopwatch timestamp to 100-nanosecond units, formatted without decimals in the
    /// invariant culture. With a frequency of 10,000,000 the factor is exactly 1.
    /// </summary>
    static string Ticks()=>(System.Diagnostics.Stopwatch.GetTimestamp()*(10_000_000.0/System.Diagnostics.Stopwatch.Frequency)).ToString("0",System.Globalization.CultureInfo.InvariantCulture);
    static string? HandleOf(CadDb.ObjectId id)=>id.IsNull?null:id.Handle.ToString();

    internal static Result Read(Request request,string instance,DocumentRegistry documents,CancellationToken cancellation)
    {
 // Dirty reads the DBMOD system variable so modification-state changes show up in the source stamp
 // and the result.
 int Dirty()=>Convert.ToInt32(Host.Application.GetSystemVariable("DBMOD"));var arguments=VisualCaptureBridgeArguments.Parse(request.arguments);
        // Native graphics must be requested, and the request's bridge id must match this running
        // instance.
        if(!arguments.NativeGraphics||arguments.BridgeId!=instance)throw new DomainException("BRIDGE_UNAVAILABLE","The capture source or running instance differs from the request.");
        var document=Host.Application.DocumentManager.MdiActiveDocument??throw new DomainException("NO_DOCUMENT","No drawing is active."); if(HostReadGate.IsBusy(document))throw new DomainException("HOST_BUSY","The active drawing is busy.",true);
        // The revision baseline is taken before rendering, and the camera token must match the
        // requested view.
        var state=documents.Get(document);var baseline=state.Revision;var source=CameraViewReader.Read(instance,state);var initial=source.view;if(initial is null||initial.camera_token!=arguments.CameraToken)throw new DomainException("CAMERA_CONTEXT_CHANGED","The active camera differs from the requested view.",true);
        // A saved-drawing capture needs a named drawing, because the DWG is read from the
        // document's file name.
        var savedSource=arguments.SelectedSource=="saved_drawing";if(savedSource&&!document.IsNamedDrawing)throw new DomainException("SAVED_DRAWING_UNAVAILABLE","This drawing has no saved DWG. Use current_drawing to observe it.");
        // SourceStamp serializes the database and working-database pointers, file name, current
        // space, CTAB, CVPORT, the database GUIDs, handseed, DBMOD and style settings. Two stamps
        // that differ mean the capture context moved.
        var database=document.Database; string SourceStamp()=>JsonSerializer.Serialize(new{ptr=((CadHost.DisposableWrapper)database).UnmanagedObject.ToInt64(),wptr=CadDb.HostApplicationServices.WorkingDatabase is null?(long?)null:((CadHost.DisposableWrapper)CadDb.HostApplicationServices.WorkingDatabase).UnmanagedObject.ToInt64(),file=document.Name,current=HandleOf(database.CurrentSpaceId),ctab=Host.Application.GetSystemVariable("CTAB")?.ToString(),cvport=Host.Application.GetSystemVariable("CVPORT"),fingerprint=database.FingerprintGuid,version=database.VersionGuid,update=database.Tduupdate,handseed=database.Handseed.ToString(),dirty=Dirty(),units=database.Insunits,measurement=database.Measurement,tableStyle=HandleOf(database.Tablestyle),leaderStyle=HandleOf(database.MLeaderstyle),annotationScale=database.Cannoscale?.Name,layerEval=database.LayerEval,layerNotify=database.LayerNotify});
        try
        {
            // The saved input goes into a private drawing-inputs directory and is disposed when
            // the try block ends.
            using var input=savedSource?SavedDwgInput.Acquire(document.Name,LocalSecurity.SecureDirectory(Path.Combine(Discovery.Root,"drawing-inputs")),cancellation):null;
            // Events are attached before the basis stamp is taken, so any change after the
            // baseline can be reported.
            using var events=new DrawingCaptureEvents(database);var basis=SourceStamp();
            if(!savedSource)
            {
                // The preflight can take time, so the context is checked again afterwards. A
                // context change is reported before any clone conflict the preflight found.
                var conflict=DrawingClonePreflight.Find(database,cancellation);
                if(document!=Host.Application.DocumentManager.MdiActiveDocument||baseline!=state.Revision||events.HeaderConflict is not null||basis!=SourceStamp()||initial.camera_token!=CameraViewReader.Read(instance,state).view?.camera_token)throw new DomainException("CAPTURE_CONTEXT_CHANGED","The active drawing changed during the pre-clone check.",true,new{same_drawing=false,revision_before=baseline,revision_after=state.Revision,first_source_change=events.FirstSourceChange,first_source_handle=events.FirstSourceHandle});
                if(conflict is not null)throw conflict.Refusal();
            }
            // The render receives the initial render mode and camera, so the image matches the
            // token checked earlier.
            var started=Ticks();var image=DrawingLayoutRenderer.Read(document,input,arguments.MaxEdge,initial.render_mode,source.render_camera,events,arguments.ExternalPng,cancellation,out var references);var finished=Ticks();
            // The limit is 614400 bytes of encoded PNG; a smaller max_edge is the stated remedy.
            if(image.Length>614400)throw new DomainException("CAPTURE_IMAGE_LIMIT","The native bitmap exceeds the inline PNG budget. Request a smaller max_edge.");
            // For a saved source, the acquired DWG is checked again after rendering to confirm it
            // still matches its recorded basis.
            cancellation.ThrowIfCancellationRequested();input?.VerifySavedBasis(cancellation);
            // Acceptance needs the same active document, an equal source stamp, an identical
            // revision string and the same camera token.
            var final=CameraViewReader.Read(instance,state);bool current=document==Host.Application.DocumentManager.MdiActiveDocument;bool complete=current&&basis==SourceStamp();string ending=state.Revision;bool accepted=current&complete&&baseline.Equals(ending,StringComparison.Ordinal)&&final.view?.camera_token==initial.camera_token;
            // Finish gets the combined verdict. On rejection, camera equality is recomputed with
            // the tokens blanked, so the report shows whether the view itself changed.
            if(!events.Finish(accepted))throw new DomainException("CAPTURE_CONTEXT_CHANGED","The source drawing, camera or observed database changed during rendering.",true,new{same_drawing=current,unchanged_around_render=complete,camera_unchanged=final.view is not null&&JsonSerializer.Serialize(final.view with{camera_token=""})==JsonSerializer.Serialize(initial with{camera_token=""}),revision_before=baseline,revision_after=ending,revision_now=state.Revision,first_source_change=events.FirstSourceChange,first_source_handle=events.FirstSourceHandle,header_conflict=events.HeaderConflict});
            var data=new{selected_source=arguments.SelectedSource,capture_mode="native_layout_bitmap",temporary_png_basis=arguments.ExternalPng?"external_png":null,bridge_id=state.Id,file=document.IsNamedDrawing?document.Name:null,revision=baseline,ctab=Host.Application.GetSystemVariable("CTAB")?.ToString(),current_space=HandleOf(database.CurrentSpaceId),camera=initial,render_camera=source.render_camera,renderer_view=source.render_camera is null?"editor_view":"native_model_view",dirty=Dirty(),source_sha256=input?.Sha256,source_length_bytes=input?.Length,palette="native_dark_palette",reference_status=references};
            // Width and height are read big-endian from PNG header offsets 16 and 20, right after
            // the signature and the IHDR chunk length and type.
            var width=BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16,4));var height=BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20,4));
            return Result.Ok(request.requestId,new{capture_id=arguments.CaptureId,observed_pid=Environment.ProcessId,captured_source=arguments.SelectedSource,data,private_png_marshal=true,bridge_id=state.Id,revision=baseline,camera_token=initial.camera_token,output_width_px=width,output_height_px=height,max_edge_px=width,max_rendered_edge_px=height,render_started_ticks=started,render_finished_ticks=finished,png_base64=Convert.ToBase64String(image)});
        }
        catch(IOException ex){throw new DomainException("SAVED_DRAWING_UNAVAILABLE","The saved input could not be read or changed while rendering.",true,new{native_result=ex.HResult&0xFFFF});}
        catch(UnauthorizedAccessException){throw new DomainException("SAVED_DRAWING_UNAVAILABLE","Access to the saved DWG or private drawing input directory was denied.");}catch(InvalidOperationException ex){throw new DomainException("DRAWING_RENDER_UNAVAILABLE",ex.Message);}
        catch(CadHost.Exception ex){throw new DomainException("DRAWING_RENDER_UNAVAILABLE","The native layout renderer could not form this drawing view.",false,new{status=ex.ErrorStatus.ToString()});}
    }
}

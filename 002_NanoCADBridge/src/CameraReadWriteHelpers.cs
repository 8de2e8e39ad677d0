/*
 * Checks the active drawing space before writes, and fits a camera view around chosen objects.
 * Resolve accepts "model" only while Model space is current, and "paper" only while a sheet layout
 * is current. Frame reads every handle inside one read transaction and collects world-space bounds
 * for each accepted object. It rejects objects that are missing, erased, not top-level in the
 * current space, of an unlisted type or hidden. Fit then turns those bounds into a new target,
 * center and size along the view's screen axes. A single failing handle aborts the whole call, so
 * the result never covers only some of the objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Exception = Teigha.Runtime.Exception;

namespace NanoCADBridge;

internal static class CadWriteSpace
{
    /// <summary>
    /// Returns the current space id only when it matches target and never switches spaces. Any
    /// other target string, or a mismatch, throws OUT_OF_SCOPE.
    /// </summary>
    internal static ObjectId Resolve(Database db, Transaction tr, string target)
    {
        var model=((BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var current=db.CurrentSpaceId;
        if(target=="model"&&current==model)return model;
        // Paper needs a current block record that is a layout whose Layout is not the model one,
        // meaning a sheet rather than Model space.
        if(target=="paper"&&current!=model&&tr.GetObject(current,OpenMode.ForRead)is BlockTableRecord record&&record.IsLayout&&!((Layout)tr.GetObject(record.LayoutId,OpenMode.ForRead)).ModelType)return current;
        throw new DomainException("OUT_OF_SCOPE","Activate the requested target_space before writing; paper requires an active sheet outside its model viewport.");
    }
}

internal static class CameraObjectFraming
{
    /// <summary>
    /// Handles are hexadecimal strings, and a non-hex string fails in ulong.Parse with a
    /// FormatException rather than a DomainException. cancel runs before each handle and once more
    /// before fitting.
    /// </summary>
    internal static CameraView Frame(DocumentState state,CameraView view,string[] handles,double padding,Action cancel)
    {
        using var tr=state.Document.Database.TransactionManager.StartTransaction();
        var database=state.Document.Database;
        var model=((BlockTable)tr.GetObject(database.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var current=database.CurrentSpaceId;
        // The current record must be a layout owned by the block table. With TileMode on it must
        // be Model space. With TileMode off it must be a sheet, and the view must be viewport 1,
        // the sheet itself.
        if(tr.GetObject(current,OpenMode.ForRead)is not BlockTableRecord record||!record.IsLayout||record.OwnerId!=database.BlockTableId||(database.TileMode&&current!=model||!database.TileMode&&(current==model||view.viewport_number!=1)))throw new DomainException("OUT_OF_SCOPE","Frame only the active Model space or the Paper sheet itself.");
        var bounds=new List<CameraBounds>();
        // For each handle: resolve the id, reject erased objects and entities not owned by the
        // current space, bind through CadNativeDimensionBinding357 and use its Value, then check
        // the type list. A Viewport passes only on a sheet when its Number is above 1, and an
        // ImpCurve passes only as a drawing view. Invisible objects, objects on off or frozen
        // layers, and hidden images or underlays are refused rather than shown. An MInsertBlock is
        // measured by CadMInsertBounds407.Read and other types by GeometricExtents. A native
        // error, or a DomainException from the MInsert read, becomes FRAME_BOUNDS_UNAVAILABLE.
        foreach(var text in handles){cancel();var raw=ulong.Parse(text,NumberStyles.HexNumber,CultureInfo.InvariantCulture);if(!state.Document.Database.TryGetObjectId(new Handle((long)raw),out var id)||id.IsNull||!id.IsValid)throw new DomainException("OBJECT_NOT_FOUND","Framing handle was not found.",false,new{handle=text});if(id.IsErased||id.IsEffectivelyErased)throw new DomainException("OBJECT_ERASED","Framing source was erased.",false,new{handle=text});if(tr.GetObject(id,OpenMode.ForRead)is not Entity entity||entity.OwnerId!=current)throw new DomainException("OUT_OF_SCOPE","Frame only existing top-level objects in the active native space.",false,new{handle=text});using var evaluated=CadNativeDimensionBinding357.Bind(entity);entity=evaluated.Value;var framingType=entity.GetType();if(framingType!=typeof(Line)&&framingType!=typeof(Arc)&&framingType!=typeof(Circle)&&framingType!=typeof(Polyline)&&framingType!=typeof(Polyline2d)&&framingType!=typeof(Polyline3d)&&framingType!=typeof(DBPoint)&&framingType!=typeof(Solid3d)&&framingType!=typeof(Ellipse)&&framingType!=typeof(Spline)&&framingType!=typeof(BlockReference)&&framingType!=typeof(DBText)&&framingType!=typeof(MText)&&framingType!=typeof(Table)&&framingType!=typeof(MLeader)&&framingType!=typeof(FeatureControlFrame)&&framingType!=typeof(Hatch)&&framingType!=typeof(Region)&&framingType!=typeof(Helix)&&framingType!=typeof(MInsertBlock)&&framingType!=typeof(RasterImage)&&framingType!=typeof(DwfReference)&&framingType!=typeof(DgnReference)&&framingType!=typeof(PdfReference)&&!DimensionGeometryReader.Supported(framingType)&&(framingType!=typeof(Viewport)||database.TileMode||((Viewport)entity).Number<=1)&&!IsDrawingView(state,entity))throw new DomainException("UNSUPPORTED_ENTITY_TYPE","This entity type has no bounded framing adapter.",false,new{handle=text,type=framingType.FullName});var layer=(LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead);if(!entity.Visible||layer.IsOff||layer.IsFrozen||entity is RasterImage{ShowImage:false}||entity is UnderlayReference{IsOn:false})throw new DomainException("OBJECT_NOT_VISIBLE","Framing does not unhide objects or thaw their layers.",false,new{handle=text});try{var extents=framingType==typeof(MInsertBlock)?CadMInsertBounds407.Read((MInsertBlock)entity,cancel):entity.GeometricExtents;bounds.Add(new(new(extents.MinPoint.X,extents.MinPoint.Y,extents.MinPoint.Z),new(extents.MaxPoint.X,extents.MaxPoint.Y,extents.MaxPoint.Z)));}catch(Exception error){throw new DomainException("FRAME_BOUNDS_UNAVAILABLE","Native display bounds are unavailable; no objects were omitted.",false,new{handle=text,error=error.ErrorStatus.ToString()});}catch(DomainException error)when(framingType==typeof(MInsertBlock)){throw new DomainException("FRAME_BOUNDS_UNAVAILABLE","Conservative whole-array bounds are unavailable; seed bounds were not substituted.",false,new{handle=text,error=error.Error});}}
        cancel();return Fit(view,bounds.ToArray(),padding);
    }
    internal static CameraView Fit(CameraView view,CameraBounds[] bounds,double padding){
        // The view plane axes come from the current direction, turned back by the twist so they
        // are the screen axes, so only target, center and size change. Direction, twist, clipping
        // and render style carry over. Width over height gives the aspect, e.g. 1600 by 900 gives
        // about 1.78.
        var normal=new Vector3d(view.direction_wcs[0],view.direction_wcs[1],view.direction_wcs[2]);var plane=Matrix3d.PlaneToWorld(normal);var x=Vector3d.XAxis.TransformBy(plane).RotateBy(-view.twist_radians,normal);var y=Vector3d.YAxis.TransformBy(plane).RotateBy(-view.twist_radians,normal);var frame=CameraFraming.Calculate(bounds,new(x.X,x.Y,x.Z),new(y.X,y.Y,y.Z),view.width/view.height,padding);frame=CameraFraming.WithTarget(frame,new(view.target_wcs[0],view.target_wcs[1],view.target_wcs[2]),new(x.X,x.Y,x.Z),new(y.X,y.Y,y.Z));return view with{target_wcs=[frame.Target.X,frame.Target.Y,frame.Target.Z],center_view=[frame.Center.X,frame.Center.Y],width=frame.Width,height=frame.Height};}
    /// <summary>
    /// Runs the cheap type-name test first, then checks that both mapimgd and MapiBaseTypes are
    /// loaded, and only then calls MatchDrawingView. The &amp;&amp; chain keeps Multicad types from
    /// being reached when those assemblies are absent.
    /// </summary>
    private static bool IsDrawingView(DocumentState state,Entity entity)=>entity.GetType().FullName=="Teigha.DatabaseServices.ImpCurve"&&AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains("mapimgd")&&AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains("MapiBaseTypes")&&MatchDrawingView(state,entity);
    /// <summary>
    /// NoInlining keeps this a separate method, so its Multicad references are resolved only when
    /// it actually runs. It throws, rather than returning false, when the active MultiCAD document
    /// is missing or its full path differs, ignoring case, from the named drawing. It returns false
    /// when the handle maps to no DrawingView, which the caller reports as an unsupported type. It
    /// throws when the view's id differs, the view is suppressed, or its Status text is not Ok.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool MatchDrawingView(DocumentState state,Entity entity){var document=Multicad.DatabaseServices.McDocument.ActiveDocument;if(document is null||!state.Document.IsNamedDrawing||!string.Equals(Path.GetFullPath(document.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase))throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","Drawing-view framing requires the matching named MultiCAD document.");var id=Multicad.McObjectId.FromHandle(entity.Handle.Value,document.ID);var view=id.IsNull?null:id.GetObjectOfType<Multicad.Mc3D.DrawingView>();if(view is null)return false;if(view.ID!=id||view.IsSuppressed||view.Status.ToString()!="Ok")throw new DomainException("FRAME_BOUNDS_UNAVAILABLE","Drawing view must have a valid identity and be healthy and unsuppressed.");return true;}
}

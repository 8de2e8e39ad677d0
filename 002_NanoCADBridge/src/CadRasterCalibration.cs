/*
 * Reads and rewrites a raster image's pixel-to-drawing placement. Observe reports the current
 * origin and per-pixel step vectors in WCS, or a reason when they are unusable. Prepare maps the
 * image's current orientation frame through pixel space into the requested calibration, and
 * validates scale and check-point residual without changing the image. Apply then sets that frame
 * on the image and reads back the anchors, display options, clip boundary and check residual,
 * rejecting any mismatch. Apply expects a Plan that Prepare built from the same image and request.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadRasterCalibration
{
    internal sealed record Plan(CoordinateSystem3d Frame,RasterCalibrationResult Result);

    internal static object Observe(RasterImage image)
    {
        double[]? origin=null,xAxis=null,yAxis=null;string? reason=null;
        try
        {
            var localToWorld=image.PixelToModelTransform;
            var o=Point3d.Origin.TransformBy(localToWorld);
            var xDirection=Vector3d.XAxis.TransformBy(localToWorld);
            var yDirection=Vector3d.YAxis.TransformBy(localToWorld);
            // Requires every component to be finite, both steps non-zero and the steps
            // non-parallel (non-zero cross product); otherwise all three arrays stay null.
            if(new[]{o.X,o.Y,o.Z,xDirection.X,xDirection.Y,xDirection.Z,yDirection.X,
                yDirection.Y,yDirection.Z}.All(double.IsFinite)&&xDirection.Length>0&&
                yDirection.Length>0&&xDirection.CrossProduct(yDirection).Length>0)
            {origin=new[]{o.X,o.Y,o.Z};xAxis=new[]{xDirection.X,xDirection.Y,xDirection.Z};
                yAxis=new[]{yDirection.X,yDirection.Y,yDirection.Z};
            }else reason="native_pixel_frame_degenerate_or_nonfinite";
        }
        catch(Exception error) when(error is Teigha.Runtime.Exception||
            error is InvalidOperationException||error is NotSupportedException)
        {reason="native_pixel_transform_unavailable";}
        return new{source="native_pixel_to_model_transform",
            coordinate_system="WCS",unit="drawing_units",origin_wcs=origin,step_x_wcs=xAxis,step_y_wcs=yAxis,unavailable_reason=reason};
    }

    internal static Plan Prepare(RasterImage image,RasterCalibration calibration)
    {
        var pixelToModel=image.PixelToModelTransform;
        var modelToPixel=pixelToModel.Inverse();
        var frame=image.Orientation;
        var xDirection=Vector3d.XAxis.TransformBy(pixelToModel);
        var yDirection=Vector3d.YAxis.TransformBy(pixelToModel);
        // Orientation of the pixel axes in drawing XY. For example, x=(1,0,0) with y=(0,1,0) gives
        // +1, y=(0,-1,0) gives -1, and axes parallel in XY give 0.
        var hand=Math.Sign(xDirection.CrossProduct(yDirection).Z);
        // Goes from world to local pixel through the inverse transform, then through the
        // calibration. Z is dropped to 0, so the new frame lies in the XY plane.
        Point3d NewFramePoint(Point3d world)
        {
            var localPixel=world.TransformBy(modelToPixel);
            var drawing=calibration.Map(new(localPixel.X,localPixel.Y),hand);
            return new(drawing.X,drawing.Y,0);
        }
        // Checked before NewFramePoint first runs, because the calibration mapping depends on a
        // non-zero hand.
        if(hand==0)throw new DomainException("INVALID_GEOMETRY",
            "The current raster pixel frame is degenerate in drawing XY.",false,null);
        var newOrigin=NewFramePoint(frame.Origin);
        // The axes are differences of mapped points, so they carry the calibrated scale rather
        // than unit length.
        var newFrame=new CoordinateSystem3d(newOrigin,
            NewFramePoint(frame.Origin+frame.Xaxis)-newOrigin,
            NewFramePoint(frame.Origin+frame.Yaxis)-newOrigin);
        var (a,b)=calibration.Coefficients(hand);
        double? error=null;
        if(calibration.CheckPoint is {} check)
            error=Distance(calibration.Map(check.Pixel,hand),check.Drawing);
        // Scale is the length of the coefficient pair: a=0.3 and b=0.4 give 0.5 mm per pixel.
        var result=new RasterCalibrationResult(Math.Sqrt(a*a+b*b),error);
        if(!double.IsFinite(result.mm_per_pixel)||result.mm_per_pixel<=0||
            error is not null&&!double.IsFinite(error.Value))
            throw new DomainException("INVALID_GEOMETRY",
                "The calibration scale or residual is outside the numeric range.",false,null);
        // The exception carries the computed result so the caller can still see scale and
        // residual.
        if(error is not null&&error>calibration.MaxCheckErrorMm)
            throw new DomainException("CALIBRATION_CHECK_FAILED",
                "Independent control point exceeds the requested tolerance.",false,result);
        return new(newFrame,result);
    }

    private static double Distance(Point2 a,Point2 b)
        =>Math.Sqrt(Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2));

    internal static RasterCalibrationResult Apply(RasterImage image,
        RasterCalibration request,Plan prepared)
    {
        // Captured before the orientation changes so the clip boundary can be compared afterwards.
        // It is disposed in finally.
        var oldBoundary=image.GetClipBoundary();
        try
        {
            var options=image.DisplayOptions;
            image.Orientation=prepared.Frame;
            var localToWorld=image.PixelToModelTransform;
            Point2 Read(Point2 localPixel)
            {
                var drawing=new Point3d(localPixel.X,localPixel.Y,0).TransformBy(localToWorld);
                return new(drawing.X,drawing.Y);
            }
            // Both control pixels must land on their requested drawing coordinates through the new
            // transform.
            foreach(var control in new[]{request.First,request.Second})
            {
                var drawing=Read(control.Pixel);
                if(!ModelParameterSnapshot.Near(control.Drawing.X,drawing.X)||
                    !ModelParameterSnapshot.Near(control.Drawing.Y,drawing.Y))throw new DomainException("API_EXCEPTION",
                        "The native raster pixel transformation did not retain a calibration anchor.",false,null);
            }
            double? check=request.CheckPoint is {} point?Distance(Read(point.Pixel),
                point.Drawing):null;
            using var boundary=image.GetClipBoundary();
            // The change must keep display options and clip points identical. A check residual
            // must match the prepared one and stay within tolerance.
            if(options!=image.DisplayOptions||!oldBoundary.Cast<Point2d>().SequenceEqual(
                boundary.Cast<Point2d>())||check is not null&&
                (!ModelParameterSnapshot.Near(check.Value,prepared.Result.check_error_mm!.Value)||
                check.Value>request.MaxCheckErrorMm))
                throw new DomainException("API_EXCEPTION",
                    "Raster calibration changed clipping or failed independent control-point readback.",false,null);
            // Reports the residual measured after the change rather than the prepared estimate.
            return prepared.Result with{check_error_mm=check};
        }
        finally{oldBoundary?.Dispose();}
    }
}

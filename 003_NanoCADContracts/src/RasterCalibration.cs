/*
 * Reads and applies a two-anchor similarity mapping from raster pixels to drawing coordinates.
 * Parse checks the JSON request and builds the record. Coefficients derives rotation and scale
 * from the two baselines, and Map applies them to a pixel's offset from the first anchor. A
 * handedness of -1 flips pixel Y deltas.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

/// <summary>A two-point raster baseline with an optional check point and tolerance.</summary>
public sealed record RasterCalibration(
    RasterControlPoint First,
    RasterControlPoint Second,
    RasterControlPoint? CheckPoint,
    double? MaxCheckErrorMm) {
    /// <summary>Parses a typed anchor calibration request.</summary>
    public static RasterCalibration Parse(JsonElement value,string path) {
        // Builds one control point from an object whose pixel and drawing members are both
        // required.
        static RasterControlPoint Pair(JsonElement pair,string at) {
            StructureWriteValidation.Shape(pair,at,new[]{"pixel","drawing"});
            return new(
                ExternalReferenceValidation385.Point(StructureWriteValidation.Required(pair,"pixel",at),at+".pixel"),
                ExternalReferenceValidation385.Point(StructureWriteValidation.Required(pair,"drawing",at),at+".drawing"));
        }
        StructureWriteValidation.Shape(value,path,new[]{"anchors","check_point","max_check_error_mm"});
        var control=StructureWriteValidation.Required(value,"anchors",path);
        // Exactly two anchors are accepted; neither fewer nor more is allowed.
        if(control.ValueKind!=JsonValueKind.Array||control.GetArrayLength()!=2) throw StructureWriteValidation.Invalid(path+".anchors","Supply two pixel/drawing control pairs.");
        var first=Pair(control[0],path+".anchors[0]"); var second=Pair(control[1],path+".anchors[1]");
        // A zero-length pixel baseline would divide by zero in Coefficients, and a zero-length
        // drawing baseline would give zero scale.
        if(first.Pixel==second.Pixel||first.Drawing==second.Drawing) throw StructureWriteValidation.Invalid(path+".anchors","Both pixel and drawing baselines must have distinct endpoints.");
        var check=value.TryGetProperty("check_point",out var checkValue)?Pair(checkValue,path+".check_point"):null;
        // Map sends each anchor pixel exactly onto its own drawing point, so a check at an anchor
        // would always show zero error.
        if(check is not null&&(check.Pixel==first.Pixel||check.Pixel==second.Pixel)) throw StructureWriteValidation.Invalid(path+".check_point.pixel","Use a separately observed pixel to check calibration away from its fitted anchors.");
        var tolerance=value.TryGetProperty("max_check_error_mm",out var toleranceValue)?(double?)ExternalReferenceValidation385.Number(toleranceValue,path+".max_check_error_mm",false):null;
        // A check point without a tolerance is allowed, but a tolerance without a check point is
        // not.
        if((tolerance is<0||check is null&&tolerance is not null)) throw StructureWriteValidation.Invalid(path+".max_check_error_mm","A nonnegative tolerance requires a check_point.");
        return new(first,second,check,tolerance);
    }
    /// <summary>Coefficients of drawing = complex-like rotation/scale times flipped raster delta.</summary>
    public (double A,double B) Coefficients(int handedness) {
        double px=Second.Pixel.X-First.Pixel.X,py=handedness*(Second.Pixel.Y-First.Pixel.Y),dx=Second.Drawing.X-First.Drawing.X,dy=Second.Drawing.Y-First.Drawing.Y;
        // For example, pixel delta (10,0) with handedness 1 and drawing delta (0,20) give
        // denominator 100, a=0 and b=2, which is a 90° turn at scale 2.
        var denominator=px*px+py*py; var a=(dx*px+dy*py)/denominator; var b=(dy*px-dx*py)/denominator;
        // A zero denominator yields NaN or infinity, and both are rejected here.
        if(!double.IsFinite(a)||!double.IsFinite(b)||a==0&&b==0) throw StructureWriteValidation.Invalid("calibration.anchors","Control baselines do not define a finite positive scale.");
        return (a,b);
    }
    /// <summary>Maps a pixel with this calibration's handedness.</summary>
    public Point2 Map(Point2 pixel,int handedness) {
        var (a,b)=Coefficients(handedness);
        var px=pixel.X-First.Pixel.X;var py=handedness*(pixel.Y-First.Pixel.Y);
        // This applies the matrix [a −b; b a]. In the example, offset (10,0) maps to the first
        // drawing point plus (0,20).
        var result=new Point2(First.Drawing.X+a*px-b*py,First.Drawing.Y+b*px+a*py);
        // Large pixel offsets can overflow to infinity even when the coefficients are finite.
        if(!double.IsFinite(result.X)||!double.IsFinite(result.Y)) throw StructureWriteValidation.Invalid("calibration","The requested transformation exceeds the coordinate range.");
        return result;
    }
}

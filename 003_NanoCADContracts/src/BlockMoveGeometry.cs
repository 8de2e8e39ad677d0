/*
 * Validates and applies move, rotate and uniform-scale edits to existing block references, and
 * compares property snapshots. Point and Scale guard the ranges of both inputs and results. The
 * placement Transform combines the point, rotation and scale helpers into one updated record.
 * PropertiesAfter predicts the stored JSON after the same edit, and SameProperties and Close can
 * compare results against such expectations without failing on rounding.
 */
using System;
using System.Text.Json;
using System.Linq;
namespace NanoCAD.Contracts;
public static class BlockMoveGeometry
{
    /// <summary>
    /// Rejects NaN, infinities and any coordinate whose magnitude exceeds 1e6; exactly ±1e6 passes.
    /// </summary>
    public static void Point(Point2 p)
    { if(!double.IsFinite(p.X)||!double.IsFinite(p.Y)||Math.Abs(p.X)>1_000_000||Math.Abs(p.Y)>1_000_000)throw new DomainException("INVALID_GEOMETRY","Block transform coordinates must remain within +/-1e6mm."); }
    /// <summary>
    /// Only checks that the counts are nonnegative; no upper limit is applied.
    /// </summary>
    public static void Budget(int references,int attributes,int vertices)
    { if(references<0||attributes<0||vertices<0)throw new DomainException("INVALID_GEOMETRY","Native object/attribute/vertex counts must be nonnegative."); }
    public static Point2 Transform(Point2 p,EditSpec operation)
    {
        // Both the input and the result are checked, so a valid point moved out of range throws,
        // e.g. X=900000 displaced by 200000.
        Point(p);
        Point2 result;
        if(operation is MoveSpec move){ Point(move.Displacement); result=new(p.X+move.Displacement.X,p.Y+move.Displacement.Y); }
        else if(operation is RotateSpec rot)
        {
            Point(rot.Center);BlockWriteValidation.NormalizeRotation(rot.Angle);
            // Rotates the offset from the center counterclockwise, with the angle in radians as
            // Math.Cos expects.
            double c=Math.Cos(rot.Angle),s=Math.Sin(rot.Angle),dx=p.X-rot.Center.X,dy=p.Y-rot.Center.Y;
            result=new(rot.Center.X+c*dx-s*dy,rot.Center.Y+s*dx+c*dy);
        }
        else if(operation is ScaleSpec scale)
        { Point(scale.Center);
          // Scaling a previous value of 1 only validates the factor's range. For example, factor 2
          // about (0,0) maps (3,4) to (6,8).
          Scale(1,scale); result=new(scale.Center.X+scale.Factor*(p.X-scale.Center.X),scale.Center.Y+scale.Factor*(p.Y-scale.Center.Y)); }
        else throw new DomainException("UNSUPPORTED_BLOCK_CONTENT","Existing block references support move, rotate and positive uniform scale only.");
        Point(result);return result;
    }
    public static double Rotation(double previous,EditSpec operation)
        => BlockWriteValidation.NormalizeRotation(previous+(operation is RotateSpec rot?rot.Angle:0));
    public static BlockPlacement Transform(BlockPlacement p,EditSpec operation)
    {
        Point(p.BasePoint);p.Matrix();
        return p with
        {
            Position=Transform(p.Position,operation), Rotation=Rotation(p.Rotation,operation),
            Scale=Scale(p.Scale,operation)
        };
    }
    public static double Scale(double previous,EditSpec operation)
    {
        double factor=operation is ScaleSpec scale?scale.Factor:1;
        double result=previous*factor;
        // Checks the existing scale, the factor and their product; e.g. 500*4=2000 passes, but
        // 1e5*100=1e7 throws.
        if(!double.IsFinite(previous)||!double.IsFinite(factor)||!double.IsFinite(result)||previous<1e-6||previous>1e6||factor<1e-6||factor>1e6||result<1e-6||result>1e6)
            throw new DomainException("INVALID_GEOMETRY","Existing/resulting uniform block scale and factor must stay within1e-6..1e6.");
        return result;
    }
    public static bool UniformScale(double x,double y,double z)
        => double.IsFinite(x)&&double.IsFinite(y)&&double.IsFinite(z)&&
            x>=1e-6&&x<=1e6&&y>=1e-6&&y<=1e6&&z>=1e-6&&z<=1e6&&
            Math.Abs(x-y)<=1e-12*Math.Max(x,y)&&Math.Abs(x-z)<=1e-12*Math.Max(x,z);
    public static JsonElement PropertiesAfter(JsonElement before,EditSpec operation,bool attribute)
    {
        // Only scale changes stored properties; move and rotate return the input element itself.
        if(operation is not ScaleSpec scale)return before;
        var fields=before.EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value.Clone());
        if(attribute)
        {
            // Attribute text height scales with the factor, e.g. a height of 2.5 with factor 2
            // becomes 5.
            var height=before.GetProperty("Height").GetDouble()*scale.Factor;
            if(!double.IsFinite(height)||height<1e-9||height>1e9)throw new DomainException("INVALID_GEOMETRY","Scaled attribute height exceeds supported text geometry bounds.");
            fields["Height"]=height;
        } else fields["scale"]=before.GetProperty("scale").EnumerateArray().Select(v=>Scale(v.GetDouble(),operation)).ToArray();
        return Wire.Element(fields);
    }
    public static bool Close(double actual,double expected)
        => double.IsFinite(actual)&&double.IsFinite(expected)&&Math.Abs(actual-expected)<=1e-7+Math.Abs(expected)*1e-12;
    public static bool SameProperties(JsonElement a,JsonElement b)
    {
        if(a.ValueKind!=b.ValueKind)return false;
        // Objects must have the same property count, and each name must match recursively;
        // property order is ignored.
        if(a.ValueKind==JsonValueKind.Object)
            return a.EnumerateObject().Count()==b.EnumerateObject().Count()&&
                a.EnumerateObject().All(p=>b.TryGetProperty(p.Name,out var v)&&SameProperties(p.Value,v));
        if(a.ValueKind==JsonValueKind.Array)
            return a.GetArrayLength()==b.GetArrayLength()&&a.EnumerateArray().Zip(b.EnumerateArray()).All(p=>SameProperties(p.First,p.Second));
        if(a.ValueKind==JsonValueKind.Number){ var x=a.GetDouble();var y=b.GetDouble();return double.IsFinite(x)&&double.IsFinite(y)&&Math.Abs(x-y)<=1e-12+Math.Abs(y)*1e-12;}
        return a.GetRawText()==b.GetRawText();
    }
}

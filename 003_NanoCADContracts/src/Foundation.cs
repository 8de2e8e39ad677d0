/*
 * Validates one JSON row describing a native sketch curve and builds a NativeSketchPrimitive385
 * from it. Any kind other than "spline" is validated as an ellipse. Parse rejects fields that do
 * not belong to the kind, then reads each WCS point through Point and Number. It applies the
 * kind's geometric rules, optionally checks the points against a sketch plane, and finally runs a
 * capacity check. Each rejection throws a DomainException with code INVALID_ARGUMENT, carrying the
 * JSON path of the offending value.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record NativeSketchSpline445(int Degree,double[] Knots,double[] Weights,bool Closed);
public sealed record NativeSketchEllipse445(double StartAngle,double EndAngle);
public sealed record NativeSketchEllipseGeometry445(Point3 Center,Point3 MajorAxis,Point3 MinorAxis,double MajorRadius,double MinorRadius,double StartAngle,double EndAngle);
public static class NativeSketchCurveValidation445
{
    static DomainException Invalid(string path,string message)=>new("INVALID_ARGUMENT",message,false,new { path });
    static double Number(JsonElement value,string path)
    {
        // Rejects strings, nulls and values that parse to NaN or infinity, so later arithmetic
        // always sees finite numbers.
        if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var v)||!double.IsFinite(v))throw Invalid(path,"Use finite numeric values.");
        return v;
    }
    static Point3 Point(JsonElement value,string path)
    {
        if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3)throw Invalid(path,"Use a WCS XYZ triple.");
        var p=new Point3(Number(value[0],path),Number(value[1],path),Number(value[2],path));
        // The largest absolute component decides, so (0, -1000001, 0) is rejected even though X
        // and Z are zero.
        if(Math.Max(Math.Abs(p.X),Math.Max(Math.Abs(p.Y),Math.Abs(p.Z)))>1_000_000)throw Invalid(path,"Use WCS coordinates within drawing range.");
        return p;
    }
    static Point3 Delta(Point3 a,Point3 b)=>new(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
    static double Length(Point3 a)=>Math.Sqrt(DrawingWorkplane.Dot(a,a));
    public static NativeSketchPrimitive385 Parse(JsonElement row,string key,string kind,SketchPlaneSpec? plane,string path)
    {
        // Spline fields are accepted only when kind is spline, and angle fields only when kind is
        // ellipse; anything else fails.
        foreach(var property in row.EnumerateObject())if(property.Name is not("key"or"kind"or"points")&&!(kind=="spline"&&property.Name is "degree"or"knots"or"weights"or"closed")&&!(kind=="ellipse"&&property.Name is "start_angle"or"end_angle"))throw Invalid(path,"Unknown geometry field.");
        if(!row.TryGetProperty("points",out var ps)||ps.ValueKind!=JsonValueKind.Array)throw Invalid(path+".points","Supply WCS defining points.");
        var points=ps.EnumerateArray().Select((p,i)=>Point(p,path+".points["+i+"]")).ToArray();
        NativeSketchPrimitive385 result;
        if(kind=="spline")
        {
            // Degree 3 needs at least 4 control points.
            if(!row.TryGetProperty("degree",out var dp)||dp.ValueKind!=JsonValueKind.Number||!dp.TryGetInt32(out var degree)||degree<1||points.Length<=degree)throw Invalid(path,"A native NURBS requires a positive integer degree and at least degree+1 control points.");
            // For example, 4 points at degree 3 need 4+3+1 = 8 knots.
            if(!row.TryGetProperty("knots",out var kp)||kp.ValueKind!=JsonValueKind.Array||kp.GetArrayLength()!=points.Length+degree+1)throw Invalid(path+".knots","Knot count must equal control count+degree+1.");
            var knots=kp.EnumerateArray().Select((v,i)=>Number(v,path+".knots["+i+"]")).ToArray();
            // Knots must be nondecreasing, and the domain from knots[degree] to
            // knots[points.Length] must have positive, finite width. The first degree+1 knots and
            // the last degree+1 knots must each be equal. Example: degree 2 with 4 points gives
            // [0,0,0,0.5,1,1,1] and domain 0 to 1.
            if(knots.Zip(knots.Skip(1)).Any(p=>p.First>p.Second)||knots[degree]>=knots[points.Length]||!double.IsFinite(knots[points.Length]-knots[degree])||!knots.Take(degree+1).All(v=>v==knots[degree])||!knots.Skip(points.Length).All(v=>v==knots[points.Length]))throw Invalid(path+".knots","Use an ordered nondegenerate clamped knot vector with degree+1 endpoint knots.");
            int repeat=0;double previous=double.NaN;
            for(int internalIndex=degree+1;internalIndex<points.Length;internalIndex++)
            {
                // previous starts as NaN, which never compares equal, so the first internal knot
                // starts a run of 1; equal neighbours extend the run.
                double v=knots[internalIndex];repeat=v==previous?repeat+1:1;previous=v;
                if(v<=knots[degree]||v>=knots[points.Length]||repeat>degree)throw Invalid(path+".knots","Internal knot multiplicity cannot exceed degree and knots must lie inside the domain.");
            }
            var weights=Array.Empty<double>();
            if(row.TryGetProperty("weights",out var wp))
            {
                // An empty array is accepted and means no weights, the same as omitting the field.
                if(wp.ValueKind!=JsonValueKind.Array||(wp.GetArrayLength()!=0&&wp.GetArrayLength()!=points.Length))throw Invalid(path+".weights","Use no weights or one positive weight per control point.");
                weights=wp.EnumerateArray().Select((v,i)=>Number(v,path+".weights["+i+"]")).ToArray();
                if(weights.Any(v=>v<=0))throw Invalid(path+".weights","NURBS weights must be positive.");
            }
            bool closed=false;if(row.TryGetProperty("closed",out var cp)){if(cp.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid(path+".closed","Use a boolean.");closed=cp.GetBoolean();}
            bool coincident=Length(Delta(points[0],points[^1]))<=1e-7;
            // A closed spline needs the first and last points to be exactly equal. An open spline
            // needs endpoints more than 1e-7 apart and points that have not all collapsed
            // together.
            if(closed?points[0]!=points[^1]:(coincident||points.All(p=>Length(Delta(p,points[0]))<=1e-7)))throw Invalid(path+".points","Closed clamped NURBS repeat the first endpoint control exactly; open NURBS have separated endpoints and geometry must be nondegenerate.");
            // Repeats the collapse test so closed splines are also rejected when every point sits
            // on the first one.
            if(points.All(p=>Length(Delta(p,points[0]))<=1e-7))throw Invalid(path+".points","Native NURBS geometry must be nondegenerate.");
            result=new(key,kind,points,null,new(degree,knots,weights,closed),null);
        }
        else
        {
            if(points.Length!=3)throw Invalid(path+".points","Ellipse uses center, major-axis endpoint, minor-axis endpoint in WCS.");
            var majorVector=Delta(points[1],points[0]);var minorVector=Delta(points[2],points[0]);
            double majorLength=Length(majorVector),minorLength=Length(minorVector);
            // The dot product divided by both lengths is the cosine of the angle between the axes,
            // so anything beyond 1e-9 is not perpendicular.
            if(majorLength<=1e-7||minorLength<=1e-7||majorLength>1_000_000||minorLength>majorLength||Math.Abs(DrawingWorkplane.Dot(majorVector,minorVector)/(majorLength*minorLength))>1e-9)throw Invalid(path+".points","Ellipse axes must be nonzero perpendicular vectors with major radius at least minor radius.");
            double start=row.TryGetProperty("start_angle",out var st)?Number(st,path+".start_angle"):0;
            // Missing angles default to a full ellipse, from 0 to 2π.
            double end=row.TryGetProperty("end_angle",out var en)?Number(en,path+".end_angle"):2*Math.PI;
            // The 1e-10 allowance lets a span computed as about 2π pass; equal angles, such as 1
            // and 1, fail.
            if(end<=start||end-start>2*Math.PI+1e-10)throw Invalid(path,"Ellipse end_angle must follow start_angle with a span no greater than2pi radians.");
            result=new(key,kind,points,null,null,new(start,end));
        }
        // RequirePlane discards the local points it computes, so the check consists only of
        // whatever DrawingWorkplane.Local raises for a point.
        if(plane is not null)RequirePlane(result,plane,path);
        // Runs last, on the fully built primitive, with a limit of 8,388,608 (2 to the 23rd).
        SerializedCapacity357.Check(result,8_388_608,null);
        return result;
    }
    public static void RequirePlane(NativeSketchPrimitive385 value,SketchPlaneSpec plane,string path){foreach(var p in value.Points)DrawingWorkplane.Local(plane,p);}
}

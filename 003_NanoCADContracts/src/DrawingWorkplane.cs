/*
 * Geometry helpers for an explicit workplane: parsing a frame from JSON, projecting world points
 * onto it, and checking that a drilling operation removed material. Parse accepts only exactly
 * perpendicular unit axes, and Normal takes their cross product. Local measures a point's offset
 * along that normal before reducing it to plane coordinates. WithoutFrame strips the workplane key
 * so the rest of an argument object can be parsed separately. DrilledSolidCopySpec adds the volume
 * check used after drilling.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
public static class DrawingWorkplane
{
    /// <summary>
    /// Identity frame: origin at zero with unit X and Y axes, so Normal returns (0,0,1).
    /// </summary>
    public static readonly SketchPlaneSpec XY=new(new(0,0,0),new(1,0,0),new(0,1,0));
    public static double Dot(Point3 a,Point3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    /// <summary>
    /// Cross product XAxis × YAxis. For XY this traces to (0·0−0·1, 0·0−1·0, 1·1−0·0) = (0,0,1).
    /// With unit perpendicular axes the result is a unit vector, so the dot product in Local is a
    /// true distance.
    /// </summary>
    public static Point3 Normal(SketchPlaneSpec p)=>new(p.XAxis.Y*p.YAxis.Z-p.XAxis.Z*p.YAxis.Y,p.XAxis.Z*p.YAxis.X-p.XAxis.X*p.YAxis.Z,p.XAxis.X*p.YAxis.Y-p.XAxis.Y*p.YAxis.X);
    public static Point3 World(SketchPlaneSpec p,Point2 q)=>ModelExtrusionGeometry.World(p,q);
    public static JsonElement WithoutFrame(JsonElement value){var values=new Dictionary<string,JsonElement>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject())if(!values.TryAdd(p.Name,p.Value))throw new DomainException("INVALID_ARGUMENT","Duplicate argument.");values.Remove("workplane");return Wire.Element(values);}
    public static Point2 Local(SketchPlaneSpec p,Point3 world)
    {
        var delta=new Point3(world.X-p.Origin.X,world.Y-p.Origin.Y,world.Z-p.Origin.Z);
        // Non-finite points and points more than 1e-7 off the plane are rejected. On XY,
        // (3,4,0.001) has offset 0.001 and fails.
        if(!new[]{world.X,world.Y,world.Z}.All(Double.IsFinite)||Math.Abs(Dot(delta,Normal(p)))>1e-7)throw new DomainException("OUT_OF_SCOPE","Source or reference point does not belong to the explicit workplane.");
        // Plane coordinates are the projections of the offset onto each axis. On XY, (3,4,0) maps
        // to (3,4).
        var q=new Point2(Dot(delta,p.XAxis),Dot(delta,p.YAxis));
        if(Math.Abs(q.X)>1000000||Math.Abs(q.Y)>1000000)throw new DomainException("OUT_OF_SCOPE","Workplane coordinates exceed +/-1000000mm.");
        return q;
    }
    public static SketchPlaneSpec Parse(JsonElement value)
    {
        void Need(bool ok,string message){if(!ok)throw new DomainException("INVALID_ARGUMENT",message);}
        // Duplicate names keep the count at 3 but shrink the set, so SetEquals rejects them too.
        Need(value.ValueKind==JsonValueKind.Object,"workplane must contain origin, x_axis and y_axis.");var names=value.EnumerateObject().ToArray();Need(names.Length==3&&names.Select(p=>p.Name).ToHashSet().SetEquals(new[]{"origin","x_axis","y_axis"}),"workplane fields must be exactly origin, x_axis and y_axis.");
        Point3 Triple(string name){var e=value.GetProperty(name);Need(e.ValueKind==JsonValueKind.Array&&e.GetArrayLength()==3,"workplane vectors must contain three numbers.");Need(e.EnumerateArray().All(v=>v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var number)&&Double.IsFinite(number)&&Math.Abs(number)<=1000000),"workplane coordinates must be finite and within +/-1000000mm.");return new(e[0].GetDouble(),e[1].GetDouble(),e[2].GetDouble());}
        var p=new SketchPlaneSpec(Triple("origin"),Triple("x_axis"),Triple("y_axis"));
        // No normalization is applied. An x_axis of (2,0,0) has a squared length of 4 and is
        // rejected rather than scaled.
        if(Math.Abs(Dot(p.XAxis,p.XAxis)-1)>1e-10||Math.Abs(Dot(p.YAxis,p.YAxis)-1)>1e-10||Math.Abs(Dot(p.XAxis,p.YAxis))>1e-10)throw new DomainException("INVALID_GEOMETRY","workplane axes must be perpendicular unit vectors, without implicit normalization.");
        return p;
    }
}
public sealed record DrilledSolidCopySpec(string SourceHandle,Point3 Start,Point3 Direction,double Radius,double Depth,string LayerName) : EntitySpec("Solid3d",LayerName)
{
    public static void VerifyRemoval(double before,double after,Func<(double References,double Original)> measureLocally)
    {
        // Fast path: a drop larger than max(1e-7, |before|·1e-9) passes without measuring. For
        // example, 1000 → 999 removes 1, which exceeds 1e-6.
        var removed=before-after;if(Double.IsFinite(removed)&&removed>Math.Max(1e-7,Math.Abs(before)*1e-9))return;
        // measureLocally runs only when the fast path fails, and at most once.
        var proof=measureLocally();
        if(proof.References==0)throw new DomainException("NO_MATERIAL_REMOVED","The drilling cylinder contains no stock material.");
        // Both values must be finite, with References ≥ 0 and Original > 0, and they must agree
        // within 1e-8 relative to References. Non-finite values are reported as null in the
        // details. If all of this holds, the method returns without error even though the overall
        // volume barely changed.
        if(!Double.IsFinite(proof.References)||!Double.IsFinite(proof.Original)||proof.References<0||proof.Original<=0||Math.Abs(proof.References-proof.Original)>proof.References*1e-8)throw new DomainException("DRILL_EFFECT_UNVERIFIED","The volume removed inside the drilling cylinder does not match its original material.",details:new{measured_cylinder_volume=Double.IsFinite(proof.References)?proof.References:(double?)null,original_material_volume=Double.IsFinite(proof.Original)?proof.Original:(double?)null});
    }
}

/*
 * Computes the volume, centroid and world bounding box of a closed sketch profile revolved about a
 * separate line axis. Profiles containing any arc are passed to DrawingArcRevolution. A circle
 * profile uses the Pappus formula. Any other profile is treated as a vertex polygon and integrated
 * in the axis's local frame. Every rejected input goes through Ensure, which throws a
 * DomainException coded INVALID_REVOLUTION_PROFILE.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace NanoCAD.Contracts;
public sealed record RevolutionOracle(double Volume, Point3 Centroid, Point3 Min, Point3 Max);
public static class DrawingRevolutionGeometry {
    public static RevolutionOracle Measure(SketchConstraintCurve[] curves, SketchConstraintCurve axis) {
        Ensure(axis.Kind=="line" && axis.Start is not null && axis.End is not null, "Use a separate WCSXY Line as the revolution axis.");
        var start=axis.Start!; var end=axis.End!; var length=DrawingProfileGeometry.Distance(start,end);
        Ensure(double.IsFinite(length) && length>=0.001,"Axis is degenerate."); var ux=(end.X-start.X)/length; var uy=(end.Y-start.Y)/length;
        // Maps a world point into the axis frame: X is the distance along the axis from its start,
        // Y is the signed perpendicular offset. For example, an axis from (0,0) to (2,0) gives
        // ux=1, uy=0, so (3,4) stays (3,4).
        Point2 Local(Point2 p)=>new((p.X-start.X)*ux+(p.Y-start.Y)*uy,-(p.X-start.X)*uy+(p.Y-start.Y)*ux);
        if(curves.Any(c=>c.Kind=="arc")) return DrawingArcRevolution.Measure(curves,start,ux,uy);
        var profile=DrawingProfileGeometry.Profile(curves,null); double volume,centroidRadius; Point3 min,max;
        // The circle must stay strictly clear of the axis, so its centre offset d must exceed r by
        // more than 1e-7.
        if(profile.Kind=="circle") { var center=Local(profile.Center!); var d=Math.Abs(center.Y); var r=profile.Radius; Ensure(d>r+1e-7,"Circle must not touch or cross the axis.");
            // Pappus: volume is the centre's path 2πd times the area πr², so d=5 and r=1 give 10π²
            // ≈ 98.7. The torus spans d+r either side of the axis, and ex and ey project that
            // spread onto world X and Y.
            volume=2*Math.PI*Math.PI*d*r*r; centroidRadius=center.X; var wx=start.X+centroidRadius*ux; var wy=start.Y+centroidRadius*uy; var ex=d*Math.Abs(uy)+r; var ey=d*Math.Abs(ux)+r;
            min=new Point3(wx-ex,wy-ey,-d-r); max=new Point3(wx+ex,wy+ey,d+r);
        } else { var vertices=profile.Vertices!.Select(Local).ToArray(); var positive=vertices.All(p=>p.Y>=-1e-9); var negative=vertices.All(p=>p.Y<=1e-9); Ensure(positive|negative,"A closed profile may touch but cannot cross its revolution axis."); vertices=vertices.Select(p=>new Point2(p.X,Math.Max(0,negative?-p.Y:p.Y))).ToArray();
            // Per-edge Green's-theorem terms. The sum in area is ∫∫y dA, the first moment about
            // the axis, not the plain area. The sum in rm is ∫∫xy dA. Orientation flips both
            // signs, so their ratio is unaffected.
            double area=0,rm=0; for(var i=0;i<vertices.Length;i++){var a=vertices[i];var b=vertices[(i+1)%vertices.Length];var cross=a.X*b.Y-b.X*a.Y;area+=(a.Y+b.Y)*cross/6;rm+=(2*a.X*a.Y+a.X*b.Y+b.X*a.Y+2*b.X*b.Y)*cross/24;}
            // Volume is 2π times the first moment. centroidRadius is the solid's centroid position
            // along the axis.
            Ensure(Math.Abs(area)>1e-12,"Profile has no positive revolution volume."); volume=2*Math.PI*Math.Abs(area); centroidRadius=rm/area;
            // Each vertex becomes its foot point on the axis plus its radius.
            var world=vertices.Select(p=>(x:start.X+p.X*ux,y:start.Y+p.X*uy,r:p.Y)).ToArray();
            // Bounds come from the circles swept by the vertices. A circle of radius r
            // perpendicular to the axis extends r·|uy| in world X and r·|ux| in world Y. Z spans
            // ±max radius.
            min=new Point3(world.Min(p=>p.x-p.r*Math.Abs(uy)),world.Min(p=>p.y-p.r*Math.Abs(ux)),-world.Max(p=>p.r));
            max=new Point3(world.Max(p=>p.x+p.r*Math.Abs(uy)),world.Max(p=>p.y+p.r*Math.Abs(ux)),world.Max(p=>p.r));
        } Ensure(new[] {volume,centroidRadius,min.X,min.Y,min.Z,max.X,max.Y,max.Z}.All(double.IsFinite) && volume>1e-12,"Revolution metrics must be finite and nonempty.");
        // By symmetry the centroid lies on the axis in the sketch plane, so Z is 0.
        return new RevolutionOracle(volume,new Point3(start.X+centroidRadius*ux,start.Y+centroidRadius*uy,0),min,max);
    }
    internal static void Ensure(bool ok,string message){if(!ok)throw new DomainException("INVALID_REVOLUTION_PROFILE",message);}
}

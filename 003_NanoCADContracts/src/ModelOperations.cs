/*
 * Checks sketch relations against the actual curve geometry, builds an extrusion profile from
 * sketch curves and measures it, and defines the JSON record of a drawing-profile change. All
 * comparisons use the tolerant Near and Same helpers. Validate dispatches each constraint spec by
 * kind, either to local checks or to other validators, and throws DomainException on the first
 * mismatch. Profile chains lines into one closed polygon and passes it through model-extrusion
 * parsing. Measure sends arc contours and polygon or circle profiles down separate paths.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The optional arrays and mobility reports are left out of the JSON whenever they are null.
/// </summary>
public sealed record DrawingProfileChange(string operation, EntityRef[] source_refs, DrawingRelationChange[] constraints, EntityRef body_ref, string sketch_id, string[] projection_ids, string feature_id, EntityRef[] rebuilt_bodies,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]DrawingVariableChange[]? variable_changes=null,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string[]? removed_constraint_ids=null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string[]? removed_variable_ids=null,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]DrawingRetainedSweepPart366[]? retained_sweep_parts=null,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]SketchMobilityReport? mobility=null,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]SketchMobilityReport? mobility_after=null);

public static class DrawingProfileGeometry
{
    // Boundary comparison is scale-neutral: absolute floor plus documented relative factor.
    public static bool Near(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=Math.Max(1e-7,Math.Max(Math.Abs(a),Math.Abs(b))*1e-9);
    /// <summary>
    /// Points match only if both coordinates pass Near, for example 1000 and 1000.0000005 differ by
    /// 5e-7, within the relative bound of 1e-6.
    /// </summary>
    public static bool Same(Point2 a,Point2 b)=>Near(a.X,b.X)&&Near(a.Y,b.Y);
    /// <summary>
    /// Endpoints are given only for open curves: lines, arcs, open non-periodic splines and ellipse
    /// arcs. Asking for "start" on a circle or a closed spline throws.
    /// </summary>
    public static Point2 Point(SketchConstraintCurve c,string point)=>point switch
    {
        "start" when c.Kind is "line" or "arc" || (c.Kind=="spline" && c.Spline is {closed:false,periodic:false}) || (c.Kind=="ellipse" && OpenEllipse(c))=>c.Start,
        "end" when c.Kind is "line" or "arc" || (c.Kind=="spline" && c.Spline is {closed:false,periodic:false}) || (c.Kind=="ellipse" && OpenEllipse(c))=>c.End,
        "center" when c.Kind is "circle" or "arc" or "ellipse"=>c.Center,
        _=>throw new DomainException("DRAWING_RELATION_MISMATCH","Point does not belong to this source type or is an ambiguous closed-curve seam.")
    };
    /// <summary>
    /// An ellipse counts as open only when its end angle is above its start angle and the sweep
    /// stays below the fixed limit. A reversed or full sweep is treated as closed.
    /// </summary>
    static bool OpenEllipse(SketchConstraintCurve c)=>c.Ellipse is {EndAngle:var e,StartAngle:var s}&&e>s&&e-s<6.283185207179586;
    public static double Distance(Point2 a,Point2 b)=>Math.Sqrt(Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2));
    /// <summary>
    /// Curves of different kinds never match. Each kind then compares its own defining data.
    /// </summary>
    public static bool Same(SketchConstraintCurve a,SketchConstraintCurve b)
    {
        if(a.Kind!=b.Kind)return false;
        if(a.Kind=="polyline")return a.Polyline!=null&&b.Polyline!=null&&PolylineTopologyGeometry.Equivalent(a.Polyline,b.Polyline);
        if(a.Kind=="spline")return a.Spline!=null&&b.Spline!=null&&SplineConstraintGeometry445.SameDefinition(a.Spline,b.Spline)&&Same(a.Start,b.Start)&&Same(a.End,b.End)&&SameOptional(a.StartTangent,b.StartTangent)&&SameOptional(a.EndTangent,b.EndTangent);
        if(a.Kind=="ellipse")return a.Ellipse!=null&&b.Ellipse!=null&&SameEllipse(a.Ellipse,b.Ellipse)&&Same(a.Start,b.Start)&&Same(a.End,b.End)&&SameOptional(a.StartTangent,b.StartTangent)&&SameOptional(a.EndTangent,b.EndTangent);
        // Circles compare center and radius. Arcs also compare endpoints and sweep. Lines and any
        // other kind compare only their endpoints.
        return a.Kind=="circle"?Same(a.Center,b.Center)&&Near(a.Radius,b.Radius):Same(a.Start,b.Start)&&Same(a.End,b.End)&&(a.Kind!="arc"||(Same(a.Center,b.Center)&&Near(a.Radius,b.Radius)&&Near(a.Sweep,b.Sweep)));
    }
    static bool SameEllipse(NativeSketchEllipseGeometry445 a,NativeSketchEllipseGeometry445 b)
    {
        // Ellipse data is 3D, so each vector is compared component by component.
        bool Vector(Point3 p,Point3 q)=>Near(p.X,q.X)&&Near(p.Y,q.Y)&&Near(p.Z,q.Z);
        return Vector(a.Center,b.Center)&&Vector(a.MajorAxis,b.MajorAxis)&&Vector(a.MinorAxis,b.MinorAxis)&&Near(a.MajorRadius,b.MajorRadius)&&Near(a.MinorRadius,b.MinorRadius)&&Near(a.StartAngle,b.StartAngle)&&Near(a.EndAngle,b.EndAngle);
    }
    /// <summary>
    /// Two missing tangents match, but one missing and one present do not.
    /// </summary>
    static bool SameOptional(Point2? a,Point2? b)=>a==null?b==null:b!=null&&Same(a,b);
    public static void Validate(SketchConstraintSpec[] specs,SketchConstraintCurve[] curves)
    {
        // Polylines or segment-indexed operands send the whole batch to the operand validator, and
        // none of the checks below run.
        if(curves.Any(c=>c.Kind=="polyline")||specs.Any(s=>s.FirstSegmentIndex.HasValue||s.SecondSegmentIndex.HasValue||s.ThirdSegmentIndex.HasValue)){DrawingConstraintOperands431.Validate(specs,curves);return;}
        foreach(var arc in curves.Where(c=>c.Kind=="arc"))DrawingArcContours.ValidateArc(arc);
        // Ids are looked up case-insensitively, so two curves whose ids differ only by case make
        // ToDictionary throw.
        var byRef=curves.ToDictionary(c=>c.Id,StringComparer.OrdinalIgnoreCase);
        void Need(bool ok,string message){if(!ok)throw new DomainException("DRAWING_RELATION_MISMATCH",message);}
        static bool Round(SketchConstraintCurve c)=>c.Kind is "circle" or "arc";
        foreach(var c in specs)
        {
            // b stays null when the spec names no second source.
            Need(byRef.TryGetValue(c.First,out var a),"First source unavailable.");SketchConstraintCurve? b=null;
            if(c.Second!=null)Need(byRef.TryGetValue(c.Second,out b),"Second source unavailable.");
            if(c.Kind=="fix")
            {
                Need(a.Kind is "line" or "circle" or "arc" or "spline" or "ellipse","Whole-object fix needs an exact native Line/Circle/Arc/Spline/Ellipse.");
                if(a.Kind=="spline")
                {
                    Need(a.Spline!=null,"Complete native Spline state is unavailable.");
                    SplineConstraintGeometry445.Complete(a.Spline!);
                }
                if(a.Kind=="ellipse")Need(a.Ellipse!=null,"Complete native Ellipse state is unavailable.");
            }
            else if(c.Kind=="smooth")SplineConstraintGeometry445.Smooth(a,c.FirstPoint,b,c.SecondPoint);
            else if(c.Kind=="symmetric")
            {
                // The axis curve is named by Third and is looked up again after this presence
                // check.
                Need(c.Third!=null&&byRef.TryGetValue(c.Third,out var axis),"Symmetry axis is unavailable.");
                SketchSymmetryGeometry414.Validate(a,b!,byRef[c.Third!]);
            }
            else if(c.Kind=="fix_point")Point(a,c.FirstPoint!);
            else if(c.Kind=="coincident")Need(Same(Point(a,c.FirstPoint!),Point(b!,c.SecondPoint!)),"Selected points do not coincide.");
            else if(c.Kind is "radius" or "diameter")Need(Round(a)&&Near(a.Radius*(c.Kind=="diameter"?2:1),c.Value!.Value),"Radial dimension requires a matching Circle/Arc radius.");
            else if(c.Kind=="equal"&&Round(a)&&Round(b!))Need(Near(a.Radius,b!.Radius),"Circular radii differ.");
            else if(c.Kind=="concentric")Need(Round(a)&&Round(b!)&&Same(a.Center,b!.Center),"Circular centers differ.");
            else if(c.Kind=="angle")DrawingAngularGeometry.Validate(c,a,b!);
            else if(c.Kind is "distance_x" or "distance_y")
            {
                var p=Point(a,c.FirstPoint!);var q=Point(b!,c.SecondPoint!);
                // With p=(0,0) and q=(3,4), distance_x measures 3. Separations under 1e-3 are
                // refused even if they match the value.
                var separation=c.Kind=="distance_x"?Math.Abs(q.X-p.X):Math.Abs(q.Y-p.Y);
                Need(separation>=1e-3&&Near(separation,c.Value!.Value),"Selected points' absolute WCS axis separation differs from the requested dimension.");
            }
            else if(c.Kind=="distance")Need(Near(Distance(Point(a,c.FirstPoint!),Point(b!,c.SecondPoint!)),c.Value!.Value),"Selected point distance differs from requested dimension.");
            else if(c.Kind=="collinear")
            {SketchConstraintGeometry.Validate([c with { Kind="parallel"}],curves);var len=Distance(a.Start,a.End);Need(Math.Abs((a.End.X-a.Start.X)*(b!.Start.Y-a.Start.Y)-(a.End.Y-a.Start.Y)*(b.Start.X-a.Start.X))/len<=1e-7,"Lines are not collinear.");}
            else if(c.Kind=="tangent")
            {
                if(Round(a)&&Round(b!))
                {
                    var d=Distance(a.Center,b!.Center);
                    // Tangency holds when the center distance equals the sum of the radii
                    // (external) or their difference (internal). Requiring d>1e-7 excludes
                    // coincident centers.
                    Need(d>1e-7&&(Near(d,a.Radius+b.Radius)||Near(d,Math.Abs(a.Radius-b.Radius))),"Circular curves are not tangent.");
                    // The contact point lies on the line between the centers, one radius from a's
                    // center. For a=(0,0) r2 and b=(5,0) r3, sign +1 gives (2,0), which must also
                    // lie within any arc sweep.
                    Need(new[]{-1.0,1.0}.Any(sign=>{var p=new Point2(a.Center.X+sign*a.Radius*(b!.Center.X-a.Center.X)/d,a.Center.Y+sign*a.Radius*(b.Center.Y-a.Center.Y)/d);return OnCurve(a,p)&&OnCurve(b,p);}),"Tangency lies outside an arc's sweep.");
                }
                else
                {
                    // If neither operand is a line, the next check fails.
                    var line=a.Kind=="line"?a:b!;var circle=Round(a)?a:b!;
                    Need(line.Kind=="line"&&Round(circle),"Tangency requires Line/Circle/Arc circular support.");
                    var p0=line.Start;var p1=line.End;var center=circle.Center;var len=Distance(p0,p1);
                    // The perpendicular distance from the center to the infinite line must equal
                    // the radius. Lines shorter than 1e-3 are refused.
                    Need(len>=1e-3&&Near(Math.Abs((p1.X-p0.X)*(center.Y-p0.Y)-(p1.Y-p0.Y)*(center.X-p0.X))/len,circle.Radius),"Line and circle are not tangent.");
                    // u projects the center onto the line. The foot point is the tangency point
                    // that is tested against the arc sweep.
                    var u=((center.X-p0.X)*(p1.X-p0.X)+(center.Y-p0.Y)*(p1.Y-p0.Y))/(len*len);
                    if(circle.Kind=="arc")Need(DrawingArcContours.OnArc(circle,new(p0.X+u*(p1.X-p0.X),p0.Y+u*(p1.Y-p0.Y))),"Tangency lies outside arc sweep.");
                }
            }
            else SketchConstraintGeometry.Validate([c],curves);
        }
    }
    public static ModelProfileSpec Profile(SketchConstraintCurve[] curves,Action? cancel=null)
    {ProfileGeometryBudget budget=new(cancel);foreach(var curve in curves)budget.Add(curve);
        if(curves.Length==1&&curves[0].Kind=="circle")return new("circle",curves[0].Center,curves[0].Radius,null,null);
        // Apart from a single circle, only three or more lines are accepted.
        if(curves.Length<3||curves.Any(c=>c.Kind!="line"))throw new DomainException("OUT_OF_SCOPE","Use one Circle or at least three Lines forming one simple closed contour without holes.");
        var remaining=curves.Skip(1).ToList();var points=new List<Point2>{curves[0].Start};var current=curves[0].End;
        while(remaining.Count>0)
        {cancel?.Invoke();points.Add(current);var next=remaining.Where(c=>{cancel?.Invoke();return Same(c.Start,current)||Same(c.End,current);}).ToArray();if(next.Length!=1)throw new DomainException("INVALID_GEOMETRY","Contour branches, has a gap, or contains separate loops.");var selected=next[0];remaining.Remove(selected);current=Same(selected.Start,current)?selected.End:selected.Start;}
        // After every line is used, the walk must end where it started. For a square this closes
        // back at the first start point.
        if(!Same(current,points[0]))throw new DomainException("INVALID_GEOMETRY","Contour is open.");
        // The vertices are reparsed as a polygon on the XY plane with distance 1, so the usual
        // extrusion validation runs, and only the resulting profile is kept.
        return ((ModelExtrusionSpec)CreateValidation.ParseModelExtrusion(Wire.Element(new { type="Solid3d",kind="model_extrusion",plane=new { origin=new[]{0,0,0},x_axis=new[]{1,0,0},y_axis=new[]{0,1,0}},profile=new { kind="polygon",vertices=points.Select(p=>new double[]{p.X,p.Y}).ToArray()},distance=1,direction="positive",name="Profile"}),"$.profile","0",cancel)).Profile;
    }
    /// <summary>
    /// Any arc sends the curves to arc-contour measurement. Otherwise the height's magnitude
    /// becomes the distance, and a zero height maps to "negative".
    /// </summary>
    public static ExtrusionOracle Measure(SketchConstraintCurve[] curves,double height,Action? cancel=null)=>curves.Any(c=>c.Kind=="arc")?DrawingArcContours.Measure(curves,height,cancel):ModelExtrusionGeometry.Measure(new(new SketchPlaneSpec(new(0,0,0),new(1,0,0),new(0,1,0)),Profile(curves,cancel),Math.Abs(height),height>0?"positive":"negative","Profile","0",false, null,null),cancel);
    /// <summary>
    /// Circles only need the point at radius distance from the center. Every other curve is checked
    /// against its arc sweep.
    /// </summary>
    internal static bool OnCurve(SketchConstraintCurve c,Point2 p)=>c.Kind=="circle"?Near(Distance(c.Center,p),c.Radius):DrawingArcContours.OnArc(c,p);
}

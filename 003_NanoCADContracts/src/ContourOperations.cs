/*
 * Validates planar contour curves (Line, Circle, Arc and straight Polyline) and builds trimmed,
 * extended and offset copies of them. Every public edit runs Require on its inputs and results;
 * Require checks kinds, coordinate ranges and minimum sizes, and charges JSON-serialized size
 * against the 8 MiB budget class at the end of the file. Trim and Extend share Cuts, which splits
 * polyline boundaries into line edges, intersects them with the source and returns sorted,
 * de-duplicated source parameters that Segment turns into new curves. Failures are DomainException
 * codes, and the optional cancel callback is invoked inside loops so that it can abort work by
 * throwing.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Pure planar contour geometry. No file or network dependency.</summary>
public static class ContourGeometry {
    /// <summary>
    /// Distance tolerance in millimetres; ParameterTolerance rescales it to parameter units.
    /// </summary>
    const double Epsilon=0.0000001;
    const double Tau=Math.PI*2;
    static void Need(bool valid,string code,string message){if(!valid)throw new DomainException(code,message);}
    static Point2 Add(Point2 a,Point2 b)=>new(a.X+b.X,a.Y+b.Y);
    static Point2 Sub(Point2 a,Point2 b)=>new(a.X-b.X,a.Y-b.Y);
    static Point2 Mul(Point2 a,double t)=>new(a.X*t,a.Y*t);
    static double Dot(Point2 a,Point2 b)=>a.X*b.X+a.Y*b.Y;
    static double Cross(Point2 a,Point2 b)=>a.X*b.Y-a.Y*b.X;
    static double Length(Point2 a)=>Math.Sqrt(Dot(a,a));
    /// <summary>
    /// Normalizes to [0,Tau): for -π/2, the remainder stays -π/2 and adding Tau gives 3π/2.
    /// </summary>
    public static double Angle(double a){a%=Tau;return a<0?a+Tau:a;}
    /// <summary>
    /// Parameter range: a line runs 0..1 as a fraction of start→end, a circle runs a full turn, and
    /// an arc runs its sweep in radians measured from StartAngle.
    /// </summary>
    public static double Span(ContourCurve curve)=>curve.Kind=="Line"?1:curve.Kind=="Circle"?Tau:curve.Sweep;
    /// <summary>
    /// Converts Epsilon to parameter units: a 10 mm line gives 1e-8, and a radius of 2 gives 5e-8
    /// radians.
    /// </summary>
    static double ParameterTolerance(ContourCurve curve)=>Epsilon/(curve.Kind=="Line"?Length(Sub(curve.End,curve.Start)):curve.Radius);
    /// <summary>
    /// Any kind other than Line is evaluated as circular, with the parameter added to StartAngle.
    /// </summary>
    public static Point2 At(ContourCurve curve,double parameter)=>curve.Kind=="Line"?Add(curve.Start,Mul(Sub(curve.End,curve.Start),parameter)):Add(curve.Center,new Point2(curve.Radius*Math.Cos(curve.StartAngle+parameter),curve.Radius*Math.Sin(curve.StartAngle+parameter)));
    /// <summary>
    /// Points to range-check are the line endpoints, the polyline vertices, or only the center for
    /// circles and arcs; a polyline without a vertex array is rejected here.
    /// </summary>
    public static void Require(ContourCurve curve,Action? cancel=null){cancel?.Invoke();Need(curve.Kind is "Line" or "Circle" or "Arc" or "Polyline","UNSUPPORTED_ENTITY_TYPE","Use a native planar Line, Circle, Arc or supported straight Polyline.");var points=curve.Kind is "Line"?new[]{curve.Start,curve.End}:curve.Kind=="Polyline"?curve.Vertices:new[]{curve.Center};if(points is null)throw new DomainException("INVALID_GEOMETRY","Contour coordinates must be finite and within +/-1000000 mm.");
        // Validate the actual visible representation before allocating derived constrained polygons; otherwise valid light values can make a hostile Polyline expand past 8MiB.
        var budget=new ContourGeometryBudget344(cancel);foreach(var point in points){cancel?.Invoke();Need(point is not null&&double.IsFinite(point.X)&&double.IsFinite(point.Y)&&Math.Abs(point.X)<=1000000&&Math.Abs(point.Y)<=1000000,"INVALID_GEOMETRY","Contour coordinates must be finite and within +/-1000000 mm.");budget.Add(point);}
        // Applies only to lines; polylines check each edge, and circles and arcs check radius and
        // sweep instead.
        if(curve.Kind=="Line")Need(Length(Sub(curve.End,curve.Start))>=.001,"INVALID_GEOMETRY","Contour line must be at least0.001 mm long.");
        else if(curve.Kind=="Polyline"){Need(points.Length>=2,"INVALID_GEOMETRY","Contour polylines require at least two vertices.");for(int i=0;i<points.Length-(curve.Closed?0:1);i++){cancel?.Invoke();Need(Length(Sub(points[(i+1)%points.Length],points[i]))>=.001,"INVALID_GEOMETRY","Polyline edges must not collapse.");}}
        else{Need(double.IsFinite(curve.Radius)&&curve.Radius>=.001&&curve.Radius<=1000000&&double.IsFinite(curve.StartAngle),"INVALID_GEOMETRY","Contour radius must be0.001–1000000 mm.");if(curve.Kind=="Arc")Need(double.IsFinite(curve.Sweep)&&curve.Sweep>.00000001&&curve.Sweep<Tau-.00000001&&curve.Radius*curve.Sweep>=.001,"INVALID_GEOMETRY","Use a nonzero arc shorter than one circle.");}
        // Serializes the whole curve once more, so fields outside the checked points also count
        // toward the 8 MiB limit.
        ContourGeometryBudget344.Check(curve,cancel);}
    /// <summary>
    /// Maps a point to the source parameter. With finite false, line parameters outside 0..1 are
    /// kept for extension; circular parameters are always angles in [0,Tau).
    /// </summary>
    public static double Parameter(ContourCurve curve,Point2 point,bool finite=true,Action? cancel=null){
        Require(curve,cancel);
        // Polylines pass Require but are rejected here, so they can serve only as boundaries or
        // offset sources.
        Need(curve.Kind!="Polyline","UNSUPPORTED_ENTITY_TYPE","Polyline is a boundary or closed offset source, not a trim/extend target.");double p,offset;
        // Projects onto the line: start (0,0), end (10,0) and point (15,0) give p=1.5 with offset
        // 0.
        if(curve.Kind=="Line"){var d=Sub(curve.End,curve.Start);p=Dot(Sub(point,curve.Start),d)/Dot(d,d);offset=Length(Sub(point,At(curve,p)));}
        else{var v=Sub(point,curve.Center);offset=Math.Abs(Length(v)-curve.Radius);p=Angle(Math.Atan2(v.Y,v.X)-curve.StartAngle);if(Tau-p<ParameterTolerance(curve))p=0;}
        // The off-curve distance is in millimetres: the perpendicular distance for lines, the
        // radial distance for circles.
        Need(offset<=.00001,"PICK_POINT_OFF_CURVE","Point must lie on the source curve within0.00001 mm.");
        // For an arc, a point just before StartAngle normalizes to nearly Tau, which exceeds the
        // sweep and is rejected.
        Need(!finite||(p>=-ParameterTolerance(curve)&&p<=Span(curve)+ParameterTolerance(curve)),"PICK_POINT_OFF_CURVE","Point lies outside the finite source curve.");
        return p;
    }
    /// <summary>
    /// Turns only the off-curve error into false; every other DomainException still propagates.
    /// </summary>
    static bool On(ContourCurve curve,Point2 point,Action? cancel){try{Parameter(curve,point,true,cancel);return true;}catch(DomainException error)when(error.Error.code=="PICK_POINT_OFF_CURVE"){return false;}}
    /// <summary>
    /// Lazily splits a polyline into Line edges, adding the last-to-first edge when it is closed;
    /// other kinds are yielded unchanged.
    /// </summary>
    static IEnumerable<ContourCurve> Boundaries(ContourCurve curve,Action? cancel){Require(curve,cancel);if(curve.Kind!="Polyline"){yield return curve;yield break;}var vertices=curve.Vertices!;for(int i=0;i<vertices.Length-(curve.Closed?0:1);i++){cancel?.Invoke();yield return new("Line",vertices[i],vertices[(i+1)%vertices.Length]);}}
    static IEnumerable<Point2> Intersections(ContourCurve a,ContourCurve b){
        // Works on infinite lines, and callers check containment with On. Parallel distinct lines
        // yield nothing, while collinear ones throw because no single crossing exists.
        if(a.Kind=="Line"&&b.Kind=="Line"){var p=Sub(a.End,a.Start);var q=Sub(b.End,b.Start);double denominator=Cross(p,q);if(Math.Abs(denominator)<=0.000000000001*Length(p)*Length(q)){Need(Math.Abs(Cross(Sub(b.Start,a.Start),p))/Length(p)>Epsilon,"AMBIGUOUS_INTERSECTION","Collinear source/boundary lines do not define a unique cut or extension.");yield break;}yield return At(a,Cross(Sub(b.Start,a.Start),q)/denominator);yield break;}
        // r is the center's projection along the line and h its signed perpendicular distance.
        // Line (0,0)-(10,0) with center (5,3) and R=5 gives rest=16 and half=4, so parameters 0.1
        // and 0.9 give (1,0) and (9,0); a tangent yields one point.
        if(a.Kind=="Line"||b.Kind=="Line"){var line=a.Kind=="Line"?a:b;var arc=a.Kind=="Line"?b:a;var d=Sub(line.End,line.Start);var length=Length(d);var u=Mul(d,1/length);var m=Sub(arc.Center,line.Start);double r=Dot(m,u),h=Cross(m,u),rest=arc.Radius*arc.Radius-h*h;if(rest<-0.0000001*Math.Max(1,arc.Radius))yield break;double half=Math.Sqrt(Math.Max(0,rest));yield return At(line,(r-half)/length);if(half>Epsilon)yield return At(line,(r+half)/length);yield break;}
        var c=Sub(b.Center,a.Center);double center=Length(c);
        // Concentric supports: equal radii throw, while different radii never meet.
        if(center<=Epsilon){Need(Math.Abs(a.Radius-b.Radius)>Epsilon,"AMBIGUOUS_INTERSECTION","Coincident circular supports do not define a unique cut.");yield break;}
        // No crossing when the circles are too far apart or one lies inside the other.
        if(center>a.Radius+b.Radius+Epsilon||center<Math.Abs(a.Radius-b.Radius)-Epsilon)yield break;
        // along is the distance from a.Center to the chord. With ra=rb=5 and d=6, along=3 and
        // h2=16, giving two points 4 mm either side of the center line.
        double along=((a.Radius-b.Radius)*(a.Radius+b.Radius)+center*center)/(2*center),h2=a.Radius*a.Radius-along*along;
        if(h2<-0.0000001*Math.Max(1,a.Radius))yield break;Point2 unit=Mul(c,1/center);var basePoint=Add(a.Center,Mul(unit,along));var offset=Mul(new(-unit.Y,unit.X),Math.Sqrt(Math.Max(0,h2)));yield return Add(basePoint,offset);if(Length(offset)>Epsilon)yield return Sub(basePoint,offset);
    }
    /// <summary>
    /// With extend false, hits must lie on the finite source; with extend true, line parameters
    /// outside 0..1 are allowed.
    /// </summary>
    static double[] Cuts(ContourCurve source,ContourCurve[] boundaries,bool extend,Action? cancel){
        Require(source,cancel);Need(source.Kind!="Polyline","UNSUPPORTED_ENTITY_TYPE","Trim/extend targets are Line, Arc or Circle.");
        Need(boundaries.Length>=1,"INVALID_ARGUMENT","Use at least one boundary curve.");
        // Validates each boundary and caps their combined serialized size before any intersection
        // work.
        var sourceBudget=new ContourGeometryBudget344(cancel);foreach(var boundary in boundaries){cancel?.Invoke();Require(boundary,cancel);sourceBudget.Add(boundary);}
        var values=new List<double>();var budget=new ContourGeometryBudget344(cancel);
        // Hits within ParameterTolerance of a kept value are dropped, so the first one found is
        // the one kept; the separate budget caps the collected parameters.
        foreach(var boundary0 in boundaries)foreach(var boundary in Boundaries(boundary0,cancel)){cancel?.Invoke();foreach(var point in Intersections(source,boundary)){cancel?.Invoke();if(On(boundary,point,cancel)&&(extend||On(source,point,cancel))){double p=Parameter(source,point,!extend,cancel);bool duplicate=false;foreach(double existing in values){cancel?.Invoke();if(Math.Abs(existing-p)<=ParameterTolerance(source)){duplicate=true;break;}}if(!duplicate){budget.Add(p);values.Add(p);}}}}
        Exception? callbackFailure=null;
        try{values.Sort((a,b)=>{
            // Sort wraps callback exceptions; keep the original one so cancellation surfaces unchanged.
            try{cancel?.Invoke();}catch(Exception error){callbackFailure=error;throw;}
            // The filter rethrows only when the callback failed, so other
            // InvalidOperationExceptions pass through unchanged.
            return a.CompareTo(b);});}catch(InvalidOperationException)when(callbackFailure is not null){if(callbackFailure is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(callbackFailure).Throw();throw;}
        cancel?.Invoke();
        return values.ToArray();
    }
    /// <summary>
    /// Expects values in ascending order, and returns the largest value below point or the
    /// fallback.
    /// </summary>
    static double LastBefore(double[] values,double point,double fallback,Action? cancel){double best=fallback;foreach(double v in values){cancel?.Invoke();if(v<point)best=v;}return best;}
    /// <summary>
    /// Expects ascending values, and returns the first one above point or the fallback.
    /// </summary>
    static double FirstAfter(double[] values,double point,double fallback,Action? cancel){foreach(double v in values){cancel?.Invoke();if(v>point)return v;}return fallback;}
    /// <summary>
    /// A circle piece becomes an Arc whose StartAngle shifts by start and whose sweep is end-start;
    /// Require rejects pieces under 0.001 mm.
    /// </summary>
    static ContourCurve Segment(ContourCurve source,double start,double end,Action? cancel){ContourCurve result;if(source.Kind=="Line")result=source with{Start=At(source,start),End=At(source,end)};else result=source with{Kind="Arc",StartAngle=Angle(source.StartAngle+start),Sweep=end-start};Require(result,cancel);return result;}
    /// <summary>Removes the unique maximal interval containing pick; rejects the empty-source/two-interval boundary pick.</summary>
    public static ContourCurve[] Trim(ContourCurve source,ContourCurve[] boundaries,Point2 pick,Action? cancel=null){
        // The pick must lie on the finite source; cuts use finite hits only.
        double picked=Parameter(source,pick,true,cancel);double tol=ParameterTolerance(source),span=Span(source);var cuts=Cuts(source,boundaries,false,cancel);
        // A pick on a cut would not identify a single interval.
        Need(cuts.All(value=>{cancel?.Invoke();return Math.Abs(value-picked)>tol;}),"AMBIGUOUS_PICK","Choose the interval to remove, away from intersections.");
        // Cuts at 1 and 4 with a pick at 2 give end=1 and start=4, so the kept arc runs from 4 to
        // 1+Tau. A pick at 5 keeps the arc from 4 to 1+Tau and removes the piece between 4 and
        // 1+Tau.
        if(source.Kind=="Circle"){Need(cuts.Length>=2,"NO_INTERSECTION","A circle requires at least two distinct boundary intersections.");double end=LastBefore(cuts,picked,cuts[cuts.Length-1]-Tau,cancel),start=FirstAfter(cuts,picked,cuts[0]+Tau,cancel);return new[]{Segment(source,start,end+Tau,cancel)};}
        // Hits at the endpoints are discarded because they split nothing.
        var finite=cuts.Where(value=>{cancel?.Invoke();return value>tol&&value<span-tol;}).ToArray();Need(finite.Length>0,"NO_INTERSECTION","No boundary intersects the interior of the source curve.");
        // Finite cuts 0.3 and 0.7 with a pick at 0.5 keep [0,0.3] and [0.7,1]; a pick at 0.1 keeps
        // only [0.7,1]. At least one piece survives because an interior cut bounds the pick.
        double left=LastBefore(finite,picked,0,cancel),right=FirstAfter(finite,picked,span,cancel);var list=new List<ContourCurve>();if(left>tol)list.Add(Segment(source,0,left,cancel));if(right<span-tol)list.Add(Segment(source,right,span,cancel));return list.ToArray();
    }
    /// <summary>
    /// Arc hits are shifted by -Tau for the start end and must keep the new sweep below one turn.
    /// The nearest hit beyond the chosen end wins: line (0,0)-(10,0) with boundary x=-5 gives
    /// p=-0.5, so the new start is (-5,0).
    /// </summary>
    public static ContourCurve Extend(ContourCurve source,ContourCurve[] boundaries,string end,Action? cancel=null){Need(source.Kind is "Line"or"Arc","UNSUPPORTED_ENTITY_TYPE","Only finite Line/Arc have extendable endpoints.");Need(end is "start"or"end","INVALID_ARGUMENT","Use start or end.");double tol=ParameterTolerance(source),span=Span(source);var cuts=Cuts(source,boundaries,true,cancel);if(end=="start"){var before=cuts.Select(value=>{cancel?.Invoke();return source.Kind=="Arc"?value-Tau:value;}).Where(value=>value<-tol&&(source.Kind=="Line"||span-value<Tau-.00000001)).ToArray();Need(before.Length>0,"NO_EXTENSION","No finite boundary intersects beyond this endpoint.");return Segment(source,LastBefore(before,double.PositiveInfinity,before[0],cancel),span,cancel);}var after=cuts.Where(value=>{cancel?.Invoke();return value>span+tol&&(source.Kind=="Line"||value<Tau-.00000001);}).ToArray();Need(after.Length>0,"NO_EXTENSION","No finite boundary intersects beyond this endpoint.");return Segment(source,0,FirstAfter(after,double.NegativeInfinity,after[0],cancel),cancel);}
    public static ContourCurve Offset(ContourCurve source,double distance,string side,Action? cancel=null){
        Require(source,cancel);Need(double.IsFinite(distance)&&distance>=.001&&distance<=1000000,"INVALID_GEOMETRY","Offset distance must be0.001–1000000 mm.");
        // The left normal is the direction rotated counterclockwise: (0,0)-(10,0) offset left by 2
        // moves to y=2.
        if(source.Kind=="Line"){Need(side is "left"or"right","INVALID_ARGUMENT","Line offsets use left/right relative to start→end.");var direction=Sub(source.End,source.Start);var normal=Mul(new(-direction.Y,direction.X),distance*(side=="left"?1:-1)/Length(direction));ContourCurve result=source with{Start=Add(source.Start,normal),End=Add(source.End,normal)};Require(result,cancel);return result;}
        Need(side is "inward"or"outward","INVALID_ARGUMENT","Circular and closed polygon offsets use inward/outward.");
        // Circles and arcs change radius only; an inward offset that leaves less than 0.001 mm
        // fails in Require.
        if(source.Kind!="Polyline"){ContourCurve result=source with{Radius=source.Radius+(side=="outward"?distance:-distance)};Require(result,cancel);return result;}
        Need(source.Closed&&source.Vertices!.Length>=3,"OUT_OF_SCOPE","Polyline offset requires a closed strictly convex straight contour with zero widths.");
        // Shoelace sum relative to v[0]; a positive sign means counterclockwise order.
        var v=source.Vertices!;double signedArea=0;var first=v[0];for(int i=0;i<v.Length;i++){cancel?.Invoke();signedArea+=Cross(Sub(v[i],first),Sub(v[(i+1)%v.Length],first));}
        double orientation=Math.Sign(signedArea);Need(orientation!=0,"INVALID_GEOMETRY","Polygon area is zero.");
        var tangent=new Point2[v.Length];var line=new Point2[v.Length];
        for(int i=0;i<v.Length;i++){cancel?.Invoke();var next=Sub(v[(i+1)%v.Length],v[i]);var unit=Mul(next,1/Length(next));tangent[i]=unit;
            // Each non-adjacent vertex must lie more than Epsilon mm on the interior side of every
            // edge.
            for(int j=0;j<v.Length;j++){cancel?.Invoke();if(j!=i&&j!=(i+1)%v.Length)Need(orientation*Cross(unit,Sub(v[j],v[i]))>Epsilon,"OUT_OF_SCOPE","Offset currently requires strict convexity; concave or collinear contours are not silently simplified.");}
            // Multiplying by the orientation makes inward point toward the interior for either
            // winding; line[i] is a point on the shifted edge i.
            double d=distance*orientation*(side=="inward"?1:-1);line[i]=Add(v[i],Mul(new(-unit.Y,unit.X),d));
        }
        var corners=new Point2[v.Length];
        // Each new vertex is where shifted edges previous and i meet, solved with 2D cross
        // products.
        for(int i=0;i<v.Length;i++){cancel?.Invoke();int previous=(i+v.Length-1)%v.Length;double denominator=Cross(tangent[previous],tangent[i]);Need(Math.Abs(denominator)>0.0000000001,"INVALID_GEOMETRY","Offset miter is unstable near a straight or collapsed corner.");corners[i]=Add(line[previous],Mul(tangent[previous],Cross(Sub(line[i],line[previous]),tangent[i])/denominator));}
        // Every finished miter point must retain the original interior winding;
        // otherwise an inward offset can erase the region.
        for(int i=0;i<v.Length;i++)foreach(var corner in corners){cancel?.Invoke();Need(orientation*Cross(tangent[i],Sub(corner,line[i]))>=-0.0000001,"INVALID_GEOMETRY","Requested inward offset collapses the convex contour.");}
        // The vertex count is unchanged, and Require rechecks the coordinate range and the byte
        // budget.
        ContourCurve contour=source with{Vertices=corners};Require(contour,cancel);return contour;
    }
}
/// <summary>Serialized byte budget for complete contour data.</summary>
internal sealed class ContourGeometryBudget344(Action? cancel=null){
    /// <summary>
    /// 8 × 1024 × 1024 bytes.
    /// </summary>
    internal const int MaximumBytes=8_388_608;
    // Counts the enclosing brackets and one comma between items.
    long bytes=2;bool first=true;

    /// <summary>
    /// Running total as if items were in one JSON array: a first 10-byte item gives 12, and a
    /// second 5-byte item gives 18.
    /// </summary>
    internal void Add<T>(T value){cancel?.Invoke();bytes+=Bytes(value)+(first?0:1);first=false;cancel?.Invoke();if(bytes>MaximumBytes)TooLarge();}
    /// <summary>
    /// Checks a single value on its own, without touching any running total.
    /// </summary>
    internal static void Check<T>(T value,Action? cancel=null){cancel?.Invoke();int actual=Bytes(value);cancel?.Invoke();if(actual>MaximumBytes)TooLarge();}
    /// <summary>
    /// Serializes with the shared Wire.Json options; an ArgumentException is reported as
    /// INVALID_GEOMETRY.
    /// </summary>
    static int Bytes<T>(T value){try{return JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length;}catch(ArgumentException){throw new DomainException("INVALID_GEOMETRY","Contour contains nonfinite stored geometry.");}}
    static void TooLarge()=>throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Complete contour data exceeds the actual8MiB serialized snapshot-byte budget; no geometry was truncated.");
}

/*
 * Validates closed profiles built from lines and counterclockwise arcs and measures the prism they
 * sweep when extruded. Each arc is checked by ValidateArc. Order then checks that every endpoint
 * meets exactly one other edge, chains the curves into a loop of possibly reversed Edges, and
 * rejects any contact between edges other than their shared endpoints, using Intersections.
 * Measure takes that loop and sums a triangle fan of chords plus a circular segment per arc to get
 * area, centroid and bounding box. Every rejection throws a DomainException with code
 * INVALID_GEOMETRY.
 */
namespace NanoCAD.Contracts;
using System.Runtime.CompilerServices;
public static class DrawingArcContours
{
    const double Tau=Math.PI*2;
    const double Tolerance=1e-7;
    static void Need(bool ok,string message){if(!ok)throw new DomainException("INVALID_GEOMETRY",message);}
    /// <summary>
    /// The % operator keeps the sign of its left operand, so a negative remainder is shifted up by
    /// Tau; for example, -π/2 becomes 3π/2, giving a result in [0, Tau).
    /// </summary>
    static double Norm(double a){a%=Tau;return a<0?a+Tau:a;}
    static Point2 Sub(Point2 a,Point2 b)=>new(a.X-b.X,a.Y-b.Y);
    static double Cross(Point2 a,Point2 b)=>a.X*b.Y-a.Y*b.X;
    static double Dot(Point2 a,Point2 b)=>a.X*b.X+a.Y*b.Y;
    static bool Same(Point2 a,Point2 b)=>DrawingProfileGeometry.Distance(a,b)<=Tolerance;
    static double Angle(SketchConstraintCurve c,Point2 p)=>Math.Atan2(p.Y-c.Center.Y,p.X-c.Center.X);
    public static void ValidateArc(SketchConstraintCurve c)
    {
        Need(c.Kind=="arc"&&c.Start!=null&&c.End!=null&&c.Center!=null,"A complete arc source is required.");
        Need(new[]{c.Start.X,c.Start.Y,c.End.X,c.End.Y,c.Center.X,c.Center.Y,c.Radius,c.Sweep}.All(double.IsFinite)&&c.Radius>=1e-3&&c.Radius<=1e6&&c.Sweep>=1e-6&&c.Sweep<=Math.PI*2-1e-6,"Arc has invalid radius or sweep; use Circle for a full turn.");
        Need(DrawingProfileGeometry.Near(DrawingProfileGeometry.Distance(c.Start,c.Center),c.Radius)&&DrawingProfileGeometry.Near(DrawingProfileGeometry.Distance(c.End,c.Center),c.Radius),"Arc endpoints are not on the circle.");
        // The end must equal the start rotated counterclockwise by Sweep, so a clockwise arc has
        // to be supplied with its endpoints swapped.
        double angle=Angle(c,c.Start)+c.Sweep;
        Need(DrawingProfileGeometry.Same(c.End,new Point2(c.Center.X+c.Radius*Math.Cos(angle),c.Center.Y+c.Radius*Math.Sin(angle))),"Arc sweep does not match its counterclockwise endpoints.");
    }
    public static bool OnArc(SketchConstraintCurve c,Point2 p,bool interior=false)
    {
        if(Math.Abs(DrawingProfileGeometry.Distance(p,c.Center)-c.Radius)>Tolerance)return false;
        // Endpoints are settled here, because the end's offset angle is close to Sweep and could
        // fall on either side of the strict comparison below; passing interior=true excludes them.
        if(Same(p,c.Start)||Same(p,c.End))return !interior;
        // The point's angle is measured from the start angle and wrapped into [0, Tau). For
        // example, with start angle 0 and sweep π/2, a point at -π/4 wraps to 7π/4 and is
        // rejected.
        return Norm(Angle(c,p)-Angle(c,c.Start))<c.Sweep;
    }
    /// <summary>
    /// One step of the ordered loop. Reversed swaps the endpoints and negates an arc's sweep, so
    /// traversal direction is carried without changing the source curve.
    /// </summary>
    public sealed record Edge(SketchConstraintCurve Curve,bool Reversed)
    {
        public Point2 Start=>Reversed?Curve.End:Curve.Start; public Point2 End=>Reversed?Curve.Start:Curve.End;
        public double Sweep=>Curve.Kind=="arc"?Curve.Sweep*(Reversed?-1:1):0;
        /// <summary>
        /// A quarter of the signed sweep, so a reversed semicircle (sweep -π) gives tan(-π/4) = -1.
        /// A line has sweep 0 and so bulge 0.
        /// </summary>
        public double Bulge=>Math.Tan(Sweep/4);
    }
    public static Edge[] Order(SketchConstraintCurve[] curves,Action? cancel=null)
    {
        Need(curves.Length>=2,"Use at least two Lines/Arcs forming one simple closed contour.");
        var budget=new ProfileGeometryBudget(cancel);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var c in curves){budget.Add(c);
            Need(c.Kind is "line"or"arc","Use Lines/Arcs forming one simple closed contour.");
            Need(seen.Add(c.Id),"Duplicate contour source.");if(c.Kind=="arc")ValidateArc(c);
            Need(c.Start!=null&&c.End!=null&&!Same(c.Start,c.End)&&new[]{c.Start.X,c.Start.Y,c.End.X,c.End.Y}.All(v=>double.IsFinite(v)&&Math.Abs(v)<=1e6),"Degenerate or unbounded contour edge.");}
        // Each endpoint is counted against all starts and ends, including its own curve's. A total
        // of exactly 2 therefore means one other edge meets it: 1 is a gap and 3 or more is a
        // branch.
        foreach(var c in curves)foreach(var p in new[]{c.Start,c.End}){var m=0;foreach(var x in curves){cancel?.Invoke();m+=(Same(p,x.Start)?1:0)+(Same(p,x.End)?1:0);}
                Need(m==2,"Contour branches or has a gap.");}
        // The walk starts from curves[0] in its own direction and repeatedly takes the one
        // remaining curve touching the current end. If the loop closes while curves remain, no
        // candidate is found and the walk fails.
        var remaining=curves.Skip(1).ToList();var ordered=new List<Edge>{new(curves[0],false)};
        while(remaining.Count>0){cancel?.Invoke();var whole=ordered[^1].End;var candidates=remaining.Where(c=>{cancel?.Invoke();return Same(c.Start,whole)||Same(c.End,whole);}).ToArray();Need(candidates.Length==1,"Contour contains disconnected loops.");
            var c=candidates[0];ordered.Add(new(c,!Same(c.Start,whole)));remaining.Remove(c);}
        Need(Same(ordered[^1].End,ordered[0].Start),"Contour is open.");
        // Every pair is compared, so the cost grows with the square of the edge count. A contact
        // is accepted only where it coincides with an endpoint the two curves share.
        for(int i=0;i<ordered.Count;i++)for(int j=i+1;j<ordered.Count;j++){cancel?.Invoke();var a=ordered[i].Curve;var b=ordered[j].Curve;
            var shared=new[]{a.Start,a.End}.Where(p=>Same(p,b.Start)||Same(p,b.End)).ToArray();
            foreach(var p in Intersections(a,b))Need(shared.Any(q=>Same(p,q)),"Contour self-intersects or touches away from its shared endpoints.");}
        return[..ordered];
    }
    static IEnumerable<Point2> Intersections(SketchConstraintCurve a,SketchConstraintCurve b)
    {
        if(a.Kind=="line"&&b.Kind=="line"){
            // The lines are written as a.Start + t·r and b.Start + u·s. Here den is the 2D cross
            // product of their directions, and it is zero when the lines are parallel.
            var r=Sub(a.End,a.Start);var s=Sub(b.End,b.Start);var q=Sub(b.Start,a.Start);var den=Cross(r,s);
            // The parallel threshold is scaled by both lengths, so the test does not depend on
            // drawing units.
            if(Math.Abs(den)>1e-12*Math.Sqrt(Dot(r,r)*Dot(s,s))){
                var t=Cross(q,s)/den;var u=Cross(q,r)/den;
                if(t>=-1e-10&&t<=1+1e-10&&u>=-1e-10&&u<=1+1e-10)yield return new(a.Start.X+t*r.X,a.Start.Y+t*r.Y);yield break;}
            // Collinear, not merely parallel, so offsets cannot create false overlap contacts.
            if(Math.Abs(Cross(q,r))>Tolerance*Math.Sqrt(Dot(r,r)))yield break;
            // lo and hi are b's endpoints projected onto a as fractions of a's length. The overlap
            // is the part of [lo, hi] inside [0, 1].
            double lo=Dot(q,r)/Dot(r,r),hi=Dot(Sub(b.End,a.Start),r)/Dot(r,r);
            // Dividing by |r| turns Tolerance into a fraction of a's length, so collinear segments
            // may share up to Tolerance of length. Any longer overlap throws.
            Need(Math.Min(1,Math.Max(lo,hi))-Math.Max(0,Math.Min(lo,hi))<=Tolerance/Math.Sqrt(Dot(r,r)),"Overlapping contour lines.");yield break;}
        // The pair is swapped so that a is the line and b the arc. Then |f + t·d|² = r² is solved,
        // where B is half the linear coefficient and D is a quarter of the discriminant.
        if(a.Kind=="line"||b.Kind=="line"){if(a.Kind!="line"){var t=b;b=a;a=t;}var d=Sub(a.End,a.Start);var f=Sub(a.Start,b.Center);
            double A=Dot(d,d),B=Dot(f,d),C=Dot(f,f)-b.Radius*b.Radius,D=B*B-A*C;
            double dTolerance=1e-12*Math.Max(1,Math.Abs(B*B)+Math.Abs(A*C));
            // A slightly negative D is clamped to zero so near-tangent lines still report their
            // contact. A tangent point is then yielded twice.
            if(D<-dTolerance)yield break;double sd=Math.Sqrt(Math.Max(0,D));
            foreach(var t in new[]{(-B-sd)/A,(-B+sd)/A})
            {
                if(t<-1e-10||t>1+1e-10)continue;
                var point=new Point2(a.Start.X+t*d.X,a.Start.Y+t*d.Y);
                if(OnArc(b,point))yield return point;
            }yield break;}
        var delta=Sub(b.Center,a.Center);var distance=Math.Sqrt(Dot(delta,delta));
        // Coincident circles either overlap along an arc, which throws, or touch only at
        // endpoints. Testing each arc's ends and midpoint strictly inside the other detects the
        // overlap.
        if(distance<=Tolerance&&Math.Abs(a.Radius-b.Radius)<=Tolerance){
            bool interior=new[]{a.Start,a.End,Middle(a)}.Any(p=>OnArc(b,p,true))||new[]{b.Start,b.End,Middle(b)}.Any(p=>OnArc(a,p,true));
            Need(!interior,"Overlapping contour arcs.");
            foreach(var p in new[]{a.Start,a.End})if(OnArc(b,p))yield return p;
            yield break;}
        // Concentric circles of different radius, separated circles and one circle nested inside
        // the other have no common points.
        if(distance<=Tolerance||distance>a.Radius+b.Radius+Tolerance||distance<Math.Abs(a.Radius-b.Radius)-Tolerance)yield break;
        // Here x is the distance from a's center along the center line to the chord joining the
        // two circle intersections, and h is half that chord's length.
        double x=(a.Radius*a.Radius-b.Radius*b.Radius+distance*distance)/(2*distance),h2=a.Radius*a.Radius-x*x;
        if(h2<-Tolerance*Math.Max(a.Radius,b.Radius))yield break;double h=Math.Sqrt(Math.Max(0,h2));
        foreach(var sign in new[]{-1D,1D}){var p=new Point2(a.Center.X+(x*delta.X-sign*h*delta.Y)/distance,a.Center.Y+(x*delta.Y+sign*h*delta.X)/distance);
            if(OnArc(a,p)&&OnArc(b,p))yield return p;}
    }
    /// <summary>
    /// Reports whether two curves meet anywhere, endpoints included. An overlap found inside
    /// Intersections throws instead of returning true.
    /// </summary>
    internal static bool TouchesOrCrosses(SketchConstraintCurve first,SketchConstraintCurve second,Action cancel)
    {
        // A circle is split into an upper and a lower half-arc, joined at the points where the
        // circle meets the horizontal line through its center, so the arc routines can handle it.
        static SketchConstraintCurve[] Parts(SketchConstraintCurve curve)=>curve.Kind!="circle"?[curve]:
            [curve with{Kind="arc",Start=new(curve.Center.X+curve.Radius,curve.Center.Y),End=new(curve.Center.X-curve.Radius,curve.Center.Y),Sweep=Math.PI},
             curve with{Kind="arc",Start=new(curve.Center.X-curve.Radius,curve.Center.Y),End=new(curve.Center.X+curve.Radius,curve.Center.Y),Sweep=Math.PI}];
        var firstParts=Parts(first);var secondParts=Parts(second);
        foreach(var a in firstParts)foreach(var b in secondParts){cancel();
            // A simple endpoint-on-curve test catches tangency and end contacts that fall just
            // outside the intersection tolerances.
            if(new[]{a.Start,a.End}.Any(p=>OnStrictCurve(b,p))||new[]{b.Start,b.End}.Any(p=>OnStrictCurve(a,p)))return true;
            if(Intersections(a,b).Any())return true;
        }
        return false;
    }
    /// <summary>
    /// The point halfway along the sweep, measured counterclockwise from Start.
    /// </summary>
    internal static Point2 Middle(SketchConstraintCurve c){double a=Angle(c,c.Start)+c.Sweep/2;return new(c.Center.X+c.Radius*Math.Cos(a),c.Center.Y+c.Radius*Math.Sin(a));}
    internal static bool OnStrictCurve(SketchConstraintCurve curve,Point2 point)
    {
        if(curve.Kind=="arc")return OnArc(curve,point);
        var a=curve.Start;var b=curve.End;var dx=b.X-a.X;var dy=b.Y-a.Y;
        // Clamp the projection instead of testing an infinite line.
        double t=Math.Clamp(((point.X-a.X)*dx+(point.Y-a.Y)*dy)/(dx*dx+dy*dy),0,1);
        double residual=DrawingProfileGeometry.Distance(point,new(a.X+t*dx,a.Y+t*dy));
        return residual<=DrawingArcContours.Tolerance;
    }
    /// <summary>
    /// Builds the loop through Order before checking the height, so contour errors are reported
    /// first.
    /// </summary>
    public static ExtrusionOracle Measure(SketchConstraintCurve[] curves,double height,Action? cancel=null)
    {
        var ordered=Order(curves,cancel);
        Need(double.IsFinite(height)&&Math.Abs(height)>=1e-3&&Math.Abs(height)<=1e6,"Invalid extrusion height.");
        // Moments are taken relative to the first vertex a, which keeps the fan's cross products
        // small for contours far from the origin.
        Point2 a=ordered[0].Start;double signedArea=0,cx=0,cy=0;var boundary=new List<Point2>();
        foreach(var edge in ordered){
            cancel?.Invoke();
            // Each chord forms a triangle with a. Its signed area is cross/2, and its first
            // moments are the vertex sums times cross/6.
            var p=Sub(edge.Start,a);var q=Sub(edge.End,a);double cross=Cross(p,q);
            signedArea+=cross/2;cx+=(p.X+q.X)*cross/6;cy+=(p.Y+q.Y)*cross/6;
            boundary.Add(edge.Start);boundary.Add(edge.End);
            if(edge.Curve.Kind=="arc"){
                var arc=edge.Curve;var relativeCenter=Sub(arc.Center,a);double sweep=edge.Sweep;
                double halfSweep=sweep/2;double midAngle=Angle(arc,edge.Start)+halfSweep;
                // This term is the sweep minus the sine of the sweep. For sweeps under 0.01 a
                // Taylor series replaces the subtraction, which would lose precision. The result
                // is odd in the sweep, so a reversed arc subtracts its segment.
                double thirdSweepSine=Math.Abs(sweep)<.01?sweep*sweep*sweep*(1/6D-(sweep*sweep)/120+Math.Pow(sweep,4)/5040):sweep-Math.Sin(sweep);
                double sectorArea=arc.Radius*arc.Radius*thirdSweepSine/2;
                // The first moment of the circular segment about the arc center is
                // 2/3·r³·sin³(θ/2), directed along the mid-angle. The sectorArea·relativeCenter
                // term then shifts it to a.
                double moment=2D/3*arc.Radius*arc.Radius*arc.Radius*Math.Pow(Math.Sin(halfSweep),3);
                signedArea+=sectorArea;cx+=sectorArea*relativeCenter.X+moment*Math.Cos(midAngle);cy+=sectorArea*relativeCenter.Y+moment*Math.Sin(midAngle);
                // Arc extremes can only occur at the endpoints or at 0°, 90°, 180° and 270° on the
                // circle, so the box adds those angles that lie on the arc.
                foreach(int quarter in new[]{0,1,2,3}){
                    double angle=quarter*Math.PI/2;
                    var extreme=new Point2(arc.Center.X+arc.Radius*Math.Cos(angle),arc.Center.Y+arc.Radius*Math.Sin(angle));
                    if(OnArc(arc,extreme))boundary.Add(extreme);}
            }
        }
        Need(double.IsFinite(signedArea)&&Math.Abs(signedArea)>1e-8,"Contour encloses no usable area.");
        // Dividing by the signed area makes the centroid the same for clockwise and
        // counterclockwise loops. Z sits at mid-height.
        var centroid=new Point3(a.X+cx/signedArea,a.Y+cy/signedArea,height/2);
        Need(new[]{centroid.X,centroid.Y}.All(double.IsFinite)&&boundary.All(p=>Math.Abs(p.X)<=1e6&&Math.Abs(p.Y)<=1e6),"Contour moments or bounds unavailable.");
        // Area and volume are made positive. The box spans from 0 to height on Z, whatever the
        // sign of height.
        return new(Math.Abs(signedArea),Math.Abs(signedArea*height),centroid,new(boundary.Min(p=>p.X),boundary.Min(p=>p.Y),Math.Min(0,height)),new(boundary.Max(p=>p.X),boundary.Max(p=>p.Y),Math.Max(0,height)),new(0,0,1));
    }
}

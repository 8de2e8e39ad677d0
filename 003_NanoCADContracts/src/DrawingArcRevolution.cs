/*
 * Measures the solid made by revolving a line-and-arc profile a full turn about an axis. The
 * curves are moved into the axis frame, ordered with DrawingArcContours.Order, and checked to stay
 * on one side of the axis. The first moment of area about the axis gives the volume by Pappus. The
 * product moment gives the axial position of the centroid, and support-function bounds give the
 * box.
 */
namespace NanoCAD.Contracts;using System.Runtime.CompilerServices;
internal static class DrawingArcRevolution
{
    internal static RevolutionOracle Measure(SketchConstraintCurve[] curves,Point2 axisStart,double ux,double uy)
    {
        SketchConstraintCurve Local(SketchConstraintCurve c)=>c with{Start=LocalPoint(c.Start),End=LocalPoint(c.End),Center=LocalPoint(c.Center)};
        // Local x is the dot product with (ux, uy) from axisStart, and local y the dot product
        // with its left normal (-uy, ux). A null center stays null for lines.
        Point2 LocalPoint(Point2? p)=>p==null?null!:new((p.X-axisStart.X)*ux+(p.Y-axisStart.Y)*uy,-(p.X-axisStart.X)*uy+(p.Y-axisStart.Y)*ux);
        var local=curves.Select(Local).ToArray();var edges=DrawingArcContours.Order(local);
        (double,double) Bounds(double a,double b){
            var values=new List<double>();
            foreach(var e in edges){values.Add(a*e.Start.X+b*e.Start.Y);values.Add(a*e.End.X+b*e.End.Y);
                if(e.Curve.Kind=="arc"){var angle=Math.Atan2(b,a);
                    foreach(var direction in new[]{angle,angle+Math.PI}){var point=new Point2(e.Curve.Center.X+e.Curve.Radius*Math.Cos(direction),e.Curve.Center.Y+e.Curve.Radius*Math.Sin(direction));
                        if(DrawingArcContours.OnArc(e.Curve,point))values.Add(a*point.X+b*point.Y);}}}
            return(values.Min(),values.Max());}
        var (minimum,maximum)=Bounds(0,1);
        Need(minimum>=-1e-9||maximum<=1e-9,"The entire curved profile, including arc interiors, must stay on one side of its revolution axis.");
        // Coordinates are shifted by the first vertex's axial position, named radius. Here area
        // accumulates the integral of y and moment the integral of x·y.
        double side=minimum>=-1e-9?1:-1;double radius=edges[0].Start.X;double area=0,moment=0;
        // The fan triangle through the shifted origin with vertex y values 0, p.Y and q.Y has
        // first moment (p.Y+q.Y)·cross/6. The 24 term is the matching integral of x·y.
        foreach(var edge in edges){var p=new Point2(edge.Start.X-radius,edge.Start.Y);var q=new Point2(edge.End.X-radius,edge.End.Y);double cross=p.X*q.Y-q.X*p.Y;area+=(p.Y+q.Y)*cross/6;moment+=(2*p.X*p.Y+p.X*q.Y+q.X*p.Y+2*q.X*q.Y)*cross/24;
            if(edge.Curve.Kind=="arc"){var arc=edge.Curve;double sweep=edge.Sweep;double half=sweep/2;
                double mid=Math.Atan2(edge.Start.Y-arc.Center.Y,edge.Start.X-arc.Center.X)+half;double r=arc.Radius;
                // The arc segment terms use the same series as the extrusion. Here sa and ca are
                // its moments about the arc center and ixx is its product term about that center.
                double ty=Math.Abs(sweep)<.01?sweep*sweep*sweep*(1/6D-(sweep*sweep)/120+Math.Pow(sweep,4)/5040):sweep-Math.Sin(sweep),a=r*r*ty/2,s=2D/3*r*r*r*Math.Pow(Math.Sin(half),3),ca=s*Math.Cos(mid),sa=s*Math.Sin(mid),cx=arc.Center.X-radius,cy=arc.Center.Y,ixx=Math.Pow(r,4)*Math.Sin(2*mid)*Math.Sin(sweep)*Math.Pow(Math.Sin(half),2)/6;
                area+=a*cy+sa;moment+=a*cx*cy+cx*sa+cy*ca+ixx;}}
        // Volume is 2π·|∫y dA|. Adding moment/area to the shift gives the y-weighted mean axial
        // position.
        Need(double.IsFinite(area)&&Math.Abs(area)>1e-12,"Profile has no positive revolution volume.");double metric=2*Math.PI*Math.Abs(area),centerline=radius+moment/area;
        // A point at distance |y| from the axis sweeps ±|y|·|uy| in world X and ±|y|·|ux| in world
        // Y, and ±|y| in Z. The side factor makes these terms correct when the profile lies below
        // the axis.
        double metricMaximum=side>0?maximum:-minimum;var minimumPoint=new Point3(axisStart.X+Bounds(ux,-Math.Abs(uy)*side).Item1,axisStart.Y+Bounds(uy,-Math.Abs(ux)*side).Item1,-metricMaximum);
        var maximumPoint=new Point3(axisStart.X+Bounds(ux,Math.Abs(uy)*side).Item2,axisStart.Y+Bounds(uy,Math.Abs(ux)*side).Item2,metricMaximum);
        Need(new[]{metric,centerline,minimumPoint.X,minimumPoint.Y,minimumPoint.Z,maximumPoint.X,maximumPoint.Y,maximumPoint.Z}.All(double.IsFinite)&&metric>1e-12,"Curved revolution metrics must be finite and nonempty.");
        return new(metric,new(axisStart.X+centerline*ux,axisStart.Y+centerline*uy,0),minimumPoint,maximumPoint);
    }
    internal static void Need(bool ok,string message){if(!ok)throw new DomainException("INVALID_REVOLUTION_PROFILE",message);}
}

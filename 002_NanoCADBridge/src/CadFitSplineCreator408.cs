/*
 * Builds an open cubic spline in the local XY plane from fit points and optional end tangents,
 * then checks the native result against the request before returning it. CreateLocal lifts the 2D
 * inputs to z = 0, constructs the spline, and passes it to VerifyCreated. If any check fails, the
 * spline is disposed and the exception is rethrown. VerifyCreated reads the geometry back and
 * checks the degree, knots, weights, planarity, fit points, endpoints and end tangents. The cancel
 * callback runs between steps so a caller can abort by throwing from it.
 */
using System;
using System.Linq;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using System.Globalization;
namespace NanoCADBridge
{
    internal static class CadFitSplineCreator408
    {
        /// <summary>
        /// Every failed check throws the same non-retryable code, and the message is its only
        /// detail.
        /// </summary>
        private static void Require(bool condition,string message)
        { if(!condition)throw new DomainException("NATIVE_FIT_SPLINE_MISMATCH",message,false,null); }
        private static Point3d Local(Point2 value)=>new(value.X,value.Y,0); private static Vector3d LocalVector(Point2 value)=>new(value.X,value.Y,0);
        internal static Spline CreateLocal(FitSplineSpec408 spec,Action? check=null)
        {
            // Tangents must be given together: supplying only one fails before any native object
            // is created.
            Action cancel=check??(()=>{}); cancel(); Require((spec.StartTangent is null)==(spec.EndTangent is null),"Endpoint tangent conditions must be supplied together.");
            Point3d[] points=new Point3d[spec.FitPoints.Length]; for(int i=0;i<points.Length;i++){cancel();points[i]=Local(spec.FitPoints[i]);}
            using var collection=new Point3dCollection(points);
            // Degree is fixed at 3, which VerifyCreated later requires of the native result.
            var result=spec.StartTangent is null||spec.EndTangent is null?new Spline(collection,3,spec.FitTolerance):new Spline(collection,LocalVector(spec.StartTangent),LocalVector(spec.EndTangent),3,spec.FitTolerance);
            // The workplane is cleared because the points were placed in local XY, so verification
            // must measure against XY rather than the spec's plane.
            try{VerifyCreated(result,spec with{Workplane=null},cancel);return result;}catch{result.Dispose();throw;}
        }
        internal static void VerifyCreated(Spline spline,FitSplineSpec408 spec,Action cancel)
        {
            cancel(); Require(spline.GetType()==typeof(Spline) && !spline.IsNull,"Creation did not return a complete native Spline.");
            NativeSplineGeometry342 geometry=CadSplineReader.ReadReported(spline,cancel); NativeSplineFit342? fit=geometry.native_inspection.fit_data;
            Require(geometry.degree==3 && !geometry.closed && !geometry.periodic && geometry.planar,"Creation did not retain the requested open planar cubic fit construction.");
            // A cubic needs control points + 4 knots, so 4 control points need 8 knots. Knots must
            // not decrease. A rational curve needs one positive weight per control point, while a
            // non-rational one may have either no weights or a full positive set.
            Require(geometry.control_points.Length>=4 && geometry.knots.Length==geometry.control_points.Length+3+1 && geometry.end_parameter>geometry.start_parameter && geometry.knots.Zip(geometry.knots.Skip(1),(a,b)=>a<=b).All(x=>x) && ((geometry.rational&&geometry.weights.Length==geometry.control_points.Length&&geometry.weights.All(w=>w>0))||(!geometry.rational&&(geometry.weights.Length==0||(geometry.weights.Length==geometry.control_points.Length&&geometry.weights.All(w=>w>0))))),"Native fitted curve has an incomplete or inconsistent finite NURBS definition.");
            Point3d Point(double[] y)=>new(y[0],y[1],y[2]);
            // The native fit data may be absent; only when it is present are its degree and point
            // count compared.
            Require(fit is null||(fit.degree==3&&fit.points.Length==spec.FitPoints.Length),"Available native fit definition changed its degree or ordered fit-point count.");
            SketchPlaneSpec plane=spec.Workplane??DrawingWorkplane.XY;Point3 n=DrawingWorkplane.Normal(plane);Point3d origin=new(plane.Origin.X,plane.Origin.Y,plane.Origin.Z);Vector3d normal=new(n.X,n.Y,n.Z);
            // The tolerance is at least 1e-7 and scales with the largest absolute control
            // coordinate. For example, a coordinate of 1e9 gives about 7.1e-6. Every control
            // point's distance from the plane must stay within it.
            double tolerance=1e-7; foreach(var control in geometry.control_points){cancel();tolerance=Math.Max(tolerance,7.105427357601002E-15*control.Max(Math.Abs));} foreach(var control in geometry.control_points){cancel();Require(Math.Abs((Point(control)-origin).DotProduct(normal))<=tolerance,"Native fitted curve left the explicitly requested workplane; no projection is performed.");}
            // Fit points and endpoints may miss by the requested fit tolerance plus the numeric
            // tolerance.
            double allowed=spec.FitTolerance+tolerance;
            for(int i=0;i<spec.FitPoints.Length;i++)
            {
                // Stored fit points are compared index by index, so a reordering fails. The curve
                // itself must pass within the allowed distance of each requested point.
                cancel(); Point3d expected=World(plane,spec.FitPoints[i]); if(fit is not null)Require((Point(fit.points[i])-expected).Length<=tolerance,"Available native fit definition changed a requested fit point or its order."); Point3d closest=spline.GetClosestPointTo(expected,false);cancel();Require(double.IsFinite(closest.X)&&double.IsFinite(closest.Y)&&double.IsFinite(closest.Z)&&(closest-expected).Length<=allowed,"Actual native curve misses a requested fit point beyond its specified fit tolerance.");
            }
            Require((spline.StartPoint-World(plane,spec.FitPoints[0])).Length<=allowed&&(spline.EndPoint-World(plane,spec.FitPoints[^1])).Length<=allowed,"Native curve endpoints differ from the requested ordered fit endpoints.");
            if(spec.StartTangent is not null && spec.EndTangent is not null)
            {
                // End derivatives are evaluated at the parameter bounds and compared only by
                // direction.
                Tangent(spline.GetFirstDerivative(spline.StartParam),EntityPlaneVector(plane,spec.StartTangent),"actual_start_derivative",cancel);Tangent(spline.GetFirstDerivative(spline.EndParam),EntityPlaneVector(plane,spec.EndTangent),"actual_end_derivative",cancel);
                if(fit is not null&&fit.tangents_exist)
                {
                    // Native tangents of zero length are treated as unset and skipped.
                    if(fit.start_tangent is not null && new Vector3d(fit.start_tangent[0],fit.start_tangent[1],fit.start_tangent[2]).Length>0)Tangent(new Vector3d(fit.start_tangent[0],fit.start_tangent[1],fit.start_tangent[2]),EntityPlaneVector(plane,spec.StartTangent),"native_start_fit_tangent",cancel);
                    if(fit.end_tangent is not null && new Vector3d(fit.end_tangent[0],fit.end_tangent[1],fit.end_tangent[2]).Length>0)Tangent(new Vector3d(fit.end_tangent[0],fit.end_tangent[1],fit.end_tangent[2]),EntityPlaneVector(plane,spec.EndTangent),"native_end_fit_tangent",cancel);
                }
            }
            cancel();
        }
        /// <summary>
        /// EntityPlaneVector uses only the plane axes and ignores the origin, since directions do
        /// not translate.
        /// </summary>
        private static Point3d World(SketchPlaneSpec plane,Point2 value){Point3 point=DrawingWorkplane.World(plane,value);return new Point3d(point.X,point.Y,point.Z);} private static Vector3d EntityPlaneVector(SketchPlaneSpec plane,Point2 value)=>new(plane.XAxis.X*value.X+plane.YAxis.X*value.Y,plane.XAxis.Y*value.X+plane.YAxis.Y*value.Y,plane.XAxis.Z*value.X+plane.YAxis.Z*value.Y);
        private static void Tangent(Vector3d actual,Vector3d wanted,string observation,Action cancel)
        {
            cancel();
            // Non-finite components are stored as round-trip strings so that the details stay
            // representable.
            object cadNumber(double value)=>double.IsFinite(value)?value:value.ToString("R",CultureInfo.InvariantCulture);var details=new{observation,actual=new[]{cadNumber(actual.X),cadNumber(actual.Y),cadNumber(actual.Z)},forward=new[]{wanted.X,wanted.Y,wanted.Z}};
            if(!double.IsFinite(actual.X)||!double.IsFinite(actual.Y)||!double.IsFinite(actual.Z)||!double.IsFinite(actual.Length)||actual.Length<=0)throw new DomainException("NATIVE_FIT_SPLINE_MISMATCH",$"{observation}: Native endpoint has no finite nonzero tangent.",false,details);
            // Unit vectors are compared, so magnitude is ignored. A reversed tangent differs by
            // length 2 and fails.
            if((actual.GetNormal()-wanted.GetNormal()).Length>1e-7)throw new DomainException("NATIVE_FIT_SPLINE_MISMATCH",$"{observation}: Actual native endpoint tangent does not follow the requested forward direction.",false,details);
        }
    }
}

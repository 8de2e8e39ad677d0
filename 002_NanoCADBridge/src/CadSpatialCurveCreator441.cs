/*
 * Builds native spatial curves from WCS specifications and then re-reads each one to confirm it
 * matches the request. Each Create method checks the spec, converts contract points to Teigha
 * points, constructs the native entity and runs verification. If verification throws, the new
 * entity is disposed before the exception propagates, so a caller only receives a verified entity.
 * Spline verification compares the reported NURBS data, fit points, endpoints and tangents against
 * the spec, within a tolerance that grows with coordinate magnitude. ReadPolyline3d turns a
 * SimplePoly Polyline3d into an ordered vertex list taken from its exact geometric curve, and
 * rejects any shape that would need approximation.
 */
using NanoCAD.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
namespace NanoCADBridge;
internal static partial class CadSpatialCurveCreator441
{
    /// <summary>
    /// Every failed precondition or post-construction mismatch in the spline path surfaces through
    /// this guard as a DomainException with the NATIVE_SPATIAL_CURVE_MISMATCH code.
    /// </summary>
    private static void Need(bool condition, string message)
    { if(!condition) throw new DomainException("NATIVE_SPATIAL_CURVE_MISMATCH", message); }
    private static Teigha.Geometry.Point3d Point(Point3 point)=>new(point.X,point.Y,point.Z);
    private static Teigha.Geometry.Vector3d Vector(Point3 vector)=>new(vector.X,vector.Y,vector.Z);
    private static bool Finite(Teigha.Geometry.Point3d point)=>double.IsFinite(point.X)&&double.IsFinite(point.Y)&&double.IsFinite(point.Z);
    /// <summary>
    /// Returns a distance resolution that never drops below 1e-7 and grows with the largest
    /// absolute coordinate seen. For example, a point at (1e9, 0, 0) gives about 7.1e-6, while
    /// coordinates below about 1.4e7 keep 1e-7. An empty sequence returns 1e-7.
    /// </summary>
    private static double Resolution(System.Collections.Generic.IEnumerable<Point3> points)
    { double result=1e-7; foreach(Point3 point in points) result=Math.Max(result,7.105427357601002e-15*Math.Max(Math.Abs(point.X),Math.Max(Math.Abs(point.Y),Math.Abs(point.Z)))); return result; }
    internal static Teigha.DatabaseServices.Spline Create(SpatialFitSplineSpec441 spec,System.Action? check=null)
    {
        // A null check becomes a no-op so later steps can call it unconditionally; it runs once
        // per fit point, so a caller can cancel a long conversion.
        check??=()=>{}; check();
        Need(spec.Workplane is null,"Spatial fit points and tangents are WCS values; a workplane cannot transform them.");
        // Both tangents or neither: the constructor choice below depends on this pairing.
        Need((spec.StartTangent is null)==(spec.EndTangent is null),"Endpoint tangent conditions must be supplied together.");
        Teigha.Geometry.Point3d[] points=new Teigha.Geometry.Point3d[spec.FitPoints.Length];
        for(int index=0;index<points.Length;index++){check();points[index]=Point(spec.FitPoints[index]);}
        using Teigha.Geometry.Point3dCollection collection=new(points);
        // Degree is fixed at 3. The endpoint-tangent constructor is used when tangents are given,
        // otherwise the fit-point-only one; the fit tolerance passed here is reused later as the
        // verification allowance.
        Teigha.DatabaseServices.Spline spline=spec.StartTangent is not null&&spec.EndTangent is not null?new Teigha.DatabaseServices.Spline(collection,Vector(spec.StartTangent),Vector(spec.EndTangent),3,spec.FitTolerance):new Teigha.DatabaseServices.Spline(collection,3,spec.FitTolerance);
        // The spline is owned here until verification passes, and it is disposed on any failure so
        // no unverified native object reaches the caller.
        try{VerifyCreated(spline,spec,check);return spline;}catch{spline.Dispose();throw;}
    }
    /// <summary>
    /// Checks a spline against its spec and throws on the first mismatch, calling cancel between
    /// costly steps; it is internal, so an existing spline can be verified without creating one.
    /// </summary>
    internal static void VerifyCreated(Teigha.DatabaseServices.Spline spline,SpatialFitSplineSpec441 spec,System.Action cancel)
    {
        cancel(); Need(spec.Workplane is null&&spline.GetType()==typeof(Teigha.DatabaseServices.Spline)&&!spline.IsNull,"Spatial construction requires an exact native WCS Spline.");
        // Fit data is null when the native inspection reports none; the fit-specific checks below
        // are then skipped.
        NativeSplineGeometry342 native=CadSplineReader.ReadReported(spline,cancel); NativeSplineFit342? fit=native.native_inspection.fit_data;
        Need(native.degree==3&&!native.closed&&!native.periodic,"Spatial creation did not retain an open nonperiodic native cubic fit construction.");
        // NURBS consistency: at least four control points for a cubic, knot count equal to control
        // points plus degree plus one (6 control points need 10 knots), a nonempty parameter range
        // and nondecreasing knots. Any weights must give one positive value per control point, and
        // a nonrational spline may instead have no weights at all.
        bool valid_nurbs=native.control_points.Length>=4&&native.knots.Length==native.control_points.Length+native.degree+1&&native.end_parameter>native.start_parameter&&native.knots.Zip(native.knots.Skip(1),(first,second)=>first<=second).All(value=>value)&&(!native.rational?native.weights.Length==0||native.weights.Length==native.control_points.Length&&native.weights.All(value=>value>0):native.weights.Length==native.control_points.Length&&native.weights.All(value=>value>0));
        Need(valid_nurbs,"Native spatial fit has an incomplete or inconsistent finite NURBS definition.");
        // When fit data exists, its degree and fit-point count must still match, which also keeps
        // the index-by-index fit comparison below within range.
        if(fit is not null)Need(fit.degree==3&&fit.points.Length==spec.FitPoints.Length,"Available native spatial fit definition changed its degree or ordered fit-point count.");
        // The resolution takes the largest coordinate across both the requested fit points and the
        // produced control points, so large control coordinates widen the comparison window.
        double native_resolution=Resolution(spec.FitPoints); foreach(double[] control in native.control_points){cancel();native_resolution=Math.Max(native_resolution,7.105427357601002e-15*control.Max(Math.Abs));}
        // Geometric checks allow the fit tolerance plus resolution; for example, FitTolerance
        // 0.001 with all coordinates below 1e7 gives 0.0010001.
        double allowance=spec.FitTolerance+native_resolution;
        for(int index=0;index<spec.FitPoints.Length;index++)
        {
            cancel(); Teigha.Geometry.Point3d requested=Point(spec.FitPoints[index]);
            // Stored fit points must match within resolution alone, not the fit tolerance, because
            // they are inputs rather than approximated output; comparing by index also detects
            // reordering.
            if(fit is not null){double[] native_point=fit.points[index]; Teigha.Geometry.Vector3d fit_delta=new Teigha.Geometry.Point3d(native_point[0],native_point[1],native_point[2])-requested; Need((fit_delta.Length<=native_resolution),"Available native spatial fit changed a requested WCS fit point or its order.");}
            // With extend set to false the search stays on the actual curve, so a point lying only
            // near the curve's extension is not accepted.
            Teigha.Geometry.Point3d closest=spline.GetClosestPointTo(requested,false); cancel();
            Need(Finite(closest)&&(closest-requested).Length<=allowance,"Actual native spatial curve misses a requested fit point beyond the specified fit tolerance.");
        }
        // Endpoints are checked separately because closest-point tests alone would accept a curve
        // that runs backwards or starts and ends at the wrong fit points.
        Teigha.Geometry.Vector3d endpoint_delta=spline.StartPoint-Point(spec.FitPoints[0]);
        Need(endpoint_delta.Length<=allowance&&(spline.EndPoint-Point(spec.FitPoints[^1])).Length<=allowance,"Native spatial endpoints differ from the requested ordered WCS endpoints.");
        if(spec.StartTangent is Point3 requested_start&&spec.EndTangent is Point3 requested_end)
        { cancel(); static void Direction(Teigha.Geometry.Vector3d actual,Teigha.Geometry.Vector3d wanted,string observation){if(!double.IsFinite(actual.X)||!double.IsFinite(actual.Y)||!double.IsFinite(actual.Z)||!double.IsFinite(actual.Length)||actual.Length<=0||(actual.GetNormal()-wanted.GetNormal()).Length>1e-7)throw new DomainException("NATIVE_SPATIAL_CURVE_MISMATCH",observation+": Actual native tangent does not follow the requested forward WCS direction.");}
            Direction(spline.GetFirstDerivative(spline.StartParam),Vector(requested_start),"actual_start_derivative"); cancel();
            Direction(spline.GetFirstDerivative(spline.EndParam),Vector(requested_end),"actual_end_derivative");
            // Stored fit tangents are checked only when present and nonzero; a zero stored tangent
            // is skipped rather than treated as a failure.
            if(fit is not null&&fit.tangents_exist)
            { double[]? start=fit.start_tangent; if(start is not null&&new Teigha.Geometry.Vector3d(start[0],start[1],start[2]).Length>0)Direction(new Teigha.Geometry.Vector3d(start[0],start[1],start[2]),Vector(requested_start),"native_start_fit_tangent"); double[]? end=fit.end_tangent; if(end is not null&&new Teigha.Geometry.Vector3d(end[0],end[1],end[2]).Length>0)Direction(new Teigha.Geometry.Vector3d(end[0],end[1],end[2]),Vector(requested_end),"native_end_fit_tangent"); }
        }
        // A final cancellation point, so a cancellation raised during the last derivative reads
        // still stops the spline from being returned.
        cancel();
    }

    /// <summary>
    /// Same build-then-verify pattern as the spline path: vertices become a SimplePoly with the
    /// requested closure, and the polyline is disposed if the polyline overload of VerifyCreated
    /// throws.
    /// </summary>
    internal static Teigha.DatabaseServices.Polyline3d Create(Polyline3dSpec441 spec,System.Action? check=null)
    {
        check??=()=>{}; check();
        Need(spec.Workplane is null,"Polyline3d vertices are WCS values; a workplane cannot transform them.");
        Teigha.Geometry.Point3d[] points=new Teigha.Geometry.Point3d[spec.Vertices.Length];
        for(int index=0;index<points.Length;index++){check();points[index]=Point(spec.Vertices[index]);}
        using Teigha.Geometry.Point3dCollection collection=new(points);
        // SimplePoly matches the only type ReadPolyline3d accepts.
        Teigha.DatabaseServices.Polyline3d polyline=new(Teigha.DatabaseServices.Poly3dType.SimplePoly,collection,spec.Closed);
        try{VerifyCreated(polyline,spec,check);return polyline;}catch{polyline.Dispose();throw;}
    }

    /// <summary>
    /// Serializable read result; for a closed polyline the repeated closing vertex is left out of
    /// vertices.
    /// </summary>
    internal sealed record Polyline3dShape441(string polyline_type,bool closed,bool planar,int vertex_count,double[][] vertices);
    /// <summary>
    /// Reads vertices from the exact geometric curve, accepting only a PolylineCurve3d or a
    /// composite of line segments. Each point is counted against a capacity limit as it is added,
    /// and the finished shape must fit a serialized size budget.
    /// </summary>
    internal static Polyline3dShape441 ReadPolyline3d(Teigha.DatabaseServices.Polyline3d polyline,System.Action cancel)
    {
        /// <summary>Returns whether two already measured exact points are inside the specified finite geometric resolution.</summary>
        bool SameEndpoint(Teigha.Geometry.Point3d first,Teigha.Geometry.Point3d second)
        {
            if(!Finite(first)||!Finite(second))return false;
            // The tolerance scales with the largest coordinate of either point and has a 1e-7
            // floor, the same rule as Resolution.
            double scale=Math.Max(Math.Max(Math.Abs(first.X),Math.Max(Math.Abs(first.Y),Math.Abs(first.Z))),Math.Max(Math.Abs(second.X),Math.Max(Math.Abs(second.Y),Math.Abs(second.Z))));
            return(first-second).Length<=Math.Max(1e-7,7.105427357601002e-15*scale);
        }
        cancel();
        // Exact type comparison rejects subclasses, and a zero unmanaged pointer means no native
        // object backs the wrapper.
        if(polyline.GetType()!=typeof(Teigha.DatabaseServices.Polyline3d)||polyline.UnmanagedObject==System.IntPtr.Zero||polyline.PolyType!=Teigha.DatabaseServices.Poly3dType.SimplePoly)throw new DomainException("UNSUPPORTED_POLYLINE3D","Exact spatial polyline inspection requires a native SimplePoly Polyline3d.");
        using Teigha.Geometry.Curve3d reported=polyline.GetGeCurve(); cancel();
        // closure records whether the composite branch already removed the duplicate closing
        // vertex.
        List<double[]> points=new(); bool closure=false; SerializedCapacity357 capacity=new(8388608L,cancel);
        // Each point is checked for finiteness, counted against capacity and appended, so the
        // order of calls becomes the vertex order.
        void Add(Teigha.Geometry.Point3d point)
        { cancel(); if(!Finite(point))throw new DomainException("INVALID_GEOMETRY","Native spatial polyline contains a nonfinite WCS fit point.");double[] exact={point.X,point.Y,point.Z};capacity.Add(exact);points.Add(exact); }
        if(reported is Teigha.Geometry.PolylineCurve3d polylineCurve&&reported.GetType()==typeof(Teigha.Geometry.PolylineCurve3d))
        {
            // Fewer than two fit points cannot describe a polyline, so the read stops here.
            int count=polylineCurve.NumberOfFitPoints;if(count<2)throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native spatial polyline has fewer than two reported fit points.");
            for(int index=0;index<count;index++){cancel();Add(polylineCurve.FitPointAt(index));}
        }
        else if(reported is Teigha.Geometry.CompositeCurve3d composite&&reported.GetType()==typeof(Teigha.Geometry.CompositeCurve3d))
        {
            Teigha.Geometry.Curve3d[]? segments=composite.GetCurves();
            try
            {
                if(segments is null)throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native spatial polyline composite has no ordered segments.");
                if(segments.Length==0)throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native spatial polyline composite has no ordered segments.");
                // Each segment must be an exact LineSegment3d whose start meets the previous end.
                // The first segment adds both endpoints and later ones only their end, so 3
                // connected segments yield 4 points.
                Teigha.Geometry.Point3d? connection=null;for(int index=0;index<segments.Length;index++){cancel();if(segments[index] is not Teigha.Geometry.LineSegment3d segment||segment.GetType()!=typeof(Teigha.Geometry.LineSegment3d))throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native SimplePoly composite contains a non-line segment; no approximation is performed.",false,new{segment_index=index,native_type=segments[index]?.GetType().FullName});Teigha.Geometry.Point3d segmentStart=segment.StartPoint,segmentEnd=segment.EndPoint;if(connection is Teigha.Geometry.Point3d previous&&!SameEndpoint(previous,segmentStart))throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native spatial polyline segments are not connected in their reported forward order.",false,new{segment_index=index});if(index==0)Add(segmentStart);Add(segmentEnd);connection=segmentEnd;}
                // A closed composite returns to its first vertex; that duplicate is confirmed
                // within tolerance and removed.
                if(polyline.Closed){double[] first=points[0],last=points[^1];if(!SameEndpoint(new(first[0],first[1],first[2]),new(last[0],last[1],last[2])))throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native closed spatial polyline composite does not close at its first vertex.");points.RemoveAt(points.Count-1);closure=true;}
            }
            finally{if(segments is not null)foreach(var segment in segments.Distinct<Teigha.Geometry.Curve3d>(ReferenceEqualityComparer.Instance))segment?.Dispose();}
        }
        else throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native SimplePoly geometry did not expose an exact polyline or ordered line-segment composite definition.",false,new{geometry_type=reported?.GetType().FullName});
        // On the fit-point branch a closed polyline may repeat its first vertex at the end; only
        // an exactly equal repeat is dropped.
        if(polyline.Closed&&!closure&&points[0].SequenceEqual(points[^1]))points.RemoveAt(points.Count-1);
        // A closed polyline needs at least 3 vertices and an open one at least 2.
        if(points.Count<(polyline.Closed?3:2))throw new DomainException("NATIVE_POLYLINE3D_READ_UNAVAILABLE","Native spatial polyline has insufficient distinct ordered vertices for its closure.");
        Polyline3dShape441 shape=new(polyline.PolyType.ToString(),polyline.Closed,polyline.IsPlanar,points.Count,points.ToArray());
        // The same 237568 budget as ReadReported bounds the serialized result.
        NativeCurveRead342.CheckSerializedBudget(shape,237568,cancel);cancel();return shape;
    }
}

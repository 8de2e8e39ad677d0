/*
 * Creates planar NURBS splines from a control-point spec and reads native splines back into
 * contract geometry. Create builds the spline from control points, knots and weights, reads it
 * back through CadSplineReader.Read and requires an exact match with the spec, disposing the
 * spline on failure. The reader cross-checks the entity's own properties against its NurbsData
 * before copying points, knots and weights. It also offers a reported-inspection read used by
 * spatial verification, and a length helper.
 */
using NanoCAD.Contracts; using System.Collections.Generic; using System.Linq;
namespace NanoCADBridge;
internal static class CadSplineCreator
{
    internal static Teigha.DatabaseServices.Spline Create(SplineSpec spec)
    {
        // Only X and Y are used; every control point is placed at Z = 0.
        using var points=new Teigha.Geometry.Point3dCollection(spec.ControlPoints.Select(p=>new Teigha.Geometry.Point3d(p.X,p.Y,0)).ToArray());
        // Rationality is inferred from a nonempty weight array, periodic is always false, and both
        // tolerances are 1e-7.
        var spline=new Teigha.DatabaseServices.Spline(spec.Degree,spec.Weights.Length!=0,spec.Closed,false,points,new Teigha.Geometry.DoubleCollection(spec.Knots),new Teigha.Geometry.DoubleCollection(spec.Weights),1e-7,1e-7);
        // RequireMatch with zero tolerance means any difference between spec and read-back fails,
        // and the spline is then disposed.
        try{Verify(spline,spec,()=>{}); return spline;}catch{spline.Dispose();throw;}
    }
    internal static void Verify(Teigha.DatabaseServices.Spline spline,SplineSpec spec,System.Action check)
    {
        SplineCreation.RequireMatch(spec,CadSplineReader.Read(spline,check),0d);
    }
}
internal static class CadSplineReader
{
    internal static NativeSplineGeometry342 ReadReported(Teigha.DatabaseServices.Spline spline,System.Action check)
    {
        return CadNativeCurveInspection342.ReadSpline(spline,check,237568);
    }
    internal static SplineGeometry Read(Teigha.DatabaseServices.Spline spline,System.Action check)
    {
        static double[] Point(Teigha.Geometry.Point3d t)=>new[]{t.X,t.Y,t.Z}; check();
        if(spline.GetType()!=typeof(Teigha.DatabaseServices.Spline)||spline.IsNull)throw new DomainException("UNSUPPORTED_SPLINE","Only a non-null exact native Spline is supported.");
        // Scope is checked twice, first from entity properties and then from NurbsData; the first
        // pass gives false for periodic because that value is not read from the entity.
        int scopedDegree=spline.Degree,scopedControlPointCount=spline.NumControlPoints;bool scopedFitData=spline.HasFitData,scopedNative=spline.IsRational,scopedClosed=spline.Closed;
        SplineVerification.CheckScope(scopedDegree,scopedControlPointCount,scopedFitData,false,scopedClosed);check();
        Teigha.DatabaseServices.NurbsData data=spline.NurbsData;
        using var controls=data.GetControlPoints();
        SplineVerification.CheckScope(data.Degree,controls.Count,scopedFitData,data.Periodic,data.Closed);
        Teigha.Geometry.DoubleCollection knotCollection=data.GetKnots();
        Teigha.Geometry.DoubleCollection weightCollection=data.GetWeights();
        // Properties and NurbsData must agree, and knots must number control points plus degree
        // plus one (a cubic with 5 control points needs 9); up to one weight per control point
        // passes here.
        if(scopedDegree!=data.Degree||scopedControlPointCount!=controls.Count||scopedNative!=data.Rational||scopedClosed!=data.Closed||knotCollection.Count!=controls.Count+data.Degree+1||weightCollection.Count>controls.Count)
            throw new DomainException("NATIVE_SPLINE_MISMATCH","Native spline and NURBS data disagree.");
        // Every copied value is counted against the shared capacity before it is kept.
        SerializedCapacity357 capacity=new(8388608L,check); var points=new List<double[]>(); for(int index=0;index<controls.Count;index++){check();double[] exact=Point(controls[index]);capacity.Add(exact);points.Add(exact);}
        var knots=new List<double>(); var weights=new List<double>(); for(int index=0;index<knotCollection.Count;index++){check();capacity.Add(knotCollection[index]);knots.Add(knotCollection[index]);} for(int index=0;index<weightCollection.Count;index++){check();capacity.Add(weightCollection[index]);weights.Add(weightCollection[index]);}
        // The assembled geometry goes through SplineVerification before it is returned.
        var result=new SplineGeometry(scopedDegree,scopedNative,data.Periodic,scopedClosed,spline.IsPlanar,scopedFitData,points.ToArray(),knots.ToArray(),weights.ToArray(),data.ControlPointTolerance,data.KnotTolerance,spline.StartParam,spline.EndParam,Point(spline.StartPoint),Point(spline.EndPoint)); check();SplineVerification.Verify(result);return result;
    }
    internal static double Length(Teigha.DatabaseServices.Spline spline,SplineGeometry data,System.Action check)
    {
        // Length comes from the distances at the start and end parameters, combined by
        // LengthFromDistances.
        double start=spline.GetDistanceAtParameter(data.start_parameter);check();double end=spline.GetDistanceAtParameter(data.end_parameter);check();
        return SplineVerification.LengthFromDistances(start,end);
    }
}

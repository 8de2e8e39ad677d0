/*
 * Builds the ellipse an EllipseSpec should produce in the XY plane, checks that an ellipse
 * geometry is consistent with itself, and checks it against that expected ellipse. RequireMatch
 * first runs EllipseVerification.Verify on the actual geometry, then compares every field with
 * Expected's result to within Tolerance (1e-7), throwing DomainException on any difference. Verify
 * checks finite bounds, the radii against the axis lengths, that the axes are perpendicular, that
 * the normal is their cross product, the parameter interval, and that both endpoints lie on the
 * curve. EllipseGeometry carries the result under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Shared ellipse parameterization used for verification.</summary>
public static class EllipseCreation
{
    /// <summary>Endpoint is c + a cos(t) + b sin(t), with radius ratio b/a.</summary>
    public static EllipseGeometry Expected(EllipseSpec spec)
    {
        double[] major = [spec.MajorAxis.X, spec.MajorAxis.Y, 0];
        // The minor axis is the major axis turned +90° and scaled by the ratio. For example, major
        // (2,0) with ratio 0.5 gives minor (0,1), so major × minor points along the +Z normal
        // below.
        double[] minor = [-spec.MajorAxis.Y * spec.RadiusRatio, spec.MajorAxis.X * spec.RadiusRatio, 0];
        double[] center = [spec.Center.X, spec.Center.Y, 0];
        double a = Math.Sqrt(major[0]*major[0]+major[1]*major[1]);
        double[] Point(double t) => Enumerable.Range(0,3).Select(i => center[i] + major[i]*Math.Cos(t) + minor[i]*Math.Sin(t)).ToArray();
        // closed is true only when the sweep equals Math.Tau exactly, and the end parameter is
        // start plus sweep without any wrapping.
        return new EllipseGeometry(
            center,
            major,
            minor,
            a,
            a*spec.RadiusRatio,
            spec.RadiusRatio,
            [0,0,1],
            Point(spec.StartParameter),
            Point(spec.StartParameter + spec.SweepParameter),
            spec.StartParameter,
            spec.StartParameter + spec.SweepParameter,
            spec.SweepParameter == Math.Tau);
    }

    public static void RequireMatch(EllipseSpec spec, EllipseGeometry actual)
    {
        bool Near(double a, double b)=>Math.Abs(a-b)<=EllipseVerification.Tolerance;
        bool Point(double[] a,double[] b)=>a.Length==b.Length && a.Zip(b,Near).All(x=>x);
        // Verify runs first, so a malformed or non-finite geometry throws the generic Invalid
        // error before the field-by-field comparison.
        EllipseVerification.Verify(actual);
        EllipseGeometry expected=Expected(spec);
        // The mismatch error carries both the expected and the actual geometry as its detail
        // payload.
        if(!Point(actual.center,expected.center)||!Point(actual.major_axis,expected.major_axis)||!Point(actual.minor_axis,expected.minor_axis)||
           !Point(actual.normal,expected.normal)||!Point(actual.start_point,expected.start_point)||!Point(actual.end_point,expected.end_point)||
           !Near(actual.major_radius,expected.major_radius)||!Near(actual.minor_radius,expected.minor_radius)||!Near(actual.radius_ratio,expected.radius_ratio)||
           !Near(actual.start_parameter,expected.start_parameter)||!Near(actual.end_parameter,expected.end_parameter)||actual.closed!=expected.closed)
            throw new DomainException("NATIVE_ELLIPSE_MISMATCH","Constructed native ellipse differs from the requested WCS axes, ratio or parameter interval.",false,new{expected,actual});
    }
}

public sealed record EllipseGeometry(
    [property:JsonPropertyName("center")] double[] center,
    [property:JsonPropertyName("major_axis")] double[] major_axis,
    [property:JsonPropertyName("minor_axis")] double[] minor_axis,
    [property:JsonPropertyName("major_radius")] double major_radius,
    [property:JsonPropertyName("minor_radius")] double minor_radius,
    [property:JsonPropertyName("radius_ratio")] double radius_ratio,
    [property:JsonPropertyName("normal")] double[] normal,
    [property:JsonPropertyName("start_point")] double[] start_point,
    [property:JsonPropertyName("end_point")] double[] end_point,
    [property:JsonPropertyName("start_parameter")] double start_parameter,
    [property:JsonPropertyName("end_parameter")] double end_parameter,
    [property:JsonPropertyName("closed")] bool closed);

/// <summary>Validates that native axes, parameter interval, ratio and normal describe the same ellipse.</summary>
public static class EllipseVerification
{
    /// <summary>
    /// This tolerance is shared by RequireMatch and by every Near check in Verify.
    /// </summary>
    public const double Tolerance=1e-7;
    private static DomainException Invalid()=>new("NATIVE_ELLIPSE_MISMATCH","Native ellipse axes, parameters, endpoints or closed state are inconsistent or outside finite bounds.",false,null);
    private static double Length(double[] v)=>Math.Sqrt(v.Sum(x=>x*x));
    private static double[] Unit(double[] v)=>v.Select(x=>x/Length(v)).ToArray();
    private static bool Near(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=Tolerance;
    public static void Verify(EllipseGeometry e)
    {
        foreach(var v in new[]{e.center,e.major_axis,e.minor_axis,e.normal,e.start_point,e.end_point})
            if(v.Length!=3||v.Any(x=>!double.IsFinite(x)||Math.Abs(x)>1e9)) throw Invalid();
        // The ratio must lie in (0,1], so the minor radius never exceeds the major radius, and
        // each radius must match its axis length.
        if(!double.IsFinite(e.major_radius)||!double.IsFinite(e.minor_radius)||e.major_radius<=0||e.major_radius>1e9||
           e.minor_radius<=0||e.minor_radius>1e9||!double.IsFinite(e.radius_ratio)||e.radius_ratio<=0||e.radius_ratio>1
           ||!Near(e.major_radius,Length(e.major_axis))||!Near(e.minor_radius,Length(e.minor_axis))||
           !Near(e.minor_radius/e.major_radius,e.radius_ratio)||!Near(Length(e.normal),1))
            throw Invalid();
        double[] a=Unit(e.major_axis),b=Unit(e.minor_axis);
        // The dot product of the unit axes must be about zero, which means the axes are
        // perpendicular.
        if(!Near(a.Zip(b,(x,y)=>x*y).Sum(),0)) throw Invalid();
        double[] cross=[a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]];
        // The normal must equal (unit major) × (unit minor). With major (1,0,0) and minor (0,1,0)
        // this gives (0,0,1).
        if(!cross.Zip(e.normal,Near).All(x=>x)) throw Invalid();
        double diff=e.end_parameter-e.start_parameter;
        // Both parameters must lie within ±4π, and the sweep must be in (0, 2π+1e-9]. closed must
        // be true exactly when the sweep is within 1e-9 of Tau.
        if(!double.IsFinite(e.start_parameter)||!double.IsFinite(e.end_parameter)||Math.Abs(e.start_parameter)>4*Math.PI||
           Math.Abs(e.end_parameter)>4*Math.PI||!double.IsFinite(diff)
           ||diff<=0||diff>2*Math.PI+1e-9||e.closed!=(Math.Abs(diff-Math.Tau)<=1e-9)) throw Invalid();
        // The curve is evaluated with the same c + a cos(t) + b sin(t) form as Expected, but using
        // the actual geometry's own axes.
        double[] Point(double t)=>Enumerable.Range(0,3).Select(i=>e.center[i]+e.major_axis[i]*Math.Cos(t)+e.minor_axis[i]*Math.Sin(t)).ToArray();
        if(!Point(e.start_parameter).Zip(e.start_point,Near).All(x=>x)||!Point(e.end_parameter).Zip(e.end_point,Near).All(x=>x)) throw Invalid();
    }

    /// <summary>
    /// Returns end − start, and requires start ≥ 0 and a strictly positive length. For example,
    /// (2,5) returns 3, while (5,5) throws.
    /// </summary>
    public static double LengthFromDistances(double start,double end)
    {
        double length=end-start;
        if(!double.IsFinite(start)||!double.IsFinite(end)||!double.IsFinite(length)||start<0||length<=0) throw Invalid();
        return length;
    }
}

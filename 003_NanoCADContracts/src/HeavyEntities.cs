using System.Text.Json.Serialization;
namespace NanoCAD.Contracts;
/// <summary>Canonical first-class Spline entity spec for B-spline specialization with native source binding.</summary>
public sealed record CurveSplineSpec408(string SourceHandle, string LayerName) : EntitySpec("Spline", LayerName)
{
    /// <summary>Always `native_curve`.</summary>
    public string Construction => "native_curve";
}
/// <summary>Canonical caller-instantiated latest-revision typed spline fit data.</summary>
public sealed record CurveSplineFit445(int degree, double[][] points, double fit_tolerance, bool tangents_exist, double[] start_tangent, double[] end_tangent, string knot_parameterization);

/*
 * Converts a native spline inspection into a flat, serializable contract record. It copies the
 * spline definition and entity flags field for field, rebuilds the fit data as a contract record
 * when the native inspection carries it, and stamps a fixed observation-scope string naming where
 * the values came from.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record CurveSplineGeometry445(
    int degree,
    bool rational,
    bool periodic,
    bool closed,
    bool planar,
    bool has_fit_data,
    double[][] control_points,
    double[] knots,
    double[] weights,
    double? control_point_tolerance,
    double knot_tolerance,
    double start_parameter,
    double end_parameter,
    double[] start_point,
    double[] end_point,
    CurveSplineFit445? fit_data,
    string? fit_data_unavailable_reason,
    string observation_scope,
    NativeSplineEntityObservation342? entity_definition = null)
{
    /// <summary>
    /// Every field is copied across unchanged except the fit data, which becomes null whenever the
    /// native inspection has none; the unavailable-reason string is passed through either way, so
    /// callers can still see why fit data is missing.
    /// </summary>
    public static CurveSplineGeometry445 FromNative(NativeSplineGeometry342 value) => new(
        value.degree,
        value.rational,
        value.periodic,
        value.closed,
        value.planar,
        value.has_fit_data,
        value.control_points,
        value.knots,
        value.weights,
        value.control_point_tolerance,
        value.knot_tolerance,
        value.start_parameter,
        value.end_parameter,
        value.start_point,
        value.end_point,
        value.native_inspection.fit_data is { } fit
            ? new(fit.degree, fit.points, fit.fit_tolerance, fit.tangents_exist,
                fit.start_tangent, fit.end_tangent, fit.knot_parameterization)
            : null,
        value.native_inspection.fit_data_unavailable_reason,
        "native_DbSpline_reported_definition_and_entity_flags",
        value.native_inspection.entity_definition);
}

/*
 * Immutable records describe a native curve or spline as observed, pairing values such as length
 * and plane with reason strings.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Record equality compares the point arrays by reference, so observations with equal coordinates
/// in separate arrays are not equal.
/// </summary>
public sealed record NativeCurveObservation342(
    string curve_token,
    string runtime_type,
    double start_parameter,
    double end_parameter,
    bool closed,
    bool planar,
    double[] start_point,
    double[] end_point,
    double? length,
    string length_unavailable_reason,
    NativeCurvePlane342 plane,
    string plane_unavailable_reason,
    string inspection_scope);

public sealed record NativeSplineFit342(
    int degree,
    double[][] points,
    double fit_tolerance,
    bool tangents_exist,
    double[] start_tangent,
    double[] end_tangent,
    string knot_parameterization);

public sealed record NativeSplineEntityObservation342(
    int degree,
    int control_point_count,
    bool rational,
    bool closed);

/// <summary>
/// The fit data is nullable and has its own unavailable reason, while the entity definition is
/// nullable with no reason field.
/// </summary>
public sealed record NativeSplineInspection342(
    string scope,
    NativeCurvePlane342 plane,
    string plane_unavailable_reason,
    NativeSplineFit342? fit_data,
    string fit_data_unavailable_reason,
    string fit_constraints_scope,
    string edit_support_scope,
    NativeSplineEntityObservation342? entity_definition);

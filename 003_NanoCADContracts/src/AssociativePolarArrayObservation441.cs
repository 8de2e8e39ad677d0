/*
 * Immutable record holding one observed state of an associative polar array: its count, rows,
 * levels, angles, spacing and placement.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Record equality compares the array members by reference, so two observations with equal
/// coordinates are not equal.
/// </summary>
public sealed record AssociativePolarArrayObservation441(
    string array_token,
    string kind,
    string array_handle,
    string[] source_handles,
    int count,
    int rows,
    int levels,
    double radius,
    double start_angle_degrees,
    double angle_step_degrees,
    double fill_angle_degrees,
    bool rotate_items,
    double row_spacing,
    double level_spacing,
    double row_elevation,
    double[] native_base_point,
    double[] base_normal,
    double[] position_wcs,
    double[] scale_factors,
    double rotation,
    string driver_expression_observation
);

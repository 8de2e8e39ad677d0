/*
 * Immutable positional records describe an associative rectangular array: its observed grid layout
 * and placement, a per-array change entry, and the outcome of a write that pairs generic entity
 * lists with those array changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// No length is enforced on the vector arrays, and no sign is enforced on the counts or spacings.
/// </summary>
public sealed record AssociativeRectangularArrayObservation431(
    string array_token,
    string kind,
    string array_handle,
    string[] source_handles,
    int columns,
    int rows,
    int levels,
    double column_spacing,
    double row_spacing,
    double level_spacing,
    double row_elevation,
    double axes_angle,
    double[] x_axis_direction,
    double[] y_axis_direction,
    double[] base_normal,
    double[] position_wcs,
    double[] scale_factors,
    double rotation,
    string driver_expression_observation,
    string axes_angle_unit,
    string y_axis_direction_unavailable_reason);

/// <summary>
/// The parameters property is typed as object, so its shape may differ per operation.
/// </summary>
public sealed record AssociativeArrayChange431(
    string operation,
    EntityRef array,
    EntityRef[] selected_sources,
    EntityRef[] native_sources,
    bool associative,
    object? parameters);

/// <summary>
/// The associative_array_changes entries sit alongside the plain modified, erased and created
/// lists.
/// </summary>
public sealed record AssociativeArrayWriteResult431(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    AssociativeArrayChange431[] associative_array_changes);

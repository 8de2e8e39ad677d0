/*
 * Groups an associative path array's layout settings, handles and geometry into one immutable
 * positional record, linked to a path-binding observation and optional item and evaluation
 * observations.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// The last two parameters default to null, so callers may omit them; array members compare by
/// reference under record equality.
/// </summary>
public sealed record AssociativePathArrayObservation441(string array_token, string kind, string array_handle, string[] source_handles, string path_handle, int count, int rows, int levels, double item_spacing, string method, bool align_items, double start_offset, double end_offset, double row_spacing, double level_spacing, double row_elevation, double[] native_base_point, double[] base_normal, double[] position_wcs, double[] scale_factors, double rotation, string path_direction_observation, string driver_expression_observation, AssociativePathBindingObservation441 path_binding_observation, AssociativeArrayItemsObservation446 item_geometry_observation = null, AssociativeArrayEvaluationObservation446 evaluation_observation = null);

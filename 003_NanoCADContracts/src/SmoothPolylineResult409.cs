/*
 * Records for the result of fitting a smooth polyline: one fit record per entity, with source
 * hash, error statistics, line and arc counts and corner indices, plus optional per-point samples.
 * System.Text.Json writes the snake_case parameter names unchanged as property names, and leaves
 * samples out of the output when they are null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Links one source point to a segment and a parameter on that segment, and gives its distance.
/// </summary>
public sealed record SmoothPolylineSample409(
    int source_index,
    int segment_index,
    double segment_parameter,
    double distance);

public sealed record SmoothPolylineFit409(
    int entity_index,
    string method,
    string source_kind,
    string source_sha256,
    int source_point_count,
    double fit_tolerance,
    string sample_error_metric,
    double numerical_resolution,
    double maximum_sample_distance,
    double rms_sample_distance,
    double largest_source_chord,
    double maximum_smooth_join_angle,
    int line_count,
    int arc_count,
    bool closed,
    int[] corner_indices,
    int[] corner_vertex_indices,
    bool retained_source_link,
    string coordinate_frame,
    string native_candidate_rejection,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SmoothPolylineSample409[]? samples);

/*
 * Declares immutable records for System.Text.Json that report the outcome of a model parameter
 * change, with optional dimension readings. Optional result fields are nullable and are left out
 * of the written JSON when null, while null fields of ParameterDimensionReading are still written.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The last five positional parameters default to null, so callers may omit them; the property:
/// target puts JsonIgnore on the generated property rather than on the constructor parameter.
/// </summary>
public sealed record ModelParameterResult(
    string operation_id, string status, bool replayed, EntityRef body_ref, string feature_id,
    string variable_id, string previous_expression, string expression, double value,
    string value_unit, double volume, string undo_history,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelParameterChange[]? parameter_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EntityRef[]? rebuilt_bodies = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? owner_kind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? sketch_id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? constraint_id = null)
{
    /// <summary>
    /// These are init-only, so they can be set only in an object initializer or a with expression;
    /// null omits the field, unlike false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? model_healthy { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? downstream_values_changed { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ParameterDimensionObservation[]? observed_dimensions { get; init; }
}

// Optional read-only evidence. It cannot create, heal, select, or mutate.
public sealed record ParameterDimensionReading(
    string layout_record_handle, string view_handle, string source_body_handle,
    double? sheet_length,
    string? sheet_length_unavailable_reason,
    double? projected_model_length,
    double? view_scale_denominator,
    double? native_measurement_factor, double? native_nominal_length,
    bool? native_value_is_valid,
    string? nominal_vs_projected_model,
    string? factor_vs_view_scale,
    string text_mode);

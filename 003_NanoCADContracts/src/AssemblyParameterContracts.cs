/*
 * Immutable records carrying parameter and dimension change data for System.Text.Json
 * serialization, where optional members are left out of the written JSON while null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ParameterDimensionObservation(string dimension_handle,string association_status,ParameterDimensionReading previous,ParameterDimensionReading current,string unavailable_code);
/// <summary>
/// Pairs each previous expression and value with its new one; the trailing optional parameters
/// default to null and are then omitted when serialized.
/// </summary>
public sealed record ModelParameterChange(
    string variable_id,
    string feature_id,
    string previous_expression,
    string expression,
    double previous_value,
    double value,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? value_unit=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] EntityRef? body_ref=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? owner_kind=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? sketch_id=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? constraint_id=null)
{
    /// <summary>
    /// Settable only through an object initializer, not the constructor, and also omitted while
    /// null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public HoleNativeControlEffect? native_control_effect { get; init; }
}
public sealed record HoleNativeShapeChange(string field,double previous_value,double value);
/// <summary>
/// shape_changes holds one previous and new value pair per named field.
/// </summary>
public sealed record HoleNativeControlEffect(uint native_value_category,int native_extent,string value_unit,HoleNativeShapeChange[] shape_changes,string scope);

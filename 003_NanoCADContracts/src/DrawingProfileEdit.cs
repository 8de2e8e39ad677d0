#nullable enable
using System;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Public Story 8 drawing-profile edit carrier. The existing Story 7 identity
/// arguments keep their ordinal positions; the Story 8 geometry update fields
/// are appended and may be omitted by non-geometry operations.
/// </summary>
public sealed record DrawingProfileEdit(
    string Action,
    string[] Targets,
    SketchConstraintSpec[]? Constraints = null,
    string? ConstraintId = null,
    string? ExpectedExpression = null,
    double? ExpectedValue = null,
    double? Value = null,
    double? Distance = null,
    string? Direction = null,
    string? Name = null,
    string? VariableId = null,
    string? ExpectedName = null,
    string? Expression = null,
    string? AxisHandle = null,
    // Existing v2.2 SDK wire fields are preserved by exact order and values.
    // Story 8 geometry payload uses the following appended fields.
    string[]? ConstraintIds = null,
    double? AngleDegrees = null,
    SketchPlaneSpec? Workplane = null) : EditSpec(Action, Targets)
{
    /// <summary>
    /// Declared as an init-only property instead of a positional parameter, so the ordinal
    /// positions of the positional arguments stay unchanged. Null means no motion list was
    /// supplied.
    /// </summary>
    public SketchMobilityMotion[]? PreserveMotion { get; init; }
    /// <summary>
    /// Non-nullable, so a payload that omits it reads as false, and an explicit false cannot be
    /// told apart from an absent field. Callers that need the check must set it to true.
    /// </summary>
    public bool RequireVerifiedConstraints { get; init; }
}

/// <summary>Strict per-variable response after an APPLY mutation.</summary>
public sealed record DrawingVariableChange(
    string variable_id,
    string name,
    string expression,
    double value,
    string value_unit);

/// <summary>
/// Strict per-constraint response. Pair offsets retain v2.2's single optional
/// external COG variable field; the optional segment indices are attached only
/// to corner distance-constraint-pair responses.
/// </summary>
public sealed record DrawingRelationChange(
    string constraint_id,
    string kind,
    string first_handle,
    string second_handle,
    string variable_id,
    double? value,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? third_handle = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? first_segment_index = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? second_segment_index = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? third_segment_index = null);

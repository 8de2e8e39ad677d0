/*
 * Describes a circle radius edit as a request record built on EditSpec, and the applied change as
 * a JSON-serializable result record.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Constraint-driven circle radius plan.</summary>
public sealed record DrawingCircleEdit(
    string Action,
    string[] Targets,
    double ExpectedRadius,
    double? Radius = null,
    string? ConstraintId = null,
    string? ExpectedExpression = null,
    double? Distance = null,
    string? Direction = null,
    string? Name = null) : EditSpec(Action, Targets)
{
    /// <summary>
    /// Declared outside the positional parameters, so it defaults to false unless set in an object
    /// initializer.
    /// </summary>
    public bool RequireVerifiedConstraints { get; init; }
}

/// <summary>
/// rebuilt_bodies and its entries may be null; both mobility reports are omitted from serialized
/// output when null.
/// </summary>
public sealed record DrawingCircleChange(
    string operation,
    EntityRef? source_ref,
    string constraint_id,
    string variable_id,
    double radius,
    EntityRef body_ref,
    string sketch_id,
    string? projection_id,
    string? feature_id,
    EntityRef?[]? rebuilt_bodies,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchMobilityReport? mobility = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchMobilityReport? mobility_after = null);

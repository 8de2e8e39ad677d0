using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Edit that sets one sketch constraint parameter to a new value.
/// </summary>
public sealed record ModelSketchConstraintParameterSpec379(
    string[] Targets,
    string SketchId,
    string ConstraintId,
    string ExpectedParameterToken,
    string ExpectedVariableId,
    double Value) : EditSpec("set_sketch_constraint_parameter", Targets);

/// <summary>
/// Read model with snake_case fields. The optional binding_scope field
/// defaults to null when it is not supplied.
/// </summary>
public sealed record ModelSketchConstraintParameterRead379(
    string constraint_id,
    bool eligible,
    string parameter_token,
    string unavailable_reason,
    string variable_id,
    string member_id,
    string kind,
    double? control_value,
    string control_value_unit,
    string variable_expression,
    string variable_host_id,
    JsonElement? circle_geometry,
    string[] profile_ids,
    string[] consumer_feature_ids,
    string effect_scope,
    JsonElement? binding_scope = null);

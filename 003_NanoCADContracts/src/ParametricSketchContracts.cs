/*
 * Records describing a request to add constraints to a sketch and the per-constraint change that
 * is reported back, with optional members left out of JSON when they are null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The third element and the three segment indexes are optional, so a two-element constraint
/// serializes without them.
/// </summary>
public sealed record SketchConstraintSpec(
    string Kind, string First, string Second, string FirstPoint, string SecondPoint,
    double? Value, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Third = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FirstSegmentIndex = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SecondSegmentIndex = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ThirdSegmentIndex = null);

/// <summary>
/// Passes the fixed kind "add_sketch_constraints" and the same Targets to the EditSpec base.
/// </summary>
public sealed record SketchConstraintsEdit(
    string[] Targets, string SketchId, SketchConstraintSpec[] Constraints,
    string? ExpectedBindingToken = null) : EditSpec("add_sketch_constraints", Targets)
{
    public SketchMobilityMotion[]? PreserveMotion { get; init; }
    /// <summary>
    /// Defaults to false when not set in an initializer.
    /// </summary>
    public bool RequireVerifiedConstraints { get; init; }
}

/// <summary>
/// Its snake_case parameter names become the property names.
/// </summary>
public sealed record SketchConstraintChange(string sketch_id, string constraint_id, string kind,
    string first_element_id, string second_element_id, string variable_id, double? value,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? third_element_id = null);

/*
 * Defines two immutable records for pattern edits on a model body. The first reports the outcome
 * of a pattern change, including its direction references, counts, steps and the volume before and
 * after. The second describes an edit to one pattern element as an EditSpec.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The property: target places each JsonIgnore on the generated property instead of the constructor
/// parameter, so the optional trailing members are left out of serialized output whenever they are
/// null.
/// </summary>
public sealed record ModelPatternChange(
    string operation,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string feature_id,
    string source_feature_id,
    EntityRef direction_x_ref,
    EntityRef direction_y_ref,
    int count_x,
    int count_y,
    double step_x,
    double step_y,
    double volume_before,
    double volume_after,
    bool source_representation_replaced,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? source_feature_ids = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? native_source_item_ids = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? source_binding_scope = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? previous_source_feature_ids = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? sources_retargeted = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ModelPatternDirectionBinding439? direction_x = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ModelPatternDirectionBinding439? direction_y = null);

/// <summary>
/// Hands the fixed operation name set_model_pattern_element and Targets to the EditSpec base, and
/// carries the Expected values alongside the element indices and the Suppressed value.
/// </summary>
public sealed record ModelPatternElementSpec(
    string[] Targets,
    string ExpectedLastItemId,
    string FeatureId,
    string ExpectedSourceFeatureId,
    int ExpectedCountX,
    int ExpectedCountY,
    double ExpectedStepX,
    double ExpectedStepY,
    int IndexX,
    int IndexY,
    bool ExpectedSuppressed,
    bool Suppressed) : EditSpec("set_model_pattern_element", Targets);

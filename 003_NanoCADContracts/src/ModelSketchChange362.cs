using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// One model sketch lifecycle change. The first eleven fields are always written; the others are
/// omitted from JSON when null.
/// </summary>
public sealed record ModelSketchChange362(
    int operation_index,
    string operation,
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string mc_document_id,
    string sketch_id,
    string sketch_token,
    string last_item_id,
    EntityRef[] source_refs,
    bool source_representation_replaced,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? profile_id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? profile_token = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? feature_id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelProfileOwnership348? profile_ownership = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] NativeSketchCreated385[]? native_objects = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchConstraintChange[]? constraint_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelSketchNativeSupport396? native_support = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? angle_variable_id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? angle_degrees = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EntityRef? axis_ref = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelProfileConsumed446[]? consumed_profiles = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchMobilityReport? mobility_plan = null);

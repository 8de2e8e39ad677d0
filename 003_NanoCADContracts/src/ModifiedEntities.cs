/*
 * Defines the immutable result an operation returns to describe what it changed in a drawing or
 * model, serialized with System.Text.Json. Eight members are always present: the operation id, a
 * status string, a replayed flag, the modified, erased and created entity references, the copy
 * mappings and an undo-history string. Every other member is an optional per-feature change list
 * that defaults to null. Null members are dropped from the written JSON, so a response carries
 * only the sections that were supplied.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The property: target puts each JsonIgnore on the property generated from that parameter rather
/// than on the constructor parameter, and that property is what the serializer reads when writing.
/// The eight required members carry no such attribute, so a null array there is written as JSON
/// null rather than left out. With default serializer options the JSON names are the parameter
/// names exactly as written, in snake_case. Record equality compares these arrays by reference, so
/// two results with equal contents but separate array instances are not equal.
/// </summary>
public sealed record ModifiedEntities(
    string operation_id,
    string status,
    bool replayed,
    EntityRef[] modified,
    EntityRef[] erased,
    EntityRef[] created,
    CopyMapping[] copies,
    string undo_history,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ContourMapping[]? contour_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelFeatureMapping[]? model_history_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelSketchChange[]? model_sketch_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchConstraintChange[]? sketch_constraint_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelParameterNameChange[]? model_parameter_names = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelUserVariableChange[]? model_variables_created = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DrawingCircleChange[]? drawing_circle_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DrawingProfileChange[]? drawing_profile_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelPlacementChange[]? model_placement_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ContourAssemblyMapping[]? contour_assembly_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelRevolutionChange[]? model_revolution_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelEdgeFeatureChange[]? model_edge_features = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelPatternChange[]? model_pattern_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelPatternElementChange[]? model_pattern_element_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelShellChange[]? model_shell_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelFeatureSuppressionChange[]? model_feature_suppression_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SolidSliceMapping[]? solid_slice_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SolidSeparationMapping[]? solid_separation_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelManufacturingChange[]? manufacturing_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SolidBooleanChange[]? solid_boolean_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RegionBooleanChange[]? region_boolean_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelFeatureRevolutionMapping[]? model_revolution_features = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MTextFormatChange[]? mtext_format_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ContourCornerResult343[]? contour_corner_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SolidStockChange353[]? solid_stock_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TableTopologyChange354[]? table_topology_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ToleranceFrameChange356[]? tolerance_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SolidImprintChange393[]? solid_imprint_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RepetitionResult407[]? repetition_results = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelSketchVisibilityChange436[]? model_sketch_visibility_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TextFormatChange442[]? text_format_changes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ModelBodyNameChange[]? model_body_names = null)
{
    // These four members sit outside the positional list, so they are set only through an object
    // initializer or a with expression, never through the constructor. Like the optional
    // parameters, they start null and are omitted from output while null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchMobilityReport? sketch_mobility_plan { get; init; }

    // Uses the same report type as sketch_mobility_plan, but the two are independent, and either
    // may be present without the other.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchMobilityReport? sketch_mobility_after { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DynamicBlockPropertyChange[]? dynamic_block_changes { get; init; }

    // The init accessor lets a with expression produce a copy holding a different array, but the
    // record cannot be reassigned after construction. The array elements themselves can still be
    // changed in place.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TableCellChange[]? table_cell_changes { get; init; }
}

/*
 * Records describing a request to change a model sketch's visibility, and the reported visibility
 * state of a sketch and its dimensions, with an unavailable_reason on each presentation.
 */
namespace NanoCAD.Contracts
{
    /// <summary>
    /// Passes the fixed operation name and Targets to the EditSpec base constructor.
    /// </summary>
    public sealed record ModelSketchVisibilitySpec436(
        string[] Targets,
        string SketchId,
        string ExpectedVisibilityToken,
        bool? SketchVisible,
        bool? DimensionsVisible,
        string[] ConstraintIds) : EditSpec("set_model_sketch_visibility", Targets);

    public sealed record ModelSketchDimensionPresentation436(
        string constraint_id,
        string dimension_id,
        double? native_visibility,
        bool? visible,
        string unavailable_reason);

    /// <summary>
    /// Sketch-level state, with per-constraint dimension entries in dimensions.
    /// </summary>
    public sealed record ModelSketchPresentation436(
        string sketch_id,
        string visibility_token,
        bool? in_edit_mode,
        double? native_visibility,
        bool? sketch_visible,
        bool? dimensions_visible,
        bool dimensions_complete,
        ModelSketchDimensionPresentation436[] dimensions,
        string unavailable_reason);
}

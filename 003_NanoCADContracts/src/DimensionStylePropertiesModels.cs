/*
 * Holds a dimension style's read properties; DimensionStyleMetadata.Validate checks them and
 * returns the same instance.
 */
namespace NanoCAD.Contracts;

public sealed record DimensionStyleProperties(
    bool is_dependent,
    double dimension_scale,
    double text_height,
    double arrow_size,
    DimensionVariables variables,
    DimensionReferences references,
    DimensionColors colors,
    DimensionLineweights lineweights,
    string annotative_state,
    int annotative_native_value,
    bool has_extension_dictionary,
    bool has_fields,
    bool has_xdata,
    bool family_name_candidate);

/// <summary>
/// Lineweights for dimension and extension lines, each checked against WeightMode.
/// </summary>
public sealed record DimensionLineweights(
    DimensionLineweight dimension,
    DimensionLineweight extension);

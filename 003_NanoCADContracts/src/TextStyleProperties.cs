namespace NanoCAD.Contracts;

/// <summary>
/// A <c>STYLE</c> fact set enriched with provisional eligibility classification — the
/// image of <c>styles_io::TextStyleProperties</c>. Sixteen fields in declaration order.
/// </summary>
public sealed record TextStyleProperties(
    bool is_dependent,
    string font_file,
    string big_font_file,
    double height,
    double width_factor,
    bool is_vertical,
    bool is_shape_file,
    TextFontDescriptor font_descriptor,
    double oblique_angle,
    int generation_flags,
    string annotative_state,
    int annotative_native_value,
    bool has_extension_dictionary,
    bool has_fields,
    TextFontMetadata font_metadata,
    StyleBaseEligibility base_eligibility);

/// <summary>
/// The provisional text-style base-eligibility classification: a text style is either
/// provisionally eligible as a base or carries reasons, as code strings, in the reasons array.
/// </summary>
public sealed record StyleBaseEligibility(
    bool eligible,
    string[] reasons);

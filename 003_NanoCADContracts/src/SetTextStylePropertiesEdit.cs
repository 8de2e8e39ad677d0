/*
 * Carries a request to change an existing text style's numeric properties.
 */
namespace NanoCAD.Contracts;

public sealed record SetTextStylePropertiesEdit(
    string Handle,
    string ExpectedName,
    TextStyleChanges Properties) : StructureEdit("set_text_style_properties");

/*
 * Records for a text-format edit request, for whether a text can be edited, and for the resulting
 * format values, shaped for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Every member defaults to null, so a caller can set only the properties it supplies.
/// </summary>
public sealed record TextFormatChanges442(
    string? TextStyleHandle = null,
    double? TextHeight = null,
    double? WidthFactor = null,
    double? Rotation = null,
    double? Oblique = null,
    string? HorizontalMode = null,
    string? VerticalMode = null,
    Point3? AnchorWcs = null,
    Point3? SecondAnchorWcs = null);

/// <summary>
/// Passes the fixed kind "set_text_format" and Targets on to the EditSpec base.
/// </summary>
public sealed record SetTextFormat442(
    string[] Targets,
    string TextToken,
    TextFormatChanges442 Properties) : EditSpec("set_text_format", Targets);

/// <summary>
/// unavailable_reason is left out of the written JSON when it is null.
/// </summary>
public sealed record TextEditing442(
    string text_token,
    bool editable,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? unavailable_reason = null);

/// <summary>
/// Unlike the request, every value here is non-nullable, and anchors are double arrays rather than
/// Point3.
/// </summary>
public sealed record TextFormatChange442(
    EntityRef source_ref,
    string text_token,
    EntityRef text_style_ref,
    double text_height,
    double width_factor,
    double rotation,
    double oblique,
    string horizontal_mode,
    string vertical_mode,
    double[] anchor_wcs,
    double[] second_anchor_wcs,
    string[] warnings);

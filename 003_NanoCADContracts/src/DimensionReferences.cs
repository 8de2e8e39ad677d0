/*
 * Immutable positional records describing a dimension's referenced dependencies, colors and
 * lineweight, whose snake_case parameters become the property names.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The @ prefix lets the keyword ref serve as a property name; ref, name and reason are nullable.
/// </summary>
public sealed record DimensionDependency(
    string target_kind,
    string state,
    EntityRef? @ref,
    string? name,
    string? reason);

/// <summary>
/// Holds exactly eight non-nullable dependencies, one per arrow, linetype and text style slot.
/// </summary>
public sealed record DimensionReferences(
    DimensionDependency arrow,
    DimensionDependency first_arrow,
    DimensionDependency second_arrow,
    DimensionDependency leader_arrow,
    DimensionDependency extension1_linetype,
    DimensionDependency extension2_linetype,
    DimensionDependency dimension_linetype,
    DimensionDependency text_style);

/// <summary>
/// Byte channels confine each component to 0 through 255.
/// </summary>
public sealed record DimensionRgb(
    byte red,
    byte green,
    byte blue);

public sealed record DimensionColor(
    string method,
    int native_value,
    short? aci,
    DimensionRgb? rgb,
    bool has_color_name,
    string? color_name,
    string? book_name);

public sealed record DimensionColors(
    DimensionColor dimension,
    DimensionColor @extension,
    DimensionColor text,
    DimensionColor text_fill);

public sealed record DimensionLineweight(
    string mode,
    int native_value);

/*
 * Immutable records describing multiline text formatting and its background fill, for JSON
 * serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record MTextFormatting(
    EntityRef text_style_ref,
    string line_spacing_style,
    double line_spacing_factor,
    string flow_direction,
    string column_type,
    MTextBackground background,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    MTextEditingMetadata? editing = null);

public sealed record MTextBackground(
    bool enabled,
    bool use_drawing_background,
    double scale_factor,
    object? color);

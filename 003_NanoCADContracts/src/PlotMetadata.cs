using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Plot configuration metadata.
/// </summary>
public sealed record PlotMetadata(
    [property: JsonPropertyName("configuration_name")] string configuration_name,
    [property: JsonPropertyName("canonical_media_name")] string canonical_media_name,
    [property: JsonPropertyName("style_sheet")] string style_sheet,
    [property: JsonPropertyName("settings_name")] string settings_name,
    [property: JsonPropertyName("view_name")] string view_name,
    [property: JsonPropertyName("paper_units_native_value")] int paper_units_native_value,
    [property: JsonPropertyName("rotation_native_value")] int rotation_native_value,
    [property: JsonPropertyName("type_native_value")] int type_native_value,
    [property: JsonPropertyName("paper_size")] double[]? paper_size,
    [property: JsonPropertyName("origin")] double[]? origin,
    [property: JsonPropertyName("paper_margins_min")] double[]? paper_margins_min,
    [property: JsonPropertyName("paper_margins_max")] double[]? paper_margins_max,
    [property: JsonPropertyName("window_min")] double[]? window_min,
    [property: JsonPropertyName("window_max")] double[]? window_max,
    [property: JsonPropertyName("use_standard_scale")] bool use_standard_scale,
    [property: JsonPropertyName("standard_scale_type_native_value")] int standard_scale_type_native_value,
    [property: JsonPropertyName("standard_scale")] double standard_scale,
    [property: JsonPropertyName("custom_scale_numerator")] double custom_scale_numerator,
    [property: JsonPropertyName("custom_scale_denominator")] double custom_scale_denominator,
    [property: JsonPropertyName("centered")] bool centered,
    [property: JsonPropertyName("print_lineweights")] bool print_lineweights,
    [property: JsonPropertyName("scale_lineweights")] bool scale_lineweights,
    [property: JsonPropertyName("plot_plot_styles")] bool plot_plot_styles);

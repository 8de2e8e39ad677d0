using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Layout metadata.
/// </summary>
public sealed record LayoutProperties(
    [property: JsonPropertyName("tab_order")] int tab_order,
    [property: JsonPropertyName("is_model")] bool is_model,
    [property: JsonPropertyName("block_record")] EntityRef? block_record,
    [property: JsonPropertyName("tab_selected")] bool tab_selected,
    [property: JsonPropertyName("limits_min")] double[]? limits_min,
    [property: JsonPropertyName("limits_max")] double[]? limits_max,
    [property: JsonPropertyName("plot")] PlotMetadata? plot);

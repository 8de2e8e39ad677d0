namespace NanoCAD.Contracts;

/// <summary>Consolidated cell format patch (all properties optional; one container).</summary>
/// <remarks>AI-agent rule: if a property is null here it stays unchanged; concrete values are applied.
/// This structure supports alignment, text, colors, backgrounds and grid styles for the edited range.</remarks>
/// <param name="Alignment">Cell alignment — null = unchanged</param>
/// <param name="TextHeight">Text height in drawing units — null = unchanged</param>
/// <param name="TextStyleHandle">Text style object handle — null = unchanged</param>
/// <param name="ColorAci">Color index 0..256 — null = unchanged</param>
/// <param name="ColorRgb">True color — null = unchanged</param>
/// <param name="Background">Background fill — null = unchanged</param>
/// <param name="Grids">Per-line grid styles — null = unchanged</param>
public sealed record TableCellFormatChanges(
    string Alignment,
    double? TextHeight,
    string TextStyleHandle,
    int? ColorAci,
    RgbColor ColorRgb = null,
    TableCellBackgroundChanges Background = null,
    TableGridFormatChanges[] Grids = null
);

/*
 * Declares two immutable records: a rectangular table cell range whose JSON property names are
 * snake_case, and a background change carrying a None flag plus optional ACI or RGB colors.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record TableCellRangeSpec(
  [property: JsonPropertyName( "top_row" )] int TopRow,
  [property: JsonPropertyName( "left_column" )] int LeftColumn,
  [property: JsonPropertyName( "bottom_row" )] int BottomRow,
  [property: JsonPropertyName( "right_column" )] int RightColumn
);

public sealed record TableCellBackgroundChanges(
  bool None,
  int? ColorAci = null,
  RgbColor? ColorRgb = null
);

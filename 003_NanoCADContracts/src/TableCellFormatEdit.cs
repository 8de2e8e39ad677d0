namespace NanoCAD.Contracts;

/// <summary>Per-cell table format edit patch (alignment, text height, text style, color, background, grids).</summary>
/// <param name="Row">Target row.</param>
/// <param name="Column">Target column.</param>
/// <param name="Properties">The format patch to apply at that cell (null = unchanged).</param>
public sealed record TableCellFormatEdit(int Row, int Column, TableCellFormatChanges Properties);

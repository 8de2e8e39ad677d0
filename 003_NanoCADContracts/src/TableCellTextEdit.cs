namespace NanoCAD.Contracts;

/// <summary>Per-cell table text edit.</summary>
/// <param name="Row">Row within table to update text in exactly this cell.</param>
public sealed record TableCellTextEdit(int Row, int Column, string Text);

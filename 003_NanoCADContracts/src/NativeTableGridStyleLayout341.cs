/*
 * Records describing a grid-line layout edit: per-cell grid lines with optional style and double
 * spacing, sent as an edit spec for a table token.
 */
namespace NanoCAD.Contracts;

public sealed record TableGridLineLayout341(
    string Line,
    string? LineStyle = null,
    double? DoubleSpacing = null);

public sealed record TableGridCellLayout341(
    int Row,
    int Column,
    TableGridLineLayout341[] Grids);

public sealed record TableGridLayoutEdit341(
    string Kind,
    string[] Targets,
    string TableToken,
    TableGridCellLayout341[] Cells) : EditSpec(Kind, Targets);

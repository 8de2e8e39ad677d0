/*
 * Holds a table entity's position, cell text rows, row and column sizes, style and layer.
 */
using System.Text.Json;


namespace NanoCAD.Contracts;

public sealed record TableSpec(
    Point2 Position,
    string[][] Cells,
    double RowHeight,
    double ColumnWidth,
    string TableStyle,
    string LayerName) : EntitySpec("Table", LayerName);

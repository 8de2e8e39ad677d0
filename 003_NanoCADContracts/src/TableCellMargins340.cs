/*
 * Holds optional cell margins; null leaves a side unspecified.
 */
namespace NanoCAD.Contracts;

public sealed record TableCellMargins340(
    double? Top = null,
    double? Left = null,
    double? Bottom = null,
    double? Right = null);

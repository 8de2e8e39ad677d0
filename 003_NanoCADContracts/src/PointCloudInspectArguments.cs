/*
 * Inspect arguments record; PageSize defaults to 100 and Cursor to null.
 */
namespace NanoCAD.Contracts;

public sealed record PointCloudInspectArguments(
    Arguments Read,
    string Mode,
    int PageSize = 100,
    string? Cursor = null);

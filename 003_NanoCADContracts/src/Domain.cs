/*
 * Declares a generic page of snapshot results and the edit spec for boolean solid operations.
 */
namespace NanoCAD.Contracts;

public sealed record SnapshotPage<T>(T[] items, int total_count, int returned_count, bool complete, string? next_cursor, string selection_revision);
public sealed record SolidBooleanEditSpec(string[] Targets, string Operator, string[] ToolHandles) : EditSpec("boolean_solid", Targets);

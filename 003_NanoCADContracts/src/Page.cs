/*
 * One page of entity summaries with returned count and completion flag; total count, next cursor
 * and selection revision may be null.
 */
namespace NanoCAD.Contracts
{
    public sealed record Page(EntitySummary[] items, int? total_count, int returned_count, bool complete, string? next_cursor, string? selection_revision);
}

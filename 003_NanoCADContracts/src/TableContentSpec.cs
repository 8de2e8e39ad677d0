/*
 * Defines a table-contents edit request and replays its actions against a per-cell inventory of
 * content slots to predict the final slot order. Plan takes a row-major flat array of cells, each
 * listing slot ids, copies it, and applies each action in sequence. Every index is checked against
 * the state reached at that step, not the initial one.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record TableContentAction364(
    string Action,
    int Row,
    int Column,
    int ContentIndex,
    string? DataType = null,
    string? UnitType = null,
    JsonElement? Value = null,
    string? DataFormat = null,
    double? Rotation = null,
    double? Scale = null,
    int? DestinationIndex = null,
    string? ContentLayout = null,
    double? TextHeight = null,
    string? TextStyleHandle = null,
    int? ColorAci = null,
    RgbColor? ColorRgb = null,
    TableCellFormatChanges? CellFormat = null,
    string? BlockHandle = null,
    bool? AutoFit = null,
    TableBlockAttributeValue384[]? BlockAttributes = null,
    string? AttributeDefinitionHandle = null,
    string? AttributeValue = null);

public sealed record TableContentsEditing364(
    string Kind,
    string[] Targets,
    string ContentsToken,
    TableContentAction364[] Actions) : EditSpec(Kind, Targets);

public static class TableContentSequence364
{
    public static int[][] Plan(int[][] initial, int columns, IReadOnlyList<TableContentAction364> actions, Action cancel)
    {
        // Row count is initial.Length / columns, so only whole rows are accepted: 6 cells with 3
        // columns gives 2 rows, while 7 cells throws.
        if (columns <= 0 || initial.Length % columns != 0)
            throw new DomainException("INVALID_ARGUMENT", "Native contents plan requires a complete rectangular cell inventory.");
        // Works on list copies so the caller's arrays stay unchanged.
        var slots = initial.Select(static slots => slots.ToList()).ToArray();
        for (var index = 0; index < actions.Count; index++)
        {
            // Gives the caller a hook before each action.
            cancel();
            var action = actions[index];
            if (action.Column < 0 || action.Row < 0 || action.ContentIndex < 0 ||
                action.Column >= columns || action.Row >= initial.Length / columns)
                throw new DomainException("CELL_OUT_OF_RANGE", "Selected native Table cell is outside its current topology.", false,
                    new { actionIndex = index, action.Row, action.Column });
            // Row-major lookup: row 1, column 2 with 3 columns selects cell 5.
            var cellSlots = slots[action.Row * columns + action.Column];
            // Layout and format actions leave the slot sequence as is, so they skip the content
            // index check.
            if (action.Action is "set_layout" or "set_cell_format") continue;
            var insert = action.Action is "insert_value" or "insert_block";
            // Inserts may append at Count, while other actions need an existing slot: with 2
            // slots, inserts accept 0 to 2 and the others accept 0 to 1.
            if (action.ContentIndex > (insert ? cellSlots.Count : cellSlots.Count - 1))
                throw new DomainException("CONTENT_OUT_OF_RANGE", "Content index is outside the native slot sequence at this action.", false,
                    new { actionIndex = index, action.Row, action.Column, action.ContentIndex, count = cellSlots.Count });
            // A slot inserted by action 3 is recorded as -4, tying it to its action.
            if (insert) cellSlots.Insert(action.ContentIndex, -1 - index);
            else if (action.Action == "delete") cellSlots.RemoveAt(action.ContentIndex);
            else if (action.Action == "move")
            {
                var destinationIndex = action.DestinationIndex!.Value;
                if (destinationIndex < 0 || destinationIndex >= cellSlots.Count)
                    throw new DomainException("CONTENT_OUT_OF_RANGE", "Move destination must be an existing index in the same cell before removal.", false,
                        new { actionIndex = index, destinationIndex, count = cellSlots.Count });
                // Removal happens before insertion: moving index 0 to 2 in [a,b,c] gives [b,c,a].
                var slot = cellSlots[action.ContentIndex];
                cellSlots.RemoveAt(action.ContentIndex);
                cellSlots.Insert(destinationIndex, slot);
            }
        }
        return slots.Select(static slots => slots.ToArray()).ToArray();
    }
}

/*
 * Immutable record holding one operation's observed cell values for a referenced table.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record TableCellChange(
    int operation_index,
    EntityRef source,
    string table_token,
    ObservedTableCell[] cells);

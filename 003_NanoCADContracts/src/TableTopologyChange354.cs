/*
 * Immutable record of one table topology operation, giving the table's row and column counts
 * before and after, plus the affected formulas.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record TableTopologyChange354(
    int operation_index,
    EntityRef source,
    string operation,
    int index,
    int count,
    int before_rows,
    int before_columns,
    int rows,
    int columns,
    string table_token,
    TableFormulaTopologyChange354[] formulas,
    string reference_policy,
    string evaluated_values);

/*
 * Immutable record pairing a cell's before and after position with its formula states.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// native_value is a raw JsonElement, so it can hold any kind of JSON value.
/// </summary>
public sealed record TableFormulaTopologyChange354(
    int before_row,
    int before_column,
    int row,
    int column,
    string action,
    string before_formula,
    string planned_formula,
    string formula,
    string data_type,
    string unit_type,
    JsonElement native_value,
    string evaluation_unavailable_reason);

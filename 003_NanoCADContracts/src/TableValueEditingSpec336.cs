/*
 * Turns one JSON edit request against a single native table into a TableValueEditingSpec, either
 * typed scalar edits to cells or a table style assignment. Parse reads the operation first,
 * because that choice decides which fields Shape allows. It then checks the table_token and reads
 * either the style handle or the cell array. The helpers Required, Shape, Text and Index throw
 * INVALID_ARGUMENT errors whose path names the exact failing field. Batch is a separate check over
 * a whole operation list: it requires any such spec to be the only edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record TableNumericCellEdit(int Row, int Column, string DataType, string UnitType, JsonElement Value,
    string DataFormat);

/// <summary>
/// Exactly one of Cells or TableStyleHandle is filled in, depending on the operation; the other
/// stays null.
/// </summary>
public sealed record TableValueEditingSpec(string Kind, string[] Targets, string TableToken,
    TableNumericCellEdit[]? Cells = null, string? TableStyleHandle = null) : EditSpec(Kind, Targets);

public static class TableValueEditingValidation336
{
    public static readonly string[] Operations = ["set_table_cell_value", "set_table_style"];
    /// <summary>
    /// Each lookup in these lists is ordinal and case-sensitive, so "double" or "unitless" is
    /// rejected.
    /// </summary>
    public static readonly string[] DataTypes = ["String", "Long", "Double"];
    public static readonly string[] UnitTypes =
        ["Unitless", "Distance", "Area", "Volume", "Angle", "Currency", "Percentage"];

    public static bool Handles(string operation) => Operations.Contains(operation, StringComparer.Ordinal);

    /// <summary>
    /// The message is prefixed with the path, for example "edit.cells[1].row: Expected nonnegative
    /// native integer index.".
    /// </summary>
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", $"{path}: {message}", false, path);

    private static JsonElement Required(JsonElement value, string name, string path)
    {
        if (!value.TryGetProperty(name, out var result)) throw Invalid($"{path}.{name}", "Required field.");
        return result;
    }

    /// <summary>
    /// Shape only rejects fields outside the allowed list and repeated names; presence is enforced
    /// separately by Required.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || !allowed.Contains(property.Name, StringComparer.Ordinal))
                throw Invalid($"{path}.{property.Name}", "Unknown or duplicate field.");
    }

    private static string Text(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String) throw Invalid(path, "Expected string.");
        string result;
        try
        {
            result = value.GetString()!;
        }
        catch (InvalidOperationException)
        {
            throw Invalid(path, "Invalid Unicode scalar text.");
        }
        // char.IsControl also catches tab, newline and carriage return, so multi-line text fails
        // here.
        if (result.Any(char.IsControl))
            throw Invalid(path, "Control characters are not native scalar format text.");
        return result;
    }

    private static int Index(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < 0)
            throw Invalid(path, "Expected nonnegative native integer index.");
        return result;
    }

    public static TableValueEditingSpec Parse(JsonElement input, string path, string[] handles)
    {
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Select one existing native Table.");
        var operation = Text(Required(input, "operation", path), $"{path}.operation");
        if (!Handles(operation)) throw Invalid($"{path}.operation", "Unknown native table value operation.");
        // A style request carrying cells, or a cell request carrying table_style_handle, fails
        // here as an unknown field.
        Shape(input, path, operation == "set_table_style"
            ? ["operation", "handles", "table_token", "table_style_handle"]
            : ["operation", "handles", "table_token", "cells"]);
        var token = Text(Required(input, "table_token", path), $"{path}.table_token");
        // The token must be exactly 64 characters drawn only from 0-9 and A-F; a single lowercase
        // "a" fails.
        if (token.Length != 64 || token.Any(c => "0123456789ABCDEF".Contains(c) is false))
            throw Invalid($"{path}.table_token", "Use the exact current uppercase table_token from " +
                                                   "inspect_objects geometry.editing.");
        // The style branch returns before cells is read, so it carries no cell edits.
        if (operation == "set_table_style") return new(operation, handles, token, null,
            Validation.NormalizeHandle(Text(Required(input, "table_style_handle", path),
                $"{path}.table_style_handle")));
        var cells = Required(input, "cells", path);
        if (cells.ValueKind != JsonValueKind.Array || cells.GetArrayLength() == 0)
            throw Invalid($"{path}.cells", "Select at least one numeric cell.");
        var edits = new List<TableNumericCellEdit>();
        var seen = new HashSet<(int Row, int Column)>();
        var itemIndex = 0;
        foreach (var item in cells.EnumerateArray())
        {
            // The counter builds per-element paths such as "edit.cells[2]", so errors point at the
            // offending element.
            var p = $"{path}.cells[{itemIndex++}]";
            Shape(item, p, "row", "column", "data_type", "unit_type", "value", "data_format");
            var row = Index(Required(item, "row", p), $"{p}.row");
            var column = Index(Required(item, "column", p), $"{p}.column");
            if (!seen.Add((row, column))) throw Invalid(p, "Duplicate selected cell.");
            var dataType = Text(Required(item, "data_type", p), $"{p}.data_type");
            var unitType = Text(Required(item, "unit_type", p), $"{p}.unit_type");
            if (!DataTypes.Contains(dataType, StringComparer.Ordinal))
                throw Invalid($"{p}.data_type", "Expected native String, Long (Int32) or Double.");
            if (!UnitTypes.Contains(unitType, StringComparer.Ordinal))
                throw Invalid($"{p}.unit_type", "Select one published scalar native unit type; no combined flags.");
            var scalar = Required(item, "value", p);
            // String cells are checked by TableEditingValidation.Literal and must use Unitless;
            // "String" with "Area" fails.
            if (dataType == "String")
            {
                TableEditingValidation.Literal(scalar, $"{p}.value");
                if (unitType != "Unitless") throw Invalid($"{p}.unit_type", "Plain native strings require Unitless.");
            }
            else if (scalar.ValueKind != JsonValueKind.Number || (dataType == "Long" && !scalar.TryGetInt32(out _)) ||
                     (dataType == "Double" && (!scalar.TryGetDouble(out var number) || !double.IsFinite(number))))
                throw Invalid($"{p}.value", "Supply an Int32 for Long or a finite native Double; formatted strings " +
                                            "are not numeric values.");
            // data_format is required for every cell, including strings; it is only checked as
            // control-free text, and an empty string passes.
            var format = Text(Required(item, "data_format", p), $"{p}.data_format");
            // Clone keeps the value readable after the JsonDocument it came from is disposed.
            edits.Add(new TableNumericCellEdit(row, column, dataType, unitType, scalar.Clone(), format));
        }
        return new(operation, handles, token, [.. edits], null);
    }

    public static void Batch(IReadOnlyList<EditSpec> operations)
    {
        // A list without any of these specs passes at any length; a cell edit followed by a style
        // change (two entries) fails.
        if (operations.Any(edit => edit is TableValueEditingSpec) && operations.Count != 1)
            throw new DomainException("INVALID_OPERATION_ORDER", "Native table scalar values/style assignment must " +
                                                                 "be the sole operation; inspect the new table_token " +
                                                                 "after it.", false, null);
    }
}

/*
 * Validates a JSON request for the set_table_cell_formula operation and builds a
 * TableFormulaEditingSpec343 from it. Parse first enforces a closed object shape, then requires
 * exactly one handle, a 64-character uppercase hex token and a nonempty cells array. It then
 * checks each cell's fields, its uniqueness, its formula against NativeTableFormula343.Inspect,
 * and its unit type. Failures are INVALID_ARGUMENT errors whose message and payload carry the
 * caller's path prefix extended with the offending field, such as a cells[2].formula suffix. Batch
 * separately rejects any batch that mixes a formula edit with other operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Closed public-JSON formula edit while preserving native expressions.</summary>
public static class TableFormulaValidation343
{
    public const string Operation = "set_table_cell_formula";
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", path + ": " + message, false, new { path });
    private static JsonElement Required(JsonElement value, string name, string path) =>
        value.TryGetProperty(name, out var found) ? found : throw Invalid(path + "." + name, "Required field.");
    private static void Shape(JsonElement value, string path, params string[] allowed)
    {
        // Every property occurrence is enumerated, so a repeated name fails the HashSet add even
        // when that name is allowed.
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in value.EnumerateObject())
            if (!seen.Add(field.Name) || !allowed.Contains(field.Name, StringComparer.Ordinal))
                throw Invalid(path + "." + field.Name, "Unknown or duplicate field.");
    }
    private static string Text(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String) throw Invalid(path, "Expected string.");
        string result;
        try
        {
            result = value.GetString()!;
            // The byte count is unused; the strict encoder is there to throw on unpaired
            // surrogates, which become an invalid-text error.
            new UTF8Encoding(false, true).GetByteCount(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or EncoderFallbackException)
        {
            throw Invalid(path, "Invalid Unicode scalar text.");
        }
        // char.IsControl also matches tab, carriage return and line feed, so multi-line text is
        // rejected.
        if (result.Any(char.IsControl))
            throw Invalid(path, "Control characters are not native formula/format text.");
        return result;
    }
    private static int Index(JsonElement value, string path)
    {
        // Fractions such as 1.5, values above int.MaxValue and negatives all fail here.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var parsed) || parsed < 0)
            throw Invalid(path, "Expected nonnegative native cell index.");
        return parsed;
    }

    public static TableFormulaEditingSpec343 Parse(JsonElement input, string path, string[] handles)
    {
        Shape(input, path, "operation", "handles", "table_token", "cells");
        if (handles.Length != 1) throw Invalid(path + ".handles", "Select one existing native Table.");
        if (Text(Required(input, "operation", path), path + ".operation") != Operation)
            throw Invalid(path + ".operation", "Unknown formula operation.");
        var token = Text(Required(input, "table_token", path), path + ".table_token");
        // Lowercase hex digits fail because the allowed set is uppercase only.
        if (token.Length != 64 || token.Any(c => !"0123456789ABCDEF".Contains(c)))
            throw Invalid(path + ".table_token", "Use the current uppercase geometry.editing.table_token.");
        var cellsValue = Required(input, "cells", path);
        // A non-array value and an empty array get the same error.
        if (cellsValue.ValueKind != JsonValueKind.Array || cellsValue.GetArrayLength() == 0)
            throw Invalid(path + ".cells", "Select at least one native formula anchor.");
        var cells = new List<TableFormulaCellEdit343>();
        // Duplicates are keyed by position only, so the same cell listed twice fails even with
        // different formulas.
        var seen = new HashSet<(int, int)>();
        var index = 0;
        foreach (var cell in cellsValue.EnumerateArray())
        {
            // The index advances per element, so each error names the exact array position.
            var cellPath = path + ".cells[" + (index++) + "]";
            Shape(cell, cellPath, "row", "column", "formula", "unit_type", "data_format");
            var row = Index(Required(cell, "row", cellPath), cellPath + ".row");
            var column = Index(Required(cell, "column", cellPath), cellPath + ".column");
            if (!seen.Add((row, column))) throw Invalid(cellPath, "Duplicate selected cell.");
            var formula = Text(Required(cell, "formula", cellPath), cellPath + ".formula");
            // No cancel callback is passed, and a grammar DomainException is re-raised as
            // INVALID_ARGUMENT under the cell's formula path with its original message.
            try { NativeTableFormula343.Inspect(formula); }
            catch (DomainException ex) { throw Invalid(cellPath + ".formula", ex.Error.message); }
            var unitType = Text(Required(cell, "unit_type", cellPath), cellPath + ".unit_type");
            if (!TableValueEditingValidation336.UnitTypes.Contains(unitType, StringComparer.Ordinal))
                throw Invalid(cellPath + ".unit_type", "Choose one published native numeric unit; this is not an automatic unit conversion.");
            // data_format is optional and becomes null when absent; if present, it must pass the
            // same string checks as the formula.
            var format = cell.TryGetProperty("data_format", out var dataFormat)
                ? Text(dataFormat, cellPath + ".data_format") : null;
            cells.Add(new TableFormulaCellEdit343(row, column, formula, unitType, format));
        }
        // Kind is left at its default, so the spec reports the same operation name that Parse
        // accepted.
        return new TableFormulaEditingSpec343(handles, token, cells.ToArray());
    }

    public static void Batch(IReadOnlyList<EditSpec> operations)
    {
        // An empty list, or any list without a formula spec, passes; a formula spec is allowed
        // only as the single entry.
        if (operations.Any(o => o is TableFormulaEditingSpec343) && operations.Count != 1)
            throw new DomainException("INVALID_OPERATION_ORDER", "Native table formula edits must be the sole operation; read the current token after native reevaluation.", false);
    }
}

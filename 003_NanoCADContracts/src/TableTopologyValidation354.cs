/*
 * Checks requests to insert or delete table rows and columns, describes that workflow in a fixed
 * record, and parses the list of formula replacements that goes with it. Handles matches the four
 * operation names exactly. Describe returns the same constant text each time; it does no checking.
 * Parse reads a non-empty JSON array of objects, each with row, column and formula. Any failure
 * throws an INVALID_ARGUMENT DomainException carrying the caller's path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Every field except operations is one underscore-joined text clause, with several statements
/// separated by semicolons.
/// </summary>
public sealed record TableTopologyWorkflow354(string[] operations, string structural_references, string inserted_ranges,
    string removed_references, string formula_replacements, string inserted_values, string row_default_type_observation);

public static class TableTopologyValidation354
{
    public static bool Handles(string operation) =>
        operation is "insert_table_rows" or "insert_table_columns" or "delete_table_rows" or "delete_table_columns";

    public static TableTopologyWorkflow354 Describe() => new(
        ["insert_table_rows", "insert_table_columns", "delete_table_rows", "delete_table_columns"],
        "relative_and_dollar_anchored_A1_references_follow_retained_native_cells; dollar_flags_retained;" +
        " this_is_not_fill_shifting",
        "insertion_at_or_before_first_shifts_range; strictly_after_first_and_at_or_before_last_expands_range",
        "partial_aggregate_ranges_contract; removed_single_reference_or_entire_range_requires_explicit_replacement" +
        "_before_write",
        "formula_replacements_select_before_operation_retained_formula_anchors; expressions_use_final_table_" +
        "coordinates; types_units_and_unrequested_formats_retained",
        "values_is_the_explicit_plain_String_Unitless_matrix_for_new_cells; existing_numeric_and_formula_cells_" +
        "retained; dedicated_scalar_and_formula_edits_can_fill_new_cells",
        "legacy_Table_RowType_datatype_unit_getters_unavailable; actual_per_cell_types_units_values_formulas_and_" +
        "other_native_defaults_remain_observed");

    /// <summary>
    /// Row and column are the anchor's position before the operation, while the formula uses final
    /// coordinates; results keep the input order.
    /// </summary>
    public static TableFormulaReplacement354[] Parse(JsonElement value, string path)
    {
        // Every error reports the path of the whole array, not the failing item's index, so a
        // message cannot tell which element was rejected.
        DomainException Invalid(string message) => new("INVALID_ARGUMENT", message, false, path);
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
            throw Invalid("Select at least one retained before-operation formula anchor.");
        var replacements = new List<TableFormulaReplacement354>();
        var seen = new HashSet<(int Row, int Column)>();
        foreach (var item in value.EnumerateArray())
        {
            // A value fails if it is missing, not a number, a fraction such as 1.5, outside Int32
            // range, or negative.
            int Index(string key)
            {
                if (!item.TryGetProperty(key, out var node) || node.ValueKind != JsonValueKind.Number ||
                    !node.TryGetInt32(out var number) || number < 0)
                    throw Invalid("Use nonnegative before-operation cell indices.");
                return number;
            }
            if (item.ValueKind != JsonValueKind.Object)
                throw Invalid("Expected formula replacement object.");
            var fields = new HashSet<string>(StringComparer.Ordinal);
            // Unknown or repeated names are rejected before any lookup, so a property read can
            // never pick between two copies of the same field.
            foreach (var property in item.EnumerateObject())
                if (!new[] { "row", "column", "formula" }.Contains(property.Name) || !fields.Add(property.Name))
                    throw Invalid("Unknown or duplicate formula replacement field.");
            var row = Index("row");
            var column = Index("column");
            // Anchors must be unique by the (row, column) pair: {row 2, column 1} given twice
            // fails on the second, while {2,1} and {1,2} are both accepted.
            if (!seen.Add((row, column)))
                throw Invalid("Formula replacement anchors must be distinct.");
            if (!item.TryGetProperty("formula", out var formulaNode) || formulaNode.ValueKind != JsonValueKind.String)
                throw Invalid("A final-coordinate native formula is required.");
            var formula = formulaNode.GetString()!;
            // The formula goes through NativeTableFormula350.Inspect before it is kept, so
            // whatever that call throws stops the whole parse.
            NativeTableFormula350.Inspect(formula);
            replacements.Add(new(row, column, formula));
        }
        return [.. replacements];
    }
}

/*
 * Checks that a literal text replacement in a table changed only the targeted cell texts. The
 * expected table is rebuilt from the state before the edit, and the size fields that may reflow
 * are accepted from the state after. `Equivalent` is the structural JSON comparison used both by
 * `Verify` and by `Reflowed`.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record TableTextCellEdit(int Row, int Column, string ExpectedText, string Text);

public sealed record ReplaceTableTextSpec(string[] Targets, TableTextCellEdit[] Cells) : EditSpec("replace_table_text", Targets);

public static class TableTextVerification
{
    public static void Verify(JsonElement before, JsonElement after, TableTextCellEdit[] edits)
    {
        System.Text.Json.Nodes.JsonNode expected = System.Text.Json.Nodes.JsonNode.Parse(before.GetRawText())!;
        int columns = before.GetProperty("columns").GetInt32();
        // Cells are stored row by row, so with 3 columns the cell at row 2, column 1 is at index
        // 2*3+1 = 7.
        foreach (TableTextCellEdit edit in edits) expected["cells"]![edit.Row * columns + edit.Column]!["text"] = edit.Text;
        // Width and height are taken from `after` because new text can resize the table, but they
        // must first be finite and positive.
        foreach (string field in new[] { "width", "height" }) if (!after.TryGetProperty(field, out JsonElement size) || size.ValueKind != JsonValueKind.Number || !size.TryGetDouble(out double value) || !double.IsFinite(value) || value <= 0) throw new DomainException("NATIVE_TABLE_MISMATCH", "Native text layout has an unavailable or invalid table size.");
        expected["width"] = System.Text.Json.Nodes.JsonNode.Parse(after.GetProperty("width").GetRawText());
        expected["height"] = System.Text.Json.Nodes.JsonNode.Parse(after.GetProperty("height").GetRawText());
        JsonElement rows = after.GetProperty("row_heights");
        // There must be exactly one finite, positive height for each row in `before`.
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() != before.GetProperty("rows").GetInt32() || rows.EnumerateArray().Any(size => size.ValueKind != JsonValueKind.Number || !size.TryGetDouble(out double value) || !double.IsFinite(value) || value <= 0)) throw new DomainException("NATIVE_TABLE_MISMATCH", "Native text layout has unavailable or invalid row heights.");
        expected["row_heights"] = System.Text.Json.Nodes.JsonNode.Parse(rows.GetRawText());
        using JsonDocument expectedRoot = JsonDocument.Parse(expected.ToJsonString());
        // Any difference outside the edited texts and the reflow fields fails the whole check.
        if (!Equivalent(expectedRoot.RootElement, after))
            throw new DomainException("NATIVE_TABLE_MISMATCH", "Table content, column widths, formatting or placement differs from the requested literal replacement.");
    }

    /// <summary>
    /// Uses `GetProperty`, so both sides must contain all three fields.
    /// </summary>
    public static bool Reflowed(JsonElement before, JsonElement after) => new[] { "width", "height", "row_heights" }.Any(field => !Equivalent(before.GetProperty(field), after.GetProperty(field)));

    internal static bool Equivalent(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        return a.ValueKind switch
        {
            JsonValueKind.Object => a.EnumerateObject().Count() == b.EnumerateObject().Count() && a.EnumerateObject().All(p => b.TryGetProperty(p.Name, out JsonElement other) && Equivalent(p.Value, other)),
            JsonValueKind.Array => a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(p => Equivalent(p.First, p.Second)),
            JsonValueKind.Number => double.IsFinite(a.GetDouble()) && double.IsFinite(b.GetDouble()) && Math.Abs(a.GetDouble() - b.GetDouble()) <= Math.Max(1e-7, 1e-8 * Math.Max(Math.Abs(a.GetDouble()), Math.Abs(b.GetDouble()))),
            _ => a.ToString() == b.ToString()
        };
    }
}

public sealed record ObservedTableCell(int row, int column, string origin, string formula, string data_type, string unit_type, JsonElement? native_value, string value_source, string evaluation_unavailable_reason);

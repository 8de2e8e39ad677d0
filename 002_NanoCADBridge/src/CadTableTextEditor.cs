/*
 * Reads a native table into a JSON snapshot of its size, geometry and the plain-text state of each
 * cell, and replaces cell text against that snapshot. Capture refuses any table or cell it cannot
 * safely rewrite. Apply captures the table, checks each requested cell's expected text, writes the
 * new strings, can regenerate the layout, then captures again and passes both snapshots to
 * TableTextVerification. If the layout reflowed, Apply adds a warning with size evidence. The
 * Finite guards bound every number and string that enters a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadTableTextEditor
{
    /// <summary>
    /// Throws a DomainException carrying the given code only when the condition fails; callers that
    /// pass no code get UNSUPPORTED_TABLE_CONTENT.
    /// </summary>
    private static void Need(bool condition, string message, string code = "UNSUPPORTED_TABLE_CONTENT")
    {
        if (!condition) throw new DomainException(code, message, false, null);
    }

    /// <summary>
    /// Cells are added in row-major order, so cell (r, c) sits at index r * columns + c in the
    /// cells array; Apply depends on that layout.
    /// </summary>
    internal static JsonElement Capture(Table table, Action cancel)
    {
        double[] Point(Point3d p) => new double[] { Finite(p.X), Finite(p.Y), Finite(p.Z) };
        double[] Vector(Vector3d v) => new double[] { Finite(v.X), Finite(v.Y), Finite(v.Z) };
        var rows = table.Rows.Count;
        var columns = table.Columns.Count;
        Need(rows >= 1 && columns >= 1, "Native table requires nonempty row/column topology.", "INVALID_GEOMETRY");
        // The exact type check rejects subclasses of Table. Position and direction must have Z
        // within 1e-9 of zero, and the normal must equal +Z.
        Need(table.GetType() == typeof(Table)
             && Math.Abs(table.Position.Z) <= 1e-9
             && table.Normal.IsEqualTo(Vector3d.ZAxis)
             && Math.Abs(table.Direction.Z) <= 1e-9,
             "Expected native Table in WCS XY at Z=0.", "OUT_OF_SCOPE");
        using (var links = table.GetDataLink())
            Need(links.Count == 0, "Data-linked tables are not editable.");
        var cellData = new List<object>();
        // Each cell item is counted against the limit 8388608 as it is built, and the finished
        // result is checked against the same limit, so an oversized table fails during the loop.
        var accounting = new SerializedCapacity357(8388608L, cancel);
        for (var row = 0; row < rows; row++)
        for (var column = 0; column < columns; column++)
        {
            cancel();
            var cell = table.Cells[row, column];
            // Cells that are merged, linked or not content-editable stop the whole capture, not
            // just that cell.
            Need(cell.IsMerged == false && table.IsLinked(row, column) == false && table.IsContentEditable(row, column),
                 "Merged, linked, locked or unavailable cell.");
            Need(cell.Contents.Count == 1 && table.GetContentTypes(row, column, 0) == CellContentTypes.Value,
                 "Every cell must contain one plain text value.");
            Need(table.GetFieldId(row, column, 0).IsNull && string.IsNullOrEmpty(table.GetFormula(row, column, 0)),
                 "Fields and formulas are not editable.");
            var dataType = table.GetDataType(row, column, 0);
            Need(dataType.DataType == DataType.CharString && dataType.UnitType == UnitType.Unitless,
                 "Numeric, unit-bearing or unknown cell type is not editable.");
            var text = Finite(table.GetTextString(row, column, 0));
            // Backslash, braces, "%<" and "%%" are refused along with control characters, so only
            // text with no formatting or field markup is captured.
            Need(!text.Any(char.IsControl) && text.IndexOfAny(new[] { '\\', '{', '}' }) < 0 && !text.Contains("%<") && !text.Contains("%%"),
                 "Formatted/field table text is not editable.");
            var item = new { row, column, text, cell_style = Finite(table.GetCellStyle(row, column)), data_format = Finite(table.GetDataFormat(row, column, 0)),
                             alignment = table.Alignment(row, column).ToString(), text_height = Finite(table.GetTextHeight(row, column, 0)),
                             text_style_id = table.GetTextStyleId(row, column, 0).Handle.ToString(), cell_state = (int)table.GetCellState(row, column) };
            accounting.Add(item);
            cellData.Add(item);
        }
        cancel();
        // Row heights and column widths are listed in index order, with cancel called before each
        // value is read.
        var result = Wire.Element(new { rows, columns, table_style_id = table.TableStyle.Handle.ToString(), position = Point(table.Position), direction = Vector(table.Direction), normal = Vector(table.Normal),
            width = Finite(table.Width), height = Finite(table.Height), row_heights = Enumerable.Range(0, rows).Select(i => { cancel(); return Finite(table.RowHeight(i)); }).ToArray(),
            column_widths = Enumerable.Range(0, columns).Select(i => { cancel(); return Finite(table.ColumnWidth(i)); }).ToArray(), cells = cellData });
        SerializedCapacity357.Check(result, 8388608L, cancel);
        return result;
    }

    internal static void Apply(Table table, ReplaceTableTextSpec edit, Action cancel, bool regenerate, List<string>? nativeFormatWarnings = null)
    {
        // This first capture also checks the whole table, so an unsupported table throws before
        // anything is written.
        var before = Capture(table, cancel);
        var rows = before.GetProperty("rows").GetInt32();
        var columns = before.GetProperty("columns").GetInt32();
        foreach (var cell in edit.Cells)
        {
            cancel();
            // Only upper bounds are checked here. The lookup uses the row-major index; with 3
            // columns, cell (1, 2) maps to 1 * 3 + 2 = 5.
            Need(cell.Row < rows && cell.Column < columns, "Cell index exceeds current table dimensions.", "CELL_OUT_OF_RANGE");
            Need(before.GetProperty("cells")[cell.Row * columns + cell.Column].GetProperty("text").GetString() == cell.ExpectedText,
                 "Cell text differs from expected_text.", "TEXT_CONTENT_CHANGED");
        }
        // Writes begin only after every requested cell has passed its checks, so one mismatch
        // leaves the table untouched.
        foreach (var cell in edit.Cells)
        {
            cancel();
            table.SetTextString(cell.Row, cell.Column, 0, cell.Text);
        }
        if (regenerate)
        {
            table.GenerateLayout();
            table.RecomputeTableBlock(true);
        }
        // The second capture checks the edited table again and gives the after-state that Verify
        // compares with the before-state.
        var after = Capture(table, cancel);
        TableTextVerification.Verify(before, after, edit.Cells);
        // A warning is produced only when regeneration ran, a list was supplied and Reflowed
        // reports a change.
        if (regenerate && nativeFormatWarnings is not null && TableTextVerification.Reflowed(before, after))
        {
            cancel();
            // Collects the row indexes whose height before and after differs according to
            // TableSizeVerification.Equal.
            var wrappedRows = Enumerable.Range(0, rows)
                .Where(row => !TableSizeVerification.Equal(before.GetProperty("row_heights")[row].GetDouble(), after.GetProperty("row_heights")[row].GetDouble()))
                .ToArray();
            var evidence = new
            {
                width_mm = before.GetProperty("width").GetDouble(), after_width_mm = after.GetProperty("width").GetDouble(),
                height_mm = before.GetProperty("height").GetDouble(), after_height_mm = after.GetProperty("height").GetDouble(),
                wrapped_rows = wrappedRows
            };
            nativeFormatWarnings.Add("TABLE_TEXT_REFLOW: Native text layout changed table/row sizes: " + JsonSerializer.Serialize(evidence, Wire.Json) +
                                     ". Column widths, text formatting and placement are retained; review the rendered table.");
        }
    }

    internal static double Finite(double n)
    {
        // NaN, infinities and any magnitude above 1e9 are rejected with INVALID_GEOMETRY; other
        // values are returned unchanged.
        Need(double.IsFinite(n) && Math.Abs(n) <= 1_000_000_000, "Non-finite or excessive table geometry.", "INVALID_GEOMETRY");
        return n;
    }

    internal static string Finite(string? text)
    {
        // A null string, or one longer than 4096 characters, throws with the default code; any
        // other string is returned as is.
        Need(text is not null && text.Length <= 4096, "Unavailable or excessive cell text/format.");
        return text!;
    }
}

internal static class CadTableToken349
{
    /// <summary>
    /// Checks for cancellation first. A matching token returns quietly; otherwise the thrown error
    /// carries the operation name and the differences that CadTableSnapshotDiagnostics346 finds
    /// between the current snapshot and the expected token.
    /// </summary>
    internal static void Require(Table table, CadTableEditingReader.Snapshot current, string expected, string operation, Action cancel)
    {
        cancel();
        if (current.Token == expected) return;
        throw new DomainException("TABLE_STATE_CHANGED",
            "Native table dimensions, contents, formatting or inheritance observation changed; refresh inspect_objects geometry.editing.",
            false, new { operation, differences = CadTableSnapshotDiagnostics346.Compare(table, current, expected, cancel) });
    }
}

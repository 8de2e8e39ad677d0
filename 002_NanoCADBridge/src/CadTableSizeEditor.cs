// CadTableSizeEditor.cs — exact measured table sizing through native OMT lifecycle.
namespace NanoCADBridge;

using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using static CadTableEditingReader;

internal static class CadTableSizeEditor
{
    /// <summary>
    /// Runs the source check first, then takes a full snapshot and reads the physical size. Width
    /// and height must be finite and in the range (0, 1e9], or the call throws INVALID_GEOMETRY.
    /// The returned state pairs the snapshot with a wire object of counts, physical size and
    /// per-row and per-column sizes.
    /// </summary>
    internal static CadTableSizeState361.State Capture(Table table, Action cancel)
    {
        CheckSource(table, cancel);
        var fullSnapshot = CadTableEditingReader.Capture(table, cancel, true, false, true, false);
        cancel();
        double width = table.Width, height = table.Height;
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || width > 1e9 || height > 1e9)
            throw new DomainException("INVALID_GEOMETRY", "Native table physical size is unavailable or invalid.");
        // This Sizes element is what TableSizeVerification compares against the expected sizes.
        return new(fullSnapshot, Wire.Element(new { rowCount = fullSnapshot.Rows, columnCount = fullSnapshot.Columns,
            width, height, row_heights = fullSnapshot.RowHeights,
            column_widths = fullSnapshot.ColumnWidths }));
    }

    /// <summary>
    /// Rejects any table whose content resizing could change silently: fields, persistent reactors,
    /// locked formatting, merged, linked or non-editable cells, and cells without exactly one plain
    /// value.
    /// </summary>
    internal static void CheckSource(Table table, Action cancel)
    {
        cancel();
        // The reactor id collection is disposed at the end of the method; only its count is used.
        using var reactors = table.GetPersistentReactorIds();
        if (table.HasFields || reactors.Count != 0)
            throw new DomainException("UNSUPPORTED_TABLE_CONTENT", "Table resizing does not support fields or persistent dependencies.");
        // Visits every cell and calls cancel before each one, so cancelling a large table takes
        // effect between cells.
        for (int r = 0; r < table.Rows.Count; r++) for (int c = 0; c < table.Columns.Count; c++)
        {
            cancel();
            if (!table.IsFormatEditable(r, c)) throw new DomainException("UNSUPPORTED_TABLE_CONTENT", "Table contains locked formatting.");
            var cell = table.Cells[r, c];
            // A merge state other than a definite false is treated as unsupported.
            if (cell.IsMerged != false || table.IsLinked(r, c) || !table.IsContentEditable(r, c))
                throw new DomainException("UNSUPPORTED_TABLE_CONTENT", "Table resizing requires unmerged, unlinked and editable cells.");
            // Content type, field id and formula are all checked for content index 0 only, which
            // is the sole content once Count is 1.
            bool supported = cell.Contents.Count == 1 && table.GetContentTypes(r, c, 0) == CellContentTypes.Value
                && table.GetFieldId(r, c, 0).IsNull && !cell.Contents[0].HasFormula
                && string.IsNullOrEmpty(table.GetFormula(r, c, 0));
            if (!supported) throw new DomainException("UNSUPPORTED_TABLE_CONTENT", "Table resizing requires one native scalar per cell without Fields or formulas.");
        }
    }

    /// <summary>
    /// Captures the table, writes the requested sizes, can regenerate the layout, then captures
    /// again and verifies the result. Any failure throws and leaves the caller to handle the partly
    /// edited table.
    /// </summary>
    internal static void Apply(Table table, ResizeTableSpec edit, Action cancel, bool regenerate)
    {
        var before = Capture(table, cancel);
        // Expected sizes are derived from the pre-edit Sizes, so they must be computed before any
        // setter runs.
        var expected = TableSizeVerification.Expected(before.Sizes, edit);
        foreach (var row in edit.Rows)
        {
            cancel();
            table.SetRowHeight(row.Index, row.Size);
        }
        foreach (var column in edit.Columns)
        {
            cancel();
            table.SetColumnWidth(column.Index, column.Size);
        }
        // Regenerating the layout and recomputing the block happen only after all row and column
        // writes, so the after-capture reflects the rebuilt table.
        if (regenerate)
        {
            cancel();
            table.GenerateLayout();
            cancel();
            table.RecomputeTableBlock(true);
        }
        CadTableSizeState361.Verify(before, Capture(table, cancel), expected, cancel);
    }
}

internal static class CadTableSizeState361
{
    internal sealed record State(CadTableEditingReader.Snapshot Contents, JsonElement Sizes);

    /// <summary>
    /// Physical width/height are read from the table and retained only as
    /// the cross-check target in <c>Sizes</c>; they are deliberately NOT a member
    /// of the compared snapshot.
    /// </summary>
    private static JsonElement Stored(CadTableEditingReader.Snapshot value) =>
        Wire.Element(new
        {
            identity = value.Identity,
            placement = value.Common,
            rows = value.Rows,
            columns = value.Columns,
            cells = value.Cells,
            values = value.Values,
            overrides = value.CellOverrides
        });

    /// <summary>
    /// Size checks run before the content comparison, so a size mismatch is reported even when
    /// contents also differ.
    /// </summary>
    internal static void Verify(State before, State after, JsonElement expectedSizes, Action cancel)
    {
        cancel();
        TableSizeVerification.Verify(expectedSizes, after.Sizes);
        var a = Stored(before.Contents);
        cancel();
        var b = Stored(after.Contents);
        cancel();
        // Atomic whole-snapshot equality over the entire identity object, in wire form:
        // a partial per-field pick would silently drop new fields.
        if (a.GetRawText() != b.GetRawText())
            throw new DomainException("NATIVE_TABLE_MISMATCH", "Native table resizing changed retained identity, placement, raw scalar value/type/unit/bits, cell appearance/protection or override data.");
    }
}

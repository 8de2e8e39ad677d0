/*
 * Writes requested appearance changes into one cell of a native CAD table, then checks the native
 * readback against them. Validate resolves every grid linetype handle without writing anything.
 * Apply sets content colour, background and per-line grid properties for one cell. VerifyCell
 * rebuilds the expected format from the old snapshot plus the requested fields and compares JSON
 * forms through Same. A changed grid line that was not requested passes only when an edit on a
 * neighbouring cell's shared border accounts for it.
 */
using System;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.Colors;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadTableAppearanceEditor
{
    /// <summary>
    /// Both values are serialized with the wire JSON options and the resulting elements are
    /// compared, rather than using reference or record equality.
    /// </summary>
    internal static bool Same(object first, object second) => ModelParameterSnapshot.Equivalent(
        JsonSerializer.SerializeToElement(first, Wire.Json), JsonSerializer.SerializeToElement(second, Wire.Json));

    /// <summary>
    /// Accepts only an exact LinetypeTableRecord, not a subclass, that is owned by this database's
    /// linetype table and is not dependent. Any other result fails through Need with
    /// LINETYPE_UNAVAILABLE. The method returns the id, not the opened record.
    /// </summary>
    private static ObjectId Linetype(string handle, Database db, Transaction tr)
    {
        var id = CadStructureWriter.Find(db, handle);
        var line = tr.GetObject(id, OpenMode.ForRead) as LinetypeTableRecord;
        CadTableEditingReader.Need(line is not null && line.GetType() == typeof(LinetypeTableRecord) && line.OwnerId == db.LinetypeTableId && !line.IsDependent,
            "Grid linetype must be an existing ordinary local native linetype.", "LINETYPE_UNAVAILABLE");
        return id;
    }

    /// <summary>
    /// Runs the linetype checks for every grid edit without touching the table. A null Grids list
    /// means there are no grid edits.
    /// </summary>
    internal static void Validate(TableCellFormatChanges properties, Database db, Transaction tr, Action cancel)
    {
        foreach (var item in properties.Grids ?? [])
        {
            cancel();
            if (item.LinetypeHandle is { } handle)
                Linetype(handle, db, tr);
        }
    }

    /// <summary>
    /// RGB takes precedence when both colours are given. Otherwise ACI 0 maps to ByBlock, 256 to
    /// ByLayer, and any other value to ByAci, so 7 gives ByAci index 7. At least one argument must
    /// be non-null, because a null aci reaches .Value.
    /// </summary>
    private static Color NativeColor(int? aci, RgbColor? rgb) => rgb is not null
        ? Color.FromRgb(rgb.Red, rgb.Green, rgb.Blue)
        : Color.FromColorIndex(aci == 0 ? ColorMethod.ByBlock : aci == 256 ? ColorMethod.ByLayer : ColorMethod.ByAci, (short)aci!.Value);

    /// <summary>
    /// Produces the readback form of the same choice NativeColor makes. ACI 0 becomes by_block and
    /// 256 becomes by_layer, both with no index; 5 becomes aci with index 5; RGB becomes true_color
    /// with its channels.
    /// </summary>
    private static CadTableEditingReader.ColorValue ExpectedColor(int? aci, RgbColor? rgb) => rgb is not null
        ? new("true_color", null, rgb.Channels())
        : new(aci == 0 ? "by_block" : aci == 256 ? "by_layer" : "aci",
            aci is 0 or 256 ? null : aci,
            null);

    internal static void Apply(Table table, int row, int column, TableCellFormatChanges properties, Database db, Transaction tr, Action cancel)
    {
        if (properties.ColorAci is not null || properties.ColorRgb is not null)
            using (var color = NativeColor(properties.ColorAci, properties.ColorRgb))
            {
                // A cell with no contents takes the cell-level overload; otherwise only content
                // index 0 is recoloured.
                if (table.Cells[row, column].Contents.Count == 0)
                    table.SetContentColor(row, column, color);
                else table.SetContentColor(row, column, 0, color);
            }
        if (properties.Background is { } background)
        {
            cancel();
            // A colour is written only when a background is wanted. The None flag is written
            // afterwards in both cases, so None leaves the cell without a background.
            if (!background.None)
                using (var color = NativeColor(background.ColorAci, background.ColorRgb))
                    table.SetBackgroundColor(row, column, color);
            table.SetBackgroundColorNone(row, column, background.None);
        }
        foreach (var edit in properties.Grids ?? [])
        {
            cancel();
            // Enum.Parse throws for a name that is not a GridLineType member, and any earlier grid
            // lines stay written.
            var line = Enum.Parse<GridLineType>(edit.Line);
            if (edit.ColorAci is not null || edit.ColorRgb is not null)
                using (var color = NativeColor(edit.ColorAci, edit.ColorRgb))
                    table.SetGridColor(row, column, line, color);
            if (edit.Visible is { } visible)
                table.SetGridVisibility(row, column, line, visible ? Visibility.Visible : Visibility.Invisible);
            if (edit.Lineweight is { } weight)
                table.SetGridLineWeight(row, column, line, (LineWeight)weight);
            if (edit.LinetypeHandle is { } handle)
                table.SetGridLinetype(row, column, line, Linetype(handle, db, tr));
        }
    }

    /// <summary>
    /// Maps each requested grid field to an override bit: lineweight 2, linetype 4, colour 8,
    /// visibility 16. For example, lineweight plus visibility gives 18.
    /// </summary>
    private static int GridMask(TableGridFormatChanges edit) => (edit.Lineweight is null ? 0 : 2)
        | (edit.LinetypeHandle is null ? 0 : 4)
        | (edit.ColorAci is not null || edit.ColorRgb is not null ? 8 : 0)
        | (edit.Visible is null ? 0 : 16);

    private static CadTableEditingReader.GridValue Requested(CadTableEditingReader.GridValue old, TableGridFormatChanges edit) => old with
    {
        visibility = edit.Visible is { } visible ? visible ? "Visible" : "Invisible" : old.visibility,
        lineweight = edit.Lineweight ?? old.lineweight,
        linetype_handle = edit.LinetypeHandle ?? old.linetype_handle,
        color = edit.ColorAci is not null || edit.ColorRgb is not null ? ExpectedColor(edit.ColorAci, edit.ColorRgb) : old.color
    };

    /// <summary>
    /// A merged cell counts as its whole merged rectangle; an unmerged cell counts as a one-cell
    /// range.
    /// </summary>
    private static NanoCAD.Contracts.TableCellRangeSpec Bounds(CadTableEditingReader.CellValue cell)
        => cell.merged_range ?? new(cell.row, cell.column, cell.row, cell.column);

    /// <summary>
    /// Returns true when the two named lines are the same physical border: the cells touch across
    /// it and their spans overlap along it. For example, a selected top line on rows 3..4 matches
    /// another cell's bottom line ending at row 2, since 2 + 1 == 3. Any other pairing of lines
    /// returns false.
    /// </summary>
    private static bool SharedBorder(CadTableEditingReader.CellValue selected, string selectedLine,
        CadTableEditingReader.CellValue other, string otherLine)
    {
        var one = Bounds(selected);
        var two = Bounds(other);
        return (selectedLine, otherLine) switch
        {
            ("HorizontalTop", "HorizontalBottom") => two.BottomRow + 1 == one.TopRow && two.LeftColumn <= one.RightColumn && one.LeftColumn <= two.RightColumn,
            ("HorizontalBottom", "HorizontalTop") => one.BottomRow + 1 == two.TopRow && two.LeftColumn <= one.RightColumn && one.LeftColumn <= two.RightColumn,
            ("VerticalLeft", "VerticalRight") => two.RightColumn + 1 == one.LeftColumn && two.TopRow <= one.BottomRow && one.TopRow <= two.BottomRow,
            ("VerticalRight", "VerticalLeft") => one.RightColumn + 1 == two.LeftColumn && two.TopRow <= one.BottomRow && one.TopRow <= two.BottomRow,
            _ => false
        };
    }

    /// <summary>
    /// Override bits outside the edit's mask must be unchanged. Overrides are then copied from
    /// current so that only the grid values are compared. With optional set, an unchanged line also
    /// passes.
    /// </summary>
    private static bool GridMatches(CadTableEditingReader.GridValue old, CadTableEditingReader.GridValue current, TableGridFormatChanges edit, bool optional)
    {
        var mask = GridMask(edit);
        if ((old.overrides & ~mask) != (current.overrides & ~mask)) return false;
        if (!Same(Requested(old, edit) with { overrides = current.overrides }, current) && optional)
            return Same(old with { overrides = current.overrides }, current);
        return Same(Requested(old, edit) with { overrides = current.overrides }, current);
    }

    /// <summary>
    /// Fails with NATIVE_TABLE_MISMATCH unless the cell differs from the old snapshot only as
    /// requested. The checks run in order: format fields except grids, then each grid line, then
    /// the rest of the cell.
    /// </summary>
    internal static void VerifyCell(CadTableEditingReader.CellValue old, CadTableEditingReader.CellValue current,
        TableCellFormatChanges? properties, CadTableEditingReader.Snapshot before, TableEditingSpec edit, Action cancel)
    {
        CadTableEditingReader.Need(old.format is not null && current.format is not null,
            "Cell appearance has no stored native format readback.", "NATIVE_TABLE_MISMATCH");
        var expected = old.format! with
        {
            alignment = properties?.Alignment ?? old.format!.alignment,
            text_height = properties?.TextHeight ?? old.format!.text_height,
            text_style_handle = properties?.TextStyleHandle ?? old.format!.text_style_handle,
            content_color = properties?.ColorAci is not null || properties?.ColorRgb is not null
                ? ExpectedColor(properties!.ColorAci, properties.ColorRgb) : old.format!.content_color
        };
        // When None is requested, the background colour is taken from current, so any leftover
        // colour is not compared.
        if (properties?.Background is { } background)
            expected = expected with
            {
                background_none = background.None,
                background_color = background.None ? current.format!.background_color : ExpectedColor(background.ColorAci, background.ColorRgb)
            };
        // Grids are copied from current here because they are checked line by line below. A
        // requested text height must also pass TableSizeVerification.Equal.
        CadTableEditingReader.Need(Same(expected with { grids = current.format!.grids }, current.format)
            && (properties?.TextHeight is not { } height || TableSizeVerification.Equal(height, current.format!.text_height)),
            "Native cell format differs from requested fields or changed unrequested text/background/margins.", "NATIVE_TABLE_MISMATCH");
        foreach (var previous in old.format!.grids)
        {
            cancel();
            // Single throws if the current format lacks this line or holds it twice.
            var after = current.format!.grids.Single(g => g.line == previous.line);
            var requested = properties?.Grids?.SingleOrDefault(g => g.Line == previous.line);
            if (requested is not null)
            {
                CadTableEditingReader.Need(GridMatches(previous, after, requested, false),
                    "Selected native grid line differs from requested appearance or changed unrequested grid fields.", "NATIVE_TABLE_MISMATCH");
                continue;
            }
            // A changed line that was not requested must be explained by another region's edit on
            // the shared border, and that edit's result must match.
            if (Same(previous, after)) continue;
            var related = false;
            foreach (var region in edit.Cells ?? [])
            {
                cancel();
                // Snapshot cells are stored row-major, so row 2, column 3 of a five-column table
                // is index 13. The checked block turns overflow into an exception.
                var source = before.Cells[checked(region.Row * before.Columns + region.Column)];
                foreach (var grid in region.Properties.Grids ?? [])
                    if (SharedBorder(source, grid.Line, old, previous.line) && GridMatches(previous, after, grid, true))
                    {
                        related = true; break;
                    }
                if (related) break;
            }
            CadTableEditingReader.Need(related, "Native cell appearance changed an unrelated grid line/property.", "NATIVE_TABLE_MISMATCH");
        }
        // Nothing outside the format may change, except that a formula cell, as judged by
        // FormulaCell, may show new text.
        CadTableEditingReader.Need(Same(old with
        {
            format = current.format,
            text = CadTableFormulaEditor343.FormulaCell(before, old) ? current.text : old.text
        }, current),
            "Native formatting changed stored content, state, editability or merged range.", "NATIVE_TABLE_MISMATCH");
    }
}

/*
 * Applies requested grid line style and double-line spacing to selected anchor cells of a native
 * table, then verifies that nothing else changed. Apply reads a snapshot, validates the request
 * against it, sets each grid line, regenerates the layout and reads again. It then compares table
 * identity, owner, database defaults, owned metadata and every cell before and after. Differences
 * the native layout may legitimately cause become warning strings rather than failures.
 * CheckSource runs the same validation and metadata read without modifying the table.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NanoCADBridge;

// Native grid border layout.
internal static class CadTableGridLayoutEditor341
{
    private static CadTableEditingReader.Snapshot Read(Table table, Action cancel)
    {
        return CadTableEditingReader.Capture(table, cancel, false, true, true, true);
    }
    /// <summary>
    /// Equality is judged on serialized text under the shared wire options, so records, anonymous
    /// objects and arrays compare field by field.
    /// </summary>
    private static bool Exact(object a, object b)
    {
        return JsonSerializer.Serialize(a, Wire.Json) == JsonSerializer.Serialize(b, Wire.Json);
    }
    /// <summary>
    /// An unmerged cell becomes a one-cell range, so shared-border tests treat merged and plain
    /// cells alike.
    /// </summary>
    private static TableCellRangeSpec Bounds(CadTableEditingReader.CellValue cell)
    {
        return cell.merged_range ?? new TableCellRangeSpec(cell.row, cell.column, cell.row, cell.column);
    }
    /// <summary>
    /// Builds the override bits this request may touch: bit 0 for a line style and bit 5 (value 32)
    /// for spacing. A grid with both set gives 1 | 32 = 33.
    /// </summary>
    private static int Mask(TableGridLineLayout341 grid)
    {
        return (grid.LineStyle is null ? 0 : 1) | (grid.DoubleSpacing is null ? 0 : 1 << 5);
    }
    /// <summary>
    /// Captures the database's current layer, styles, tile mode and current space as JSON, so Apply
    /// can confirm the edit left them unchanged.
    /// </summary>
    private static JsonElement Defaults(Database db)
    {
        return Wire.Element(new { clayer = db.Clayer.Handle.ToString(), text_style = db.Textstyle.Handle.ToString(), dimension_style = db.Dimstyle.Handle.ToString(), table_style = db.Tablestyle.Handle.ToString(), multileader_style = db.MLeaderstyle.Handle.ToString(), tilemode = db.TileMode, current = db.CurrentSpaceId.Handle.ToString() });
    }
    /// <summary>
    /// Returns one Selected per requested grid line, in request order. Any failed check throws
    /// before Apply changes anything.
    /// </summary>
    private static Selected[] Validate(Table table, CadTableEditingReader.Snapshot before, TableGridLayoutEdit341 edit, Database db, Action cancel)
    {
        CadTableEditingReader.Need(!table.ObjectId.IsNull && table.Database == db, "Grid layout requires the exact resident native Table.", "OUT_OF_SCOPE");
        
        CadTableToken349.Require(table, before, edit.TableToken, edit.Operation, cancel);
        // The reactor id collection is disposable and only its count is needed.
        using (var dependencies = table.GetPersistentReactorIds())
        {
            CadTableEditingReader.Need(dependencies.Count == 0, "Persistent table dependencies require their owning adapter.", "UNSUPPORTED_TABLE_CONTENT");
            
        }
        
        var selected = new List<Selected>();
        foreach (var requested in edit.Cells)
        {
            cancel();
            // Cells are checked against the snapshot taken before the edit, not against live table
            // state.
            CadTableEditingReader.Need(requested.Row >= 0 && requested.Column >= 0 && requested.Row < before.Rows && requested.Column < before.Columns, "Selected cell is outside the current table.", "CELL_OUT_OF_RANGE");
            // Snapshot cells are stored row-major: row 2, column 3 in a 5-column table is index
            // 13. checked turns an overflowing product into an exception instead of a wrong index.
            var cell = before.Cells[checked(requested.Row * before.Columns + requested.Column)];
            CadTableEditingReader.Need(CadTableEditingReader.Anchor(cell), "Select merged grid layout by its top-left native anchor.", "INVALID_ARGUMENT");
            CadTableEditingReader.Need(cell.format_editable && cell.format is not null, "Selected cell has protected/unavailable native formatting.", "UNSUPPORTED_TABLE_CONTENT");
            foreach (var grid in requested.Grids)
            {
                cancel();
                selected.Add(new Selected(cell, grid));
            }
        }
        
        // Pairwise check over all selected lines: two settings may address one physical border
        // only if they are not conflicting.
        for (var i = 0; i < selected.Count; i++)
        {
            for (var j = i + 1; j < selected.Count; j++)
            {
                cancel();
                var left = selected[i];
                var right = selected[j];
                CadTableEditingReader.Need(!TableGridLayoutValidation341.SharedBorder(Bounds(left.Cell), left.Grid.Line, Bounds(right.Cell), right.Grid.Line) || !TableGridLayoutValidation341.Conflicting(left.Grid, right.Grid), "Conflicting selected grid settings address the same physical shared border; use compatible settings on both sides.", "INVALID_ARGUMENT");
            }
        }
        return selected.ToArray();
    }
    internal static void CheckSource(Table table, TableGridLayoutEdit341 edit, Database db, Transaction tr, Action cancel)
    {
        var before = Read(table, cancel);
        Validate(table, before, edit, db, cancel);
        // The metadata result is discarded here. The call still runs, so any failure it raises is
        // hit during the dry check too.
        CadTableValueEditor336.Metadata(table, tr, cancel);
    }
    internal static string[] Apply(Table table, TableGridLayoutEdit341 edit, Database db, Transaction tr, Action cancel)
    {
        var before = Read(table, cancel);
        var selected = Validate(table, before, edit, db, cancel);
        var owned = CadTableValueEditor336.Metadata(table, tr, cancel);
        // Identity, owner and defaults are captured before any native call so the post-edit check
        // has a baseline.
        var documentIdentity = table.ObjectId;
        var ownerIdentity = table.OwnerId;
        var defaults = Defaults(db);
        foreach (var item in selected)
        {
            cancel();
            // Line names are parsed as the native enum names; an unknown name makes Enum.Parse
            // throw.
            var style = Enum.Parse<GridLineType>(item.Grid.Line);
            if (item.Grid.LineStyle is not null)
            {
                table.SetGridLineStyle(item.Cell.row, item.Cell.column, style, Enum.Parse<GridLineStyle>(item.Grid.LineStyle));
                cancel();
            }
            // Style and spacing are independent: a grid may set either, both or neither.
            if (item.Grid.DoubleSpacing is double spacing)
            {
                table.SetGridDoubleLineSpacing(item.Cell.row, item.Cell.column, style, spacing);
                cancel();
            }
        }
        
        cancel();
        // Layout is regenerated and the block recomputed before re-reading, so the after snapshot
        // reflects the rendered state.
        table.GenerateLayout();
        cancel();
        table.RecomputeTableBlock(recursive: true);
        cancel();
        var after = Read(table, cancel);
        // Metadata is read again and compared as raw JSON text; any difference in identity, owner,
        // defaults or metadata is a mismatch.
        CadTableEditingReader.Need(table.ObjectId == documentIdentity && table.OwnerId == ownerIdentity && defaults.GetRawText() == Defaults(db).GetRawText() && owned.GetRawText() == CadTableValueEditor336.Metadata(table, tr, cancel).GetRawText(), "Native grid layout changed table identity/owner, current defaults/context or retained owned metadata.", "NATIVE_TABLE_MISMATCH");
        var warnings = new List<string>();
        Verify(before, after, selected, cancel, warnings);
        CadTableFormulaEditor343.ObserveEvaluation(before, after, cancel, warnings);
        // Warnings go through the bounded formula path only when a cell held a formula; otherwise
        // duplicates are removed with ordinal comparison.
        return before.Values.Any(value => value?.formula is not null) ? CadTableFormulaEditor343.BoundedWarnings(warnings, cancel) : warnings.Distinct(StringComparer.Ordinal).ToArray();
    }
    
    private static void Verify(CadTableEditingReader.Snapshot before, CadTableEditingReader.Snapshot after, Selected[] selected, Action cancel, List<string> warnings)
    {
        CadTableEditingReader.Need(before.Rows == after.Rows && before.Columns == after.Columns && before.Common.GetRawText() == after.Common.GetRawText(), "Native grid layout changed table topology/placement/root display or table-wide defaults.", "NATIVE_TABLE_MISMATCH");
        // Keyed by (row, column, line). ToDictionary throws if the same key appears twice.
        var targets = selected.ToDictionary(item => (item.Cell.row, item.Cell.column, item.Grid.Line));
        var diagnostics = new List<object>();
        var diagnosticBytes = 0L;
        var omitted = 0;
        for (var index = 0; index < before.Cells.Length; index++)
        {
            cancel();
            var old = before.Cells[index];
            var value = after.Cells[index];
            var format = old.format;
            // Set when any grid of this cell was allowed to change override bits; it alone permits
            // a change to the cell's legacy override inventory.
            var legacyChanged = false;
            if (format is not null)
            {
                var actual = value.format ?? throw new DomainException("NATIVE_TABLE_MISMATCH", "Native cell formatting became unavailable.");
                var grids = format.grids.ToArray();
                for (var g = 0; g < grids.Length; g++)
                {
                    cancel();
                    var old_grid = grids[g];
                    // Single requires exactly one grid of the same line in the new format.
                    var new_grid = actual.grids.Single(item => item.line == old_grid.line);
                    TableGridLineLayout341? requested = targets.TryGetValue((old.row, old.column, old_grid.line), out var own) ? own.Grid : null;
                    var requestedSharedMask = 0;
                    var affected = new List<TableGridLineLayout341>();
                    if (requested is not null)
                    {
                        requestedSharedMask |= Mask(requested);
                    }
                    // Any selected line on the same physical border may also change this grid,
                    // because the native call can normalize the adjacent side.
                    foreach (var candidate in selected)
                    {
                        cancel();
                        if (TableGridLayoutValidation341.SharedBorder(Bounds(old), old_grid.line, Bounds(candidate.Cell), candidate.Grid.Line))
                        {
                            affected.Add(candidate.Grid);
                            requestedSharedMask |= Mask(candidate.Grid);
                        }
                    }
                    legacyChanged |= requestedSharedMask != 0;
                    // Bits outside the allowed mask must be identical. For example, with mask 1
                    // only bit 0 may differ.
                    CadTableEditingReader.Need((old_grid.overrides & ~requestedSharedMask) == (new_grid.overrides & ~requestedSharedMask), "Native grid layout changed unrelated grid override bits.", "NATIVE_TABLE_MISMATCH");
                    var requestedStyle = requested?.LineStyle;
                    // With no direct request, the style may stay as it was or take the value of
                    // any selected line sharing this border.
                    var styleMatches = requestedStyle is not null ? new_grid.line_style == requestedStyle : new_grid.line_style == old_grid.line_style || affected.Any(item => item.LineStyle == new_grid.line_style);
                    var requestedSpacing = requested?.DoubleSpacing;
                    // Spacing uses the size tolerance check rather than exact floating-point
                    // equality.
                    var spacingMatches = requestedSpacing is double requestedValue
                        ? TableSizeVerification.Equal(new_grid.double_spacing, requestedValue)
                        : TableSizeVerification.Equal(new_grid.double_spacing, old_grid.double_spacing) || affected.Any(item => item.DoubleSpacing is double affectedValue && TableSizeVerification.Equal(new_grid.double_spacing, affectedValue));
                    CadTableEditingReader.Need(styleMatches && spacingMatches, "Native grid line style/spacing differs from requested or retained shared-border state.", "NATIVE_TABLE_MISMATCH");
                    // Keeps every other field from the old grid, so the next comparison fails on
                    // any change to visibility, color, lineweight, linetype or identity.
                    var expectedGrid = old_grid with { line_style = new_grid.line_style, double_spacing = new_grid.double_spacing, overrides = new_grid.overrides };
                    CadTableEditingReader.Need(Exact(expectedGrid, new_grid), "Native grid layout changed unrequested visibility/color/lineweight/linetype or grid identity.", "NATIVE_TABLE_MISMATCH");
                    if (affected.Count > 0 && !Exact(old_grid, new_grid))
                    {
                        warnings.Add("TABLE_SHARED_BORDER_NORMALIZED: Native requested grid settings also normalized a corresponding adjacent border; raw content and unrelated fields remain checked.");
                    }
                    // Writing back the expected grid lets the whole-cell comparison below accept
                    // the verified grid changes.
                    grids[g] = expectedGrid;
                }
                format = format with { grids = grids };
            }
            if (!Exact(before.CellOverrides[index], after.CellOverrides[index]))
            {
                CadTableEditingReader.Need(legacyChanged, "Native grid layout changed legacy override inventory on an unrelated cell.", "NATIVE_TABLE_MISMATCH");
                var observation = new { row = old.row, column = old.column, before = before.CellOverrides[index], after = after.CellOverrides[index] };
                var observationText = JsonSerializer.Serialize(observation, Wire.Json);
                cancel();
                var observationBytes = System.Text.Encoding.UTF8.GetByteCount(observationText);
                // Diagnostics are capped at 16384 UTF-8 bytes in total. Observations past the cap
                // are only counted, and the check itself still runs for every cell.
                if (diagnosticBytes + observationBytes <= 16384)
                {
                    diagnostics.Add(observation);
                    diagnosticBytes += observationBytes;
                }
                else
                {
                    omitted++;
                }
            }
            // Formula cells take their text from the after snapshot, because re-evaluation may
            // re-render it; all other text must match exactly.
            CadTableEditingReader.Need(Exact(old with { format = format, text = before.Values[index]?.formula is not null ? value.text : old.text }, value), "Native grid layout changed content/merge/protection or unrequested cell formatting.", "NATIVE_TABLE_MISMATCH");
            var scalarExpected = before.Values[index];
            var scalarActual = after.Values[index];
            if (scalarExpected is not null && scalarActual is not null)
            {
                scalarExpected = CadTableFormulaEditor343.NormalizeEvaluation(scalarExpected, scalarActual);
            }
            // A scale change is accepted only when the cell reports automatic scaling, and then it
            // is reported as a warning.
            if (scalarExpected is not null && scalarActual is not null && scalarActual.auto_scale && scalarExpected.scale != scalarActual.scale)
            {
                scalarExpected = scalarExpected with { scale = scalarActual.scale };
                warnings.Add("TABLE_AUTOMATIC_SCALE_REFLOWED: Native automatic content scale changed after grid layout; exact raw scalar values/types/units remain checked.");
            }
            CadTableEditingReader.Need(Exact(scalarExpected, scalarActual), "Native grid layout changed raw values/types/units or unrequested content formatting/masks.", "NATIVE_TABLE_MISMATCH");
        }
        
        if (diagnostics.Count > 0 || omitted > 0)
        {
            warnings.Add("TABLE_LEGACY_GRID_OVERRIDE_PROVENANCE_UNCERTAIN: Only requested/reciprocal anchors changed the older redundant CellStyleOverrides inventory; native grid/content fields and unrelated masks remain checked. Observations=" + JsonSerializer.Serialize(new { observations = diagnostics, omitted, detail = omitted > 0 ? "Detailed diagnostic text exceeded16KiB; no model data was truncated." : null }, Wire.Json));
        }
        // Row and column size changes are reported, not rejected, since regenerating the layout
        // may resize to fit the new borders.
        if (!Exact(before.RowHeights, after.RowHeights) || !Exact(before.ColumnWidths, after.ColumnWidths))
        {
            warnings.Add("TABLE_MINIMUM_SIZE_REFLOWED: Native layout changed observed row/column sizes after grid settings; inspect actual table readability. Root placement/topology/raw values remain checked.");
        }
    }
    
    /// <summary>
    /// Pairs the before-snapshot anchor cell with one grid line requested for it.
    /// </summary>
    private sealed record Selected(CadTableEditingReader.CellValue Cell, TableGridLineLayout341 Grid);
}

/*
 * Reads a native Table into a bounded, hash-stamped snapshot and turns it into compact editing
 * metadata or a list of changed cells. Capture checks that the table is in scope, walks every cell
 * in row-major order, and records text, typed values, formula data, merge ranges, anchor-cell
 * formatting, grids and style overrides. It charges each cell against an 8 MiB byte budget and
 * then hashes the whole serialized snapshot with SHA-256 into a token. ObservedChanges compares a
 * before and an after snapshot to list requested cells and unrequested formula cells whose values
 * moved. TryRead runs Capture with every content restriction relaxed, de-duplicates shared cell
 * appearances into numbered entries, and returns either the result or an error string.
 */
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Native = Teigha.DatabaseServices.Table;
using NanoCAD.Contracts;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Bounded exact Table observation for active mechanical cell lifecycles.</summary>
internal static class CadTableEditingReader
{
    /// <summary>
    /// The method string names how the color is defined; aci is set only for index colors and rgb
    /// only for true colors, so at most one of them is non-null.
    /// </summary>
    internal sealed record ColorValue(string method, int? aci, int[]? rgb);
    /// <summary>
    /// One entry per grid line type for a cell; the overrides field holds the integer value of the
    /// native per-grid override flags.
    /// </summary>
    internal sealed record GridValue(string line, string visibility, int lineweight, string? linetype_handle, string line_style, double double_spacing, int overrides, ColorValue color);
    /// <summary>
    /// Margins are always ordered top, left, bottom, right, and grids are always ordered as the six
    /// grid line types are enumerated in Capture.
    /// </summary>
    internal sealed record FormatValue(string cell_style, string data_format, string alignment, double text_height, string? text_style_handle, ColorValue content_color, bool background_none, ColorValue background_color, double[] margins, GridValue[] grids);
    /// <summary>
    /// format is filled only for a merge anchor or an unmerged cell. text_unavailable_reason is
    /// excluded from JSON, so it never affects the size budget or the token.
    /// </summary>
    internal sealed record CellValue(int row, int column, string text, int content_count, int state, bool content_editable, bool format_editable, TableCellRangeSpec? merged_range, FormatValue? format, [property: System.Text.Json.Serialization.JsonIgnore] string? text_unavailable_reason = null);
    /// <summary>
    /// double_bits holds the exact IEEE bit pattern of a Double value as hex, so equality does not
    /// rely on JSON number formatting. native_value_source is excluded from JSON, so it stays out
    /// of the token.
    /// </summary>
    internal sealed record ContentValue(string data_type, string unit_type, System.Text.Json.JsonElement native_value, string double_bits, int overrides, double rotation, double scale, bool auto_scale, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? formula = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? evaluation_unavailable_reason = null, string native_content_type = "Value", [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] NativeTableFormulaFieldRead358? native_formula_field = null, [property: System.Text.Json.Serialization.JsonIgnore] string? native_value_source = null);
    /// <summary>
    /// Cells, Values and CellOverrides are parallel arrays in row-major order, so the cell at (row,
    /// column) sits at index row * Columns + column.
    /// </summary>
    internal sealed record Snapshot(System.Text.Json.JsonElement Common, int Rows, int Columns, double[] RowHeights, double[] ColumnWidths, CellValue[] Cells, string Identity, string Token, ContentValue?[] Values, int[][] CellOverrides);

    /// <summary>
    /// Applied twice: to the running per-cell estimate during capture and to the fully serialized
    /// snapshot at the end.
    /// </summary>
    private const int SnapshotByteBudget = 8 * 1024 * 1024;

    /// <summary>
    /// Reports every requested cell, plus any other cell that has a formula in the after snapshot
    /// whose formula, unavailable reason, raw JSON value or value source differs from the before
    /// snapshot. The result carries the after snapshot's token.
    /// </summary>
    internal static TableCellChange ObservedChanges(int operationIndex, EntityRef target, Snapshot before, Snapshot after, IEnumerable<(int row, int column)> selected, Action cancel)
    {
        var requested = selected.ToHashSet();
        var observed = new List<ObservedTableCell>();
        var budget = new ModelInventoryBudget(cancel);
        foreach (var cell in after.Cells)
        {
            cancel();
            // Row-major index; for example, row 2, column 1 in a 4-column table gives 9. The
            // checked context raises an overflow exception instead of wrapping.
            var index = checked(cell.row * after.Columns + cell.column);
            var now = after.Values[index];
            var previous = before.Values[index];
            var isRequested = requested.Contains((cell.row, cell.column));
            if (!isRequested)
            {
                // && binds tighter than ||, so an unrequested cell is skipped when it has no
                // formula, or when all four compared properties equal the previous ones. A formula
                // cell whose previous content is null is always reported.
                if (now?.formula is null ||
                    now.formula == previous?.formula &&
                    now.evaluation_unavailable_reason == previous?.evaluation_unavailable_reason &&
                    previous is not null && now.native_value.GetRawText() == previous.native_value.GetRawText() &&
                    now.native_value_source == previous.native_value_source)
                    continue;
            }
            // Requested cells are labelled as such even if nothing changed. When content exists
            // but has no recorded source, the source defaults to the native GetValue label.
            var item = new ObservedTableCell(
                cell.row,
                cell.column,
                isRequested ? "requested_cell" : "observed_formula_change",
                now?.formula,
                now?.data_type,
                now?.unit_type,
                now?.native_value,
                now is null ? null : now.native_value_source ?? "native_table_get_value",
                now?.evaluation_unavailable_reason);
            // The item is charged to the inventory budget before it is kept, so the budget object
            // can stop an oversized result.
            budget.Add(item);
            observed.Add(item);
        }
        return new(operationIndex, target, after.Token, observed.ToArray());
    }

    /// <summary>
    /// Central guard: a false condition throws a DomainException carrying the given error code and
    /// message.
    /// </summary>
    internal static void Need(bool value, string message, string code = "UNSUPPORTED_TABLE_CONTENT")
    {
        if (!value) throw new DomainException(code, message);
    }

    /// <summary>
    /// Accepts only finite values with magnitude up to 1e9; for example, 1e10 or NaN throws
    /// INVALID_GEOMETRY. It is also used for heights, margins, rotation and scale.
    /// </summary>
    private static double Number(double value)
    {
        Need(double.IsFinite(value) && Math.Abs(value) <= 1e9, "Native table contains nonfinite/excessive geometry.", "INVALID_GEOMETRY");
        return value;
    }

    private static double[] Point(Point3d point) => new[] { Number(point.X), Number(point.Y), Number(point.Z) };
    private static double[] Vector(Vector3d vector) => new[] { Number(vector.X), Number(vector.Y), Number(vector.Z) };

    /// <summary>
    /// The checks run in order: by layer, by block, ACI, then true color. Any other method falls
    /// back to the enum name with no index or RGB data.
    /// </summary>
    private static ColorValue Color(Teigha.Colors.Color color)
    {
        string method = color.IsByLayer ? "by_layer" :
            color.IsByBlock ? "by_block" :
            color.IsByAci ? "aci" :
            color.IsByColor ? "true_color" : color.ColorMethod.ToString();
        return new ColorValue(method, color.IsByAci ? color.ColorIndex : null,
            color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null);
    }

    /// <summary>
    /// Fails with a diagnostic payload when the id is null, invalid or erased, naming the getter
    /// and cell position; otherwise it returns the normalized handle. Callers that allow a missing
    /// reference test IsNull before calling.
    /// </summary>
    private static string Handle(ObjectId id, Native table, string getter, int? row = null, int? column = null, int? contentIndex = null, string? component = null)
    {
        if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
            throw new DomainException("UNSUPPORTED_TABLE_CONTENT", $"A native Table snapshot reference is unavailable at {getter}.",
                false, new { owner_handle = table.ObjectId.IsNull ? null : table.Handle.ToString(), getter, row, column, content_index = contentIndex, component, id_is_null = id.IsNull, id_is_valid = !id.IsNull && id.IsValid, id_handle = (id.IsNull || !id.IsValid) ? null : id.Handle.ToString() });
        return Validation.NormalizeHandle(id.Handle.ToString());
    }

    /// <summary>
    /// Accepts at most 4096 characters with no control characters, backslashes or braces, and no
    /// "%&lt;" or "%%" sequences. For example, "A{B}" is rejected with UNSUPPORTED_TABLE_CONTENT.
    /// </summary>
    private static string Literal(string text)
    {
        Need(text.Length <= 4096 &&
            !text.Any(char.IsControl) && text.IndexOfAny(new[] { '\\', '{', '}' }) < 0 &&
            !text.Contains("%<") && !text.Contains("%%"),
            "Lifecycle editing supports plain literal text without formatting/field codes.");
        return text;
    }

    /// <summary>
    /// Collects table-level defaults for the title, header and data row roles: colors, alignment,
    /// text style, text height and the six grid lines. data_type and unit_type are always null, and
    /// a fixed state string explains why.
    /// </summary>
    private static object[] RowDefaults(Native table, Action cancel)
    {
        var rows = new List<object>();
        foreach (RowType role in new[] { RowType.TitleRow, RowType.HeaderRow, RowType.DataRow })
        {
            cancel();
            // The native Color objects are disposed at the end of each role iteration.
            using var content = table.ContentColor(role); using var background = table.BackgroundColor(role);
            var returnedGrids = new List<object>();
            foreach (GridLineType grid in new[] { GridLineType.HorizontalTop, GridLineType.HorizontalInside,
                GridLineType.HorizontalBottom, GridLineType.VerticalLeft, GridLineType.VerticalInside,
                GridLineType.VerticalRight })
            {
                // Each grid color is disposed at the end of its iteration, after Color has copied
                // its data into a ColorValue.
                cancel(); using var key = table.GridColor(grid, role);
                returnedGrids.Add(new { line = grid.ToString(), color = Color(key),
                    lineweight = (int)table.GridLineWeight(grid, role), visibility = table.GridVisibility(grid, role) });
            }
            rows.Add(new { role = role.ToString(), content_color = Color(content), background_none = table.IsBackgroundColorNone(role),
                background_color = Color(background), alignment = table.Alignment(role).ToString(),
                text_style_handle = table.TextStyle(role).IsNull ? null : Handle(table.TextStyle(role), table, "TextStyle(RowType)", contentIndex: null, component: role.ToString()),
                text_height = Number(table.TextHeight(role)),
                data_type = (string?)null,
                unit_type = (string?)null,
                data_type_state =
                    "legacy_row_role_type_getters_unavailable; actual_per_cell_GetDataType_remains_observed",
                grids = returnedGrids.ToArray() });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// All bounds are inclusive, so a range from row 1 to row 2 contains both rows.
    /// </summary>
    internal static bool Contains(TableCellRangeSpec range, int row, int column)
        => row >= range.TopRow && row <= range.BottomRow && column >= range.LeftColumn && column <= range.RightColumn;

    /// <summary>
    /// True for unmerged cells and for the top-left cell of a merged range.
    /// </summary>
    internal static bool Anchor(CellValue cell)
        => cell.merged_range is null || cell.merged_range.TopRow == cell.row && cell.merged_range.LeftColumn == cell.column;

    /// <summary>
    /// Returns null for unmerged cells. Otherwise it returns the validated native merge range,
    /// failing with OBJECT_READ_FAILED if that range is missing, out of bounds, does not contain
    /// the cell, or spans only one cell.
    /// </summary>
    internal static TableCellRangeSpec? MergedRange(Native table, int row, int column, Action cancel)
    {
        cancel();
        var cell = table.Cells[row, column];
        var merged = cell.IsMerged;
        // IsMerged is nullable. False returns immediately, null fails the following Need, and only
        // true goes on to read the range.
        if (merged == false) return null;
        Need(merged.GetValueOrDefault(), "Native cell merge state is unavailable.", "OBJECT_READ_FAILED");
        var range = cell.GetMergeRange();
        if (range is null) throw new DomainException("OBJECT_READ_FAILED", "Native merged range is unavailable.");
        // The spec's argument order is top, left, bottom, right; for example, a merge over rows
        // 1–2 and columns 3–4 becomes (1, 3, 2, 4).
        var value = new TableCellRangeSpec(range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn);
        // Accepted topology mutations must fail closed if the native range is
        // malformed rather than invalidate a terminal success after storage.
        Need(value.TopRow >= 0 && value.LeftColumn >= 0 && value.BottomRow >= value.TopRow &&
            value.RightColumn >= value.LeftColumn &&
            value.BottomRow < table.Rows.Count && value.RightColumn < table.Columns.Count &&
            Contains(value, row, column) &&
            (value.BottomRow > value.TopRow || value.RightColumn > value.LeftColumn), "Native merged range is inconsistent.", "OBJECT_READ_FAILED");
        return value;
    }

    /// <summary>Captures an exact table snapshot and its mutation token.</summary>
    internal static Snapshot Capture(Native table, Action cancel, bool requireWorldXy = true, bool allowFormattedText = false, bool allowNumeric = false, bool allowFormulas = false)
    {
        cancel();
        // A strict type comparison, so subclasses of Table are rejected as well.
        Need(table.GetType() == typeof(Native), "Expected an exact native Table.", "UNSUPPORTED_ENTITY_TYPE");
        Need(table.Rows.Count > 0 && table.Columns.Count > 0, "Native table has no usable rows or columns.", "UNSUPPORTED_TABLE_CONTENT");
        var position = table.Position; var normal = table.Normal; var direction = table.Direction;
        // Position/Layout and merge operations deliberately remain WCS/Z=0 slices.
        // Richer value/content/geometry stages select direction/normal themselves.
        if (requireWorldXy) Need(Math.Abs(position.Z) <= 1e-9 && normal.IsEqualTo(Vector3d.ZAxis) &&
            Math.Abs(direction.Z) <= 1e-9,
            "Row/column, merge and literal text lifecycle currently supports native WCS XY/Z0 tables; cell formatting retains any native table plane.",
            "OUT_OF_SCOPE");
        // The formula reader lives for the whole capture and is checked once more through
        // ValidateRoot after all cells are read.
        using var formulaReader = new CadTableFormulaField358.Reader(table, cancel);
        using (var links = table.GetDataLink())
            Need(links.Count == 0, "Data-linked native tables require their owning adapter.", "UNSUPPORTED_TABLE_CONTENT");
        int rows = table.Rows.Count, columns = table.Columns.Count;
        // Width and height are only range-checked; their values are not stored.
        Number(table.Width); Number(table.Height);
        var defaults = RowDefaults(table, cancel);
        var common = EntityAdapter.StoredProperties(table);
        var rowHeights = new double[rows]; var columnWidths = new double[columns];
        for (int row = 0; row < rows; row++) { cancel(); rowHeights[row] = Number(table.RowHeight(row)); }
        for (int column = 0; column < columns; column++) { cancel(); columnWidths[column] = Number(table.ColumnWidth(column)); }
        bool titleSuppressed = table.IsTitleSuppressed, headerSuppressed = table.IsHeaderSuppressed;
        string flowDirection = table.FlowDirection.ToString();
        double horizontalMargin = Number(table.HorizontalCellMargin), verticalMargin = Number(table.VerticalCellMargin);
        // These three lists grow together, one entry per cell, so index i refers to the same cell
        // in each.
        var values = new List<CellValue>();
        var contents = new List<ContentValue?>(); var overrides = new List<int[]>();
        // Reserve the final serialized envelope, snapshot/CAS wrappers and
        // JSON-RPC envelope while the bounded values are assembled.
        long resultBytes = 2048;
        // Row-major order gives the indexing that ObservedChanges and TryRead use to find a cell's
        // content.
        foreach (var row in Enumerable.Range(0, rows))
        foreach (var column in Enumerable.Range(0, columns))
        {
            cancel(); Need(!table.IsLinked(row, column), "Linked cells are outside plain table lifecycle editing.", "UNSUPPORTED_TABLE_CONTENT");
            var merged = MergedRange(table, row, column, cancel);
            // Empty cells (count 0) keep empty text and null content; more than one content item
            // is rejected.
            int count = table.Cells[row, column].Contents.Count;
            Need(count <= 1, "Multiple native cell contents require their content adapter.", "UNSUPPORTED_TABLE_CONTENT");
            string text = ""; string? textUnavailable = null; FormatValue? cellFormat = null; ContentValue? content = null;
            if (count == 1)
            {
                var contentType = table.GetContentTypes(row, column, 0);
                var contentId = table.GetFieldId(row, column, 0);
                var contentCell = table.Cells[row, column].Contents[0];
                var formula = table.GetFormula(row, column, 0);
                var containsFormula = contentCell.HasFormula;
                // A formula counts only when the caller allows formulas and the content reports
                // one; any other non-empty formula string is rejected on the next line.
                var formulaAuthorized = allowFormulas && containsFormula;
                // The field reader is consulted for every content item, and its result is stored
                // with the content.
                var formulaField = formulaReader.Read(contentId, formulaAuthorized, formula, contentType, row, column);
                Need(formulaAuthorized || string.IsNullOrEmpty(formula), "Formula cell content is outside plain table lifecycle editing.", "UNSUPPORTED_TABLE_CONTENT");
                Need(!formulaAuthorized || !string.IsNullOrWhiteSpace(formula), "Native formula flag has no observable stored expression.", "OBJECT_READ_FAILED");
                var type = table.GetDataType(row, column, 0);
                // Only unitless strings count as plain text. Formula cells skip the numeric check
                // below, whatever their data type.
                bool plainText = type.DataType == DataType.String && type.UnitType == UnitType.Unitless;
                bool nativeWorkflowObserved = formulaAuthorized || plainText;
                if (!nativeWorkflowObserved)
                {
                    // Non-text, non-formula content needs allowNumeric, a Long or Double type, and
                    // a unit name from the validation list, compared ordinally.
                    Need(allowNumeric && type.DataType is (DataType.Long or DataType.Double) &&
                        TableValueEditingValidation336.UnitTypes.Contains(
                            type.UnitType.ToString(), StringComparer.Ordinal),
                        "Numeric or unsupported unit-bearing cell content is outside this table adapter.",
                        "UNSUPPORTED_TABLE_CONTENT");
                }
                cancel();
                // Observe the formula result through the same native value
                // getter used by the returned result. Only failure of that
                // getter becomes an explicit unavailable reason.
                object? value = null; string? unavailable = null;
                // Content with a field id reads its value and text from the formula reader's
                // cache; content without one uses the table getters directly.
                var cache = contentId.IsNull ? null : formulaReader.Cache(contentId, formula);
                try
                {
                    // Whether the value comes from the cache or from GetValue, it must still match
                    // the datatype check below.
                    value = cache is null ? table.GetValue(row, column, 0) : cache.Value;
                    unavailable = cache?.ValueReason;
                    // Long content must come back as a boxed int, String as a string, and Double
                    // as a finite double; anything else does not match.
                    bool matching = type.DataType == DataType.String && value is string ||
                        type.DataType == DataType.Long && value is int ||
                        type.DataType == DataType.Double && value is double number && double.IsFinite(number);
                    // A formula value not matching its datatype (e.g. non-finite Double)
                    // is reported as unavailable instead of becoming JSON.
                    if (!matching && formulaAuthorized)
                    {
                        // Only formula cells take this path; for them a mismatch keeps the cell
                        // and records a reason instead of throwing.
                        value = null;
                        unavailable ??= "Native formula has no finite scalar value matching its observed datatype.";
                    }
                    else Need(matching, "Native scalar value has an unavailable or inconsistent storage type.", "OBJECT_READ_FAILED");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) when (formulaAuthorized && exception is not DomainException)
                {
                    value = null; unavailable = $"Native formula value getter unavailable: {exception.GetType().Name}";
                }
                // A null value serializes to a JSON null element.
                var json = JsonSerializer.SerializeToElement(value, Wire.Json);
                // For example, 1.0 gives "3FF0000000000000"; non-double values get no bits.
                string? valueBits = value is double doubleValue ? BitConverter.DoubleToInt64Bits(doubleValue).ToString("X16") : null;
                // overrides starts at 0 and is filled in after the cell loop, once the per-cell
                // byte checks are done.
                content = new(type.DataType.ToString(), type.UnitType.ToString(), json, valueBits,
                    0,
                    Number(contentCell.Rotation), Number(contentCell.Scale), contentCell.IsAutoScale,
                    formulaAuthorized ? formula : null, unavailable,
                    contentType.ToString(), formulaField,
                    cache?.ValueSource);
                // Field cache text when available; native text getter otherwise.
                var textSample = cache is null ? table.GetTextString(row, column, 0) : cache.Text;
                textUnavailable = cache?.TextReason;
                // The literal check applies only to plain-text cells when formatted text is not
                // allowed; numeric and formula text is kept as read.
                text = allowFormattedText || !plainText ? textSample
                    : Literal(textSample);
            }
            // Since the merge range is known to contain the cell, this holds only at its top-left
            // corner. For example, a cell at row 2 in a range whose top row is 1 gives Min(1, 2) =
            // 1, which is not 2, so no format is read for it.
            if (row == Math.Min(merged?.TopRow ?? row, row) && column == Math.Min(merged?.LeftColumn ?? column, column))
            {
                // Empty cells use the cell-level getters; cells with content use the getters for
                // content index 0. Data format, height and style follow the same rule.
                using var fit = count == 0 ? table.ContentColor(row, column) : table.GetContentColor(row, column, 0);
                using var back = table.BackgroundColor(row, column);
                var grids = new List<GridValue>();
                foreach (GridLineType grid in new[] { GridLineType.HorizontalTop, GridLineType.HorizontalInside,
                    GridLineType.HorizontalBottom, GridLineType.VerticalLeft, GridLineType.VerticalInside,
                    GridLineType.VerticalRight })
                {
                    cancel();
                    using var key = table.GetGridColor(row, column, grid);
                    // A null linetype becomes a null handle; any other unusable reference fails in
                    // Handle.
                    var linetype = table.GetGridLinetype(row, column, grid);
                    grids.Add(new GridValue(grid.ToString(), table.GetGridVisibility(row, column, grid).ToString(),
                        (int)table.GetGridLineWeight(row, column, grid),
                        linetype.IsNull ? null : Handle(linetype, table, "GetGridLinetype", row, column, component: grid.ToString()),
                        table.GetGridLineStyle(row, column, grid).ToString(), Number(table.GetGridDoubleLineSpacing(row, column, grid)),
                        (int)table.GetOverrides(row, column, grid), Color(key)));
                }
                string cellStyle = table.GetCellStyle(row, column); string dataFormat = count == 0 ? table.GetDataFormat(row, column) : table.GetDataFormat(row, column, 0);
                string alignment = table.Alignment(row, column).ToString();
                double height = Number(count == 0 ? table.TextHeight(row, column) : table.GetTextHeight(row, column, 0));
                var style = count == 0 ? table.TextStyle(row, column) : table.GetTextStyleId(row, column, 0);
                // Unlike the linetype, the text style id is passed to Handle without a null check,
                // so a cell with no style fails the capture.
                cellFormat = new(cellStyle, dataFormat, alignment, height, Handle(style, table, count == 0 ? "TextStyle(row,column)" : "GetTextStyleId", row, column, contentIndex: count == 0 ? null : 0),
                    Color(fit), table.IsBackgroundColorNone(row, column), Color(back),
                    new[] { CellMargins.Top, CellMargins.Left, CellMargins.Bottom, CellMargins.Right }.Select(m => Number(table.GetMargin(row, column, m))).ToArray(), grids.ToArray());
            }
            // The style-override array is left empty here and filled after the loop, so the
            // per-cell estimate counts it as empty.
            cancel(); var ov = Array.Empty<int>();
            var cellValue = new CellValue(row, column, text, count, (int)table.GetCellState(row, column),
                table.IsContentEditable(row, column), table.IsFormatEditable(row, column), merged, cellFormat, textUnavailable);
            // Each cell's serialized size, with JSON-ignored properties left out, is added to the
            // 2048-byte reserve, so an oversized table fails before all of its cells are read.
            resultBytes += JsonSerializer.SerializeToUtf8Bytes(
                new { cell = cellValue, content, ov }, Wire.Json).Length;
            Need(resultBytes <= SnapshotByteBudget, "Stored table snapshot exceeds the actual8MiB memory budget; no cell-count truncation occurred.", "RESPONSE_LIMIT_EXCEEDED");
            values.Add(cellValue);
            contents.Add(content); overrides.Add(ov);
        }
        formulaReader.ValidateRoot();
        // Bind content overrides and ordered cell style overrides into token.
        for (int index = 0; index < values.Count; index++)
        {
            cancel();
            var cell = values[index]; var content = contents[index];
            // The record is replaced with a copy; the lists still hold the same position for each
            // cell.
            if (content is not null) contents[index] = content with { overrides = (int)table.GetOverrides(cell.row, cell.column, 0) };
            // Overrides are sorted, so the token does not depend on the order in which the native
            // call returns them.
            overrides[index] = table.CellStyleOverrides(cell.row, cell.column).Select(item => (int)item).OrderBy(item => item).ToArray();
        }
        // Table-wide data that enters the token, including the style handle, placement vectors,
        // sorted table overrides and the row-role defaults.
        var commonElement = Wire.Element(new { table_style_handle = Handle(table.TableStyle, table, "TableStyle"), position = Point(position), direction = Vector(direction), normal = Vector(normal),
            storage_properties = common, table_overrides = table.TableStyleOverrides().Select(item => (int)item).OrderBy(item => item).ToArray(),
            is_title_suppressed = titleSuppressed, is_header_suppressed = headerSuppressed, flow_direction = flowDirection,
            horizontal_cell_margin = horizontalMargin, vertical_cell_margin = verticalMargin,
            row_defaults = defaults });
        var valuesElement = Wire.Element(new { common = commonElement, rows, columns, row_heights = rowHeights, column_widths = columnWidths,
            cells = values.ToArray(), values = contents.ToArray(), cell_overrides = overrides.ToArray() });
        // This check covers the complete serialized snapshot, including the overrides added after
        // the per-cell estimates.
        Need(JsonSerializer.SerializeToUtf8Bytes(valuesElement, Wire.Json).Length <= SnapshotByteBudget,
            "Stored table snapshot exceeds the actual8MiB memory budget.", "RESPONSE_LIMIT_EXCEEDED");
        // A detached table uses the identity "detached"; otherwise the identity is the table
        // handle and owner handle joined by a colon.
        string identity = $"{(table.ObjectId.IsNull ? "detached" : table.Handle + ":" + table.OwnerId.Handle)}";
        // The token is an uppercase hex SHA-256 of the identity and the full values, so any change
        // to a tracked property or to the owner gives a different token.
        string token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { identity, values = valuesElement }, Wire.Json)));
        return new(commonElement, rows, columns, rowHeights, columnWidths, values.ToArray(), identity, token, contents.ToArray(), overrides.ToArray());
    }

    /// <summary>
    /// appearance_id points at an entry in ReadValue.appearance_formats; alignment, height, text
    /// style and content color stay on each cell.
    /// </summary>
    internal sealed record ReadFormat(string alignment, double text_height, string? text_style_handle, ColorValue content_color, int appearance_id);
    internal sealed record AppearanceValue(string cell_style, string data_format, bool background_none, ColorValue background_color, double[] margins, GridValue[] grids);
    /// <summary>
    /// The same fields as AppearanceValue, plus the id that cells use to refer to it.
    /// </summary>
    internal sealed record ReadAppearance(int id, string cell_style, string data_format, bool background_none, ColorValue background_color, double[] margins, GridValue[] grids);
    internal sealed record ReadCell(int row, int column, string text, int content_count, int state, bool content_editable, bool format_editable,
        TableCellRangeSpec? merged_range, ReadFormat? format, string? data_type, string? unit_type, System.Text.Json.JsonElement? native_value,
        ReadContentLayout? content_layout, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? formula = null,
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? evaluation_unavailable_reason = null,
        string native_content_type = "Value",
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] NativeTableFormulaFieldRead358? native_formula_field = null,
        string? native_value_source = null,
        string? text_unavailable_reason = null);
    /// <summary>
    /// Present only when the cell has content.
    /// </summary>
    internal sealed record ReadContentLayout(double rotation, double scale, bool auto_scale);
    /// <summary>
    /// The three workflow fields hold static descriptions supplied by the validation and layout
    /// classes.
    /// </summary>
    internal sealed record ReadValue(string table_token, string table_style_handle, ReadCell[] cells, ReadAppearance[] appearance_formats,
        TableFormulaWorkflowRead350? formula_workflows = null, TableTopologyWorkflow354? topology_workflows = null, object? layout_workflow = null);

    /// <summary>Compact stored-value snapshot: every requested cell is returned
    /// with deterministic appearance ids, while identical cell/margin/grid
    /// appearances are stored once. Arrays/JsonElement use structural equality.</summary>
    internal static (object? Value, string? Error) TryRead(Native table, Action cancel)
    {
        try
        {
            // Every restriction is relaxed, so tables outside the world XY plane, formatted text,
            // numeric values and formulas are all read, not rejected.
            var snapshot = Capture(table, cancel, requireWorldXy: false, allowFormattedText: true, allowNumeric: true, allowFormulas: true);
            var appearances = new List<ReadAppearance>(); var index = new Dictionary<string, int>(StringComparer.Ordinal);
            var cells = new List<ReadCell>();
            foreach (var cell in snapshot.Cells)
            {
                cancel(); ReadFormat? format = null;
                if (cell.format is FormatValue value)
                {
                    var shared = new AppearanceValue(value.cell_style, value.data_format, value.background_none,
                        value.background_color, value.margins, value.grids);
                    // The key is the serialized shared part. The first new key gets id 0, the next
                    // new one gets 1, and so on; a cell whose key is already known reuses that id.
                    var key = JsonSerializer.Serialize(shared, Wire.Json);
                    if (!index.TryGetValue(key, out var id)) { id = appearances.Count; index.Add(key, id);
                        appearances.Add(new ReadAppearance(id, shared.cell_style, shared.data_format, shared.background_none, shared.background_color, shared.margins, shared.grids)); }
                    format = new(value.alignment, value.text_height, value.text_style_handle, value.content_color, id);
                }
                // Looks up the content at the same row-major index used in Capture.
                var content = snapshot.Values[checked(cell.row * snapshot.Columns + cell.column)];
                cells.Add(new ReadCell(cell.row, cell.column, cell.text, cell.content_count, cell.state,
                    cell.content_editable, cell.format_editable, cell.merged_range, format,
                    content?.data_type, content?.unit_type, content?.native_value,
                    content is null ? null : new(content.rotation, content.scale, content.auto_scale),
                    content?.formula, content?.evaluation_unavailable_reason,
                    content?.native_content_type ?? "none",
                    content?.native_formula_field,
                    content?.native_value_source,
                    cell.text_unavailable_reason));
            }
            var result = new ReadValue(snapshot.Token, snapshot.Common.GetProperty("table_style_handle").GetString()!,
                cells.ToArray(), appearances.ToArray(),
                TableFormulaRangeValidation350.Describe(),
                TableTopologyValidation354.Describe(),
                CadTableNativeLayout356.Describe());
            // The compact result has its own 224 KiB limit, separate from the 8 MiB snapshot
            // budget.
            Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 224 * 1024,
                "Compact table editing metadata exceeds the actual response-byte budget.", "RESPONSE_LIMIT_EXCEEDED");
            // Advisory diagnostics through the native object adapter; the
            // returned value is unchanged.
            CadTableSnapshotDiagnostics346.Observe(table, snapshot, cancel);
            // The error slot is null on success.
            return (result, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (DomainException exception) { return (null, $"{exception.Error.code}: {exception.Error.message}"); }
        catch (Exception exception) when (exception is not CadTableFormulaField358.CleanupFailure) { return (null, "Stored native table editing metadata unavailable: " + exception.GetType().Name); }
    }
}

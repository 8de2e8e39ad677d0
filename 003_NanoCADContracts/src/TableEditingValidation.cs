/*
 * Validates a JSON table-editing request against one selected table and turns it into a
 * TableEditingSpec, throwing a DomainException with code INVALID_ARGUMENT and a dotted field path
 * on the first problem found. Parse reads the operation name first, and its prefix and suffix
 * decide which fields Shape allows. Insert and delete read an index and a count, and insert also
 * reads a new row height or column width and a rectangular matrix of literal cell values. The two
 * set operations read a list of distinct cells, and merge and unmerge read an inclusive range. The
 * small helpers (Required, Shape, Index, Text, Size, Aci) carry the checks that all branches
 * share.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class TableEditingValidation
{
    /// <summary>
    /// Parse derives its behaviour from these names: the "insert_" and "delete_" prefixes and the
    /// "_rows" suffix choose the allowed fields and the axis, so a new entry that follows those
    /// patterns changes the accepted shape.
    /// </summary>
    public static readonly string[] Operations =
    [
        "insert_table_rows", "delete_table_rows",
        "insert_table_columns", "delete_table_columns",
        "merge_table_cells", "unmerge_table_cells",
        "set_table_cell_format", "set_table_cell_text"
    ];
    /// <summary>
    /// Cell alignment names, matched ordinally, so case must match exactly.
    /// </summary>
    public static readonly string[] Alignments =
    [
        "TopLeft", "TopCenter", "TopRight",
        "MiddleLeft", "MiddleCenter", "MiddleRight",
        "BottomLeft", "BottomCenter", "BottomRight"
    ];
    /// <summary>
    /// Each grid entry in a cell format names exactly one of these lines, and no line may repeat
    /// within one grids array.
    /// </summary>
    public static readonly string[] GridLines =
    [
        "HorizontalTop", "HorizontalInside", "HorizontalBottom",
        "VerticalLeft", "VerticalInside", "VerticalRight"
    ];

    public static bool Handles(EditSpec edit) => edit is TableEditingSpec;

    /// <summary>
    /// Ordinal comparison, so "Insert_table_rows" is not recognised.
    /// </summary>
    public static bool Handles(string operation) =>
        Operations.Contains(operation, StringComparer.Ordinal);

    /// <summary>
    /// The message is prefixed with the failing path, and the same path is also passed as an
    /// anonymous details object.
    /// </summary>
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", $"{path}: {message}", false, new { path });

    /// <summary>
    /// A missing field is reported at "path.name", for example "edit.index".
    /// </summary>
    private static JsonElement Required(JsonElement value, string name, string path)
    {
        return value.TryGetProperty(name, out var required) ? required : throw Invalid($"{path}.{name}", "Required field.");
    }

    /// <summary>
    /// Only checks which names are present, not that any are required. A JSON object can repeat a
    /// key, so the seen set rejects a second "count" as well as any name outside the fields list.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || !fields.Contains(property.Name, StringComparer.Ordinal))
                throw Invalid($"{path}.{property.Name}", "Unknown or duplicate field.");
    }

    /// <summary>
    /// TryGetInt32 fails for fractions such as 1.5 and for values beyond Int32. The lower bound is
    /// 0 for indexes and 1 when positive is set, so a count of 0 is rejected while an index of 0 is
    /// accepted.
    /// </summary>
    private static int Index(JsonElement value, string path, bool positive = false)
    {
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var integer) && integer >= (positive ? 1 : 0)
            ? integer : throw Invalid(path, "Expected a nonnegative integer index or positive count.");
    }

    /// <summary>
    /// The max limit counts UTF-16 code units, so a character outside the BMP uses two of the
    /// default 255.
    /// </summary>
    private static string Text(JsonElement value, string path, int max = 255)
    {
        if (value.ValueKind != JsonValueKind.String) throw Invalid(path, "Expected bounded text.");
        string text;
        // An InvalidOperationException from reading the string is turned into the same
        // path-prefixed validation error.
        try { text = value.GetString()!; }
        catch (InvalidOperationException) { throw Invalid(path, "Expected valid Unicode scalar text."); }
        return text.Length <= max ? text : throw Invalid(path, "Expected bounded text.");
    }

    /// <summary>
    /// Accepts up to 4096 units of plain text. Any control character (including newline and tab), a
    /// backslash, a brace, "%&lt;" or "%%" is rejected, so the text cannot carry formatting codes
    /// or fields.
    /// </summary>
    public static string Literal(JsonElement value, string path)
    {
        var text = Text(value, path, 4096);
        if (text.Any(char.IsControl) || text.IndexOfAny(['\\', '{', '}']) >= 0 ||
            text.Contains("%<", StringComparison.Ordinal) || text.Contains("%%", StringComparison.Ordinal))
            throw Invalid(path, "Only literal plain text, without fields/formatting codes.");
        return text;
    }

    /// <summary>
    /// The value must be a finite number from 0.001 to 1000000 inclusive, for example 0.0005 fails
    /// and 2.5 passes.
    /// </summary>
    private static double Size(JsonElement value, string path) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var size) && double.IsFinite(size) && size >= 0.001 && size <= 1_000_000
            ? size : throw Invalid(path, "Expected0.001..1000000 drawing millimeters.");

    /// <summary>
    /// color_aci is optional and gives null when absent. Index already enforces 0 or more, so only
    /// the upper bound is checked here: 256 passes and 257 fails.
    /// </summary>
    private static int? Aci(JsonElement value, string path)
    {
        int? color = value.TryGetProperty("color_aci", out var required) ? Index(required, $"{path}.color_aci") : null;
        return color is > 256 ? throw Invalid($"{path}.color_aci", "Expected ACI0..256;0=ByBlock,256=ByLayer.") : color;
    }

    /// <summary>
    /// Mode "none" yields a cleared background, and the narrower Shape check then rejects any color
    /// field sent alongside it. Mode "color" needs at least one of color_aci or color_rgb, and any
    /// other mode is rejected.
    /// </summary>
    private static TableCellBackgroundChanges Background(JsonElement value, string path)
    {
        Shape(value, path, "mode", "color_aci", "color_rgb");
        var mode = Text(Required(value, "mode", path), $"{path}.mode");
        if (mode == "none") { Shape(value, path, "mode"); return new(true); }
        Shape(value, path, "mode", "color_aci", "color_rgb");
        if (mode != "color") throw Invalid($"{path}.mode", "Expected none or color.");
        var color = Aci(value, path);
        var rgb = AppearanceValidation.Parse(value, path).ColorRgb;
        if (color is null && rgb is null) throw Invalid(path, "Color background requires color_aci or color_rgb.");
        return new(None: false, ColorAci: color, ColorRgb: rgb);
    }

    /// <summary>
    /// The array must be non-empty. Each entry is validated on its own and returned in input order
    /// as one TableGridFormatChanges.
    /// </summary>
    private static TableGridFormatChanges[] Grids(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
            throw Invalid(path, "Select at least one explicit native grid line.");
        var grids = new List<TableGridFormatChanges>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var grid in value.EnumerateArray())
        {
            Shape(grid, path, "line", "visible", "color_aci", "color_rgb",
                "lineweight_hundredth_mm", "linetype_handle");
            var line = Text(Required(grid, "line", path), $"{path}.line");
            if (!GridLines.Contains(line, StringComparer.Ordinal) || !seen.Add(line))
                throw Invalid($"{path}.line",
                    "Use a distinct published single grid line, without combined masks.");
            // Shape has already ruled out duplicate and unknown keys, and "line" is required, so
            // exactly one property means only the line was named and no appearance field was
            // given.
            if (grid.EnumerateObject().Count() == 1) throw Invalid(path, "At least one grid appearance field required.");
            bool? visible = null;
            if (grid.TryGetProperty("visible", out var state))
            {
                if (state.ValueKind != JsonValueKind.True && state.ValueKind != JsonValueKind.False)
                    throw Invalid($"{path}.visible", "Expected boolean.");
                visible = state.GetBoolean();
            }
            int? lineweight = null;
            if (grid.TryGetProperty("lineweight_hundredth_mm", out var weight))
            {
                // The lineweight must be an Int32 found in ModifyValidation.Lineweights; any other
                // number is rejected.
                if (weight.ValueKind != JsonValueKind.Number || !weight.TryGetInt32(out var weightValue) ||
                    !ModifyValidation.Lineweights.Contains(weightValue))
                    throw Invalid($"{path}.lineweight_hundredth_mm",
                        "Use a published native lineweight value.");
                lineweight = weightValue;
            }
            var color = Aci(grid, path);
            var rgb = AppearanceValidation.Parse(grid, path).ColorRgb;
            // The linetype handle is limited to 16 characters before NormalizeHandle is applied.
            var linetype = grid.TryGetProperty("linetype_handle", out var handle)
                ? Validation.NormalizeHandle(Text(handle, $"{path}.linetype_handle", 16)) : null;
            grids.Add(new(line, visible, color, rgb, lineweight, linetype));
        }
        return [.. grids];
    }

    /// <summary>
    /// Exactly one handle is required. The operation is read and checked before Shape so that the
    /// allowed field set can depend on it.
    /// </summary>
    public static TableEditingSpec Parse(JsonElement input, string path, string[] handles)
    {
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Select one existing native Table.");
        var operation = Text(Required(input, "operation", path), $"{path}.operation");
        if (!Handles(operation)) throw Invalid($"{path}.operation", "Unknown table editing operation.");
        // Merge and unmerge are neither insert nor delete. For example, insert_table_columns gives
        // insert true, rows false and axis "width".
        var insert = operation.StartsWith("insert_", StringComparison.Ordinal);
        var delete = operation.StartsWith("delete_", StringComparison.Ordinal);
        var rows = operation.EndsWith("_rows", StringComparison.Ordinal);
        var axis = rows ? "height" : "width";
        // Shape also rejects a non-object input. formula_replacements is allowed only for insert
        // and delete, and the size field is allowed only for insert.
        Shape(input, path, insert ? ["operation", "handles", "table_token", "index", "count", axis, "values", "formula_replacements"]
            : delete ? ["operation", "handles", "table_token", "index", "count", "formula_replacements"]
            : operation is "set_table_cell_format" or "set_table_cell_text" ? ["operation", "handles", "table_token", "cells"] : ["operation", "handles", "table_token", "range"]);
        // Text caps the token at 64 characters, then this check needs exactly 64 uppercase hex
        // digits, so a lowercase "a" anywhere fails.
        var token = Text(Required(input, "table_token", path), $"{path}.table_token", 64);
        if (token.Length != 64 || token.Any(c => !"0123456789ABCDEF".Contains(c)))
            throw Invalid($"{path}.table_token", "Use the exact uppercase table_token from current inspect_objects geometry.editing.");
        int? index = null, count = null;
        double? size = null;
        string[][]? values = null;
        TableCellRangeSpec? range = null;
        TableCellFormatEdit[]? cells = null;
        TableCellTextEdit[]? textCells = null;
        // Both insert and delete need an index of 0 or more and a count of 1 or more.
        if (insert || delete)
        {
            index = Index(Required(input, "index", path), $"{path}.index");
            count = Index(Required(input, "count", path), $"{path}.count", true);
            if (insert)
            {
                // size is the height of each inserted row or the width of each inserted column,
                // following axis.
                size = Size(Required(input, axis, path), $"{path}.{axis}");
                var matrix = Required(input, "values", path);
                // Values is a non-empty array of non-empty arrays, and each cell passes Literal.
                if (matrix.ValueKind != JsonValueKind.Array || matrix.GetArrayLength() == 0)
                    throw Invalid($"{path}.values", "Supply the literal contents of every inserted cell, in row-major order.");
                var parsed = new List<string[]>();
                foreach (var row in matrix.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() == 0) throw Invalid($"{path}.values", "Expected nonempty rows of literal strings.");
                    parsed.Add(row.EnumerateArray().Select(v => Literal(v, $"{path}.values")).ToArray());
                }
                // Every row must have the same length. Because the matrix is non-empty, exactly
                // one distinct length remains.
                if (parsed.Select(r => r.Length).Distinct().Count() != 1) throw Invalid($"{path}.values", "All rows must have the same number of columns.");
                values = [.. parsed];
                // For rows, the number of value rows must equal count; for columns, the row width
                // must. For example, insert_table_columns with count 2 needs rows like ["a","b"],
                // with any number of rows.
                if ((rows && values.Length != count) || (!rows && values[0].Length != count)) throw Invalid($"{path}.values", "Inserted values must match count along the edited axis.");
            }
        }
        else if (operation == "set_table_cell_text")
        {
            // Needs a non-empty list in which each (row, column) pair appears once, each with
            // literal text.
            var edits = Required(input, "cells", path);
            if (edits.ValueKind != JsonValueKind.Array || edits.GetArrayLength() == 0) throw Invalid($"{path}.cells", "Select at least one cell.");
            var parsed = new List<TableCellTextEdit>(); var coordinates = new HashSet<(int, int)>();
            foreach (var edit in edits.EnumerateArray())
            {
                Shape(edit, $"{path}.cells", "row", "column", "text");
                var row = Index(Required(edit, "row", path), $"{path}.cells.row"); var column = Index(Required(edit, "column", path), $"{path}.cells.column");
                if (!coordinates.Add((row, column))) throw Invalid($"{path}.cells", "Duplicate cell.");
                parsed.Add(new TableCellTextEdit(row, column, Literal(Required(edit, "text", path), $"{path}.cells.text")));
            }
            textCells = [.. parsed];
        }
        else if (operation == "set_table_cell_format")
        {
            // Same cell list rules as text editing, but each cell carries a properties object.
            var edits = Required(input, "cells", path);
            if (edits.ValueKind != JsonValueKind.Array || edits.GetArrayLength() == 0) throw Invalid($"{path}.cells", "Select at least one cell.");
            var parsed = new List<TableCellFormatEdit>(); var coordinates = new HashSet<(int, int)>();
            foreach (var edit in edits.EnumerateArray())
            {
                Shape(edit, $"{path}.cells", "row", "column", "properties");
                var row = Index(Required(edit, "row", path), $"{path}.cells.row"); var column = Index(Required(edit, "column", path), $"{path}.cells.column");
                if (!coordinates.Add((row, column))) throw Invalid($"{path}.cells", "Duplicate cell.");
                var properties = Required(edit, "properties", path);
                Shape(properties, $"{path}.cells.properties", "alignment", "text_height", "text_style_handle", "color_aci", "color_rgb", "background", "grids");
                // Shape limits the names, and this check needs at least one of them to be present.
                if (!properties.EnumerateObject().Any()) throw Invalid($"{path}.cells.properties", "At least one cell format field required.");
                var alignment = properties.TryGetProperty("alignment", out var a) ? Text(a, $"{path}.cells.alignment") : null;
                if (alignment is not null && !Alignments.Contains(alignment, StringComparer.Ordinal)) throw Invalid($"{path}.cells.alignment", "Use one of the nine published native alignments.");
                var height = properties.TryGetProperty("text_height", out var h) ? Size(h, $"{path}.cells.text_height") : (double?)null;
                var style = properties.TryGetProperty("text_style_handle", out var s) ? Validation.NormalizeHandle(Text(s, $"{path}.cells.text_style_handle", 16)) : null;
                var color = Aci(properties, $"{path}.cells.properties");
                var rgb = AppearanceValidation.Parse(properties, $"{path}.cells.properties").ColorRgb;
                // background and grids stay null when absent, as do the other optional properties.
                var background = properties.TryGetProperty("background", out var bg) ? Background(bg, $"{path}.cells.properties.background") : null;
                var grids = properties.TryGetProperty("grids", out var gs)? Grids(gs, $"{path}.cells.properties.grids"): null;
                parsed.Add(new TableCellFormatEdit(row, column, new(alignment, height, style, color, rgb, background, grids)));
            }
            cells = [.. parsed];
        }
        else
        {
            // Merge and unmerge use an inclusive rectangle. For example, rows 2..2 with columns
            // 1..2 covers two cells and passes, while 2,1,2,1 is a single cell and fails.
            var value = Required(input, "range", path);
            Shape(value, $"{path}.range", "top_row", "left_column", "bottom_row", "right_column");
            range = new(Index(Required(value, "top_row", path), $"{path}.range.top_row"),
                Index(Required(value, "left_column", path), $"{path}.range.left_column"),
                Index(Required(value, "bottom_row", path), $"{path}.range.bottom_row"),
                Index(Required(value, "right_column", path), $"{path}.range.right_column"));
            if (range.BottomRow < range.TopRow || range.RightColumn < range.LeftColumn || range.BottomRow == range.TopRow && range.RightColumn == range.LeftColumn)
                throw Invalid($"{path}.range", "Expected an inclusive rectangular range of at least two cells.");
        }
        // Shape only allows formula_replacements for insert and delete, so this stays null for the
        // other operations.
        var topology = input.TryGetProperty("formula_replacements", out var replacements) ? TableTopologyValidation354.Parse(replacements, $"{path}.formula_replacements") : null;
        // Fields that do not apply to the operation are passed as null.
        return new(operation, handles, token, index, count, size, values, range, cells, textCells, topology);
    }
}

/// <summary>
/// A row and column pair with value equality.
/// </summary>
public readonly record struct TableFormulaReference343(int Row, int Column);

/// <summary>
/// Holds a row and column with formula, unit type and data format strings.
/// </summary>
public sealed record TableFormulaCellEdit343(int Row, int Column, string Formula, string UnitType, string DataFormat);

/*
 * Validates a JSON request for the set_table_cell_layout operation and turns it into a
 * TableCellLayoutEdit340 record. Parse checks that there is one handle, that only known fields
 * appear, that the table token is well formed, and that there is a nonempty list of row/column
 * cells, each with at least one layout property. The private helpers each throw an
 * INVALID_ARGUMENT DomainException naming the JSON path of the first bad value. Batch then rejects
 * any batch in which this edit appears beside other operations.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// A null field means that property was not requested. Parse only builds this from a nonempty
/// properties object and gives every present key a non-null value, so at least one field is set.
/// </summary>
public sealed record TableCellLayoutProperties340(
  TableCellMargins340? Margins = null, double? Rotation = null, double? Scale = null, bool? AutoScale = null,
  string? CellStyle = null, string? DataFormat = null);

public sealed record TableCellLayoutChange340(int Row, int Column, TableCellLayoutProperties340 Properties);

public sealed record TableCellLayoutEdit340(string Kind, string[] Targets, string TableToken, TableCellLayoutChange340[] Cells)
    : EditSpec(Kind, Targets);

public static class TableCellLayoutValidation340
{
    public const string Operation = "set_table_cell_layout";
    public static bool Handles(string operation) => operation == Operation;

    /// <summary>
    /// The path appears both as the message prefix and in the detail object, so callers can locate
    /// the bad field.
    /// </summary>
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", $"{path}: {message}", false, new { path });
    private static JsonElement Required(JsonElement value, string name, string path)
    { if (!value.TryGetProperty(name, out var child)) throw Invalid($"{path}.{name}", "Required field."); return child; }
    /// <summary>
    /// Rejects a non-object, then any key outside names or seen twice, since a parsed JsonElement
    /// can still hold repeated keys. It never requires a listed name to be present.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var item in value.EnumerateObject())
            if (!seen.Add(item.Name) || !names.Contains(item.Name, StringComparer.Ordinal))
                throw Invalid($"{path}.{item.Name}", "Unknown or duplicate field.");
    }
    private static string Text(JsonElement value, string path, bool nonempty = false)
    {
        if (value.ValueKind != JsonValueKind.String) throw Invalid(path, "Expected native string.");
        string result;
        try { result = value.GetString()!; new System.Text.UTF8Encoding(false, true).GetByteCount(result); }
        catch (Exception exception) when (exception is InvalidOperationException or System.Text.EncoderFallbackException)
        { throw Invalid(path, "Invalid Unicode scalar text."); }
        // Control characters fail in every case. Empty or whitespace-only text fails only when
        // nonempty is set.
        if (result.Any(char.IsControl) || (nonempty && string.IsNullOrWhiteSpace(result)))
            throw Invalid(path, "Expected native scalar text without control characters.");
        return result;
    }
    /// <summary>
    /// TryGetInt32 fails for fractions such as 1.5 and for values beyond int range. Zero is
    /// accepted.
    /// </summary>
    private static int Index(JsonElement value, string path)
    { if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < 0) throw Invalid(path, "Expected nonnegative native integer index."); return result; }
    /// <summary>
    /// The limit is inclusive, so 1e9 passes and 1000000001 fails. The flags pick the message:
    /// positive for scale, nonnegative for margins, and neither for rotation.
    /// </summary>
    private static double Number(JsonElement value, string path, bool nonnegative = false, bool positive = false)
    {
      if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result) ||
        Math.Abs(result) > 1_000_000_000 || (nonnegative && result < 0) || (positive && result <= 0))
        throw Invalid(path, positive ? "Expected finite positive native value up to1e9." :
          nonnegative ? "Expected finite nonnegative drawing length up to1e9." : "Expected finite native radians within +/-1e9.");
      return result;
    }

    public static TableCellLayoutEdit340 Parse(JsonElement input, string path, string[] handles)
    {
        // The target comes from the handles argument, not from the handles key in the JSON.
        if (handles.Length != 1) throw Invalid($"{path}.handles", "Select one existing native Table.");
        Shape(input, path, "operation", "handles", "table_token", "cells");
        // The constant pattern demands an exact, case-sensitive match with Operation.
        if (Text(Required(input, "operation", path), $"{path}.operation") is not Operation)
            throw Invalid($"{path}.operation", "Unknown cell-layout operation.");
        var token = Text(Required(input, "table_token", path), $"{path}.table_token");
        // The token must be exactly 64 characters from 0-9 and A-F, so a lowercase "a" is
        // rejected.
        if (token.Length != 64 || token.Any(c => !"0123456789ABCDEF".Contains(c)))
            throw Invalid($"{path}.table_token", "Use the exact fresh uppercase geometry.editing.table_token.");
        JsonElement cells = Required(input, "cells", path);
        if (cells.ValueKind != JsonValueKind.Array || cells.GetArrayLength() == 0)
            throw Invalid($"{path}.cells", "Select at least one native anchor cell.");
        // targets collects each (row, column) pair so that a repeated cell can be detected across
        // the whole array.
        List<TableCellLayoutChange340> changes = []; HashSet<(int, int)> targets = [];
        int cellIndex = 0;
        foreach (JsonElement cell in cells.EnumerateArray())
        {
            // The post-increment makes the first element's path read cells[0].
            string cellPath = $"{path}.cells[{cellIndex++}]";
            Shape(cell, cellPath, "row", "column", "properties");
            int row = Index(Required(cell, "row", cellPath), $"{cellPath}.row"), column = Index(Required(cell, "column", cellPath), $"{cellPath}.column");
            // If two entries both select row 2, column 3, the second fails under its own path.
            if (!targets.Add((row, column))) throw Invalid(cellPath, "Duplicate native cell selection.");
            JsonElement properties = Required(cell, "properties", cellPath); string propertiesPath = $"{cellPath}.properties";
            Shape(properties, propertiesPath, "margins", "rotation", "scale", "auto_scale", "cell_style", "data_format");
            // Shape accepts {}, so an empty properties object is rejected here.
            if (!properties.EnumerateObject().Any()) throw Invalid(propertiesPath, "Request at least one cell-layout property.");
            TableCellMargins340? margins = null;
            if (properties.TryGetProperty("margins", out var margin))
            {
                Shape(margin, $"{propertiesPath}.margins", "top", "left", "bottom", "right");
                if (!margin.EnumerateObject().Any()) throw Invalid($"{propertiesPath}.margins", "Request at least one margin.");
                // Margin sides that are absent stay null. A margin of 0 is allowed.
                double? Margin(string name) => margin.TryGetProperty(name, out var value) ? Number(value, $"{propertiesPath}.margins.{name}", true) : null;
                margins = new(Margin("top"), Margin("left"), Margin("bottom"), Margin("right"));
            }
            double? rotation = properties.TryGetProperty("rotation", out var r) ? Number(r, $"{propertiesPath}.rotation") : null;
            double? scale = properties.TryGetProperty("scale", out var c) ? Number(c, $"{propertiesPath}.scale", positive: true) : null;
            bool? auto = null;
            if (properties.TryGetProperty("auto_scale", out var a))
            {
                if (a.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid($"{propertiesPath}.auto_scale", "Expected boolean.");
                auto = a.GetBoolean();
            }
            // Scale is accepted only with auto_scale explicitly false. For example, scale 2 fails
            // if auto_scale is missing or true, while auto_scale:false on its own passes.
            if (scale is not null && auto != false)
                throw Invalid($"{propertiesPath}.scale", "Manual content scale requires explicit auto_scale:false; automatic scale is derived by native layout.");
            // cell_style must not be blank, but data_format may be an empty string.
            string? style = properties.TryGetProperty("cell_style", out var s) ? Text(s, $"{propertiesPath}.cell_style", true) : null;
            string? format = properties.TryGetProperty("data_format", out var f) ? Text(f, $"{propertiesPath}.data_format") : null;
            changes.Add(new(row, column, new(margins, rotation, scale, auto, style, format)));
        }
        // The list is copied into an array, and Operation becomes the record's Kind.
        return new(Operation, handles, token, [.. changes]);
    }
    /// <summary>
    /// A batch that holds this edit must contain exactly one operation. Batches without it pass
    /// unchanged.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> operations)
    { if (operations.Any(edit => edit is TableCellLayoutEdit340) && operations.Count != 1)
        throw new DomainException("INVALID_OPERATION_ORDER", "Native cell layout must be the sole operation; inspect again for its complete fresh table token.", false); }
}

/*
 * Parses a cell appearance object with optional alignment, background and grids into
 * TableCellFormatChanges. Unknown keys and empty objects are rejected through
 * StructureWriteValidation, and the background and grids values are handed to
 * TableStyleRoleDefaults365.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class TableContentFormat365
{
    public static TableCellFormatChanges Parse(JsonElement value, string path)
    {
        StructureWriteValidation.Shape(value, path, "alignment", "background", "grids");
        if (!value.EnumerateObject().Any()) throw StructureWriteValidation.Invalid(path, "Select a native cell appearance property.");
        string? alignment = value.TryGetProperty("alignment", out var valueAlignment) ? StructureWriteValidation.Text(value, "alignment", path, 32, false) : null;
        // Alignment must be one of TableEditingValidation.Alignments under ordinal comparison.
        if (alignment is not null && !TableEditingValidation.Alignments.Contains(alignment, StringComparer.Ordinal)) throw StructureWriteValidation.Invalid($"{path}.alignment", "Select native cell alignment.");
        // The four middle slots are always null, so only alignment, background and grids can
        // change here.
        var data = new TableCellFormatChanges(alignment, null, null, null, null,
            value.TryGetProperty("background", out var background) ? TableStyleRoleDefaults365.Background(background, $"{path}.background") : null,
            value.TryGetProperty("grids", out var grids) ? TableStyleRoleDefaults365.Grids(grids, $"{path}.grids") : null);
        return data;
    }
}

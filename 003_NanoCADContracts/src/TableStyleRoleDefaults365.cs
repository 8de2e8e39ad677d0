/*
 * Validates the JSON input for table-style cell backgrounds and grid-line formats, then predicts
 * how the grid JSON should look after those changes are applied. A shared Color helper reads the
 * optional `color_aci` property for both backgrounds and grid lines. `Grids` produces
 * `TableGridFormatChanges` records, and `ExpectedGrids` applies them to a copy of the grids read
 * before the edit so the result can be compared with what is read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

/// <summary>Bounded native table-style defaults.</summary>
public static class TableStyleRoleDefaults365
{
    /// <summary>
    /// Returns null when `color_aci` is absent; otherwise it accepts only whole numbers from 0 to
    /// 256 and returns them unchanged, so 0 and 256 still mean ByBlock and ByLayer here.
    /// </summary>
    private static int? Color(JsonElement input, string path)
    {
        if (!input.TryGetProperty("color_aci", out JsonElement element)) return null;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value) || value < 0 || value > 256)
            throw StructureWriteValidation.Invalid(path + ".color_aci", "Use native ACI0 ByBlock,1..255 explicit or256 ByLayer.");
        return value;
    }

    public static TableCellBackgroundChanges Background(JsonElement input, string path)
    {
        StructureWriteValidation.Shape(input, path, "mode", "color_aci", "color_rgb");
        string mode = StructureWriteValidation.Text(input, "mode", path, 16);
        // A `none` background is checked again with `mode` as the only allowed property, so
        // sending `none` together with a colour is rejected rather than ignored.
        if (mode == "none")
        {
            StructureWriteValidation.Shape(input, path, "mode");
            return new TableCellBackgroundChanges(true, null, null);
        }
        if (mode != "color") throw StructureWriteValidation.Invalid(path + ".mode", "Select none or color.");
        int? aci = Color(input, path);
        RgbColor? rgb = AppearanceValidation.Parse(input, path).ColorRgb;
        // ACI and RGB may both be supplied; each is kept as given.
        if (aci is null && rgb is null) throw StructureWriteValidation.Invalid(path, "Color background requires explicit ACI or RGB.");
        return new TableCellBackgroundChanges(false, aci, rgb);
    }

    public static TableGridFormatChanges[] Grids(JsonElement input, string path)
    {
        if (input.ValueKind != JsonValueKind.Array || input.GetArrayLength() < 1)
            throw StructureWriteValidation.Invalid(path, "Select at least one native role grid line.");
        List<TableGridFormatChanges> changes = [];
        HashSet<string> lines = new(StringComparer.Ordinal);
        foreach (JsonElement item in input.EnumerateArray())
        {
            // `changes.Count` equals the current item's index, because every earlier item was
            // either added or caused a throw.
            string itemPath = $"{path}[{changes.Count}]";
            StructureWriteValidation.Shape(item, itemPath, "line", "visible", "color_aci", "color_rgb", "lineweight_hundredth_mm");
            string line = StructureWriteValidation.Text(item, "line", itemPath, 32);
            // `lines.Add` returns false for a repeat, so the same grid line cannot be edited twice
            // in one request.
            if (!TableEditingValidation.GridLines.Contains(line, StringComparer.Ordinal) || !lines.Add(line))
                throw StructureWriteValidation.Invalid(itemPath, "Select distinct actual native grid lines.");
            // Only `line` is present, so the item would change nothing.
            if (item.EnumerateObject().Count() == 1) throw StructureWriteValidation.Invalid(itemPath, "Select a grid appearance property.");
            bool? visible = null;
            if (item.TryGetProperty("visible", out JsonElement v)) { if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw StructureWriteValidation.Invalid(itemPath + ".visible", "Expected boolean."); visible = v.GetBoolean(); }
            int? weight = null;
            if (item.TryGetProperty("lineweight_hundredth_mm", out JsonElement w)) { if (w.ValueKind != JsonValueKind.Number || !w.TryGetInt32(out int lw) || !ModifyValidation.Lineweights.Contains(lw)) throw StructureWriteValidation.Invalid(itemPath + ".lineweight_hundredth_mm", "Select a published native lineweight, including inheritance."); weight = lw; }
            int? aci = Color(item, itemPath);
            RgbColor? rgb = AppearanceValidation.Parse(item, itemPath).ColorRgb;
            changes.Add(new(line, visible, aci, rgb, weight));
        }
        return [.. changes];
    }

    /// <summary>
    /// RGB takes priority over ACI. ACI 0 becomes `by_block` and 256 becomes `by_layer`, both with
    /// no index; any other value such as 7 gives (`aci`, 7).
    /// </summary>
    public static TableStyleColor337 ExpectedColor(int? aci, RgbColor? rgb) => rgb is not null ? new("true_color", null, rgb.Channels()) : new(aci is 0 ? "by_block" : aci == 256 ? "by_layer" : "aci", aci is 0 or 256 ? null : aci);
    public static JsonElement ExpectedGrids(JsonElement before, TableGridFormatChanges[] selected)
    {
        // The grids are re-parsed from raw text, so the edits below change a separate copy and
        // leave `before` untouched.
        JsonArray root = JsonNode.Parse(before.GetRawText())!.AsArray();
        // A null `selected` is treated as no changes, which returns the grids as they were.
        foreach (TableGridFormatChanges change in selected ?? [])
        {
            // `Single` throws if no grid, or more than one grid, has this line name.
            JsonObject grid = root.Single(item => item!["line"]!.GetValue<string>() == change.Line)!.AsObject();
            // Only the properties supplied in the change are overwritten; all others keep their
            // values from before.
            if (change.Visible is { } visible) grid["visible"] = visible;
            if (change.Lineweight is int lineweight) grid["lineweight"] = lineweight;
            if (change.ColorAci is not null || change.ColorRgb is not null) grid["color"] = JsonSerializer.SerializeToNode(ExpectedColor(change.ColorAci, change.ColorRgb), Wire.Json);
        }
        return Wire.Element(root);
    }
}

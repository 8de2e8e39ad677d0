/*
 * Validates JSON requests for native TEXT formatting and throws an INVALID_ARGUMENT
 * DomainException, tagged with a dotted field path, at the first problem it finds. Parse turns an
 * edit operation into a SetTextFormat442 tied to one target and a 64-hex-digit token. Create fills
 * in defaults for new text, and Batch checks a whole edit list. The helpers share one rule: an
 * absent optional property yields null, while a present but malformed one throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record TextCreateFormat442(
    double WidthFactor, double Rotation, double Oblique,
    string HorizontalMode, string VerticalMode, Point2? SecondAnchor);

public static class TextFormatValidation442
{
    /// <summary>
    /// Mode matches against these arrays exactly, so case matters and "Left" is rejected.
    /// </summary>
    public static readonly string[] Horizontal = ["left", "center", "right", "aligned", "middle", "fit"],
        Vertical = ["baseline", "bottom", "middle", "top"];

    private static DomainException Bad(string path, string message)
        => new("INVALID_ARGUMENT", $"{path}: {message}", false, null);

    /// <summary>
    /// JsonElement keeps repeated property names, so the seen set is what catches duplicates.
    /// Required fields that are missing are not detected here.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Bad(path, "Expected object.");
        var seen = new HashSet<string>();
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || !fields.Contains(property.Name))
                throw Bad($"{path}.{property.Name}", "Unknown or duplicate field.");
    }

    private static string Text(JsonElement value, string name, string path)
        => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : throw Bad($"{path}.{name}", "Expected string.");

    /// <summary>
    /// Only JSON numbers that give a finite double pass, so a quoted value such as "1" is rejected.
    /// </summary>
    private static double Number(JsonElement value, string path)
        => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number) ? number : throw Bad(path, "Expected finite number.");

    /// <summary>
    /// With positive set, zero or negative values fail, so text_height 0 is rejected. An explicit
    /// JSON null is present, so it fails in Number instead of counting as absent.
    /// </summary>
    private static double? Optional(JsonElement value, string name, string path, bool positive = false)
    {
        if (!value.TryGetProperty(name, out var item)) return null;
        var number = Number(item, $"{path}.{name}");
        if (positive && number <= 0) throw Bad($"{path}.{name}", "Expected positive native value.");
        return number;
    }

    /// <summary>
    /// Null means the property is absent. A present non-string fails in Text, and a string outside
    /// allowed fails here.
    /// </summary>
    private static string? Mode(JsonElement value, string name, string path, string[] allowed)
        => value.TryGetProperty(name, out _) ? Text(value, name, path) is var mode && allowed.Contains(mode) ? mode : throw Bad($"{path}.{name}", "Unknown native mode.") : null;

    /// <summary>
    /// Errors inside the array report the bare path, without the property name.
    /// </summary>
    private static Point3? Point(JsonElement value, string name, string path)
    {
        if (!value.TryGetProperty(name, out var item)) return null;
        if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 3)
            throw Bad($"{path}.{name}", "Expected WCS XYZ drawing-unit point.");
        return new Point3(Number(item[0], path), Number(item[1], path), Number(item[2], path));
    }

    public static SetTextFormat442 Parse(JsonElement value, string path, string[] handles)
    {
        Shape(value, path, "operation", "handles", "text_token", "properties");
        // handles comes from the caller, not from value, and the token binds to exactly one native
        // TEXT.
        if (handles.Length != 1) throw Bad(path, "Use one fresh token per native TEXT; batch different targets as separate operations.");
        var token = Text(value, "text_token", path);
        // The token may use either letter case and is upper-cased below, so the stored form does
        // not depend on what the caller sent.
        if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c))) throw Bad(path, "Read geometry.formatting.editing.text_token.");
        if (!value.TryGetProperty("properties", out var storage)) throw Bad(path, "properties is required.");
        Shape(storage, path, "text_style_handle", "text_height", "width_factor", "rotation", "oblique", "horizontal_mode", "vertical_mode", "anchor_wcs", "second_anchor_wcs");
        // An empty properties object passes Shape, so this check rejects an edit that changes
        // nothing.
        if (!storage.EnumerateObject().Any()) throw Bad(path, "At least one native format property is required.");
        // A present handle must be a string before it is normalized; an absent one leaves style
        // null.
        string? style = storage.TryGetProperty("text_style_handle", out var raw) ? Validation.NormalizeHandle(Text(storage, "text_style_handle", path)) : null;
        // Fields are checked in constructor argument order, so the first invalid field in that
        // order decides which error is thrown.
        var edit = new SetTextFormat442(handles, token.ToUpperInvariant(), new(style, Optional(storage, "text_height", path, true),
            Optional(storage, "width_factor", path, true), Optional(storage, "rotation", path), Optional(storage, "oblique", path),
            Mode(storage, "horizontal_mode", path, Horizontal), Mode(storage, "vertical_mode", path, Vertical),
            Point(storage, "anchor_wcs", path), Point(storage, "second_anchor_wcs", path)));
        // The range check runs after the finiteness check. Oblique 1.6 fails here because pi/2 is
        // about 1.5708.
        if (edit.Properties.Oblique is { } x && Math.Abs(x) >= Math.PI / 2d) throw Bad(path, "Oblique must be strictly between -pi/2 and pi/2 radians.");
        return edit;
    }

    /// <summary>
    /// Every field is optional here. Absent ones default to left, baseline, width factor 1,
    /// rotation 0 and oblique 0.
    /// </summary>
    public static TextCreateFormat442 Create(JsonElement value, string path)
    {
        Shape(value, path, "width_factor", "rotation", "oblique", "horizontal_mode", "vertical_mode", "second_anchor");
        var horizontal = Mode(value, "horizontal_mode", path, Horizontal) ?? "left";
        var vertical = Mode(value, "vertical_mode", path, Vertical) ?? "baseline";
        var obliqueValue = Optional(value, "oblique", path);
        if (obliqueValue is { } oblique && Math.Abs(oblique) >= Math.PI / 2d) throw Bad(path, "Oblique must be between -pi/2 and pi/2.");
        // second_anchor is a two-element local XY array, unlike the three-element WCS points that
        // Parse accepts.
        var second = value.TryGetProperty("second_anchor", out var raw)
            ? raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() != 2 ? throw Bad(path, "second_anchor is local XY.") : new Point2(Number(raw[0], path), Number(raw[1], path))
            : null;
        // Aligned and fit take width and rotation from the two anchors. They therefore need a
        // second anchor and baseline, and they reject an explicit width_factor or rotation.
        if (horizontal is "aligned" or "fit") {
            if (vertical != "baseline" || second is null) throw Bad(path, "Aligned/Fit require baseline and explicit second_anchor.");
            if (value.TryGetProperty("width_factor", out _) || value.TryGetProperty("rotation", out _))
                throw Bad(path, "Native Aligned/Fit derive width and rotation from their two anchors; change those anchors.");
        } else if (second is not null) throw Bad(path, "second_anchor belongs only to Aligned/Fit.");
        // Middle with top is rejected, while middle with vertical omitted passes because vertical
        // defaults to baseline.
        if (horizontal == "middle" && vertical != "baseline") throw Bad(path, "Native middle horizontal mode uses baseline vertical mode.");
        // For aligned or fit, width_factor and rotation are known to be absent at this point, so
        // they fall back to 1 and 0.
        return new(Optional(value, "width_factor", path, true) ?? 1, Optional(value, "rotation", path) ?? 0,
            obliqueValue ?? 0, horizontal, vertical, second);
    }

    /// <summary>
    /// A batch with no text-format edits passes unchanged. Otherwise every edit must be one, and
    /// the number of distinct handles, compared ignoring case, must equal the number of edits.
    /// Edits on "A1" and "a1" give one distinct handle for two edits and fail.
    /// </summary>
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        if (!edits.Any(edit => edit is SetTextFormat442)) return;
        if (edits.Any(edit => edit is not SetTextFormat442) || edits.SelectMany(edit => edit.Handles).Distinct(StringComparer.OrdinalIgnoreCase).Count() != edits.Count)
            throw new DomainException("INVALID_OPERATION_ORDER", "Batch native TEXT formatting on distinct targets; combine each target's properties in its one token-bound operation.", false, null);
    }
}

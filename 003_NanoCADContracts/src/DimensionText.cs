/*
 * Classifies dimension text overrides and checks whether a dimension's geometry survived an edit.
 * DimensionTextContent decides whether text is plain and maps it to a display mode.
 * DimensionTextGeometry compares before and after JSON definitions within a numeric tolerance,
 * letting the dimension line point slide only along the dimension's direction.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record ReplaceDimensionTextSpec(string[] Targets,
        string ExpectedText, string Text) : EditSpec("replace_dimension_text", Targets);

public static class DimensionTextContent
{
    public const int CreatedOverrideLength = 4096;
    public const int EditLength = 256;
    /// <summary>
    /// Removing every "&lt;&gt;" and finding no remaining angle bracket means brackets appear only
    /// as placeholders. A length drop of at most 2 allows one placeholder at most: "&lt;&gt; mm"
    /// passes, "&lt;&gt;&lt;&gt;" drops 4 and fails.
    /// </summary>
    public static bool IsPlain(string text, int maxLength = EditLength)
    {
        if (text.Length > maxLength || text.Any(char.IsControl) ||
            text.IndexOfAny(['\\', '{', '}', '%']) >= 0)
            return false;
        var withoutPlaceholders = text.Replace("<>", "", StringComparison.Ordinal);
        return withoutPlaceholders.IndexOfAny(['<', '>']) < 0 &&
               text.Length - withoutPlaceholders.Length <= 2;
    }
    public static string DisplayMode(string text, bool hasFields)
    {
        // Text that has fields, or is not plain within the 4096-character created-override limit,
        // is reported as formatted.
        if (hasFields || !IsPlain(text, CreatedOverrideLength)) return "field_or_formatted";
        if (text.Length == 0 || text == "<>")
            return "automatic_measurement";
        return text.Contains("<>", StringComparison.Ordinal)
            ? "measurement_with_affixes" : "literal_override";
    }
    /// <summary>
    /// Uses the 256-character edit limit, and accepts empty text or text that still contains the
    /// measurement placeholder.
    /// </summary>
    public static bool PreservesMeasurement(string text) =>
        IsPlain(text) && (text.Length == 0 ||
            text.Contains("<>", StringComparison.Ordinal));
}

public static class DimensionTextGeometry
{
    /// <summary>
    /// Every property except dimline_point must match through Similar. The direction comes from
    /// rotation, or else from the unit vector between the two extension points. The displacement is
    /// the point's movement across that direction: with direction (1,0) it equals minus the y
    /// change, so x may move freely while y must stay within 1e-7.
    /// </summary>
    public static bool SameDefinition(JsonElement before, JsonElement after)
    {
        if (before.ValueKind != JsonValueKind.Object || after.ValueKind != JsonValueKind.Object ||
            before.EnumerateObject().Count() != after.EnumerateObject().Count()) return false;
        foreach (var property in before.EnumerateObject())
            if (!after.TryGetProperty(property.Name, out var other) ||
                (property.Name != "dimline_point" && !Similar(property.Value, other)))
                return false;
        if (!before.TryGetProperty("dimline_point", out var beforePoint))
            return true;
        var afterPoint = after.GetProperty("dimline_point");
        // The point must have three coordinates, and its z value must not change.
        if (beforePoint.GetArrayLength() != 3 || afterPoint.GetArrayLength() != 3 ||
            !Similar(beforePoint[2], afterPoint[2])) return false;
        double cos, sin;
        if (before.TryGetProperty("rotation", out var angle))
        {
            cos = Math.Cos(angle.GetDouble());
            sin = Math.Sin(angle.GetDouble());
        }
        else
        {
            var first = before.GetProperty("xline1_point");
            var second = before.GetProperty("xline2_point");
            cos = second[0].GetDouble() - first[0].GetDouble();
            sin = second[1].GetDouble() - first[1].GetDouble();
            var length = Math.Sqrt(cos * cos + sin * sin);
            // Coincident or non-finite extension points give no direction, so the comparison
            // fails.
            if (!double.IsFinite(length) || length < 1e-9) return false;
            cos /= length; sin /= length;
        }
        var displacement = (afterPoint[0].GetDouble() - beforePoint[0].GetDouble()) * sin -
                           (afterPoint[1].GetDouble() - beforePoint[1].GetDouble()) * cos;
        return double.IsFinite(displacement) && Math.Abs(displacement) <= 1e-7;
    }

    /// <summary>
    /// Numbers match within an absolute 1e-8. Other kinds, including objects, compare by their
    /// JsonElement.ToString text.
    /// </summary>
    internal static bool Similar(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        if (a.ValueKind == JsonValueKind.Array)
            return a.GetArrayLength() == b.GetArrayLength() &&
                   a.EnumerateArray().Zip(b.EnumerateArray()).All(p => Similar(p.First, p.Second));
        if (a.ValueKind == JsonValueKind.Number)
            return a.TryGetDouble(out var x) && b.TryGetDouble(out var y) &&
                   double.IsFinite(x) && double.IsFinite(y) && Math.Abs(x - y) <= 1e-8;
        return a.ToString() == b.ToString();
    }
}

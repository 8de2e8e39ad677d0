/*
 * Records a renamed model body with its name group, and derives a group key from free text by
 * keeping uppercased letters, digits and "$-_", then numbering it until the caller's occupancy
 * test passes.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ModelBodyNameGroup(string name, EntityRef @ref)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? description { get; init; }
}

public sealed record ModelBodyNameChange(EntityRef body_ref, string previous_name, string name, string body_name_source, string native_tree_name, ModelBodyNameGroup body_name_group, string? part_name = null);

public static class BodyNameGroupKey
{
    public static string Available(string description, string handle, Func<string, bool> occupied)
    {
        var text = new StringBuilder();

        foreach (var ch in description)
        {
            if (text.Length == 31) break;

            if (char.IsLetterOrDigit(ch) || ch is '$' or '-' or '_')
            {
                text.Append(char.ToUpperInvariant(ch));
            }
            else if (text.Length > 0 && text[^1] != '_')
            {
                text.Append('_');
            }
        }

        var key = text.ToString().Trim('_');
        // E.g. "Main bracket (left)" gives "MAIN_BRACKET_LEFT"; text with no kept characters falls
        // back to the handle.
        if (key.Length == 0) key = "BODY_" + handle;
        var candidate = key;
        var ordinal = 2L;

        while (occupied(candidate))
        {
            var suffix = "_" + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The base is shortened so base plus suffix fits 31 characters, e.g.
            // "MAIN_BRACKET_LEFT_2".
            candidate = key[..Math.Min(key.Length, 31 - suffix.Length)] + suffix;
            ordinal++;
        }

        return candidate;
    }
}

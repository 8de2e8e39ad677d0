using System.Globalization;
using System.Text;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Glyph coverage of a typeface for text the bridge is about to store. This host has no system
/// font renderer, so the check is the font-independent one: text that cannot be decoded into
/// renderable characters (controls, unassigned or broken code points) fails as
/// FONT_GLYPHS_MISSING; decodable text passes for any typeface.
/// </summary>
internal static class GdiFontCoverage
{
    internal static void Require(string typeface, bool bold, bool italic, string text)
    {
        var missing = new List<string>();
        foreach (var rune in (text ?? "").EnumerateRunes())
        {
            // Tabs and line breaks are layout, not glyphs.
            if (rune.Value is '\t' or '\n' or '\r') continue;
            var category = Rune.GetUnicodeCategory(rune);
            if (rune == Rune.ReplacementChar || category is UnicodeCategory.Control or UnicodeCategory.OtherNotAssigned or UnicodeCategory.Surrogate)
                missing.Add("U+" + rune.Value.ToString("X4", CultureInfo.InvariantCulture));
        }
        if (missing.Count > 0)
            throw new DomainException("FONT_GLYPHS_MISSING", "The text holds characters with no renderable glyph.", false,
                new { typeface, bold, italic, code_points = missing.Distinct().Take(32).ToArray() });
    }
}

using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Glyph coverage of a typeface for text the bridge is about to store. Text that cannot be decoded
/// into renderable characters (controls, unassigned or broken code points) always fails as
/// FONT_GLYPHS_MISSING. Where gdi32 is there (Windows), GDI then creates the font: a family other
/// than the requested one fails as FONT_UNAVAILABLE, glyphs the font lacks as FONT_GLYPHS_MISSING,
/// and a GDI failure as FONT_CHECK_UNAVAILABLE. Where gdi32 cannot be loaded (a host without a
/// system font renderer) only the font-independent check runs, so callers that do not catch
/// FONT_CHECK_UNAVAILABLE (text creation, table text, FontCoverage.RequireEntity) still run there.
/// </summary>
internal static class GdiFontCoverage
{
    const uint GgiMarkNonexistingGlyphs = 1, GdiError = 0xFFFFFFFF;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strikeOut,
        uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll", ExactSpelling = true)] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll", ExactSpelling = true)] static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32.dll", ExactSpelling = true)] static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll", ExactSpelling = true)] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern int GetTextFaceW(nint dc, int count, char[] face);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern uint GetGlyphIndicesW(nint dc, string text, int count, ushort[] indices, uint flags);

    internal static void Require(string typeface, bool bold, bool italic, string text)
    {
        var missing = new List<string>();
        var glyphs = new List<Rune>();
        foreach (var rune in (text ?? "").EnumerateRunes())
        {
            // Tabs and line breaks are layout, not glyphs.
            if (rune.Value is '\t' or '\n' or '\r') continue;
            var category = Rune.GetUnicodeCategory(rune);
            if (rune == Rune.ReplacementChar || category is UnicodeCategory.Control or UnicodeCategory.OtherNotAssigned or UnicodeCategory.Surrogate)
                missing.Add("U+" + rune.Value.ToString("X4", CultureInfo.InvariantCulture));
            else glyphs.Add(rune);
        }
        if (missing.Count == 0 && NativeLibrary.TryLoad("gdi32.dll", out _)) missing = MissingGlyphs(typeface, bold, italic, glyphs);
        if (missing.Count > 0)
            throw new DomainException("FONT_GLYPHS_MISSING", "The text holds characters with no renderable glyph.", false,
                new { typeface, bold, italic, code_points = missing.Distinct().Take(32).ToArray() });
    }

    /// <summary>Creates the TrueType font in GDI and returns the code points it has no glyph for.</summary>
    static List<string> MissingGlyphs(string typeface, bool bold, bool italic, List<Rune> glyphs)
    {
        // Only Basic Multilingual Plane characters map one to one onto GetGlyphIndicesW indices.
        if (glyphs.Any(static rune => !rune.IsBmp))
            throw new DomainException("FONT_CHECK_UNAVAILABLE", "GDI glyph indices cannot verify characters outside the Basic Multilingual Plane.");
        // DEFAULT_CHARSET (1), OUT_TT_ONLY_PRECIS (7): GDI picks a TrueType face and reports which.
        var font = CreateFontW(-72, 0, 0, 0, bold ? 700 : 400, italic ? 1u : 0u, 0, 0, 1, 7, 0, 0, 0, typeface);
        var dc = CreateCompatibleDC(0);
        try
        {
            if (font == 0 || dc == 0 || SelectObject(dc, font) == 0)
                throw new DomainException("FONT_CHECK_UNAVAILABLE", "GDI could not create the requested font.");
            var face = new char[32];
            var length = GetTextFaceW(dc, face.Length, face);
            var selected = length > 0 ? new string(face, 0, length - 1) : "";
            if (!string.Equals(selected, typeface, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("FONT_UNAVAILABLE", "GDI substituted another family for the requested typeface.", false, new { typeface, selected });
            var missing = new List<string>();
            if (glyphs.Count == 0) return missing;
            var units = string.Concat(glyphs.Select(static rune => rune.ToString()));
            var indices = new ushort[units.Length];
            if (GetGlyphIndicesW(dc, units, units.Length, indices, GgiMarkNonexistingGlyphs) == GdiError)
                throw new DomainException("FONT_CHECK_UNAVAILABLE", "GDI could not map the text to glyphs.");
            for (int index = 0; index < indices.Length; index++)
                if (indices[index] == 0xFFFF) missing.Add("U+" + ((int)units[index]).ToString("X4", CultureInfo.InvariantCulture));
            return missing;
        }
        finally
        {
            if (dc != 0) DeleteDC(dc);
            if (font != 0) DeleteObject(font);
        }
    }
}

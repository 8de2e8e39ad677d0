/*
 * Finds the single visible text run inside stored MTEXT and replaces it while keeping the
 * formatting around it. Capture scans the string for its first and last visible characters and
 * keeps everything before them as a prefix and everything after them as a suffix. It reads the
 * typeface, bold and italic state from font commands in the prefix. Replace checks the current
 * plain text against the expected paragraphs, builds prefix plus encoded text plus suffix, and
 * checks that the result decodes to the new paragraphs.
 */
namespace NanoCAD.Contracts;

using System.Linq;
using System.Text.Json.Serialization;

/// <summary>One complete visible formatting run retained around proposed MTEXT text.</summary>
public static class UniformMTextContent407
{
    /// <summary>Returns the single run's non-editable prefix and suffix plus its typeface, bold and italic state.</summary>
    public static Envelope Capture(string contents)
    {
        // Checked first because the scan below relies on input that PlainText accepts.
        if (MTextContent.PlainText(contents) is null)
            throw new DomainException("UNSUPPORTED_MTEXT_CONTENT", "Stored MTEXT contains fields, fractions or undecodable controls; use its owning content adapter.");
        var start = -1; var end = 0;
        var visibleFormatControls = new List<int>(); var index = 0;
        while (index < contents.Length)
        {
            var controlStart = index;
            var control = contents[index++];
            var visible = true;
            // Braces and the formatting commands below are recorded by position so formatting
            // inside the visible run can be detected.
            if (control is '{' or '}') { visible = false; visibleFormatControls.Add(controlStart); }
            else if (control == '\r') visible = false;
            else if (control == '^') visible = contents[index++] != 'M';
            else if (control == '\\')
            {
                var command = contents[index++];
                // Skips the five characters after U that make up a Unicode escape such as +0041;
                // it stays visible.
                if (command == 'U') index += 5;
                else if (command is 'A' or 'C' or 'F' or 'H' or 'Q' or 'T' or 'W' or 'c' or 'f' or 'p')
                { index = contents.IndexOf(';', index) + 1; visible = false; visibleFormatControls.Add(controlStart); }
                else if (command is 'K' or 'L' or 'O' or 'k' or 'l' or 'o') { visible = false; visibleFormatControls.Add(controlStart); }
            }
            // For "{\fArial|b1;Hello}" this gives start 12 and end 17: the brace and font command
            // come before start and the closing brace at 17 is not strictly inside.
            if (visible) { start = start < 0 ? controlStart : start; end = Math.Max(end, index); }
        }
        // A string with no visible characters is accepted only when empty; formatting alone has no
        // run to keep.
        if (start < 0)
        {
            if (contents.Length != 0) throw new DomainException("UNSUPPORTED_MTEXT_CONTENT", "An empty formatted MTEXT has no unambiguous retained content run.");
            return new("", "", null, false, false);
        }
        // Whole-content replacement is only 1:1 for one contiguous formatting envelope.
        if (visibleFormatControls.Any(controlIndex => controlIndex > start && controlIndex < end))
            throw new DomainException("UNSUPPORTED_MTEXT_CONTENT", "MTEXT contains multiple formatting runs; whole-content replacement would lose their meaning. Use run-level editing instead.");
        var prefix = contents[..start];
        string? typeface = null; var bold = false; var italic = false;
        // Stops one short of the end so ++position below stays inside the prefix.
        for (var position = 0; position < prefix.Length - 1; position++)
        {
            if (prefix[position] != '\\') continue;
            var key = prefix[++position];
            if (key is 'F' or 'f')
            {
                var semicolon = prefix.IndexOf(';', position + 1);
                var parts = prefix[(position + 1)..semicolon].Split('|');
                // Each font command resets bold and italic, so only the last command's b1/i1
                // tokens count; in "\fArial|b1;" bold becomes true.
                typeface = parts[0]; bold = italic = false;
                foreach (var token in parts.Skip(1))
                {
                    if (token == "b1") bold = true; else if (token == "b0") bold = false;
                    else if (token == "i1") italic = true; else if (token == "i0") italic = false;
                }
                // The loop then advances past the semicolon.
                position = semicolon;
            }
        }
        return new(prefix, contents[end..], typeface, bold, italic);
    }
    public sealed record Envelope(string Prefix, string Suffix, string? Typeface, bool Bold, bool Italic);

    /// <summary>Encodes author text in the retained envelope after checking the expected paragraphs, preserving the non-visible suffix.</summary>
    public static string Replace(string contents, string[] expectedParagraphs, string[] paragraphs)
    {
        // Paragraphs are joined with "\n" to compare against PlainText, using ordinal comparison
        // so any change in characters is caught.
        var expected = string.Join("\n", expectedParagraphs);
        if (!string.Equals(MTextContent.PlainText(contents), expected, StringComparison.Ordinal))
            throw new DomainException("TEXT_CONTENT_CHANGED", "Visible MTEXT paragraphs differ from expected_paragraphs after preceding edits.");
        var envelope = Capture(contents);
        var encoded = MTextEditContent.Encode(paragraphs, true);
        var replacement = envelope.Prefix + encoded + envelope.Suffix;
        // Reversibility check: if the kept prefix or suffix changes how the encoded text decodes,
        // the edit is refused instead of being stored.
        if (MTextContent.PlainText(replacement) != string.Join("\n", paragraphs))
            throw new DomainException("UNSUPPORTED_MTEXT_CONTENT", "The retained native formatting envelope cannot represent the replacement reversibly.");
        return replacement;
    }
}

/// <summary>Structure edit that changes a viewport's clipping.</summary>
public sealed record SetViewportClipping358(string LayoutHandle, string Handle, string ClippingToken, string Action, string? BoundaryHandle = null, string? BoundaryCurveToken = null, bool? Enabled = null) : StructureEdit("set_viewport_clipping");

/// <summary>Read-only viewport clipping candidate with its clipping token and boundary references.</summary>
public sealed record ViewportClippingRead358(ViewportProperties viewport, bool candidate, string clipping_token, EntityRef? boundary_ref, string? boundary_curve_token, EntityRef? reverse_viewport_ref, string scope, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? unavailable_reason = null);

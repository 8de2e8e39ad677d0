/*
 * Validates layer state changes and converts MText content between literal paragraphs and a narrow
 * subset of MText formatting codes. LayerWriteState applies requested layer flag changes and
 * checks that a layer can take attribute or insertion writes, throwing DomainException when it
 * cannot. MTextContent.PlainText turns contents into plain text and returns null for anything
 * outside the accepted subset. MTextEditContent checks paragraphs, escapes them through
 * PlainMTextEncoding, and accepts the result only if PlainText gives back the same text.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NanoCAD.Contracts;

public sealed record LayerWriteState(
    string Name,
    bool Current,
    bool Dependent,
    bool Off,
    bool Frozen,
    bool Locked)
{
    /// <summary>
    /// Returns a copy where each null field in changes keeps the current flag. Layers marked
    /// Dependent, or with '|' in the name, are rejected before anything else. The current layer is
    /// refused only when a flag is requested as true, so clearing Off on the current layer still
    /// succeeds.
    /// </summary>
    public LayerWriteState Change(LayerChanges changes)
    {
        if (Dependent || Name.Contains('|'))
            throw new DomainException(
                "LAYER_UNAVAILABLE",
                "Dependent layers cannot be edited by this capability.",
                false);

        if (Current && (changes.IsOff == true || changes.IsFrozen == true || changes.IsLocked == true))
            throw new DomainException(
                "CURRENT_LAYER_PROTECTED",
                "The current layer cannot be switched off, frozen or locked by this capability.",
                false);
        return this with
        {
            Off = changes.IsOff ?? Off,
            Frozen = changes.IsFrozen ?? Frozen,
            Locked = changes.IsLocked ?? Locked
        };
    }

    public void RequireAttributeWrite()
    {
        // Any one of these four flags blocks the write; Current plays no part here.
        if (Dependent || Off || Frozen || Locked)
            throw new DomainException(
                "LAYER_UNAVAILABLE",
                "Attribute and insertion layers must be visible, thawed, unlocked and independent at this operation.",
                false);
    }
}

public static class MTextContent
{
    public static string? PlainText(string contents)
    {
        // Overlong input and field markers are rejected before parsing, so the loop never sees
        // them.
        if (contents.Length > 16384 ||
            contents.Contains("%<", StringComparison.Ordinal))
        {
            return null;
        }
        var text = new StringBuilder(contents.Length);
        // Brace nesting may reach 8 levels; a ninth level or an unmatched '}' returns null, and
        // any brace still open at the end returns null at the return statement.
        var depth = 0;
        for (var index = 0; index < contents.Length; index++)
        {
            var character = contents[index];
            if (character == '{')
            {
                if (++depth > 8)
                {
                    return null;
                }
                continue;
            }
            if (character == '}')
            {
                if (--depth < 0)
                {
                    return null;
                }
                continue;
            }
            if (character == '\r')
            {
                continue;
            }
            // A "%%" percent code is rejected rather than decoded.
            if (character == '%' && index + 1 < contents.Length && contents[index + 1] == '%')
            {
                return null;
            }
            if (character == '^')
            {
                if (++index >= contents.Length)
                {
                    return null;
                }
                switch (contents[index])
                {
                    case 'M':
                        continue;
                    case 'I':
                        text.Append('\t');
                        continue;
                    case 'J':
                        text.Append('\n');
                        continue;
                    case ' ':
                        text.Append('^');
                        continue;
                    default:
                        return null;
                }
            }
            if (character != '\\')
            {
                text.Append(character);
                continue;
            }
            // A backslash at the very end of the input has no code after it, so it is rejected.
            if (++index >= contents.Length)
            {
                return null;
            }
            var code = contents[index];
            switch (code)
            {
                // These toggle codes have no effect on plain text, so they are dropped.
                case 'K':
                case 'L':
                case 'O':
                case 'k':
                case 'l':
                case 'o':
                    break;
                case 'P':
                    text.Append('\n');
                    break;
                case '\\':
                case '{':
                case '}':
                    text.Append(code);
                    break;
                case '~':
                    text.Append((char)0xA0);
                    break;
                case 'U':
                    // Expects exactly "+XXXX" after U, with four hex digits at index+2 through
                    // index+5. For example, "\U+00E9" appends 'é'. Advancing by 5 leaves index on
                    // the last digit, and the loop increment moves past it.
                    if (index + 5 >= contents.Length || contents[index + 1] != '+' ||
                        !ushort.TryParse(
                            contents.AsSpan(index + 2, 4),
                            NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture,
                            out var scalar))
                    {
                        return null;
                    }
                    text.Append((char)scalar);
                    index += 5;
                    break;
                case 'A':
                case 'C':
                case 'F':
                case 'H':
                case 'Q':
                case 'T':
                case 'W':
                case 'c':
                case 'f':
                case 'p':
                    // These codes take an argument that ends at the next ';'. The argument must be
                    // nonempty and must not contain a backslash, a brace or a line break. C and c
                    // take digits only, A takes 0, 1 or 2, and H, Q, T and W take a finite number.
                    // H, T and W may also end in 'x', so "\H2.5x;" checks "2.5". F, f and p accept
                    // any argument. Setting index to end resumes parsing after the ';'.
                    var end = contents.IndexOf(';', index + 1);
                    if (end < 0)
                    {
                        return null;
                    }
                    var argument = contents[(index + 1)..end];
                    if (argument.Length == 0 || argument.IndexOfAny(['\\', '{', '}', '\r', '\n']) >= 0)
                    {
                        return null;
                    }
                    var valid = code is 'C' or 'c'
                        ? argument.All(static character => character is >= '0' and <= '9')
                        : code switch
                        {
                            'A' => argument is "0" or "1" or "2",
                            'H' or 'Q' or 'T' or 'W' =>
                                double.TryParse(
                                    code == 'Q'
                                        ? argument
                                        : argument.EndsWith('x')
                                            ? argument[..^1]
                                            : argument,
                                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                                    CultureInfo.InvariantCulture,
                                    out var number) &&
                                double.IsFinite(number),
                            _ => true
                        };
                    if (!valid) return null;
                    index = end;
                    break;
                default:
                    return null;
            }
        }
        return depth == 0 ? text.ToString() : null;
    }
}

public sealed record MTextSpec(
    string[] Paragraphs,
    Point2 Position,
    double Height,
    double Width,
    string TextStyle,
    string LayerName) : EntitySpec("MText", LayerName);

public static class PlainMTextEncoding
{
    /// <summary>
    /// Joins paragraphs with \P and escapes backslash, braces and caret, so PlainText gives the
    /// paragraphs back joined by '\n'. For example, ["a{b", "c"] becomes "a\{b\Pc".
    /// </summary>
    public static string Encode(IEnumerable<string> paragraphs)
    {
        var content = new StringBuilder();
        var first = true;
        foreach (var paragraph in paragraphs)
        {
            if (!first)
            {
                content.Append(@"\P");
            }
            first = false;
            foreach (var character in paragraph)
            {
                switch (character)
                {
                    case '\\':
                        content.Append(@"\\");
                        break;
                    case '{':
                        content.Append(@"\{");
                        break;
                    case '}':
                        content.Append(@"\}");
                        break;
                    case '^':
                        content.Append("^ ");
                        break;
                    default:
                        content.Append(character);
                        break;
                }
            }
        }
        return content.ToString();
    }
}

public sealed record ReplaceMTextSpec(
    string[] Targets,
    string[] ExpectedParagraphs,
    string[] Paragraphs) : EditSpec("replace_mtext", Targets);

public static class MTextEditContent
{
    public static string Encode(string[] paragraphs, bool requireVisible)
    {
        // char.IsControl also matches tab, CR and LF, so no paragraph can hold a line break of its
        // own. That keeps the split on '\n' in IsCanonical from finding extra paragraphs.
        if (paragraphs.Length < 1 ||
            paragraphs.Any(static paragraph =>
                paragraph is null ||
                paragraph.Length > 2048 ||
                paragraph.Any(char.IsControl) ||
                paragraph.Contains("%<") ||
                paragraph.Contains("%%")))
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "MText requires a nonempty array of literal paragraphs, each at most2048 characters, without controls, fields or CAD percent codes.",
                false);
        }
        // Paragraphs are joined with '\n' because that is how PlainText renders \P, which lets the
        // two strings be compared directly below.
        var plain = string.Join('\n', paragraphs);
        var encoded = PlainMTextEncoding.Encode(paragraphs);
        // The round trip through PlainText rejects any encoding it cannot read back exactly. With
        // requireVisible set, at least one character across all paragraphs must be non-whitespace.
        if (plain.Length > 4096 ||
            encoded.Length > 8192 ||
            (requireVisible && !plain.Any(static character => !char.IsWhiteSpace(character))) ||
            MTextContent.PlainText(encoded) != plain)
        {
            throw new DomainException(
                "INVALID_ARGUMENT",
                "MText content exceeds4096 plain/8192 encoded characters, is not reversible, or replacement is blank.",
                false);
        }
        return encoded;
    }

    public static bool IsCanonical(string contents)
    {
        // Contents are canonical only if decoding and then re-encoding gives the same string. Any
        // formatting code fails this: "\U+0041" decodes to "A", which re-encodes as just "A". A
        // DomainException from Encode also counts as not canonical.
        if (MTextContent.PlainText(contents) is not { } paragraphs)
        {
            return false;
        }
        try
        {
            return Encode(paragraphs.Split('\n'), requireVisible: false) == contents;
        }
        catch (DomainException)
        {
            return false;
        }
    }
}

using System.Globalization;

namespace NanoCAD.Contracts;

public static class ScopedWriteRevision
{
    /// <summary>
    /// null unless valid GUID_D/GUID_D/decimal_text; returns canonical locator.
    /// </summary>
    public static string? Format(ReadContext context)
    {
        // Formatting goes through TryParse, so mixed-case GUIDs or a revision like "007" come back
        // canonical, and anything invalid yields null.
        return TryParse($"{context.bridge_instance_id}/{context.document_id}/{context.revision}", out var parsed)
            ? $"{parsed!.bridge_instance_id}/{parsed.document_id}/{parsed.revision}"
            : null;
    }

    /// <summary>
    /// Length 75..94; exactly two separators; Guid.TryParseExact(D) both (accepts any case);
    /// revision at most 20 digits, ulong.TryParse(None). On success context=(lower-hyphenated G,lower-hyphenated G,canonical decimal);
    /// false+null otherwise.
    /// </summary>
    public static bool TryParse(string? value, out ReadContext? context)
    {
        context = null;
        // Two 36-character GUIDs, two slashes and a revision of 1 to 20 digits give 75 to 94
        // characters.
        if (value is null || value.Length is < 75 or > 94)
        {
            return false;
        }

        var parts = value.Split('/');
        if (parts.Length != 3
            || !Guid.TryParseExact(parts[0], "D", out var instance)
            || !Guid.TryParseExact(parts[1], "D", out var document)
            || parts[2].Length > 20
            || !ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var revision))
        {
            return false;
        }

        // The fourth context field is left empty because the locator carries no value for it.
        context = new ReadContext(instance.ToString("D"), document.ToString("D"), revision.ToString(CultureInfo.InvariantCulture), "");
        return true;
    }
}

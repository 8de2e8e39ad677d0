/*
 * Validates a text style snapshot and classifies whether it can serve as a base style. Describe
 * first checks string lengths and Unicode, finite numbers and the font metadata state, and throws
 * a DomainException on the first failure. It then runs every rejection rule, so one result lists
 * all failing reason codes. The result copies the snapshot with a normalized typeface and is
 * usable only when no reason was collected.
 */
namespace NanoCAD.Contracts;

using System.Text;

/// <summary>Classifies text-style metadata and decides whether a style can be used as a base.</summary>
public static class TextStyleMetadata
{
    /// <summary>
    /// With throwOnInvalidBytes set, GetByteCount in Text throws on malformed UTF-16 such as an
    /// unpaired surrogate.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Complete supported reason vocabulary.</summary>
    public static readonly string[] ReasonCodes =
    [
        "qualified_name", "dependent", "vertical", "shape", "generation_flags", "oblique",
        "annotative", "extension_dictionary", "fields", "font_metadata", "big_font",
        "height", "width_factor", "font_source"
    ];

    /// <summary>Returns null for an empty typeface; otherwise validates it and returns it unchanged.</summary>
    public static string? DescribeTypeface(string? value) => string.IsNullOrEmpty(value) ? null : Text(value, 255);

    /// <summary>Classifies a complete style snapshot.</summary>
    public static TextStyleProperties Describe(TextStyleFacts facts)
    {
        // Called only for their checks; Text throws on failure and its return value is discarded.
        Text(facts.Name, 16384);
        Text(facts.FontFile, 16384);
        Text(facts.BigFontFile, 16384);
        var typeface = DescribeTypeface(facts.Font.typeface);
        if (!double.IsFinite(facts.Height) || !double.IsFinite(facts.WidthFactor) || !double.IsFinite(facts.ObliqueAngle))
        {
            throw new DomainException("OBJECT_READ_FAILED", "Text style contains non-finite numeric metadata.");
        }

        string font;
        // An "acad_font" state needs both family and flags, which are sent to
        // StyleFontMetadata.Read as an ACAD-tagged list; its result is discarded.
        if (facts.FontMetadata.status == "acad_font")
        {
            if (facts.FontMetadata.family is null || facts.FontMetadata.flags is null)
            {
                throw new DomainException("OBJECT_READ_FAILED", "Incomplete font metadata signature.");
            }
            StyleFontMetadata.Read(
            [
                new(1001, "ACAD"),
                new(1000, facts.FontMetadata.family),
                new(1071, facts.FontMetadata.flags.Value)
            ]);
        }
        else if ((facts.FontMetadata.status is "empty" or "unsupported") && facts.FontMetadata.family is null && facts.FontMetadata.flags is null)
        {
            // Explicit unsupported states intentionally carry no fabricated family.
        }
        else
        {
            throw new DomainException("OBJECT_READ_FAILED", "Invalid font metadata state.");
        }

        // Native value 1 gives "false" and 2 gives "not_applicable"; 0 gives "true" and any other
        // value gives "unknown".
        font = facts.AnnotativeNativeValue switch { 0 => "true", 1 => "false", 2 => "not_applicable", _ => "unknown" };
        var reasons = new List<string>();
        // Rules do not stop at the first failure, so one style with oblique text and a big font
        // returns both "oblique" and "big_font".
        void Reject(bool condition, string reason) { if (condition) reasons.Add(reason); }
        Reject(!BlockWriteValidation.OrdinaryName(facts.Name), "qualified_name");
        Reject(facts.IsDependent, "dependent");
        Reject(facts.IsVertical, "vertical");
        Reject(facts.IsShapeFile, "shape");
        Reject(facts.GenerationFlags != 0, "generation_flags");
        Reject(facts.ObliqueAngle != 0, "oblique");
        // Only native values 1 and 2 pass this rule.
        Reject(font is not ("false" or "not_applicable"), "annotative");
        Reject(facts.HasExtensionDictionary, "extension_dictionary");
        Reject(facts.HasFields, "fields");
        Reject(facts.FontMetadata.status == "unsupported", "font_metadata");
        Reject(facts.BigFontFile.Length != 0, "big_font");
        Reject(!StyleWriteValidation.ValidHeight(facts.Height), "height");
        Reject(!StyleWriteValidation.ValidWidth(facts.WidthFactor), "width_factor");
        // Fails only when the font file and the typeface are both blank; either one is enough.
        Reject(string.IsNullOrWhiteSpace(facts.FontFile) && string.IsNullOrWhiteSpace(typeface), "font_source");
        return new(facts.IsDependent, facts.FontFile, facts.BigFontFile, facts.Height, facts.WidthFactor, facts.IsVertical, facts.IsShapeFile, facts.Font with { typeface = typeface }, facts.ObliqueAngle, facts.GenerationFlags, font, facts.AnnotativeNativeValue, facts.HasExtensionDictionary, facts.HasFields, facts.FontMetadata, new(reasons.Count == 0, reasons.ToArray()));
    }

    /// <summary>
    /// The limit counts UTF-16 chars and is checked before encoding, so an oversized string is
    /// rejected and never cut short.
    /// </summary>
    private static string Text(string value, int limit)
    {
        if (value.Length > limit) throw new DomainException("ENTITY_TOO_LARGE", "Text style metadata exceeds the supported string length; it was not truncated.");
        try { StrictUtf8.GetByteCount(value); }
        catch (EncoderFallbackException) { throw new DomainException("OBJECT_READ_FAILED", "Text style metadata contains invalid Unicode."); }
        return value;
    }
}

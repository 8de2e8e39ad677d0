/*
 * Defines the JSON records that describe a text entity's font and formatting. TextFontMetadata
 * reports "empty" when there is no signature, "acad_font" with its family and flags when there is
 * one, or "unsupported". TextFormatting leaves editing out of the JSON when it is null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record TextFontDescriptor(string typeface, bool bold, bool italic, int character_set, int pitch_and_family);
public sealed record TextFontMetadata(string status, string? family, int? flags)
{
    public static TextFontMetadata From(FontMetadataSignature? signature) => signature is null
        ? new("empty", null, null)
        : new("acad_font", signature.Family, signature.Flags);
    public static TextFontMetadata Unsupported() => new("unsupported", null, null);
}

public sealed record TextFormatting(
    EntityRef text_style_ref,
    double oblique,
    double thickness,
    bool mirrored_in_x,
    bool mirrored_in_y,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TextEditing442? editing = null);

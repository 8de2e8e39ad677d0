/*
 * Reads appearance requests from JSON IPC payloads and turns them into immutable records. Parse
 * sends each optional field to Rgb, Transparency or Description. Each of these throws a
 * DomainException with the offending JSON path when it finds a wrong value kind, an unknown or
 * repeated field, or an out-of-range value. Layers must give explicit transparency and may give a
 * description, while entities may also use by_layer or by_block. Expected turns a validated
 * transparency change into its stored readback identity by rounding percent to an alpha byte and
 * back.
 */
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>One requested RGB value. Intentionally has no ACI-to-RGB lookup.</summary>
public sealed record RgbColor(byte Red, byte Green, byte Blue)
{
    public int[] Channels() => [Red, Green, Blue];
}

/// <summary>One normalized transparency request; Alpha is an exact 0..255 public quantization.</summary>
public sealed record TransparencyChange(string Mode, double? Percent = null)
{
    /// <summary>
    /// 0% gives alpha 255 (opaque) and 100% gives 0. For example, 50% gives 255 * 0.5 = 127.5,
    /// which rounds away from zero to 128. Without a percent, as in by_layer or by_block, Alpha is
    /// null.
    /// </summary>
    public byte? Alpha => Percent is { } percent ? (byte)Math.Round(255 * (1 - percent / 100), MidpointRounding.AwayFromZero) : null;
}

/// <summary>Validated public RGB/transparency request. Description is only set for layers.</summary>
public sealed record AppearanceChanges(RgbColor? ColorRgb, TransparencyChange? Transparency, string? Description);

/// <summary>Generated readback identity: mode equals requested mode with percent selected by its branch.</summary>
public sealed record StoredTransparency(string mode, int? alpha, double? percent);

/// <summary>Canonical JSON parser/normalizer for the appearance IPC contract.</summary>
public static class AppearanceValidation
{
    /// <summary>
    /// The path appears both as the message prefix and in details.
    /// </summary>
    private static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", $"{path}: {message}", false, details: new { path });

    /// <summary>
    /// The reported path is extended with the missing name, e.g. "props.transparency.percent".
    /// </summary>
    private static JsonElement Required(JsonElement value, string name, string path) =>
        value.TryGetProperty(name, out var field) ? field : throw Invalid($"{path}.{name}", "Required field.");

    /// <summary>
    /// EnumerateObject yields every occurrence of a name, so the HashSet catches a name repeated in
    /// the raw object as well as any name outside fields.
    /// </summary>
    private static void Shape(JsonElement value, string path, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!accepted.Add(property.Name) || !fields.Contains(property.Name, StringComparer.Ordinal))
                throw Invalid($"{path}.{property.Name}", "Unknown or duplicate field.");
    }

    private static RgbColor Rgb(JsonElement value, string path)
    {
        // Checking the length first means the loop below writes at most three channels into the
        // span.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
            throw Invalid(path, "Expected [red,green,blue], three integer channels0..255.");
        Span<byte> channels = stackalloc byte[3];
        var index = 0;
        foreach (var item in value.EnumerateArray())
        {
            // TryGetInt32 fails for fractions such as 1.5 and for numbers beyond the int range.
            // Both are reported against the channel's index, e.g. "p.color_rgb[2]".
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var channel) || channel is < 0 or > 255)
                throw Invalid($"{path}[{index}]", "Expected integer0..255.");
            channels[index++] = (byte)channel;
        }
        return new RgbColor(channels[0], channels[1], channels[2]);
    }

    private static TransparencyChange Transparency(JsonElement value, string path, bool layer)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected a transparency object.");
        // The mode is read before Shape runs because the allowed field set depends on it.
        var modeElement = Required(value, "mode", path);
        if (modeElement.ValueKind != JsonValueKind.String) throw Invalid($"{path}.mode", "Expected explicit, by_layer or by_block.");
        string mode;
        // Text that cannot be transcoded becomes an INVALID_ARGUMENT instead of escaping as a raw
        // exception.
        try { mode = modeElement.GetString()!; } catch (InvalidOperationException) { throw Invalid($"{path}.mode", "Expected valid Unicode scalar text."); }
        if (mode == "explicit")
        {
            Shape(value, path, "mode", "percent");
            var percentElement = Required(value, "percent", path);
            // Both bounds are inclusive, so 0 and 100 are accepted.
            if (percentElement.ValueKind != JsonValueKind.Number || !percentElement.TryGetDouble(out var percent) || !double.IsFinite(percent) || percent is < 0 or > 100)
                throw Invalid($"{path}.percent", "Expected finite percentage0..100;0 opaque,100 clear.");
            return new TransparencyChange(mode, percent);
        }
        Shape(value, path, "mode");
        // For layers every non-explicit mode is rejected, unknown ones included, with the layer
        // message. For entities only by_layer and by_block pass.
        if (layer || mode is not ("by_layer" or "by_block")) throw Invalid($"{path}.mode", layer ? "A layer requires its own explicit transparency." : "Expected explicit, by_layer or by_block.");
        return new TransparencyChange(mode);
    }

    /// <summary>Accepts every valid non-NUL scalar text; an empty string is a deliberate clearing instruction. The serialized UTF-8 size is bounded.</summary>
    public static string Description(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String)
            throw Invalid(path, "Expected a Unicode description; an empty string clears it.");
        string description;
        try { description = value.GetString()!; } catch (InvalidOperationException) { throw Invalid(path, "Expected valid Unicode scalar text."); }
        if (description.Contains('\0')) throw Invalid(path, "A native string cannot contain NUL.");
        // A strict encoder throws on lone surrogates. The byte count is discarded because only the
        // check matters.
        try { _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetByteCount(description); } catch (EncoderFallbackException) { throw Invalid(path, "Expected valid Unicode scalar text."); }
        // The limit applies to serialized bytes under the Wire.Json options, quotes and escapes
        // included, not to the character count.
        if (JsonSerializer.SerializeToUtf8Bytes(description, Wire.Json).Length > 237568)
            throw new DomainException("REQUEST_LIMIT_EXCEEDED", $"{path}: Description exceeds the actual serialized readback-byte budget.", false, details: new { path });
        return description;
    }

    /// <summary>Parses caller appearance fields; color_aci and color_rgb exclude each other, and a description is read only for layers.</summary>
    public static AppearanceChanges Parse(JsonElement properties, string path, bool layer = false)
    {
        if (properties.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        // color_rgb is validated before the conflict check, so a malformed color_rgb reports its
        // own error even when color_aci is also present.
        var color = properties.TryGetProperty("color_rgb", out var colorElement) ? Rgb(colorElement, $"{path}.color_rgb") : null;
        if (color is not null && properties.TryGetProperty("color_aci", out _)) throw Invalid(path, "Choose color_aci or color_rgb, not both.");
        var transparency = properties.TryGetProperty("transparency", out var transparencyElement) ? Transparency(transparencyElement, $"{path}.transparency", layer) : null;
        // For entities a description field is not read at all and causes no error.
        var description = layer && properties.TryGetProperty("description", out var descriptionElement) ? Description(descriptionElement, $"{path}.description") : null;
        return new AppearanceChanges(color, transparency, description);
    }

    /// <summary>Exact mode-derived stored identity; alpha and percent are set only for explicit transparency.</summary>
    public static StoredTransparency Expected(TransparencyChange change) => new(change.Mode, change.Alpha is { } alpha ? (int)alpha : null, change.Alpha is { } measured ? 100d * (255 - measured) / 255d : null);

    /// <summary>
    /// Parse does not consult these lists; it looks up each known field by name.
    /// </summary>
    public static readonly string[] EntityFields = ["color_rgb", "transparency"];
    public static readonly string[] LayerFields = ["color_rgb", "transparency", "description"];
}

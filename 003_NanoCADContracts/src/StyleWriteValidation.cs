/*
 * Turns JSON requests for text-style writes into typed edit records and rejects anything outside
 * fixed shapes and numeric ranges. ParseSet reuses ParseCreate by rebuilding its input as a create
 * request, so both share the same name and property rules. Both send numbers through Number, which
 * applies ValidHeight or ValidWidth. ResolveProperties later merges parsed overrides with a base
 * style's values, and ValidateBatch totals a batch's dependent objects before the budget check.
 * StyleFontMetadata accepts either no metadata or one exact three-record shape.
 */
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class StyleWriteValidation
{
    /// <summary>
    /// Unlike ParseCreate, this reads no operation value itself. The handle is normalized before it
    /// goes into the record.
    /// </summary>
    public static SetTextStyleFontEdit ParseFont(JsonElement input, string path)
    {
        StructureWriteValidation.Shape(input, path, "operation", "handle", "expected_typeface", "typeface", "required_text");
        string typeface = StructureWriteValidation.Text(input, "typeface", path, 31);
        // A typeface containing a control character or any of '/', '\\', ':' or '@' is rejected,
        // so a value like "C:\\fonts\\x.ttf" fails here.
        if (typeface.Any(char.IsControl) || typeface.IndexOfAny(['/', '\\', ':', '@']) >= 0)
            throw StructureWriteValidation.Invalid(path + ".typeface", "Use an installed horizontal font family, not a file path.", "INVALID_ARGUMENT");
        // The key must be present, but an explicit JSON null is allowed and becomes a null
        // expected typeface rather than a string.
        JsonElement expected = StructureWriteValidation.Required(input, "expected_typeface", path);
        string? expectedTypeface = expected.ValueKind == JsonValueKind.Null ? null : StructureWriteValidation.Text(input, "expected_typeface", path, 255);
        return new SetTextStyleFontEdit(
            Validation.NormalizeHandle(StructureWriteValidation.Text(input, "handle", path, 16)),
            expectedTypeface,
            typeface,
            StructureWriteValidation.Text(input, "required_text", path, 4096));
    }

    /// <summary>
    /// Zero is accepted on its own; any other height must lie in 1e-9 through 1e6 inclusive, so
    /// 5e-10 and -1 fail while 0 passes.
    /// </summary>
    public static bool ValidHeight(double value) =>
        double.IsFinite(value) && (value == 0 || (value is >= 0.000000001 and <= 1000000));

    public static bool ValidWidth(double value) =>
        double.IsFinite(value) && value is >= 0.01 and <= 100;

    /// <summary>
    /// Parses one numeric property, and the flag chooses between the height range and the
    /// width-factor range. Non-number JSON kinds, such as a quoted "2.5", fall through to the range
    /// error.
    /// </summary>
    private static double Number(JsonElement input, string path, bool height)
    {
        if (input.ValueKind == JsonValueKind.Number &&
            input.TryGetDouble(out var value) &&
            (height ? ValidHeight(value) : ValidWidth(value)))
        {
            // A literal such as 1e-400 parses to 0 and would pass ValidHeight. The raw text's
            // digits before any exponent are therefore scanned, and a nonzero digit there means a
            // nonzero value underflowed. "0.000e5" still counts as zero.
            if (value == 0)
            {
                string raw = input.GetRawText();
                int exponent = raw.IndexOfAny(['e', 'E']);
                if (raw.Take(exponent < 0 ? raw.Length : exponent).Any(c => c is >= '1' and <= '9'))
                    throw StructureWriteValidation.Invalid(path,
                        "Nonzero height underflows the supported number range.",
                        "INVALID_ARGUMENT");
            }
            // Returns positive zero for any zero, so "-0" is stored as 0 rather than negative
            // zero.
            return value == 0 ? 0d : value;
        }
        throw StructureWriteValidation.Invalid(path, height
            ? "Expected zero or a finite height within 1e-9..1e6 mm."
            : "Expected a finite width factor within 0.01..100.",
            "INVALID_ARGUMENT");
    }

    /// <summary>
    /// Property values left out of the JSON stay null in TextStyleChanges, which tells
    /// ResolveProperties to keep the base style's value.
    /// </summary>
    public static CreateTextStyleEdit ParseCreate(JsonElement input, string path = "$")
    {
        StructureWriteValidation.Shape(input, path, "operation", "name", "base_style_handle", "properties");
        if (StructureWriteValidation.Text(input, "operation", path, 32) != "create_text_style")
            throw StructureWriteValidation.Invalid(path + ".operation", "Expected create_text_style.", "INVALID_ARGUMENT");
        string name = StructureWriteValidation.Text(input, "name", path, 255);
        if (!BlockWriteValidation.OrdinaryName(name))
            throw StructureWriteValidation.Invalid(path + ".name", "Expected an ordinary unqualified text-style name.", "INVALID_ARGUMENT");
        string baseHandle = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "base_style_handle", path, 16));
        double? height = null, width = null;
        // The properties object is optional, but when it is supplied it must contain at least one
        // entry; {} is rejected.
        if (input.TryGetProperty("properties", out var properties))
        {
            StructureWriteValidation.Shape(properties, path + ".properties", "height", "width_factor");
            if (!properties.EnumerateObject().Any())
                throw StructureWriteValidation.Invalid(path + ".properties", "At least one property is required when supplied.", "INVALID_ARGUMENT");
            if (properties.TryGetProperty("height", out var h)) height = Number(h, path + ".properties.height", true);
            if (properties.TryGetProperty("width_factor", out var w)) width = Number(w, path + ".properties.width_factor", false);
        }
        return new CreateTextStyleEdit(name, baseHandle, new TextStyleChanges(height, width));
    }
    /// <summary>
    /// Unlike ParseCreate, properties is required here.
    /// </summary>
    public static SetTextStylePropertiesEdit ParseSet(JsonElement input, string path = "$")
    {
        StructureWriteValidation.Shape(input, path, "operation", "handle", "expected_name", "properties");
        string handle = Validation.NormalizeHandle(StructureWriteValidation.Text(input, "handle", path, 16));
        string expectedName = StructureWriteValidation.Text(input, "expected_name", path, 255);
        var props = StructureWriteValidation.Required(input, "properties", path);
        // Builds a create-shaped request with expected_name as the name and the handle as the
        // base, so the set request inherits the ordinary-name rule and the same property checks.
        // Only the parsed properties are kept from the result.
        var createShape = ParseCreate(Wire.Element(new
        {
            operation = "create_text_style", name = expectedName,
            base_style_handle = handle, properties = props
        }), path);
        return new SetTextStylePropertiesEdit(handle, expectedName, createShape.Properties);
    }
    /// <summary>
    /// The base values come from the existing style. If they fall outside the supported ranges, the
    /// error is UNSUPPORTED_STYLE_TYPE rather than a request error.
    /// </summary>
    public static EffectiveTextStyleProperties ResolveProperties(TextStyleChanges changes,
        double baseHeight, double baseWidth)
    {
        if (!ValidHeight(baseHeight) || !ValidWidth(baseWidth))
            throw new DomainException("UNSUPPORTED_STYLE_TYPE",
                "Base style values exceed the supported finite ranges.");
        // Uses the override height when one is given, else the base height. Example: with no
        // height override and base 2.5, the result is 2.5.
        double height = (changes.Height ?? baseHeight) is var rawHeight && !ValidHeight(rawHeight)
            ? throw StructureWriteValidation.Invalid("properties",
                "Text style overrides exceed their supported ranges.", "INVALID_ARGUMENT")
            : rawHeight;
        if (changes.WidthFactor is { } rawWidth && !ValidWidth(rawWidth))
            throw StructureWriteValidation.Invalid("properties",
                "Text style overrides exceed their supported ranges.", "INVALID_ARGUMENT");
        // The zero test turns negative zero into 0. A missing width override keeps the base width,
        // so an override of 2 on base 1 gives 2.
        return new EffectiveTextStyleProperties(
            height == 0 ? 0 : height,
            changes.WidthFactor ?? baseWidth);
    }

    /// <summary>
    /// Returns the number of dependent objects, which is the block-level count plus one for each
    /// create_text_style, after checking it against the object budget.
    /// </summary>
    public static int ValidateBatch(IEnumerable<StructureEdit> operations)
    {
        // The input is copied into a list, so it is enumerated only once while being counted and
        // then passed on to BlockWriteValidation.
        var values = new List<StructureEdit>();
        var newNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int created = 0;
        foreach (var operation in operations)
        {
            values.Add(operation);
            if (operation is CreateTextStyleEdit create)
            {
                created++;
                // New names are compared ignoring case, so "Notes" and "NOTES" in one batch
                // conflict.
                if (!newNames.Add(create.Name))
                    throw StructureWriteValidation.Invalid("operations", "Duplicate new text style name ignoring case.", "INVALID_OPERATION_ORDER");
            }
        }
        if (values.Count == 0)
            throw StructureWriteValidation.Invalid("operations", "At least one structural operation is required.", "INVALID_ARGUMENT");
        int dependentObjects = BlockWriteValidation.ValidateBatch(values) + created;
        BlockWriteValidation.CheckObjectBudget(dependentObjects);
        return dependentObjects;
    }
}

public sealed record EffectiveTextStyleProperties(double Height, double WidthFactor);

public sealed record FontMetadataValue(int Code, object Value);

public sealed record FontMetadataSignature(string? Application, string? Family, int Flags);

/// <summary>
/// Source-metadata boundary for TEXTSTYLE writes. An absent record is
/// accepted. Exactly three ordered records are accepted: a nonempty,
/// exact-case ACAD application name at code 1001, a nonempty bounded family
/// at code 1000, and a flags integer at code 1071. All other metadata
/// shapes are rejected.
/// </summary>
public static class StyleFontMetadata
{
    /// <summary>
    /// Builds a fresh exception on each call, for every rejected metadata shape.
    /// </summary>
    private static DomainException Unsupported() => new("UNSUPPORTED_STYLE_TYPE",
        "Only empty or bounded ACAD font metadata is supported; source metadata is not stripped.");

    public static FontMetadataSignature? Read(IEnumerable<FontMetadataValue>? values)
    {
        if (values is null) return null;
        // The using statement disposes the enumerator even when ReadCore throws partway through.
        using var iterator = values.GetEnumerator();
        return ReadCore(iterator.MoveNext, () => iterator.Current);
    }

    /// <summary>
    /// Calls check before every MoveNext and passes each Current through convert. The iterator is
    /// disposed in the finally block if it implements IDisposable.
    /// </summary>
    public static FontMetadataSignature? Read(System.Collections.IEnumerator iterator,
        Func<object?, FontMetadataValue> convert, Action check)
    {
        try
        {
            return ReadCore(() => { check(); return iterator.MoveNext(); },
                () => convert(iterator.Current));
        }
        finally
        {
            (iterator as IDisposable)?.Dispose();
        }
    }

    private static FontMetadataSignature? ReadCore(Func<bool> moveNext,
        Func<FontMetadataValue> current)
    {
        // An empty sequence is the accepted absent case. One, two, or four or more records all
        // throw.
        if (!moveNext()) return null;
        var application = current();
        if (!moveNext()) throw Unsupported();
        var family = current();
        if (!moveNext()) throw Unsupported();
        var flags = current();
        if (moveNext()) throw Unsupported();
        if (application is not { Code: 1001, Value: string applicationValue }
            || applicationValue != "ACAD"
            || family is not { Code: 1000, Value: string familyValue }
            || familyValue is not { Length: >= 1 and <= 255 }
            || familyValue.Any(char.IsControl) || flags is not { Code: 1071, Value: int flagValue })
            throw Unsupported();
        // The strict encoder throws on text that cannot be encoded as UTF-8, such as a lone
        // surrogate, and that becomes the unsupported-metadata error.
        try { _ = StrictUtf8.GetByteCount(familyValue); }
        catch (EncoderFallbackException) { throw Unsupported(); }
        return new(applicationValue, familyValue, flagValue);
    }
    /// <summary>
    /// Writes no byte-order mark and throws on invalid input instead of substituting a replacement
    /// character.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
}

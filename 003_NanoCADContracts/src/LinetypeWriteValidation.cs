/*
 * Validates create_linetype edits: parses the JSON operation, checks name, description and the
 * dash/gap pattern, and computes the pattern period. ValidateBatch validates every linetype
 * creation in a batch and adds them to the dimension style record count before the object budget
 * check. Expected and RequireSame let a caller compare the properties it asked for with those read
 * back after native creation.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class LinetypeWriteValidation
{
    public const int MaxElements = 255;
    /// <summary>
    /// The reserved names ByLayer, ByBlock and Continuous are refused in any letter case.
    /// </summary>
    public static bool OrdinaryName(string name) =>
        BlockWriteValidation.OrdinaryName(name) &&
        !new[] { "ByLayer", "ByBlock", "Continuous" }.Contains(name, StringComparer.OrdinalIgnoreCase);

    public static double Validate(CreateLinetypeEdit item)
    {
        if (!OrdinaryName(item.Name) || item.Description.Length > 1024 || item.Description.Any(char.IsControl))
            throw StructureWriteValidation.Invalid("linetype", "Expected an ordinary new linetype name and a bounded plain description.");
        // The strict encoder throws on unpaired surrogates, so text that cannot be encoded as
        // UTF-8 is rejected here.
        try { StrictUtf8.GetByteCount(item.Name); StrictUtf8.GetByteCount(item.Description); }
        catch (System.Text.EncoderFallbackException) { throw StructureWriteValidation.Invalid("linetype", "Invalid Unicode."); }
        if (item.Pattern is null || item.Pattern.Length is < 2 or > MaxElements || item.Pattern.Length % 2 != 0)
            throw StructureWriteValidation.Invalid("pattern", "Expected 2..255 elements, alternating dash/dot and gap.");
        double period = 0;
        // Even indices are dashes or dots (zero or positive) and odd indices are gaps (strictly
        // negative, so -0 fails). The period is the sum of magnitudes, added after each element
        // passes: [0.5, -0.25] gives 0.75.
        for (var i = 0; i < item.Pattern.Length; period += Math.Abs(item.Pattern[i]), i++)
            if (!double.IsFinite(item.Pattern[i]) || Math.Abs(item.Pattern[i]) > 1_000_000 ||
                (Math.Abs(item.Pattern[i]) != 0 && Math.Abs(item.Pattern[i]) < 1e-9) ||
                (i % 2 == 0 ? item.Pattern[i] < 0 : item.Pattern[i] >= 0))
                throw StructureWriteValidation.Invalid($"pattern[{i}]", "Dash/dot must be nonnegative; gap negative. Nonzero magnitudes must be 1e-9..1e6 mm.");
        if (period is < 1e-9 or > 1_000_000)
            throw StructureWriteValidation.Invalid("pattern", "Period must be within 1e-9..1e6 mm.");
        return period;
    }

    public static CreateLinetypeEdit ParseCreate(JsonElement input, string path = "$")
    {
        StructureWriteValidation.Shape(input, path, "operation", "name", "description", "pattern");
        if (StructureWriteValidation.Text(input, "operation", path, 32) != "create_linetype")
            throw StructureWriteValidation.Invalid(path, "Expected create_linetype.");
        var patternElement = StructureWriteValidation.Required(input, "pattern", path);
        if (patternElement.ValueKind != JsonValueKind.Array || patternElement.GetArrayLength() is < 2 or > MaxElements)
            throw StructureWriteValidation.Invalid($"{path}.pattern", "Expected 2..255 numeric elements.");
        var values = new List<double>();
        foreach (var item in patternElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var value))
                throw StructureWriteValidation.Invalid($"{path}.pattern", "Expected numbers.");
            // A literal such as 1e-400 parses to 0; a nonzero digit before the exponent shows that
            // the written value was not zero, so silent underflow into a dot is refused.
            if (value == 0 && item.GetRawText().TakeWhile(c => c is not 'e' and not 'E').Any(c => c is >= '1' and <= '9'))
                throw StructureWriteValidation.Invalid($"{path}.pattern", "Nonzero element underflows to zero; dot intent must be explicit.");
            // Normalizes negative zero to plain zero.
            values.Add(value == 0 ? 0 : value);
        }
        var item2 = new CreateLinetypeEdit(StructureWriteValidation.Text(input, "name", path, MaxElements, false),
            StructureWriteValidation.Text(input, "description", path, 1024, true), values.ToArray());
        Validate(item2);
        return item2;
    }

    public static int ValidateBatch(IEnumerable<StructureEdit> operations)
    {
        var all = operations.ToList(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var created = 0;
        foreach (var item in all)
            if (item is CreateLinetypeEdit create)
            {
                Validate(create);
                created++;
                // Duplicate names are compared ignoring case, after each item has already passed
                // full validation.
                if (!names.Add(create.Name)) throw StructureWriteValidation.Invalid("operations", "Duplicate new linetype name ignoring case.", "INVALID_OPERATION_ORDER");
            }
        // The batch total combines dimension style records with one record per new linetype before
        // the shared budget check.
        var records = DimensionStyleWriteValidation.ValidateBatch(all) + created;
        BlockWriteValidation.CheckObjectBudget(records);
        return records;
    }

    /// <summary>
    /// Calls Validate for the period, so it throws on an invalid edit; each pattern length keeps
    /// its index, and every other element field gets a fixed default.
    /// </summary>
    public static LinetypeProperties Expected(CreateLinetypeEdit item) => new(false, item.Description, Validate(item), item.Pattern.Length,
        false, item.Pattern.Select((length, index) => new LinetypeElement(index, length, "", 0, new("text_style", "null", null, null, null), [0, 0], 0, 0, false)).ToArray(),
        false, false, false);
    public static void RequireSame(LinetypeProperties expected, LinetypeProperties actual)
    {
        // Both sides are serialized with the same wire options and compared byte for byte, so any
        // differing field or element order fails.
        if (!JsonSerializer.SerializeToUtf8Bytes(expected, Wire.Json).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(actual, Wire.Json)))
            throw new DomainException("API_EXCEPTION", "Native linetype creation changed an unexpected pattern or metadata field; batch cannot commit.", false);
    }
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
}

/*
 * Reads optional dimension-style default overrides from a JSON properties object, checks them, and
 * maps them onto a DimensionVariables record. Parse checks each known property's JSON type and
 * range, then calls Validate, which repeats the ranges and adds cross-field rules, so values built
 * in code are checked too. Expected overlays the supplied values onto a source variable set. Paths
 * lists which snapshot fields those values may change, and EffectiveFieldsRetained uses such a
 * list to confirm that an after-snapshot differs from the before-snapshot only at those fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

public static class DimensionStyleDefaultsValidation364
{
    /// <summary>
    /// Property names Parse recognises. If none of them appears, Parse returns null instead of an
    /// all-null defaults record.
    /// </summary>
    public static readonly string[] Names =
    {
        "linear_precision",
        "angular_precision",
        "decimal_separator",
        "linear_unit_format",
        "angular_unit_format",
        "rounding",
        "linear_zero_suppression",
        "angular_zero_suppression",
        "tolerance_mode",
        "upper_deviation",
        "lower_deviation",
        "tolerance_precision",
        "tolerance_zero_suppression",
        "tolerance_height_factor",
        "extension_offset",
        "extension_beyond",
        "text_gap"
    };

    /// <summary>
    /// Every rejection uses code INVALID_ARGUMENT and carries the offending JSON path in its
    /// details.
    /// </summary>
    private static DomainException Invalid(string path, string message) =>
        new("INVALID_ARGUMENT", message, details: new { path });

    public static DimensionStyleDefaults364? Parse(JsonElement properties, string path)
    {
        // An empty object, or one holding only other properties, yields null. Callers can tell
        // that no default was requested, as opposed to a request whose fields are all absent.
        if (!properties.EnumerateObject().Any(p => Names.Contains(p.Name, StringComparer.Ordinal)))
        {
            return null;
        }

        // An absent property gives null. A JSON null, a string, a fraction such as 2.5, a value
        // outside Int32, or a number outside the inclusive range throws. For example,
        // linear_unit_format 0 fails because its minimum is 1.
        int? Integer(string name, int minimum, int maximum)
        {
            if (!properties.TryGetProperty(name, out var element)) return null;
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var number) ||
                number < minimum || number > maximum)
                throw Invalid($"{path}.{name}", $"Expected a native integer from {minimum} to {maximum}.");
            return number;
        }
        // Any JSON number is accepted as long as the parsed double is finite. An explicit JSON
        // null throws rather than counting as absent.
        double? Double(string name)
        {
            if (!properties.TryGetProperty(name, out var element)) return null;
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out var number) ||
                !double.IsFinite(number)) throw Invalid($"{path}.{name}", "Expected a finite native number.");
            return number;
        }
        // Only the JSON type is checked here. Validate later limits the allowed strings.
        string? Text(string name)
        {
            if (!properties.TryGetProperty(name, out var element)) return null;
            if (element.ValueKind != JsonValueKind.String)
                throw Invalid($"{path}.{name}", "Expected a native format choice.");
            return element.GetString();
        }

        // Arguments are positional, so their order must match the record constructor. Properties
        // are read in this order, and the first bad one throws.
        var defaults = new DimensionStyleDefaults364(
            Integer("linear_precision", 0, 8), Integer("angular_precision", 0, 8), Text("decimal_separator"),
            Integer("linear_unit_format", 1, 6), Integer("angular_unit_format", 0, 4), Double("rounding"),
            Integer("linear_zero_suppression", 0, 15), Integer("angular_zero_suppression", 0, 3),
            Text("tolerance_mode"), Double("upper_deviation"), Double("lower_deviation"),
            Integer("tolerance_precision", 0, 8), Integer("tolerance_zero_suppression", 0, 15),
            Double("tolerance_height_factor"), Double("extension_offset"), Double("extension_beyond"),
            Double("text_gap"));
        // The ranges are already enforced above. This call adds the rules that span several
        // fields.
        Validate(defaults, path);
        return defaults;
    }

    /// <summary>
    /// A null field means "not supplied" and passes every check. The default path matches the name
    /// Expected reports under.
    /// </summary>
    public static void Validate(DimensionStyleDefaults364 value, string path = "properties")
    {
        static void Integer(int? number, int minimum, int maximum, string path, string name)
        {
            if (number is not null && (number < minimum || number > maximum))
                throw Invalid($"{path}.{name}", "Native integer is outside its supported range.");
        }
        Integer(value.LinearPrecision, 0, 8, path, "linear_precision");
        Integer(value.AngularPrecision, 0, 8, path, "angular_precision");
        Integer(value.LinearUnitFormat, 1, 6, path, "linear_unit_format");
        Integer(value.AngularUnitFormat, 0, 4, path, "angular_unit_format");
        Integer(value.LinearZeroSuppression, 0, 15, path, "linear_zero_suppression");
        Integer(value.AngularZeroSuppression, 0, 3, path, "angular_zero_suppression");
        Integer(value.TolerancePrecision, 0, 8, path, "tolerance_precision");
        Integer(value.ToleranceZeroSuppression, 0, 15, path, "tolerance_zero_suppression");
        // Needed for records built in code, since Parse already rejects non-finite doubles.
        foreach (var (number, name) in new (double? Value, string Name)[]
        {
            (value.Rounding, "rounding"), (value.UpperDeviation, "upper_deviation"),
            (value.LowerDeviation, "lower_deviation"), (value.ToleranceHeightFactor, "tolerance_height_factor"),
            (value.ExtensionOffset, "extension_offset"), (value.ExtensionBeyond, "extension_beyond"),
            (value.TextGap, "text_gap")
        })
        {
            if (number is not null && !double.IsFinite(number.Value))
                throw Invalid($"{path}.{name}", "Expected a finite native number.");
        }
        // Lifted comparisons with null are false, so absent values pass and zero is allowed. The
        // error names only the parent path because it covers three fields.
        if (value.Rounding < 0 || value.ExtensionOffset < 0 || value.ExtensionBeyond < 0)
            throw Invalid(path, "Rounding and extension distances must be nonnegative; zero is retained.");
        // Zero and negative factors fail, and null passes.
        if (value.ToleranceHeightFactor <= 0)
            throw Invalid($"{path}.tolerance_height_factor", "Expected a positive dimensionless text-height factor.");
        // The separator must be exactly one character, "." or ",". Expected relies on this when it
        // takes character 0.
        if (value.DecimalSeparator is not null and not ("." or ","))
            throw Invalid($"{path}.decimal_separator", "Use dot or comma.");
        if (value.ToleranceMode is not null and not ("none" or "deviation" or "limits"))
            throw Invalid($"{path}.tolerance_mode", "Use none, deviation or limits.");
        // Deviations come as a pair, upper >= lower, together with mode deviation or limits in the
        // same value. For example, upper 0.1 and lower -0.05 with "deviation" pass, while upper
        // 0.1 alone or the same pair with "none" fails. A mode without deviations passes.
        if ((value.UpperDeviation is null != (value.LowerDeviation is null)) ||
            (value.UpperDeviation is not null &&
             (value.UpperDeviation < value.LowerDeviation ||
              value.ToleranceMode is not ("deviation" or "limits"))))
            throw Invalid(path, "Supply both signed deviations, upper >= lower, and explicitly select deviation or limits.");
    }

    /// <summary>
    /// Fields left null keep the source value. Validate runs first, so bad input throws before any
    /// mapping.
    /// </summary>
    public static DimensionVariables Expected(DimensionVariables source, DimensionStyleDefaults364 value)
    {
        Validate(value);
        // One mode sets both flags: "none" clears dimtol and dimlim, and "limits" sets only
        // dimlim. The lower deviation is stored negated, so lower -0.05 becomes dimtm 0.05.
        var expected = source with
        {
            dimdec = value.LinearPrecision ?? source.dimdec,
            dimadec = value.AngularPrecision ?? source.dimadec,
            dimdsep = value.DecimalSeparator is null ? source.dimdsep : value.DecimalSeparator[0],
            dimlunit = value.LinearUnitFormat ?? source.dimlunit,
            dimaunit = value.AngularUnitFormat ?? source.dimaunit,
            dimrnd = value.Rounding ?? source.dimrnd,
            dimzin = value.LinearZeroSuppression ?? source.dimzin,
            dimazin = value.AngularZeroSuppression ?? source.dimazin,
            dimtol = value.ToleranceMode is null ? source.dimtol : value.ToleranceMode == "deviation",
            dimlim = value.ToleranceMode is null ? source.dimlim : value.ToleranceMode == "limits",
            dimtp = value.UpperDeviation ?? source.dimtp,
            dimtm = value.LowerDeviation is null ? source.dimtm : -value.LowerDeviation.Value,
            dimtdec = value.TolerancePrecision ?? source.dimtdec,
            dimtzin = value.ToleranceZeroSuppression ?? source.dimtzin,
            dimtfac = value.ToleranceHeightFactor ?? source.dimtfac,
            dimexo = value.ExtensionOffset ?? source.dimexo,
            dimexe = value.ExtensionBeyond ?? source.dimexe,
            dimgap = value.TextGap ?? source.dimgap
        };
        // A mode may be chosen without deviations, in which case dimtp and dimtm come from the
        // source. The signed pair is rechecked here. For example, source dimtp -0.2 and dimtm 0.1
        // give upper -0.2 below lower -0.1, so this throws.
        if (value.ToleranceMode is "deviation" or "limits" && expected.dimtp < -expected.dimtm)
            throw Invalid("properties",
                "The resulting signed upper deviation is below the lower deviation; read the stored defaults " +
                "and supply the intended pair.");
        return expected;
    }

    /// <summary>
    /// Scale, text height and arrow size map to top-level names. Defaults map to
    /// "variables."-prefixed names in check order.
    /// </summary>
    public static string[] Paths(DimensionStyleChanges changes)
    {
        var paths = new List<string>();
        if (changes.DimensionScale is not null) paths.Add("dimension_scale");
        if (changes.TextHeight is not null) paths.Add("text_height");
        if (changes.ArrowSize is not null) paths.Add("arrow_size");
        // Without defaults, only the top-level paths are returned.
        if (changes.Defaults is not { } d) return paths.ToArray();
        void Add(bool supplied, params string[] names)
        { if (supplied) paths.AddRange(names.Select(n => "variables." + n)); }
        Add(d.LinearPrecision is not null, "dimdec");
        Add(d.AngularPrecision is not null, "dimadec");
        Add(d.DecimalSeparator is not null, "dimdsep");
        Add(d.LinearUnitFormat is not null, "dimlunit");
        Add(d.AngularUnitFormat is not null, "dimaunit");
        Add(d.Rounding is not null, "dimrnd");
        Add(d.LinearZeroSuppression is not null, "dimzin");
        Add(d.AngularZeroSuppression is not null, "dimazin");
        // Both flags are listed because Expected always rewrites both when a mode is given.
        Add(d.ToleranceMode is not null, "dimtol", "dimlim");
        // Validate guarantees the deviations come together, so testing the upper one covers both
        // fields.
        Add(d.UpperDeviation is not null, "dimtp", "dimtm");
        Add(d.TolerancePrecision is not null, "dimtdec");
        Add(d.ToleranceZeroSuppression is not null, "dimtzin");
        Add(d.ToleranceHeightFactor is not null, "dimtfac");
        Add(d.ExtensionOffset is not null, "dimexo");
        Add(d.ExtensionBeyond is not null, "dimexe");
        Add(d.TextGap is not null, "dimgap");
        return paths.ToArray();
    }

    /// <summary>
    /// Returns true when every permitted path holds either its before value or its expected value,
    /// and nothing else differs. On false, mismatch names the first problem found. cancel is called
    /// at the start and before each path and each compared property.
    /// </summary>
    public static bool EffectiveFieldsRetained(
        JsonElement before,
        JsonElement after,
        JsonElement expectedStyle,
        string[] permittedPaths,
        Action cancel,
        out string? mismatch)
    {
        mismatch = null;
        cancel();
        if (before.ValueKind != JsonValueKind.Object || after.ValueKind != JsonValueKind.Object ||
            expectedStyle.ValueKind != JsonValueKind.Object)
        {
            mismatch = "effective_snapshot_shape";
            return false;
        }

        // Walks the components through nested objects. It fails if any step is not an object or
        // the name is missing.
        static bool Locate(JsonElement root, out JsonElement field, string[] components)
        {
            field = root;
            foreach (var name in components)
            {
                if (field.ValueKind != JsonValueKind.Object || !field.TryGetProperty(name, out field))
                    return false;
            }
            return true;
        }

        // A mutable copy of after, into which old values are written back.
        var neutralized = JsonNode.Parse(after.GetRawText())!.AsObject();
        foreach (var path in permittedPaths)
        {
            cancel();
            var components = path.Split('.');
            // Only one- or two-segment paths are handled. "a.b.c" is rejected as unproved.
            if (components.Length is < 1 or > 2)
            {
                mismatch = "unproved_field_path";
                return false;
            }
            // The field must exist in all three snapshots. Otherwise mismatch is the path itself.
            if (!Locate(before, out var oldValue, components) ||
                !Locate(after, out var newValue, components) ||
                !Locate(expectedStyle, out var expectedValue, components))
            {
                mismatch = path;
                return false;
            }
            // Values are compared by raw JSON text, so 1 and 1.0 count as different.
            if (newValue.GetRawText() != oldValue.GetRawText() &&
                newValue.GetRawText() != expectedValue.GetRawText())
            {
                mismatch = path;
                return false;
            }

            // For two-segment paths the parent object exists, because Locate just found it in
            // after.
            var target = components.Length == 1
                ? neutralized
                : neutralized[components[0]]!.AsObject();
            // Writing back the old value erases each permitted change. If nothing else changed,
            // the copy then equals before.
            target[components[^1]] = JsonNode.Parse(oldValue.GetRawText());
        }

        cancel();
        // Re-serialising with Wire.Json and reparsing gives raw text to compare as a whole. before
        // must therefore match that serialisation's property order and spacing.
        using var normalized = JsonDocument.Parse(neutralized.ToJsonString(Wire.Json));
        if (before.GetRawText() != normalized.RootElement.GetRawText())
        {
            // This value stays if no property of before differs, for example when after only adds
            // a new top-level property.
            mismatch = "unrequested_effective_field";
            foreach (var old in before.EnumerateObject())
            {
                cancel();
                if (!normalized.RootElement.TryGetProperty(old.Name, out var value) ||
                    old.Value.GetRawText() != value.GetRawText())
                {
                    // The top-level name is refined to "parent.child" when both sides are objects
                    // and a child of before differs. An added child keeps the top-level name, and
                    // only the first difference is reported.
                    mismatch = old.Name;
                    if (old.Value.ValueKind == JsonValueKind.Object &&
                        value.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var child in old.Value.EnumerateObject())
                        {
                            cancel();
                            if (!value.TryGetProperty(child.Name, out var subvalue) ||
                                child.Value.GetRawText() != subvalue.GetRawText())
                            {
                                mismatch = $"{old.Name}.{child.Name}";
                                break;
                            }
                        }
                    }
                    break;
                }
            }
            return false;
        }
        return true;
    }
}

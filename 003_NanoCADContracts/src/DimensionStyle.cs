/*
 * Parses JSON requests that create a dimension style from a base style, or that change an existing
 * style's dimension scale, text height, arrow size and default variables, and turns them into edit
 * records. ParseSet reuses ParseCreate by rebuilding its input as a create request, so both
 * requests follow the same name and property rules. ValidateBatch counts the objects a batch would
 * add and rejects duplicate new names. Expected checks that the observed base style is supported
 * and predicts the properties an edit should produce. RequireSame then compares that prediction
 * with what was actually observed.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record CreateDimensionStyleEdit(
        string Name, string BaseStyleHandle, DimensionStyleChanges Properties)
    : StructureEdit("create_dimension_style");

public sealed record SetDimensionStylePropertiesEdit(
        string Handle, string ExpectedName, DimensionStyleChanges Properties)
    : StructureEdit("set_dimension_style_properties");

public static class DimensionStyleWriteValidation
{
    /// <summary>
    /// Accepts only finite values from 1e-9 to 1,000,000 inclusive, so zero, negatives, NaN and
    /// infinities all fail.
    /// </summary>
    public static bool ValidNumber(double value) =>
        double.IsFinite(value) && value is >= 1e-9 and <= 1_000_000;

    /// <summary>
    /// A name must pass the block-name rule and must also not be a dimension-family name candidate
    /// according to DimensionStyleMetadata.
    /// </summary>
    public static bool OrdinaryName(string name) =>
        BlockWriteValidation.OrdinaryName(name) &&
        !DimensionStyleMetadata.FamilyNameCandidate(name);

    public static CreateDimensionStyleEdit ParseCreate(JsonElement input, string path = "$")
    {
        // Checks the top-level object against its four known keys before any field is read.
        StructureWriteValidation.Shape(input, path,
            "operation", "name", "base_style_handle", "properties");
        if (StructureWriteValidation.Text(input, "operation", path, 32, false)
            != "create_dimension_style")
            throw StructureWriteValidation.Invalid(
                path + ".operation", "Expected create_dimension_style.",
                "INVALID_ARGUMENT");
        var name = StructureWriteValidation.Text(input, "name", path, 255, false);
        if (!OrdinaryName(name))
            throw StructureWriteValidation.Invalid(path + ".name",
                "Expected an ordinary unqualified name without a dimension-family " +
                "suffix.", "INVALID_ARGUMENT");
        // The handle text is capped at 16 characters before it is normalized.
        var baseHandle = Validation.NormalizeHandle(
            StructureWriteValidation.Text(input, "base_style_handle", path, 16, false));
        double? scale = null, height = null, arrow = null;
        DimensionStyleDefaults364? defaults = null;
        // Without a properties object, every override stays null and Defaults stays null, so the
        // new style keeps the base style's values.
        if (input.TryGetProperty("properties", out var properties))
        {
            StructureWriteValidation.Shape(properties, path + ".properties",
                ["dimension_scale", "text_height", "arrow_size",
                 .. DimensionStyleDefaultsValidation364.Names]);
            // An empty properties object is rejected rather than treated as if the key were
            // absent.
            if (!properties.EnumerateObject().Any())
                throw StructureWriteValidation.Invalid(path + ".properties",
                    "At least one property is required when supplied.", "INVALID_ARGUMENT");
            // A missing key returns null, meaning keep the base value. A present key must be a
            // JSON number inside the ValidNumber range, so "text_height": 0 or "text_height":
            // "2.5" both fail.
            double? Number(string key)
            {
                if (!properties.TryGetProperty(key, out var element)) return null;
                if (element.ValueKind != JsonValueKind.Number ||
                    !element.TryGetDouble(out var value) || !ValidNumber(value))
                    throw StructureWriteValidation.Invalid(path + ".properties." + key,
                        "Expected a finite positive number within 1e-9..1e6.",
                        "INVALID_ARGUMENT");
                return value;
            }
            scale = Number("dimension_scale");
            height = Number("text_height");
            arrow = Number("arrow_size");
            // The default variables are read from the same properties object that the three
            // numbers come from.
            defaults = DimensionStyleDefaultsValidation364.Parse(properties,
                path + ".properties");
        }
        return new CreateDimensionStyleEdit(name, baseHandle,
            new DimensionStyleChanges(scale, height, arrow, defaults));
    }

    /// <summary>
    /// Copies the edits into a list so they are enumerated once here and then passed whole to the
    /// style-batch validator. The total is that validator's count plus one per create, so a count
    /// of 3 and two creates gives 5, which is then checked against the object budget.
    /// </summary>
    public static int ValidateBatch(IEnumerable<StructureEdit> operations)
    {
        var buffer = new List<StructureEdit>();
        var dimensionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int creates = 0;
        foreach (var operation in operations)
        {
            buffer.Add(operation);
            if (operation is CreateDimensionStyleEdit create)
            {
                creates++;
                // Names are compared ignoring case, so "Arch" and "ARCH" in the same batch count
                // as duplicates.
                if (!dimensionNames.Add(create.Name))
                    throw StructureWriteValidation.Invalid("operations",
                        "Duplicate new dimension style name ignoring case.",
                        "INVALID_OPERATION_ORDER");
            }
        }
        int objects = StyleWriteValidation.ValidateBatch(buffer) + creates;
        BlockWriteValidation.CheckObjectBudget(objects);
        return objects;
    }

    public static SetDimensionStylePropertiesEdit ParseSet(JsonElement input,
        string path = "$")
    {
        StructureWriteValidation.Shape(input, path,
            "operation", "handle", "expected_name", "properties");
        var handle = Validation.NormalizeHandle(
            StructureWriteValidation.Text(input, "handle", path, 16, false));
        var expected = StructureWriteValidation.Text(input, "expected_name", path, 255, false);
        // Unlike create, a set request must supply properties.
        var properties = StructureWriteValidation.Required(input, "properties", path);
        // Builds a create request so that expected_name is checked by OrdinaryName and properties
        // are parsed by the same code, with errors reported under this request's path. Only the
        // parsed Properties from the result are kept.
        var shared = ParseCreate(Wire.Element(new { operation = "create_dimension_style",
            name = expected, base_style_handle = handle, properties }), path);
        return new SetDimensionStylePropertiesEdit(handle, expected, shared.Properties);
    }

    /// <summary>
    /// Returns the eight references in a fixed order: arrows first, then linetypes, then the text
    /// style.
    /// </summary>
    public static DimensionDependency[] Dependencies(DimensionStyleProperties source)
    {
        var r = source.references;
        return [r.arrow, r.first_arrow, r.second_arrow, r.leader_arrow,
            r.extension1_linetype, r.extension2_linetype, r.dimension_linetype, r.text_style];
    }

    public static DimensionStyleProperties Expected(string sourceName, EntityRef sourceRef,
        DimensionStyleProperties source, DimensionStyleChanges changes)
    {
        // A color is unsupported if its method is not one of the five listed, if it carries a
        // color or book name, or if its ACI is outside 0..256.
        bool UnsupportedColor(DimensionColor color) =>
            color.method is not ("by_layer" or "by_block" or "aci" or
                "true_color" or "none") ||
            color.has_color_name ||
            color.color_name.Length != 0 || color.book_name.Length != 0 ||
            color.aci is < 0 or > 256;
        DimensionStyleMetadata.Validate(sourceName, sourceRef, source);
        // The base style must be ordinary, independent and non-annotative, and must have no
        // extension dictionary, fields or xdata. No reference may be unavailable, and the text
        // style must be resolved. Its four colors must be supported, its lineweight modes must be
        // known, and its own three numbers must pass ValidNumber.
        if (!OrdinaryName(sourceName) || source.is_dependent ||
            source.family_name_candidate ||
            source.annotative_state is not ("false" or "not_applicable") ||
            source.has_extension_dictionary || source.has_fields || source.has_xdata ||
            Dependencies(source).Any(d => d.state == "unavailable") ||
            source.references.text_style.state != "resolved" ||
            new[] { source.colors.dimension, source.colors.@extension,
                source.colors.text, source.colors.text_fill }.Any(UnsupportedColor) ||
            source.lineweights.dimension.mode == "unknown" ||
            source.lineweights.@extension.mode == "unknown" ||
            !ValidNumber(source.dimension_scale) ||
            !ValidNumber(source.text_height) || !ValidNumber(source.arrow_size))
            throw new DomainException("UNSUPPORTED_STYLE_TYPE",
                "Base dimension style is outside the ordinary, non-annotative, " +
                "metadata-preserving creation capability.");
        // Checks the overrides again here, because a DimensionStyleChanges record can be built
        // without going through ParseCreate.
        foreach (var value in new double?[] { changes.DimensionScale, changes.TextHeight,
            changes.ArrowSize })
            if (value is { } number && !ValidNumber(number))
                throw StructureWriteValidation.Invalid("properties",
                    "Dimension style overrides exceed their finite positive ranges.",
                    "INVALID_ARGUMENT");
        // Each null override keeps the source value. For example, TextHeight 2.5 with the other
        // overrides null changes only text_height.
        var expected = source with { };
        expected = expected with { dimension_scale = changes.DimensionScale ?? source.dimension_scale };
        expected = expected with { text_height = changes.TextHeight ?? source.text_height };
        expected = expected with { arrow_size = changes.ArrowSize ?? source.arrow_size };
        expected = expected with { variables = changes.Defaults is null ? source.variables :
            DimensionStyleDefaultsValidation364.Expected(source.variables,
                changes.Defaults) };
        return expected;
    }

    public static void RequireSame(DimensionStyleProperties expected,
        DimensionStyleProperties actual)
    {
        // Compares the serialized JSON bytes under Wire.Json options, so any difference in any
        // serialized property blocks the commit.
        if (!JsonSerializer.SerializeToUtf8Bytes(expected, Wire.Json)
            .AsSpan().SequenceEqual(
                JsonSerializer.SerializeToUtf8Bytes(actual, Wire.Json)))
            throw new DomainException("API_EXCEPTION",
                "Dimension style cloning or setters changed an unexpected observed " +
                "property; the batch cannot commit.");
    }
}

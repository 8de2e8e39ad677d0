/*
 * Turns JSON requests for native block arrays into one of two edits: inserting a block reference
 * with a new array, or changing properties of an existing array. Parse picks the path from the
 * operation text. The insert path reuses the plain block-insert parser for the scalar fields, then
 * adds the row and column counts and spacings checked by Count, Spacing and Validate. The set path
 * checks the array token and accepts any non-empty subset of the four array properties. Batch runs
 * over the parsed list so that array edits form their own group and each existing array is edited
 * at most once.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Adds a new native layout block reference and its master array.</summary>
public sealed record InsertBlockArray384(
    string DefinitionHandle,
    Point2 Position,
    string? Layer,
    double Rotation,
    double Scale,
    NativeBlockArrayParameters384 Parameters) : StructureEdit("insert_block_array");

/// <summary>Edits one existing native block array from a fresh token.</summary>
public sealed record SetBlockArray384(
    string Handle,
    string ArrayToken,
    NativeBlockArrayChanges384 Properties) : StructureEdit("set_block_array_properties");

/// <summary>Strictly validates the isolated native block-array subset.</summary>
public static class NativeBlockArrayValidation384
{
    /// <summary>Requires an inclusive UInt16 count.</summary>
    public static int Count(JsonElement input, string name, string path)
    {
        var value = StructureWriteValidation.Required(input, name, path);
        // Non-integer values such as 2.5 fail TryGetInt32, so only whole numbers from 1 to 65535
        // pass.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result is < 1 or > 65535)
            throw StructureWriteValidation.Invalid(path + "." + name,
                "Expected a positive native UInt16 count (1..65535).", "INVALID_ARGUMENT");
        return result;
    }

    /// <summary>Requires finite drawing-unit spacing; zero remains an explicit zero-span valid edge form.</summary>
    public static double Spacing(JsonElement input, string name, string path)
    {
        var value = StructureWriteValidation.Required(input, name, path);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) ||
            !double.IsFinite(result))
            throw StructureWriteValidation.Invalid(path + "." + name,
                "Expected finite native spacing in drawing millimeters.", "INVALID_GEOMETRY");
        // Negative zero compares equal to 0, so -0.0 comes back as plain 0 and later steps see one
        // zero form.
        return result == 0 ? 0 : result;
    }

    /// <summary>Validates native arithmetic that produces the visible span.</summary>
    public static void Validate(NativeBlockArrayParameters384 value)
    {
        // The span is spacing × (count − 1), so a single row or column always gives a zero span.
        // Very large finite inputs can still fail: a spacing of 1e305 over 65535 rows overflows to
        // infinity.
        if (value.Rows is < 1 or > 65535 || value.Columns is < 1 or > 65535 ||
            !double.IsFinite(value.RowSpacing) || !double.IsFinite(value.ColumnSpacing) ||
            !double.IsFinite(value.RowSpacing * (value.Rows - 1)) ||
            !double.IsFinite(value.ColumnSpacing * (value.Columns - 1)))
            throw StructureWriteValidation.Invalid("parameters",
                "Native counts and the finite array span must be representable.",
                "INVALID_GEOMETRY");
    }

    /// <summary>Parses one native block-array operation.</summary>
    public static StructureEdit Parse(JsonElement input, string path)
    {
        var operation = StructureWriteValidation.Text(input, "operation", path, 32);
        if (operation == "insert_block_array")
        {
            StructureWriteValidation.Shape(input, path, new[]{"operation","definition_handle","position",
                "layer","rotation","scale","rows","columns","row_spacing","column_spacing"});
            // Takes every field except the four array fields, so the insert payload matches the
            // plain insert_block shape; Clone keeps each value usable apart from the input
            // document.
            var scalar = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in input.EnumerateObject())
                if (property.Name is not ("rows" or "columns" or "row_spacing" or "column_spacing"))
                    scalar.Add(property.Name, property.Value.Clone());
            // Replaces the operation so the shared block-insert parser accepts the payload it
            // would see for an ordinary insert.
            scalar["operation"] = JsonSerializer.SerializeToElement("insert_block");
            var insert = BlockWriteValidation.ParseInsert(
                JsonSerializer.SerializeToElement(scalar), path);
            var parameters = new NativeBlockArrayParameters384(
                Count(input,"rows",path), Count(input,"columns",path),
                Spacing(input,"row_spacing",path), Spacing(input,"column_spacing",path));
            // Runs after each count and spacing has passed its own check, so only the combined
            // span can still fail here.
            Validate(parameters);
            return new InsertBlockArray384(insert.DefinitionHandle, insert.Position, insert.Layer,
                insert.Rotation, insert.Scale, parameters);
        }
        if (operation != "set_block_array_properties")
            throw StructureWriteValidation.Invalid(path + ".operation",
                "Expected a native block-array operation.", "INVALID_ARGUMENT");
        StructureWriteValidation.Shape(input, path, new[]{"operation","handle","array_token","properties"});
        var token = StructureWriteValidation.Text(input, "array_token", path, 64);
        // The token must be exactly 64 hex digits; it is uppercased below, so mixed-case input
        // yields one stored form.
        if (token.Length != 64 || token.Any(c => !Uri.IsHexDigit(c)))
            throw StructureWriteValidation.Invalid(path + ".array_token",
                "Expected the complete native array token from inspect_objects.", "INVALID_ARGUMENT");
        var properties = StructureWriteValidation.Required(input, "properties", path);
        var target = path + ".properties";
        // These local functions run only when the record is built below, so Shape and the empty
        // check happen before any property value is read.
        int? OptionalCount(string name)
            => properties.TryGetProperty(name, out _) ? Count(properties, name, target) : null;
        double? OptionalSpacing(string name)
            => properties.TryGetProperty(name, out _) ? Spacing(properties, name, target) : null;
        StructureWriteValidation.Shape(properties, target,
            new[]{"rows","columns","row_spacing","column_spacing"});
        // An empty properties object would request no change, so it is rejected.
        if (!properties.EnumerateObject().Any())
            throw StructureWriteValidation.Invalid(target, "At least one requested native array property is required.", "INVALID_ARGUMENT");
        return new SetBlockArray384(Validation.NormalizeHandle(
            StructureWriteValidation.Text(input, "handle", path, 16)), token.ToUpperInvariant(),
            new NativeBlockArrayChanges384(OptionalCount("rows"), OptionalCount("columns"),
                OptionalSpacing("row_spacing"), OptionalSpacing("column_spacing")));
    }

    /// <summary>Isolates native array source dependencies from the generic selection batch validator.</summary>
    public static void Batch(IEnumerable<StructureEdit> operations)
    {
        var list = operations.ToArray();
        // Batches with no array edits are left to the other validators.
        if (!list.Any(value => value is InsertBlockArray384 or SetBlockArray384)) return;
        if (list.Any(value => value is not InsertBlockArray384 and not SetBlockArray384))
            throw StructureWriteValidation.Invalid("operations",
                "Use a separate native block-array group; source definitions and layers must already be committed.",
                "INVALID_OPERATION_ORDER");
        // Only set edits are checked for repeats; each insert creates its own reference. Handles
        // come from NormalizeHandle, so they are compared in that form with an ordinal comparison.
        var handles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edit in list.OfType<SetBlockArray384>())
            if (!handles.Add(edit.Handle))
                throw StructureWriteValidation.Invalid("operations",
                    "Edit each existing native array once with its fresh token.", "INVALID_OPERATION_ORDER");
    }
}

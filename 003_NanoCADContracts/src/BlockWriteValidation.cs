/*
 * Turns JSON requests into immutable define_block and insert_block edit records, throwing the
 * error built by StructureWriteValidation.Invalid at the first rule that fails, with a path such
 * as $.attributes[1].tag. ParseDefine and ParseInsert read fields through the private Number,
 * Point, Rotation and Style helpers, and ParseDefine ends by passing its single edit through
 * ValidateBatch. ValidateBatch scans a sequence of edits for new block names that clash ignoring
 * case and returns how many native objects they would create, a count CheckObjectBudget can reject
 * if negative. ResolveAttributeValues runs later, against an existing definition's attribute
 * templates, to merge an insert's values with that definition's defaults.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Closed private block-construction request.</summary>
public sealed record DefineBlockEdit(
    string Name,
    Point2 BasePoint,
    EntitySpec[] Entities,
    BlockAttributeSpec[] Attributes) : StructureEdit("define_block")
{
    /// <summary>Exact committed object for duplicate guards and undo.</summary>
    public override object CanonicalValue() => new
    {
        Operation,
        Name,
        BasePoint,
        Entities = Entities.Cast<object>().ToArray(),
        Attributes,
    };
}

/// <summary>Exact insert record; handle resolution is caller-side immediately before write.</summary>
public sealed record InsertBlockEdit(
    string DefinitionHandle,
    Point2 Position,
    string Layer,
    double Rotation,
    double Scale,
    SortedDictionary<string, string> AttributeValues) : StructureEdit("insert_block");

/// <summary>Block geometry boundary independent of Web/COM reflection types.</summary>
public static class BlockWriteValidation
{
    /// <summary>Ordinary, trimmed, unqualified symbol-table name of 1-255 characters.</summary>
    public static bool OrdinaryName(string name) =>
        name.Length is > 0 and <= 255 && name == name.Trim()
        && !name.Any(char.IsControl)
        && !name.Any(c => "<>/\\\":;?*|=,`".Contains(c));

    /// <summary>Uppercase ASCII attribute tag of 1-64 characters.</summary>
    public static bool Tag(string text) => text.Length is > 0 and <= 64
        && (text[0] is >= 'A' and <= 'Z' or '_')
        && text.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_');

    /// <summary>
    /// Reads a JSON number bounded inclusively by minimum and maximum, ±1e9 unless the caller
    /// narrows it; strings, nulls and non-finite values all fail with INVALID_GEOMETRY.
    /// </summary>
    private static double Number(JsonElement value, string path, double minimum = -1e9, double maximum = 1e9)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result)
            || !double.IsFinite(result) || result < minimum || result > maximum)
        {
            throw StructureWriteValidation.Invalid(path, "Expected a finite number in the supported range.", "INVALID_GEOMETRY");
        }
        return result == 0 ? 0 : result; // also normalizes -0.0
    }

    /// <summary>
    /// Requires the named property to hold exactly two numbers, so [3, -4] becomes (3, -4); a third
    /// Z element or a one-item array is rejected rather than trimmed or padded.
    /// </summary>
    private static Point2 Point(JsonElement value, string name, string path)
    {
        var point = StructureWriteValidation.Required(value, name, path);
        if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
        {
            throw StructureWriteValidation.Invalid($"{path}.{name}", "Expected an XY pair at Z=0.", "INVALID_GEOMETRY");
        }
        // Each coordinate gets its own indexed path, e.g. $.base_point[1], so an error names the
        // bad component.
        return new(Number(point[0], $"{path}.{name}[0]"), Number(point[1], $"{path}.{name}[1]"));
    }

    /// <summary>Canonical counterclockwise radians in [0,2π), with finite trunc remainder.</summary>
    public static double NormalizeRotation(double value)
    {
        // Same ±1e6 bound that Rotation passes to Number, so direct callers of this public method
        // face the same limit.
        if (!double.IsFinite(value) || Math.Abs(value) > 1e6)
        {
            throw StructureWriteValidation.Invalid("rotation", "Expected finite radians within ±1e6.", "INVALID_GEOMETRY");
        }
        // C# % keeps the dividend's sign, so -π/2 stays -π/2 here and the next line lifts it to
        // 3π/2; an input of 7 gives about 0.7168.
        var result = value % (2 * Math.PI);
        if (result < 0) result += 2 * Math.PI;
        // Adding 2π to a tiny negative remainder such as -1e-20 rounds to exactly 2π, so that case
        // and a zero remainder both map to 0, keeping the result inside [0, 2π).
        return result is 0 || result >= 2 * Math.PI ? 0 : result;
    }

    /// <summary>
    /// An absent rotation means 0; a present one must lie within ±1e6 before being normalized into
    /// [0, 2π).
    /// </summary>
    private static double Rotation(JsonElement value, string path) =>
        value.TryGetProperty("rotation", out var rotation)
            ? NormalizeRotation(Number(rotation, $"{path}.rotation", -1e6, 1e6))
            : 0;

    /// <summary>
    /// An absent text_style defaults to Standard; a present one is read with the shared text rules
    /// and a 255 limit.
    /// </summary>
    private static string Style(JsonElement value, string path) =>
        value.TryGetProperty("text_style", out _)
            ? StructureWriteValidation.Text(value, "text_style", path, 255, false)
            : "Standard";

    /// <summary>Strictly parse an ordinary curves/Text block definition.</summary>
    public static DefineBlockEdit ParseDefine(JsonElement value, string path = "$")
    {
        StructureWriteValidation.Shape(value, path, "operation", "name", "base_point", "entities", "attributes");
        // The operation field must be present and exact, so a payload meant for insert_block
        // cannot be parsed as a definition.
        if (StructureWriteValidation.Text(value, "operation", path, 32, false) != "define_block")
        {
            throw StructureWriteValidation.Invalid($"{path}.operation", "Expected define_block.", "INVALID_ARGUMENT");
        }
        var name = StructureWriteValidation.Text(value, "name", path, 255, false); // 1-255 UTF-16 units
        // OrdinaryName adds what the length-limited read does not check: no surrounding
        // whitespace, no control characters and none of the separators such as | or *.
        if (!OrdinaryName(name))
        {
            throw StructureWriteValidation.Invalid($"{path}.name", "Expected an ordinary non-anonymous, unqualified block name.", "INVALID_ARGUMENT");
        }
        var basePoint = Point(value, "base_point", path);
        // Members come from the shared entity parser and are then narrowed below to the kinds a
        // definition may hold.
        var members = CreateValidation.ParseEntities(StructureWriteValidation.Required(value, "entities", path),
            $"{path}.entities", false, true, true);
        foreach (var member in members)
        {
            // Any entity kind outside this list, whatever the shared parser accepted, is rejected
            // with UNSUPPORTED_BLOCK_CONTENT.
            if (member is not (LineSpec or CircleSpec or ArcSpec or EllipseSpec or SplineSpec or PolylineSpec or TextSpec or MTextSpec or HatchSpec or BlockReferenceSpec391))
                throw StructureWriteValidation.Invalid($"{path}.entities", "Expected ordinary curve/Text/MText, independent inline Hatch or an existing static BlockReference member.", "UNSUPPORTED_BLOCK_CONTENT");
            // Compared exactly, so any named layer fails, including one that differs from "0" only
            // by spacing.
            if (member.Layer != "0")
            {
                throw StructureWriteValidation.Invalid($"{path}.entities", "Definition members use layer 0 only.", "UNSUPPORTED_BLOCK_CONTENT");
            }
            if (member is TextSpec text && !StructureWriteValidation.IsPlainAttribute(text.Text))
            {
                throw StructureWriteValidation.Invalid($"{path}.entities", "Definition Text must be plain without fields or %% codes.", "INVALID_ARGUMENT");
            }
        }
        var attributes = new List<BlockAttributeSpec>();
        // Ordinal comparison suffices because Tag already limits tags to uppercase ASCII, so case
        // variants of one tag cannot both pass.
        var tags = new HashSet<string>(StringComparer.Ordinal);
        // attributes is optional: an absent property yields an empty array, while any non-array
        // value is rejected.
        if (value.TryGetProperty("attributes", out var attrs))
        {
            if (attrs.ValueKind != JsonValueKind.Array)
                throw StructureWriteValidation.Invalid($"{path}.attributes", "Expected a variable-attribute array.", "INVALID_ARGUMENT");
            foreach (var attr in attrs.EnumerateArray())
            {
                // attributes.Count equals the loop index, because every iteration either adds one
                // item or throws.
                var attrPath = $"{path}.attributes[{attributes.Count}]";
                StructureWriteValidation.Shape(attr, attrPath, "tag", "default_text", "position", "height", "text_style", "rotation");
                var tag = StructureWriteValidation.Text(attr, "tag", attrPath, 64, false);
                var defaultText = StructureWriteValidation.Text(attr, "default_text", attrPath, 4096, true);
                // Tag runs before Add, so an invalid tag is never recorded; DOOR_1 passes, door
                // and 1DOOR fail, and a second DOOR fails as a duplicate.
                if (!Tag(tag) || !tags.Add(tag))
                {
                    throw StructureWriteValidation.Invalid($"{attrPath}.tag", "Expected a unique uppercase ASCII attribute tag.", "INVALID_ARGUMENT");
                }
                if (!StructureWriteValidation.IsPlainAttribute(defaultText))
                {
                    throw StructureWriteValidation.Invalid($"{attrPath}.default_text", "Plain single-line text only; no fields or %% codes.", "INVALID_ARGUMENT");
                }
                // Height must be at least 1e-9, so zero or negative text heights fail; style and
                // rotation fall back to Standard and 0.
                attributes.Add(new(tag, defaultText, Point(attr, "position", attrPath),
                    Number(StructureWriteValidation.Required(attr, "height", attrPath), $"{attrPath}.height", 1e-9, 1e9),
                    Style(attr, attrPath), Rotation(attr, attrPath)));
            }
        }

        // Checked only after both lists are built, because this rule ties the entity list to the
        // attribute list.
        if (members.Any(entity => entity is SplineSpec { Closed: true }) && attributes.Count != 0)
        {
            throw StructureWriteValidation.Invalid($"{path}.attributes", "Closed spline block members require an attribute-free definition.", "UNSUPPORTED_BLOCK_CONTENT");
        }

        var edit = new DefineBlockEdit(name, basePoint, members, attributes.ToArray());
        // Applies the shared batch checks to this one edit; the returned object count is not used
        // here.
        ValidateBatch([edit]);
        return edit;
    }

    /// <summary>Strictly parse a single static reference with fresh attribute defaults and in-batch handle.</summary>
    public static InsertBlockEdit ParseInsert(JsonElement value, string path = "$")
    {
        StructureWriteValidation.Shape(value, path, "operation", "definition_handle", "position", "layer", "rotation", "scale", "attribute_values");
        if (StructureWriteValidation.Text(value, "operation", path, 32, false) != "insert_block")
        {
            throw StructureWriteValidation.Invalid($"{path}.operation", "Expected insert_block.", "INVALID_ARGUMENT");
        }
        // The handle is read with a 16-unit limit, and the result of Validation.NormalizeHandle,
        // not the raw text, is what the edit stores.
        var handle = Validation.NormalizeHandle(StructureWriteValidation.Text(value, "definition_handle", path, 16, false));
        var position = Point(value, "position", path);
        var layer = StructureWriteValidation.Text(value, "layer", path, 255, false);
        // Only the name's form is checked here; nothing in this method looks the layer up.
        if (!OrdinaryName(layer))
        {
            throw StructureWriteValidation.Invalid($"{path}.layer", "Expected an ordinary existing layer name.", "INVALID_ARGUMENT");
        }
        // An absent scale means 1; a present one must lie in [1e-6, 1e6], so zero and negative
        // scales fail.
        var scale = value.TryGetProperty("scale", out var amount) ? Number(amount, $"{path}.scale", 1e-6, 1e6) : 1;
        // Ordinal sorting gives a fixed key order regardless of the order of properties in the
        // JSON.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (value.TryGetProperty("attribute_values", out var attrValues))
        {
            if (attrValues.ValueKind != JsonValueKind.Object)
                throw StructureWriteValidation.Invalid($"{path}.attribute_values", "Expected an attribute tag object.", "INVALID_ARGUMENT");
            foreach (var pair in attrValues.EnumerateObject())
            {
                // ContainsKey catches a tag repeated inside the same JSON object, since
                // EnumerateObject yields every occurrence.
                if (!Tag(pair.Name) || values.ContainsKey(pair.Name))
                {
                    throw StructureWriteValidation.Invalid($"{path}.attribute_values", "Invalid or duplicate attribute tag.", "INVALID_ARGUMENT");
                }
                // The value is read again by name from the object, using the shared text rules
                // with a 4096 limit and empty text allowed.
                var text = StructureWriteValidation.Text(attrValues, pair.Name, $"{path}.attribute_values", 4096, true);
                if (!StructureWriteValidation.IsPlainAttribute(text))
                {
                    throw StructureWriteValidation.Invalid($"{path}.attribute_values.{pair.Name}", "Plain single-line text only.", "INVALID_ARGUMENT");
                }
                values.Add(pair.Name, text);
            }
        }

        // Tags are not matched against any definition here; ResolveAttributeValues does that once
        // the target's templates are known.
        return new InsertBlockEdit(handle, position, layer, Rotation(value, path), scale, values);
    }

    /// <summary>Budget and intra-batch validation; no stale session/name/handle admission.</summary>
    public static int ValidateBatch(IEnumerable<StructureEdit> operations)
    {
        var objects = 0;
        // Case-insensitive because new names must not clash ignoring case, e.g. Door and DOOR in
        // one batch.
        var newNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // symbol-table name
        foreach (var operation in operations)
        {
            if (operation is DefineBlockEdit define)
            {
                if (!newNames.Add(define.Name))
                {
                    throw StructureWriteValidation.Invalid("operations", "Duplicate new block name ignoring case.", "INVALID_OPERATION_ORDER");
                }
                // A definition counts its block plus one object per entity and per attribute, e.g.
                // 3 entities and 2 attributes add 6.
                objects += 1 + define.Entities.Length + define.Attributes.Length;
            }
            else if (operation is InsertBlockEdit)
            {
                // Each insert adds one block reference.
                objects++;
            }
            else if (operation is CreateLayerEdit)
            {
                // Each new layer adds one object; edit kinds not matched in this chain add
                // nothing.
                objects++;
            }
        }
        return objects;
    }

    /// <summary>Reject an invalid native object count.</summary>
    public static void CheckObjectBudget(int count)
    {
        // Only negative counts are rejected here.
        if (count < 0)
        {
            throw StructureWriteValidation.Invalid("operations", "Invalid native object count.", "INVALID_ARGUMENT");
        }
    }

    /// <summary>Reject inputs for attributes that the target definition lacks.</summary>
    public static string[] ResolveAttributeValues(IReadOnlyList<BlockAttributeSpec> templates, IReadOnlyDictionary<string, string> values)
    {
        // Templates come from an existing definition, so they are checked against the same tag
        // rule and must be unique before any lookup.
        if (templates.Any(template => !Tag(template.Tag))
            || templates.Select(t => t.Tag).Distinct(StringComparer.Ordinal).Count() != templates.Count)
        {
            throw new DomainException("UNSUPPORTED_BLOCK_CONTENT", "Definition has unsupported or duplicate attribute tags.");
        }
        var known = templates.Select(t => t.Tag).ToHashSet(StringComparer.Ordinal);
        // Any supplied tag the definition lacks fails, while tags the input omits are allowed and
        // take their defaults.
        if (values.Keys.Any(tag => !known.Contains(tag)))
        {
            throw new DomainException("ATTRIBUTE_TAG_MISMATCH", "Input contains an attribute tag not present in the definition.");
        }
        // The result follows template order, e.g. templates A (default x) and B (default y) with
        // values {B: z} give [x, z].
        var resolved = templates.Select(t => values.TryGetValue(t.Tag, out var text) ? text : t.DefaultText).ToArray();
        // Defaults are checked too, because they come from the definition rather than from
        // ParseInsert's validated input.
        if (resolved.Any(text => !StructureWriteValidation.IsPlainAttribute(text)))
        {
            throw new DomainException("UNSUPPORTED_BLOCK_CONTENT", "An attribute default or replacement is not bounded plain text.");
        }
        return resolved;
    }

}

/*
 * Parses a JSON array of sketch relations into SketchConstraintSpec values and rejects bad or
 * duplicate entries. Each row's kind decides how many members it names, whether it needs point
 * roles and a symmetry axis, and whether it carries a value. BindingKey gives every relation a
 * value-free identity, and rows whose identity repeats are refused. Operands are either braced
 * native GUIDs or, with nativeIds false, plain keys.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

public static class SketchConstraintValidation385
{
    /// <summary>
    /// The twenty supported relation kinds.
    /// </summary>
    public static readonly string[] Kinds = ["horizontal", "vertical", "parallel", "perpendicular", "collinear", "tangent", "smooth", "equal", "concentric", "coincident", "fix_point", "fix", "symmetric", "radius", "diameter", "length", "distance", "distance_x", "distance_y", "angle"];
    /// <summary>
    /// The seven kinds that carry a numeric control value.
    /// </summary>
    public static bool Dimensional(string kind)
        => kind is "radius" or "length" or "diameter" or "distance" or "distance_x" or "distance_y" or "angle";
    /// <summary>
    /// Serializes the spec with its value cleared, so two relations on the same binding match
    /// whatever their values. For symmetric kinds, operands are ordered ordinally (then by point
    /// role), so parallel(B,A) and parallel(A,B) give the same key. Distance and angle are not
    /// reordered, and Third is never swapped.
    /// </summary>
    internal static string BindingKey(SketchConstraintSpec spec)
    {
        var normalized = spec with { Value = null };
        if (spec.Second is not null && spec.Kind is "parallel" or "perpendicular" or "collinear" or "symmetric" or "tangent" or "smooth" or "equal" or "concentric" or "coincident"
            && string.CompareOrdinal(spec.First, spec.Second) is var order
            && (order > 0 || (order == 0 && string.CompareOrdinal(spec.FirstPoint, spec.SecondPoint) > 0)))
            normalized = normalized with
            {
                First = spec.Second,
                Second = spec.First,
                FirstPoint = spec.SecondPoint,
                SecondPoint = spec.FirstPoint,
                FirstSegmentIndex = spec.SecondSegmentIndex,
                SecondSegmentIndex = spec.FirstSegmentIndex
            };
        return JsonSerializer.Serialize(normalized);
    }
    public static SketchConstraintSpec[] Parse(JsonElement array, string path, bool nativeIds = true)
    {
        DomainException Invalid(string message) => new("INVALID_ARGUMENT", message, false, new { path });
        if (array.ValueKind != JsonValueKind.Array) throw Invalid("Expected a constraints array.");
        List<SketchConstraintSpec> result = [];
        var bindings = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in array.EnumerateArray())
        {
            string Text(string name)
            {
                if (!row.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
                    throw Invalid("Missing " + name + ".");
                return value.GetString()!;
            }
            // With nativeIds, the text must be a nonempty braced GUID and comes back upper-case;
            // otherwise any nonblank text of up to 64 characters is returned as is.
            string Identity(string name)
            {
                var text = Text(name);
                if (!nativeIds)
                {
                    if (text.Length > 64) throw Invalid("Input key is too long.");
                    return text;
                }
                if (!Guid.TryParseExact(text, "B", out var id) || id == Guid.Empty) throw Invalid("Read the exact current native member ID.");
                return id.ToString("B").ToUpperInvariant();
            }
            if (row.ValueKind != JsonValueKind.Object) throw Invalid("Expected a constraint object.");
            // Field names are compared ordinally; a repeated or unlisted name fails.
            var fields = new HashSet<string>();
            foreach (var property in row.EnumerateObject())
                if (!fields.Add(property.Name) || property.Name is not ("kind" or "first" or "second" or "first_point" or "second_point" or "third" or "value"))
                    throw Invalid("Unknown or duplicate constraint field.");
            // Kind and first are both read before the kind is checked, so a missing first is
            // reported ahead of an unsupported kind.
            var kind = Text("kind");
            var first = Identity("first");
            if (!Kinds.Contains(kind)) throw Invalid("Unsupported constraint kind.");
            // Kinds that name two members; horizontal, vertical, fix, fix_point, radius, diameter
            // and length name one.
            bool operand = kind is "parallel" or "perpendicular" or "collinear" or "distance" or "symmetric" or "tangent" or "smooth" or "equal" or "angle" or "concentric" or "coincident" or "distance_x" or "distance_y";
            var second = operand ? Identity("second") : null;
            // Compared after canonical formatting, so two spellings of one GUID count as the same
            // member.
            if (operand && first == second) throw Invalid("Select distinct members.");
            if (!operand && row.TryGetProperty("second", out _)) throw Invalid("This relation uses one member.");
            var third = kind == "symmetric" ? Identity("third") : null;
            if (third is not null && (third == first || third == second)) throw Invalid("The symmetry axis must be a separate actual Line member.");
            if (kind != "symmetric" && row.TryGetProperty("third", out _)) throw Invalid("Only symmetry uses a third member for its actual Line axis.");
            // These kinds need first_point; only the two-member ones among them (coincident,
            // smooth and the three distances) also need second_point.
            var point = kind is "coincident" or "smooth" or "fix_point" or "distance" or "distance_x" or "distance_y";
            var firstPoint = point ? Text("first_point") : null;
            var secondPoint = point && operand ? Text("second_point") : null;
            if (firstPoint is not null and not ("start" or "end" or "center") || secondPoint is not null and not ("start" or "end" or "center"))
                throw Invalid("Use an actual Line/Arc endpoint or Circle/Arc center.");
            if (kind == "smooth" && (firstPoint is "center" || secondPoint is "center"))
                throw Invalid("Smooth binds actual start/end endpoints; one operand must be a native Spline.");
            if (!point && (row.TryGetProperty("first_point", out _) || row.TryGetProperty("second_point", out _)) || !operand && row.TryGetProperty("second_point", out _))
                throw Invalid("Point references do not apply to this relation.");
            double? value = null;
            if (Dimensional(kind))
            {
                // Values must be positive and finite; an angle must also be below π radians, so
                // 1.5708 passes and 3.2 fails.
                if (!row.TryGetProperty("value", out var number) || number.ValueKind != JsonValueKind.Number || !number.TryGetDouble(out var d) || !double.IsFinite(d) || d <= 0
                    || kind == "angle" && d >= Math.PI)
                    throw Invalid("Use a positive finite millimeter control, or an angle strictly between zero and pi radians.");
                value = d;
            }
            else if (row.TryGetProperty("value", out _)) throw Invalid("Geometric relations have no control value.");
            var spec = new SketchConstraintSpec(kind, first, second, firstPoint, secondPoint, value, Third: third);
            // Rejects a second row with the same BindingKey even when its value differs.
            if (!bindings.Add(BindingKey(spec))) throw Invalid("Duplicate requested relation binding; keep one control for each binding and edit its existing value.");
            result.Add(spec);
        }
        return result.ToArray();
    }
}

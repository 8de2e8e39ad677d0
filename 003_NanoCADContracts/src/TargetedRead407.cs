/*
 * Turns the optional filter objects of a targeted read request into small records, and throws an
 * INVALID_ARGUMENT DomainException on malformed input. Each public parser returns null when its
 * property is absent. When the property is present, the parser checks field names against an allow
 * list with Fields, then reads values through Text and Flag, filling in defaults. The four parsers
 * share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record QueryBounds407(double[] Min, double[] Max, string Mode);
public sealed record QueryText407(string Value, string Match, bool CaseSensitive);
public sealed record QueryBlock407(string? Handle, string? Name, bool CaseSensitive);

public static class TargetedRead407
{
    private static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message);

    /// <summary>
    /// Throws if the value is not an object, or if a property name is outside the allowed set. It
    /// also throws on a repeated name, because EnumerateObject yields each occurrence of a
    /// duplicated key.
    /// </summary>
    private static void Fields(JsonElement value, string label, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid(label + " must be an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || !allowed.Contains(property.Name))
                throw Invalid("Unknown or duplicate " + label + " field: " + property.Name + ".");
    }

    /// <summary>
    /// A missing property gives null unless it is required. A present property must be a nonempty
    /// string, so JSON null, "" or a number all throw rather than fall back to a default.
    /// </summary>
    private static string? Text(JsonElement value, string name, bool required = false)
    {
        if (!value.TryGetProperty(name, out var item)) return required ? throw Invalid(name + " is required.") : null;
        return item.ValueKind is JsonValueKind.String && item.GetString() is { Length: > 0 } result
            ? result : throw Invalid(name + " must be a nonempty string.");
    }

    /// <summary>
    /// An absent flag counts as false, but a present non-boolean throws.
    /// </summary>
    private static bool Flag(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var item)) return false;
        if (item.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid(name + " must be a boolean.");
        return item.GetBoolean();
    }

    public static QueryBounds407? Bounds(JsonElement input)
    {
        if (!input.TryGetProperty("bounds", out var boundsInput)) return null;
        Fields(boundsInput, "bounds", "min", "max", "mode");
        var min = Coordinates("min");
        var max = Coordinates("max");
        // This length check must come before the per-axis comparison, otherwise max[axis] could
        // index past a shorter max array.
        if (min.Length != max.Length) throw Invalid("Both bounds must have the same coordinate count.");
        // Equal coordinates pass. For example, min [0,6] with max [10,5] throws because 6 > 5 on
        // axis 1.
        if (min.Where((coordinate, axis) => coordinate > max[axis]).Any())
            throw Invalid("bounds.min must not exceed bounds.max.");
        var mode = Text(boundsInput, "mode") ?? "intersects";
        if (mode is not ("intersects" or "within")) throw Invalid("bounds.mode must be intersects or within.");
        return new QueryBounds407(min, max, mode);

        // This local function reads boundsInput. It requires an array of exactly two or three
        // numbers, each of which must read as a finite double.
        double[] Coordinates(string name)
        {
            if (!boundsInput.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
                throw Invalid("bounds." + name + " must be [x,y] or [x,y,z] in WCS drawing units.");
            var count = value.GetArrayLength();
            if (count is not (2 or 3)) throw Invalid("bounds." + name + " must be [x,y] or [x,y,z] in WCS drawing units.");
            return value.EnumerateArray().Select(item =>
            {
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var number) || !double.IsFinite(number))
                    throw Invalid("bounds coordinates must be finite numbers.");
                return number;
            }).ToArray();
        }
    }

    public static QueryText407? TextFilter(JsonElement input)
    {
        if (!input.TryGetProperty("text", out var filter)) return null;
        Fields(filter, "text", "value", "match", "case_sensitive");
        // If match is omitted, it defaults to contains; case_sensitive defaults to false through
        // Flag.
        var match = Text(filter, "match") ?? "contains";
        if (match is not ("contains" or "equals")) throw Invalid("text.match must be contains or equals.");
        // Value is read as required, so it throws instead of returning null.
        return new(Text(filter, "value", true)!, match, Flag(filter, "case_sensitive"));
    }

    public static QueryBlock407? BlockFilter(JsonElement input)
    {
        if (!input.TryGetProperty("block_definition", out var filter)) return null;
        Fields(filter, "block_definition", "handle", "name", "case_sensitive");
        var handle = Text(filter, "handle");
        var name = Text(filter, "name");
        // At least one of handle and name is needed, and both may be given.
        if (handle is null && name is null) throw Invalid("block_definition requires handle or name.");
        // Only the handle is normalized; the name is kept as written.
        return new(handle is null ? null : Validation.NormalizeHandle(handle), name, Flag(filter, "case_sensitive"));
    }

    public static string[]? Sections(JsonElement input)
    {
        // An absent property gives null, which differs from [] (an empty array).
        if (!input.TryGetProperty("sections", out var value)) return null;
        if (value.ValueKind != JsonValueKind.Array) throw Invalid("sections must be an array; [] requests identities/ownership only.");
        var sections = value.EnumerateArray().Select(item =>
        {
            // Section names must match one of the four names exactly, including case.
            if (item.ValueKind is not JsonValueKind.String || item.GetString() is not { } name ||
                name is not ("geometry" or "editing" or "appearance" or "drawing_dependencies"))
                throw Invalid("sections allows geometry, editing, appearance and drawing_dependencies.");
            return name;
        }).ToArray();
        if (sections.Distinct(StringComparer.Ordinal).Count() != sections.Length)
            throw Invalid("Duplicate detail sections are not allowed.");
        // The result is sorted ordinally, so ["geometry","appearance"] comes back as
        // ["appearance","geometry"] regardless of request order.
        return sections.OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }
}

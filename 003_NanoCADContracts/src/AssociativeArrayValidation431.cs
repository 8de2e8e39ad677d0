/*
 * Turns one JSON object describing an associative rectangular array request into either a create
 * or a set edit record, and checks that array edits stand alone in a batch. Parse picks the mode
 * from the operation string and rejects unknown or repeated fields. It checks counts and spacings
 * through two local helpers. Creation then needs a base point, while a set needs at least one
 * change plus a 64-hex-digit array token. Batch checks a whole list of already parsed edits.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

public static class AssociativeArrayValidation431
{
    /// <summary>
    /// Every validation failure here becomes an INVALID_ARGUMENT exception whose message is
    /// prefixed with the JSON path, and that path is also passed as the single entry of the array.
    /// </summary>
    private static DomainException Bad(string path, string message) => new(
        "INVALID_ARGUMENT", $"{path}: {message}", false, new[] { path });
    public static EditSpec Parse(JsonElement input, string path, string[] handles, string operation)
    {
        // Any operation string other than this exact create name follows the set rules.
        bool create = operation == "create_associative_rectangular_array";
        // A missing count throws in create mode but returns null in set mode, meaning the value is
        // left unchanged. A present count must fit Int32 and be at least 1, so 2.5 fails
        // TryGetInt32 and 0 fails c < 1.
        int? Count(string name)
        {
            if (!input.TryGetProperty(name, out JsonElement x))
            {
                return create ? throw Bad($"{path}.{name}", "Required positive count including the seed.") : null;
            }
            if (x.ValueKind != JsonValueKind.Number || !x.TryGetInt32(out int c) || c < 1)
            {
                throw Bad($"{path}.{name}", "Use a positive native Int32 count including the seed; no artificial item ceiling.");
            }
            return c;
        }
        // Works like Count, but the accepted range is greater than 0 and up to 1e9, so 0 and 1e10
        // are both rejected.
        double? Spacing(string name)
        {
            if (!input.TryGetProperty(name, out JsonElement y))
            {
                return create ? throw Bad($"{path}.{name}", "Required finite positive drawing-length spacing.") : null;
            }
            if (y.ValueKind != JsonValueKind.Number || !y.TryGetDouble(out double c) || !double.IsFinite(c) || c <= 0d || c > 1_000_000_000d)
            {
                throw Bad($"{path}.{name}", "Use finite positive drawing-length spacing up to1e9mm.");
            }
            return c;
        }
        // Only create accepts base_point, and only set accepts array_token, axes_angle_degrees and
        // position_wcs.
        string[] allowed = create
            ? new[] { "operation", "handles", "base_point", "columns", "rows", "column_spacing", "row_spacing" }
            : new[] { "operation", "handles", "array_token", "columns", "rows", "column_spacing", "row_spacing", "axes_angle_degrees", "position_wcs" };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty p in input.EnumerateObject())
        {
            // EnumerateObject reports a repeated name twice, so the seen set catches it, and
            // repeats get the same error as names outside the mode's list.
            if (!seen.Add(p.Name) || !allowed.Contains(p.Name, StringComparer.Ordinal)) throw Bad($"{path}.{p.Name}", "Unknown or duplicate field.");
        }
        // Set mode edits exactly one root handle, while create passes the handles array through
        // unchecked.
        if (!create && handles.Length != 1) throw Bad($"{path}.handles", "Choose one native associative array root.");
        // In create mode these helpers throw when a value is absent, which is why the later .Value
        // calls cannot meet null.
        int? cols = Count("columns"), rows = Count("rows");
        double? csx = Spacing("column_spacing"), rsy = Spacing("row_spacing");
        if (create)
        {
            // The base point must be a two-element array of finite numbers with absolute value at
            // most 1e6, so [10, -2e6] is rejected.
            if (!input.TryGetProperty("base_point", out JsonElement b) || b.ValueKind != JsonValueKind.Array || b.GetArrayLength() != 2
                || b.EnumerateArray().Any(value => value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double c) || !double.IsFinite(c) || Math.Abs(c) > 1_000_000d))
            {
                throw Bad($"{path}.base_point", "Use an explicit WCSXY group base point in drawing millimeters.");
            }
            return new CreateAssociativeRectangularArray431(handles, new Point2(b[0].GetDouble(), b[1].GetDouble()), cols!.Value, rows!.Value, csx!.Value, rsy!.Value);
        }
        double? axes = null; Point3? position = null;
        // The angle is an open interval: 90 passes, while 0 and 180 are rejected.
        if (input.TryGetProperty("axes_angle_degrees", out JsonElement ang))
        {
            if (ang.ValueKind != JsonValueKind.Number || !ang.TryGetDouble(out double c) || !double.IsFinite(c) || c is <= 0d or >= 180d)
            {
                throw Bad($"{path}.axes_angle_degrees", "Use an angle strictly between0and180degrees so the two array axes are nonparallel.");
            }
            axes = c;
        }
        if (input.TryGetProperty("position_wcs", out JsonElement pos))
        {
            if (pos.ValueKind != JsonValueKind.Array || pos.GetArrayLength() != 3
                || pos.EnumerateArray().Any(value => value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double c) || !double.IsFinite(c) || Math.Abs(c) > 1_000_000d))
            {
                throw Bad($"{path}.position_wcs", "Use the explicit native array insertion position in WCS millimeters.");
            }
            position = new Point3(pos[0].GetDouble(), pos[1].GetDouble(), pos[2].GetDouble());
        }
        // A set request with nothing to change fails here, before the token is inspected, so this
        // error takes precedence.
        if (cols == null && rows == null && csx == null && rsy == null && axes == null && position == null)
        {
            throw Bad(path, "Supply at least one requested native count, spacing, axes angle or insertion-position change.");
        }
        // The token must be a string of exactly 64 hex digits in either case. Uppercasing at the
        // return makes tokens that differ only in letter case identical.
        if (!input.TryGetProperty("array_token", out JsonElement token) || token.ValueKind != JsonValueKind.String
            || token.GetString() is not { Length: 64 } t || t.Any(c => !Uri.IsHexDigit(c)))
        {
            throw Bad($"{path}.array_token", "Read the current array_token from this actual native array root.");
        }
        return new SetAssociativeRectangularArray431(handles, t!.ToUpperInvariant(), cols, rows, csx, rsy, axes, position);
    }
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // If any edit is a rectangular create or set, or one that
        // AssociativeArrayValidation441.Handles accepts, the list must hold only that edit. An
        // empty list or a list with no array edits passes.
        if (edits.Any(edit => edit is CreateAssociativeRectangularArray431 or SetAssociativeRectangularArray431 || AssociativeArrayValidation441.Handles(edit)) && edits.Count != 1)
        {
            throw new DomainException("INVALID_OPERATION_ORDER", "Use one native associative-array operation in its request; refresh its actual root/parameters before later editing.");
        }
    }
}
/// <summary>
/// Polar and path array records pass their operation name and targets to EditSpec.
/// </summary>
public sealed record CreateAssociativePolarArray441(
    string[] Targets, Point2 BasePoint, Point2 Center, double Radius,
    double StartAngleDegrees, int Count, double AngleStepDegrees, bool RotateItems)
    : EditSpec("create_associative_polar_array", Targets);
public sealed record SetAssociativePolarArray441(
    string[] Targets, string ArrayToken, int? Count, double? AngleStepDegrees, bool? RotateItems)
    : EditSpec("set_associative_polar_array", Targets);
public sealed record CreateAssociativePathArray441(
    string[] Targets, Point2 BasePoint, string PathHandle, int Count, double ItemSpacing, bool AlignItems)
    : EditSpec("create_associative_path_array", Targets);

/*
 * Turns a JSON stretch request into an immutable NativeWindowStretchEdit387, then picks the
 * vertices of a frozen read that fall inside its window. Parse checks the allowed members, the
 * fixed operation and mode strings, one 64-hex-digit token per caller-supplied handle in the same
 * order, a strictly ordered XY window and a displacement whose Z is zero. The handles array comes
 * from the caller rather than from the JSON. Selected depends on the window Parse has already
 * validated.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>An all-member-inside, non-enclosing planar native window request.</summary>
/// <param name="Targets">Distinct independent native line or polyline candidates.</param>
/// <param name="ExpectedStretchTokens">Current token for each target, in same order.</param>
/// <param name="MinimumWcs">Inclusive WCS XY lower selection corner.</param>
/// <param name="MaximumWcs">Inclusive WCS XY upper selection corner.</param>
/// <param name="DisplacementWcs">WCS drawing-length displacement with zero Z delta.</param>
public sealed record NativeWindowStretchEdit387(string[] Targets,
    string[] ExpectedStretchTokens,
    Point2 MinimumWcs,
    Point2 MaximumWcs,
    Point3 DisplacementWcs) : EditSpec("stretch_curve", Targets);

/// <summary>Parser and selector for <see cref="NativeWindowStretchEdit387"/>.</summary>
public static class NativeWindowStretchValidation387
{
    /// <summary>
    /// Every validation failure in this class goes through this, so the message starts with the
    /// dotted path and the same path travels with the error.
    /// </summary>
    private static DomainException Bad(string path, string message) =>
        new("INVALID_ARGUMENT", $"{path}: {message}", false, new { path });

    /// <summary>
    /// The reported path names the missing member, for example "req.mode" when mode is absent from
    /// "req".
    /// </summary>
    private static JsonElement Required(JsonElement value, string name, string path) =>
        value.TryGetProperty(name, out var result)
            ? result
            : throw Bad($"{path}.{name}", "Required field is missing.");

    private static string Text(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Bad(path, "Expected string.");
        }

        // Any InvalidOperationException from GetString is turned into the same argument error, so
        // callers only ever see a DomainException here.
        try
        {
            return value.GetString()!;
        }
        catch (InvalidOperationException)
        {
            throw Bad(path, "Invalid Unicode scalar text.");
        }
    }

    private static void Fields(JsonElement value, string path, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Bad(path, "Expected object.");
        }

        // JsonElement enumeration reports repeated member names, so this ordinal set is what
        // rejects a second "mode" even when its value is identical to the first.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!seen.Add(property.Name) || !Array.Exists(allowed, item => item == property.Name))
            {
                throw Bad($"{path}.{property.Name}", "Unknown or duplicate field.");
            }
        }
    }

    private static double[] Coordinates(JsonElement value, string path, int count)
    {
        // The count is 2 for the window corners and 3 for the displacement, and a longer or
        // shorter array fails before any component is read.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != count)
        {
            throw Bad(path, $"Expected {count} WCS drawing-length components.");
        }

        return value.EnumerateArray().Select((item, index) =>
        {
            // The bound is inclusive: 1000000 passes and 1000000.5 fails. Text, null and
            // non-finite values are rejected at the index that holds them.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var result) ||
                !double.IsFinite(result) || Math.Abs(result) > 1_000_000d)
            {
                throw Bad($"{path}[{index}]", "Expected a finite component within +/-1000000 millimeters.");
            }

            // This maps -0.0 to 0.0, because -0.0 == 0d is true, so signed zeros never reach the
            // record.
            return result == 0d ? 0d : result;
        }).ToArray();
    }

    /// <summary>Validates distinct Targets and one matching 64-hex-digit expected stretch_token per Target.</summary>
    /// <param name="value">Petition object.</param>
    /// <param name="path">Bounded object path.</param>
    /// <param name="handles">Independent native line or polyline candidates.</param>
    /// <returns>Immutable manifest.</returns>
    public static NativeWindowStretchEdit387 Parse(JsonElement value, string path, string[] handles)
    {
        Fields(value, path, "operation", "handles", "mode", "expected_stretch_tokens", "selection_window",
            "displacement_wcs");
        // Duplicates are compared ordinally, so "A1" and "a1" count as distinct handles.
        if (handles.Length == 0 || handles.Distinct(StringComparer.Ordinal).Count() != handles.Length)
        {
            throw Bad($"{path}.handles", "Select distinct existing independent native Line/Polyline candidates.");
        }

        // A wrong operation and a wrong mode are both reported at the mode path.
        if (Text(Required(value, "operation", path), $"{path}.operation") != "stretch_curve" ||
            Text(Required(value, "mode", path), $"{path}.mode") != "native")
        {
            throw Bad($"{path}.mode", "Use stretch_curve with explicit mode=native.");
        }

        var tokenArray = Required(value, "expected_stretch_tokens", path);
        // The length must equal the handle count so that token i pairs with handle i.
        if (tokenArray.ValueKind != JsonValueKind.Array || tokenArray.GetArrayLength() != handles.Length)
        {
            throw Bad($"{path}.expected_stretch_tokens", "Supply one current native_stretch.stretch_token for each handle in the same order.");
        }

        var tokens = tokenArray.EnumerateArray().Select((item, index) =>
        {
            var text = Text(item, $"{path}.expected_stretch_tokens[{index}]");
            // Exactly 64 characters, all hex digits, and the token is then upper-cased so "ab…"
            // and "AB…" are stored alike.
            if (text.Length != 64 || text.Any(c => !Uri.IsHexDigit(c)))
            {
                throw Bad($"{path}.expected_stretch_tokens[{index}]", "Read the complete current native_stretch token of this handle.");
            }

            return text.ToUpperInvariant();
        }).ToArray();

        var window = Required(value, "selection_window", path);
        Fields(window, $"{path}.selection_window", "min", "max");
        var min = Coordinates(Required(window, "min", $"{path}.selection_window"), $"{path}.selection_window.min", 2);
        var max = Coordinates(Required(window, "max", $"{path}.selection_window"), $"{path}.selection_window.max", 2);
        // Strict inequality rejects zero-width windows: min (0,0) with max (0,5) fails on X.
        if (min[0] >= max[0] || min[1] >= max[1])
        {
            throw Bad($"{path}.selection_window", "Require min.X < max.X and min.Y < max.Y.");
        }

        var delta = Coordinates(Required(value, "displacement_wcs", path), $"{path}.displacement_wcs", 3);
        // Z must be exactly zero; a -0 input has already been normalized to 0.
        if (delta[2] != 0d)
        {
            throw Bad($"{path}.displacement_wcs[2]", "Native window stretch retains WCS XY/Z=0; use zero Z displacement.");
        }

        return new NativeWindowStretchEdit387(handles, tokens, new Point2(min[0], min[1]), new Point2(max[0], max[1]), new Point3(delta[0], delta[1], delta[2]));
    }

    /// <summary>Selects vertices entirely (including boundary) inside a frozen window before writing.</summary>
    /// <param name="edit">Validated manifest.</param>
    /// <param name="points">Latest frozen all-vertex read.</param>
    /// <param name="cancel">Optional cancellation checkpoint.</param>
    /// <returns>Ordered vertex indexes.</returns>
    public static int[] Selected(NativeWindowStretchEdit387 edit, IReadOnlyList<NativeStretchPoint345> points, Action? cancel = null)
    {
        // The whole point list is passed to NativeStretchRead345.Validate before any window test
        // runs.
        NativeStretchRead345.Validate(points, cancel);
        var selected = new List<int>();
        foreach (var point in points)
        {
            // Cancellation is checked once per vertex, so a long read can stop partway through
            // without returning a partial result.
            cancel?.Invoke();
            var p = point.point_wcs;
            // All four bounds are inclusive. With a window (0,0)-(10,10), the point (10,0) is
            // selected and (10.001,5) is not. The result keeps the read's order and holds
            // point.index, not the list position.
            if (p[0] >= edit.MinimumWcs.X && p[0] <= edit.MaximumWcs.X &&
                p[1] >= edit.MinimumWcs.Y && p[1] <= edit.MaximumWcs.Y)
            {
                selected.Add(point.index);
            }
        }

        return selected.ToArray();
    }
}

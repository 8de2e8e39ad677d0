/*
 * Turns one JSON snap object into a NativeCurveSnap and fails with an INVALID_ARGUMENT
 * DomainException whose message and details carry the offending field path. Parse reads the snap
 * kind first, because that kind decides which other fields may appear and which are required. It
 * then reads the handle and token, then the pick fields, then the second curve for intersections.
 */
namespace NanoCAD.Contracts;

using System.Text.Json;

/// <summary>
/// Describes a construction snap on one native curve, or on the intersection of two native curves.
/// </summary>
/// <param name="Handle">The normalized "B"-form native curve selected last.</param>
/// <param name="ExpectedCurveToken">The current 64-hex-digit curve token of that curve.</param>
/// <param name="Snap">The construction-snap method.</param>
/// <param name="ReferencePointWcs">The intended WCS XYZ pick, when the method needs one.</param>
/// <param name="Tolerance">The pick distance in drawing millimeters, when a pick is required.</param>
/// <param name="OtherHandle">The normalized "B"-form native curve selected first for an intersection.</param>
/// <param name="OtherExpectedCurveToken">The current curve token for the first intersection selection.</param>
public sealed record NativeCurveSnap(
    string Handle,
    string ExpectedCurveToken,
    string Snap,
    Point3? ReferencePointWcs = null,
    double? Tolerance = null,
    string? OtherHandle = null,
    string? OtherExpectedCurveToken = null)
{
    internal static NativeCurveSnap Parse(JsonElement value, string path)
    {
        // Every field error reports its location as path.field, so a caller can point to the exact
        // input member.
        DomainException Bad(string field, string message) => new(
            "INVALID_ARGUMENT", $"{path}.{field}: {message}", false, new { path = $"{path}.{field}" });
        string Text(JsonElement source, string field)
        {
            if (!source.TryGetProperty(field, out var property) || property.ValueKind != JsonValueKind.String)
            {
                throw Bad(field, "Expected a string.");
            }

            // A GetString failure is reported as a field error rather than escaping as an
            // InvalidOperationException.
            try { return property.GetString()!; }
            catch (InvalidOperationException) { throw Bad(field, "Invalid Unicode scalar text."); }
        }

        string Token(JsonElement source, string field)
        {
            var text = Text(source, field);
            // The token must have exactly 64 hex digits in either case, and it is upper-cased so
            // later comparisons are case-insensitive in effect.
            if (text.Length != 64 || text.Any(c => !Uri.IsHexDigit(c)))
            {
                throw Bad(field, "Expected the current geometry.native_curve.curve_token.");
            }

            return text.ToUpperInvariant();
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new DomainException(
                "INVALID_ARGUMENT", $"{path}: Expected a native curve snap object.", false, new { path });
        }

        var snap = Text(value, "snap");
        if (snap is not ("start" or "end" or "mid" or "center" or "nearest" or "intersection"))
        {
            throw Bad("snap", "Use start, end, mid, center, nearest or intersection.");
        }

        // Only nearest and intersection need a reference pick and a tolerance, and intersection
        // also needs a second curve.
        bool hasPick = snap is "nearest" or "intersection";
        bool isIntersection = snap == "intersection";
        // JsonElement keeps repeated property names, so this set is the only guard against a field
        // that appears twice.
        var allowed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // The accepted set depends on the snap, so a start snap that carries a tolerance is
            // rejected rather than ignored.
            bool acceptedSnapField = property.Name is "handle" or "expected_curve_token" or "snap"
                || (hasPick && property.Name is "reference_point_wcs" or "tolerance")
                || (isIntersection && property.Name is "other_handle" or "other_expected_curve_token");
            if (!allowed.Add(property.Name) || !acceptedSnapField)
            {
                throw Bad(property.Name, "Unknown or duplicate field for this snap.");
            }
        }

        var handle = Validation.NormalizeHandle(Text(value, "handle"));
        var expected = Token(value, "expected_curve_token");
        Point3? reference = null;
        double? tolerance = null;
        if (hasPick)
        {
            if (!value.TryGetProperty("reference_point_wcs", out var point))
            {
                throw Bad("reference_point_wcs", "Supply the WCS XYZ pick.");
            }

            reference = PointCoordinates408.Parse(point, path + ".reference_point_wcs");
            // The tolerance must be a JSON number that fits a finite double and is above zero. A
            // value of 0, a negative value or a quoted "2" all fail here.
            if (!value.TryGetProperty("tolerance", out var toleranceElement)
                || toleranceElement.ValueKind != JsonValueKind.Number
                || !toleranceElement.TryGetDouble(out double parsedTolerance)
                || !double.IsFinite(parsedTolerance)
                || parsedTolerance <= 0)
            {
                throw Bad("tolerance", "Supply a strictly positive finite pick distance in drawing millimeters.");
            }

            tolerance = parsedTolerance;
        }

        // Snaps other than intersection return here with no second-curve fields, which stay null.
        if (!isIntersection) { return new NativeCurveSnap(handle, expected, snap, reference, tolerance); }

        var other = Validation.NormalizeHandle(Text(value, "other_handle"));
        // Both handles are compared after normalization, so two spellings of the same GUID in
        // different letter cases still count as one curve.
        if (handle == other) { throw Bad("other_handle", "Use a second distinct curve."); }

        return new NativeCurveSnap(
            handle, expected, snap, reference, tolerance, other, Token(value, "other_expected_curve_token"));
    }
}

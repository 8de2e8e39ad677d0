/*
 * Turns a JSON request for a two-curve fillet or chamfer into a NativeCornerCurveSpec343,
 * rejecting any shape error with an INVALID_ARGUMENT DomainException that names the offending JSON
 * path. Parse checks fields in a fixed order and normalizes handles and curve tokens, Batch then
 * requires that such a spec be the only edit in its batch, and TargetDistance places each setback
 * point inside a source curve's distance interval. ContourCornerResult343 carries the outcome, and
 * its three optional fields are left out of serialized JSON when null.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;

/// <summary>Two source curves validated as one corner operation.  The expected
/// tokens are the current geometry.native_curve.curve_token of each source.</summary>
public sealed record NativeCornerCurveSpec343(
    string Kind,
    string[] Targets,
    string[] ExpectedCurveTokens,
    string[] Ends,
    bool TrimSources,
    double? Radius,
    double[] Distances,
    string CornerMode = "common_endpoint") : EditSpec(Kind, Targets);

/// <summary>Result of a corner operation on two source curves.</summary>
public sealed record ContourCornerResult343(
    int operation_index,
    string operation,
    EntityRef[] sources,
    string[] ends,
    EntityRef connector,
    bool sources_trimmed,
    double[][] attachment_points,
    double[] attachment_parameters,
    double[] setback_lengths,
    double? radius,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? corner_mode = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] double[]? corner_point = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] double[]? source_corner_gaps = null);

/// <summary>Validation of two-curve corner operations.</summary>
public static class IndependentContourCornersValidation343
{
    /// <summary>
    /// Every validation error is non-retryable (false) and lists the single failing path, such as
    /// "edit.handles[1]".
    /// </summary>
    private static DomainException Bad(string path, string message) => new("INVALID_ARGUMENT", path + ": " + message, false, new[] { path });
    private static string Text(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String) throw Bad(path, "Expected string.");
        // The kind is already known to be String here, so a catch at this point only turns a text
        // decoding failure into the same INVALID_ARGUMENT form.
        try { return value.GetString()!; } catch (InvalidOperationException) { throw Bad(path, "Invalid Unicode scalar text."); }
    }
    /// <summary>
    /// A missing key is reported at the path of the key itself, for example path + ".radius".
    /// </summary>
    private static JsonElement Required(JsonElement value, string key, string path) =>
        value.TryGetProperty(key, out var v) ? v : throw Bad(path + "." + key, "Required field is missing.");
    /// <summary>
    /// Exactly two entries are required, and their order is kept so that index 0 and index 1 of
    /// handles, tokens, ends and distances refer to the same source.
    /// </summary>
    private static JsonElement[] Pair(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2) throw Bad(path, "Provide exactly two ordered entries.");
        return value.EnumerateArray().ToArray();
    }
    private static double Length(JsonElement value, string path)
    {
        // Accepts finite numbers in (0, 1000000]; zero, negatives, NaN and numeric strings are
        // rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var n) || !double.IsFinite(n) || n <= 0 || n > 1000000) throw Bad(path, "Expected positive drawing length at most1000000 millimeters.");
        return n;
    }
    public static NativeCornerCurveSpec343 Parse(JsonElement input, string path, string[] handles, string kind)
    {
        // The kind is checked before the input, so the allowed field set below can depend on it.
        if (kind != "fillet_curves" && kind != "chamfer_curves") throw Bad(path + ".operation", "Expected fillet_curves or chamfer_curves.");
        if (input.ValueKind != JsonValueKind.Object) throw Bad(path, "Expected object.");
        // Only one size field is allowed: radius for fillets and distances for chamfers, so
        // supplying both fails as an unknown field.
        var allowed = new HashSet<string>(new[] { "operation", "handles", "expected_curve_tokens", "ends", "trim_sources", "corner_mode", kind == "fillet_curves" ? "radius" : "distances" }, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // JsonElement keeps repeated property names, and TryGetProperty would read just one of
        // them, so duplicates are rejected explicitly.
        foreach (var p in input.EnumerateObject()) if (!seen.Add(p.Name) || !allowed.Contains(p.Name)) throw Bad(path + "." + p.Name, "Unknown or duplicate field.");
        if (Text(Required(input, "operation", path), path + ".operation") != kind) throw Bad(path + ".operation", "Operation differs from selected branch.");
        var pair = Pair(Required(input, "handles", path), path + ".handles").Select((v, i) => Validation.NormalizeHandle(Text(v, path + ".handles[" + i + "]"))).ToArray();
        // The two normalized handles must differ and must match the caller's handles as a set; the
        // JSON order decides which source is index 0.
        if (pair[0] == pair[1] || handles.Length != 2 || !pair.ToHashSet(StringComparer.Ordinal).SetEquals(handles)) throw Bad(path + ".handles", "Select two distinct existing normalized source handles.");
        var tokens = Pair(Required(input, "expected_curve_tokens", path), path + ".expected_curve_tokens").Select((v, i) => Text(v, path + ".expected_curve_tokens[" + i + "]")).ToArray();
        // Each token must be 64 hex characters in either case, and it is stored uppercased.
        for (var i = 0; i < 2; i++) { if (tokens[i].Length != 64 || tokens[i].Any(c => !Uri.IsHexDigit(c))) throw Bad(path + ".expected_curve_tokens[" + i + "]", "Read the corresponding current geometry.native_curve.curve_token."); tokens[i] = tokens[i].ToUpperInvariant(); }
        var ends = Pair(Required(input, "ends", path), path + ".ends").Select((v, i) => Text(v, path + ".ends[" + i + "]")).ToArray();
        if (ends.Any(v => v != "start" && v != "end")) throw Bad(path + ".ends", "Use stored start or end for each corresponding source.");
        var trimElement = Required(input, "trim_sources", path);
        // No default is applied here: a missing trim_sources key fails in Required, and a
        // non-boolean value fails at this check.
        if (trimElement.ValueKind != JsonValueKind.True && trimElement.ValueKind != JsonValueKind.False) throw Bad(path + ".trim_sources", "Choose explicitly whether both selected ends are trimmed in place.");
        double? radius = null; double[] distances = Array.Empty<double>();
        // Fillets leave distances empty, and chamfers leave radius null, with one length per
        // source.
        if (kind == "fillet_curves") radius = Length(Required(input, "radius", path), path + ".radius");
        else distances = Pair(Required(input, "distances", path), path + ".distances").Select((v, i) => Length(v, path + ".distances[" + i + "]")).ToArray();
        // corner_mode is optional and falls back to common_endpoint, which matches the record's
        // default.
        var mode = input.TryGetProperty("corner_mode", out var modeElement) ? Text(modeElement, path + ".corner_mode") : "common_endpoint";
        if (mode != "common_endpoint" && mode != "supporting_line_intersection") throw Bad(path + ".corner_mode", "Use common_endpoint or supporting_line_intersection.");
        return new(kind, pair, tokens, ends, trimElement.GetBoolean(), radius, distances, mode);
    }
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A two-curve corner must be the only edit in its batch.
        if (edits.Any(e => e is NativeCornerCurveSpec343) && edits.Count != 1) throw new DomainException("INVALID_OPERATION_ORDER", "The two-curve corner must be the sole operation; read its current returned sources/connector before further edits.", false, null);
    }
    /// <summary>Distance of the setback point, measured inward from the selected
    /// end; the setback must be shorter than the source interval.</summary>
    public static double TargetDistance(string end, double startDistance, double endDistance, double setback)
    {
        // Example: start 0, end 10, setback 3 gives 3 from "start" or 7 from "end", while a
        // setback of 10 or more is rejected because the curve is never extended.
        if (end != "start" && end != "end" || !double.IsFinite(startDistance) || !double.IsFinite(endDistance) || !double.IsFinite(setback) || setback <= 0 || endDistance <= startDistance || setback >= endDistance - startDistance) throw new DomainException("INVALID_CORNER_SETBACK", "The setback must be positive and shorter than the actual finite source length; no source extension is performed.", false, null);
        double distance = end == "start" ? startDistance + setback : endDistance - setback;
        // Rounding can still push the sum onto an endpoint: with start 1e17 and end 1e17+16, a
        // setback of 1 passes the check above, but 1e17+1 rounds back to 1e17 and is rejected
        // here.
        if (!double.IsFinite(distance) || distance <= startDistance || distance >= endDistance) throw new DomainException("INVALID_CORNER_SETBACK", "Native distance cannot represent an interior setback.", false, null);
        return distance;
    }
}

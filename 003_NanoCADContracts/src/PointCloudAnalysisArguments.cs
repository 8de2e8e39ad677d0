/*
 * Turns a JSON tool request into validated point cloud arguments, throwing an INVALID_ARGUMENT
 * DomainException at the first rule broken. Both Parse entry points first check field names with
 * Shape, then pull bridge, document, revision and handle through Read, which hands them to
 * PointCloudReadValidation, and then check the mode-specific fields. The analysis parser lets the
 * chosen mode decide which optional blocks are required, allowed or refused. It builds section
 * frames, regions, measurements and comparisons with small helpers that normalise vectors and
 * parse numbers strictly. No state is shared; the order of checks only decides which error a bad
 * request sees first.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Validated result of the analysis parser; PageSize falls back to 100 and each optional block
/// stays null unless the selected mode accepts it.
/// </summary>
public sealed record PointCloudAnalysisArguments(
    Arguments Read,
    string Mode,
    string Units,
    PointCloudSection? Section = null,
    PointCloudRegion? Region = null,
    int PageSize = 100,
    string? Cursor = null,
    PointCloudMeasurement? Measurement = null,
    double[]? QueryPoint = null,
    bool IncludeAttributes = false,
    CloudProfileComparison? Comparison = null);

/// <summary>
/// Parses the inspect request, where mode is metadata, the default when absent, or features with
/// scan paging.
/// </summary>
public static class PointCloudInspectValidation
{
    public static PointCloudInspectArguments Parse(JsonElement input)
    {
        // Field names are checked before any value, so an unknown key fails even when everything
        // else is valid.
        PointCloudAnalysisValidation.Shape(input, "request", "bridge_instance_id", "document_id", "expected_revision", "handle", "mode", "page_size", "cursor");
        var mode = input.TryGetProperty("mode", out var modeValue)
            ? PointCloudAnalysisValidation.Choice(modeValue, "mode", "metadata", "features")
            : "metadata";
        var read = PointCloudAnalysisValidation.Read(input);
        // Paging only applies to features; metadata refuses page_size and cursor outright, so the
        // call below then yields the default 100 and a null cursor.
        if (mode == "metadata" && (input.TryGetProperty("page_size", out _) || input.TryGetProperty("cursor", out _)))
            throw PointCloudAnalysisValidation.Invalid("Metadata does not accept paging arguments.");
        return new(read, mode, PointCloudAnalysisValidation.PageSize(input), PointCloudAnalysisValidation.Cursor(input));
    }
}

public static class PointCloudAnalysisValidation
{
    /// <summary>
    /// Checks shape, context and the two required enums, then branches: measure returns early with
    /// only a measurement, compare_section returns early with section, region, paging and
    /// comparison, and points, section and statistics share the tail.
    /// </summary>
    public static PointCloudAnalysisArguments Parse(JsonElement input)
    {
        Shape(input, "request", "bridge_instance_id", "document_id", "expected_revision", "handle", "mode", "units", "section",
            "region", "page_size", "cursor", "measurement", "query_point", "include_attributes", "comparison");
        var read = Read(input);
        var mode = Choice(Required(input, "mode"), "mode", "points", "section", "statistics", "measure", "compare_section");
        var units = Choice(Required(input, "units"), "units", "drawing_units");
        // Checked before branching, so a comparison block is refused in every mode but
        // compare_section, including measure, whose own exclusion list leaves it out.
        if (input.TryGetProperty("comparison", out _) && mode != "compare_section") throw Invalid("comparison requires mode=compare_section.");
        if (mode == "measure")
        {
            // Measure mode works from returned point indexes or feature ids, so every slab,
            // region, paging and output option is refused by name.
            foreach (var name in new[] { "section", "region", "page_size", "cursor", "query_point", "include_attributes" })
                if (input.TryGetProperty(name, out _)) throw Invalid($"Measurement does not accept {name}.");
            return new(read, mode, units, Measurement: Measurement(Required(input, "measurement")));
        }
        if (input.TryGetProperty("measurement", out _)) throw Invalid("measurement is available only in measure mode.");
        var section = input.TryGetProperty("section", out var sectionValue) ? Section(sectionValue) : null;
        // section mode needs the slab; points mode refuses it, so an oriented slab is only ever
        // requested through section mode.
        if (mode == "section" && section is null) throw Invalid("section mode requires an explicit section frame and thickness.");
        if (mode == "points" && section is not null) throw Invalid("Use section mode to select an oriented slab.");
        var region = input.TryGetProperty("region", out var regionValue) ? Region(regionValue) : null;
        if (mode == "compare_section")
        {
            if (section is null || region is null) throw Invalid("compare_section requires the section slab and WCS observation region.");
            if (input.TryGetProperty("query_point", out _) || input.TryGetProperty("include_attributes", out _))
                throw Invalid("compare_section accepts the comparison specification and scan paging.");
            var comparison = Required(input, "comparison"); Shape(comparison, "comparison", "solid_handle", "segment_length", "capture_distance", "start_segment");
            // solid_handle must be a JSON string before it is normalised.
            var solid = Required(comparison, "solid_handle"); if (solid.ValueKind != JsonValueKind.String) throw Invalid("comparison.solid_handle must be an existing Model solid handle.");
            var solidHandle = Validation.NormalizeHandle(solid.GetString());
            // read.Handles[0] is the cloud handle that PointCloudReadValidation wrapped into a
            // one-element handles list.
            if (solidHandle == read.Handles[0]) throw Invalid("Cloud insertion and solid handles must be distinct.");
            var segment = Number(Required(comparison, "segment_length"), "comparison.segment_length"); var captureDistance = Number(Required(comparison, "capture_distance"), "comparison.capture_distance");
            if (segment <= 0d || captureDistance <= 0d) throw Invalid("Segment length and capture distance must be positive drawing units.");
            // Default 0 starts at the first segment; a present start_segment must be a JSON
            // integer fitting Int64 and at least 0, so 2.5 or -1 are refused.
            var start = 0L;
            if (comparison.TryGetProperty("start_segment", out var startValue) && (startValue.ValueKind != JsonValueKind.Number || !startValue.TryGetInt64(out start) || start < 0L)) throw Invalid("comparison.start_segment must be the nonnegative offset from the preceding group.");
            return new(read, mode, units, section, region, PageSize(input), Cursor(input), Comparison: new(solidHandle, segment, captureDistance, start));
        }
        var query = input.TryGetProperty("query_point", out var queryValue) ? Vector(queryValue, "query_point") : null;
        if (query is not null && mode != "statistics") throw Invalid("query_point is available only in statistics mode.");
        var attributes = false; if (input.TryGetProperty("include_attributes", out var attributeValue))
        {
            // Only the JSON literals true and false pass, so "true" as a string is refused; in
            // statistics mode even a valid false is refused.
            if ((mode != "points" && mode != "section") || (attributeValue.ValueKind != JsonValueKind.True && attributeValue.ValueKind != JsonValueKind.False))
                throw Invalid("include_attributes is a boolean available only in points or section mode.");
            attributes = attributeValue.GetBoolean();
        }
        return new(read, mode, units, section, region, PageSize(input), Cursor(input), QueryPoint: query, IncludeAttributes: attributes);
    }

    /// <summary>
    /// Copies exactly the four context fields into a fresh object, so the stricter
    /// PointCloudReadValidation, which refuses unknown names, never sees mode or analysis fields;
    /// each of the four is required here.
    /// </summary>
    internal static Arguments Read(JsonElement input)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var name in new[] { "bridge_instance_id", "document_id", "expected_revision", "handle" }) fields.Add(name, Required(input, name));
        return PointCloudReadValidation.Parse(Wire.Element(fields));
    }

    /// <summary>
    /// A JsonElement can hold repeated property names and TryGetProperty would return only one of
    /// them, so the seen set makes a duplicate fail like an unknown name; matching is ordinal, so
    /// "Mode" is not "mode".
    /// </summary>
    internal static void Shape(JsonElement input, string path, params string[] allowed)
    {
        if (input.ValueKind != JsonValueKind.Object) throw Invalid(path + " must be an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in input.EnumerateObject())
            if (!seen.Add(field.Name) || !allowed.Contains(field.Name, StringComparer.Ordinal)) throw Invalid($"Unknown or duplicate {path} field: {field.Name}.");
    }

    /// <summary>
    /// Case-sensitive match against the listed strings; the error lists them joined by "or".
    /// </summary>
    internal static string Choice(JsonElement value, string name, params string[] values)
    {
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } result || !values.Contains(result, StringComparer.Ordinal))
            throw Invalid($"{name} must be {string.Join(" or ", values)}.");
        return result;
    }

    /// <summary>
    /// Absent gives 100; present must be a JSON number that fits Int32 with no fraction and is at
    /// least 1, so 0, -5, 2.5 and 3000000000 are refused.
    /// </summary>
    internal static int PageSize(JsonElement input) => input.TryGetProperty("page_size", out var value)
        ? value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var size) && size >= 1 ? size : throw Invalid("page_size must be a positive Int32 integer.")
        : 100;

    /// <summary>
    /// Absent gives null; present must be a string of 1 to 8192 characters, passed on unchanged.
    /// </summary>
    internal static string? Cursor(JsonElement input) => input.TryGetProperty("cursor", out var value)
        ? value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 8192 } text ? text
            : throw Invalid("cursor must be a nonempty opaque string of at most8192 characters.")
        : null;

    /// <summary>
    /// Builds the slab frame: normal and x axis are made unit length, the x axis must already be
    /// perpendicular within 1e-8, and thickness is the full slab width.
    /// </summary>
    private static PointCloudSection Section(JsonElement input)
    {
        Shape(input, "section", "origin", "normal", "x_axis", "thickness");
        var origin = Vector(Required(input, "origin"), "section.origin");
        var normal = Unit(Vector(Required(input, "normal"), "section.normal"), "section.normal");
        var xAxis = Unit(Vector(Required(input, "x_axis"), "section.x_axis"), "section.x_axis");
        if (Math.Abs(Dot(normal, xAxis)) > 1e-8) throw Invalid("section.x_axis must be perpendicular to section.normal.");
        // The tiny remaining dot product is projected out and the axis renormalised, so the stored
        // axis is perpendicular to rounding precision. Example: normal (0,0,1), x_axis (1,0,5e-9)
        // gives dot 5e-9 and the axis becomes (1,0,0).
        var dot = Dot(normal, xAxis);
        xAxis = Unit([.. Enumerable.Range(0, 3).Select(i => xAxis[i] - dot * normal[i])], "section.x_axis");
        var thickness = Number(Required(input, "thickness"), "section.thickness");
        if (thickness <= 0d) throw Invalid("section.thickness must be positive; it is the total slab width.");
        return new(origin, normal, xAxis, thickness);
    }

    private static PointCloudRegion Region(JsonElement input)
    {
        Shape(input, "region", "min", "max");
        var min = Vector(Required(input, "min"), "region.min"); var max = Vector(Required(input, "max"), "region.max");
        // Equal bounds on an axis are allowed, giving a flat box; only min greater than max fails.
        if (Enumerable.Range(0, 3).Any(i => min[i] > max[i])) throw Invalid("region.min must not exceed region.max on any WCS axis.");
        return new(min, max);
    }

    /// <summary>
    /// The first Shape call accepts the union of every kind's fields so kind can be read; the
    /// second narrows to that kind's fields, so point_distance with a feature_id fails.
    /// </summary>
    private static PointCloudMeasurement Measurement(JsonElement input)
    {
        Shape(input, "measurement", "kind", "point_index", "second_point_index", "reference_plane", "feature_id");
        var kind = Choice(Required(input, "kind"), "measurement.kind", "point_distance", "point_plane_distance", "feature_diameter");
        Shape(input, "measurement", kind switch
        {
            "point_distance" => ["kind", "point_index", "second_point_index"],
            "point_plane_distance" => ["kind", "point_index", "reference_plane"],
            _ => ["kind", "feature_id"]
        });
        if (kind == "point_distance")
            return new(kind, Index(Required(input, "point_index"), "point_index"), Index(Required(input, "second_point_index"), "second_point_index"), null, null, null);
        if (kind == "point_plane_distance")
        {
            // The plane normal goes through Unit, so any nonzero length is accepted and stored as
            // a unit vector; the origin is kept as given.
            var plane = Required(input, "reference_plane"); Shape(plane, "measurement.reference_plane", "origin", "normal");
            return new(kind, Index(Required(input, "point_index"), "point_index"), null,
                Vector(Required(plane, "origin"), "measurement.reference_plane.origin"),
                Unit(Vector(Required(plane, "normal"), "measurement.reference_plane.normal"), "measurement.reference_plane.normal"), null);
        }
        var feature = Required(input, "feature_id");
        // feature_id must be a JSON integer in UInt32 range; 4294967295 is refused as the null
        // sentinel.
        return new(kind, null, null, null, null,
            feature.ValueKind == JsonValueKind.Number && feature.TryGetUInt32(out var featureId) && featureId != uint.MaxValue
                ? featureId
                : throw Invalid("feature_id must be a native UInt32 feature ID other than the null sentinel4294967295."));
    }

    /// <summary>
    /// Indexes travel as decimal strings, not JSON numbers: ASCII digits only, at most 20, no
    /// leading zero unless the text is "0", and the value must fit UInt64. Example: "42" passes;
    /// "042", "+42" and "18446744073709551616" fail.
    /// </summary>
    private static ulong Index(JsonElement input, string name) => input.ValueKind == JsonValueKind.String && input.GetString() is { Length: > 0 and <= 20 } text
        && !text.Any(character => character < '0' || character > '9') && (text.Length == 1 || text[0] != '0')
        && ulong.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value : throw Invalid(name + " must be a canonical decimal UInt64 string from a returned native point index.");

    private static JsonElement Required(JsonElement input, string name) => input.TryGetProperty(name, out var value) ? value : throw Invalid($"{name} is required.");

    /// <summary>
    /// Accepts only JSON numbers whose double value is finite, refusing NaN and infinity.
    /// </summary>
    private static double Number(JsonElement input, string name) => input.ValueKind == JsonValueKind.Number && input.TryGetDouble(out var value) && double.IsFinite(value)
        ? value : throw Invalid(name + " must be a finite number.");

    private static double[] Vector(JsonElement input, string name)
    {
        if (input.ValueKind != JsonValueKind.Array || input.GetArrayLength() != 3) throw Invalid(name + " requires exactly three finite WCS coordinates.");
        // Each coordinate goes through Number under the vector's name, so a bad entry reports
        // section.origin rather than an index.
        return [.. input.EnumerateArray().Select(value => Number(value, name))];
    }

    private static double[] Unit(double[] vector, string name)
    {
        // Dividing by the largest absolute component before squaring keeps the sum of squares from
        // overflowing or underflowing. Example: (3,4,0) scales by 4 to (0.75,1,0), length 1.25,
        // result (0.6,0.8,0).
        var scale = vector.Max(Math.Abs);
        // An all-zero vector has no direction, and a zero scale would turn the divisions into NaN.
        if (scale == 0d) throw Invalid(name + " must be nonzero.");
        var scaled = vector.Select(value => value / scale).ToArray();
        var length = Math.Sqrt(scaled.Sum(value => value * value));
        return [.. scaled.Select(value => value / length)];
    }

    /// <summary>
    /// Uses the first three components, which is all Vector ever returns.
    /// </summary>
    private static double Dot(double[] first, double[] second) => Enumerable.Range(0, 3).Sum(i => first[i] * second[i]);

    /// <summary>
    /// Returns rather than throws, so callers write throw Invalid(...), which also works inside
    /// conditional expressions.
    /// </summary>
    internal static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message, false);
}

/*
 * Validates JSON arguments for solid measurement and solid section analyses, and declares the edit
 * specs for replacing, slicing and separating solids. Both Parse methods reject duplicate or
 * unknown property names. They pass only the scope fields (bridge, document, revision, handles) to
 * Validation.Parse under "inspect_objects". They then check the mode-specific faces, point,
 * segments or window themselves and return GeometryAnalysisArguments carrying a
 * SolidMeasurement409 or SolidSectionRequest. Every rejected input throws DomainException with
 * code INVALID_ARGUMENT.
 */
using System.Globalization;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class SolidMeasurementValidation409 {
    public static IReadOnlyList<string> Modes { get; } = Array.AsReadOnly(["solid_distance", "face_distance", "wall_thickness", "cylinder_diameter", "axis_axis_distance", "axis_plane_distance", "cylindrical_fit"]);
    public static bool Handles(string mode) => Modes.Contains(mode);
    public static bool IsAxisMeasurement(string mode) => mode is "cylinder_diameter" or "axis_axis_distance" or "axis_plane_distance";
    public static GeometryAnalysisArguments Parse(JsonElement input) {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Solid measurement arguments must be an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal); var values = new Dictionary<string, JsonElement>();
        foreach (var property in input.EnumerateObject()) {
            // The seen set catches repeated names, which JSON object enumeration still yields. The
            // name pattern acts as an allowlist of the seven accepted argument names.
            if (!seen.Add(property.Name) || property.Name is not ("bridge_instance_id" or "document_id" or "expected_revision" or "mode" or "handles" or "faces" or "point")) throw new DomainException("INVALID_ARGUMENT", "Unknown or duplicate solid measurement argument: " + property.Name);
            // mode, faces and point are kept out of values so the shared parser sees only scope
            // fields; those three are checked below instead.
            if (property.Name is not ("mode" or "faces" or "point")) values.Add(property.Name, property.Value);
        }
        if (!input.TryGetProperty("mode", out var modeValue) || modeValue.ValueKind != JsonValueKind.String || !Handles(modeValue.GetString()!)) throw new DomainException("INVALID_ARGUMENT", "Unknown solid measurement mode.");
        var mode = modeValue.GetString()!;
        var parsed = Validation.Parse("inspect_objects", Wire.Element(values));
        // The shared parser can leave these null, so solid measurement demands all four
        // explicitly.
        if (parsed.BridgeId is null || parsed.DocumentId is null || parsed.ExpectedRevision is null || parsed.Handles is null) throw new DomainException("INVALID_ARGUMENT", "Solid measurement requires explicit bridge, document, expected_revision and handles.");
        SolidFaceSelection409[]? faces = null; double[]? point = null;
        if (mode == "solid_distance") {
            // solid_distance works on two whole bodies, so it takes exactly two handles and
            // rejects faces or point even when present as null.
            if (parsed.Handles.Length != 2 || input.TryGetProperty("faces", out _) || input.TryGetProperty("point", out _)) throw new DomainException("INVALID_ARGUMENT", "solid_distance requires exactly two distinct body handles and no faces or point.");
        } else {
            // cylinder_diameter selects one face; every other face mode selects two. The handle
            // count may be 1 to expected because two faces can sit on one body: face_distance on
            // faces of body A alone passes handles [A], and faces on A and B pass [A,B].
            int expected = mode == "cylinder_diameter" ? 1 : 2;
            if (parsed.Handles.Length < 1 || parsed.Handles.Length > expected || !input.TryGetProperty("faces", out var facesValue) || facesValue.ValueKind != JsonValueKind.Array || facesValue.GetArrayLength() != expected) throw new DomainException("INVALID_ARGUMENT", $"{mode} requires exactly {expected} face selection(s) and their source body handles.");
            // Unlike face_distance, cylindrical_fit forbids both faces coming from one body.
            if (mode == "cylindrical_fit" && parsed.Handles.Length != 2) throw new DomainException("INVALID_ARGUMENT", "cylindrical_fit requires a shaft and a bore on two distinct bodies.");
            faces = [.. facesValue.EnumerateArray().Select(ParseFace)];
            // Distinct count equal to expected rejects a repeated face. The set comparison ignores
            // order but requires the handle list to name exactly the bodies owning the selected
            // faces, no more and no fewer.
            if (faces.Distinct().Count() != expected || new HashSet<string>(parsed.Handles, StringComparer.Ordinal).SetEquals(faces.Select(f => f.Handle)) == false) throw new DomainException("INVALID_ARGUMENT", "Select distinct faces; handles must match exactly the selected source bodies.");
            if (mode == "wall_thickness") {
                // wall_thickness takes one body's two faces plus a three-element point array.
                if (parsed.Handles.Length != 1 || !input.TryGetProperty("point", out var pointValue) || pointValue.ValueKind != JsonValueKind.Array || pointValue.GetArrayLength() != 3) throw new DomainException("INVALID_ARGUMENT", "wall_thickness requires two faces of one body and a WCS XYZ point in the first face interior.");
                // Each coordinate must be a finite JSON number with magnitude at most 1e12, so
                // 1e13 or a string "5" is rejected.
                point = [.. pointValue.EnumerateArray().Select(v => { if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var n) || !double.IsFinite(n) || Math.Abs(n) > 1e12) throw new DomainException("INVALID_ARGUMENT", "Point coordinates must be finite drawing-unit values within ±1e12."); return n; })];
            } else if (input.TryGetProperty("point", out _)) throw new DomainException("INVALID_ARGUMENT", mode + " does not accept point.");
        }
        // point is null except for wall_thickness, and faces is null for solid_distance.
        return new GeometryAnalysisArguments(parsed, mode, point, null) { SolidMeasurement = new SolidMeasurement409(mode, faces, point) };
    }
    private static SolidFaceSelection409 ParseFace(JsonElement input) {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Each face selection must be an object.");
        string? handle = null, native = null; var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject()) {
            // Values must be JSON strings, so a numeric native_id such as 12 is rejected even
            // though it would parse.
            if (!seen.Add(property.Name) || property.Value.ValueKind != JsonValueKind.String || property.Name is not ("handle" or "native_id")) throw new DomainException("INVALID_ARGUMENT", "A face selection accepts unique string handle and native_id only.");
            if (property.Name == "handle") handle = Validation.NormalizeHandle(property.Value.GetString()); else native = property.Value.GetString();
        }
        // NumberStyles.None admits digits only, with no sign or whitespace. The round-trip
        // comparison rejects leading zeros: "007" parses to 7, but "7" differs from "007". "0"
        // fails the positivity test, and values beyond long.MaxValue fail TryParse.
        if (handle is null || native is null || !long.TryParse(native, NumberStyles.None, CultureInfo.InvariantCulture, out var original) || original <= 0 || native != original.ToString(CultureInfo.InvariantCulture)) throw new DomainException("INVALID_ARGUMENT", "Use a positive native_id copied from the current body topology and its source handle.");
        return new SolidFaceSelection409(handle, native);
    }
}
/// <summary>
/// Edit spec for the replace_solid operation, carrying the target handles and the handle of the
/// source solid.
/// </summary>
public sealed record SolidReplacement409(string[] Targets, string SourceHandle) : EditSpec("replace_solid", Targets);
/// <summary>
/// Plane, Segment and Window hold local coordinates on the section workplane; Segments holds
/// several segments when given in batch form.
/// </summary>
public sealed record SolidSectionRequest(SketchPlaneSpec Plane, Point2[] Segment, Point2[] Window, Point2[][]? Segments = null);
public static class SolidSectionAnalysis {
    public const string Section = "solid_section", Intervals = "section_material_intervals";
    public static bool Handles(string mode) => mode is Section or Intervals;
    public static GeometryAnalysisArguments Parse(JsonElement input) {
        var scoped = new Dictionary<string, JsonElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject()) {
            if (!seen.Add(property.Name)) throw Invalid("Duplicate section argument: " + property.Name);
            switch (property.Name) {
                // Only these scope fields go to the shared parser; the section-specific fields are
                // read directly from input below.
                case "bridge_instance_id" or "document_id" or "expected_revision" or "handles": scoped.Add(property.Name, property.Value); break;
                case "mode" or "workplane" or "window" or "segment" or "segments": break;
                default: throw Invalid("Unknown section argument: " + property.Name);
            }
        }
        var parsed = Validation.Parse("inspect_objects", Wire.Element(scoped));
        // The list pattern [_] requires exactly one handle, since a section cuts a single body.
        if (parsed.BridgeId is null || parsed.DocumentId is null || parsed.ExpectedRevision is null || parsed.Handles is not [_]) throw Invalid("Section analysis requires one body handle, bridge, document and expected revision.");
        if (!input.TryGetProperty("workplane", out var workplaneValue)) throw Invalid("An explicit section workplane is required.");
        var plane = DrawingWorkplane.Parse(workplaneValue);
        var mode = input.GetProperty("mode").GetString()!;
        bool hasSegment = input.TryGetProperty("segment", out var segmentValue);
        bool hasSegments = input.TryGetProperty("segments", out var segmentsValue);
        // For section_material_intervals, equal flags mean both or neither were given, and either
        // is an error. Any other mode must supply neither.
        if (mode == Intervals ? hasSegment == hasSegments : hasSegment || hasSegments) throw Invalid("For section_material_intervals supply either segment or segments. For solid_section omit both.");
        Point2[]? segment = hasSegment ? Segment(segmentValue) : null;
        Point2[][]? segments = null;
        if (hasSegments) {
            // An empty segments array is rejected, so a batch always yields at least one
            // measurement segment.
            if (segmentsValue.ValueKind != JsonValueKind.Array || segmentsValue.GetArrayLength() == 0) throw Invalid("segments must contain at least one directed local segment.");
            segments = [.. segmentsValue.EnumerateArray().Select(Segment)];
        }
        var window = input.TryGetProperty("window", out var windowValue) ? Pair(windowValue, "window") : null;
        // A window is accepted only for solid_section, with corners strictly ordered on both axes:
        // [[0,0],[10,5]] passes, and [[0,0],[0,5]] fails because the X values are equal.
        if (window is not null && (mode != Section || window[0].X >= window[1].X || window[0].Y >= window[1].Y)) throw Invalid("A solid_section window must have strictly ordered local XY minimum and maximum corners.");
        return new GeometryAnalysisArguments(parsed, mode, null, plane) { Section = new SolidSectionRequest(plane, segment, window, segments) };
    }
    private static Point2[] Segment(JsonElement value) {
        var points = Pair(value, "segment");
        // A zero-length segment has no direction along which to measure, so equal endpoints are
        // rejected.
        if (points[0] == points[1]) throw Invalid("A measurement segment requires two distinct local endpoints.");
        return points;
    }
    /// <summary>
    /// Shared by window and segment parsing; field names the argument in error messages.
    /// </summary>
    private static Point2[] Pair(JsonElement points, string field) {
        if (points.ValueKind != JsonValueKind.Array || points.GetArrayLength() != 2) throw Invalid(field + " requires two [x,y] points in section coordinates.");
        return [.. points.EnumerateArray().Select(point => {
            // Every point is validated as an [x,y] pair of finite numbers before the GetDouble
            // calls below read it.
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2 || point.EnumerateArray().Any(n => n.ValueKind != JsonValueKind.Number || !n.TryGetDouble(out var d) || !double.IsFinite(d))) throw Invalid(field + " requires finite section coordinates.");
            return new Point2(point[0].GetDouble(), point[1].GetDouble());
        })];
    }
    private static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message);
}
/// <summary>
/// Edit spec for slice_solid, carrying the cutting plane as an origin point and a normal vector.
/// </summary>
public sealed record SliceSolidSpec(string[] Targets, Point3 PlaneOrigin, Point3 PlaneNormal)
    : EditSpec("slice_solid", Targets);
/// <summary>
/// Edit spec for separate_solid, carrying only the target handles.
/// </summary>
public sealed record SeparateSolidSpec(string[] Targets)
    : EditSpec("separate_solid", Targets);

/*
 * Turns a JSON argument object for geometry analysis into a GeometryAnalysisArguments record, or
 * throws DomainException with INVALID_ARGUMENT. Several modes are handed whole to their own
 * parsers before any other check. For the rest, Validation.Parse first binds the shared fields
 * under the inspect_objects rules. The input then goes to selected_contours handling, to
 * solid-analysis dispatch, or to the curve-mode checks in this method. Each of those paths
 * requires bridge_instance_id and expected_revision. Fields that depend on the mode, such as
 * point, workplane and consumer, are held back from binding and checked per mode.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Point and Workplane are positional. Every record this class builds itself leaves the init-only
/// properties at their defaults, except that selected_contours sets PrepareHatchBoundary.
/// </summary>
public sealed record GeometryAnalysisArguments(Arguments Read, string Mode, double[]? Point, SketchPlaneSpec? Workplane = null)
{
    public BoundaryTrace408? BoundaryTrace { get; init; }
    public SolidMeasurement409? SolidMeasurement { get; init; }
    public SolidSectionRequest? Section { get; init; }
    public CurveStations? Stations { get; init; }
    public bool PrepareHatchBoundary { get; init; }
    public string? GuideHandle { get; init; }
    public string[]? GuideHandles { get; init; }
}

public static class GeometryAnalysisValidation
{
    public const string TraceBoundaryMode = "trace_boundary";
    public static IReadOnlyList<string> CurveModes { get; } = Array.AsReadOnly(["metrics", "intersections", "distance", "relations", "containment"]);
    /// <summary>
    /// This full list is quoted in the unknown-mode error. It is built once from the curve modes,
    /// the solid analysis modes, trace_boundary, the measurement modes and five further names.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } = CurveModes.Concat(SolidGeometryAnalysisValidation.Modes).Append(TraceBoundaryMode).Concat(SolidMeasurementValidation409.Modes).Concat(["solid_section", "section_material_intervals", "selected_contours", "loft_guide_contacts", "curve_stations"]).ToArray();

    /// <summary>
    /// Interprets the closed geometry-analysis command tray. Each mode owns its own arguments and
    /// diagnostics; a parameter that is valid for one mode is rejected for the other modes.
    /// </summary>
    public static GeometryAnalysisArguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Arguments must be an object.");
        // These early checks hand the whole input to another parser before duplicate names or
        // bridge fields are checked here, so for those modes those rules are whatever the
        // delegated parser enforces.
        if (input.TryGetProperty("mode", out var earlyMode) && earlyMode.ValueKind == JsonValueKind.String && earlyMode.GetString() == "curve_stations") return CurveStations.Parse(input);
        if (input.TryGetProperty("mode", out earlyMode) && earlyMode.ValueKind == JsonValueKind.String && earlyMode.GetString() == "loft_guide_contacts") return LoftGuideContacts.Parse(input);
        if (input.TryGetProperty("mode", out earlyMode) && earlyMode.ValueKind == JsonValueKind.String && SolidSectionAnalysis.Handles(earlyMode.GetString())) return SolidSectionAnalysis.Parse(input);
        if (input.TryGetProperty("mode", out earlyMode) && earlyMode.ValueKind == JsonValueKind.String && earlyMode.GetString() == TraceBoundaryMode) return BoundaryTraceValidation408.Parse(input);
        if (input.TryGetProperty("mode", out earlyMode) && earlyMode.ValueKind == JsonValueKind.String && SolidMeasurementValidation409.Handles(earlyMode.GetString())) return SolidMeasurementValidation409.Parse(input);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var read = new Dictionary<string, JsonElement>();
        foreach (var property in input.EnumerateObject())
        {
            // Duplicates are detected by ordinal name comparison, so names that differ only in
            // case count as separate arguments.
            if (!names.Add(property.Name)) throw new DomainException("INVALID_ARGUMENT", "Duplicate argument: " + property.Name);
            // Fields this method handles itself are kept away from the shared binder. Consumer is
            // kept away only under selected_contours, so in other modes it reaches
            // Validation.Parse as an ordinary argument.
            if (property.Name is not ("mode" or "point" or "workplane") && !(property.Name == "consumer" && input.TryGetProperty("mode", out var evidenceMode) && evidenceMode.ValueKind == JsonValueKind.String && evidenceMode.GetString() == "selected_contours")) read.Add(property.Name, property.Value);
        }
        var bound = Validation.Parse("inspect_objects", Wire.Element(read));
        if (bound.BridgeId is null || bound.ExpectedRevision is null) throw new DomainException("INVALID_ARGUMENT", "Geometry analysis requires explicit bridge_instance_id and expected_revision.");
        if (input.TryGetProperty("mode", out var selectedMode) && selectedMode.ValueKind == JsonValueKind.String && selectedMode.GetString() == "selected_contours")
        {
            // Any name outside this list fails, so point is refused in this mode, and handles must
            // hold at least one entry.
            if (bound.DocumentId is null || bound.Handles is not { Length: > 0 } || names.Except(["bridge_instance_id", "document_id", "expected_revision", "mode", "handles", "workplane", "consumer"]).Any()) throw new DomainException("INVALID_ARGUMENT", "selected_contours requires current handles, bridge, document and expected revision. Optional fields are workplane and consumer.");
            // The presence of consumer is what turns on PrepareHatchBoundary, and any value other
            // than the string hatch is an error.
            var prepareHatch = input.TryGetProperty("consumer", out var consumerField); if (prepareHatch && (consumerField.ValueKind != JsonValueKind.String || consumerField.GetString() != "hatch")) throw new DomainException("INVALID_ARGUMENT", "The supported selected_contours consumer is hatch.");
            // Unlike the curve modes, an absent workplane here falls back to DrawingWorkplane.XY
            // rather than null.
            return new GeometryAnalysisArguments(bound, "selected_contours", null, input.TryGetProperty("workplane", out var contourWorkplane) ? DrawingWorkplane.Parse(contourWorkplane) : DrawingWorkplane.XY) { PrepareHatchBoundary = prepareHatch };
        }
        if (input.TryGetProperty("mode", out selectedMode) && selectedMode.ValueKind == JsonValueKind.String && SolidGeometryAnalysisValidation.Handles(selectedMode.GetString())) return SolidGeometryAnalysisValidation.Parse(bound, selectedMode.GetString()!, input);
        // Only curve modes remain valid past this point, and a missing or non-string mode also
        // ends up here.
        if (!input.TryGetProperty("mode", out var modeValue) || modeValue.ValueKind != JsonValueKind.String || !CurveModes.Contains(modeValue.GetString())) throw new DomainException("INVALID_ARGUMENT", "Unknown geometry mode. Supported modes: " + string.Join(", ", Modes) + ".");
        var mode = modeValue.GetString()!;
        // Only the count is checked here: intersections, distance and relations need two handles,
        // while metrics takes whatever handles the binder accepted.
        if (mode is "intersections" or "distance" or "relations") { var pair = bound.Handles; if (pair is null || pair.Length != 2) throw new DomainException("INVALID_ARGUMENT", "Pair analysis requires exactly two distinct handles; metrics accepts a nonempty handle set."); }
        double[]? point = null;
        if (input.TryGetProperty("point", out var pointField))
        {
            if ((mode is not ("metrics" or "containment")) || pointField.ValueKind != JsonValueKind.Array || pointField.GetArrayLength() != 3) throw new DomainException("INVALID_ARGUMENT", "point is a WCS three-coordinate array available only in metrics or containment mode.");
            point = pointField.EnumerateArray().Select(x =>
            {
                // Each coordinate must be a finite number with magnitude at most 1e12, so 1e12
                // passes and 1.5e12 is refused.
                if (x.ValueKind != JsonValueKind.Number || !x.TryGetDouble(out var value) || !double.IsFinite(value) || Math.Abs(value) > 1e12) throw new DomainException("INVALID_ARGUMENT", "Point coordinates must be finite numbers within ±1e12 drawing units.");
                return value;
            }).ToArray();
        }
        var workplane = input.TryGetProperty("workplane", out var workplaneField) ? DrawingWorkplane.Parse(workplaneField) : null;
        if (workplane is not null && mode is not ("relations" or "containment")) throw new DomainException("INVALID_ARGUMENT", "workplane applies to relations and containment; other analysis modes retain their existing WCS semantics.");
        // Without a workplane the point must lie at Z 0, so [1, 2, 0.5] fails while [1, 2, 0]
        // passes. With a workplane, any Z is accepted here.
        if (mode == "containment" && (bound.Handles.Length != 1 || point is null || (workplane is null && point[2] != 0))) throw new DomainException("INVALID_ARGUMENT", "Containment requires exactly one handle and one WCS XY/Z0 point.");
        // The local coordinates are discarded, and the point is stored in WCS exactly as given.
        if (workplane is not null && point is not null) DrawingWorkplane.Local(workplane, new Point3(point[0], point[1], point[2]));
        return new GeometryAnalysisArguments(bound, mode, point, workplane);
    }
}

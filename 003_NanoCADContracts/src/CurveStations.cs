/*
 * Parses and checks the JSON arguments for the curve_stations analysis mode into a
 * GeometryAnalysisArguments value. The inspection fields are gathered and passed to the shared
 * inspect_objects parser. The mode-specific fields (workplane, station direction, distances) are
 * parsed here. A request is rejected unless it names exactly one source handle and supplies every
 * required field.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record CurveStations(string From, double[] Distances)
{
    public const string Mode = "curve_stations";

    /// <summary>
    /// Each property is checked in a single pass over the object, and the first bad value raises
    /// INVALID_ARGUMENT as a non-retryable DomainException.
    /// </summary>
    internal static GeometryAnalysisArguments Parse(JsonElement input)
    {
        var property_names = new HashSet<string>(StringComparer.Ordinal);
        var inspectionProperties = new Dictionary<string, JsonElement>();
        double[]? distances = null;
        string? from = null;
        SketchPlaneSpec? workplane = null;
        foreach (var property in input.EnumerateObject())
        {
            // JsonElement enumeration can yield the same name twice, so duplicates are rejected
            // explicitly instead of letting a later value silently win.
            if (!property_names.Add(property.Name)) throw Invalid("Duplicate argument: " + property.Name);
            switch (property.Name)
            {
                case "bridge_instance_id":
                case "document_id":
                case "expected_revision":
                case "handles":
                    // These four are collected unchanged and handed to the inspect_objects parser
                    // below, so their rules stay in one place.
                    inspectionProperties.Add(property.Name, property.Value);
                    break;
                case "workplane":
                    workplane = DrawingWorkplane.Parse(property.Value);
                    break;
                case "station_from":
                    // Only the exact strings "start" and "end" are accepted; anything else,
                    // including null or a number, fails here.
                    if (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString() is not ("start" or "end")) throw Invalid("station_from must be start or end.");
                    from = property.Value.GetString();
                    break;
                case "distances":
                    // An empty array is rejected here, and each element must be a finite JSON
                    // number, so NaN-producing or overflowing values never reach Stations.
                    if (property.Value.ValueKind != JsonValueKind.Array || property.Value.GetArrayLength() == 0) throw Invalid("Supply at least one distance along the selected curve.");
                    distances = property.Value.EnumerateArray().Select(item => {
                        if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var value) || !double.IsFinite(value))
                            throw Invalid("Distances must be finite drawing-unit numbers.");
                        return value;
                    }).ToArray();
                    break;
                // The mode field is accepted but ignored, since the caller has already chosen this
                // parser from it.
                case "mode":
                    break;
                default:
                    throw Invalid("Unknown curve_stations argument: " + property.Name);
            }
        }
        // A JSON object is rebuilt from only the collected inspection properties, so
        // inspect_objects never sees the curve_stations-specific fields.
        var arguments = Validation.Parse("inspect_objects", Wire.Element(inspectionProperties));
        // A handle list of zero or of two or more entries fails the length check, as does a null
        // list.
        if (arguments.BridgeId is null || arguments.DocumentId is null || arguments.ExpectedRevision is null || arguments.Handles?.Length != 1 || workplane is null || from is null || distances is null)
            throw Invalid("Supply the bridge, document, revision, one source handle, workplane, station_from and distances.");
        // The third argument is passed as null for this mode, and the parsed direction and
        // distances ride along in Stations.
        return new GeometryAnalysisArguments(
            arguments,
            Mode,
            null,
            workplane) { Stations = new(from, distances) };
    }
    private static DomainException Invalid(string message)
        => new("INVALID_ARGUMENT", message, false);
}

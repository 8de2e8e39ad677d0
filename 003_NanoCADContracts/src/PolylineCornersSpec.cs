/*
 * Records for a set_polyline_corners edit, whose base EditSpec receives that fixed operation name
 * along with Targets.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record PolylineCorner(
    int Index,
    string Kind,
    double Radius,
    double IncomingDistance,
    double OutgoingDistance);

/// <summary>
/// Workplane is omitted from serialized JSON when it is null.
/// </summary>
public sealed record PolylineCornersSpec(
    string[] Targets,
    PolylineShape ExpectedGeometry,
    PolylineCorner[] Corners,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SketchPlaneSpec? Workplane = null)
    : EditSpec("set_polyline_corners", Targets);

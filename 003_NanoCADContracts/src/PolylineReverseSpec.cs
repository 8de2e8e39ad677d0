/*
 * Reverse_polyline edit request holding only targets, expected shape and an optional Workplane,
 * which JSON writing omits when null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record PolylineReverseSpec(
    string[] Targets,
    PolylineShape ExpectedGeometry,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SketchPlaneSpec? Workplane = null)
    : EditSpec("reverse_polyline", Targets);

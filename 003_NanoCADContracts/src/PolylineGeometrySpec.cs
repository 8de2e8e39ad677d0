/*
 * Set_polyline_geometry edit request: EditSpec gets that operation name and Targets, and a null
 * Workplane is skipped when writing JSON.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record PolylineGeometrySpec(
    string[] Targets,
    PolylineShape ExpectedGeometry,
    PolylineShape Geometry,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SketchPlaneSpec? Workplane = null)
    : EditSpec("set_polyline_geometry", Targets);

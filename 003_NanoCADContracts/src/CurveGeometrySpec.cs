using System.Text.Json;
using System.Text.Json.Serialization;
namespace NanoCAD.Contracts;
/// <summary>Canonical caller-instantiated latest-revision typed spec for native curve_geometry.</summary>
public sealed record CurveGeometrySpec(string[] Targets, CurveEditGeometry ExpectedGeometry, CurveEditGeometry Geometry,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]SketchPlaneSpec? Workplane = null) : EditSpec("set_curve_geometry", Targets);

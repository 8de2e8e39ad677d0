/*
 * Holds a 2D profile, axis origin, angle and start angle for a "Solid3d" entity.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record RevolvedSolidSpec(
    Point2[] Profile,
    Point3 AxisOrigin,
    double Angle,
    double StartAngle,
    string LayerName) : EntitySpec("Solid3d", LayerName)
{
    /// <summary>
    /// Left out of written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchPlaneSpec? BaseFrame { get; init; }
}

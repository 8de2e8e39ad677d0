/*
 * Describes a solid made by extruding a 2D profile from BaseZ by Height on a layer.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ExtrudedSolidSpec(Point2[] Profile, double BaseZ, double Height, string LayerName)
    : EntitySpec("Solid3d", LayerName)
{
    /// <summary>
    /// A null BaseFrame is left out when writing JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchPlaneSpec? BaseFrame { get; init; }
}

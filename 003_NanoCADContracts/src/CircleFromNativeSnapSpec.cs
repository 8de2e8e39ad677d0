/*
 * Describes a circle whose center may be a literal point or a native snap. Materialize resolves
 * the center, rebuilds the circle as a wire element and parses it as a planar circle. It then
 * copies Workplane, which the element does not carry.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record CircleFromNativeSnapSpec(
    PlanarPointInput Center, double Radius, string LayerName)
    : EntitySpec("Circle", LayerName), INativeSnappedCreation,
    IEquatable<CircleFromNativeSnapSpec>
{
    /// <summary>
    /// Kept out of JSON and handed to the parser as the path.
    /// </summary>
    [JsonIgnore]
    public string SourcePath { get; init; } = "$.entities[0]";

    public EntitySpec Materialize(Func<PlanarPointInput, Point2> resolve)
    {
        Point2 center = resolve(Center);
        EntitySpec spec = CreateValidation
          .ParsePlanarCircle(Wire.Element(new
          {
              kind = "Circle", layer = Layer,
              center = new[] { center.X, center.Y }, radius = Radius
          }), SourcePath, Layer, false) with { Workplane = Workplane };
        return spec;
    }
}

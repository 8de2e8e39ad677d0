/*
 * Describes an arc whose center may be a literal point or a native snap. Materialize resolves the
 * center through the caller's function, rebuilds the arc as a wire element and parses it as a
 * planar arc. It then copies this spec's Workplane, which the element lacks.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record ArcFromNativeSnapSpec(
    PlanarPointInput Center, double Radius, double StartAngle, double SweepAngle,
    string LayerName)
    : EntitySpec("Arc", LayerName), INativeSnappedCreation,
    IEquatable<ArcFromNativeSnapSpec>
{
    /// <summary>
    /// Kept out of JSON and passed to the parser as the entity's path.
    /// </summary>
    [JsonIgnore]
    public string SourcePath { get; init; } = "$.entities[0]";

    public EntitySpec Materialize(Func<PlanarPointInput, Point2> resolve)
    {
        Point2 center = resolve(Center);
        EntitySpec spec = CreateValidation
          .ParsePlanarArc(Wire.Element(new
          {
              kind = "Arc", layer = Layer,
              center = new[] { center.X, center.Y }, radius = Radius,
              start_angle = StartAngle, sweep_angle = SweepAngle
          }), SourcePath, Layer, false) with { Workplane = Workplane };
        return spec;
    }
}

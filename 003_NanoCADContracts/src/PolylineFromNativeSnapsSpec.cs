/*
 * Describes a polyline whose vertex positions may be snaps. Materialize resolves each position,
 * keeps its bulge and validates the vertices through CheckedPolyline. It then copies this spec's
 * Workplane onto the result.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record PolylineFromNativeSnapsSpec(
    PlanarVertexInput[] Vertices, bool Closed, string LayerName)
    : EntitySpec("Polyline", LayerName), INativeSnappedCreation,
    IEquatable<PolylineFromNativeSnapsSpec>
{
    /// <summary>
    /// Not serialized; given to CheckedPolyline as the entity's path.
    /// </summary>
    [JsonIgnore]
    public string SourcePath { get; init; } = "$.entities[0]";

    public EntitySpec Materialize(Func<PlanarPointInput, Point2> resolve)
    {
        PolylineSpec polyline = CreateValidation.CheckedPolyline(
          [.. Vertices.Select(vertex => new Vertex2(resolve(vertex.Position), vertex.Bulge))],
          Closed, Layer, SourcePath) with { Workplane = Workplane };
        return polyline;
    }
}

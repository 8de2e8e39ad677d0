/*
 * Point, vertex and entity records, where each entity carries a layer and an optional workplane.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record Point2(double X, double Y);
public sealed record Vertex2(Point2 Point, double Bulge);

public abstract record EntitySpec(string Type, string Layer)
{
    /// <summary>
    /// A null workplane is left out of serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchPlaneSpec? Workplane { get; init; }
}

public sealed record LineSpec(Point2 Start, Point2 End, string LayerName)
    : EntitySpec("Line", LayerName);

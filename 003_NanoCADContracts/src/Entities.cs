/*
 * Defines the concrete entity shapes a create request can carry; each passes a fixed kind name and
 * its layer to the EntitySpec base.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record CircleSpec(
    Point2 Center,
    double Radius,
    string LayerName)
    : EntitySpec("Circle", LayerName);

public sealed record ArcSpec(
    Point2 Center,
    double Radius,
    double StartAngle,
    double SweepAngle,
    string LayerName)
    : EntitySpec("Arc", LayerName);

public sealed record PolylineSpec(
    Vertex2[] Vertices,
    bool Closed,
    string LayerName)
    : EntitySpec("Polyline", LayerName);

public sealed record TextSpec(
    string Text,
    Point2 Position,
    double Height,
    string TextStyle,
    string LayerName)
    : EntitySpec("Text", LayerName)
{
    /// <summary>
    /// When null, Format442 is left out of the JSON entirely, so plain text entities serialize
    /// without the property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TextCreateFormat442? Format442 { get; init; }
}

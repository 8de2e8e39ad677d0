/*
 * Immutable record for one polyline vertex: handle, 2D position, and optional bulge and widths.
 */
namespace NanoCAD.Contracts;
public sealed record LegacyPolylineVertex408(
    string VertexHandle,
    Point2 Position,
    double? Bulge = null,
    double? StartWidth = null,
    double? EndWidth = null);

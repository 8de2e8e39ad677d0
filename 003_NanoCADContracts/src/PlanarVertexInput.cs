/*
 * Pairs a vertex position, literal or snapped, with its bulge.
 */
namespace NanoCAD.Contracts;

public sealed record PlanarVertexInput(PlanarPointInput Position, double Bulge);

/*
 * Converts a native hatch loop into a Boundary of plain objects ready for output. Polyline loops
 * become bulge vertices with OCS points, and edge loops are matched curve by curve against three
 * known geometry types. Every coordinate, radius, angle and bulge passes through N, so one
 * nonfinite value aborts the whole read. Cancellation is checked before the loop and before each
 * vertex or curve. The curve objects taken from the loop are disposed once they have been read.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// The stored boundary of one hatch loop for reads: bulge vertices for a polyline loop, or its
/// edge curves. Lines and circular and elliptical arcs are given in full; any other edge is named
/// by its runtime type only and the loop is then reported as not complete.
/// </summary>
internal static class HatchLoopGeometry
{
    internal sealed record Boundary(string Kind, object[] Vertices, object[] Curves, bool Complete);

    /// <summary>
    /// NaN and both infinities throw INVALID_GEOMETRY instead of reaching the output.
    /// </summary>
    static double N(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Native hatch loop has a nonfinite value.", false);
    /// <summary>
    /// Gives the point as a two-element [x, y] array, with each coordinate checked by N.
    /// </summary>
    static double[] P(Point2d point) => [N(point.X), N(point.Y)];

    internal static Boundary Read(HatchLoop loop, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (loop.IsPolyline)
        {
            var vertices = new List<object>();
            foreach (BulgeVertex vertex in loop.Polyline)
            {
                cancel.ThrowIfCancellationRequested();
                vertices.Add(new { point_ocs = P(vertex.Vertex), bulge = N(vertex.Bulge) });
            }
            // A polyline loop with no vertices is reported as not complete, and Curves stays
            // empty.
            return new("polyline", vertices.ToArray(), [], vertices.Count > 0);
        }
        var curves = new List<object>();
        // Starts true, and any unsupported edge clears it for the whole loop.
        var complete = true;
        // Read once, so the same curve objects that are iterated are the ones disposed in finally.
        var stored = loop.Curves;
        try
        {
            foreach (Curve2d curve in stored)
            {
                cancel.ThrowIfCancellationRequested();
                switch (curve)
                {
                    case LineSegment2d line:
                        curves.Add(new { kind = "line", start = P(line.StartPoint), end = P(line.EndPoint) });
                        break;
                    case CircularArc2d arc:
                        curves.Add(new { kind = "circular_arc", center = P(arc.Center), radius = N(arc.Radius), start_angle = N(arc.StartAngle), end_angle = N(arc.EndAngle), clockwise = arc.IsClockWise, start = P(arc.StartPoint), end = P(arc.EndPoint) });
                        break;
                    case EllipticalArc2d ellipse:
                        curves.Add(new { kind = "elliptical_arc", center = P(ellipse.Center), major_axis = new[] { N(ellipse.MajorAxis.X), N(ellipse.MajorAxis.Y) }, major_radius = N(ellipse.MajorRadius), minor_radius = N(ellipse.MinorRadius), start_angle = N(ellipse.StartAngle), end_angle = N(ellipse.EndAngle), clockwise = ellipse.IsClockWise });
                        break;
                    default:
                        complete = false;
                        curves.Add(new { kind = "unsupported", runtime_type = curve.GetType().Name });
                        break;
                }
            }
        }
        finally
        {
            // Runs even when cancellation or INVALID_GEOMETRY throws partway through the loop.
            foreach (Curve2d curve in stored) curve.Dispose();
        }
        // Complete needs at least one edge and no unsupported ones; for example, two lines and one
        // other edge type give three curves and Complete false.
        return new("edges", [], curves.ToArray(), complete && curves.Count > 0);
    }
}

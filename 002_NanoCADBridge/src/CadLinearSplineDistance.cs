/*
 * Finds the closest points and the distance between two curves for degree-1 spline distance
 * queries. Arcs and circles go to dedicated routines and must lie in the XY plane with a normal of
 * exactly (0,0,±1). The other operand, or both when neither is circular, is reduced by Segments to
 * an ordered list of 3D vertices. Results are swapped where needed so First always belongs to the
 * first argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadLinearSplineDistance
{
    /// <summary>
    /// Arc is tested before Circle. If both operands are arcs or circles, the second ends up in
    /// Segments, which rejects it with UNSUPPORTED_SPLINE.
    /// </summary>
    internal static (double[] First, double[] Second, double Distance) Read(
        Curve first, Curve second,
        IReadOnlyDictionary<Curve, SplineGeometry> splines, Action check)
    {
        if (first is Arc || second is Arc)
        {
            bool firstIsArc = first is Arc;
            var arc = (Arc)(firstIsArc ? first : second);
            check();
            var normal = arc.Normal;
            var center = arc.Center;
            var start = arc.StartPoint;
            // The arc check also requires a start point with Z equal to 0; the circle check below
            // tests only the normal.
            if (normal.X != 0 || normal.Y != 0 || Math.Abs(normal.Z) != 1 || start.Z != 0)
                throw new DomainException("UNSUPPORTED_SPLINE",
                    "Arc operand must lie in WCS XY/Z0.", false, null);
            var other = Segments(firstIsArc ? second : first, splines, check);
            // The start angle is measured from the center to the start point. The sweep is signed
            // by normal.Z, so normal.Z = -1 with TotalAngle π/2 gives a sweep of -π/2.
            var result = FiniteArcDistance.Minimum(
                other, [center.X, center.Y, center.Z], arc.Radius,
                Math.Atan2(start.Y - center.Y, start.X - center.X), normal.Z * arc.TotalAngle, check);
            // The arc routine returns the other operand's point first, so it is swapped when the
            // arc was the first argument.
            return firstIsArc
                ? (result.Item2, result.Item1, result.Item3)
                : (result.Item1, result.Item2, result.Item3);
        }
        if (first is Circle || second is Circle)
        {
            bool firstIsCircle = first is Circle;
            var circle = (Circle)(firstIsCircle ? first : second);
            check();
            if (circle.Normal.X != 0 || circle.Normal.Y != 0 || Math.Abs(circle.Normal.Z) != 1)
                throw new DomainException("UNSUPPORTED_SPLINE",
                    "Circle operand must lie in WCS XY/Z0.", false, null);
            var center = circle.Center;
            var other = Segments(firstIsCircle ? second : first, splines, check);
            var result = FiniteSegmentDistance.ToCircle(
                other, [center.X, center.Y, center.Z], circle.Radius, check);
            return firstIsCircle
                ? (result.Item2, result.Item1, result.Item3)
                : (result.Item1, result.Item2, result.Item3);
        }
        return FiniteSegmentDistance.Minimum(Segments(first, splines, check), Segments(second, splines, check), check);
    }

    /// <summary>
    /// Line yields two points. A Spline yields vertices only when it is in the dictionary and
    /// TryVertices succeeds; otherwise it falls through to the final throw, since it is not a
    /// Polyline.
    /// </summary>
    private static double[][] Segments(
        Curve curve, IReadOnlyDictionary<Curve, SplineGeometry> splines, Action check)
    {
        check();
        if (curve is Line line)
            return [[line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z],
                    [line.EndPoint.X, line.EndPoint.Y, line.EndPoint.Z]];
        if (curve is Spline && splines.TryGetValue(curve, out var spline))
        {
            var points = LinearSplineSegments.TryVertices(spline);
            if (points is not null) return points;
        }
        if (curve is Polyline polyline)
        {
            var points = new List<double[]>();
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                check();
                // Bulges are checked at the start of each segment: every vertex of a closed
                // polyline, and all but the last vertex of an open one.
                if (i < polyline.NumberOfVertices - 1 || polyline.Closed)
                    if (polyline.GetBulgeAt(i) != 0)
                        throw new DomainException("UNSUPPORTED_SPLINE",
                            "Closed degree1 spline distance requires straight polyline segments; bulges are not approximated.",
                            false, null);
                var point = polyline.GetPoint3dAt(i);
                points.Add([point.X, point.Y, point.Z]);
            }
            // A copy of the first vertex closes the loop, so the last segment returns to the start
            // without sharing the first point's array.
            if (polyline.Closed) points.Add(points[0].ToArray());
            return points.ToArray();
        }
        throw new DomainException("UNSUPPORTED_SPLINE",
            "Closed degree1 spline distance supports Line, straight lightweight Polyline, or clamped degree1 Spline; curved operands remain excluded.",
            false, null);
    }
}

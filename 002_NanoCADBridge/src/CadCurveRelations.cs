/*
 * Computes native intersection points and overlap stretches between two finite curves and returns
 * them as plain coordinate arrays. Read first requires both curves to lie exactly in world XY at
 * Z=0, or in a given workplane whose normal then drives the intersector, and then hands off to
 * IntersectFinite. IntersectFinite builds kernel curves from the entities, runs the intersector
 * over their full bounded intervals, and checks every reported point and overlap end back against
 * both source curves before accepting it. The caller's check action runs between native calls, and
 * a shared serialized-size budget bounds the combined output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadCurveRelations
{
    /// <summary>
    /// Flattens a point into an [X, Y, Z] array, the shape used both for distance checks and for
    /// output.
    /// </summary>
    private static double[] P(Point3d p) => new[] { p.X, p.Y, p.Z };
    private static void RequireXy(Curve curve, SplineGeometry spline)
    {
        // The comparison is exact, so a normal of (0, 0, 0.999999) fails and a curve only counts
        // as lying in XY when its normal is exactly +Z or -Z.
        bool Normal(Vector3d n) => n.X == 0 && n.Y == 0 && Math.Abs(n.Z) == 1;
        // Each supported type has its own test, and any other curve type falls to false and is
        // rejected. A Spline is judged only through its separately supplied geometry, so a null
        // spline rejects it.
        bool xy = curve switch
        {
            Line l => l.StartPoint.Z == 0 && l.EndPoint.Z == 0,
            Circle c => c.Center.Z == 0 && Normal(c.Normal),
            Ellipse e => e.Center.Z == 0 && Normal(e.Normal),
            Spline => spline is not null && SplineVerification.LiesInWcsXy(spline),
            Arc a => a.Center.Z == 0 && Normal(a.Normal),
            Polyline pl => pl.Elevation == 0 && Normal(pl.Normal),
            _ => false,
        };
        if (!xy) throw new DomainException("PLANAR_GEOMETRY_REQUIRED", "Relations requires both curves to lie exactly in WCS XY/Z=0; no projection is performed.");
    }
    /// <summary>
    /// Disposes each distinct instance once, since reference equality collapses repeats. It keeps
    /// going after a failure and rethrows only the first exception once every interval has been
    /// tried.
    /// </summary>
    private static void DisposeIntervals(IEnumerable<Interval> intervals)
    {
        Exception? failure = null;
        foreach (var interval in intervals.Distinct<Interval>(ReferenceEqualityComparer.Instance))
        {
            try { interval?.Dispose(); }
            catch (Exception ex) when (failure is null) { failure = ex; }
        }
        if (failure is not null) throw failure;
    }
    /// <summary>
    /// One shared stretch, given as its start and end points on each of the two curves plus a
    /// single length.
    /// </summary>
    internal sealed record Overlap(double[] first_start, double[] first_end, double[] second_start, double[] second_end, double length);
    internal static (double[][] Intersections, Overlap[] Overlaps) Read(Curve first, Curve second, Action check, SplineGeometry? firstSpline = null, SplineGeometry? secondSpline = null, SketchPlaneSpec? workplane = null)
    {
        // +Z is used as the intersector normal when no workplane is supplied.
        var normal = Vector3d.ZAxis;
        if (workplane is null) { RequireXy(first, firstSpline); RequireXy(second, secondSpline); }
        else { normal = CadCurveWorkplane.Require(first, workplane, check); CadCurveWorkplane.Require(second, workplane, check); }
        return IntersectFinite(first, second, normal, check);
    }
    internal static (double[][] Intersections, Overlap[] Overlaps) IntersectFinite(Curve first, Curve second, Vector3d normal, Action check)
    {
        // Rejects a witness unless the closest points on both curves, not extended past their
        // ends, lie within 1e-7 of it, so points found on extended geometry are never reported.
        void Membership(Point3d point)
        {
            check();
            var onFirst = first.GetClosestPointTo(point, false);
            check();
            var onSecond = second.GetClosestPointTo(point, false);
            check();
            if (CurveDistanceVerification.Distance(P(point), P(onFirst)) > 1e-7 || CurveDistanceVerification.Distance(P(point), P(onSecond)) > 1e-7) throw new DomainException("NATIVE_RELATION_MISMATCH", "Native relation witness is outside a finite source curve.");
        }
        check();
        using Curve3d firstGe = first.GetGeCurve(); check();
        using Curve3d secondGe = second.GetGeCurve(); check();
        using Interval ai = firstGe.GetInterval(), bi = secondGe.GetInterval();
        if (!ai.IsBounded || !bi.IsBounded) throw new DomainException("NATIVE_RELATION_MISMATCH", "Geometric source intervals must be finite.");
        // Each source interval is checked against itself, which validates its own bounds; the same
        // intervals are later the reference ranges for overlap parameters.
        CurveRelationsVerification.Range(ai.LowerBound, ai.UpperBound, ai.LowerBound, ai.UpperBound); CurveRelationsVerification.Range(bi.LowerBound, bi.UpperBound, bi.LowerBound, bi.UpperBound);
        using CurveCurveIntersector3d intersector = new(firstGe, secondGe, ai, bi, normal);
        check(); var ip = intersector.NumberOfIntersectionPoints; var ov = intersector.OverlapCount(); check();
        if (ip < 0 || ov < 0) throw new DomainException("NATIVE_RELATION_MISMATCH", "Negative native relation inventory count.");
        // Each point and overlap row is charged to the budget as it is added, so oversized output
        // is stopped inside the loops.
        var budget = new SerializedCapacity357(237568L, check);
        var intersections = new List<double[]>();
        for (var i = 0; i < ip; i++) { check(); var point = intersector.GetIntersectionPoint(i); Membership(point); var p = P(point); budget.Add(p); intersections.Add(p); }
        var overlaps = new List<Overlap>();
        for (var i = 0; i < ov; i++)
        {
            check();
            Interval[]? ranges = null;
            try
            {
                ranges = intersector.GetOverlapRanges(i); check();
                // An overlap must come as exactly one bounded parameter range per curve, first
                // curve first.
                if (ranges is null || ranges.Length != 2 || ranges.Any(r => r is null || !r.IsBounded)) throw new DomainException("NATIVE_RELATION_MISMATCH", "Native overlap requires two bounded intervals.");
                var u = ranges[0]; var v = ranges[1];
                CurveRelationsVerification.Range(u.LowerBound, u.UpperBound, ai.LowerBound, ai.UpperBound); CurveRelationsVerification.Range(v.LowerBound, v.UpperBound, bi.LowerBound, bi.UpperBound);
                // The stretch is measured separately on each curve, and Lengths turns the two
                // measurements into the one reported length.
                var al = firstGe.GetLength(u.LowerBound, u.UpperBound, 1e-7); check(); var bl = secondGe.GetLength(v.LowerBound, v.UpperBound, 1e-7); check(); var length = CurveRelationsVerification.Lengths(al, bl);
                var af = firstGe.EvaluatePoint(u.LowerBound); var at = firstGe.EvaluatePoint(u.UpperBound); var bf = secondGe.EvaluatePoint(v.LowerBound); var bt = secondGe.EvaluatePoint(v.UpperBound);
                // Both ends and the midpoint of each range must lie on both curves; the midpoint
                // catches a range whose ends touch a curve but whose interior leaves it.
                Membership(af); Membership(at); Membership(bf); Membership(bt); Membership(firstGe.EvaluatePoint((u.LowerBound + u.UpperBound) / 2)); Membership(secondGe.EvaluatePoint((v.LowerBound + v.UpperBound) / 2));
                CurveRelationsVerification.Endpoints(P(af), P(at), P(bf), P(bt));
                var row = new Overlap(P(af), P(at), P(bf), P(bt), length); budget.Add(row); overlaps.Add(row);
            }
            finally { if (ranges is not null) DisposeIntervals(ranges); }
        }
        check(); return (intersections.ToArray(), overlaps.ToArray());
    }
}

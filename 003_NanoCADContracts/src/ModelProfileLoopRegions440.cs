/*
 * Partitions native sketch curves into closed loops and picks the regions that the caller's
 * interior points fall in. Loops makes each circle its own loop, then groups lines and arcs into
 * loops by endpoints that meet within a small tolerance, rejecting gaps and branches. Select
 * requires that curves from different loops never touch, so loops are either nested or apart, and
 * builds a containment matrix and a parent for each loop. It maps each point to the innermost loop
 * around it and returns that loop with its direct children as holes. Any ambiguity throws
 * PROFILE_REGION_AMBIGUOUS, and the cancel action is polled throughout the nested loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NanoCAD.Contracts;

/// <summary>
/// Selects regions bounded by complete, disjoint Circle/Line/Arc loops. Nested
/// loops form a containment tree whose direct children are a region's holes.
/// </summary>
internal static class ModelProfileLoopRegions440
{
    /// <summary>
    /// Absolute tolerance, in drawing units, used both for endpoint coincidence and for refusing
    /// points on a circle.
    /// </summary>
    private const double Epsilon = 1e-07;

    private static void Need(bool ok, string message)
    {
        if (!ok) throw new DomainException("PROFILE_REGION_AMBIGUOUS", message, false);
    }

    private static bool Same(Point2 first, Point2 second) =>
        DrawingProfileGeometry.Distance(first, second) <= Epsilon;

    /// <summary>
    /// Only a lone circle is tested here; every other loop is delegated. For a circle of radius 5
    /// at the origin, (4,0) is inside, while (5,0) has |5 − 5| ≤ Epsilon and throws instead of
    /// being classified.
    /// </summary>
    private static bool Inside(
        SketchConstraintCurve[] loop,
        Point2 point,
        Action cancel)
    {
        cancel();

        if (loop.Length != 1 || loop[0].Kind != "circle")
            return ModelSketchSelection362.Inside(loop, point, cancel);

        var circle = loop[0];
        var distance = DrawingProfileGeometry.Distance(circle.Center, point);
        Need(Math.Abs(distance - circle.Radius) > Epsilon,
            "Region point lies on a circular boundary.");
        return distance < circle.Radius;
    }

    private static SketchConstraintCurve[][] Loops(
        SketchConstraintCurve[] curves,
        Action cancel)
    {
        // Curve IDs must be nonempty and unique ignoring case, because loops are later ordered and
        // identified by these IDs.
        Need(curves.Length != 0 && curves.All(curve => !string.IsNullOrWhiteSpace(curve.Id)) &&
            curves.Select(curve => curve.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == curves.Length,
            "Native boundary element identities must be nonempty and unique.");
        var budget = new ProfileGeometryBudget(cancel);

        var result = new List<SketchConstraintCurve[]>();
        var chainCandidates = new List<SketchConstraintCurve>();
        foreach (var curve in curves)
        {
            cancel();
            budget.Add(curve);
            Need(curve.Kind is "circle" or "line" or "arc",
                "Replacement regions require complete Circle/Line/Arc boundaries.");
            if (curve.Kind == "circle")
            {
                // Circle radii are restricted to the range 1e-3 through 1e6.
                Need(curve.Center is not null &&
                    new[] { curve.Center.X, curve.Center.Y, curve.Radius }.All(double.IsFinite) &&
                    curve.Radius >= 1e-3 && curve.Radius <= 1e6,
                    "A native Circle boundary must be finite and noncollapsed.");
                result.Add(new[] { curve });
            }
            else
            {
                Need(curve.Start is not null && curve.End is not null &&
                    new[] { curve.Start.X, curve.Start.Y, curve.End.X, curve.End.Y }.All(double.IsFinite) &&
                    !Same(curve.Start, curve.End),
                    "A native Line/Arc boundary must have finite distinct endpoints.");
                if (curve.Kind == "arc") DrawingArcContours.ValidateArc(curve);
                chainCandidates.Add(curve);
            }
        }

        // A complete segment boundary requires every visible endpoint to meet
        // exactly two adjoining entities.
        foreach (var boundary in chainCandidates)
        {
            // The count includes the curve's own endpoint, so in a closed square each corner
            // scores 1 for itself plus 1 for its neighbour, giving 2. A dangling end scores 1, and
            // a T-junction scores 3.
            foreach (var endpoint in new[] { boundary.Start, boundary.End })
            {
                var degree = 0;
                foreach (var candidate in chainCandidates)
                {
                    cancel();
                    degree += Same(endpoint, candidate.Start) ? 1 : 0;
                    degree += Same(endpoint, candidate.End) ? 1 : 0;
                }
                Need(degree == 2, "Replacement Line/Arc boundaries have a gap, branch or ambiguous shared vertex.");
            }
        }

        // Ordering by ID makes loop assembly deterministic: each loop grows from the lowest-ID
        // curve that remains.
        var chainRemaining = chainCandidates
            .OrderBy(curve => curve.Id, StringComparer.OrdinalIgnoreCase).ToList();
        var resultList = new List<SketchConstraintCurve[]>(result);
        while (chainRemaining.Count > 0)
        {
            cancel();
            var loop = new List<SketchConstraintCurve> { chainRemaining[0] };
            chainRemaining.RemoveAt(0);
            // The loop list grows while it is being walked, so every newly attached curve is
            // scanned for further neighbours. The ToArray snapshot allows removal during the inner
            // scan.
            for (var i = 0; i < loop.Count; i++)
            {
                var current = loop[i];
                foreach (var others in chainRemaining.ToArray())
                {
                    cancel();
                    if (new[] { current.Start, current.End }.Any(point =>
                        Same(point, others.Start) || Same(point, others.End)))
                    {
                        loop.Add(others);
                        chainRemaining.Remove(others);
                    }
                }
            }

            var sorted = loop.ToArray();
            DrawingArcContours.Measure(sorted, 1, cancel);
            resultList.Add(sorted);
        }

        // Loops are ordered by their smallest curve ID, so loop indices, and therefore the output
        // order, do not depend on input order.
        return resultList.OrderBy(loop => loop.Min(curve => curve.Id), StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static ModelSketchRegion377[] Select(
        SketchConstraintCurve[] curves,
        Point2[] points,
        Action cancel)
    {
        Need(points.Length != 0 && points.All(point => double.IsFinite(point.X) && double.IsFinite(point.Y)),
            "Select finite interior region points.");
        var loops = Loops(curves, cancel);
        // A single non-circular loop with one point is handed to the single-region selector
        // instead of the tree logic below.
        if (loops.Length == 1 && loops[0][0].Kind != "circle" && points.Length == 1)
            return [ModelSketchRegions377.Select(curves, points[0], cancel)];

        // Requiring every curve pair from different loops not to touch or cross guarantees that
        // loops are either strictly nested or fully separate.
        for (var i = 0; i < loops.Length; ++i)
            for (var j = i + 1; j < loops.Length; ++j)
                foreach (var first in loops[i])
                    foreach (var second in loops[j])
                    {
                        cancel();
                        Need(!DrawingArcContours.TouchesOrCrosses(first, second, cancel),
                            "Intersecting, overlapping or touching native loops require a different region-topology adapter.");
                    }

        // Since loops cannot touch, one boundary point of the child decides containment of the
        // whole child. That point is a circle's rightmost point (center.X + radius) or a line or
        // arc's start.
        var contains = new bool[loops.Length, loops.Length];
        for (var parent = 0; parent < loops.Length; ++parent)
            for (var child = 0; child < loops.Length; ++child)
            {
                if (parent == child) continue;
                cancel();
                var probe = loops[child][0];
                var point = probe.Kind == "circle"
                    ? new Point2(probe.Center!.X + probe.Radius, probe.Center.Y)
                    : probe.Start!;
                contains[parent, child] = Inside(loops[parent], point, cancel);
            }
        // The parent is the innermost container. For nested loops A ⊃ B ⊃ C, C's candidates are
        // {A, B}; A contains B, so B is chosen.
        var parents = new int?[loops.Length];
        for (var child = 0; child < loops.Length; ++child)
        {
            cancel();
            var candidates = Enumerable.Range(0, loops.Length)
                .Where(other => contains[other, child]).ToArray();
            if (candidates.Length != 0)
                parents[child] = UniqueCell(candidates);
        }

        var selected = new HashSet<int>();
        // Each point maps to the innermost loop around it. Two points landing in the same cell
        // throw rather than being merged.
        foreach (var point in points)
        {
            cancel();
            var candidates = Enumerable.Range(0, loops.Length)
                .Where(index => Inside(loops[index], point, cancel)).ToArray();
            Need(candidates.Length != 0, "Each replacement point must lie inside a bounded native region.");
            Need(selected.Add(UniqueCell(candidates)),
                "Two points select the same region; no native toggle is repeated.");
        }

        // Keeps the candidates that contain no other candidate, which requires exactly one
        // innermost cell.
        int UniqueCell(int[] candidates)
        {
            var terminal = candidates.Where(candidate => !candidates.Any(other =>
            {
                cancel();
                return other != candidate && contains[candidate, other];
            })).ToArray();
            Need(terminal.Length == 1, "Region containment is not a unique nested or separated loop cell.");
            return terminal[0];
        }

        // A region and its immediate parent cannot both be selected.
        foreach (var index in selected)
        {
            cancel();
            Need(parents[index] is null || !selected.Contains(parents[index]!.Value),
                "Adjacent selected cells may merge; their boundary-union adapter is outside this operation.");
        }

        // Each selected loop becomes a region whose holes are exactly the loops it directly
        // parents. Grandchildren are not included, since they belong to their own parent's region.
        return selected.OrderBy(index => index)
            .Select(index => new ModelSketchRegion377(
                loops[index],
                Enumerable.Range(0, loops.Length)
                    .Where(child => parents[child] == index)
                    .Select(child => loops[child]).ToArray()))
            .ToArray();
    }
}

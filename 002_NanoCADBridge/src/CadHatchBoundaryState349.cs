/*
 * Decides whether a native hatch may have its boundary edited, and checks a hatch's boundary loops
 * against a requested outer boundary and holes, each a straight polygon or a circle. Capture
 * copies each Teigha loop into private records and disposes the native curves, then Matches
 * compares those records with the request. Retained compares two snapshots and requires everything
 * except the loops to be unchanged. The comparison loops call the cancel callback at each step, so
 * a long check can be stopped partway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadHatchBoundaryReader349
{
    /// <summary>
    /// Editable only when all four conditions hold: not associative, a plain hatch object, no
    /// fields, and not annotative. The other three arguments are fixed text and do not depend on
    /// the hatch.
    /// </summary>
    internal static HatchBoundaryRead349 Describe(Hatch hatch)
    {
        var editable = !hatch.Associative &&
                       hatch.HatchObjectType == HatchObjectType.HatchObject &&
                       !hatch.HasFields &&
                       hatch.Annotative != AnnotativeStates.True;
        return new HatchBoundaryRead349(
            editable,
            "candidate_only_existing_independent_native_hatch_polygon_or_circle_outer_and_holes",
            ["hatch_token", "outer_loop", "holes"],
            "existing_hatch_OCS_XY_millimeters_normal_and_elevation_retained");
    }
}

/// <summary>Native Teigha loop comparison and bounded geometry capture for outer loop plus holes only.</summary>
internal static class CadHatchBoundaryState349
{
    /// <summary>
    /// Throws a non-retryable DomainException when ok is false. The DoesNotReturnIf attribute lets
    /// the compiler treat ok as true after the call.
    /// </summary>
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new NanoCAD.Contracts.DomainException(code, message, retryable: false); }
    /// <summary>
    /// Absolute tolerance of 1e-8, so Near(1, 1.000000005) is true. Only the second value is
    /// checked for being finite.
    /// </summary>
    private static bool Near(double first, double second) => double.IsFinite(second) && Math.Abs(first - second) <= 0.00000001d;
    private static bool Same(Point2d first, Point2d second) => Near(first.X, second.X) && Near(first.Y, second.Y);
    /// <summary>
    /// Succeeds if the expected points equal the actual points starting at any offset and read in
    /// either direction, so the start vertex and the winding may differ.
    /// </summary>
    private static bool Polygon(Point2[] expected, Point2d[] actual, Action cancel)
    {
        var count = actual.Length;
        // Drops a closing point that repeats the first one. A square given as five points with the
        // last equal to the first counts as four.
        if (count > 1 && Same(actual[0], actual[count - 1])) count--;
        if (expected.Length != count) return false;
        for (var offset = 0; offset < count; offset++) foreach (var direction in new[] { 1, -1 })
        {
            var ok = true;
            // Adding count keeps the index non-negative. With offset 2, direction -1, index 3 and
            // count 4, it reads (2-3+4)%4 = 3.
            for (var index = 0; index < count; index++) { cancel(); var value = actual[(offset + (direction * index) + count) % count]; if (!Near(expected[index].X, value.X) || !Near(expected[index].Y, value.Y)) { ok = false; break; } }
            if (ok) return true;
        }
        return false;
    }
    /// <summary>
    /// Polyline loops keep each vertex with its bulge. Curve loops are sorted by exact runtime
    /// type, so a subclass of either segment type is recorded as unsupported. An arc's sweep is the
    /// length of its parameter interval.
    /// </summary>
    private static Loop Capture(HatchLoop actual, Action cancel)
    {
        if (actual.IsPolyline)
        {
            var vertices = new List<Vertex>();
            foreach (BulgeVertex value in actual.Polyline) { cancel(); vertices.Add(new Vertex(value.Vertex, value.Bulge)); }
            return new Loop(actual.LoopType, true, vertices.ToArray(), Array.Empty<Curve>());
        }
        var curves = actual.Curves;
        var captured = new List<Curve>();
        try
        {
            foreach (Curve2d curve in curves) { cancel();
                if (curve.GetType() == typeof(LineSegment2d)) captured.Add(new Curve("line", curve.StartPoint, curve.EndPoint, default, 0, 0, true, false));
                else if (curve.GetType() == typeof(CircularArc2d))
                { var arc = (CircularArc2d)curve; using var interval = arc.GetInterval(); captured.Add(new Curve("circle", arc.StartPoint, arc.EndPoint, arc.Center, arc.Radius, interval.UpperBound - interval.LowerBound, interval.IsBounded, arc.IsClockWise)); }
                else captured.Add(new Curve("unsupported", default, default, default, 0, 0, false, false)); }
            return new Loop(actual.LoopType, false, Array.Empty<Vertex>(), captured.ToArray());
        }
        finally
        {
            var owned = new HashSet<Curve2d>(ReferenceEqualityComparer.Instance);
            foreach (Curve2d curve in curves) if (owned.Add(curve)) curve.Dispose();
        }
    }
    private sealed record Vertex(Point2d Point, double Bulge);
    private sealed record Curve(string Kind, Point2d Start, Point2d End, Point2d Center, double Radius, double Sweep, bool Bounded, bool Clockwise);
    private sealed record Loop(HatchLoopTypes LoopType, bool IsPolyline, Vertex[] Vertices, Curve[] Curves);
    /// <summary>
    /// A non-null expected.Vertices means a polygon request. A null one means a circle given by
    /// Center and Radius.
    /// </summary>
    private static bool Matches(NanoCAD.Contracts.HatchBoundaryLoop349 expected, Loop actual, Action cancel)
    {
        if (actual.IsPolyline)
        {
            var list = actual.Vertices.ToList();
            if (expected.Vertices is { } vertices)
            {
                // A polyline can match a polygon only if every bulge is zero, meaning all edges
                // are straight.
                if (!list.All(value => { cancel(); return Near(value.Bulge, 0); })) return false;
                return Polygon(vertices, list.Select(value => value.Point).ToArray(), cancel);
            }
            // A polyline circle must be two half-circle vertices with bulge ±1 of the same sign. A
            // zero-bulge third vertex that closes back onto the first is dropped first.
            if (list.Count == 3 && Same(list[0].Point, list[2].Point) && Near(list[2].Bulge, 0)) list.RemoveAt(2);
            if (list.Count != 2 || !Near(Math.Abs(list[0].Bulge), 1) || !Near(list[0].Bulge, list[1].Bulge)) return false;
            var first = list[0].Point; var second = list[1].Point;
            // The centre is the chord midpoint and the radius is half the chord. Points (0,0) and
            // (10,0) give centre (5,0) and radius 5.
            var center = expected.Center; return Near((first.X + second.X) / 2, center.X) && Near((first.Y + second.Y) / 2, center.Y) && Near(first.GetDistanceTo(second) / 2, expected.Radius);
        }
        // Curve loops: polygon requests accept only lines, and circle requests accept only bounded
        // arcs on the requested centre and radius.
        var starts = new List<Point2d>(); var ends = new List<Point2d>(); var sweep = 0.0; bool? direction = null;
        foreach (var curve in actual.Curves)
        {
            cancel();
            if (expected.Vertices is not null)
            {
                if (curve.Kind != "line") return false;
            }
            else
            {
                if (curve.Kind != "circle") return false;
                var center = expected.Center; if (!Near(curve.Center.X, center.X) || !Near(curve.Center.Y, center.Y) || !Near(curve.Radius, expected.Radius) || !curve.Bounded) return false;
                // Each arc sweep must be finite and within (0, 2π + tolerance]. Every arc must
                // turn the same way as the first.
                var arcSweep = curve.Sweep; if (!double.IsFinite(arcSweep) || arcSweep <= 0 || arcSweep > Math.PI * 2 + 0.00000001d || (direction.HasValue && direction.Value != curve.Clockwise)) return false; direction ??= curve.Clockwise; sweep += arcSweep;
            }
            starts.Add(curve.Start); ends.Add(curve.End);
        }
        if (starts.Count == 0) return false;
        // Require exact endpoint closure rather than starting at loop index zero.  The aggregate
        // arc length and constant-direction checks still distinguish the requested circle
        // from a straight polygon or a polygon that merely has circular metadata.
        for (var index = 0; index < starts.Count; index++) { cancel(); if (!Same(ends[index], starts[(index + 1) % starts.Count])) return false; }
        // A polygon request compares the segment start points as vertices. A circle request needs
        // the arcs to sum to 2π, for example two arcs of π each.
        return expected.Vertices is { } exactVertices ? Polygon(exactVertices, starts.ToArray(), cancel) : Near(sweep, Math.PI * 2);
    }
    /// <summary>Verifies one readable Hatch loop object each for the requested outer and holes.</summary>
    internal static void VerifyLoops(Hatch hatch, NanoCAD.Contracts.SetHatchBoundarySpec349 edit, Action cancel)
    {
        // The count must be exactly one outer loop plus one loop per requested hole, so extra or
        // missing native loops fail at this point.
        Need(hatch.NumberOfLoops == 1 + edit.Holes.Length, "NATIVE_HATCH_BOUNDARY_MISMATCH", "Native boundary loop count differs from the requested outer and holes.");
        var observed = new List<Loop>(); var outer = -1;
        // Rejects loops flagged as duplicate, not closed or self-intersecting. Exactly one loop
        // may carry the External flag.
        for (var index = 0; index < hatch.NumberOfLoops; index++) { cancel(); var loop = Capture(hatch.GetLoopAt(index), cancel); observed.Add(loop); Need((loop.LoopType & (HatchLoopTypes.Duplicate | HatchLoopTypes.NotClosed | HatchLoopTypes.SelfIntersecting)) == 0, "INVALID_GEOMETRY", "Native Hatch reports an invalid boundary topology."); if ((loop.LoopType & HatchLoopTypes.External) != 0) { Need(outer < 0, "NATIVE_HATCH_BOUNDARY_MISMATCH", "Native Hatch has multiple external loops."); outer = index; } }
        Need(outer >= 0 && Matches(edit.Outer, observed[outer], cancel), "NATIVE_HATCH_BOUNDARY_MISMATCH", "Native external loop differs from the requested straight/circular boundary.");
        var candidates = Enumerable.Range(0, observed.Count).Where(index => index != outer).ToHashSet();
        // Each hole takes the first unmatched non-outer loop and removes it from the candidates.
        // Two identical requested holes therefore need two separate native loops. Because the
        // counts are equal, every loop ends up matched.
        foreach (var hole in edit.Holes) { cancel(); var found = -1; foreach (var index in candidates) { cancel(); if (Matches(hole, observed[index], cancel)) { found = index; break; } } Need(found >= 0, "NATIVE_HATCH_BOUNDARY_MISMATCH", "A requested native hole is missing or has different geometry."); candidates.Remove(found); }
    }
    /// <summary>
    /// Identity, sources and each preserved property other than loops are compared as raw JSON
    /// text, so any textual difference counts as a change. The pattern and its definitions are
    /// compared through BlockMoveGeometry.SameProperties.
    /// </summary>
    internal static void Retained(CadHatchEditingReader.Snapshot before, CadHatchEditingReader.Snapshot after, Action cancel)
    {
        Need(before.Identity == after.Identity && before.Sources.GetRawText() == after.Sources.GetRawText(), "NATIVE_HATCH_BOUNDARY_MISMATCH", "Boundary editing changed Hatch identity/owner or source references.");
        foreach (var property in before.Stored.Preserved.EnumerateObject()) { cancel(); if (property.Name == "loops") continue; Need(property.Value.GetRawText() == after.Stored.Preserved.GetProperty(property.Name).GetRawText(), "NATIVE_HATCH_BOUNDARY_MISMATCH", "Boundary editing changed retained plane, root display, associations or owned metadata."); }
        Need(BlockMoveGeometry.SameProperties(Wire.Element(before.Stored.Pattern), Wire.Element(after.Stored.Pattern)) && BlockMoveGeometry.SameProperties(before.Stored.Definitions, after.Stored.Definitions), "NATIVE_HATCH_BOUNDARY_MISMATCH", "Boundary editing changed a retained pattern/island/origin setting or pattern definition.");
    }
}

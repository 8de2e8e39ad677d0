/*
 * Applies vertex edits to a native polyline in place. If the edit names a workplane, it hands the
 * whole edit to the framed path. Otherwise it copies every vertex's 2D point, bulge and start and
 * end widths into parallel arrays. It checks all requested items against that copy before changing
 * anything, then merges the edits into the arrays and rejects any segment that an edited vertex
 * would collapse. The merged arrays pass the contour budget checks, are written back only at
 * edited indices, and are read back to confirm the native setters kept topology and values. The
 * cancel callback runs before each loop step.
 */
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using T = Teigha.DatabaseServices;
using G = Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadPolylineVertexEditor
{
    internal static void Apply(
        T.Polyline polyline,
        PolylineVerticesSpec edit,
        System.Action cancel)
    {
        // With a workplane, positions are interpreted in that frame's local coordinates by the
        // framed editor, and none of the native 2D logic below runs.
        if (edit.Workplane is not null)
        {
            CadPolylineWorkplane431.Apply(polyline, edit, cancel);
            return;
        }
        CadModifier.CheckGeometry(polyline, cancel);
        int count = polyline.NumberOfVertices;
        bool closed = polyline.Closed;
        // These arrays start as the unedited snapshot and end as the intended final state, which
        // the read-back loop at the end compares against.
        var points = new G.Point2d[count];
        var bulges = new double[count];
        var startWidths = new double[count];
        var endWidths = new double[count];

        for (int i = 0; i < count; i++)
        {
            cancel();
            points[i] = polyline.GetPoint2dAt(i);
            bulges[i] = polyline.GetBulgeAt(i);
            startWidths[i] = polyline.GetStartWidthAt(i);
            endWidths[i] = polyline.GetEndWidthAt(i);
        }
        // Validation pass: every item is checked against the untouched snapshot before any array
        // or native value is written, so a rejected item leaves the polyline as it was.
        foreach (var item in edit.Vertices)
        {
            cancel();
            if (item.Index >= count)
            {
                throw new DomainException(
                    "VERTEX_NOT_FOUND",
                    "Requested index exceeds this polyline's current vertex count.");
            }
            var expectedPoint = new G.Point2d(
                item.ExpectedPosition.X,
                item.ExpectedPosition.Y);
            // The tolerances are 1e-7 for positions, 1e-12 for bulges and 1e-9 for widths, and the
            // final verification reuses the same values.
            if (points[item.Index].GetDistanceTo(expectedPoint) > 1e-7)
            {
                throw new DomainException(
                    "GEOMETRY_CHANGED",
                    "Vertex differs from expected_position after preceding edits.");
            }
            // Expected bulge and widths are optional; when they are null, no comparison is made
            // for that attribute.
            if (item.ExpectedBulge is { } expectedBulge &&
                System.Math.Abs(bulges[item.Index] - expectedBulge) > 1e-12)
            {
                throw new DomainException(
                    "GEOMETRY_CHANGED",
                    "Outgoing segment differs from expected_bulge after preceding edits.");
            }
            // Bulge and widths describe a vertex's outgoing segment. An open polyline with 4
            // vertices has 3 segments, so index 3 may only have its position moved.
            if (
                !closed &&
                item.Index == count - 1 &&
                (
                    item.Bulge is not null ||
                    item.StartWidth is not null ||
                    item.EndWidth is not null
                )
            )
            {
                throw new DomainException(
                    "SEGMENT_NOT_FOUND",
                    "The last vertex of an open polyline has no outgoing segment.");
            }
            if (
                (
                    item.ExpectedStartWidth is { } expectedStartWidth &&
                    System.Math.Abs(
                        startWidths[item.Index] - expectedStartWidth
                    ) > 1e-9
                ) ||
                (
                    item.ExpectedEndWidth is { } expectedEndWidth &&
                    System.Math.Abs(
                        endWidths[item.Index] - expectedEndWidth
                    ) > 1e-9
                )
            )
            {
                throw new DomainException(
                    "GEOMETRY_CHANGED",
                    "Outgoing segment widths differ from their expected values after preceding edits.");
            }
        }
        // Merge pass: an item repeated with the same index overwrites the earlier one in the
        // arrays. The set records which vertices were touched so the collapse check can be limited
        // to them.
        var modified = new HashSet<int>();
        foreach (var item in edit.Vertices)
        {
            cancel();
            modified.Add(item.Index);
            points[item.Index] = new G.Point2d(
                item.Position.X,
                item.Position.Y);
            if (item.Bulge is { } bulge)
            {
                bulges[item.Index] = bulge;
            }
            if (item.StartWidth is { } startWidth)
            {
                startWidths[item.Index] = startWidth;
            }
            if (item.EndWidth is { } endWidth)
            {
                endWidths[item.Index] = endWidth;
            }
        }
        // Segment i runs from vertex i to vertex i+1. A closed polyline adds the wrap-around
        // segment: with count 4, index 3 pairs with (3+1)%4 = 0.
        int segments = closed ? count : count - 1;
        for (int index = 0; index < segments; index++)
        {
            cancel();
            int next = (index + 1) % count;
            // Only segments touching an edited vertex are tested, so zero-length segments that
            // already existed elsewhere do not block the edit.
            if (
                (modified.Contains(index) || modified.Contains(next)) &&
                points[index].GetDistanceTo(points[next]) < 1e-9
            )
            {
                throw new DomainException(
                    "DEGENERATE_GEOMETRY",
                    "Vertex edit would collapse an adjacent segment.");
            }
        }
        // Each merged vertex is added to a budget created with the limit 8388608. The whole
        // contour, with closure, elevation, normal, thickness and constant width, then goes to the
        // static check, all before any native write.
        var retainedGeometry = new List<object>();
        var topologyBudget = new CadContourBudget344(
            cancel,
            8388608L);
        for (int index = 0; index < count; index++)
        {
            cancel();
            var geometry = (
                new[] { points[index].X, points[index].Y, 0.0 },
                bulges[index],
                startWidths[index],
                endWidths[index]
            );
            topologyBudget.Add(geometry);
            retainedGeometry.Add(geometry);
        }
        CadContourBudget344.Check((
            closed,
            polyline.Elevation,
            new[] { polyline.Normal.X, polyline.Normal.Y, polyline.Normal.Z },
            polyline.Thickness,
            polyline.ConstantWidth,
            retainedGeometry
        ), cancel);

        // Only edited indices are written. Bulge and widths are set only when the item supplied
        // them, so attributes it left out keep their native values.
        foreach (var item in edit.Vertices)
        {
            cancel();
            polyline.SetPointAt(item.Index, points[item.Index]);
            if (item.Bulge is not null)
            {
                polyline.SetBulgeAt(item.Index, bulges[item.Index]);
            }
            if (item.StartWidth is not null)
            {
                polyline.SetStartWidthAt(
                    item.Index,
                    startWidths[item.Index]);
            }
            if (item.EndWidth is not null)
            {
                polyline.SetEndWidthAt(
                    item.Index,
                    endWidths[item.Index]);
            }
        }

        // Writing back must not change the vertex count or closure. Every vertex must then read
        // back within the same tolerances as the merged arrays, including vertices that were not
        // edited.
        if (polyline.NumberOfVertices != count || polyline.Closed != closed)
        {
            throw new DomainException(
                "NATIVE_GEOMETRY_MISMATCH",
                "Vertex setter changed polyline topology.");
        }
        for (int index = 0; index < count; index++)
        {
            cancel();
            if (
                polyline.GetPoint2dAt(index).GetDistanceTo(points[index]) > 1e-7 ||
                System.Math.Abs(
                    polyline.GetBulgeAt(index) - bulges[index]
                ) > 1e-12 ||
                System.Math.Abs(
                    polyline.GetStartWidthAt(index) - startWidths[index]
                ) > 1e-9 ||
                System.Math.Abs(
                    polyline.GetEndWidthAt(index) - endWidths[index]
                ) > 1e-9
            )
            {
                throw new DomainException(
                    "NATIVE_GEOMETRY_MISMATCH",
                    "Vertex setter did not preserve expected positions, bulges and widths.");
            }
        }
    }
}

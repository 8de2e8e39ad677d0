/*
 * Edits a native polyline through an explicit sketch workplane by converting between the
 * polyline's own plane and the frame's local coordinates. Capture reads the polyline into a local
 * shape and validates it. It flips bulge signs when the polyline normal opposes the frame normal.
 * Check runs that capture as a precondition test on any entity. Apply captures the current shape
 * and builds the requested shape for one of four edit kinds. It validates and budget-checks the
 * result, maps each local point back into the polyline's plane, resizes the vertex list, and
 * writes values and closure. It then captures again to confirm the result matches the request and
 * that identity, owner, normal, elevation and thickness were kept.
 */
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using T = Teigha.DatabaseServices;
using G = Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadPolylineWorkplane431
{
    /// <summary>
    /// Returns 1 only when the dot product of the two normals is positive; opposed or perpendicular
    /// normals give -1. Bulge sign is measured against the polyline normal, so seen from the
    /// opposite side an arc's direction reverses and the bulge must be negated.
    /// </summary>
    private static double Orientation(T.Polyline polyline, SketchPlaneSpec frame)
    {
        var normal = DrawingWorkplane.Normal(frame);
        return polyline.Normal.DotProduct(new G.Vector3d(
            normal.X,
            normal.Y,
            normal.Z)) > 0 ? 1 : -1;
    }

    internal static PolylineShape Capture(
        T.Polyline polyline,
        SketchPlaneSpec frame,
        System.Action cancel)
    {
        cancel();
        // Comparing exact types rejects subclasses of Polyline as well as unrelated entities.
        if (
            polyline.GetType() !=
            typeof(T.Polyline)
        )
        {
            throw new DomainException(
                "UNSUPPORTED_ENTITY_TYPE",
                "Framed topology editing requires one exact native Polyline.");
        }
        CadCurveWorkplane.Require(polyline, frame, cancel);
        // Thickness must be finite and within 1e-9 of zero. NaN is tested explicitly because
        // Abs(NaN) > 1e-9 is false and would otherwise pass.
        if (
            double.IsNaN(polyline.Thickness) ||
            double.IsInfinity(polyline.Thickness) ||
            System.Math.Abs(polyline.Thickness) > 1e-9
        )
        {
            throw new DomainException(
                "PLANAR_GEOMETRY_REQUIRED",
                "Framed Polyline topology editing retains a zero-thickness planar root.");
        }

        // One orientation applies to every vertex, so all local bulges are expressed relative to
        // the frame normal rather than the native normal.
        double orientation = Orientation(polyline, frame);
        var values = new List<PolylineShapeVertex>();
        var budget = new CadContourBudget344(
            cancel,
            8388608L);
        for (int index = 0; index < polyline.NumberOfVertices; index++)
        {
            cancel();
            var point = polyline.GetPoint3dAt(index);
            var vertex = new PolylineShapeVertex(
                DrawingWorkplane.Local(
                    frame,
                    new Point3(point.X, point.Y, point.Z)
                ),
                orientation * polyline.GetBulgeAt(index),
                polyline.GetStartWidthAt(index),
                polyline.GetEndWidthAt(index)
            );
            // Each vertex is added to a budget created with the limit 8388608 as it is captured,
            // before the shape as a whole is validated.
            budget.Add(vertex);
            values.Add(vertex);
        }
        var shape = new PolylineShape(
            polyline.Closed,
            values.ToArray()
        );
        PolylineTopologyGeometry.Validate(shape, cancel);
        return shape;
    }

    internal static void Check(
        T.Entity entity,
        SketchPlaneSpec frame,
        System.Action cancel)
    {
        if (
            entity is not T.Polyline polyline ||
            polyline.GetType() !=
            typeof(T.Polyline)
        )
        {
            throw new DomainException(
                "UNSUPPORTED_ENTITY_TYPE",
                "Framed Polyline edits require an exact native Polyline.");
        }
        Capture(polyline, frame, cancel);
    }

    internal static void Apply(
        T.Polyline polyline,
        EditSpec edit,
        System.Action cancel)
    {
        // Frame resolution happens first; without a frame there is no coordinate system for
        // reading or writing, so the edit fails before the polyline is touched.
        var frame =
            PolylineEditFrames431.Frame(edit) ??
            throw new DomainException(
                "INVALID_ARGUMENT",
                "An explicit Polyline workplane is required.");
        var current = Capture(polyline, frame, cancel);
        PolylineShape requested;
        // Sparse vertex edits carry their own per-vertex expectations. The geometry, reverse and
        // corners kinds must first match the complete expected shape, otherwise GEOMETRY_CHANGED
        // is raised.
        switch (edit)
        {
            case PolylineVerticesSpec vertices:
                requested = PolylineSparseGeometry431.Apply(
                    current,
                    vertices.Vertices,
                    cancel
                );
                break;
            case PolylineGeometrySpec geometry:
                PolylineShape expected =
                    geometry.ExpectedGeometry;
                if (!PolylineTopologyGeometry.Equivalent(
                    current,
                    expected,
                    cancel))
                {
                    throw new DomainException(
                        "GEOMETRY_CHANGED",
                        "Polyline differs from complete expected_geometry in the declared workplane.");
                }
                requested = geometry.Geometry;
                break;
            case PolylineReverseSpec reverse:
                expected = reverse.ExpectedGeometry;
                if (!PolylineTopologyGeometry.Equivalent(
                    current,
                    expected,
                    cancel))
                {
                    throw new DomainException(
                        "GEOMETRY_CHANGED",
                        "Polyline differs from complete expected_geometry in the declared workplane.");
                }
                requested = PolylineTopologyGeometry.Reverse(
                    current,
                    cancel
                );
                break;
            case PolylineCornersSpec corners:
                expected = corners.ExpectedGeometry;
                if (!PolylineTopologyGeometry.Equivalent(
                    current,
                    expected,
                    cancel))
                {
                    throw new DomainException(
                        "GEOMETRY_CHANGED",
                        "Polyline differs from complete expected_geometry in the declared workplane.");
                }
                requested = PolylineTopologyGeometry.Corners(
                    current,
                    corners.Corners,
                    cancel
                );
                break;
            default:
                throw new System.InvalidOperationException();
        }
        // The requested shape is validated and budget-checked whichever branch produced it,
        // including geometry supplied directly by the caller.
        PolylineTopologyGeometry.Validate(
            requested,
            cancel
        );
        CadContourBudget344.Check(requested, cancel);
        // These values are recorded before any setter runs; the final comparison uses them to
        // detect a changed root, owner or plane.
        var normal = polyline.Normal;
        double elevation = polyline.Elevation;
        double thickness = polyline.Thickness;
        double orientation = Orientation(polyline, frame);
        var objectId = polyline.ObjectId;
        var ownerId = polyline.OwnerId;
        var points = new G.Point2d[requested.Vertices.Length];
        // WorldToPlane(normal) maps world points into the polyline's plane coordinates, so a point
        // lying in that plane comes out with Z equal to the elevation. Points further than 1e-7
        // from it are rejected instead of projected.
        var transform = G.Matrix3d.WorldToPlane(normal);
        for (int index = 0; index < points.Length; index++)
        {
            cancel();
            var value = requested.Vertices[index];
            var world = DrawingWorkplane.World(frame, value.Position);
            var native = new G.Point3d(
                world.X,
                world.Y,
                world.Z
            ).TransformBy(transform);
            if (
                double.IsNaN(native.X) ||
                double.IsNaN(native.Y) ||
                double.IsNaN(native.Z) ||
                double.IsInfinity(native.X) ||
                double.IsInfinity(native.Y) ||
                double.IsInfinity(native.Z) ||
                System.Math.Abs(native.Z - elevation) > 1e-7
            )
            {
                throw new DomainException(
                    "PLANAR_GEOMETRY_REQUIRED",
                    "Requested point is outside the retained Polyline OCS plane; no projection performed.");
            }
            points[index] = new G.Point2d(
                native.X,
                native.Y
            );
        }
        // The list is resized only at the tail. For example, going from 5 vertices to 3 removes
        // index 4, then index 3. Going from 3 to 5 appends indices 3 and 4 with their requested
        // values and orientation-adjusted bulges.
        while (polyline.NumberOfVertices > requested.Vertices.Length)
        {
            cancel();
            polyline.RemoveVertexAt(
                polyline.NumberOfVertices - 1
            );
        }
        while (polyline.NumberOfVertices < requested.Vertices.Length)
        {
            cancel();
            int index = polyline.NumberOfVertices;
            var value = requested.Vertices[index];
            polyline.AddVertexAt(
                index,
                points[index],
                orientation * value.Bulge,
                value.StartWidth,
                value.EndWidth
            );
        }

        // Sparse vertex edits rewrite only the indices they list. The other kinds leave the set
        // null, which rewrites every vertex.
        var modified = edit is PolylineVerticesSpec vertices2
            ? new HashSet<int>(
                vertices2.Vertices.Select(vertex => vertex.Index)
            )
            : null;
        for (int index = 0; index < points.Length; index++)
        {
            cancel();
            if (modified is null || modified.Contains(index))
            {
                var value = requested.Vertices[index];
                polyline.SetPointAt(index, points[index]);
                polyline.SetBulgeAt(index, orientation * value.Bulge);
                polyline.SetStartWidthAt(index, value.StartWidth);
                polyline.SetEndWidthAt(index, value.EndWidth);
            }
        }
        // Closure is set only after every vertex has been written.
        polyline.Closed = requested.Closed;
        // Verification captures the polyline again, so the type, workplane, thickness and shape
        // validation run once more before the result is compared with the request by equivalence
        // rather than exact equality.
        if (
            polyline.ObjectId != objectId ||
            polyline.OwnerId != ownerId ||
            polyline.Normal != normal ||
            polyline.Elevation != elevation ||
            polyline.Thickness != thickness ||
            !PolylineTopologyGeometry.Equivalent(
                Capture(polyline, frame, cancel),
                requested,
                cancel
            )
        )
        {
            throw new DomainException(
                "NATIVE_GEOMETRY_MISMATCH",
                "Polyline setters failed the requested local geometry or changed the retained native root/plane.");
        }
    }
}

/*
 * Classifies a 3D coordinate against a Circle or a closed straight-sided Polyline. It validates
 * the boundary first and returns "outside" at once when the point lies beyond the curve's extents.
 * Otherwise it builds a temporary native region from a detached copy and asks that region's single
 * B-rep face for point containment. The check callback runs between steps and inside every loop.
 * The clone, region collection, B-rep, faces and containment result are disposed through using or
 * finally blocks.
 */
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Deterministically classifies a plan coordinate in one closed planar boundary.</summary>
internal static class CadPointContainment
{
    internal static string Read(Curve source, double[] coordinates, System.Action check,
        SketchPlaneSpec? workplane = null)
    {
        // The comparison is exact, with no tolerance. Only a normal of exactly (0,0,1) or (0,0,-1)
        // passes, so (0,0,0.9999999) is rejected.
        static bool Normal(Vector3d u) => u.X == 0 && u.Y == 0 && System.Math.Abs(u.Z) == 1;
        // The localized point is discarded. The call only puts the coordinates through the
        // workplane's own conversion before the curve is checked against that workplane.
        if (workplane is not null)
            _ = DrawingWorkplane.Local(workplane,
                new Point3(coordinates[0], coordinates[1], coordinates[2]));
        if (workplane is not null) CadCurveWorkplane.Require(source, workplane, check);
        if (source is Circle circle)
        {
            if (workplane is null && (circle.Center.Z != 0 || !Normal(circle.Normal)))
                throw new DomainException("PLANAR_GEOMETRY_REQUIRED",
                    "Containment requires a WCS XY/Z0 contour.");
            if (!double.IsFinite(circle.Radius) || circle.Radius <= 0)
                throw new DomainException("DEGENERATE_GEOMETRY",
                    "Containment requires a positive-radius circle.");
        }
        else if (source is Polyline polyline)
        {
            if (workplane is null && (polyline.Elevation != 0 || !Normal(polyline.Normal)))
                throw new DomainException("PLANAR_GEOMETRY_REQUIRED",
                    "Containment requires a WCS XY/Z0 contour.");
            if (!polyline.Closed)
                throw new DomainException("CLOSED_BOUNDARY_REQUIRED", "Containment requires a closed polyline.");
            if (polyline.NumberOfVertices < 3)
                throw new DomainException("ANALYSIS_LIMIT_EXCEEDED", "Containment requires at least three straight polyline vertices.");
            var vertices = new System.Collections.Generic.List<Point2>();
            // Each vertex is added to a capacity counter created with a limit of 8 * 1024 * 1024
            // before it is kept, bounding work on very large polylines.
            var capacity = new SerializedCapacity357(8 * 1024 * 1024L, check);
            for (var index = 0; index < polyline.NumberOfVertices; index++)
            {
                check();
                // A nonzero bulge marks an arc segment, which neither the straight-edge polygon
                // validation nor the region path here accepts.
                if (polyline.GetBulgeAt(index) != 0)
                    throw new DomainException("UNSUPPORTED_BOUNDARY",
                        "Containment initially supports straight polyline segments only.");
                var point = polyline.GetPoint2dAt(index);
                var current = new Point2(point.X, point.Y);
                capacity.Add(current);
                vertices.Add(current);
            }
            // Vertices keep the polyline's own order, so validation sees the same ring that the
            // region will be built from.
            SimplePolygonValidation.Validate(vertices.ToArray(), "boundary", check);
        }
        else throw new DomainException("UNSUPPORTED_ENTITY_TYPE",
            "Containment supports a native Circle or a simple closed straight Polyline.");

        check();
        var bounds = source.GeometricExtents;
        check();
        // This is a cheap rejection: a point beyond the curve's geometric extents is classified as
        // outside without creating any native region.
        if (NanoCAD.Contracts.PointContainment.OutsideNativeBounds(
                coordinates,
                new[] { bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z },
                new[] { bounds.MaxPoint.X, bounds.MaxPoint.Y, bounds.MaxPoint.Z }))
            return "outside";
        // The region is built from a clone, so the database-resident source is never passed to
        // region creation. A null ObjectId confirms that the copy belongs to no database.
        using var clone = source.Clone() as System.IDisposable;
        if (clone is not Curve detached || detached.GetType() != source.GetType() ||
            !detached.ObjectId.IsNull)
            throw new DomainException("NATIVE_CONTAINMENT_MISMATCH",
                "Containment requires an owned detached boundary copy.");
        var collection = new DBObjectCollection();
        try
        {
            collection.Add(detached);
            using var regions = Region.CreateFromCurves(collection);
            try
            {
                check();
                if (regions.Count != 1 || regions[0] is not Region region ||
                    !region.ObjectId.IsNull)
                    throw new DomainException("NATIVE_CONTAINMENT_MISMATCH",
                        "Expected exactly one temporary native region.");
                using var brep = new Brep(region);
                var faces = 0;
                string? result = null;
                foreach (var face in brep.Faces)
                {
                    using var owned = face;
                    check();
                    // The counter is incremented for each face, so a second face throws
                    // immediately. The check after the loop covers the zero-face case.
                    if (++faces != 1)
                        throw new DomainException("NATIVE_CONTAINMENT_MISMATCH", "Expected exactly one region face.");
                    var containment = owned.GetPointContainment(
                        new Point3d(coordinates[0], coordinates[1], coordinates[2]),
                        out var point);
                    try
                    {
                        // The final label comes from the string form of the native containment
                        // value, together with whether the returned containment entity was null or
                        // empty.
                        check(); result = NanoCAD.Contracts.PointContainment.Classify(point.ToString(),
                            containment == null || containment.IsNull);
                    } finally { containment?.Dispose(); }
                }
                if (faces != 1 || result is null)
                    throw new DomainException("NATIVE_CONTAINMENT_MISMATCH", "Native region has no face.");
                return result;
            }
            finally { foreach (DBObject item in regions) item.Dispose(); }
        }
        finally { collection.Dispose(); }
    }
}

/*
 * Reads every item of a native planar sketch and turns it into nested anonymous objects for
 * output. Lines, circular arcs, splines, ellipses and polylines are serialized; any other geometry
 * type is still listed but marked unsupported, and the sketch-level completeness flag is cleared.
 * The caller's budget callback runs before each stage, entity and polyline segment, so the caller
 * can stop a long read. An optional account callback sees each finished entity. Native geometry
 * objects are disposed in a finally block once the result is built or an exception escapes.
 */
namespace NanoCADBridge;

using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

internal static class SketchGeometryReader
{
    /// <summary>
    /// The account callback is optional; when it is null, polyline segments are not charged to a
    /// ModelInventoryBudget and finished entities are not reported.
    /// </summary>
    internal static object Read(PlanarSketch sketch, Action budget, Action<object>? account = null)
    {
        budget();
        var geometry = sketch.GetAllItemsGeometry(false);
        // A null geometry map is treated as an error rather than an empty sketch, so a failed
        // native read cannot look like a sketch with no elements.
        if (geometry is null)
        {
            throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "Native sketch geometry is unavailable; no empty-sketch claim is made.");
        }

        // The try block ensures the native geometry values are disposed on every path, including
        // the DomainException throws below.
        try
        {
            budget();
            // The frame is found by mapping the sketch origin and the points (1,0,0) and (0,1,0)
            // into world space; the differences are per-unit steps, whose length is not assumed to
            // be 1.
            var origin = sketch.TransformPointSketchToWorld(Point3d.Origin);
            var xWorld = sketch.TransformPointSketchToWorld(new Point3d(1, 0, 0)) - origin;
            var yWorld = sketch.TransformPointSketchToWorld(new Point3d(0, 1, 0)) - origin;
            // The cross product of the two steps gives the plane normal; for example, steps
            // (1,0,0) and (0,1,0) give (0,0,1) with magnitude 1.
            var cross = new Vector3d(
                xWorld.Y * yWorld.Z - xWorld.Z * yWorld.Y,
                xWorld.Z * yWorld.X - xWorld.X * yWorld.Z,
                xWorld.X * yWorld.Y - xWorld.Y * yWorld.X);
            var magnitude = Math.Sqrt(cross.X * cross.X + cross.Y * cross.Y + cross.Z * cross.Z);
            // Parallel or zero-length steps give a magnitude near 0, and NaN or infinity fail
            // IsFinite; either case stops the read before the division that normalizes the normal.
            if (!double.IsFinite(magnitude) || magnitude < 1.0e-12)
            {
                throw new DomainException("SKETCH_FRAME_UNAVAILABLE", "Native sketch coordinates did not provide a finite plane basis.");
            }

            var transform = new
            {
                origin_wcs = Point(origin),
                x_step_wcs = Vector(xWorld),
                y_step_wcs = Vector(yWorld),
                plane_normal_wcs = Vector(new Vector3d(cross.X / magnitude, cross.Y / magnitude, cross.Z / magnitude)),
                unit_conversion = "native_sketch_coordinates_to_WCS_steps_not_assumed_unit_axes"
            };

            budget();
            var entities = new List<object>();
            var complete = true;
            // Ordering by the ordinal key string makes the element order the same on every run,
            // whatever order the native map returns.
            foreach (var pair in geometry.OrderBy(static pair => pair.Key.ToString(), StringComparer.Ordinal))
            {
                budget();
                if (pair.Key.IsNull)
                {
                    throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Sketch geometry has an empty element identity.");
                }

                // The value stays null for any geometry type not matched below, which marks the
                // entity unsupported and clears complete.
                object? value = null;
                if (pair.Value?.GeometryType == EntGeomType.kLineSeg)
                {
                    // Each extracted curve is disposed by using as soon as it has been serialized.
                    using var line = pair.Value.LineSeg;
                    value = Line(line);
                }
                else if (pair.Value?.GeometryType == EntGeomType.kCircArc)
                {
                    using var arc = pair.Value.CircArc;
                    value = Arc(arc);
                }
                else if (pair.Value?.GeometryType == EntGeomType.kNurbCurve)
                {
                    using var nurb = pair.Value.Nurb;
                    value = NativeSketchCurveGeometry445.Spline(nurb, budget);
                }
                else if (pair.Value?.GeometryType == EntGeomType.kEllipArc)
                {
                    using var ellipse = pair.Value.EllipArc;
                    value = NativeSketchCurveGeometry445.Ellipse(ellipse, budget);
                }
                else if (pair.Value?.GeometryType == EntGeomType.kPolyline3d)
                {
                    using var polyline = pair.Value.Polyline;
                    using var segments = polyline.Segments;
                    var count = segments.Count;
                    // A negative count is rejected before the loop, which compares it with an
                    // unsigned index.
                    if (count < 0) throw new DomainException("ANALYSIS_LIMIT_EXCEEDED", "Native polyline returned an invalid segment count.");
                    var serialized = new List<object>();
                    // The inventory charges each segment record as the polyline grows, so nested
                    // segment data counts against the budget before the whole entity is charged.
                    var inventory = account is null ? null : new ModelInventoryBudget(budget);
                    var polylineComplete = true;
                    for (var segmentIndex = 0U; segmentIndex < count; segmentIndex++)
                    {
                        budget();
                        var type = segments.SegType(segmentIndex);
                        object? segmentValue = null;
                        if (type == SegPlType.kLineSeg) { using var segment = segments.GetLineSegAt(segmentIndex); segmentValue = Line(segment); }
                    else if (type == SegPlType.kArcSeg) { using var segment = segments.GetArcSegAt(segmentIndex); segmentValue = Arc(segment); }
                    else if (type == SegPlType.kNurbSeg) { using var segment = segments.GetNurbSegAt(segmentIndex); segmentValue = NativeSketchCurveGeometry445.Spline(segment, budget); }
                    else if (type == SegPlType.kEllipsSeg) { using var segment = segments.GetEllipsSegAt(segmentIndex); segmentValue = NativeSketchCurveGeometry445.Ellipse(segment, budget); }
                        // Segments of an unknown type are still listed, with their index and
                        // native type name, so the segment order stays intact.
                        if (segmentValue is null) polylineComplete = false;
                        // Account as a growing polyline subtree. Charging only the
                        // final entity would omit inventory accumulated by the
                        // nested segment list and by earlier polyline entities.
                        var accounted = new { index = segmentIndex, native_segment_type = type.ToString(), status = segmentValue is null ? "unsupported_geometry" : "read", geometry = segmentValue, unavailable_reason = segmentValue is null ? "native_segment_type_not_yet_serialized" : (string?)null };
                        inventory?.Add(accounted);
                        serialized.Add(accounted);
                    }
                    // One unsupported segment also clears the sketch-wide completeness flag.
                    if (!polylineComplete) complete = false;
                    value = new { kind = "polyline", closed = polyline.IsClosed(), segments = serialized, geometry_details_complete = polylineComplete, segment_geometry_order_semantics = "geometry_order_only_not_constraint_subentity_identity" };
                }
                // This covers an unknown top-level type; polylines have already cleared the flag
                // for unsupported segments.
                if (value is null) complete = false;
                var entity = new { element_id = pair.Key.ToString(), native_geometry_type = pair.Value?.GetType().FullName, geometry_type = pair.Value?.GeometryType.ToString(), status = value is null ? "unsupported_geometry" : "read", geometry = value, unavailable_reason = value is null ? "native_geometry_type_not_yet_serialized" : null };
                // The entity is reported to the account callback before it is added to the result
                // list.
                account?.Invoke(entity);
                entities.Add(entity);
            }

            return new
            {
                kind = "sketch", sketch_id = sketch.ID.ToString(), coordinate_system = "WCS", units = "drawing_units",
                frame = transform, revision = "bridge_document_revision", geometry_details_complete = complete, elements = entities,
                operation_type = "not_read_or_evaluated"
            };
        }
        finally
        {
            // Values are de-duplicated by reference, so a native object shared by several keys is
            // disposed only once.
            foreach (var disposable in geometry.Values.Distinct<object>(ReferenceEqualityComparer.Instance).OfType<IDisposable>())
            {
                disposable.Dispose();
            }
        }
    }

    internal static object Line(LineSeg3d line) => new { kind = "line", start = Point(line.StartPoint), end = Point(line.EndPoint) };
    /// <summary>
    /// Radius and angles pass through Finite; the angles are copied as radians, unchanged.
    /// </summary>
    internal static object Arc(CircArc3d arc) => new { kind = "circular_arc", center = Point(arc.Center), radius = Finite(arc.Radius), normal = Vector(arc.Normal), reference_direction = Vector(arc.RefVector), start_angle = Finite(arc.StartAng), end_angle = Finite(arc.EndAng), angle_unit = "radians" };

    private static double Finite(double value)
    {
        // A single NaN or infinite coordinate aborts the whole sketch read rather than producing
        // partial output.
        if (!double.IsFinite(value)) throw new DomainException("INVALID_GEOMETRY", "Non-finite sketch geometry.");
        return value;
    }

    /// <summary>
    /// Point and Vector copy each coordinate into a new array, so the result does not hold the
    /// native structs.
    /// </summary>
    private static double[] Point(Point3d point) => new[] { Finite(point.X), Finite(point.Y), Finite(point.Z) };
    private static double[] Vector(Vector3d vector) => new[] { Finite(vector.X), Finite(vector.Y), Finite(vector.Z) };
}

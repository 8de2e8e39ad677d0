/*
 * Runs one geometry-analysis request against the open drawing and returns an anonymous result
 * object. Read first hands the request to a specialized reader when the arguments carry stations,
 * a boundary trace, a section, a solid measurement or one of the matching modes. Otherwise it
 * resolves each requested handle to a top-level Model Space curve, checks its type and shape, and
 * reads ellipses and splines up front. The containment, relations, distance and intersections
 * modes then work on the first one or two curves, and any other mode measures every curve. Emitted
 * output is charged to one shared capacity budget, and cancellation is checked between steps.
 */
using System.Globalization;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class GeometryAnalyzer
{
    /// <summary>
    /// The branches below are tried in order and the first match wins, so a request that sets both
    /// Stations and Section is handled only as a stations request.
    /// </summary>
    public static object Read(GeometryAnalysisArguments args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, CancellationToken cancellationToken)
    {
        // Helpers receive this local function so they observe the same cancellation token.
        void Check() => cancellationToken.ThrowIfCancellationRequested();
        // A reference combines the bridge instance, the document id and the normalized handle text
        // of the curve.
        EntityRef EntityOf(Curve c) => new EntityRef(instance, state.Id, Validation.NormalizeHandle(c.Handle.ToString()));
        string HandleOf(Curve c) => EntityOf(c).handle;
        if (args.Stations != null) return CadCurveStations.Read(args, state, transaction, instance, Check);
        if (args.BoundaryTrace is { } boundaryTrace) return CadBoundaryTrace408.Read(args.Read, boundaryTrace, state, transaction, Check);
        if (args.Section != null) return CadSolidSectionAnalysis.Read(args, state, transaction, modelId, instance, cancellationToken);
        if (args.Mode == "loft_guide_contacts") return CadLoftGuideContacts.Read(args, state, transaction, modelId, instance, Check);
        if (args.Mode == "selected_contours") return CadSelectedContours.Read(args, state, transaction, modelId, Check);
        if (args.SolidMeasurement != null) return CadSolidMeasurement409.Read(args, state, transaction, modelId, instance, cancellationToken);
        if (SolidGeometryAnalysisValidation.Handles(args.Mode)) return CadSolidAnalysis.Read(args, state, transaction, modelId, instance, cancellationToken);
        var document = state.Document;
        var curves = new List<Curve>();
        // This output budget is shared by Emit, which adds intersection points, and by the metrics
        // loop, which adds whole measurements.
        var outputCapacity = new SerializedCapacity357(237568L, Check);
        // Converts a point through the finite-number check and charges the result to the output
        // budget before returning it.
        double[] Emit(Point3d p)
        {
            Check();
            var value = Point(p);
            outputCapacity.Add(value);
            return value;
        }
        // Keys are compared by reference, so a lookup finds only the exact curve object that was
        // added here.
        var splines = new Dictionary<Curve, SplineGeometry>(ReferenceEqualityComparer.Instance);
        foreach (var handle in args.Read.Handles)
        {
            Check();
            // Handles are hexadecimal text. For example, "1A" parses to 26 before the drawing is
            // searched.
            var raw = ulong.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (!document.Database.TryGetObjectId(new Handle((long)raw), out var id) || id.IsNull || !id.IsValid)
                throw new DomainException("OBJECT_NOT_FOUND", "Analysis handle was not found.", false, new { handle });
            if (id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("OBJECT_ERASED", "Analysis object has been erased.", false, new { handle });
            // The object is opened read-only. A non-entity becomes null and is reported as out of
            // scope, together with entities whose owner is not the Model Space record.
            var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity is null || entity.OwnerId != modelId)
                throw new DomainException("OUT_OF_SCOPE", "Analysis requires top-level Model Space curves.", false, new { handle });
            // Types are compared exactly, so a subclass of a supported curve type is rejected.
            if (entity.GetType() != typeof(Line) && entity.GetType() != typeof(Circle) && entity.GetType() != typeof(Arc) &&
                entity.GetType() != typeof(Polyline) && entity.GetType() != typeof(Ellipse) && entity.GetType() != typeof(Spline))
                throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Analysis supports native Line, Circle, Arc, Ellipse, bounded Spline and lightweight Polyline.", false, new { handle });
            // Containment narrows input to circles and polylines. An explicit workplane excludes
            // ellipses and splines in every mode.
            if ((args.Mode == "containment" && entity is not Circle and not Polyline) ||
                (args.Workplane is not null && entity is not (Line or Circle or Arc or Polyline)))
                throw new DomainException("UNSUPPORTED_ENTITY_TYPE", args.Mode == "containment" ? "Containment supports Circle or simple closed straight Polyline." : "Explicit-plane analysis supports native Line/Circle/Arc/Polyline only.", false, null);
            // Outside metrics mode the ellipse is read here, so a failure in the reader stops the
            // request before any result is built. The value itself is not kept.
            if (entity is Ellipse ellipse && args.Mode != "metrics") CadEllipseReader.Read(ellipse, Check);
            if (entity is Spline acceptedSpline && args.Mode != "metrics")
            {
                // The spline geometry is checked against the mode and cached, so relations and
                // distance can reuse it without reading the spline again.
                var geometry = CadSplineReader.Read(acceptedSpline, Check);
                SplineVerification.RequirePairScope(geometry, args.Mode);
                splines.Add(acceptedSpline, geometry);
            }
            // A polyline needs at least two vertices to have any measurable extent.
            if (entity is Polyline polyline && polyline.NumberOfVertices < 2)
                throw new DomainException("ANALYSIS_LIMIT_EXCEEDED", "Each polyline requires at least two vertices.", false, new { handle });
            if (entity is Line line && line.Length == 0.0)
                throw new DomainException("DEGENERATE_GEOMETRY", "A zero-length line has no curve direction.", false, new { handle });
            curves.Add((Curve)entity);
        }
        // The unit value is the integer value of the drawing's Insunits enum, reported next to its
        // name.
        var units = document.Database.Insunits;
        var unit = new { name = units.ToString(), value = (int)document.Database.Insunits };
        if (args.Mode == "containment")
        {
            // Containment tests only the first curve. The null-forgiving operator assumes a point
            // was supplied.
            var containment = CadPointContainment.Read(curves[0], args.Point!, Check, args.Workplane);
            Check();
            return new { mode = args.Mode, coordinate_system = "WCS", units = unit, solver = "native_bounds_and_brep", boundary = EntityOf(curves[0]), point = args.Point!, classification = containment, method = "native_bounds_then_brep_face", tolerance_policy = "native_kernel_with_conservative_bounds_exclusion", result_scope = args.Workplane is null ? "single_simple_contour_in_WCS_XY_Z0" : "single_simple_contour_in_explicit_workplane" };
        }
        if (args.Mode == "relations")
        {
            // Each spline operand is passed with its cached geometry, and a non-spline operand
            // gets null.
            var result = CadCurveRelations.Read(curves[0], curves[1], Check, splines.GetValueOrDefault(curves[0]), splines.GetValueOrDefault(curves[1]), args.Workplane);
            Check();
            return new
            {
                mode = args.Mode,
                coordinate_system = "WCS",
                units = unit,
                solver = "native_kernel",
                first = EntityOf(curves[0]),
                second = EntityOf(curves[1]),
                points = result.Intersections,
                overlaps = result.Overlaps,
                overlap_evaluated = true,
                result_scope = args.Workplane is null ? "finite_curves_in_WCS_XY_Z0" : "finite_curves_in_explicit_workplane",
                warning = "Native kernel tolerance is used. Overlap intervals have positive length; no containment or simple-boundary classification is performed."
            };
        }
        if (args.Mode == "distance")
        {
            // The flag is set when any cached spline geometry is marked closed, and it selects the
            // segment-based measurement over the native one.
            var hasLinearSpline = splines.Values.Any(static s => s.closed);
            var measured = hasLinearSpline ? CadLinearSplineDistance.Read(curves[0], curves[1], splines, Check) : CadCurveDistance.Read(curves[0], curves[1], Check);
            Check();
            // The solver label is chosen in order: an arc makes it analytic_segment_arc, otherwise
            // a circle makes it analytic_segment_circle, otherwise analytic_finite_segments.
            // Without the flag it is native_kernel.
            var combinesAnalyticAndSampled = hasLinearSpline && curves.Any(static c => c is Arc);
            var usesAnalyticCircle = hasLinearSpline && curves.Any(static c => c is Circle);
            return new
            {
                mode = args.Mode,
                coordinate_system = "WCS",
                units = unit,
                solver = combinesAnalyticAndSampled ? "analytic_segment_arc" : usesAnalyticCircle ? "analytic_segment_circle" : hasLinearSpline ? "analytic_finite_segments" : "native_kernel",
                first = EntityOf(curves[0]),
                second = EntityOf(curves[1]),
                first_point = measured.First,
                second_point = measured.Second,
                distance = measured.Distance,
                result_scope = "minimum_euclidean_distance_between_finite_curves",
                overlap_evaluated = false,
                warning = hasLinearSpline ? "All actual finite segments are checked against the other segments, exact circle or finite arc, without curve approximation. Closest points may be nonunique; zero distance does not classify overlap. No extension or projection out of WCS XY/Z0." : "The closest pair need not be unique. Zero distance does not classify overlap. Native kernel tolerance is used; curves are not extended or projected."
            };
        }
        // The collection is disposed when the using block ends, so the points are copied with
        // ToArray inside the block, before that happens.
        if (args.Mode == "intersections")
            using (var native = new Point3dCollection()) 
            {
                // OnBothOperands keeps only points that lie on both curves as drawn, with no
                // extension of either curve.
                curves[0].IntersectWith(curves[1], Intersect.OnBothOperands, native, IntPtr.Zero, IntPtr.Zero);
                Check();
                return new
                {
                    mode = args.Mode,
                    coordinate_system = "WCS",
                    units = unit,
                    solver = "native_kernel",
                    first = EntityOf(curves[0]),
                    second = EntityOf(curves[1]),
                    points = native.Cast<Point3d>().Select(Emit).ToArray(),
                    result_scope = "isolated_points_on_both_finite_curves",
                    overlap_evaluated = false,
                    warning = "An empty point list does not rule out coincident or overlapping curves. Native kernel tolerance is used; curves are not extended or projected."
                };
            }
        // This is the metrics path, which any mode not handled above reaches.
        var measurements = new List<object>();
        bool hasLinearSplineMetric = false, truncated = false;
        foreach (var curve in curves)
        {
            try
            {
                Check();
                // Metrics mode skipped the spline read during validation, so the spline is read
                // here.
                var linearGeometry = curve is Spline spline ? CadSplineReader.Read(spline, Check) : null;
                // A null result means no analytic metric applies, and the native length, bounds
                // and area are used instead.
                var linear = linearGeometry is null ? null : LinearSplineMetrics.TryCalculate(linearGeometry);
                hasLinearSplineMetric |= linear is not null;
                var length = linear?.Length ?? curve switch
                {
                    Line line => line.Length,
                    Circle circle => circle.Circumference,
                    Arc arc => arc.Length,
                    Polyline polyline => polyline.Length,
                    Ellipse ellipse => CadEllipseReader.Length(ellipse, Check),
                    Spline native => CadSplineReader.Length(native, linearGeometry, Check),
                    _ => throw new InvalidOperationException()
                };
                // Circles are always closed, and polylines and ellipses use their own flags.
                // Splines follow their read geometry, while lines and arcs are never closed.
                var closed = curve switch { Circle => true, Polyline polyline => polyline.Closed, Ellipse ellipse => ellipse.Closed, _ => linearGeometry?.closed == true };
                // Analytic splines use their computed min and max corners. Other curves use the
                // native geometric extents.
                var box = linear is null ? curve.GeometricExtents : new Extents3d(new Point3d(linear.Min), new Point3d(linear.Max));
                object? nearest = null;
                if (args.Point is { } sample)
                {
                    var point = new Point3d(sample[0], sample[1], sample[2]);
                    // Passing false keeps the closest point on the finite curve rather than on an
                    // extension of it.
                    var closest = curve.GetClosestPointTo(point, false);
                    nearest = new { point = Point(closest), distance = Number(point.DistanceTo(closest)) };
                }
                // Area is the analytic spline area when one was computed. Otherwise the native
                // area is given only for closed non-spline curves, and null in all other cases.
                var measurement = new
                {
                    @ref = EntityOf(curve),
                    type = curve.GetType().Name,
                    length = Number(length),
                    closed,
                    area = linear?.Area ?? (closed && linearGeometry is null ? Number(curve.Area) : (double?)null),
                    area_source = linear?.Area is not null ? "analytic_degree1_simple_xy_polygon" : closed && linearGeometry is null ? "native_kernel" : "unavailable",
                    bounds = new { min = Point(box.MinPoint), max = Point(box.MaxPoint) },
                    nearest,
                    metric_source = linear is null ? "native_kernel" : "analytic_degree1_nurbs_length_and_bounds"
                };
                // The measurement is charged to the budget before it is appended, so a limit error
                // at this step leaves it out of the list.
                outputCapacity.Add(measurement);
                measurements.Add(measurement);
            }
            catch (DomainException ex) when (ex.Error.code == "ANALYSIS_LIMIT_EXCEEDED" && measurements.Count > 0)
            {
                // A limit error counts as truncation only after at least one curve has been
                // measured. A limit error on the first curve propagates instead. For example, if
                // three curves are requested and the limit is hit on the third, two measurements
                // are returned.
                truncated = true; break;
            }
        }
        // The remaining handles are the curves after the measured ones. In the three-curve example
        // that is the third curve's handle.
        return new
        {
            mode = args.Mode,
            coordinate_system = "WCS",
            units = unit,
            solver = hasLinearSplineMetric ? "native_kernel_with_analytic_linear_spline_metrics" : "native_kernel",
            measurements,
            complete = !truncated,
            remaining_handles = truncated ? curves.Skip(measurements.Count).Select(HandleOf).ToArray() : Array.Empty<string>(),
            area_scope = "native_area_for_other_closed_curves;_analytic_area_for_simple_closed_degree1_xy_spline;_other_spline_area_unavailable",
            distance_scope = "euclidean_distance_from_point_to_finite_curve"
        };
    }
    /// <summary>
    /// Rejects NaN and both infinities, so no non-finite number reaches the serialized output.
    /// </summary>
    static double Number(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Native analysis returned a non-finite number.");
    /// <summary>
    /// Each coordinate goes through the same finite check, so the point becomes a plain
    /// three-element array.
    /// </summary>
    static double[] Point(Point3d value) => new[] { Number(value.X), Number(value.Y), Number(value.Z) };
}

/*
 * Checks that the native curves chosen as a Hatch's outer loop and holes form valid, separate
 * closed loops, and turns them into contract boundary geometry. Validate passes each source group
 * to CaptureGroup: one source goes to Capture (Polyline, Circle, full Ellipse or Spline), and two
 * or more form a Line/Arc chain that Orient puts head to tail. Each captured Boundary owns
 * temporary native segments, which Relate intersects pairwise to reject crossings and overlaps.
 * Contains then classifies witness points against temporary Regions, so the first group encloses
 * every hole and no hole contains another. Native segments are disposed whatever the outcome; only
 * the contract geometry is returned.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NativeGeometry = Teigha.Geometry;
using SegmentType = Teigha.DatabaseServices.SegmentType;

namespace NanoCADBridge;

internal static partial class CadHatchAssociationTopology362
{
    /// <summary>
    /// Const aliases let the segment check use an `is ... or ...` constant pattern, which needs
    /// compile-time constants rather than the enum members written through a variable.
    /// </summary>
    private const SegmentType NativeLineSegment = SegmentType.Line;
    private const SegmentType NativeArcSegment = SegmentType.Arc;

    /// <summary>
    /// Returns the value unchanged after requiring it to be finite and no larger than 1e9 in
    /// magnitude, so it can wrap a coordinate inline. NaN, infinities and 2e9 are rejected.
    /// </summary>
    private static double Number(double value)
    {
        CadHatchBoundaryState349.Need(
            double.IsFinite(value) && Math.Abs(value) <= 1e9d,
            "INVALID_GEOMETRY",
            "Boundary geometry must be finite within +/-1e9.");
        return value;
    }

    /// <summary>
    /// Tolerant equality for plane heights: 5.000000005 against 5 passes, 5.00000002 fails, and NaN
    /// or infinity always fails.
    /// </summary>
    private static bool Plane(double actual, double expected) =>
        double.IsFinite(actual) && Math.Abs(actual - expected) <= 1e-8d;

    /// <summary>
    /// Maps a world point into the Hatch's plane coordinates with the WorldToPlane transform and
    /// keeps only the validated X and Y; the caller checks Z separately where it matters.
    /// </summary>
    private static Point2d Ocs(Point3d value, Matrix3d transform)
    {
        Point3d native = value.TransformBy(transform);
        return new(Number(native.X), Number(native.Y));
    }

    /// <summary>
    /// Converts an ellipse axis into a unit direction in the Hatch plane, for example (3, 4)
    /// becomes (0.6, 0.8).
    /// </summary>
    private static Vector2d Axis(Vector3d value, Matrix3d transform)
    {
        Vector3d native = value.TransformBy(transform);
        // Called only to validate X and Y; the returned values are not needed.
        Number(native.X); Number(native.Y);
        CadHatchBoundaryState349.Need(
            native.Length > 0.0,
            "INVALID_GEOMETRY",
            "Native ellipse axis is degenerate.");
        return new Vector2d(native.X, native.Y).GetNormal();
    }

    /// <summary>
    /// Guards every native segment before it is used for intersection: the parameter interval must
    /// be bounded, finite and increasing, and the measured length must exceed the global point
    /// tolerance, which rejects zero-length or unbounded curves.
    /// </summary>
    private static void Range(Curve3d curve)
    {
        using NativeGeometry.Interval native = curve.GetInterval();
        CadHatchBoundaryState349.Need(
            native.IsBounded && double.IsFinite(native.LowerBound)
            && double.IsFinite(native.UpperBound) && native.UpperBound > native.LowerBound,
            "INVALID_GEOMETRY",
            "Boundary needs finite increasing native curve intervals.");
        double length = curve.GetLength(
            native.LowerBound,
            native.UpperBound,
            NativeGeometry.Tolerance.Global.EqualPoint);
        CadHatchBoundaryState349.Need(
            double.IsFinite(length) && length > NativeGeometry.Tolerance.Global.EqualPoint,
            "INVALID_GEOMETRY",
            "Native boundary segment has no finite physical length.");
    }

    /// <summary>
    /// Captures a group holding exactly one source. The entity's exact runtime type selects the
    /// branch, so subclasses of Polyline, Circle, Ellipse or Spline fall through to the final
    /// rejection, as does a lone Line or Arc.
    /// </summary>
    private static Boundary Capture(
        Entity entity,
        Hatch hatch,
        Action cancel,
        ModelInventoryBudget budget,
        IReadOnlyDictionary<Entity, Entity>? observationSources = null)
    {
        // Curves with fields are refused here before any native geometry is created, so the
        // failure has nothing to release.
        CadHatchBoundaryState349.Need(entity is Curve && !((DBObject)entity).HasFields,
            "UNSUPPORTED_HATCH_BOUNDARY", "Native curve fields require their owning adapter.");
        Curve curve = (Curve)entity;
        string handle = NanoCAD.Contracts.Validation.NormalizeHandle(
            SourceIdentity(curve, hatch, observationSources).Handle.ToString());
        // World-to-plane transform for the Hatch normal; a transformed point's Z is what gets
        // compared with the Hatch elevation.
        Matrix3d transform = Matrix3d.WorldToPlane(hatch.Normal);
        Boundary? captured = null;
        try
        {
            // A Polyline is accepted only when it is closed, has at least two vertices, no
            // thickness or constant width, the Hatch's exact normal and its elevation.
            if (entity.GetType() == typeof(Polyline) && entity is Polyline polyline)
            {
                CadHatchBoundaryState349.Need(
                    polyline.Closed && polyline.NumberOfVertices >= 2
                    && polyline.Thickness == 0.0 && polyline.ConstantWidth == 0.0
                    && polyline.Normal == hatch.Normal
                    && Plane(polyline.Elevation, hatch.Elevation),
                    "UNSUPPORTED_HATCH_BOUNDARY",
                    "Use a closed zero-width native Polyline in the Hatch's exact retained OCS plane.");
                List<CadHatchAssociationGeometry362.Vertex> vertices = [];
                List<CadHatchAssociationGeometry362.Edge> edges = [];
                // Placeholder owner with empty vertex and edge lists, created before the loop so
                // each native segment made inside it has an owner that the catch block can dispose
                // if a later vertex fails.
                captured = new(polyline, new(
                    handle,
                    "Polyline",
                    [],
                    [],
                    null,
                    null), polyline.StartPoint);
                for (int index = 0; index < polyline.NumberOfVertices; index++)
                {
                    // Cancellation is polled once per vertex, since vertex count is unbounded.
                    cancel();
                    CadHatchBoundaryState349.Need(
                        polyline.GetStartWidthAt(index) == 0.0 && polyline.GetEndWidthAt(index) == 0.0,
                        "UNSUPPORTED_HATCH_BOUNDARY",
                        "Wide Polyline source segments require their adapter.");
                    Point2d point = polyline.GetPoint2dAt(index);
                    CadHatchAssociationGeometry362.Vertex vertex = new(
                        new Point2d(Number(point.X), Number(point.Y)),
                        CadHatchEditingReader.Number(polyline.GetBulgeAt(index)));
                    // Each vertex is charged to the shared budget before it is kept, so the
                    // inventory limit applies across all groups of one Validate call.
                    budget.Add(vertex);
                    vertices.Add(vertex);
                    SegmentType segment = polyline.GetSegmentType(index);
                    CadHatchBoundaryState349.Need(
                        segment is NativeLineSegment or NativeArcSegment,
                        "INVALID_GEOMETRY",
                        "Closed Polyline contains a coincident/empty/point segment.");
                    Curve3d native = segment == NativeLineSegment
                        ? polyline.GetLineSegmentAt(index)
                        : polyline.GetArcSegmentAt(index);
                    // The segment is stored before Range checks it; if Range throws, the catch
                    // block still disposes it through the placeholder.
                    captured.Segments.Add(native);
                    Range(native);
                    // The 2D segment is fetched separately to build the contract edge and is
                    // disposed at once, while the 3D segment stays for intersection tests.
                    Curve2d ocs = segment == NativeLineSegment
                        ? polyline.GetLineSegment2dAt(index)
                        : polyline.GetArcSegment2dAt(index);
                    try
                    {
                        var edge = CadHatchAssociationGeometry362.Capture(ocs);
                        budget.Add(edge);
                        edges.Add(edge);
                    }
                    finally { ocs?.Dispose(); }
                }
                // Builds the final owner now that vertices and edges are complete, then moves the
                // native segments across.
                Boundary geometryOwner = new(polyline, new(
                    handle,
                    "Polyline",
                    [.. vertices],
                    [.. edges],
                    null,
                    null), polyline.StartPoint);
                geometryOwner.Segments.AddRange(captured.Segments);
                // Segments are cleared before the placeholder is disposed, so disposing it does
                // not release the segments just handed to the new owner.
                captured.Segments.Clear(); captured.Dispose(); captured = geometryOwner;
            }
            else if (entity.GetType() == typeof(Circle) && entity is Circle circle)
            {
                // The circle counts as coplanar only when its normal equals the Hatch normal and
                // its center lies at the Hatch elevation.
                Point3d center = circle.Center.TransformBy(transform);
                CadHatchBoundaryState349.Need(
                    circle.Thickness == 0.0 && circle.Normal == hatch.Normal
                    && Plane(center.Z, hatch.Elevation) && circle.Radius > 0.0,
                    "UNSUPPORTED_HATCH_BOUNDARY",
                    "Use a positive-radius zero-thickness Circle in the retained native Hatch plane.");
                // A full circle becomes one edge: center and radius in plane coordinates, zero
                // minor radius, a sweep of 2π and false for the last flag.
                var edge = new CadHatchAssociationGeometry362.Edge(
                    "circle", Ocs(circle.StartPoint, transform), Ocs(circle.EndPoint, transform),
                    new(Number(center.X), Number(center.Y)), Number(circle.Radius), 0.0,
                    default, default, Math.PI * 2.0, false);
                captured = new(circle, new(handle, "Circle", [], [edge], null, null), circle.StartPoint);
                // The whole circle is one native segment, so the self-intersection loop in
                // Validate finds no pairs for it.
                captured.Segments.Add(circle.GetGeCurve()); Range(captured.Segments[0]);
            }
            else if (entity.GetType() == typeof(Ellipse) && entity is Ellipse ellipse)
            {
                // Called with cancel before any ellipse data is read here; its return value is not
                // used.
                CadEllipseReader.Read(ellipse, cancel);
                Point3d center = ellipse.Center.TransformBy(transform);
                // The parameter span must equal 2π within the vector tolerance, so an elliptical
                // arc is refused even when its Closed flag is set.
                CadHatchBoundaryState349.Need(
                    ellipse.Closed && ellipse.Normal == hatch.Normal
                    && Plane(center.Z, hatch.Elevation)
                    && Math.Abs(ellipse.EndParam - ellipse.StartParam - Math.PI * 2.0)
                    <= NativeGeometry.Tolerance.Global.EqualVector,
                    "UNSUPPORTED_HATCH_BOUNDARY",
                    "Use a complete native Ellipse in the retained Hatch plane; elliptical arcs are not closed sources.");
                // Both axes are converted with Axis, so the edge stores unit directions next to
                // the separate major and minor radii.
                var edge = new CadHatchAssociationGeometry362.Edge(
                    "ellipse", Ocs(ellipse.StartPoint, transform), Ocs(ellipse.EndPoint, transform),
                    new(Number(center.X), Number(center.Y)),
                    Number(ellipse.MajorRadius), Number(ellipse.MinorRadius),
                    Axis(ellipse.MajorAxis, transform), Axis(ellipse.MinorAxis, transform),
                    Math.PI * 2.0, false);
                captured = new(ellipse, new(handle, "Ellipse", [], [edge], null, null), ellipse.StartPoint);
                captured.Segments.Add(ellipse.GetGeCurve()); Range(captured.Segments[0]);
            }
            else if (entity.GetType() == typeof(Spline) && entity is Spline spline)
            {
                // Spline checks and data come from CadHatchSpline443; the boundary then carries
                // that definition instead of edges.
                CadHatchSpline443.Definition definition = CadHatchSpline443.Capture(
                    spline, hatch, cancel);
                captured = new(spline, new(handle, "Spline", [], [], null, definition), spline.StartPoint);
                captured.Segments.Add(spline.GetGeCurve()); Range(captured.Segments[0]);
            }
            else throw new DomainException(
                "UNSUPPORTED_HATCH_BOUNDARY",
                "Rebind supports closed zero-width native Polyline (Line/Arc bulges), Circle, full Ellipse or one closed native Spline in WCS XY/Z0; other curves need their adapter.");
            // The finished geometry is charged to the budget only after all of its checks pass.
            budget.Add(captured.Geometry);
            return captured;
        }
        catch
        {
            // Any failure releases the native segments captured so far and rethrows the original
            // exception.
            captured?.Dispose(); throw;
        }
    }

    /// <summary>
    /// Point equality within the global point tolerance, used to test intersection points against
    /// segment ends.
    /// </summary>
    private static bool Same(Point3d first, Point3d second) =>
        first.DistanceTo(second) <= NativeGeometry.Tolerance.Global.EqualPoint;

    /// <summary>
    /// Keeps the supplied edge order and only flips directions to make a closed chain. Example: A
    /// (0,0)-&gt;(1,0), B (0,1)-&gt;(1,0), C (0,1)-&gt;(0,0). A ends at (1,0), which is B's end, so
    /// B is reversed to (1,0)-&gt;(0,1); C starts there and is kept; C ends at A's start, so the
    /// chain is returned. Expects at least one edge.
    /// </summary>
    private static CadHatchAssociationGeometry362.Edge[] Orient(
        CadHatchAssociationGeometry362.Edge[] raw,
        Action cancel)
    {
        // The first edge's direction cannot be inferred from a predecessor, so both directions are
        // tried before giving up.
        foreach (bool reverseFirst in new[] { false, true })
        {
            var ordered = new CadHatchAssociationGeometry362.Edge[raw.Length];
            ordered[0] = reverseFirst ? CadHatchAssociationGeometry362.Reverse(raw[0]) : raw[0];
            bool connected = true;
            for (int index = 1; index < raw.Length; index++)
            {
                cancel();
                var edge = raw[index];
                Point2d current = ordered[index - 1].End;
                // Start is tested before end, so an edge whose endpoints both meet the previous
                // end keeps its direction.
                if (current.GetDistanceTo(edge.Start) <= NativeGeometry.Tolerance.Global.EqualPoint)
                    ordered[index] = edge;
                else if (current.GetDistanceTo(edge.End) <= NativeGeometry.Tolerance.Global.EqualPoint)
                    ordered[index] = CadHatchAssociationGeometry362.Reverse(edge);
                else { connected = false; break; }
            }
            // A pass succeeds only when every link joined and the last end returns to the first
            // start within tolerance.
            if (connected
                && ordered[^1].End.GetDistanceTo(ordered[0].Start)
                <= NativeGeometry.Tolerance.Global.EqualPoint)
                return ordered;
        }
        throw new DomainException(
            "INVALID_HATCH_TOPOLOGY",
            "Supply each Line/Arc group in connected contour order, with a closed final endpoint; native source direction may differ.");
    }

    /// <summary>
    /// Captures one source group. Groups of two or more must be native Line/Arc members, which are
    /// checked, turned into edges and oriented into one closed chain.
    /// </summary>
    private static Boundary CaptureGroup(
        Entity[] sources,
        Hatch hatch,
        Action cancel,
        ModelInventoryBudget budget,
        IReadOnlyDictionary<Entity, Entity>? observationSources = null)
    {
        CadHatchBoundaryState349.Need(
            sources.Length > 0,
            "INVALID_HATCH_TOPOLOGY",
            "Each native outer/hole source group must be nonempty.");
        // A one-member group takes the single-source path, so a closed Polyline, Circle, Ellipse
        // or Spline must stand alone in its group.
        if (sources.Length == 1) return Capture(sources[0], hatch, cancel, budget, observationSources);
        Matrix3d transform = Matrix3d.WorldToPlane(hatch.Normal);
        List<Curve> curves = [];
        List<CadHatchAssociationGeometry362.Edge> edges = [];
        List<string> members = [];
        Boundary? captured = null;
        try
        {
            // First pass only checks types and collects handles, before any native geometry
            // exists; an error here leaves captured null and nothing to dispose.
            foreach (Entity source in sources)
            {
                cancel();
                CadHatchBoundaryState349.Need(
                    source is Curve && !((DBObject)source).HasFields,
                    "UNSUPPORTED_HATCH_BOUNDARY",
                    "Boundary groups require ordinary native curves without fields.");
                Curve curve = (Curve)source;
                curves.Add(curve);
                members.Add(NanoCAD.Contracts.Validation.NormalizeHandle(
                    SourceIdentity(curve, hatch, observationSources).Handle.ToString()));
            }
            // Placeholder owner for the segments created in the next loop. The chain is identified
            // by its first member's handle, and all handles are kept in order.
            captured = new(
                [.. curves],
                new(
                    members[0],
                    "Line_Arc_chain",
                    [],
                    [],
                    [.. members],
                    null),
                curves[0].StartPoint);
            // Second pass builds one native segment and one edge per member, in the order the
            // members were supplied.
            foreach (Curve curve in curves)
            {
                cancel();
                Point3d from = curve.StartPoint.TransformBy(transform);
                Point3d to = curve.EndPoint.TransformBy(transform);
                CadHatchBoundaryState349.Need(
                    curve.GetType() is { } boundaryKind
                    && (boundaryKind == typeof(Line) || boundaryKind == typeof(Arc)),
                    "UNSUPPORTED_HATCH_BOUNDARY",
                    "A multi-source boundary group supports native Line/Arc chains. Closed Polyline/Circle/full Ellipse/Spline use one source per group.");
                // Both endpoints must lie at the Hatch elevation and be distinct, which rules out
                // zero-length members and closed single-member loops.
                CadHatchBoundaryState349.Need(
                    Plane(from.Z, hatch.Elevation) && Plane(to.Z, hatch.Elevation)
                    && from.DistanceTo(to) > NativeGeometry.Tolerance.Global.EqualPoint,
                    "INVALID_HATCH_TOPOLOGY",
                    "Each finite Line/Arc group member must lie in the retained Hatch plane and have distinct endpoints.");
                Curve3d nativeBoundary = curve.GetGeCurve();
                // Stored before Range so a failing check still leaves the segment to the catch
                // block for disposal.
                captured.Segments.Add(nativeBoundary);
                Range(nativeBoundary);
                CadHatchAssociationGeometry362.Edge edge;
                if (curve.GetType() == typeof(Line) && curve is Line line)
                {
                    CadHatchBoundaryState349.Need(
                        line.Thickness == 0.0,
                        "UNSUPPORTED_HATCH_BOUNDARY",
                        "Grouped Line boundaries must have zero thickness.");
                    edge = new(
                        "line",
                        new(Number(from.X), Number(from.Y)),
                        new(Number(to.X), Number(to.Y)),
                        default, 0.0, 0.0, default, default, 0.0, false);
                }
                else if (curve.GetType() == typeof(Arc) && curve is Arc arc)
                {
                    Point3d center = arc.Center.TransformBy(transform);
                    // The arc normal only has to be parallel to the Hatch normal (cross product
                    // near zero), so arcs whose normal points the other way are accepted. The
                    // native curve must also be a CircularArc3d.
                    bool planarCircularArc = arc.Thickness == 0.0
                        && arc.Normal.Length > 0.0
                        && arc.Normal.GetNormal()
                            .CrossProduct(hatch.Normal.GetNormal())
                            .Length <= NativeGeometry.Tolerance.Global.EqualVector
                        && Plane(center.Z, hatch.Elevation)
                        && arc.Radius > NativeGeometry.Tolerance.Global.EqualPoint
                        && nativeBoundary.GetType() == typeof(CircularArc3d);
                    CadHatchBoundaryState349.Need(
                        planarCircularArc,
                        "UNSUPPORTED_HATCH_BOUNDARY",
                        "Grouped Arc boundaries need zero thickness in the retained native plane; either normal direction is allowed.");
                    using NativeGeometry.Interval native = nativeBoundary.GetInterval();
                    // The parameter span is treated as a sweep angle and must lie strictly between
                    // 0 and 2π, so an arc sweeping a full circle is rejected.
                    double span = Number(native.UpperBound - native.LowerBound);
                    CadHatchBoundaryState349.Need(
                        span > 0.0 && span < Math.PI * 2.0,
                        "INVALID_HATCH_TOPOLOGY",
                        "Each grouped Arc must have a finite partial-circle native span.");
                    // Direction comes from the start tangent in plane coordinates, not from the
                    // arc's normal, so a flipped normal still gives the true winding.
                    Vector3d derivative = curve.GetFirstDerivative(curve.StartParam).TransformBy(transform);
                    // Z component of the cross product of (start − center) and the tangent. Center
                    // (0,0), start (1,0), tangent (0,1) gives 1·1 − 0·0 = 1, counterclockwise, so
                    // the flag stays false; a negative value sets it.
                    double clockwise = CadHatchEditingReader.Number(
                        ((from.X - center.X) * derivative.Y)
                        - ((from.Y - center.Y) * derivative.X));
                    CadHatchBoundaryState349.Need(
                        clockwise != 0.0,
                        "INVALID_GEOMETRY",
                        "Native Arc tangent does not define a nondegenerate planar direction.");
                    edge = new(
                        "circle",
                        new(Number(from.X), Number(from.Y)),
                        new(Number(to.X), Number(to.Y)),
                        new(Number(center.X), Number(center.Y)),
                        Number(arc.Radius), 0.0, default, default, span, clockwise < 0.0);
                }
                else throw new DomainException(
                    "UNSUPPORTED_HATCH_BOUNDARY",
                    "A multi-source boundary group supports native Line/Arc chains. Closed Polyline/Circle/full Ellipse/Spline use one source per group.");
                budget.Add(edge);
                edges.Add(edge);
            }
            // Reorients the edges into a closed chain; the source order stays unchanged, so
            // segment indices still follow edge order.
            var ordered = Orient(edges.ToArray(), cancel);
            Boundary combined = new(
                [.. curves],
                new(
                    members[0],
                    "Line_Arc_chain",
                    [],
                    ordered,
                    [.. members],
                    null),
                curves[0].StartPoint);
            combined.Segments.AddRange(captured.Segments);
            // Clears before disposing so the placeholder does not release the segments now owned
            // by the combined boundary.
            captured.Segments.Clear(); captured.Dispose(); captured = combined;
            budget.Add(captured.Geometry);
            return captured;
        }
        catch
        {
            captured?.Dispose(); throw;
        }
    }

    /// <summary>
    /// Evaluates the curve at the lower or upper bound of its own parameter interval.
    /// </summary>
    private static Point3d Endpoint(Curve3d curve, bool end)
    {
        using NativeGeometry.Interval interval = curve.GetInterval();
        return curve.EvaluatePoint(end ? interval.UpperBound : interval.LowerBound);
    }

    /// <summary>
    /// Permits a contact only where two neighbouring segments of one loop meet. With four segments
    /// the pairs (0,1), (1,2), (2,3) and the wrap pair (0,3) count as adjacent; (0,2) does not. The
    /// point must lie on an end of both segments.
    /// </summary>
    private static bool SharedEndpoint(
        Boundary boundary, int first, int second, Point3d point)
    {
        bool OnEnd(Curve3d curve) => Same(point, Endpoint(curve, false)) || Same(point, Endpoint(curve, true));
        int count = boundary.Segments.Count;
        // Relies on callers passing first < second, as Validate's loops do.
        bool adjacent = second == first + 1 || first == 0 && second == count - 1;
        return adjacent && OnEnd(boundary.Segments[first]) && OnEnd(boundary.Segments[second]);
    }

    /// <summary>
    /// Intersects two native segments over their full intervals, projected along the Hatch normal.
    /// Any overlap fails; each intersection point passes only inside one boundary (self) at a
    /// shared adjacent endpoint.
    /// </summary>
    private static void Relate(
        Boundary first, int a, Boundary second, int b, Vector3d normal, bool self, Action cancel)
    {
        cancel();
        Curve3d firstCurve = first.Segments[a], secondCurve = second.Segments[b];
        using NativeGeometry.Interval firstInterval = firstCurve.GetInterval();
        using NativeGeometry.Interval secondInterval = secondCurve.GetInterval();
        using CurveCurveIntersector3d relation = new(
            firstCurve, secondCurve, firstInterval, secondInterval, normal);
        cancel();
        // Negative counts are treated as an unusable native result rather than as zero.
        int points = relation.NumberOfIntersectionPoints, overlaps = relation.OverlapCount();
        CadHatchBoundaryState349.Need(
            points >= 0 && overlaps >= 0, "NATIVE_HATCH_TOPOLOGY_MISMATCH", "Native curve relation inventory is invalid.");
        CadHatchBoundaryState349.Need(
            overlaps == 0, "INVALID_HATCH_TOPOLOGY", "Hatch sources must not contain overlapping native segments.");
        for (int index = 0; index < points; index++)
        {
            cancel();
            Point3d point = relation.GetIntersectionPoint(index);
            // With self false any intersection point fails, so separate boundaries may neither
            // cross nor touch.
            CadHatchBoundaryState349.Need(
                self && SharedEndpoint(first, a, b, point),
                "INVALID_HATCH_TOPOLOGY",
                "Native Hatch boundaries cross or touch outside adjacent closed-loop endpoints.");
        }
    }

    /// <summary>
    /// Validates all source groups against one Hatch and returns their contract geometry. The first
    /// group is the outer boundary and the rest are holes. One budget is shared by every group.
    /// </summary>
    internal static CadHatchAssociationGeometry362.Boundary[] Validate(
        Entity[][] groups,
        Hatch hatch,
        Action cancel,
        IReadOnlyDictionary<Entity, Entity>? observationSources = null)
    {
        List<Boundary> captured = [];
        ModelInventoryBudget budget = new(cancel);
        try
        {
            foreach (var group in groups)
            {
                cancel();
                // CaptureGroup disposes its own partial work on failure; boundaries already added
                // here are released in the finally block.
                captured.Add(CaptureGroup(group, hatch, cancel, budget, observationSources));
            }
            for (int outer = 0; outer < captured.Count; outer++)
            {
                var boundary = captured[outer];
                // Pairwise self-check of each boundary's segments; every pair is tested once.
                for (int left = 0; left < boundary.Segments.Count; left++)
                    for (int right = left + 1; right < boundary.Segments.Count; right++)
                        Relate(boundary, left, boundary, right, hatch.Normal, true, cancel);
                // The witness is the start point of the first source, so it should lie on the
                // temporary Region's edge; any other answer means the Region does not match the
                // captured curves.
                CadHatchBoundaryState349.Need(
                    Contains(boundary, boundary.Witness, cancel) == "boundary",
                    "NATIVE_HATCH_TOPOLOGY_MISMATCH",
                    "Native source witness is not on its temporary Region boundary.");
                // Every segment of this boundary is tested against every segment of each later
                // boundary, so each pair of boundaries is checked once.
                for (int next = outer + 1; next < captured.Count; next++)
                    for (int left = 0; left < boundary.Segments.Count; left++)
                        for (int right = 0; right < captured[next].Segments.Count; right++)
                            Relate(boundary, left, captured[next], right, hatch.Normal, false, cancel);
            }
            // Because contact between different boundaries is already rejected above, one witness
            // point per loop is enough to place the whole loop inside or outside another.
            for (int index = 1; index < captured.Count; index++)
            {
                CadHatchBoundaryState349.Need(
                    Contains(captured[0], captured[index].Witness, cancel) == "inside",
                    "INVALID_HATCH_TOPOLOGY",
                    "Every hole must lie strictly inside the explicit native outer boundary.");
                // For groups [outer, h1, h2], the pass with index 2 requires h2's witness outside
                // h1 and h1's witness outside h2, which rejects nesting in both directions.
                for (int other = 1; other < index; other++)
                    CadHatchBoundaryState349.Need(
                        Contains(captured[other], captured[index].Witness, cancel) == "outside"
                        && Contains(captured[index], captured[other].Witness, cancel) == "outside",
                        "INVALID_HATCH_TOPOLOGY",
                        "Native holes must remain separate without nesting.");
            }
            return [.. captured.Select(boundary => boundary.Geometry)];
        }
        finally
        {
            // Runs on success too: only the contract geometry leaves this method, and every
            // temporary native segment is released.
            foreach (Boundary boundary in captured) boundary.Dispose();
        }
    }

    /// <summary>
    /// The resident source a boundary curve stands for: a detached observation curve reports the
    /// live entity it was mapped to, any other curve is itself the source.
    /// </summary>
    private static Entity SourceIdentity(
        Curve curve, Hatch hatch, IReadOnlyDictionary<Entity, Entity>? observationSources)
    {
        // The lookup is keyed by the curve instance, so only curves present in the map are
        // redirected.
        Entity source = observationSources is not null && observationSources.TryGetValue(curve, out var resident) ? resident : curve;
        // The source needs a database id and, when the Hatch belongs to a database, must be in
        // that same database.
        CadHatchBoundaryState349.Need(
            !source.ObjectId.IsNull && (hatch.Database is null || ReferenceEquals(source.Database, hatch.Database)),
            "INVALID_SOURCE_PROVENANCE",
            "Hatch boundary sources must be resident entities of the Hatch's drawing.");
        return source;
    }

    /// <summary>
    /// Classifies a point against a temporary Region built from detached copies of the boundary's
    /// sources: "inside", "boundary", "outside" or "unavailable".
    /// </summary>
    private static string Contains(Boundary boundary, Point3d point, Action cancel)
    {
        using DBObjectCollection curves = new();
        // Clones are used so that building the Region works on detached copies and not on the
        // source entities.
        foreach (Curve source in boundary.Sources) curves.Add((Curve)source.Clone());
        DBObjectCollection? regions = null;
        try
        {
            cancel();
            regions = Region.CreateFromCurves(curves);
            // Exactly one Region is required; no Region, or several from a loop that splits,
            // counts as a mismatch.
            CadHatchBoundaryState349.Need(
                regions.Count == 1 && regions[0] is Region,
                "NATIVE_HATCH_TOPOLOGY_MISMATCH",
                "One native boundary did not form a single temporary Region.");
            return CadBoundaryTrace408.Containment((Region)regions[0], point, cancel);
        }
        finally
        {
            // Both the cloned curves and every Region created are disposed, including when the
            // count check throws.
            foreach (DBObject copy in curves) copy.Dispose();
            if (regions is not null) foreach (DBObject region in regions) region.Dispose();
        }
    }

    /// <summary>
    /// Pairs a boundary's source curves with the native segments it owns, its contract geometry and
    /// a witness point known to lie on the loop.
    /// </summary>
    private sealed class Boundary : IDisposable
    {
        internal readonly Curve[] Sources;
        /// <summary>
        /// Native segments owned by this boundary; segment order follows vertex order for a
        /// Polyline and source order for a Line/Arc chain.
        /// </summary>
        internal readonly List<Curve3d> Segments = [];
        internal readonly CadHatchAssociationGeometry362.Boundary Geometry;
        /// <summary>
        /// Start point of the first source, used by Validate for the on-boundary and containment
        /// tests.
        /// </summary>
        internal readonly Point3d Witness;

        internal Boundary(Curve source,
            CadHatchAssociationGeometry362.Boundary geometry,
            Point3d witness)
            : this([source], geometry, witness) { }
        internal Boundary(
            Curve[] sources,
            CadHatchAssociationGeometry362.Boundary geometry,
            Point3d witness)
        {
            Sources = sources; Geometry = geometry; Witness = witness;
        }

        public void Dispose()
        {
            // Only the segments are disposed, each distinct instance once even if listed twice;
            // the source curves are left alone.
            foreach (Curve3d segment in Segments.Distinct(ReferenceEqualityComparer.Instance))
                segment.Dispose();
        }
    }
}

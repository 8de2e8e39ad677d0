/*
 * Checks native spline geometry for sketch constraints and for spline construction, throwing
 * DomainException when a check fails. NativeOrder puts the spline operand of a smooth constraint
 * first. Smooth then requires each spline operand to be open and fully finite through Complete,
 * the chosen endpoints to coincide, and the unit tangents from Tangent to be collinear and
 * continuing. SameDefinition compares two spline definitions field by field, and ContinuationAngle
 * measures the bend at a shared endpoint. SplineCreation compares a built spline with its
 * SplineSpec after normalizing knots to the parameter domain and weights to the first weight.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Timeline operation 441: creates a native 3D polyline from its requested
/// vertices, OPEN/CLOSED topology and layer.
/// </summary>
public sealed record Polyline3dSpec441(
    Point3[] Vertices,
    bool Closed,
    string LayerName) : EntitySpec("Polyline3d", LayerName);

/// <summary>
/// Timeline operation 445: curve-role endpoint Smooth normalization, complete
/// native Spline definition checks and native Spline definition equality.
/// The full XYZ definition must be finite and unchanged to prove a
/// constraint-only mutation.
/// </summary>
public static class SplineConstraintGeometry445
{
    /// <summary>
    /// Every failed constraint check goes through here, so all of them report the
    /// DRAWING_RELATION_MISMATCH code.
    /// </summary>
    static void Need(bool condition, string message)
    {
        if (!condition) throw new DomainException("DRAWING_RELATION_MISMATCH", message, false, null);
    }

    /// <summary>
    /// Only a smooth spec whose second curve is a spline and whose first is not gets swapped. For
    /// example, line then spline becomes spline then line, and the endpoint roles and segment
    /// indices move with their curves. Every other spec, including spline with spline, is returned
    /// unchanged.
    /// </summary>
    public static SketchConstraintSpec NativeOrder(SketchConstraintSpec spec, string firstKind, string secondKind)
    {
        if (spec.Kind != "smooth" || firstKind == "spline" || secondKind != "spline") return spec;
        return spec with
        {
            First = spec.Second,
            Second = spec.First,
            FirstPoint = spec.SecondPoint,
            SecondPoint = spec.FirstPoint,
            FirstSegmentIndex = spec.SecondSegmentIndex,
            SecondSegmentIndex = spec.FirstSegmentIndex
        };
    }

    /// <summary>
    /// Every point, fit point and tangent must have exactly three finite coordinates, and every
    /// knot, weight, tolerance and parameter must be finite. An empty weights array passes, but the
    /// degree, control points and knots must be present and the domain must strictly increase.
    /// </summary>
    public static void Complete(CurveSplineGeometry445 value)
    {
        void Number(double i) => Need(double.IsFinite(i), "The complete native Spline definition contains a nonfinite value.");
        void Point(double[] p)
        {
            Need(p.Length == 3, "The complete native Spline point or vector must contain XYZ.");
            foreach (double q in p) Number(q);
        }
        foreach (double[] n in value.control_points) Point(n);
        foreach (double m in value.knots) Number(m);
        foreach (double l in value.weights) Number(l);
        if (value.control_point_tolerance is double a) Number(a);
        Number(value.knot_tolerance);
        Number(value.start_parameter);
        Number(value.end_parameter);
        Point(value.start_point);
        Point(value.end_point);
        Need(value.degree > 0 && value.control_points.Length > 0 && value.knots.Length > 0 && value.end_parameter > value.start_parameter,
             "A Spline constraint requires its complete finite native NURBS definition and increasing parameter domain.");
        // Fit data is checked only when its flag is set. The fit record must then be non-null, and
        // a set tangents_exist flag needs both tangents stored.
        if (!value.has_fit_data) return;
        CurveSplineFit445 f = value.fit_data ?? throw new DomainException("DRAWING_RELATION_MISMATCH", "The complete native fitted definition must be readable before adding or modifying its constraints.", false, null);
        foreach (double[] k in f.points) Point(k);
        Number(f.fit_tolerance);
        if (f.start_tangent is double[] g) Point(g); if (f.end_tangent is double[] h) Point(h);
        Need(!f.tangents_exist || (f.start_tangent is not null && f.end_tangent is not null), "The native fitted Spline's stored tangent definitions are unavailable.");
    }

    /// <summary>
    /// Flags, degrees and both tolerances are compared exactly. Coordinate arrays, knots, weights
    /// and parameters are compared element by element with DrawingProfileGeometry.Near, after their
    /// lengths are required to be equal.
    /// </summary>
    public static bool SameDefinition(CurveSplineGeometry445 a, CurveSplineGeometry445 b)
    {
        bool Points(double[][] x, double[][] y) => x.Length == y.Length && x.Zip(y).All(p => Same(p.First, p.Second));
        static bool Same(double[] x, double[] y) => x.Length == y.Length && x.Zip(y).All(p => DrawingProfileGeometry.Near(p.First, p.Second));
        bool Optional(double[]? x, double[]? y) => x is null ? y is null : y is not null && Same(x, y);
        CurveSplineFit445? f = a.fit_data;
        // A null fit record on one side matches only a null fit record on the other.
        bool fit = f is null ? b.fit_data is null : (b.fit_data is CurveSplineFit445 r && f.degree == r.degree && f.fit_tolerance == r.fit_tolerance && f.tangents_exist == r.tangents_exist && f.knot_parameterization == r.knot_parameterization && Points(f.points, r.points) && Optional(f.start_tangent, r.start_tangent) && Optional(f.end_tangent, r.end_tangent));
        return a.degree == b.degree && a.rational == b.rational && a.periodic == b.periodic && a.closed == b.closed && a.planar == b.planar && a.has_fit_data == b.has_fit_data && Points(a.control_points, b.control_points) && Same(a.knots, b.knots) && Same(a.weights, b.weights) && a.control_point_tolerance == b.control_point_tolerance && a.knot_tolerance == b.knot_tolerance && DrawingProfileGeometry.Near(a.start_parameter, b.start_parameter) && DrawingProfileGeometry.Near(a.end_parameter, b.end_parameter) && Same(a.start_point, b.start_point) && Same(a.end_point, b.end_point) && fit && a.entity_definition == b.entity_definition;
    }

    /// <summary>
    /// Returns a unit direction at the named endpoint. A line gives its start-to-end direction for
    /// both ends. An arc gives the radius vector to the endpoint, turned a quarter turn
    /// counterclockwise. A spline or ellipse uses its stored tangent, and any other kind fails.
    /// Example: a line from (0,0) to (3,4) yields (0.6, 0.8).
    /// </summary>
    public static Point2 Tangent(SketchConstraintCurve curve, string endpoint)
    {
        Need(endpoint is "start" or "end", "Smooth uses an explicit start/end role on each open curve.");
        Point2 p = DrawingProfileGeometry.Point(curve, endpoint);
        Point2? raw = curve.Kind switch
        {
            "line" => new Point2(curve.End.X - curve.Start.X, curve.End.Y - curve.Start.Y),
            "arc" => new Point2(-(p.Y - curve.Center.Y), p.X - curve.Center.X),
            "spline" or "ellipse" => endpoint == "start" ? curve.StartTangent : curve.EndTangent,
            _ => null
        };
        Need(raw is not null && double.IsFinite(raw.X) && double.IsFinite(raw.Y), "The selected endpoint has no complete finite native tangent.");
        Point2 v = raw!;
        double n = Math.Sqrt((v.X * v.X) + (v.Y * v.Y));
        Need(double.IsFinite(n) && n > 1e-12, "The selected endpoint has a degenerate tangent.");
        return new Point2(v.X / n, v.Y / n);
    }

    public static void Smooth(SketchConstraintCurve a, string firstPoint, SketchConstraintCurve b, string secondPoint)
    {
        Need(a.Kind == "spline" || b.Kind == "spline", "Native Smooth requires at least one actual Spline.");
        // Only spline operands get the open, non-periodic and Complete checks. A line or arc
        // operand is checked only through its endpoint and tangent.
        foreach (var s in new[] { a, b }.Where(c => c.Kind == "spline"))
        {
            Need(s.Spline is not null && !s.Spline.closed && !s.Spline.periodic, "Smooth endpoint roles require an open native Spline.");
            Complete(s.Spline);
        }
        Need(DrawingProfileGeometry.Same(DrawingProfileGeometry.Point(a, firstPoint), DrawingProfileGeometry.Point(b, secondPoint)), "Selected curve endpoints must already coincide; Smooth attaches a retained relationship without changing the intended shape.");
        Point2 first = Tangent(a, firstPoint), second = Tangent(b, secondPoint);
        // Both tangents have unit length, so this cross product is the sine of the angle between
        // them, and it must be within 1e-7 of zero.
        Need(Math.Abs(first.X * second.Y - first.Y * second.X) <= 1e-7, "Selected endpoint tangents must already be collinear before adding native Smooth.");
        // Each start role counts +1 and each end role -1. From the end of a to the start of b, the
        // sign is -1, so the dot product must be positive and the tangents point the same way.
        // From start to start, the sign is +1, so the tangents must point opposite ways.
        double sign = (firstPoint == "start" ? 1 : -1) * (secondPoint == "start" ? 1 : -1);
        Need(sign * (first.X * second.X + first.Y * second.Y) < 0, "The two curves must continue through the shared endpoint, without a tangent reversal or cusp.");
    }

    /// <summary>
    /// Gives the bend in radians, from 0 for straight continuation to pi for a full reversal. The
    /// first atan2 argument is never negative, so the result stays in that range.
    /// </summary>
    public static double ContinuationAngle(SketchConstraintCurve first, string firstRole, SketchConstraintCurve second, string secondRole)
    {
        Point2 a = Tangent(first, firstRole), b = Tangent(second, secondRole);
        // Matching roles flip the dot product. End to start with equal tangents gives atan2(0, 1)
        // = 0, and start to start with opposite tangents also gives 0.
        double sign = firstRole == secondRole ? -1 : 1;
        return Math.Atan2(Math.Abs(a.X * b.Y - a.Y * b.X), sign * (a.X * b.X + a.Y * b.Y));
    }
}


/// <summary>Creates one ordinary native 2D SPLINE, open unless Closed is requested.</summary>
public sealed record SplineSpec(
    int Degree,
    Point2[] ControlPoints,
    double[] Knots,
    double[] Weights,
    string LayerName,
    bool Closed = false) : EntitySpec("Spline", LayerName);

public static class SplineCreation
{
    /// <summary>
    /// A periodic result is accepted only when Closed was requested. The start and end points must
    /// equal the first and last requested control points, with Z zero.
    /// </summary>
    public static void RequireMatch(SplineSpec spec, SplineGeometry actual, double localPlaneTolerance = 0d)
    {
        // Exact construction requires local-Z zero unless a nonzero plane
        // tolerance is given, in which case control points must lie within it.
        SplineVerification.Verify(actual);
        // An empty Weights array means a non-rational request, and the weights are then not
        // compared.
        bool rational = spec.Weights.Length > 0;
        double domain = actual.end_parameter - actual.start_parameter;
        // Actual knots are mapped onto 0..1 before comparison. Example: with a domain from 2 to 6,
        // a knot at 4 becomes 0.5. A zero or negative domain fails the match.
        bool knotsMatch = domain > 0 && actual.knots.Length == spec.Knots.Length &&
            actual.knots.Zip(spec.Knots).All(p => Near((p.First - actual.start_parameter) / domain, p.Second));
        // Each weight is divided by the first weight of its own array, so a uniformly scaled
        // result still matches: 2, 4, 2 equals the requested 1, 2, 1.
        bool weightsMatch = !rational || (actual.weights.Length == spec.Weights.Length &&
            actual.weights.Zip(spec.Weights).All(p => Near(p.First / actual.weights[0], p.Second / spec.Weights[0])));
        bool planar = localPlaneTolerance == 0
            ? SplineVerification.LiesInWcsXy(actual)
            : actual.control_points.All(p => Math.Abs(p[2]) <= localPlaneTolerance);
        if (actual.closed != spec.Closed || (actual.periodic && !spec.Closed) || actual.degree != spec.Degree ||
            actual.rational != rational || !actual.planar || !planar ||
            actual.control_points.Length != spec.ControlPoints.Length ||
            !actual.control_points.Zip(spec.ControlPoints).All(p => ActualPoint(p.First, p.Second)) || !knotsMatch || !weightsMatch ||
            !ActualPoint(actual.start_point, spec.ControlPoints[0]) || !ActualPoint(actual.end_point, spec.ControlPoints[^1]))
            throw new DomainException("NATIVE_SPLINE_MISMATCH", "Constructed native spline differs from requested controls, knots, weights, flags or domain.", false, null);
    }

    /// <summary>
    /// The tolerance is absolute, whatever the size of the values.
    /// </summary>
    internal static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-7;
    internal static bool Same(double[] a, double[] b) => a.Length == b.Length && a.Zip(b).All(p => Near(p.First,p.Second));
    /// <summary>
    /// The actual point must have three coordinates, with Z near zero.
    /// </summary>
    internal static bool ActualPoint(double[] actualPoint, Point2 desired) => Same(actualPoint, [desired.X, desired.Y, 0]);
}

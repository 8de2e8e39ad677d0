/*
 * Fits an ordered run of 2D samples with a chain of lines and bulge-encoded circular arcs, and
 * checks any such chain against samples. Fit estimates a unit tangent per sample and splits the
 * samples at corner knots. For each span it tries one arc, then a biarc, then halves the span on a
 * stack until a candidate passes the ordered correspondence test. It merges compatible neighbours
 * and hands the Plan to Observe. Observe rebuilds the arc geometry, enforces the endpoint and join
 * rules at coordinate resolution, and measures sample distances. Every rule violation throws the
 * same DomainException kind, and the optional check callback runs inside the long loops.
 */
namespace NanoCAD.Contracts;

public static class SmoothPolylineGeometry409
{
    /// <summary>
    /// Largest angle, in radians, allowed between one piece's end tangent and the next piece's
    /// start tangent at a join that is not a corner.
    /// </summary>
    public const double JoinAngularResolution = 1.0e-7;
    /// <summary>
    /// Spacing of doubles near 1 (2^-52); scaled by coordinate magnitude to give resolution and
    /// collinearity thresholds.
    /// </summary>
    private const double MachineEpsilon = 2.220446049250313e-16;

    private readonly record struct V(double X, double Y)
    {
        public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y);
        public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y);
        public static V operator -(V a) => new(-a.X, -a.Y);
        public static V operator *(V a, double s) => new(a.X * s, a.Y * s);
        public static V operator /(V a, double s) => new(a.X / s, a.Y / s);
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>
        /// Rotates by +90 degrees, so a unit direction becomes its left-hand normal; Cross is
        /// positive when other turns counterclockwise from this vector.
        /// </summary>
        public V Left => new(-Y, X);
        public double Dot(V other) => X * other.X + Y * other.Y;
        public double Cross(V other) => X * other.Y - Y * other.X;
        /// <summary>
        /// Throws instead of producing NaN for a zero vector, so any zero tangent, including a
        /// requested zero endpoint direction, fails with the cusp message.
        /// </summary>
        public V Unit => Length is var length && length > 0 ? this / length : throw Failure("A source cusp has no forward tangent. Mark its intended source corner explicitly.");
        public Point2 Point => new(X, Y);
    }

    /// <summary>
    /// Bulge is tan(sweep/4), with 0 meaning a straight line and positive meaning counterclockwise.
    /// SourceFirst and SourceLast are indices into Fit's sample sequence, where a closed fit's
    /// repeated first sample has index points.Length.
    /// </summary>
    public sealed record Segment(Point2 Start, Point2 End, double Bulge, int SourceFirst, int SourceLast, bool StartsAtCorner = false);

    /// <summary>
    /// CornerVertexIndices lists segments whose starting join is exempt from the tangent check;
    /// index 0 exempts the seam of a closed plan.
    /// </summary>
    public sealed record Plan(Segment[] Segments, bool Closed, int[] CornerVertexIndices);

    /// <summary>
    /// Distances run from each sample to its matched chain point; LargestChord is the longest gap
    /// between consecutive samples; Samples is filled only on request.
    /// </summary>
    public sealed record Observation(double Resolution, double MaximumDistance, double RmsDistance, double LargestChord, double MaximumJoinAngle, int LineCount, int ArcCount, SmoothPolylineSample409[] Samples);

    private static V Vec(Point2 p) => new(p.X, p.Y);
    private static DomainException Failure(string message) => new("SMOOTH_POLYLINE_FIT_MISMATCH", message, false);
    private static void Need(bool ok, string message) { if (!ok) throw Failure(message); }
    private static bool Finite(V v) => double.IsFinite(v.X) && double.IsFinite(v.Y);

    public static double Resolution(IEnumerable<Point2> points)
    {
        // Scale never drops below 1 and the result never below 1e-9: coordinates up to 1e6 give
        // 64*2.22e-16*1e6 ≈ 1.4e-8, while coordinates within ±1 hit the 1e-9 floor.
        double scale = 1;
        foreach (Point2 p in points) scale = Math.Max(scale, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
        return Math.Max(1.0e-9, 64 * MachineEpsilon * scale);
    }

    /// <summary>
    /// CenterOffset runs from Start to Center, Sweep is signed (positive counterclockwise), and
    /// tangents are unit. A line has Sweep 0 and infinite Radius, and its center fields stay
    /// unused.
    /// </summary>
    private sealed record Arc(V Start, V End, V Center, V CenterOffset, double Radius, double Sweep, V StartTangent, V EndTangent, double Length);

    private static Arc Geometry(Segment segment)
    {
        var start = Vec(segment.Start);
        var end = Vec(segment.End);
        var delta = end - start;
        double chord = delta.Length;
        // Rejecting non-finite input and zero chords first keeps every later division by chord or
        // radius nonzero.
        Need(Finite(start) && Finite(end) && double.IsFinite(segment.Bulge) && chord > 0, "Fit output contains an invalid or collapsed segment.");
        if (segment.Bulge is 0)
        {
            return new Arc(start, end, default, default, double.PositiveInfinity, 0, delta.Unit, delta.Unit, chord);
        }
        double b = segment.Bulge;
        // The center lies half the chord along it and (1-b²)/(4b) chord lengths to its left.
        // Example: (0,0) to (2,0) with b = 1 gives sweep π, offset (1,0), center (1,0) and radius
        // 2·2/4 = 1.
        double sweep = 4 * Math.Atan(b);
        var offset = delta * 0.5 + delta.Left * ((1 - b * b) / (4 * b));
        var center = start + offset;
        double radius = chord * (1 + b * b) / (4 * Math.Abs(b));
        // The start tangent is the radius center→start rotated left and signed by the sweep: in
        // the example (-1,0) becomes (0,-1), heading down as a counterclockwise half circle around
        // (1,0) must.
        var tangentAtStart = -offset;
        var startTangent = tangentAtStart.Left * (Math.Sign(sweep) / radius);
        // The variable is reused for center→end: (1,0) gives end tangent (0,1) in the example.
        tangentAtStart = delta - offset;
        var endTangent = tangentAtStart.Left * (Math.Sign(sweep) / radius);
        // A tiny bulge makes the center offset enormous; this check turns overflow into a domain
        // failure.
        Need(Finite(center) && double.IsFinite(radius) && radius > 0 && Finite(startTangent) && Finite(endTangent), "Fit arc geometry exceeds finite arithmetic.");
        // Arc length is radius·|sweep|, π in the example.
        return new Arc(start, end, center, offset, radius, sweep, startTangent.Unit, endTangent.Unit, radius * Math.Abs(sweep));
    }

    /// <summary>
    /// Wraps into [0, 2π), so an angle measured in the sweep direction becomes a nonnegative offset
    /// from the start.
    /// </summary>
    private static double PositiveAngle(double angle)
    {
        angle %= Math.PI * 2;
        return angle < 0 ? angle + Math.PI * 2 : angle;
    }

    /// <summary>
    /// Clamps t to the ends. An arc rotates the start radius (-CenterOffset) by Sweep·t, writing
    /// cos−1 as −2sin²(angle/2) to keep precision at small angles; a line interpolates linearly.
    /// </summary>
    private static V At(Arc arc, double t) => t <= 0 ? arc.Start : t >= 1 ? arc.End : arc.Sweep is 0 ? arc.Start + (arc.End - arc.Start) * t : arc.Start + (-arc.CenterOffset) * (-2 * Math.Pow(Math.Sin(arc.Sweep * t / 2), 2)) + (-arc.CenterOffset).Left * Math.Sin(arc.Sweep * t);

    private readonly record struct Position(int Segment, double T);

    /// <summary>
    /// Nearest point on the piece within parameters [minimum, maximum], returned with its distance;
    /// clamping guarantees maximum ≥ minimum.
    /// </summary>
    private static (double Distance, double Parameter) Closest(Arc arc, V p, double minimum = 0, double maximum = 1)
    {
        minimum = Math.Clamp(minimum, 0, 1);
        maximum = Math.Clamp(maximum, minimum, 1);
        var a = At(arc, minimum);
        var b = At(arc, maximum);
        if (arc.Sweep is 0)
        {
            double t0 = Math.Clamp((p - arc.Start).Dot(arc.End - arc.Start) / Math.Pow((arc.End - arc.Start).Length, 2), minimum, maximum);
            return ((p - At(arc, t0)).Length, t0);
        }
        var v = p - arc.Start;
        var c = arc.CenterOffset;
        // Center→p equals v − c, so this atan2 is the angle from the start radius to p's radius.
        // Signing and wrapping give the angle travelled, and t = angle/|sweep|: on the b = 1 half
        // circle, a point straight below the center gives π/2 and t = 0.5.
        double angle = PositiveAngle(Math.Sign(arc.Sweep) * Math.Atan2((-c).Cross(v), c.Dot(c) - c.Dot(v)));
        double unboundedParameter = angle / Math.Abs(arc.Sweep);
        // When the angle falls outside the window, the nearer window endpoint is used.
        double t = unboundedParameter >= minimum && unboundedParameter <= maximum ? unboundedParameter : (p - a).Length <= (p - b).Length ? minimum : maximum;
        return ((p - At(arc, t)).Length, t);
    }

    /// <summary>
    /// Closest point over a range of pieces, from minimum's segment and parameter to maximum's.
    /// Strict &lt; keeps the earliest of equal distances, and an empty range returns an infinite
    /// distance.
    /// </summary>
    private static (double Distance, int Segment, double T) Locate(Arc[] arcs, V point, Position minimum, Position maximum, Action cancel)
    {
        double best = double.PositiveInfinity;
        double bestT = 0;
        int bestSegment = minimum.Segment;
        for (int segment = minimum.Segment; segment <= maximum.Segment; segment++)
        {
            cancel();
            double low = segment == minimum.Segment ? minimum.T : 0;
            double high = segment == maximum.Segment ? maximum.T : 1;
            if (low > high) continue;
            var r = Closest(arcs[segment], point, low, high);
            if (r.Distance < best)
            {
                best = r.Distance;
                bestT = r.Parameter;
                bestSegment = segment;
            }
        }
        return (best, bestSegment, bestT);
    }

    /// <summary>
    /// Smallest parameter ≥ minimum where the piece comes within tolerance of point, i.e. enters
    /// the disk around it; null if it never does.
    /// </summary>
    private static double? EnterDisk(Arc arc, V point, double minimum, double tolerance)
    {
        if ((At(arc, minimum) - point).Length <= tolerance) return minimum;
        if (arc.Sweep is 0)
        {
            var origin = At(arc, minimum);
            var direction = arc.End - origin;
            double length = direction.Length;
            if (length is 0) return null;
            var unit = direction / length;
            var localPoint = point - origin;
            double perpendicular = Math.Abs(localPoint.Cross(unit));
            if (perpendicular > tolerance) return null;
            // The entry lies sqrt(tol² − perp²) before the foot of the perpendicular, then is
            // rescaled from distance into the [minimum, 1] parameter range.
            double along = localPoint.Dot(unit) - Math.Sqrt(Math.Max(0, tolerance * tolerance - perpendicular * perpendicular));
            return along >= 0 && along <= length ? minimum + (1 - minimum) * along / length : null;
        }
        var vc = arc.CenterOffset;
        var vp = point - arc.Start;
        double r = arc.Radius;
        // d is the point's distance from the center; a point at the center gets null.
        double d = Math.Sqrt(Math.Max(0, vc.Dot(vc) - 2 * vc.Dot(vp) + vp.Dot(vp)));
        if (d is 0) return null;
        // Because |vc| is the radius, the numerator is r² − d², so this value equals r − d, the
        // radial gap that must be within tolerance for the circle to reach the disk.
        double cos = (2 * vc.Dot(vp) - vp.Dot(vp)) / (r + d);
        if (Math.Abs(cos) > tolerance) return null;
        // By the law of cosines, a circle point at angle φ from the point's direction lies at
        // distance² (r−d)² + 4rd·sin²(φ/2); setting that distance to tolerance gives this
        // half-width φ.
        double sine = 2 * Math.Asin(Math.Sqrt(Math.Clamp((tolerance * tolerance - cos * cos) / (4 * r * d), 0, 1)));
        double center = Math.Atan2((-vc).Cross(vp), vc.Dot(vc) - vc.Dot(vp));
        // Both boundary angles become parameters as in Closest; those in [minimum, 1] are kept and
        // the smallest is returned.
        return new[] { center - sine, center + sine }
            .Select(angle => PositiveAngle(Math.Sign(arc.Sweep) * angle) / Math.Abs(arc.Sweep))
            .Where(t => t >= minimum && t <= 1)
            .Cast<double?>()
            .Aggregate<double?, double?>(null, (best, value) => best is null || value < best ? value : best);
    }

    /// <summary>
    /// Scans pieces forward from minimum and returns the first disk entry, the earliest chain
    /// position not before minimum.
    /// </summary>
    private static Position? Earliest(Arc[] arcs, V point, Position minimum, double tolerance, Action cancel)
    {
        for (int segment = minimum.Segment; segment < arcs.Length; segment++)
        {
            cancel();
            double? t = EnterDisk(arcs[segment], point, segment == minimum.Segment ? minimum.T : 0, tolerance);
            if (t is not null) return new Position(segment, t.Value);
        }
        return null;
    }

    /// <summary>
    /// Traverses the same geometry backwards: the offset is re-based to the old end, and sweep and
    /// tangents are negated and swapped, so t here matches 1 − t on the original.
    /// </summary>
    private static Arc Reverse(Arc arc) => new(arc.End, arc.Start, arc.Center, arc.Sweep is 0 ? default : arc.CenterOffset - (arc.End - arc.Start), arc.Radius, -arc.Sweep, -arc.EndTangent, -arc.StartTangent, arc.Length);

    /// <summary>
    /// Tests whether samples first..last match, in order, nondecreasing chain positions each within
    /// tolerance. The first sample is pinned to the chain start, and with forceLast the last sample
    /// to the chain end; collect receives each accepted match.
    /// </summary>
    private static bool Correspond(Arc[] arcs, Point2[] points, int first, int last, double tolerance, bool forceLast, Action cancel, Action<int, double, int, double>? collect = null)
    {
        // Backward pass: each sample's earliest reverse entry after its successor gives, on the
        // forward chain, the latest position where it still fits before that successor; these
        // become upper bounds.
        var reverse = arcs.Reverse().Select(Reverse).ToArray();
        var reverseAnchor = new Position[last - first + 1];
        var previous = new Position(0, 0);
        for (int i = last; i >= first; i--)
        {
            cancel();
            Position? p = i == last && forceLast
                ? (At(reverse[0], 0) - Vec(points[i])).Length <= tolerance ? new Position(0, 0) : null
                : Earliest(reverse, Vec(points[i]), previous, tolerance, cancel);
            if (p is null) return false;
            previous = p.Value;
            // Converts the reverse segment and parameter back to forward coordinates.
            reverseAnchor[i - first] = new Position(arcs.Length - 1 - p.Value.Segment, 1 - p.Value.T);
        }
        // Forward pass: each interior sample takes the closest point between its predecessor's
        // match and its own bound, keeping the order monotone.
        previous = new Position(0, 0);
        for (int i = first; i <= last; i++)
        {
            cancel();
            (double Distance, int Segment, double T) result;
            if (i == first)
            {
                double distance = (At(arcs[0], 0) - Vec(points[i])).Length;
                result = (distance, 0, 0);
            }
            else if (i == last && forceLast)
            {
                double distance = (At(arcs[^1], 1) - Vec(points[i])).Length;
                result = (distance, arcs.Length - 1, 1);
            }
            else
            {
                result = Locate(arcs, Vec(points[i]), previous, reverseAnchor[i - first], cancel);
            }
            // A single match over tolerance fails the whole correspondence.
            if (result.Distance > tolerance) return false;
            previous = new Position(result.Segment, result.T);
            collect?.Invoke(i, result.Distance, result.Segment, result.T);
        }
        return true;
    }

    /// <summary>
    /// Resolution comes from samples and segment endpoints. Next come per-piece geometry, join and
    /// endpoint checks, then the ordered correspondence with tolerance widened by resolution; any
    /// broken rule throws.
    /// </summary>
    public static Observation Observe(Plan plan, Point2[] samples, double tolerance, bool includeDetails = false, Action? check = null)
    {
        Action cancel = check ?? delegate { };
        cancel();
        Need(plan.Segments.Length > 0, "Fit must contain actual line or arc segments.");
        double resolution = Resolution(samples.Concat(plan.Segments.SelectMany(s => new[] { s.Start, s.End })));
        Need(tolerance >= resolution, "Requested sample tolerance is below the numerical resolution of these coordinates.");
        var arcs = new Arc[plan.Segments.Length];
        int lines = 0;
        int circular = 0;
        double maxJoint = 0;
        // Segment index i here exempts the join between segments i−1 and i.
        var corners = plan.CornerVertexIndices.ToHashSet();
        for (int i = 0; i < arcs.Length; i++)
        {
            cancel();
            arcs[i] = Geometry(plan.Segments[i]);
            Need(arcs[i].Length > resolution, "Fit contains a segment below coordinate resolution.");
            if (arcs[i].Sweep is 0) lines++; else circular++;
            if (i > 0) Need((arcs[i].Start - arcs[i - 1].End).Length <= resolution, "Fit segments do not share their retained join point.");
            if (i > 0 && !corners.Contains(i))
            {
                // atan2(cross, dot) gives the full signed angle, so a reversed direction yields π.
                double angleError = Math.Abs(Math.Atan2(arcs[i - 1].EndTangent.Cross(arcs[i].StartTangent), arcs[i - 1].EndTangent.Dot(arcs[i].StartTangent)));
                maxJoint = Math.Max(maxJoint, angleError);
                Need(angleError <= JoinAngularResolution, "Actual arc/line join is not forward G1 tangent-continuous.");
            }
        }
        // The chain must start at the first sample; a closed chain must return to its own start,
        // an open one must end at the last sample.
        Need((arcs[0].Start - Vec(samples[0])).Length <= resolution, "Fit changed the first requested endpoint.");
        if (plan.Closed)
        {
            Need((arcs[^1].End - arcs[0].Start).Length <= resolution, "Closed fit has an open seam.");
            if (!corners.Contains(0))
            {
                double angleError = Math.Abs(Math.Atan2(arcs[^1].EndTangent.Cross(arcs[0].StartTangent), arcs[^1].EndTangent.Dot(arcs[0].StartTangent)));
                maxJoint = Math.Max(maxJoint, angleError);
                Need(angleError <= JoinAngularResolution, "Closed smooth fit has a non-tangent seam.");
            }
        }
        else Need((arcs[^1].End - Vec(samples[^1])).Length <= resolution, "Fit changed the last requested endpoint.");
        var details = includeDetails ? new List<SmoothPolylineSample409>() : null;
        double maximum = 0;
        double squares = 0;
        // Only an open plan pins the last sample to the chain end; a closed plan's last sample is
        // matched freely before the seam.
        Need(Correspond(arcs, samples, 0, samples.Length - 1, tolerance + resolution, !plan.Closed, cancel,
            (index, distance, segment, parameter) =>
            {
                maximum = Math.Max(maximum, distance);
                squares += distance * distance;
                details?.Add(new SmoothPolylineSample409(index, segment, parameter, distance));
            }), "Supplied points have no feasible ordered correspondence to the actual arc/line chain within fit_tolerance.");
        // Largest spacing between consecutive samples, including the wrap-around gap when closed.
        double chord = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            cancel();
            if (i > 0) chord = Math.Max(chord, (Vec(samples[i]) - Vec(samples[i - 1])).Length);
        }
        if (plan.Closed) chord = Math.Max(chord, (Vec(samples[0]) - Vec(samples[^1])).Length);
        return new Observation(resolution, maximum, Math.Sqrt(squares / samples.Length), chord, maxJoint, lines, circular, details?.ToArray());
    }

    /// <summary>
    /// Unit tangent at `at` of the circle through three points, oriented along the points' order.
    /// Falls back to forward's unit when the points are nearly collinear or the tangent opposes
    /// forward.
    /// </summary>
    private static V CircleTangent(V first, V middle, V last, V at, V forward)
    {
        var ab = middle - first;
        var ac = last - first;
        double denominator = ab.Cross(ac);
        // Collinearity is judged relative to the chord lengths, independent of coordinate scale.
        if (Math.Abs(denominator) <= 1.0e-12 * ab.Length * ac.Length) return forward.Unit;
        var center = new V((ab.Dot(ab) * ac.Y - ac.Dot(ac) * ab.Y) / (2 * denominator), (ac.Dot(ac) * ab.X - ab.Dot(ab) * ac.X) / (2 * denominator));
        // Rotating the radius left gives the counterclockwise tangent; the denominator's sign
        // flips it for clockwise-turning points.
        var tangent = (at - (first + center)).Left * Math.Sign(denominator);
        return Finite(tangent) && tangent.Length > 0 && tangent.Unit.Dot(forward.Unit) > 0 ? tangent.Unit : forward.Unit;
    }

    /// <summary>
    /// Marked corners get a zero vector. Fit never uses it, because corners become knots whose
    /// tangents it recomputes.
    /// </summary>
    private static V[] Tangents(Point2[] points, bool closed, int[] corners, Point2? requestedStart, Point2? requestedEnd, Action cancel)
    {
        int count = points.Length;
        var tangents = new V[count];
        var marked = corners.ToHashSet();
        for (int i = 0; i < count; i++)
        {
            cancel();
            V current = Vec(points[i]);
            V previous = Vec(points[(i + count - 1) % count]);
            V next = Vec(points[(i + 1) % count]);
            if (!closed && i is 0)
            {
                // Uses the requested direction, else the circle through the first (or last) three
                // samples, else the chord.
                tangents[i] = requestedStart is not null ? Vec(requestedStart).Unit : count > 2 ? CircleTangent(current, next, Vec(points[2]), current, next - current) : (next - current).Unit;
            }
            else if (!closed && i == count - 1)
            {
                tangents[i] = requestedEnd is not null ? Vec(requestedEnd).Unit : count > 2 ? CircleTangent(Vec(points[count - 3]), previous, current, current, current - previous) : (current - previous).Unit;
            }
            else if (marked.Contains(i))
            {
                tangents[i] = new V();
            }
            else
            {
                var incoming = (current - previous).Unit;
                var outgoing = (next - current).Unit;
                // incoming + outgoing near zero means the path doubles back at this sample.
                Need((incoming + outgoing).Length > 1.0e-10, "A reversing source cusp must be an explicit corner_index.");
                // A side is proper when its chord continues a straight run: the chord beyond it
                // has the same direction and no corner interrupts it.
                bool incomingProper = (closed || i >= 2) && !marked.Contains((i + count - 1) % count) && SameDirection(incoming, (previous - Vec(points[(i + count - 2) % count])).Unit);
                bool outgoingProper = (closed || i + 2 < count) && !marked.Contains((i + 1) % count) && SameDirection(outgoing, (Vec(points[(i + 2) % count]) - next).Unit);
                // A straight run on one side only supplies the tangent, so a line stays straight
                // into a curve: (0,0),(1,0),(2,0),(3,1) gives (1,0) at index 2. Otherwise the
                // three-point circle is used, with the bisector as forward.
                tangents[i] = incomingProper && !outgoingProper ? incoming : outgoingProper && !incomingProper ? outgoing : CircleTangent(previous, current, next, current, incoming + outgoing);
            }
        }
        return tangents;
    }

    private static Segment? FromTangent(V a, V b, V tangent, int first, int last)
    {
        var chord = b - a;
        // Two coincident points have no defined control direction or inverse branch.
        double length = chord.Length;
        if (length <= 0) return null;
        double normal = chord.Dot(tangent.Left);
        double along = chord.Dot(tangent);
        // A chord nearly along the tangent gives a line, or null when b lies behind a.
        if (Math.Abs(normal) <= 64 * MachineEpsilon * length)
        {
            if (!(along > 0)) return null;
            return new Segment(a.Point, b.Point, 0, first, last);
        }
        // The chord–tangent angle is half the sweep. Example: tangent (1,0) and chord (1,1) give
        // sweep π/2 and bulge tan(π/8) ≈ 0.414, a quarter circle.
        double sweep = 2 * Math.Atan2(normal, along);
        // Rejecting sweeps beyond a half turn (with small slack) keeps every arc minor.
        if (Math.Abs(sweep) > Math.PI + 1.0e-10) return null;
        double bulge = Math.Tan(sweep / 4);
        return double.IsFinite(bulge) ? new Segment(a.Point, b.Point, bulge, first, last) : null;
    }

    /// <summary>
    /// Two arcs from a to b matching ta at a and tb at b, meeting at a shared point with a common
    /// tangent, or null.
    /// </summary>
    private static Segment[]? Biarc(V a, V b, V ta, V tb, int first, int last)
    {
        var span = b - a;
        double spanSquared = span.Dot(span);
        double alignment = ta.Dot(tb);
        double a0 = Math.Max(0, 2 * (1 - alignment));
        double b0 = span.Dot(ta + tb);
        // Solves a0·s² + 2·b0·s − |span|² = 0, i.e. |(b − tb·s) − (a + ta·s)| = 2s, for the equal
        // control length s. The rationalized form needs no division by a0, which is 0 for parallel
        // tangents.
        double b2 = Math.Sqrt(b0 * b0 + a0 * spanSquared);
        double d = b0 + b2;
        // A vanishing or nonpositive denominator leaves no positive s, e.g. parallel tangents with
        // span·(ta+tb) ≤ 0.
        if (!double.IsFinite(d) || d <= 64 * MachineEpsilon * Math.Sqrt(spanSquared)) return null;
        double scale = spanSquared / d;
        // The join is the midpoint of a + ta·s and b − tb·s.
        var middle = (a + b + (ta - tb) * scale) * 0.5;
        var first1 = FromTangent(a, middle, ta, first, last);
        // The second arc is built backwards from b with −tb, then reversed with negated bulge so
        // it runs from the join to b.
        var second1 = FromTangent(b, middle, -tb, first, last);
        if (first1 is null || second1 is null) return null;
        var reversed = new Segment(second1.End, second1.Start, -second1.Bulge, first, last);
        return [first1, reversed];
    }

    private static bool Fits(Segment[] segments, Point2[] values, int first, int last, double tolerance, Action cancel)
        => Correspond(segments.Select(Geometry).ToArray(), values, first, last, tolerance, true, cancel);

    /// <summary>
    /// Agreement within 1e-10 radians; opposite directions give π and fail.
    /// </summary>
    private static bool SameDirection(V a, V b)
        => Math.Abs(Math.Atan2(a.Cross(b), a.Dot(b))) <= 1.0e-10;

    /// <summary>
    /// One piece suffices only when the arc fixed by the start tangent also arrives along tb.
    /// </summary>
    private static Segment[]? Single(V a, V b, V ta, V tb, int first, int last)
    {
        var segment = FromTangent(a, b, ta, first, last);
        return segment is not null && SameDirection(Geometry(segment).EndTangent, tb) ? [segment] : null;
    }

    public static Plan Fit(Point2[] points, double tolerance, bool closed = false, int[]? cornerIndices = null, Point2? startTangent = null, Point2? endTangent = null, Action? check = null, Action<Segment>? account = null)
    {
        Action cancel = check ?? delegate { };
        cancel();
        Need(points.Length >= (closed ? 3 : 2), "Fit needs ordered distinct samples.");
        double resolution = Resolution(points);
        Need(double.IsFinite(tolerance) && tolerance >= resolution, "Positive fit_tolerance must reach the numerical resolution of the supplied coordinates.");
        for (int i = 0; i < points.Length; i++) { cancel(); Need(Finite(Vec(points[i])), "Fit samples must be finite."); if (i > 0) Need((Vec(points[i]) - Vec(points[i - 1])).Length > resolution, "Consecutive sample spacing is below coordinate resolution."); }
        Need((Vec(points[0]) - Vec(points[^1])).Length > resolution, "Do not repeat the first sample; request closure explicitly.");
        int[] corners = cornerIndices ?? [];
        // Closed fits accept any corner index; open fits accept only interior ones.
        Need(corners.Distinct().Count() == corners.Length && corners.All(i => i >= 0 && i < points.Length && (closed || (i > 0 && i < points.Length - 1))), "Corner indices must name distinct internal samples.");
        Need((startTangent is null) == (endTangent is null) && (!closed || startTangent is null), "Endpoint directions belong to an open fit and must be supplied together.");
        var rawTangents = Tangents(points, closed, corners, startTangent, endTangent, cancel);
        var cornerSet = corners.ToHashSet();
        // A closed fit repeats the first sample and tangent at the end so the seam is fitted like
        // any other span.
        var sequence = closed ? points.Concat([points[0]]).ToArray() : points;
        var tangentSequence = closed ? rawTangents.Concat([rawTangents[0]]).ToArray() : rawTangents;
        // Open, 10 samples, corners [4,7] gives knots 0,4,7,9; closed, 6 samples, corners [0,3]
        // gives 0,3,6.
        var knots = new[] { 0 }.Concat(corners.Where(i => i != 0)).Concat([sequence.Length - 1]).Distinct().OrderBy(i => i).ToArray();
        var segments = new List<Segment>();
        for (int k = 0; k < knots.Length - 1; k++)
        {
            cancel();
            int first = knots[k];
            int last = knots[k + 1];
            V ta = tangentSequence[first];
            V tb = tangentSequence[last];
            // At a corner, or at an open end without a requested direction, the span's tangent
            // comes from its own first three samples (or its chord for two), since a corner's
            // estimated tangent is zero.
            if (cornerSet.Contains(first % points.Length) || (!closed && first is 0 && startTangent is null)) ta = last - first >= 2 ? CircleTangent(Vec(sequence[first]), Vec(sequence[first + 1]), Vec(sequence[first + 2]), Vec(sequence[first]), Vec(sequence[first + 1]) - Vec(sequence[first])) : (Vec(sequence[last]) - Vec(sequence[first])).Unit;
            if (cornerSet.Contains(last % points.Length) || (!closed && last == sequence.Length - 1 && endTangent is null)) tb = last - first >= 2 ? CircleTangent(Vec(sequence[last - 2]), Vec(sequence[last - 1]), Vec(sequence[last]), Vec(sequence[last]), Vec(sequence[last]) - Vec(sequence[last - 1])) : (Vec(sequence[last]) - Vec(sequence[first])).Unit;
            // Pushing the right half before the left makes left halves pop first, so pieces are
            // appended in sample order.
            var stack = new Stack<(int First, int Last, V Start, V End)>();
            stack.Push((first, last, ta, tb));
            bool firstSegment = true;
            while (stack.Count > 0)
            {
                cancel();
                var work = stack.Pop();
                V a = Vec(sequence[work.First]);
                V b = Vec(sequence[work.Last]);
                Segment[]? fit = Single(a, b, work.Start, work.End, work.First, work.Last);
                if (fit is null || !Fits(fit, sequence, work.First, work.Last, tolerance, cancel)) fit = Biarc(a, b, work.Start, work.End, work.First, work.Last);
                if (fit is not null && Fits(fit, sequence, work.First, work.Last, tolerance, cancel))
                {
                    foreach (Segment segment in fit)
                    {
                        // Only a corner span's first piece is flagged, which blocks merging across
                        // the corner and exempts that join from tangent checks.
                        Segment finalized = segment with { StartsAtCorner = firstSegment && cornerSet.Contains(first % points.Length) };
                        account?.Invoke(finalized);
                        segments.Add(finalized);
                        firstSegment = false;
                    }
                }
                else
                {
                    // With only two samples there is nothing left to split at, so failure is
                    // final.
                    Need(work.Last - work.First > 1, "Adjacent samples and tangent conditions cannot define finite forward minor biarcs. Mark an intended cusp/corner or revise its endpoint directions.");
                    int middle = work.First + (work.Last - work.First) / 2;
                    // The split sample's estimated tangent becomes the shared boundary tangent of
                    // both halves.
                    var tangent = tangentSequence[middle];
                    stack.Push((middle, work.Last, tangent, work.End));
                    stack.Push((work.First, middle, work.Start, tangent));
                }
            }
        }
        // Merges collinear lines, or same-direction arcs with matching center and radius within
        // resolution whose combined sweep stays at most π; the merged bulge is tan(total sweep/4).
        var merged = new List<Segment>();
        foreach (var segment in segments)
        {
            cancel();
            if (merged.Count is 0 || segment.StartsAtCorner) { merged.Add(segment); continue; }
            var previous = merged[^1];
            var oldArc = Geometry(previous);
            var nextArc = Geometry(segment);
            bool line = oldArc.Sweep is 0 && nextArc.Sweep is 0 && SameDirection(oldArc.EndTangent, nextArc.StartTangent);
            bool sameArc = oldArc.Sweep is not 0 && nextArc.Sweep is not 0 && Math.Sign(oldArc.Sweep) == Math.Sign(nextArc.Sweep) && Math.Abs(oldArc.Sweep + nextArc.Sweep) <= Math.PI + 1.0e-12 && (oldArc.Center - nextArc.Center).Length <= resolution && Math.Abs(oldArc.Radius - nextArc.Radius) <= resolution;
            if (line || sameArc) merged[^1] = previous with { End = segment.End, Bulge = line ? 0 : Math.Tan((oldArc.Sweep + nextArc.Sweep) / 4), SourceLast = segment.SourceLast };
            else merged.Add(segment);
        }
        // Corner indices are recomputed as positions in the merged list, the segment indexing
        // Observe expects.
        var gapFit = new Plan([.. merged], closed, merged.Select((segment, index) => (segment, index)).Where(p => p.segment.StartsAtCorner).Select(p => p.index).ToArray());
        // Observe's measurements are discarded; it serves only as a throwing re-check with the
        // resolution-widened tolerance.
        Observe(gapFit, points, tolerance, check: cancel);
        return gapFit;
    }

    public static void RequireEndpointDirections(Plan plan, Point2? start, Point2? end)
    {
        if (start is null && end is null) return;
        Need(start is not null && end is not null && !plan.Closed, "Endpoint directions require an open fit.");
        // The first piece's start tangent and the last piece's end tangent must match the
        // requested unit directions within 1e-10 radians.
        Need(SameDirection(Geometry(plan.Segments[0]).StartTangent, Vec(start!).Unit) && SameDirection(Geometry(plan.Segments[^1]).EndTangent, Vec(end!).Unit), "Actual Polyline endpoints do not follow the requested forward tangent directions.");
    }
}

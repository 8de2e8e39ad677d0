/*
 * Turns a set of sketch curves into differentiable coordinates and answers mobility questions
 * about them. The constructor gives each free coordinate of each curve it can model a variable
 * index, and records whether any id could not be modelled. Build then turns one constraint into
 * residual rows whose values and gradients are read off those variables. Admissible checks a
 * proposed step against the linearized shapes. Translation works separately, from the stored
 * geometry and the motion alone, deciding whether rigidly moving some curves keeps a constraint.
 */
namespace NanoCAD.Contracts;

/// <summary>Exact internal point/value geometry for one mobility probe.</summary>
internal sealed class MobilityGeometry
{
    /// <summary>
    /// Number of variable indices handed out so far; Scalar takes the next one for each non-fixed
    /// coordinate, so indices run from zero to Variables minus one.
    /// </summary>
    internal int Variables { get; private set; }
    /// <summary>
    /// Cleared when an id is missing from the snapshot or its curve throws Unsupported while being
    /// modelled; such ids get no member.
    /// </summary>
    internal bool Complete { get; private set; } = true;
    private readonly Dictionary<string, Member> members = new(StringComparer.Ordinal);
    /// <summary>
    /// Dense index per (curve id, key) pair, numbered in first-request order by Feature.
    /// </summary>
    private readonly Dictionary<(string Id, string Key), int> features = [];

    internal MobilityGeometry(string[] ids, IReadOnlyDictionary<string, SketchConstraintCurve> snapshot,
                              HashSet<string> fixedIds, Action? cancel)
    {
        foreach (var id in ids)
        {
            // Invoked once per id, before that id is processed.
            cancel?.Invoke();
            if (!snapshot.TryGetValue(id, out var source)) { Complete = false; continue; }
            bool fixedMember = fixedIds.Contains(id);
            var member = new Member { Kind = source.Kind, Source = source };
            try {
            switch (source.Kind)
            {
                case "point":
                    // A point stores the same P as Start and Center, so At accepts "start" or
                    // "center" for it; the stored center falls back to the start when absent.
                    member.Start = member.Center = Point("center", source.Center ?? source.Start, id, fixedMember);
                    break;
                case "line":
                    member.Start = Point("start", source.Start, id, fixedMember);
                    member.End = Point("end", source.End, id, fixedMember);
                    var direction = member.Direction;
                    // Length is the norm of the endpoint difference, tagged with this line's
                    // length feature.
                    member.Length = direction.Norm().AsFeature(Feature(id, "length"));
                    // The angle gradient follows d atan2(y,x) = (x dy - y dx)/(x²+y²); for
                    // direction (1,0) it reduces to the gradient of the y component.
                    double angle = Math.Atan2(direction.Y.Value, direction.X.Value);
                    double denominator = member.Length.Value * member.Length.Value;
                    member.Angle = new MobilityValue(angle,
                        MobilityValue.Sum((direction.Y * (direction.X.Value / denominator)).Gradient,
                                          direction.X.Gradient, -direction.Y.Value / denominator),
                        new Dictionary<int, double> { [Feature(id, "angle")] = 1 }, false);
                    // For a fixed line the length and angle become plain constants built from
                    // their current numbers.
                    if (fixedMember) { member.Length = (MobilityValue)member.Length.Value; member.Angle = (MobilityValue)angle; }
                    break;
                case "circle":
                case "arc":
                    member.Center = Point("center", source.Center, id, fixedMember);
                    if (source.Radius <= 0) throw new Unsupported();
                    member.Radius = Scalar("radius", source.Radius, id, fixedMember);
                    if (source.Kind == "arc")
                    {
                        // An arc needs both endpoints and a sweep whose magnitude is strictly
                        // between zero and a full turn.
                        if (source.Start is null || source.End is null ||
                            Math.Abs(source.Sweep) is not (> 0 and < 2 * Math.PI))
                            throw new Unsupported();
                        (member.Start, member.StartAngle) = Radial(
                            "start", source.Start, member, id, fixedMember);
                        (member.End, member.EndAngle) = Radial(
                            "end", source.End, member, id, fixedMember);
                        // Checks that the start angle advanced by the signed sweep lands on the
                        // stored end point; for center (0,0), radius 1, start angle 0 and sweep
                        // pi/2 the end must be (0,1).
                        if (!DrawingProfileGeometry.Same(
                                new Point2(source.Center.X + source.Radius * Math.Cos(member.StartAngle.Value + source.Sweep),
                                           source.Center.Y + source.Radius * Math.Sin(member.StartAngle.Value + source.Sweep)),
                                source.End))
                            throw new Unsupported();
                    }
                    break;
                default: throw new Unsupported();
            }
            // Only a member built without throwing is added; the catch marks the geometry
            // incomplete and leaves that id out.
            members.Add(id, member); }
            catch (Unsupported) { Complete = false; }
        }
    }

    /// <summary>
    /// Classifies a rigid translation by motion of the curves in ids as "permitted", "blocked" or
    /// "unknown" for one constraint, without building equations.
    /// </summary>
    internal string Translation(SketchConstraintSpec spec, HashSet<string> ids, SketchMobilityMotion motion)
    {
        bool firstMoves = ids.Contains(spec.First), secondMoves = spec.Second is not null && ids.Contains(spec.Second);
        // Nothing the constraint refers to moves.
        if (!firstMoves && !secondMoves && (spec.Third is null || !ids.Contains(spec.Third))) return "permitted";
        // A fix blocks only when its own curve is among the moved ones.
        if (spec.Kind is "fix_point" or "fix") return firstMoves ? "blocked" : "permitted";
        // These kinds depend only on orientation or size, which a translation leaves unchanged.
        if (spec.Kind is "horizontal" or "vertical" or "diameter" or "parallel" or "radius" or "length" or "equal" or "angle" or "perpendicular") return "permitted";
        if (spec.Kind == "symmetric")
        {
            if (spec.Third is null || !members.TryGetValue(spec.Third, out var axisSymmetric) || axisSymmetric.Kind != "line") return "unknown";
            int originalAxis = ids.Contains(spec.Third) ? 1 : 0;
            // Motions are taken relative to the axis: each side is 1 when it moves and the axis
            // does not, -1 when only the axis moves, and 0 otherwise.
            int signedFirst = (firstMoves ? 1 : 0) - originalAxis, signedSecond = (secondMoves ? 1 : 0) - originalAxis;
            var direction = axisSymmetric.Direction;
            double unitX = direction.X.Value / axisSymmetric.Length.Value, unitY = direction.Y.Value / axisSymmetric.Length.Value;
            double projection = (unitX * motion.dx + unitY * motion.dy) * signedFirst;
            // Residual of the mirror condition after the move: s1 times the reflected motion
            // 2(d·u)u - d, minus s2 times d. With a horizontal axis, motion (1,0) and only the
            // first moving, the residual is (1,0), so blocked; with both moving it is zero.
            double residualX = 2 * projection * unitX - (signedFirst + signedSecond) * motion.dx;
            double residualY = 2 * projection * unitY - (signedFirst + signedSecond) * motion.dy;
            if (residualX == 0 && residualY == 0) return "permitted";
            double residual = Math.Max(Math.Abs(residualX), Math.Abs(residualY)), moveScale = Math.Max(Math.Abs(motion.dx), Math.Abs(motion.dy));
            // A nonzero residual below 1e-10 of the motion size cannot be told from rounding, so
            // the result is "unknown".
            return residual <= 1e-10 * moveScale ? "unknown" : "blocked";
        }
        // Equal flags can only reach here when both sides move together, which keeps any two-curve
        // relation.
        if (firstMoves == secondMoves && spec.Third is null) return "permitted";
        // Here exactly one side moves, and these kinds are reported as blocked.
        if (spec.Kind is "coincident" or "concentric" or "distance") return "blocked";
        if (spec.Kind == "distance_x") return motion.dx == 0 ? "permitted" : "blocked";
        if (spec.Kind == "distance_y") return motion.dy == 0 ? "permitted" : "blocked";
        if (spec.Kind is "tangent" or "collinear")
        {
            if (!members.TryGetValue(spec.First, out var first) || spec.Second is null || !members.TryGetValue(spec.Second, out var second)) return "unknown";
            var line = first.Kind == "line" ? first : second.Kind == "line" ? second : null;
            // Without a line, as with two circles, the result is blocked.
            if (line is null) return "blocked";
            // Cross product of the line direction and the motion; zero means the motion runs along
            // the line. Direction (2,0) with motion (3,0) gives 0, with motion (0,1) gives 2.
            double determinant = line.Direction.X.Value * motion.dy - line.Direction.Y.Value * motion.dx;
            if (determinant == 0) return "permitted";
            double moveScale = Math.Max(Math.Abs(motion.dx), Math.Abs(motion.dy));
            // The tolerance scales with line length and motion size, so it does not depend on
            // units.
            return Math.Abs(determinant) <= 1e-10 * line.Length.Value * moveScale ? "unknown" : "blocked";
        }
        return "unknown";
    }

    /// <summary>
    /// Tests a step on variable indices by evaluating each stored value to first order; indices
    /// absent from delta count as unchanged.
    /// </summary>
    internal bool Admissible(IReadOnlyDictionary<int, double> delta)
    {
        foreach (var member in members.Values)
        {
            double K(MobilityValue v) => v.Value + v.Gradient.Sum(p => p.Value * delta.GetValueOrDefault(p.Key));
            // The radius must stay strictly positive; NaN also fails this test.
            if (member.Radius is not null && !(K(member.Radius) > 0)) return false;
            // A line whose endpoints would coincide is rejected.
            if (member.Kind == "line" && K(member.Start!.X) == K(member.End!.X) && K(member.Start.Y) == K(member.End.Y)) return false;
            // The absolute difference of arc start and end angles must stay exactly as it is now.
            if (member.Kind == "arc" && Math.Abs(K(member.StartAngle!) - K(member.EndAngle!)) != Math.Abs(member.StartAngle!.Value - member.EndAngle!.Value)) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds residual rows that are zero when the constraint holds, plus facts about the current
    /// configuration; cases it cannot model throw Unsupported. joined reports whether an endpoint
    /// of one curve meets an endpoint of another.
    /// </summary>
    internal Equations Build(SketchConstraintSpec spec, Func<string, string, string, string, bool> joined)
    {
        // Non-arc members pass; for an arc, the contact point must lie on it and not at either
        // endpoint.
        void CheckArcInterior(Member point, Point2 contact)
        {
            if (point.Kind != "arc") return;
            var arc = point.Source;
            if (!DrawingArcContours.OnArc(arc, contact, false) ||
                DrawingProfileGeometry.Same(arc.Start, contact) || DrawingProfileGeometry.Same(arc.End, contact))
                throw new Unsupported();
        }
        if (spec.FirstSegmentIndex is not null || spec.SecondSegmentIndex is not null ||
            spec.ThirdSegmentIndex is not null) throw new Unsupported();
        var first = Existing(spec.First); var second = spec.Second is null ? null : Existing(spec.Second);
        // A missing value reads as 0; kinds that need a value check spec.Value themselves.
        double requested = spec.Value ?? 0; if (!double.IsFinite(requested)) throw new Unsupported();
        var rows = new List<MobilityValue>(); var facts = new List<MobilityValue>();
        switch (spec.Kind)
        {
            case "horizontal": case "vertical":
            {
                bool horizontal = spec.Kind == "horizontal"; rows.Add(horizontal ? first.Direction.Y : first.Direction.X);
                // Fact: the angle minus the nearest multiple of pi (horizontal) or nearest pi/2 +
                // k·pi (vertical); an angle of 3.1 snaps to pi.
                var angle = Angle(first); facts.Add(angle - (MobilityValue)Snap(angle.Value, horizontal ? 0 : Math.PI / 2, Math.PI));
                var length = horizontal ? first.Direction.X : first.Direction.Y;
                // This fact is added only when the component is nonzero, because its sign picks
                // whether it must equal plus or minus the length.
                if (length.Value != 0)
                    facts.Add(length - first.Length! * Math.Sign(length.Value));
                break;
            }
            case "parallel": case "perpendicular": Relative(Angle(second!) - Angle(first), spec.Kind == "parallel" ? 0 : Math.PI / 2, Math.PI, rows); break;
            case "angle": {
                // IEEERemainder brings the difference into [-pi, pi]; the requested degrees take
                // its sign, so -1.0 rad with 60 degrees targets -pi/3.
                var movingAngle = Angle(second!) - Angle(first); double normalized = Math.IEEERemainder(movingAngle.Value, 2 * Math.PI);
                // Rejects values outside (0,180) degrees, and nearly parallel lines whose sine is
                // below 1e-12, where the orientation sign is undefined.
                if (spec.Value is null || requested <= 0 || requested >= 180 || Math.Abs(Math.Sin(normalized)) < 1e-12) throw new Unsupported();
                Relative(movingAngle, Math.Sign(normalized) * requested * Math.PI / 180, 2 * Math.PI, rows); break; }
            // Point subtracts the current values, giving rows that are zero now and whose
            // gradients pin the point.
            case "fix_point": Point(first.At(spec.FirstPoint), rows); break;
            case "fix":
                if (first.Kind == "line") { Point(first.Start!, rows); Point(first.End!, rows); }
                else { Point(Center(first), rows); if (first.Radius is not null) Scalar(first.Radius, rows);
                    if (first.StartAngle is not null) { Scalar(first.StartAngle, rows); Scalar(first.EndAngle!, rows); } }
                break;
            case "coincident": Vector(first.At(spec.FirstPoint) - second!.At(spec.SecondPoint), rows); break;
            case "concentric": Vector(Center(first) - Center(second!), rows); break;
            case "symmetric":
                Member axis = Existing(spec.Third); var direction = axis.Direction; var length2 = axis.Length!;
                // 1/L² for the axis; a constant when the length has no gradient, otherwise chained
                // with derivative -2/L³.
                var inverseSquare = length2.Gradient.Count == 0 ? (MobilityValue)(1 / (length2.Value * length2.Value)) :
                    length2.Chain(1 / (length2.Value * length2.Value), -2 / Math.Pow(length2.Value, 3));
                // Reflects a point across the axis line: A + 2((p-A)·d)/|d|² d - (p-A).
                P Mirror(P point) { var t = point - axis.Start!; var scale = MobilityValue.Times(t.Dot(direction), inverseSquare) * 2;
                    return new(axis.Start!.X + MobilityValue.Times(direction.X, scale) - t.X, axis.Start.Y + MobilityValue.Times(direction.Y, scale) - t.Y); }
                // For two circles, the mirrored first center must equal the second center and the
                // radii must match.
                if (first.Kind == "circle" && second?.Kind == "circle") { Vector(Mirror(Center(first)) - Center(second), rows); rows.Add(Radius(first) - Radius(second)); break; }
                if (first.Kind == "line" && second?.Kind == "line")
                {
                    var q1 = Mirror(first.Start!); var q2 = Mirror(first.End!);
                    // The endpoint pairing is chosen from current positions; if both pairings
                    // match or neither does, the pair is rejected.
                    bool straight = Same(q1, second.Start!) && Same(q2, second.End!), swapped = Same(q1, second.End!) && Same(q2, second.Start!);
                    if (straight == swapped) throw new Unsupported(); Vector(q1 - (straight ? second.Start! : second.End!), rows); Vector(q2 - (straight ? second.End! : second.Start!), rows); break;
                }
                throw new Unsupported();
            case "diameter": case "radius":
                if (spec.Value is null || requested <= 0) throw new Unsupported();
                // A diameter constraint compares the radius with half the value.
                rows.Add(Radius(first) - (MobilityValue)(requested / (spec.Kind == "diameter" ? 2 : 1))); break;
            case "length":
                if (spec.Value is null || requested <= 0) throw new Unsupported();
                rows.Add((first.Length ?? throw new Unsupported()) - (MobilityValue)requested); break;
            // Compares lengths when both curves have one, otherwise radii.
            case "equal": rows.Add(first.Length is not null && second!.Length is not null
                ? first.Length - second.Length : Radius(first) - Radius(second!)); break;
            case "distance_x": case "distance_y": case "distance":
            {
                if (spec.Value is null || requested <= 0) throw new Unsupported();
                var delta = first.At(spec.FirstPoint) - second!.At(spec.SecondPoint);
                // A distance between the two ends of one line becomes a length row.
                if (spec.Kind == "distance" && spec.First == spec.Second && first.Kind == "line" &&
                    spec.FirstPoint != spec.SecondPoint) { rows.Add(first.Length! - (MobilityValue)requested); break; }
                // Norm throws Unsupported when the two points currently coincide.
                if (spec.Kind == "distance") { rows.Add(delta.Norm() - (MobilityValue)requested); break; }
                var component = spec.Kind == "distance_x" ? delta.X : delta.Y;
                if (component.Value == 0) throw new Unsupported();
                // The target keeps the current sign of the component: a component of -3 with value
                // 5 gives the row component + 5.
                rows.Add(component - (MobilityValue)(Math.Sign(component.Value) * requested)); break;
            }
            // The angle row keeps the lines parallel modulo pi; the cross row is the distance of
            // the second start from the first line's carrier, scaled by the current first length.
            case "collinear": Relative(Angle(second!) - Angle(first), 0, Math.PI, rows); rows.Add(((P)first.Direction).Cross(second!.Start! - first.Start!) * (1 / first.Length!.Value)); break;
            case "tangent":
                if (first.Kind == "line" || second!.Kind == "line")
                {
                    Member line = first.Kind == "line" ? first : second!, circle = first.Kind == "line" ? second! : first;
                    string lineId = first.Kind == "line" ? spec.First : spec.Second!, other = first.Kind == "line" ? spec.Second! : spec.First;
                    MobilityValue radius = Radius(circle);
                    foreach (string edge in new[] { "start", "end" })
                        foreach (string lineEdge in new[] { "start", "end" })
                            if (circle.Kind == "arc" && joined(other, edge, lineId, lineEdge))
                            { var target = edge == "start" ? circle.StartAngle! : circle.EndAngle!; Relative(Angle(line) - target, Math.PI / 2, Math.PI, rows); return new([.. rows], [.. facts]); }
                    // cross is the signed distance of the center from the line, times the line
                    // length; zero means the center lies on the line.
                    var cross = ((P)line.Direction).Cross(Center(circle) - line.Start!); if (cross.Value == 0) throw new Unsupported();
                    if (circle.Kind == "arc") { double denominator = line.Length!.Value * line.Length.Value;
                        // The contact is the projection of the center onto the line, at parameter
                        // ((C-S)·d)/|d|².
                        double contactParameter = (Center(circle) - line.Start!).Dot(line.Direction).Value / denominator;
                        CheckArcInterior(circle, new(line.Start!.X.Value + contactParameter * line.Direction.X.Value,
                            line.Start.Y.Value + contactParameter * line.Direction.Y.Value)); }
                    // Signed distance minus radius, keeping the current side. Line (0,0)-(2,0),
                    // center (1,3), radius 3: cross 6, row (6 - 2·3)/2 = 0.
                    rows.Add((cross - MobilityValue.Times(line.Length!, radius) * Math.Sign(cross.Value)) * (1 / line.Length!.Value));
                }
                else
                {
                    MobilityValue centerDistance = (Center(first) - Center(second)).Norm();
                    MobilityValue outside = Radius(first) + Radius(second!), inside = Radius(first) - Radius(second!);
                    // External tangency is assumed when the center distance is closer to r1+r2
                    // than to |r1-r2|.
                    bool external = Math.Abs(centerDistance.Value - outside.Value) < Math.Abs(centerDistance.Value - Math.Abs(inside.Value));
                    // Internal with the first radius smaller means the first circle lies inside,
                    // so the contact lies on the side away from the second center.
                    double sign = external || inside.Value >= 0 ? 1 : -1;
                    var radialUnit = Center(second) - Center(first); double scale = sign * Radius(first).Value / centerDistance.Value;
                    var contact = new Point2(Center(first).X.Value + scale * radialUnit.X.Value, Center(first).Y.Value + scale * radialUnit.Y.Value);
                    CheckArcInterior(first, contact); CheckArcInterior(second!, contact);
                    // Centers (0,0) and (3,0) with radii 1 and 2 give distance 3 and outside 3, so
                    // the tangency is external and the row is 0.
                    rows.Add(centerDistance - (external ? outside : inside * Math.Sign(inside.Value))); }
                break;
            default: throw new Unsupported();
        }
        // Any non-finite value or gradient entry rejects the constraint.
        if (rows.Concat(facts).Any(r => !double.IsFinite(r.Value) || r.Gradient.Values.Any(d => !double.IsFinite(d)))) throw new Unsupported();
        return new([.. rows], [.. facts]);
    }

    /// <summary>
    /// Fixed coordinates become constants; free ones take the next variable index with unit
    /// gradient and a feature tag for (id, key).
    /// </summary>
    private MobilityValue Scalar(string key, double value, string id, bool fixedMember)
    {
        if (!double.IsFinite(value)) throw new Unsupported();
        if (fixedMember) return (MobilityValue)value;
        int variable = Variables++;
        return new MobilityValue(value, new Dictionary<int, double> { [variable] = 1 },
            new Dictionary<int, double> { [Feature(id, key)] = 1 }, true);
    }

    private P Point(string key, Point2? point, string id, bool fixedMember)
        => point is null ? throw new Unsupported()
        : new(Scalar(key + ".x", point.X, id, fixedMember),
              Scalar(key + ".y", point.Y, id, fixedMember));

    /// <summary>
    /// Models an arc endpoint as center plus radius times (cos, sin) of a new angle variable, so it
    /// moves with the center, radius and angle.
    /// </summary>
    private (P Point, MobilityValue Angle) Radial(string name, Point2 p, Member c, string id, bool fixedMember)
    {
        double dx = p.X - c.Center!.X.Value, dy = p.Y - c.Center.Y.Value;
        // The stored point must lie near the circle of the stored radius.
        if (!DrawingProfileGeometry.Near(Math.Sqrt(dx * dx + dy * dy), c.Source.Radius)) throw new Unsupported();
        var angle = Scalar(name + ".angle", Math.Atan2(dy, dx), id, fixedMember);
        var cos = angle.Chain(Math.Cos(angle.Value), -Math.Sin(angle.Value));
        var sin = angle.Chain(Math.Sin(angle.Value), Math.Cos(angle.Value));
        var x = c.Center.X + MobilityValue.Times(c.Radius!, cos); var y = c.Center.Y + MobilityValue.Times(c.Radius!, sin);
        // Fixed arcs keep the stored coordinates as constants.
        var point = fixedMember ? new P((MobilityValue)p.X, (MobilityValue)p.Y) : new P(x.AsFeature(Feature(id, name + ".x")),
            y.AsFeature(Feature(id, name + ".y")));
        return (point, angle);
    }
    /// <summary>
    /// Returns the known index or assigns the next one, features.Count.
    /// </summary>
    private int Feature(string id, string key) => features.TryGetValue((id, key), out var v) ? v : features[(id, key)] = features.Count;
    private Member Existing(string? id) => id is not null && members.TryGetValue(id, out var m) ? m : throw new Unsupported();
    private static void Vector(P p, List<MobilityValue> rows) { rows.Add(p.X); rows.Add(p.Y); }
    /// <summary>
    /// Subtracting current values gives rows that are zero now and carry only the gradient.
    /// </summary>
    private static void Point(P p, List<MobilityValue> rows) => Vector(new P(p.X - (MobilityValue)p.X.Value, p.Y - (MobilityValue)p.Y.Value), rows);
    private static void Scalar(MobilityValue f, List<MobilityValue> rows) => rows.Add(f - (MobilityValue)f.Value);
    /// <summary>
    /// Nearest value of the form target + k·period: Snap(1.5, pi/2, pi) is pi/2.
    /// </summary>
    internal static double Snap(double actual, double target, double period) => target + period * Math.Round((actual - target) / period);
    internal static MobilityValue Angle(Member m) => m.Angle ?? throw new Unsupported();
    internal static MobilityValue Radius(Member m) => m.Radius ?? throw new Unsupported();
    internal static P Center(Member m) => m.Center ?? throw new Unsupported();
    private static void Relative(MobilityValue angle, double target, double period, List<MobilityValue> rows) =>
        rows.Add(angle - (MobilityValue)Snap(angle.Value, target, period));
    internal static bool Same(P p, P q) => DrawingProfileGeometry.Near(p.X.Value, q.X.Value) && DrawingProfileGeometry.Near(p.Y.Value, q.Y.Value);

    /// <summary>
    /// A point or vector whose coordinates carry gradients through MobilityValue arithmetic.
    /// </summary>
    internal sealed record P(MobilityValue X, MobilityValue Y)
    {
        public static P operator -(P a, P b) => new(a.X - b.X, a.Y - b.Y);
        public MobilityValue Dot(P other) => MobilityValue.Times(X, other.X) + MobilityValue.Times(Y, other.Y);
        public MobilityValue Cross(P other) => MobilityValue.Times(X, other.Y) - MobilityValue.Times(Y, other.X);
        /// <summary>
        /// Throws Unsupported at zero length, where the square-root derivative 0.5/value is
        /// undefined.
        /// </summary>
        public MobilityValue Norm() { var sqr = Dot(this); double value = Math.Sqrt(sqr.Value); return value > 0 ? sqr.Chain(value, .5 / value) : throw new Unsupported(); }
    }
    internal sealed class Unsupported : Exception;
    /// <summary>
    /// A modelled curve; fields that do not apply to its kind stay null.
    /// </summary>
    internal sealed class Member
    {
        public string Kind = ""; public SketchConstraintCurve Source = null!;
        public P? Start, End, Center; public MobilityValue? Radius, Length, Angle, StartAngle, EndAngle;
        /// <summary>
        /// Any other name, or a point the kind lacks, throws Unsupported; a line has no center and
        /// a circle no start or end.
        /// </summary>
        public P At(string where) => (where == "start" ? Start : where == "end" ? End : where == "center" ? Center : null) ?? throw new Unsupported();
        public P Direction
        {
            get
            {
                if (Kind != "line") throw new Unsupported();
                return End! - Start!;
            }
        }
    }
    /// <summary>
    /// Rows are the constraint residuals; AdditionalFacts holds residuals about the current
    /// configuration, which only horizontal and vertical add.
    /// </summary>
    internal sealed record Equations(MobilityValue[] Rows, MobilityValue[] AdditionalFacts);
}

/*
 * Places rectangles on a sheet and tests what they touch. SheetBox gives gap-aware overlap and
 * tolerant containment, SheetGroupPlacement turns frame primitives into obstacles and positions a
 * tree of member envelopes, and SheetLabelIntersection tests whether a segment or circular arc
 * meets a box. Fit tries the members' existing spacing, then a greedy compaction toward each
 * parent, and validates every layout with its local Contents routine, which asks
 * SheetPlacementSolver.Nearest for one root translation. Every loop calls the supplied check
 * action, so an exception it throws aborts the work.
 */
namespace NanoCAD.Contracts;

public readonly record struct SheetBox(double Left, double Bottom, double Right, double Top)
{
    public bool Valid => double.IsFinite(Left) && double.IsFinite(Bottom) && double.IsFinite(Right) && double.IsFinite(Top) && Left <= Right && Bottom <= Top;
    public bool HasArea => Valid && Left < Right && Bottom < Top;
    public double[] Coordinates() => [Left, Bottom, Right, Top];
    public SheetBox Union(SheetBox b) => new(Math.Min(Left, b.Left), Math.Min(Bottom, b.Bottom), Math.Max(Right, b.Right), Math.Max(Top, b.Top));
    public SheetBox Expand(double margin) => new(Left - margin, Bottom - margin, Right + margin, Top + margin);
    public SheetBox Shift(double dx, double dy) => new(Left + dx, Bottom + dy, Right + dx, Top + dy);
    /// <summary>
    /// True only when a is below b by more than two representable steps, so values within two ulps
    /// compare as equal and rounding from Shift or Union cannot flip Contains or Conflicts.
    /// </summary>
    private static bool Before(double a, double b) => a < b && System.Math.BitIncrement(System.Math.BitIncrement(a)) < b;
    public bool Contains(SheetBox b) => Valid && b.Valid && !Before(b.Left, Left) && !Before(b.Bottom, Bottom) && !Before(Right, b.Right) && !Before(Top, b.Top);
    /// <summary>
    /// Overlap after widening b by gap on every side; boxes exactly gap apart, or within two ulps
    /// of it, do not conflict.
    /// </summary>
    public bool Conflicts(SheetBox b, double gap) => Before(Left, b.Right + gap) && Before(b.Left - gap, Right) && Before(Bottom, b.Top + gap) && Before(b.Bottom - gap, Top);
}
public sealed record SheetGroupMember(string Handle, int Parent, string Side, Point2 Origin, SheetBox Envelope);
public static class SheetGroupPlacement
{
    /// <summary>
    /// Returns the frame alone as one obstacle unless all four frame edges are fully covered by
    /// zero-width primitives lying exactly on them; then it returns those edge primitives plus the
    /// other primitives merged into clusters of overlapping boxes.
    /// </summary>
    public static List<SheetBox> FrameObstacles(SheetBox frame, List<SheetBox> primitives, Action check)
    {
        var gaps = Enumerable.Range(0, 4).Select(_ => new List<(double, double)>()).ToArray();
        var used = new List<SheetBox>();
        var other = new List<SheetBox>();
        foreach (var box in primitives)
        {
            check();
            // Edges 0 and 1 are the left and right sides, 2 and 3 the bottom and top; exact
            // equality is required, so a segment moved by rounding lands in other.
            var edge = box.Left == frame.Left && box.Right == frame.Left ? 0 : box.Left == frame.Right && box.Right == frame.Right ? 1 : box.Top == frame.Bottom && box.Bottom == frame.Bottom ? 2 : box.Top == frame.Top && box.Bottom == frame.Top ? 3 : -1;
            if (edge < 0) { other.Add(box); continue; }
            gaps[edge].Add(edge < 2 ? (box.Bottom, box.Top) : (box.Left, box.Right));
            used.Add(box);
        }
        for (var edge = 0; edge < 4; edge++)
        {
            var cursor = edge < 2 ? frame.Bottom : frame.Left;
            foreach (var s in gaps[edge].OrderBy(s => s.Item1))
            {
                check();
                // A hole wider than one ulp, or an edge with no segments, leaves the border open:
                // left-edge spans (0,5) and (6,10) leave 5..6 uncovered.
                if (s.Item1 > Math.BitIncrement(cursor))
                {
                    return new() { frame };
                }
                cursor = Math.Max(cursor, s.Item2);
            }
            if (cursor < (edge < 2 ? frame.Top : frame.Right))
            {
                return new() { frame };
            }
        }
        var clusters = new List<SheetBox>();
        foreach (var box in other)
        {
            var region = box;
            for (var index = clusters.Count - 1; index >= 0; index--)
            {
                check();
                var candidate = clusters[index];
                if (candidate.Right < region.Left || candidate.Left > region.Right || candidate.Top < region.Bottom || candidate.Bottom > region.Top) continue;
                region = region.Union(candidate);
                clusters.RemoveAt(index);
                // The grown region may now reach clusters already skipped, so the scan restarts
                // from the end of the shortened list.
                index = clusters.Count;
            }
            clusters.Add(region);
        }
        used.AddRange(clusters);
        return used;
    }
    /// <summary>
    /// Returns absolute origins for all members, or null. members[0] is the root; compaction reads
    /// used[m.Parent], so each Parent index must be below its member's index.
    /// </summary>
    public static Point2[]? Fit(IReadOnlyList<SheetGroupMember> members, IReadOnlyList<SheetBox> obstacles, SheetBox area, Point2 preferred, double gap, Action check, bool compactSpacing = false)
    {
        if (members.Count == 0 || !area.HasArea) return null;
        var root = members[0].Origin;
        var local = members.Select(m => m.Envelope.Shift(-m.Origin.X, -m.Origin.Y)).ToArray();
        // Checks each member sits on its Side of its parent and clear of earlier members by gap,
        // then converts obstacles into root-translation space so one solve places the whole group.
        Point2[]? Contents(Point2[] offsets)
        {
            var positions = offsets.Select((p, i) => local[i].Shift(p.X, p.Y)).ToArray();
            var group = positions[0];
            var fixedObstacles = new List<SheetBox>();
            for (var index = 0; index < positions.Length; index++)
            {
                check();
                if (index > 0)
                {
                    var m = members[index];
                    var dx = offsets[index].X - offsets[m.Parent].X;
                    var dy = offsets[index].Y - offsets[m.Parent].Y;
                    if (!(m.Side == "right" && dx > 0 && Math.Abs(dy) <= 1e-8
                        || m.Side == "left" && dx < 0 && Math.Abs(dy) <= 1e-8
                        || m.Side == "above" && dy > 0 && Math.Abs(dx) <= 1e-8
                        || m.Side == "below" && dy < 0 && Math.Abs(dx) <= 1e-8)) return null;
                }
                var box = positions[index];
                for (var earlier = 0; earlier < index; earlier++)
                {
                    if (box.Conflicts(positions[earlier], gap)) return null;
                }
                group = group.Union(box);
                foreach (var obstacle in obstacles)
                {
                    check();
                    // Root translations at which this member would overlap the obstacle: obstacle
                    // x 10..20 and member x 2..5 give 5..18.
                    fixedObstacles.Add(new(obstacle.Left - box.Right, obstacle.Bottom - box.Top, obstacle.Right - box.Left, obstacle.Top - box.Bottom));
                }
            }
            // Shrinks the area so any root translation inside it keeps the group's union inside
            // area.
            var local_area = new SheetBox(area.Left - group.Left, area.Bottom - group.Bottom, area.Right - group.Right, area.Top - group.Top);
            var rootPosition = SheetPlacementSolver.Nearest(new(0, 0, 0, 0), fixedObstacles, local_area, preferred, gap, check);
            if (rootPosition == null) return null;
            var solved = offsets.Select(p => new Point2(p.X + rootPosition.X, p.Y + rootPosition.Y)).ToArray();
            for (var index = 0; index < solved.Length; index++)
            {
                check();
                var box = members[index].Envelope.Shift(solved[index].X - members[index].Origin.X, solved[index].Y - members[index].Origin.Y);
                if (!area.Contains(box) || obstacles.Any(b => box.Conflicts(b, gap))) return null;
            }
            return solved;
        }
        Point2[] relative = members.Select(m => new Point2(m.Origin.X - root.X, m.Origin.Y - root.Y)).ToArray();
        double Cost(Point2 p) => Math.Pow(p.X - preferred.X, 2) + Math.Pow(p.Y - preferred.Y, 2);
        var original = Contents(relative);
        // A root exactly at preferred has zero cost, which compaction cannot beat.
        if (!compactSpacing && original != null && original[0] == preferred) return original;
        var offsets = new Point2[members.Count];
        offsets[0] = new(0, 0);
        var used = new List<SheetBox> { local[0] };
        for (var index = 1; index < members.Count; index++)
        {
            check();
            var m = members[index];
            var anchor = offsets[m.Parent];
            var candidate = local[index].Shift(anchor.X, anchor.Y);
            var horizontal = m.Side is "left" or "right";
            var positive = m.Side is "right" or "above";
            var parent = used[m.Parent];
            // Shift along the side's axis that puts the candidate gap beyond b's far edge; with
            // gap 2, a parent ending at Right 10 and a right-hand child with local Left 0 give d =
            // 12.
            double Distance(SheetBox b) => m.Side switch { "right" => b.Right + gap - candidate.Left, "left" => b.Left - gap - candidate.Right, "above" => b.Top + gap - candidate.Bottom, "below" => b.Bottom - gap - candidate.Top, _ => throw new ArgumentException("Unknown paper alignment side.") };
            var d = Distance(parent);
            // A d pointing away from the side means the child already clears its parent, so the
            // original spacing on that axis is used.
            if (positive ? d <= 0 : d >= 0) d = horizontal ? relative[index].X - relative[m.Parent].X : relative[index].Y - relative[m.Parent].Y;
            bool Usable(double v) => positive ? v >= d && v > 0 : v <= d && v < 0;
            // Clearances past every placed box plus d, kept if at least as far as d in the side's
            // direction and tried nearest first, so the tightest free slot wins.
            var shifts = used.Select(Distance).Append(d).Distinct().Where(Usable).OrderBy(Math.Abs);
            var placed = false;
            foreach (var shift in shifts)
            {
                check();
                var at = candidate.Shift(horizontal ? shift : 0, horizontal ? 0 : shift);
                if (used.Any(b => at.Conflicts(b, gap))) continue;
                offsets[index] = new(anchor.X + (horizontal ? shift : 0), anchor.Y + (horizontal ? 0 : shift));
                used.Add(at);
                placed = true;
                break;
            }
            // A member with no free slot abandons compaction and falls back to the first result,
            // which may be null.
            if (!placed) return original;
        }
        var solved = Contents(offsets);
        if (compactSpacing || original == null) return solved ?? original;
        // The layout whose root is closer to preferred wins; ties keep the original spacing.
        return solved == null ? original : Cost(solved[0]) < Cost(original[0]) ? solved : original;
    }
}
public static class SheetLabelIntersection
{
    /// <summary>
    /// Clips t in [0,1] against the x then y slabs; lo and hi carry over between the two Clip
    /// calls, and touching the boundary counts as a hit.
    /// </summary>
    public static bool Line(SheetBox box, Point2 start, Point2 end)
    {
        var lo = 0.0; var hi = 1.0;
        bool Clip(double first, double last, double min, double max)
        {
            if (first == last) return first >= min && first <= max;
            var a = (min - first) / (last - first);
            var b = (max - first) / (last - first);
            lo = Math.Max(lo, Math.Min(a, b)); hi = Math.Min(hi, Math.Max(a, b)); return lo <= hi;
        }
        return Clip(start.X, end.X, box.Left, box.Right) && Clip(start.Y, end.Y, box.Bottom, box.Top);
    }
    /// <summary>
    /// Angles are radians, sweeping counterclockwise from start. A hit is an endpoint inside the
    /// box or a circle-edge crossing lying on the arc; an arc wholly inside is caught by the
    /// endpoint test.
    /// </summary>
    public static bool Arc(SheetBox box, Point2 center, double radius, double start, double sweep)
    {
        bool Inside(double x, double y) => x >= box.Left && x <= box.Right && y >= box.Bottom && y <= box.Top;
        bool End(double t) => Inside(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t));
        bool OnArc(double x, double y)
        {
            var d = Math.Atan2(y - center.Y, x - center.X) - start;
            // Angle from start reduced into [0, 2π); the 1e-12 tolerances admit points at either
            // end of the arc despite rounding.
            var relative = d - Math.Floor(d / (2 * Math.PI)) * 2 * Math.PI;
            return relative <= sweep + 1e-12 || 2 * Math.PI - relative <= 1e-12;
        }
        bool Edge(double fixedCoordinate, bool vertical)
        {
            bool Hit(double value) => vertical ? value >= box.Bottom && value <= box.Top && OnArc(fixedCoordinate, value) : value >= box.Left && value <= box.Right && OnArc(value, fixedCoordinate);
            var delta = fixedCoordinate - (vertical ? center.X : center.Y);
            if (Math.Abs(delta) > radius) return false;
            // Half-chord sqrt(r² − delta²), factored to limit cancellation when delta nears
            // radius; r 5 and delta 3 give 4.
            var chord = Math.Sqrt((radius - Math.Abs(delta)) * (radius + Math.Abs(delta)));
            var coordinate = vertical ? center.Y : center.X;
            return Hit(coordinate - chord) || Hit(coordinate + chord);
        }
        if (End(start) || End(start + sweep)) return true;
        return Edge(box.Left, true) || Edge(box.Right, true) || Edge(box.Bottom, false) || Edge(box.Top, false);
    }
}

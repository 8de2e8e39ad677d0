/*
 * Converts between polycurve profile specs (a closed vertex loop with one bulge per edge) and
 * line/arc sketch curves, maps native 3D arcs into sketch-plane curves, finds world-space bounds,
 * and tests whether two curve sets trace the same boundary. Arcs run counterclockwise from Start
 * to End by a positive Sweep about Center, and Curves and FromSketchArc swap endpoints to keep
 * that orientation. Both boundary comparers require mutual coverage: each curve of either set must
 * be covered by same-carrier curves of the other, within a distance tolerance converted to that
 * curve's own parameter.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public static class ModelPolycurve
{
    /// <summary>
    /// Builds one curve per edge, id being the edge index, so N vertices give N curves including
    /// the closing edge; any bad edge aborts the whole conversion with INVALID_GEOMETRY.
    /// </summary>
    public static SketchConstraintCurve[] Curves(ModelProfileSpec profile, Action? cancel = null)
    {
        void Need(bool ok, string message) { if (!ok) throw new DomainException("INVALID_GEOMETRY", message); }
        var vertices = profile.Vertices; var bulges = profile.Bulges;
        // Requiring as many bulges as vertices means the last bulge belongs to the edge that
        // returns from the last vertex to the first.
        Need(profile.Kind == "polycurve" && vertices is not null && vertices.Length >= 2 && bulges is not null && bulges.Length == vertices.Length, "Polycurve needs at least two vertices and one bulge per edge.");
        ProfileGeometryBudget.Profile(profile, cancel);
        var budget = new ProfileGeometryBudget(cancel);
        var curves = new List<SketchConstraintCurve>();
        for (int i = 0; i < vertices!.Length; i++)
        {
            cancel?.Invoke();
            var a = vertices[i]; var b = vertices[(i + 1) % vertices.Length]; var bulge = bulges![i]; var chord = DrawingProfileGeometry.Distance(a, b);
            // Only the start vertex is range-checked here, but every vertex is the start of
            // exactly one edge, so all get checked.
            Need(new[] { a.X, a.Y, b.X, b.Y, bulge, chord }.All(double.IsFinite) && System.Math.Abs(a.X) <= 1000000 && System.Math.Abs(a.Y) <= 1000000 && chord >= .001, "Polycurve contains a nonfinite, unbounded or degenerate edge.");
            // A bulge of exactly zero is a straight edge; tiny nonzero bulges are rejected below
            // rather than treated as lines.
            if (bulge == 0) { var straight = new SketchConstraintCurve(i.ToString(), "line", a, b, null, 0, 0); budget.Add(straight); curves.Add(straight); continue; }
            Need(System.Math.Abs(bulge) >= .00001 && System.Math.Abs(bulge) <= 1000, "Use zero for straight edges; nonzero bulge magnitude must be1e-5..1000.");
            // Bulge is tan(sweep/4), with the center offset along the chord's left normal.
            // Example: a=(0,0), b=(2,0), bulge 1 gives delta 0, center (1,0), radius 2·2/4=1 and
            // sweep 4·atan(1)=π, a half circle.
            var delta = (1 - bulge * bulge) / (4 * bulge); var center = new Point2((a.X + b.X) / 2 - (b.Y - a.Y) * delta, (a.Y + b.Y) / 2 + (b.X - a.X) * delta); var radius = chord * (1 + bulge * bulge) / (4 * System.Math.Abs(bulge)); var sweep = 4 * System.Math.Atan(System.Math.Abs(bulge));
            // A negative bulge bends the other way, so start and end are swapped to keep the arc
            // counterclockwise with a positive sweep.
            var curve = new SketchConstraintCurve(i.ToString(), "arc", bulge > 0 ? a : b, bulge > 0 ? b : a, center, radius, sweep); DrawingArcContours.ValidateArc(curve); budget.Add(curve); curves.Add(curve);
        }
        return curves.ToArray();
    }

    /// <summary>
    /// True for a curve only the closed Line/Arc contour builder (FromCurves) accepts, an arc; line
    /// sets and a single circle go to DrawingProfileGeometry.Profile instead.
    /// </summary>
    public static bool Closed(SketchConstraintCurve curve) => curve.Kind == "arc";

    /// <summary>
    /// Orders the curves into a contour and reads each ordered element's start point and bulge back
    /// into a polycurve spec, the inverse of Curves.
    /// </summary>
    public static ModelProfileSpec FromCurves(SketchConstraintCurve[] curves, Action? cancel = null)
    {
        var ordered = DrawingArcContours.Order(curves, cancel);
        return new ModelProfileSpec("polycurve", null, 0, ordered.Select(e => e.Start).ToArray(), ordered.Select(e => e.Bulge).ToArray());
    }

    public static Point2 Midpoint(SketchConstraintCurve arc)
    {
        // Start angle plus half the counterclockwise sweep. Example: center (0,0), radius 1, start
        // (1,0), sweep π gives angle π/2 and point (0,1).
        var angle = System.Math.Atan2(arc.Start.Y - arc.Center.Y, arc.Start.X - arc.Center.X) + arc.Sweep / 2;
        return new(arc.Center.X + arc.Radius * System.Math.Cos(angle), arc.Center.Y + arc.Radius * System.Math.Sin(angle));
    }

    public static SketchConstraintCurve FromSketchArc(string id, Point3 center, double radius, Point3 normal, Point3 reference, double start, double end, SketchPlaneSpec plane)
    {
        void Need(bool ok, string message) { if (!ok) throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", message); }
        double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        Point3 Cross(Point3 a, Point3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        // The tangent is normal×reference, the in-plane direction a quarter turn from the
        // reference, so a point at angle θ is center + r(reference·cosθ + tangent·sinθ).
        var planeNormal = Cross(plane.XAxis, plane.YAxis); var tangent = Cross(normal, reference);
        // Projects a 3D point into plane coordinates, rejecting points more than 1e-7 off the
        // plane along the X×Y normal.
        Point2 Local(Point3 p) { var d=new Point3(p.X-plane.Origin.X,p.Y-plane.Origin.Y,p.Z-plane.Origin.Z); Need(System.Math.Abs(Dot(d,planeNormal))<1e-7,"Native arc lies outside its sketch plane."); return new(Dot(d,plane.XAxis),Dot(d,plane.YAxis)); }
        Point2 At(double angle){var c=System.Math.Cos(angle);var s=System.Math.Sin(angle);return Local(new(center.X+radius*(reference.X*c+tangent.X*s),center.Y+radius*(reference.Y*c+tangent.Y*s),center.Z+radius*(reference.Z*c+tangent.Z*s)));}
        // Normal and reference must be unit and perpendicular, and the arc normal must be parallel
        // or antiparallel to the plane normal (|axis|≈1), so the arc lies flat in the sketch.
        var axis=Dot(normal,planeNormal); Need(new[]{radius,start,end,axis}.All(double.IsFinite)&&radius>=.001&&radius<=1000000&&System.Math.Abs(Dot(normal,normal)-1)<1e-9&&System.Math.Abs(Dot(reference,reference)-1)<1e-9&&System.Math.Abs(Dot(reference,normal))<1e-9&&System.Math.Abs(System.Math.Abs(axis)-1)<1e-9,"Native circular arc frame is not an orthonormal frame in its sketch plane.");
        var cc=Local(center); var sweep=end-start;
        // A sweep of a full turn in either direction becomes a circle with no endpoints and zero
        // sweep.
        if(DrawingProfileGeometry.Near(System.Math.Abs(sweep),System.Math.Tau))return new(id,"circle",null,null,cc,radius,0);
        // Non-positive sweeps wrap forward by one turn. Example: start 3π/2, end π/2 gives −π,
        // then π.
        if(sweep<=0)sweep+=System.Math.Tau; Need(sweep>=.000001&&sweep<=System.Math.Tau-.000001,"Native arc sweep is unavailable or out of scope.");
        // When the arc normal opposes the plane normal the arc runs clockwise in plane
        // coordinates, so endpoints are swapped to keep the counterclockwise convention.
        var a=At(start); var b=At(start+sweep); var curve=new SketchConstraintCurve(id,"arc",axis>0?a:b,axis>0?b:a,cc,radius,sweep); DrawingArcContours.ValidateArc(curve); return curve;
    }

    /// <summary>
    /// Returns the world-space box of all curve endpoints plus each arc's interior extreme points;
    /// an empty array leaves no points and Min throws InvalidOperationException.
    /// </summary>
    public static (Point3 Minimum, Point3 Maximum) Bounds(SketchConstraintCurve[] curves, SketchPlaneSpec plane, Action? cancel = null)
    {
        var local=curves.SelectMany(c=>{cancel?.Invoke();return new[]{c.Start,c.End};}).ToList();
        // For each world axis, (u,v) are that axis's components of the plane's X and Y axes;
        // u·cosθ+v·sinθ peaks at atan2(v,u) and bottoms at that plus π, and only those angles
        // lying on the arc are kept. Axes with u and v both near zero do not vary within the plane
        // and are skipped.
        foreach(var c in curves.Where(c=>c.Kind=="arc")){cancel?.Invoke();foreach(var(u,v)in new[]{(plane.XAxis.X,plane.YAxis.X),(plane.XAxis.Y,plane.YAxis.Y),(plane.XAxis.Z,plane.YAxis.Z)}){if(System.Math.Abs(u)+System.Math.Abs(v)<1e-15)continue;var a=System.Math.Atan2(v,u);foreach(var angle in new[]{a,a+System.Math.PI}){var p=new Point2(c.Center.X+c.Radius*System.Math.Cos(angle),c.Center.Y+c.Radius*System.Math.Sin(angle));if(DrawingArcContours.OnArc(c,p))local.Add(p);}}}
        var worlds=local.Select(p=>{cancel?.Invoke();return ModelExtrusionGeometry.World(plane,p);}).ToArray();
        return(new(worlds.Min(p=>p.X),worlds.Min(p=>p.Y),worlds.Min(p=>p.Z)),new(worlds.Max(p=>p.X),worlds.Max(p=>p.Y),worlds.Max(p=>p.Z)));
    }
}

public static class ModelProfileBoundary340
{
    private const double Tau = System.Math.Tau;
    /// <summary>
    /// Both sets go through one geometry budget before comparison; either set being empty makes the
    /// result false.
    /// </summary>
    public static bool Same(SketchConstraintCurve[] first, SketchConstraintCurve[] second, Action? cancel = null)
    {
        var ownershipBudget = new ProfileGeometryBudget(cancel);
        foreach (var curve in first.Concat(second)) ownershipBudget.Add(curve);
        return first.Length != 0 && second.Length != 0 && Covered(first, second, cancel) && Covered(second, first, cancel);
    }

    /// <summary>
    /// Sweeps sorted candidate intervals along each subject's parameter range and fails at the
    /// first gap wider than the tolerance.
    /// </summary>
    private static bool Covered(SketchConstraintCurve[] subjects, SketchConstraintCurve[] candidates, Action? cancel)
    {
        foreach (var subject in subjects)
        {
            cancel?.Invoke(); var intervals = new List<(double A, double B)>();
            double narrowEps; (double A, double B)[] fullInterval;
            if (subject.Kind == "line")
            {
                var origin = subject.Start; var dx = subject.End.X - origin.X; var dy = subject.End.Y - origin.Y; var length = System.Math.Sqrt(dx * dx + dy * dy);
                if (!double.IsFinite(length) || length <= 0) return false;
                // A line's parameter runs 0..1, so the 1e-7 distance tolerance is divided by
                // length; a length of 10 gives 1e-8.
                const double eps = 0.0000001; narrowEps = eps / length; fullInterval = new[] { (A: 0.0, B: 1.0) };
                bool Collinear(Point2 point) => System.Math.Abs(dx * (point.Y - origin.Y) - dy * (point.X - origin.X)) / length <= eps;
                double Parameter(Point2 point) => (dx * (point.X - origin.X) + dy * (point.Y - origin.Y)) / (length * length);
                foreach (var candidate in candidates)
                {
                    cancel?.Invoke();
                    // Only lines with both ends within tolerance of the subject's carrier line
                    // count; their span may extend past 0 or 1.
                    if (candidate.Kind != "line" || !Collinear(candidate.Start) || !Collinear(candidate.End)) continue;
                    var a = Parameter(candidate.Start); var b = Parameter(candidate.End); intervals.Add((System.Math.Min(a, b), System.Math.Max(a, b)));
                }
            }
            else if (subject.Kind is "arc" or "circle"){
                // Arcs and circles with the same center and radius contribute angle intervals; the
                // subject's own range may be two pieces when it crosses angle 0.
                narrowEps = 0.00000001;fullInterval=Intervals(subject);
                foreach(var candidate in candidates){cancel?.Invoke();if(candidate.Kind is "arc" or "circle" && DrawingProfileGeometry.Same(subject.Center,candidate.Center) && DrawingProfileGeometry.Near(subject.Radius,candidate.Radius)) intervals.AddRange(Intervals(candidate));}
            }else if(subject.Kind is "spline" or "ellipse"){
                // Splines and ellipses are not split into intervals: one matching candidate
                // suffices, otherwise the sets differ.
                if(candidates.Any(candidate=>CurvedProfileBoundary445.Same(subject,candidate,cancel))) continue;return false;
            }else return false;
            intervals.Sort((a,b)=>{cancel?.Invoke();return a.A.CompareTo(b.A);}); foreach (var target in fullInterval)
            {
                var covered = target.A;
                foreach (var interval in intervals)
                {
                    cancel?.Invoke();
                    // Intervals ending before the covered point add nothing; one starting beyond
                    // it leaves a gap, ending the sweep.
                    if (interval.B < covered - narrowEps) continue;
                    if (interval.A > covered + narrowEps) break;
                    covered = System.Math.Max(covered, interval.B); if (covered >= target.B - narrowEps) break;
                }
                if (covered < target.B - narrowEps) return false;
            }
        }
        return true;
    }

    private static (double A, double B)[] Intervals(SketchConstraintCurve curve)
    {
        if (curve.Kind == "circle") return new[] { (0.0, Tau) };
        var start = System.Math.Atan2(curve.Start.Y - curve.Center.Y, curve.Start.X - curve.Center.X);
        // An arc crossing angle 0 is split at Tau. Example: start 3π/2, sweep π yields (3π/2, Tau)
        // and (0, π/2).
        if (start < 0) start += Tau; var end = start + curve.Sweep;
        return end <= Tau ? new[] { (start, end) } : new[] { (start, Tau), (0.0, end - Tau) };
    }
}

public static class ModelProfileElementGeometry358
{
    private const double Eps = 0.0000001;
    private const double Tau = System.Math.Tau;
    private static double Dot(Point2 a, Point2 b) => a.X * b.X + a.Y * b.Y;
    private static Point2 Sub(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
    private static double Cross(Point2 a, Point2 b) => a.X * b.Y - a.Y * b.X;
    /// <summary>
    /// Wraps any angle into [0, Tau); the C# remainder keeps the sign, hence the adjustment for
    /// negatives.
    /// </summary>
    private static double Norm(double angle) { angle %= Tau; return angle < 0 ? angle + Tau : angle; }
    private static IEnumerable<(double Start,double End)> Angular(SketchConstraintCurve curve)
    {
        if(curve.Kind=="circle"){yield return(0,Tau);yield break;}
        var start=Norm(System.Math.Atan2(curve.Start.Y-curve.Center.Y,curve.Start.X-curve.Center.X));var end=start+curve.Sweep;
        if(end<=Tau)yield return(start,end);else{yield return(start,Tau);yield return(0,end-Tau);}
    }
    /// <summary>
    /// Returns true as soon as the target end is reached; no intervals, or a gap larger than
    /// epsilon, gives false.
    /// </summary>
    private static bool Covered((double Start,double End) target,IEnumerable<(double Start,double End)> intervals,double epsilon,Action cancel)
    {
        var covered=target.Start;
        foreach(var interval in intervals.OrderBy(value=>value.Start))
        {
            cancel();
            if(interval.End<covered-epsilon)continue;
            if(interval.Start>covered+epsilon)return false;
            covered=System.Math.Max(covered,interval.End);
            if(covered>=target.End-epsilon)return true;
        }
        return false;
    }
    private static bool Covers(SketchConstraintCurve[] target,SketchConstraintCurve[] candidates,Action cancel)
    {
        foreach(var curve in target)
        {
            cancel();
            var intervals=new List<(double Start,double End)>();
            if(curve.Kind=="line")
            {
                var direction=Sub(curve.End,curve.Start);var length=DrawingProfileGeometry.Distance(curve.Start,curve.End);var denominator=Dot(direction,direction);
                // Lines shorter than 0.001 are treated as degenerate and fail the comparison.
                if(length<0.001)return false;
                foreach(var candidate in candidates)
                {
                    cancel();
                    if(candidate.Kind!="line")continue;var first=Sub(candidate.Start,curve.Start);var second=Sub(candidate.End,curve.Start);
                    if(System.Math.Abs(Cross(direction,first))/length>Eps||System.Math.Abs(Cross(direction,second))/length>Eps)continue;
                    var small=Dot(direction,first)/denominator;var large=Dot(direction,second)/denominator;
                    intervals.Add((System.Math.Min(small,large),System.Math.Max(small,large)));
                }
                if(!Covered((0,1),intervals,Eps/length,cancel))return false;
            }
            else if(curve.Kind is "spline" or "ellipse")
            {
                if(!candidates.Any(other=>CurvedProfileBoundary445.Same(curve,other,cancel)))return false;
            }
            else if(curve.Kind is "circle" or "arc")
            {
                // Turns the 1e-7 distance tolerance into radians; radius 10 gives 1e-8, and radii
                // below 0.001 are clamped so the angle stays bounded.
                var ownedEpsilon=Eps/System.Math.Max(.001,curve.Radius);
                foreach(var candidate in candidates)
                {
                    cancel();
                    if(candidate.Kind is not ("circle" or "arc"))continue;
                    if(DrawingProfileGeometry.Distance(curve.Center,candidate.Center)>Eps||System.Math.Abs(curve.Radius-candidate.Radius)>Eps)continue;
                    foreach(var angle in Angular(candidate))
                    {
                        intervals.Add(angle);
                        // Pieces touching the 0/Tau seam also get a copy shifted by one turn, so a
                        // candidate whose angle landed just across the seam can still cover the
                        // subject's piece on the other side.
                        if(angle.Start<=ownedEpsilon)intervals.Add((angle.Start+Tau,angle.End+Tau));
                        if(angle.End>=Tau-ownedEpsilon)intervals.Add((angle.Start-Tau,angle.End-Tau));
                    }
                }
                // Every angular piece of the subject, one or two, must be covered on its own.
                if(!Angular(curve).All(interval=>Covered(interval,intervals,ownedEpsilon,cancel)))return false;
            }
            else return false;
        }
        return true;
    }

    /// <summary>
    /// Same mutual-coverage rule as ModelProfileBoundary340.Same, but with the seam-aware arc
    /// intervals and no budget pass.
    /// </summary>
    public static bool SameBoundary(SketchConstraintCurve[] before,SketchConstraintCurve[] after,Action cancel)
        => before.Length!=0&&after.Length!=0&&Covers(before,after,cancel)&&Covers(after,before,cancel);

    /// <summary>
    /// Routes a curve set to the matching profile builder: a lone circle becomes a circle spec, any
    /// arc sends the set to FromCurves, and lines alone go to DrawingProfileGeometry.Profile.
    /// </summary>
    public static ModelProfileSpec Single(SketchConstraintCurve[] curves,Action cancel)
    {
        if(curves.Length==1&&curves[0].Kind=="circle")return new("circle",curves[0].Center,curves[0].Radius);
        // Several circles, or a circle mixed with other curves, fail this check and throw
        // PROFILE_GEOMETRY_AMBIGUOUS, as do splines and ellipses.
        if(!curves.All(curve=>curve.Kind is "line" or "arc"))
            throw new DomainException("PROFILE_GEOMETRY_AMBIGUOUS","Use one complete simple Line/Arc contour, or separated/nested whole Circle regions.");
        return curves.Any(curve=>curve.Kind=="arc")?ModelPolycurve.FromCurves(curves,cancel):DrawingProfileGeometry.Profile(curves,cancel);
    }
}

/*
 * Validates geometry for a chamfer-like corner between two Lines whose extensions meet.
 * Intersection finds the single point where the two infinite Lines cross. It then requires that
 * point to lie on each Line's extension at or beyond the chosen end. Setback converts a requested
 * distance from the corner into a distance measured inward from that end along the Line.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Transaction-local geometry helpers.</summary>
internal static class CadSupportingLineCorner386
{
    /// <summary>
    /// The DoesNotReturnIf attribute lets nullable flow analysis treat the condition as true after
    /// each call. When no code is passed, failures use AMBIGUOUS_CORNER.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool valid, string message, string code = "AMBIGUOUS_CORNER")
    {
        if (!valid) throw new NanoCAD.Contracts.DomainException(code, message);
    }
    /// <summary>
    /// Any value other than "start" selects EndPoint.
    /// </summary>
    private static Point3d End(Line line, string end) => end == "start" ? line.StartPoint : line.EndPoint;
    internal static double Setback(Line source, string end, Point3d corner, double requested)
    {
        // Gap is the distance from the chosen end to the corner, and length is the distance from
        // the opposite end to the corner.
        var gap = End(source, end).DistanceTo(corner); var length = End(source, end == "start" ? "end" : "start").DistanceTo(corner);
        Need(double.IsFinite(gap) && double.IsFinite(length) && double.IsFinite(requested) && requested - gap > Tolerance.Global.EqualPoint && length - requested > Tolerance.Global.EqualPoint, "Each supporting-corner chamfer distance must exceed the actual source gap and remain shorter than the corner-to-opposite length; attachments stay strictly inside the original Line.", "INVALID_CORNER_SETBACK");
        // The requested distance must exceed gap and stay below length, both by more than the
        // point tolerance. For example, with gap 2, length 10 and requested 5, the result is 3.
        return requested - gap;
    }
    internal static Point3d Intersection(Line first, Line second, string[] ends, Action cancel)
    {
        cancel(); var a = first.EndPoint - first.StartPoint; var b = second.EndPoint - second.StartPoint;
        Need(double.IsFinite(a.Length) && double.IsFinite(b.Length) && a.Length > Tolerance.Global.EqualPoint && b.Length > Tolerance.Global.EqualPoint, "A supporting-line corner requires two finite noncollapsed Lines.", "INVALID_GEOMETRY");
        // The cross product of the unit directions is near zero only when the Lines are parallel
        // or collinear.
        var n = a.GetNormal().CrossProduct(b.GetNormal());
        Need(n.Length > Tolerance.Global.EqualVector, "Parallel or collinear supporting Lines do not identify one corner.", "AMBIGUOUS_CORNER");
        using var a0 = new Line3d(first.StartPoint, first.EndPoint); using var b0 = new Line3d(second.StartPoint, second.EndPoint);
        // Line3d is unbounded, so the hit may lie outside both segments. The loop below checks
        // where it falls. Exactly one hit is required.
        cancel(); var hits = a0.IntersectWith(b0, Tolerance.Global); cancel();
        Need((hits != null && hits.Length == 1), "The actual supporting Lines have no unique native intersection; skew lines are not projected into a plane.", "NO_COMMON_CORNER");
        var p = hits![0]; Need(double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z), "Native supporting-line intersection is not finite.", "INVALID_GEOMETRY");
        var lines = new[] { first, second };
        for (var i = 0; i < lines.Length; i++)
        {
            cancel(); var source = End(lines[i], ends[i]); var opposite = End(lines[i], ends[i] == "start" ? "end" : "start");
            var away = opposite - p; var from = source - p;
            Need(double.IsFinite(away.Length) && away.Length > Tolerance.Global.EqualPoint, "The selected opposite endpoint coincides with the supporting corner; choose the intended source end.", "INVALID_CORNER_SETBACK");
            // Axis points from the corner toward the opposite end. Distance is how far the chosen
            // end sits from the corner along that axis, and a small cross product means the end
            // lies on the axis. Example: a Line from (0,0) to (10,0) with the chosen end "end" and
            // a corner at (12,0) gives distance 2, which passes because 12 minus 2 exceeds the
            // tolerance.
            var axis = away.GetNormal(); var distance = from.DotProduct(axis);
            Need(double.IsFinite(distance) && from.CrossProduct(axis).Length <= Tolerance.Global.EqualPoint && distance >= -Tolerance.Global.EqualPoint && away.Length - distance > Tolerance.Global.EqualPoint, "The supporting corner must lie at or beyond the selected endpoint, away from the retained opposite endpoint. Interior crossings and the opposite end need a different explicit selection.", "INVALID_CORNER_SELECTION");
        }
        return p;
    }
}

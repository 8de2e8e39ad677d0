/*
 * Checks that two sketch curves are mirror images of each other about a line axis. Types checks
 * only the kinds and nondegeneracy of the three curves. Validate calls Types first, then reflects
 * the first curve's defining points and compares them with the second curve's, and each failure
 * throws a DomainException.
 */
using System.Text.Json;
namespace NanoCAD.Contracts;
/// <summary>Shared reflective-symmetry axes.</summary>
public static class SketchSymmetryGeometry414
{
    public static void Types(SketchConstraintCurve first,
        SketchConstraintCurve second, SketchConstraintCurve axis)
    {
        Boolean Line(SketchConstraintCurve value) => value.Kind == "line" &&
            Finite(value.Start) && Finite(value.End) && DrawingProfileGeometry.Distance(
            value.Start, value.End) > 1e-7;
        Boolean Circle(SketchConstraintCurve value) => value.Kind == "circle" &&
            Finite(value.Center) && Double.IsFinite(value.Radius) && value.Radius > 0;
        // && binds tighter than ||, so this fails when the axis is not a valid line, or when the
        // pair is neither two valid lines nor two valid circles.
        if (!Line(axis) || (!Line(first) || !Line(second)) &&
            (!Circle(first) || !Circle(second)))
        {
            throw new DomainException("OUT_OF_SCOPE", "Symmetry needs two actual"
                + " Lines or two actual Circles and a separate nondegenerate Line"
                + " axis in the same sketch.");
        }
    }
    public static void Validate(SketchConstraintCurve first,
        SketchConstraintCurve second, SketchConstraintCurve axis)
    {
        Types(first, second, axis);
        var origin = axis.Start;
        var dx = axis.End.X - origin.X;
        var dy = axis.End.Y - origin.Y;
        // Reflect captures dx and dy, so at call time it uses the unit direction set below.
        // Example: for axis (0,0)-(2,0) and point (3,4), t is 3 and the result is (3, -4).
        Point2 Reflect(Point2 point)
        {
            var px = point.X - origin.X;
            var py = point.Y - origin.Y;
            var t = px * dx + py * dy;
            return new(origin.X + 2 * t * dx - px,
                origin.Y + 2 * t * dy - py);
        }
        var ua = Math.Sqrt(dx * dx + dy * dy);
        // Normalising makes t the projection length along the axis, as Reflect needs. Only
        // first.Kind is tested below because Types has made both curves the same kind, and line
        // endpoints may match in either order.
        dx /= ua; dy /= ua;
        // The native symmetry is reflective, not direct isometric, for both
        // lines and circles.
        var matched = first.Kind == "circle"
            ? first.Center is not null && second.Center is not null &&
                DrawingProfileGeometry.Same(Reflect(first.Center), second.Center) &&
                DrawingProfileGeometry.Near(first.Radius, second.Radius)
            : first.Start is not null && first.End is not null &&
                second.Start is not null && second.End is not null &&
                ((DrawingProfileGeometry.Same(
                    Reflect(first.Start), second.Start) &&
                  DrawingProfileGeometry.Same(
                    Reflect(first.End), second.End)) ||
                 (DrawingProfileGeometry.Same(
                    Reflect(first.Start), second.End) &&
                  DrawingProfileGeometry.Same(
                    Reflect(first.End), second.Start)));
        if (!matched)
        {
            throw new DomainException("CONSTRAINT_SOLVE_FAILED",
                "Actual sketch geometry is not symmetric about the requested native Line axis.");
        }
    }
    /// <summary>
    /// Null points count as non-finite, so missing geometry fails the type check.
    /// </summary>
    internal static Boolean Finite(Point2 value) => value is not null &&
        Double.IsFinite(value.X) && Double.IsFinite(value.Y);
}

namespace NanoCAD.Contracts;

/// <summary>Plane vector helpers for angular dimensions; angles are radians, counter-clockwise.</summary>
public static class AngularDimensionGeometry
{
    public static double Length(Point2 a, Point2 b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>The vector a - b.</summary>
    public static Point2 Difference(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);

    /// <summary>Counter-clockwise turn from one direction to another, in [0, 2π).</summary>
    public static double Turn(Point2 from, Point2 to)
    {
        double angle = Math.Atan2(from.X * to.Y - from.Y * to.X, from.X * to.X + from.Y * to.Y);
        if (angle < 0) angle += 2 * Math.PI;
        // A tiny negative angle rounds up to exactly 2π; that is the same direction as 0.
        return angle >= 2 * Math.PI ? 0 : angle;
    }

    /// <summary>
    /// True when point lies strictly inside the sector that starts at startDirection from center
    /// and turns counter-clockwise by sweep radians.
    /// </summary>
    public static bool InSector(Point2 center, Point2 startDirection, Point2 point, double sweep)
    {
        double turn = Turn(startDirection, Difference(point, center));
        return turn > 0 && turn < sweep;
    }
}

/// <summary>Angle between two drawing Lines, as used by angular drawing relations.</summary>
public static class DrawingAngularGeometry
{
    /// <summary>Radians is the unsigned angle in (0, π); Annotation lies on the bisector.</summary>
    public sealed record Sector(double Radians, Point2 Vertex, Point2 Annotation);

    static void Need(bool condition, string code, string message)
    {
        if (!condition) throw new DomainException(code, message);
    }

    public static Sector Measure(SketchConstraintCurve first, SketchConstraintCurve second)
    {
        Need(first.Kind == "line" && second.Kind == "line" && first.Start is not null && first.End is not null && second.Start is not null && second.End is not null,
            "OUT_OF_SCOPE", "Angular controls need two actual Lines.");
        Point2 p = first.Start!, q = second.Start!;
        double a = first.End!.X - p.X, b = first.End.Y - p.Y, c = second.End!.X - q.X, d = second.End.Y - q.Y;
        double al = Math.Sqrt(a * a + b * b), bl = Math.Sqrt(c * c + d * d);
        Need(double.IsFinite(al) && double.IsFinite(bl) && al > 1e-7 && bl > 1e-7, "INVALID_GEOMETRY", "Angular inputs are degenerate.");
        a /= al; b /= al; c /= bl; d /= bl;
        // The absolute cross product keeps the angle in [0, π]; the clamp keeps rounding inside ±1.
        double cross = a * d - b * c, angle = Math.Atan2(Math.Abs(cross), Math.Clamp(a * c + b * d, -1, 1));
        Need(angle > 0 && angle < Math.PI, "OUT_OF_SCOPE", "Parallel/opposite lines have no finite angular sector for annotation.");
        // The vertex is where the infinite lines through both starts meet.
        double t = ((q.X - p.X) * d - (q.Y - p.Y) * c) / cross;
        Point2 vertex = new(p.X + t * a, p.Y + t * b);
        // The annotation sits on the bisector, at 0.4 of the shorter line length from the vertex.
        double sx = a + c, sy = b + d, sn = Math.Sqrt(sx * sx + sy * sy), radius = Math.Min(al, bl) * 0.4;
        Point2 position = new(vertex.X + radius * sx / sn, vertex.Y + radius * sy / sn);
        Need(new[] { vertex.X, vertex.Y, position.X, position.Y }.All(double.IsFinite), "OUT_OF_SCOPE", "The angular sector has no finite annotation position.");
        return new(angle, vertex, position);
    }

    /// <summary>Checks the measured angle of two Lines against the relation value in degrees.</summary>
    public static void Validate(SketchConstraintSpec c, SketchConstraintCurve a, SketchConstraintCurve b)
    {
        var sector = Measure(a, b);
        Need(c.Value is { } value && DrawingProfileGeometry.Near(sector.Radians * 180 / Math.PI, value),
            "DRAWING_RELATION_MISMATCH", "Selected lines' angle differs from the requested dimension.");
    }
}

namespace NanoCAD.Contracts;

// One inspection frame: an orthographic (target, view center, extents) decomposition
// in exact IEEE doubles. The eye-from-target direction, twist, and clipping are
// untouched, so a framed view stays an orthographic view.
public sealed record CameraFrame(Point3 Target, Point2 Center, double Width, double Height);

/// <summary>
/// Computes orthographic frames. Evaluation failures surface as FRAME_BOUNDS_UNAVAILABLE.
/// </summary>
public static class CameraFraming
{
    // Re-frame an existing view on a new target in place: set the target, then
    // shift the view center by the old target's offset expressed in the existing
    // view axes, leaving orientation, twist, and clipping untouched.
    public static CameraFrame WithTarget(CameraFrame frame, Point3 target, Point3 viewX, Point3 viewY)
    {
        // A corrupted native target must never become view state.
        if (!new[] { target.X, target.Y, target.Z }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1e9))
        {
            throw new DomainException("FRAME_BOUNDS_UNAVAILABLE",
                "Existing camera target is unavailable or excessive.");
        }

        // Example: old target (10, 0, 0), new target (0, 0, 0), viewX (1, 0, 0). The center's X
        // grows by 10, so the picture does not move. The axes themselves are not validated here.
        var delta = new Point3(frame.Target.X - target.X, frame.Target.Y - target.Y,
            frame.Target.Z - target.Z);
        return frame with { Target = target,
            Center = new Point2(frame.Center.X + Dot(delta, viewX), frame.Center.Y + Dot(delta, viewY)) };
    }

    static double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static CameraFrame Calculate(CameraBounds[] bounds, Point3 viewX, Point3 viewY,
        double aspect, double padding)
    {
        // Evaluation failure is host state, not invalid syntax.
        void Need(bool valid, string message)
        {
            if (!valid)
            {
                throw new DomainException("FRAME_BOUNDS_UNAVAILABLE", message);
            }
        }

        // Guards the LINQ Min and Max calls below, which throw on an empty sequence.
        Need(bounds.Length >= 1, "Framing requires a nonempty set of finite native bounds.");
        Need(double.IsFinite(aspect) && aspect >= .01 && aspect <= 100 &&
            double.IsFinite(padding) && padding >= 0 && padding <= 1,
            "Invalid viewport aspect or framing padding.");
        Need(new[] { viewX.X, viewX.Y, viewX.Z, viewY.X, viewY.Y, viewY.Z }.All(double.IsFinite) &&
            Math.Abs(Dot(viewX, viewX) - 1.0) < 1e-10 && Math.Abs(Dot(viewY, viewY) - 1.0) < 1e-10 &&
            Math.Abs(Dot(viewX, viewY)) < 1e-10, "Native view basis is not orthonormal.");
        foreach (var box in bounds)
        {
            // Corrupted native extents must not silently refit as empty or infinite.
            Need(new[]
            {
                box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z
            }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1e9) &&
                box.Min.X <= box.Max.X && box.Min.Y <= box.Max.Y && box.Min.Z <= box.Max.Z,
                "Entity bounds are unavailable or inverted.");
        }
        // The midpoint of the union box across all boxes. Individual box corners need not project
        // symmetrically around it, so the returned Center can be offset.
        var center = new Point3(
            (bounds.Min(b => b.Min.X) + bounds.Max(b => b.Max.X)) * 0.5,
            (bounds.Min(b => b.Min.Y) + bounds.Max(b => b.Max.Y)) * 0.5,
            (bounds.Min(b => b.Min.Z) + bounds.Max(b => b.Max.Z)) * 0.5);
        // At least one box exists, so all eight corners replace these infinities.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var box in bounds)
        {
            for (var mask = 0; mask < 8; mask++)
            {
                // Exact axis-aligned box corners in doubles; no decimal-text round trip.
                var point = new Point3((mask & 1) == 0 ? box.Min.X : box.Max.X,
                    (mask & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (mask & 4) == 0 ? box.Min.Z : box.Max.Z);
                var relative = new Point3(point.X - center.X, point.Y - center.Y, point.Z - center.Z);
                var x = Dot(relative, viewX);
                var y = Dot(relative, viewY);
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }
        }
        // The frame fits both the height and the width divided by aspect, then adds padding on
        // each side. Example: projected extents of 20 by 5 with aspect 2 give max(5, 10) = 10,
        // then 12 with 0.1 padding, and a width of 24. The 0.01 floor keeps a point or an edge-on
        // flat box from giving a zero height.
        var height = Math.Max(0.01, Math.Max(maxY - minY, (maxX - minX) / aspect)) * (1 + 2 * padding);
        var width = height * aspect;
        Need(double.IsFinite(width) && double.IsFinite(height) && width <= 1e12 && height <= 1e12,
            "Framing view exceeds finite size bounds.");
        return new CameraFrame(center, new Point2((minX + maxX) * 0.5, (minY + maxY) * 0.5), width, height);
    }
}

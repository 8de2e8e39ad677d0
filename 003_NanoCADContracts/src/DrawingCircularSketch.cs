namespace NanoCAD.Contracts;

public static class DrawingCircularSketch
{
    /// <summary>
    /// True when a drawing Circle source has the centre and radius of a circle profile, within the
    /// drawing profile tolerance.
    /// </summary>
    public static bool Equivalent(SketchConstraintCurve curve, ModelProfileSpec profile) =>
        curve.Kind == "circle" && profile.Kind == "circle" && curve.Center is not null && profile.Center is not null &&
        DrawingProfileGeometry.Same(curve.Center, profile.Center) && DrawingProfileGeometry.Near(curve.Radius, profile.Radius);
}

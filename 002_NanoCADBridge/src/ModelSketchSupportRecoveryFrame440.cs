/*
 * Tests whether two sketch planes match by comparing origin and both axes, coordinate by
 * coordinate, with ModelParameterSnapshot.Near.
 */
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelSketchSupportRecoveryFrame440
{
    /// <summary>
    /// The axes must match as given, so a rotated frame on the same plane counts as different.
    /// </summary>
    internal static bool Same(SketchPlaneSpec a, SketchPlaneSpec b)
        => SamePoint(a.Origin,b.Origin) && SamePoint(a.XAxis,b.XAxis) && SamePoint(a.YAxis,b.YAxis);
    internal static bool SamePoint(Point3 x, Point3 y)
        => ModelParameterSnapshot.Near(x.X,y.X) && ModelParameterSnapshot.Near(x.Y,y.Y) &&
           ModelParameterSnapshot.Near(x.Z,y.Z);
}

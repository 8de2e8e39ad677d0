// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
// A part body built by the Multicad side (mapimgd) is carried by a Solid3d: its shapes are combined here,
// and its exact volume and centroid are given, since a combined body would otherwise only be sampled.
using System.Runtime.CompilerServices;
using Teigha.Geometry;
[assembly: InternalsVisibleTo("mapimgd")]

namespace Teigha.DatabaseServices
{
    internal partial class SolidBody
    {
        /// <summary>Prism of loops (first outer, rest holes) in the XY plane of <paramref name="m"/>, height <paramref name="h"/>; a circle when <paramref name="circle"/> &gt; 0.</summary>
        internal static SolidBody Prism(Matrix3d m, List<List<Point2d>> loops, double h, double circle = -1) => new() { Kind = K.Prism, M = m, Loops = loops, H = h, CircleR = circle };
        /// <summary>Revolution of loops given as (radius, height) about the Z axis of <paramref name="m"/>.</summary>
        internal static SolidBody Revolution(Matrix3d m, List<List<Point2d>> loops, double angle) => new() { Kind = K.Revolve, M = m, Loops = loops, Angle = angle };
        internal static SolidBody Combine(SolidBody a, SolidBody b, bool cut) => new() { Kind = K.Bool, A = a, B = b, Op = cut ? BooleanOperationType.BoolSubtract : BooleanOperationType.BoolUnite };
        /// <summary>Gives a combined body its exact volume and centroid.</summary>
        internal SolidBody WithFigures(double volume, Point3d centroid) { cache = (volume, centroid); cached = true; return this; }
    }
}

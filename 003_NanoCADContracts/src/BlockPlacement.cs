/*
 * Places points and sizes from block space into drawing space with a uniform scale and a rotation
 * about a base point. The record does not check its values when it is built, so every public
 * method first runs Check on the whole placement. Transform, Size and Matrix also reject any input
 * or result outside the coordinate, size or scale limits with an INVALID_GEOMETRY error.
 */
namespace NanoCAD.Contracts;

public sealed record BlockPlacement(Point2 BasePoint, Point2 Position, double Rotation, double Scale)
{
    /// <summary>
    /// A coordinate is accepted when it is finite and its absolute value is at most 1e9. The limit
    /// is inclusive.
    /// </summary>
    private static void Coordinate(double value){ if(!double.IsFinite(value)||Math.Abs(value)>1_000_000_000) throw new DomainException("INVALID_GEOMETRY","Block placement exceeds finite coordinate bounds.");}
    private void Check(){Coordinate(BasePoint.X);Coordinate(BasePoint.Y);Coordinate(Position.X);Coordinate(Position.Y);if(!double.IsFinite(Rotation)||Math.Abs(Rotation)>1_000_000||!double.IsFinite(Scale)||Scale is<1e-6 or>1e6)throw new DomainException("INVALID_GEOMETRY","Invalid uniform scale or rotation.");}
    /// <summary>
    /// The point is shifted so BasePoint becomes the origin, then scaled, then rotated by Rotation
    /// radians, then moved to Position. For example, base (1,0), position (0,0), rotation 0 and
    /// scale 2 map (2,0) to (2,0).
    /// </summary>
    public Point2 Transform(Point2 point){Check();Coordinate(point.X);Coordinate(point.Y);double x=(point.X-BasePoint.X)*Scale,y=(point.Y-BasePoint.Y)*Scale;var r=new Point2(Position.X+Math.Cos(Rotation)*x-Math.Sin(Rotation)*y,Position.Y+Math.Sin(Rotation)*x+Math.Cos(Rotation)*y);Coordinate(r.X);Coordinate(r.Y);return r;}
    /// <summary>
    /// Both the length passed in and the scaled length must lie in [1e-9, 1e9]. This rejects zero
    /// and negative lengths.
    /// </summary>
    public double Size(double value){Check();double result=value*Scale;if(!double.IsFinite(value)||value<1e-9||value>1e9||!double.IsFinite(result)||result<1e-9||result>1e9)throw new DomainException("INVALID_GEOMETRY","Block placement exceeds finite size bounds.");return result;}
    /// <summary>
    /// Returns a row-major 4x4 affine matrix with the same planar mapping as Transform. The Z axis
    /// is scaled by Scale.
    /// </summary>
    public double[] Matrix(){Check();double c=Math.Cos(Rotation)*Scale,s=Math.Sin(Rotation)*Scale;return new[]{c,-s,0,Position.X-c*BasePoint.X+s*BasePoint.Y,s,c,0,Position.Y-s*BasePoint.X-c*BasePoint.Y,0,0,Scale,0,0,0,0,1};}
}

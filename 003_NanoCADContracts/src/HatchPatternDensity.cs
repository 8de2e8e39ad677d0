/*
 * Estimates how many segments one continuous hatch pattern line yields when clipped to a polygon,
 * and rejects dashed, nonfinite or too finely spaced input.
 */
namespace NanoCAD.Contracts;
public sealed record HatchPatternLine(double Angle,double BaseX,double BaseY,double OffsetX,double OffsetY,int DashCount);
public static class HatchPatternDensity
{
 public static double Bound(Point2[] polygon,HatchPatternLine line,int additionalEdges=0)
 {
  if(new[]{line.Angle,line.BaseX,line.BaseY,line.OffsetX,line.OffsetY}.Any(v=>!double.IsFinite(v))||line.DashCount!=0||polygon.Length<3||polygon.Any(p=>!double.IsFinite(p.X)||!double.IsFinite(p.Y)))throw new DomainException("HATCH_PATTERN_UNSUPPORTED","Expected one finite continuous pattern line and a bounded scale.");
  // This is the perpendicular distance between the parallel pattern lines, found by projecting the
  // offset onto the normal (−sin θ, cos θ) of the line direction.
  var spacingMagnitude=Math.Abs(-Math.Sin(line.Angle)*line.OffsetX+Math.Cos(line.Angle)*line.OffsetY);
  if(!double.IsFinite(spacingMagnitude)||spacingMagnitude<1e-8)throw new DomainException("HATCH_PATTERN_UNSUPPORTED","Pattern spacing cannot be bounded safely for this angle.");
  var width=polygon.Max(p=>p.X)-polygon.Min(p=>p.X); var height=polygon.Max(p=>p.Y)-polygon.Min(p=>p.Y); var diagonal=Math.Sqrt(width*width+height*height); if(additionalEdges<0)throw new DomainException("HATCH_PATTERN_UNSUPPORTED","Invalid inner-loop edge count.");
  // The estimate is the number of lines crossing the bounding-box diagonal, plus 3, times the edge
  // count. A 10×10 square at angle 0 with offset (0, 0.5) gives ceil(14.14/0.5)=29, plus 3 is 32,
  // and times 4 edges is 128.
  var estimate=(Math.Ceiling(diagonal/spacingMagnitude)+3)*(polygon.Length+additionalEdges); if(!double.IsFinite(estimate))throw new DomainException("INVALID_GEOMETRY","Pattern density estimate is nonfinite."); return estimate;
 }
}

/*
 * Picks the sketch region containing a point: all-circle curve sets go to circle-region selection
 * with holes, other sets to general single-loop selection.
 */
namespace NanoCAD.Contracts;
public sealed record ModelSketchRegion377(SketchConstraintCurve[] Outer,SketchConstraintCurve[][] Holes);
public static class ModelSketchRegions377
{
    public static ModelSketchRegion377 Select(SketchConstraintCurve[] curves,Point2 point,Action cancel)
    {
        // An empty array skips this branch, because All is true for no elements.
        if(curves.Length!=0&&curves.All(curve=>curve.Kind=="circle"))
        {
            // Single requires exactly one cell for the one point; circle IDs are mapped back to
            // curves, each hole as one-curve loop.
            var cell=ModelCircleRegions350.Select(curves.Select(curve=>new ModelCircleLoop350(curve.Id,curve.Center,curve.Radius,curve.Id)).ToArray(),[point],cancel).Single();
            return new(new[]{curves.Single(curve=>curve.Id==cell.outer_element_id)},cell.hole_element_ids.Select(id=>new[]{curves.Single(curve=>curve.Id==id)}).ToArray());
        }
        // This path reports no holes.
        return new ModelSketchRegion377(ModelSketchSelection362.Select(curves,point,cancel),Array.Empty<SketchConstraintCurve[]>());
    }
}

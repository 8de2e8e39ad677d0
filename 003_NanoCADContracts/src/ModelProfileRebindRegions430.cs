/*
 * Finds the sketch regions that contain the given interior points. Only curves made up entirely of
 * circles go to the circle-specific selector. Its cells are mapped back to the original curves by
 * element ID, so each ID must match exactly one curve. Everything else goes to the general loop
 * selector.
 */
namespace NanoCAD.Contracts;

public static class ModelProfileRebindRegions430
{
    public static ModelSketchRegion377[] Select(SketchConstraintCurve[] curves, Point2[] points,
        Action cancel)
    {
        if (points.Length == 0)
            throw new DomainException("INVALID_ARGUMENT", "Select at least one bounded replacement region.");
        // An empty curve list fails this test and falls through to the general selector.
        if (curves.Length != 0 && curves.All(curve => curve.Kind == "circle"))
            return ModelCircleRegions350.Select(curves.Select(curve => new ModelCircleLoop350(
                    curve.Id, curve.Center, curve.Radius, curve.Id)).ToArray(), points, cancel)
                .Select(cell => new ModelSketchRegion377([curves.Single(curve => curve.Id == cell.outer_element_id)],
                    cell.hole_element_ids.Select(id => (SketchConstraintCurve[])[curves.Single(curve => curve.Id == id)]).ToArray()))
                .ToArray();
        return ModelProfileLoopRegions440.Select(curves, points, cancel);
    }
}

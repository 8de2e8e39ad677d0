using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;
internal static class DrawingConstraints431
{
    internal static bool ParentPreserved(DrawingProfileWriter.Source before, DrawingProfileWriter.Source after)
    {
        if (before.Parent is null)
        {
            return after.Parent is null;
        }
        if (before.Parent != after.Parent || before.Curve.Polyline is null || after.Curve.Polyline is null)
        {
            return false;
        }
        var beforeVertices = before.Curve.Polyline.Vertices;
        var afterVertices = after.Curve.Polyline.Vertices;
        return beforeVertices.Length == afterVertices.Length &&
               beforeVertices.Zip(afterVertices).All(pair =>
                   pair.First.StartWidth == pair.Second.StartWidth &&
                   pair.First.EndWidth == pair.Second.EndWidth);
    }

    internal static bool WholeObject(IConstraintObjectInfo reference)
    {
        var point = reference.PointRefOnObject;
        return reference.SubentId.IsNull &&
               double.IsNaN(point.X) && double.IsNaN(point.Y) && double.IsNaN(point.Z);
    }

    internal static int? Segment(
        SketchConstraintCurve source,
        IConstraintObjectInfo reference)
    {
        if (source.Kind != "polyline")
        {
            return null;
        }
        if (WholeObject(reference))
        {
            return null;
        }
        if (reference.PolylineSegmentIndex < 0)
        {
            throw new DomainException(
                "CONSTRAINT_SCOPE_MISMATCH",
                "Polyline reference lacks its exact native segment index.");
        }
        DrawingConstraintOperands431.Resolve(source, reference.PolylineSegmentIndex);
        return reference.PolylineSegmentIndex;
    }

    internal sealed record Parent(
        Point3 Normal,
        double Elevation,
        double Thickness,
        bool Closed,
        int VertexCount);
}

/*
 * Checks that a native Line, Circle, Arc or Polyline lies in a given sketch frame, then returns
 * that frame's normal as a Teigha vector. Each point goes to DrawingWorkplane.Local, whose result
 * is discarded, and curve normals are compared with the frame normal.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadCurveWorkplane
{
    internal static Vector3d Require(Curve curve, SketchPlaneSpec frame, Action check)
    {
        var normal = DrawingWorkplane.Normal(frame);
        var v = new Vector3d(normal.X, normal.Y, normal.Z);
        switch (curve)
        {
            case Line line:
                Local(line.StartPoint);
                Local(line.EndPoint);
                break;
            case Circle circle:
                Local(circle.Center); Check(circle.Normal);
                break;
            case Arc arc:
                Local(arc.Center); Check(arc.Normal);
                break;
            case Polyline polyline:
                Check(polyline.Normal);
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    // Calls the caller's callback before each vertex, and once more after the
                    // switch.
                    check();
                    Local(polyline.GetPoint3dAt(i));
                }
                break;
            default:
                throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Explicit-plane analysis supports native Line/Circle/Arc/Polyline only.");
        }
        check(); return v;
        void Local(Point3d p) => DrawingWorkplane.Local(frame, new Point3(p.X, p.Y, p.Z));
        void Check(Vector3d actual)
        {
            // The absolute dot product accepts a reversed normal: for a frame normal of (0,0,1), a
            // normal of (0,0,-1) gives a dot of -1 and a zero cross product, so it passes.
            if (!double.IsFinite(actual.X) || !double.IsFinite(actual.Y) || !double.IsFinite(actual.Z) ||
                Math.Abs(Math.Abs(actual.DotProduct(v)) - 1d) > 1e-10 || actual.CrossProduct(v).Length > 1e-10)
                throw new DomainException("PLANAR_GEOMETRY_REQUIRED", "Curve normal differs from the requested workplane; no projection performed.");
        }
    }
}

using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class CadSpatialCurveCreator441
{
    /// <summary>
    /// The created Polyline3d must read back as an exact SimplePoly with the requested closed
    /// state and the requested ordered WCS vertices, each within the coordinate resolution.
    /// </summary>
    internal static void VerifyCreated(Teigha.DatabaseServices.Polyline3d polyline, Polyline3dSpec441 spec, System.Action cancel)
    {
        Polyline3dShape441 shape = ReadPolyline3d(polyline, cancel);
        Need(shape.closed == spec.Closed && shape.vertex_count == spec.Vertices.Length && shape.vertices.Length == spec.Vertices.Length,
            "Native Polyline3d did not retain the requested vertex count or closed state.");
        double resolution = Resolution(spec.Vertices);
        for (int index = 0; index < spec.Vertices.Length; index++)
        {
            cancel();
            double[] actual = shape.vertices[index];
            var delta = new Teigha.Geometry.Point3d(actual[0], actual[1], actual[2]) - Point(spec.Vertices[index]);
            Need(delta.Length <= resolution, "Native Polyline3d changed a requested WCS vertex or its order.");
        }
    }
}

/*
 * Splits a solid with a plane. The source keeps one side, and a new solid returned to the caller
 * holds the other side, carries the source's properties, and has passed geometry checks along with
 * the source.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static class CadSolidSlicer
{
    /// <summary>
    /// If slicing yields no second solid, or either geometry check throws, the partial result is
    /// disposed before the exception propagates. The caller therefore owns the returned solid only
    /// on success, and the plane is released by its using declaration.
    /// </summary>
    internal static Solid3d Apply(Solid3d source,
                                  SliceSolidSpec spec,
                                  Action cancel)
    {
        cancel();
        using var plane = new Plane(new Point3d(spec.PlaneOrigin.X,
                                                 spec.PlaneOrigin.Y,
                                                 spec.PlaneOrigin.Z),
                                     new Vector3d(spec.PlaneNormal.X,
                                                  spec.PlaneNormal.Y,
                                                  spec.PlaneNormal.Z));
        Solid3d? result = null;
        try
        {
            result = source.Slice(plane, true);
            if (result is null || result.IsNull || source.IsNull)
            {
                throw new DomainException("PLANE_DOES_NOT_SPLIT_SOLID",
                                          "The plane did not produce two nonempty solid sides.");
            }
            result.SetPropertiesFrom(source);
            CadSolidEditor.CheckGeometry(source, cancel);
            CadSolidEditor.CheckGeometry(result, cancel);
            return result;
        }
        catch
        {
            result?.Dispose();
            throw;
        }
    }
}

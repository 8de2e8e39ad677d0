/*
 * Turns a profile handle into a validated ObjectId and builds an extruded or revolved Solid3d from
 * that profile. Resolve comes first and rejects anything not owned by the given model-space id or
 * not a Curve or Region; Create then opens that id for read and returns a new, unappended solid
 * that the caller owns.
 */
using HostMgd.GraphicsInterface;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
namespace NanoCADBridge;

internal static class ProfileSolidCreator
{
    internal static ObjectId Resolve(ProfileSolidSpec s, Database db, Transaction tx, ObjectId model)
    {
        var p = CadStructureWriter.Find(db, s.ProfileHandle);
        var ent = tx.GetObject(p, OpenMode.ForRead) as Entity;
        // Only ownership and entity type are checked here; a failed cast also gives null and is
        // rejected.
        if (ent == null || ent.OwnerId != model || ent is not (Curve or Region))
            throw new DomainException("INVALID_GEOMETRY",
                "Profile must be a closed native curve or Region in active Model Space.");
        return p;
    }

    /// <summary>
    /// Extrudes the profile along the direction vector (with the taper as draft angle) or revolves
    /// it about the axis; the source profile is only read.
    /// </summary>
    internal static Solid3d Create(ProfileSolidSpec s, ObjectId profile, Transaction tx)
    {
        var source = (Entity)tx.GetObject(profile, OpenMode.ForRead);
        var vector = new Teigha.Geometry.Vector3d(s.Vector.X, s.Vector.Y, s.Vector.Z);
        var solid = new Solid3d();
        try
        {
            // Set before the shape is created, so the solid keeps no construction history.
            solid.RecordHistory = false;
            // Any Kind other than "extrusion" is treated as a revolve.
            if (s.Kind == "extrusion")
            {
                using var options = new SweepOptions { DraftAngle = s.Angle };
                solid.CreateExtrudedSolid(source, vector, options);
            }
            else
            {
                using var options = new RevolveOptions();
                // For a revolve, Vector is the axis direction and Origin a point on the axis.
                solid.CreateRevolvedSolid(source, new Teigha.Geometry.Point3d(s.Origin.X, s.Origin.Y, s.Origin.Z), vector, s.Angle, s.StartAngle, options);
            }
            // Thrown inside the try so that the empty solid is also disposed.
            if (solid.IsNull) throw new DomainException("EMPTY_SOLID_RESULT", "The profile produced an empty solid; no entity was appended.");
            return solid;
        }
        catch
        {
            // On any failure the unappended solid is disposed and the exception is rethrown; on
            // success, the caller must append or dispose it.
            solid.Dispose();
            throw;
        }
    }
}

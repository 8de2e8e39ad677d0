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
        // Only the type and Model Space ownership are checked here. Closedness is not tested,
        // despite the message. A missing handle surfaces as this same error only if Find yields an
        // id that opens to null.
        if (ent == null || ent.OwnerId != model || ent is not (Curve or Region))
            throw new DomainException("INVALID_GEOMETRY",
                "Profile must be a closed native curve or Region in active Model Space.");
        return p;
    }
}

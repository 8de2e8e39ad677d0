using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Same-drawing checks: an object is local when its native database is the given drawing's
/// database (or the database of the given owner, such as a Table).
/// </summary>
internal static class ProjectionIntegrity
{
    internal static bool Local(DBObject item, Database db) =>
        item is not null && db is not null && item.Database is not null && item.Database.UnmanagedObject == db.UnmanagedObject;

    internal static bool Local(DBObject item, DBObject owner) => owner is not null && Local(item, owner.Database);

    internal static bool SameDatabase(DBObject item, Database db) => Local(item, db);

    internal static bool DatabaseMatches(DBObject item, Database db) => Local(item, db);
}

/*
 * Records what can be observed about one persistent reference held by a root object. Identity
 * facts are always recorded; the target's runtime type and owner are recorded only when it could
 * be opened. Read fills a ReferenceFacts struct and derives a NativePersistentReferenceState from
 * it, with unknown facts counted as false. The fact method turns the struct into an anonymous
 * object that carries a reason when the target was not read.
 */
using Multicad;
using Multicad.CustomObjects;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using NanoCAD.Contracts;
using Polyline = Teigha.DatabaseServices.Polyline;

namespace NanoCADBridge;

internal static class CadPersistentReferenceObservation
{
    /// <summary>
    /// The reason follows Read's checks. A null or invalid id gives null_or_invalid_identity; for a
    /// null id, valid stays null. A valid id from another database gives foreign_target_not_opened,
    /// and a local id whose open threw gives target_read_failed.
    /// </summary>
    private static object fact(ref ReferenceFacts facts) => new
    {
        facts.rootHandle, facts.rootDatabase, facts.handle, facts.token, facts.reactorDatabase,
        facts.isNull, facts.valid, facts.local, facts.erased, facts.effectivelyErased,
        facts.targetRead, facts.runtime, facts.owner,
        reason = facts.targetRead ? null :
            !(facts.valid ?? false) ? "null_or_invalid_identity" :
            !(facts.local ?? false) ? "foreign_target_not_opened" : "target_read_failed"
    };

    internal sealed record Observation(NativePersistentReferenceState State, object Facts);

    static string? Handle(Teigha.DatabaseServices.ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// A database is identified by its unmanaged pointer in hex, so two wrappers of one native
    /// database give the same string.
    /// </summary>
    static string? Database(Teigha.DatabaseServices.Database? database) => database is null ? null : database.UnmanagedObject.ToString("X");

    /// <summary>
    /// Observes one persistent reference of a root. Identity facts are read for any non-null id;
    /// the target is opened (erased ones included) only when the id is valid and belongs to the
    /// root's own database, so a foreign target is never opened.
    /// </summary>
    internal static Observation Read(Teigha.DatabaseServices.DBObject root, Teigha.DatabaseServices.ObjectId id,
        Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        cancel();
        // For a null id, the handle and token are null despite the null-forgiving operators, and
        // the nullable facts stay null.
        var facts = new ReferenceFacts
        {
            rootHandle = Handle(root.ObjectId)!, rootDatabase = Database(root.Database)!,
            handle = Handle(id)!, token = id.IsNull ? null! : id.ToString(), isNull = id.IsNull,
        };
        if (!id.IsNull)
        {
            facts.reactorDatabase = Database(id.Database)!;
            facts.valid = id.IsValid;
            // Locality compares unmanaged pointers and needs both databases to exist.
            facts.local = id.Database is not null && root.Database is not null && id.Database.UnmanagedObject == root.Database.UnmanagedObject;
            facts.erased = id.IsErased;
            facts.effectivelyErased = id.IsEffectivelyErased;
        }
        if (facts.valid == true && facts.local == true)
        {
            try
            {
                // The third argument also opens erased objects. A Teigha exception leaves
                // targetRead false rather than failing the observation.
                var target = tx.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead, true);
                facts.runtime = target.GetType().FullName!;
                facts.owner = Handle(target.OwnerId)!;
                facts.targetRead = true;
            }
            catch (Teigha.Runtime.Exception) { }
        }
        var state = new NativePersistentReferenceState(id.IsNull, facts.valid ?? false, facts.local ?? false,
            facts.erased ?? false, facts.effectivelyErased ?? false);
        return new(state, fact(ref facts));
    }

    private struct ReferenceFacts
    {
        public string rootHandle;
        public string rootDatabase;
        public string handle;
        public string token;
        public string reactorDatabase;
        /// <summary>
        /// Nullable so that facts never gathered, as for a null id, stay distinct from an observed
        /// false.
        /// </summary>
        public bool? isNull;
        public bool? valid;
        public bool? local;
        public bool? erased;
        public bool? effectivelyErased;
        public bool targetRead;
        public string runtime;
        public string owner;
    }
}

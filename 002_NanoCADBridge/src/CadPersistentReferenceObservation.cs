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
    /// The reason is derived in order: a read target needs none, an identity that is not valid or
    /// unknown comes first, then a non-local target, and otherwise the read itself failed. For
    /// example, valid=true and local=null gives "foreign_target_not_opened".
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

    /// <summary>
    /// Nullable flags stay null when a fact could not be observed, which is distinct from an
    /// observed false.
    /// </summary>
    private struct ReferenceFacts
    {
        public string rootHandle;
        public string rootDatabase;
        public string handle;
        public string token;
        public string reactorDatabase;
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

/*
 * Decides whether a native persistent reference counts as inactive, meaning erased or effectively
 * erased. It gives that answer only when the reference resolves into the selected database, and
 * otherwise throws. ExcludeKnownErased builds on IsInactive to skip erased references, but only
 * those inside a permitted original set.
 */
namespace NanoCAD.Contracts;

public readonly record struct NativePersistentReferenceState(
    bool IsNull, bool IsValid, bool SameDatabase, bool IsErased, bool IsEffectivelyErased);

public static class NativePersistentReferences
{
    /// <summary>True only for an erased, valid reference into the exact selected database.
    /// Foreign-database, null, or invalid references are rejected; they do not prove inactivity.</summary>
    public static bool IsInactive(NativePersistentReferenceState actual)
    {
        // The checks run in order: null, then invalid, then foreign. The first failing state is
        // the one reported.
        var unavailable = actual.IsNull ? "null_reference"
            : !actual.IsValid ? "invalid_reference"
            : !actual.SameDatabase ? "foreign_database" : null;
        if (unavailable is not null)
            throw new DomainException(
                "UNSUPPORTED_PERSISTENT_REFERENCE",
                "The actual persistent-reference identity is unavailable or foreign.",
                false, new { state = unavailable, actual });
        return actual.IsErased || actual.IsEffectivelyErased;
    }

    public static bool ExcludeKnownErased<TKey>(
        TKey identity,
        NativePersistentReferenceState actual,
        IReadOnlySet<TKey> permittedOriginal)
    {
        // An active reference returns false, so it is kept. An erased reference returns true only
        // if its identity is in the permitted set, and otherwise throws.
        if (!IsInactive(actual)) return false;
        if (!permittedOriginal.Contains(identity))
            throw new DomainException(
                "UNSUPPORTED_PERSISTENT_REFERENCE",
                "An erased persistent reference is outside the exact original retirement group.",
                false, new { state = "unpermitted_erased_reference", actual });
        return true;
    }
}

using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadIndependentContourCorners343
{
    /// <summary>
    /// A wrapper may be adopted only when it is a new, unowned, auto-deleting object with its own
    /// native pointer that aliases none of the forbidden sources or already owned objects.
    /// </summary>
    static bool Detached(DBObject candidate, HashSet<nint> forbidden)
        => candidate.ObjectId.IsNull && candidate.OwnerId.IsNull && candidate.AutoDelete
           && candidate.UnmanagedObject != IntPtr.Zero && !forbidden.Contains(candidate.UnmanagedObject);

    /// <summary>
    /// The geometric curve of a database curve, as a fresh wrapper the caller disposes; a missing
    /// result or one aliasing a forbidden pointer is refused without being disposed.
    /// </summary>
    static Curve3d Geometry(Curve curve, HashSet<nint> forbidden, Action cancel)
    {
        cancel();
        var geometry = curve.GetGeCurve();
        if (geometry is null || geometry.UnmanagedObject == IntPtr.Zero || forbidden.Contains(geometry.UnmanagedObject))
            throw new DomainException("INVALID_CORNER_OWNERSHIP", "The native geometric curve is unavailable or aliases a source/owned wrapper; it was not adopted or disposed.", false);
        return geometry;
    }
}

internal static partial class CadNativeContourOffset341
{
    /// <summary>
    /// An offset result is adopted only when it is a new, unowned, auto-deleting object whose native
    /// pointer is its own, not the resident source's.
    /// </summary>
    static bool Detached(DBObject item, nint residentIdentity)
        => item.ObjectId.IsNull && item.OwnerId.IsNull && item.AutoDelete
           && item.UnmanagedObject != IntPtr.Zero && item.UnmanagedObject != residentIdentity;
}

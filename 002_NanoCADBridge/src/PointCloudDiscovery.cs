/*
 * Reports whether an object id is a point cloud insertion by checking the id's state, loading the
 * point cloud runtime, then asking the native bridge.
 */
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class PointCloudDiscovery
{
    public static bool IsInsertion(ObjectId id)
    {
        // The checks short-circuit, so the runtime loads only for live ids, and the native call
        // runs only after loading succeeds.
        return !id.IsNull && id.IsValid && !id.IsErased && PointCloudRuntime.TryEnsureLoaded() && NativeIsInsertion(id);
    }

    /// <summary>
    /// Keeping this call out of the caller means the JIT resolves the HostMgd types only when the
    /// call is reached, after loading succeeded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool NativeIsInsertion(ObjectId id) => HostMgd.PointClouds.PointCloudBridgeMdg.isPointCloudInsertion(id.OldIdPtr);
}

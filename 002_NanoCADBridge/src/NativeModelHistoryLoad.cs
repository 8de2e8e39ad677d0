/*
 * Loads a native adapter module that sits beside the bridge assembly and turns its named exports
 * into managed delegates. Each adapter class caches its delegates in an Api record, built under a
 * lock through NativeModelHistoryAdapter.Bind. The model-history adapter binds one export. The
 * feature-parameter and body-transparency readers first call an ABI-version export, require it to
 * return 1, and then bind two exports. All three load the same module file.
 */
using System.Runtime.InteropServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Loads the native model-history adapter beside the bridge. A missing or foreign module, or a
/// missing export, surfaces as CAPABILITY_UNAVAILABLE instead of a raw load failure.
/// </summary>
internal static class NativeModelHistoryAdapter
{
    internal const string FileName = "NanoCAD.NativeModelHistory421.dll";

    internal static nint Open(string message)
    {
        try
        {
            // If the bridge directory cannot be derived, the DllNotFoundException thrown here is
            // caught below and becomes the same CAPABILITY_UNAVAILABLE error as a missing module.
            var directory = Path.GetDirectoryName(typeof(NativeModelHistoryAdapter).Assembly.Location)
                ?? throw new DllNotFoundException("The bridge directory is unavailable.");
            // The module is loaded from an absolute path. The search flags govern how its own
            // dependencies resolve: its directory, the application directory, then System32.
            return NativeLibrary.Load(Path.Combine(directory, FileName), typeof(NativeModelHistoryAdapter).Assembly,
                DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException or IOException or UnauthorizedAccessException)
        {
            // Only the four exception kinds above are mapped to CAPABILITY_UNAVAILABLE; any other
            // load failure propagates unchanged.
            throw new DomainException("CAPABILITY_UNAVAILABLE", message, false);
        }
    }

    /// <summary>
    /// Symbols are looked up by exact name. The delegate type T must match the native signature,
    /// which nothing here checks.
    /// </summary>
    internal static T Export<T>(nint library, string name, string message) where T : Delegate =>
        NativeLibrary.TryGetExport(library, name, out var address)
            ? Marshal.GetDelegateForFunctionPointer<T>(address)
            : throw new DomainException("CAPABILITY_UNAVAILABLE", message, false);

    /// <summary>Binds an API record, freeing the module when any export is missing or incompatible.</summary>
    internal static T Bind<T>(string message, Func<nint, T> bind)
    {
        var library = Open(message);
        // Freeing the library balances the Load in Open, so a failed bind does not leave the
        // module loaded; the original exception is then rethrown.
        try { return bind(library); }
        catch { NativeLibrary.Free(library); throw; }
    }
}

internal static partial class NativeModelHistory421
{
    private static Api Load()
    {
        lock (Sync)
        {
            const string message = "The native model-history adapter is unavailable beside this bridge.";
            // The ??= runs under the lock. The first successful bind is cached and returned on
            // every later call, and a failed bind leaves the cache empty so the next call tries
            // again.
            return loaded ??= NativeModelHistoryAdapter.Bind(message, library =>
                new Api(library, NativeModelHistoryAdapter.Export<TargetedRebuild>(library, "NanoCAD_TargetedRebuild", message)));
        }
    }
}

internal static partial class NativeFeatureParameters412
{
    private static Api Load()
    {
        lock (Sync)
        {
            const string message = "The native feature-parameter reader is unavailable beside this bridge.";
            return loaded ??= NativeModelHistoryAdapter.Bind(message, library =>
            {
                // The ABI version is checked before any read export is resolved. A value other
                // than 1 throws inside the bind callback, so Bind frees the module.
                if (NativeModelHistoryAdapter.Export<AbiVersion>(library, "NanoCAD_FeatureParameters412AbiVersion", message)() != 1)
                    throw Unavailable("The native feature-parameter reader has an incompatible ABI.");
                return new Api(library,
                    NativeModelHistoryAdapter.Export<ShellRead>(library, "NanoCAD_ReadShellThickness412", message),
                    NativeModelHistoryAdapter.Export<HoleRead>(library, "NanoCAD_ReadHolePlacement412", message));
            });
        }
    }
}

internal static partial class NativeBodyTransparency445
{
    private static Api Load()
    {
        lock (Sync)
        {
            const string message = "The native body-transparency adapter is unavailable beside this bridge.";
            return loaded ??= NativeModelHistoryAdapter.Bind(message, library =>
            {
                // As with the feature-parameter reader, only ABI version 1 is accepted.
                if (NativeModelHistoryAdapter.Export<AbiVersion>(library, "NanoCAD_BodyTransparency445AbiVersion", message)() != 1)
                    throw Unavailable("The native body-transparency adapter has an incompatible ABI.");
                return new Api(library,
                    NativeModelHistoryAdapter.Export<ReadNative>(library, "NanoCAD_ReadBodyTransparency445", message),
                    NativeModelHistoryAdapter.Export<RestoreNative>(library, "NanoCAD_RestoreBodyTransparency445", message));
            });
        }
    }
}

/*
 * Loads the host's point-cloud managed assembly into the bridge's own load context and caches the
 * outcome. Before loading, it checks that the running process and the host libraries belong to one
 * installation and that the assembly identity matches the bridge's reference. Ensure serialises
 * callers with a lock and keeps a success permanently. After a failure, it retries Load only when
 * the set of loaded assemblies with that name has changed. RequireLoaded turns a failure into
 * CAPABILITY_UNAVAILABLE with the recorded reason.
 */
using System.Reflection;
using System.Runtime.Loader;
using NanoCAD.Contracts;
namespace NanoCADBridge;

internal static class PointCloudRuntime
{
    private const string Name = "hostPointCloudsMgd";
    static readonly object Gate = new();
    static LoadResult? _result;
    static Assembly[]? _observed;

    internal static bool TryEnsureLoaded() => Ensure().Available;
    internal static void RequireLoaded()
    {
        var result = Ensure();
        if (!result.Available) throw new DomainException(
            "CAPABILITY_UNAVAILABLE",
            "Point cloud managed runtime is unavailable: " + result.Reason);
    }

    static LoadResult Ensure()
    {
        lock (Gate)
        {
            // A success is never re-evaluated.
            if (_result?.Available == true) return _result;
            var observed = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == Name).ToArray();
            // A failed result is reused while the same assembly instances, in the same order, are
            // loaded under that name.
            if (_result != null && _observed != null &&
                _observed.SequenceEqual(observed)) return _result;
            _observed = observed;
            return _result = Load();
        }
    }

    static LoadResult Load()
    {
        try
        {
            var reference = typeof(PointCloudRuntime).Assembly
                .GetReferencedAssemblies().SingleOrDefault(a => a.Name == Name);
            if (reference == null) return new(false,
                "The bridge has no point-cloud managed reference.");
            var hostAssembly = typeof(HostMgd.ApplicationServices.Document).Assembly;
            var databaseAssembly = typeof(Teigha.DatabaseServices.Database).Assembly;
            var hostDirectory = Path.GetDirectoryName(hostAssembly.Location);
            var databaseDirectory = Path.GetDirectoryName(databaseAssembly.Location);
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            var executable = process.MainModule?.FileName;
            // The executable must be nCad.exe, and both host assemblies must sit in the "bin"
            // folder beside it; for example, C:\X\nCad.exe requires C:\X\bin.
            if (string.IsNullOrEmpty(hostDirectory) || string.IsNullOrEmpty(databaseDirectory)
                || string.IsNullOrEmpty(executable)
                || !string.Equals(Path.GetFileName(executable), "nCad.exe", StringComparison.OrdinalIgnoreCase)
                || !SamePath(hostDirectory, databaseDirectory)
                || !SamePath(hostDirectory, Path.Combine(Path.GetDirectoryName(executable)!, "bin")))
                return new(false, "Loaded host libraries do not identify the current nanoCAD installation.");
            var context = AssemblyLoadContext.GetLoadContext(typeof(PointCloudRuntime).Assembly);
            if (context == null) return new(false, "The bridge managed load context is unavailable.");
            var pointAssemblyPath = Path.GetFullPath(Path.Combine(hostDirectory, "hostPointCloudsMgd.dll"));
            // Reads the file's identity without loading it, so a mismatched file is rejected
            // before it enters the context.
            var installed = AssemblyName.GetAssemblyName(pointAssemblyPath);
            if (!SameIdentity(reference, installed)) return new(false,
                "Installed point-cloud managed assembly does not match the bridge reference.");
            // An already-loaded copy in this context is reused before a load from the path is
            // attempted.
            var point = context.Assemblies.FirstOrDefault(a => a.GetName().Name == Name)
                ?? context.LoadFromAssemblyPath(pointAssemblyPath);
            // Whichever copy is used must match both the reference identity and the installed
            // file's path.
            if (!SameIdentity(reference, point.GetName()) || !SamePath(pointAssemblyPath, point.Location))
                return new(false, "Loaded point-cloud managed assembly is not the expected installed file.");
            return new(true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or BadImageFormatException or System.Security.SecurityException or NotSupportedException
            or ArgumentException or System.ComponentModel.Win32Exception)
        { return new(false, ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// FullName includes the version, culture and public key token, compared case-insensitively.
    /// </summary>
    static bool SameIdentity(AssemblyName expected, AssemblyName actual)
        => string.Equals(expected.FullName, actual.FullName, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both paths are normalised first, so relative forms and letter case do not matter.
    /// </summary>
    static bool SamePath(string left, string right) => string.Equals(
        Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    sealed record LoadResult(bool Available, string? Reason);
}

/*
 * Loads a native accessibility module from the bridge's own directory, checks its ABI, and starts
 * it with an export found in the host's already-loaded NrxDbGate.dll. The outcome is kept in
 * LastStart and written to the log. The constructor makes one attempt, which may arm a single
 * retry. RetryPending uses that retry once, and Dispose stops the native side only after a start
 * was attempted with a loaded API. Each native call fills a Report passed by reference, with Size
 * and Version set in advance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NanoCAD.Ipc;

namespace NanoCADBridge;

sealed class NativeAccessibilityGuard : IDisposable
{
    private const uint Abi = 1;
    /// <summary>
    /// A start status that arms one retry on the constructor's attempt; the same status on the
    /// retry is reported as unavailable.
    /// </summary>
    private const int Pending = unchecked((int)0x8000000A);
    private readonly JsonLog _log;
    private Api? _api;
    private bool _retryPending;
    private bool _startAttempted;
    private bool _disposed;

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    /// <summary>
    /// Read and written with Volatile so that callers on other threads see the latest whole record.
    /// </summary>
    internal StartObservation LastStart => Volatile.Read(ref _lastStart);
    private StartObservation _lastStart = new("not_started", null, null);

    internal NativeAccessibilityGuard(JsonLog log)
    {
        _log = log;
        TryStart(allowRetry: true);
    }

    internal void RetryPending()
    {
        if (!_retryPending || _disposed)
        {
            return;
        }
        // Cleared before retrying, so at most one retry happens after construction.
        _retryPending = false;
        TryStart(allowRetry: false);
    }

    private void TryStart(bool allowRetry)
    {
        try
        {
            // This call only finds a module that is already loaded and never loads one, so zero
            // means the host has not loaded it yet.
            var module = GetModuleHandleW("NrxDbGate.dll");
            if (module == IntPtr.Zero)
            {
                _retryPending = allowRetry;
                Volatile.Write(ref _lastStart, new(allowRetry ? "pending" : "unavailable", "host_module_unavailable", null));
                _log.Write("native_accessibility_guard", "", allowRetry ? "host_module_pending" : "host_module_unavailable",
                    elapsedMs: 0);
                return;
            }
            // A missing export throws EntryPointNotFoundException, which the filter below turns
            // into an unavailable state.
            var provider = NativeLibrary.GetExport(module, "?ncedGetNcadFrame@@YAPEAVCMDIFrameWnd@@XZ");
            // Loaded once and then reused, so a retry does not load the library a second time.
            _api ??= Load();
            var api = _api;
            var report = Report.Create();
            // Set before Start so that Dispose still calls Stop when Start fails.
            _startAttempted = true;
            var status = api.Start(provider,
                Path.Combine(Discovery.Root, "logs", $"accessibility-{Environment.ProcessId}.log"), ref report);
            // For example, a Pending status on the first attempt gives "pending" with the retry
            // armed, while the same status on the retry gives "unavailable".
            _retryPending = status == Pending && allowRetry;
            // A start counts only if the status is non-negative and the report returns Abi with
            // phase 1. For example, status 0 with phase 2 gives the reason
            // HRESULT_0x00000000_phase_2.
            var started = status >= 0 && report.Version == Abi && report.Phase == 1;
            Volatile.Write(ref _lastStart, new StartObservation(started ? "started" : _retryPending ? "pending" : "unavailable",
                started ? null : $"HRESULT_0x{unchecked((uint)status):X8}_phase_{report.Phase}",
                started ? report.AnnotatedWindowCount : null));
            Log("start", status, report);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or IOException or UnauthorizedAccessException)
        {
            // Only the filtered exception types are recorded here; any other exception propagates,
            // including out of the constructor.
            Volatile.Write(ref _lastStart, new("unavailable", exception.GetType().Name, null));
            _log.Write("native_accessibility_guard", "", $"unavailable_{exception.GetType().Name}", elapsedMs: 0);
        }
    }

    private static Api Load()
    {
        // A null directory throws DllNotFoundException, which TryStart's filter catches.
        var directory = Path.GetDirectoryName(typeof(NativeAccessibilityGuard).Assembly.Location)
            ?? throw new DllNotFoundException("The bridge directory is unavailable.");
        var library = NativeLibrary.Load(Path.Combine(directory, "NanoCAD.NativeAccessibility.dll"),
            typeof(NativeAccessibilityGuard).Assembly,
            DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32);
        try
        {
            var version = Marshal.GetDelegateForFunctionPointer<AbiVersion>(
                NativeLibrary.GetExport(library, "NanoCAD_AccessibilityGuardAbiVersion"));
            // 40 bytes is ten 4-byte fields, so any change to Report's fields breaks this check.
            if (version() != Abi || Marshal.SizeOf<Report>() != 40)
            {
                throw new BadImageFormatException("The accessibility compatibility module has an incompatible ABI.");
            }
            return new Api(library,
                Marshal.GetDelegateForFunctionPointer<StartNative>(NativeLibrary.GetExport(library, "NanoCAD_AccessibilityGuardStart")),
                Marshal.GetDelegateForFunctionPointer<StopNative>(NativeLibrary.GetExport(library, "NanoCAD_AccessibilityGuardStop")));
        }
        catch
        {
            // Frees the handle on any failure so that a rejected library is not kept loaded; the
            // exception is still rethrown.
            NativeLibrary.Free(library);
            throw;
        }
    }

    private void Log(string operation, int status, Report report) =>
        _log.Write("native_accessibility_guard", "",
            $"{operation}_0x{unchecked((uint)status):X8}_phase{report.Phase}_owner{report.OwnerThreadId}_windows{report.AnnotatedWindowCount}_callbacks{report.CallbackCount}_guarded{report.GuardedCallbackCount}_wrong_thread{report.WrongThreadCallbackCount}_identity_failures{report.IdentityFailureCount}",
            elapsedMs: 0);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Makes Dispose idempotent and stops any later retry.
        _disposed = true;
        _retryPending = false;
        if (!_startAttempted || _api is null)
        {
            return;
        }
        var report = Report.Create();
        // Logs Stop's status together with the counters the native side wrote into the report.
        Log("stop", _api.Stop(ref report), report);
    }

    internal sealed record StartObservation(string state, string? reason, uint? annotated_windows_at_start);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint AbiVersion();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int StartNative(IntPtr frameProvider,
        [MarshalAs(UnmanagedType.LPWStr)] string logPath, ref Report report);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StopNative(ref Report report);

    /// <summary>
    /// Field order and types must match the native layout, because the struct is passed by
    /// reference to both Start and Stop.
    /// </summary>
    private struct Report
    {
        public uint Size;
        public uint Version;
        public uint Phase;
        public int Status;
        public uint OwnerThreadId;
        public uint AnnotatedWindowCount;
        public uint CallbackCount;
        public uint GuardedCallbackCount;
        public uint WrongThreadCallbackCount;
        public uint IdentityFailureCount;

        public static Report Create() => new() { Size = (uint)Marshal.SizeOf<Report>(), Version = Abi };
    }

    private sealed record Api(nint Library, StartNative Start, StopNative Stop);
}

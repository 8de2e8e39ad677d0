/*
 * Calls a native export that replaces a target solid with a source solid, through a callback that
 * opens a managed write step. It then judges the outcome from a fixed-layout report that the
 * native side fills in. Invoke wraps the caller's action in that callback and keeps any exception
 * it throws. It returns the status, the report and that exception as an Observation. Completed
 * accepts the result only if every counter, status and ID in the report matches one exact expected
 * value.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class NativeSolidReplacement409
{
    /// <summary>
    /// With 8-byte packing the layout totals 200 bytes: 16 uints (64), 9 ints (100), 6 uints (124),
    /// padding to 128, then 9 ulongs (200).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct NativeReport
    {
        /// <summary>
        /// Filled by Invoke before the call so the native side can check which layout it was given.
        /// </summary>
        [JsonInclude] public uint Size;
        [JsonInclude] public uint Version;
        [JsonInclude] public uint Phase;
        [JsonInclude] public uint FailurePhase;
        [JsonInclude] public uint ContextChecked;
        [JsonInclude] public uint NativeTransactionCount;
        [JsonInclude] public uint CloneCreated;
        [JsonInclude] public uint CloneQuarantined;
        [JsonInclude] public uint BeginWriteCalled;
        [JsonInclude] public uint BeginWriteReturned;
        [JsonInclude] public uint HandoverStarted;
        [JsonInclude] public uint HandoverReturned;
        [JsonInclude] public uint CleanupEntered;
        [JsonInclude] public uint CleanupReturned;
        [JsonInclude] public uint CleanupSucceeded;
        [JsonInclude] public uint PostHandoverObserved;
        [JsonInclude] public int SourceOpenStatus;
        [JsonInclude] public int TargetOpenStatus;
        [JsonInclude] public int PropertiesStatus;
        [JsonInclude] public int BeginWriteStatus;
        [JsonInclude] public int HandoverStatus;
        [JsonInclude] public int OperationStatus;
        [JsonInclude] public int DonorCleanupStatus;
        [JsonInclude] public int TargetCleanupStatus;
        [JsonInclude] public int SourceCleanupStatus;
        [JsonInclude] public uint DonorCleanupKind;
        [JsonInclude] public uint TargetCleanupKind;
        [JsonInclude] public uint SourceCleanupKind;
        [JsonInclude] public uint DonorCleanupCompleted;
        [JsonInclude] public uint TargetCleanupCompleted;
        [JsonInclude] public uint SourceCleanupCompleted;
        [JsonInclude] public ulong TargetInput;
        [JsonInclude] public ulong SourceInput;
        [JsonInclude] public ulong ModelOwner;
        [JsonInclude] public ulong TargetCurrentId;
        [JsonInclude] public ulong TargetCurrentOwner;
        [JsonInclude] public ulong DonorCurrentId;
        [JsonInclude] public ulong DonorCurrentOwner;
        [JsonInclude] public ulong SourceCurrentId;
        [JsonInclude] public ulong SourceCurrentOwner;
    }

    /// <summary>
    /// The callback exception is excluded from JSON, and CallbackError exposes only its type and
    /// message.
    /// </summary>
    internal sealed record Observation(
        int Status,
        NativeReport Native,
        [property: JsonIgnore] Exception? BeginWriteError)
    {
        public bool HandoverStarted => Native.HandoverStarted != 0;

        /// <summary>
        /// Cleanup counts as successful only when entered, returned and succeeded are each exactly
        /// 1.
        /// </summary>
        public bool CleanupSucceeded =>
            Native.CleanupEntered == 1 && Native.CleanupReturned == 1 && Native.CleanupSucceeded == 1;

        public object? CallbackError => BeginWriteError is null
            ? null
            : new
            {
                type = BeginWriteError.GetType().FullName,
                message = BeginWriteError.Message,
            };
    }

    /// <summary>
    /// Called by the native code with the opaque state pointer; a return of 0 means the write step
    /// began.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int BeginWrite(nint state);

    /// <summary>
    /// The report is passed by ref so the native side can write into the caller's struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int InvokeNative(
        nint database,
        ulong target,
        ulong source,
        BeginWrite beginWrite,
        nint state,
        ref NativeReport report);

    private static InvokeNative Load()
    {
        // Refuses to load when the managed layout is not the 200 bytes the native side expects.
        if (Marshal.SizeOf<NativeReport>() != 200)
            throw new DomainException("CAPABILITY_UNAVAILABLE", "The native solid-replacement transport layout differs.");
        return NativeModelHistory421.LoadSolidReplacement();
    }

    internal static void EnsureAvailable() => Load();

    internal static Observation Invoke(nint database, ulong target, ulong source, Action beginWrite)
    {
        ArgumentNullException.ThrowIfNull(beginWrite);
        var invoke = Load();
        Exception? beginWriteError = null;
        // Exceptions are caught here rather than let through the native frames; the exception is
        // kept and a fixed failure code is returned instead.
        BeginWrite callback = _ =>
        {
            try
            {
                beginWrite();
                return 0;
            }
            catch (Exception ex)
            {
                beginWriteError = ex;
                return unchecked((int)0x80004004);
            }
        };
        // Only Size is set; all other fields start at zero for the native side to fill in.
        var report = new NativeReport { Size = (uint)Marshal.SizeOf<NativeReport>() };
        var status = invoke(database, target, source, callback, nint.Zero, ref report);
        // Keeps the delegate reachable until the native call has returned, so its thunk is not
        // collected mid-call.
        GC.KeepAlive(callback);
        return new Observation(status, report, beginWriteError);
    }

    /// <summary>
    /// Requires status 0, no callback error, the expected size, version and final phase, and that
    /// each begin-write, handover and cleanup flag and status equals its expected constant. Target
    /// and source must be distinct and nonzero and must echo back as the inputs. Afterwards the
    /// target slot must be empty, the donor must hold the target ID and the source its own ID, and
    /// both must be owned by the nonzero model owner.
    /// </summary>
    internal static bool Completed(Observation result, ulong target, ulong source)
    {
        var value = result.Native;
        return result.Status == 0
               && result.BeginWriteError is null
               && value.Size == 200
               && value.Version == 1
               && value.Phase == 12
               && value.FailurePhase == 0
               && value.OperationStatus == 0
               && value.ContextChecked == 1
               && value.NativeTransactionCount == 0
               && value.CloneCreated == 1
               && value.CloneQuarantined == 0
               && value.SourceOpenStatus == 0
               && value.TargetOpenStatus == 0
               && value.PropertiesStatus == 0
               && value.BeginWriteCalled == 1
               && value.BeginWriteReturned == 1
               && value.BeginWriteStatus == 0
               && value.HandoverStarted == 1
               && value.HandoverReturned == 1
               && value.HandoverStatus == 0x29
               && value.PostHandoverObserved == 1
               && result.CleanupSucceeded
               && value.DonorCleanupCompleted == 1
               && value.TargetCleanupCompleted == 1
               && value.SourceCleanupCompleted == 1
               && value.DonorCleanupKind == 2
               && value.SourceCleanupKind == 2
               && value.TargetCleanupKind == 1
               && value.DonorCleanupStatus == 0
               && value.SourceCleanupStatus == 0
               && value.TargetCleanupStatus == int.MinValue
               && target != 0
               && source != 0
               && target != source
               && value.TargetInput == target
               && value.SourceInput == source
               && value.TargetCurrentId == 0
               && value.TargetCurrentOwner == 0
               && value.DonorCurrentId == target
               && value.SourceCurrentId == source
               && value.ModelOwner != 0
               && value.DonorCurrentOwner == value.ModelOwner
               && value.SourceCurrentOwner == value.ModelOwner;
    }
}

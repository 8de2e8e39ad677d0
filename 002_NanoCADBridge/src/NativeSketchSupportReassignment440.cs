/*
 * Resolves, on first use, one of two native exports that reassign a sketch's support within a
 * solid, then calls it and checks the phase and result codes it reports. Load serves the
 * frame-preserving variant and LoadTarget the explicit target-frame variant. Both cache their
 * delegate under one shared lock. Apply checks that the sketch, body and document IDs match before
 * picking a variant. It turns any unverified outcome into a DomainException that carries every
 * reported code. A verified outcome becomes an UpdateObservation holding the two update results.
 */
using System.Runtime.InteropServices;
using NanoCAD.Contracts;
using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

internal static class NativeSketchSupportReassignment440
{
    /// <summary>
    /// One lock guards both cached delegates, so concurrent first calls look up each export once.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Stays null until Load resolves the export, after which later calls return the cached
    /// delegate.
    /// </summary>
    private static Reassign? reassign;
    private static UseTarget? useTarget;

    /// <summary>
    /// Signature for the frame-preserving export; unlike UseTarget it also reports a frame result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int Reassign(
        string document,
        string body,
        string sketch,
        string expectedSupport,
        string targetSupport,
        out int phase,
        out int supportResult,
        out int frameResult,
        out int sketchUpdateResult,
        out int updateAllResult);

    /// <summary>
    /// Same arguments as Reassign but with no frame-result output.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int UseTarget(
        string document,
        string body,
        string sketch,
        string expectedSupport,
        string targetSupport,
        out int phase,
        out int supportResult,
        out int sketchUpdateResult,
        out int updateAllResult);

    private static Reassign Load()
    {
        lock (Sync)
        {
            if (reassign is not null)
                return reassign;
            // This runs inside the lock but outside the try, so whatever it throws is not turned
            // into this loader's capability error.
            NativeModelHistory421.EnsureAvailable();
            try
            {
                // The adapter is looked up beside the bridge assembly's own file.
                var dll = Path.Combine(Path.GetDirectoryName(typeof(NativeSketchSupportReassignment440).Assembly.Location)!, "NanoCAD.NativeModelHistory421.dll");
                var module = NativeLibrary.Load(
                    dll,
                    typeof(NativeSketchSupportReassignment440).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32);
                try
                {
                    reassign = Marshal.GetDelegateForFunctionPointer<Reassign>(
                        NativeLibrary.GetExport(module, "NanoCAD_ReassignSketchSupportPreservingFrameWithUpdate440"));
                }
                finally
                {
                    // If the export lookup throws, the module is freed so no handle stays loaded
                    // without a cached delegate.
                    if (reassign is null)
                        NativeLibrary.Free(module);
                }
                return reassign;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Only load, entry-point and image-format failures are mapped to this domain
                // error; other exceptions pass through unchanged.
                throw new DomainException("CAPABILITY_UNAVAILABLE", "The matching native sketch support/frame preservation adapter is unavailable beside this bridge.");
            }
        }
    }

    private static UseTarget LoadTarget()
    {
        lock (Sync)
        {
            if (useTarget is not null)
                return useTarget;
            // Same availability gate and exception behaviour as in Load.
            NativeModelHistory421.EnsureAvailable();
            try
            {
                var dll = Path.Combine(Path.GetDirectoryName(typeof(NativeSketchSupportReassignment440).Assembly.Location)!, "NanoCAD.NativeModelHistory421.dll");
                var module = NativeLibrary.Load(
                    dll,
                    typeof(NativeSketchSupportReassignment440).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32);
                try
                {
                    useTarget = Marshal.GetDelegateForFunctionPointer<UseTarget>(
                        NativeLibrary.GetExport(module, "NanoCAD_ReassignSketchSupportUsingTargetFrame440"));
                }
                finally
                {
                    // Frees the module when the export cannot be bound.
                    if (useTarget is null)
                        NativeLibrary.Free(module);
                }
                return useTarget;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Same mapping as Load, with a message naming the target-frame adapter.
                throw new DomainException("CAPABILITY_UNAVAILABLE", "The matching explicit target-frame native adapter is unavailable beside this bridge.");
            }
        }
    }

    /// <summary>
    /// Loads the chosen variant so a missing adapter is reported before any model change is
    /// attempted.
    /// </summary>
    internal static void EnsureAvailable(bool targetFrame = false)
    {
        if (targetFrame) LoadTarget(); else Load();
    }

    internal static UpdateObservation Apply(
        PlanarSketch sketch,
        Mc3dSolid body,
        McObjectId expectedSupport,
        McObjectId targetSupport,
        bool targetFrame = false)
    {
        // Formats the bits as unsigned hex, so -1 becomes "0xFFFFFFFF".
        static string Hex(int value) => $"0x{(uint)value:X8}";

        var document = body.DbEntity.Document;
        // The sketch must be hosted by this body and belong to the same document, and both support
        // IDs must be set.
        if (document is null || document.ID.IsNull || body.ID.IsNull || sketch.ID.IsNull ||
            sketch.HostSolidID != body.ID || sketch.DbEntity.Document?.ID != document.ID ||
            expectedSupport.IsNull || targetSupport.IsNull)
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Support/frame preservation requires the exact current sketch, native part, owner and observed support IDs.");

        // frameResult starts at 0 because the target-frame export never writes it, so the
        // frameResult check below always passes on that path.
        int phase, supportResult, frameResult = 0, sketchUpdateResult, updateAllResult;
        var status = targetFrame
            ? LoadTarget()(
                document.ID.ToString(), body.ID.ToString(), sketch.ID.ToString(),
                expectedSupport.ToString(), targetSupport.ToString(),
                out phase, out supportResult, out sketchUpdateResult, out updateAllResult)
            : Load()(
                document.ID.ToString(), body.ID.ToString(), sketch.ID.ToString(),
                expectedSupport.ToString(), targetSupport.ToString(),
                out phase, out supportResult, out frameResult, out sketchUpdateResult, out updateAllResult);

        // Phase 12 is the only accepted end phase; support and frame results must be exactly zero,
        // while update results need only be non-negative, so success codes above zero such as
        // S_FALSE are still accepted.
        if (status != 0 || phase != 12 || supportResult != 0 || frameResult != 0 ||
            sketchUpdateResult < 0 || updateAllResult < 0)
        {
            // Values are copied into locals before the anonymous details object is built.
            var failedStatus = Hex(status);
            var failedPhase = phase;
            // Maps the last phase the native side reached to a name; any value outside 0–12 is
            // reported as invalid.
            var failedPhaseName = phase switch
            {
                0 => "identity_or_original_frame_capture",
                1 => "original_frame_captured",
                2 => "support_setter_entered",
                3 => "support_setter_returned",
                4 => "frame_setter_entered",
                5 => "frame_setter_returned",
                6 => "frame_readback_returned",
                7 => "exact_frame_support_verified",
                8 => "sketch_update_entered",
                9 => "sketch_update_returned",
                10 => "manager_update_all_entered",
                11 => "manager_update_all_returned",
                12 => "current_support_owner_after_update_verified",
                _ => "invalid_native_phase",
            };
            // The details record every raw result code and all three IDs. frame_result is null for
            // the target-frame variant, which has no frame result.
            throw new DomainException(
                "MODEL_SKETCH_SUPPORT_REASSIGNMENT_FAILED",
                "The native support/frame operation did not verify the exact retained associative references; no fallback, rollback or replay was performed.",
                details: new
                {
                    status = failedStatus,
                    phase = failedPhase,
                    phase_name = failedPhaseName,
                    support_result = Hex(supportResult),
                    frame_result = targetFrame ? null : Hex(frameResult),
                    frame_argument = targetFrame ? "use_target_datum" : "preserve",
                    sketch_update_result = Hex(sketchUpdateResult),
                    update_all_result = Hex(updateAllResult),
                    sketch = sketch.ID.ToString(),
                    expected_support = expectedSupport.ToString(),
                    target_support = targetSupport.ToString(),
                });
        }
        // Reaches here only after every check above has passed; the update codes are returned in
        // hex, including positive success codes.
        return new UpdateObservation(Hex(sketchUpdateResult), Hex(updateAllResult));
    }

    /// <summary>
    /// Property names are snake_case, matching the keys used in the failure details.
    /// </summary>
    internal sealed record UpdateObservation(string sketch_update_hresult, string update_all_hresult);
}

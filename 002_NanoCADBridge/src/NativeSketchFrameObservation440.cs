/*
 * Reads the native point and two axis references that fix a part sketch's frame, by calling one
 * export of a native library found beside this assembly, then checking and normalizing its raw
 * output. Load resolves the export once under a lock and caches the delegate for every later call.
 * Read checks that the sketch, its document and its host solid all have IDs, passes those IDs to
 * the native reader, and rejects the result unless every status, flag and per-reference value is
 * in its expected range. Any rejected result becomes a non-retryable DomainException carrying the
 * native status and sketch ID.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Reads the native point and axis references that define a part sketch's frame.</summary>
internal static class NativeSketchFrameObservation440
{
    /// <summary>
    /// Guards the one-time resolution of the native export, so concurrent first calls load the
    /// library at most once.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Cached delegate; null until Load succeeds, and never cleared afterwards, so the library
    /// handle stays loaded for the process.
    /// </summary>
    private static ReadReferences? read;

    /// <summary>
    /// Unicode cdecl signature of the native reader: the three ID strings go in, and three name
    /// buffers plus fixed three-slot arrays come back, one slot per reference in the order point,
    /// axis, axis2.
    /// </summary>
    [UnmanagedFunctionPointer(
        CallingConvention.Cdecl,
        CharSet = CharSet.Unicode)]
    private delegate int ReadReferences(
        string document,
        string body,
        string sketch,
        StringBuilder point,
        StringBuilder axis,
        StringBuilder axis2,
        int capacity,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 3)] double[] parameters,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 3)] int[] markers,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 3)] long[] data,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 3)] int[] empty,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 3)] int[] complexPresent,
        out int axisIsX,
        out int invertAxis,
        out int unsupportedIndex);

    /// <summary>
    /// One checked reference; parameter_bits keeps the exact 64-bit pattern even when parameter is
    /// null because the value was not finite.
    /// </summary>
    internal sealed record Reference(
        bool is_empty,
        string? native_id,
        string complex_form,
        double? parameter,
        string parameter_bits,
        int gs_marker,
        long data);

    internal sealed record Observation(
        Reference point_ref,
        Reference axis_ref,
        Reference axis_ref2,
        bool axis_is_x,
        bool invert_axis);

    /// <summary>
    /// Returns the cached delegate, or loads the library from this assembly's directory and binds
    /// the export.
    /// </summary>
    private static ReadReferences Load()
    {
        lock (Sync)
        {
            if (read is not null) return read;
            // Called before the library load, and still inside the lock.
            NativeModelHistory421.EnsureAvailable();

            try
            {
                var library = NativeLibrary.Load(
                    Path.Combine(
                        Path.GetDirectoryName(
                            typeof(NativeSketchFrameObservation440).Assembly.Location
                            )!,
                        "NanoCAD.NativeModelHistory421.dll"),
                    typeof(NativeSketchFrameObservation440).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies
                    | DllImportSearchPath.ApplicationDirectory
                    | DllImportSearchPath.System32);
                try
                {
                    // NativeLibrary.GetExport throws EntryPointNotFoundException when the export
                    // is missing, which leaves read null.
                    read = Marshal
                        .GetDelegateForFunctionPointer<ReadReferences>(
                            NativeLibrary.GetExport(
                                library,
                                "NanoCAD_ReadSketchFrameReferences440"));
                }
                finally
                {
                    // Frees the handle only when binding failed, so a library without the export
                    // is not kept loaded.
                    if (read is null) NativeLibrary.Free(library);
                }
                return read;
            }
            catch (Exception exception)
                when (exception is DllNotFoundException
                    or EntryPointNotFoundException
                    or BadImageFormatException)
            {
                // Load and bind failures are turned into one capability error; other exceptions
                // pass through unchanged.
                throw new DomainException(
                    "CAPABILITY_UNAVAILABLE",
                    "The matching native sketch-frame reference reader is unavailable beside this bridge.");
            }
        }
    }

    internal static Observation Read(Multicad.Mc3D.PlanarSketch sketch)
    {
        // The document, host solid and sketch IDs all become native lookup keys, so a missing one
        // is rejected before anything is loaded.
        var sketchDocument = ((Multicad.DatabaseServices.McEntity)sketch).DbEntity.Document;
        if (sketchDocument is null
            || ((Multicad.McObject)sketchDocument).ID.IsNull
            || ((Multicad.McObject)sketch).ID.IsNull
            || ((Multicad.Mc3D.HistoryItem)sketch).HostSolidID.IsNull)
            throw new DomainException(
                "DOCUMENT_CONTEXT_MISMATCH",
                "Sketch frame references need the exact actual native sketch, document and part.");
        // 39 characters fit a braced GUID, which is 38 characters, plus a terminator; the same
        // capacity is passed to the native call.
        var names = new[]
        {
            new StringBuilder(39),
            new StringBuilder(39),
            new StringBuilder(39)
        };
        var parameters = new double[3];
        var markers = new int[3];
        var data = new long[3];
        var empty = new int[3];
        var complex = new int[3];
        var read = Load();
        // The native invertAxis slot lands in axisIsXProof, which later becomes invert_axis.
        var status = read(
            ((Multicad.McObject)sketchDocument).ID.ToString(),
            ((Multicad.Mc3D.HistoryItem)sketch).HostSolidID.ToString(),
            ((Multicad.McObject)sketch).ID.ToString(),
            names[0],
            names[1],
            names[2],
            39,
            parameters,
            markers,
            data,
            empty,
            complex,
            out var axisIsX,
            out var axisIsXProof,
            out var unsupported);
        // Formats the status through uint so a negative code shows as eight hex digits, e.g. -1
        // gives 0xFFFFFFFF; the unsupported index is reported only when it names one of the three
        // slots.
        DomainException Unavailable() => new(
            "SKETCH_FRAME_REFERENCES_UNAVAILABLE",
            "The exact native sketch frame references could not be proved; viewport/block/complex paths are outside this part-only adapter.",
            retryable: false,
            details: new
            {
                native_status = "0x" + ((uint)status).ToString("X8"),
                sketch_id = ((Multicad.McObject)sketch).ID.ToString(),
                unsupported_reference = unsupported is >= 0 and <= 2 ? unsupported : (int?)null
            });
        // Success needs status 0, both flags strictly 0 or 1, and unsupported at -1; any other
        // value, such as a flag of 2, is rejected rather than coerced.
        if (status != 0
            || axisIsX is not (0 or 1)
            || axisIsXProof is not (0 or 1)
            || unsupported != -1)
            throw Unavailable();
        var values = new Reference[3];
        for (var i = 0; i < values.Length; i++)
        {
            if (empty[i] is not (0 or 1)
                || complex[i] is not (0 or 1))
                throw Unavailable();
            string? nativeId = null;
            // An empty reference must come back with no name and no complex form; anything else
            // contradicts the empty flag.
            if (empty[i] == 1)
            {
                if (names[i].Length != 0 || complex[i] != 0) throw Unavailable();
            }
            else
            {
                // A present reference must parse as a braced GUID that is not all zeros; the
                // result is rewritten in uppercase braced form.
                if (!Guid.TryParseExact(
                        names[i].ToString(),
                        "B",
                        out var id) || id == Guid.Empty)
                    throw Unavailable();
                nativeId = id.ToString("B").ToUpperInvariant();
            }
            // complex_form is chosen with complex taking priority: complex gives
            // canonical_simple_complex_id, else empty, else simple_id_only.
            values[i] = new Reference(
                empty[i] == 1,
                nativeId,
                complex[i] == 1
                    ? "canonical_simple_complex_id"
                    : empty[i] == 1 ? "empty" : "simple_id_only",
                double.IsFinite(parameters[i]) ? parameters[i] : null,
                BitConverter.DoubleToInt64Bits(parameters[i]).ToString("X16"),
                markers[i],
                data[i]);
        }
        return new Observation(
            values[0],
            values[1],
            values[2],
            axisIsX == 1,
            axisIsXProof == 1);
    }
}

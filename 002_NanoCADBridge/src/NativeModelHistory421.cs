/*
 * Loads optional entry points from a native model-history library and wraps them as typed cdecl
 * delegates for drawing-projection, hole, local-cut and solid-replacement operations, plus a
 * guarded immediate part rebuild. Every operation starts from Load(), which supplies the library
 * handle and the rebuild delegate in an Api record. Each loader looks up its export by name on
 * every call and throws a CAPABILITY_UNAVAILABLE DomainException when the export is absent.
 * OriginalProjectionMarker is the one lookup that returns null instead of throwing.
 */
using System.Runtime.InteropServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class NativeModelHistory421
{
    /// <summary>
    /// Private lock object; being readonly, every caller locks the same instance.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Nullable Api record pairing the library handle with the rebuild delegate; the methods below
    /// reach both only through Load().
    /// </summary>
    private static Api? loaded;

    /// <summary>
    /// Returns null when the export is missing, rather than throwing like the loaders do, so
    /// callers can treat the lookup as optional.
    /// </summary>
    internal static long? OriginalProjectionMarker(string document, string view, int marker)
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadOriginalProjectionMarker", out var address)) return null;
        var function = Marshal.GetDelegateForFunctionPointer<ReadOriginalMarker>(address);
        // Only a zero status with a positive marker counts as a hit: status 0 with value 42 yields
        // 42, while status 0 with value 0 or status 1 yields null.
        return function(document, view, marker, out var value) == 0 && value > 0 ? value : null;
    }

    /// <summary>
    /// Shared factory for the CAPABILITY_UNAVAILABLE error that every loader throws when an export
    /// is absent or incompatible.
    /// </summary>
    private static DomainException Unavailable(string message) => new("CAPABILITY_UNAVAILABLE", message, false);

    /// <summary>
    /// Runs Load() for its side effects and discards the result, so callers can surface a load
    /// failure before attempting any operation.
    /// </summary>
    internal static void EnsureAvailable() => _ = Load();

    internal static NativeSolidReplacement409.InvokeNative LoadSolidReplacement()
    {
        var library = Load().Library;
        // Both exports must be present; missing either the version probe or the function aborts
        // before anything is invoked.
        if (!NativeLibrary.TryGetExport(library, "NanoCAD_SolidReplacement409AbiVersion", out var versionAddress)
            || !NativeLibrary.TryGetExport(library, "NanoCAD_SolidReplacement409", out var functionAddress))
            throw Unavailable("The native model-history adapter does not expose owning solid replacement.");
        var version = Marshal.GetDelegateForFunctionPointer<AbiVersion>(versionAddress);
        // The version probe is called before the function pointer is handed out, so a library
        // exposing a different ABI number (anything but 1) is rejected instead of called with a
        // mismatched signature.
        if (version() != 1) throw Unavailable("The native solid-replacement adapter has an incompatible ABI.");
        return Marshal.GetDelegateForFunctionPointer<NativeSolidReplacement409.InvokeNative>(functionAddress);
    }

    /// <summary>
    /// Like the loaders after it, this resolves the export again on each call rather than caching
    /// the delegate.
    /// </summary>
    internal static SetHoleExtent LoadHoleExtent()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_SetHoleExtent", out var address)) throw Unavailable("The native model-history adapter does not expose the hole extent setter.");
        return Marshal.GetDelegateForFunctionPointer<SetHoleExtent>(address);
    }
    internal static ApplyMeasuredThroughDepth LoadMeasuredThroughDepth()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ApplyMeasuredThroughDepth", out var address)) throw Unavailable("The native model-history adapter does not expose the measured through-hole depth setter.");
        return Marshal.GetDelegateForFunctionPointer<ApplyMeasuredThroughDepth>(address);
    }

    internal static ReadProjectedDimensionAnchors LoadProjectedDimensionAnchors()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadProjectedDimensionAnchors", out var address)) throw Unavailable("The native model-history adapter does not expose the projected dimension anchors.");
        return Marshal.GetDelegateForFunctionPointer<ReadProjectedDimensionAnchors>(address);
    }
    /// <summary>
    /// Uses the same delegate shape as the dimension-anchor reader, so the diameter export must
    /// accept the same argument layout.
    /// </summary>
    internal static ReadProjectedDimensionAnchors LoadProjectedDiameterAnchors()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadProjectedDiameterAnchors", out var address)) throw Unavailable("The native model-history adapter does not expose the projected diameter anchors.");
        return Marshal.GetDelegateForFunctionPointer<ReadProjectedDimensionAnchors>(address);
    }

    internal static ReadProjectedCircularArcAnchors LoadProjectedCircularArcAnchors()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadProjectedCircularArcAnchors", out var address)) throw Unavailable("The native model-history adapter does not expose circular-arc projection anchors.");
        return Marshal.GetDelegateForFunctionPointer<ReadProjectedCircularArcAnchors>(address);
    }

    internal static ReadProjectedDimensionAssociation LoadProjectedDimensionAssociation()
    {
        // Binds the V2 export name; the delegate below must match that export's buffer layout
        // exactly.
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadProjectedDimensionAssociationV2", out var address)) throw Unavailable("The native model-history adapter does not expose stored projected dimension associations.");
        return Marshal.GetDelegateForFunctionPointer<ReadProjectedDimensionAssociation>(address);
    }

    internal static ReadHoleControlState LoadHoleControlState()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadHoleControlState", out var address)) throw Unavailable("The native model-history adapter does not expose the Hole control state reader.");
        return Marshal.GetDelegateForFunctionPointer<ReadHoleControlState>(address);
    }

    internal static ReadOwnedAlienDataAssociation LoadOwnedAlienDataAssociation()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadOwnedAlienDataAssociation", out var address)) throw Unavailable("The native model-history adapter does not expose the owning AlienSolidData association reader.");
        return Marshal.GetDelegateForFunctionPointer<ReadOwnedAlienDataAssociation>(address);
    }

    internal static ReadDrawingViewLocalCutData LoadDrawingViewLocalCutData()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadDrawingViewLocalCutData", out var address)) throw Unavailable("The native model-history adapter does not expose the local-cut data reader.");
        return Marshal.GetDelegateForFunctionPointer<ReadDrawingViewLocalCutData>(address);
    }

    internal static ReadOwnedDrawingViewLocalCutData LoadOwnedDrawingViewLocalCutData()
    {
        if (!NativeLibrary.TryGetExport(Load().Library, "NanoCAD_ReadOwnedDrawingViewLocalCutData", out var address)) throw Unavailable("The native model-history adapter does not expose the view-owned local-cut data reader.");
        return Marshal.GetDelegateForFunctionPointer<ReadOwnedDrawingViewLocalCutData>(address);
    }

    internal static bool Rebuild(Multicad.Mc3D.Mc3dSolid body)
    {
        // The exact type comparison rejects subclasses of Mc3dSolid as well as a null body or a
        // null ID; all of these fail with OBJECT_IDENTITY_MISMATCH.
        if (body?.ID is not { IsNull: false } id || id.QueryObjectType() != typeof(Multicad.Mc3D.Mc3dSolid))
            throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Immediate rebuild requires the exact current native part object.", false);
        // A part whose entity has no document, or a document with a null ID, is rejected here,
        // before any native call is made.
        if (body.DbEntity.Document?.ID is not { IsNull: false } ownerId)
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Immediate rebuild requires the part's actual native owner document.", false);

        // The native side receives both identities as strings produced by ObjectId.ToString().
        var document = ownerId.ToString();
        var part = id.ToString();
        var result = Load().Rebuild(document, part, out var accepted);
        // A negative status or an accepted value other than 0 or 1 is a failure. The status is
        // reported as eight hex digits of its unsigned form, so -1 becomes "0xFFFFFFFF". An
        // out-of-range accepted value is reported as null.
        if (result < 0 || accepted is not (0 or 1))
            throw new DomainException("MODEL_UPDATE_FAILED", "The public native immediate rebuild could not complete its exact identity/owner/policy observations.", false, new { hresult = "0x" + ((uint)result).ToString("X8"), accepted = accepted is 0 or 1 ? accepted == 1 : (bool?)null, document, part });
        // A successful call with accepted 0 returns false rather than throwing, leaving the caller
        // to decide what a declined rebuild means.
        return accepted == 1;
    }

    /// <summary>
    /// Immutable pairing of the loaded library handle with the one delegate that is resolved up
    /// front.
    /// </summary>
    private sealed record Api(nint Library, TargetedRebuild Rebuild);

    /// <summary>
    /// Unsigned ABI number compared against 1 in LoadSolidReplacement.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint AbiVersion();
    /// <summary>
    /// Returns a signed status, where negative means failure, and writes accepted as 0 or 1 on
    /// success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int TargetedRebuild([MarshalAs(UnmanagedType.LPWStr)] string document, [MarshalAs(UnmanagedType.LPWStr)] string body, out int accepted);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadHoleControlState(string document, string body, string feature, string variable, out uint category, out int extent);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int ReadOriginalMarker(string document, string view, int marker, out long sourceMarker);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int SetHoleExtent(string document, string body, string feature, int through);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ApplyMeasuredThroughDepth(string document, string body, string feature, double depth);
    /// <summary>
    /// endpoints has no [Out], so it is passed as input, while parameters and data are filled by
    /// native code. Callers must allocate at least 6, 2 and 2 elements.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadProjectedDimensionAnchors(string document, string view, int marker,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] double[] endpoints,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 2), Out] double[] parameters,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 2), Out] long[] data);
    /// <summary>
    /// Both endpointsAndInterior (9 doubles) and observedParameters (2) are inputs; only parameters
    /// and data are copied back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadProjectedCircularArcAnchors(string document, string view, int marker,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 9)] double[] endpointsAndInterior,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 2)] double[] observedParameters,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 2), Out] double[] parameters,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 2), Out] long[] data);
    /// <summary>
    /// Every buffer is output with a fixed minimum size, except text. Its length comes from
    /// textCapacity (SizeParamIndex 10 is that zero-based argument position), and requiredText
    /// reports the length native code asks for.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadProjectedDimensionAssociation(string document, string dimension,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 5), Out] int[] state,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 12), Out] int[] flags,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 3), Out] int[] markers,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 3), Out] double[] parameters,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 3), Out] long[] data,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 18), Out] double[] points,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 10), Out] int[] textLengths,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2, SizeParamIndex = 10), Out] char[] text,
        int textCapacity, out int requiredText);
    /// <summary>
    /// SizeParamIndex 6 points at idCapacity, which sets the size of the UTF-16 ids buffer; values
    /// must hold at least 4 doubles.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadDrawingViewLocalCutData(string drawing, string ownerDocument, string topDocument, ulong physicalSketchHandle, string expectedSketchWorkId,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2, SizeParamIndex = 6), Out] char[] ids, int idCapacity,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 4), Out] double[] values, out int phase);
    /// <summary>
    /// SizeParamIndex 7 points at idCapacity here because the extra expectedViewWorkId argument
    /// shifts it one position later than in the unowned reader.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadOwnedDrawingViewLocalCutData(string drawing, string ownerDocument, string topDocument, ulong physicalViewHandle, string expectedViewWorkId, string expectedSketchWorkId,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2, SizeParamIndex = 7), Out] char[] ids, int idCapacity,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 4), Out] double[] values, out int phase);
    /// <summary>
    /// SizeParamIndex 7 again refers to idCapacity; unlike the local-cut readers, this returns only
    /// the ids buffer and a phase, with no numeric values.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int ReadOwnedAlienDataAssociation(string drawing, string ownerDocument, string topDocument, ulong physicalRootHandle, string expectedRootWorkId, string expectedDataWorkId,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2, SizeParamIndex = 7), Out] char[] ids, int idCapacity, out int phase);
}

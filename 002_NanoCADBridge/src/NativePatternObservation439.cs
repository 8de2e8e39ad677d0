/*
 * Reads a pattern feature's direction binding for one dimension from a native export, and checks
 * the reply before turning it into a binding record. The export's delegate is resolved once under
 * a lock and cached for every later call. Read requires a document and host solid, fills a GUID
 * buffer and out values through the delegate, and throws a DomainException when the status, GUID,
 * parameter, mode or reversed flag fails validation. TryRead turns that exception into null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MulticadArrayFeature = Multicad.Mc3D.ArrayFeature;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class NativePatternObservation439
{
    /// <summary>
    /// Serializes the one-time library load so concurrent first callers resolve the export only
    /// once.
    /// </summary>
    private static readonly object Sync=new();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Unicode)]
    private delegate int ReadDirection(
        string document,string body,string feature,int dimension,
        StringBuilder source,int capacity,out double parameter,out int marker,
        out long data,out int mode,out int reversed);
    /// <summary>
    /// Null until an export lookup succeeds; a failed load leaves it null, so the next call tries
    /// again.
    /// </summary>
    private static ReadDirection? read;
    private static ReadDirection Load()
    {
        lock (Sync)
        {
            if (read != null) return read;
            NativeModelHistory421.EnsureAvailable();
            try{
                var directory=Path.GetDirectoryName(typeof(NativePatternObservation439).Assembly.Location)!;
                // The library is loaded from the bridge assembly's own directory.
                IntPtr module=NativeLibrary.Load(Path.Combine(directory,"NanoCAD.NativeModelHistory421.dll"),
                    typeof(NativePatternObservation439).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies|DllImportSearchPath.System32|DllImportSearchPath.ApplicationDirectory);
                try{
                    read=Marshal.GetDelegateForFunctionPointer<ReadDirection>(
                        NativeLibrary.GetExport(module,"NanoCAD_ReadPatternDirection439"));
                }finally{if(read==null) NativeLibrary.Free(module);}
                return read;
            }catch(Exception exception) when(exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                throw new DomainException("CAPABILITY_UNAVAILABLE",
                    "The matching native pattern-binding reader is unavailable beside this bridge.",false);
            }
        }
    }
    internal static ModelPatternDirectionBinding439 Read(MulticadArrayFeature pattern, int dimension)
    {
        var document=pattern.DbEntity.Document;
        if(document==null||document.ID.IsNull||pattern.HostSolidID.IsNull)
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","A pattern binding needs its actual native document and part.",false);
        // A "B" format GUID is 38 characters, so 39 leaves room for the terminator.
        var source=new StringBuilder(39);
        var reader=Load();
        int result=reader(document.ID.ToString(),pattern.HostSolidID.ToString(),pattern.ID.ToString(),
            dimension,source,source.Capacity,out double parameter,out int marker,out long data,out int mode,out int reversed);
        // A negative status, an unparseable or empty GUID, or a NaN or infinite parameter each
        // marks the reply invalid.
        bool invalid=!Guid.TryParseExact(source.ToString(),"B",out var binding)||result<0||
            binding==Guid.Empty||!double.IsFinite(parameter);
        // Only modes 50 and 51 are accepted; 51 maps to "step" and 50 to "range" below.
        invalid|= mode is not (50 or 51);
        invalid|= reversed is not (0 or 1);
        // The status is shown as unsigned hex, e.g. -2147467259 becomes 0x80004005.
        if(invalid) throw new DomainException("PATTERN_BINDING_UNAVAILABLE",
            "The exact native pattern direction/mode could not be observed.",false,
            new{component=$"0x{unchecked((uint)result):X8}",feature=pattern.ID.ToString(),dimension});
        // The GUID is re-formatted with braces and upper case.
        return new(binding.ToString("B").ToUpperInvariant(),parameter,marker,data,
            mode==51?"step":"range",reversed==1);
    }
    internal static ModelPatternDirectionBinding439? TryRead(MulticadArrayFeature pattern,int dimension)
    {
        // Only DomainException is swallowed; other failures still propagate.
        try{return Read(pattern,dimension);}catch(DomainException){return null;}
    }
}

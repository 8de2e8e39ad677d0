// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The work behind the stand-in of the project's native model-history module
// (stubs/nanocad/nCad/native/NativeModelHistory421.c): nCad.exe loads that module at start and hands it
// these functions (Bind); each looks its ids up among the stand-in's documents and reads or changes the
// stand-in's own objects. Strings are UTF-16, results HRESULT-style (0 ok, negative a failure).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Multicad.DatabaseServices;

namespace Multicad.Mc3D
{
    public static unsafe class NativeModelHistoryHost
    {
        const int Ok = 0, InvalidArg = unchecked((int)0x80070057), Fail = unchecked((int)0x80004005), NotFound = unchecked((int)0x80070490);

        /// <summary>Hands the module its functions in the order of its table (NativeModelHistory421.c).</summary>
        public static void Bind(nint library)
        {
            var bind = (delegate* unmanaged[Cdecl]<nint*, int, int>)NativeLibrary.GetExport(library, "NanoCADStandIn_Bind");
            var table = new nint[]
            {
                (nint)(delegate* unmanaged[Cdecl]<char*, char*, int*, int>)&TargetedRebuild,
            };
            fixed (nint* t = table) bind(t, table.Length);
        }

        static string S(char* text) => text == null ? null : new string(text);
        static McObjectId Id(char* text) => Guid.TryParseExact(S(text) ?? "", "B", out var g) ? new McObjectId(g) : McObjectId.Null;
        /// <summary>The part named by its id text, when it belongs to the document named by its id text.</summary>
        static Mc3dSolid Part(char* document, char* body)
        {
            var part = Id(body).GetObject() as Mc3dSolid; var doc = Id(document);
            return part != null && !doc.IsNull && (part.DocumentID == doc || part.Document?.TopDoc.ID == doc) ? part : null;
        }
        /// <summary>A history item of the part, by its id text.</summary>
        static T Item<T>(Mc3dSolid part, char* feature) where T : HistoryItem
        { var item = Id(feature).GetObject() as T; return part != null && item != null && item.HostSolidID == part.ID && part.items.Contains(item.ID) ? item : null; }
        /// <summary>Writes text into a UTF-16 buffer of the given capacity (terminated); false when it does not fit.</summary>
        static bool Put(char* buffer, int capacity, string text)
        {
            if (buffer == null || capacity <= text.Length) return false;
            for (int i = 0; i < text.Length; i++) buffer[i] = text[i]; buffer[text.Length] = '\0'; return true;
        }

        /// <summary>Targeted rebuild: the part's body is evaluated again from its history.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int TargetedRebuild(char* document, char* body, int* accepted)
        {
            *accepted = 0;
            var part = Part(document, body); if (part == null) return InvalidArg;
            try { *accepted = part.RebuildPart() ? 1 : 0; return Ok; } catch { return Fail; }
        }
    }
}

// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The local-cut readers of the native model-history module's stand-in
// (stubs/nanocad/nCad/native/NativeModelHistory421.c): what the stand-in holds of a drawing view's local cut,
// a sketch flagged as one (PlanarSketch.IsLocalCutSketch) that names the view it cuts and is listed among that
// view's local cuts, with the depth it is cut to. Strings are UTF-16, results HRESULT-style (0 ok, negative a failure).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Multicad.DatabaseServices;

namespace Multicad.Mc3D
{
    public static unsafe partial class NativeModelHistoryHost
    {
        const int CutSlotWidth = 39, CutSlots = 6, CutValues = 4;

        /// <summary>Empties the six id slots and the four values; false when the buffer is not the expected one.</summary>
        static bool ClearCut(char* ids, int idCapacity, double* values)
        {
            if (ids == null || values == null || idCapacity != CutSlotWidth * CutSlots) return false;
            for (int i = 0; i < idCapacity; i++) ids[i] = '\0';
            for (int i = 0; i < CutValues; i++) values[i] = double.NaN;
            return true;
        }

        /// <summary>The drawing (a sheet), its top document and the owner document under the same top; phase 3 when all were found.</summary>
        static McDocument CutContext(char* drawing, char* ownerDocument, char* topDocument, int* phase, out McDocument sheet, out McDocument top)
        {
            sheet = Id(drawing).GetObject() as McDocument; top = null; if (sheet == null) return null; *phase = 1;
            top = Id(topDocument).GetObject() as McDocument; if (top == null || sheet.TopDoc != top) return null; *phase = 2;
            var owner = Id(ownerDocument).GetObject() as McDocument; if (owner == null || owner.TopDoc != top) return null; *phase = 3;
            return owner;
        }

        /// <summary>
        /// Writes a live local cut of the owner document: the slots drawing, top document, owner document, sketch, the
        /// view it cuts and the view its depth point is taken in (empty when none), and the values depth point X, Y, Z and
        /// depth; phase 5 when the sketch is a local cut listed by the view it names, 6 when written.
        /// </summary>
        static int WriteCut(PlanarSketch sketch, McDocument sheet, McDocument top, McDocument owner, char* ids, double* values, int* phase)
        {
            if (sketch == null || sketch.IsErasedObject || sketch.DocumentID != owner.ID) return NotFound;
            var view = sketch.ViewIdForLocalCut.GetObject() as DrawingView;
            if (!sketch.IsLocalCutSketch || view == null || view.IsErasedObject || !view.AttachedLocalCuts.Contains(sketch.ID)) return NotFound; *phase = 5;
            var slots = new[] { sheet.ID, top.ID, owner.ID, sketch.ID, view.ID, sketch.localCutDepthView };
            for (int i = 0; i < CutSlots; i++) if (!slots[i].IsNull) Put(ids + i * CutSlotWidth, CutSlotWidth, slots[i].ToString());
            values[0] = sketch.localCutDepthPoint.X; values[1] = sketch.localCutDepthPoint.Y; values[2] = sketch.localCutDepthPoint.Z; values[3] = sketch.localCutDepth;
            *phase = 6; return Ok;
        }

        /// <summary>The local cut of the sketch found by its handle in the drawing (phase 4 when it is the expected sketch).</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadDrawingViewLocalCutData(char* drawing, char* ownerDocument, char* topDocument, ulong physicalSketchHandle, char* expectedSketch, char* ids, int idCapacity, double* values, int* phase)
        {
            *phase = 0; if (!ClearCut(ids, idCapacity, values)) return InvalidArg;
            try
            {
                var owner = CutContext(drawing, ownerDocument, topDocument, phase, out var sheet, out var top); if (owner == null) return NotFound;
                var sketch = McObjectId.FromHandle((long)physicalSketchHandle, sheet.ID); if (sketch.IsNull || sketch != Id(expectedSketch)) return InvalidArg; *phase = 4;
                return WriteCut(sketch.GetObject() as PlanarSketch, sheet, top, owner, ids, values, phase);
            }
            catch { return Fail; }
        }

        /// <summary>The local cut of the sketch owned by the view found by its handle in the drawing (phase 4 when both are the expected ones).</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadOwnedDrawingViewLocalCutData(char* drawing, char* ownerDocument, char* topDocument, ulong physicalViewHandle, char* expectedView, char* expectedSketch, char* ids, int idCapacity, double* values, int* phase)
        {
            *phase = 0; if (!ClearCut(ids, idCapacity, values)) return InvalidArg;
            try
            {
                var owner = CutContext(drawing, ownerDocument, topDocument, phase, out var sheet, out var top); if (owner == null) return NotFound;
                var view = McObjectId.FromHandle((long)physicalViewHandle, sheet.ID); if (view.IsNull || view != Id(expectedView)) return InvalidArg;
                var sketch = Id(expectedSketch).GetObject() as PlanarSketch; if (view.GetObject() is not DrawingView || sketch == null || sketch.ParentId != view || sketch.ViewIdForLocalCut != view) return NotFound; *phase = 4;
                return WriteCut(sketch, sheet, top, owner, ids, values, phase);
            }
            catch { return Fail; }
        }
    }
}

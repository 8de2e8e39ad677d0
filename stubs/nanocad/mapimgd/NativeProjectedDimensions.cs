// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The projected-dimension functions of the native model-history module's stand-in
// (stubs/nanocad/nCad/native/NativeModelHistory421.c): anchors of points on a drawing view's projected
// primitive (stubs/nanocad/mapimgd/ViewProjection.cs), a dimension's stored view association, and the body
// marker behind a view marker. Strings are UTF-16, results HRESULT-style (0 ok, negative a failure).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Multicad.DatabaseServices;
using Multicad.Dimensions;
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    public static unsafe partial class NativeModelHistoryHost
    {
        const int SmallBuffer = unchecked((int)0x8007007A);

        /// <summary>The drawing view named by its id text, when it belongs to the document named by its id text.</summary>
        static DrawingView View(char* document, char* view)
        {
            var v = Id(view).GetObject() as DrawingView; var doc = Id(document);
            return v != null && !v.IsErasedObject && !doc.IsNull && (v.DbEntity.DocumentID == doc || v.DbEntity.Document?.TopDoc.ID == doc) ? v : null;
        }

        /// <summary>
        /// Parameters of the given points on the view primitive with the marker (a line's fraction, an arc's angle;
        /// seeds tried first), with the primitive's source body marker as their data; NotFound when a point is off it.
        /// </summary>
        static int Anchors(char* document, char* view, int marker, double* points, int count, double* seeds, double* parameters, long* data, Func<Curve3d, bool> kind)
        {
            parameters[0] = parameters[1] = double.NaN; data[0] = data[1] = 0;
            try
            {
                var v = View(document, view); if (v == null) return InvalidArg;
                var element = ViewProjection.At(v, marker); var curve = element?.Geometry.AsCurve(); if (curve == null || !kind(curve)) return NotFound;
                var found = new double[count];
                for (int i = 0; i < count; i++)
                {
                    found[i] = ViewProjection.Parameter(curve, new Point3d(points[3 * i], points[3 * i + 1], points[3 * i + 2]), seeds != null && i < 2 ? seeds[i] : double.NaN);
                    if (double.IsNaN(found[i])) return NotFound;
                }
                for (int i = 0; i < 2; i++) { parameters[i] = found[i]; data[i] = element.Source; }
                return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>Two points on a projected straight line.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadProjectedDimensionAnchors(char* document, char* view, int marker, double* endpoints, double* parameters, long* data)
            => Anchors(document, view, marker, endpoints, 2, null, parameters, data, c => c is LineSeg3d);

        /// <summary>Two points on a projected full circle.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadProjectedDiameterAnchors(char* document, char* view, int marker, double* endpoints, double* parameters, long* data)
            => Anchors(document, view, marker, endpoints, 2, null, parameters, data, c => c is CircArc3d a && a.IsClosed());

        /// <summary>The two end points of a projected circular arc (its interior point on it too), the observed parameters tried first.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadProjectedCircularArcAnchors(char* document, char* view, int marker, double* endpointsAndInterior, double* observed, double* parameters, long* data)
            => Anchors(document, view, marker, endpointsAndInterior, 3, observed, parameters, data, c => c is CircArc3d);

        /// <summary>The body marker of the model edge that the view primitive with the marker shows.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadOriginalProjectionMarker(char* document, char* view, int marker, long* sourceMarker)
        {
            *sourceMarker = 0;
            try
            {
                var v = View(document, view); if (v == null) return InvalidArg;
                var element = ViewProjection.At(v, marker); if (element == null) return NotFound;
                *sourceMarker = element.Source; return Ok;
            }
            catch { return Fail; }
        }

        /// <summary>
        /// A dimension's stored view association (layout as CadProjectedDimensionAssociationReader.Loaded.cs reads it):
        /// state = associative, view classifier, snap indicator, dimension type (-1 not kept), parameters stored;
        /// per slot the flags null, parameter stored, evaluated point absent, snap point absent and the evaluated
        /// and snap points; text = dimension, owner document and view ids, the slots' source ids, complex references
        /// (none) and viewport reference (none).
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int ReadProjectedDimensionAssociation(char* document, char* dimension, int* state, int* flags, int* markers, double* parameters, long* data, double* points, int* textLengths, char* text, int textCapacity, int* requiredText)
        {
            for (int i = 0; i < 5; i++) state[i] = -1;
            for (int i = 0; i < 12; i++) flags[i] = 0;
            for (int i = 0; i < 3; i++) { markers[i] = 0; parameters[i] = double.NaN; data[i] = 0; }
            for (int i = 0; i < 18; i++) points[i] = double.NaN;
            for (int i = 0; i < 10; i++) textLengths[i] = 0;
            *requiredText = 0;
            try
            {
                var dim = Id(dimension).GetObject() as McDimension; if (dim == null || dim.IsErasedObject) return NotFound;
                var path = S(document); var top = dim.DbEntity.Document?.TopDoc;
                if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(top?.Path) && !string.Equals(System.IO.Path.GetFullPath(top.Path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return NotFound;
                var anchors = dim.Anchors ?? Array.Empty<McGeomParam>();
                var viewIds = anchors.Select(a => a.ID).Distinct().ToList();
                var view = viewIds.Count == 1 ? viewIds[0].GetObject() as DrawingView : null;
                state[0] = dim.Anchors != null ? 1 : 0; state[1] = view != null ? 1 : 0; state[4] = anchors.Length > 0 ? 1 : 0;
                var segments = new string[10];
                segments[0] = dim.ID.ToString(); segments[1] = dim.DbEntity.DocumentID.IsNull ? null : dim.DbEntity.DocumentID.ToString(); segments[2] = view?.ID.ToString();
                for (int slot = 0; slot < 3; slot++)
                {
                    var a = slot < anchors.Length ? anchors[slot] : null;
                    if (a == null || a.IsNull) { flags[slot * 4] = 1; flags[slot * 4 + 2] = flags[slot * 4 + 3] = 1; continue; }
                    markers[slot] = a.GSMarker; parameters[slot] = a.Param; data[slot] = a.Data; flags[slot * 4 + 1] = 1;
                    segments[3 + slot] = a.ID.ToString();
                    var at = Point3d.Origin;
                    if (a.CalculatePoint(ref at)) { points[slot * 6] = at.X; points[slot * 6 + 1] = at.Y; points[slot * 6 + 2] = at.Z; } else flags[slot * 4 + 2] = 1;
                    var snap = slot < 2 ? dim.GetPosition(slot) : dim.Center;
                    points[slot * 6 + 3] = snap.X; points[slot * 6 + 4] = snap.Y; points[slot * 6 + 5] = snap.Z;
                }
                var all = string.Concat(segments.Select(s => s ?? ""));
                *requiredText = all.Length;
                if (text == null || textCapacity < all.Length) return SmallBuffer;
                for (int i = 0; i < 10; i++) textLengths[i] = segments[i]?.Length ?? 0;
                for (int i = 0; i < all.Length; i++) text[i] = all[i];
                return Ok;
            }
            catch { return Fail; }
        }
    }
}

/*
 * Turns an exact Arc or Ellipse entity into a new native Spline while leaving the source
 * unchanged. Source validates the entity: a live id, exact type, same database and owner, finite
 * increasing parameters, positive radii and a serialized-size limit. Resolve runs that check for a
 * handle, and Create repeats it before converting. Create snapshots the source's owned metadata
 * before and after reading source.Spline, requires matching endpoints within 1e-7 and identical
 * snapshot text, and disposes the spline on any failure. When owned data cannot be captured, a
 * warning is recorded and both snapshots are null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
/// <summary>Native read gate for exact Arc/Ellipse → Spline.</summary>
internal static class CadCurveSplineCreator408
{
    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after a call that
    /// returns.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool condition, string message, string code = "NATIVE_CURVE_SPLINE_MISMATCH")
    { if (!condition) throw new DomainException(code, message); }
    private static bool Finite(Point3d p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    private static Curve Source(ObjectId id, Database database, Transaction transaction, ObjectId owner, Action cancel)
    {
        cancel(); Require(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased, "Source curve is no longer a live native entity.", "OBJECT_NOT_FOUND");
        // Exact GetType comparison keeps subclasses of Arc and Ellipse out.
        if (transaction.GetObject(id, OpenMode.ForRead) is not Curve curve || (curve.GetType() != typeof(Arc) && curve.GetType() != typeof(Ellipse))) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Native curve-to-Spline construction accepts an exact Arc or Ellipse base curve.");
        Require(ReferenceEquals(curve.Database, database) && curve.OwnerId == owner, "Source must belong to the requested current drawing space; nested/foreign definitions require their owning read route.", "OUT_OF_SCOPE");
        Require(curve.IsPlanar && Finite(curve.StartPoint) && Finite(curve.EndPoint) && double.IsFinite(curve.StartParam) && double.IsFinite(curve.EndParam) && curve.EndParam > curve.StartParam, "Source must report a finite planar base curve with an increasing native parameter interval.", "INVALID_GEOMETRY");
        if (curve is Arc arc) Require(double.IsFinite(arc.Radius) && arc.Radius > 0 && double.IsFinite(arc.Normal.Length) && arc.Normal.Length > 0, "Arc source requires a positive finite radius and a usable plane normal.", "INVALID_GEOMETRY");
        if (curve is Ellipse ellipse) Require(double.IsFinite(ellipse.MajorRadius) && double.IsFinite(ellipse.MinorRadius) && ellipse.MajorRadius > 0 && ellipse.MinorRadius > 0, "Ellipse source requires positive finite major/minor radii.", "INVALID_GEOMETRY");
        // Rejects a source whose inspected shape exceeds the serialized budget given here.
        NativeCurveRead342.CheckSerializedBudget(CadNativeCurveInspection342.Shape(curve, cancel), 8388608, cancel);
        return curve;
    }
    internal static ObjectId Resolve(CurveSplineSpec408 spec, Database database, Transaction transaction, ObjectId owner, Action? check = null)
    {
        // A missing check becomes a no-op, so Source can call cancel unconditionally.
        var cancel = check ?? (() => { });
        var id = CadStructureWriter.Find(database, spec.SourceHandle);
        Source(id, database, transaction, owner, cancel);
        return id;
    }
    /// <summary>
    /// A new native Spline converted from the source curve; the source stays in place and its
    /// observed owned data must read the same after the conversion.
    /// </summary>
    internal static Spline Create(CurveSplineSpec408 spec, ObjectId id, Database database, Transaction transaction, ObjectId owner, Action cancel, ICollection<string>? warnings)
    {
        var source = Source(id, database, transaction, owner, cancel);
        var before = CaptureOwned(source, transaction, cancel, warnings);
        var spline = source.Spline;
        try
        {
            Require(spline is not null && spline.GetType() == typeof(Spline) && Finite(spline.StartPoint) && Finite(spline.EndPoint), "The native curve did not convert to a finite Spline.");
            // Endpoints are compared by distance, so a spline that runs in the opposite direction
            // fails.
            Require((spline!.StartPoint - source.StartPoint).Length <= 1e-7 && (spline.EndPoint - source.EndPoint).Length <= 1e-7, "The converted Spline does not keep the source endpoints.");
            cancel();
            // Null warnings keep the partial-data warning from being added a second time.
            var after = CaptureOwned(source, transaction, cancel, null);
            // Compares the raw JSON text of both snapshots; when capture was unsupported both
            // sides are null and the comparison passes.
            Require(before?.GetRawText() == after?.GetRawText(), "Conversion changed the source curve's owned data.");
            return spline;
        }
        catch
        {
            // The spline reaches the caller only on success; on any failure it is disposed here
            // before the exception continues.
            spline?.Dispose();
            throw;
        }
    }
    private static System.Text.Json.JsonElement? CaptureOwned(Curve source, Transaction transaction, Action cancel, ICollection<string>? warnings)
    {
        // Only UNSUPPORTED_OWNED_METADATA is absorbed, turning into a warning and a null snapshot;
        // every other error propagates.
        try { return NativeOwnedMetadata.Capture(source, transaction, cancel); }
        catch (DomainException error) when (error.Error.code == "UNSUPPORTED_OWNED_METADATA")
        { warnings?.Add("SOURCE_OWNED_DATA_PARTIAL: Source root geometry, identity, display, XData and ownership/reactor identities are retained. Inner Field or opaque owned records are not deeply compared by this read-only conversion; the original source and its relationships remain in place."); return null; }
    }
}

/*
 * Validates, snapshots, creates, moves and copies native Ray and Xline entities so that an edit
 * changes only what was requested. CheckSource admits a source only for ordinary edits, only when
 * it is live in the layout space of the given database, free of dependencies and not annotative,
 * and only when it can be captured. Transform captures a JSON snapshot, predicts the result on
 * detached clones, applies the matrix and then compares a second snapshot against that prediction.
 * Copy runs Transform on a detached clone, appends it to the target space and confirms the source
 * snapshot did not change. The cancel callback runs between steps so long work can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static class CadConstructionCurve443
{
    /// <summary>
    /// Geometry holds the serialized base and direction; Metadata holds identity, xdata and
    /// reactors; Display holds the layer and custom properties; Owned is annotation metadata and
    /// stays null for an entity that is not in a database.
    /// </summary>
    private sealed record Snapshot(JsonElement Geometry, JsonElement Metadata, JsonElement Display, JsonElement? Owned);

    /// <summary>
    /// DoesNotReturnIf lets the compiler treat the condition as true after the call, so later lines
    /// need no extra null or type checks.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool condition, string message, string code = "NATIVE_CONSTRUCTION_CURVE_MISMATCH")
    {
        if (!condition) throw new DomainException(code, message, false, null);
    }
    /// <summary>
    /// Equality is by serialized text under Wire.Json, so two values match only if they serialize
    /// to identical strings, including property order and number formatting.
    /// </summary>
    static bool Exact(object first, object second) => JsonSerializer.Serialize(first, Wire.Json) == JsonSerializer.Serialize(second, Wire.Json);
    static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// The tolerance is the larger of an absolute 1e-7 and a relative share of the bigger
    /// magnitude: for 1 and 1.00000005 it is 1e-7, so they match; near 1e9 it grows to about
    /// 3.55e-6, so 1e9 and 1e9+1e-6 also match.
    /// </summary>
    static bool Near(double first, double second) => Math.Abs(first - second) <= Math.Max(1e-7, 3.552713678800501e-15 * Math.Max(Math.Abs(first), Math.Abs(second)));
    static bool SamePosition(Point3d first, Point3d second) => Near(first.X, second.X) && Near(first.Y, second.Y) && Near(first.Z, second.Z);
    static Point3d Native(Point3 point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// The exact runtime type is compared, so subclasses of Ray or Xline are rejected.
    /// </summary>
    internal static bool Is(Entity source) => source.GetType() == typeof(Ray) || source.GetType() == typeof(Xline);
    internal static bool Ordinary(EditSpec edit) => edit is MoveSpec or CopySpec or RotateSpec or PropertiesSpec or EraseSpec;
    /// <summary>
    /// Anything that is not a Ray is cast to Xline, so callers must pass Is first or the cast
    /// throws.
    /// </summary>
    static Point3d Base(Entity source) => source is Ray ray ? ray.BasePoint : ((Xline)source).BasePoint;
    static Vector3d Direction(Entity source) => source is Ray ray ? ray.UnitDir : ((Xline)source).UnitDir;

    internal static object Geometry(Entity source) => source is Ray ray ? CadImportedGeometry407.RayGeometry(ray) : CadImportedGeometry407.XlineGeometry((Xline)source);

    internal static void CheckGeometry(Entity source, Action cancel)
    {
        cancel();
        Need(Is(source), "Use an exact native Ray or Xline.", "UNSUPPORTED_ENTITY_TYPE");
        var point = Base(source);
        var direction = Direction(source);
        // Every coordinate must be finite and the direction length must be within Near of 1;
        // otherwise the edit stops with INVALID_GEOMETRY.
        Need(new[] { point.X, point.Y, point.Z, direction.X, direction.Y, direction.Z }.All(double.IsFinite) && Near(direction.Length, 1), "Native construction curve needs a finite base and unit direction.", "INVALID_GEOMETRY");
    }

    internal static void CheckSource(Entity source, IReadOnlyCollection<EditSpec> edits, Database database, Transaction transaction, Action cancel)
    {
        // An empty edit list is rejected as well as any edit outside the five ordinary kinds.
        Need(edits.Count > 0 && edits.All(Ordinary), "Ray/Xline support basic move, rotate, copy, erase and ordinary properties; other operations need their owning curve adapter.", "UNSUPPORTED_ENTITY_TYPE");
        CheckGeometry(source, cancel);
        Need(!source.ObjectId.IsNull && source.Database == database && !source.ObjectId.IsErased && !source.ObjectId.IsEffectivelyErased, "Construction-curve source must be a live native entity in the requested document.", "OBJECT_NOT_FOUND");
        // Only a layout block table record counts as an owner, so curves stored inside block
        // definitions are refused.
        Need(!source.OwnerId.IsNull && transaction.GetObject(source.OwnerId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true }, "Nested or definition-owned construction curves require their owning definition route.", "OUT_OF_SCOPE");
        // The dependency failure is thrown again under a construction-curve code, with the
        // original error kept as the inner error.
        try { CadIndependentCurve.Require(source, database, transaction, cancel); }
        catch (DomainException error) when (error.Error.code == "UNSUPPORTED_CURVE_DEPENDENCIES") { throw new DomainException("UNSUPPORTED_CONSTRUCTION_CURVE_DEPENDENCIES", "Construction curve belongs to native dependencies or model history; use its owning adapter.", false, error.Error); }
        Need(source.Annotative != AnnotativeStates.True, "Construction-curve annotation contexts require their owning adapter.", "UNSUPPORTED_CONSTRUCTION_CURVE_DEPENDENCIES");
        // The snapshot is discarded; capturing here proves the metadata can be read and passes the
        // capacity check before any edit starts.
        Capture(source, transaction, cancel);
    }

    internal static Entity Detached(Entity source)
    {
        var raw = source.Clone();
        // A clone is adopted only if it auto-deletes, has the same type, has no id or owner, and
        // wraps a native object distinct from the source.
        if (raw is Entity { AutoDelete: true } clone && clone.GetType() == source.GetType() && clone.ObjectId.IsNull && clone.OwnerId.IsNull && clone.UnmanagedObject != IntPtr.Zero && clone.UnmanagedObject != source.UnmanagedObject) return clone;
        // A rejected wrapper is neither disposed nor finalized, so no native object it might share
        // is freed.
        if (raw is DisposableWrapper d && !ReferenceEquals(d, source)) GC.SuppressFinalize(d);
        throw new DomainException("UNSAFE_NATIVE_CLONE", "Construction-curve clone ownership/identity is unproved; it is not adopted or disposed.", false, null);
    }

    static JsonElement XData(Entity point, Action cancel)
    {
        // The xdata buffer is disposed after serialization; missing xdata serializes as JSON null.
        using var raw = point.XData;
        var budget = new ModelInventoryBudget(cancel);
        return JsonSerializer.SerializeToElement(raw == null ? null : NativeOwnedMetadata.Buffer(raw, cancel, budget.Add, "buffer"), Wire.Json);
    }
    static Snapshot Capture(Entity point, Transaction transaction, Action cancel)
    {
        CheckGeometry(point, cancel);
        using var reactor = point.GetPersistentReactorIds();
        List<string?> reactors = [];
        // Reactor ids keep their order, and null ids are stored as null entries.
        foreach (ObjectId id in reactor) { cancel(); reactors.Add(Id(id)); }
        var metadata = Wire.Element(new { handle = Id(point.ObjectId), owner = Id(point.OwnerId), runtime_class = point.GetType().FullName, has_fields = point.HasFields, extension_dictionary = Id(point.ExtensionDictionary), xdata = XData(point, cancel), persistent_reactors = reactors });
        var display = Wire.Element(new { layer = Id(point.LayerId), custom_properties = EntityAdapter.StoredProperties(point) });
        // Annotation metadata is read only for database-resident entities, which is why detached
        // clones capture Owned as null.
        var annotation = point.ObjectId.IsNull ? (JsonElement?)null : CadAnnotationMirrorEditor340.Metadata(point, transaction, cancel);
        var snapshot = new Snapshot(Wire.Element(Geometry(point)), metadata, display, annotation);
        // An oversized snapshot fails the capacity check with 8388608 as the limit before it is
        // returned.
        SerializedCapacity357.Check(snapshot, 8388608L, cancel);
        return snapshot;
    }
    /// <summary>
    /// Drops only the xdata property, because transforms are expected to change xdata while every
    /// other metadata field must stay identical.
    /// </summary>
    static JsonElement WithoutXData(JsonElement metadata) => Wire.Element(metadata.EnumerateObject().Where(property => property.Name != "xdata").ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.Ordinal));
    static bool GeometryMatches(JsonElement first, JsonElement second)
    {
        // Base point and direction are compared coordinate by coordinate with Near; a missing
        // property makes GetProperty throw.
        foreach (var property in new[] { "base_point", "unit_direction" }) for (var coordinate = 0; coordinate < 3; coordinate++)
            if (!Near(first.GetProperty(property)[coordinate].GetDouble(), second.GetProperty(property)[coordinate].GetDouble())) return false;
        return first.GetProperty("extent").GetString() == second.GetProperty("extent").GetString();
    }

    internal static Entity Create(ConstructionCurve443 spec)
    {
        // Any NativeType other than "Ray" produces an Xline.
        Entity source = spec.NativeType == "Ray" ? new Ray() : new Xline();
        try
        {
            var point = Native(spec.BasePoint);
            var direction = new Vector3d(spec.UnitDirection.X, spec.UnitDirection.Y, spec.UnitDirection.Z);
            if (source is Ray ray) { ray.BasePoint = point; ray.UnitDir = direction; }
            else { var line = (Xline)source; line.BasePoint = point; line.UnitDir = direction; }
            CheckGeometry(source, () => { });
            return source;
        }
        catch { source.Dispose(); throw; }
    }

    internal static void VerifyCreated(Entity source, ConstructionCurve443 spec, Action cancel)
    {
        CheckGeometry(source, cancel);
        // The base uses Near per coordinate, while the direction uses the default tolerance of
        // Vector3d.IsEqualTo.
        Need(SamePosition(Base(source), Native(spec.BasePoint)) && Direction(source).IsEqualTo(new Vector3d(spec.UnitDirection.X, spec.UnitDirection.Y, spec.UnitDirection.Z)), "Created Ray/Xline differs from its requested base/direction.");
    }

    internal static void Transform(Entity point, EditSpec edit, Transaction transaction, Action cancel)
    {
        var before = Capture(point, transaction, cancel);
        var matrix = CadModifier.Matrix(edit);
        var expectedPoint = Base(point).TransformBy(matrix);
        // The transformed direction is normalized because rotation matrices can leave tiny length
        // drift.
        var expectedDirection = Direction(point).TransformBy(matrix).GetNormal();
        JsonElement expectedGeometry, xdWithoutTransform;
        // A throwaway clone predicts the complete native geometry, including extent, after the
        // matrix.
        using (var transformed = Detached(point)) { cancel(); transformed.TransformBy(matrix); CheckGeometry(transformed, cancel); expectedGeometry = Wire.Element(Geometry(transformed)); }
        // A second clone receives only the xdata transform, giving the xdata expected after the
        // edit.
        using (var transformed = Detached(point)) { cancel(); transformed.XDataTransformBy(matrix); xdWithoutTransform = XData(transformed, cancel); }
        // Cloning must leave the source snapshot unchanged before the real edit is allowed.
        Need(Exact(before, Capture(point, transaction, cancel)), "Construction-curve transform preparation changed the source.", "NATIVE_CONSTRUCTION_CURVE_SOURCE_CHANGED");
        cancel(); point.TransformBy(matrix);
        var afterXData = XData(point, cancel);
        // If TransformBy left xdata untouched although a change was expected, the xdata transform
        // is applied explicitly; when expected equals the original xdata, nothing extra is done,
        // so xdata is never transformed twice.
        if (!Exact(afterXData, xdWithoutTransform) && Exact(afterXData, before.Metadata.GetProperty("xdata"))) point.XDataTransformBy(matrix);
        // Only database-resident entities are flagged for a graphics refresh.
        if (!point.ObjectId.IsNull) point.RecordGraphicsModified(true);
        var after = Capture(point, transaction, cancel);
        // Layer, custom properties, annotation data and all metadata except xdata must be
        // unchanged, and xdata must equal the prediction.
        Need(SamePosition(Base(point), expectedPoint) && Direction(point).IsEqualTo(expectedDirection) &&
             GeometryMatches(expectedGeometry, after.Geometry) && Exact(WithoutXData(before.Metadata), WithoutXData(after.Metadata)) && Exact(xdWithoutTransform, after.Metadata.GetProperty("xdata")) && Exact(before.Display, after.Display) && Exact(before.Owned, after.Owned),
             "Native construction curve transform changed retained identity/display/owned data or differs from its complete native geometry and requested position.");
    }

    /// <summary>
    /// Copies through a detached clone that takes the checked transform, then joins the requested
    /// space. The source snapshot is retaken afterwards, so copying cannot alter the original.
    /// </summary>
    internal static Entity Copy(Entity source, EditSpec operation, ObjectId targetOwner, Transaction transaction, Action cancel)
    {
        CheckGeometry(source, cancel);
        var before = Capture(source, transaction, cancel);
        var matrix = CadModifier.Matrix(operation);
        var expectedPoint = Base(source).TransformBy(matrix);
        var copy = Detached(source);
        try
        {
            // The clone is transformed before it joins the database, so Transform's checks run
            // with Owned null on both sides.
            Transform(copy, operation, transaction, cancel);
            var owner = (BlockTableRecord)transaction.GetObject(targetOwner, OpenMode.ForWrite);
            cancel(); owner.AppendEntity(copy); transaction.AddNewlyCreatedDBObject(copy, true);
        }
        catch { if (copy.ObjectId.IsNull) copy.Dispose(); throw; }
        Need(Exact(before, Capture(source, transaction, cancel)), "Construction-curve copy changed its retained original source.", "NATIVE_CONSTRUCTION_CURVE_SOURCE_CHANGED");
        CheckGeometry(copy, cancel);
        // The copy's base is compared to the position predicted from the source before cloning.
        Need(copy.OwnerId == targetOwner && SamePosition(Base(copy), expectedPoint), "Native construction-curve copy has a different owner or base than requested.");
        return copy;
    }
}

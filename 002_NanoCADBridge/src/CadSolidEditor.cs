/*
 * Validates and edits native Solid3d bodies: CadSolidEditor screens a source solid for history,
 * fields and persistent dependencies, builds transform matrices, and enforces finite positive
 * volume and bounded coordinates. CadSolidFaceEditor checks face selections against a fresh
 * topology snapshot token before calling the native face operation, and rechecks the body
 * afterwards. CadSolidFacePath389 handles extrusion of faces along a path curve: the path must be
 * a live model-space curve with a current token, and the extrusion runs against a detached copy
 * whose shape must match the source. The source path's shape, metadata and display are then
 * recaptured and must be unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class CadSolidEditor {
    /// <summary>
    /// Returns true only when the solid is a MultiCAD direct body whose retained model items passed
    /// RequireDirect; in that case its reactors are checked against that documentation, while
    /// otherwise any reactor outside retainedGroups is rejected.
    /// </summary>
    internal static bool CheckSource(Solid3d solid, Database db, Action cancel, IReadOnlySet<ObjectId>? retainedGroups = null) {
        cancel();
        if (solid.GetType() != typeof(Solid3d) || solid.RecordHistory || solid.ShowHistory || solid.HasFields) throw new DomainException("UNSUPPORTED_SOLID_HISTORY", "Direct solid editing requires an exact native Solid3d without enabled history or fields.", false);
        using var reactors = solid.GetPersistentReactorIds();
        // MultiCAD 3D support is detected by loaded assembly names; RequireDirect is marked
        // NoInlining so its MultiCAD type references are resolved only when that method is
        // compiled, which happens only when both assemblies are present.
        var assemblyTypes = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool mc3d = assemblyTypes.Contains("mapimgd") && assemblyTypes.Contains("MapiBaseTypes"); bool direct = false; if (mc3d) direct = RequireDirect(solid, db);
        // Lazy filter over the reactor collection; it is enumerated by Any and by CheckReactors
        // while the collection is still undisposed. A null retainedGroups treats every reactor as
        // unexpected.
        var unexpected = reactors.Cast<ObjectId>().Where(id => retainedGroups?.Contains(id) != true);
        if (!direct && unexpected.Any()) throw new DomainException("UNSUPPORTED_SOLID_DEPENDENCIES", "This solid has unclassified persistent dependencies.", false);
        if (direct) DirectSolidDocumentation.CheckReactors(solid, unexpected);
        CheckGeometry(solid, cancel); return direct;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool RequireDirect(Solid3d solid, Database db) {
        // Returns false when the solid has no MultiCAD object or is not an Mc3dSolid, so the
        // caller falls back to plain reactor rules.
        var doc = Multicad.DatabaseServices.McDocument.ActiveDocument;
        if (doc is null) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Cannot establish the active MultiCAD context for the solid identity check.", false);
        // The path comparison is skipped when the database has no file name, so an unsaved drawing
        // is matched only by the active document.
        if (!string.IsNullOrEmpty(db.Filename) && !string.Equals(Path.GetFullPath(db.Filename), Path.GetFullPath(doc.Path), StringComparison.OrdinalIgnoreCase)) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD context differs from the requested database.", false);
        var id = Multicad.McObjectId.FromHandle(solid.Handle.Value, doc.ID); if (id.IsNull) return false;
        var mc = id.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>(); if (mc is null) return false;
        // Any object type other than an alien (non-parametric) solid, or an ID differing from the
        // handle's ID, means parametric history and is refused.
        if (id.QueryObjectType() != typeof(Multicad.Mc3D.Mc3dAlienSolid) || mc.ID != id) throw new DomainException("UNSUPPORTED_SOLID_HISTORY", "This solid has native model history; use its model adapter.", false);
        var parts = mc.GetPartContents(false); var item = id.GetObjectOfType<Multicad.Mc3D.HistoryItem>();
        if (parts is null || !parts.Contains(id) || item is null || item.IsSuppressed || item.Status.ToString() != "Ok") throw new DomainException("UNSUPPORTED_SOLID_HISTORY", "A direct body requires its healthy non-parametric self item.", false);
        // Every other part item must be a documented dependency of this body.
        foreach (var dependency in parts.Where(c => c != id)) DirectSolidDocumentation.RequireDependency(dependency, id);
        var depends = item.GetDependsOn(false, false); var dependents = item.GetDependent();
        // The self item must depend on nothing; its dependents, if any, must each be documented.
        if (depends is null || depends.Count != 0 || dependents is null) throw new DomainException("UNSUPPORTED_SOLID_DEPENDENCIES", "The non-parametric body has unknown or existing model dependencies.", false);
        foreach (var dependency in dependents) DirectSolidDocumentation.RequireDependency(dependency, id);
        // Retained is true when other parts or dependents exist. A lone body must also be the last
        // part item, so one part and no dependents with a different last item is refused.
        bool retained = parts.Count > 1 || dependents.Count > 0;
        if (!retained && mc.LastPartItemID != id) throw new DomainException("UNSUPPORTED_SOLID_HISTORY", "Non-parametric body has an unclassified history tail.", false);
        return retained;
    }
    /// <summary>
    /// Direction vectors are normalized before use. The mirror plane is disposed once the matrix
    /// has been built. Fields read with the null-forgiving operator are assumed present for the
    /// given kind.
    /// </summary>
    internal static Matrix3d Matrix(SolidEditTransform transform) {
        var point = (Point3 p) => new Point3d(p.X, p.Y, p.Z);
        var vector = (Point3 p) => new Vector3d(p.X, p.Y, p.Z);
        if (transform.Kind == "translation") return Matrix3d.Displacement(vector(transform.Displacement!));
        if (transform.Kind == "rotation") { var axis = vector(transform.Direction!).GetNormal(); return Matrix3d.Rotation(transform.Angle, axis, point(transform.Origin!)); }
        if (transform.Kind == "scale") return Matrix3d.Scaling(transform.Factor, point(transform.Origin!));
        if (transform.Kind == "mirror") { var origin = point(transform.Origin!); var normal = vector(transform.Direction!).GetNormal(); using var plane = new Plane(origin, normal); return Matrix3d.Mirroring(plane); }
        throw new DomainException("INVALID_ARGUMENT", "Unknown solid transform.", false);
    }
    internal static void Transform(Solid3d solid, Matrix3d matrix, double factor, Action cancel) {
        CheckGeometry(solid, cancel);
        // The factor is only validated here, never applied to the matrix; zero, negative, NaN or
        // infinity is rejected before TransformBy.
        if (!double.IsFinite(factor) || factor <= 0) throw new DomainException("INVALID_GEOMETRY", "Transformed solid volume is outside the supported finite range.", false);
        solid.TransformBy(matrix); CheckGeometry(solid, cancel);
    }
    /// <summary>
    /// Requires a non-null solid with volume above 1e-12 and centroid and extents inside ±1e9 on
    /// every axis; an extents maximum X of 2e9 fails, as does any NaN.
    /// </summary>
    internal static void CheckGeometry(Solid3d solid, Action cancel) {
        cancel(); if (solid.IsNull) throw new DomainException("DEGENERATE_GEOMETRY", "Direct editing requires a nonempty solid.", false);
        var m = solid.MassProperties; if (!double.IsFinite(m.Volume) || m.Volume <= 1e-12) throw new DomainException("INVALID_GEOMETRY", "Solid volume must be finite and positive.", false);
        var e = solid.GeometricExtents; Point(m.Centroid); Point(e.MinPoint); Point(e.MaxPoint); cancel();
        void Point(Point3d p) { if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z) || Math.Abs(p.X) > 1e9 || Math.Abs(p.Y) > 1e9 || Math.Abs(p.Z) > 1e9) throw new DomainException("INVALID_GEOMETRY", "Solid exceeds finite WCS coordinate bounds.", false); }
    }
}

internal static class CadSolidFaceEditor {
    internal static SubentityId[] Validate(SolidFaceEditSpec s, Solid3d body, EntityRef reference, Action cancel) {
        // The snapshot is captured with CancellationToken.None, so cancellation here comes only
        // through the cancel callback.
        cancel(); var snapshot = Wire.Element(SolidTopologyReader.Capture(body, reference, CancellationToken.None, cancel));
        // The token must match the current body, so face IDs chosen from an older topology read
        // are rejected.
        if (snapshot.GetProperty("snapshot_token").GetString() != s.TopologyToken) throw new DomainException("STALE_TOPOLOGY", "Read the changed body topology before selecting faces.", false);
        var known = snapshot.GetProperty("faces").EnumerateArray().Select(f => f.GetProperty("native_id").GetString()).ToHashSet();
        if (!s.Faces.All(known.Contains)) throw new DomainException("SUBENTITY_NOT_FOUND", "Face does not belong to this body snapshot.", false);
        // Native face IDs are decimal strings turned into subentity pointers, for example "42"
        // becomes an IntPtr of value 42. Duplicate entries are passed through unchanged.
        return s.Faces.Select(f => new SubentityId(SubentityType.Face, new IntPtr(long.Parse(f, CultureInfo.InvariantCulture)))).ToArray();
    }
    internal static void Apply(SolidFaceEditSpec s, Solid3d body, EntityRef reference, Action cancel, Curve? path = null) {
        var ids = Validate(s, body, reference, cancel);
        switch (s.Kind) {
            // Offset and press-pull share the native OffsetFaces call with the same signed
            // distance.
            case "offset_faces" or "presspull_faces": body.OffsetFaces(ids, s.Distance); break;
            case "extrude_faces": body.ExtrudeFaces(ids, s.Distance, s.Angle); break;
            // Path is required only for this kind; other kinds ignore it.
            case "extrude_faces_along_path": body.ExtrudeFacesAlongPath(ids, path ?? throw new DomainException("INVALID_ARGUMENT", "A current native path is required.", false)); break;
            case "remove_faces": body.RemoveFaces(ids); break;
            case "transform_faces": body.TransformFaces(ids, CadSolidEditor.Matrix(s.Transform!)); break;
            case "taper_faces": body.TaperFaces(ids, new Point3d(s.Origin!.X, s.Origin.Y, s.Origin.Z), new Vector3d(s.Direction!.X, s.Direction.Y, s.Direction.Z).GetNormal(), s.Angle); break;
            default: throw new DomainException("INVALID_ARGUMENT", "Unknown face edit.", false);
        }
        CadSolidEditor.CheckGeometry(body, cancel);
    }
}

internal static partial class CadSolidFacePath389 {
    /// <summary>
    /// Added to warnings only when the original path has an extension dictionary.
    /// </summary>
    internal const string PrivateDataWarning = "FACE_PATH_SOURCE_DATA_UNVERIFIED: Original path identity, geometry, appearance and observed root metadata remain; opaque owned private payloads are not deeply verified. The operation creates no persistent path association.";
    private static void Need(bool ok, string code, string text) { if (!ok) throw new DomainException(code, text, false); }
    /// <summary>
    /// Null ObjectIds map to null instead of a normalized handle.
    /// </summary>
    private static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    private static System.Text.Json.JsonElement Shape(Curve value, Action cancel) => CadRetainedSolidPath392.StableShape(value, cancel);
    internal static State Capture(Curve source, Action cancel) {
        // The constructor's byte-count limit is shared by the reactor handles and the XData
        // buffer, and Check then applies it to the combined shape, metadata and display object.
        var budget = new CadContourBudget344(cancel, 8388608L); using var data = source.XData; using var reactors = source.GetPersistentReactorIds(); var hs = new List<string>();
        foreach (ObjectId r in reactors) { cancel(); var h = Id(r)!; budget.Add(h); hs.Add(h); }
        var shape = Shape(source, cancel);
        var meta = Wire.Element(new { handle = Id(source.ObjectId), owner_handle = Id(source.OwnerId), dxf_name = source.GetType().FullName, has_fields = source.HasFields, extension_dictionary = Id(source.ExtensionDictionary), xdata = data is null ? null : NativeOwnedMetadata.Buffer(data, cancel, budget.Add, "buffer"), reactor_handles = hs.ToArray() });
        var display = Wire.Element(new { layer_handle = Id(source.LayerId), properties = EntityAdapter.StoredProperties(source) });
        // HasExtension records whether an extension dictionary exists, whose contents are not
        // compared.
        CadContourBudget344.Check(new { shape, meta, display }, cancel); var extension = source.ExtensionDictionary; return new(shape, meta, display, !extension.IsNull);
    }
    /// <summary>
    /// A path must be a supported native curve, live and directly in model space of this document.
    /// </summary>
    internal static Curve CheckPath(Entity source, Database db, ObjectId model, Action cancel, string operation) {
        cancel();
        Need(source is Curve curve && CadRetainedSolidPath392.Supported(curve), "UNSUPPORTED_ENTITY_TYPE", operation + " requires a supported native path curve.");
        Need(!source.ObjectId.IsNull && source.Database == db && !source.IsErased && source.OwnerId == model, "OUT_OF_SCOPE", operation + " requires a live path curve directly in model space of this document.");
        return (Curve)source;
    }
    internal static void Preflight(SolidFaceEditSpec spec, Solid3d body, EntityRef reference, Entity source, Database db, ObjectId model, Action cancel) {
        // Runs the same checks as Apply without editing; the Capture result is discarded and it
        // runs only for its budget and metadata exceptions.
        CadSolidFaceEditor.Validate(spec, body, reference, cancel); var path = CheckPath(source, db, model, cancel, "Face extrusion"); CadRetainedSolidPath392.RequireCurrentToken(path, spec.PathToken, cancel); Capture(path, cancel);
    }
    internal static void Apply(SolidFaceEditSpec spec, Solid3d body, EntityRef reference, Entity source, ObjectId model, Database db, Action cancel, List<string>? warnings) {
        var path = CheckPath(source, db, model, cancel, "Face extrusion"); CadRetainedSolidPath392.RequireCurrentToken(path, spec.PathToken, cancel); var original = Capture(path, cancel);
        // The extrusion uses this detached copy, so the native operation never receives the
        // resident path object. The copy is disposed when Apply returns.
        using var copy = (Curve)CadContourBudget344.Detached(path);
        // The copy's shape must match the source's; spline-to-spline copies are flagged so the
        // comparison can treat them specially and may add a warning.
        CadCurveCopyGeometry417.Require(original.Shape, Shape(copy, cancel), path.GetType() == typeof(Spline) && copy.GetType() == typeof(Spline), ModelParameterSnapshot.Equivalent, "NATIVE_PATH_CLONE_MISMATCH", "The detached native path copy does not retain its complete observed source geometry.", "resident_face_path", cancel, warnings);
        CadSolidFaceEditor.Apply(spec, body, reference, cancel, copy);
        // The path is rechecked and recaptured after the edit, so an erased or moved path fails
        // before comparison.
        var after = Capture(CheckPath(source, db, model, cancel, "Face extrusion"), cancel);
        bool shape = ModelParameterSnapshot.Equivalent(original.Shape, after.Shape), data = ModelParameterSnapshot.Equivalent(original.Metadata, after.Metadata), display = ModelParameterSnapshot.Equivalent(original.Display, after.Display);
        Need(shape && data && display, "NATIVE_PATH_SOURCE_CHANGED", "Native face growth changed the retained original path geometry, identity, appearance or observed root data.");
        if (original.HasExtension) warnings?.Add(PrivateDataWarning);
    }
    /// <summary>
    /// Captured path data: stable geometry, identity and root metadata, layer and stored display
    /// properties, and whether an extension dictionary exists.
    /// </summary>
    internal sealed record State(System.Text.Json.JsonElement Shape, System.Text.Json.JsonElement Metadata, System.Text.Json.JsonElement Display, bool HasExtension);
}

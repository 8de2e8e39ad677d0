/*
 * Reads a native Polyline2d root and its Vertex2d children into immutable records, fingerprints
 * them with a SHA-256 token, and applies sparse vertex edits, placement transforms, copies,
 * property edits and erasures only after planning and checking each one. CheckSource validates the
 * request, the drawing scope, the dependencies and the caller's token. Prepare then folds every
 * related edit into a planned Shape per source and captures the associative Hatches and dimensions
 * that follow the contour. ApplyOperation performs each edit and compares the native result with
 * the expected shape and the captured metadata. Complete finally rebuilds the dependent Hatch
 * loops and dimension endpoints from the edited geometry. Every refusal is a DomainException with
 * a code, and the cancel delegate is invoked inside each loop.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using Exception = System.Exception;

namespace NanoCADBridge;

internal static partial class CadLegacyPolyline408
{
    /// <summary>
    /// One surviving child vertex: Wcs is the world position from VertexPosition, Stored is the raw
    /// Vertex2d.Position, Kind is the VertexType name, and Id is ObjectId.Null for vertices planned
    /// by Edited, whose handles take the form "new:n".
    /// </summary>
    internal sealed record Vertex(
        ObjectId Id, string Handle, Point3d Wcs, Point3d Stored,
        string Kind, double Bulge, double StartWidth, double EndWidth,
        double Tangent, bool TangentUsed);

    /// <summary>
    /// Snapshot of a root: Kind is the PolyType name, and Vertices holds only the children that are
    /// not erased, in the order the root enumerates them.
    /// </summary>
    internal sealed record Shape(
        string Kind, bool Closed, double Elevation, Vector3d Normal,
        double Thickness, double DefaultStartWidth, double DefaultEndWidth,
        Vertex[] Vertices);

    /// <summary>
    /// Captured state of a root: Root and Children are Metadata results, Children is keyed by
    /// normalized vertex handle, and Token is the hex SHA-256 of geometry, root and children
    /// together.
    /// </summary>
    internal sealed record State(
        Shape Geometry, JsonElement Root,
        Dictionary<string, JsonElement> Children, string Token);

    /// <summary>
    /// Groups and LoopTypes are parallel arrays with the single External loop first; Before keeps
    /// the stored Hatch values that VerifyHatchProperties later compares against.
    /// </summary>
    internal sealed record HatchState(
        ObjectId Id, ObjectId[][] Groups, HatchLoopTypes[] LoopTypes,
        CadHatchEditingReader.StoredValue Before);

    /// <summary>
    /// Ties one dimension point role to its source polyline and to the handle of the first or last
    /// vertex that the point snapped to.
    /// </summary>
    internal sealed record Endpoint(string Role, ObjectId Source, string VertexHandle);

    /// <summary>
    /// Before is the association snapshot taken during Prepare; Endpoints lists only the points
    /// whose source is a planned legacy polyline.
    /// </summary>
    internal sealed record DimensionState(
        ObjectId Id, CadDimensionAssociation385.Snapshot Before,
        Endpoint[] Endpoints);

    /// <summary>
    /// Planned is the expected shape after all related edits in request order; Erased is set when
    /// any related edit is an EraseSpec, so Complete skips verifying that source.
    /// </summary>
    internal sealed record Source(
        ObjectId Id, State Before, Shape Planned, bool Erased);

    /// <summary>
    /// Sources is keyed by normalized root handle, the same string form that Id produces and that
    /// edits carry in Handles.
    /// </summary>
    internal sealed record Plan(
        Dictionary<string, Source> Sources, HatchState[] Hatches,
        DimensionState[] Dimensions);

    /// <summary>
    /// Normalized handle string used as the key for sources, children, anchors and followers, so
    /// all lookups compare strings rather than ObjectIds.
    /// </summary>
    private static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    private static bool Live(ObjectId id) =>
        !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call, which
    /// is what makes v non-null after the ownership check in Read.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool condition, string message,
        string code = "UNSUPPORTED_LEGACY_POLYLINE") {
        if (!condition) throw new DomainException(code, message);
    }
    /// <summary>
    /// Compares values by their serialized text under Wire.Json, so equal values with a different
    /// property order or a different numeric formatting do not count as exact.
    /// </summary>
    private static bool Exact(object a, object b) =>
        JsonSerializer.Serialize(a, Wire.Json) == JsonSerializer.Serialize(b, Wire.Json);
    /// <summary>
    /// Returns the value so that it can be checked inline; NaN and either infinity raise
    /// INVALID_GEOMETRY.
    /// </summary>
    private static double Finite(double value) {
        Need(double.IsFinite(value), "Legacy geometry contains a nonfinite native value.",
            "INVALID_GEOMETRY");
        return value;
    }
    /// <summary>
    /// Each component passes through Finite, so serializing a point or a vector also checks it.
    /// </summary>
    private static double[] Point(Point3d value) => [Finite(value.X), Finite(value.Y), Finite(value.Z)];
    private static double[] Vector(Vector3d value) => [Finite(value.X), Finite(value.Y), Finite(value.Z)];

    /// <summary>
    /// Checks the exact type, so a type derived from Polyline2d is not treated as legacy.
    /// </summary>
    internal static bool IsLegacy(Entity source) => source.GetType() == typeof(Polyline2d);
    /// <summary>
    /// Move, rotate, scale, copy and mirror specs are accepted only when
    /// PlaneCurveTransforms394.Frame returns null for them; the legacy edit, erase, properties and
    /// both 2D copy transforms are accepted unconditionally.
    /// </summary>
    internal static bool Compatible(EditSpec edit) => edit is LegacyPolylineEdit408 or
            EraseSpec or PropertiesSpec or CopyTransform2d407 or PolarRepeat2d407
        || ((edit is MoveSpec or RotateSpec or ScaleSpec or CopySpec or Mirror2dSpec)
            && PlaneCurveTransforms394.Frame(edit) == null);
    /// <summary>
    /// A Mirror2dSpec counts as copying only with Copy set and as changing only without it, so the
    /// two predicates never both hold; erase and properties fall under neither.
    /// </summary>
    private static bool Copying(EditSpec edit) =>
        edit is CopySpec or CopyTransform2d407 or PolarRepeat2d407 or Mirror2dSpec { Copy: true };
    private static bool Changing(EditSpec edit) =>
        edit is LegacyPolylineEdit408 or MoveSpec or RotateSpec or ScaleSpec
            or Mirror2dSpec { Copy: false };

    /// <summary>
    /// Fails unless the root is an exact Polyline2d. Children that are erased or effectively erased
    /// are skipped, so they appear neither in the vertices nor in any token. Each vertex payload
    /// and the final geometry are added to a ModelInventoryBudget built on the same cancel
    /// delegate.
    /// </summary>
    internal static Shape Read(Polyline2d source,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        Need(IsLegacy(source), "Select an exact native Polyline2d.",
            "UNSUPPORTED_ENTITY_TYPE");
        var vertices = new List<Vertex>();
        ModelInventoryBudget budget = new(cancel);
        foreach (ObjectId vid in source) {
            cancel();
            // A null or invalid child identity fails the whole read instead of being skipped.
            Need(!vid.IsNull && vid.IsValid, "Legacy root contains an invalid child identity.",
                "OBJECT_READ_FAILED");
            if (vid.IsErased || vid.IsEffectivelyErased) continue;
            Vertex2d? v = tr.GetObject(vid, OpenMode.ForRead) as Vertex2d;
            // Each child must be an exact Vertex2d owned by this root and held by the same
            // Database instance; any other child refuses the root with INVALID_SOURCE_OWNERSHIP.
            Need(v is not null && v.GetType() == typeof(Vertex2d)
                    && v.OwnerId == source.ObjectId
                    && ReferenceEquals(v.Database, source.Database),
                "Legacy child must be an exact local Vertex2d owned by this root.",
                "INVALID_SOURCE_OWNERSHIP");
            // Every numeric field is checked by Finite while the record is built, so a single NaN
            // bulge or width refuses the whole read.
            Vertex p = new(vid, Id(vid), source.VertexPosition(v), v.Position,
                v.VertexType.ToString(), Finite(v.Bulge), Finite(v.StartWidth),
                Finite(v.EndWidth), Finite(v.Tangent), v.TangentUsed);
            budget.Add(VertexData(p));
            vertices.Add(p);
        }
        Shape result = new(source.PolyType.ToString(), source.Closed, Finite(source.Elevation),
            source.Normal, Finite(source.Thickness), Finite(source.DefaultStartWidth),
            Finite(source.DefaultEndWidth), vertices.ToArray());
        budget.Add(Geometry(result));
        return result;
    }

    /// <summary>
    /// These snake_case names and values feed the token payload, so renaming, adding or reordering
    /// a property changes every token that callers hold.
    /// </summary>
    private static object VertexData(Vertex vertex) =>
        new {
            handle = vertex.Handle,
            wcs = Point(vertex.Wcs),
            stored = Point(vertex.Stored),
            vertex_type = vertex.Kind,
            bulge = vertex.Bulge,
            start_width = vertex.StartWidth,
            end_width = vertex.EndWidth,
            tangent = vertex.Tangent,
            tangent_used = vertex.TangentUsed
        };

    /// <summary>
    /// vertex_count restates Vertices.Length but belongs to the hashed payload all the same.
    /// </summary>
    internal static object Geometry(Shape shape) => new {
        poly_type = shape.Kind,
        closed = shape.Closed,
        elevation = shape.Elevation,
        normal = Vector(shape.Normal),
        thickness = shape.Thickness,
        default_start_width = shape.DefaultStartWidth,
        default_end_width = shape.DefaultEndWidth,
        vertex_count = shape.Vertices.Length,
        vertices = shape.Vertices.Select(VertexData).ToArray()
    };

    internal static object Geometry(Polyline2d source,
        Teigha.DatabaseServices.Transaction tr, Action cancel) =>
        Geometry(Read(source, tr, cancel));

    /// <summary>
    /// Builds the JSON metadata of one root or vertex. Reactor handles must all be live and are
    /// sorted ordinally, so the reactor enumeration order cannot change the token. Each item that
    /// NativeOwnedMetadata.Capture returns must report an empty common.reactors array.
    /// </summary>
    private static JsonElement Metadata(Entity source,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        ModelInventoryBudget budget = new(cancel);
        // Both the XData buffer and the reactor collection are disposed when the method returns.
        using var xdata = source.XData;
        using var ids = source.GetPersistentReactorIds();
        List<string> rids = [];
        foreach (ObjectId id in ids) {
            cancel();
            Need(Live(id), "A retained persistent dependency is unavailable.",
                "UNSUPPORTED_LEGACY_POLYLINE");
            rids.Add(Id(id));
        }
        JsonElement common = NativeOwnedMetadata.Capture(source, tr, cancel);
        foreach (JsonElement item in common.EnumerateArray()) {
            cancel();
            // Owned objects that carry their own persistent reactors are refused with
            // UNSUPPORTED_CURVE_DEPENDENCIES.
            Need(item.GetProperty("common").GetProperty("reactors").GetArrayLength() == 0,
                "Owned persistent dependency data needs its owning adapter.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
        }
        // CheckSource and Editing later read the property names "HasFields", "reactors", "xdata"
        // and "extension_handle" from this object by name; HasFields takes its name from the
        // member, so these must stay in step.
        JsonElement value = Wire.Element(new {
            handle = Id(source.ObjectId),
            owner = Id(source.OwnerId),
            type = source.GetType().FullName,
            source.HasFields,
            extension_handle = source.ExtensionDictionary.IsNull ? null
                : Id(source.ExtensionDictionary),
            xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel,
                budget.Add, "buffer"),
            reactors = rids.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            layer_handle = Id(source.LayerId),
            properties = EntityAdapter.StoredProperties(source),
            common
        });
        budget.Add(value);
        return value;
    }

    /// <summary>
    /// The order is fixed: read the geometry, then the root metadata, then each vertex's metadata
    /// in vertex order. The token hashes geometry, root and children, so a change to any vertex
    /// field, handle, XData, reactor, layer or stored property gives a different token.
    /// </summary>
    internal static State Capture(Polyline2d source,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        Shape shape = Read(source, tr, cancel);
        JsonElement root = Metadata(source, tr, cancel);
        Dictionary<string, JsonElement> children = new(StringComparer.Ordinal);
        // The root, each child and the whole payload are added to this budget before hashing.
        ModelInventoryBudget budget = new(cancel);
        budget.Add(root);
        foreach (Vertex vertex in shape.Vertices) {
            cancel();
            JsonElement data = Metadata((Vertex2d)tr.GetObject(vertex.Id, OpenMode.ForRead),
                tr, cancel);
            budget.Add(data);
            // Dictionary.Add throws if two vertices share a handle.
            children.Add(vertex.Handle, data);
        }
        var geometry = Geometry(shape);
        var tokenPayload = new { geometry, root, children };
        budget.Add(tokenPayload);
        // The hex string has 64 characters; an equal token means the serialized payloads were
        // byte-identical.
        string token = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(tokenPayload, Wire.Json)));
        return new(shape, root, children, token);
    }

    /// <summary>
    /// Only SimplePoly roots whose vertices are all SimpleVertex pass. The normal must be ±Z within
    /// 1E-9, and the elevation and thickness must be zero. Each vertex must lie at world Z 0 with
    /// |X| and |Y| at most 1E9, |bulge| at most 1E9 and widths between 0 and 1E9. No segment may be
    /// 1E-9 or shorter.
    /// </summary>
    internal static void CheckGeometry(Shape shape, Action cancel)
    {
        Need(shape.Kind == "SimplePoly" && shape.Vertices.All(vertex =>
                vertex.Kind == "SimpleVertex"),
            "Fitted/control legacy forms require explicit native fitted semantics; this route never straightens or flattens them.",
            "UNSUPPORTED_LEGACY_POLYLINE");
        Need(shape.Vertices.Length >= 2, "A legacy contour needs at least two remaining vertices.",
            "INVALID_GEOMETRY");
        Need(Math.Abs(shape.Normal.X) <= 1E-9 && Math.Abs(shape.Normal.Y) <= 1E-9
                && Math.Abs(Math.Abs(shape.Normal.Z) - 1) <= 1E-9
                && Math.Abs(shape.Elevation) <= 1E-9
                && Math.Abs(shape.Thickness) <= 1E-9,
            "Ordinary legacy edits use the actual WCS XY/Z0 plane with zero thickness; no projection occurs.",
            "PLANAR_GEOMETRY_REQUIRED");
        foreach (Vertex vertex in shape.Vertices) {
            cancel();
            // Called only for their Finite checks on each coordinate; the arrays are discarded.
            Point(vertex.Wcs);
            Point(vertex.Stored);
            Need(Math.Abs(vertex.Wcs.Z) <= 1E-9 && Math.Abs(vertex.Wcs.X) <= 1E9
                    && Math.Abs(vertex.Wcs.Y) <= 1E9 && Math.Abs(vertex.Bulge) <= 1E9
                    && vertex.StartWidth >= 0 && vertex.EndWidth >= 0
                    && vertex.StartWidth <= 1E9 && vertex.EndWidth <= 1E9,
                "Legacy vertex geometry must be finite in the supported drawing bounds.",
                "INVALID_GEOMETRY");
        }
        // An open contour of 3 vertices has 2 segments; a closed one has 3, the last running from
        // index 2 back to 0 through the modulo.
        int segments = shape.Closed ? shape.Vertices.Length : shape.Vertices.Length - 1;
        for (int i = 0; i < segments; ++i) {
            cancel();
            Need(shape.Vertices[i].Wcs.DistanceTo(shape.Vertices[(i + 1) % shape.Vertices.Length].Wcs)
                    > 1E-9,
                "The requested legacy edit would retain a collapsed segment.", "DEGENERATE_GEOMETRY");
        }
    }

    internal static void CheckGeometry(Polyline2d source,
        Teigha.DatabaseServices.Transaction tr, Action cancel) =>
        CheckGeometry(Read(source, tr, cancel), cancel);

    /// <summary>
    /// Builds a non-resident lightweight Polyline from the Stored X/Y with the same normal,
    /// elevation, thickness and closure, so that native transform and hatch code can work on it.
    /// The caller owns and disposes the result; a failure while adding vertices disposes the
    /// partial proxy.
    /// </summary>
    private static Polyline Proxy(Shape shape) {
        Polyline value = new(shape.Vertices.Length) {
            Normal = shape.Normal,
            Elevation = shape.Elevation,
            Thickness = shape.Thickness,
            Closed = shape.Closed
        };
        try {
            for (int i = 0; i < shape.Vertices.Length; ++i) {
                Vertex vertex = shape.Vertices[i];
                value.AddVertexAt(i, new(vertex.Stored.X, vertex.Stored.Y),
                    vertex.Bulge, vertex.StartWidth, vertex.EndWidth);
            }
            return value;
        } catch {
            value.Dispose();
            throw;
        }
    }

    private static Shape TransformShape(Shape shape, EditSpec edit, Action cancel) {
        using Polyline probe = Proxy(shape);
        // The native transform on the proxy yields the new points, bulges and widths, including
        // the bulge sign change that a mirror causes.
        probe.TransformBy(CadModifier.Matrix(edit));
        Vertex[] vertices = new Vertex[shape.Vertices.Length];
        for (int i = 0; i < vertices.Length; ++i) {
            cancel();
            Vertex old = shape.Vertices[i];
            Point2d point = probe.GetPoint2dAt(i);
            double tangent = old.Tangent;
            // A used tangent is turned into a direction in the old plane, carried to world,
            // transformed by the edit matrix and brought into the probe's new plane; for example,
            // tangent 0 under a 90° rotation about +Z gives direction (0,1,0) and tangent π/2.
            if (old.TangentUsed) {
                Vector3d direction = new Vector3d(Math.Cos(tangent), Math.Sin(tangent), 0)
                    .TransformBy(Matrix3d.PlaneToWorld(shape.Normal))
                    .TransformBy(CadModifier.Matrix(edit))
                    .TransformBy(Matrix3d.WorldToPlane(probe.Normal));
                tangent = Math.Atan2(direction.Y, direction.X);
            }
            // Stored keeps the old Z of each vertex, while Wcs, bulge and widths come from the
            // transformed proxy.
            vertices[i] = old with {
                Wcs = probe.GetPoint3dAt(i),
                Stored = new Point3d(point.X, point.Y, old.Stored.Z),
                Bulge = probe.GetBulgeAt(i),
                StartWidth = probe.GetStartWidthAt(i),
                EndWidth = probe.GetEndWidthAt(i),
                Tangent = tangent
            };
        }
        // Default widths scale by ScaleSpec.Factor or CopyTransform2d407.Scale; every other edit
        // keeps them, so a factor of 2 turns a default width of 0.5 into 1.
        double scale = edit is ScaleSpec s ? s.Factor
            : edit is CopyTransform2d407 copy ? copy.Scale : 1;
        Shape result = shape with {
            Normal = probe.Normal,
            Elevation = probe.Elevation,
            Thickness = probe.Thickness,
            DefaultStartWidth = shape.DefaultStartWidth * scale,
            DefaultEndWidth = shape.DefaultEndWidth * scale,
            Vertices = vertices
        };
        // Rechecks the result, so a transform that would leave the XY/Z0 plane or collapse a
        // segment is refused before any write.
        CheckGeometry(result, cancel);
        return result;
    }

    /// <summary>
    /// Maps a world XY at Z 0 into the OCS of the shape's normal. The point must fall on the
    /// shape's elevation within 1E-7, and the returned Z is replaced by storedZ so that the vertex
    /// keeps its own stored Z.
    /// </summary>
    private static Point3d Stored(Point2 point, Shape shape, double storedZ) {
        Point3d local = new Point3d(point.X, point.Y, 0)
            .TransformBy(Matrix3d.WorldToPlane(shape.Normal));
        Need(Math.Abs(local.Z - shape.Elevation) <= 1E-7,
            "Requested vertex does not belong to the retained legacy plane.",
            "PLANAR_GEOMETRY_REQUIRED");
        return new Point3d(local.X, local.Y, storedZ);
    }

    /// <summary>
    /// Applies the request in a fixed order: vertex changes by handle, then insertions, then
    /// removals, then optional closure, and finally the plane and segment checks. Anchors and
    /// removals may name only original vertices, because byHandle is built before any insertion.
    /// </summary>
    private static Shape Edited(Shape shape, LegacyPolylineEdit408 edit, Action cancel) {
        var vertices = shape.Vertices.ToList();
        var byHandle = vertices.ToDictionary(vertex => vertex.Handle, StringComparer.Ordinal);
        foreach (LegacyPolylineVertex408 change in edit.Vertices) {
            cancel();
            Need(byHandle.TryGetValue(change.VertexHandle, out Vertex? old),
                "Selected vertex does not belong to this root.", "VERTEX_NOT_FOUND");
            int index = vertices.FindIndex(vertex => vertex.Handle == change.VertexHandle);
            // Only the fields that the change supplies are replaced; a position updates both Wcs
            // (at Z 0) and the OCS Stored point.
            vertices[index] = old with {
                Wcs = change.Position is { } position
                    ? new Point3d(position.X, position.Y, 0) : old.Wcs,
                Stored = change.Position is { } p ? Stored(p, shape, old.Stored.Z) : old.Stored,
                Bulge = change.Bulge ?? old.Bulge,
                StartWidth = change.StartWidth ?? old.StartWidth,
                EndWidth = change.EndWidth ?? old.EndWidth
            };
        }
        // Maps each original anchor to the latest vertex inserted after it, so successive inserts
        // after the same anchor keep request order: with A,B and inserts P then Q after A, the
        // result is A, new:0 (P), new:1 (Q), B.
        Dictionary<string, string> anchors = new(StringComparer.Ordinal);
        int insertions = 0;
        foreach (LegacyPolylineInsert408 insert in edit.Inserts) {
            cancel();
            Need(byHandle.ContainsKey(insert.AfterVertexHandle),
                "Insertion anchor must be an existing surviving vertex of this root.",
                "VERTEX_NOT_FOUND");
            string anchor = anchors.TryGetValue(insert.AfterVertexHandle, out string? live)
                ? live : insert.AfterVertexHandle;
            int index = vertices.FindIndex(vertex => vertex.Handle == anchor);
            Need(index >= 0, "Insertion anchor is unavailable.", "VERTEX_NOT_FOUND");
            string handle = "new:" + insertions++;
            // Inserted vertices get stored Z 0, kind SimpleVertex, tangent 0 and TangentUsed
            // false, matching what Sparse creates natively so that VerifyShape can compare them.
            vertices.Insert(index + 1, new(ObjectId.Null, handle,
                new Point3d(insert.Position.X, insert.Position.Y, 0),
                Stored(insert.Position, shape, 0), "SimpleVertex", insert.Bulge,
                insert.StartWidth, insert.EndWidth, 0, false));
            anchors[insert.AfterVertexHandle] = handle;
        }
        foreach (string handle in edit.RemoveVertices) {
            cancel();
            Need(byHandle.ContainsKey(handle), "Removed vertex does not belong to this root.",
                "VERTEX_NOT_FOUND");
            // Removing an anchor keeps the vertices inserted after it, and a removal that names a
            // vertex twice is a no-op the second time.
            vertices.RemoveAll(vertex => vertex.Handle == handle);
        }
        Shape result = shape with {
            Closed = edit.Closed ?? shape.Closed,
            Vertices = vertices.ToArray()
        };
        CheckGeometry(result, cancel);
        return result;
    }

    /// <summary>
    /// A Hatch follows the contour only if it is an exact Hatch in the same database and owner,
    /// associative, without fields, not annotative and on an unlocked local layer. Every loop needs
    /// a non-empty, duplicate-free set of live sources, none may be NotClosed, SelfIntersecting or
    /// Duplicate, and exactly one must be External.
    /// </summary>
    internal static HatchState CaptureHatch(Hatch hatch, Entity source,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        Need(hatch.GetType() == typeof(Hatch)
                && ReferenceEquals(hatch.Database, source.Database)
                && hatch.OwnerId == source.OwnerId && hatch.Associative
                && !hatch.HasFields && hatch.Annotative != AnnotativeStates.True,
            "The contour's Hatch relationship needs its owning context.",
            "UNSUPPORTED_CURVE_DEPENDENCIES");
        LayerTableRecord layer = (LayerTableRecord)tr.GetObject(hatch.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsDependent, "Dependent Hatch must have an unlocked local layer.",
            "LAYER_UNAVAILABLE");
        List<(ObjectId[] Group, HatchLoopTypes Type)> groups = [];
        bool forward = false;
        for (int i = 0; i < hatch.NumberOfLoops; ++i) {
            cancel();
            using var collection = hatch.GetAssociatedObjectIdsAt(i);
            ObjectId[] ids = collection.Cast<ObjectId>().ToArray();
            Need(ids.Length != 0 && ids.All(Live) && ids.Distinct().Count() == ids.Length,
                "Each retained Hatch loop needs its complete live source group.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
            HatchLoop loop = hatch.GetLoopAt(i);
            Need((loop.LoopType & (HatchLoopTypes.NotClosed | HatchLoopTypes.SelfIntersecting
                    | HatchLoopTypes.Duplicate)) == 0,
                "The retained Hatch has an invalid or duplicate loop requiring its owning edit.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
            // The Hatch must also list this source in one of its loops, matching the reverse
            // reactor through which it was found.
            forward |= ids.Contains(source.ObjectId);
            groups.Add((ids, loop.LoopType));
        }
        Need(forward, "Hatch reverse dependency lacks its matching native forward source ID.",
            "UNSUPPORTED_CURVE_DEPENDENCIES");
        // OrderByDescending on the External flag puts the outer loop first while the stable sort
        // keeps the holes in their native order; RefreshHatch depends on this index 0 placement.
        var ordered = groups.OrderByDescending(group => (group.Type & HatchLoopTypes.External) != 0).ToArray();
        Need(ordered.Count(group => (group.Type & HatchLoopTypes.External) != 0) == 1,
            "Retained Hatch needs one classified native outer loop and its separate holes.",
            "UNSUPPORTED_CURVE_DEPENDENCIES");
        return new(hatch.ObjectId, ordered.Select(group => group.Group).ToArray(),
            ordered.Select(group => group.Type).ToArray(),
            CadHatchEditingReader.Stored(hatch, cancel, tr));
    }

    /// <summary>
    /// Refuses the request unless every operation is compatible and the root is live, in this
    /// database and owned directly by a layout block. Then comes the fingerprint, the geometry
    /// check, model independence, every reactor, the dependencies of an erase and each vertex's
    /// fields and links. Finally each legacy edit's token and removals are checked, and the
    /// captured State is returned for Prepare.
    /// </summary>
    internal static State CheckSource(Polyline2d source, IReadOnlyCollection<EditSpec> operations,
        Database db, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        Need(operations.Count > 0 && operations.All(Compatible),
            "This Polyline2d supports ordinary placement/copy/erase/properties and set_legacy_polyline.",
            "UNSUPPORTED_ENTITY_TYPE");
        Need(ReferenceEquals(source.Database, db) && Live(source.ObjectId)
                && tr.GetObject(source.OwnerId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true },
            "Legacy editing requires a live top-level root in the selected ordinary drawing space.",
            "OUT_OF_SCOPE");
        Need(!source.HasFields && source.Annotative != AnnotativeStates.True,
            "Field-bearing or annotative legacy roots need their owning adapter.",
            "UNSUPPORTED_CURVE_DEPENDENCIES");
        // Capturing before checking the geometry means that unreadable or nonfinite data fails
        // first with its own code.
        State state = Capture(source, tr, cancel);
        CheckGeometry(state.Geometry, cancel);
        CadIndependentCurve.RequireModelIndependence(source, db, tr, cancel);
        using var ids = source.GetPersistentReactorIds();
        foreach (ObjectId id in ids) {
            cancel();
            Need(Live(id), "A legacy dependency is unavailable.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
            DBObject other = tr.GetObject(id, OpenMode.ForRead);
            // The captured HatchState is discarded; the call runs only for its checks.
            if (other is Hatch owningHatch) CaptureHatch(owningHatch, source, tr, cancel);
            else if (other.GetType() == typeof(DimAssoc) && other is DimAssoc)
                CadDimensionAssociation385.PreflightFollowers(source, db, tr, cancel);
            else if (!CadDrawingGroups431.OrganizationalReactor(source, id, tr, cancel))
                throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES",
                    "The legacy contour has a geometric persistent dependency requiring its owning adapter.",
                    false, new { type = other.GetType().FullName });
        }
        Need(!operations.Any(edit => edit is EraseSpec)
                || !CadDrawingGroups431.HasNonOrganizationalReactors(source, tr, cancel),
            "Erasing a source with required native Hatch/dimension links needs an explicit owning relationship edit.",
            "UNSUPPORTED_CURVE_DEPENDENCIES");
        // The indexer cannot miss, because Capture builds Children from these same vertices.
        foreach (Vertex vertex in state.Geometry.Vertices) {
            cancel();
            JsonElement metadata = state.Children[vertex.Handle];
            Need(!metadata.GetProperty("HasFields").GetBoolean()
                    && metadata.GetProperty("reactors").GetArrayLength() == 0,
                "A Field-bearing or linked Vertex2d needs its native subentity adapter.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
        }
        foreach (LegacyPolylineEdit408 edit in operations.OfType<LegacyPolylineEdit408>()) {
            // The token compares against the state at request entry, so any change since the
            // client read it fails with POLYLINE_STATE_CHANGED.
            Need(state.Token == edit.PolylineToken,
                "Legacy root/vertex/dependency data differs from polyline_token at request entry.",
                "POLYLINE_STATE_CHANGED");
            foreach (string handle in edit.RemoveVertices) {
                Need(state.Children.TryGetValue(handle, out JsonElement vertex),
                    "Removed vertex does not belong to this root.", "VERTEX_NOT_FOUND");
                // A vertex that carries XData or an extension dictionary cannot be removed, since
                // erasing it would also discard that data.
                Need(vertex.GetProperty("xdata").ValueKind == JsonValueKind.Null
                        && vertex.GetProperty("extension_handle").ValueKind == JsonValueKind.Null,
                    "Removing this vertex would discard application/owned data; use an explicit owning edit.",
                    "UNSUPPORTED_CURVE_DEPENDENCIES");
            }
        }
        return state;
    }

    /// <summary>
    /// Builds the Plan from every resolved source that is an exact Polyline2d; other sources are
    /// skipped. Each source's related edits are folded in request order into a planned shape. For
    /// changing edits the reverse reactors give the Hatches (one entry per Hatch) and the dimension
    /// objects. Follower conflicts are then refused, and the planned Hatch topology is validated
    /// before anything is written.
    /// </summary>
    internal static Plan Prepare(ModifyArguments args, CadModifier.Resolved resolved,
        Teigha.DatabaseServices.Transaction tr, Action cancel,
        IReadOnlyDictionary<string, State>? initialStates = null)
    {
        Dictionary<string, Source> sources = new(StringComparer.Ordinal);
        Dictionary<ObjectId, HatchState> hatches = [];
        HashSet<ObjectId> dimensions = [];
        foreach (var pair in resolved.Sources) {
            cancel();
            if (tr.GetObject(pair.Value, OpenMode.ForRead) is not Polyline2d source || !IsLegacy(source)) continue;
            EditSpec[] related = args.Operations.Where(edit =>
                edit.Handles.Contains(pair.Key)).ToArray();
            // With a supplied state for this handle, CheckSource is not rerun here, so the caller
            // must already have checked that source.
            State before = initialStates is not null
                    && initialStates.TryGetValue(pair.Key, out State? captured) ? captured :
                CheckSource(source, related, source.Database, tr, cancel);
            Shape planned = before.Geometry;
            foreach (EditSpec edit in related) {
                cancel();
                if (edit is LegacyPolylineEdit408 semantic) planned = Edited(planned, semantic, cancel);
                else if (Changing(edit)) planned = TransformShape(planned, edit, cancel);
                else if (Copying(edit)) {
                    if (CopyTransforms2d407.Handles(edit))
                        foreach (CopyTransform2d407 copy in CopyTransforms2d407.Expand(edit, cancel))
                            TransformShape(planned, copy, cancel);
                    else TransformShape(planned, edit, cancel);
                }
            }
            sources.Add(pair.Key, new(pair.Value, before, planned, related.Any(edit => edit is EraseSpec)));
            if (related.Any(Changing)) {
                using var ids = source.GetPersistentReactorIds();
                foreach (ObjectId id in ids) {
                    cancel();
                    DBObject dependent = tr.GetObject(id, OpenMode.ForRead);
                    if (dependent is Hatch hatch) {
                        if (!hatches.ContainsKey(id)) hatches.Add(id,
                            CaptureHatch(hatch, source, tr, cancel));
                    } else if (dependent is DimAssoc dimension) {
                        // A retained dimension requires that closure and the first and last vertex
                        // handles stay the same, since its endpoints are matched to those
                        // vertices.
                        Need(planned.Closed == before.Geometry.Closed
                                && planned.Vertices[0].Handle == before.Geometry.Vertices[0].Handle
                                && planned.Vertices[^1].Handle == before.Geometry.Vertices[^1].Handle,
                            "A retained whole-endpoint dimension needs the same open source endpoints; closure or endpoint removal requires rebinding.",
                            "UNSUPPORTED_CURVE_DEPENDENCIES");
                        dimensions.Add(dimension.DimObjId);
                    }
                }
            }
        }
        List<DimensionState> dimensionStates = [];
        foreach (ObjectId did in dimensions) {
            cancel();
            Dimension dimension = (Dimension)tr.GetObject(did, OpenMode.ForRead);
            LayerTableRecord layer = (LayerTableRecord)tr.GetObject(dimension.LayerId, OpenMode.ForRead);
            Need(!layer.IsLocked && !layer.IsDependent,
                "Dependent dimension must have an unlocked local layer.", "LAYER_UNAVAILABLE");
            CadDimensionAssociation385.Snapshot captured = CadDimensionAssociation385.Capture(dimension,
                dimension.Database, tr, cancel);
            // Snapshots whose Flags equal zero get no DimensionState and are not refreshed by
            // Complete.
            if (captured.Flags == 0) continue;
            List<Endpoint> endpoints = [];
            foreach (var point in captured.Points) {
                cancel();
                // Points whose source is not a planned legacy polyline are left out of the
                // endpoints.
                if (!sources.TryGetValue(Id(point.Source), out Source? changed)) continue;
                Shape old = changed.Before.Geometry;
                Need(point.Snap is ObjectSnapModes.ModeEnd or ObjectSnapModes.ModeStart,
                    "A legacy dimension source needs its actual whole-curve endpoint snap.",
                    "UNSUPPORTED_CURVE_DEPENDENCIES");
                // Matches against the geometry before the edit within 1E-7; if the first and last
                // vertices coincide, both tests hold and the point is refused as ambiguous.
                bool start = point.Evaluated.DistanceTo(old.Vertices[0].Wcs) <= 1E-7;
                bool end = point.Evaluated.DistanceTo(old.Vertices[^1].Wcs) <= 1E-7;
                Need(start != end,
                    "The legacy dimension snap is not an unambiguous retained source endpoint; coincident start/end coordinates do not identify a Vertex2d.",
                    "UNSUPPORTED_CURVE_DEPENDENCIES");
                string endpointHandle = start ? old.Vertices[0].Handle : old.Vertices[^1].Handle;
                endpoints.Add(new(point.Role, point.Source, endpointHandle));
            }
            dimensionStates.Add(new(did, captured, endpoints.ToArray()));
        }
        Plan native = new(sources, [.. hatches.Values], dimensionStates.ToArray());
        HashSet<string> followers = new(native.Hatches.Select(hatch => Id(hatch.Id))
            .Concat(native.Dimensions.Select(dimension => Id(dimension.Id))), StringComparer.Ordinal);
        // A Hatch or dimension that follows a contour may appear in this request only through a
        // copy; editing or erasing it directly fails with INVALID_OPERATION_ORDER.
        Need(!args.Operations.Any(edit => edit.Handles.Any(followers.Contains) && !Copying(edit)),
            "A retained contour follower cannot also be edited or erased directly in this request. Refresh the Hatch/dimension after the contour batch, then apply its separate requested edit.",
            "INVALID_OPERATION_ORDER");
        // Each boundary member that is not itself a planned source may appear only in copy or
        // properties operations, so no other route reshapes a loop.
        foreach (var hatch in native.Hatches) foreach (ObjectId id in hatch.Groups.SelectMany(group => group))
            Need(native.Sources.ContainsKey(Id(id)) || !args.Operations.Any(edit =>
                edit.Handles.Contains(Id(id)) && !Copying(edit)
                    && edit is not PropertiesSpec),
                "A shared Hatch boundary changed through another representation needs its complete owning batch route.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
        // Passing actual false validates each Hatch against the planned shapes; the boundaries are
        // discarded.
        foreach (var hatch in native.Hatches)
            HatchGeometry(hatch, native, tr, cancel, false);
        return native;
    }

    /// <summary>
    /// Recaptures every planned source and requires its token to match the state recorded before
    /// planning, so any change made by preview or preparation is refused before writing.
    /// </summary>
    internal static void VerifyInitial(Plan plan,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        foreach (Source source in plan.Sources.Values) {
            cancel();
            Need(Capture((Polyline2d)tr.GetObject(source.Id, OpenMode.ForRead), tr, cancel).Token
                    == source.Before.Token,
                "Native preview/preparation changed the retained original legacy root or vertex data.",
                "NATIVE_LEGACY_POLYLINE_SOURCE_CHANGED");
        }
    }

    /// <summary>
    /// Rebuilds the boundary groups of one Hatch for CadHatchAssociationTopology362.Validate.
    /// Legacy members are replaced by Polyline proxies from the planned shape (actual false,
    /// planned source) or from a fresh read. Observations maps each proxy to its legacy object by
    /// reference. The proxies are disposed in the finally block, even when validation throws.
    /// </summary>
    private static CadHatchAssociationGeometry362.Boundary[] HatchGeometry(HatchState before,
        Plan plan, Teigha.DatabaseServices.Transaction tr, Action cancel,
        bool actual)
    {
        Hatch hatch = (Hatch)tr.GetObject(before.Id, OpenMode.ForRead);
        List<Polyline> proxies = [];
        Dictionary<Entity, Entity> observations =
            new(ReferenceEqualityComparer.Instance);
        try {
            // The inner and outer ToArray calls open and convert every entity before Validate is
            // called.
            var result = CadHatchAssociationTopology362.Validate(before.Groups.Select(group =>
                group.Select(id => {
                    cancel();
                    Entity value = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // Every boundary entity must share the Hatch's database and owner; anything
                    // else fails with OUT_OF_SCOPE.
                    Need(ReferenceEquals(value.Database, hatch.Database)
                            && value.OwnerId == hatch.OwnerId,
                        "Dependent Hatch boundary has foreign ownership.", "OUT_OF_SCOPE");
                    if (value is not Polyline2d legacy) return value;
                    Shape shape = !actual && plan.Sources.TryGetValue(Id(id), out Source? saved)
                        ? saved.Planned : Read(legacy, tr, cancel);
                    CheckGeometry(shape, cancel);
                    Polyline proxy = Proxy(shape);
                    proxies.Add(proxy);
                    observations.Add(proxy, legacy);
                    return (Entity)proxy;
                }).ToArray()).ToArray(), hatch, cancel, observations);
            // Assigns by position, so the i-th boundary takes the handles of the i-th captured
            // group, with the outer loop first; proxies have no handles of their own.
            for (int i = 0; i < result.Length; ++i)
                result[i] = result[i] with {
                    Handle = Id(before.Groups[i][0]),
                    Handles = before.Groups[i].Select(Id).ToArray()
                };
            return result;
        } finally {
            foreach (Polyline proxy in proxies) proxy.Dispose();
        }
    }

    /// <summary>
    /// Uses an absolute tolerance of 1E-8 plus a relative 1E-12: for a=1E6 the allowance is about
    /// 1.01E-6. NaN or infinity is never near anything, not even itself.
    /// </summary>
    private static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b)
        && Math.Abs(a - b) <= 1E-8 + Math.Max(Math.Abs(a), Math.Abs(b)) * 1E-12;

    /// <summary>
    /// Compares kind, closure, vertex count, normal (with the default IsEqualTo tolerance),
    /// elevation, thickness and default widths, then each vertex by index within 1E-7 for points.
    /// Handles are skipped when identities is false, as for deep-cloned copies, and for planned
    /// "new:" vertices.
    /// </summary>
    private static void VerifyShape(Shape expected, Shape actual, Action cancel,
        bool identities = true)
    {
        Need(expected.Kind == actual.Kind && expected.Closed == actual.Closed
                && expected.Vertices.Length == actual.Vertices.Length
                && expected.Normal.IsEqualTo(actual.Normal) && Near(expected.Elevation, actual.Elevation)
                && Near(expected.Thickness, actual.Thickness)
                && Near(expected.DefaultStartWidth, actual.DefaultStartWidth)
                && Near(expected.DefaultEndWidth, actual.DefaultEndWidth),
            "Native legacy editing changed the requested topology, plane or default widths.",
            "NATIVE_LEGACY_POLYLINE_MISMATCH");
        for (int i = 0; i < expected.Vertices.Length; ++i) {
            cancel();
            Vertex e = expected.Vertices[i], a = actual.Vertices[i];
            Need((!identities || e.Handle.StartsWith("new:", StringComparison.Ordinal) || e.Handle == a.Handle)
                    && e.Kind == a.Kind
                    && e.Wcs.DistanceTo(a.Wcs) <= 1E-7 && e.Stored.DistanceTo(a.Stored) <= 1E-7
                    && Near(e.Bulge, a.Bulge) && Near(e.StartWidth, a.StartWidth)
                    && Near(e.EndWidth, a.EndWidth)
                    && e.TangentUsed == a.TangentUsed
                    && (!e.TangentUsed || Math.Abs(Math.IEEERemainder(e.Tangent - a.Tangent,
                        2 * Math.PI)) <= 1E-8),
                "Native legacy edit did not retain expected vertex identities, positions, bulges, widths and tangent data.",
                "NATIVE_LEGACY_POLYLINE_MISMATCH");
        }
    }

    /// <summary>
    /// Requires the root metadata and every vertex present both before and after to serialize
    /// identically. With properties set, the root's properties and layer_handle are left out; with
    /// transformed set, xdata is left out everywhere. Inserted and removed vertices are not
    /// compared.
    /// </summary>
    private static void Retained(State before, State after, Action cancel,
        bool properties = false, bool transformed = false)
    {
        JsonElement Tail(JsonElement metadata, bool root) => Wire.Element(metadata.EnumerateObject()
            .Where(property => !(root && properties &&
                    property.Name is "properties" or "layer_handle")
                && (!transformed || property.Name != "xdata"))
            .ToDictionary(property => property.Name, property => property.Value.Clone(),
                StringComparer.Ordinal));
        Need(Exact(Tail(before.Root, true), Tail(after.Root, true)),
            "Legacy edit changed unrequested root identity, owner, display or owned data.",
            "NATIVE_LEGACY_POLYLINE_MISMATCH");
        foreach (var after2 in after.Children) {
            cancel();
            if (before.Children.TryGetValue(after2.Key, out JsonElement old))
                Need(Exact(Tail(old, false), Tail(after2.Value, false)),
                    "Legacy edit changed a surviving vertex's unrequested metadata or display.",
                    "NATIVE_LEGACY_POLYLINE_MISMATCH");
        }
    }

    /// <summary>
    /// Writes a sparse edit natively in the same order that Edited plans it, then checks the result
    /// against that plan. Edited runs first, so unknown handles and bad geometry fail with their
    /// own codes before any write, and the old[...] lookups below cannot miss.
    /// </summary>
    private static void Sparse(Polyline2d source, LegacyPolylineEdit408 edit,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        State before = Capture(source, tr, cancel);
        Shape expected = Edited(before.Geometry, edit, cancel);
        Dictionary<string,Vertex> old=before.Geometry.Vertices.ToDictionary(vertex=>vertex.Handle,StringComparer.Ordinal);
        foreach (LegacyPolylineVertex408 change in edit.Vertices) {
            cancel();
            Vertex2d v = (Vertex2d)tr.GetObject(old[change.VertexHandle].Id,OpenMode.ForWrite);
            if (change.Position is { } p) {
                // The new position goes through the same OCS mapping as the plan and keeps the
                // vertex's current stored Z.
                v.Position = Stored(p, before.Geometry, v.Position.Z);
            }
            if (change.Bulge is { } bulge) {
                v.Bulge = bulge;
            }
            if (change.StartWidth is { } startWidth) {
                v.StartWidth = startWidth;
            }
            if (change.EndWidth is { } endWidth) {
                v.EndWidth = endWidth;
            }
        }
        Dictionary<string,ObjectId> anchors=new(StringComparer.Ordinal);
        foreach (LegacyPolylineInsert408 insert in edit.Inserts) {
            cancel();
            // Chains successive inserts after the same anchor through the previously inserted
            // ObjectId, which reproduces the order that Edited computed.
            ObjectId anchorId=anchors.TryGetValue(insert.AfterVertexHandle,out ObjectId live)?live:
                old[insert.AfterVertexHandle].Id;
            Vertex2d item=new(Stored(insert.Position,before.Geometry,0),insert.Bulge,insert.StartWidth,
                insert.EndWidth,0){TangentUsed=false};
            try {
                ObjectId id = source.InsertVertexAt(anchorId, item);
                // The inserted vertex must come back live, with the returned id and owned by this
                // root, before the transaction is told about it.
                Need(Live(id) && item.ObjectId == id && item.OwnerId == source.ObjectId,
                    "Native InsertVertexAt did not return a live Vertex2d owned by the retained root.",
                    "NATIVE_LEGACY_POLYLINE_MISMATCH");
                tr.AddNewlyCreatedDBObject(item,true);
                anchors[insert.AfterVertexHandle]=id;
            } catch {
                // Only a vertex that never became database-resident is disposed here; once it has
                // an ObjectId, its ownership has passed to the database.
                if (item.ObjectId.IsNull) item.Dispose();
                throw;
            }
        }
        foreach (string handle in edit.RemoveVertices) {
            cancel();
            tr.GetObject(old[handle].Id,OpenMode.ForWrite).Erase(true);
        }
        if (edit.Closed is { } closed) source.Closed = closed;
        source.RecordGraphicsModified(true);
        // After the write, the shape must match the plan with handles, and unchanged metadata must
        // be retained with no exclusions, so XData may not change.
        State after = Capture(source, tr, cancel);
        VerifyShape(expected, after.Geometry, cancel);
        Retained(before, after, cancel);
    }

    /// <summary>
    /// Records the expected world XData of the root and every vertex, checks that this left the
    /// fingerprint unchanged, then transforms the root. Any object whose XData is still at its old
    /// value is transformed explicitly, so no object is transformed twice. The final shape and
    /// retained metadata are then verified, with XData excluded.
    /// </summary>
    private static void Transform(Polyline2d source, EditSpec edit,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        State before = Capture(source, tr, cancel);
        Shape expected = TransformShape(before.Geometry, edit, cancel);
        Matrix3d matrix = CadModifier.Matrix(edit);
        var data = new Dictionary<ObjectId, (JsonElement Before, JsonElement Expected)>();
        TransformData(source, before.Root, matrix, data, cancel);
        foreach (Vertex vertex in before.Geometry.Vertices) {
            TransformData((Vertex2d)tr.GetObject(vertex.Id, OpenMode.ForRead),
                before.Children[vertex.Handle], matrix, data, cancel);
        }
        // Cloning for the XData preview must leave the captured state unchanged.
        Need(Capture(source, tr, cancel).Token == before.Token,
            "Native XData preparation changed the retained original legacy data.",
            "NATIVE_LEGACY_POLYLINE_SOURCE_CHANGED");
        cancel();
        source.TransformBy(matrix);
        foreach (var item in data) {
            cancel();
            Entity value = (Entity)tr.GetObject(item.Key, OpenMode.ForRead);
            var actual = XData(value, cancel);
            // XDataTransformBy is applied only when the data is still exactly at its old value;
            // data that already matches the expected result is left as it is.
            if (!Exact(actual, item.Value.Expected) && Exact(actual, item.Value.Before)) {
                value = (Entity)tr.GetObject(item.Key, OpenMode.ForWrite);
                value.XDataTransformBy(matrix);
            }
            Need(Exact(XData(value, cancel), item.Value.Expected),
                "Native legacy placement did not retain the requested world-XData transform.",
                "NATIVE_LEGACY_POLYLINE_MISMATCH");
        }
        source.RecordGraphicsModified(true);
        State after = Capture(source, tr, cancel);
        VerifyShape(expected, after.Geometry, cancel);
        Retained(before, after, cancel, transformed: true);
    }

    /// <summary>
    /// Records the world XData one root or vertex must hold after the placement: the captured data
    /// (which must still be current) and the result of XDataTransformBy on a detached clone.
    /// Objects without XData need no entry.
    /// </summary>
    private static void TransformData(Entity value, JsonElement metadata, Matrix3d matrix,
        Dictionary<ObjectId, (JsonElement Before, JsonElement Expected)> data, Action cancel)
    {
        cancel();
        var before = XData(value, cancel);
        // The live XData must still match the captured metadata before a preview is built from it.
        Need(Exact(before, metadata.GetProperty("xdata")),
            "Retained legacy XData differs from its captured state.",
            "NATIVE_LEGACY_POLYLINE_SOURCE_CHANGED");
        // Objects without XData serialize to JSON null and need no entry.
        if (before.ValueKind == JsonValueKind.Null) return;
        var raw = value.Clone();
        // The clone must be a different, non-resident Entity, so that transforming its XData
        // cannot touch the drawing.
        Need(raw is Entity clone && !ReferenceEquals(clone, value) && clone.ObjectId.IsNull,
            "Native XData preview clone is not detached.", "API_EXCEPTION");
        using var detached = (Entity)raw;
        cancel();
        detached.XDataTransformBy(matrix);
        data[value.ObjectId] = (before, XData(detached, cancel));
    }

    /// <summary>
    /// Deep-clones the root with its vertices into the owner, then places the copy with the same
    /// checked transform as a direct edit; the original must keep its exact captured state.
    /// </summary>
    private static Polyline2d Copy(Polyline2d source, EditSpec edit, ObjectId owner,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        // The token taken here is compared again after the copy is placed.
        State before = Capture(source, tr, cancel);
        using var ids = new ObjectIdCollection { source.ObjectId };
        using var map = new IdMapping();
        cancel();
        // The false argument requests immediate translation, so the clone's internal references
        // are resolved within this call.
        source.Database.DeepCloneObjects(ids, owner, map, false);
        Need(map.Contains(source.ObjectId), "Native DeepClone returned no mapping for the legacy polyline.",
            "NATIVE_LEGACY_POLYLINE_MISMATCH");
        var pair = map.Lookup(source.ObjectId);
        Need(pair.IsCloned && pair.Value != source.ObjectId, "Native DeepClone did not create a distinct legacy polyline.",
            "NATIVE_LEGACY_POLYLINE_MISMATCH");
        var copy = tr.GetObject(pair.Value, OpenMode.ForWrite) as Polyline2d;
        Need(copy is not null && copy.GetType() == typeof(Polyline2d) && copy.OwnerId == owner,
            "Native legacy copy has a different type or requested space owner.", "NATIVE_LEGACY_POLYLINE_MISMATCH");
        // The fresh clone must reproduce the original's shape exactly; handles are not compared
        // because the clone's vertices have new ones.
        VerifyShape(before.Geometry, Read(copy!, tr, cancel), cancel, identities: false);
        // The copy goes through the same checked Transform as a direct placement, including XData
        // handling and metadata retention.
        Transform(copy!, edit, tr, cancel);
        Need(Capture(source, tr, cancel).Token == before.Token,
            "Native legacy copy changed its retained original.", "NATIVE_LEGACY_POLYLINE_SOURCE_CHANGED");
        return copy!;
    }

    /// <summary>
    /// Serializes the XData through the same NativeOwnedMetadata.Buffer path that Metadata uses for
    /// its xdata property, or JSON null when there is none, so Exact compares like with like.
    /// </summary>
    private static JsonElement XData(Entity source, Action cancel)
    {
        using var value = source.XData;
        ModelInventoryBudget budget = new(cancel);
        return JsonSerializer.SerializeToElement(value is null ? null :
            NativeOwnedMetadata.Buffer(value, cancel, budget.Add, "buffer"), Wire.Json);
    }

    /// <summary>
    /// Dispatches one operation and returns the polylines it creates, which is empty unless the
    /// operation copies. Legacy edits go to Sparse, properties are applied and verified, and
    /// erasure erases the root. Copies deep-clone the original once per copy, and every remaining
    /// changing edit goes through Transform.
    /// </summary>
    internal static Polyline2d[] ApplyOperation(Polyline2d source, EditSpec edit,
        ObjectId owner, Teigha.DatabaseServices.Transaction tr,
        CadModifier.PropertyIds propertyIds, Action cancel, List<string>? warnings = null)
    {
        // Rechecks compatibility, since this can be called for a single operation outside
        // CheckSource.
        Need(Compatible(edit), "Unsupported legacy editing operation.",
            "UNSUPPORTED_ENTITY_TYPE");
        if (edit is LegacyPolylineEdit408 semantic) {
            Sparse(source, semantic, tr, cancel);
            return [];
        }
        if (edit is PropertiesSpec properties) {
            State before = Capture(source, tr, cancel);
            // After applying properties, geometry must be unchanged and only the properties and
            // layer_handle of the root may differ.
            CadModifier.ApplyProperties(source, properties, propertyIds);
            State after=Capture(source,tr,cancel);
            VerifyShape(before.Geometry,after.Geometry,cancel);
            Retained(before, after,cancel,properties:true);
            return [];
        }
        if (edit is EraseSpec) {
            // The erase is not verified here; CheckSource has already refused erasure when
            // non-organizational reactors exist.
            source.Erase(true);
            return [];
        }
        if (Copying(edit)) {
            warnings?.Add("LEGACY_POLYLINE_COPY_INDEPENDENT: Native root/vertices and ordinary owned data are copied. Existing Hatch/dimension relationships remain on the retained source; the copy does not acquire those associations.");
            if (!CopyTransforms2d407.Handles(edit)) {
                return [Copy(source, edit, owner, tr, cancel)];
            }
            // Every expanded copy is cloned from the untouched original rather than from the
            // previous copy.
            return [.. CopyTransforms2d407.Expand(edit, cancel)
                .Select(copy => Copy(source, copy, owner, tr, cancel))];
        }
        Transform(source, edit, tr, cancel);
        return [];
    }

    /// <summary>
    /// Makes one Hatch's loops match the expected boundaries. With preserveLoopFlags, the loops are
    /// rebuilt only when the first Verify fails with NATIVE_HATCH_ASSOCIATION_MISMATCH and the
    /// second Verify passes. Otherwise the loops are always rebuilt, and the stored properties are
    /// checked after the final Verify.
    /// </summary>
    internal static void RefreshHatch(HatchState saved, CadHatchAssociationGeometry362.Boundary[] expected,
        Teigha.DatabaseServices.Transaction tr, Action cancel,
        bool preserveLoopFlags = false)
    {
        Hatch hatch = (Hatch)tr.GetObject(saved.Id, OpenMode.ForWrite);
        string mismatch = preserveLoopFlags
            ? "NATIVE_HATCH_ASSOCIATION_MISMATCH"
            : "NATIVE_LEGACY_POLYLINE_MISMATCH";
        bool replace = true;
        if (preserveLoopFlags) {
            try {
                CadHatchAssociationGeometry362.Verify(hatch, expected,
                    cancel, true);
                replace = false;
            } catch (DomainException error) when (error.Error.code
                                                  == "NATIVE_HATCH_ASSOCIATION_MISMATCH") {
                CadHatchAssociationGeometry362.Verify(hatch, expected,
                    cancel, false);
            }
        }
        if (replace) {
            // Removing from the highest index down keeps the indices of the loops not yet removed
            // valid.
            for (int i = hatch.NumberOfLoops - 1; i >= 0; --i) {
                cancel();
                hatch.RemoveLoopAt(i);
            }
            for (int i = 0; i < saved.Groups.Length; ++i) {
                cancel();
                using ObjectIdCollection boundary = new(saved.Groups[i]);
                // Either keeps only the External and Outermost bits of the captured type or marks
                // index 0 as External and the holes as Default, which relies on CaptureHatch
                // ordering the outer loop first.
                HatchLoopTypes type = preserveLoopFlags
                    ? saved.LoopTypes[i]
                      & (HatchLoopTypes.External | HatchLoopTypes.Outermost)
                    : i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default;
                hatch.AppendLoop(type, boundary);
                foreach (ObjectId id in saved.Groups[i]) {
                    Entity value = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    using ObjectIdCollection reactors = value.GetPersistentReactorIds();
                    // Each boundary entity must hold at most one reverse link to this Hatch, and
                    // one is added when none remains after appending the loop.
                    int links = reactors.Cast<ObjectId>().Count(link => link == hatch.ObjectId);
                    Need(links <= 1, "Native Hatch refresh duplicated a source reverse link.",
                        mismatch);
                    if (links == 0) value.AddPersistentReactor(hatch.ObjectId);
                }
            }
        }
        // Evaluation and the graphics flag come before the final Verify, so the comparison sees
        // the recomputed fill.
        hatch.EvaluateHatch(true);
        hatch.RecordGraphicsModified(true);
        cancel();
        CadHatchAssociationGeometry362.Verify(hatch, expected, cancel, true);
        if (!preserveLoopFlags)
            VerifyHatchProperties(saved, hatch, tr, cancel, mismatch);
    }

    /// <summary>
    /// Pattern and Definitions must serialize identically, SourceHandles must match in order, and
    /// every preserved property except "loops" must be exact; any difference fails with the given
    /// mismatch code.
    /// </summary>
    internal static void VerifyHatchProperties(HatchState saved, Hatch hatch,
        Teigha.DatabaseServices.Transaction tr, Action cancel, string mismatch)
    {
        var actual = CadHatchEditingReader.Stored(hatch, cancel, tr);
        Need(Exact(saved.Before.Pattern, actual.Pattern)
                && Exact(saved.Before.Definitions, actual.Definitions)
                && saved.Before.SourceHandles.SequenceEqual(actual.SourceHandles),
            "Native contour update changed the retained Hatch pattern, definitions or source IDs.",
            mismatch);
        foreach (var item in saved.Before.Preserved.EnumerateObject()) {
            if (item.Name == "loops") continue;
            Need(Exact(item.Value, actual.Preserved.GetProperty(item.Name)),
                "Native contour update changed unrequested Hatch metadata/plane/associativity.",
                mismatch);
        }
    }

    /// <summary>
    /// Runs after all operations are applied. Hatches are refreshed from the current geometry
    /// (actual true), every source that was not erased must match its planned shape, and each
    /// dimension's endpoints are moved to the current world position of its recorded vertex.
    /// Warnings are added only when Hatches or dimensions were involved.
    /// </summary>
    internal static void Complete(Plan plan, Teigha.DatabaseServices.Transaction tr,
        Action cancel, List<string>? warnings = null)
    {
        foreach (HatchState hatch in plan.Hatches)
            RefreshHatch(hatch, HatchGeometry(hatch, plan, tr, cancel, true),
                tr, cancel);
        foreach (Source source in plan.Sources.Values) {
            cancel();
            if (source.Erased) continue;
            Polyline2d value = (Polyline2d)tr.GetObject(source.Id, OpenMode.ForRead);
            VerifyShape(source.Planned, Read(value, tr, cancel), cancel);
        }
        foreach (DimensionState dimension in plan.Dimensions) {
            cancel();
            Dimension value = (Dimension)tr.GetObject(dimension.Id, OpenMode.ForWrite);
            // Single requires the recorded endpoint vertex to exist exactly once; Prepare refused
            // edits that change the first or last handle while a dimension follows the contour.
            Dictionary<string, Point3d> evaluated = dimension.Endpoints.ToDictionary(endpoint => endpoint.Role,
                endpoint => Read((Polyline2d)tr.GetObject(endpoint.Source, OpenMode.ForRead), tr, cancel)
                    .Vertices.Single(vertex => vertex.Handle == endpoint.VertexHandle).Wcs, StringComparer.Ordinal);
            CadDimensionAssociation385.RefreshRetainedLegacyEndpoints(value,
                dimension.Before, evaluated, value.Database, tr, cancel);
        }
        if (plan.Dimensions.Length != 0) warnings?.Add(
            "NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback.");
        if (plan.Hatches.Length != 0) warnings?.Add(
            "LEGACY_POLYLINE_HATCH_REFRESH: Retained native Hatch source IDs, holes, fill settings and reverse links were refreshed from the edited source geometry. Native recovery/Undo is not guaranteed; inspect the resulting fill.");
    }

    /// <summary>
    /// Reports whether the root can be edited: token, writable and coordinate contract when every
    /// check passes. Otherwise it reports a reason made of the DomainException code and message, or
    /// the exception type name. Any reactor other than a Hatch or DimAssoc makes the root
    /// unavailable, and the full dependency checks remain with CheckSource.
    /// </summary>
    internal static object Editing(Polyline2d source,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        try {
            State before = Capture(source, tr, cancel);
            CheckGeometry(before.Geometry, cancel);
            Need(!source.HasFields && source.Annotative != AnnotativeStates.True,
                "Field-bearing/annotative legacy geometry needs its owning adapter.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
            // Vertices carrying fields or persistent reactors make the whole root unavailable for
            // editing.
            foreach (JsonElement child in before.Children.Values) Need(
                !child.GetProperty("HasFields").GetBoolean()
                    && child.GetProperty("reactors").GetArrayLength() == 0,
                "A Field-bearing or linked Vertex2d needs its native subentity adapter.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
            using var ids = source.GetPersistentReactorIds();
            foreach (ObjectId id in ids) {
                cancel();
                DBObject other = tr.GetObject(id, OpenMode.ForRead);
                Need(other is Hatch or DimAssoc, "The legacy root has a persistent dependency requiring its owning adapter.",
                    "UNSUPPORTED_CURVE_DEPENDENCIES");
            }
            return new {
                token = before.Token,
                writable = true,
                unavailable_reason = (string?)null,
                coordinate_contract = "absolute_WCS_XY_Z0_mapped_to_retained_native_OCS",
                capabilities = "ordinary_SimplePoly_retained_root_and_surviving_vertices; native_links_checked_by_write_preflight"
            };
        } catch (OperationCanceledException) {
            // Cancellation is rethrown so that it is never reported as an unavailable root.
            throw;
        } catch (Exception error) {
            // Geometry/dependency/owner/degenerate as well as incomplete metadata refusals are
            // editing-information gaps here, not unbounded failures of the complete native pass.
            string reason = error is DomainException domain
                ? domain.Error.code + ": " + domain.Error.message : error.GetType().Name;
            // The null token lets the caller tell this case apart from an editable root.
            return new { token = (string?)null, writable = false, unavailable_reason = reason,
                coordinate_contract = "reported_native_OCS_and_WCS; no_projection_or_conversion",
                capabilities = "readable_native_legacy_definition; sparse_edit_requires_ordinary_SimplePoly"
            };
        }
    }

    /// <summary>
    /// Copies metadata with its reactors property replaced by an empty array and every other
    /// property cloned, so that two metadata values can be compared without regard to their reactor
    /// lists.
    /// </summary>
    internal static JsonElement CommonStateWithEmptyReactors(JsonElement metadata) =>
        Wire.Element(metadata.EnumerateObject().ToDictionary(property => property.Name,
            property => property.Name == "reactors"
                ? Wire.Element(Array.Empty<string>()) : property.Value.Clone(),
            StringComparer.Ordinal));
}

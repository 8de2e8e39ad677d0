/*
 * Validates native Region entities, captures their planar boundary representation as JSON
 * snapshots, and applies union, intersection or subtract Booleans to a target Region using a list
 * of coplanar tool Regions. Capture walks faces, loops and edges and checks area, plane agreement
 * and native validity, while Metadata records identity, extended data and persistent reactors. Run
 * first vets the target with CheckSource, then snapshots the target and each tool against a shared
 * byte budget. It applies the operation to tool clones, either on the target itself or on a
 * detached preview clone. Afterwards it re-snapshots the target and every tool to prove that only
 * the intended shape changed.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MultiCadDb = Multicad.DatabaseServices;
using MultiCadGeometry = Multicad.Geometry;
using MultiCadMc3d = Multicad.Mc3D;
using NanoCAD.Contracts;
using TB = Teigha.BoundaryRepresentation;
using TV = Teigha.DatabaseServices;
using TG = Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadRegionBooleanEditor
{
    private const int SnapshotByteBudget = 8_388_608;

    /// <summary>
    /// Throws a DomainException carrying the given code whenever the condition is false, so each
    /// check below stops the whole operation at its first failure.
    /// </summary>
    private static void Need(bool value, string message, string code = "UNSUPPORTED_REGION_DEPENDENCIES") { if (!value) throw new DomainException(code, message); }
    /// <summary>
    /// Rejects NaN and infinities. The equality test also maps negative zero to positive zero,
    /// because -0.0 == 0 is true, so serialized snapshots never show a signed zero.
    /// </summary>
    private static double Number(double value) { Need(double.IsFinite(value), "Native Region has a nonfinite stored geometry value.", "INVALID_GEOMETRY"); return value == 0 ? 0 : value; }
    private static double[] Point(TG.Point3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    private static double[] Vector(TG.Vector3d value) => [Number(value.X), Number(value.Y), Number(value.Z)];
    /// <summary>
    /// A null ObjectId yields null rather than a handle string; otherwise the handle is normalized
    /// so that snapshots compare equal as text.
    /// </summary>
    private static string? Id(TV.ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Uses exact type equality, so any subclass of Region is rejected as well as unrelated
    /// entities.
    /// </summary>
    private static TV.Region Exact(TV.Entity entity) { Need(entity.GetType() == typeof(TV.Region), "boolean_region requires exact native Region operands.", "UNSUPPORTED_ENTITY_TYPE"); return (TV.Region)entity; }

    // Plane identity is reconstructed from the stored supported Region/Curve boundary.
    private static RegionPlaneValue Plane(TV.Region region)
    {
        // Disposed on exit; the null check below covers a host that cannot produce a plane for the
        // Region.
        using var plane = region.GetPlane();
        Need(plane is not null, "The native Region plane is unavailable.", "REGION_PLANE_UNAVAILABLE");
        TG.Vector3d supportNormal = plane.Normal;
        // Called only for its throw on a nonfinite length; the returned value is discarded.
        Number(supportNormal.Length);
        Need(supportNormal.Length > 0, "The native Region plane has a zero normal.", "INVALID_GEOMETRY");
        TG.Vector3d storedNormal = region.Normal;
        Number(storedNormal.Length);
        // For two unit vectors, the cross-product length is the sine of their angle, so opposite
        // normals also pass; orientation is taken from the stored normal.
        Need(storedNormal.Length > 0 && supportNormal.GetNormal().CrossProduct(storedNormal.GetNormal()).Length <= TG.Tolerance.Global.EqualVector, "Native Region plane and stored normal disagree.", "INVALID_GEOMETRY");
        return new RegionPlaneValue(Point(plane.PointOnPlane), Vector(storedNormal.GetNormal()));
    }

    private static TG.Vector3d V(double[] value) => new(value[0], value[1], value[2]);
    private static TG.Point3d P(double[] value) => new(value[0], value[1], value[2]);
    // Boolean output must retain both identity and orientation.  A merely
    // coplanar region with the opposite normal is a different support surface.
    private static bool SamePlane(RegionPlaneValue first, RegionPlaneValue second, bool oriented)
    {
        // Oriented mode compares the normals' difference, while unoriented mode accepts
        // anti-parallel normals through the cross product. The offset is projected onto the first
        // normal to get the second point's distance from the first plane. Example: with both
        // normals (0,0,1), points (0,0,0) and (5,5,0) give distance 0 and match, while (5,5,1)
        // gives 1 and fails unless the point tolerance is at least 1.
        TG.Vector3d normal = V(first.normal), otherNormal = V(second.normal);
        TG.Vector3d offset = P(second.point) - P(first.point);
        TG.Tolerance tolerance = TG.Tolerance.Global;
        return (oriented ? (normal - otherNormal).Length <= tolerance.EqualVector : normal.CrossProduct(otherNormal).Length <= tolerance.EqualVector)
            && Math.Abs(offset.DotProduct(normal)) <= tolerance.EqualPoint;
    }
    /// <summary>
    /// The vertex is disposed even when it is null or empty; an absent vertex is serialized as null
    /// instead of failing.
    /// </summary>
    private static double[]? VertexPoint(TB.Vertex vertex) { using (vertex) return vertex is not null && !vertex.IsNull ? Point(vertex.Point) : null; }
    /// <summary>
    /// Each edge records its orientation flag, both endpoint positions and the curve shape. It is
    /// charged to the budget immediately, so an oversized Region fails while it is being walked
    /// rather than after the whole tree is built.
    /// </summary>
    private static object EdgeGeometry(TB.Edge edge, Action cancel, Budget budget)
    {
        cancel();
        Need(!edge.IsNull, "Native Region contains a null edge.", "INVALID_GEOMETRY");
        using var curve = edge.Curve;
        Need(curve is not null, "Native Region edge geometry is unavailable.", "REGION_GEOMETRY_UNAVAILABLE");
        var shape = CadRegionBoundarySnapshot346.Capture(curve, cancel);
        var value = new { orientToCurve = edge.IsOrientToCurve, startVertexPoint = VertexPoint(edge.Vertex1), endVertexPoint = VertexPoint(edge.Vertex2), curveShape = shape };
        budget.Add(value);
        return value;
    }

    /// <summary>
    /// Uses a fresh budget and section roles, so each loop is tagged outer, hole or undetermined,
    /// and only the faces array is returned.
    /// </summary>
    internal static JsonElement SectionFaces(TV.Region region, Action cancel) => Capture(region, cancel, new(), true).Shape.GetProperty("faces");

    /// <summary>
    /// Every face, loop and edge must be non-null and non-empty; no count is truncated. Without
    /// section roles, a face is a bare list of loops and a loop is a bare list of edges.
    /// </summary>
    private static Geometry Capture(TV.Region region, Action cancel, Budget budget, bool sectionRoles = false)
    {
        cancel(); Exact(region); Need(!region.IsNull, "Native Region result is empty.", "EMPTY_GEOMETRY");
        double area = Number(region.Area), perimeter = Number(region.Perimeter);
        Need(area > 0 && perimeter > 0, "Native Region result is empty or degenerate.", "EMPTY_GEOMETRY");
        var plane = Plane(region); var normal = region.Normal;
        // Repeats the plane-versus-stored-normal parallel check against the normalized plane value
        // that Plane returned.
        Need(normal.Length > 0 && V(plane.normal).CrossProduct(normal.GetNormal()).Length <= TG.Tolerance.Global.EqualVector, "Native Region plane and stored normal disagree.", "INVALID_GEOMETRY");
        var extents = region.GeometricExtents; var min = Point(extents.MinPoint); var max = Point(extents.MaxPoint);
        var faces = new List<object>(); int loopCount = 0, edgeCount = 0;
        using var brep = new TB.Brep(region);
        Need(!brep.IsNull, "Native Region B-rep is unavailable.", "REGION_GEOMETRY_UNAVAILABLE");
        // The native validity check runs before any face enumeration so that a malformed B-rep is
        // rejected up front.
        cancel(); Need(brep.CheckEntity(), "Native Region B-rep failed its native validity check.", "INVALID_GEOMETRY");
        foreach (TB.Face face in brep.Faces)
        {
            // Native faces, loops and edges are disposed as soon as they have been serialized,
            // which keeps handles short-lived during large walks.
            using (face)
            {
                cancel(); Need(!face.IsNull, "Native Region contains a null face.", "INVALID_GEOMETRY");
                var loops = new List<object>();
                foreach (TB.BoundaryLoop loop in face.Loops)
                {
                    using (loop)
                    {
                        cancel(); Need(!loop.IsNull, "Native Region contains a null boundary loop.", "INVALID_GEOMETRY");
                        var edges = new List<object>();
                        foreach (TB.Edge edge in loop.Edges)
                        {
                            using (edge)
                            {
                                edges.Add(EdgeGeometry(edge, cancel, budget));
                                edgeCount++;
                            }
                        }
                        Need(edges.Count > 0, "Native Region boundary loop has no edges.", "INVALID_GEOMETRY");
                        if (sectionRoles) {
                            // A host error while reading the loop type becomes an "unavailable:"
                            // string that maps to the undetermined role, instead of aborting the
                            // capture.
                            string native; try { native = loop.LoopType.ToString(); } catch (Teigha.Runtime.Exception error) { native = "unavailable:" + error.ErrorStatus; }
                            var role = native switch { "LoopExterior" => "outer", "LoopInterior" => "hole", _ => "undetermined" };
                            loops.Add(new { boundaryRole = role, nativeLoopType = native, edges }); } else loops.Add(edges);
                        loopCount++;
                    }
                }
                Need(loops.Count > 0, "Native Region face has no boundary loops.", "INVALID_GEOMETRY");
                if (sectionRoles) faces.Add(new { loops }); else faces.Add(loops);
            }
        }
        // Do not accept a brep with an unexported enumerator loss. A real failure
        // propagates above, while both the loop and edge inventory must be non-empty.
        Need(faces.Count > 0, "Native Region has no faces.", "EMPTY_GEOMETRY");
        // axisStart carries the raw stored normal without normalization, while plane carries the
        // unit normal.
        var shape = Wire.Element(new { area, perimeter, plane, axisStart = Vector(normal), bounds = new { min, max }, faces });
        // The assembled shape must fit the byte limit on its own, independently of what the
        // caller's budget has already accumulated.
        Need(JsonSerializer.SerializeToUtf8Bytes(shape, Wire.Json).Length <= SnapshotByteBudget, "Native Region shape exceeds the actual snapshot-byte budget.", "RESPONSE_LIMIT_EXCEEDED");
        return new(area, perimeter, plane, new(faces.Count, loopCount, edgeCount, true), shape);
    }

    internal sealed record Geometry(double Area, double Perimeter, RegionPlaneValue Plane, RegionTopologyValue Topology, JsonElement Shape);

    /// <summary>
    /// Snapshots identity, layer, linetype, stored properties, extended data and reactors as one
    /// JSON element, which callers compare later as raw text. Each xdata item and reactor id is
    /// charged to the budget. Owned annotation metadata is read only when readOwned is true.
    /// </summary>
    private static JsonElement Metadata(TV.Region source, TV.Transaction tr, Action cancel, Budget budget, bool readOwned)
    {
        cancel();
        using var buffer = source.XData;
        var xdata = buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, cancel, v => budget.Add(v!), "buffer"); using var reactors = source.GetPersistentReactorIds(); var reactorValues = new List<string>();
        foreach (TV.ObjectId id in reactors) { cancel(); var value = Id(id)!; budget.Add(value); reactorValues.Add(value); }
        JsonElement? owned = readOwned ? NativeOwnedMetadata.Capture(source, tr, cancel) : null; if (owned is not null) budget.Add(owned.Value);
        // Reactor ids are sorted ordinally so that two snapshots of the same object produce
        // identical text whatever the enumeration order.
        var value2 = new { objectId = Id(source.ObjectId), ownerId = Id(source.OwnerId), layerId = Id(source.LayerId), linetypeId = Id(source.LinetypeId),
            storedProperties = EntityAdapter.StoredProperties(source), hasFields = source.HasFields, annotative = source.Annotative.ToString(), extensionDictionaryId = Id(source.ExtensionDictionary), persistentReactorIds = reactorValues.OrderBy(value => value, StringComparer.Ordinal).ToArray() };
        budget.Add(value2); return Wire.Element(new { value = value2, xdata, ownedAnnotations = owned });
    }

    /// <summary>
    /// Rejects targets that have fields, persistent reactors or an annotative state of True. It
    /// then runs Metadata and Capture under one budget purely as validation, discarding their
    /// results.
    /// </summary>
    internal static void CheckSource(TV.Region target, TV.Database db, TV.Transaction tr, Action cancel)
    {
        Exact(target);
        using var reactors = target.GetPersistentReactorIds(); Need(!target.HasFields && reactors.Count == 0 && target.Annotative != TV.AnnotativeStates.True, "Region geometry editing requires no fields, persistent source associations or annotation contexts; use their owning route.", "UNSUPPORTED_REGION_DEPENDENCIES");
        var budget = new Budget(); Metadata(target, tr, cancel, budget, true); Capture(target, cancel, budget);
        // No reference to the feature assembly: non-Multicad documents retain the
        // ordinary native Region Boolean route.  When loaded, only prove it.
        var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The ownership proof runs only when both named assemblies are already loaded in the
        // process.
        if(loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes")) CheckNativeOwner(target,db,tr,cancel);
    }

    // Separated from the Multicad-free caller so its method-local assembly/type
    // references are resolved only after the host has loaded the feature stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CheckNativeOwner(TV.Region source, TV.Database db, TV.Transaction tr, Action cancel)
    {
        // The active host document must use this database, and for a saved drawing its file path
        // must match the Multicad document path. An unsaved drawing with an empty filename skips
        // the path comparison.
        var document = MultiCadDb.McDocument.ActiveDocument;
        Need(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database == db && document is not null && (string.IsNullOrEmpty(db.Filename) || string.Equals(Path.GetFullPath(db.Filename), Path.GetFullPath(document.Path), StringComparison.OrdinalIgnoreCase)), "Cannot establish this Region's matching native document.", "DOCUMENT_CONTEXT_MISMATCH");
        // If the handle has no Multicad object id, there is nothing to prove and the check ends
        // here.
        var regionId = Multicad.McObjectId.FromHandle(source.Handle.Value, document.ID); if (regionId.IsNull) return;
        // A feature proof may belong only to the same document context. Non-null
        // alone is not an independence proof and collapses Boolean validation here.
        Need(regionId.GetObjectOfType<MultiCadMc3d.HistoryItem>() is null, "Region belongs to a native feature history; use its owning adapter.", "UNSUPPORTED_REGION_DEPENDENCIES");
        // Model space is opened read-only; only 3D solids in it are inspected for history that
        // refers to this Region.
        var model=(TV.BlockTableRecord)tr.GetObject(((TV.BlockTable)tr.GetObject(db.BlockTableId,TV.OpenMode.ForRead))[TV.BlockTableRecord.ModelSpace],TV.OpenMode.ForRead);
        var budget = new Budget();
        foreach(TV.ObjectId oid in model)
        { cancel(); if(tr.GetObject(oid,TV.OpenMode.ForRead) is not TV.Solid3d) continue;
        // Solids that do not resolve to a Multicad 3D solid are skipped.
        var solid=Multicad.McObjectId.FromHandle(oid.Handle.Value,document.ID).GetObjectOfType<MultiCadMc3d.Mc3dSolid>(); if(solid is null) continue;
        var contents=solid.GetPartContents(false); Need(contents is not null, "Native history inventory is unavailable for proving Region independence.", "UNSUPPORTED_REGION_DEPENDENCIES");
        foreach(var member in contents!)
        {
            // Each history member is charged to a budget, so an oversized inventory fails with
            // RESPONSE_LIMIT_EXCEEDED rather than being scanned without limit.
            cancel(); budget.Add(member.ToString());
            // A member may not be the Region itself, nor a projection sketch whose source object
            // is the Region.
            Need(member!=regionId&&
                (member.GetObjectOfType<MultiCadMc3d.ProjectionSketchEnt>() is not { } projection||projection.SrcObjectID!=regionId),
                "Region is referenced by a native model history; use its source/model adapter.",
                "UNSUPPORTED_REGION_DEPENDENCIES");
            // A revolve feature may not use the Region as its axis.
            Need(member==regionId||member.GetObjectOfType<MultiCadMc3d.RevolveFeature>() is not { } revolve||revolve.Axis.ID!=regionId,
                "Region is referenced by a native model history; use its source/model adapter.",
                "UNSUPPORTED_REGION_DEPENDENCIES"); } }
    }

    /// <summary>
    /// Validates a prospective tool with a fresh budget and discards its snapshot.
    /// </summary>
    internal static void CheckTool(TV.Entity entity, Action cancel) => Capture(Exact(entity), cancel, new());

    /// <summary>
    /// Runs the full validation and Boolean sequence on a detached clone of the target, leaving the
    /// committed target unmodified.
    /// </summary>
    internal static void Preview(RegionBooleanEditSpec edit, TV.Region target, Func<string, TV.Region> readTool, TV.Database db, TV.Transaction tr, Action cancel)
        => Run(edit, target, readTool, db, tr, cancel, true);

    /// <summary>
    /// Runs the same sequence directly on the committed target.
    /// </summary>
    internal static Outcome Apply(RegionBooleanEditSpec edit, TV.Region target, Func<string, TV.Region> readTool, TV.Database db, TV.Transaction tr, Action cancel)
        => Run(edit, target, readTool, db, tr, cancel, false);

    internal sealed record Outcome(double AreaBefore, double AreaAfter, RegionPlaneValue Plane, RegionTopologyValue TopologyAfter);

    // Preview clones the target but never assigns its resulting shape/object;
    // No selected source/tool is written, deleted, deoverrided, or retroactively linked.
    private static Outcome Run(RegionBooleanEditSpec edit, TV.Region target, Func<string, TV.Region> readTool, TV.Database db, TV.Transaction tr, Action cancel, bool preview)
    {
        // The target's geometry and metadata share one budget with every tool snapshot below.
        // totalBytes separately sums the serialized shape and metadata against the same 8 MiB
        // limit.
        CheckSource(target, db, tr, cancel); var targetBudget = new Budget();
        var before = Capture(target, cancel, targetBudget); var targetMeta = Metadata(target, tr, cancel, targetBudget, true);
        var tools = new List<(TV.Region, Geometry, JsonElement)>(); var ownedClones = new List<TV.Region>(); TV.Region? preview_ = null;
        long totalBytes = JsonSerializer.SerializeToUtf8Bytes(before.Shape, Wire.Json).Length + JsonSerializer.SerializeToUtf8Bytes(targetMeta, Wire.Json).Length;
        // The finally block disposes the preview clone and all tool clones on every exit,
        // including any failed check.
        try {
        foreach (var handle in edit.ToolHandles)
        {
            cancel(); var tool=readTool(handle); Exact(tool);
            // Each tool must be committed, in the same database, under the same owner block as the
            // target, and distinct from the target.
            Need(!tool.ObjectId.IsNull&&tool.Database==db&&tool.OwnerId==target.OwnerId&&tool.ObjectId!=target.ObjectId,
                "Tools must be distinct committed Regions in the target's ordinary native space.","OUT_OF_SCOPE");
            var geometry = Capture(tool, cancel, targetBudget);
            // Tools are compared without orientation, so a coplanar tool with the opposite normal
            // is accepted as an operand.
            Need(SamePlane(before.Plane, geometry.Plane, false), "Native Region operands are not coplanar; no projection was performed.", "NONCOPLANAR_REGIONS");
            var meta = Metadata(tool, tr, cancel, targetBudget, false);
            totalBytes += JsonSerializer.SerializeToUtf8Bytes(geometry.Shape, Wire.Json).Length
                + JsonSerializer.SerializeToUtf8Bytes(meta, Wire.Json).Length;
            Need(totalBytes <= SnapshotByteBudget, "Selected Region/tool snapshots exceed the actual aggregate 8 MiB serialized-byte budget.", "RESPONSE_LIMIT_EXCEEDED");
            tools.Add((tool, geometry, meta));
            // The Boolean consumes clones, not the committed tools. A clone must come back without
            // a database id, proving that it is detached.
            var clone = (TV.Region)tool.Clone(); ownedClones.Add(clone);
            Need(clone.ObjectId.IsNull, "Native tool clone did not detach its database identity.", "OBJECT_IDENTITY_MISMATCH");
        }
        // The operator name is mapped only after every tool has been validated and cloned, and any
        // other string throws INVALID_ARGUMENT.
        var op = edit.Operator switch { "union" => TV.BooleanOperationType.BoolUnite, "intersection" => TV.BooleanOperationType.BoolIntersect, "subtract" => TV.BooleanOperationType.BoolSubtract, _ => throw new DomainException("INVALID_ARGUMENT", "Unknown Region Boolean operator.") };
        if (preview) { preview_ = (TV.Region)target.Clone(); Need(preview_.ObjectId.IsNull, "Region preview target must be detached.", "OBJECT_IDENTITY_MISMATCH"); }
        var destination = preview_ ?? target; Geometry after = before;
        // Operations are applied in ToolHandles order, one clone at a time. For example, subtract
        // with tools A then B computes (target − A) − B. Each intermediate result must keep the
        // target's oriented plane.
        foreach (var clone in ownedClones)
        {
            cancel();
            destination.BooleanOperation(op, clone);
            after = Capture(destination, cancel, new());
            Need(SamePlane(before.Plane, after.Plane, true), "Native Region Boolean changed the target's geometric plane/orientation.", "REGION_PLANE_MISMATCH");
        }
        // The target's metadata is re-read and must match the earlier snapshot byte for byte, in
        // both preview and apply modes.
        Need(targetMeta.GetRawText() == Metadata(target, tr, cancel, new(), true).GetRawText(), "Native Region Boolean changed target identity, owner or stored metadata/appearance.", "OBJECT_IDENTITY_MISMATCH");
        // In preview mode, the committed target's shape must still be equivalent to its captured
        // shape.
        if (preview) Need(ModelParameterSnapshot.Equivalent(before.Shape, Capture(target, cancel, new()).Shape), "Detached Region preview changed its committed source.", "BOOLEAN_SOURCE_CHANGED");
        foreach (var (tool, geometry, meta) in tools)
        {
            // Every committed tool is recaptured and must match its earlier shape and metadata
            // snapshots.
            cancel(); Need(ModelParameterSnapshot.Equivalent(geometry.Shape, Capture(tool, cancel, new()).Shape) && meta.GetRawText() == Metadata(tool, tr, cancel, new(), false).GetRawText(), "Native Region Boolean changed a read-only committed tool.", "BOOLEAN_SOURCE_CHANGED");
        }
        // With no tool handles, after stays equal to before, so both areas are the same.
        return new(before.Area, after.Area, after.Plane, after.Topology);
        }
        finally { preview_?.Dispose(); foreach (var clone in ownedClones) clone.Dispose(); }
    }

    /// <summary>
    /// Cancellation is rethrown. Domain failures become "code: message" text, and any other
    /// exception is reported by its type name only.
    /// </summary>
    internal static (object? Diagnostic, string? Error) TryRead(TV.Region region, Action cancel)
    { try { var geometry = Capture(region, cancel, new()); return (new { scope = "native_planar_region_brep", plane = geometry.Plane, perimeter = geometry.Perimeter, topology = geometry.Topology }, null); }
        catch (OperationCanceledException) { throw; } catch (DomainException error) { return (null, error.Error.code + ": " + error.Error.message); } catch (Exception error) { return (null, "Native Region Boolean geometry unavailable: " + error.GetType().Name); } }

    /// <summary>
    /// Area and normal are always read directly from the Region, so they appear even when the
    /// Boolean geometry diagnostic is unavailable.
    /// </summary>
    internal static object Read(TV.Region region, Action cancel) { var state = TryRead(region, cancel); return new { area = Number(region.Area), normal = Vector(region.Normal), boolean_geometry = state.Diagnostic, boolean_geometry_unavailable_reason = state.Error }; }
    /// <summary>
    /// The counter starts at 2048 bytes, and each added value costs its serialized size plus one
    /// byte. For example, a value serializing to 99 bytes adds 100, and the first addition that
    /// pushes the total past 8,388,608 throws.
    /// </summary>
    private sealed class Budget
    {
        private long bytes = 2048;
        internal void Add(object? value) { bytes += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1; Need(bytes <= SnapshotByteBudget, "Native Region snapshots exceed the actual 8 MiB serialized-byte budget; no Region/face/edge count was truncated.", "RESPONSE_LIMIT_EXCEEDED"); }
    }
}

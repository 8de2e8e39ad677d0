/*
 * Applies a transform that is expressed in an explicit sketch plane to independent native curves,
 * and refuses any curve whose actual geometry does not lie in that plane. Each edit is rehearsed
 * first on detached copies to get the expected geometry and xdata. The curve is then transformed
 * in place and checked against those expectations. State records pair snapshots of the core curve
 * data with the owned metadata. They are captured before an apply and compared again afterwards,
 * inside the same transaction or after commit, to prove that originals and committed results kept
 * their observed state.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// Conservative explicit-plane transformation of native curves. Plane preparation
/// and appearance reuse the established route; independent curve geometry and
/// all existing native identity/display/owned data are retained.
internal static class CadPlaneCurveTransforms394
{
    /// <summary>
    /// DoesNotReturnIf lets the compiler treat the condition as true after the call. A failure
    /// throws DomainException with the given code, which defaults to the generic mismatch code.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool valid, string message, string code = "NATIVE_PLANE_TRANSFORM_MISMATCH") { if (!valid) throw new DomainException(code, message); }
    /// <summary>
    /// Equality means identical serialized text under Wire.Json, so two doubles that differ only in
    /// their last digit count as different.
    /// </summary>
    private static bool Exact(object a, object b) => JsonSerializer.Serialize(a, Wire.Json) == JsonSerializer.Serialize(b, Wire.Json);
    internal static SketchPlaneSpec? Frame(EditSpec edit) => PlaneCurveTransforms394.Frame(edit);
    /// <summary>
    /// Gathers every edit that names the handle and returns null when none of them declares a
    /// frame. Otherwise every matching edit must either be a PropertiesSpec or carry a frame equal
    /// to the first one. For example, a framed transform plus a colour edit passes, while a framed
    /// transform plus an unframed move throws INVALID_OPERATION_ORDER.
    /// </summary>
    internal static SketchPlaneSpec? Frame(EditSpec[] operations, string handle)
    {
        var matches = operations.Where(edit => edit.Handles.Contains(handle)).ToArray();
        var frames = matches.Where(edit => Frame(edit) is not null).ToArray();
        if (frames.Length == 0) return null;
        var frame = Frame(frames[0])!;
        Need(matches.All(edit => edit is PropertiesSpec || Frame(edit) == frame), "A plane-transform target may share only transforms in the same explicit frame and appearance edits; use separate requests for other geometry routes or legacy transforms.", "INVALID_OPERATION_ORDER");
        return frame;
    }
    /// <summary>
    /// Exact type equality is used, so a subclass of a supported type is rejected.
    /// </summary>
    private static bool Supported(Type type) => type == typeof(Line) || type == typeof(Circle) || type == typeof(Arc) || type == typeof(Ellipse) || type == typeof(Spline) || type == typeof(Polyline);
    internal static Matrix3d Matrix(EditSpec edit)
    {
        // An edit without a frame is rejected here rather than falling back to world coordinates.
        var m = DrawingWorkplaneNative.Matrix(Frame(edit) ?? throw new DomainException("INVALID_ARGUMENT", "Use an explicit workplane."));
        // Conjugates the frame-free transform by the plane matrix: points go through the inverse
        // of m, take the edit's transform, and are mapped back by m.
        return m * CadModifier.Matrix(PlaneCurveTransforms394.WithoutFrame(edit)) * m.Inverse();
    }
    /// <summary>
    /// Each helper funnels every coordinate through U first, so NaN, infinite or values above 1e9
    /// fail before any plane test runs.
    /// </summary>
    internal static void Check(Entity entity, SketchPlaneSpec frame, Action cancel)
    {
        Need(Supported(entity.GetType()), "Explicit-plane transformations support exact independent native Line/Circle/Arc/Ellipse/Spline/Polyline; blocks, annotations and bodies retain their owning routes.", "UNSUPPORTED_ENTITY_TYPE");
        var normal = DrawingWorkplane.Normal(frame); var n = new Vector3d(normal.X, normal.Y, normal.Z);
        cancel();
        // Signed distance from the plane is (p - origin)·n. With origin z=0 and n=(0,0,1), a point
        // at z=2e-7 fails the 1e-7 tolerance.
        void P(Point3d p) { U(p.X); U(p.Y); U(p.Z); Need(Math.Abs((p - new Point3d(frame.Origin.X, frame.Origin.Y, frame.Origin.Z)).DotProduct(n)) <= 1e-7, "The actual curve does not belong to the declared plane; no projection is performed.", "PLANAR_GEOMETRY_REQUIRED"); }
        // Requires a unit vector within 1e-10. When oriented, the vector must be parallel to n,
        // and because |dot| is compared with 1 both +n and -n pass, so a reversed normal is kept.
        void V(Vector3d v, bool oriented = true) { U(v.X); U(v.Y); U(v.Z); Need(Math.Abs(v.Length - 1.0) <= 1e-10, "A native unit normal is required.", "INVALID_GEOMETRY"); if (oriented) Need(v.CrossProduct(n).Length <= 1e-10 && Math.Abs(Math.Abs(v.DotProduct(n)) - 1.0) <= 1e-10, "The actual native normal is not parallel to the declared plane; reflected normal direction is retained.", "PLANAR_GEOMETRY_REQUIRED"); }
        // Thickness must be zero within 1e-9, since any extrusion would leave the plane.
        void Zero(double value) { U(value); Need(Math.Abs(value) <= 1e-9, "Zero-thickness independent curve placement is required.", "OUT_OF_SCOPE"); }
        switch (entity)
        {
            // A line's normal is only checked for unit length, because its two endpoints already
            // fix its placement. Its length must be at least 1e-9.
            case Line l: P(l.StartPoint); P(l.EndPoint); V(l.Normal, false); Zero(l.Thickness); U(l.StartPoint.DistanceTo(l.EndPoint), true); break;
            case Circle c: P(c.Center); V(c.Normal); Zero(c.Thickness); U(c.Radius, true); break;
            case Arc a: P(a.Center); P(a.StartPoint); P(a.EndPoint); V(a.Normal); Zero(a.Thickness); U(a.Radius, true); break;
            case Ellipse e:
                var g = CadEllipseReader.Read(e, cancel);
                // Reads the ellipse through CadEllipseReader. Besides the centre and end points,
                // both full axes must have a plane-normal component of at most 1e-7.
                P(new(g.center[0], g.center[1], g.center[2])); P(new(g.start_point[0], g.start_point[1], g.start_point[2])); P(new(g.end_point[0], g.end_point[1], g.end_point[2])); V(e.Normal); Need(Math.Abs(e.MajorAxis.DotProduct(n)) <= 1e-7 && Math.Abs(e.MinorAxis.DotProduct(n)) <= 1e-7, "The complete native ellipse axes must lie in the declared plane.", "PLANAR_GEOMETRY_REQUIRED");
                break;
            case Spline s:
                var geometry = CadSplineReader.Read(s, cancel);
                Need(geometry.planar, "The complete clamped native Spline must be planar.", "PLANAR_GEOMETRY_REQUIRED");
                // A closed spline must repeat its first control point as its last one.
                Need(!geometry.closed || geometry.control_points[0].SequenceEqual(geometry.control_points[^1]), "Closed Spline placement retains the established repeated endpoint representation.", "UNSUPPORTED_SPLINE");
                foreach (var point in geometry.control_points) { cancel(); P(new Point3d(point[0], point[1], point[2])); }
                P(new Point3d(geometry.start_point[0], geometry.start_point[1], geometry.start_point[2])); P(new Point3d(geometry.end_point[0], geometry.end_point[1], geometry.end_point[2]));
                break;
            case Polyline p:
                Need(p.NumberOfVertices >= 2, "Polyline requires at least two native vertices.", "INVALID_GEOMETRY");
                V(p.Normal); Zero(p.Thickness); U(p.Elevation); U(p.ConstantWidth);
                // Each vertex is tested for membership in the plane, and its bulge and widths must
                // be finite and within range.
                for (int i = 0; i < p.NumberOfVertices; ++i) { cancel(); P(p.GetPoint3dAt(i)); U(p.GetBulgeAt(i)); U(p.GetStartWidthAt(i)); U(p.GetEndWidthAt(i)); }
                break;
        }
        CadContourBudget344.Geometry(entity, cancel);
    }
    /// <summary>
    /// Owned is null for a curve without an ObjectId, because owned metadata is only read from
    /// database-resident entities.
    /// </summary>
    internal sealed record State(CadContourBudget344.SourceState Core, JsonElement? Owned);
    private static State Capture(Entity entity, Transaction tr, Action cancel)
    {
        var core = CadContourBudget344.Source(entity, cancel);
        var owned = entity.ObjectId.IsNull ? (JsonElement?)null : CadAnnotationMirrorEditor340.Metadata(entity, tr, cancel);
        // The budget is checked on the combined snapshot, so a large owned payload counts together
        // with the core data.
        CadContourBudget344.Check(new { core, owned }, cancel);
        return new(core, owned);
    }
    internal static void CheckSource(Entity source, SketchPlaneSpec frame, Database db, Transaction tr, Action cancel)
    {
        // The Capture call here is made only for its budget and read checks; its snapshot is
        // discarded.
        Check(source, frame, cancel); CadIndependentCurve.Require(source, db, tr, cancel); Need(source.Annotative != AnnotativeStates.True, "Native annotation contexts require their owning route.", "UNSUPPORTED_CURVE_DEPENDENCIES"); Capture(source, tr, cancel);
    }
    /// <summary>
    /// Compares structure recursively. Objects need the same property count with matching names,
    /// and arrays need the same length. Numbers use BlockMoveGeometry.Close instead of exact text,
    /// so rounding introduced by TransformBy does not fail. Every other scalar must match its raw
    /// text.
    /// </summary>
    private static bool Shape(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        if (a.ValueKind == JsonValueKind.Object) return a.EnumerateObject().Count() == b.EnumerateObject().Count() && a.EnumerateObject().All(p => b.TryGetProperty(p.Name, out var q) && Shape(p.Value, q));
        if (a.ValueKind == JsonValueKind.Array) return a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(pair => Shape(pair.First, pair.Second));
        return a.ValueKind != JsonValueKind.Number ? a.GetRawText() == b.GetRawText() : BlockMoveGeometry.Close(a.GetDouble(), b.GetDouble());
    }
    /// <summary>
    /// Drops the xdata property so the root comparison ignores it. Xdata is compared separately
    /// against its transformed expectation.
    /// </summary>
    private static JsonElement Root(JsonElement metadata) => Wire.Element(metadata.EnumerateObject().Where(p => p.Name != "xdata").ToDictionary(p => p.Name, p => (Object)p.Value.Clone(), StringComparer.Ordinal));
    private static void VerifyRetained(Entity source, State before, Transaction tr, Action cancel)
    {
        var now = Capture(source, tr, cancel);
        Need(Exact(before.Core, now.Core) && Exact(before.Owned!, now.Owned!), "Independent native preparation/copy changed an original curve's observed geometry, root, display or owned data.", "NATIVE_PLANE_TRANSFORM_SOURCE_CHANGED");
    }
    /// <summary>
    /// Order matters. The source is checked and snapshotted, and then two detached copies rehearse
    /// the transform. The source is verified untouched before it is changed for real, and the final
    /// check compares it with the rehearsal.
    /// </summary>
    internal static void Transform(Entity source, EditSpec edit, Transaction tr, Action cancel)
    {
        var frame = Frame(edit) ?? throw new DomainException("INVALID_ARGUMENT", "Use the declared plane.");
        Check(source, frame, cancel); var before = Capture(source, tr, cancel); var matrix = Matrix(edit);
        JsonElement expectedXdata, expectedGeometry;
        // A separate copy isolates XDataTransformBy, so the expected xdata does not depend on
        // whether TransformBy also moves xdata.
        using (var preparedX = CadContourBudget344.Detached(source)) { cancel(); preparedX.XDataTransformBy(matrix); expectedXdata = CadContourBudget344.Source(preparedX, cancel).Metadata.GetProperty("xdata").Clone(); }
        // The transformed rehearsal must itself pass the plane check; its geometry becomes the
        // tolerance target.
        using (var prepared = CadContourBudget344.Detached(source)) { cancel(); prepared.TransformBy(matrix); Check(prepared, frame, cancel); expectedGeometry = CadContourBudget344.Source(prepared, cancel).Geometry.Clone(); }
        VerifyRetained(source, before, tr, cancel);
        cancel(); source.TransformBy(matrix);
        var appliedXdata = CadContourBudget344.Source(source, cancel).Metadata.GetProperty("xdata");
        // If TransformBy already moved the xdata, the applied xdata equals the expectation and
        // nothing more is done. If the xdata is still byte-identical to the original, it is
        // transformed explicitly. When the expected xdata equals the original, the first test is
        // false and the xdata is left alone.
        if (!Exact(appliedXdata, expectedXdata) && Exact(appliedXdata, before.Core.Metadata.GetProperty("xdata"))) source.XDataTransformBy(matrix);
        // Only database-resident entities are flagged for redraw; detached copies have no
        // ObjectId.
        if (!source.ObjectId.IsNull) source.RecordGraphicsModified(true);
        cancel(); Check(source, frame, cancel); var after = Capture(source, tr, cancel);
        // Geometry is compared with tolerance, while display, root metadata, xdata and owned data
        // must match exactly.
        Need(Shape(expectedGeometry, after.Core.Geometry) && Exact(before.Core.Display, after.Core.Display) && Exact(Root(before.Core.Metadata), Root(after.Core.Metadata)) && Exact(expectedXdata, after.Core.Metadata.GetProperty("xdata")) && Exact(before.Owned!, after.Owned!), "Native transform differs from its complete independent native definition or changed retained identity/display/owned data.", "NATIVE_PLANE_TRANSFORM_MISMATCH");
    }
    /// <summary>
    /// Plain DBPoint objects and construction curves are skipped by the capture routines below,
    /// leaving them to their own routes.
    /// </summary>
    private static bool SeparatePlacementOwner(DBObject value) => value.GetType() == typeof(DBPoint) || value is Entity e && CadConstructionCurve443.Is(e);
    internal sealed record Saved(ObjectId Id, SketchPlaneSpec Frame, State Before);
    /// <summary>
    /// Snapshots each resolved source that has a frame, and each snapshot is charged to one shared
    /// inventory budget. Frame can still throw here when framed and unframed edits are mixed on one
    /// handle.
    /// </summary>
    internal static Saved[] CaptureSources(ModifyArguments args, CadModifier.Resolved resolved, Transaction tr, Action cancel)
    {
        List<Saved> saved = []; var budget = new ModelInventoryBudget(cancel);
        foreach (var source in resolved.Sources)
        {
            if (SeparatePlacementOwner(tr.GetObject(source.Value, OpenMode.ForRead))) continue;
            var frame = Frame(args.Operations, source.Key); if (frame is null) continue;
            var before = Capture((Entity)tr.GetObject(source.Value, OpenMode.ForRead), tr, cancel); budget.Add(before); saved.Add(new(source.Value, frame, before));
        }
        return saved.ToArray();
    }
    internal static void VerifySources(Saved[] sources, Transaction tr, Action cancel)
    {
        foreach (var item in sources) { cancel(); VerifyRetained((Entity)tr.GetObject(item.Id, OpenMode.ForRead), item.Before, tr, cancel); }
    }
    /// <summary>
    /// Collects the distinct handles from all operations, minus erased ones, and adds every created
    /// copy under the frame of the operation that created it. The dictionary keeps one entry per
    /// handle, and a later copy entry overwrites an earlier one.
    /// </summary>
    internal static Saved[] CaptureCommitted(ModifyArguments args, ModifiedEntities result, Database db, Transaction tr, Action cancel)
    {
        Dictionary<string, SketchPlaneSpec> affected = new(StringComparer.Ordinal);
        foreach (var handle in args.Operations.SelectMany(edit => edit.Handles).Distinct(StringComparer.Ordinal))
            if (!result.erased.Any(reference => reference.handle == handle) && !SeparatePlacementOwner(tr.GetObject(CadStructureWriter.Find(db, handle), OpenMode.ForRead)) && Frame(args.Operations, handle) is { } target) affected[handle] = target;
        foreach (var copy in result.copies)
            if (!SeparatePlacementOwner(tr.GetObject(CadStructureWriter.Find(db, copy.created.handle), OpenMode.ForRead)) && Frame(args.Operations[copy.operation_index]) is { } target) affected[copy.created.handle] = target;
        List<Saved> saved = []; var budget = new ModelInventoryBudget(cancel);
        foreach (var item in affected)
        {
            // Each committed result must pass the plane check before it is snapshotted.
            cancel(); var id = CadStructureWriter.Find(db, item.Key); var e = (Entity)tr.GetObject(id, OpenMode.ForRead); Check(e, item.Value, cancel);
            var before = Capture(e, tr, cancel); budget.Add(before); saved.Add(new(id, item.Value, before));
        }
        return saved.ToArray();
    }
    internal static void VerifyCommitted(Saved[] sources, Database db, Action cancel)
    {
        // Opens its own transaction because it runs after the applying transaction has committed.
        using var tr = db.TransactionManager.StartTransaction();
        // The id must still refer to a live, unerased object before it is reopened. The comparison
        // is exact, so any drift since capture fails.
        foreach (var item in sources) { cancel(); Need(!item.Id.IsNull && item.Id.IsValid && !item.Id.IsErased && !item.Id.IsEffectivelyErased, "Committed curve root is unavailable.", "NATIVE_PLANE_TRANSFORM_MISMATCH"); var e = (Entity)tr.GetObject(item.Id, OpenMode.ForRead); Check(e, item.Frame, cancel); var now = Capture(e, tr, cancel); Need(Exact(item.Before.Core, now.Core) && Exact(item.Before.Owned!, now.Owned!), "Committed native curve geometry/root/display/owned data changed after the observed apply.", "NATIVE_PLANE_TRANSFORM_MISMATCH"); }
    }
    /// <summary>
    /// With positive set, the value must also be at least 1e-9. For example, a radius of 0 or -5
    /// fails, while 1e-9 passes.
    /// </summary>
    internal static void U(double value, bool positive = false) => Need(double.IsFinite(value) && Math.Abs(value) <= 1e9 && (!positive || value >= 1e-9), "Native curve geometry is nonfinite, excessive or degenerate.", "INVALID_GEOMETRY");
    /// <summary>
    /// Copies through a detached curve that takes the same checked plane transform as a direct
    /// edit, then joins the requested space; the original must keep its observed state.
    /// </summary>
    internal static Entity Copy(Entity source, EditSpec operation, ObjectId targetOwner, Transaction tr, Action cancel)
    {
        var frame = Frame(operation) ?? throw new DomainException("INVALID_ARGUMENT", "Use the declared plane.");
        Check(source, frame, cancel); var before = Capture(source, tr, cancel);
        // The copy stays detached during Transform, so its owned snapshot is null and only core
        // data is compared.
        var copy = CadContourBudget344.Detached(source);
        try
        {
            Transform(copy, operation, tr, cancel);
            var owner = (BlockTableRecord)tr.GetObject(targetOwner, OpenMode.ForWrite);
            cancel(); owner.AppendEntity(copy); tr.AddNewlyCreatedDBObject(copy, true);
        }
        catch { if (copy.ObjectId.IsNull) copy.Dispose(); throw; }
        // Confirms that copying left the original's observed state unchanged.
        VerifyRetained(source, before, tr, cancel);
        Check(copy, frame, cancel);
        // The appended copy must land in the requested owner and keep the source's exact type.
        Need(copy.OwnerId == targetOwner && copy.GetType() == source.GetType(), "Native plane-curve copy has a different type or requested space owner.");
        return copy;
    }
}

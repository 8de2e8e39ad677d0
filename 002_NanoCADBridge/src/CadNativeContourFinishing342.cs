/*
 * Validates and performs native trim, split and extend edits on one ordinary Line, Arc, Circle,
 * Polyline, Ellipse or Spline, and builds a read-only trim preview. Preview and Apply both start
 * with Prepare, which checks the source against its expected curve token and selected plane,
 * snapshots the source and every boundary as JSON shape, display and owned-metadata records, and
 * computes cut parameters or retained sample points. Split produces detached pieces that are
 * checked before any is appended. Apply then either extends the source in place or appends the
 * kept pieces and may erase the source, re-snapshotting the read-only curves between stages. Byte
 * budgets cap snapshots, previews and results, and the cancel callback is polled inside every
 * loop.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Exception = System.Exception;
using Point3d = Teigha.Geometry.Point3d;
using Vector3d = Teigha.Geometry.Vector3d;
using Tolerance = Teigha.Geometry.Tolerance;

namespace NanoCADBridge;

/// <summary>Native exact finishing of one unclassified ordinary Line/Arc/Circle/Polyline/Ellipse/Spline.</summary>
internal static partial class CadNativeContourFinishing342
{
    /// <summary>
    /// Point on the plane plus a unit normal; a null PlaneValue is used for a Line source with no
    /// declared workplane, so every plane check is skipped for it.
    /// </summary>
    private sealed record PlaneValue(Point3d Point, Vector3d Normal);
    /// <summary>
    /// One curve's observed state; Shape, Display and Metadata are later compared by raw JSON text
    /// to detect any change.
    /// </summary>
    private sealed record State(JsonElement Shape, JsonElement Display, JsonElement Metadata, PlaneValue? Plane);
    /// <summary>
    /// Cuts holds either trim parameters computed from the boundaries or the caller's split
    /// parameters; RetainedPoints is filled only for extend_curve; BoundaryStates is index-aligned
    /// with Boundaries.
    /// </summary>
    private sealed record Plan(Curve Source, State Before, Curve[] Boundaries, State[] BoundaryStates, double[] Cuts,
        Point3d? Pick, Point3d[] RetainedPoints, string[] Warnings, int? ExpectedKeptPieces);
    /// <summary>
    /// Owned lists every detached piece, including the removed one, so all of them can be disposed;
    /// Kept and Shapes are index-aligned.
    /// </summary>
    private sealed record Generated(Entity[] Owned, Curve[] Kept, JsonElement[] Shapes, JsonElement? RemovedShape,
        Point3d[] CutPoints);

    /// <summary>
    /// Collects warning strings with ordinal de-duplication and a 16384-byte UTF-8 cap on their
    /// total size.
    /// </summary>
    private sealed class Notices
    {
        private long bytes; private bool omitted;
        private readonly List<string> items = new();
        private readonly HashSet<string> seen = new(StringComparer.Ordinal);
        internal void Add(string value)
        {
            // A repeated notice is dropped before its size is charged, so duplicates never consume
            // the cap.
            if (seen.Contains(value)) return;
            int n = Encoding.UTF8.GetByteCount(value);
            // An over-cap notice is discarded and flags the overflow; a later shorter notice can
            // still fit. For example, with 16000 bytes used, a 500-byte notice is dropped but a
            // 300-byte one is kept.
            if (bytes + n > 16384) { omitted = true; return; }
            bytes += n; seen.Add(value); items.Add(value);
        }
        /// <summary>
        /// The limit notice is appended only at read time and is not charged against the cap.
        /// </summary>
        internal string[] Read() => omitted ? [.. items, "NATIVE_FINISHING_NOTICE_LIMIT: Further diagnostic details exceeded16KiB; no curve data or returned piece was truncated."] : [.. items];
    }
    /// <summary>
    /// Running serialized-size counter that throws RESPONSE_LIMIT_EXCEEDED once the total passes
    /// 8_388_608 bytes (8 MiB), polling cancellation on each charge.
    /// </summary>
    private sealed class Budget
    {
        /// <summary>
        /// The counter starts at 2 rather than 0, and Finish(2, ...) resets to that same starting
        /// value.
        /// </summary>
        private readonly Action cancel; private long bytes = 2;
        internal Budget(Action check) { cancel = check; }
        internal long Mark => bytes;
        internal void Add(object value)
        {
            // Each value costs its UTF-8 JSON length plus one byte; for example, the string "A1"
            // serializes to 4 bytes and is charged 5.
            cancel(); bytes += System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1;
            Need(bytes <= 8_388_608, "Native finishing inventory exceeds the actual8MiB serialized snapshot budget.", "RESPONSE_LIMIT_EXCEEDED");
        }
        /// <summary>
        /// Discards every charge made since mark and re-charges the assembled value once, so nested
        /// parts counted during collection are not counted twice, and then returns that value as a
        /// JsonElement.
        /// </summary>
        internal JsonElement Finish(long mark, object value)
        {
            bytes = mark; Add(value); return Wire.Element(value);
        }
    }
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call, which
    /// is why later code can rely on checked non-null values.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool valid, string message, string code = "OUT_OF_SCOPE")
    { if (!valid) throw new DomainException(code, message); }
    /// <summary>
    /// A null ObjectId maps to null; any other id maps to its handle text normalized by
    /// Validation.NormalizeHandle.
    /// </summary>
    private static string Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Equality is by exact raw JSON text, so property order and number formatting must match,
    /// which holds when both sides come from the same serializer path.
    /// </summary>
    private static bool Same(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    private static double Finite(double value)
    { Need(double.IsFinite(value), "Native curve reports a nonfinite value.", "INVALID_GEOMETRY"); return value; }
    private static Point3d Point(Point3 p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Point equality uses the global EqualPoint tolerance, not exact coordinates.
    /// </summary>
    private static bool Near(Point3d a, Point3d b) => a.DistanceTo(b) <= Tolerance.Global.EqualPoint;
    /// <summary>
    /// Signed distance from the plane along the unit normal, compared with EqualPoint.
    /// </summary>
    private static bool InPlane(PlaneValue plane, Point3d point)
        => Math.Abs((point - plane.Point).DotProduct(plane.Normal)) <= Tolerance.Global.EqualPoint;
    /// <summary>
    /// Exact type equality, so any subclass of these curve types is rejected.
    /// </summary>
    private static bool Supported(Type type) => type == typeof(Line) || type == typeof(Arc)
        || type == typeof(Circle) || type == typeof(Polyline) || type == typeof(Ellipse) || type == typeof(Spline);
    /// <summary>
    /// Returns the curve's own native plane, or null for a Line.
    /// </summary>
    private static PlaneValue Plane(Curve curve, Action cancel)
    {
        cancel();
        if (curve.GetType() == typeof(Line)) return null;
        using Plane plane = curve.GetPlane();
        Need(plane != null, "Native curved source has no available plane.", "CURVE_PLANE_UNAVAILABLE");
        // Rejects a zero or non-finite normal before it is normalized.
        Vector3d n = plane.Normal; Need(double.IsFinite(n.Length) && n.Length > 0, "Native curve plane normal is invalid.", "INVALID_GEOMETRY");
        return new PlaneValue(plane.PointOnPlane, n.GetNormal());
    }
    /// <summary>
    /// Checks the endpoints against the expected plane; a curve with its own plane must also have a
    /// parallel normal (either direction passes the cross-product test) and a plane point lying in
    /// the expected plane.
    /// </summary>
    private static void SamePlane(Curve curve, PlaneValue expected, Action cancel)
    {
        cancel();
        Need(InPlane(expected, curve.StartPoint) && InPlane(expected, curve.EndPoint),
            "Native curve endpoints lie outside the selected source plane.", "CURVE_PLANE_MISMATCH");
        PlaneValue actual = Plane(curve, cancel);
        if (actual != null)
        {
            Vector3d cross = actual.Normal.CrossProduct(expected.Normal);
            Need(cross.Length <= Tolerance.Global.EqualVector && InPlane(expected, actual.Point),
                "Native curve plane differs from the selected source plane.", "CURVE_PLANE_MISMATCH");
        }
    }
    /// <summary>
    /// With no declared workplane the source's own plane is used (null for a Line); otherwise the
    /// workplane is built from its origin and normal and the source must already lie in it.
    /// </summary>
    private static PlaneValue SelectedPlane(Curve source, SketchPlaneSpec frame, Action cancel)
    {
        if (frame == null) return Plane(source, cancel);
        Point3 normal = DrawingWorkplane.Normal(frame);
        PlaneValue value = new(Point(frame.Origin), new Vector3d(normal.X, normal.Y, normal.Z).GetNormal());
        SamePlane(source, value, cancel);
        return value;
    }
    /// <summary>
    /// Display state is the layer handle plus the entity's stored properties, compared later as raw
    /// JSON.
    /// </summary>
    private static JsonElement Display(Entity source) => Wire.Element(new
    {
        layer = Id(source.LayerId),
        properties = EntityAdapter.StoredProperties(source)
    });
    /// <summary>
    /// Builds a comparable snapshot of a live database-resident curve; notices is optional and only
    /// receives unverified-owned-object warnings.
    /// </summary>
    private static State Snapshot(Curve source, Database db, Transaction tr, Action cancel, Notices notices = null)
    {
        cancel();
        // The curve must belong to db, be resident, valid and not erased, and be of an exact
        // supported type.
        Need(source.Database == db && !source.ObjectId.IsNull && source.ObjectId.IsValid
            && !source.ObjectId.IsErased && !source.ObjectId.IsEffectivelyErased && Supported(source.GetType()),
            "Requires exact live resident ordinary native curve.", "UNSUPPORTED_ENTITY_TYPE");
        // Each snapshot gets a fresh budget, so the 8 MiB cap applies to one curve at a time.
        Budget budget = new(cancel);
        JsonElement shape = CadNativeCurveInspection342.Shape(source, cancel);
        budget.Add(shape);
        JsonElement display = Display(source);
        budget.Add(display);
        JsonElement meta = Metadata(source, tr, cancel, budget, notices);
        // Re-charges the combined snapshot from the starting value so the final total reflects the
        // assembled object.
        budget.Finish(2, new { Shape = shape, Display = display, Metadata = meta });
        // Plane here is the curve's native plane; Prepare later replaces it with the selected
        // plane.
        return new(shape, display, meta, Plane(source, cancel));
    }
    /// <summary>
    /// Records the source's identity, XData and persistent reactors, then walks its
    /// extension-dictionary tree depth-first and records each owned object's identity, metadata and
    /// readable content.
    /// </summary>
    private static JsonElement Metadata(Curve source, Transaction tr, Action cancel, Budget budget, Notices notices)
    {
        long start = budget.Mark; long accounted = budget.Mark;
        using var xdata = source.XData;
        using (var reactors = source.GetPersistentReactorIds())
        {
            List<string> rs = [];
            // Reactor ids are charged one by one before the record is built, so an oversized
            // reactor list fails before the full record is serialized.
            foreach (ObjectId r in reactors) { cancel(); budget.Add(Id(r)); rs.Add(Id(r)); }
            // Reactor handles are sorted ordinally so two snapshots of an unchanged curve
            // serialize identically regardless of enumeration order.
            object sourceData = new
            {
                Id = Id(source.ObjectId), Owner = Id(source.OwnerId), HasFields = source.HasFields,
                Annotative = source.Annotative.ToString(), Extension = Id(source.ExtensionDictionary),
                XData = xdata == null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, budget.Add, "buffer"),
                Persistent = rs.OrderBy(v => v, StringComparer.Ordinal).ToArray()
            };
            budget.Finish(accounted, sourceData);

            // identities is a separate budget that only counts queued id and owner pairs, capping
            // the walk's queue independently of the content budget.
            Budget identities = new(cancel); Stack<(ObjectId Id, ObjectId Owner)> pending = new(); HashSet<ObjectId> seen = [];
            List<object> entries = [];
            void Queue(ObjectId id, ObjectId owner)
            { identities.Add(new { Id = Id(id), Owner = Id(owner) }); pending.Push((id, owner)); }
            // The walk starts only when the source has an extension dictionary; without one Owned
            // stays empty.
            if (!source.ExtensionDictionary.IsNull) Queue(source.ExtensionDictionary, source.ObjectId);
            while (pending.Count > 0)
            {
                cancel();
                (ObjectId id, ObjectId owner) = pending.Pop();
                // seen.Add returns false for an id already visited, so a repeated or cyclic
                // reference throws instead of looping.
                Need(!id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased && seen.Add(id),
                    "Source owned data has invalid/repeated identity or a cycle.", "INVALID_SOURCE_OWNERSHIP");
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                // Keep database/owner/identity checks immediately after retrieval, before sampling or reading
                // object-dependent XData/reactor/content members.
                Need(obj.Database == source.Database && obj.OwnerId == owner,
                    "Source owned data has wrong document/owner.", "INVALID_SOURCE_OWNERSHIP");
                // Marks where this object's charges start so Finish can replace them with the
                // object's complete content size.
                long ownedMark = budget.Mark;
                using (var ownedData = obj.XData)
                using (var ownedReactors = obj.GetPersistentReactorIds())
                {
                    List<string> ownedRs = [];
                    foreach (ObjectId r in ownedReactors) { cancel(); budget.Add(Id(r)); ownedRs.Add(Id(r)); }
                    var owned = new
                    {
                        Id = Id(obj.ObjectId), Owner = Id(obj.OwnerId), Type = obj.GetType().FullName, HasFields = obj.HasFields,
                        Extension = Id(obj.ExtensionDictionary),
                        XData = ownedData == null ? null : NativeOwnedMetadata.Buffer(ownedData, cancel, budget.Add, "buffer"),
                        Persistent = ownedRs.OrderBy(v => v, StringComparer.Ordinal).ToArray()
                    };
                    object content;
                    // Exact-type tests keep subclasses of DBDictionary or Xrecord in the
                    // unclassified branch.
                    if (obj.GetType() == typeof(DBDictionary) && obj is DBDictionary dictionary)
                    {
                        List<object> rows = []; List<(ObjectId Value, string Key)> children = [];
                        foreach (DBDictionaryEntry e in dictionary)
                        {
                            cancel();
                            Need(!e.Value.IsNull && e.Value.IsValid && !e.Value.IsErased && !e.Value.IsEffectivelyErased,
                                "Source dictionary reference is unavailable.", "INVALID_SOURCE_OWNERSHIP");
                            DBObject child = tr.GetObject(e.Value, OpenMode.ForRead);
                            // Entries that point at objects owned elsewhere are recorded but not
                            // descended into; only directly owned children are walked.
                            bool direct = child.Database == source.Database && child.OwnerId == obj.ObjectId;
                            var row = new { Key = e.Key, Value = Id(e.Value), Owner = Id(child.OwnerId), Type = child.GetType().FullName, Direct = direct };
                            budget.Add(row); rows.Add(row); if (direct) children.Add((e.Value, e.Key));
                        }
                        // Queue directly owned children in reverse key order so the depth-first walk visits them in key order.
                        foreach ((ObjectId child, _) in children.OrderByDescending(v => v.Key, StringComparer.Ordinal)) Queue(child, obj.ObjectId);
                        // TreatElementsAsHard is recorded so a change in hard or soft ownership
                        // also changes the snapshot.
                        content = new { Owned = owned, TreatElementsAsHard = dictionary.TreatElementsAsHard, Entries = rows };
                    }
                    else if (obj.GetType() == typeof(Xrecord) && obj is Xrecord record)
                    {
                        // Xrecord data is recorded through the same buffer encoder as XData,
                        // charging the shared budget as it goes.
                        using var data = record.Data;
                        content = new
                        {
                            Owned = owned, XlateReferences = record.XlateReferences,
                            MergeStyle = record.MergeStyle.ToString(),
                            Data = data == null ? null : NativeOwnedMetadata.Buffer(data, cancel, budget.Add, "buffer")
                        };
                    }
                    else
                    {
                        // Objects of other types contribute only their identity and metadata, and
                        // a warning says so when notices are being collected.
                        content = new { Owned = owned, Kind = "unclassified_read_only" };
                        notices?.Add($"NATIVE_FINISHING_OWNED_DATA_UNVERIFIED: Read-only owned object {Id(obj.ObjectId)} ({obj.GetType().FullName}) has checked observable identity/metadata; internal content is not deeply verified.");
                    }
                    // Each owned object's own extension dictionary is queued, so nested
                    // dictionaries at any depth are visited.
                    if (!obj.ExtensionDictionary.IsNull) Queue(obj.ExtensionDictionary, obj.ObjectId);
                    entries.Add(budget.Finish(ownedMark, content));
                }
            }
            // The final Finish replaces all charges since start with the size of the complete
            // metadata object.
            return budget.Finish(start, new { Source = sourceData, Owned = entries });
        }
    }
    /// <summary>
    /// Rejects in-place edits or source erasure when the source has dependencies this route does
    /// not carry across.
    /// </summary>
    private static void MutationOwnership(Curve source, NativeContourFinishingSpec342 edit, Database db, Transaction tr, Action cancel)
    {
        using var reactors = source.GetPersistentReactorIds();
        // Fields, persistent reactors or an annotative state of True all block mutation.
        Need(!source.HasFields && reactors.Count == 0 && source.Annotative != AnnotativeStates.True,
            "Source mutation/replacement requires its independent curve route; fields/reactors/annotation contexts need their owning adapter.",
            "UNSUPPORTED_CURVE_DEPENDENCIES");
        // Erasing the source would lose any extension dictionary or non-empty XData, so both must
        // be absent; when the source is kept and has an extension dictionary, it is passed to
        // NativeOwnedMetadata.Capture instead.
        if (edit.EraseSource)
        {
            using var data = source.XData;
            Need(source.ExtensionDictionary.IsNull && (data == null || data.AsArray().Length == 0),
                "Source replacement would discard owned/application metadata; retain the source with native split-copy or use its owning adapter.",
                "UNSUPPORTED_CURVE_DEPENDENCIES");
        }
        else if (!source.ExtensionDictionary.IsNull)
            NativeOwnedMetadata.Capture(source, tr, cancel, false, null);
        // Assembly names are compared case-insensitively; the native model check runs only when
        // both named assemblies are already loaded.
        HashSet<string> assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes")) CheckNativeOwner(source, db, tr, cancel);
    }
    // Not inlined, so the native model types are only touched when mapimgd and MapiBaseTypes are already loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CheckNativeOwner(Curve source, Database db, Transaction tr, Action cancel)
    {
        // The active host document must be this database, and a saved drawing's full path must
        // match the native document path, ignoring case.
        var document = McDocument.ActiveDocument;
        Need(HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database == db
            && document != null
            && (string.IsNullOrEmpty(db.Filename) || string.Equals(Path.GetFullPath(db.Filename),
                Path.GetFullPath(document.Path), StringComparison.OrdinalIgnoreCase)),
            "Cannot establish this source's exact native document.", "DOCUMENT_CONTEXT_MISMATCH");
        // Maps the source handle into the native document; a null result means there is no native
        // object to check, so the method returns.
        McObjectId sourceId = McObjectId.FromHandle(source.Handle.Value, document.ID);
        if (sourceId.IsNull) return;
        // A source that is itself a history item belongs to a model feature and is rejected.
        Need(sourceId.GetObjectOfType<HistoryItem>() == null, "Curve belongs to native feature history; use its model/sketch route.", "UNSUPPORTED_CURVE_DEPENDENCIES");
        // Scans model space only; the inventory budget caps how much is enumerated.
        ObjectId modelSpace = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        Budget inventory = new(cancel);
        var entities = (BlockTableRecord)tr.GetObject(modelSpace, OpenMode.ForRead);
        foreach (ObjectId id in entities)
        {
            cancel(); if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased) continue;
            inventory.Add(Id(id));
            // Only Solid3d entities that map to an Mc3dSolid are inspected for history references.
            if (!(tr.GetObject(id, OpenMode.ForRead) is Solid3d)) continue;
            McObjectId solidId = McObjectId.FromHandle(id.Handle.Value, document.ID);
            Mc3dSolid solid = solidId.GetObjectOfType<Mc3dSolid>();
            if (solid == null) continue;
            var history = ModelInventoryBudget.History(solid, cancel);
            // The source must not appear in a solid's history, be the source object of a
            // projection sketch, or be a revolve axis.
            foreach (McObjectId related in history)
            {
                cancel(); inventory.Add(related.ToString());
                Need(related != sourceId && related.GetObjectOfType<ProjectionSketchEnt>()?.SrcObjectID != sourceId
                    && related.GetObjectOfType<RevolveFeature>()?.Axis.ID != sourceId,
                    "Source is consumed by native model history; use its owning route.", "UNSUPPORTED_CURVE_DEPENDENCIES");
            }
            // Referenced path ids are compared as strings against the source's native id text.
            foreach (string reference in NativePathSources.ReferencedIds(history, cancel))
            {
                inventory.Add(reference);
                Need(reference != sourceId.ToString(), "Source supports a native model sketch/path; use its owning route.", "UNSUPPORTED_CURVE_DEPENDENCIES");
            }
        }
    }
    /// <summary>
    /// Validates a cutting boundary; the inspection result is discarded, so only a failure it
    /// raises matters here.
    /// </summary>
    internal static void CheckBoundary(Entity entity, Action cancel)
    {
        Need(entity is Curve && Supported(entity.GetType()), "Native boundary requires exact Line/Arc/Circle/Polyline/Ellipse/Spline.", "UNSUPPORTED_ENTITY_TYPE");
        CadNativeCurveInspection342.Shape((Curve)entity, cancel);
    }
    /// <summary>
    /// Runs every source check that both Preview and Apply need before any geometry is produced.
    /// </summary>
    internal static void CheckSource(Entity entity, NativeContourFinishingSpec342 edit, Database db, Transaction tr, Action cancel)
    {
        Need(entity is Curve && Supported(entity.GetType()), "Native finishing source requires exact Line/Arc/Circle/Polyline/Ellipse/Spline.", "UNSUPPORTED_ENTITY_TYPE");
        Curve source = (Curve)entity;
        State before = Snapshot(source, db, tr, cancel);
        PlaneValue plane = SelectedPlane(source, edit.Workplane, cancel);
        // The token of the current full shape must equal the caller's expected token, so a curve
        // edited since it was read is rejected.
        Need(NativeCurveRead342.Token(before.Shape, cancel) == edit.ExpectedCurveToken,
            "The complete source native shape differs from expected_curve_token; read current source/context.", "GEOMETRY_CHANGED");
        // Ownership and model-dependency checks apply only when the source itself will change:
        // erasure or in-place extension.
        if (edit.EraseSource || edit.Kind == "extend_curve") MutationOwnership(source, edit, db, tr, cancel);
        if (edit.Kind == "split_curve") ValidateCuts(source, edit.CutParameters, cancel);
        if (edit.Kind == "extend_curve")
        {
            // Closed curves have no free end to extend.
            Need(!source.Closed, "Closed curves have no extendable endpoint.", "CLOSED_EXTENSION_SOURCE");
            Point3d target = Point(edit.TargetPointWcs);
            Need(plane == null || InPlane(plane, target), "Extension target lies outside the declared/native source plane.", "CURVE_PLANE_MISMATCH");
            // For a Line the target must lie on its infinite support, so extension cannot turn the
            // line.
            if (source.GetType() == typeof(Line))
                Need(Near(source.GetClosestPointTo(target, true), target), "A Line extension target must lie on the original infinite support, not change its direction.", "INVALID_EXTENSION_TARGET");
            cancel();
            // The target must be off the finite curve, so a target that would shorten the curve is
            // rejected.
            Need(!Near(source.GetClosestPointTo(target, false), target), "Extension target lies on the finite original curve; shortening/reparameterization is not extension.", "INVALID_EXTENSION_TARGET");
        }
    }
    /// <summary>
    /// Checks that cut parameters are finite, within the curve's parameter range, and strictly
    /// increasing.
    /// </summary>
    private static void ValidateCuts(Curve source, double[] cuts, Action cancel)
    {
        // Start and end parameters must be finite, and the range must have positive length.
        double start = Finite(source.StartParam), end = Finite(source.EndParam);
        Need(end > start, "Native parameter interval is collapsed.", "INVALID_GEOMETRY");
        for (int i = 0; i < cuts.Length; i++)
        {
            cancel();
            // Open curves need cuts strictly inside (start, end); closed curves may also cut at
            // start, the seam. For example, on an open line over [0, 1] a cut at 0 is rejected,
            // while on a closed circle a cut at its start parameter is allowed.
            Need(double.IsFinite(cuts[i]) && cuts[i] >= start && cuts[i] < end && (source.Closed || cuts[i] > start),
                "Cut is outside the current source interval; open cuts must be interior, closed cuts may use the start seam.", "INVALID_SPLIT_PARAMETER");
            // The point is discarded; evaluating it makes the native curve itself accept each
            // parameter.
            source.GetPointAtParameter(cuts[i]);
        }
        // A repeated cut such as [0.5, 0.5] fails here because cuts must increase strictly.
        for (int i = 1; i < cuts.Length; i++)
        {
            cancel();
            Need(cuts[i] > cuts[i - 1], "Native cut parameters must increase strictly.", "INVALID_SPLIT_PARAMETER");
        }
    }
    /// <summary>
    /// Converts boundary intersections into sorted cut parameters for a trim, after checking that
    /// the pick is usable.
    /// </summary>
    private static double[] Cuts(Curve source, Curve[] boundaries, PlaneValue plane, Point3d pick, Action cancel, Budget budget)
    {
        // The pick must lie in the selected plane when there is one, and on the finite source.
        Need(plane == null || InPlane(plane, pick), "Trim pick lies outside the declared/native source plane.", "CURVE_PLANE_MISMATCH");
        cancel();
        Need(Near(source.GetClosestPointTo(pick, false), pick), "Trim pick must lie on the finite native source.", "PICK_POINT_OFF_CURVE");
        List<Point3d> raw = [];
        foreach (Curve boundary in boundaries)
        {
            cancel();
            // Every boundary must share the source plane when one exists.
            if (plane != null) SamePlane(boundary, plane, cancel);
            using Point3dCollection intersections = new();
            // Only intersections lying on both finite curves count.
            source.IntersectWith(boundary, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < intersections.Count; i++)
            {
                cancel(); var point = intersections[i]; budget.Add(new[] { point.X, point.Y, point.Z });
                // A pick at an intersection cannot tell which side to remove, so it is rejected.
                Need(!Near(point, pick), "Pick must be away from actual boundary intersections.", "AMBIGUOUS_PICK");
                raw.Add(point);
            }
        }
        // The sorted set removes exact duplicate parameters and orders the cuts.
        SortedSet<double> parameters = [];
        double start = source.StartParam, end = source.EndParam;
        foreach (var point in raw)
        {
            cancel();
            double value = Finite(source.GetParameterAtPoint(point));
            // On a closed curve an intersection at the end parameter is folded onto start, the
            // same seam point.
            if (source.Closed && value == end) value = start;
            // Parameters outside [start, end) are dropped; on an open curve an intersection at
            // either end is dropped because cutting there would create no new piece.
            if (value < start || value >= end) continue;
            if (!source.Closed && value == start) continue;
            parameters.Add(value);
        }
        double[] cuts = parameters.ToArray();
        // At least one cut is required, and a closed curve needs two, since one seam cut does not
        // bound a removable interval. For example, a circle crossed by a single line at two points
        // gives two cuts and passes.
        Need(cuts.Length > 0 && (!source.Closed || cuts.Length >= 2), "No finite native boundary cuts define a removable interval (closed curves need at least two).", "NO_INTERSECTION");
        // The computed cuts go through the same checks as caller-supplied split parameters.
        ValidateCuts(source, cuts, cancel);
        return cuts;
    }
    /// <summary>
    /// Samples points that must still lie on the curve after extension: every breakpoint and the
    /// midpoint of each span between consecutive breakpoints.
    /// </summary>
    private static Point3d[] RetainedPoints(Curve source, Action cancel)
    {
        // Breakpoints always include start and end; Polyline vertex parameters and in-range Spline
        // knots are added, and duplicates merge in the sorted set.
        SortedSet<double> parameters = [source.StartParam, source.EndParam];
        Budget budget = new(cancel);
        if (source is Polyline polyline)
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                cancel(); double value = source.GetParameterAtPoint(polyline.GetPoint3dAt(i));
                budget.Add(value); parameters.Add(value);
            }
        if (source is Spline spline)
        {
            NurbsData data = spline.NurbsData;
            using (var controls = data.GetControlPoints())
            {
                DoubleCollection knots = data.GetKnots();
                for (int i = 0; i < knots.Count; i++)
                {
                    cancel(); double value = knots[i];
                    // Knots outside the current parameter range are ignored.
                    if (value >= source.StartParam && value <= source.EndParam) { budget.Add(value); parameters.Add(value); }
                }
            }
        }
        // For a Line over [0, 1] the breakpoints are 0 and 1, so the samples are the points at 0,
        // 0.5 and 1.
        double[] sorted = parameters.ToArray(); List<Point3d> points = [];
        // Sample every breakpoint and the midpoint of each interval between consecutive breakpoints.
        for (int i = 0; i < sorted.Length; i++)
        {
            cancel(); Point3d endpoint = source.GetPointAtParameter(sorted[i]);
            budget.Add(new[] { endpoint.X, endpoint.Y, endpoint.Z }); points.Add(endpoint);
            if (i + 1 < sorted.Length)
            {
                // Halving each parameter before adding cannot overflow where the plain sum of two
                // very large parameters could.
                Point3d segment = source.GetPointAtParameter(sorted[i] / 2 + sorted[i + 1] / 2);
                budget.Add(new[] { segment.X, segment.Y, segment.Z }); points.Add(segment);
            }
        }
        return points.ToArray();
    }
    /// <summary>
    /// Builds the plan shared by Preview and Apply: validated source, snapshots, boundaries, pick,
    /// cuts, retained points and warnings.
    /// </summary>
    private static Plan Prepare(NativeContourFinishingSpec342 edit, Entity entity, Func<string, Entity> readBoundary,
        Database db, Transaction tr, Action cancel)
    {
        // CheckSource has already taken one snapshot; the second one also collects notices into
        // the plan's warnings.
        CheckSource(entity, edit, db, tr, cancel);
        Curve source = (Curve)entity; Notices notices = new();
        // Before.Plane becomes the selected plane, so a declared workplane overrides the native
        // plane for all later checks.
        State before = Snapshot(source, db, tr, cancel, notices) with { Plane = SelectedPlane(source, edit.Workplane, cancel) };
        // outputBudget accumulates the source and all boundary snapshots together, capping the
        // whole plan at 8 MiB.
        Budget outputBudget = new(cancel);
        outputBudget.Add(new { before.Shape, before.Display, before.Metadata });
        List<Curve> boundaries = []; List<State> boundaryStates = [];
        // Boundaries are read through the caller's resolver and snapshotted in request order,
        // which keeps BoundaryStates aligned with Boundaries.
        foreach (string handle in edit.BoundaryHandles)
        {
            cancel();
            Entity entity2 = readBoundary(handle); CheckBoundary(entity2, cancel);
            State state = Snapshot((Curve)entity2, db, tr, cancel, notices);
            outputBudget.Add(new { state.Shape, state.Display, state.Metadata });
            boundaries.Add((Curve)entity2); boundaryStates.Add(state);
        }
        // A snap reference takes precedence over a raw WCS point; with neither, pick stays null.
        Point3d? pick = edit.PickSnap != null
            ? CadNativeCurveSnap.Resolve(edit.PickSnap, db, tr, source.OwnerId, cancel)
            : edit.PickPointWcs != null ? Point(edit.PickPointWcs) : (Point3d?)null;
        // Trim reads pick.Value, which throws when no pick was supplied; split uses the caller's
        // parameters as given.
        double[] cuts = edit.Kind == "trim_curve" ? Cuts(source, [.. boundaries], before.Plane, pick.Value, cancel, outputBudget)
            : edit.CutParameters;
        Point3d[] retained = edit.Kind == "extend_curve" ? RetainedPoints(source, cancel) : [];
        // Warnings are added after the snapshots, so they follow any owned-data notices in the
        // plan.
        if (source.HasFields) notices.Add("NATIVE_FINISHING_SOURCE_FIELDS_UNVERIFIED: Split-copy retains the source field flag/refs/observable shape; referenced field internals are not universally inspected.");
        if (source is Spline spline && spline.HasFitData) notices.Add("NATIVE_FINISHING_SPLINE_FIT_OBSERVATION: Full current NURBS shape/available native fit observations are checked; no promise of unavailable original fit-construction metadata.");
        if (edit.Kind == "extend_curve") notices.Add("NATIVE_EXTENSION_LOCUS_OBSERVATION: Original native endpoints and native knot/segment breakpoint/midpoint loci are checked after extension; this is not a symbolic proof of every original point.");
        return new Plan(source, before, [.. boundaries], [.. boundaryStates], cuts, pick, retained, notices.Read(), edit.ExpectedKeptPieces);
    }
    /// <summary>
    /// Runs the full preparation and, for a trim, builds the detached pieces to return a preview or
    /// to verify the expected piece count.
    /// </summary>
    internal static object Preview(ModifyArguments args, CadModifier.Resolved resolved, Database db, Transaction tr, Action cancel,
        bool includeGeometry = false)
    {
        // Exactly one operation is expected; Single throws otherwise.
        var edit = (NativeContourFinishingSpec342)args.Operations.Single();
        Plan plan = Prepare(edit, (Entity)tr.GetObject(resolved.Sources[edit.Handles[0]], OpenMode.ForRead),
            handle => (Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead), db, tr, cancel);
        static double[] Wcs(Point3d point) => [point.X, point.Y, point.Z];
        // Non-trim edits, or a trim with neither geometry requested nor an expected count, stop
        // after validation and return null.
        if (edit.Kind != "trim_curve" || !includeGeometry && !edit.ExpectedKeptPieces.HasValue) return null;
        // Split enforces the expected kept count, so a mismatch fails the preview.
        Generated generated = Split(plan, cancel);
        Exception secondary = null;
        try
        {
            // Confirms that building the pieces changed neither the source nor any boundary.
            VerifyReadOnly(plan, db, tr, cancel, true);
            if (!includeGeometry) return null;
            var preview = new
            {
                Kind = edit.Kind, Source = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]),
                CurveToken = edit.ExpectedCurveToken, Pick = Wcs(plan.Pick.Value), Cuts = plan.Cuts,
                CutPoints = generated.CutPoints.Select(Wcs).ToArray(), KeptCount = generated.Kept.Length,
                Shapes = generated.Shapes, Removed = generated.RemovedShape, Warnings = plan.Warnings
            };
            // The preview must serialize within 229_376 bytes (224 KiB).
            SerializedCapacity357.Check(preview, 229_376L, cancel);
            return preview;
        }
        catch (Exception ex) { secondary = ex; throw; }
        finally
        {
            // Every disposal is attempted even if some throw; failures are then reported together,
            // with any primary exception placed first.
            List<Exception> cleanupFailures = [];
            // The pieces are temporary for read-only final geometry; release them exactly once on every exit path.
            foreach (Entity detached in generated.Owned)
            {
                try { detached.Dispose(); }
                catch (Exception ex) { cleanupFailures.Add(ex); }
            }
            if (cleanupFailures.Count > 0) { if (secondary != null) cleanupFailures.Insert(0, secondary); throw new AggregateException("Native trim preview detached-piece cleanup failed.", cleanupFailures); }
        }
    }
    /// <summary>
    /// Splits the source at the plan's cut parameters into detached pieces. For a trim the piece
    /// nearest the pick is the removed one; every kept piece must be independent, keep the
    /// source's thickness and lie in the selected plane, and their count must match an expected
    /// count when one was given. All pieces are returned as owned so the caller releases the ones
    /// it does not append.
    /// </summary>
    private static Generated Split(Plan plan, Action cancel)
    {
        cancel();
        Curve source = plan.Source; List<Entity> owned = [];
        try
        {
            // Cut points are evaluated before splitting so the preview can report where each cut
            // lies.
            Point3d[] cutPoints = [.. plan.Cuts.Select(cut => { cancel(); return source.GetPointAtParameter(cut); })];
            var pieces = new List<Curve>();
            using (var parameters = new DoubleCollection(plan.Cuts))
            using (var split = source.GetSplitCurves(parameters))
                foreach (DBObject item in split)
                {
                    cancel();
                    // Each piece must be a Curve that is not in a database, has no owner, and is
                    // neither the source object nor a piece already collected.
                    Need(item is Curve piece && piece.ObjectId.IsNull && piece.OwnerId.IsNull && piece.UnmanagedObject != source.UnmanagedObject
                        && owned.All(other => other.UnmanagedObject != piece.UnmanagedObject),
                        "Native split returned a resident/source/owned alias or a non-curve piece.", "UNSUPPORTED_SPLIT_RESULT");
                    owned.Add((Entity)item); pieces.Add((Curve)item);
                }
            Need(pieces.Count > 0, "Native split returned no pieces.", "UNSUPPORTED_SPLIT_RESULT");
            // removed stays -1 when there is no pick, as in a plain split, so every piece is kept.
            int removed = -1;
            if (plan.Pick is { } pick)
            {
                double nearest = double.PositiveInfinity;
                for (int i = 0; i < pieces.Count; i++)
                {
                    cancel(); double distance = pieces[i].GetClosestPointTo(pick, false).DistanceTo(pick);
                    // The strictly-smaller test keeps the first piece on a tie. For example, a
                    // line from 0 to 10 cut at 4 with the pick at 2 gives distances 0 and 2, so
                    // the first piece is removed and one piece is kept.
                    if (distance < nearest) { nearest = distance; removed = i; }
                }
            }
            // Only kept pieces are validated; the removed piece is used only for its shape.
            Curve[] kept = [.. pieces.Where((_, i) => i != removed)];
            foreach (Curve piece in kept)
            {
                // Kept pieces must carry no inherited dependencies, must keep the source's
                // thickness and extrusion, and must lie in the selected plane when there is one.
                cancel(); Independent(piece, cancel); PrimitiveThickness(source, piece, cancel);
                if (plan.Before.Plane is { } plane) SamePlane(piece, plane, cancel);
            }
            // When expected_kept_pieces is given, the kept count must equal it.
            Need(plan.ExpectedKeptPieces is not { } expected || kept.Length == expected,
                "The trim keeps a different number of pieces than expected_kept_pieces.", "TRIM_RESULT_MISMATCH");
            JsonElement[] shapes = [.. kept.Select(piece => CadNativeCurveInspection342.Shape(piece, cancel))];
            // The removed piece's shape is reported only when a piece was chosen for removal.
            JsonElement? removedShape = removed < 0 ? null : CadNativeCurveInspection342.Shape(pieces[removed], cancel);
            return new Generated([.. owned], kept, shapes, removedShape, cutPoints);
        }
        catch
        {
            // On failure every collected piece is disposed before rethrowing, so none is left to
            // the caller.
            foreach (Entity item in owned) item.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A generated or appended curve must have no fields, extension dictionary, reactors or XData;
    /// nothing is stripped to make this pass.
    /// </summary>
    private static void Independent(Entity entity, Action cancel)
    {
        cancel();
        using var reactors = entity.GetPersistentReactorIds(); using var data = entity.XData;
        Need(!entity.HasFields && entity.ExtensionDictionary.IsNull && reactors.Count == 0 && (data == null || data.AsArray().Length == 0),
            "A generated root inherited source dependency/application data; nothing was stripped or silently dropped.", "UNSUPPORTED_SPLIT_RESULT");
    }

    /// <summary>
    /// Only Line, Arc and Circle sources are checked; other source types return without checks.
    /// </summary>
    private static void PrimitiveThickness(Curve source, Curve result, Action cancel)
    {
        double? thickness = source is Line l ? l.Thickness : source is Arc a ? a.Thickness : source is Circle c ? c.Thickness : null;
        if (thickness is null) return;
        // Judge each retained native primitive only by that primitive's exact public thickness API.
        cancel();
        // A result type with no thickness member counts as 0, so a nonzero source thickness fails
        // for it.
        double actual = result is Line ln ? ln.Thickness : result is Arc ar ? ar.Thickness : result is Circle ci ? ci.Thickness : result is Polyline pl ? pl.Thickness : 0;
        Need(Math.Abs(actual - thickness.Value) <= Tolerance.Global.EqualPoint, "Native finishing changed the selected primitive's physical thickness.", "NATIVE_FINISHING_MISMATCH");
        // With nonzero thickness the extrusion normal must also match; a result type without a
        // normal fails this check.
        if (thickness != 0)
        {
            Vector3d expected = source is Line sourceLine ? sourceLine.Normal : source is Arc sourceArc ? sourceArc.Normal
                : source is Circle sourceCircle ? sourceCircle.Normal : Vector3d.ZAxis;
            Vector3d? actualNormal = result is Line rl ? rl.Normal : result is Arc ra ? ra.Normal : result is Circle rc ? rc.Normal : result is Polyline pp ? pp.Normal : null;
            Need(actualNormal.HasValue && (actualNormal.Value - expected).Length <= Tolerance.Global.EqualVector,
                "Native finishing lost the selected primitive's extrusion direction.", "NATIVE_FINISHING_MISMATCH");
        }
    }
    /// <summary>
    /// After an in-place extension, compares a Line or Arc against its pre-edit shape JSON; other
    /// types return without checks.
    /// </summary>
    private static void RetainedPrimitive(Curve source, JsonElement before, Action cancel)
    {
        if (source.GetType() != typeof(Line) && source.GetType() != typeof(Arc)) return;
        cancel();
        // Expects the shape JSON to carry a geometry object with thickness, plus center, radius
        // and normal for arcs.
        JsonElement stored = before.GetProperty("geometry");
        static Vector3d Vector(JsonElement value, string name) { JsonElement e=value.GetProperty(name); return new(e[0].GetDouble(), e[1].GetDouble(), e[2].GetDouble()); }
        double thickness = stored.GetProperty("thickness").GetDouble();
        // Thickness must match the stored value within EqualPoint.
        Need(Math.Abs((source is Line sourceL ? sourceL.Thickness : ((Arc)source).Thickness) - thickness) <= Tolerance.Global.EqualPoint, "Native extension changed retained physical thickness.", "NATIVE_FINISHING_MISMATCH");
        // An Arc must keep its center, radius and normal, so extension only lengthens it along the
        // same circle; a Line's normal is checked only when its thickness is nonzero.
        if (source is Arc sourceArc)
        {
            JsonElement c=stored.GetProperty("center");
            Need(Near(sourceArc.Center, new(c[0].GetDouble(), c[1].GetDouble(), c[2].GetDouble()))
                && Math.Abs(sourceArc.Radius - stored.GetProperty("radius").GetDouble()) <= Tolerance.Global.EqualPoint
                && (sourceArc.Normal - Vector(stored, "normal")).Length <= Tolerance.Global.EqualVector,
                "Native extension changed the retained circular support or oriented normal.", "NATIVE_FINISHING_MISMATCH");
        }
        else if (thickness != 0)
            Need((((Line)source).Normal - Vector(stored, "normal")).Length <= Tolerance.Global.EqualVector,
                "Native extension changed the retained Line extrusion direction.", "NATIVE_FINISHING_MISMATCH");
    }
    /// <summary>
    /// Re-snapshots the boundaries, and the source when includeSource is true, and requires
    /// byte-identical JSON for shape, display and metadata.
    /// </summary>
    private static void VerifyReadOnly(Plan plan, Database db, Transaction tr, Action cancel, bool includeSource)
    {
        // Callers pass false once the source has been extended or erased, since its snapshot is
        // then expected to change.
        if (includeSource)
        {
            State source = Snapshot(plan.Source, db, tr, cancel);
            Need(Same(plan.Before.Shape, source.Shape) && Same(plan.Before.Display, source.Display) && Same(plan.Before.Metadata, source.Metadata),
                "Native finishing changed its read-only source.", "NATIVE_FINISHING_MISMATCH");
        }
        for (int i = 0; i < plan.Boundaries.Length; i++)
        {
            cancel(); State state = Snapshot(plan.Boundaries[i], db, tr, cancel); State expected = plan.BoundaryStates[i];
            Need(Same(expected.Shape, state.Shape) && Same(expected.Display, state.Display) && Same(expected.Metadata, state.Metadata),
                "Native finishing changed a read-only cutting boundary.", "NATIVE_FINISHING_MISMATCH");
        }
    }
    /// <summary>
    /// Serializes the result this edit would return and fails before any change if it exceeds
    /// 229_376 bytes.
    /// </summary>
    private static void OutputBudget(ModifyArguments args, NativeContourFinishingSpec342 edit, EntityRef[] generated, string[] warnings, Action cancel)
    {
        var source = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
        // Extend reports the source as modified, erasure reports it as deleted, and split or trim
        // report the generated refs.
        var changed = new ModifiedEntities(args.OperationId, "committed", false,
            edit.Kind == "extend_curve" ? [source] : [],
            edit.EraseSource ? [source] : [], generated, [], "not_guaranteed",
            [new(0, edit.Kind, source, generated, edit.EraseSource)]);
        cancel();
        Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Result = changed, Warnings = warnings }, Wire.Json).Length <= 229_376,
            "Complete generated refs/provenance/warnings exceed the actual output-byte budget; no root was appended or source changed.", "RESPONSE_LIMIT_EXCEEDED");
    }
    /// <summary>
    /// Performs the edit inside the caller's transaction; detached pieces go into owned so the
    /// caller can release any that were not appended.
    /// </summary>
    internal static ModifiedEntities Apply(ModifyArguments args, CadModifier.Resolved resolved, Transaction tr, List<Entity> owned,
        WriteJob job, List<string> warnings = null)
    {
        var edit = (NativeContourFinishingSpec342)args.Operations.Single();
        // The source is opened for read here and upgraded only at the moment it is changed.
        var source = (Curve)tr.GetObject(resolved.Sources[edit.Handles[0]], OpenMode.ForRead);
        Database db = source.Database;
        // Cancellation comes from the write job and is polled by every check below.
        Plan plan = Prepare(edit, source, handle => (Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead),
            db, tr, job.CheckCancellation);
        EntityRef sourceRef = new(args.BridgeId, args.DocumentId, edit.Handles[0]);
        // Extension edits the source in place; split and trim create new entities instead.
        if (edit.Kind == "extend_curve")
        {
            // The result size is checked before the source is touched.
            OutputBudget(args, edit, [], plan.Warnings, job.CheckCancellation);
            // The far endpoint is saved first so the extension can be shown not to have moved it.
            Point3d opposite = edit.End == "start" ? source.EndPoint : source.StartPoint;
            source.UpgradeOpen(); job.CheckCancellation();
            // The boolean picks the start end when End is "start"; any other value extends the
            // end.
            source.Extend(edit.End == "start", Point(edit.TargetPointWcs)); job.CheckCancellation();
            // Line and Arc extensions must keep their stored support geometry.
            RetainedPrimitive(source, plan.Before.Shape, job.CheckCancellation);
            // The extended end must reach the target and the other end must stay where it was.
            Need(Near(edit.End == "start" ? source.StartPoint : source.EndPoint, Point(edit.TargetPointWcs))
                && Near(edit.End == "start" ? source.EndPoint : source.StartPoint, opposite),
                "Native extension did not reach requested endpoint or changed the opposite endpoint.", "NATIVE_FINISHING_MISMATCH");
            if (plan.Before.Plane != null) SamePlane(source, plan.Before.Plane, job.CheckCancellation);
            // Every breakpoint and midpoint sampled before the edit must still lie on the extended
            // curve.
            foreach (Point3d point in plan.RetainedPoints)
            {
                job.CheckCancellation();
                Need(Near(source.GetClosestPointTo(point, false), point), "Native extension changed an observed original native locus point.", "NATIVE_FINISHING_MISMATCH");
            }
            // Only display and metadata are compared, because the shape is expected to change.
            State after = Snapshot(source, db, tr, job.CheckCancellation);
            Need(Same(plan.Before.Display, after.Display) && Same(plan.Before.Metadata, after.Metadata),
                "Native extension changed retained root/display/observable metadata.", "NATIVE_FINISHING_MISMATCH");
            // Boundaries must be untouched; the source is excluded because it has changed.
            VerifyReadOnly(plan, db, tr, job.CheckCancellation, false);
            warnings?.AddRange(plan.Warnings);
            // A missing length value, or a length that did not grow, produces a warning rather
            // than an error.
            JsonElement beforeLength = plan.Before.Shape.GetProperty("length"), afterLength = after.Shape.GetProperty("length");
            if (beforeLength.ValueKind == JsonValueKind.Null || afterLength.ValueKind == JsonValueKind.Null)
                warnings?.Add("NATIVE_EXTENSION_LENGTH_UNVERIFIED: Optional native length is unavailable before/after extension; exact target/opposite endpoint, native plane, observed retained locus and metadata remain verified. Review the final engineering image.");
            else if (afterLength.GetDouble() <= beforeLength.GetDouble())
                warnings?.Add($"NATIVE_EXTENSION_LENGTH_OBSERVATION: Native reported length did not increase (before={beforeLength.GetRawText()}, after={afterLength.GetRawText()}); exact requested endpoint and retained-locus checks passed. Inspect the resulting contour against the intended extension.");
            return new ModifiedEntities(args.OperationId, "committed", false, [sourceRef], [], [],
                [], "not_guaranteed", [new(0, edit.Kind, sourceRef, [], false)]);
        }
        // Split and trim: the pieces are built and checked before anything is appended.
        Generated created = Split(plan, job.CheckCancellation);
        // From here the caller's owned list holds every piece, the removed one included.
        owned.AddRange(created.Owned); List<EntityRef> produced = [];
        // The result budget counts one ref per kept piece before any real handle exists.
        Budget budget = new(job.CheckCancellation);
        foreach (Curve piece in created.Kept)
        {
            job.CheckCancellation(); EntityRef entity = sourceRef with { handle = "FFFFFFFFFFFFFFFF" };
            budget.Add(entity);
            produced.Add(entity);
        }
        // The full result size is checked before any append, using refs of the same width for
        // every piece.
        OutputBudget(args, edit, [.. produced], plan.Warnings, job.CheckCancellation);
        // Confirms that building the pieces left the source and boundaries unchanged.
        VerifyReadOnly(plan, db, tr, job.CheckCancellation, true);
        List<EntityRef> generated = [];
        // Pieces are appended to the resolved model space, opened for write only now.
        var model = (BlockTableRecord)tr.GetObject(resolved.Model, OpenMode.ForWrite);
        for (int i = 0; i < created.Kept.Length; i++)
        {
            job.CheckCancellation();
            Curve piece = created.Kept[i];
            // The piece becomes database-resident here, with the transaction tracking it from this
            // point.
            model.AppendEntity(piece); tr.AddNewlyCreatedDBObject(piece, true);
            Independent(piece, job.CheckCancellation);
            // Each appended piece must be in db and owned by model space, and its shape and
            // display must match what was validated while it was detached.
            Need(piece.Database == db && piece.OwnerId == resolved.Model && !piece.ObjectId.IsNull
                && Same(created.Shapes[i], CadNativeCurveInspection342.Shape(piece, job.CheckCancellation))
                && Same(plan.Before.Display, Display(piece)),
                "Appended native split root lost exact factory shape/display/ownership.", "NATIVE_FINISHING_MISMATCH");
            generated.Add(new EntityRef(args.BridgeId, args.DocumentId, Id(piece.ObjectId)));
        }
        // Checked again after appending, since appending must not alter the source or boundaries.
        VerifyReadOnly(plan, db, tr, job.CheckCancellation, true);
        // The source is erased only after all kept pieces have been appended and verified.
        if (edit.EraseSource)
        {
            job.CheckCancellation(); source.UpgradeOpen(); source.Erase(true);
            Need(source.IsErased, "Native source replacement did not erase the selected original.", "NATIVE_FINISHING_MISMATCH");
            // After erasure only the boundaries can still be compared.
            VerifyReadOnly(plan, db, tr, job.CheckCancellation, false);
        }
        // Plan warnings are passed on only after every check has passed.
        warnings?.AddRange(plan.Warnings);
        // The returned result lists the source as deleted only when it was erased, and the
        // generated refs carry the real handles of the appended pieces.
        return new ModifiedEntities(args.OperationId, "committed", false, [],
            edit.EraseSource ? [sourceRef] : [], [.. generated], [], "not_guaranteed",
            [new(0, edit.Kind, sourceRef, [.. generated], edit.EraseSource)]);
    }
}

/*
 * Collects the string ids of native objects that model features depend on: sketch planar supports,
 * projected source edges, circular and rectangular pattern references, sweep paths, loft
 * centerlines and loft guide rails. ReferencedIds only gathers ids and does not check their
 * geometry. Read and Inspect materialize the contents once, run Collect over them and pass its
 * Inspection to NativeSketchHistory385.Complete. Read runs Collect so the first unverifiable
 * binding throws, while Inspect records failures and continues. Inside Collect, local functions
 * share a result set, a bindings map and a failures map, and every failed key is removed from the
 * first two at the end.
 */
namespace NanoCADBridge;

using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

internal static class NativePathSources
{
    /// <summary>
    /// Sources holds the accepted reference ids and Details maps each id to a summary object.
    /// Failures maps a reference, consumer or feature id to a "code: message" string.
    /// </summary>
    internal sealed record Inspection(HashSet<string> Sources, Dictionary<string, object> Details,
        Dictionary<string, string> Failures);

    /// <summary>
    /// Gathers ids without validating geometry. It throws only when a sweep path, loft centerline
    /// or rail inventory is null, or when the rail count is negative. Empty lists and null entries
    /// are accepted, and projected sources count only when they are edges.
    /// </summary>
    internal static HashSet<string> ReferencedIds(IEnumerable<McObjectId> contents, Action? cancel = null)
    {
        // The comparer is case-insensitive, so ids that differ only in letter case are stored
        // once.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in contents)
        {
            cancel?.Invoke();
            // Each feature kind is probed separately rather than as exclusive branches, so one
            // object can add references from every kind it matches.
            var sketch = id.GetObjectOfType<PlanarSketch>();
            if (sketch != null) Add(sketch.PlanarEntityID, result);
            var projection = id.GetObjectOfType<ProjectionSketchEnt>();
            if (projection != null && projection.SrcObjectID.IsEdge)
                Add(projection.SrcObjectID, result);
            var pattern = id.GetObjectOfType<ArrayFeature>();
            if (pattern is CircularPatternFeature or RectangularPatternFeature)
                for (var direction = 0; direction < (pattern is CircularPatternFeature ? 1 : 2); direction++)
                {
                    cancel?.Invoke();
                    // A null observation means that direction has no readable reference, and it is
                    // skipped.
                    var observation = NativePatternObservation439.TryRead(pattern, direction);
                    if (observation != null) Add(ModelPatternReferences439.Id(observation.native_id), result);
                }
            var sweep = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            if (sweep != null)
            {
                var path = sweep.GetPath();
                if (path == null) throw new DomainException("HISTORY_UNAVAILABLE",
                    "Cannot prove shared-source ownership with an unavailable native path binding inventory.",
                    false, new { feature = id.ToString(), role = "sweep_path" });
                foreach (var p in path) if (p != null) Add(p.ID, result);
            }
            var loft = id.GetObjectOfType<LoftFeature>();
            if (loft != null)
            {
                // Only LINE_CURVE lofts contribute a centerline, and other loft types skip
                // straight to the rails.
                if (loft.LoftType == LoftType.LINE_CURVE) {
                    if (loft.Path == null) throw new DomainException("HISTORY_UNAVAILABLE",
                        "Cannot prove shared-source ownership with an unavailable native centerline binding.",
                        false, new { feature = id.ToString(), role = "loft_centerline" });
                    Add(loft.Path.ID, result);
                }
                // A count of zero simply means no rails; only a negative count is rejected.
                if (loft.GuideRailsCount < 0) throw new DomainException("HISTORY_UNAVAILABLE",
                    "Native rail binding inventory has an invalid count.", false,
                    new { feature = id.ToString(), role = "loft_rail" });
                for (var index = 0; index < loft.GuideRailsCount; index++)
                {
                    var rails = loft.GetGuideRailsParams(index);
                    if (rails == null) throw new DomainException("HISTORY_UNAVAILABLE",
                        "Cannot prove shared-source ownership with an unavailable native rail binding inventory.",
                        false, new { feature = id.ToString(), role = "loft_rail", index });
                    foreach (var p in rails) if (p != null) Add(p.ID, result);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// The contents are copied to an array because both Collect and Complete enumerate them.
    /// Running with fail: true makes any unverifiable binding throw, and only the Sources set is
    /// returned.
    /// </summary>
    internal static HashSet<string> Read(IEnumerable<McObjectId> contents, Action? cancel = null)
    {
        var ids = contents.ToArray();
        return NativeSketchHistory385.Complete(ids, Collect(ids, fail: true, cancel), cancel).Sources;
    }
    // Diagnosis-only partial inspection. This never replaces the integration read,
    // where incomplete native ownership still fails later edits.
    internal static Inspection Inspect(IEnumerable<McObjectId> contents, Action? cancel = null,
        Dictionary<string, HistoryIssueDiagnosis.Support>? sketchSupports = null)
    {
        // With fail: false, failures are recorded instead of thrown. When sketchSupports is
        // supplied, it receives a per-sketch support state.
        var ids = contents.ToArray();
        return NativeSketchHistory385.Complete(ids, Collect(ids, fail: false, cancel, sketchSupports), cancel);
    }

    private static Inspection Collect(IEnumerable<McObjectId> contents, bool fail, Action? cancel,
        Dictionary<string, HistoryIssueDiagnosis.Support>? sketchSupports = null)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each reference id maps to every (consumer, role, geometry kind) use of it, so a
        // reference shared by several features gathers several entries.
        var bindings = new Dictionary<string, List<(string Consumer, string Role, string? Geometry)>>(StringComparer.OrdinalIgnoreCase);
        var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Bind is reached only after Validate accepts a reference, which keeps result and bindings
        // limited to checked ids.
        void Bind(McObjectId id, McObjectId consumer, string role, string? geometry)
        {
            var key = id.ToString(); result.Add(key);
            if (!bindings.TryGetValue(key, out var list)) bindings[key] = list = new();
            list.Add((consumer.ToString(), role, geometry));
        }
        // Validate either binds the reference or throws a DomainException. The checks run in a
        // fixed order: missing identity, then history item health, then a work axis for curve
        // roles or a work plane for plane roles, and finally a generic geometry type test.
        void Validate(McGeomParam? reference, McObjectId consumer, string role, bool plane = false)
        {
            cancel?.Invoke();
            var id = reference?.ID ?? McObjectId.Null;
            void Unavailable(string reason, string? geometry = null)
                { throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                    "A stored native path or sketch support cannot be verified. Refresh this body's history before dependent edits.",
                    false, new { consumer = consumer.ToString(), id = id.IsNull ? null : id.ToString(), role = role, reason, geometry }); }
            if (reference == null || id.IsNull) { Unavailable("missing_bound_native_identity"); return; }
            var item = id.GetObjectOfType<HistoryItem>();
            // A history item fails when its ID does not round-trip or when its status is not Ok
            // and ProjectedHistorySources does not accept it as healthily suppressed. This throws
            // MODEL_STATE_UNAVAILABLE rather than the path-state code.
            if (item != null && (item.ID != id || (item.Status.ToString() != "Ok" && !ProjectedHistorySources.HealthySuppressed(item))))
                throw new DomainException("MODEL_STATE_UNAVAILABLE",
                    "A referenced native history item is unavailable or unhealthy.", false,
                    new { consumer = consumer.ToString(), id = id.ToString(), role = role, status = item.Status.ToString(), isSuppressed = item.IsSuppressed });
            // For non-plane roles, a work axis passes when all six endpoint coordinates are finite
            // and its length is positive. It is then recorded with geometry kind "work_axis".
            if (!plane)
            {
                var axis = id.GetObjectOfType<WorkAxis>();
                if (axis != null)
                {
                    using var p = axis.PositionAsLineSeg;
                    if (p == null) { Unavailable("work_axis_geometry_unavailable"); return; }
                    var values = new[] { p.StartPoint.X, p.StartPoint.Y, p.StartPoint.Z, p.EndPoint.X, p.EndPoint.Y, p.EndPoint.Z };
                    if (values.Any(v => !double.IsFinite(v)) || p.Length <= 0) { Unavailable("work_axis_geometry_unavailable"); return; }
                    Bind(id, consumer, role, "work_axis"); return;
                }
            }
            if (plane)
            {
                var plane3D = id.GetObjectOfType<WorkPlane>();
                if (plane3D != null)
                {
                    if (plane3D.ID != id || (plane3D.Status.ToString() != "Ok" && !ProjectedHistorySources.HealthySuppressed(plane3D)))
                    { Unavailable("unhealthy_work_plane"); return; }
                    using var p = plane3D.Position;
                    if (p == null) { Unavailable("work_plane_geometry_unavailable"); return; }
                    var values = new[] { p.Normal.X, p.Normal.Y, p.Normal.Z,
                        p.PointOnPlane.X, p.PointOnPlane.Y, p.PointOnPlane.Z };
                    // A squared normal length below 1e-20 counts as degenerate. For example, a
                    // normal of magnitude 1e-11 gives 1e-22 and is rejected.
                    if (values.Any(v => !double.IsFinite(v)) || p.Normal.X*p.Normal.X+p.Normal.Y*p.Normal.Y+p.Normal.Z*p.Normal.Z < 1e-20)
                    { Unavailable("work_plane_geometry_unavailable"); return; }
                    Bind(id, consumer, role, "work_plane"); return;
                }
            }
            // This native query is the authoritative target-family inspection for a
            // non-workplane reference.
            try
            {
                using var target = reference.GetGeometry();
                if (target == null) { Unavailable("bound_geometry_unavailable"); return; }
                var type = target.GeometryType;
                // A plane role accepts only PLANE geometry. Other roles require the geometry type
                // to have at least one bit set inside the 0xFF00 mask.
                bool incompatible = plane ? type != EntityGeomType.PLANE : (type & (EntityGeomType)0xFF00) == 0;
                if (incompatible) { Unavailable(plane ? "bound_target_is_not_planar_support" : "bound_target_is_not_curve", type.ToString()); return; }
                Bind(id, consumer, role, type.ToString());
            }
            catch (DomainException) { throw; }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any non-domain read error is wrapped in a DomainException here, while
                // cancellation is left to propagate unchanged.
                throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                    "Reading the exact bound native path or sketch support failed.", false,
                    new
                    {
                        consumer = consumer.ToString(),
                        id = id.ToString(),
                        role,
                        reason = "bound_geometry_read_failed",
                        message = e.Message
                    });
            }
        }
        // Inspect wraps Validate for one reference. In fail mode a DomainException propagates and
        // other errors are wrapped. In diagnosis mode the error is recorded through Fail and, for
        // sketch supports, through Publish.
        void Inspect(McGeomParam? reference, McObjectId consumer, string role, bool plane = false)
        {
            void Publish(string state, object? detail)
            {
                // States are published only for plane roles and only when the caller passed a
                // dictionary. They are keyed by the consumer sketch id.
                if (!plane || sketchSupports == null) return;
                var id = reference?.ID ?? McObjectId.Null;
                sketchSupports[consumer.ToString()] = new(id.IsNull ? null : id.ToString(),
                    id.IsNull ? null : (id.IsFace ? "face" : "planar_object"), state, detail);
            }
            void Fail(string message)
            {
                var id = reference?.ID;
                // A failure is filed under the reference id when there is one, and under the
                // consumer id otherwise. It is also recorded under the consumer, so a sweep X
                // whose path edge E fails gets entries for both E and X.
                var key = id is { IsNull: false } ? id.Value.ToString() : consumer.ToString();
                result.Remove(key); bindings.Remove(key);
                failures[key] = message; failures[consumer.ToString()] = message;
            }
            try
            {
                Validate(reference, consumer, role, plane);
                // Reached only when Validate returned without throwing.
                Publish("verified_planar_geometry", null);
            }
            catch (DomainException exception) when (!fail)
            {
                Publish("unavailable", exception.Error);
                Fail($"{exception.Error.code}: {exception.Message}");
            }
            catch (Exception exception) when (exception is not DomainException and not OperationCanceledException)
            {
                // This catch skips DomainException, so in fail mode such errors leave Inspect as
                // they are. Other errors are wrapped, and in diagnosis mode they are recorded
                // instead.
                if (fail) throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                    "Reading the exact stored native path or sketch support failed.", false,
                        new
                        {
                            consumer = consumer.ToString(),
                            id = reference is { ID.IsNull: false } ? reference.ID.ToString() : null,
                            role,
                            reason = "native_target_read_failed",
                            message = exception.Message
                        });
                Publish("unavailable", new { reason = "native_target_read_failed", message = exception.Message });
                Fail("NATIVE_PATH_STATE_UNAVAILABLE: " + exception.Message);
            }
        }
        foreach (var id in contents)
        {
            cancel?.Invoke();
            // Each content item has its own try. In diagnosis mode one feature's error is recorded
            // under its id, and the loop moves on to the next item.
            try
            {
                var sketch = id.GetObjectOfType<PlanarSketch>();
                if (sketch != null)
                {
                    // A sketch with no stored support is not a failure. When requested it is
                    // reported as "no_stored_support".
                    if (sketch.PlanarEntityID.IsNull)
                    {
                        if (sketchSupports != null)
                            sketchSupports[id.ToString()] = new(null, null, "no_stored_support", null);
                    }
                    else Inspect(new McGeomParam { ID = sketch.PlanarEntityID }, id, "sketch_support", true);
                }
                var pattern = id.GetObjectOfType<ArrayFeature>();
                if (pattern is CircularPatternFeature or RectangularPatternFeature)
                    for (var direction = 0; direction < (pattern is CircularPatternFeature ? 1 : 2); direction++)
                    {
                        cancel?.Invoke();
                        // This uses the same direction counts as ReferencedIds, but each reference
                        // is also validated as a curve role.
                        var observation = NativePatternObservation439.TryRead(pattern, direction);
                        if (observation != null)
                            Inspect(ModelPatternReferences439.Reference(observation),
                                id, pattern is CircularPatternFeature ? "circular_pattern_axis" : "rectangular_pattern_direction");
                    }
                var projection = id.GetObjectOfType<ProjectionSketchEnt>();
                if (projection != null)
                {
                    // Compare the exact integer bindings already stored by the native model
                    // with the actual document and a healthy immediate sketch.
                    var source = projection.SrcObjectID;
                    // Non-edge projection sources are not inspected here.
                    if (source.IsEdge)
                    {
                        // The chain requires all of the following: the host sketch resolves and
                        // its ID round-trips; both objects share one document; the host has a
                        // non-null solid that the projection also names; the source edge's parent
                        // is that solid; and the host is Ok or healthily suppressed. A no-op
                        // cancel is supplied when none was given.
                        if (projection.HostSketchID is var sketchId && sketchId.GetObjectOfType<PlanarSketch>() is PlanarSketch host &&
                            projection.ID == id && host != null && host.ID == projection.HostSketchID &&
                            host.DbEntity.Document != null && projection.DbEntity.Document != null &&
                            host.DbEntity.Document.ID == projection.DbEntity.Document.ID &&
                            host.HostSolidID is var solidId && !solidId.IsNull && projection.HostSolidID == host.HostSolidID &&
                            projection.SrcObjectID.ParentId == host.HostSolidID &&
                            (host.Status.ToString() == "Ok" || ProjectedHistorySources.HealthySuppressed(host)))
                            ModelSketchNativeReferences410.Geometry(projection.SrcObjectID, host.HostSolidID, cancel ?? (() => { }));
                        else throw new DomainException("SKETCH_OWNERSHIP_MISMATCH",
                            "A native projected edge must retain its healthy sketch, document and exact source part.", false,
                            new { feature = id.ToString(), source = projection.SrcObjectID.ToString(), sketch = projection.HostSketchID.ToString(), sketchPart = projection.HostSolidID.ToString() });
                        // The edge is validated as a curve reference only after the ownership
                        // check passed. In diagnosis mode, a mismatch is caught by the outer
                        // handler and recorded under the feature id.
                        Inspect(new McGeomParam { ID = projection.SrcObjectID }, id, "sketch_reference");
                    }
                }
                var sweep = id.GetObjectOfType<ExtrudeAlongPathFeature>();
                if (sweep != null)
                {
                    var path = sweep.GetPath();
                    // Unlike ReferencedIds, an empty path is an error here. Null entries are
                    // passed to Inspect, where Validate reports them as
                    // missing_bound_native_identity.
                    if (path == null || path.Count == 0)
                        throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                            "Native sweep path inventory is unavailable.",
                            false, new { feature = id.ToString(), role = "sweep_path" });
                    foreach (var p in path) Inspect(p, id, "sweep_path");
                }
                var loft = id.GetObjectOfType<LoftFeature>();
                // The loft check is the last probe, so a non-loft item ends its iteration here.
                if (loft == null) continue;
                if (loft.LoftType == LoftType.LINE_CURVE) Inspect(loft.Path, id, "loft_centerline");
                if (loft.GuideRailsCount < 0)
                    throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                        "Native loft returned an invalid rail count.",
                        false, new { feature = id.ToString(), role = "loft_rail" });
                for (var index = 0; index < loft.GuideRailsCount; index++)
                {
                    var rails = loft.GetGuideRailsParams(index);
                    // An empty rail list is rejected here, while ReferencedIds would accept it.
                    if (rails == null || rails.Count == 0)
                        throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                            "Native loft rail inventory is unavailable.",
                            false, new { feature = id.ToString(), role = "loft_rail", index });
                    foreach (var p in rails) Inspect(p, id, "loft_rail");
                }
            }
            catch (DomainException exception) when (!fail)
            {
                // The three catches split by mode. In diagnosis mode, domain errors and other
                // non-cancel errors are recorded under the feature id. In fail mode, non-domain
                // errors are wrapped, while domain errors and cancellation propagate.
                failures[id.ToString()] = exception.Error.code + ": " + exception.Message;
            }
            catch (Exception exception) when (!fail && exception is not OperationCanceledException)
            {
                failures[id.ToString()] = "NATIVE_PATH_STATE_UNAVAILABLE: " + exception.Message;
            }
            catch (Exception exception) when (exception is not DomainException and not OperationCanceledException)
            {
                throw new DomainException("NATIVE_PATH_STATE_UNAVAILABLE",
                    "Reading a native feature's stored path or support inventory failed.", false,
                    new
                    {
                        feature = id.ToString(),
                        role = "feature_path_or_support_inventory",
                        reason = "native_reference_inventory_failed",
                        message = exception.Message
                    });
            }
        }
        // A reference that validated for one feature but failed for another is dropped entirely.
        // Any binding keyed by a failed consumer id is also removed.
        foreach (var failed in failures.Keys) { result.Remove(failed); bindings.Remove(failed); }
        return new(result, bindings.ToDictionary(pair => pair.Key, pair => (object)new
        {
            // The kind is native_support_source only when every use is a sketch_support role, so
            // one mixed use makes it native_path_source. The lists are deduplicated and sorted
            // ordinally. targetIds holds geometry kind strings such as work_axis, work_plane or a
            // geometry type name.
            kind = pair.Value.All(v => v.Role == "sketch_support") ? "native_support_source" : "native_path_source",
            feature = pair.Key,
            consumerIds = pair.Value.Select(v => v.Consumer).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.Ordinal).ToArray(),
            roles = pair.Value.Select(v => v.Role).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToArray(),
            targetIds = pair.Value.Select(v => v.Geometry).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToArray(),
            targetKind = "current_bound_native_geometry"
        }, StringComparer.OrdinalIgnoreCase), failures);
    }

    /// <summary>
    /// Null ids are ignored so they never enter the set.
    /// </summary>
    private static void Add(McObjectId id, HashSet<string> result) { if (!id.IsNull) result.Add(id.ToString()); }
}

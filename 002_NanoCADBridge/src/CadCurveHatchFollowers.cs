/*
 * Handles a Line, Arc or Circle that is being redefined in WCS, together with the associative
 * Hatch and native dimension objects on its persistent reactors. Collect may run once per source
 * curve: it checks the dependencies, snapshots each follower once and records the curve's final
 * geometry. CheckPlanned then builds each hatch's target boundaries from the native preview
 * curves. Complete refreshes the dimensions and hatches and verifies them in the same transaction,
 * and VerifyCommitted re-checks everything in a fresh transaction. Complete reads planned for
 * every captured hatch, so CheckPlanned must run before it.
 */
namespace NanoCADBridge;

using Teigha.DatabaseServices;
using Teigha.Geometry;
using System.Text.Json;
using NanoCAD.Contracts;
using static CadDimensionAssociation385;
using static CadNativeDimAssocBinding434;
using static CadHatchAssociationGeometry362;
using static CadLegacyPolyline408;
using static CadHatchEditingReader;

/// <summary>One preview-and-commit transaction for a modeled-WCS curve and
/// every associative Hatch and dimension that follows it. Only Line/Arc/Circle
/// sources are handled.</summary>
internal sealed class CadCurveHatchFollowers {
    /// <summary>
    /// Final geometry for each accepted source, taken from its last CurveGeometrySpec. Contains and
    /// Any read this map, and Verify checks the committed curve against it.
    /// </summary>
    private readonly Dictionary<ObjectId, CurveEditGeometry> edited = new();
    /// <summary>
    /// Keyed by hatch id, so a hatch bounded by several edited curves is captured only by the first
    /// Collect that reaches it.
    /// </summary>
    private readonly Dictionary<ObjectId, HatchState> hatches = new();
    private readonly Dictionary<ObjectId, DimensionFollower> dimensions = new();
    /// <summary>
    /// Snap name resolved at Collect time for each dimension point on an edited source. Verify
    /// evaluates the same name on the final curve.
    /// </summary>
    private readonly Dictionary<(ObjectId End, string Role), string> dimensionSnaps = new();
    /// <summary>
    /// Filled only by CheckPlanned. Complete and Verify index it directly, so a hatch that was
    /// never planned raises KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ObjectId, CadHatchAssociationGeometry362.Boundary[]> planned = new();
    /// <summary>
    /// Every dimension and hatch before-snapshot is passed to Add. It is built with 8388608, which
    /// is 8 × 1024 × 1024.
    /// </summary>
    private readonly SerializedCapacity357 snapshotBytes = new(8388608L);

    private sealed record DimensionFollower(CadDimensionAssociation385.Snapshot Before, CadDimensionAssociation385.AssociationConnections Connections);

    private static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    internal bool Contains(ObjectId source) => edited.ContainsKey(source);
    internal bool Any => edited.Count > 0;

    /// <summary>
    /// Operations that do not redefine the curve. These are the only non-curve operations Collect
    /// accepts beside WCS curve specs once followers exist.
    /// </summary>
    private static bool LeavesGeometry(EditSpec operation) =>
        operation is PropertiesSpec || operation is CopySpec || operation is Mirror2dSpec { Copy: true } ||
        operation is CopyTransform2d407 || operation is PolarRepeat2d407;

    /// <summary>
    /// Turns the stored snap mode into candidate snap names, evaluates each on the source as it is
    /// now, and keeps those within 1e-7 of the stored point. For a circle with ModeQuad and a point
    /// at the +X quadrant, only "quadrant_x_positive" survives. A mode outside the switch yields no
    /// names and therefore no match.
    /// </summary>
    private static string CurrentSnap(Entity source, PointState point) {
        string[] names = point.Snap switch {
            ObjectSnapModes.ModeEnd => new[] { "end" },
            ObjectSnapModes.ModeMid => new[] { "midpoint" },
            ObjectSnapModes.ModeCen => new[] { "center" },
            ObjectSnapModes.ModeQuad => new[] { "quadrant_x_positive", "quadrant_y_positive", "quadrant_x_negative", "quadrant_y_negative" },
            ObjectSnapModes.ModeStart => new[] { "start" },
            _ => Array.Empty<string>(),
        };
        var matched = names.Where(name => Snap(source, name).Item2.DistanceTo(point.Evaluated) <= 1e-7).ToArray();
        // Zero matches, or two coinciding candidates, leave the role ambiguous, so both cases are
        // rejected.
        if (matched.Length != 1) throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION", "The stored native dimension snap does not resolve to one current point on this boundary.");
        return matched[0];
    }

    /// <summary>
    /// Returns false, leaving the edit to other code, for any other entity type, a request without
    /// a WCS curve spec, or a curve with no Hatch and no native dimension ownership. Otherwise it
    /// validates every dependency, records snapshots and returns true. The first reactor pass only
    /// detects followers and skips unavailable ids; the second pass rejects them.
    /// </summary>
    internal bool Collect(Entity source, EditSpec[] operations, Transaction tr, Action cancel) {
        if (source.GetType() != typeof(Line) && source.GetType() != typeof(Arc) && source.GetType() != typeof(Circle)) return false;
        if (!operations.Any(op => op is CurveGeometrySpec { Workplane: null })) return false;
        using var followers = source.GetPersistentReactorIds();
        var hatches = new List<Hatch>();
        var nativeOwner = false;
        foreach (ObjectId hatchId in followers) {
            cancel();
            if (hatchId.IsNull || !hatchId.IsValid || hatchId.IsErased || hatchId.IsEffectivelyErased) continue;
            DBObject hatchObject = tr.GetObject(hatchId, OpenMode.ForRead);
            if (hatchObject is Hatch hatch) {
                hatches.Add(hatch);
            } else if (source is Arc && !nativeOwner) {
                using var nativeBinding = CadNativeDimAssocBinding434.TryBind(hatchObject);
                nativeOwner = nativeBinding is not null;
            }
        }
        if (hatches.Count == 0 && !nativeOwner) return false;
        // Past this point the curve has followers, so mixing in any operation that changes
        // geometry by another route is refused.
        if (!operations.All(op => op is CurveGeometrySpec { Workplane: null } || LeavesGeometry(op)))
            throw new DomainException("INVALID_OPERATION_ORDER", "Edit the associated contour with its final WCS curve definitions in one request. Apply other changes separately.");
        if (source.HasFields || source.Annotative == AnnotativeStates.True)
            throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "A field-bearing or annotative boundary needs its owning edit.");
        CadIndependentCurve.RequireModelIndependence(source, source.Database, tr, cancel);
        var pendingDimensions = new HashSet<ObjectId>();
        // Each reactor must be a Hatch, an organizational group reactor or a bindable native
        // dimension. Dimension reactor ids stay pending until a follower below claims them by its
        // association id.
        foreach (ObjectId id in followers) {
            cancel();
            if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "One of the source curve's dependencies is unavailable.");
            var dependency = tr.GetObject(id, OpenMode.ForRead);
            if (dependency is Hatch || CadDrawingGroups431.OrganizationalReactor(source, id, tr, cancel)) continue;
            using var dimension = CadNativeDimAssocBinding434.TryBind(dependency);
            if (dimension is null)
                throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "The boundary has a dependency other than an associative Hatch, ordinary dimension or selection group.");
            pendingDimensions.Add(id);
        }
        // True only for a Circle whose requested geometry differs from its expected geometry in
        // some curve spec.
        var changesDiameter = source is Circle && operations.OfType<CurveGeometrySpec>()
            .Any(op => op.ExpectedGeometry != op.Geometry);
        foreach (var follower in CadDimensionAssociation385.Followers(source, source.Database, tr, cancel, changesDiameter)) {
            pendingDimensions.Remove(follower.Before.Association);
            Dimension dimension = (Dimension)tr.GetObject(follower.Dimension, OpenMode.ForRead);
            var layer = (LayerTableRecord)tr.GetObject(dimension.LayerId, OpenMode.ForRead);
            if (layer.IsLocked || layer.IsDependent)
                throw new DomainException("LAYER_UNAVAILABLE", "Refreshing an associated dimension requires a local, unlocked dimension layer.");
            // A dimension already captured for another source keeps its first snapshot, but this
            // source's snap points are still recorded below.
            if (!dimensions.ContainsKey(follower.Dimension)) {
                var before = follower.Before;
                var connections = CadDimensionAssociation385.Connections(dimension, before.Association,
                    before.Points, tr, cancel);
                CadDimensionAssociation385.VerifyConnections(connections, "before_contour_edit");
                snapshotBytes.Add(new { before.Dimension, before.Sources, before.Metadata,
                    before.AssociationData, before.Containers, connections });
                dimensions.Add(follower.Dimension, new DimensionFollower(before, connections));
            }
            foreach (var point in follower.Before.Points.Where(point => point.Source == source.ObjectId))
                dimensionSnaps[(follower.Dimension, point.Role)] = CurrentSnap(source, point);
        }
        // Any reactor left here bound as a dimension but matched no follower on this boundary.
        if (pendingDimensions.Count > 0)
            throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION", "A curve reactor lacks a matching active dimension point on this boundary.");

        foreach (var hatch in hatches) {
            // For a hatch captured earlier, it is enough that this source appears in one of its
            // boundary groups.
            if (this.hatches.TryGetValue(hatch.ObjectId, out var existing)) {
                if (!existing.Groups.Any(group => group.Contains(source.ObjectId)))
                    throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "The Hatch reactor does not point back to this boundary member.");
                continue;
            }
            if (CadDrawingGroups431.HasNonOrganizationalReactors(hatch, tr, cancel))
                throw new DomainException("UNSUPPORTED_CURVE_DEPENDENCIES", "The associated Hatch has additional dependencies requiring their own edit.");
            var state = CadLegacyPolyline408.CaptureHatch(hatch, source, tr, cancel);
            snapshotBytes.Add(state.Before);
            this.hatches.Add(hatch.ObjectId, state);
        }
        edited.Add(source.ObjectId, operations.OfType<CurveGeometrySpec>().Last().Geometry);
        return true;
    }

    /// <summary>
    /// Rebuilds a hatch's boundary groups, swapping each edited source for the preview entity
    /// stored under its normalized handle. The identities map links each preview entity back to the
    /// database entity for Validate. With a null preview it uses the current database curves, which
    /// is how VerifyCommitted checks the committed state.
    /// </summary>
    private Boundary[] Geometry(HatchState saved, Transaction tr, IReadOnlyDictionary<string, Entity>? preview, Action cancel) {
        var hatch = (Hatch)tr.GetObject(saved.Id, OpenMode.ForRead);
        // Reference equality keys the map by entity instance rather than by any overridden
        // equality.
        var identities = new Dictionary<Entity, Entity>(ReferenceEqualityComparer.Instance);
        return CadHatchAssociationTopology362.Validate(saved.Groups.Select(group => group.Select(id => {
            cancel();
            var current = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (preview is null || !Contains(id)) return current;
            if (!preview.TryGetValue(Handle(id), out var stable))
                throw new DomainException("INVALID_SOURCE_PROVENANCE", "The edited boundary has no matching native preview curve.");
            // If an edited id appears twice in the groups, the same preview entity is added twice
            // and Dictionary.Add throws.
            identities.Add(stable, current);
            return stable;
        }).ToArray()).ToArray(), hatch, cancel, identities);
    }

    internal void CheckPlanned(IReadOnlyDictionary<string, Entity> preview, Transaction tr, Action cancel) {
        foreach (var saved in hatches.Values) planned[saved.Id] = Geometry(saved, tr, preview, cancel);
    }

    /// <summary>
    /// Sources are opened for write so RefreshFollowers can update their dimensions. Hatches are
    /// then refreshed to the planned boundaries. Verify skips the current-source recomputation here
    /// because the planned geometry was built from the same preview.
    /// </summary>
    internal void Complete(Transaction tr, Action cancel, List<string> warnings) {
        if (!Any) return;
        foreach (var id in edited.Keys) {
            cancel();
            Entity source = (Entity)tr.GetObject(id, OpenMode.ForWrite);
            CadDimensionAssociation385.RefreshFollowers(source, source.Database, tr, cancel,
                notice => warnings?.Add(notice));
        }
        foreach (HatchState saved in hatches.Values) {
            RefreshHatch(saved, planned[saved.Id], tr, cancel, true);
        }
        Verify(tr, cancel, verifyCurrentSources: false);
        if (dimensions.Count > 0)
            warnings?.Add("NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback.");
    }

    /// <summary>
    /// A separate transaction re-reads the committed state and also checks the hatches against the
    /// curves as they now stand.
    /// </summary>
    internal void VerifyCommitted(Database db, Action cancel) {
        using var tr = db.TransactionManager.StartTransaction();
        Verify(tr, cancel, verifyCurrentSources: true);
        tr.Commit();
    }

    /// <summary>
    /// For each dimension, the association, flags, point count, and every before point's role,
    /// source and snap must survive. Ownership and notification links must match the snapshot, with
    /// reverse links compared as sets so their order is ignored. Each recorded snap must land
    /// within 1e-7 of the evaluated point on the final curve.
    /// </summary>
    private void Verify(Transaction tr, Action cancel, bool verifyCurrentSources) {
        foreach (var (id, follower) in dimensions) {
            cancel();
            var before = follower.Before;
            Dimension dimension = (Dimension)tr.GetObject(id, OpenMode.ForRead);
            var after = CadDimensionAssociation385.Capture(dimension, dimension.Database, tr, cancel);
            if (after.Association != before.Association || after.Flags != before.Flags ||
                after.Points.Length != before.Points.Length ||
                before.Points.Any(point => !after.Points.Any(actual => actual.Role == point.Role &&
                    actual.Source == point.Source && actual.Snap == point.Snap)))
                throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The contour edit changed an existing dimension association, role or source.");
            CadDimensionAssociation385.MatchPoints(dimension, after.Points);
            CadDimensionAssociation385.CheckCircleDiameter(dimension, after, tr);
            var connections = CadDimensionAssociation385.Connections(dimension, after.Association, after.Points,
                tr, cancel);
            var expected = follower.Connections;
            if (connections.owner_handle != expected.owner_handle ||
                connections.owned_by_dimension != expected.owned_by_dimension ||
                connections.dimension_reverse_count != expected.dimension_reverse_count ||
                !connections.source_reverse_links.ToHashSet().SetEquals(expected.source_reverse_links))
                throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH",
                    "The contour edit changed the dimension's native ownership or notification links.",
                    false, new { expected, actual = connections });
            CadDimensionAssociation385.VerifyDefinition(before, after, true);
            CadDimensionAssociation385.Retained(before.Metadata, after.Metadata, after.Association,
                tr, dimension.Database, cancel, before.Containers);
            foreach (var point in after.Points) {
                if (!dimensionSnaps.TryGetValue((id, point.Role), out var snap)) continue;
                var state = CadDimensionAssociation385.Snap((Entity)tr.GetObject(point.Source, OpenMode.ForRead), snap);
                if (state.Item2.DistanceTo(point.Evaluated) > 1e-7)
                    throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "The retained dimension snap missed the final boundary geometry.");
            }
        }
        foreach (var (id, geometry) in edited)
            CadCurveGeometryEditor.Require((Entity)tr.GetObject(id, OpenMode.ForRead), geometry, "NATIVE_GEOMETRY_MISMATCH", cancel,
                false);
        foreach (var saved in hatches.Values) {
            Hatch hatch = (Hatch)tr.GetObject(saved.Id, OpenMode.ForRead);
            VerifyHatchProperties(saved, hatch, tr, cancel, "NATIVE_HATCH_ASSOCIATION_MISMATCH");
            CadHatchAssociationGeometry362.Verify(hatch, planned[saved.Id], cancel, true);
            if (verifyCurrentSources)
                CadHatchAssociationGeometry362.Verify(hatch, Geometry(saved, tr, null, cancel), cancel, true);
            // Maps each boundary member id to its group's loop type. An id in two groups makes
            // ToDictionary throw, and a hatch-reported id missing from the saved groups makes
            // types[id] throw.
            var types = saved.Groups.SelectMany((group, index) => group.Select(id => (id, saved.LoopTypes[index]))).ToDictionary(item => item.id, item => item.Item2);
            for (int i = 0; i < hatch.NumberOfLoops; i++) {
                cancel();
                using var ids = hatch.GetAssociatedObjectIdsAt(i);
                var actual = hatch.GetLoopAt(i).LoopType;
                foreach (ObjectId id in ids) {
                    using var reactors = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GetPersistentReactorIds();
                    var expected = types[id];
                    // Polyline and Derived bits are excluded from the comparison. Outermost is
                    // also excluded when either side is Derived. For example, expected
                    // External|Derived against actual External|Outermost both reduce to External
                    // and pass.
                    HatchLoopTypes ignoredExternal = HatchLoopTypes.Polyline | HatchLoopTypes.Derived;
                    if (((expected | actual) & HatchLoopTypes.Derived) != 0) ignoredExternal |= HatchLoopTypes.Outermost;
                    // Each retained source must still carry exactly one reactor link back to this
                    // hatch; none or a duplicate fails.
                    if ((actual & ~ignoredExternal) != (expected & ~ignoredExternal) ||
                        reactors.Cast<ObjectId>().Count(link => link == saved.Id) != 1)
                        throw new DomainException("NATIVE_HATCH_ASSOCIATION_MISMATCH", "A retained Hatch source lost its native loop role or reverse association.");
                }
            }
        }
    }
}

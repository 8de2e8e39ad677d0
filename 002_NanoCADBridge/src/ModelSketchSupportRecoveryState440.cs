/*
 * Checks, records and compares a part's state around recovering a planar sketch whose face support
 * was lost. Resolve confirms that the sketch, its profiles and their extrusions carry only the
 * expected lost-plane errors, and returns a Scope holding the nodes being recovered and every
 * downstream id. Capture is called once before and once after the native change. Each call returns
 * a Snapshot: a JSON design of history nodes, the sketch's local geometry and relations, profiles,
 * construction, variables, external sources and body metadata, plus a SHA-256 token. Verify and
 * VerifyCreatedDatum compare the two snapshots and throw on any difference they do not allow. When
 * storage changed they return the single unverified-storage warning.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonWire = NanoCAD.Contracts.Wire;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelSketchSupportRecoveryState440
{
    /// <summary>
    /// This is the only warning text the two verify methods return, and they return it only when
    /// the storage comparison reports a change that it still accepted as retained.
    /// </summary>
    private const string StoragePreservationUnverified =
        "NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations " +
        "changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, " +
        "unrelated records and foreign references remain checked; changed directly bound opaque payload or newly " +
        "owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. " +
        "Inspect the rebuilt part; Undo/rollback is not guaranteed.";

    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullable flow analysis that the call does not
    /// return when ok is false. After a check such as record is not null, later uses of that value
    /// therefore need no null handling.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code,
        string message) => ModelDatumPlaneState353.Need(ok, code, message);
    /// <summary>
    /// The text of an id is the key used in every dictionary, set and JSON row in this class, and
    /// most sets compare these keys with OrdinalIgnoreCase.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// Returns null for a null id, so JSON output shows null rather than the text of the null id.
    /// </summary>
    private static string? Id(McObjectId id) => id.IsNull ? null : Key(id);
    /// <summary>
    /// Removes repeated ids case-insensitively, keeping the first spelling seen, and then sorts
    /// them. The arrays therefore do not depend on native enumeration order when snapshots are
    /// compared or hashed. Example: b, A, a becomes b, A after dedupe, then A, b after sorting.
    /// </summary>
    private static string[] Sorted(IEnumerable<McObjectId> ids) =>
        ids.Select(Key).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Structural JSON comparison is delegated to ModelFeatureReorderState345.Equivalent, with the
    /// cancel callback passed through so long comparisons can be stopped.
    /// </summary>
    private static bool Equal(JsonElement a, JsonElement b, Action cancel) =>
        ModelFeatureReorderState345.Equivalent(a, b, cancel);
    /// <summary>
    /// Compares the raw JSON text of the selected sketch's frame references. Both sides come from
    /// the same reader, so any textual difference, including a change in order, counts as a changed
    /// reference.
    /// </summary>
    private static bool SameFrameReferences(Snapshot before, Snapshot after) =>
        before.Design.GetProperty("selected_sketch").GetProperty("frame_references").GetRawText() ==
        after.Design.GetProperty("selected_sketch").GetProperty("frame_references").GetRawText();

    /// <summary>
    /// Turns an item's native status records into JSON rows carrying severity name and number,
    /// description and healing actions. Failure uses these rows to decide scope, and Capture
    /// records them so that status changes show up in the snapshot token.
    /// </summary>
    internal static JsonElement Notices(HistoryItem item, Action cancel)
    {
        cancel();
        var status = item.StatusInfo;
        // With no status info or no records the result is an empty array, not an error. Failure
        // then rejects the item because it finds no error rows.
        if (status?.Records is null) return JsonWire.Element(Array.Empty<object>());
        var rows = new List<object>();
        foreach (var record in status.Records)
        {
            cancel();
            // A null entry inside the records collection stops diagnosis instead of being skipped.
            Need(record is not null, "RECOVERY_DIAGNOSIS_UNAVAILABLE",
                "A current native status record is unavailable.");
            // healing_actions stays null when the record has no action list, which is different
            // from an empty array in the compared JSON.
            var row = new
            {
                severity = record.Severity.ToString(),
                severity_code = (int)record.Severity,
                description = record.Description,
                healing_actions = record.HealingActions?.Select(action => new
                {
                    target_id = Id(action.TargetObjectId),
                    actions = action.ApplicableActions.ToString(),
                    action_value = (int)action.ApplicableActions
                }).ToArray()
            };
            // Each row is passed to a fresh ModelInventoryBudget before it is kept, so the budget
            // is applied to each row on its own.
            new ModelInventoryBudget(cancel).Add(row); rows.Add(row);
        }
        return JsonWire.Element(rows);
    }

    /// <summary>
    /// Admits an item only if it is in the active Error state and every notice with a severity code
    /// of at least 2 has exactly the expected description. Example: one code-2 row with the
    /// matching text passes, and a code-1 row with other text is ignored. A further code-3 row with
    /// different text fails the whole item.
    /// </summary>
    private static void Failure(HistoryItem item, string description, Action cancel)
    {
        // The status is compared by its enum name, and suppressed items or items beyond the end of
        // the part are rejected before any notice is read.
        Need(item.Status.ToString() == "Error" && !item.IsSuppressed && !item.IsBeyondEndOfPart,
            "RECOVERY_SCOPE_UNSUPPORTED",
            "Recovery admits only the exact active Error nodes caused by the lost sketch plane.");
        // Rows with a severity code below 2 play no part in the decision.
        var errors = Notices(item, cancel).EnumerateArray()
            .Where(row => row.GetProperty("severity_code").GetInt32() >= 2).ToArray();
        // errors.Length > 0 is required because All on an empty sequence is true. Without it an
        // Error item with no error rows would pass.
        Need(errors.Length > 0 && errors.All(row =>
                string.Equals(row.GetProperty("description").GetString(), description, StringComparison.Ordinal)),
            "RECOVERY_SCOPE_UNSUPPORTED",
            "A selected history error is not the established lost-plane error or its direct profile/extrusion " +
            "propagation. No unrelated error is waived.");
    }

    /// <summary>
    /// Fails unless the sketch is the live, unedited sketch of this part and its current support
    /// face matches expectedSupport. The sketch and its non-Ok profiles and extrusions must carry
    /// only the lost-plane error chain. Every downstream consumer must be a profile, an extrusion,
    /// a drawing follower or a non-history member of the part. The returned Scope is the input to
    /// Capture, Protected and Verify.
    /// </summary>
    internal static Scope Resolve(Mc3dSolid body, PlanarSketch sketch, McObjectId target, string expectedSupport,
        Action cancel)
    {
        // The part's history ids are materialized once and used for every membership check below.
        var contents = ModelInventoryBudget.History(body, cancel).ToArray();
        var document = body.DbEntity.Document;
        // The sketch must be hosted by this body, be listed in its history, belong to the body's
        // document and not be open in its editor.
        Need(sketch.ID != McObjectId.Null && sketch.HostSolidID == body.ID && contents.Contains(sketch.ID) &&
            sketch.DbEntity.Document?.ID == document.ID && !sketch.IsInEditMode,
            "SKETCH_OWNERSHIP_MISMATCH",
            "Recover the same actual active selected-part sketch outside its editor.");
        // The retained support must still be a face of this body. Its text must equal
        // expectedSupport case-insensitively, and it must differ from the chosen target.
        var lost = sketch.PlanarEntityID;
        Need(!lost.IsNull && lost.IsFace && lost.ParentId == body.ID &&
            Key(lost).Equals(expectedSupport, StringComparison.OrdinalIgnoreCase) && lost != target,
            "PRECONDITION_FAILED",
            "Recovery requires the exact retained failed face support ID of this sketch; reread the selected history.");
        // The sketch itself must be failing only with the plane-geometry error; any other error on
        // it stops recovery.
        Failure(sketch, "Cannot to get a sketch's plane geometry", cancel);
        // Profiles are the history items that are SketchProfile objects whose parent is this
        // sketch. At least one must exist.
        var profiles = contents.Where(id => id.GetObjectOfType<SketchProfile>() is { } value &&
            value.ParentSketchID == sketch.ID).ToArray();
        Need(profiles.Length > 0, "RECOVERY_SCOPE_UNSUPPORTED",
            "The lost sketch must retain an actual selected profile and dependent extrusion.");
        // Recovering starts with the sketch. A profile or extrusion is added only when its status
        // is not Ok, and only after Failure has confirmed that its error is the expected
        // propagated one.
        var recovering = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Key(sketch.ID) };
        foreach (var id in profiles)
        {
            var profile = id.GetObjectOfType<SketchProfile>()!;
            Need(profile.ID == id && profile.HostSolidID == body.ID &&
                profile.DbEntity.Document?.ID == document.ID, "PROFILE_OWNERSHIP_MISMATCH",
                "The failed sketch's retained profile belongs to another native owner.");
            // Profiles that are already Ok are kept in scope through the profiles array but are
            // not treated as recovering.
            if (profile.Status != HistoryItemStatus.Ok)
            {
                Failure(profile, "There is an error in the host sketch", cancel);
                recovering.Add(Key(id));
            }
        }

        // Extrusions are history items whose ProfileID is one of this sketch's profiles. Features
        // built on other profiles are not included.
        var extrusions = contents.Where(id =>
            id.GetObjectOfType<ExtrudeFeature>() is { } value && profiles.Contains(value.ProfileID)).ToArray();
        Need(extrusions.Length > 0, "RECOVERY_SCOPE_UNSUPPORTED",
            "The retained profile has no same-part extrusion to recover.");
        foreach (var id in extrusions)
        {
            var extrude = id.GetObjectOfType<ExtrudeFeature>()!;
            Need(extrude.ID == id && extrude.HostSolidID == body.ID &&
                extrude.DbEntity.Document?.ID == document.ID, "PROFILE_OWNERSHIP_MISMATCH",
                "The failed profile's extrusion belongs to another native owner.");
            // Healthy extrusions are left out of Recovering, so their status must stay Ok for
            // Capture to accept them.
            if (extrude.Status != HistoryItemStatus.Ok)
            {
                Failure(extrude, "There is an error in the base sketch profile", cancel);
                recovering.Add(Key(id));
            }
        }

        // Affected starts with the sketch and collects every dependent id that is neither the body
        // nor owned by a drawing-view follower. Protected and the driver check use it to decide
        // which graph edges may change.
        var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Key(sketch.ID) };
        var dependents = sketch.GetAllDependent(false);
        Need(dependents is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE",
            "The failed sketch's actual downstream inventory is unavailable.");
        // The dependent list is checked against the inventory budget before it is walked.
        ModelInventoryBudget.Ids(dependents, cancel);
        var views = ModelViewFollowers.Resolve(body, contents, cancel, true);
        foreach (var dependent in dependents)
        {
            cancel();
            // The body and view-owned dependents are skipped entirely, so they are neither checked
            // here nor added to Affected.
            if (dependent == body.ID || ModelViewFollowers.OwnsDependent(views, dependent)) continue;
            // Every other dependent must be in this part's history. A consumer in another part or
            // document stops recovery.
            Need(contents.Contains(dependent), "DEPENDENCY_OWNERSHIP_MISMATCH",
                "The failed sketch has an actual consumer outside the selected part and declared drawings.");
            // A dependent that is a history item must also be a profile or extrusion of this
            // sketch, or a drawing view. Any other feature type is refused. Non-history dependents
            // only need the membership check above.
            if (dependent.GetObjectOfType<HistoryItem>() is { } item)
            {
                Need(item.ID == dependent && item.HostSolidID == body.ID &&
                    item.DbEntity.Document?.ID == document.ID &&
                    (profiles.Contains(dependent) || extrusions.Contains(dependent) ||
                     dependent.GetObjectOfType<DrawingView>() is not null),
                    "RECOVERY_SCOPE_UNSUPPORTED",
                    "This bounded recovery retains direct sketch profiles/extrusions and drawing followers; " +
                    "another downstream feature requires its own recovery adapter.");
            }

            affected.Add(Key(dependent));
        }

        // If the target WorkPlane were downstream of the sketch, supporting the sketch on it would
        // create a cycle, so such targets are rejected here.
        Need(!affected.Contains(Key(target)), "CYCLIC_DEPENDENCY",
            "The chosen WorkPlane is a downstream consumer of the failed sketch.");
        // The driver is the target WorkPlane's parameter variable. It is Null when there is no
        // target or the target is not a WorkPlane. Protected and Verify later allow only that
        // variable's consumer list to change, and only by affected ids.
        var driver = target.IsNull ? McObjectId.Null
            : target.GetObjectOfType<WorkPlane>()?.ParamVarID ?? McObjectId.Null;
        // UseTargetDatum keeps its default of false in this result.
        return new Scope(sketch.ID, lost, target, driver,
            recovering, affected, profiles);
    }

    /// <summary>
    /// Converts one local sketch geometry into JSON. Lines and arcs go through
    /// SketchGeometryReader, points become finite xyz triples, and polylines become a list of line
    /// or arc segments with a closed flag. Every other type throws, so no geometry is approximated.
    /// </summary>
    private static JsonElement Geometry(EntityGeometry geometry, Action cancel)
    {
        cancel();
        // The native geometry type is converted through its integer value into GeometryType before
        // the switch.
        switch ((GeometryType)(int)geometry.GeometryType)
        {
            case GeometryType.Line:
                // The native segment is disposed as soon as it has been read.
                using (var line = geometry.LineSeg) return JsonWire.Element(SketchGeometryReader.Line(line));
            case GeometryType.Arc:
                using (var arc = geometry.CircArc) return JsonWire.Element(SketchGeometryReader.Arc(arc));
            default:
                // Points are detected by NativeSketchMembers385.IsPoint, not by the type code, and
                // they are tested before the polyline case.
                if (NativeSketchMembers385.IsPoint(geometry))
                {
                    var p = geometry.Point;
                    // A NaN or infinite coordinate fails the capture instead of reaching the JSON.
                    Need(new[] { p.X, p.Y, p.Z }.All(double.IsFinite), "INVALID_GEOMETRY",
                        "A local construction point is nonfinite.");
                    return JsonWire.Element(new { kind = "point", point = new[] { p.X, p.Y, p.Z } });
                }
                if (geometry.GeometryType == GeometryType.Polyline)
                {
                    using var polyline = geometry.Polyline;
                    using var segments = polyline.Segments;
                    var output = new List<JsonElement>();
                    // Segments are read in native index order. Example: a closed line, arc, line
                    // polyline yields three entries in that order with closed true. A segment that
                    // is neither a line nor an arc aborts the whole capture.
                    for (uint index = 0; index < segments.Count; index++)
                    {
                        cancel();
                        if (segments.SegType(index) == SegPlType.PltLineType)
                            using (var line = segments.GetLineSegAt(index)) output.Add(JsonWire.Element(SketchGeometryReader.Line(line)));
                        else if (segments.SegType(index) == SegPlType.PltArcType)
                            using (var arc = segments.GetArcSegAt(index)) output.Add(JsonWire.Element(SketchGeometryReader.Arc(arc)));
                        else throw new DomainException("RECOVERY_SCOPE_UNSUPPORTED",
                            "A retained local polyline segment needs its actual typed observation adapter.");
                    }
                    return JsonWire.Element(new { kind = "polyline", closed = polyline.IsClosed(), segments = output });
                }
                throw new DomainException("RECOVERY_SCOPE_UNSUPPORTED",
                    "Lost-support recovery reads complete native local Line/Arc/Circle/Polyline and point data; " +
                    "unsupported geometry is never reconstructed.");
        }
    }

    /// <summary>
    /// Reads the selected profile's local regions, meaning its outer loop and its holes, through
    /// ModelProfileElementsReader358.Loop. This happens while the sketch plane is lost, so no
    /// plane-dependent contour is needed. A null or empty contour list fails, and no parent contour
    /// is used in its place.
    /// </summary>
    private static JsonElement LocalProfile(SketchProfile profile, Action cancel)
    {
        var contours = profile.GetContours(true);
        Need(contours is not null && contours.Count > 0, "RECOVERY_LOCAL_PROFILE_UNAVAILABLE",
            "The failed profile does not expose its selected native LOCAL regions; no parent contour or new " +
            "profile is substituted.");
        var regions = new List<object>();
        // The same value-family marker is handed to every loop read, so all loops in this profile
        // are tagged the same way.
        var exact = JsonWire.Element(new { value_family = "native_profile_local" });
        try
        {
        foreach (var contour in contours)
        {
            cancel();
            Need(contour is not null, "RECOVERY_LOCAL_PROFILE_UNAVAILABLE",
                "A retained selected local region is unavailable.");
            // The outer loop is disposed at the end of each contour iteration, even if reading its
            // holes fails.
            using var outer = contour.External;
            var external = ModelProfileElementsReader358.Loop(outer, exact, cancel);
            var holes = contour.Internal; Need(holes is not null, "RECOVERY_LOCAL_PROFILE_UNAVAILABLE",
                "The local selected hole inventory is unavailable.");
            var internals = new List<JsonElement>();
            try
            {
                foreach (var hole in holes)
                {
                    cancel(); Need(hole is not null, "RECOVERY_LOCAL_PROFILE_UNAVAILABLE",
                        "A local selected hole is unavailable.");
                    internals.Add(ModelProfileElementsReader358.Loop(hole, exact, cancel));
                }
            }
            finally
            {
                // Holes are disposed in finally, so they are released even when a later hole
                // throws. Duplicate references are disposed only once because of the
                // reference-equality Distinct.
                foreach (var hole in holes.Distinct(ReferenceEqualityComparer.Instance))
                    (hole as IDisposable)?.Dispose();
            }
            regions.Add(new { external, @internal = internals });
        }
        }
        finally
        {
            // Contours are disposed the same way and in the same deduplicated manner, whether or
            // not reading them succeeded.
            foreach (var contour in contours.Distinct(ReferenceEqualityComparer.Instance))
                (contour as IDisposable)?.Dispose();
        }
        return JsonWire.Element(new
        {
            mc_id = Key(profile.ID), part_sketch_id = Key(profile.ParentSketchID),
            dependent_feature_id = Id(profile.Dependent3dFeatureID), regions
        });
    }

    /// <summary>
    /// Builds the selected sketch's JSON: its constraint relations, its local element geometry, its
    /// helper and input objects with metadata, and its frame references. It fails if any element is
    /// shared with another sketch. observedIds returns every id seen here, and Capture uses it to
    /// account for non-history members of the part.
    /// </summary>
    private static JsonElement SelectedSketch(PlanarSketch sketch, Multicad.DatabaseServices.McDocument owner,
        DocumentState state, Transaction tx, Action cancel, out McObjectId[] observedIds)
    {
        // The constraint manager is opened for this sketch's scope with the point network and is
        // disposed when the method ends. Its document and scope ids are written to the output.
        using var constraints = owner.Get2dConstraintsManager(Constraint2dNetType.ConstraintsPoints, sketch.ID, null);
        Need(constraints is not null, "RECOVERY_CONSTRAINTS_UNAVAILABLE",
            "The failed sketch's existing native manager is unavailable.");
        NativeSketchMembers385.RequireManagerScope(constraints, sketch, owner, false);
        // The relation inventory must be complete; a null result fails rather than producing a
        // partial list.
        var relationIds = NativeSketchInventory.CompleteIds(constraints, cancel, sketch); Need(relationIds is not null,
            "RECOVERY_CONSTRAINTS_UNAVAILABLE", "The existing exact sketch scope has no complete relation inventory.");
        ModelInventoryBudget.Ids(relationIds, cancel);
        // include holds the relation ids and, below, their variable and dimension ids. Ids in
        // include are not given local geometry later.
        var include = new HashSet<McObjectId>(relationIds);
        // relationReferences collects the objects named by each relation's three slots. Null slots
        // and null ids are skipped.
        var relationReferences = new HashSet<McObjectId>();
        var relations = new List<object>();
        // Relations are written in key order, so the array is deterministic between snapshots.
        foreach (var id in relationIds.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            using var info = constraints.GetConstraintInfo(id);
            Need(info is not null, "RECOVERY_CONSTRAINTS_UNAVAILABLE",
                "A retained existing native relation is unreadable.");
            foreach (var item in new[] { info.FirstObject, info.SecondObject, info.ThirdObject })
                if (item is not null && !item.ObjectId.IsNull) relationReferences.Add(item.ObjectId);
            if (!info.VarId.IsNull) include.Add(info.VarId);
            if (!info.DimId.IsNull) include.Add(info.DimId);
            relations.Add(new
            {
                mc_id = Key(id),
                definition = NativeSketchMembers385.DescribeRelation(info),
                geometrical = info.IsGeometrical,
                dimensional = info.IsDimensional,
                variable_id = Id(info.VarId),
                variable_name = info.VarName,
                variable_expression = info.VarExpression,
                dimension_id = Id(info.DimId),
                storage_parameter_id = Id(constraints.GetConstraintParamId(id))
            });
        }

        // Local geometry is read with the local flag set, and an empty result fails, so no
        // world-coordinate reconstruction is attempted.
        var localGeometry = sketch.GetAllItemsGeometry(true);
        Need(localGeometry is not null && localGeometry.Count > 0,
            "RECOVERY_LOCAL_GEOMETRY_UNAVAILABLE",
            "The failed sketch has no complete native LOCAL element inventory; no WCS reconstruction is attempted.");
        Dictionary<string, JsonElement> geometry;
        try
        {
        // Add rejects a repeated key, so two elements whose ids differ only in letter case stop
        // the capture.
        geometry = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, item) in localGeometry.OrderBy(pair => Key(pair.Key), StringComparer.OrdinalIgnoreCase))
        {
            Need(!id.IsNull && item is not null, "RECOVERY_LOCAL_GEOMETRY_UNAVAILABLE",
                "A retained local native element is unavailable.");
            geometry.Add(Key(id), Geometry(item, cancel));
        }
        }
        finally
        {
            // Every native geometry value is disposed once in finally, including when Geometry
            // throws part-way through the dictionary.
            foreach (var item in localGeometry.Values.Distinct(ReferenceEqualityComparer.Instance))
                (item as IDisposable)?.Dispose();
        }

        // Membership is read with all three flags set and is reported as registry_scope_ids.
        var helpers = sketch.GetContainingObjects(true, true, true);
        Need(helpers is not null, "RECOVERY_LOCAL_GEOMETRY_UNAVAILABLE",
            "Complete current sketch membership including construction is unavailable.");
        ModelInventoryBudget.Ids(helpers, cancel);
        // The observed set is the union of members, relation references, relations with their
        // variables and dimensions, and geometry keys, with duplicates removed.
        var allReferenced = helpers.Concat(relationReferences).Concat(include).Concat(localGeometry.Keys)
            .Distinct().ToArray();
        observedIds = allReferenced;
        var inputs = new List<object>();
        foreach (var id in allReferenced.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            // Any projected sketch entity among the observed ids stops recovery of the whole
            // sketch.
            Need(id.GetObjectOfType<ProjectionSketchEnt>() is null, "RECOVERY_SCOPE_UNSUPPORTED",
                "Lost-support recovery of projected/external sketch geometry needs a separately verified " +
                "reference adapter.");
            // Profiles are skipped here because Capture records them through LocalProfile, but
            // they remain in observedIds.
            if (id.GetObjectOfType<SketchProfile>() is not null) continue;
            var entity = id.GetObject();
            // Metadata is read from the database object of an McEntity or the owning entity of a
            // DbGeometry. Other objects get a placeholder family instead.
            McDbObject? metadataEntity = entity is McEntity owned ? owned.DbObject : (entity as DbGeometry)?.DbEntity;
            Need(entity is null || entity.ID == id, "OBJECT_IDENTITY_MISMATCH",
                "A retained sketch input/helper resolves another native identity.");
            Need(metadataEntity is null || metadataEntity.Document?.ID == owner.ID,
                "DEPENDENCY_OWNERSHIP_MISMATCH",
                "A retained sketch input/helper belongs to another native document.");
            // An observed id that has no geometry yet, is not a relation, variable or dimension,
            // and is not a history item is a construction or reference helper. Its local geometry
            // is read now and added to the same map, so it also appears in local_geometry.
            if (!geometry.ContainsKey(Key(id)) && !include.Contains(id) &&
                id.GetObjectOfType<HistoryItem>() is null)
            {
                using var item = sketch.GetItemGeometry(id, true);
                Need(item is not null, "RECOVERY_LOCAL_GEOMETRY_UNAVAILABLE",
                    "A retained construction/reference has no actual local geometry.");
                geometry.Add(Key(id), Geometry(item, cancel));
            }

            inputs.Add(new
            {
                mc_id = Key(id), entity_type = entity?.GetType().FullName,
                metadata = metadataEntity is null
                    ? JsonWire.Element(new { value_family = "no_proved_resident_native_helper_metadata" })
                    : ModelSketchLifecycleReader362.Metadata(id, metadataEntity, owner, state, tx, cancel)
            });
        }

        // Every other sketch in the owner document is examined. If any of its members has geometry
        // in this sketch's map, the element is shared and recovery is refused. Example: line L
        // present here and listed as a member of sketch S2 stops the capture.
        foreach (var sharedId in ModelProfileDiscovery348.Ids<PlanarSketch>(owner, cancel))
        {
            if (sharedId == sketch.ID) continue;
            var shared = sharedId.GetObjectOfType<PlanarSketch>();
            Need(shared is not null && shared.ID == sharedId, "SKETCH_BINDING_UNAVAILABLE",
                "A document sketch inventory item is unavailable.");
            var sharedMembers = shared.GetContainingObjects(true, true, true);
            Need(sharedMembers is not null, "SKETCH_BINDING_UNAVAILABLE",
                "Shared-sketch membership cannot be verified.");
            Need(!sharedMembers.Any(id => geometry.ContainsKey(Key(id))), "RECOVERY_SCOPE_UNSUPPORTED",
                "A retained failed-sketch element is shared with another sketch.");
        }
        var frame = NativeSketchFrameObservation440.Read(sketch);
        // The output combines identities, manager scope, network type, sorted membership, local
        // geometry sorted by id, relations and input metadata.
        return JsonWire.Element(new
        {
            mc_id = Key(sketch.ID), owner_document_id = Key(owner.ID),
            value_family = "native_sketch_local", frame_references = frame,
            constraint_manager_document_id = Key(constraints.DocumentId),
            constraint_manager_scope_id = Key(constraints.ScopeId),
            constraint_network = constraints.ConstraintsNetworkType.ToString(),
            registry_scope_ids = Sorted(helpers), local_geometry = geometry.OrderBy(pair => pair.Key,
                StringComparer.OrdinalIgnoreCase).Select(pair => new { mc_id = pair.Key, geometry = pair.Value }).ToArray(),
            controls = relations, retained_inputs_and_featured_helpers = inputs
        });
    }

    /// <summary>
    /// Captures every variable in the owner's mixed constraint network. Each row holds name, type,
    /// expression, host, value and downstream variables and objects. Verify and Protected use these
    /// rows to detect changes to the target WorkPlane's driver.
    /// </summary>
    private static JsonElement Variables(Multicad.DatabaseServices.McDocument owner, Action cancel)
    {
        using var variables = owner.GetDocumentVariablesManager(Constraint2dNetType.ConstraintsMixed);
        // The manager must belong to the owner document and report the mixed network type;
        // otherwise capture stops.
        Need(variables is not null && variables.DocumentId == owner.ID && variables.ConstraintsNetworkType ==
            Constraint2dNetType.ConstraintsMixed, "VARIABLES_UNAVAILABLE",
            "The actual owner MCS variable network is unavailable.");
        var ids = variables.GetAllVariables();
        Need(ids is not null, "VARIABLES_UNAVAILABLE", "The complete owner variable inventory is unavailable.");
        ModelInventoryBudget.Ids(ids, cancel);
        var rows = new List<object>();
        foreach (var id in ids.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            var info = variables.GetVariableInfo(id);
            Need(info is not null, "VARIABLES_UNAVAILABLE", "A retained owner variable is unreadable.");
            // When the value is not available, the row records null with value_available false,
            // and the finite check is applied only to available values.
            var valueAvailable = variables.GetVariableValue(id, out var value);
            Need(!valueAvailable || double.IsFinite(value), "INVALID_GEOMETRY",
                "A retained owner variable is nonfinite.");
            // Both consumer inventories must be present. Their ids are written sorted, so native
            // order does not affect the comparison.
            var direct = variables.GetDependentOnVariables(id); var native = variables.GetDependentOn3dObjects(id);
            Need(direct is not null && native is not null, "VARIABLES_UNAVAILABLE",
                "A retained variable's actual consumer inventory is unavailable.");
            rows.Add(new
            {
                mc_id = Key(id), name = info.Name, variable_type = info.Type.ToString(),
                expression = info.Expression, host_object_id = Id(variables.GetVariableHostObjectId(id)),
                value = valueAvailable ? value : (double?)null, value_available = valueAvailable,
                downstream_variables = Sorted(direct), downstream_objects = Sorted(native)
            });
        }
        return JsonWire.Element(new { document_id = Key(owner.ID), network = "MCS", variables = rows });
    }

    /// <summary>
    /// Returns a typed parameter object for a history item. The checks run in order: extrusion,
    /// revolution, projection, profile, rectangular pattern, then the external readers in a
    /// fallback chain, and the first match wins. Capture calls it only for history items.
    /// </summary>
    private static object? Parameters(McObjectId id, Action cancel)
    {
        if (id.GetObjectOfType<ExtrudeFeature>() is { } e) return new
        {
            family = "extrusion", profile_id = Id(e.ProfileID), part_operation = e.PartOperation.ToString(),
            extent = e.Extent.ToString(), termination = ModelExtrusionExtentEditor.Read(e),
            direction = e.Direction.ToString(), distance = e.Distance, angle = e.Angle,
            extent2 = e.Extent2.ToString(), distance2 = e.Distance2, angle2 = e.Angle2,
            distance_driver_id = Id(e.DistanceParamVarID), taper_driver_id = Id(e.TaperAngleParamVarID),
            distance2_driver_id = Id(e.Distance2ParamVarID), taper2_driver_id = Id(e.TaperAngle2ParamVarID)
        };
        if (id.GetObjectOfType<RevolveFeature>() is { } r) return new
        {
            family = "revolution", profile_id = Id(r.ProfileID), axis_id = Id(r.Axis.ID),
            part_operation = r.PartOperation.ToString(), full = r.IsFull, extent = r.Extent.ToString(),
            extent2 = r.Extent2.ToString(), termination = ModelRevolutionTerminationReader377.Read(r),
            direction = r.Direction.ToString(), angle = r.Angle, angle2 = r.Angle2,
            angle_driver_id = Id(r.RotationAngleParamVarID), angle2_driver_id = Id(r.RotationAngle2ParamVarID)
        };
        if (id.GetObjectOfType<ProjectionSketchEnt>() is { } p) return new
        {
            family = "projection", source_id = Id(p.SrcObjectID), host_sketch_id = Id(p.HostSketchID),
            planar_object_id = Id(p.PlanarObjectID)
        };
        if (id.GetObjectOfType<SketchProfile>() is { } profile) return new
        {
            family = "profile", mc_id = Key(profile.ID), parent_sketch_id = Id(profile.ParentSketchID),
            dependent_feature_id = Id(profile.Dependent3dFeatureID)
        };
        if (id.GetObjectOfType<RectangularPatternFeature>() is { } pattern)
        {
            // Pattern suppressed indices and both direction bindings must be readable. Directions
            // 0 and 1 are read separately, and a null result for either one fails.
            var excluded = pattern.GetSuppressedElementsIndices(); Need(excluded is not null,
                "MODEL_PARAMETERS_UNAVAILABLE", "A retained pattern exclusion inventory is unavailable.");
            var direction1 = NativePatternObservation439.TryRead(pattern, 0);
            var direction2 = NativePatternObservation439.TryRead(pattern, 1);
            Need(direction1 is not null && direction2 is not null, "MODEL_PARAMETERS_UNAVAILABLE",
                "A retained pattern direction binding is unavailable.");
            return new
            {
                family = "rectangular_pattern",
                source_ids = Enumerable.Range(0, pattern.SourceItemsCount).Select(index =>
                    {
                        // The source list is produced by a lazy Select, and ToArray runs it during
                        // construction of the object, so cancel is checked once per source item.
                        cancel();
                        return Key(pattern.GetSourceItemFeature(index));
                    }).ToArray(),
                size_1 = pattern.SizeX, size_2 = pattern.SizeY,
                distance_1 = pattern.DistancesX, distance_2 = pattern.DistancesY,
                size_1_driver_id = Id(pattern.SizeXParamVarID), size_2_driver_id = Id(pattern.SizeYParamVarID),
                distance_1_driver_id = Id(pattern.DistancesXParamVarID),
                distance_2_driver_id = Id(pattern.DistancesYParamVarID),
                direction_1 = direction1, direction_2 = direction2,
                has_sub_features = pattern.HasSubFeatureItems,
                excluded_element_indices = excluded.Select(index => new[] { index.Index1, index.Index2 }).ToArray()
            };
        }

        // The last fallback uses the non-null assertion on HistoryItem. This holds because Capture
        // calls Parameters only after it has confirmed that the id is a history item.
        return ModelManufacturingHistory.Parameters(id, cancel, false) ??
            ModelEdgeFeatureHistory.Parameters(id) ?? ModelPlacementHistory.Parameters(id) ??
            SheetMetalHistory.Read(id, id.GetObjectOfType<HistoryItem>()!.HostSolidID);
    }

    /// <summary>
    /// Builds one Snapshot. It validates each history item's health, records predecessor links and
    /// forming order, and captures the sketch, profiles, construction, metadata, variables,
    /// external sources and body. It then hashes all of these into a token. before is true for the
    /// pre-change capture, and only then may the Recovering items still be in Error.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body, Scope scope, DocumentState state, Transaction tx,
        Action cancel, bool before)
    {
        var owner = ModelProfileDiscovery348.OwnerDocument(body, state);
        var representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
        var contents = ModelInventoryBudget.History(body, cancel).ToArray();
        var sketch = ModelSketchLifecycleReader362.Resolve(Key(scope.Sketch), owner, cancel);
        var views = ModelViewFollowers.Resolve(body, contents, cancel, true);
        var previous = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var links = new List<ModelSequenceLink>(); var forming = new List<string>();
        var nodes = new List<object>();
        // The first pass records predecessor links and native node metadata for each history item
        // in key order. Non-history ids are recorded with a null predecessor.
        foreach (var id in contents.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            var item = id.GetObjectOfType<HistoryItem>(); string? predecessor = null;
            if (item is not null)
            {
                // A history item passes if it belongs to this body and document, is not beyond the
                // end of the part, and is Ok or healthily suppressed. The only other case is the
                // before capture of a Recovering item in an unsuppressed Error state. Example: an
                // Error profile in Recovering passes with before set to true and fails on the
                // after capture.
                Need(item.ID == id && item.HostSolidID == body.ID && item.DbEntity.Document?.ID == owner.ID &&
                    !item.IsBeyondEndOfPart && (item.Status == HistoryItemStatus.Ok ||
                    ProjectedHistorySources.HealthySuppressed(item) ||
                    (before && scope.Recovering.Contains(Key(id)) && item.Status == HistoryItemStatus.Error &&
                     !item.IsSuppressed)),
                    "MODEL_STATE_UNAVAILABLE", "An unrelated/unclassified retained history item is unhealthy, " +
                    "inactive or foreign. Only the frozen lost-plane propagation is admitted before recovery.");
                predecessor = Id(item.OrderObjBefore);
                nodes.Add(new
                {
                    mc_id = Key(id), document_id = Key(owner.ID), layer = item.DbEntity.Layer,
                    visibility = item.DbEntity.Visibility,
                    metadata = ModelSketchLifecycleReader362.Metadata(id, item.DbEntity, owner, state, tx, cancel)
                });
            }

            // previous uses case-insensitive keys and Add, so every history id must be unique by
            // key. Verify compares this map entry by entry.
            previous.Add(Key(id), predecessor); links.Add(new(Key(id), predecessor));
            if (ModelFeatureReorderState345.Forming(id)) forming.Add(Key(id));
        }

        // The forming-feature order is computed from the predecessor links and the views' last
        // model item. Verify requires it to be identical before and after.
        var order = ModelFeatureReorderPlanning345.FeatureOrder(links.ToArray(), forming.ToArray(),
            Key(views.LastModelItem), cancel);
        var selectedSketch = SelectedSketch(sketch, owner, state, tx, cancel, out var observedSketchIds);
        // Native path sources are inspected for every item except the selected sketch, whose
        // support is expected to be lost. Any reported failure stops capture.
        var native = NativePathSources.Inspect(contents.Where(id => id != scope.Sketch).ToArray(), cancel);
        Need(native.Failures.Count == 0, "NATIVE_PATH_STATE_UNAVAILABLE",
            "A retained source/path failure lies outside this exact failed sketch support.");
        var sources = ProjectedHistorySources.Read(body, contents, state, tx, cancel);
        var sourceIds = sources.Select(source => source.id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var observedSet = observedSketchIds.ToHashSet();
        var metadata = new List<object>();
        // The second pass builds one metadata row per content id in key order. These rows feed the
        // dependency graph used by Protected.
        foreach (var id in contents.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            if (id.GetObjectOfType<HistoryItem>() is not { } item)
            {
                // A non-history id must be explained by one of three observations: the sketch, a
                // native path source or an external source. Its value family is chosen in that
                // order of precedence.
                Need(observedSet.Contains(id) || native.Sources.Contains(Key(id)) ||
                    sourceIds.Contains(Key(id)),
                    "HISTORY_UNAVAILABLE", "A retained non-history object lacks an exact local sketch, bound " +
                    "source or external-source observation.");
                metadata.Add(new
                {
                    mc_id = Key(id), source_type = id.QueryObjectType()?.FullName, name = (string?)null,
                    status = (string?)null, suppressed = (bool?)null, part_id = (string?)null,
                    native_order_before_id = (string?)null,
                    dependencies = Array.Empty<string>(),
                    parameters = new
                    {
                        value_family = observedSet.Contains(id) ? "selected_local_sketch_member_or_control" :
                            sourceIds.Contains(Key(id)) ? "retained_external_source" : "retained_native_source"
                    }, detail_unavailable_reason = (string?)null
                }); continue;
            }

            var deps = item.GetDependsOn(false, false); Need(deps is not null,
                "HISTORY_UNAVAILABLE", "A retained history dependency inventory is unavailable.");
            ModelInventoryBudget.Ids(deps, cancel); var parameters = Parameters(id, cancel);
            // A forming feature with no typed parameters is refused, because its state could not
            // be compared after recovery.
            Need(!ModelFeatureReorderState345.Forming(id) || parameters is not null, "MODEL_PARAMETERS_UNAVAILABLE",
                "A retained forming feature needs its complete typed preservation adapter.");
            metadata.Add(new
            {
                mc_id = Key(id), source_type = id.QueryObjectType()?.FullName, name = item.Name,
                status = item.Status.ToString(), suppressed = (bool?)item.IsSuppressed, part_id = Id(item.HostSolidID),
                native_order_before_id = Id(item.OrderObjBefore), dependencies = Sorted(deps),
                parameters, detail_unavailable_reason = (string?)null
            });
        }

        var dependencyGraph = ModelDependencyGraph410.Nodes(JsonWire.Element(metadata), contents, cancel);
        var profiles = new List<object>();
        var planes = new List<JsonElement>();
        foreach (var id in contents.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            // Profiles of the selected sketch are captured as local regions because their plane is
            // lost. Other profiles go through the rebind capture.
            if (id.GetObjectOfType<SketchProfile>() is { } profile)
                profiles.Add(profile.ParentSketchID == scope.Sketch ? LocalProfile(profile, cancel)
                    : ModelProfileRebindProfiles414.Capture(profile, body, state, tx, cancel, null).Stored);
            // Every other sketch is captured as construction, and Protected drops the rows whose
            // sketch_id is the acquired target.
            if (id.GetObjectOfType<PlanarSketch>() is { } source && id != scope.Sketch)
                planes.Add(ModelSketchLifecycleReader362.Capture(body, source, state, tx, cancel).Stored);
        }
        var extraSources = new List<object>();
        foreach (var source in sources)
        {
            // Each external source is looked up by handle and opened read-only. Its geometry comes
            // from EntityAdapter.Detail, which is called without a cancellation token.
            var sourceId = CadStructureWriter.Find(state.Document.Database, source.handle);
            var entity = (Entity)tx.GetObject(sourceId, OpenMode.ForRead);
            var stored = JsonWire.Element(EntityAdapter.Detail(entity, EntityAdapter.Summary(entity, entity.OwnerId, "", "", false),
                CancellationToken.None, false, true, true));
            extraSources.Add(new
            {
                mc_id = source.id, source, geometry = stored.GetProperty("geometry"),
                native_properties = EntityAdapter.StoredProperties(entity),
                preservation = ModelProfileElementsState358.Metadata(entity, tx, cancel, false, true)
            });
        }
        var variables = Variables(owner, cancel);
        // The representation must be a non-null solid whose boundary representation passes
        // CheckEntity; otherwise capture stops.
        var solid = (Solid3d)tx.GetObject(representation, OpenMode.ForRead); Need(!solid.IsNull,
            "INVALID_GEOMETRY", "The selected part has no nonempty current native representation.");
        using (var brep = new Brep(solid))
            Need(!brep.IsNull && brep.CheckEntity(), "INVALID_GEOMETRY",
                "The selected part's native representation is invalid.");
        var bodyMetadata = ModelProfileElementsState358.Metadata(solid, tx, cancel, true, true);
        var metadataDocument = ModelProfileDiscovery348.DrawingDocument(state);
        // Constraint metadata is bound over both the history ids and the observed sketch ids, so
        // sketch members that are not history items are covered as well.
        var constraints = ModelSketchConstraintMetadata379.Bind(contents.Concat(observedSketchIds), representation,
            owner, metadataDocument, state, tx, cancel);
        // The standalone frame is optional. Any failure other than cancellation or out-of-memory
        // leaves it null, and VerifyCreatedDatum compares frames only when the before value is
        // non-null.
        NanoCAD.Contracts.SketchPlaneSpec? standalone = null;
        try { standalone = ModelSketchSupportState396.Frame(sketch); }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException) { }

        // Notices are recorded for each Recovering id in sorted order. Each id is matched to
        // exactly one content id by key text.
        var notices = JsonWire.Element(scope.Recovering.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .Select(id =>
            {
                var item = contents.Single(native => Key(native) == id).GetObjectOfType<HistoryItem>()!;
                return new { mc_id = id, status = item.Status.ToString(), notices = Notices(item, cancel) };
            }).ToArray());
        var design = JsonWire.Element(new
        {
            part_id = Key(body.ID), owner_document_id = Key(owner.ID), last_part_item_id = Id(body.LastPartItemID),
            nodes = dependencyGraph, selected_sketch = selectedSketch, profiles, construction = planes,
            native_nodes = nodes, variables, external_sources = extraSources,
            native_source_ids = native.Sources.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            native_properties = EntityAdapter.StoredProperties(solid)
        });
        // The combined design and body metadata are checked against the inventory budget before
        // hashing.
        new ModelInventoryBudget(cancel).Add(new { design, body = bodyMetadata });
        // A retirement record is captured only on the before capture and only when the scope uses
        // the target datum.
        var retiredFrame = scope.UseTargetDatum && before ? ModelSketchFrameRetirement440.Capture(body, sketch,
            selectedSketch, dependencyGraph, contents, constraints, cancel) : null;
        // The token is the uppercase hex SHA-256 of the serialized design, body metadata, notices,
        // frame and stored retirement, so a change to any of these changes the token.
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { design, body = bodyMetadata, notices, frames = standalone, retirement = retiredFrame?.stored },
            JsonWire.Json)));
        return new Snapshot(body, representation, owner, contents, previous, order, design, bodyMetadata,
            constraints, views, standalone, notices, token, retiredFrame);
    }

    /// <summary>
    /// Returns a copy of a snapshot's design with the fields that recovery is allowed to change
    /// removed or normalized. Verify can then require the before and after copies to be equal. Both
    /// sides are passed through the same rules with the same scope, acquired flag and retired frame
    /// ids.
    /// </summary>
    private static JsonElement Protected(Snapshot value, Scope scope, bool acquired, Action cancel,
        string[]? retiredFrameIds = null)
    {
        var root = JsonNode.Parse(value.Design.GetRawText())!.AsObject();
        // The nodes are replaced by ModelDependencyGraph410.ProtectedNodes, computed over the
        // affected ids.
        root["nodes"] = JsonNode.Parse(ModelDependencyGraph410.ProtectedNodes(
            JsonWire.Element(new { nodes = value.Design.GetProperty("nodes") }), scope.Affected, null, null,
            cancel).GetRawText());
        foreach (var node in root["nodes"]!.AsArray())
        {
            cancel();
            var id = node!["mc_id"]!.GetValue<string>();
            // Predecessor ids are removed from each node's dependency lists, because the order
            // links are checked separately in Verify. Example: dependencies A and P with Previous
            // equal to P become just A.
            node.AsObject().Remove("native_order_before_id");
            foreach (var fieldName in new[] { "dependencies", "stable_dependencies" })
                if (node[fieldName] is JsonArray dependencies)
                    node[fieldName] = JsonSerializer.SerializeToNode(dependencies.Select(entry =>
                        entry!.GetValue<string>()).Where(dependency => dependency != value.Previous[id])
                        .OrderBy(dependency => dependency, StringComparer.OrdinalIgnoreCase).ToArray(),
                        JsonWire.Json);
            // Recovering nodes get a fixed status marker, so an Error before and an Ok after
            // compare as equal.
            if (scope.Recovering.Contains(id))
            {
                node["status"] = "$RECOVERED_LOST_PLANE_GRAPH";
                node["detail_unavailable_reason"] = null;
            }

            if (node["parameters"] is JsonObject parameters)
                parameters.Remove("native_order_before_id");
            // The sketch node's dependencies are rebuilt from the unprotected design. Old support,
            // new support, the predecessor and any retired frame ids are removed. Example:
            // dependencies F, W, P and R, with F old support, W new support, P predecessor and R
            // retired, leave an empty list.
            if (id == Key(scope.Sketch))
            {
                var oldParent = value.Design.GetProperty("nodes").EnumerateArray()
                    .Single(item => item.GetProperty("mc_id").GetString() == id)
                    .GetProperty("dependencies").EnumerateArray()
                    .Select(item => item.GetString())
                    .Where(dependency => dependency != Key(scope.OldSupport) && dependency != Key(scope.NewSupport) &&
                        dependency != value.Previous[id] &&
                        !(retiredFrameIds ?? Array.Empty<string>()).Contains(dependency, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(dependency => dependency, StringComparer.OrdinalIgnoreCase)
                    .Select(dependency => dependency!).ToArray();
                node["dependencies"] = JsonSerializer.SerializeToNode(oldParent,
                    JsonWire.Json);
                // stable_dependencies receives a parsed copy rather than the same node, because a
                // JsonNode can have only one parent.
                node["stable_dependencies"] = JsonNode.Parse(node["dependencies"]!.ToJsonString());
                var support = node["parameters"]!.AsObject();
                // Support id, definition, offset and parameter are set to null when present,
                // because these are exactly the fields that recovery rewrites.
                foreach (var name in new[] { "support_id", "support_definition", "support_offset",
                    "support_parameter_id" })
                    if (support.ContainsKey(name))
                        support[name] = null;
            }
        }

        // Both the old and the new support are removed from the native source ids, so rebinding
        // between them does not count as a difference.
        root["native_source_ids"] = JsonSerializer.SerializeToNode(value.Design.GetProperty("native_source_ids")
            .EnumerateArray().Select(id => id.GetString()!)
            .Where(id => id != Key(scope.OldSupport) && id != Key(scope.NewSupport)).ToArray(), JsonWire.Json);
        // Only the driver variable hosted by the new support has its downstream objects filtered,
        // and only the affected ids are removed. Every other consumer must stay the same.
        if (!scope.DatumDriver.IsNull)
        {
            foreach (var variable in root["variables"]!["variables"]!.AsArray())
                if (variable?["mc_id"]?.GetValue<string>() == Key(scope.DatumDriver) &&
                    variable["host_object_id"]?.GetValue<string>() == Key(scope.NewSupport) &&
                    variable["downstream_objects"] is JsonArray downstream)
                    variable["downstream_objects"] = JsonSerializer.SerializeToNode(downstream.Select(entry =>
                        entry!.GetValue<string>()).Where(id => !scope.Affected.Contains(id))
                        .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(), JsonWire.Json);
        }
        // When the target WorkPlane was acquired during recovery, its node and its construction
        // row exist only after the change, so they are removed from both copies.
        if (acquired)
        {
            foreach (var collection in new[] { "nodes", "construction" })
            {
                var rows = root[collection]!.AsArray();
                // Rows are walked from the end so that RemoveAt does not shift rows that have not
                // yet been visited.
                for (var index = rows.Count - 1; index >= 0; index--)
                    if (rows[index]?[collection == "nodes" ? "mc_id" : "sketch_id"]?.GetValue<string>() ==
                        Key(scope.NewSupport))
                        rows.RemoveAt(index);
            }
        }

        return JsonWire.Element(root);
    }

    /// <summary>
    /// Reduces a storage binding to its handle, proof flag, reason, owner document and owner-path
    /// length, which keeps the failure payload small. A null binding gives null.
    /// </summary>
    internal static object? BindingSummary(ModelSketchConstraintMetadata379.Binding? value) => value is null ? null :
        new
        {
            value.raw_handle, value.proved, value.reason, value.owner_document_id,
            owner_path_count = value.owner_path.Length
        };

    /// <summary>
    /// Builds the diagnostic payload attached to the dependency-changed error. It contains keyed
    /// comparisons of nodes, construction and body metadata, a bounded list of per-identity storage
    /// states, the before and after frame references, and the sketch dependency edges that were
    /// added or removed.
    /// </summary>
    private static object FailureDiagnostics(Snapshot before, Snapshot after, Scope scope, JsonElement prior,
        ModelSketchConstraintMetadata379.Observation storage, Action cancel)
    {
        // Turns an array of rows into an object keyed by the given field. A later row with the
        // same key replaces an earlier one.
        System.Text.Json.JsonElement KeyedRows(System.Text.Json.JsonElement rows, string field)
        {
            var map = new System.Text.Json.Nodes.JsonObject();
            foreach (var row in rows.EnumerateArray())
            {
                cancel();
                map[row.GetProperty(field).GetString()!] = System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText());
            }
            return NanoCAD.Contracts.Wire.Element(map);
        }
        // Replaces the owned array with an object keyed by each row's common handle, so
        // differences can be reported per handle.
        System.Text.Json.JsonElement KeyedOwned(System.Text.Json.JsonElement metadata)
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(metadata.GetRawText())!.AsObject();
            var owned = new System.Text.Json.Nodes.JsonObject();
            foreach (var row in metadata.GetProperty("owned").EnumerateArray())
            {
                cancel();
                owned[row.GetProperty("common").GetProperty("handle").GetString()!] =
                    System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText());
            }
            root["owned"] = owned;
            return NanoCAD.Contracts.Wire.Element(root);
        }
        // SingleOrDefault returns null when no binding matches and throws if more than one binding
        // has the same native id.
        object StorageState(string id) => new
        {
            native_id = id,
            before = BindingSummary(before.Storage.SingleOrDefault(value =>
                value.native_id.Equals(id, StringComparison.OrdinalIgnoreCase))),
            after = BindingSummary(after.Storage.SingleOrDefault(value =>
                value.native_id.Equals(id, StringComparison.OrdinalIgnoreCase)))
        };
        string[] SketchDependencies(Snapshot part) => part.Design.GetProperty("nodes").EnumerateArray()
            .Single(row => row.GetProperty("mc_id").GetString() == Key(scope.Sketch))
            .GetProperty("dependencies").EnumerateArray().Select(id => id.GetString()!).ToArray();
        // prior is the protected before design, and storage.design is the after design as returned
        // by the storage comparison. Both are keyed for the report.
        var beforeNodes = KeyedRows(prior.GetProperty("nodes"), "mc_id");
        var afterNodes = KeyedRows(storage.design.GetProperty("nodes"), "mc_id");
        var oldConstruction = KeyedRows(prior.GetProperty("construction"), "sketch_id");
        var newConstruction = KeyedRows(storage.design.GetProperty("construction"), "sketch_id");
        // A construction row counts as changed when it is missing afterwards or is not equal.
        // AddedConstruction catches rows that exist only afterwards.
        bool ChangedConstruction(System.Text.Json.JsonProperty row) =>
            !newConstruction.TryGetProperty(row.Name, out var other) || !Equal(row.Value, other, cancel);
        bool AddedConstruction(System.Text.Json.JsonProperty row) =>
            !oldConstruction.TryGetProperty(row.Name, out var _);
        var comparisons = new ModelRepresentationDiagnostics377.Comparison[]
        {
            new("nodes", Equal(prior.GetProperty("nodes"), storage.design.GetProperty("nodes"), cancel),
                "actual_existing_protected_node_guard; identities_keyed_for_diagnostic_only", beforeNodes, afterNodes),
            new("construction", Equal(prior.GetProperty("construction"), storage.design.GetProperty("construction"),
                cancel), "actual_existing_construction_guard; identities_keyed_for_diagnostic_only",
                oldConstruction, newConstruction),
            new("body_metadata", Equal(before.BodyMetadata, storage.body, cancel),
                "actual_existing_storage_guard; owned_handles_keyed_for_diagnostic_only",
                KeyedOwned(before.BodyMetadata), KeyedOwned(storage.body))
        };
        var diagnosis = ModelRepresentationDiagnostics377.Describe(new(
            "set_model_sketch_support.recover_lost_support", Key(before.Body.ID),
            NanoCAD.Contracts.Validation.NormalizeHandle(before.Representation.Handle.ToString()),
            NanoCAD.Contracts.Validation.NormalizeHandle(after.Representation.Handle.ToString()),
            Key(before.Owner.ID), Key(after.Owner.ID), Key(before.Owner.ID), Key(after.Owner.ID), null, null,
            before.BodyMetadata.GetProperty("owned").GetArrayLength(),
            after.BodyMetadata.GetProperty("owned").GetArrayLength()), comparisons, cancel);
        // The ids of interest are the construction sketches that changed, were removed or were
        // added. They are reported together with the sketch, the body and every affected id.
        var interesting = oldConstruction.EnumerateObject().Where(ChangedConstruction).Select(row => row.Name)
            .Concat(newConstruction.EnumerateObject().Where(AddedConstruction).Select(row => row.Name));
        var identifiers = new[] { Key(scope.Sketch), Key(before.Body.ID) }.Concat(interesting).Concat(scope.Affected)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var identities = identifiers.Select(StorageState).ToArray();
        var identityStates = new List<object>();
        // Identities are added until the serialized list would exceed 1536 bytes, and the rest are
        // counted as omitted. The digest still covers all identities. Example: with 40 identities
        // of which 25 fit, count is 40, 25 are listed and omitted_identity_count is 15.
        foreach (var identity in identities)
        {
            cancel();
            // Keep the failed-solve diagnostics bounded even while identifying complete actual differences.
            if (JsonSerializer.SerializeToUtf8Bytes(identityStates.Append(identity), JsonWire.Json).Length > 1536)
                break;
            identityStates.Add(identity);
        }
        // The sketch's raw dependency edges before and after are compared. The payload reports
        // removed and added ids together with the old and new support ids.
        var beforePaths = SketchDependencies(before);
        var afterPaths = SketchDependencies(after);
        return new
        {
            Diagnosis = diagnosis, SelectedSketchFrameReferences = new
            {
                before = before.Design.GetProperty("selected_sketch").GetProperty("frame_references"),
                after = after.Design.GetProperty("selected_sketch").GetProperty("frame_references"),
                policy = "exact_observed_native_bindings_and_flags_retained; no_reference_substitution_waived; no_old_WCS_inference"
            },
            StorageIdentification = new
            {
                identities = identityStates, count = identities.Length,
                omitted_identity_count = identities.Length - identityStates.Count,
                identity_digest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                    identities, JsonWire.Json))),
                policy = "existing_exact_native_storage_bindings; no_new_identity_inference_or_private_payload_classification"
            },
            ActualGraphPathDifferences = new
            {
                removed = beforePaths.Except(afterPaths, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
                added = afterPaths.Except(beforePaths, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
                support_ID_increase = Key(scope.OldSupport),
                rebound_ID_decrease = Key(scope.NewSupport),
                policy = "actual_raw_native_ID_edges; non_support_edges_not_waived"
            }
        };
    }

    /// <summary>
    /// Requires the same body, owner and forming order, and the same content set apart from an
    /// acquired target. Every predecessor change must be one of two permitted shapes, and the
    /// driver variable must be retained. The protected designs and body metadata must then survive
    /// the storage comparison unchanged. A failure throws with diagnostics; success returns the
    /// storage warning or nothing.
    /// </summary>
    internal static string[] Verify(Snapshot before, Snapshot after, Scope scope, Action cancel)
    {
        Need(before.Body.ID == after.Body.ID && before.Owner.ID == after.Owner.ID &&
            before.Features.AsSpan().SequenceEqual(after.Features), "MODEL_ORDER_MISMATCH",
            "Support recovery changed native part ownership or forming-feature order.");
        // acquired is true only when the target WorkPlane was absent before and present after.
        // Example: the contents before are sketch and extrude, and after are sketch, extrude and
        // W, with W as the target.
        var acquired = !before.Contents.Contains(scope.NewSupport) && after.Contents.Contains(scope.NewSupport);
        // The target is dropped from the after contents only when acquired is true. Any other
        // added or missing id fails.
        Need(before.Contents.ToHashSet().SetEquals(after.Contents.Where(id => !acquired || id != scope.NewSupport)),
            "MODEL_ORDER_MISMATCH",
            "Support recovery changed native identities outside its acquired target WorkPlane.");
        // Every before link must still exist. Only two link changes are accepted, and both require
        // acquired. In the support shape the sketch now follows the new WorkPlane, and that
        // WorkPlane took the sketch's old predecessor. In the extrusion shape an extrusion of a
        // scope profile that used to follow the sketch now follows the sketch's unchanged
        // predecessor.
        foreach (var link in before.Previous)
        {
            cancel();
            Need(after.Previous.TryGetValue(link.Key, out var predecessor), "MODEL_ORDER_MISMATCH",
                "A retained history item disappeared during support recovery.");
            if (predecessor != link.Value)
            {
                var supportChange = acquired && link.Key == Key(scope.Sketch) &&
                    predecessor == Key(scope.NewSupport) && after.Previous[Key(scope.NewSupport)] == link.Value;
                var extrusionChange = acquired && link.Value == Key(scope.Sketch) &&
                    predecessor == before.Previous[Key(scope.Sketch)] &&
                    after.Previous[Key(scope.Sketch)] == before.Previous[Key(scope.Sketch)] &&
                    after.Contents.Single(native => Key(native) == link.Key).GetObjectOfType<ExtrudeFeature>() is
                        { } extrusion && scope.Profiles.Contains(extrusion.ProfileID);
                Need(supportChange || extrusionChange, "MODEL_ORDER_MISMATCH",
                    "Support recovery changed an unrelated retained predecessor.");
            }
        }
        // The driver row must exist exactly once on each side, hosted by the new support.
        // ModelProfileConsumers410.RetainedVariable decides whether it was retained, using the
        // affected ids.
        if (!scope.DatumDriver.IsNull)
        {
            var variable = before.Design.GetProperty("variables").GetProperty("variables").EnumerateArray()
                .Single(row => row.GetProperty("mc_id").GetString() == Key(scope.DatumDriver) &&
                    row.GetProperty("host_object_id").GetString() == Key(scope.NewSupport));
            Need(ModelProfileConsumers410.RetainedVariable(variable, after.Design.GetProperty("variables")
                .GetProperty("variables").EnumerateArray().Single(row =>
                    row.GetProperty("mc_id").GetString() == Key(scope.DatumDriver) &&
                    row.GetProperty("host_object_id").GetString() == Key(scope.NewSupport)),
                scope.Affected, cancel), "MODEL_DRIVER_CHANGED",
                "The chosen native datum driver changed ID, value, formula or an existing/foreign consumer outside its observed recovered-sketch graph.");
        }

        // Retired frame ids are read only when the target datum is used and are excluded from the
        // sketch's dependency edges in Protected.
        var frameIds = scope.UseTargetDatum
            ? ModelSketchFrameRetirement440.FrameIds(before.Design.GetProperty("selected_sketch")) : [];
        var oldPart = Protected(before, scope, acquired, cancel, frameIds);
        var newPart = Protected(after, scope, acquired, cancel, frameIds);
        var oldBody = before.BodyMetadata;
        var newBody = after.BodyMetadata;
        // Without the target datum, the frame references must be textually identical. With it,
        // normalization replaces both protected designs and bodies, and the flag is set to true.
        var referenceExactness = SameFrameReferences(before, after);
        var returnedToRetirementBase = referenceExactness;
        if (scope.UseTargetDatum)
        {
            var normalized = ModelSketchFrameRetirement440.Normalize(before, after, scope, oldPart, newPart, cancel);
            oldPart = normalized.before_design; newPart = normalized.after_design;
            oldBody = normalized.before_body; newBody = normalized.after_body;
            returnedToRetirementBase = true;
        }

        // ModelSketchConstraintMetadata379.Compare decides whether storage was retained and
        // returns the design and body to compare. These must equal the before design and body
        // exactly.
        var storageObservation = ModelSketchConstraintMetadata379.Compare(oldPart, newPart, oldBody, newBody,
            before.Storage, after.Storage, cancel);
        // Failure requires all three conditions together. The exception payload records which
        // frame, storage and field comparisons failed, followed by the full diagnostics.
        if (!(returnedToRetirementBase && storageObservation.retained &&
            Equal(oldPart, storageObservation.design, cancel) &&
            Equal(oldBody, storageObservation.body, cancel)))
            throw new DomainException(
            "MODEL_DEPENDENCY_CHANGED", "Support recovery changed retained local geometry, selected profile regions, " +
            "native controls/drivers, source references, user data or unrelated model state.", false,
            new
            {
                storage_failure = storageObservation.reason,
                frame_references_exact = referenceExactness,
                unconsumed_2d_declaration = scope.UseTargetDatum ? "use_target_datum" : "preserve",
                returned_to_declared_retirement_base = returnedToRetirementBase,
                actual_decoupling_declaration = before.Retirement?.stored,
                unrelated_work_plane_ids = oldPart.EnumerateObject().Where(@field =>
                    !storageObservation.design.TryGetProperty(@field.Name, out var other) ||
                    !Equal(@field.Value, other, cancel)).Select(@field => @field.Name).ToArray(),
                other_storage_differs = Equal(oldBody, storageObservation.body, cancel) ? false : true,
                diagnostics = FailureDiagnostics(before, after, scope, oldPart, storageObservation, cancel)
            });
        // Drawing-view followers are verified only after the part itself has passed.
        ModelViewFollowers.Verify(after.Body, before.Views, cancel, true);
        return storageObservation.changed
            ? new[] { StoragePreservationUnverified } : [];
    }

    /// <summary>
    /// Checks the state after a recovery datum is created but not yet consumed. This is stricter
    /// than Verify: representation, contents, order, notices and frame references must all be
    /// unchanged, and the raw designs are compared without Protected. The original frame is checked
    /// when one was captured.
    /// </summary>
    internal static string[] VerifyCreatedDatum(Snapshot before, Snapshot after, Action cancel)
    {
        Need(before.Body.ID == after.Body.ID && before.Owner.ID == after.Owner.ID &&
            before.Representation == after.Representation &&
            before.Contents.ToHashSet().SetEquals(after.Contents) &&
            before.Features.AsSpan().SequenceEqual(after.Features) && before.Previous.Count == after.Previous.Count &&
            before.Previous.All(link => after.Previous.TryGetValue(link.Key, out var value) && value == link.Value),
            "MODEL_ORDER_MISMATCH", "Creating recovery construction changed the selected failed part's identity, " +
            "history composition or assigned order.");
        // The failed status records must stay the same, so creating the datum cannot repair or
        // alter the recovering nodes.
        Need(Equal(before.Notices, after.Notices, cancel), "RECOVERY_DIAGNOSIS_CHANGED",
            "Creating the unconsumed datum changed the established failed sketch/profile/extrusion status records.");
        Need(SameFrameReferences(before, after), "SKETCH_FRAME_REFERENCES_CHANGED",
            "Creating the unconsumed recovery datum changed exact native frame-reference IDs, markers, scalar bits, " +
            "user data or flags.");
        var storage = ModelSketchConstraintMetadata379.Compare(before.Design, after.Design, before.BodyMetadata,
            after.BodyMetadata, before.Storage, after.Storage, cancel);
        Need(storage.retained && Equal(before.Design, storage.design, cancel) &&
            Equal(before.BodyMetadata, storage.body, cancel), "MODEL_DEPENDENCY_CHANGED",
            "Creating the recovery datum changed the existing failed local geometry, selected profiles, " +
            "native controls/drivers, source references, user data or unrelated model state.");
        // The frame comparison is skipped when the before capture could not compute a frame. If a
        // before frame exists, a missing after frame fails.
        if (before.Frame is not null)
        {
            Need(after.Frame is not null &&
                ModelSketchSupportRecoveryFrame440.Same(before.Frame, after.Frame),
                "SKETCH_FRAME_CHANGED",
                "Creating unconsumed recovery construction changed the observed original sketch frame.");
        }

        ModelViewFollowers.CheckStandalone(after.Body, before.Views, cancel);
        return storage.changed
            ? new[] { StoragePreservationUnverified } : [];
    }

    /// <summary>
    /// Recovery scope built by Resolve. It holds the sketch, the lost support, the target, the
    /// target's driver variable, the recovering and affected key sets and the sketch's profile ids.
    /// UseTargetDatum turns on the frame-retirement capture and normalization.
    /// </summary>
    internal sealed record Scope(
        McObjectId Sketch,
        McObjectId OldSupport,
        McObjectId NewSupport,
        McObjectId DatumDriver,
        HashSet<string> Recovering,
        HashSet<string> Affected,
        McObjectId[] Profiles,
        bool UseTargetDatum = false);

    /// <summary>
    /// One capture from Capture. It holds identities, contents, predecessor links, feature order,
    /// design and body JSON, storage bindings, view state, the optional frame, notices and the hash
    /// token, and, on before captures with the target datum, the retirement record.
    /// </summary>
    internal sealed record Snapshot(Mc3dSolid Body, ObjectId Representation, Multicad.DatabaseServices.McDocument Owner,
        McObjectId[] Contents, Dictionary<string, string?> Previous, string[] Features, JsonElement Design,
        JsonElement BodyMetadata, ModelSketchConstraintMetadata379.Binding[] Storage, ModelViewFollowers.Snapshot Views,
        NanoCAD.Contracts.SketchPlaneSpec? Frame, JsonElement Notices, string Token,
        ModelSketchFrameRetirement440.Before? Retirement = null);
}

/*
 * Reads a native planar sketch into an immutable Snapshot and checks constraint requests against
 * it. Capture derives the sketch frame and resolves a scoped constraint manager. It then walks the
 * relation, member, projection and construction inventories, classifies each item and serialises
 * everything into one JSON document whose SHA-256 hex string becomes the snapshot token. The local
 * functions Observe, ObserveConstruction and AddCurve share Capture's accumulator lists, so every
 * row lands in one place and passes the same budget. The remaining helpers take a Snapshot: Info
 * turns a relation spec into a native ConstraintInfo, RequestedReferences and SameReferences
 * compare native references, and ValidateInputs, ValidateSolved, ValidateSmoothRelations and
 * FixedRequested check geometry before and after a solve. Every precondition goes through Need,
 * which raises a DomainException carrying a stable error code.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.StandardObjects;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using ArcGeometry = Multicad.Geometry.CircArc3d;
using LineGeometry = Multicad.Geometry.LineSeg3d;

namespace NanoCADBridge;

/// <summary>
/// Stateless helpers; every call reads the live native objects again, and the only state carried
/// between calls is what a returned Snapshot holds.
/// </summary>
internal static class NativeSketchMembers385
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after the
    /// call, which is why later code can dereference values such as info or manager without a null
    /// check.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// The string form of an id is the single key used for JSON rows, for case-insensitive sorting
    /// and for matching the string ids in relation specs back to members.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// Plain points and construction points are handled alike, as construction rows rather than
    /// curve members.
    /// </summary>
    internal static bool IsPoint(EntityGeometry geometry) => (geometry.GeometryType == EntityGeomType.ptPoint || geometry.GeometryType == EntityGeomType.ptConstructionPoint);
    private static Point3 P(Point3d p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Maps a sketch-local 2D point back to world coordinates through the captured plane; the
    /// reverse of the projection LocalCurve applies.
    /// </summary>
    internal static Point3d World(SketchPlaneSpec plane, Point2 local)
    {
        return DrawingWorkplaneNative.Point(plane, local);
    }
    /// <summary>
    /// observedManager and observedConstraints let a caller pass a manager and relation inventory
    /// it already holds. When both are omitted, Capture opens and disposes its own manager and
    /// tolerates a failed inventory read, producing a snapshot with no helper rows.
    /// </summary>
    internal static Snapshot Capture(PlanarSketch sketch, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel, Constraints2D? observedManager = null, IEnumerable<McObjectId>? observedConstraints = null)
    {
        // The frame is derived by transforming the origin and the two unit points to world. For
        // example, if the origin maps to (10,0,0) and (1,0,0) maps to (11,0,0), the x axis is
        // (1,0,0).
        Point3d origin = sketch.TransformPointSketchToWorld(Point3d.Origin);
        Vector3d xAxis = sketch.TransformPointSketchToWorld(new(1, 0, 0)) - origin, yAxis = sketch.TransformPointSketchToWorld(new(0, 1, 0)) - origin;
        var plane = new SketchPlaneSpec(P(origin), new(xAxis.X, xAxis.Y, xAxis.Z), new(yAxis.X, yAxis.Y, yAxis.Z));
        // Requires unit axes that are perpendicular to within 1e-9. A scaled sketch whose x unit
        // maps to length 2 fails here, because LocalCurve and World assume an orthonormal frame.
        Need(Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.XAxis) - 1) < 1e-9 && Math.Abs(DrawingWorkplane.Dot(plane.YAxis, plane.YAxis) - 1) < 1e-9 && Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.YAxis)) < 1e-9, "SKETCH_FRAME_UNAVAILABLE", "The native sketch frame must be orthonormal.");
        ModelProfileDiscovery348.DrawingDocument(state);
        var owner = sketch.DbEntity.Document;
        // In edit mode, members are judged against the active sheet rather than the sketch's own
        // document; this input context decides ownership later.
        McDocument input = sketch.IsInEditMode ? McDocumentsManager.GetActiveSheet() : owner;
        Need(owner != null && !owner.ID.IsNull, "SKETCH_BINDING_UNAVAILABLE", "Actual native sketch owner document is unavailable.");
        Need(input != null && !input.ID.IsNull, "SKETCH_BINDING_UNAVAILABLE", "Actual native sketch input context is unavailable.");
        // The using disposes only a manager that Capture opened itself; a caller-supplied manager
        // leaves ownManager null and stays with the caller.
        using var ownManager = observedManager is null ? TryManager() : null;
        Constraints2D? manager = observedManager ?? ownManager;
        // Edit-mode capture accepts an unlinked same-sheet manager scope, as RequireManagerScope
        // allows when the flag is true.
        if (manager is not null) RequireManagerScope(manager, sketch, input, sketch.IsInEditMode);
        // pairs collects every relation, dimension and parameter helper id so that these rows are
        // later excluded from members; providers keeps one row per helper with its role, parent
        // relation and relation type.
        var pairs = new HashSet<McObjectId>(); var providers = new List<(McObjectId Row, string Role, McObjectId Relation, string Type)>();
        // Objects referenced by fix-point relations, captured later as construction points if no
        // other row holds them.
        var fixReferences = new HashSet<McObjectId>();
        var relationIds = observedConstraints;
        if (relationIds is null && manager is not null)
        {
            // The exception filter swallows failures only when Capture owns the manager. With a
            // caller-supplied manager, a failed inventory read propagates. Cancellation always
            // propagates.
            try { relationIds = NativeSketchInventory.Read(manager, sketch, cancel).Ids; }
            catch (OperationCanceledException) { throw; }
            catch (Exception) when (observedManager is null) { }
        }
        if (relationIds is not null)
        {
            // A caller-supplied inventory without a manager would leave its relation ids
            // unresolvable, so it is rejected.
            Need(manager is not null, "CONSTRAINTS_UNAVAILABLE", "An observed relation inventory requires its exact native manager.");
            ModelInventoryBudget.Ids(relationIds, cancel);
            foreach (var relation in relationIds)
            {
                // cancel is invoked once per item in every loop, so a long inventory can be
                // interrupted between items.
                cancel();
                using ConstraintInfo? info = manager.GetConstraintInfo(relation);
                // One relation without metadata fails the whole capture rather than yielding a
                // partial helper list.
                Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A native relation helper lacks actual metadata in the complete current inventory.");
                // A relation yields up to three provider rows that share its id and type. For
                // example, a distance dimension with both DimId and VarId set gives a relation
                // row, a dimension row and a parameter row; null ids are skipped.
                foreach (var (Id, Role) in new[] { (relation, "relation"), (info.DimId, "dimension"), (info.VarId, "parameter") })
                    if (!Id.IsNull) { pairs.Add(Id); providers.Add((Id, Role, relation, info.Type.ToString())); }
                // All three operand slots of a fix-point relation are checked, and any referenced
                // object id is remembered for the fix-reference pass.
                if (info.Type == ConstraintType.FixPointReference) foreach (var reference in new IConstraintObjectInfo?[] { info.FirstObject, info.SecondObject, info.ThirdObject })
                    if (reference is not null && !reference.ObjectId.IsNull) fixReferences.Add(reference.ObjectId);
            }
        }
        // The flag combinations select the member, projection and construction inventories named
        // by the locals; each one is required below.
        var containing = sketch.GetContainingObjects(true, false, false); var projections = sketch.GetContainingObjects(false, true, false); var construction = sketch.GetContainingObjects(true, true, true);
        Need(containing is not null && projections is not null && construction is not null, "SKETCH_BINDING_UNAVAILABLE", "The native member/projection/construction inventories are unavailable.");
        ModelInventoryBudget.Ids(containing, cancel); ModelInventoryBudget.Ids(projections, cancel); ModelInventoryBudget.Ids(construction, cancel);
        // Helper and projection ids are combined and handed to AbstractSplines, which returns the
        // nonresident spline items it finds, keyed by id, with their geometry JSON.
        var planeMembers = pairs.Concat(projections).ToHashSet();
        Dictionary<McObjectId, JsonElement> abstractSplines = NativeSketchMembership445.AbstractSplines(sketch, cancel, planeMembers);
        // Candidate members are the contained items plus the abstract splines, deduplicated.
        var ordered = containing.Concat(abstractSplines.Keys).Distinct().ToArray();
        var sources = new Dictionary<McObjectId, McObjectId>();
        // Scans every projection entity in the owner document. Any member that serves as a
        // projection source is mapped to the first such projection, since TryAdd keeps the first
        // entry.
        foreach (var projectionId in ModelProfileDiscovery348.Ids<ProjectionSketchEnt>(owner, cancel))
        {
            cancel();
            var projection = projectionId.GetObjectOfType<ProjectionSketchEnt>();
            if (projection is not null && ordered.Contains(projection.SrcObjectID))
            {
                // A projection whose source is one of our members must be fully bound; otherwise
                // the source role cannot be trusted and the capture fails.
                Need(projection.ID == projectionId && projection.DbEntity.Document?.ID == owner.ID && !projection.HostSketchID.IsNull, "SKETCH_BINDING_UNAVAILABLE", "A current source projection lacks its exact native identity, owner or sketch binding.");
                sources.TryAdd(projection.SrcObjectID, projectionId);
            }
        }
        var peerMembers = new Dictionary<McObjectId, McObjectId>();
        // Finds members also contained by another sketch in the same document. Such members are
        // later marked not owned, because editing them would affect that sketch.
        foreach (var peerId in ModelProfileDiscovery348.Ids<PlanarSketch>(owner, cancel))
        {
            cancel();
            if (peerId == sketch.ID) continue;
            PlanarSketch? peer = peerId.GetObjectOfType<PlanarSketch>();
            // An unresolvable peer is skipped unless abstract splines exist. Their sharing can
            // only be ruled out through each peer's geometry map, so an unreadable peer then fails
            // the capture.
            if (peer is null || peer.ID != peerId || peer.DbEntity.Document?.ID != owner.ID)
            {
                Need(abstractSplines.Count == 0, "SKETCH_BINDING_UNAVAILABLE", "An abstract Spline's peer-sketch owner inventory is unavailable.");
                continue;
            }
            foreach (var candidate in containing) { cancel(); if (peer.ContainsObject(candidate)) peerMembers.TryAdd(candidate, peerId); }
            if (abstractSplines.Count > 0)
            {
                // Abstract splines have no resident object for ContainsObject, so they are checked
                // against the peer's geometry-id map instead.
                var peerGeometry = peer.GetAllItemsGeometry(false);
                Need(peerGeometry is not null, "SKETCH_BINDING_UNAVAILABLE", "An abstract Spline's peer geometry-ID inventory is unavailable; nonsharing is not inferred.");
                try
                {
                    ModelInventoryBudget.Ids(peerGeometry.Keys, cancel);
                    foreach (var candidate in abstractSplines.Keys) { cancel(); if (peerGeometry.ContainsKey(candidate)) peerMembers.TryAdd(candidate, peerId); }
                }
                finally { foreach (var value in peerGeometry.Values.Distinct(ReferenceEqualityComparer.Instance)) if (value is IDisposable doomed) doomed.Dispose(); }
            }
        }
        Need(input is not null && !input.ID.IsNull, "SKETCH_BINDING_UNAVAILABLE", "Actual native sketch input context is unavailable.");
        // These accumulators are shared with the local functions at the end of Capture and
        // together form the stored JSON.
        var members = new List<Member>(); var objectStates = new List<object>(); var objectStateIds = new HashSet<McObjectId>(); var construct = new List<Construction>();
        // Every produced row is added to this budget as it is created.
        var budget = new ModelInventoryBudget(cancel);
        // Sorting by the case-insensitive key makes member order, the stored JSON and therefore
        // the token independent of native inventory order.
        foreach (var id in ordered.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            // Helper rows, projections, profiles and history items are not curve members;
            // projections are captured separately below.
            if (pairs.Contains(id) || projections.Contains(id) || id.GetObjectOfType<SketchProfile>() is not null || id.GetObjectOfType<HistoryItem>() is not null) continue;
            var value = id.GetObjectOfType<DbGeometry>();
            // An abstract item is one that neither the typed nor the generic lookup can resolve to
            // a resident object.
            bool abstractItem = value is null && id.GetObject() is null;
            bool abstractGeometry = abstractSplines.ContainsKey(id);
            // Both lookups returning null is not merely an abstract sketch curve. A deleted,
            // deferred or otherwise nonresident native object must remain forensically distinct.
            Need(!id.IsNull && (abstractGeometry ? abstractItem : sketch.ContainsObject(id)), "SKETCH_BINDING_UNAVAILABLE", "A native input lost its exact selected-sketch object membership or observed nonresident Spline geometry identity.");
            // Ownership starts false and is granted only when the member's document matches the
            // input context.
            bool ownedResident = false;
            string? note = null;
            // A resident item that does not resolve to a DbGeometry with the same id and a
            // document cannot be classified. Its type and geometry are probed only to enrich the
            // error, and probe failures are recorded instead of thrown.
            if (!abstractItem && (value is null || value.ID != id || value.DbEntity.Document is null))
            {
                object? generic = null; object? exception = null; string? itemType = null; string? actualType = null;
                try
                {
                    actualType = id.ClassName; itemType = id.GetObject()?.GetType().FullName;
                    using EntityGeometry? observed = sketch.GetItemGeometry(id, false);
                    generic = new { available = observed is not null, GeometryType = observed?.GeometryType.ToString() };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { exception = new { type = ex.GetType().Name, hresult = ex.HResult }; }
                throw new DomainException("SKETCH_BINDING_UNAVAILABLE", "A containing input lacks its exact current DbGeometry identity/document/member binding.", false, new
                {
                    sketch_id = Key(sketch.ID), inspected_sketch_in_edit_mode = sketch.IsInEditMode, contained_entity_id = Key(id),
                    contained_type = actualType,
                    contained_type_full_name = itemType,
                    selected_plane_sketch_interface_proved = false,
                    was_selected_plane_sketch_interface = "unclassified_containing_item", generic_geometry = generic, observed_geometry_exception = exception
                });
            }
            else
            {
                Observe(id, value, abstractItem);
                // Abstract items count as owned. In edit mode, a resident member on a document
                // other than the active sheet stays unowned with an explanatory note.
                ownedResident = value is null || value.DbEntity.Document.ID == input.ID;
                if (!ownedResident) note = "native_member_document_differs_from_actual_sketch_context; ownership_not_inferred";
            }
            // Projection sources and peer-sketch members override ownership. When both apply, the
            // peer note wins because it is assigned last.
            if (sources.TryGetValue(id, out McObjectId source)) { ownedResident = false; note = "actual_current_projection_source: " + Key(source) + "; use source drawing constraints"; }
            if (peerMembers.TryGetValue(id, out McObjectId peerSketch)) { ownedResident = false; note = "actual_other_sketch_member: " + Key(peerSketch) + "; shared input is outside this edit"; }
            using var geometry = sketch.GetItemGeometry(id, false);
            Need(geometry is not null, "SKETCH_GEOMETRY_UNAVAILABLE", "Actual native item WCS geometry is unavailable.");
            // The abstract spline seen in the geometry map must still read as a compound spline
            // here.
            Need(!abstractGeometry || geometry.GeometryType == EntityGeomType.ptCompSpline, "SKETCH_GEOMETRY_UNAVAILABLE", "An abstract Spline changed its native geometry type during current observation.");
            string nativeType = geometry.GeometryType.ToString();
            // A construction point must belong to the actual sketch input context.
            if (IsPoint(geometry))
            {
                // value is non-null whenever abstractItem is false, because the branch above
                // throws for unresolved resident items. A resident point must belong to the input
                // context.
                Need(abstractItem || value!.DbEntity.Document.ID == input.ID, "SKETCH_BINDING_UNAVAILABLE", "A native construction point belongs to another edit context.");
                ObserveConstruction(id, geometry);
                continue;
            }
            // Whole curves are recorded with the same member and object id and no segment index,
            // so DirectCurveReference treats them as direct references.
            if (geometry.GeometryType == EntityGeomType.ptLineSeg) using (LineGeometry? line = geometry.LineSeg) AddCurve(id, id, null, nativeType, Wire.Element(SketchGeometryReader.Line(line)), ownedResident, note);
            else if (geometry.GeometryType == EntityGeomType.ptCircArc) using (ArcGeometry? arc = geometry.CircArc) AddCurve(id, id, null, nativeType, Wire.Element(SketchGeometryReader.Arc(arc)), ownedResident, note);
            else if (geometry.GeometryType == EntityGeomType.ptCompSpline) using (NurbCurve3d? curve = geometry.Nurb) { JsonElement publicGeometry = NativeSketchCurveGeometry445.Spline(curve!, cancel); Need(!abstractGeometry || ModelParameterSnapshot.Equivalent(abstractSplines[id], publicGeometry), "SKETCH_GEOMETRY_UNAVAILABLE", "The abstract Spline's full WCS item geometry differs from its actual geometry-ID map observation."); AddCurve(id, id, null, nativeType, publicGeometry, ownedResident, note); }
            else if (geometry.GeometryType == EntityGeomType.ptEllipArc) using (EllipArc3d? arc = geometry.EllipArc) AddCurve(id, id, null, nativeType, NativeSketchCurveGeometry445.Ellipse(arc!, cancel), ownedResident, note);
            else if (geometry.GeometryType == EntityGeomType.ptPolyline) using (Polyline3d? polyline = geometry.Polyline)
                {
                    // Each polyline segment becomes its own member. For example, a three-segment
                    // polyline yields three members with SDK segment ids, the polyline as object
                    // id, segment indices 0, 1 and 2, and shared ownership and note.
                    using var segments = polyline!.Segments;
                    for (int i = 0; i < segments.Count; i++)
                    {
                        cancel();
                        // The segment id from MakePolylineSegmentId is the id later used when
                        // relations name this segment.
                        var segment = ConstraintInfo.MakePolylineSegmentId(id, i); Need(!segment.IsNull, "SKETCH_BINDING_UNAVAILABLE", "SDK segment reference is unavailable.");
                        if (segments.SegType((uint)i) == SegPlType.spLine) using (LineGeometry? line = segments.GetLineSegAt((uint)i)) AddCurve(segment, id, i, nativeType, Wire.Element(SketchGeometryReader.Line(line)), ownedResident, note);
                        else if (segments.SegType((uint)i) == SegPlType.spArc) using (ArcGeometry? arc = segments.GetArcSegAt((uint)i)) AddCurve(segment, id, i, nativeType, Wire.Element(SketchGeometryReader.Arc(arc)), ownedResident, note);
                        else if (segments.SegType((uint)i) == SegPlType.spSpl) using (NurbCurve3d? curve = segments.GetNurbSegAt((uint)i)) AddCurve(segment, id, i, nativeType, NativeSketchCurveGeometry445.Spline(curve!, cancel), ownedResident, note);
                        else if (segments.SegType((uint)i) == SegPlType.spElips) using (EllipArc3d? arc = segments.GetEllipsSegAt((uint)i)) AddCurve(segment, id, i, nativeType, NativeSketchCurveGeometry445.Ellipse(arc!, cancel), ownedResident, note);
                        else throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "A native polyline segment lacks its supported Line/Arc adapter.");
                    }
                }
            else throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "Native input is outside the supported sketch curve adapter.");
        }
        // Same-sketch projections are captured as reference-only members.
        foreach (var id in projections.Distinct().OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            ProjectionSketchEnt? projection = id.GetObjectOfType<ProjectionSketchEnt>();
            // A projection is accepted only while it is hosted by this sketch, lives in the owner
            // document, has a source, reports status Ok and is not suppressed.
            Need(projection is not null && projection.ID == id && projection.HostSketchID == sketch.ID && projection.DbEntity.Document?.ID == owner.ID && !projection.SrcObjectID.IsNull && projection.Status.ToString() == "Ok" && !projection.IsSuppressed, "SKETCH_BINDING_UNAVAILABLE", "A reference projection lacks its exact selected-sketch/source/owner binding.");
            using EntityGeometry? projected = sketch.GetItemGeometry(id, false);
            Need(projected is not null, "SKETCH_GEOMETRY_UNAVAILABLE", "Reference projection geometry is unavailable in WCS.");
            // The projection's object row records its source and display state, so a change to any
            // of them changes the token.
            var projectionState = new { id = Key(id), owner_document_id = Key(owner.ID), source_id = Key(projection.SrcObjectID), layer = projection.DbEntity.Layer, visibility = projection.DbEntity.Visibility, metadata = ModelSketchLifecycleReader362.Metadata(id, projection.DbEntity, owner, state, tx, cancel) };
            budget.Add(projectionState);
            objectStates.Add(projectionState);
            objectStateIds.Add(id);
            // Only line and arc projections have adapters; any other projected geometry fails the
            // capture.
            if (projected.GeometryType == EntityGeomType.ptLineSeg) using (LineGeometry line = projected.LineSeg) AddCurve(id, id, null, projected.GeometryType.ToString(), Wire.Element(SketchGeometryReader.Line(line)), false, "retained_same_sketch_projection; reference_only; native_solve_must_preserve_its_geometry_and_source", true);
            else if (projected.GeometryType == EntityGeomType.ptCircArc) using (ArcGeometry arc = projected.CircArc) AddCurve(id, id, null, projected.GeometryType.ToString(), Wire.Element(SketchGeometryReader.Arc(arc)), false, "retained_same_sketch_projection; reference_only; native_solve_must_preserve_its_geometry_and_source", true);
            else throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "This reference projection needs its own supported native geometry adapter.");
        }
        // Native sketches may expose resident helper Points outside both persistent curve roles.
        // Observe these read-only construction rows independently; never derive the point from
        // a body curve or create/update them through this executor.
        foreach (var id in construction.Except(ordered).Except(projections).Except(pairs).Distinct().OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            // Null geometry is tolerated in this pass, unlike the member loop where it is fatal.
            cancel(); using EntityGeometry? observed = sketch.GetItemGeometry(id, false); if (observed is null) continue;
            if (IsPoint(observed)) ObserveConstruction(id, observed);
        }
        // Points referenced by fix relations are captured when no other row holds them.
        foreach (var id in fixReferences.OrderBy(Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            if (construct.Any(c => c.Id == id) || members.Any(member => member.Id == id || member.ObjectId == id)) continue;
            using EntityGeometry? observed = sketch.GetItemGeometry(id, false);
            if (observed is not null && IsPoint(observed) && sketch.ContainsObject(id)) ObserveConstruction(id, observed);
        }
        // Each relation, dimension and parameter provider row is reported with its helper metadata.
        var internalRows = new List<object>();
        foreach (var row in providers.OrderBy(candidate => Key(candidate.Row), StringComparer.OrdinalIgnoreCase).ThenBy(candidate => candidate.Role, StringComparer.Ordinal).ThenBy(candidate => Key(candidate.Relation), StringComparer.OrdinalIgnoreCase))
        {
            cancel();
            // Providers exist only when a relation inventory was read, which requires a manager,
            // so this throw is a guard rather than an expected path.
            Constraints2D actualManager = manager ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE", "An actual helper role lacks its scoped native manager.");
            JsonElement metadata; string? providerTypeName = null, providerOwner = null;
            try
            {
                McObject? rowObject = row.Row.GetObject();
                providerTypeName = rowObject?.GetType().FullName;
                // The identity check raises a DomainException, which the catch below rethrows;
                // only other native failures are turned into an unavailable-metadata marker.
                if (rowObject is not null) Need(rowObject.ID == row.Row, "OBJECT_IDENTITY_MISMATCH", "A native relation helper resolves to a different actual object.");
                var rowEntity = rowObject as McEntity;
                // Entities expose their database object through DbObject, and geometry through
                // DbEntity; anything else leaves the metadata unavailable.
                McDbObject? rowDbObject = rowEntity is not null ? rowEntity.DbObject : (rowObject as DbGeometry)?.DbEntity;
                McDocument? rowDocument = rowDbObject?.Document;
                providerOwner = rowDocument?.ID.ToString();
                metadata = rowDbObject is not null && rowDocument is not null ? ModelSketchLifecycleReader362.Metadata(row.Row, rowDbObject, rowDocument, state, tx, cancel) : Wire.Element(new { metadata_unavailable = "no_proved_resident_native_helper_metadata" });
            }
            catch (OperationCanceledException) { throw; }
            catch (DomainException) { throw; }
            catch (Exception ex) { metadata = Wire.Element(new { metadata_unavailable = "native_helper_metadata_unavailable", type = ex.GetType().Name, hresult = ex.HResult }); }
            // member_inventory_seen and construction_inventory_seen record whether the helper id
            // also appeared among candidate members or construction items.
            var internalRow = new { id = Key(row.Row), provider_role = row.Role, provides_public_relation_id = Key(row.Relation), source_public_relation_type = row.Type,
                manager_document_id = Key(actualManager.DocumentId), sketch_id = Key(sketch.ID), scope_id = actualManager.ScopeId.IsNull ? null : Key(actualManager.ScopeId), constraints_network_type = actualManager.ConstraintsNetworkType.ToString(),
                member_inventory_seen = ordered.Contains(row.Row), construction_inventory_seen = construction.Contains(row.Row), provider_type_name = providerTypeName, provider_owner_document_id = providerOwner, helper_metadata = metadata };
            budget.Add(internalRow);
            internalRows.Add(internalRow);
        }
        // At least one curve member is required and member ids must be distinct; a sketch holding
        // only construction points fails here.
        Need(members.Count > 0 && members.Select(row => row.Id).Distinct().Count() == members.Count, "SKETCH_BINDING_UNAVAILABLE", "No distinct current native inputs were observed.");
        // Object rows are sorted by id, independently of the order in which they were observed, so
        // the serialised document is stable.
        var stored = Wire.Element(new { sketch_id = Key(sketch.ID), owner_document_id = Key(owner.ID), member_context_document_id = Key(input.ID), plane, members = members.Select(Describe).ToArray(),
            objects = objectStates.Select(Wire.Element).OrderBy(row => row.GetProperty("id").GetString(), StringComparer.OrdinalIgnoreCase).ToArray(),
            construction = construct.Select(c => new { id = Key(c.Id), geometry = c.Geometry }).ToArray(),
            constraint_helpers = internalRows,
            projection_ids = projections.Select(Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray() });
        budget.Add(stored);
        // The token is the uppercase hex SHA-256 of the stored JSON serialised with Wire.Json. Any
        // change in members, geometry, ownership notes, metadata or helpers gives a different
        // token. Helpers holds the sorted provider ids.
        return new Snapshot(sketch, plane, members.ToArray(), stored, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stored, Wire.Json))), construct.ToArray(), pairs.OrderBy(Key, StringComparer.OrdinalIgnoreCase).ToArray());

        // A manager that cannot be opened or scoped yields null, so capture continues without
        // relation helpers; cancellation still propagates.
        Constraints2D? TryManager()
        {
            try { return Manager(sketch, sketch.IsInEditMode); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }
        // Records one object-state row per id; a second call for the same id is ignored because
        // HashSet.Add returns false.
        void Observe(McObjectId id, DbGeometry? value, bool abstractItem)
        {
            if (!objectStateIds.Add(id)) return;
            // Abstract items get a placeholder row with no native metadata; resident items record
            // their own document, type, layer, visibility and lifecycle metadata.
            object objectState = value is null
                ? new { id = Key(id), owner_document_id = Key(owner.ID), sketch_id = Key(sketch.ID), state = "abstract_native_sketch_item", type = (string?)null, is_construction = abstractItem, metadata = Wire.Element(new { metadata_unavailable = abstractSplines.ContainsKey(id) ? "exact_native_WCS_geometry_map_and_GetItemGeometry; actual_resident_native_object_absence_observed" : "exact_contained_abstract_sketch_geometry; actual_resident_native_object_absence_observed" }) }
                : new { id = Key(id), owner_document_id = Key(value.DbEntity.Document.ID), sketch_id = Key(sketch.ID), state = "resident_native_geometry", type = value.GetType().FullName, is_construction = false, layer = value.DbEntity.Layer, visibility = value.DbEntity.Visibility, metadata = ModelSketchLifecycleReader362.Metadata(id, value.DbEntity, value.DbEntity.Document, state, tx, cancel) };
            budget.Add(objectState);
            objectStates.Add(objectState);
        }
        // The point must be finite. Its object row is recorded at most once, but a construction
        // row is appended on every call; the passes that call this never pass the same id twice.
        void ObserveConstruction(McObjectId id, EntityGeometry geometry)
        {
            Point3d point = geometry.Point;
            Need(double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z), "SKETCH_GEOMETRY_UNAVAILABLE", "Native construction point is nonfinite.");
            if (!objectStateIds.Contains(id))
            {
                // A helper may also reference a resident native point. Observe the actual
                // independent native item rather than using the helper scene ID as input.
                DbGeometry? resident = id.GetObjectOfType<DbGeometry>();
                McObject? raw = resident ?? id.GetObject();
                Need(raw is null || raw.ID == id, "OBJECT_IDENTITY_MISMATCH", "A native construction reference resolved a different object.");
                if (resident is not null)
                {
                    Need(resident.ID == id && resident.DbEntity.Document is not null, "SKETCH_BINDING_UNAVAILABLE", "A resident construction point lost its actual native identity/document.");
                    Observe(id, resident, false);
                }
                else if (raw is null)
                    Observe(id, null, true);
                else
                {
                    // A resolved object that is not DbGeometry is still recorded, with metadata
                    // only when an entity with a document is available.
                    var entity = raw as McEntity; var dbObject = entity?.DbObject; var document = dbObject?.Document;
                    var constructionState = new { id = Key(id), owner_document_id = document is null ? null : Key(document.ID), sketch_id = Key(sketch.ID), state = "native_construction_object", type = raw.GetType().FullName,
                        is_construction = false, metadata = dbObject is not null && document is not null ? ModelSketchLifecycleReader362.Metadata(id, dbObject, document, state, tx, cancel) : Wire.Element(new { metadata_unavailable = "construction_native_residence_metadata_unavailable" }) };
                    // This branch bypasses Observe, so it marks the id as seen itself.
                    objectStateIds.Add(id); budget.Add(constructionState); objectStates.Add(constructionState);
                }
            }
            // Construction geometry is stored as world coordinates in a single point array.
            var observedPoint = new Construction(id, Wire.Element(new { point = new double[] { point.X, point.Y, point.Z } }));
            budget.Add(new { id = Key(id), geometry = observedPoint.Geometry });
            construct.Add(observedPoint);
        }
        // Converts a member's world geometry to a sketch-local curve, rejects nonfinite results
        // and appends the member row; projections pass referenceOnly as true.
        void AddCurve(McObjectId member, McObjectId objectId, int? segment, string type, JsonElement geometry, bool owned, string? reason, bool referenceOnly = false)
        {
            SketchConstraintCurve curve = LocalCurve(Key(member), geometry, plane, cancel);
            // Start, end and centre may be absent, but any coordinate present, and the radius and
            // sweep, must be finite.
            Need(FiniteOptionalPoint(curve.Start) && FiniteOptionalPoint(curve.End) && FiniteOptionalPoint(curve.Center) && double.IsFinite(curve.Radius) && double.IsFinite(curve.Sweep), "SKETCH_GEOMETRY_UNAVAILABLE", "Native sketch curve has nonfinite geometry.");
            var inputMember = new Member(member, objectId, segment, type, geometry, curve, owned, reason!, referenceOnly);
            budget.Add(new { id = Key(member), object_id = Key(objectId), segment, geometry, owned, reason, reference_only = referenceOnly });
            members.Add(inputMember);
        }
    }
    /// <summary>
    /// Projects serialised world geometry into the sketch plane. Lines project both endpoints,
    /// splines and elliptical arcs go to NativeSketchCurveGeometry445, and circular arcs go to
    /// ModelPolycurve. Unknown kinds return an unsupported curve rather than throwing.
    /// </summary>
    internal static SketchConstraintCurve LocalCurve(string id, JsonElement g, SketchPlaneSpec plane, Action cancel)
    {
        // Points are read as three-element [x, y, z] arrays.
        Point3 Point(JsonElement p) => new(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble());
        return g.GetProperty("kind").GetString() switch
        {
            "line" => new(id, "line", DrawingWorkplane.Local(plane, Point(g.GetProperty("start"))), DrawingWorkplane.Local(plane, Point(g.GetProperty("end")))),
            "spline" or "elliptical_arc" => NativeSketchCurveGeometry445.Curve(id, g, plane, cancel),
            "circular_arc" => ModelPolycurve.FromSketchArc(id, Point(g.GetProperty("center")), g.GetProperty("radius").GetDouble(),
                Point(g.GetProperty("normal")), Point(g.GetProperty("reference_direction")), g.GetProperty("start_angle").GetDouble(), g.GetProperty("end_angle").GetDouble(), plane),
            _ => new(id, "unsupported")
        };
    }
    internal static NativeSketchMember385 Describe(Member value) => new(Key(value.Id), Key(value.ObjectId), value.NativeType, value.Segment, value.Geometry, value.Owned, value.Reason, value.ReferenceOnly);
    /// <summary>
    /// Mobility is read on a best-effort basis before capture; only cancellation and response-limit
    /// errors escape that step. A capture failure is returned as an unready binding with its code
    /// and message, together with any mobility already read.
    /// </summary>
    internal static NativeSketchBindings385 Observe(PlanarSketch sketch, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        SketchMobilityReport? mobility = null;
        try
        {
            using Constraints2D manager = Manager(sketch);
            var native = NativeSketchInventory.Read(manager, sketch, cancel);
            mobility = NativeSketchMobilityReader.Read(sketch, manager, native, null, null, cancel);
        }
        catch (OperationCanceledException) { throw; }
        catch (DomainException bounded) when (bounded.Error.code == "RESPONSE_LIMIT_EXCEEDED") { throw; }
        catch (Exception) { /* Native input capture remains separately fail-closed below. */ }
        try
        {
            // Capture runs with no observed manager, so it opens and disposes its own.
            var captured = Capture(sketch, state, tx, cancel);
            return new NativeSketchBindings385(true, null, captured.Token, captured.Members.Select(Describe).ToArray(), "bridge_document_revision",
                "exact native sketch item IDs and WCS geometry, resident or abstract; segments use SDK MakePolylineSegmentId; no inspection-ID alias", mobility);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new(false, ex is DomainException bound ? bound.Error.code + ": " + bound.Message : ex.GetType().Name, "", Array.Empty<NativeSketchMember385>(),
            "bridge_document_revision", "native inputs unavailable; no edit readiness inferred", mobility); }
    }
    /// <summary>
    /// Picks the MCS network against the active sheet in edit mode, and the WCS network against the
    /// sketch's document otherwise. The caller owns the returned manager; on a failed scope check
    /// it is disposed before rethrowing.
    /// </summary>
    internal static Constraints2D Manager(PlanarSketch sketch, bool allowUnlinkedEditScope = false)
    {
        McDocument? owner = sketch.IsInEditMode ? McDocumentsManager.GetActiveSheet() : sketch.DbEntity.Document;
        Need(owner != null && !owner.ID.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "The actual current sketch sheet/document is unavailable.");
        using var plane = sketch.Plane;
        Constraints2D manager = owner.Get2dConstraintsManager(sketch.IsInEditMode ? Constraint2dNetType.MCS : Constraint2dNetType.WCS, sketch.ID, plane);
        Need(manager is not null, "CONSTRAINTS_UNAVAILABLE", "The actual current sketch manager is unavailable.");
        try { RequireManagerScope(manager, sketch, owner, allowUnlinkedEditScope); return manager; }
        catch { manager.Dispose(); throw; }
    }
    internal static void RequireManagerScope(Constraints2D manager, PlanarSketch sketch, McDocument owner, bool allowUnlinkedEditScope = false)
    {
        // The manager must belong to the same document as the chosen owner or sheet.
        bool document = manager.DocumentId == owner.ID;
        bool direct = manager.PlanarSketchId == sketch.ID;
        // A native same-sheet helper scope may be unlinked (PlanarSketchId null).
        // This is admissible only for an actual edit scope.
        bool direct3 = !sketch.IsInEditMode || manager.ConstraintsNetworkType == Constraint2dNetType.MCS;
        bool scope = !manager.ScopeId.IsNull;
        // The unlinked alternative applies only in edit mode with the flag set, where the manager
        // may be linked directly or have no sketch link. For example, an edit-mode manager with a
        // null sketch link and null scope passes only when allowUnlinkedEditScope is true.
        bool sheetScope = allowUnlinkedEditScope && sketch.IsInEditMode && (direct || manager.PlanarSketchId.IsNull);
        // Outside that alternative, the manager must link this sketch directly and carry a
        // non-null scope.
        if (!document || !direct3 || !(direct && scope || sheetScope)) throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "The native manager does not bind the exact current sheet, sketch and requested relation scope.",
            false, new { owner_document_id = Key(owner.ID), manager_document_id = Key(manager.DocumentId), document, sketch_id = Key(sketch.ID), manager_sketch_id = Key(manager.PlanarSketchId), direct, scope_id = Key(manager.ScopeId), scope, network_type = manager.ConstraintsNetworkType.ToString(), direct_network_type = direct3, sketch_in_edit_mode = sketch.IsInEditMode, native_unlinked_edit_scope_proved = sheetScope });
    }
    /// <summary>
    /// A relation batch must stay in edit mode on the same document and the MCS network, and the
    /// manager's sketch link must be null or this sketch; the scope id is reported but not checked.
    /// </summary>
    internal static void RequireEditBatchContext(Constraints2D manager, PlanarSketch sketch, McDocument owner)
    {
        bool document = manager.DocumentId == owner.ID, network = manager.ConstraintsNetworkType == Constraint2dNetType.MCS;
        bool sketchScope = manager.PlanarSketchId.IsNull || manager.PlanarSketchId == sketch.ID;
        if (!sketch.IsInEditMode || !document || !network || !sketchScope)
            throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "The relation batch left its actual edit sheet, MCS network or requested sketch context.",
                false, new { owner_document_id = Key(owner.ID), manager_document_id = Key(manager.DocumentId), document, sketch_id = Key(sketch.ID), manager_sketch_id = Key(manager.PlanarSketchId), manager_sketch_scope_proved = sketchScope, scope_id = Key(manager.ScopeId), network_type = manager.ConstraintsNetworkType.ToString(), network, sketch_in_edit_mode = sketch.IsInEditMode });
    }
    /// <summary>
    /// Maps spec kinds to native constraint types. "fix" and "fix_point" share one native type, as
    /// do "distance" and "length"; any other kind raises INVALID_ARGUMENT.
    /// </summary>
    internal static ConstraintType Type(string kind) => kind switch
    { "horizontal" => ConstraintType.Horizontal, "vertical" => ConstraintType.Vertical, "parallel" => ConstraintType.Parallel, "perpendicular" => ConstraintType.Perpendicular,
        "collinear" => ConstraintType.Collinear, "tangent" => ConstraintType.Tangent, "smooth" => ConstraintType.SmoothTangency, "equal" => ConstraintType.EqualLines, "concentric" => ConstraintType.Concentric, "coincident" => ConstraintType.PointsCoincidence,
            "fix" or "fix_point" => ConstraintType.FixPointReference, "symmetric" => ConstraintType.Symmetric, "radius" => ConstraintType.LinearRadialDimension, "diameter" => ConstraintType.LinearDiameterDimension, "distance" or "length" => ConstraintType.PointsDistanceDimension, "distance_x" => ConstraintType.PointsXDistanceDimension, "distance_y" => ConstraintType.PointsYDistanceDimension, "angle" => ConstraintType.LinesAngleDimension,
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported internal relation.") };
    internal static string EndpointName(Snapshot inputs, Member member, string name)
    {
        // An Arc whose native normal opposes the sketch normal has its start and end swapped.
        if (member.Curve.Kind != "arc" || name is not ("start" or "end")) return name;
        Point3 normal = DrawingWorkplane.Normal(inputs.Plane);
        JsonElement native = member.Geometry.GetProperty("normal");
        // Compares the arc's native normal with the sketch normal. For example, with sketch normal
        // (0,0,1) and arc normal (0,0,-1) the dot product is -1, so "start" becomes "end".
        return native[0].GetDouble() * normal.X + native[1].GetDouble() * normal.Y + native[2].GetDouble() * normal.Z < 0
            ? (name == "start" ? "end" : "start") : name;
    }
    /// <summary>
    /// Gives the local point after the endpoint name is corrected for reversed arcs.
    /// </summary>
    internal static Point2 PointLocal(Snapshot inputs, Member member, string name) =>
        DrawingProfileGeometry.Point(member.Curve, EndpointName(inputs, member, name));
    internal static Point3d Point(Snapshot inputs, Member member, string name)
    {
        Point2 local = PointLocal(inputs, member, name);
        return World(inputs.Plane, local);
    }
    /// <summary>
    /// Only start, end and centre subentity types name a point role; other subtypes give null.
    /// </summary>
    internal static string? PointRole(SubentSubType type) => type switch
    {
        SubentSubType.SubentTypeCurveStartPt => "start",
        SubentSubType.SubentTypeCurveEndPt => "end",
        SubentSubType.SubentTypeCurveCenterPt => "center",
        _ => null
    };
    /// <summary>
    /// Resolves the role of a live native reference from its subentity subtype, when it has one,
    /// and its reported point.
    /// </summary>
    internal static string? PointRole(Snapshot inputs, Member member, IConstraintObjectInfo reference)
    {
        Point3d point = reference.PointRefOnObject;
        return ResolvePointRole(inputs, member, !reference.SubentId.IsNull, reference.SubentId.IsNull ? null : ConstraintInfo.GetSubentSubType(reference.SubentId).ToString(), new(point.X, point.Y, point.Z));
    }
    /// <summary>
    /// The JSON form of a reference supplies its point only when it is a three-element array; the
    /// subentity is present when its id is not JSON null.
    /// </summary>
    internal static string? PointRole(Snapshot inputs, Member member, JsonElement reference)
    {
        var pointElement = reference.GetProperty("point");
        Point3? point = pointElement.ValueKind == JsonValueKind.Array && pointElement.GetArrayLength() == 3 ? new(pointElement[0].GetDouble(), pointElement[1].GetDouble(), pointElement[2].GetDouble()) : null;
        bool hasSubentity = reference.GetProperty("subentity_id").ValueKind != JsonValueKind.Null;
        return ResolvePointRole(inputs, member, hasSubentity, hasSubentity ? reference.GetProperty("subentity_type").GetString() : null, point);
    }
    /// <summary>
    /// Collects every role the curve can evaluate; roles that throw a DomainException, such as a
    /// line's centre, are left out. The choice itself is made by
    /// NativeCurvePointBinding445.Resolve, which is told whether the curve is a spline.
    /// </summary>
    private static string? ResolvePointRole(Snapshot inputs, Member member, bool hasSubentity, string? subtype, Point3? reported)
    {
        var candidates = new Dictionary<string, Point3>(StringComparer.Ordinal);
        foreach (string role in new[] { "start", "end", "center" })
        {
            try { Point3d p = Point(inputs, member, role); candidates.Add(role, new(p.X, p.Y, p.Z)); } catch (DomainException) { }
        }
        return NativeCurvePointBinding445.Resolve(hasSubentity, subtype, member.Curve.Kind == "spline", reported, candidates);
    }
    /// <summary>
    /// Worked example: lines (0,0)-(1,0) and (0,0)-(0,1) give cross 1 and dot 0, so the angle is
    /// π/2. Then t is 0 and the vertex is (0,0). The bisector is (1,1) normalised, the radius is
    /// 0.4, and the annotation lands near (0.283, 0.283).
    /// </summary>
    internal static DrawingAngularGeometry.Sector Angular(SketchConstraintCurve first, SketchConstraintCurve second)
    {
        Need(first.Kind == "line" && second.Kind == "line", "OUT_OF_SCOPE", "Angular controls need two actual Lines.");
        Point2 p = first.Start, q = second.Start;
        double a = first.End.X - p.X, b = first.End.Y - p.Y, c = second.End.X - q.X, d = second.End.Y - q.Y;
        double al = Math.Sqrt(a * a + b * b), bl = Math.Sqrt(c * c + d * d);
        // Both lines need length above 1e-7 so that the normalisation below cannot divide by zero.
        Need(double.IsFinite(al) && double.IsFinite(bl) && al > 1e-7 && bl > 1e-7, "INVALID_GEOMETRY", "Angular native inputs are degenerate.");
        a /= al; b /= al; c /= bl; d /= bl;
        // Using the absolute cross product keeps the angle in [0, π]; clamping the dot product
        // guards atan2 against rounding.
        double cross = a * d - b * c, angle = Math.Atan2(Math.Abs(cross), Math.Clamp(a * c + b * d, -1, 1));
        // Parallel (0) and opposite (π) directions are rejected. This also keeps cross nonzero for
        // the intersection below and the bisector nonzero for its normalisation.
        Need(angle > 0 && angle < Math.PI, "OUT_OF_SCOPE", "Current parallel/opposite rays have no observed finite angular sector for annotation.");
        // Solves p + t·u = q + s·v with the 2D cross product, giving the vertex where the two
        // infinite lines meet.
        double t = ((q.X - p.X) * d - (q.Y - p.Y) * c) / cross; Point2 vertex = new(p.X + t * a, p.Y + t * b);
        // The bisector is the sum of the unit directions, and the annotation sits along it at 40
        // percent of the shorter line's length.
        double sx = a + c, sy = b + d, sn = Math.Sqrt(sx * sx + sy * sy), radius = Math.Min(al, bl) * 0.4;
        Point2 position = new(vertex.X + radius * sx / sn, vertex.Y + radius * sy / sn);
        Need(new[] { vertex.X, vertex.Y, position.X, position.Y }.All(double.IsFinite), "OUT_OF_SCOPE", "The actual angular sector has no finite annotation position.");
        return new(angle, vertex, position);
    }
    /// <summary>
    /// Non-smooth specs pass through unchanged; a smooth spec is reordered by the curve kinds of
    /// its two members before it is compared or built.
    /// </summary>
    private static SketchConstraintSpec NativeSmoothSpec(SketchConstraintSpec spec, Snapshot inputs)
    {
        // Single throws when an id matches no member or several members.
        string Kind(string id) => inputs.Members.Single(row=>Key(row.Id).Equals(id,StringComparison.OrdinalIgnoreCase)).Curve.Kind;
        if(spec.Kind!="smooth")return spec;
        return SplineConstraintGeometry445.NativeOrder(spec,Kind(spec.First),Kind(spec.Second));
    }
    /// <summary>
    /// Builds the native ConstraintInfo for one spec against the snapshot; ownership, fix and
    /// symmetry preconditions are enforced before anything is built.
    /// </summary>
    internal static ConstraintInfo Info(SketchConstraintSpec spec, Snapshot inputs)
    {
        spec = NativeSmoothSpec(spec, inputs);
        Member first = inputs.Members.Single(row => Key(row.Id).Equals(spec.First, StringComparison.OrdinalIgnoreCase));
        Member? second = spec.Second is null ? null : inputs.Members.Single(row => Key(row.Id).Equals(spec.Second, StringComparison.OrdinalIgnoreCase));
        Member? third = spec.Third is null ? null : inputs.Members.Single(row => Key(row.Id).Equals(spec.Third, StringComparison.OrdinalIgnoreCase));
        // Operand summaries used only in the error payload; each finds its owner document among
        // the stored object rows by object id.
        object Operand(Member value) => new { id = Key(value.Id), object_id = Key(value.ObjectId), owned = value.Owned, reason = value.Reason,
            owner_document_id = inputs.Stored.GetProperty("objects").EnumerateArray().Single(row => row.GetProperty("id").GetString() == Key(value.ObjectId)).GetProperty("owner_document_id").GetString() };
        // Every operand must be owned or reference-only, and the first or second must be owned.
        // For example, a projection with an owned line passes, while two projections, or any
        // member that is unowned and not reference-only, fail.
        if ((!first.Owned && !first.ReferenceOnly) || second is not null && !second.Owned && !second.ReferenceOnly || third is not null && !third.Owned && !third.ReferenceOnly || !first.Owned && (second is null || !second.Owned)) throw new DomainException("OUT_OF_SCOPE", "A relation must include an owned internal input; exact same-sketch projections are immutable references, never drawing-source edit targets.",
            false, new { reason = "internal_native_input_binding", sketch_id = Key(inputs.Sketch.ID), owner_document_id = inputs.Stored.GetProperty("owner_document_id").GetString(), actual_input_document_id = inputs.Stored.GetProperty("member_context_document_id").GetString(), first = Operand(first), second = second is null ? null : Operand(second), third = third is null ? null : Operand(third) });
        // A whole-object fix may only target a perfectly complete, actually resident
        // native Line/Circle/Arc. A polyline segment or same-sketch projection is
        // reference material; recreating a fix over it would imply ownership never
        // proved by this bridge.
        Need(spec.Kind != "fix" || first.Owned && !first.ReferenceOnly && first.Id == first.ObjectId && first.Segment is null, "OUT_OF_SCOPE", "Whole-object fix requires one complete independently owned native Line/Circle/Arc; a polyline segment or projection is not a complete owned object.");
        // Symmetry needs both members and the axis, and SketchSymmetryGeometry414.Types checks
        // their curve types.
        if (spec.Kind == "symmetric") { Need(second is not null && third is not null, "INVALID_ARGUMENT", "Symmetry requires two members and its actual Line axis."); NanoCAD.Contracts.SketchSymmetryGeometry414.Types(first.Curve, second.Curve, third.Curve); }
        var type = Type(spec.Kind);
        // Length binds the first member's own start and end. Point relations bind named points,
        // corrected for reversed arcs. Angle places its annotation at the computed sector position
        // in world coordinates. Any other relation binds one or two whole objects.
        ConstraintInfo info = spec.Kind == "length" ? new(type, first.Id, first.Id, Point(inputs, first, "start"), Point(inputs, first, "end"))
            : spec.Kind is "coincident" or "smooth" or "distance" or "distance_x" or "distance_y" ? new(type, first.Id, second!.Id, Point(inputs, first, spec.FirstPoint), Point(inputs, second, spec.SecondPoint))
            : spec.Kind == "fix_point" ? new(type, first.Id, Point(inputs, first, spec.FirstPoint))
            : spec.Kind == "symmetric" ? new(type, first.Id, second!.Id) { ThirdObject = { ObjectId = third!.Id } }
            : spec.Kind == "angle" ? new(type, first.Id, second!.Id) { PointDimPosition = World(inputs.Plane, Angular(first.Curve, second.Curve).Annotation) }
            : second is null ? new(type, first.Id) : new(type, first.Id, second.Id);
        // Param is set only when the spec carries a value; otherwise the native default stays.
        if (spec.Value is not null) info.Param = spec.Value.Value;
        return info;
    }
    /// <summary>
    /// Each spec's ConstraintInfo is built and disposed so that Info's ownership checks run first;
    /// the curve kinds are then checked for that relation, and smooth specs are also checked
    /// against current geometry.
    /// </summary>
    internal static void ValidateInputs(SketchConstraintSpec[] specs, Snapshot inputs)
    {
        foreach (var spec in specs) using (Info(spec, inputs))
        {
        SketchConstraintCurve First(string id) => inputs.Members.Single(row => Key(row.Id).Equals(id, StringComparison.OrdinalIgnoreCase)).Curve;
        SketchConstraintCurve? Second(string? id) => id is null ? null : inputs.Members.Single(row => Key(row.Id).Equals(id, StringComparison.OrdinalIgnoreCase)).Curve;
        var a = First(spec.First); var b = Second(spec.Second);
        // Line-only relations, length and angle require the first member, and any second member,
        // to be lines.
        Need(spec.Kind is not ("horizontal" or "vertical" or "parallel" or "perpendicular" or "collinear" or "length" or "angle") ||
            a.Kind == "line" && (b is null || b.Kind == "line"), "OUT_OF_SCOPE", "This relation requires native Line members.");
        Need(spec.Kind is not ("radius" or "diameter") || a.Kind is "circle" or "arc", "OUT_OF_SCOPE", "Radial controls require native Circle/Arc geometry.");
        Need(spec.Kind is not "concentric" || a.Kind is "circle" or "arc" && b!=null && b.Kind is "circle" or "arc", "OUT_OF_SCOPE", "Concentricity requires circular members.");
        // Native line/arc equality is exact. Spline members are explicitly out of
        // scope for the analytical Line/Arc Arbitrary-profile adapter.
        Need(spec.Kind is not "equal" || a.Kind == "line" && b!=null && b.Kind=="line" || a.Kind is "circle" or "arc" && b!=null && b.Kind is "circle" or "arc", "OUT_OF_SCOPE", "Equality requires two Line or two circular members.");
        // Native line/arc tangency is explicit. Splines carry native Tangent
        // only through Smooth's endpoint object/subent references.
        Need(spec.Kind is not "tangent" || a.Kind is "line" or "circle" or "arc" && b!=null && b.Kind is "line" or "circle" or "arc", "OUT_OF_SCOPE", "Whole-curve Tangent uses analytic Line/Circle/Arc members; use endpoint-bound Smooth for a native Spline.");
        // Smooth is validated on current geometry before any edit, through the same check used
        // after the solve.
        if(spec.Kind=="smooth")
            ValidateSolved(new[]{spec},inputs);
        }
    }
    /// <summary>
    /// Operands match when both are empty, or when object, subentity and segment index agree, with
    /// points compared only on request. An empty actual slot matches only an expected slot that is
    /// null or has a null id.
    /// </summary>
    internal static bool SameReferences(ConstraintInfo actual, ConstraintInfo expected, bool comparePoints = false)
    {
        return actual.Type == expected.Type && SameOne(actual.FirstObject, expected.FirstObject) && SameOne(actual.SecondObject, expected.SecondObject) && SameOne(actual.ThirdObject, expected.ThirdObject);
        bool SameOne(IConstraintObjectInfo? a, IConstraintObjectInfo? b) => a is null || a.ObjectId.IsNull
            ? b?.ObjectId.IsNull != false
            : b is not null && a.ObjectId == b.ObjectId && a.SubentId == b.SubentId && a.PolylineSegmentIndex == b.PolylineSegmentIndex && (!comparePoints || NativeSketchRelations410.SamePoint(a.PointRefOnObject, b.PointRefOnObject));
    }
    /// <summary>
    /// True only when exactly one member matches by member or object id and it is a whole curve of
    /// a listed kind. A polyline segment fails because its member id differs from its object id.
    /// </summary>
    internal static bool DirectCurveReference(Snapshot inputs, string id)
    {
        Member[] matches = inputs.Members.Where(member => Key(member.Id).Equals(id, StringComparison.OrdinalIgnoreCase) || Key(member.ObjectId).Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 && matches[0].Id == matches[0].ObjectId && matches[0].Segment is null && matches[0].Curve.Kind is "line" or "arc" or "circle" or "spline" or "ellipse";
    }
    /// <summary>
    /// Compares a native relation with the requested one after smooth reordering. Smooth and the
    /// axis distances may also match with operands swapped; for example, distance_x from A.start to
    /// B.end matches a native relation listing B.end first.
    /// </summary>
    internal static bool RequestedReferences(ConstraintInfo actual, ConstraintInfo expected, SketchConstraintSpec spec, Snapshot inputs, bool comparePoints = false)
    {
        SketchConstraintSpec native = NativeSmoothSpec(spec, inputs);
        // A length relation always binds start and end of one member.
        string firstPoint = native.Kind == "length" ? "start" : native.FirstPoint;
        string secondPoint = native.Kind == "length" ? "end" : native.SecondPoint;
        bool interchangeable = native.Kind is "smooth" or "distance_x" or "distance_y";
        return actual.Type == expected.Type && SameInput(actual.ThirdObject, expected.ThirdObject, null)
            && ((SameInput(actual.FirstObject, expected.FirstObject, firstPoint) && SameInput(actual.SecondObject, expected.SecondObject, secondPoint))
            || (interchangeable && SameInput(actual.FirstObject, expected.SecondObject, secondPoint) && SameInput(actual.SecondObject, expected.FirstObject, firstPoint)));
        bool SameInput(IConstraintObjectInfo? actual,IConstraintObjectInfo? expected,string? role)
        {
            if(actual is null||actual.ObjectId.IsNull)return expected?.ObjectId.IsNull!=false;
            if(expected is null||actual.ObjectId!=expected.ObjectId)return false;
            // A different segment index is tolerated only when the object is a direct whole curve.
            if(actual.PolylineSegmentIndex!=expected.PolylineSegmentIndex&&!DirectCurveReference(inputs,Key(actual.ObjectId)))return false;
            // A subentity is required to match only when the expected reference carries one.
            if(!expected.SubentId.IsNull&&actual.SubentId!=expected.SubentId)return false;
            // The third operand has no role: its subentity must match exactly, and points are
            // compared when requested or for a whole-object fix.
            if(role is null)return actual.SubentId==expected.SubentId&&(!comparePoints&&native.Kind!="fix"||NativeSketchRelations410.SamePoint(actual.PointRefOnObject,expected.PointRefOnObject));
            // Role-bearing operands must resolve to exactly one member, whose resolved role and
            // evaluated point must both match the request.
            Member[] matches=inputs.Members.Where(m=>m.Id==actual.ObjectId||m.ObjectId==actual.ObjectId&&m.Segment==actual.PolylineSegmentIndex).ToArray();
            if(matches.Length!=1||PointRole(inputs, matches[0], actual)!=role)return false;
            return NativeSketchRelations410.SamePoint(Point(inputs,matches[0],role),expected.PointRefOnObject);
        }
    }
    /// <summary>
    /// Serialises a native relation for reporting. Empty operand slots become null, and points are
    /// reported only when finite.
    /// </summary>
    internal static JsonElement DescribeRelation(ConstraintInfo info)
    {
        static object? One(IConstraintObjectInfo? value)
        {
            if (value is null || value.ObjectId.IsNull) return null;
            Point3d p = value.PointRefOnObject;
            return new {
                id = Key(value.ObjectId), subent_id = value.SubentId.IsNull ? null : value.SubentId.ToString(),
                subent_type = value.SubentId.IsNull ? null : ConstraintInfo.GetSubentSubType(value.SubentId).ToString(), value.PolylineSegmentIndex,
                point = double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z) ? new double[] { p.X, p.Y, p.Z } : null, frame = "native_reference_frame_unspecified"
            };
        }
        // A nonfinite Param is reported as a null value.
        string type = info.Type.ToString(); object? first = One(info.FirstObject), second = One(info.SecondObject), third = One(info.ThirdObject); double? value = double.IsFinite(info.Param) ? info.Param : null;
        return Wire.Element(new { type, first, second, third, value });
    }
    /// <summary>
    /// Checks solved geometry per spec: symmetry via SketchSymmetryGeometry414, angle by the
    /// computed sector size, and everything else via DrawingProfileGeometry against all member
    /// curves.
    /// </summary>
    internal static void ValidateSolved(SketchConstraintSpec[] specs, Snapshot inputs)
    {
        SketchConstraintCurve Curve(string id) => inputs.Members.Single(m => Key(m.Id).Equals(id, StringComparison.OrdinalIgnoreCase)).Curve;
        foreach (var spec in specs)
        {
            // Whole-object fix is not checked against local geometry here.
            if (spec.Kind == "fix") continue;
            if (spec.Kind == "symmetric") NanoCAD.Contracts.SketchSymmetryGeometry414.Validate(Curve(spec.First), Curve(spec.Second!), Curve(spec.Third!));
            else if (spec.Kind == "angle") {
                Member first=inputs.Members.Single(m=>Key(m.Id).Equals(spec.First,StringComparison.OrdinalIgnoreCase));
                Member second=inputs.Members.Single(m=>Key(m.Id).Equals(spec.Second,StringComparison.OrdinalIgnoreCase));
                // The requested value is compared in radians with the angle from Angular.
                Need(ModelParameterSnapshot.Near(Angular(first.Curve,second.Curve).Radians,spec.Value!.Value),"CONSTRAINT_SOLVE_FAILED","Native angular geometry does not match the requested sector in radians.");
            }
            else
            {
            Member first = inputs.Members.Single(m => Key(m.Id).Equals(spec.First, StringComparison.OrdinalIgnoreCase));
            Member? second = spec.Second is null ? null : inputs.Members.Single(m => Key(m.Id).Equals(spec.Second, StringComparison.OrdinalIgnoreCase));
            // Endpoint names are corrected for reversed arcs before profile validation, which
            // works on local curves.
            var s = spec with { FirstPoint = EndpointName(inputs, first, spec.FirstPoint), SecondPoint = second is null ? null : EndpointName(inputs, second, spec.SecondPoint) };
            DrawingProfileGeometry.Validate(new[] { s }, inputs.Members.Select(row => row.Curve).ToArray());
            }
        }
    }
    /// <summary>
    /// Re-checks every native GeomSmooth relation: both operands must resolve to one current member
    /// with a start or end role, and the pair must satisfy a smooth spec with no value.
    /// </summary>
    internal static void ValidateSmoothRelations(JsonElement relations, Snapshot inputs, Action cancel)
    {
        foreach(var row in relations.GetProperty("constraints").EnumerateArray())
        {
            cancel();
            if(row.GetProperty("type").GetString()!="GeomSmooth")continue;
            (Member First,string Role)Operand(string field)
            {
                var operand=row.GetProperty(field);
                Need(operand.ValueKind==JsonValueKind.Object,"CONSTRAINT_POINT_REFERENCE_CHANGED","A native Smooth operand is unavailable.");
                var id=operand.GetProperty("object_id").GetString();int segment=operand.GetProperty("segment").GetInt32();
                // Native curve references may identify a provider segment by its owning
                // curve id plus polyline-segment index.
                var candidates=inputs.Members.Where(m=>Key(m.Id).Equals(id,StringComparison.OrdinalIgnoreCase)||Key(m.ObjectId).Equals(id,StringComparison.OrdinalIgnoreCase)&&(m.Segment is null||m.Segment==segment)).ToArray();
                Need(candidates.Length==1,"CONSTRAINT_POINT_REFERENCE_CHANGED","A native Smooth operand is not one exact current sketch member.");
                string? role=PointRole(inputs, candidates[0], operand);
                // Smooth binds endpoints only; a centre or unresolved role fails with both
                // endpoint probes in the payload.
                if(role is not ("start" or "end"))
                    throw new DomainException("CONSTRAINT_POINT_REFERENCE_CHANGED",
                    "A native Smooth operand lost its actual endpoint selector.", false,
                    new
                    {
                        sketch_id=Key(inputs.Sketch.ID), id=row.GetProperty("id").GetString(), type=row.GetProperty("type").GetString(),
                        field, first=row.GetProperty("first"), second=row.GetProperty("second"), member_id=Key(candidates[0].Id), curve_type=candidates[0].Curve.Kind,
                        endpoint=new object?[]{EndpointProbe(inputs,candidates[0],"start"),EndpointProbe(inputs,candidates[0],"end")},
                        sketch_plane=inputs.Plane,
                        conversion_frame="decoded native selector or strict unique finite WCS Spline endpoint pick; no frame transform or arbitrary endpoint inferred" });
                return (candidates[0],role);
            }
            // Evaluates an endpoint for the error payload; an endpoint that cannot be evaluated is
            // reported as null.
            static object? EndpointProbe(Snapshot ctx,Member item,string name)
            {
                try{var p=Point(ctx,item,name);return new{name,native_wcs=new double[]{p.X,p.Y,p.Z}};}
                catch(DomainException)
                {
                    // An endpoint that cannot be evaluated is reported as absent rather
                    // than as a fabricated point.
                    return new{name,native_wcs=(double[]?)null};
                }
            }
            var (First,firstRole)=Operand("first");var (Second,secondRole)=Operand("second");
            ValidateSolved(new[]{new SketchConstraintSpec("smooth",Key(First.Id),Key(Second.Id),firstRole,secondRole,null)},inputs);
        }
    }
    /// <summary>
    /// For each fix request, compares the member in the snapshots before and after the solve. A
    /// whole-object fix compares geometry JSON, and a point fix compares the local point. Single
    /// throws if the member is absent after the solve.
    /// </summary>
    internal static void FixedRequested(SketchConstraintSpec[] specs, Snapshot before, Snapshot after)
    {
        foreach (var spec in specs.Where(s => s.Kind is "fix_point" or "fix"))
        {
            Member old = before.Members.Single(m => m.Id.ToString().Equals(spec.First, StringComparison.OrdinalIgnoreCase));
            Member now = after.Members.Single(m => m.Id == old.Id);
            if (spec.Kind == "fix") Need(NanoCAD.Contracts.SketchGeometryComparison.Same(old.Geometry, now.Geometry), "CONSTRAINT_SOLVE_FAILED", "The requested whole-object fixed geometry changed during native solve.");
            else Need(DrawingProfileGeometry.Same(PointLocal(before, old, spec.FirstPoint), PointLocal(after, now, spec.FirstPoint)), "CONSTRAINT_SOLVE_FAILED", "The requested fixed native point moved during solve.");
        }
    }
    /// <summary>
    /// An absent point counts as finite.
    /// </summary>
    private static bool FiniteOptionalPoint(Point2? value) => value is null || double.IsFinite(value.X) && double.IsFinite(value.Y);
    /// <summary>
    /// Id is the member's own id (the SDK segment id for a polyline segment), ObjectId the owning
    /// native object, and Segment the polyline index or null.
    /// </summary>
    internal sealed record Member(McObjectId Id, McObjectId ObjectId, int? Segment, string NativeType, JsonElement Geometry, SketchConstraintCurve Curve, bool Owned, string Reason, bool ReferenceOnly = false);
    internal sealed record Construction(McObjectId Id, JsonElement Geometry);
    /// <summary>
    /// Token is the hash of Stored, and Helpers holds the sorted relation, dimension and parameter
    /// helper ids.
    /// </summary>
    internal sealed record Snapshot(PlanarSketch Sketch, SketchPlaneSpec Plane, Member[] Members, JsonElement Stored, string Token, Construction[] Construction, McObjectId[] Helpers);
}

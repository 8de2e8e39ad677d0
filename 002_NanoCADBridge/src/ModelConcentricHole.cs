/*
 * Builds, reads back and checks concentric hole placements in the native 3D model, tying a
 * placement to one complete circular edge and one planar support face of the same solid. Capture
 * records the circle and the exact reference keys, Prepare builds a detached placement from them,
 * and Verify re-reads it through Read. Read requires the stored edge to still evaluate to its
 * verified circle and to agree with the native placement frame. When that fails and a history hole
 * is supplied, Historical measures the center on the hole's own bore rim instead, but only if the
 * part history shows a later fillet or chamfer on that edge. Failed conditions raise
 * DomainException through Need; Read turns caught failures into an Observation carrying a reason,
 * and ReadCreatorLink turns them into null.
 */
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using static NanoCADBridge.ModelManufacturingHistory;
namespace NanoCADBridge;

internal static class ModelConcentricHole
{
    /// <summary>
    /// Query mode for the exact model evaluation used by Capture, CurrentBore and the boundary
    /// check; Historical uses a different mode.
    /// </summary>
    private const FEVGeometryQueryMode ExactModel = FEVGeometryQueryMode.DtExact | FEVGeometryQueryMode.DtModel;

    /// <summary>
    /// Snapshot taken by Capture: reference keys from Key, creating feature id, the evaluated
    /// circle, and the face actually bounded by the circle, which may differ from the selected
    /// face.
    /// </summary>
    internal sealed record Source(string EdgeKey, string FaceKey, string Creator, double[] Center, double[] Axis, double Radius, string BoundaryFace);
    /// <summary>
    /// Serialized placement report whose snake_case property names are the JSON names;
    /// NormalizeAffectedCenter edits the same names on the JSON side.
    /// </summary>
    internal sealed record Observation(string placement_type, string support_face_id, string concentric_edge_id,
        string source_ref_key, string support_ref_key, string source_creator_id, double[]? center,
        double[]? support_normal_wcs, double? source_radius, string? position_unavailable_reason,
        int? nonempty_reference_count, double[]? source_circle_center, string current_boundary_face_id)
    {
        /// <summary>
        /// The three init-only properties below are omitted from JSON when null, so Read's primary
        /// result never carries them.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? reference_geometry_scope { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? current_bore_face_id { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? source_geometry_unavailable_reason { get; init; }
    }
    /// <summary>
    /// Identity triple linking a Hole to the feature that created its single concentric source
    /// edge.
    /// </summary>
    internal sealed record CreatorLink(string creator_id, string edge_id, string hole_id);

    /// <summary>
    /// Every failed precondition in this class surfaces as this one error code, with the reason as
    /// its message.
    /// </summary>
    private static void Need(bool condition, string reason)
    {
        if (!condition) throw new DomainException("CONCENTRIC_PLACEMENT_UNAVAILABLE", reason);
    }
    /// <summary>
    /// Absolute tolerance of 1e-6; NaN or infinity never compares near, so non-finite geometry
    /// fails every check built on this.
    /// </summary>
    private static bool Near(double x, double y) => double.IsFinite(x) && double.IsFinite(y) && Math.Abs(x - y) <= 1e-6;
    /// <summary>
    /// Requires a to have three components, each near the matching component of b.
    /// </summary>
    private static bool Point(double[]? a, double[] b) => a is { Length: 3 } && a.Zip(b, Near).All(v => v);

    // Opposite axes count as parallel.
    private static bool Axis(double[]? a, double[] b) => a is { Length: 3 } && Near(Math.Abs(a.Zip(b, (x, y) => x * y).Sum()), 1) && Near(a.Sum(v => v * v), 1) && Near(b.Sum(v => v * v), 1);
    /// <summary>
    /// Returns the reference key string only after proving the id is exact, belongs to body, and
    /// maps back to the same id through FromRefKey.
    /// </summary>
    private static string Key(McObjectId id, McObjectId body)
    {
        Need(!id.IsNull && !id.IsInexactFEV && id.ParentId == body, "The selected hole reference is not exact in the local body.");
        using RefKeyFEV key = id.RefKey;
        // The round trip rejects keys that would resolve to a different face or edge when the
        // placement is read again.
        Need(key is { IsNull: false } && McObjectId.FromRefKey(body, key) == id, "The hole reference key did not round-trip on its source solid.");
        return key.ToString();
    }

    /// <summary>
    /// Returns null instead of throwing for any unusable placement, so callers can treat a missing
    /// link as "no concentric creator".
    /// </summary>
    internal static CreatorLink? ReadCreatorLink(HoleFeature hole, IEnumerable<McObjectId> dependencies)
    {
        try
        {
            using IppDefinition? placement = hole.GetPlacement();
            // Non-concentric and absent placements both return null here.
            if (placement?.DefType != IppDefinitionType.Concentric) return null;
            McGeomParam[]? refs = placement.GetAssocParams()?.Where(item => item is not null && !item.IsNull).ToArray();
            // Exactly one nonempty parameter is required; Prepare stores the edge plus an empty
            // second parameter, which the filter drops.
            if (refs is not { Length: 1 }) return null;
            McObjectId source = refs[0].ID;
            McObjectId body = hole.HostSolidID;
            // The edge must also appear in the dependencies supplied by the caller.
            if (body.IsNull || source.IsNull || !source.IsEdge || !dependencies.Contains(source)) return null;
            // Called only for its checks: a non-exact or non-round-tripping edge throws, and the
            // catch below turns that into null.
            string creatorKey = Key(source, body);
            McObjectId serviceCreator = Service.GetFeatureObjectIdForFEV(source);
            // The creator must be a different history item of the same solid; a Hole reported as
            // its own source edge's creator yields no link.
            if (serviceCreator.IsNull || serviceCreator == hole.ID || serviceCreator.GetObjectOfType<HistoryItem>() is not { } producerItem ||
                producerItem.ID != serviceCreator || producerItem.HostSolidID != body) return null;
            string creator = serviceCreator.ToString();
            string edge = source.ToString();
            return new CreatorLink(creator, edge, hole.ID.ToString());
        }
        catch (Exception ex) when (ex is DomainException or NotSupportedException or NotImplementedException or Teigha.Runtime.Exception) { return null; }
    }

    /// <summary>
    /// Evaluates geometry to a complete circle, returning center, normal and radius, or throws.
    /// </summary>
    private static (double[] Center, double[] Axis, double Radius) Circle(EntityGeometry? geometry)
    {
        Need(geometry != null && geometry.GeometryType == GeomType.Or, "The native placement parameter does not evaluate to a circle.");
        using CircArc3d arc = geometry!.CircArc;
        // A full circle has length/radius equal to tau: radius 5 gives length 31.41593 and ratio
        // 6.28319; a half circle gives pi and is rejected.
        Need(arc != null && double.IsFinite(arc.Radius) && arc.Radius > 0 &&
             Near(arc.LengthOfCurve / arc.Radius, Math.Tau),
            "The native placement requires a complete circular boundary.");
        return ([arc.Center.X, arc.Center.Y, arc.Center.Z], [arc.Normal.X, arc.Normal.Y, arc.Normal.Z], arc.Radius);
    }

    /// <summary>
    /// With retained false, the selected face must itself be a current planar boundary of the
    /// circle; retained true lets Read accept one recovered face instead.
    /// </summary>
    internal static Source Capture(McObjectId body, McObjectId face, McObjectId edge, bool retained = false)
    {
        Need(face.IsFace && edge.IsEdge, "The hole must use a planar support and an actual boundary edge.");
        // Both keys are checked first, so the selected face must be exact in body even when
        // another boundary face is later recovered.
        string faceKey = Key(face, body), edgeKey = Key(edge, body);
        using EntityGeometry evaluated = Service.GetFEVGeometry(edge, ExactModel); var circle = Circle(evaluated);
        McObjectId creatorId = Service.GetFeatureObjectIdForFEV(edge);
        Need(!creatorId.IsNull && creatorId.GetObjectOfType<HistoryItem>() is { } creator && creator.HostSolidID == body, "The circular edge has no verified creating feature in the selected part.");
        // Faces linked to the edge; the boundary check also requires the link in the other
        // direction, from face to edge.
        List<McObjectId>? incident = Service.GetLinkedFEVsToObject(edge, EntityGeomType.Face, false);
        Need(incident != null, "The selected circle has no native incident surface inventory.");
        // Defaults to the selected face; replaced only in the retained branch, while FaceKey still
        // comes from the selected face.
        McObjectId boundaryFace = face;
        // A current boundary is an exact planar face of the body that holds the circle and is linked back to the edge.
        bool currentBoundary(McObjectId candidate)
        {
            if (candidate.IsNull || candidate.IsInexactFEV || !candidate.IsFace || candidate.ParentId != body) return false;
            using EntityGeometry? exact = Service.GetFEVGeometry(candidate, ExactModel); using Plane3d? plane = exact?.Plane;
            // The normal must be parallel to the circle axis and the circle center must lie in the
            // plane: a plane z = 10 with normal (0,0,1) accepts center (3,4,10) but rejects
            // (3,4,10.5).
            if (plane == null || !Axis([plane.Normal.X, plane.Normal.Y, plane.Normal.Z], circle.Axis) ||
                !Near((circle.Center[0] - plane.Origin.X) * plane.Normal.X + (circle.Center[1] - plane.Origin.Y) * plane.Normal.Y +
                      (circle.Center[2] - plane.Origin.Z) * plane.Normal.Z, 0)) return false;
            var surfaces = Service.GetLinkedFEVsToObject(candidate, EntityGeomType.Edge, false);
            return surfaces != null && surfaces.Contains(edge);
        }
        // Either failure sends control to recovery: the face is not incident to the edge, or it
        // fails the planar boundary check.
        if (!incident!.Contains(face) || !currentBoundary(face))
        {
            // Only a retained placement may recover the single current planar face that the circle bounds.
            Need(retained, "The selected circle has no reciprocal planar boundary incidence with the selected face.");
            // Distinct stops a face listed twice from counting as two; two distinct qualifying
            // faces still fail the single-face requirement.
            McObjectId[] currentFaces = incident.Distinct().Where(currentBoundary).ToArray();
            Need(currentFaces.Length == 1, "The retained circle must bound one current planar face in the evaluated placement plane.");
            boundaryFace = currentFaces[0];
        }
        // Keys are stored for later comparison in Verify; BoundaryFace is the plain object id
        // string of the chosen face.
        return new Source(edgeKey, faceKey, creatorId.ToString(), circle.Center, circle.Axis, circle.Radius, boundaryFace.ToString());
    }

    /// <summary>
    /// Returns a detached placement owned by the caller, already verified against source; on any
    /// failure it is disposed and the exception propagates.
    /// </summary>
    internal static IppDefinition Prepare(McObjectId body, McObjectId face, McObjectId edge, Source source)
    {
        IppDefinition placement = IppDefinition.Create(IppDefinitionType.Concentric);
        Need(placement is not null, "The native host did not create a detached concentric placement.");
        try
        {
            placement.TargetPlaneId = face;
            McGeomParam parameter = new() { ID = edge };
            using EntityGeometry geometry = parameter.GetGeometry();
            var circle = Circle(geometry);
            Need(Point(circle.Center, source.Center) && Near(circle.Radius, source.Radius) && Axis(circle.Axis, source.Axis), "The native geometry parameter does not describe the selected complete circle.");
            // The edge goes in the first slot and an empty parameter in the second, matching the
            // single nonempty reference that Read demands.
            placement.SetAssocParams(parameter, new McGeomParam());
            // Re-reads the placement through Read without a history hole, so only the direct path
            // can pass.
            Verify(placement, body, source);
            return placement;
        }
        catch
        {
            // Without this, a placement that failed validation would never be released.
            placement.Dispose();
            throw;
        }
    }

    // Walks the part history from the newest feature back to the edge's creator; true when a fillet or chamfer
    // on that edge comes after this Hole.
    private static bool HasFinishingConsumer(Mc3dSolid part, HoleFeature hole, McObjectId edge, McObjectId creator, Action cancel)
    {
        // Walking from newest to oldest, localBefore means the Hole has been passed and
        // finisherBefore means a newer fillet or chamfer on the edge was found.
        bool finisherBefore = false, localBefore = false;
        HashSet<McObjectId> seen = [];
        // seen ends the loop if the previous-item chain revisits an id; cancel may throw to abort
        // long walks.
        for (McObjectId current = part.LastPartItemID; !current.IsNull && seen.Add(current); )
        {
            cancel();
            if (current.GetObjectOfType<HistoryItem>() is not { } item || item.HostSolidID != part.ID) break;
            // Reaching the creator decides: ordering creator, Hole, Fillet(edge) visits Fillet,
            // Hole, creator and returns true; if the creator is newer than the Hole, false.
            if (current == creator) return finisherBefore & localBefore;
            if (current == hole.ID) localBefore = true;
            // Only items newer than the Hole are inspected, and once a finisher is found it is not
            // overwritten by later iterations.
            if (!localBefore && !finisherBefore && !item.IsSuppressed && item.Status.ToString() == "Ok")
            {
                // Fillet edges are read first; chamfer edges are read only when no fillet edge
                // list is available.
                List<McObjectId>? edges = current.GetObjectOfType<FilletFeature>()?.GetEdges() ?? current.GetObjectOfType<ChamferFeature>()?.GetEdges();
                finisherBefore = edges != null && edges.Contains(edge);
            }
            current = item.OrderObjBefore;
        }
        return false;
    }

    // Recover the hole's bore rim by its axis, radius and relation to the support plane; it must be unique.
    private static (string key, double[] center) CurrentBore(Mc3dSolid part, HoleFeature hole, double[] planePoint, double[] axis, Action cancel)
    {
        // Scans every face marker of the current body rather than the stored references.
        long[]? presentFaces = part.GetSolidBody()?.GetFaces();
        Need(presentFaces != null, "The current body has no readable native face inventory.");
        (string key, double[] center)? match = default;
        foreach (long marker in presentFaces!)
        {
            cancel();
            // A face only counts if its marker round-trips, it is exact, and its creating feature
            // is this Hole.
            McObjectId first = McObjectId.FromGsMarker(part.ID, marker);
            if (first.IsNull || !first.IsFace || first.IsInexactFEV || first.ParentId != part.ID || first.GsMarker != marker ||
                Service.GetFeatureObjectIdForFEV(first) != hole.ID) continue;
            using EntityGeometry geometry = Service.GetFEVGeometry(first, ExactModel);
            using Cylinder? cylinder = geometry?.GeometryType == GeomType.SweepSurf ? geometry.CylinderSurf : null;
            // The cylinder's diameter must equal hole.Diameter, for example radius 2.5 against
            // diameter 5, and its axis must be parallel to the support normal.
            if (cylinder == null || !Near(2 * cylinder.Radius, hole.Diameter) || !Axis([cylinder.Axis.X, cylinder.Axis.Y, cylinder.Axis.Z], axis)) continue;
            foreach (McObjectId second in Service.GetLinkedFEVsToObject(first, EntityGeomType.Edge, false) ?? [])
            {
                cancel();
                if (second.IsNull || !second.IsEdge || second.IsInexactFEV || second.ParentId != part.ID) continue;
                using EntityGeometry rim = Service.GetFEVGeometry(second, ExactModel);
                using CircArc3d? arc = rim?.GeometryType == GeomType.Or ? rim.CircArc : null;
                if (arc == null || !Near(arc.Radius, cylinder.Radius) || !Near(arc.LengthOfCurve / arc.Radius, Math.Tau) ||
                    !Axis([arc.Normal.X, arc.Normal.Y, arc.Normal.Z], axis)) continue;
                double[] center = [arc.Center.X, arc.Center.Y, arc.Center.Z];
                // Keeps only the rim whose center lies on the support plane; for a through hole,
                // the opposite rim sits one depth away along the axis and is skipped.
                if (!Near(center.Zip(planePoint, (a, b) => a - b).Zip(axis, (a, b) => a * b).Sum(), 0)) continue;
                // A second qualifying rim aborts instead of picking one, so the result is unique
                // across all faces.
                Need(match is null, "The stored support plane has multiple present bore rims created by this Hole.");
                match = (first.ToString(), center);
            }
        }
        Need(match.HasValue, "The current hole has no uniquely verified cylindrical bore rim on its support plane.");
        return match!.Value;
    }

    /// <summary>
    /// Fallback reading for a Hole whose stored edge has since been consumed by a later finishing
    /// feature; the center comes from the Hole's current bore rim.
    /// </summary>
    private static Observation Historical(McObjectId body, HoleFeature hole, IppDefinition placement, McObjectId edge, Action cancel)
    {
        McObjectId plane = placement.TargetPlaneId;
        // Key failures here are not caught inside this method and reach Read's fallback handler.
        string edgeKey = Key(edge, body), faceKey = Key(plane, body);
        Need(edge.IsEdge && plane.IsFace && hole.HostSolidID == body && !hole.IsSuppressed && hole.Status.ToString() == "Ok" && hole.GetDependsOn(false, false)?.Contains(edge) == true, "Stored source is not an exact dependency of the current Hole.");
        // Baseline result carrying only the stored references; each later stage adds fields or
        // returns with a reason.
        Observation reference = new("Concentric", plane.ToString(), edge.ToString(), edgeKey, faceKey, null, null, null, null, null, 1, null, null) { reference_geometry_scope = "stored_exact_references_only" };
        Mc3dSolid? part = body.GetObjectOfType<Mc3dSolid>();
        McObjectId fevCreator;
        try
        {
            fevCreator = Service.GetFeatureObjectIdForFEV(edge);
            // Without a proven earlier creator and later finisher on the same edge, the
            // reference-only result is returned with the reason.
            Need(part != null && !fevCreator.IsNull && HasFinishingConsumer(part, hole, edge, fevCreator, cancel), "The current part does not prove an earlier source and a later finishing feature on the same edge.");
        }
        catch (Exception validation) when (validation is DomainException or NotSupportedException or NotImplementedException or Teigha.Runtime.Exception) { return reference with { position_unavailable_reason = validation.Message }; }
        (double[] Center, double[] Axis, double Radius)? circle = null;
        string? sourceFailure = null;
        // A failure to evaluate the source circle is recorded but does not stop the bore
        // measurement.
        try { using EntityGeometry evaluated = Service.GetFEVGeometry(edge, FEVGeometryQueryMode.DtExact | FEVGeometryQueryMode.DtValueUndo); circle = Circle(evaluated); }
        catch (Exception sourceEx) when (sourceEx is DomainException or NotSupportedException or NotImplementedException or Teigha.Runtime.Exception) { sourceFailure = sourceEx.Message; }
        // Radius and circle center stay null when the source circle could not be evaluated.
        Observation measured = reference with { source_creator_id = fevCreator.ToString(), source_radius = circle?.Radius, source_circle_center = circle?.Center, reference_geometry_scope = "stored_exact_edge_before_finishing", source_geometry_unavailable_reason = sourceFailure };
        try
        {
            using EntityGeometry? support = Service.GetFEVGeometry(plane, FEVGeometryQueryMode.DtExact | FEVGeometryQueryMode.DtValueUndo);
            using Plane3d? exact = support?.Plane;
            FixedFrame frame = FixedPlacement(placement);
            // Without a readable support plane, the native placement frame supplies the plane.
            double[] sourceCenter = exact != null ? [exact.Origin.X, exact.Origin.Y, exact.Origin.Z] : frame.Center;
            double[] sourceNormal = exact != null ? [exact.Normal.X, exact.Normal.Y, exact.Normal.Z] : frame.Normal;
            // Axis of a vector with itself checks only that it has three components and unit
            // length.
            Need(sourceCenter != null && sourceNormal != null && Axis(sourceNormal, sourceNormal), "The stored support and native placement frame have no verified plane.");
            // When the source circle is known, its axis must match the support normal and its
            // center must lie in the support plane.
            if (circle is { } source)
                Need(Axis(sourceNormal, source.Axis) && Near(source.Center.Zip(sourceCenter, (a, b) => a - b).Zip(sourceNormal, (a, b) => a * b).Sum(), 0), "The exact stored circle disagrees with its support plane.");
            // Current position belongs to the bore rim created by this Hole.
            var measuredBore = CurrentBore(part!, hole, sourceCenter, sourceNormal, cancel);
            // The frame is compared only when FixedPlacement reports it available; otherwise the
            // bore measurement stands alone.
            if (frame.Unavailable == null)
                Need(Point(frame.Center, measuredBore.center) && Axis(frame.Normal, sourceNormal), "The current bore rim and the native placement frame disagree.");
            return measured with { center = measuredBore.center, support_normal_wcs = sourceNormal, current_bore_face_id = measuredBore.key, reference_geometry_scope = "stored_exact_edge_before_finishing; current_center_measured_on_hole_owned_bore_rim" };
        }
        catch (Exception measureEx) when (measureEx is DomainException or NotSupportedException or NotImplementedException or Teigha.Runtime.Exception) { return measured with { position_unavailable_reason = measureEx.Message }; }
    }

    /// <summary>
    /// Never throws for the listed failure types: it returns the direct reading, a historical one,
    /// or a partial Observation with a reason.
    /// </summary>
    internal static Observation Read(IppDefinition placement, McObjectId body, HoleFeature? historyHole = null, Action? cancel = null)
    {
        McObjectId plane = placement.TargetPlaneId;
        string planeKey = plane.ToString();
        string? edge = null; Source? source = null;
        McObjectId sourceId = McObjectId.Null;
        FixedFrame? frame = null;
        int? sourceReferences = null;
        try
        {
            Need(placement.DefType == IppDefinitionType.Concentric, "The native placement is not concentric.");
            McGeomParam[]? existing = placement.GetAssocParams()?.Where(r => r is not null && !r.IsNull).ToArray();
            // Recorded before the length check, so the reported count is the real value, such as 0
            // or 2, even when the check fails.
            sourceReferences = existing?.Length;
            Need(existing is { Length: 1 }, "The native concentric placement must retain exactly one nonempty geometry parameter.");
            McObjectId retainedEdge = existing![0].ID;
            sourceId = retainedEdge;
            edge = retainedEdge.ToString();
            // retained true lets Capture recover the single current boundary face when the stored
            // face no longer bounds the circle.
            source = Capture(body, placement.TargetPlaneId, retainedEdge, retained: true);
            using EntityGeometry value = existing[0].GetGeometry(); var observed = Circle(value);
            frame = FixedPlacement(placement);
            Need(Point(source.Center, observed.Center) && Axis(source.Axis, observed.Axis) && Near(source.Radius, observed.Radius), "The retained placement parameter does not evaluate to its verified source circle.");
            // The unavailability reason is appended to the message.
            Need(frame.Unavailable is null, "The native concentric placement frame is unavailable: " + frame.Unavailable);
            Need(Point(frame.Center, observed.Center) && Axis(frame.Normal, observed.Axis), "The native concentric placement frame differs from the center or normal of its source circle.");
            return new("Concentric", planeKey, edge, source.EdgeKey, source.FaceKey, source.Creator,
                frame.Center, frame.Normal, source.Radius, null, sourceReferences, source.Center, source.BoundaryFace);
        }
        catch (Exception ex) when (ex is DomainException or NotSupportedException or NotImplementedException or Teigha.Runtime.Exception)
        {
            // The historical path needs a history hole and a single recorded source id; Verify
            // passes no hole, so it never takes this path.
            if (historyHole is not null && sourceReferences == 1 && !sourceId.IsNull)
            {
                try { return Historical(body, historyHole, placement, sourceId, cancel ?? (() => { })); }
                catch (Exception fallback) when (fallback is DomainException or NotSupportedException or NotImplementedException or Teigha.Runtime.Exception)
                { return new("Concentric", planeKey, source == null ? null : edge, source?.EdgeKey, source?.FaceKey, source?.Creator, frame?.Center, frame?.Normal, source?.Radius, $"{ex.Message} {fallback.Message}", sourceReferences, source?.Center, source?.BoundaryFace); }
            }
            // Fields gathered before the failure are kept; the edge id is reported only if Capture
            // succeeded.
            return new("Concentric", planeKey, source == null ? null : edge, source?.EdgeKey, source?.FaceKey, source?.Creator, frame?.Center, frame?.Normal, source?.Radius, ex.Message, sourceReferences, source?.Center, source?.BoundaryFace);
        }
    }
    /// <summary>
    /// Throws with the observation attached unless the reading has no unavailable reason and its
    /// keys, creator, center, axis and radius all match expected.
    /// </summary>
    internal static void Verify(IppDefinition placement, McObjectId body, Source expected)
    {
        // The center is compared to the captured circle center, because a successful Read reports
        // the frame center, which must already equal it.
        var observed = Read(placement, body); bool center = Point(observed.center, expected.Center), axis = Axis(observed.support_normal_wcs, expected.Axis), radius = observed.source_radius is { } actualRadius && Near(actualRadius, expected.Radius), edgeOk = observed.source_ref_key == expected.EdgeKey, faceOk = observed.support_ref_key == expected.FaceKey, creatorOk = observed.source_creator_id == expected.Creator;
        if (!(observed.position_unavailable_reason == null && edgeOk && faceOk && creatorOk && center && axis && radius))
            throw new DomainException("CONCENTRIC_PLACEMENT_UNAVAILABLE", "The host did not retain the selected concentric reference and its evaluated placement.", false, observed);
    }

    // For a concentric placement whose creating feature is affected, drops the identities and centers that will change.
    internal static void NormalizeAffectedCenter(JsonObject parameters, IReadOnlySet<string> affected)
    {
        // Only a concentric placement object is touched; any other input is left unchanged.
        if (parameters["placement"] is not JsonObject placement || placement["placement_type"]?.GetValue<string>() != "Concentric") return;
        string? creator = placement["source_creator_id"]?.GetValue<string>();
        // Skips placements without both reference keys, placements already marked unavailable, and
        // those lacking a three-component center.
        if (creator == null || !affected.Contains(creator) || placement["source_ref_key"] == null || placement["support_ref_key"] == null ||
            placement["position_unavailable_reason"] != null || placement["center"] is not JsonArray { Count: 3 }) return;
        // The ref keys, creator, normal and radius are kept; removing an absent field has no
        // effect.
        placement.Remove("center");
        placement.Remove("source_circle_center");
        placement.Remove("concentric_edge_id");
        placement.Remove("support_face_id");
        placement.Remove("current_boundary_face_id");
        placement.Remove("current_bore_face_id");
    }
}

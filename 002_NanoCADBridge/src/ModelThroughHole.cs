/*
 * Checks and keeps up to date a simple through-all hole whose bore must stay free of material.
 * PhysicalDepth measures, on a throwaway clone of the current part solid, any material left inside
 * a cylinder along the drilling direction. EnsureClear writes that measured depth into the native
 * hole and then checks again that the hole keeps its drivers, its depth and its mode. Observe
 * captures a Support record before an upstream edit, RetainedSupport compares the state after the
 * edit against it, and Expected turns the verified Support into the expected parameter snapshot.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

/// <summary>Through-all hole support is read as one named contract before and after an edit.</summary>
internal static class ModelThroughHole
{
    /// <summary>
    /// Every failed check throws the same DomainException code, HOLE_EXTENT_UNVERIFIED, with the
    /// given message and a false flag.
    /// </summary>
    private static void Need(bool value, string message)
    {
        if (!value)
        {
            throw new DomainException("HOLE_EXTENT_UNVERIFIED", message, false);
        }
    }

    /// <summary>Measures, on a copy of the current body, how far native material reaches into the nominal through bore.</summary>
    internal static double? PhysicalDepth(
        Mc3dSolid body, HoleFeature hole, DocumentState state, Action cancel)
    {
        cancel();
        // Only an unsuppressed, full-depth, simple hole with a finite positive diameter that is
        // hosted on this body can be measured.
        Need(hole.HostSolidID == body.ID && hole.HoleType == HoleFeatureType.Simple &&
            hole.IsFullDepth && !hole.IsSuppressed &&
            double.IsFinite(hole.Diameter) && hole.Diameter > 0,
            "Select an active through Hole on its owning part.");
        using var placement = hole.GetPlacement();
        Need(placement?.DefType == IppDefinitionType.FixedFrame,
            "A fixed native hole frame is required for the physical depth check.");
        var frame = ModelManufacturingHistory.FixedPlacement(placement);
        var origin = frame.Center; var normal = frame.Normal;
        Need(origin is { Length: 3 } && normal is { Length: 3 },
            "The native hole entrance and direction are unavailable.");
        var entrance = new Point3d(origin[0], origin[1], origin[2]);
        // The frame normal is negated so that the axis points into the material, in the drilling
        // direction.
        var axis = new Vector3d(-normal[0], -normal[1], -normal[2]).GetNormal();
        // The transaction only reads the current representation and is disposed without a commit,
        // so the measurement leaves the database untouched.
        var transaction = state.Document.Database.TransactionManager.StartTransaction();
        try
        {
            var id = ModelHistoryEditGuard.CurrentRepresentation(body, state, transaction, cancel);
            // Work is done on a clone so that the transforms and the boolean below never alter the
            // stored solid.
            var current = (Solid3d)((Solid3d)transaction.GetObject(id, OpenMode.ForRead)).Clone();
            try
            {
                // These two transforms put the entrance at the origin and the drilling axis on +Z.
                // For example, an entrance at (10,0,0) on a part that runs 12 units along the axis
                // ends up spanning z from 0 to 12.
                current.TransformBy(Matrix3d.Displacement(Point3d.Origin - entrance));
                current.TransformBy(Matrix3d.WorldToPlane(axis));
                // The highest Z is how far the part reaches along the drill axis beyond the
                // entrance. Material only behind the entrance gives zero or less and is rejected.
                var maximum = current.GeometricExtents.MaxPoint.Z;
                Need(double.IsFinite(maximum) && maximum > 0,
                    "The native part has no positive extent along the drilling direction.");
                using var bore = new Solid3d { RecordHistory = false };
                var radius = hole.Diameter / 2;
                // Equal base and top radii make the frustum a cylinder of the hole diameter, with
                // height equal to the part's extent along the axis.
                bore.CreateFrustum(maximum, radius, radius, radius);
                // The cylinder is created centred on its centroid, so moving the centroid to
                // maximum/2 makes it span z from 0 to maximum, starting exactly at the entrance.
                bore.TransformBy(Matrix3d.Displacement(
                    new Point3d(0, 0, maximum / 2) - bore.MassProperties.Centroid));
                cancel();
                // A null result means the bore is already clear. The callers depend on that:
                // Observe accepts only a clear hole, and EnsureClear treats a second null as
                // success.
                if (!current.CheckInterference(bore)) return null;
                current.BooleanOperation(BooleanOperationType.BoolIntersect, bore);
                cancel();
                if (current.IsNull) return null;
                var volume = current.MassProperties.Volume;
                Need(double.IsFinite(volume) && volume >= 0,
                    "The bore intersection produced no finite physical volume.");
                if (volume == 0) return null;
                // The top of the material left inside the bore is the depth the hole has to reach.
                // For example, leftover material between z=9 and z=12 gives 12.
                var depth = current.GeometricExtents.MaxPoint.Z;
                Need(double.IsFinite(depth) && depth > 0,
                    "Residual bore material has no valid measured depth.");
                return depth;
            }
            finally
            {
                current.Dispose();
            }
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Collects the expression of every document variable hosted by this hole, keyed by variable
    /// id, so that the sets taken before and after the native depth write can be compared.
    /// </summary>
    private static System.Text.Json.JsonElement Controls(
        Mc3dSolid body, HoleFeature hole, Action cancel)
    {
        using var manager = body.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.Variables);
        var ids = manager?.GetAllVariables();
        Need(manager != null && manager.DocumentId == body.DbEntity.Document.ID &&
            manager.ConstraintsNetworkType == Constraint2dNetType.Variables && ids != null,
            "The Hole variable inventory could not be checked before recalculating its depth.");
        // The whole id list goes through the inventory budget before the loop, and each hole
        // variable is added to it as the loop runs, both with the cancel callback.
        ModelInventoryBudget.Ids(ids, cancel);
        var budget = new ModelInventoryBudget(cancel);
        // A sorted dictionary gives a stable key order, so two snapshots of the same drivers
        // serialize identically for the equivalence check.
        var result = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            cancel();
            if (manager.GetVariableHostObjectId(id) != hole.ID) continue;
            var expression = manager.GetVariableInfo(id)?.Expression;
            Need(expression != null, "The Hole has an unreadable native driver.");
            budget.Add(new { id = id.ToString(), expression });
            result.Add(id.ToString(), expression);
        }
        return Wire.Element(result);
    }

    internal static void EnsureClear(Mc3dSolid body, HoleFeature hole, DocumentState state, Action cancel)
    {
        var depth = PhysicalDepth(body, hole, state, cancel);
        // No residual material means there is nothing to write, and the hole is left as it is.
        if (depth is not { } measured) return;
        // The drivers are taken before the native write so that later checks can tell whether the
        // write dropped or changed any of them.
        var controls = Controls(body, hole, cancel);
        var native = NativeModelHistory421.LoadMeasuredThroughDepth()(
            body.DbEntity.Document.ID.ToString(), body.ID.ToString(),
            hole.ID.ToString(), measured);
        // The native call returns an HRESULT, and only zero is accepted as success.
        Need(native == 0,
            $"The native Hole did not retain its measured depth in the through-all extent (HRESULT 0x{native:X8}).");
        // The entity update, a global refresh, the part rebuild and a second refresh all run
        // before the hole is read again, so the checks below see the rebuilt state.
        hole.DbEntity.Update();
        McObjectManager.UpdateAll();
        Need(body.RebuildPart(),
            "The native part did not rebuild after recalculating its through hole.");
        McObjectManager.UpdateAll();
        // The hole must still be full depth, carry a depth near the measured value and have the
        // same drivers as before the write.
        Need(hole.IsFullDepth &&
            ModelParameterSnapshot.Near(hole.Depth, measured) &&
            ModelParameterSnapshot.Equivalent(controls, Controls(body, hole, cancel)),
            "The through Hole lost its measured depth, mode or a native driver.");
        // Measuring again after the rebuild must find the bore empty, which confirms the new depth
        // actually clears the material.
        Need(PhysicalDepth(body, hole, state, cancel) == null,
            "The nominal through bore still contains native material after the depth correction.");
    }

    /// <summary>
    /// Reads where and how the hole is placed. It returns null rather than throwing whenever that
    /// cannot be pinned to a fixed frame on a target face of this body alone.
    /// </summary>
    private static Support? ReadSupport(Mc3dSolid body, HoleFeature hole, double extrusionChange)
    {
        using var placement = hole.GetPlacement();
        if (placement?.DefType != IppDefinitionType.FixedFrame) return null;
        var faceId = placement.TargetPlaneId;
        if (faceId.IsNull) return null;
        var frame = ModelManufacturingHistory.FixedPlacement(placement);
        var origin = frame.Center; var normal = frame.Normal;
        if (origin is not { Length: 3 } || normal is not { Length: 3 }) return null;
        var entrance = new Point3d(origin[0], origin[1], origin[2]);
        // Unlike PhysicalDepth, the normal is kept as the frame gives it. It is stored as the
        // Support direction and compared by RetainedSupport.
        var axis = new Vector3d(normal[0], normal[1], normal[2]).GetNormal();
        var parts = placement.PartsIDs;
        var userParts = placement.GetUserPartIds();
        // A placement that refers to any body other than this one is not supported.
        if (parts?.Any(id => !id.IsNull && id != body.ID) == true ||
            userParts?.Any(id => !id.IsNull && id != body.ID) == true)
            return null;
        // The raw placement references are kept as JSON so that RetainedSupport can require them
        // to be unchanged after the edit.
        var refs = Wire.Element(new
        {
            first = placement.FirstPartID.ToString(),
            limit = placement.LimitPlaneId.ToString(),
            parts = parts?.Select(id => id.ToString()).ToArray(),
            user = userParts?.Select(id => id.ToString()).ToArray()
        });
        Point3d? plane = null;
        string? key = null;
        if (faceId.IsFace && !faceId.IsInexactFEV && faceId.ParentId == body.ID)
        {
            using var refKey = faceId.RefKey;
            // A face key is recorded only when it resolves back to the same face id on this body.
            if (refKey is { IsNull: false } && McObjectId.FromRefKey(body.ID, refKey) == faceId)
            {
                key = refKey.ToString();
                using var geometry = Service.GetFEVGeometry(faceId, (FEVGeometryQueryMode)817);
                using var surface = geometry?.Plane;
                if (surface != null)
                {
                    var origin3 = new Point3d(surface.Origin.X, surface.Origin.Y, surface.Origin.Z);
                    var normal3 = new Vector3d(surface.Normal.X, surface.Normal.Y, surface.Normal.Z)
                        .GetNormal();
                    // The entrance has to lie on the face plane within 1e-7, and the axis has to
                    // be parallel to the face normal, with either sign accepted. If not, there is
                    // no support.
                    if (Math.Abs((entrance - origin3).DotProduct(axis)) > 1e-7 ||
                        Math.Abs(axis.DotProduct(normal3)) < 1 - 1e-9) return null;
                    plane = origin3;
                }
            }
        }
        return new Support(hole.ID, faceId, key, plane, axis, entrance,
            hole.Depth, extrusionChange, refs);
    }

    /// <summary>
    /// Uses the last model item only if it is an Ok, active, simple through hole on this part whose
    /// bore is clear right now.
    /// </summary>
    internal static Support? Observe(
        ModelParameterBody part, DocumentState state, double extrusionChange, Action cancel)
    {
        var hole = part.Views.LastModelItem.GetObjectOfType<HoleFeature>();
        if (hole == null || hole.HostSolidID != part.Body.ID || !hole.IsFullDepth ||
            hole.IsSuppressed || hole.HoleType != HoleFeatureType.Simple ||
            hole.Status.ToString() != "Ok") return null;
        var support = ReadSupport(part.Body, hole, extrusionChange);
        if (support == null || PhysicalDepth(part.Body, hole, state, cancel) != null) return null;
        return support;
    }

    /// <summary>
    /// Called after an upstream edit. Any change to the hole's owner, face, face key, references or
    /// direction throws instead of returning.
    /// </summary>
    internal static Support RetainedSupport(ModelParameterBody part, Support before)
    {
        var hole = before.Feature.GetObjectOfType<HoleFeature>();
        Need(hole != null && hole.HostSolidID == part.Body.ID &&
            hole.IsFullDepth && !hole.IsSuppressed,
            "The through Hole or its retained owner changed during the upstream edit.");
        var support = ReadSupport(part.Body, hole!, before.ExtrusionChange);
        Need(support != null && support.Face == before.Face && support.Key == before.Key &&
            ModelParameterSnapshot.Equivalent(before.PartReferences, support.PartReferences) &&
            (support.Normal - before.Normal).Length <= 1e-7,
            "The through Hole lost its original support or direction.");
        // By default the motion along the normal is taken from the entrance itself.
        var normalMove = (support!.Entrance - before.Entrance).DotProduct(before.Normal);
        // When both reads have a face plane, the plane's own motion is used. Otherwise neither may
        // have a plane, and the entrance must either stay put or move by the extrusion change in
        // magnitude. For example, a change of 5 allows a normal move of 0 or ±5.
        if (before.PlaneOrigin is { } before2 && support.PlaneOrigin is { } verified2)
            normalMove = (verified2 - before2).DotProduct(before.Normal);
        else
            Need(before.PlaneOrigin == null && support.PlaneOrigin == null &&
                (Math.Abs(normalMove) <= 1e-7 ||
                ModelParameterSnapshot.Near(Math.Abs(normalMove), Math.Abs(before.ExtrusionChange))),
                "The historical support motion differs from the controlling extrusion change.");
        // After removing the normal motion, whatever is left is sideways drift. For example, a
        // move of (1,0,5) along normal (0,0,1) leaves length 1, and the check below rejects it.
        var inPlane = (support.Entrance - before.Entrance) -
            (before.Normal * normalMove);
        Need(inPlane.Length <= 1e-7,
            "The native Hole center did not retain its in-plane location.");
        return support;
    }

    /// <summary>
    /// Builds the snapshot the part is expected to have after the edit. It changes only the hole
    /// node's centre and depth in a parsed copy.
    /// </summary>
    internal static System.Text.Json.JsonElement Expected(
        System.Text.Json.JsonElement snapshot, Support before, Support verified)
    {
        var root = JsonNode.Parse(snapshot.GetRawText())!.AsObject();
        var features = root["nodes"]!.AsArray();
        // Single throws unless exactly one node carries the hole's mc_id.
        var feature = features.Single(n => n!["mc_id"]!.GetValue<string>() == before.Feature.ToString())!
            .AsObject()["parameters"]!;
        feature["placement"]!["center"] = System.Text.Json.JsonSerializer.SerializeToNode(
            new[] { verified.Entrance.X, verified.Entrance.Y, verified.Entrance.Z });
        feature["depth"] = verified.Depth;
        return Wire.Element(root);
    }

    /// <summary>
    /// Everything later compared for one hole: its ids, the face key and plane origin when they
    /// were resolved, direction, entrance, depth, the extrusion change in force when it was read,
    /// and the raw placement references.
    /// </summary>
    internal sealed record Support(
        McObjectId Feature, McObjectId Face, string? Key, Point3d? PlaneOrigin,
        Vector3d Normal, Point3d Entrance, double Depth, double ExtrusionChange,
        System.Text.Json.JsonElement PartReferences);
}

/*
 * Captures a checked snapshot of one sketch profile and its parent sketch for a solid body, then
 * turns a snapshot into an element listing. Capture first checks that the profile and sketch sit
 * in the body's owner document and history and are healthy. It then reads sketch geometry, element
 * ids, membership, projections, profile contours, plane, constraints and dependencies, throwing a
 * DomainException with a code at the first failed check. These results are gathered into one JSON
 * identity whose SHA-256 hash becomes the snapshot token. Describe takes a Snapshot and joins each
 * sketch element to the projection source that lists it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelProfileElementsReader358
{
    /// <summary>
    /// Throws DomainException with the given code and message when value is false; the
    /// DoesNotReturnIf(false) attribute tells nullable analysis that value held after the call, so
    /// later lines can use parent without null warnings.
    /// </summary>
    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string code, string message) { if (!value) throw new DomainException(code, message); }
    /// <summary>
    /// Builds a point from the first three numbers of a JSON array, such as [1, 2, 0]; a shorter
    /// array or a non-number item makes the JsonElement accessors throw.
    /// </summary>
    private static Point3 P(JsonElement value) => new(value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble());
    /// <summary>
    /// Used for both outer loops and hole loops, so both are expressed against the same sketch
    /// frame.
    /// </summary>
    internal static JsonElement Loop(Polyline3d loop, JsonElement frame, Action cancel) => ModelProfileCurvedGeometry445.Loop(loop, frame, cancel);

    internal static Snapshot Capture(Mc3dSolid body, SketchProfile profile, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        var document = ModelProfileDiscovery348.OwnerDocument(body, state);
        // The profile is looked up again by id inside the body's owner document, and its parent
        // sketch id is taken from that lookup rather than from the passed profile.
        var selected = ModelProfileDiscovery348.Resolve(profile.ID.ToString(), document, cancel);
        // History is materialized once so the Contains checks below don't enumerate it again.
        var history = ModelInventoryBudget.History(body, cancel).ToArray();
        var parent = selected.ParentSketchID.GetObjectOfType<PlanarSketch>();
        // The parent must exist, carry the id the profile points to, live in the same document as
        // the body, and not be open for editing.
        Need(parent is not null && parent.ID == selected.ParentSketchID && ((McDbObject)parent.DbEntity).Document is not null && ((McDbObject)parent.DbEntity).Document.ID == document.ID && !parent.IsInEditMode, "PROFILE_OWNERSHIP_MISMATCH", "The exact parent sketch must be resident in the selected body's actual native owner document.");
        // A null host id passes; a set host id must be this body and the object must appear in the
        // body's history, checked for the profile and its sketch alike.
        Need((profile.HostSolidID.IsNull || profile.HostSolidID == body.ID && history.Contains(profile.ID)) && (parent.HostSolidID.IsNull || parent.HostSolidID == body.ID && history.Contains(parent.ID)), "PROFILE_OWNERSHIP_MISMATCH", "Existing native host affinity must belong to this actual part.");
        // Status is compared through its string form against "Ok"; suppressed items and items
        // beyond the end of the part fail here.
        Need(profile.Status.ToString() == "Ok" && parent.Status.ToString() == "Ok" && !profile.IsSuppressed && !parent.IsSuppressed && !profile.IsBeyondEndOfPart && !parent.IsBeyondEndOfPart, "MODEL_STATE_UNAVAILABLE", "Selected profile/sketch must be healthy and active.");
        // Once a 3D feature consumes the profile, a null host is no longer enough: profile and
        // sketch must both be hosted on this body.
        if (!profile.Dependent3dFeatureID.IsNull) Need(profile.HostSolidID == body.ID && parent.HostSolidID == body.ID, "PROFILE_OWNERSHIP_MISMATCH", "A consumed profile must retain actual native body composition.");

        var geometryBudget = new ModelInventoryBudget(cancel);
        // The budget's Add is the reader callback, so geometry read here counts against the same
        // budget later charged with contour entries and the stored identity.
        var geometry = Wire.Element(SketchGeometryReader.Read(parent, cancel, geometryBudget.Add));
        // Every element must be read and be one of the four listed curve kinds; one unread element
        // or other kind rejects the whole sketch.
        Need(geometry.GetProperty("geometry_details_complete").GetBoolean() && geometry.GetProperty("elements").EnumerateArray().All(item => item.GetProperty("status").GetString() == "read" && item.GetProperty("geometry").GetProperty("kind").GetString() is "line" or "circular_arc" or "spline" or "elliptical_arc"), "PROFILE_GEOMETRY_UNAVAILABLE", "The actual native profile sketch requires complete supported curve geometry.");
        var geometryFrame = geometry.GetProperty("frame");
        var plane = new SketchPlaneSpec(P(geometryFrame.GetProperty("origin_wcs")), P(geometryFrame.GetProperty("x_step_wcs")), P(geometryFrame.GetProperty("y_step_wcs")));
        // Axes are checked, not normalized: each squared length must be within 1e-10 of 1 and the
        // dot product within 1e-10 of 0, so an axis of length 1.001 (squared 1.002001) fails.
        Need(Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.XAxis) - 1) <= 1e-10 && Math.Abs(DrawingWorkplane.Dot(plane.YAxis, plane.YAxis) - 1) <= 1e-10 && Math.Abs(DrawingWorkplane.Dot(plane.XAxis, plane.YAxis)) <= 1e-10, "SKETCH_FRAME_UNAVAILABLE", "The native sketch frame must expose perpendicular unit WCS axes without normalization.");
        var inventory = parent.GetAllItemsGeometry(false);
        Need(inventory is not null, "SKETCH_GEOMETRY_UNAVAILABLE", "Native element identity inventory is unavailable.");
        McObjectId[] ids;
        // Ids are sorted case-insensitively by string form for a stable order; the finally
        // disposes each distinct geometry value once by reference, even if sorting throws, so a
        // value shared by several keys is not disposed twice.
        try { ids = inventory.Keys.OrderBy(id => id.ToString(), StringComparer.OrdinalIgnoreCase).ToArray(); }
        finally { foreach (var value in inventory.Values.Distinct(ReferenceEqualityComparer.Instance)) if (value is IDisposable disposable) disposable.Dispose(); }
        var expectedIds = ids.Select(id => id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The inventory id set must equal the element ids from the geometry read; any difference
        // means the sketch changed between the two reads.
        Need(expectedIds.SetEquals(geometry.GetProperty("elements").EnumerateArray().Select(item => item.GetProperty("element_id").GetString()!)), "PRECONDITION_FAILED", "The native sketch element inventory changed during its read.");
        var containing = parent.GetContainingObjects(true, true, false);
        Need(containing is not null, "SKETCH_GEOMETRY_UNAVAILABLE", "Actual native sketch membership is unavailable.");
        ModelInventoryBudget.Ids(containing, cancel);
        var projections = ModelProfileDiscovery348.Projections(parent, plane, state, tx, cancel, ids);
        // Each reported projection must appear in the containing list and also pass the sketch's
        // own ContainsObject test.
        Need(projections.Ids.All(id => containing.Contains(id) && parent.ContainsObject(id)), "PROFILE_OWNERSHIP_MISMATCH", "An observed projection lacks native sketch membership.");

        var contours = profile.GetContours(false);
        Need(contours is { Count: > 0 }, "PROFILE_GEOMETRY_UNAVAILABLE", "Actual selected profile regions are unavailable.");
        var vertices = new List<object>();
        var outer = new List<SketchConstraintCurve[]>();
        var holeBoundaries = new List<SketchConstraintCurve[][]>();
        try
        {
            foreach (var contour in contours)
            {
                cancel(); Need(contour is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "A selected native area is unavailable.");
                // The outer loop geometry is disposed at the end of each iteration.
                using var loopGeometry = contour.External;
                var loop = Loop(loopGeometry, geometryFrame, cancel);
                // outer and holeBoundaries gain one item per contour in the same order, so index i
                // in both describes the same region.
                outer.Add(ModelProfileLifecycleState340.Boundary(loop, plane, cancel));
                var internalLoops = contour.Internal;
                Need(internalLoops is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "Selected native hole inventory is unavailable.");
                var holes = new List<JsonElement>(); var holeBoundary = new List<SketchConstraintCurve[]>();
                try
                {
                    foreach (var hole in internalLoops)
                    {
                        cancel(); Need(hole is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "A selected hole loop is unavailable.");
                        var holeGeometry = Loop(hole, geometryFrame, cancel);
                        holes.Add(holeGeometry); holeBoundary.Add(ModelProfileLifecycleState340.Boundary(holeGeometry, plane, cancel));
                    }
                }
                finally { foreach (var value in internalLoops.Distinct(ReferenceEqualityComparer.Instance)) if (value is IDisposable disposable) disposable.Dispose(); }
                // The JSON entry pairs the outer loop with its hole loops and is charged to the
                // budget before being kept.
                var entry = new { outer = loop, holes };
                geometryBudget.Add(entry); vertices.Add(entry);
                holeBoundaries.Add([.. holeBoundary]);
            }
        }
        finally { foreach (var value in contours.Distinct(ReferenceEqualityComparer.Instance)) if (value is IDisposable disposable) disposable.Dispose(); }
        using (var sketchPlane = profile.Plane)
        {
            var normal = DrawingWorkplane.Normal(plane);
            // The profile plane must pass within 1e-7 of the sketch origin, and its normal's dot
            // product with the sketch normal must be within 1e-8 of 1; a flipped normal gives -1
            // and fails, so orientation must match as well as position.
            Need(sketchPlane is not null && Math.Abs(sketchPlane.SignedDistanceTo(new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z))) <= 1e-7 && Math.Abs(sketchPlane.Normal.X * normal.X + sketchPlane.Normal.Y * normal.Y + sketchPlane.Normal.Z * normal.Z - 1) <= 1e-8, "PROFILE_PLANE_MISMATCH", "Selected profile and parent sketch have different oriented physical planes.");
        }
        var constraints = ModelSketchConstraintObservation353.Read(body, parent, cancel);
        var dependencies = profile.GetDependsOn(false, false); var parentDependencies = parent.GetDependsOn(false, false);
        Need(dependencies is not null && parentDependencies is not null, "HISTORY_UNAVAILABLE", "Selected profile/sketch dependencies are unavailable.");
        ModelInventoryBudget.Ids(dependencies, cancel); ModelInventoryBudget.Ids(parentDependencies, cancel);
        var verticesValue = Wire.Element(vertices);
        // Each id list is sorted case-insensitively and each optional id goes through the same Id
        // helper, so list order does not depend on native enumeration order.
        var identity = new
        {
            document_id = document.ID.ToString(), profile_id = profile.ID.ToString(), parent_sketch_id = parent.ID.ToString(), profile_name = profile.Name, parent_sketch_name = parent.Name,
            profile_host_solid_id = ModelProfileDiscovery348.Id(profile.HostSolidID), sketch_host_solid_id = ModelProfileDiscovery348.Id(parent.HostSolidID),
            profile_previous = ModelProfileDiscovery348.Id(profile.OrderObjBefore), sketch_previous = ModelProfileDiscovery348.Id(parent.OrderObjBefore),
            parent_planar_entity_id = ModelProfileDiscovery348.Id(parent.PlanarEntityID), dependent_feature_id = ModelProfileDiscovery348.Id(profile.Dependent3dFeatureID),
            geometry, selected_profile_geometry = verticesValue, constraints, visible_projection_ids = projections.Bindings, projection_sources = projections.Sources,
            containing_ids = containing.Select(id => id.ToString()).OrderBy(id => id, StringComparer.OrdinalIgnoreCase),
            dependency_ids = dependencies.Select(id => id.ToString()).OrderBy(id => id, StringComparer.OrdinalIgnoreCase), parent_dependency_ids = parentDependencies.Select(id => id.ToString()).OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
        };
        var stored = Wire.Element(identity); geometryBudget.Add(stored);
        // The token is the SHA-256 of the stored identity serialized with Wire.Json, written as 64
        // uppercase hex characters; a change in any identity field changes it.
        return new Snapshot(profile, parent, plane, geometry, ids, containing.ToArray(), projections, verticesValue, [.. outer], [.. holeBoundaries], constraints, stored, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stored, Wire.Json))));
    }

    /// <summary>
    /// Builds the outward description from a snapshot, using the caller's bridge and document ids
    /// for entity references.
    /// </summary>
    internal static ModelProfileElementsRead358 Describe(Snapshot value, Arguments args)
    {
        double[] V(Point3 p) => [p.X, p.Y, p.Z];
        // Maps each projection id to the source listing it; ToDictionary throws if two sources
        // list the same id, ignoring case.
        var byId = value.Projections.Sources.SelectMany(source => source.projection_ids.Select(id => (id, source))).ToDictionary(item => item.id, item => item.source, StringComparer.OrdinalIgnoreCase);
        // Elements keep the geometry read order; an element with no matching projection gets null
        // for both source id and entity reference.
        var elements = value.Geometry.GetProperty("elements").EnumerateArray().Select(item => { var id = item.GetProperty("element_id").GetString()!; var known = byId.TryGetValue(id, out var source); return new ModelProfileElement358(id, item.GetProperty("geometry").GetProperty("kind").GetString()!, known ? source!.id : null, known ? new EntityRef(args.BridgeId, args.DocumentId, source!.handle) : null, item.GetProperty("geometry")); }).ToArray();
        // The document id is read from the profile's own database entity at call time, not from
        // the document resolved during Capture.
        return new ModelProfileElementsRead358(value.Profile.ID.ToString(), value.Sketch.ID.ToString(), ((McDbObject)value.Profile.DbEntity).Document.ID.ToString(), ModelProfileDiscovery348.Id(value.Profile.Dependent3dFeatureID), value.Token,
            new ModelProfilePlane340(V(value.Plane.Origin), V(value.Plane.XAxis), V(value.Plane.YAxis), V(DrawingWorkplane.Normal(value.Plane))), elements, value.SelectedGeometry, value.Constraints, "actual_native_element_ids_and_selected_boundaries; removal_changes_sketch_membership_not_a_source_DWG_erase_or_reusable_object_claim");
    }

    /// <summary>
    /// Holds what Capture read; Outer and Holes are indexed by contour, and Token is the hash of
    /// Stored.
    /// </summary>
    internal sealed record Snapshot(SketchProfile Profile, PlanarSketch Sketch, SketchPlaneSpec Plane, System.Text.Json.JsonElement Geometry, McObjectId[] ElementIds, McObjectId[] Containing, ModelProfileDiscovery348.ProjectionState Projections, System.Text.Json.JsonElement SelectedGeometry, SketchConstraintCurve[][] Outer, SketchConstraintCurve[][][] Holes, System.Text.Json.JsonElement Constraints, System.Text.Json.JsonElement Stored, string Token);
}

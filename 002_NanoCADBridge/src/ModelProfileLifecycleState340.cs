/*
 * Reads a native sketch profile and its parent sketch from the live session into JSON snapshots
 * with a content hash. Capture checks the owner document, identity, host-body affinity and
 * history, native status and plane agreement. It then reads the sketch geometry and derives the
 * profile boundary through ProfileGeometry. Contour turns a plain single-loop result into a
 * ModelProfileSpec, and Capture serializes everything into one stored element whose SHA-256 hex is
 * the token. Read packages a capture and its consumers into a result record, and turns any
 * non-cancellation failure into a read with editing disabled. RequireRegionPoint checks a point
 * against the observed loops.
 */
using Multicad; using Multicad.DatabaseServices; using Multicad.Geometry; using Multicad.Mc3D;
using System; using System.Collections.Generic;
using System.Linq; using System.Text.Json; using System.Security.Cryptography; using NanoCAD.Contracts;

namespace NanoCADBridge;
/// Live current-session profile/sketch adapter.
internal static class ModelProfileLifecycleState340
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after the
    /// call. Null checks routed through Need therefore also clear nullable warnings on the
    /// following lines.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// Reads the first three array entries as X, Y, Z; an array with fewer entries throws from the
    /// indexer rather than producing a partial point.
    /// </summary>
    static Point3 P(JsonElement a) => new (a[0].GetDouble(), a[1].GetDouble(), a[2].GetDouble());
    static double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    internal static SketchConstraintCurve[] Boundary(JsonElement geometry, SketchPlaneSpec plane, Action cancel)
        => NativeSketchGeometry385.Curves(geometry, plane, cancel);

    /// <summary>
    /// Requires exactly one native area. When circular holes are allowed and present, it routes to
    /// the circular or the general selected-area reader. Otherwise it demands no holes and a closed
    /// outer loop, and returns a single profile_contour element.
    /// </summary>
    static JsonElement ProfileGeometry(SketchProfile profile, JsonElement sketchGeometry, Action cancel, bool allowCircularHoles = false)
    {
        // Cancellation is checked before the native contour query so an abandoned request does no
        // native work.
        cancel(); var areaList = profile.GetContours(false);
        Need(areaList != null, "PROFILE_GEOMETRY_UNAVAILABLE", "The native profile does not expose closed areas; no parent-sketch contour is substituted.");
        // The outer finally disposes each contour once, comparing by reference so an object listed
        // twice is not disposed twice; it also runs when the count check below fails.
        try {
            Need(areaList.Count == 1, "OUT_OF_SCOPE", "This adapter requires one native profile area; the dedicated circular-hole route observes its inner loops.");
            var area = areaList[0]; Need(area is not null, "PROFILE_GEOMETRY_UNAVAILABLE", "Native profile area is unavailable.");
            var holes = area.Internal;
            try
            {
                Need(holes != null, "PROFILE_GEOMETRY_UNAVAILABLE", "The native selected hole inventory is unavailable.");
                // The route depends on the parent sketch's boundary, not on the profile's holes.
                // For example, three circles in the sketch give CircularArea, while a line plus a
                // circle, or an empty boundary, gives SelectedArea.
                if (allowCircularHoles && holes.Count > 0)
                {
                    // The outer loop is fetched here and again before the contour read below; each
                    // fetch has its own using, so each is disposed in its own scope.
                    using var outer = area.External;
                    var plane = ModelProfileAreas377.Plane(sketchGeometry.GetProperty("frame"));
                    var expected = Boundary(sketchGeometry, plane, cancel);
                    return expected.Length != 0 && expected.All(curve => curve.Kind == "circle")
                        ? ModelProfileAreas377.CircularArea(outer, holes, sketchGeometry, cancel)
                        : SelectedArea(outer, holes, sketchGeometry, cancel);
                }
                Need(holes.Count == 0, "OUT_OF_SCOPE", "Native profile hole loops need their dedicated adapter.");
            }
            finally { if (holes != null) foreach (var hole in holes) hole?.Dispose(); }
            using var outerLoop = area.External;
            Need(outerLoop is not null && outerLoop.IsClosed(), "INVALID_GEOMETRY", "The selected native profile boundary is unavailable or open.");
            var loop = ModelProfileCurvedGeometry445.Loop(outerLoop, sketchGeometry.GetProperty("frame"), cancel);
            return Wire.Element(new { type = "profile_contour", units = "WCS", geometry_details_complete = true, frame = sketchGeometry.GetProperty("frame"), elements = loop.GetProperty("elements"), labeling = "boundary_order_only_not_native_subentity_identity" });
        } finally { foreach (var contour in areaList.Distinct(ReferenceEqualityComparer.Instance)) (contour as System.IDisposable)?.Dispose(); }
    }

    /// <summary>
    /// Builds a profile_regions element holding one area. Holes appear in their enumeration order,
    /// and each is read in the sketch frame like the outer loop.
    /// </summary>
    static JsonElement SelectedArea(Polyline3d outer, System.Collections.Generic.IEnumerable<Polyline3d> holes, JsonElement sketchGeometry, Action cancel)
    {
        var frame = sketchGeometry.GetProperty("frame");
        // Called only for its effect on the frame; the returned plane is not used here.
        ModelProfileAreas377.Plane(frame);
        var external = ModelProfileElementsReader358.Loop(outer, frame, cancel);
        // ToArray forces every hole to be read now, with a cancellation check before each one,
        // while the polylines are still undisposed.
        var innerLoops = holes.Select(hole => { cancel(); return ModelProfileElementsReader358.Loop(hole, frame, cancel); }).ToArray();
        var region = Wire.Element(new { type = "profile_regions", units = "WCS", geometry_details_complete = true, frame,
            areas = new[] { new { outer = external, holes = innerLoops } },
            labeling = "selected_native_area_and_boundary_order; no_parent_sketch_boundary_substitution_or_native_subentity_alias" });
        // The finished region is handed to a fresh ModelInventoryBudget before it is returned.
        new ModelInventoryBudget(cancel).Add(region); return region;
    }

    /// <summary>
    /// The profile must belong to this exact sketch, and the sketch must be out of edit mode. Each
    /// sketch item read is passed to the budget, and the profile is then read with circular holes
    /// allowed.
    /// </summary>
    internal static JsonElement SelectedGeometry(SketchProfile profile, PlanarSketch sketch, Action cancel)
    {
        Need(profile.ParentSketchID == sketch.ID && !sketch.IsInEditMode, "PROFILE_OWNERSHIP_MISMATCH", "Read the actual selected profile outside its exact parent sketch edit mode.");
        var budget = new ModelInventoryBudget(cancel);
        var outer = Wire.Element(SketchGeometryReader.Read(sketch, cancel, budget.Add));
        return ProfileGeometry(profile, outer, cancel, true);
    }
    /// <summary>
    /// Projects the point into plane-local coordinates and counts the areas that contain it outside
    /// all of their holes. Geometry without "areas" is treated as one loop. For example, a point
    /// inside an outer loop but also inside one of its holes adds nothing, so the count stays 0 and
    /// the call fails.
    /// </summary>
    internal static void RequireRegionPoint(JsonElement geometry, SketchPlaneSpec plane, Point3 point, Action cancel)
    {
        var local = DrawingWorkplane.Local(plane, point); Need(double.IsFinite(local.X) && double.IsFinite(local.Y), "PROFILE_REGION_AMBIGUOUS", "Choose a finite point in the actual native profile plane.");
        int containing = 0;
        if (geometry.TryGetProperty("areas", out var areas)) foreach (var region in areas.EnumerateArray()) { cancel(); bool inside = Contains(region.GetProperty("outer"), plane, local, cancel); foreach (var hole in region.GetProperty("holes").EnumerateArray()) if (Contains(hole, plane, local, cancel)) inside = false; if (inside) containing++; }
        else if (Contains(geometry, plane, local, cancel)) containing = 1;
        Need(containing == 1, "PROFILE_REGION_AMBIGUOUS", "The requested point must be inside exactly one actual selected native area, outside its holes and off all boundaries.");
    }
    /// <summary>
    /// The native-profile overload delegates entirely to ModelProfileCurvedGeometry445.
    /// </summary>
    internal static void RequireRegionPoint(SketchProfile profile, SketchPlaneSpec plane, Point3 point, Action cancel) => ModelProfileCurvedGeometry445.RequireRegionPoint(profile, plane, point, cancel);
    /// <summary>
    /// A lone circle is tested by distance to its center, and points within 1e-7 of the radius
    /// count as on the boundary. With radius 5, distance 4.9 is inside, while 5.00000005 is
    /// rejected. Any other loop must be lines and arcs only.
    /// </summary>
    static bool Contains(JsonElement loop, SketchPlaneSpec plane, Point2 local, Action cancel)
    {
        var boundary = Boundary(loop, plane, cancel);
        Need(boundary.Length != 0, "PROFILE_GEOMETRY_UNAVAILABLE", "An actual selected native boundary is empty.");
        if (boundary.Length == 1 && boundary[0].Kind == "circle") { var d = DrawingProfileGeometry.Distance(local, boundary[0].Center); Need(double.IsFinite(d) && Math.Abs(d - boundary[0].Radius) > 1e-7, "PROFILE_REGION_AMBIGUOUS", "Region point lies on a native circular boundary."); return d < boundary[0].Radius; }
        Need(boundary.All(curve => curve.Kind is "line" or "arc"), "PROFILE_GEOMETRY_UNAVAILABLE", "This actual selected loop needs its supported native boundary adapter.");
        return ModelSketchSelection362.Inside(boundary, local, cancel);
    }
    /// <summary>
    /// Turns a complete single-contour element into either a circle spec or a line/arc profile,
    /// together with the sketch plane rebuilt from the frame.
    /// </summary>
    internal static (ModelProfileSpec? Contour, SketchPlaneSpec Plane) Contour(JsonElement geometry, Action cancel)
    {
        Need(geometry.GetProperty("geometry_details_complete").GetBoolean(), "PROFILE_GEOMETRY_UNAVAILABLE", "Profile requires a complete observed native contour.");
        var frame = geometry.GetProperty("frame");
        var plane = new SketchPlaneSpec(P(frame.GetProperty("origin_wcs")), P(frame.GetProperty("x_step_wcs")), P(frame.GetProperty("y_step_wcs")));
        // The frame axes must be unit length within Near's tolerance and perpendicular within
        // 1e-9, because the local coordinates computed below assume an orthonormal plane.
        Need(ModelParameterSnapshot.Near(Dot(plane.XAxis, plane.XAxis), 1) && ModelParameterSnapshot.Near(Dot(plane.YAxis, plane.YAxis), 1) && Math.Abs(Dot(plane.XAxis, plane.YAxis)) < 1e-9,
            "OUT_OF_SCOPE", "The native sketch must expose perpendicular unit coordinates; no coordinate-space guess is made.");
        var elements = geometry.GetProperty("elements").EnumerateArray().ToArray();
        Need(elements.Length != 0, "INVALID_GEOMETRY", "The native profile sketch is empty.");
        List<SketchConstraintCurve> curves = new();
        var inventory = new ModelInventoryBudget(cancel);
        foreach (var entity in elements)
        {
            cancel(); var shape = entity.GetProperty("geometry");
            var id = entity.GetProperty("element_id").GetString()!;
            var kind = shape.GetProperty("kind").GetString();
            SketchConstraintCurve curve;
            // Line endpoints are stored in plane-local coordinates, with no center, radius or
            // angles.
            if (kind == "line") curve = new SketchConstraintCurve(id, "line", DrawingWorkplane.Local(plane, P(shape.GetProperty("start"))), DrawingWorkplane.Local(plane, P(shape.GetProperty("end"))), null, 0, 0, null);
            else
            {
                Need(kind == "circular_arc", "OUT_OF_SCOPE", "This reusable-profile adapter supports one closed Circle or Line/Arc contour.");
                var start = shape.GetProperty("start_angle").GetDouble(); var end = shape.GetProperty("end_angle").GetDouble();
                // A full-turn arc becomes a circle spec only when it is the sole element; a 2π arc
                // among other elements goes through FromSketchArc like any arc.
                if (elements.Length == 1 && ModelParameterSnapshot.Near(Math.Abs(end - start), Math.PI * 2))
                {
                    var expectedNormal = DrawingWorkplane.Normal(plane); var normal = P(shape.GetProperty("normal"));
                    // The check accepts a circle normal that is parallel or opposite to the sketch
                    // normal, because the absolute dot product is compared with 1.
                    Need(Math.Abs(Math.Abs(Dot(expectedNormal, normal)) - 1) < 1e-8, "OUT_OF_SCOPE", "Circle plane differs from the native sketch plane.");
                    var circle = new ModelProfileSpec("circle", DrawingWorkplane.Local(plane, P(shape.GetProperty("center"))), shape.GetProperty("radius").GetDouble());
                    // A trial extrusion of distance 1 is measured to validate the circle; the
                    // measurement itself is not used.
                    ModelExtrusionGeometry.Measure(new ModelExtrusionSpec(plane, circle, 1, "positive", "Profile validation", "0"), cancel);
                    return (circle, plane);
                }
                curve = ModelPolycurve.FromSketchArc(id, P(shape.GetProperty("center")), shape.GetProperty("radius").GetDouble(), P(shape.GetProperty("normal")), P(shape.GetProperty("reference_direction")), start, end, plane);
            }
            inventory.Add(curve); curves.Add(curve);
        }
        // One arc anywhere sends the whole loop through the polycurve builder; all-line loops use
        // the plain profile builder.
        var profile = curves.Any(c => c.Kind == "arc") ? ModelPolycurve.FromCurves(curves.ToArray(), cancel) : DrawingProfileGeometry.Profile(curves.ToArray(), cancel);
        return (profile, plane);
    }
    /// <summary>
    /// Produces the fingerprinted snapshot. Optional flags control document-level projection
    /// discovery, the document scope and whether circular-hole profiles are read.
    /// </summary>
    internal static Snapshot Capture(SketchProfile profile, Mc3dSolid? body, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel,
        bool allowDocumentProjectionDiscovery = true, McDocument? documentScope = null, bool allowCircularHoles = false)
    {
        cancel(); ModelProfileDiscovery348.DrawingDocument(state);
        // The document is taken from the explicit scope if given, otherwise from the profile
        // entity when there is no body, otherwise from the body's owner document.
        var doc = documentScope ?? (body is null ? profile.DbEntity.Document : ModelProfileDiscovery348.OwnerDocument(body, state));
        Need(doc is not null && doc.ID.IsNull is false, "DOCUMENT_CONTEXT_MISMATCH", "The profile's verified native owner document is unavailable.");
        // Resolving the id again in that document confirms the profile is still the same native
        // object there.
        Need(ModelProfileDiscovery348.Resolve(profile.ID.ToString(), doc, cancel).ID == profile.ID, "PROFILE_OWNERSHIP_MISMATCH", "Native profile identity changed.");
        var sketch = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
        Need(sketch is not null && sketch.ID == profile.ParentSketchID && sketch.DbEntity.Document is not null && sketch.DbEntity.Document.ID == doc.ID && !sketch.IsInEditMode, "PROFILE_OWNERSHIP_MISMATCH", "Profile's exact native parent sketch is unavailable in this document.");
        // A mismatch only fails when both host ids are set; a null host on either side is
        // accepted.
        Need(profile.HostSolidID.IsNull || sketch.HostSolidID.IsNull || profile.HostSolidID == sketch.HostSolidID, "PROFILE_OWNERSHIP_MISMATCH", "The profile and parent sketch have different native part affinities.");
        McObjectId[]? hostHistory = null;
        if (body is not null)
        {
            var history = hostHistory = ModelInventoryBudget.History(body, cancel).ToArray();
            // With a body, any host id that is set must be that body, and the hosted object must
            // appear in the body's history.
            Need((profile.HostSolidID.IsNull || profile.HostSolidID == body.ID && history.Contains(profile.ID)) && (sketch.HostSolidID.IsNull || sketch.HostSolidID == body.ID && history.Contains(sketch.ID)), "PROFILE_OWNERSHIP_MISMATCH", "The profile or parent sketch has native affinity to another body, or its host composition is unavailable.");
            if (!profile.Dependent3dFeatureID.IsNull) Need(profile.HostSolidID == body.ID && sketch.HostSolidID == body.ID && history.Contains(profile.ID) && history.Contains(sketch.ID), "PROFILE_OWNERSHIP_MISMATCH", "Consumed profile and parent sketch must belong to the selected body's current history.");
            // Without document projection discovery, both objects must be hosted by this body and
            // present in its history.
            if (!allowDocumentProjectionDiscovery) Need(profile.HostSolidID == body.ID && sketch.HostSolidID == body.ID && history.Contains(profile.ID) && history.Contains(sketch.ID), "PROFILE_DOCUMENT_CONSTRUCTION", "Read exact profile_ids to inspect document construction outside the body's native composition.");
        }
        // Suppressed objects pass when ProjectedHistorySources.HealthySuppressed accepts them; any
        // other non-Ok status fails.
        Need((profile.Status.ToString() == "Ok" || ProjectedHistorySources.HealthySuppressed(profile)) && (sketch.Status.ToString() == "Ok" || ProjectedHistorySources.HealthySuppressed(sketch)), "MODEL_STATE_UNAVAILABLE", "Profile or parent sketch requires native update.");
        var sketchBytes = new ModelInventoryBudget(cancel);
        var sk = Wire.Element(SketchGeometryReader.Read(sketch, cancel, item => sketchBytes.Add(item)));
        var geometry = ProfileGeometry(profile, sk, cancel, allowCircularHoles);
        // Region or curved geometry yields no contour spec, and its plane comes straight from the
        // sketch frame; only a plain single contour goes through Contour.
        var contour = geometry.TryGetProperty("areas", out _) || ModelProfileCurvedGeometry445.HasCurves(geometry) ? (Contour: (ModelProfileSpec?)null, Plane: ModelProfileAreas377.Plane(sk.GetProperty("frame"))) : Contour(geometry, cancel);
        using var outerPlane = profile.Plane;
        var normal = DrawingWorkplane.Normal(contour.Plane);
        // Unlike the circle check in Contour, this requires the same orientation, with the normal
        // dot product within 1e-8 of 1. A flipped profile plane fails because it would reverse the
        // extrusion direction.
        Need(outerPlane is not null && new[] { outerPlane.Origin.X, outerPlane.Origin.Y, outerPlane.Origin.Z, outerPlane.Normal.X, outerPlane.Normal.Y, outerPlane.Normal.Z }.All(double.IsFinite) && Math.Abs(outerPlane.SignedDistanceTo(new Point3d(contour.Plane.Origin.X, contour.Plane.Origin.Y, contour.Plane.Origin.Z))) < 1e-7 && Math.Abs(normal.X * outerPlane.Normal.X + normal.Y * outerPlane.Normal.Y + normal.Z * outerPlane.Normal.Z - 1) < 1e-8,
            "PROFILE_PLANE_MISMATCH", "Native profile and parent-sketch oriented planes disagree; extrusion direction cannot be guessed.");
        object plane = new { origin = new[] { outerPlane.Origin.X, outerPlane.Origin.Y, outerPlane.Origin.Z }, xAxis = new[] { outerPlane.DirU.X, outerPlane.DirU.Y, outerPlane.DirU.Z },
            yAxis = new[] { outerPlane.DirV.X, outerPlane.DirV.Y, outerPlane.DirV.Z }, normal = new[] { outerPlane.Normal.X, outerPlane.Normal.Y, outerPlane.Normal.Z } };

        // The body's history is passed to discovery only when both profile and sketch are hosted
        // by that body.
        var historyForDocumentDiscovery = body is not null && profile.HostSolidID == body.ID && sketch.HostSolidID == body.ID ? hostHistory : null; var discovery = ModelProfileDiscovery348.Projections(sketch, contour.Plane, state, tx, cancel, historyForDocumentDiscovery);
        var projectionIds = discovery.Ids; var sources = discovery.Sources;
        var profileDependencies = profile.GetDependsOn(false, false); Need(profileDependencies is not null, "HISTORY_UNAVAILABLE", "Native profile dependency inventory is unavailable.");
        // Both dependency inventories are run through the budget before they are written into the
        // stored element.
        ModelInventoryBudget.Ids(profileDependencies, cancel);
        var sketchDependencies = sketch.GetDependsOn(false, false); Need(sketchDependencies is not null, "HISTORY_UNAVAILABLE", "Native parent sketch dependency inventory is unavailable.");
        ModelInventoryBudget.Ids(sketchDependencies, cancel);
        // Dependency and projection id lists are sorted ordinally, so enumeration order cannot
        // change the token.
        var stored = Wire.Element(new
        {
            mc_document_id = doc.ID.ToString(),
            profile_id = profile.ID.ToString(),
            parent_sketch_id = sketch.ID.ToString(),
            profile_host_solid_id = ModelProfileDiscovery348.Id(profile.HostSolidID),
            sketch_host_solid_id = ModelProfileDiscovery348.Id(sketch.HostSolidID),
            profile_name = profile.Name,
            sketch_name = sketch.Name,
            profile_previous = profile.OrderObjBefore.ToString(),
            sketch_previous = sketch.OrderObjBefore.ToString(),
            planar_entity_id = sketch.PlanarEntityID.ToString(),
            profile_dependencies = profileDependencies.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal).ToArray(),
            sketch_dependencies = sketchDependencies.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal).ToArray(),
            projection_bindings = discovery.Bindings,
            dependent_feature_id = profile.Dependent3dFeatureID.IsNull ? null : profile.Dependent3dFeatureID.ToString(),
            geometry = sk, profile_geometry = geometry, native_plane = plane, sources,
            projection_ids = projectionIds.Select(id => id.ToString()).OrderBy(id => id, StringComparer.Ordinal).ToArray()
        });
        new ModelInventoryBudget(cancel).Add(stored);
        // The token is the uppercase hex SHA-256 of the stored element serialized with Wire.Json.
        // Any change to a stored field, including names or ordering neighbours, produces a
        // different token.
        return new Snapshot(profile, sketch, sk, contour.Contour, contour.Plane, geometry, stored, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stored, Wire.Json))), sources, projectionIds);
    }

    /// <summary>
    /// The capture comes from ModelProfileRebindProfiles414. When a body is given, the profile's
    /// consumers must satisfy RequireBody. Cancellation is rethrown; any other failure returns a
    /// record with editing disabled, a null token and a reason prefixed with its error code, cut to
    /// 512 characters.
    /// </summary>
    internal static ModelProfileRead340 Read(SketchProfile profile, Mc3dSolid? body, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel, McDocument? documentScope = null)
    {
        string? parentId = null;
        try
        {
            // The parent id is set before any capture work, so a failed read still reports it.
            parentId = profile.ParentSketchID.IsNull ? null : profile.ParentSketchID.ToString();
            var snapshot = ModelProfileRebindProfiles414.Capture(profile, body, state, tx, cancel, documentScope); var constructionAccount = true;
            var consumers = ModelProfileConsumers410.Capture(profile, profile.DbEntity.Document, cancel);
            if (body is not null) ModelProfileConsumers410.RequireBody(consumers, body);
            double[] V(Point3 p) => new[] { p.X, p.Y, p.Z };
            return new ModelProfileRead340("profile", parentId,
                new ModelProfileEditing340(constructionAccount, snapshot.Token, null),
                new ModelProfilePlane340(V(snapshot.Plane.Origin), V(snapshot.Plane.XAxis), V(snapshot.Plane.YAxis), V(DrawingWorkplane.Normal(snapshot.Plane))),
                snapshot.Sources.Select(s => s.id).ToArray(), snapshot.Stored.GetProperty("projection_ids").EnumerateArray().Select(v => v.GetString()!).ToArray(), snapshot.ProfileGeometry,
                profile.Dependent3dFeatureID.IsNull ? null : profile.Dependent3dFeatureID.ToString(), profile.ID.ToString(), ModelProfileDiscovery348.Ownership(snapshot), ModelProfileDiscovery348.Id(snapshot.Sketch.PlanarEntityID),
                consumers.Consumers.Select(consumer => new ModelProfileConsumer411(consumer.FeatureId, consumer.Kind, consumer.BodyId, consumer.Profiles)).ToArray());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { var reason = (ex is DomainException de ? de.Error.code + ": " : "NATIVE_PROFILE_READ_UNAVAILABLE: ") + ex.Message; if (reason.Length > 512) reason = reason[..512]; return new("profile", parentId, new(false, null, reason), null, null, null, null, null, profile.ID.ToString(), null, null, null); }
    }
    /// <summary>
    /// Geometry holds the parent sketch JSON and ProfileGeometry the profile boundary. Stored is
    /// the element that was hashed into Token.
    /// </summary>
    internal sealed record Snapshot(SketchProfile Profile, PlanarSketch Sketch, JsonElement Geometry, ModelProfileSpec? Contour, SketchPlaneSpec Plane, JsonElement ProfileGeometry, JsonElement Stored, string Token, ProjectedHistorySources.Source[] Sources, McObjectId[] ProjectionIds);
}

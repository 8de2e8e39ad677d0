/*
 * Reads a solid body's selected sketch profile whose parent planar sketch holds only whole
 * circles, and turns its closed areas into a region snapshot. Capture checks the profile's and
 * sketch's ownership and health, then reads the sketch frame and elements. It ties each circle to
 * one ordinary Circle drawing source through its projection. Regions then walks the profile's
 * native contours, and CircleLoop matches each outer and hole loop to one of those circles. The
 * collected state is serialized and hashed into a token, and Describe reshapes a Snapshot into the
 * wire result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelProfileRegionsReader350
{
    /// <summary>
    /// Keeps center and radius but swaps each loop's sketch element id for its drawing source id,
    /// so results are keyed by the drawing Circle rather than by the sketch element.
    /// </summary>
    internal static ModelCircleLoop350[] SourceKeys(ModelCircleLoop350[] loops) => loops.Select(loop => loop with { element_id = loop.source_object_id }).ToArray();
    /// <summary>
    /// Maps region ids from sketch element ids to source ids through the loops. ToDictionary throws
    /// on duplicate element ids, and the indexer throws for any region id absent from the loops.
    /// Hole lists and regions are re-sorted because source ids order differently from element ids.
    /// </summary>
    internal static ModelCircleRegion350[] SourceKeys(ModelCircleRegion350[] regions, ModelCircleLoop350[] loops) {
        var keys = loops.ToDictionary(loop => loop.element_id, loop => loop.source_object_id, StringComparer.OrdinalIgnoreCase);
        return regions.Select(region => new ModelCircleRegion350(keys[region.outer_element_id],
            region.hole_element_ids.Select(id => keys[id]).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray())).OrderBy(region => region.outer_element_id, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Carries both the live native objects and their JSON readings, so later steps can act on the
    /// profile and sketch and compare against the captured state. Token is the hash of Stored.
    /// </summary>
    internal sealed record Snapshot(
        Multicad.Mc3D.SketchProfile Profile, Multicad.Mc3D.PlanarSketch Sketch, SketchPlaneSpec Plane,
        System.Text.Json.JsonElement SketchGeometry, ModelCircleLoop350[] Loops, ModelCircleRegion350[] Regions,
        ModelProfileDiscovery348.ProjectionState Projections, System.Text.Json.JsonElement Constraints,
        System.Text.Json.JsonElement Stored, string Token);

    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat ok as true after the call, so checks like
    /// loop != null also narrow nullability for the following lines.
    /// </summary>
    private static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// Expects a JSON array of at least three numbers, read as X, Y, Z.
    /// </summary>
    private static Point3 P(JsonElement point) => new(point[0].GetDouble(), point[1].GetDouble(), point[2].GetDouble());
    private static double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Absolute tolerance of 1e-7 in model units, shared by every distance, radius, angle and
    /// dot-product comparison in this class.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-7;
    private static bool Near(Point2 a, Point2 b) => Near(a.X, b.X) && Near(a.Y, b.Y);
    private static JsonElement ConstraintState(Mc3dSolid body, PlanarSketch sketch, Action cancel) => ModelSketchConstraintObservation353.Read(body, sketch, cancel);
    /// <summary>
    /// Accepts a loop only if it traces exactly one candidate circle once. Every segment must be an
    /// in-plane arc of the same candidate, and segments must join end to start in one direction.
    /// The absolute sweeps must add up to 2π, and the loop must end where it started. For example,
    /// two arcs of π each on the same center and radius pass, while a single arc of π fails the
    /// final check.
    /// </summary>
    internal static string CircleLoop(Multicad.Geometry.Polyline3d loop, ModelCircleLoop350[] candidates, SketchPlaneSpec plane, Action cancel) {
        Need(loop != null && loop.IsClosed(), "PROFILE_GEOMETRY_UNAVAILABLE", "A native selected profile loop is absent or open.");
        using var segments = loop.Segments; Need(segments.Count > 0, "PROFILE_GEOMETRY_UNAVAILABLE", "A native selected loop is empty.");
        ModelCircleLoop350? match = null; Point2? first = null, previous = null; double sweep = 0; int orientation = 0;
        var normal = DrawingWorkplane.Normal(plane);
        for (uint i = 0; i < segments.Count; i++) {
            // Any line segment rejects the whole loop, so only arc-built boundaries reach the
            // matching below.
            cancel(); Need(segments.SegType(i) == SegPlType.arc, "OUT_OF_SCOPE", "This region topology adapter reads complete whole Circle loops only.");
            using var arc = segments.GetArcSegAt(i);
            var center = DrawingWorkplane.Local(plane, new Point3(arc.Center.X, arc.Center.Y, arc.Center.Z));
            // The arc normal must be parallel to the sketch normal, either way round; its sign is
            // kept to normalize orientation later.
            var alignment = Dot(normal, new Point3(arc.Normal.X, arc.Normal.Y, arc.Normal.Z));
            var swept = arc.EndAng - arc.StartAng;
            // The sweep must be nonzero and at most one full turn, with 1e-7 slack for rounding.
            Need(new[] { arc.Radius, alignment, swept }.All(double.IsFinite) && Near(Math.Abs(alignment), 1) && Math.Abs(swept) > 1e-10 && Math.Abs(swept) <= Math.PI * 2.0 + 1e-7, "INVALID_GEOMETRY", "Native circle-loop arc has unavailable plane/orientation/sweep.");
            // The candidate is found by plane-local center and radius, not by identity, since the
            // native loop carries no element id.
            var candidate = candidates.SingleOrDefault(candidate => Near(candidate.center, center) && Near(candidate.radius, arc.Radius));
            // Every segment must resolve to the same candidate; a loop made of arcs from two
            // different circles is rejected here.
            Need(candidate != null && (match == null || match.element_id == candidate.element_id), "PROFILE_GEOMETRY_MISMATCH", "The selected native loop does not match one exact retained Circle.");
            var startPoint = arc.StartPoint; var endPoint = arc.EndPoint;
            var start = DrawingWorkplane.Local(plane, new Point3(startPoint.X, startPoint.Y, startPoint.Z)); var end = DrawingWorkplane.Local(plane, new Point3(endPoint.X, endPoint.Y, endPoint.Z));
            // Each arc must start where the previous one ended.
            Need(previous == null || Near(previous, start), "INVALID_GEOMETRY", "Native selected Circle segments are disconnected or overlap out of sequence.");
            first ??= start; previous = end;
            // Multiplying by the alignment sign makes an arc whose normal faces away from the
            // sketch count in sketch terms. A counterclockwise arc seen from the opposite side
            // then gets the same sign as a clockwise one seen from the front.
            int current = Math.Sign(alignment * swept);
            Need(orientation == 0 || orientation == current, "INVALID_GEOMETRY", "A native loop retraces or reverses its Circle boundary."); orientation = current;
            // Absolute sweeps are summed, so a loop that went past a full turn ends above 2π and
            // fails the final check.
            sweep += Math.Abs(swept); match = candidate;
        }
        // Closure plus a total of exactly 2π ensures the loop covers the circle once, without gaps
        // or a second lap.
        Need(match != null && first != null && previous != null && Near(first, previous) && Near(sweep, Math.PI * 2.0), "PROFILE_GEOMETRY_MISMATCH", "The native selected boundary is not one complete retained Circle.");
        return match.element_id;
    }
    /// <summary>
    /// Builds one region per native contour: its external loop gives the outer circle, and its
    /// internal loops give the sorted hole circles. parents is read as child element id to
    /// enclosing circle id. A region is accepted only if its holes are exactly the circles directly
    /// inside its outer circle, and no other selected region sits directly inside it.
    /// </summary>
    private static ModelCircleRegion350[] Regions(SketchProfile profile, ModelCircleLoop350[] loops, SketchPlaneSpec plane, Dictionary<string, string> parents, Action cancel) {
        cancel();
        // Contours and their hole lists are native objects and are disposed in the finally blocks
        // below. Distinct by reference keeps an object listed twice from being disposed twice.
        var contours = profile.GetContours(false);
        Need(contours != null && contours.Count > 0, "PROFILE_GEOMETRY_UNAVAILABLE", "Selected native closed areas are unavailable.");
        var regions = new List<ModelCircleRegion350>(); var budget = new ModelInventoryBudget(cancel);
        try { foreach (var contour in contours) { cancel(); Need(contour != null, "PROFILE_GEOMETRY_UNAVAILABLE", "A native selected area is unavailable."); using var outerLoop = contour.External;
            var outer = CircleLoop(outerLoop, loops, plane, cancel); var holes = contour.Internal;
            Need(holes != null, "PROFILE_GEOMETRY_UNAVAILABLE", "Native selected hole inventory is unavailable.");
            var holeIds = new List<string>(); try { foreach (var hole in holes) { cancel(); Need(hole != null, "PROFILE_GEOMETRY_UNAVAILABLE", "A native selected hole is unavailable."); holeIds.Add(CircleLoop(hole, loops, plane, cancel)); }
            } finally { foreach (var disposable in holes.Distinct(ReferenceEqualityComparer.Instance).OfType<System.IDisposable>()) disposable.Dispose(); }
            // Holes are sorted case-insensitively so the region value does not depend on native
            // loop order.
            var region = new ModelCircleRegion350(outer, holeIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray()); budget.Add(region); regions.Add(region);
        } } finally { foreach (var disposable in contours.Distinct(ReferenceEqualityComparer.Instance).OfType<System.IDisposable>()) disposable.Dispose(); }
        // Two contours sharing an outer circle would describe the same cell twice.
        Need(regions.Select(region => region.outer_element_id).Distinct().Count() == regions.Count, "INVALID_GEOMETRY", "Native selected areas repeat one outer Circle.");
        // Example with nested circles A ⊃ B ⊃ C: region A must list exactly hole B. Selecting A
        // together with region B is rejected because parents[B] is A, while A together with C
        // passes.
        foreach (var region in regions) { cancel(); Need(parents.Where(pair => pair.Value == region.outer_element_id).Select(pair => pair.Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray().SequenceEqual(region.hole_element_ids, StringComparer.OrdinalIgnoreCase), "OUT_OF_SCOPE", "A selected native region is not an atomic cell in the retained Circle arrangement."); Need(!regions.Any(other => parents[other.outer_element_id] == region.outer_element_id), "OUT_OF_SCOPE", "Adjacent selected cells need a merged-boundary adapter."); }
        return regions.OrderBy(region => region.outer_element_id, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Order matters: ownership and health are checked before any geometry is read. The frame is
    /// validated before loops are expressed in its local coordinates, and loops exist before
    /// contours can be matched to them.
    /// </summary>
    internal static Snapshot Capture(Mc3dSolid body, SketchProfile profile, DocumentState state, Transaction tx, Action cancel) {
        var document = ModelProfileDiscovery348.OwnerDocument(body, state);
        var resolved = ModelProfileDiscovery348.Resolve(profile.ID.ToString(), document, cancel); var history = ModelInventoryBudget.History(body, cancel).ToArray();
        var sketch = resolved.ParentSketchID.GetObjectOfType<PlanarSketch>();
        // The profile and sketch must both appear in the body's history and be hosted by this body
        // and document. The sketch must not be in edit mode.
        Need(sketch != null && sketch.ID == resolved.ParentSketchID
            && history.Contains(profile.ID) && history.Contains(sketch.ID)
            && profile.HostSolidID == body.ID && sketch.HostSolidID == body.ID
            && sketch.DbEntity.Document != null && sketch.DbEntity.Document.ID == document.ID && !sketch.IsInEditMode,
            "PROFILE_OWNERSHIP_MISMATCH", "Region editing requires the exact consumed profile and existing parent sketch in actual body composition.");
        Need(profile.Status.ToString() == "Ok" && sketch.Status.ToString() == "Ok" && !profile.IsSuppressed && !sketch.IsSuppressed, "MODEL_STATE_UNAVAILABLE", "Native selected profile or sketch is unhealthy.");
        // Each element read from the sketch is counted against an inventory budget that shares the
        // cancel callback.
        var budget = new ModelInventoryBudget(cancel); var geometry = Wire.Element(SketchGeometryReader.Read(sketch, cancel, budget.Add));
        var frame = geometry.GetProperty("frame");
        var plane = new SketchPlaneSpec(P(frame.GetProperty("origin_wcs")), P(frame.GetProperty("x_step_wcs")), P(frame.GetProperty("y_step_wcs")));
        // Local coordinates from DrawingWorkplane assume an orthonormal frame, so the reported
        // axes must be unit length and perpendicular.
        Need(Near(Dot(plane.XAxis, plane.XAxis), 1) && Near(Dot(plane.YAxis, plane.YAxis), 1) && Near(Dot(plane.XAxis, plane.YAxis), 0), "SKETCH_FRAME_UNAVAILABLE", "Use the reported perpendicular unit native sketch frame.");
        // Unlike the loop arcs, the profile plane normal must point the same way as the sketch
        // normal, not merely be parallel, and the plane must pass through the sketch origin.
        using (var projectedPlane = profile.Plane) { var normal = DrawingWorkplane.Normal(plane); Need(projectedPlane != null && Math.Abs(projectedPlane.SignedDistanceTo(new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z))) < 1e-7 && Near(Dot(normal, new Point3(projectedPlane.Normal.X, projectedPlane.Normal.Y, projectedPlane.Normal.Z)), 1), "PROFILE_PLANE_MISMATCH", "Native selected profile and parent oriented planes differ."); }
        var projections = ModelProfileDiscovery348.Projections(sketch, plane, state, tx, cancel, history);
        // Inverts projection sources into a projection id to source lookup. A projection id listed
        // under two sources makes ToDictionary throw.
        var sources = projections.Sources.SelectMany(source => source.projection_ids.Select(id => (id, source))).ToDictionary(pair => pair.id, pair => pair.source, StringComparer.OrdinalIgnoreCase);
        var loops = new List<ModelCircleLoop350>();
        foreach (var element in geometry.GetProperty("elements").EnumerateArray()) { cancel();
            var id = element.GetProperty("element_id").GetString()!; var g = element.GetProperty("geometry");
            var found = sources.TryGetValue(id, out var source);
            // Only fully read circular arcs of exactly 2π that have a known source projection are
            // in scope; partial arcs or unprojected elements stop the capture.
            Need(element.GetProperty("status").GetString() == "read" && g.GetProperty("kind").GetString() == "circular_arc" && Near(Math.Abs(g.GetProperty("end_angle").GetDouble() - g.GetProperty("start_angle").GetDouble()), Math.PI * 2) && found, "OUT_OF_SCOPE", "Each retained sketch element must be one complete Circle with an exact native source projection.");
            var drawing = (Entity)tx.GetObject(CadStructureWriter.Find(state.Document.Database, source.handle), OpenMode.ForRead);
            // Exact type comparison excludes any Circle subclass as well as other entity types.
            Need(drawing.GetType() == typeof(Circle), "OUT_OF_SCOPE", "The whole-circle element requires an exact ordinary Circle drawing source.");
            var circle = (Circle)drawing; var center = DrawingWorkplane.Local(plane, P(g.GetProperty("center"))); var radius = g.GetProperty("radius").GetDouble(); var normal = P(g.GetProperty("normal"));
            // The sketch circle must coincide with its drawing Circle in plane-local center and
            // radius, so the retained geometry cannot have drifted from its source.
            Need(Near(Math.Abs(Dot(DrawingWorkplane.Normal(plane), normal)), 1) && Near(center, DrawingWorkplane.Local(plane, new Point3(circle.Center.X, circle.Center.Y, circle.Center.Z))) && Near(radius, circle.Radius), "PROFILE_GEOMETRY_MISMATCH", "Native sketch Circle differs from its exact retained drawing source.");
            var item = new ModelCircleLoop350(id, center, radius, source.id); budget.Add(item); loops.Add(item);
        }
        // One loop per projection and distinct sources mean each drawing Circle feeds exactly one
        // sketch circle, which SourceKeys relies on when rekeying.
        Need(loops.Count == projections.Ids.Length && loops.Select(loop => loop.source_object_id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == loops.Count, "OUT_OF_SCOPE", "Use one exact retained projection per Circle source; construction extras/shared sources need their topology adapter.");
        var parents = ModelCircleRegions350.Parents(loops.ToArray(), cancel); var regions = Regions(profile, loops.ToArray(), plane, parents, cancel);
        var constraints = ConstraintState(body, sketch, cancel);
        var profileDependencies = profile.GetDependsOn(false, false); var sketchDependencies = sketch.GetDependsOn(false, false);
        Need(profileDependencies != null && sketchDependencies != null, "HISTORY_UNAVAILABLE", "Native profile/sketch dependencies are unavailable.");
        ModelInventoryBudget.Ids(profileDependencies, cancel); ModelInventoryBudget.Ids(sketchDependencies, cancel);
        // Everything that defines the editable state goes into stored: ids, names, geometry,
        // loops, regions, constraints, selections and dependencies. Dependency ids are sorted so
        // native enumeration order cannot change the token.
        var stored = Wire.Element(new {
            document_id = document.ID.ToString(), profile_id = profile.ID.ToString(), sketch_id = sketch.ID.ToString(),
            profile_name = profile.Name, sketch_name = sketch.Name, plane_id = ModelProfileDiscovery348.Id(sketch.PlanarEntityID),
            body_id = profile.HostSolidID.ToString(), sketch_body_id = sketch.HostSolidID.ToString(), feature_id = ModelProfileDiscovery348.Id(profile.Dependent3dFeatureID),
            geometry, loops, regions, constraints, selections = projections.Bindings,
            profile_dependencies = profileDependencies.Select(id => id.ToString()).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            sketch_dependencies = sketchDependencies.Select(id => id.ToString()).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray() }); budget.Add(stored);
        // The token is the uppercase hex SHA-256 of stored serialized with Wire.Json options. Any
        // change to a captured field gives a different token.
        return new Snapshot(profile, sketch, plane, geometry, loops.ToArray(), regions, projections, constraints, stored, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stored, Wire.Json))));
    }
    /// <summary>
    /// The plane is reported as origin, X and Y axes and the derived normal, each as an [X, Y, Z]
    /// array. The document id comes from the profile's own entity. The fixed descriptor string
    /// marks loop centers as native sketch XY values rather than boundary indices.
    /// </summary>
    internal static ModelProfileRegionsRead350 Describe(Snapshot value, ExtrudeFeature feature) { double[] V(Point3 point) => [point.X, point.Y, point.Z];
        return new(value.Profile.ID.ToString(), value.Sketch.ID.ToString(), value.Profile.DbEntity.Document.ID.ToString(), feature.ID.ToString(), value.Token,
        new(V(value.Plane.Origin), V(value.Plane.XAxis), V(value.Plane.YAxis), V(DrawingWorkplane.Normal(value.Plane))), value.Loops, value.Regions,
        "actual_native_selected_circle_areas_and_hole_loops_centers_in_reported_native_sketch_XY_not_boundary_indices", value.Constraints); }
}

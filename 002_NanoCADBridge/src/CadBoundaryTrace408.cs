/*
 * Traces the closed boundaries around a user-supplied point with the editor's native boundary
 * trace, serializes each traced entity's geometry, and classifies each loop's nesting by BRep
 * point containment. Read drives the flow: it converts the point out of the current UCS, traces,
 * then passes each detached entity through Geometry, CreationContext when a spec exists,
 * DetachedRegion and Containment, collecting Loop records. A second pass tests every loop's start
 * point against every other loop's temporary Region to derive outer, hole or island roles. The
 * temporary regions and traced objects are disposed in Read's finally block, after the result
 * object has been built.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NanoCADBridge;

/// <summary>Experimental read-only native boundary observation and temporary Region containment. This is not a compatibility contract.</summary>
internal static class CadBoundaryTrace408
{
    /// <summary>
    /// Every coordinate, bulge, width and radius goes through this check, so a single NaN or
    /// infinite component aborts the whole read with BOUNDARY_GEOMETRY_UNAVAILABLE.
    /// </summary>
    private static double Number(double n) => double.IsFinite(n) ? n : throw new DomainException("BOUNDARY_GEOMETRY_UNAVAILABLE", "Native boundary contains nonfinite geometry.");
    private static double[] Point(Point3d p) => [Number(p.X), Number(p.Y), Number(p.Z)];
    private static double[] Vector(Vector3d v) => [Number(v.X), Number(v.Y), Number(v.Z)];
    /// <summary>
    /// Returns on the first face that classifies the point as inside or on the boundary. Otherwise
    /// it returns the last face's classification, or "unavailable" when the BRep has no faces.
    /// </summary>
    internal static string Containment(Region region, Point3d point, Action cancel)
    {
        // BRep, boundary objects, and point containment objects are native owners with COM/RX lifetimes.
        using var brep = new Brep(region);
        string? fallback = null;
        using var faces = brep.Faces.GetEnumerator();
        while (faces.MoveNext())
        {
            using var face = faces.Current; cancel();
            using var containment = face.GetPointContainment(point, out var state);
            // Classify receives the native state's enum name and whether the containment object is
            // missing, so a null result is still mapped to a label.
            var classified = NanoCAD.Contracts.PointContainment.Classify(state.ToString(), containment is null || containment.IsNull);
            if (classified is "inside" or "boundary") return classified;
            fallback = classified;
        }
        return fallback ?? "unavailable";
    }

    /// <summary>
    /// The returned Region is a clone that the caller owns and must dispose. It returns null for
    /// anything that is neither a Region nor a closed Curve, and such loops later become
    /// unclassified.
    /// </summary>
    private static Region? DetachedRegion(Entity entity, Action cancel)
    {
        if (entity is Region r) return (Region)r.Clone();
        // A single native Polyline/Circle is itself an edge cycle, NOT a finished planar boundary.
        // Region.CreateFromCurves enforces a surface contract outside checked-build asserts:
        // one coplanar non-self-intersecting bounded cycle => one outer face; holes require explicit
        // additional cycles. Open curves and unattached Lines are therefore never promoted to faces.
        if (entity is not Curve { Closed: true } curve) return null;
        // The clone, not the traced entity, is handed to CreateFromCurves. The using block
        // disposes it on exit.
        using var detached = (Curve)curve.Clone();
        using var curves = new DBObjectCollection(); curves.Add(detached);
        using var regions = Region.CreateFromCurves(curves);
        try
        {
            cancel();
            // This exception is not caught in Read, so a closed curve that forms zero or several
            // regions fails the whole trace rather than one loop.
            if (regions.Count != 1 || regions[0] is not Region created)
                throw new DomainException("BOUNDARY_GEOMETRY_UNAVAILABLE", "One closed native boundary did not form a single temporary Region.");
            // The region is cloned before returning because the finally block disposes every
            // region that CreateFromCurves produced, including this one.
            return (Region)created.Clone();
        }
        finally { foreach (DBObject dispose in regions) dispose.Dispose(); }
    }

    /// <summary>
    /// Returns serialized geometry, an optional create spec, and a note explaining why no spec
    /// exists. Only Polylines and Circles can yield a spec here.
    /// </summary>
    private static (object? Geometry, object? CreateSpec, string? Unavailable) Geometry(Entity entity, Action cancel)
    {
        if (entity is Polyline p)
        {
            var plane = Matrix3d.PlaneToWorld(p.Normal);
            // Maps the OCS point (0,0,elevation) to world coordinates, giving the polyline plane's
            // origin. The frame axes are the OCS X and Y axes mapped the same way.
            var origin = new Point3d(0, 0, p.Elevation).TransformBy(plane);
            var frame = new { origin = Point(origin), x_axis = Vector(Vector3d.XAxis.TransformBy(plane)), y_axis = Vector(Vector3d.YAxis.TransformBy(plane)) };
            var geometry = new List<object?>(); var create = new List<object?>();
            var serialized = new SerializedCapacity357(237568L, cancel);
            for (var i = 0; i < p.NumberOfVertices; i++)
            {
                cancel();
                var point = p.GetPoint2dAt(i); var bulge = Number(p.GetBulgeAt(i));
                // point is the world position from GetPoint3dAt, while direction holds the 2D OCS
                // coordinates. The create list's xy reuses those OCS values, which Number has
                // already validated on this line.
                var vertex = new { point = Point(p.GetPoint3dAt(i)), direction = new[] { Number(point.X), Number(point.Y) }, bulge, start_width = Number(p.GetStartWidthAt(i)), end_width = Number(p.GetEndWidthAt(i)) };
                serialized.Add(vertex);
                geometry.Add(vertex); create.Add(new { xy = new[] { point.X, point.Y }, bulge });
            }
            var data = new { closed = p.Closed, normal = Vector(p.Normal), elevation = Number(p.Elevation), vertices = geometry.ToArray() };
            // A closed polyline with fewer than three vertices gets no spec. For example, two
            // bulged vertices that form a full circle keep their geometry, but the note is
            // returned instead.
            object? spec = p.Closed && geometry.Count >= 3 ? new { kind = "Polyline", vertices = create.ToArray(), closed = true, frame } : null;
            return (data, spec, spec is null ? "Closed native boundary does not fit the existing Polyline create grammar; geometry is retained without faceting." : null);
        }
        if (entity is Circle c)
        {
            var plane = Matrix3d.PlaneToWorld(c.Normal);
            var frame = new { origin = Point(c.Center), x_axis = Vector(Vector3d.XAxis.TransformBy(plane)), y_axis = Vector(Vector3d.YAxis.TransformBy(plane)) };
            var data = new { center = Point(c.Center), normal = Vector(c.Normal), radius = Number(c.Radius) };
            // The center is (0,0) because the frame origin is already the circle center, so the
            // circle sits at the local origin.
            var spec = new { kind = "Circle", center = new double[] { 0, 0 }, radius = Number(c.Radius), frame };
            return (data, spec, null);
        }
        if (entity is Region region) return (CadRegionBooleanEditor.Read(region, cancel), null, "Region is observed as native boundary data; no coordinate recreation or automatic source association is promised.");
        if (entity is Spline spline) return (CadSplineReader.ReadReported(spline, cancel), null, "Native Spline boundary is retained in the read result; choose an applicable exact creation or explicit fitting representation.");
        if (entity is Ellipse ellipse) return (CadEllipseReader.Read(ellipse, cancel), null, "Native Ellipse boundary is retained; no implicit conversion is performed.");
        // Unknown kinds record only their runtime type name and return no geometry values.
        return (new { type = entity.GetType().FullName }, null, "No geometry serializer for this native boundary kind; no sampled substitute returned.");
    }

    internal static object Read(Arguments read, BoundaryTrace408 args, DocumentState state, Transaction transaction, Action cancel)
    {
        var database = state.Document.Database;
        // Mirror direct read selection: paper resolves its one layout; omission resolves the
        // current model/paper space.
        CadWriteSpace.Resolve(database, transaction, read.ReadSpace);
        cancel();
        var uiPoint = new Point3d(args.Point[0], args.Point[1], args.Point[2]);
        // Public input is in the active user's visible UCS. AutoCAD requires that value as a
        // same-plane seed, then adds UCS->WCS to each native geometry point. Do not apply an
        // undocumented UCS-to-entity inverse or retranslate a scalar elevation by a point delta.
        var nativePoint = uiPoint.TransformBy(state.Document.Editor.CurrentUserCoordinateSystem.Inverse());
        using var objects = state.Document.Editor.TraceBoundary(nativePoint, args.DetectIslands);
        var loops = new List<Loop>();
        try
        {
            for (var i = 0; i < objects.Count; i++)
            {
                // Each traced item must be an Entity with a null ObjectId, meaning it is not
                // stored in the database. Any other item fails the whole trace.
                cancel(); if (objects[i] is not Entity entity || !entity.ObjectId.IsNull) throw new DomainException("NATIVE_BOUNDARY_MISMATCH", "TraceBoundary did not return detached native entities.");
                var (geometry, spec, note) = Geometry(entity, cancel);
                // Only entities that produced a spec go through unit and space validation. This
                // may replace the spec with null and a note.
                if (spec is not null) (geometry, spec, note) = CreationContext((geometry, spec, note), entity, read.ReadSpace, database);
                var cycle = DetachedRegion(entity, cancel);
                try
                {
                    // The seed is tested with the input point as given (uiPoint), not the
                    // UCS-converted one.
                    var seedContainment = cycle is null ? null : Containment(cycle, uiPoint, cancel);
                    // Setting cycle to null hands ownership to the loop list, so the finally block
                    // disposes the region only if Containment or Add throws first. Non-curve
                    // entities have no start point, so they get a null witness.
                    loops.Add(new(i, entity, cycle, entity is Curve source ? source.StartPoint : null, geometry, spec, note, seedContainment)); cycle = null;
                }
                finally { cycle?.Dispose(); }
            }
            // Depth comes from native BRep containment, never TraceBoundary output order.
            // Every loop contributes its actual start witness, including one AutoCAD places
            // at a later wire. O(loops²) containment is acceptable for the experimental
            // diagnostic's bounded tesselation.
            var deconstructed = new List<object?>();
            var serialized = new SerializedCapacity357(237568L, cancel);
            foreach (var loop in loops)
            {
                // A loop can only be classified if it has its own region and a start-point
                // witness.
                var depth = 0; var complete = loop.Region is not null && loop.Witness is not null;
                var containers = new List<int>();
                if (complete) foreach (var other in loops)
                    {
                        cancel(); if (other.Index == loop.Index) continue;
                        // Any other loop without a region makes this loop's depth unreliable, so
                        // the loop is marked incomplete but scanning continues.
                        if (other.Region is null) { complete = false; continue; }
                        var containment = Containment(other.Region, loop.Witness!.Value, cancel);
                        if (containment == "inside")
                        {
                            depth++;
                            containers.Add(other.Index);
                        }
                        else if (containment is "boundary" or "unavailable") complete = false;
                    }
                // Depth 0 gives outer, odd depth gives hole, and even depth above 0 gives island.
                // For example, depth 1 is a hole and depth 2 is an island. When the loop is
                // incomplete, the count is null, but any container indices already found are still
                // reported.
                var role = complete ? depth % 2 == 0 ? depth == 0 ? "outer" : "island" : "hole" : "unclassified";
                var element = new { index = loop.Index, native_type = loop.Entity.GetType().Name, role, deterministic = complete, containing_cycle_count = complete ? depth : (int?)null, containing_cycle_indices = containers.ToArray(), seed_containment = loop.SeedContainment, geometry = loop.Geometry, create_spec = loop.CreateSpec, unavailable = loop.Unavailable, source_inferred = false, associative = false };
                serialized.Add(element); deconstructed.Add(element);
            }
            cancel();
            // The units are reported both as the enum name and as its numeric value.
            var units = database.Insunits;
            // found is true when the seed point lies inside or on the boundary of at least one
            // loop's region.
            return new { mode = "trace_boundary", coordinate_system = "WCS", units = new { name = units.ToString(), value = (int)database.Insunits }, solver = "native_editor_trace_boundary_and_region_brep", point = args.Point, native_seed_ucs = Point(nativePoint), detect_islands = args.DetectIslands, found = loops.Any(loop => loop.SeedContainment is "inside" or "boundary"), boundaries = deconstructed.ToArray(), result_scope = "detached_native_boundaries_in_current_active_editor_context", associative = false, warning = "Native discovery can depend on the visible drawing area and current editor plane. No source handles or associations are inferred. Review unclassified/touching loops before using them as outer boundaries or holes; create_spec supplies geometry, not ownership links." };
        }
        finally
        {
            // The loop regions are disposed first, then every traced object, even when
            // classification threw.
            foreach (var loop in loops) loop.Region?.Dispose();
            foreach (DBObject obsolete in objects) obsolete.Dispose();
        }
    }

    /// <summary>
    /// Keeps the geometry but clears the spec unless the drawing units are Millimeters and the spec
    /// passes entity parsing and the write-space check for the target space. Any DomainException
    /// becomes a note carrying its message.
    /// </summary>
    private static (object? Geometry, object? CreateSpec, string? Unavailable) CreationContext(
        (object? Geometry, object? CreateSpec, string? Unavailable) data, Entity entity, string space, Database database)
    {
        if (database.Insunits != UnitsValue.Millimeters)
            return (data.Geometry, null, "Native boundary is available in drawing units; create_entities requires an explicit Millimeters drawing, so no create-ready spec is claimed.");
        try
        {
            var first = Wire.Element(data.CreateSpec);
            if (space == "paper")
            {
                // Paper space accepts only geometry with a Z-axis normal lying at Z = 0, meaning
                // no elevation and no tilted plane.
                var planar = (entity is Polyline polyline && polyline.Normal.IsEqualTo(Vector3d.ZAxis) && polyline.Elevation == 0d) ||
                    (entity is Circle circle && circle.Normal.IsEqualTo(Vector3d.ZAxis) && circle.Center.Z == 0d);
                if (!planar) return (data.Geometry, null, "Native boundary is available; current Paper creation supports unframed sheet-plane geometry only.");
                // Only an auditable local axis definition is accepted. Carry it into the chosen
                // location and delegate acceptance/evaluation to the complete paper-frame path.
                var values = first.EnumerateObject().Where(property => property.Name != "workplane").ToDictionary(property => property.Name, property => (object)property.Value.Clone(), StringComparer.Ordinal);
                if (entity is Circle paperCircle)
                {
                    // Replaces the frame-local (0,0) center with the circle's own X and Y
                    // coordinates.
                    values["center"] = new double[] { paperCircle.Center.X, paperCircle.Center.Y };
                }

                first = Wire.Element(values);
            }
            // The spec is validated as a one-element entities array at the path $.entities, using
            // the same parser that create requests go through.
            var specs = CreateValidation.ParseEntities(Wire.Element(new[] { first }), "$.entities", true, false, false);
            WriteSpace.Check(new CreateArguments("00000000-0000-0000-0000-000000000001", "00000000-0000-0000-0000-000000000002", "0", "00000000-0000-0000-0000-000000000003", "Millimeters", specs) { TargetSpace = space });
            return (data.Geometry, first, null);
        }
        catch (DomainException error) { return (data.Geometry, null, "Native boundary is available; create grammar/context is not applicable: " + error.Error.message); }
    }

    /// <summary>
    /// Region is a temporary object owned by Read and disposed in its finally block. Witness is the
    /// curve's start point, used to test this loop's nesting inside the others.
    /// </summary>
    private sealed record Loop(int Index, Entity Entity, Region? Region, Point3d? Witness, object? Geometry, object? CreateSpec, string? Unavailable, string? SeedContainment);
}

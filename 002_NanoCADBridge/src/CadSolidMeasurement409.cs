/*
 * Measures native Solid3d bodies for geometry-analysis requests and pages through their B-rep
 * faces for face listings. Read resolves each requested handle to an exact model-space Solid3d. It
 * then answers cylindrical-fit and axis modes directly from analytic supporting surfaces, or
 * captures straight-edged planar faces into Boundary objects for wall thickness and for face or
 * body distance. Subentity Identity strings are the only face and edge identity, and native
 * wrappers are released through using blocks or the Boundary that owns them. The caller's
 * cancellation check is threaded through every helper, and failures surface as DomainException
 * codes.
 */
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Exception = System.Exception;
using Face = Teigha.BoundaryRepresentation.Face;
using PointContainment = NanoCAD.Contracts.PointContainment;
using Surface = Teigha.Geometry.Surface;

namespace NanoCADBridge;

/// <summary>
/// Stateless: every call works on locals and on the records, wrappers and Boundary objects it
/// creates, sharing only the global native tolerances.
/// </summary>
internal static class CadSolidMeasurement409
{
    /// <summary>
    /// Cylindrical-fit mode: faces[0] must resolve to an external shaft band and faces[1] to an
    /// internal bore band. Both bands are projected onto stations along the shaft axis, and their
    /// overlap and axis offset are computed here. CylindricalFit.Measure turns the stations, radii
    /// and offset into the overlap, gap, clearance and status fields copied into the result.
    /// </summary>
    private static object ReadCylindricalFit(
        SolidFaceSelection409[] faces,
        Dictionary<string, Solid3d> bodies,
        Func<Solid3d, EntityRef> reference,
        object units,
        Action check)
    {
        // Resolves one selection by walking every face of a fresh B-rep of its body and matching
        // Identity strings against NativeId. The walk continues after a match, so a second face
        // with the same identity is refused. The matched face is read as an analytic cylinder and
        // then as a finite band; its material side is probed only after the walk.
        CylinderBand ReadSelected(SolidFaceSelection409 selected)
        {
            // The body dictionary is keyed by requested handle, so a selection naming a handle
            // that was not requested throws KeyNotFoundException here.
            var body = bodies[selected.Handle];
            CylinderBand? result = null;
            using var brep = new Brep(body);
            // A null B-rep is reported as a read failure before any face is touched.
            Need(!brep.IsNull, "Native body B-rep is unavailable.", "OBJECT_READ_FAILED");
            using (var faceEnumerator = brep.Faces.GetEnumerator())
            {
                while (faceEnumerator.MoveNext())
                {
                    var face = faceEnumerator.Current;
                    // Each face is disposed at the end of its iteration, including faces skipped
                    // by continue.
                    using var _face = face;
                    check();
                    if (Identity(face, body, SubentityType.Face) != selected.NativeId) continue;
                    Need(result == null, "Duplicate selected native face identity.", "SUBENTITY_IDENTITY_UNAVAILABLE");
                    using var surface = face.Surface;
                    // ReadCylinder throws for a non-cylindrical support, so a selected planar face
                    // fails here instead of being passed over.
                    result = ReadCylinderBand(body, face, ReadCylinder(surface, selected.NativeId, check), check);
                }
            }
            // Reached when no face of the current B-rep carries the selected identity.
            if (result == null)
                throw new DomainException("SUBENTITY_NOT_FOUND", "Selected cylinder face no longer belongs to its body.",
                    details: new { face = selected });
            // Physical role combines the inward cap normal with the opposite-radial material probe.
            return result with { IsShaft = MaterialInside(body, result, selected, check) };
        }
        // Output for one band. Its stations are the sorted values from Stations along the shaft
        // axis, not the band's stored points, and Diameter is never null because ReadCylinder
        // always sets it.
        object BandData(SolidFaceSelection409 selection, CylinderBand band, double start, double end) => new
        {
            face = new { body_ref = reference(bodies[selection.Handle]), native_id = selection.NativeId },
            role = band.IsShaft ? "shaft" : "bore",
            diameter = band.Cylinder.Diameter!.Value,
            axis_origin = Point(band.Cylinder.Origin),
            axis_direction = Point(band.Cylinder.Direction),
            start_station = start,
            end_station = end
        };
        // Order is part of the contract: the first selection must read as a shaft and the second
        // as a bore.
        var shaft = ReadSelected(faces[0]);
        var bore = ReadSelected(faces[1]);
        // Any other role pair, whether two shafts, two bores or a swapped order, is refused with
        // both observed roles in the details.
        if (!shaft.IsShaft || bore.IsShaft)
            throw new DomainException("CYLINDER_ROLE_MISMATCH",
                "Select the external shaft face first and the internal bore face second.",
                details: new { first = shaft.IsShaft ? "shaft" : "bore",
                    second = bore.IsShaft ? "shaft" : "bore" });

        // The shaft axis is the station reference for both bands; ReadCylinder normalised it, so
        // the dot products below are true lengths.
        var direction = shaft.Cylinder.Direction;
        var tol = Tolerance.Global.EqualPoint;
        var angularTol = Tolerance.Global.EqualVector;
        // Signed position along the shaft axis. Example: shaft origin (0,0,0), direction (0,0,1)
        // and point (3,4,10) give station 10.
        double Station(Point3d p) => Number((p - shaft.Cylinder.Origin).DotProduct(direction));
        // Distance between the two axes at shaft station z. The walk starts at the bore band
        // start, which lies on the bore axis. It moves along the bore direction by the station
        // difference divided by the cosine between the axes, which reaches the bore-axis point at
        // station z. Example: bore start (0.5,0,2), both directions (0,0,1) and z = 5 give point
        // (0.5,0,5) and result 0.5. This runs only after the parallel check, so the cosine is
        // close to ±1.
        double BoreRadius(double z)
        {
            var vector = bore.Start + bore.Cylinder.Direction *
                ((z - Station(bore.Start)) / bore.Cylinder.Direction.DotProduct(direction))
                - shaft.Cylinder.Origin;
            // Crossing with the unit shaft direction keeps only the component perpendicular to the
            // shaft axis, whose length is the offset.
            vector = vector.CrossProduct(direction);
            return Number(vector.Length);
        }
        (double Start, double End) Stations(CylinderBand band) =>
            (Math.Min(Station(band.Start), Station(band.End)),
             Math.Max(Station(band.Start), Station(band.End)));

        // Both directions are unit vectors, so this is the sine of the angle between the axes, the
        // same for parallel and antiparallel axes.
        var axisAngle = Number(direction.CrossProduct(bore.Cylinder.Direction).Length);
        double shaftDiameter = shaft.Cylinder.Diameter!.Value;
        double boreDiameter = bore.Cylinder.Diameter!.Value;
        double shaftRadius = shaftDiameter / 2d;
        double holeRadius = boreDiameter / 2d;
        // Native trimmed cylindrical support surfaces are infinite. Evaluate
        // separation and overlap over the measured finite material lengths.
        double longEnd = Math.Max(shaft.Start.DistanceTo(shaft.End), bore.Start.DistanceTo(bore.End));
        // Two conditions apply. The sine must be within vector tolerance, and the lateral drift it
        // causes over the longest band length or larger radius must stay within point tolerance.
        // Example: a sine of 1e-9 over a 100-unit band drifts 1e-7, which fails when the point
        // tolerance is 1e-10.
        Need(axisAngle <= angularTol && axisAngle * Math.Max(longEnd,
            Math.Max(shaftRadius, holeRadius)) <= tol,
            "The selected finite cylinders require parallel axes throughout their measured lengths.",
            "NONPARALLEL_CYLINDER_AXES");

        // A long bore may reach past both shaft ends; compare finite segments.
        var (shaftLow, shaftHigh) = Stations(shaft);
        // Both ranges are sorted (low, high) pairs in shaft stations; the bore's upper value is
        // named boreEnd.
        var (boreLow, boreEnd) = Stations(bore);
        // Overlap interval of the two ranges. Example: shaft 0..10 and bore 4..20 give low 4 and
        // high 10. Shaft 0..3 and bore 5..8 give low 5 above high 3, which means the bands are
        // separated.
        var low = Math.Max(shaftLow, boreLow);
        var high = Math.Min(shaftHigh, boreEnd);
        // Distance from a point on one line to a nearly parallel line is convex along the axis, so
        // the greatest offset over the overlap is at one of its ends. A zero-length overlap with
        // high == low still takes this branch.
        double measuredOffset = high >= low
            ? Math.Max(BoreRadius(low), BoreRadius(high))
            // The axes are parallel, so midpoint offset is the representative
            // distance and is unchanged when the separated segments are swapped.
            : BoreRadius(boreLow + (boreEnd - boreLow) / 2d);
        // Measure receives the raw stations, both radii, the measured offset and the point
        // tolerance; its fields are copied into the response unchanged.
        var fit = CylindricalFit.Measure(shaftLow, shaftHigh, boreLow, boreEnd,
            shaftRadius, holeRadius, measuredOffset, tol);

        // The response reports the point and vector tolerances that gated the parallel check next
        // to the measured values.
        return new
        {
            mode = "cylindrical_fit",
            coordinate_system = "WCS",
            solver = "native_trimmed_cylindrical_faces",
            units,
            shaft = BandData(faces[0], shaft, shaftLow, shaftHigh),
            bore = BandData(faces[1], bore, boreLow, boreEnd),
            axial_overlap = fit.axial_overlap,
            axial_gap = fit.axial_gap,
            minimum_radial_clearance = fit.minimum_radial_clearance,
            fit_status = fit.fit_status,
            axis_offset = measuredOffset,
            point_tolerance = tol,
            vector_tolerance = angularTol,
            result_scope = "Selected finite cylindrical bands. Stations use the shaft "
                + "origin and direction. Axis offset is greatest over their "
                + "overlap, or measured at the bore midpoint for separated "
                + "bands. Radial margin uses axes parallel within the reported "
                + "tolerances and applies only to their overlap; other faces "
                + "and end stops are outside the measurement."
        };
    }

    // Reads a cylindrical face as a finite band between two coaxial circular
    // end rims, optionally closed by one straight longitudinal seam.
    private static CylinderBand ReadCylinderBand(
        Solid3d body, Face face, AnalyticSupport cylinder, Action check)
    {
        // Axis and origin come from the analytic support, so stations here are measured from the
        // support origin, not from the shaft origin used by ReadCylindricalFit.
        var axis = cylinder.Direction;
        var origin = cylinder.Origin;
        var radius = cylinder.Diameter!.Value / 2d;
        var tol = Tolerance.Global.EqualPoint;
        var angularTol = Tolerance.Global.EqualVector;
        // At or below point tolerance, the rim-radius and seam checks could not tell the wall from
        // the axis, so such a radius is refused before any edge is copied.
        Need(radius > tol, "Cylinder radius is indistinguishable from zero at native point tolerance.",
            "DEGENERATE_GEOMETRY");

        double Station(Point3d p) => Number((p - origin).DotProduct(axis));
        // referenceX and referenceY form a unit frame perpendicular to the axis. Arc start angles
        // are measured in this frame with atan2, so every rim of the face shares one angular
        // origin.
        var referenceX = axis.GetPerpendicularVector().GetNormal();
        var referenceY = axis.CrossProduct(referenceX);
        var rims = new List<RimEdge>();
        // Straight Line edges are kept by their endpoints in helixes and checked as a longitudinal
        // seam once the end stations are known.
        var helixes = new List<(Point3d Start, Point3d End)>();
        // Edge identities already read are skipped, so an edge met again in any loop of this face
        // is copied and classified once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Radial vector of the first accepted seam; every later seam must match it within point
        // tolerance.
        Vector3d? expectedHelixAxis = null;
        double atan2(double y, double x) => Math.Atan2(y, x);
        using (var loops = face.Loops.GetEnumerator())
        {
            // The chained using statements dispose each loop and each borrowed edge at the end of
            // its iteration.
            while (loops.MoveNext()) using (var loop = loops.Current)
            using (var edges = loop.Edges.GetEnumerator())
            while (edges.MoveNext()) using (var borrowed = edges.Current)
            {
                // An enumerator's current value is valid only until MoveNext.
                check();
                var id = Identity(borrowed, body, SubentityType.Edge);
                if (!seen.Add(id)) continue;
                // The edge is copied out of the body before its geometry is read. The copy must
                // have no database id, no owner, a non-zero native pointer and a pointer different
                // from the body. Otherwise its finalizer is suppressed instead of disposing it,
                // since it may alias body-owned data, and the read fails.
                var detached = body.CopyEdge(borrowed.SubentityPath.SubentId);
                if (detached == null || !detached.ObjectId.IsNull || !detached.OwnerId.IsNull
                    || detached.UnmanagedObject == IntPtr.Zero
                    || detached.UnmanagedObject == body.UnmanagedObject)
                {
                    if (detached != null) GC.SuppressFinalize(detached);
                    throw new DomainException("UNSAFE_NATIVE_CLONE",
                        "Cylindrical rim did not produce an independent detached edge.");
                }
                using var copy = detached;
                // A straight edge is not a rim: it is only recorded here, and its copy is still
                // released by the using above.
                if (copy is Line helix)
                {
                    helixes.Add((helix.StartPoint, helix.EndPoint));
                    continue;
                }
                Point3d rimCenter;
                Vector3d rimNormal;
                double rimRadius, arcStart, arcSweep;
                // A full circle starts at angle 0 and sweeps 2π, so it covers its end on its own.
                if (copy is Teigha.DatabaseServices.Circle c)
                {
                    rimCenter = c.Center;
                    rimNormal = c.Normal;
                    rimRadius = c.Radius;
                    arcStart = 0d;
                    arcSweep = Math.PI * 2d;
                }
                else if (copy is Teigha.DatabaseServices.Arc arc)
                {
                    rimCenter = arc.Center;
                    rimNormal = arc.Normal;
                    rimRadius = arc.Radius;
                    // The arc start is the angle of its start point in the reference frame. The
                    // sweep takes the sign of the arc normal against the axis, so an arc whose
                    // normal points along -axis sweeps backwards. Example: normal -axis with
                    // TotalAngle π/2 gives sweep -π/2.
                    var relative = arc.StartPoint - rimCenter;
                    arcStart = atan2(relative.DotProduct(referenceY), relative.DotProduct(referenceX));
                    arcSweep = Math.CopySign(arc.TotalAngle, rimNormal.DotProduct(axis));
                }
                else throw new DomainException("UNSUPPORTED_CYLINDER_TRIM",
                    "The selected cylindrical band has a noncircular trim edge.");
                // The rim station is the position of the rim centre along the support axis.
                var station = Station(rimCenter);
                // A rim must have the band radius, a centre on the axis at its own station, and a
                // normal parallel or antiparallel to the axis. A tilted or offset circle is an
                // unsupported trim.
                Need(Math.Abs(rimRadius - radius) <= tol
                    && rimCenter.DistanceTo(origin + axis * station) <= tol
                    && rimNormal.GetNormal().CrossProduct(axis).Length <= angularTol,
                    "Cylindrical band rims must be coaxial circles perpendicular to its axis.",
                    "UNSUPPORTED_CYLINDER_TRIM");
                rims.Add(new RimEdge(station, arcStart, arcSweep));
            }
        }
        // The band needs two distinct end stations; rims between them, or
        // straight edges that are not one longitudinal seam, are refused.
        Need(rims.Count > 0,
            "No circular end rims were found on the selected cylindrical face.",
            "UNSUPPORTED_CYLINDER_TRIM");
        // The band spans from the lowest to the highest rim station.
        var low = rims.Min(r => r.Station); var high = rims.Max(r => r.Station);
        // The two ends must be more than two point tolerances apart, and each rim must sit within
        // tolerance of one end. Example with tolerance 1e-10: rims at 0, 0 and 50 pass, but an
        // extra rim at 25 is refused.
        Need(high - low > 2d * tol && rims.All(r => r.Station - low <= tol || high - r.Station <= tol),
            "Cylindrical band must have two distinct end rings without intermediate trimmed boundaries.",
            "UNSUPPORTED_CYLINDER_TRIM");
        // Rims within tolerance of each end are gathered, and their (start, sweep) pairs are
        // handed to CylindricalFit.CoversRim with the angular tolerance. A false result refuses
        // the band.
        foreach (var z in new[] { low, high })
            Need(CylindricalFit.CoversRim(rims.Where(r => Math.Abs(r.Station - z) <= tol)
                .Select(r => (r.Start, r.Sweep)), angularTol), "End rim does not cover a complete circle exactly once.",
                "UNSUPPORTED_CYLINDER_TRIM");
        // Each straight edge is first oriented from low to high station. It must then start at the
        // low end, end at the high end, run exactly along the axis, lie at the band radius and
        // share the radial position of the first seam.
        foreach (var helix in helixes)
        {
            var start = helix.Start;
            var end = helix.End;
            if (Station(start) > Station(end))
                (start, end) = (end, start);
            // Radial vector from the low-end axis point to the seam start. Its length must equal
            // the radius, and its direction fixes the seam position.
            var radial = start - (origin + axis * low);
            Need(Math.Abs(Station(start) - low) <= tol && Math.Abs(Station(end) - high) <= tol
                && end.DistanceTo(start + axis * (high - low)) <= tol
                && Math.Abs(radial.Length - radius) <= tol
                && (expectedHelixAxis == null || (radial - expectedHelixAxis.Value).Length <= tol),
                "Straight trim edges must describe a single longitudinal cylinder seam.",
                "UNSUPPORTED_CYLINDER_TRIM");
            // Only the first seam sets the expected position; each later seam has already been
            // compared against it before this assignment.
            expectedHelixAxis = radial;
        }
        // With a seam, the probe direction is the seam radial crossed with the axis. That unit
        // vector lies a quarter turn from the seam, so the material probe point on the wall stays
        // clear of it. Without a seam any perpendicular direction serves. The Start and End stored
        // in the band are axis points, not wall points.
        Vector3d arcReference = expectedHelixAxis == null
            ? referenceX : expectedHelixAxis.Value.CrossProduct(axis).GetNormal();
        // Material side is intentionally resolved by the caller from a normal
        // interior point, never inferred from axis extrema or cap-center chord hits.
        return new CylinderBand(cylinder, origin + axis * low, origin + axis * high, arcReference);
    }

    // A planar section through the band midpoint classifies the two sides of
    // the cylindrical boundary along the probe direction as material or void.
    private static bool MaterialInside(
        Solid3d body,
        CylinderBand band,
        SolidFaceSelection409 selected,
        Action check)
    {
        // Start and End are axis points, so the midpoint lies on the axis halfway between the end
        // stations.
        var midpoint = band.Start + (band.End - band.Start) * 0.5d;
        var probe = band.ProbeDirection;
        var axis = band.Cylinder.Direction;
        // capNormal is perpendicular to both the axis and the probe. The midpoint, probe and
        // capNormal make up the placement passed to CadPlanarSection.Open.
        var capNormal = axis.CrossProduct(probe).GetNormal();
        var center = midpoint;
        var placement = new SketchPlaneSpec(
            new Point3(center.X, center.Y, center.Z),
            new Point3(probe.X, probe.Y, probe.Z),
            new Point3(capNormal.X, capNormal.Y, capNormal.Z));
        var section = CadPlanarSection.Open(body, placement, check);
        try
        {
            // insideProbe is the point on the band wall in the probe direction, so it lies on the
            // boundary being classified; other section curves limit how far the side probes may
            // move from it.
            var radius = band.Cylinder.Diameter!.Value / 2d;
            var tolerance = Tolerance.Global.EqualPoint;
            var insideProbe = center + probe * radius;
            var minimumProbe = radius;
            var boundaryObserved = false;
            // A circle or arc centred at the midpoint with the band radius counts as the band
            // itself and only has to pass through the probe point. Every other curve lowers
            // minimumProbe to its distance from that point, starting from the radius.
            foreach (var curve in section.BoundaryCurves())
            {
                check();
                var closest = curve.GetClosestPointTo(insideProbe, extend: false);
                var distance = Number(closest.DistanceTo(insideProbe));
                var radial = curve is Teigha.DatabaseServices.Circle circle
                    ? circle.Center.DistanceTo(center) <= tolerance &&
                      Math.Abs(circle.Radius - radius) <= tolerance
                    : curve is Teigha.DatabaseServices.Arc arc &&
                      arc.Center.DistanceTo(center) <= tolerance &&
                      Math.Abs(arc.Radius - radius) <= tolerance;
                if (radial) boundaryObserved |= distance <= tolerance;
                else minimumProbe = Math.Min(minimumProbe, distance);
            }
            // The side probes move half the clearance each way along the probe. Example: radius 10
            // with the nearest other curve 4 away gives 2, so the probes sit 2 inside and 2
            // outside the wall and cannot reach that curve. Because minimumProbe starts at the
            // radius, the inner probe never reaches the axis.
            var halfProbeChord = minimumProbe / 2d;
            // Fails when the band circle never touched the probe point, or when another curve is
            // too close to separate the two sides.
            if (!boundaryObserved || halfProbeChord <= tolerance)
                throw new DomainException("CYLINDER_ROLE_UNAVAILABLE",
                    "The selected circle and two distinct sides could not be resolved in a normal material section.",
                    details: new { face = selected, boundaryObserved, minimumProbe });
            // capSide is the point toward the axis; oppositeSide is the point away from it.
            var capSide = section.Classify(insideProbe - probe * halfProbeChord);
            var oppositeSide = section.Classify(insideProbe + probe * halfProbeChord);
            // Material toward the axis and void outside means an external shaft. Void toward the
            // axis and material outside means a bore. Any other pair, such as material on both
            // sides, is refused below.
            if (capSide == "material" && oppositeSide == "void") return true;
            if (capSide == "void" && oppositeSide == "material") return false;
            throw new DomainException("CYLINDER_ROLE_UNAVAILABLE",
                "Native section material does not establish opposite sides of the selected circular boundary.",
                details: new { face = selected, capSide, oppositeSide, halfProbeChord });
        }
        finally
        {
            // The section is disposed whether classification returns or throws.
            section?.Dispose();
        }
    }

    /// <summary>
    /// A finite cylindrical band. Start and End are axis points at its low and high stations, and
    /// ProbeDirection is a unit vector perpendicular to the axis. IsShaft stays false until
    /// ReadSelected sets it from MaterialInside.
    /// </summary>
    private sealed record CylinderBand(
        AnalyticSupport Cylinder,
        Point3d Start,
        Point3d End,
        Vector3d ProbeDirection,
        bool IsShaft = false);
    /// <summary>
    /// One circular rim: its axis station, its start angle in the band's reference frame, and its
    /// signed sweep in radians.
    /// </summary>
    private sealed record RimEdge(double Station, double Start, double Sweep);
    /// <summary>
    /// Per-face read result for a listing page: the analytic support, the datum distance from
    /// query.Accept, and a band only when a cylinder role was requested.
    /// </summary>
    private sealed record DirectFaceGeometry(
        AnalyticSupport Support,
        double? DatumDistance,
        CylinderBand? Band);

    /// <summary>
    /// Lists one page of face ids from a snapshot. Page ids are found in one walk over a fresh
    /// B-rep and read as planes or cylinders. They are then filtered by query.Accept and, when a
    /// role is requested, by MaterialInside. Faces whose geometry or role cannot be read go to
    /// unresolved instead of failing the page, and accepted faces keep the snapshot order of ids.
    /// </summary>
    internal static object ReadDirectFacePage(
        Solid3d body,
        EntityRef source,
        string token,
        ModelFaceQuery query,
        string[] ids,
        Dictionary<string, HashSet<string>> boundaries,
        Action check)
    {
        // Each Accept call overwrites datum through its out parameter, and the value is copied
        // into the face record right away.
        double? datum = null;
        // start_index equal to the id count is allowed and yields an empty, complete page.
        if (query.StartIndex > ids.Length)
            throw new DomainException("INVALID_ARGUMENT",
                "start_index exceeds the number of eligible B-rep faces.");
        // Example: 25 ids, start 20 and page size 10 give a page of 5 ids.
        var page = ids.Skip(query.StartIndex).Take(query.PageSize).ToArray();
        var selected = page.ToHashSet(StringComparer.Ordinal);
        var read = new Dictionary<string, DirectFaceGeometry>(StringComparer.Ordinal);
        var unresolved = new List<object>();
        // A local failure is recorded with its id and error, and that face is left out of the
        // accepted list.
        void Unknown(string id, DomainException e)
        {
            unresolved.Add(new { id, reason = e.Error });
        }
        using (var brep = new Brep(body))
        {
            Need(!brep.IsNull, "Native B-rep was lost during the query.", "OBJECT_READ_FAILED");
            using var faces = brep.Faces.GetEnumerator();
            while (faces.MoveNext())
            {
                var face = faces.Current;
                using var _face = face;
                check();
                var id = Identity(face, body, SubentityType.Face);
                // Remove serves as both a filter and a check. Each page id must be met exactly
                // once during traversal. Anything left over fails the check after the loop.
                if (!selected.Remove(id)) continue;
                try
                {
                    using var surface = face.Surface;
                    AnalyticSupport support;
                    // Only the literal "plane" reads a plane. Any other value reads a cylinder, so
                    // a planar face in cylinder mode lands in unresolved with ReadCylinder's
                    // error.
                    if (query.Surface == "plane")
                    {
                        (var point, var rawNormal) = ReadPlane(surface, id, check);
                        // A plane carries no diameter, so Accept receives a null radius for it.
                        support = new AnalyticSupport(point, rawNormal, null);
                    }
                    else support = ReadCylinder(surface, id, check);
                    // A face rejected by Accept is dropped silently; it is neither accepted nor
                    // unresolved.
                    if (!query.Accept(Point(support.Origin), Point(support.Direction),
                        support.Diameter / 2d, out datum)) continue;
                    CylinderBand? band = null;
                    if (query.CylinderRole != null)
                        band = ReadCylinderBand(body, face, support, check);
                    // Each id reaches this line at most once, because Remove succeeds only for its
                    // first match.
                    read.Add(id, new DirectFaceGeometry(support, datum, band));
                }
                catch (DomainException e) when (e.Error.code is
                    "NATIVE_FACE_PLANE_UNAVAILABLE" or "UNSUPPORTED_MEASUREMENT_GEOMETRY" or
                    "UNSUPPORTED_CYLINDER_TRIM")
                {
                    // A face whose support cannot be read stays a local unknown.
                    Unknown(id, e); continue;
                }
            }
        }
        // A page id not met during the walk means the body's faces no longer match the snapshot,
        // and the whole page fails.
        Need(selected.Count == 0, "B-rep faces no longer match the inspected snapshot.",
            "SUBENTITY_IDENTITY_UNAVAILABLE");
        var accepted = new List<object>();
        // Output follows page order, not B-rep traversal order.
        foreach (var id in page)
        {
            check();
            // Ids rejected by Accept or recorded as unresolved have no geometry and are skipped.
            if (!read.TryGetValue(id, out var geometry)) continue;
            string? observedRole = null;
            if (geometry.Band != null)
            {
                try
                {
                    // Here the shaft role is reported as "external", while ReadCylindricalFit
                    // calls it "shaft"; the comparison below uses query.CylinderRole exactly.
                    var inside = MaterialInside(body, geometry.Band,
                        new SolidFaceSelection409(source.handle, id), check);
                    observedRole = inside ? "external" : "bore";
                }
                catch (DomainException e) when (e.Error.code is
                    "CYLINDER_ROLE_UNAVAILABLE" or "SECTION_UNAVAILABLE" or "SECTION_BOUNDARY_UNAVAILABLE")
                {
                    // The guarded cylindrical overlay is a convenience derived from
                    // supported native trim resolution. Individual identities that
                    // cannot be soundly role-resolved remain exact-read unknowns,
                    // never a reason to discard unrelated snapshot observations.
                    Unknown(id, e); continue;
                }
                // A face whose observed role differs from the requested role is dropped, not
                // listed as unresolved.
                if (observedRole != query.CylinderRole) continue;
            }
            // boundaries must hold every accepted id, or the lookup throws KeyNotFoundException.
            // Edge ids are sorted ordinally so the output is stable.
            accepted.Add(new
            {
                id,
                measurement_face = new { body = source.handle, native_id = id },
                origin = Point(geometry.Support.Origin),
                direction = Point(geometry.Support.Direction),
                radius = geometry.Support.Diameter / 2d,
                datum_distance = geometry.DatumDistance,
                cylinder_role = observedRole,
                boundary_ids = boundaries[id]
                    .OrderBy(edge => edge, StringComparer.Ordinal).ToArray()
            });
        }
        // Example: 25 ids, start 20 and a page of 5 give next 25, so next_start_index is null and
        // complete is true. Start 0 with size 10 gives next 10.
        var next = query.StartIndex + page.Length;
        // snapshot_complete reflects only the unresolved faces of this page.
        return new
        {
            source,
            basis = "brep",
            snapshot_token = token,
            surface_filter = query.Surface,
            space = "WCS",
            total_faces = ids.Length,
            start_index = query.StartIndex,
            next_start_index = next >= ids.Length ? (int?)null : next,
            complete = next == ids.Length,
            snapshot_complete = unresolved.Count == 0,
            faces = accepted,
            unresolved,
            note = "Recognized analytic supporting surfaces. Boundary IDs, "
                + "selections and snapshot_token belong to this body and "
                + "revision. Use native_id for direct edits and "
                + "measurement_face for analyze_geometry. Check unresolved "
                + "faces and all pages before selecting."
        };
    }

    /// <summary>
    /// Entry point for solid measurement. Every handle is first validated into an exact model-space
    /// Solid3d, and then the mode is dispatched. cylindrical_fit and the axis modes read analytic
    /// surfaces directly. wall_thickness, face_distance and the whole-body modes capture planar
    /// boundaries, which the finally block disposes, rethrowing the first disposal error after
    /// trying them all.
    /// </summary>
    internal static object Read(
        GeometryAnalysisArguments args,
        DocumentState state,
        Transaction tx,
        ObjectId modelId,
        string instance,
        CancellationToken cancellation)
    {
        // Accuracy metadata is attached to the planar-boundary responses; the cylinder and axis
        // responses report their tolerances in their own fields.
        object Accuracy() => new
        {
            point_tolerance = Tolerance.Global.EqualPoint,
            vector_tolerance = Tolerance.Global.EqualVector,
            finite_edge_verification_tolerance = 1e-7,
            policy = "native finite-edge closest pairs and trimmed-face containment; double-precision planar projections; no tessellation or certified error bound"
        };
        // Every helper receives this as its check action, so cancellation surfaces as
        // OperationCanceledException at the next check.
        void Check() => cancellation.ThrowIfCancellationRequested();
        // Body references use the normalized handle string of the opened body, not the caller's
        // handle text.
        EntityRef Reference(Solid3d body) => new(instance, state.Id,
            Validation.NormalizeHandle(body.Handle.ToString()));
        object Face(PlanarFace face, Boundary owner) =>
            new { body_ref = Reference(owner.Body), native_id = face.Id };
        var measurement = args.SolidMeasurement
            ?? throw new DomainException("INVALID_ARGUMENT", "Solid measurement data is missing.");
        // Deterministic order: the evidence/request order is also the reference order.
        var bodies = new Dictionary<string, Solid3d>(StringComparer.Ordinal);
        // Handles are processed in request order, and the same handle strings later key the bodies
        // that face selections refer to.
        foreach (var h in args.Read.Handles)
        {
            Check();
            // The handle is parsed as hexadecimal into ulong and reinterpreted as long with
            // unchecked, which keeps the bit pattern: "FFFFFFFFFFFFFFFF" becomes -1. Text that is
            // not hexadecimal makes ulong.Parse throw FormatException, which is not converted
            // here.
            var raw = ulong.Parse(h, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            if (!state.Document.Database.TryGetObjectId(new Handle(unchecked((long)raw)), out var id)
                || id.IsNull || !id.IsValid)
                throw new DomainException("OBJECT_NOT_FOUND", "Solid measurement source was not found.",
                    details: new { handle = h });
            if (id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("OBJECT_ERASED", "Solid measurement source is erased.",
                    details: new { handle = h });
            // The GetType comparison refuses subclasses of Solid3d, and OwnerId must equal the
            // model-space id passed in, so solids owned elsewhere are out of scope.
            if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d body
                || body.GetType() != typeof(Solid3d) || body.OwnerId != modelId)
                throw new DomainException("OUT_OF_SCOPE",
                    "Solid measurement requires exact top-level native Model Space Solid3d bodies.",
                    details: new { handle = h });
            // Every requested body is checked; an incompatible one is never skipped.
            CadSolidEditor.CheckGeometry(body, Check);
            // Dictionary.Add throws ArgumentException if the same handle string is requested
            // twice.
            bodies.Add(h, body);
        }

        // Boundaries added here belong to this method and are disposed in the finally block.
        var captured = new Dictionary<string, Boundary>(StringComparer.Ordinal);
        try
        {
            // Units are reported both as the Insunits enum name and as its integer value.
            var unit = new { name = state.Document.Database.Insunits.ToString(),
                value = (int)state.Document.Database.Insunits };
            // These modes return before any capture, so the finally block has nothing to dispose
            // for them.
            if (measurement.Mode == "cylindrical_fit")
                return ReadCylindricalFit(
                    measurement.Faces, bodies, Reference, unit, Check);
            if (SolidMeasurementValidation409.IsAxisMeasurement(measurement.Mode))
                return ReadAxisMeasurement(measurement, bodies, Reference, unit, Check);
            // Face distance captures only its selected faces; the other modes
            // capture every face of each requested body.
            foreach (var item in bodies)
            {
                // For face_distance, only that body's selected ids are captured. null tells
                // Capture to take every face and to require each one to be planar.
                var selected = measurement.Mode == "face_distance"
                    ? measurement.Faces.Where(f => f.Handle == item.Key)
                        .Select(f => f.NativeId).ToHashSet(StringComparer.Ordinal)
                    : null;
                Check();
                captured.Add(item.Key, Capture(item.Value, selected, Check));
            }

            if (measurement.Mode == "wall_thickness")
            {
                // Single requires exactly one captured body; any other count throws
                // InvalidOperationException.
                var boundary = captured.Values.Single();
                var first = Find(boundary, measurement.Faces[0].NativeId);
                var second = Find(boundary, measurement.Faces[1].NativeId);
                // Point must hold at least three coordinates, which form the WCS start point on
                // the first face.
                var p = measurement.Point!;
                var start = new Point3d(p[0], p[1], p[2]);
                // Wall returns the chord end on the second face only after all of its validity
                // checks pass.
                var end = Wall(boundary, first, second, start, Check);
                Check();
                return new
                {
                    mode = measurement.Mode, coordinate_system = "WCS", units = unit,
                    solver = "native_planar_topology_material_chord",
                    first_face = Face(first, boundary), second_face = Face(second, boundary),
                    first_point = Point(start), second_point = Point(end),
                    thickness = Number(start.DistanceTo(end)),
                    direction = Point((end - start).GetNormal()),
                    material_chord_verified = true, global_minimum_evaluated = false,
                    accuracy = Accuracy(),
                    result_scope = "one local normal material chord between selected opposed parallel planar faces of a complete straight-edged planar body",
                    warning = "This is the thickness at the requested first-face interior point. It is not a minimum thickness map, rolling-ball thickness or a curved-wall measurement."
                };
            }
            Witness? witness = null;
            Boundary a, b;
            if (measurement.Mode == "face_distance")
            {
                // Face distance compares only the two selected faces.
                a = captured[measurement.Faces[0].Handle];
                b = captured[measurement.Faces[1].Handle];
                witness = Minimum(Find(a, measurement.Faces[0].NativeId),
                    Find(b, measurement.Faces[1].NativeId), Check);
            }
            else
            {
                // Whole-body modes compare every face of the first requested body with every face
                // of the second.
                a = captured[args.Read.Handles[0]];
                b = captured[args.Read.Handles[1]];
                foreach (var first in a.Faces) foreach (var second in b.Faces)
                {
                    // The point and whole-body mode check before each face pair and
                    // around every native section/containment operation.
                    Check();
                    var candidate = Minimum(first, second, Check);
                    // Strict less-than keeps the first minimal pair in traversal order when
                    // distances tie.
                    if (witness == null || candidate.Distance < witness.Distance) witness = candidate;
                }
            }
            if (witness == null)
                throw new DomainException("NATIVE_DISTANCE_MISMATCH",
                    "No complete finite-face distance witness is available.");
            // Each witness point must be on or inside its own trimmed face by native containment.
            // An outside result means the native distance did not land on the faces.
            Need(Contains(witness.First, witness.A, Check) != "outside"
                && Contains(witness.Second, witness.B, Check) != "outside",
                "Native distance witnesses do not belong to both selected finite faces.",
                "NATIVE_DISTANCE_MISMATCH");
            bool? interferes = null; double? depth = null;
            if (measurement.Mode == "solid_distance")
            {
                // Interference runs on detached clones, never on the database bodies. The first
                // clone must differ from both originals, and the second from both originals and
                // the first clone; both clones are disposed by using.
                using var detachedFirst = Detached(
                    a.Body,
                    [a.Body.UnmanagedObject, b.Body.UnmanagedObject]);
                using var detachedSecond = Detached(
                    b.Body,
                    [a.Body.UnmanagedObject, b.Body.UnmanagedObject,
                     detachedFirst.UnmanagedObject]);
                Check();
                interferes = detachedFirst.CheckInterference(detachedSecond);
                Check();
                // Interfering bodies report zero clearance; otherwise the clearance is the
                // boundary witness distance.
                depth = interferes.Value ? 0 : witness.Distance;
            }
            return new
            {
                mode = measurement.Mode, coordinate_system = "WCS", units = unit,
                solver = "native_finite_edges_and_trimmed_planar_faces",
                first_face = Face(witness.First, a),
                second_face = Face(witness.Second, b),
                first_point = Point(witness.A), second_point = Point(witness.B),
                distance = witness.Distance, witness_method = witness.Method,
                first_edge_native_id = witness.FirstEdge, second_edge_native_id = witness.SecondEdge,
                solid_interference = interferes, material_clearance = depth, accuracy = Accuracy(),
                result_scope = measurement.Mode == "solid_distance"
                    ? "minimum Euclidean distance between complete planar straight-edged body boundaries"
                    : "minimum Euclidean distance between the two bounded trimmed planar straight-edged faces",
                warning = measurement.Mode == "solid_distance"
                    ? "Distance witnesses lie on body boundaries. Interfering "
                        + "material has zero clearance even if one boundary "
                        + "encloses the other and boundary distance is positive. "
                        + "No penetration depth or contact classification is returned."
                    : "The closest pair may be nonunique. Supporting planes are not extended past their native trimmed faces. Zero distance does not classify overlap or material thickness."
            };
        }
        catch (Teigha.Runtime.Exception e)
        {
            // Native runtime errors inside the try become one domain error carrying the mode and
            // native status; domain errors and cancellation pass through unchanged.
            throw new DomainException("NATIVE_SOLID_MEASUREMENT_UNAVAILABLE",
                "Native geometry could not complete this measurement; no measurement is inferred from bounds.",
                details: new { mode = measurement.Mode, nativeStatus = e.ErrorStatus.ToString() });
        }
        finally
        { Exception? first = null; foreach (var item in captured.Values) try { item.Dispose(); } catch (Exception e) { first ??= e; } if (first != null) throw first; }
    }
    /// <summary>
    /// Handles cylinder_diameter, axis_axis_distance and axis_plane_distance. Each body's B-rep is
    /// walked once, and selected faces are read as cylinders, except the second selection in
    /// axis_plane_distance, which is read as a plane. The measurements use only the infinite
    /// supporting axes and plane, not the face trims.
    /// </summary>
    private static object ReadAxisMeasurement(
        SolidMeasurement409 request,
        Dictionary<string, Solid3d> bodies,
        Func<Solid3d, EntityRef> reference,
        object units,
        Action check)
    {
        var selection = request.Faces;
        object FaceReference(SolidFaceSelection409 face) => new
        {
            body_ref = reference(bodies[face.Handle]),
            native_id = face.NativeId
        };
        object CylinderData(SolidFaceSelection409 face, AnalyticSupport geometry) => new
        {
            face = FaceReference(face),
            axis_origin = Point(geometry.Origin),
            axis_direction = Point(geometry.Direction),
            diameter = geometry.Diameter!.Value
        };

        var observed = new Dictionary<SolidFaceSelection409, AnalyticSupport>();
        foreach (var body in bodies)
        {
            // ToDictionary throws ArgumentException if one body's selections repeat a native id.
            var selectedInBody = selection.Where(face => face.Handle == body.Key)
                .ToDictionary(face => face.NativeId, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            check();
            using var brep = new Brep(body.Value);
            Need(!brep.IsNull, "Native body B-rep is unavailable.", "OBJECT_READ_FAILED");
            using var faces = brep.Faces.GetEnumerator();
            while (faces.MoveNext())
            {
                var face = faces.Current;
                using var _face = face;
                check();
                var nativeId = Identity(face, body.Value, SubentityType.Face);
                Need(seen.Add(nativeId), "Native body has duplicate face identities.",
                    "SUBENTITY_IDENTITY_UNAVAILABLE");
                if (!selectedInBody.TryGetValue(nativeId, out var selected)) continue;
                using var surface = face.Surface;
                // The second selection is recognised by comparing against selection[1] with the
                // selection type's equality.
                if (request.Mode == "axis_plane_distance" && selected == selection[1])
                {
                    (var origin, var direction) = ReadPlane(surface, nativeId, check);
                    // A plane is stored as AnalyticSupport with its unit normal in Direction and
                    // no diameter.
                    observed.Add(selected, new AnalyticSupport(origin, direction, null));
                }
                else
                    observed.Add(selected, ReadCylinder(surface, nativeId, check));
            }
            // Every selected id for this body must have been seen during the walk.
            Need(selectedInBody.Keys.All(seen.Contains),
                "Selected native face IDs do not belong to the current source body.",
                "SUBENTITY_NOT_FOUND");
        }

        // The first selection is always read as a cylinder, and its axis is the reference for both
        // other modes.
        var axis = observed[selection[0]];
        var axisData = CylinderData(selection[0], axis);
        check();
        if (request.Mode == "cylinder_diameter")
            return new
            {
                mode = request.Mode,
                coordinate_system = "WCS",
                units,
                solver = "native_analytic_supporting_surfaces",
                cylinder = axisData
            };

        var other = observed[selection[1]];
        // ray runs from the first axis origin to the second support's origin. Both directions are
        // unit vectors, so orthogonal is the sine and parallel the absolute cosine of the angle
        // between them.
        var ray = other.Origin - axis.Origin;
        var cross = axis.Direction.CrossProduct(other.Direction);
        var orthogonal = Number(cross.Length);
        var parallel = Number(Math.Abs(axis.Direction.DotProduct(other.Direction)));
        var vectorTolerance = Number(Tolerance.Global.EqualVector);
        if (request.Mode == "axis_axis_distance")
        {
            // intersects is true when the axes are parallel within vector tolerance. In that case
            // distance is the perpendicular offset of the second origin from the first axis, |ray
            // × d1|. Otherwise it is ray projected on the unit common normal. Example: first axis
            // z through the origin and second axis x through (0,3,0) give cross (0,1,0) and
            // distance 3. The angle lies in [0, π/2].
            var intersects = orthogonal <= vectorTolerance;
            var distance = intersects
                ? ray.CrossProduct(axis.Direction).Length
                : Math.Abs(ray.DotProduct(cross * (1d / orthogonal)));
            return new
            {
                mode = request.Mode,
                coordinate_system = "WCS",
                units,
                solver = "native_analytic_supporting_surfaces",
                first_cylinder = axisData,
                second_cylinder = CylinderData(selection[1], other),
                distance = Number(distance),
                angle_radians = Math.Atan2(orthogonal, parallel),
                parallel_within_native_tolerance = intersects,
                vector_tolerance = vectorTolerance,
                result_scope = "Infinite supporting axes. Within the native vector "
                    + "tolerance, distance is the second axis origin's offset "
                    + "from the first axis."
            };
        }

        var planeNormal = other.Direction;
        // The axis counts as parallel to the plane when its cosine with the plane normal is within
        // tolerance, and only then is distance the offset of the axis origin from the plane.
        // Otherwise the axis crosses the plane and distance is 0. The angle is measured between
        // axis and plane. Example: axis z and normal z give cosine 1, distance 0 and angle π/2.
        var parallelToPlane = parallel <= vectorTolerance;
        return new
        {
            mode = request.Mode,
            coordinate_system = "WCS",
            units,
            solver = "native_analytic_supporting_surfaces",
            cylinder = axisData,
            plane = new
            {
                face = FaceReference(selection[1]),
                origin = Point(other.Origin),
                normal = Point(other.Direction)
            },
            distance = parallelToPlane
                ? Number(Math.Abs(ray.DotProduct(other.Direction))) : 0d,
            angle_radians = Math.Atan2(parallel, orthogonal),
            parallel_within_native_tolerance = parallelToPlane,
            vector_tolerance = vectorTolerance,
            result_scope = "Infinite axis and supporting plane. Distance is zero for an "
                + "intersection; within the native vector tolerance it is the "
                + "first axis origin's offset from the plane."
        };
    }

    /// <summary>
    /// Accepts an exact geometric Cylinder, or an external bounded surface flagged as a cylinder
    /// whose owned base surface is a Cylinder. Anything else, including a null base surface, is
    /// refused as unsupported.
    /// </summary>
    private static AnalyticSupport ReadCylinder(Surface surface, string faceId, Action check)
    {
        AnalyticSupport Observe(Cylinder cylinder)
        {
            check();
            var origin = cylinder.Origin;
            var raw = cylinder.AxisOfSymmetry;
            // The diameter is twice the native radius. Both axis length and diameter must be
            // positive, and the axis is normalised before it is returned.
            double diameter = Number(2d * cylinder.Radius);
            Need(Number(raw.Length) > 0 && diameter > 0,
                "Native cylindrical face has no nonzero axis or positive diameter.",
                "DEGENERATE_GEOMETRY");
            check();
            return new AnalyticSupport(origin, raw.GetNormal(), diameter);
        }
        if (surface is Cylinder exact) return Observe(exact);
        if (surface is ExternalBoundedSurface outer && outer.IsCylinder)
        {
            // The base surface is owned here and disposed when the block ends, after Observe has
            // copied the origin, axis and diameter out of it.
            using var inner = ReadOwnedBaseSurface(outer, faceId, check);
            if (inner is Cylinder nested) return Observe(nested);
        }
        throw new DomainException("UNSUPPORTED_MEASUREMENT_GEOMETRY",
            "Use a face that exposes a native circular cylinder supporting surface.",
            details: new { faceId, nativeSurface = surface.GetType().FullName });
    }

    // Open exactly once in the current database/body, copy only the straight
    // edges for the requested faces, and dispose every copy/wrapper. Do not infer
    // topology from WCS coordinates, bounding boxes, face centers, or raw handles.
    private static Boundary Capture(Solid3d body, HashSet<string>? selected, Action check)
    {
        // Boundary opens its own B-rep of the body. If capture fails, the catch below disposes it
        // together with everything already added.
        var boundary = new Boundary(body);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every captured edge and face is counted against the inventory budget.
        var budget = new ModelInventoryBudget(check);
        try
        {
            Need(!boundary.Brep.IsNull, "Native body B-rep is unavailable.", "OBJECT_READ_FAILED");
            using var faces = boundary.Brep.Faces.GetEnumerator();
            while (faces.MoveNext())
            {
                var face = faces.Current;
                // owned becomes true only once the face is handed to the boundary. Until then the
                // finally disposes it, including faces skipped as unselected.
                var owned = false;
                try
                {
                    check();
                    // Identity is the native top-level face SubentityId index.
                    // Slot position is traversal order, not a stable API ID.
                    var faceId = Identity(face, body, SubentityType.Face);
                    Need(seen.Add(faceId), "Native body has duplicate face identities.",
                        "SUBENTITY_IDENTITY_UNAVAILABLE");
                    // Unselected faces are still checked for duplicate identity before being
                    // skipped.
                    if (selected != null && !selected.Contains(faceId)) continue;
                    using var surface = face.Surface;
                    // Three planar forms pass here: a geometric Plane, or an external bounded or
                    // external surface flagged as planar.
                    Need(surface is Plane || (surface is ExternalBoundedSurface outerPlane && outerPlane.IsPlane)
                        || (surface is ExternalSurface loadedPlane && loadedPlane.IsPlane),
                        "This measurement requires planar selected faces; complete body modes require every face to be planar.",
                        "UNSUPPORTED_MEASUREMENT_GEOMETRY");
                    // Edges from all loops of the face go into one list; loop structure is not
                    // kept.
                    var loops = new List<Segment>();
                    // This set is per face, so an edge used twice by the face is added once. An
                    // edge shared with another face reuses the boundary's existing copy.
                    var face_edges = new HashSet<string>(StringComparer.Ordinal);
                    using var allLoops = face.Loops.GetEnumerator();
                    while (allLoops.MoveNext())
                    {
                        var loop = allLoops.Current;
                        using var _loop = loop;
                        using var loopEdges = loop.Edges.GetEnumerator();
                        while (loopEdges.MoveNext())
                        {
                            var borrowed = loopEdges.Current;
                            using var _edge = borrowed;
                            check();
                            // Query the borrowed topology object immediately; WCS
                            // coordinates imported into current model space are not
                            // durable native identity and may collide.
                            var edgeId = Identity(borrowed, body, SubentityType.Edge);
                            if (!face_edges.Add(edgeId)) continue;
                            if (!boundary.Edges.TryGetValue(edgeId, out var edge))
                            {
                                // CopyEdge is copy-construction-like: the unmanaged
                                // object can already have a root/owner. Never infer
                                // ownership from traversal shape; verify the pointer.
                                var copy = body.CopyEdge(borrowed.SubentityPath.SubentId);
                                // Besides being detached and distinct from the body, the copy must
                                // also differ from every copy already held, so that Boundary never
                                // disposes one native object twice.
                                if (copy == null || !copy.ObjectId.IsNull || !copy.OwnerId.IsNull
                                    || copy.UnmanagedObject == IntPtr.Zero
                                    || copy.UnmanagedObject == body.UnmanagedObject
                                    || boundary.Edges.Values.Any(old => old.Curve.UnmanagedObject == copy.UnmanagedObject))
                                {
                                    if (copy != null) GC.SuppressFinalize(copy);
                                    throw new DomainException("UNSAFE_NATIVE_CLONE",
                                        "Native edge copy did not prove an independent detached root; an unproved alias was not disposed.");
                                }
                                // Only the exact Line type is accepted; a subclass or any other
                                // curve is unsupported. This copy has passed the ownership checks,
                                // so it is disposed before failing.
                                if (copy is not Line line || copy.GetType() != typeof(Line))
                                {
                                    // Only the exactly detached, non-body edge copy
                                    // is ours to release. Reject before adding it to
                                    // the body boundary's owned cleanup graph.
                                    copy.Dispose();
                                    throw new DomainException("UNSUPPORTED_MEASUREMENT_GEOMETRY",
                                        "Finite planar-face measurement requires actual native straight Line edges.",
                                        details: new { faceId, edgeId });
                                }
                                // The segment is registered before the zero-length check, so a
                                // failing copy is still released by the boundary's cleanup.
                                edge = new Segment(edgeId, line);
                                boundary.Edges.Add(edgeId, edge);
                                Need((line.StartPoint.DistanceTo(line.EndPoint) > 0d),
                                    "Native boundary contains a zero-length edge.",
                                    "DEGENERATE_GEOMETRY");
                                budget.Add(new { id = edgeId, start = Point(edge.A), end = Point(edge.B) });
                            }
                            loops.Add(edge);
                        }
                    }
                    // Fewer than three straight edges cannot bound a planar polygon.
                    Need(loops.Count >= 3, "A finite straight planar face has no complete boundary.",
                        "UNSUPPORTED_MEASUREMENT_GEOMETRY");
                    (var origin, var normal) = ReadPlane(surface, faceId, check);
                    // Every edge endpoint must lie within point tolerance of the plane read from
                    // the surface.
                    foreach (var edge in loops) { check();
                        Need(Math.Abs((edge.A - origin).DotProduct(normal)) <= Tolerance.Global.EqualPoint
                            && Math.Abs((edge.B - origin).DotProduct(normal)) <= Tolerance.Global.EqualPoint,
                            "Native straight edges do not lie on the reported plane.",
                            "INVALID_GEOMETRY"); }
                    // Outward follows the plane normal when the face is oriented with its surface
                    // and is reversed otherwise; Wall relies on it to tell the material side.
                    var native = new PlanarFace(faceId, face, origin, normal,
                        face.IsOrientToSurface ? normal : -normal, loops);
                    budget.Add(new { id = faceId, origin = Point(origin), normal = Point(normal),
                        edges = loops.Select(edge => edge.Id).ToArray() });
                    // The boundary now owns this native face and disposes it.
                    boundary.Faces.Add(native);
                    owned = true;
                }
                finally { if (!owned) face.Dispose(); }
            }
            // For a selected capture, the captured ids must equal the selected set exactly, so an
            // id missing from the body fails here.
            if (selected != null) Need(selected.SetEquals(boundary.Faces.Select(f => f.Id)),
                "Selected native face IDs do not belong to the current source body.",
                "SUBENTITY_NOT_FOUND");
            Need(boundary.Faces.Count > 0, "Native body has no measurable finite faces.",
                "UNSUPPORTED_MEASUREMENT_GEOMETRY");
            check();
            return boundary;
        }
        catch
        {
            // Disposes every face, copy and the B-rep gathered so far, then rethrows the original
            // error.
            boundary.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns a point on the supporting plane and its unit normal. An exact Plane is read
    /// directly. An ExternalBoundedSurface goes through its owned base surface, which must be a
    /// Plane, and any other surface type is refused.
    /// </summary>
    private static (Point3d Origin, Vector3d Normal) ReadPlane(
        Surface surface,
        string faceId,
        Action check)
    {
        // Cancellation/validation are intentionally done here, adjacent to the
        // native call, and after it before the detached result is used.
        (Point3d Origin, Vector3d Normal) read(Plane plane)
        {
            check();
            var origin = plane.PointOnPlane; var normal = plane.Normal;
            check();
            Need(double.IsFinite(origin.X) && double.IsFinite(origin.Y)
                && double.IsFinite(origin.Z) && double.IsFinite(normal.Length)
                && normal.Length > 0d, "Native geometric Plane has no finite point and nonzero normal.",
                "NATIVE_FACE_PLANE_UNAVAILABLE");
            return (origin, normal.GetNormal());
        }
        if (surface is Plane exact) return read(exact);
        if (surface is not ExternalBoundedSurface external)
            throw new DomainException("NATIVE_FACE_PLANE_UNAVAILABLE",
                "This external planar surface does not expose the supported owned BaseSurface Plane path.",
                details: new { faceId, nativeSurface = surface.GetType().FullName,
                    basisPath = "ExternalBoundedSurface.BaseSurface" });
        // This transferred object is an owning copy/wrapper. Never use
        // SingleOwner/UnmanagedClone: their unproved result is deliberately left
        // unmanaged instead of being disposed as an alias of the face surface.
        using var geometry = ReadOwnedBaseSurface(external, faceId, check);
        check();
        if (geometry is not Plane plane)
            throw new DomainException("NATIVE_FACE_PLANE_UNAVAILABLE",
                "The native planar face BaseSurface did not return an actual geometric Plane.",
                details: new { faceId, nativeSurface = surface.GetType().FullName,
                    baseSurface = geometry?.GetType().FullName,
                    basisPath = "ExternalBoundedSurface.BaseSurface" });
        // read copies the point and normal as value types before the using disposes the base
        // surface.
        return read(plane);
    }

    /// <summary>
    /// Returns the base surface of an external bounded surface for the caller to own and dispose. A
    /// non-null result must be a different managed object, have a non-zero native pointer distinct
    /// from the surface's, and have AutoDelete set. Otherwise its finalizer is suppressed and the
    /// read fails. A null base surface is returned as is, and callers treat it as an unsupported
    /// type.
    /// </summary>
    private static Surface ReadOwnedBaseSurface(
        ExternalBoundedSurface surface,
        string faceId,
        Action check)
    {
        check();
        var geometry = surface.BaseSurface;
        if (geometry != null)
        {
            // An alias or a wrapper that does not own its native object is never
            // disposed; its finalizer is suppressed instead.
            if (ReferenceEquals(geometry, surface) || geometry.UnmanagedObject == IntPtr.Zero
                || geometry.UnmanagedObject == surface.UnmanagedObject || !geometry.AutoDelete)
            {
                GC.SuppressFinalize(geometry);
                throw new DomainException("NATIVE_SURFACE_OWNERSHIP_UNAVAILABLE",
                    "Native BaseSurface did not prove a distinct owned geometric wrapper; an unproved alias was not disposed.",
                    details: new { faceId, basisPath = "ExternalBoundedSurface.BaseSurface" });
            }
        }
        return geometry!;
    }
    /// <summary>
    /// Clones a body for interference testing. The clone must be an exact Solid3d with no database
    /// id or owner, and a non-zero pointer that is not among the forbidden ones. The caller
    /// disposes the returned clone.
    /// </summary>
    private static Solid3d Detached(Solid3d source, IEnumerable<IntPtr> forbidden)
    {
        var detached = ((RXObject)source).Clone() as Solid3d;
        if (detached == null || detached.GetType() != typeof(Solid3d) || !detached.ObjectId.IsNull
            || !detached.OwnerId.IsNull || detached.UnmanagedObject == IntPtr.Zero
            || forbidden.Contains(detached.UnmanagedObject))
        {
            // RXObject.Clone can alias wrappers. Release only a wrapper proved distinct;
            // never dispose the original body or an already-canonical aliased object.
            if (detached != null) GC.SuppressFinalize(detached);
            throw new DomainException("UNSAFE_NATIVE_CLONE",
                "Native interference copy did not prove an exact detached distinct body; an unproved alias was not disposed.");
        }
        return detached;
    }

    private static string Identity(BrepEntity item, Solid3d body, SubentityType kind)
    {
        // The path must name only the inspected body (or no object) and a
        // positive subentity index of the expected kind. Geometry equality is
        // never an identity.
        var path = item.SubentityPath;
        var objectIds = path.GetObjectIds();
        var id = path.SubentId.IndexPtr.ToInt64();
        Need(!path.IsNull && objectIds.Length == 1
            && (objectIds[0].IsNull || objectIds[0] == body.ObjectId)
            && path.SubentId.Type == kind && id > 0,
            "Native topology identity does not identify the explicitly opened source and expected feature.",
            "SUBENTITY_IDENTITY_UNAVAILABLE");
        // The id is the invariant decimal form of the index, so index 7 gives "7". This string is
        // what selections, snapshot ids and boundary keys are compared against.
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Capture refuses duplicate face ids, so SingleOrDefault sees at most one match; an id that
    /// was not captured fails with SUBENTITY_NOT_FOUND.
    /// </summary>
    private static PlanarFace Find(Boundary boundary, string id) =>
        boundary.Faces.SingleOrDefault(f => f.Id == id)
        ?? throw new DomainException("SUBENTITY_NOT_FOUND", "Selected face is unavailable.");

    /// <summary>
    /// A point farther than point tolerance from the face plane is outside without any native call.
    /// Other points are classified by native face containment, and PointContainment.Classify maps
    /// the result to the strings callers compare with "inside" and "outside".
    /// </summary>
    private static string Contains(PlanarFace face, Point3d point, Action check)
    {
        if (Math.Abs((point - face.Origin).DotProduct(face.Normal)) > Tolerance.Global.EqualPoint) return "outside";
        check();
        using var containment = face.Native.GetPointContainment(point, out var classification);
        check();
        return PointContainment.Classify(classification.ToString(), containment == null || containment.IsNull);
    }

    /// <summary>
    /// Orthogonal projection onto the face plane using the unit normal. Example: origin (0,0,0),
    /// normal (0,0,1) and point (2,3,5) give (2,3,0).
    /// </summary>
    private static Point3d Project(Point3d point, PlanarFace face) =>
        point - face.Normal * (point - face.Origin).DotProduct(face.Normal);

    /// <summary>
    /// Finds the closest pair between two trimmed planar faces from three kinds of candidate. The
    /// first is the closest points of every edge pair. The second is each edge endpoint projected
    /// onto the other face when the projection is not outside it. The third is each edge crossing
    /// the other face inside its trim, at distance zero. Witness A is always on first and B on
    /// second.
    /// </summary>
    private static Witness Minimum(PlanarFace first, PlanarFace second, Action check)
    {
        Witness? best = null;
        // Exact supported edge pairs cannot miss the closest point of an exact
        // polygonal-prism distance by sampling or offsetting a surface.
        foreach (var a in first.Edges) foreach (var b in second.Edges)
        {
            // A few large planar edges can still loop natively. Check before and
            // after every distance operation instead of only around face setup.
            check();
            // CadCurveDistance.Read gives the closest points of the two finite edges; Consider
            // recomputes their distance itself.
            var (pa, pb, _) = CadCurveDistance.Read(a.Curve, b.Curve, check);
            Consider(new Point3d(pa), new Point3d(pb), "native_finite_edge_pair", a.Id, b.Id);
        }
        // Replaces the best witness only on a strictly smaller distance, so ties keep the earlier
        // candidate.
        void Consider(Point3d a, Point3d b, string method,
            string? ea = null, string? eb = null)
        { check(); var distance = Number(a.DistanceTo(b));
            if (best == null || distance < best.Distance) best = new Witness(first, second, a, b, distance, method, ea, eb); }
        foreach (var edge in first.Edges) Probe(edge, second);
        // reverse swaps the point order and the edge-id slot, so edges of the second face still
        // report A on first and B on second.
        foreach (var edge in second.Edges) Probe(edge, first, reverse: true);
        return best ?? throw new DomainException("NATIVE_DISTANCE_MISMATCH", "No finite planar-face witness was returned.");

        void Probe(Segment edge, PlanarFace target, bool reverse = false)
        {
            var endpoints = new[] { edge.A, edge.B };
            foreach (var raw in endpoints)
            {
                check();
                var projection = Project(raw, target);
                if (Contains(target, projection, check) != "outside")
                    Consider(reverse ? projection : raw, reverse ? raw : projection,
                        "vertex_to_trimmed_face",
                        reverse ? null : edge.Id, reverse ? edge.Id : null);
            }
            // Signed distances of the edge ends from the target plane give the crossing parameter
            // da / (da - db). Example: da 2 and db -6 give 0.25, a quarter of the way from A.
            // Equal distances mean the edge is parallel to the plane. A parameter outside [0,1]
            // means both ends lie on one side.
            var da = (edge.A - target.Origin).DotProduct(target.Normal);
            var db = (edge.B - target.Origin).DotProduct(target.Normal);
            var delta = da - db;
            if (delta == 0) return;
            var parameter = da / delta;
            if (parameter < 0 || parameter > 1) return;
            var point = edge.A + (edge.B - edge.A) * parameter;
            // The crossing point lies on both the edge and the face, so it serves as both witness
            // points with distance zero.
            if (Contains(target, point, check) != "outside")
                Consider(point, point, "finite_edge_face_crossing", reverse ? null : edge.Id,
                    reverse ? edge.Id : null);
        }
    }

    /// <summary>
    /// Measures one wall chord from start, inside the first face, straight along the shared normal
    /// to the second face's plane. The chord must enter material and land inside the second face.
    /// It must not touch another face at its ends, run along a coplanar face, or cross any other
    /// face. The end point is returned.
    /// </summary>
    private static Point3d Wall(
        Boundary boundary,
        PlanarFace first,
        PlanarFace second,
        Point3d start,
        Action check)
    {
        var parallel = first.Normal.CrossProduct(second.Normal);
        Need(parallel.Length <= Tolerance.Global.EqualVector,
            "Local wall measurement requires parallel selected planes.",
            "UNSUPPORTED_MEASUREMENT_GEOMETRY");
        // Only "inside" passes, so a point on the first face's boundary is refused.
        Need(Contains(first, start, check) == "inside",
            "The WCS measurement point must lie strictly inside the first trimmed face.",
            "POINT_OUTSIDE_MEASUREMENT_FACE");
        var projected = Project(start, second);
        Need(Number(start.DistanceTo(projected)) > Tolerance.Global.EqualPoint,
            "The selected faces have no positive resolvable normal separation.",
            "DEGENERATE_GEOMETRY");
        // The variable parallel is reused: first for the normals' cross product, here for the
        // chord vector, then for chord × first normal.
        parallel = projected - start;
        var chord = parallel.GetNormal();

        // A wall is one cavity-excluded local segment from one selected inward
        // planar face to the other. Reject a solid-only pair or an opposite
        // normal: neither encloses the material between the selected faces.
        parallel = chord.CrossProduct(first.Normal);
        // The chord must be parallel to the first normal, point against the first face's outward
        // normal and along the second face's. Example: a slab between z=0 and z=5 with the top
        // face first and start (1,1,5) gives chord (0,0,-1) and signs -1 and +1, so it passes.
        // Faces across a gap, with outward normals facing each other, give the opposite signs and
        // fail.
        Need(parallel.Length <= Tolerance.Global.EqualVector &&
                chord.DotProduct(first.Outward) < 0 &&
                chord.DotProduct(second.Outward) > 0,
            "The selected oriented faces must enclose material along the first face inward normal and second face outward normal.",
            "FACES_DO_NOT_BOUND_WALL");
        Need(Contains(second, projected, check) == "inside",
            "The normal chord misses the second trimmed face interior.",
            "POINT_OUTSIDE_MEASUREMENT_FACE");

        // A temporary line along the chord is used for edge-distance checks against coplanar faces
        // and disposed when the method ends.
        using var line = new Line(start, projected);
        foreach (var other in boundary.Faces)
        {
            check();
            if (other == first || other == second) continue;
            var startOffset = (start - other.Origin).DotProduct(other.Normal);
            var endOffset = (projected - other.Origin).DotProduct(other.Normal);
            // Neither chord end may lie within tolerance of another face's plane while also being
            // on or inside that face.
            Need(!(Math.Abs(startOffset) <= Tolerance.Global.EqualPoint
                    && Contains(other, start, check) != "outside")
                && !(Math.Abs(endOffset) <= Tolerance.Global.EqualPoint
                    && Contains(other, projected, check) != "outside"),
                "The chord endpoint touches another native face; choose an unambiguous face-interior point.",
                "AMBIGUOUS_WALL_CHORD");
            // When both ends lie on a face's plane, the chord runs in that plane. Any of its edges
            // within point tolerance of the chord is then refused, and the face is not tested as a
            // crossing.
            var coplanar = Math.Abs(startOffset) <= Tolerance.Global.EqualPoint
                && Math.Abs(endOffset) <= Tolerance.Global.EqualPoint;
            if (coplanar)
            {
                // A co-planar finite side face may lie along, touch or overlap
                // the requested normal. That point-wall chord is ambiguous even
                // when one probe point is outside that trimmed polygon.
                foreach (var candidate in other.Edges)
                {
                    check();
                    Need(CadCurveDistance.Read(line, candidate.Curve, check).Distance
                        > Tolerance.Global.EqualPoint,
                        "The chord runs along or touches another boundary face.",
                        "AMBIGUOUS_WALL_CHORD");
                }
                continue;
            }
            // For other faces the chord's crossing parameter is computed as in Probe. A crossing
            // strictly between the ends must fall outside that face's trimmed region.
            var denominator = startOffset - endOffset;
            if (denominator == 0) continue;
            var parameter = startOffset / denominator;
            if (parameter <= 0 || parameter >= 1) continue;
            Need(Contains(other, start + (projected - start) * parameter, check) == "outside",
                "Another body or cavity boundary interrupts the selected chord; this pair does not measure one wall.",
                "INTERRUPTED_WALL_CHORD");
        }
        return projected;
    }

    /// <summary>
    /// Throws a DomainException with the given code whenever the condition is false.
    /// </summary>
    private static void Need(bool condition, string message, string code) { if (!condition) throw new DomainException(code, message); }
    // Fail before publishing a non-finite number; never clamp it into a distance.
    private static double Number(double value)
    { if (!double.IsFinite(value)) throw new DomainException("INVALID_GEOMETRY",
        "Native measurement contains a non-finite number."); return value; }
    /// <summary>
    /// Both overloads publish a point or vector as a three-element array and fail on any non-finite
    /// component.
    /// </summary>
    private static double[] Point(Point3d point) => [Number(point.X), Number(point.Y), Number(point.Z)];
    private static double[] Point(Vector3d point) => [Number(point.X), Number(point.Y), Number(point.Z)];

    /// <summary>
    /// Owns what was captured from one body: its own B-rep, the planar faces taken from it, and the
    /// detached edge copies. Dispose releases faces, then edges, then the B-rep, attempting each
    /// and rethrowing the first error; the Body itself is not disposed here.
    /// </summary>
    private sealed class Boundary : IDisposable
    {
        internal readonly Solid3d Body;
        internal readonly Brep Brep;
        internal readonly List<PlanarFace> Faces = [];
        /// <summary>
        /// Keyed by edge identity, so an edge shared by two faces is copied once and both faces'
        /// edge lists hold the same Segment.
        /// </summary>
        internal readonly Dictionary<string, Segment> Edges = new(StringComparer.Ordinal);
        internal Boundary(Solid3d body) { Body = body; Brep = new Brep(body); }
        public void Dispose()
        {
            Exception? first = null;
            foreach (var face in Faces) { try { face.Native.Dispose(); } catch (Exception e) { first ??= e; } }
            foreach (var edge in Edges.Values) { try { edge.Curve.Dispose(); } catch (Exception e) { first ??= e; } }
            try { Brep.Dispose(); } catch (Exception e) { first ??= e; }
            if (first != null) throw first;
        }
    }

    /// <summary>
    /// A and B read the endpoints from the owned Line on each access rather than storing copies.
    /// </summary>
    private sealed record Segment(string Id, Line Curve) { internal Point3d A => Curve.StartPoint; internal Point3d B => Curve.EndPoint; }
    /// <summary>
    /// Normal is the unit plane normal from ReadPlane, and Outward is that normal or its negation
    /// by face orientation. Edges holds all loop edges of the face in traversal order.
    /// </summary>
    private sealed record PlanarFace(string Id, Face Native, Point3d Origin, Vector3d Normal, Vector3d Outward, List<Segment> Edges);
    /// <summary>
    /// A lies on First and B on Second; an edge id is set only for an edge that produced one of the
    /// points.
    /// </summary>
    private sealed record Witness(
        PlanarFace First,
        PlanarFace Second,
        Point3d A,
        Point3d B,
        double Distance,
        string Method,
        string? FirstEdge = null,
        string? SecondEdge = null);
    /// <summary>
    /// Direction is always a unit vector: the cylinder axis, or the plane normal with Diameter
    /// null.
    /// </summary>
    private sealed record AnalyticSupport(
        Point3d Origin,
        Vector3d Direction,
        double? Diameter);
}

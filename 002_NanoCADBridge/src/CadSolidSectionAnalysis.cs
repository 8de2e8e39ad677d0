/*
 * Cuts one solid with a planar workplane and reports either the cut face's boundary or how
 * straight segments pass through it. Read validates the target and opens a CadPlanarSection. It
 * then either walks the section's boundary curves, optionally clipped to a window, or hands each
 * requested segment to Measure. Measure intersects the segment with every boundary curve to
 * collect cut distances, classifies each span between neighbouring cuts at its midpoint, and
 * labels every contact by the classes on either side of it. The section and any clip are disposed
 * only after all output has been built from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;

namespace NanoCADBridge;

internal static class CadSolidSectionAnalysis
{
    private static double[] P(Point3d p) => new[] { p.X, p.Y, p.Z };
    private static double[] V(Vector3d v) => new[] { v.X, v.Y, v.Z };

    private static object Unavailable(Point2[] endpoints, string reason) => new
    {
        status = "unavailable",
        local_endpoints = endpoints.Select(p => new[] { p.X, p.Y }).ToArray(),
        unavailable_reason = reason,
        intervals = (object?)null
    };

    /// <summary>
    /// Sections one top-level Model solid by the request's workplane. solid_section reports the
    /// section's area, perimeter and boundary (optionally clipped to a local window);
    /// section_material_intervals classifies one or more local segments against it. A plane that
    /// misses the body gives status "empty" with no area.
    /// </summary>
    internal static object Read(GeometryAnalysisArguments args, DocumentState state, Transaction tx, ObjectId model, string instance, CancellationToken cancellation)
    {
        // Local cancellation probe, passed into section opening, clipping and measurement so that
        // long loops can stop between curves.
        void check() => cancellation.ThrowIfCancellationRequested();
        var request = args.Section ?? throw new DomainException("INVALID_ARGUMENT", "A section request is required.");
        // Single throws unless exactly one handle was requested, so this analysis reads one body
        // at a time.
        var handle = args.Read.Handles.Single();
        var db = state.Document.Database;
        var id = CadStructureWriter.Find(db, handle);
        // The exact-type check rejects subclasses of Solid3d, and the owner check rejects any
        // solid not owned directly by the given model record.
        if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d solid || solid.GetType() != typeof(Solid3d) || solid.OwnerId != model)
            throw new DomainException("OUT_OF_SCOPE", "Select a native top-level Model Solid3d for the section.");
        var plane = request.Plane;
        var normal = DrawingWorkplane.Normal(plane);
        var intervals = args.Mode == SolidSectionAnalysis.Intervals;
        // Shared result envelope: every status echoes the mode, body reference, drawing units,
        // workplane axes and window, so callers can interpret the local coordinates.
        object Result(string status, double? area, double? perimeter, object[]? faces, object? measurement) => new
        {
            mode = args.Mode,
            body = new EntityRef(instance, state.Id, handle),
            units = new { name = db.Insunits.ToString(), code = (int)db.Insunits },
            solver = "native_planar_section",
            workplane = new { origin = new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z }, x_axis = new[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z }, y_axis = new[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z }, normal = new[] { normal.X, normal.Y, normal.Z } },
            status,
            area,
            perimeter,
            faces,
            window = request.Window?.Select(p => new[] { p.X, p.Y }).ToArray(),
            measurement,
        };
        CadPlanarSection section;
        // A plane that misses the body is reported as an ordinary "empty" result rather than an
        // error; any other failure propagates.
        try { section = CadPlanarSection.Open(solid, plane, check); }
        catch (DomainException error) when (error.Error.code == "EMPTY_SECTION")
        {
            return Result("empty", null, null, null, null);
        }
        try
        {
            if (intervals)
            {
                // A segments list takes precedence over the single segment, and each segment is
                // measured independently against the same section.
                object measurement = request.Segments is { } segments
                    ? new { segments = segments.Select(segment => Measure(section, segment, check)).ToArray() }
                    : Measure(section, request.Segment, check);
                return Result("complete", section.Area, section.Perimeter, null, measurement);
            }
            // The window's first two points are passed to Clip as corners. A clipped section is a
            // separate object that the inner finally disposes, while the unclipped section is left
            // to the outer finally so it is not disposed twice.
            var shown = request.Window is { } window ? section.Clip(window[0], window[1], check) : section;
            try
            {
                var boundary = shown.BoundaryCurves().Select(curve =>
                {
                    check();
                    return (object)new
                    {
                        // Each boundary curve is reported with workplane-local endpoints and a
                        // length computed as arc distance at EndParam minus arc distance at
                        // StartParam, which works the same for lines, arcs and splines.
                        type = curve.GetType().Name,
                        start = shown.Local(curve.StartPoint),
                        end = shown.Local(curve.EndPoint),
                        length = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam),
                    };
                }).ToArray();
                var face = new { area = shown.Area, perimeter = shown.Perimeter, boundary };
                return Result("complete", shown.Area, shown.Perimeter, [face], null);
            }
            finally { if (!ReferenceEquals(shown, section)) shown.Dispose(); }
        }
        finally { section.Dispose(); }
    }

    /// <summary>
    /// Returns a status object describing where one local segment enters, leaves or runs along the
    /// section. All distances are measured from the segment's first point along its unit axis.
    /// </summary>
    private static object Measure(CadPlanarSection section, Point2[] ends, Action check)
    {
        var from = section.World(ends[0]);
        var to = section.World(ends[1]);
        var length = from.DistanceTo(to);
        var tolerance = Tolerance.Global.EqualPoint;
        // Degenerate or non-finite segments are rejected, since the axis computed below would have
        // no direction.
        if (!double.IsFinite(length) || length <= tolerance)
        {
            throw new DomainException("INVALID_GEOMETRY", "The requested segment is shorter than the native point tolerance.");
        }

        var axis = (to - from).GetNormal();
        // In-plane unit vector perpendicular to the segment; a dot product with it gives a point's
        // signed offset from the segment's line.
        var normal = section.Normal.CrossProduct(axis).GetNormal();
        // positions holds every cut distance including both ends, while contacts holds only the
        // distances where a boundary actually meets the segment; the sorted sets drop exact
        // duplicates.
        var positions = new SortedSet<double> { 0, length };
        var contacts = new SortedSet<double>();
        var overlaps = new List<(double Start, double End)>();
        IReadOnlyList<Curve> boundary = section.BoundaryCurves();
        // If any boundary curve is outside the handled kinds, an unsupported result is returned
        // before any intersection work is done.
        var unsupported = boundary.FirstOrDefault(curve => curve is not (Line or Circle or Arc or Spline or Ellipse));
        if (unsupported != null)
        {
            return new
            {
                status = "unsupported_boundary",
                unavailable_reason = $"Segment intersection is unverified for {unsupported.GetType().Name}",
                segment = new object[] { At(0), At(length) },
                intervals = (object?)null
            };
        }

        double[] cuts;
        string[] classifications;
        // This line spans the segment and is used only for the general ellipse and spline
        // intersection; the finally block disposes it.
        var query = new Line(from, to);
        try
        {
            foreach (var curve in boundary)
            {
                check();
                if (curve is Line line)
                {
                    var startOffset = line.StartPoint - from;
                    var endOffset = line.EndPoint - from;
                    var startPlane = startOffset.DotProduct(normal);
                    var endPlane = endOffset.DotProduct(normal);
                    var startAxis = startOffset.DotProduct(axis);
                    var endAxis = endOffset.DotProduct(axis);

                    // A boundary line lying along the segment's line counts as an overlap. Its
                    // axis range is clipped to [0, length] and recorded both as cuts and as a
                    // boundary span.
                    if (Math.Abs(startPlane) <= tolerance && Math.Abs(endPlane) <= tolerance)
                    {
                        var start = Math.Max(0, Math.Min(startAxis, endAxis));
                        var end = Math.Min(length, Math.Max(startAxis, endAxis));
                        if (start <= end)
                        {
                            Add(start);
                            Add(end);
                            overlaps.Add((start, end));
                        }
                        continue;
                    }

                    if (Math.Abs(startPlane) <= tolerance)
                    {
                        Add(startAxis);
                    }

                    if (Math.Abs(endPlane) <= tolerance)
                    {
                        Add(endAxis);
                    }

                    // Opposite signed offsets mean the line crosses the segment, and linear
                    // interpolation gives the crossing distance. Example: offsets 2 and -1 at axis
                    // positions 1 and 4 give 1 + 3 × 2/3 = 3.
                    if (Math.Sign(startPlane) != Math.Sign(endPlane))
                    {
                        Add(startAxis + ((endAxis - startAxis) * (startPlane / (startPlane - endPlane))));
                    }
                }
                else if (curve is Ellipse or Spline)
                {
                    // Ellipses and splines use the general finite intersection. Overlap ranges are
                    // mapped to axis distances through the query line's overlap endpoints.
                    var relation = CadCurveRelations.IntersectFinite(query, curve, section.Normal, check);
                    foreach (var point in relation.Intersections)
                    {
                        Add(ParameterAt(point));
                    }

                    foreach (var overlap in relation.Overlaps)
                    {
                        var start = Math.Clamp(ParameterAt(overlap.first_start), 0, length);
                        var end = Math.Clamp(ParameterAt(overlap.first_end), 0, length);
                        Add(start);
                        Add(end);
                        overlaps.Add((Math.Min(start, end), Math.Max(start, end)));
                    }
                }
                else
                {
                    var circle = curve as Circle;
                    var center = circle is not null ? circle.Center : ((Arc)curve).Center;
                    var radius = circle is not null ? circle.Radius : ((Arc)curve).Radius;
                    var toCenter = center - from;
                    // Distance from the centre to the segment's line; when it exceeds the radius
                    // plus tolerance there is no hit.
                    var planeDistance = Math.Abs(toCenter.DotProduct(normal));
                    if (planeDistance > radius + tolerance)
                    {
                        continue;
                    }

                    var centerAxis = toCenter.DotProduct(axis);
                    // Half-chord length by Pythagoras. For radius 5 and distance 3 with the centre
                    // at axis 10, delta is 4 and the hits are at 6 and 14; a tangent gives delta 0
                    // and a single hit.
                    var delta = Math.Sqrt(Math.Max(0, ((radius - planeDistance) * (radius + planeDistance))));
                    AddSupported(centerAxis - delta, curve);
                    if (delta != 0)
                    {
                        AddSupported(centerAxis + delta, curve);
                    }
                }
            }

            // Consecutive cuts bound the spans. There is at least one span, because 0 and length
            // always differ by more than the tolerance.
            cuts = positions.ToArray();
            var spans = new List<object>();
            classifications = new string[cuts.Length - 1];
            var retainedAreas = new SerializedCapacity357(237568, check);
            var complete = true;
            for (var i = 1; i < cuts.Length; i++)
            {
                check();
                var start = cuts[i - 1];
                var end = cuts[i];
                var middle = start + ((end - start) / 2);
                // Spans no longer than the tolerance are undetermined, and spans whose midpoint
                // lies inside an overlap are boundary. All other spans are classified by sampling
                // the section at their midpoint.
                var classification = end - start <= tolerance
                    ? "undetermined"
                    : overlaps.Any(span => middle >= span.Start && middle <= span.End)
                        ? "boundary"
                        : section.Classify(from + (axis * middle));
                classifications[i - 1] = classification;
                // A single undetermined span turns the overall status to partial.
                complete &= classification != "undetermined";
                var span = new
                {
                    classification,
                    start = At(start),
                    end = At(end),
                    length = end - start
                };
                retainedAreas.Add(span);
                spans.Add(span);
            }

            return new
            {
                status = complete ? "complete" : "partial",
                segment = new object[] { At(0), At(length) },
                length,
                boundary_contacts = contacts.Select(RelationAt).ToArray(),
                intervals = spans,
                point_tolerance = tolerance
            };
        }
        finally
        {
            query?.Dispose();
        }

        object At(double t)
        {
            var point = from + (axis * t);
            return new
            {
                distance = t,
                local = section.Local(point),
                wcs = P(point)
            };
        }

        // Ignores distances more than the tolerance beyond the segment and snaps near misses onto
        // its ends, so a hit at -tolerance/2 is recorded at 0.
        void Add(double t)
        {
            if (t < -tolerance || t > length + tolerance)
            {
                return;
            }

            t = Math.Clamp(t, 0, length);
            positions.Add(t);
            contacts.Add(t);
        }

        // Projects a world point onto the segment axis to get its distance from the start.
        double ParameterAt(double[] point) => (new Point3d(point) - from).DotProduct(axis);

        // A circle hit is kept directly, but an arc hit is kept only if the candidate point lies
        // within tolerance of the arc itself.
        void AddSupported(double t, Curve curve)
        {
            if (t < -tolerance || t > length + tolerance)
            {
                return;
            }

            var candidate = from + (axis * t);
            if (curve is Circle || candidate.DistanceTo(curve.GetClosestPointTo(candidate, false)) <= tolerance)
            {
                Add(t);
            }
        }

        object RelationAt(double t)
        {
            // Every contact distance is also in positions, so the search finds its exact index.
            // The spans before and after it set the label: segment ends are endpoint, undetermined
            // wins over boundary, the same class on both sides is touch, and different classes is
            // crossing.
            var index = Array.BinarySearch(cuts, t);
            var before = index > 0 ? classifications[index - 1] : null;
            var after = index < classifications.Length ? classifications[index] : null;
            var kind = before is null || after is null
                ? "endpoint"
                : before == "undetermined" || after == "undetermined"
                    ? "undetermined"
                    : before == "boundary" || after == "boundary"
                        ? "boundary_span"
                        : before == after ? "touch" : "crossing";
            var point = from + (axis * t);
            return new
            {
                distance = t,
                local = section.Local(point),
                wcs = P(point),
                kind
            };
        }
    }
}

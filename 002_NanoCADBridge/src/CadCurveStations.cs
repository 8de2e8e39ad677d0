/*
 * Reports points and tangent directions at requested distances along one open Line, Arc or
 * lightweight Polyline, measured from its start or its end. Read validates the entity, its drawing
 * space and the workplane, takes the length, and then calls the local At for each distance,
 * charging every station to a serialized budget. At maps a distance to a native parameter. On a
 * polyline it then decides whether the point sits on a vertex, which can give a corner with
 * separate incoming and outgoing tangents, or inside a segment, whose line or arc tangent is used.
 * Tangents are negated when measuring from the end, so they follow the direction of travel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;
internal static class CadCurveStations
{
    internal static object Read(GeometryAnalysisArguments args, DocumentState state, Transaction tr, string instance, Action check)
    {
        // Single() throws unless exactly one handle was given.
        var db = state.Document.Database; var handle = args.Read.Handles.Single();
        var id = CadStructureWriter.Find(db, handle); var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
        // Only an exact Line, Arc or lightweight Polyline is accepted;
        // .NET type identity keeps derived entities outside the route.
        if (curve is null || (curve.GetType() != typeof(Line) && curve.GetType() != typeof(Arc) && curve.GetType() != typeof(Polyline))) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Select one finite native Line, Arc or lightweight Polyline.", false, new { handle });
        CadBlockSpace.RequireSpace(db, tr, curve.OwnerId);
        // Closed curves and polylines with fewer than two vertices have no two distinct endpoints
        // to measure between.
        if (curve.Closed || (curve is Polyline open && open.NumberOfVertices < 2)) throw new DomainException("OUT_OF_SCOPE", "Stations require an open centerline with two endpoints.", false, new { handle });
        var workplane = args.Workplane; CadCurveWorkplane.Require(curve, workplane, check);
        // Any From value other than "end" measures from the start.
        var spec = args.Stations; var reverse = spec.From == "end";
        var length = curve is Line l ? l.Length : curve is Arc a ? a.Length : ((Polyline)curve).Length;
        if (!double.IsFinite(length) || length < 0) throw new DomainException("INVALID_GEOMETRY", "Native curve length is unavailable.", false, new { handle });
        // initial is the native distance at StartParam; it is added to each traveled distance
        // before conversion to a parameter, and it is skipped for a zero-length curve.
        var start = curve.StartParam; var end = curve.EndParam; var initial = length == 0 ? 0 : curve.GetDistanceAtParameter(start);

        object At(double distance)
        {
            // An out-of-range distance becomes a status entry rather than an error, so one bad
            // distance does not fail the whole read.
            if (distance < 0 || distance > length) return new { distance, status = "out_of_range" };
            if (length == 0) return new { distance, status = "direction_unavailable", point = Point(curve.StartPoint) };
            // Example: length 10, measured from the end, distance 3 gives traveled 7 from the
            // start.
            var traveled = reverse ? length - distance : distance;
            // The exact ends map straight to the start and end parameters without a
            // distance-to-parameter conversion.
            var parameter = traveled == 0 ? start : traveled == length ? end : curve.GetParameterAtDistance(initial + traveled);
            if (!double.IsFinite(parameter) || parameter < start || parameter > end) throw new DomainException("NATIVE_CURVE_READ_FAILED", "Native distance-to-parameter conversion left the selected curve.");
            var point = curve.GetPointAtParameter(parameter);
            // Polyline tangents follow the native segment type, arc segment
            // and bulge of the selected source segment.
            Vector3d? routed;
            if (curve is Polyline pl)
            {
                // The rounded parameter is used as a vertex index; a parameter within 1e-8 of it
                // counts as lying on that vertex.
                var nearest = Math.Round(parameter); var boundary = Math.Abs(parameter - nearest) <= 1e-8;
                var boundaryDistance = boundary ? pl.GetDistanceAtParameter(nearest) - initial : double.NaN;
                // An exact vertex witness, including an endpoint, is reported
                // before adjacent tangent tie-breaks.
                if (boundary && (distance == (reverse ? length - boundaryDistance : boundaryDistance) || traveled == boundaryDistance))
                {
                    point = pl.GetPoint3dAt((int)nearest); var pos = Point(point);
                    // The first vertex has no incoming segment and the last has no outgoing one.
                    bool hasIncoming = nearest > 0, hasOutgoing = nearest < pl.NumberOfVertices - 1;
                    var incoming = !hasIncoming ? (Vector3d?)null : SegmentTangent(pl, (int)nearest - 1, point);
                    var outgoing = !hasOutgoing ? (Vector3d?)null : SegmentTangent(pl, (int)nearest, point);
                    // A neighbouring segment that exists but yields no tangent, such as an
                    // unsupported type or zero length, makes the direction unavailable.
                    if (hasIncoming && incoming is null || hasOutgoing && outgoing is null) return new { distance, status = "direction_unavailable", point = pos };
                    // Tangents that differ beyond the global vector tolerance make a corner; when
                    // measuring from the end the two are swapped as well as negated, so incoming
                    // still means before the vertex in travel order.
                    if (incoming is Vector3d ni && outgoing is Vector3d nf && (ni - nf).Length > Tolerance.Global.EqualVector)
                        return new { distance, status = "corner", point = pos, incoming_tangent = Directed(reverse ? nf : ni, reverse), outgoing_tangent = Directed(reverse ? ni : nf, reverse) };
                    // At a smooth vertex either tangent will do, and the incoming one is
                    // preferred.
                    routed = incoming ?? outgoing;
                }
                else
                {
                    // An exactly integral parameter picks a segment by which side of the vertex
                    // the traveled distance falls; otherwise the floor names the containing
                    // segment, e.g. parameter 2.5 gives segment 2.
                    var ord = parameter == nearest ? (traveled < boundaryDistance ? (int)nearest - 1 : (int)nearest) : (int)Math.Floor(parameter);
                    routed = SegmentTangent(pl, ord, point);
                }
            }
            else routed = Unit(curve.GetFirstDerivative(parameter));
            if (routed is not Vector3d direction) return new { distance, status = "direction_unavailable", point = Point(point) };
            return new { distance, status = "oriented", point = Point(point), tangent = Directed(direction, reverse) };
        }

        var stations = new List<object>();
        var budget = new SerializedCapacity357(237568L, check);
        foreach (var distance in spec.Distances) { check(); var station = At(distance); budget.Add(station); stations.Add(station); }
        // The unit value is the numeric value of the Insunits enum.
        var units = new { name = db.Insunits.ToString(), value = (int)db.Insunits };
        return new { mode = "curve_stations", coordinate_system = "WCS", units, solver = "native_kernel", source = new EntityRef(instance, state.Id, handle), length, station_from = spec.From, workplane = new { origin = Triple(workplane.Origin), x_axis = Triple(workplane.XAxis), y_axis = Triple(workplane.YAxis) }, stations };
    }
    private static Vector3d? SegmentTangent(Polyline poly, int segment, Point3d position)
    {
        // An out-of-range index yields null, which is how an end vertex gets no incoming or no
        // outgoing tangent.
        if (segment < 0 || segment >= poly.NumberOfVertices - 1) return null;
        // Segment types other than Line and Arc yield null.
        var kind = (SegmentType)poly.GetSegmentType(segment);
        return kind switch
        {
            SegmentType.Line => Unit(poly.GetPoint3dAt(segment + 1) - poly.GetPoint3dAt(segment)),
            SegmentType.Arc => ArcTangent(poly, segment, position),
            _ => null,
        };
    }
    private static Vector3d? ArcTangent(Polyline poly, int segment, Point3d position)
    {
        using var circle = poly.GetArcSegmentAt(segment);
        // The normal crossed with the radius vector lies in the plane, perpendicular to the
        // radius; the bulge sign picks which way along the arc it points.
        return Unit(poly.Normal.CrossProduct(position - circle.Center).MultiplyBy(Math.Sign(poly.GetBulgeAt(segment))));
    }
    private static Vector3d? Unit(Vector3d value)
    {
        // A zero or nonfinite length yields null instead of dividing.
        var length = value.Length; return length > 0 && double.IsFinite(length) ? value.MultiplyBy(1 / length) : null;
    }
    private static double[] Triple(Point3 p) => new[] { p.X, p.Y, p.Z };
    /// <summary>
    /// Any nonfinite coordinate throws, so no NaN or infinity reaches the output.
    /// </summary>
    private static double[] Point(Point3d p) => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z) ? throw new DomainException("NATIVE_CURVE_READ_FAILED", "The native station point is nonfinite.") : new[] { p.X, p.Y, p.Z };
    private static double[] Directed(Vector3d v, bool reverse) => reverse ? new[] { -v.X, -v.Y, -v.Z } : new[] { v.X, v.Y, v.Z };
}

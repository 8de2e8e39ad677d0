/*
 * Reads the B-rep of one solid into lists of faces and edges, each named by its decimal subentity
 * index, and hashes the full sorted lists into a snapshot token. Each face records its surface
 * type, its area or why the area failed, bounds, orientation and an analytic surface identity, and
 * the edges of all its loops go into a face-to-edges map. That map serves both the pick boundary
 * output and edge queries limited to one face's boundary. The token is computed before any paging
 * or filtering, so it describes the whole body whatever page is returned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class SolidTopologyReader
{
    /// <summary>
    /// The B-rep faces and edges of one solid with a token over the complete topology. Native IDs
    /// are the decimal subentity indexes. A direct face or edge query pages a filtered list; the
    /// token always covers the whole body. pickBoundaryEdges, when given with pickBoundaryBase,
    /// receives the IDs of the edges bounding that face.
    /// </summary>
    internal static object Capture(Solid3d solid, EntityRef reference, CancellationToken cancellation, Action? cancel = null,
        bool pickRequired = true, string? pickBoundaryBase = null, HashSet<string>? pickBoundaryEdges = null,
        ModelFaceQuery? faceQuery = null, ModelEdgeQuery? edgeQuery = null, Solid3d? residentSource = null,
        bool verifyLinearTransferLedger = true)
    {
        // Check combines the token and the optional callback; it runs once up front and once per
        // face and per edge, so a long traversal can stop between subentities.
        void Check() { cancellation.ThrowIfCancellationRequested(); cancel?.Invoke(); }
        Check();
        if (solid.IsNull) throw new DomainException("DEGENERATE_GEOMETRY", "Solid is empty.");
        // A pickable snapshot needs a database-resident body, because its IDs address subentities
        // of that body.
        if (pickRequired && solid.ObjectId.IsNull)
            throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "Topology IDs require a database-resident solid.");
        // Extents are read once for the whole solid, and every non-planar face reuses them as its
        // bounds.
        var extents = solid.GeometricExtents;
        var faces = new List<FaceItem>();
        var edges = new List<EdgeItem>();
        // Maps each face ID to the IDs of the edges in all its loops; it is filled during the face
        // pass and read later for pickBoundaryBase and edgeQuery.
        var faceEdges = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // The Brep is disposed at the end of this block, so all faces, loops, edges and their
        // geometry are read inside it.
        using (var brep = new Brep(solid))
        {
            if (brep.IsNull) throw new DomainException("OBJECT_READ_FAILED", "Native body B-rep is unavailable.");
            foreach (var face in brep.Faces)
            {
                Check();
                using (face)
                {
                    // The ID is the subentity index in invariant decimal; edges use the same
                    // formula, so the loop edge IDs gathered here match the IDs in the edge list.
                    string id = face.SubentityPath.SubentId.IndexPtr.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    using var surface = face.Surface;
                    // A face counts as planar when its surface is a Plane or an external bounded
                    // surface that reports IsPlane.
                    bool planar = surface is Plane || surface is ExternalBoundedSurface { IsPlane: true };
                    double? area = null; string? areaReason = null;
                    // A failed native area call does not stop the capture; area stays null and
                    // areaReason carries the native error status.
                    try { area = Finite(face.GetArea()); }
                    catch (Teigha.Runtime.Exception error) { areaReason = "native_area_unavailable: " + error.ErrorStatus; }
                    FaceBounds bounds; string boundsKind;
                    // Only planar faces use their own bound block; other faces take the whole body
                    // extents and are marked body_conservative.
                    if (planar)
                    {
                        var block = face.BoundBlock;
                        var min = block.GetMinimumPoint(); var max = block.GetMaximumPoint();
                        bounds = new FaceBounds([Finite(min.X), Finite(min.Y), Finite(min.Z)], [Finite(max.X), Finite(max.Y), Finite(max.Z)]);
                        boundsKind = "planar_boundary";
                    }
                    else
                    {
                        bounds = new FaceBounds([Finite(extents.MinPoint.X), Finite(extents.MinPoint.Y), Finite(extents.MinPoint.Z)], [Finite(extents.MaxPoint.X), Finite(extents.MaxPoint.Y), Finite(extents.MaxPoint.Z)]);
                        boundsKind = "body_conservative";
                    }
                    faces.Add(new FaceItem(id, surface?.GetType().Name ?? "unknown", area, areaReason, bounds, face.IsOrientToSurface, boundsKind,
                        IdentifySurface(surface!, planar, faceQuery is not null)));
                    // Loop edges go into a set, so an edge met in more than one loop of the face
                    // is stored once.
                    var bounding = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var loop in face.Loops)
                        using (loop)
                            foreach (var edge in loop.Edges)
                                using (edge) bounding.Add(edge.SubentityPath.SubentId.IndexPtr.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture));
                    faceEdges[id] = bounding;
                }
            }
            foreach (var edge in brep.Edges)
            {
                Check();
                using (edge)
                {
                    string id = edge.SubentityPath.SubentId.IndexPtr.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    using var curve = edge.Curve;
                    // An external curve that wraps a native curve is unwrapped, so the runtime
                    // type name and the arc test see the underlying curve.
                    var native = curve is ExternalCurve3d external && external.IsNativeCurve ? external.NativeCurve : curve;
                    // Only circular arcs get center, normal and radius; other curves leave circle
                    // null, which the edge query later uses to tell circles from lines.
                    ModelEdgeReader.CircleGeometry? circle = native is CircularArc3d arc
                        ? new ModelEdgeReader.CircleGeometry([Finite(arc.Center.X), Finite(arc.Center.Y), Finite(arc.Center.Z)], [Finite(arc.Normal.X), Finite(arc.Normal.Y), Finite(arc.Normal.Z)], Finite(arc.Radius))
                        : null;
                    edges.Add(new EdgeItem(id, native?.GetType().Name ?? "unknown", VertexPoint(edge.Vertex1), VertexPoint(edge.Vertex2), edge.IsOrientToCurve, circle!));
                }
            }
        }
        // Numeric sorting makes the order, and so the token, independent of B-rep enumeration
        // order; for example "10" sorts after "9", not before it as a string would.
        faces.Sort((a, b) => long.Parse(a.native_id).CompareTo(long.Parse(b.native_id)));
        edges.Sort((a, b) => long.Parse(a.native_id).CompareTo(long.Parse(b.native_id)));
        // The token hashes the complete sorted lists before any paging, so every page of the same
        // body carries the same token.
        string token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { faces, edges }, Wire.Json)));
        if (pickBoundaryBase is not null)
        {
            // The base face must belong to this body; an unknown ID fails instead of giving an
            // empty boundary.
            if (!faceEdges.TryGetValue(pickBoundaryBase, out var boundary))
                throw new DomainException("SUBENTITY_NOT_FOUND", "The boundary face does not belong to this body snapshot.");
            pickBoundaryEdges?.UnionWith(boundary);
        }
        // With no query the full lists are returned, so complete stays true.
        bool complete = true;
        IEnumerable<FaceItem> selectedFaces = faces;
        IEnumerable<EdgeItem> selectedEdges = edges;
        if (faceQuery is not null)
        {
            // Any surface value other than "plane" selects circular cylinders.
            var matching = faces.Where(f => faceQuery.Surface == "plane" ? f.analytic_surface == "plane" : f.analytic_surface == "circular_cylinder").ToArray();
            selectedFaces = matching.Skip(faceQuery.StartIndex).Take(faceQuery.PageSize);
            // complete is true when the page reaches the end of the matches; for example start 20
            // and size 10 with 25 matches gives 30 >= 25.
            complete = faceQuery.StartIndex + faceQuery.PageSize >= matching.Length;
            // A face query returns no edges, just as an edge query returns no faces.
            selectedEdges = [];
        }
        else if (edgeQuery is not null)
        {
            if (!faceEdges.TryGetValue(edgeQuery.BoundaryOfFaceId, out var boundary))
                throw new DomainException("SUBENTITY_NOT_FOUND", "The boundary face does not belong to this body snapshot.");
            // Edges are limited to the named face's boundary, then by curve kind: "circle" and
            // "arc" both need circle geometry, "line" needs no circle and a runtime type name
            // containing "Line", and any other value keeps every boundary edge.
            var matching = edges.Where(e => boundary.Contains(e.native_id) && edgeQuery.Curve switch
            {
                "circle" or "arc" => e.circle is not null,
                "line" => e.circle is null && e.curve_runtime_type.Contains("Line", StringComparison.Ordinal),
                _ => true
            }).ToArray();
            selectedEdges = matching.Skip(edgeQuery.StartIndex).Take(edgeQuery.PageSize);
            complete = edgeQuery.StartIndex + edgeQuery.PageSize >= matching.Length;
            selectedFaces = [];
        }
        return new
        {
            source_ref = reference,
            coordinate_system = "WCS",
            reference_scope = "native_brep_subentity_index",
            snapshot_token = token,
            complete,
            record_history = solid.RecordHistory,
            show_history = solid.ShowHistory,
            faces = selectedFaces.ToArray(),
            edges = selectedEdges.ToArray()
        };
    }
}

/*
 * Looks up a solid by hex handle, checks that it is a non-empty native Solid3d owned directly by
 * the given model block, and passes it to Capture with arguments that depend on which direct BREP
 * query was supplied. AttachNativeFaces turns a finished result into a JSON object and adds face
 * and edge snapshots from ModelFaceReader and ModelEdgeReader. The remaining helpers label
 * surfaces, reject non-finite coordinates and define the face and edge records that get
 * serialized.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class SolidTopologyReader
{
    /// <summary>Reads the BREP topology of a top-level Model Space solid.</summary>
    public static object Read(Arguments args, DocumentState state, Transaction tx, ObjectId model, string instance, CancellationToken cancellation)
    {
        // The first handle is parsed as unsigned hex and reinterpreted as a long, so "1F" becomes
        // 31; any later handles are ignored.
        var wrapperId = (long)ulong.Parse(args.Handles[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var database = state.Document.Database;
        if (!database.TryGetObjectId(new Handle(wrapperId), out var wrapper) || wrapper.IsNull || !wrapper.IsValid)
        {
            throw new DomainException("OBJECT_NOT_FOUND", "Solid not found.");
        }

        // This runs only after the lookup succeeds, so a handle that cannot be resolved reports
        // OBJECT_NOT_FOUND rather than OBJECT_ERASED.
        if (wrapper.IsErased || wrapper.IsEffectivelyErased)
        {
            throw new DomainException("OBJECT_ERASED", "Solid erased.");
        }

        // The exact type comparison rejects subclasses of Solid3d, and the owner test rejects
        // solids nested inside blocks other than the model block.
        if (tx.GetObject(wrapper, OpenMode.ForRead) is not Solid3d solid || solid.GetType() != typeof(Solid3d) || solid.OwnerId != model)
        {
            throw new DomainException("OUT_OF_SCOPE", "Topology requires a top-level native Model Space Solid3d.");
        }

        if (solid.IsNull)
        {
            throw new DomainException("DEGENERATE_GEOMETRY", "Solid is empty.");
        }

        // A direct face query is checked first, so when both queries are direct the edge query is
        // ignored.
        if (args.FaceQuery is { DirectBrep: true } directFaces)
        {
            return Capture(solid, new EntityRef(instance, state.Id, solid.Handle.ToString()), cancellation, null, true, null, null, directFaces, null, null);
        }
        if (args.EdgeQuery is { DirectBrep: true } directEdges)
        {
            // Edges are limited by the face given in BoundaryOfFaceId, and Capture starts with an
            // empty ordinal set.
            return Capture(solid, new EntityRef(instance, state.Id, solid.Handle.ToString()), cancellation, null, false, directEdges.BoundaryOfFaceId, new HashSet<string>(StringComparer.Ordinal), null, directEdges, null);
        }
        // Only direct BREP queries are supported; fail closed rather than
        // inventing labels.
        if (args.FaceQuery is not null || args.EdgeQuery is not null)
        {
            return new { entity = new EntityRef(instance, state.Id, solid.Handle.ToString()) };
        }
        // With no query at all, Capture runs with its face flag set and no filters.
        return Capture(solid, new EntityRef(instance, state.Id, solid.Handle.ToString()), cancellation, null, true, null, null, null, null, null);
    }

    // Serialize the read result and attach the native face/edge snapshots as
    // additional fields.
    internal static object AttachNativeFaces(object topology, ObjectId id, DocumentState state, string instance, CancellationToken cancellation, bool faces, bool edges)
    {
        // Round-tripping through Wire.Json yields a mutable JsonObject whose field names follow
        // the wire naming, so sibling fields can be added to it.
        var node = JsonNode.Parse(JsonSerializer.Serialize(topology, Wire.Json))!.AsObject();
        if (faces)
        {
            node["native_model_faces"] = JsonSerializer.SerializeToNode(ModelFaceReader.Capture(id, state, instance, cancellation, null, null), Wire.Json)!;
        }
        if (edges)
        {
            node["native_model_edges"] = JsonSerializer.SerializeToNode(ModelEdgeReader.Capture(id, state, instance, cancellation, null), Wire.Json)!;
        }
        return node;
    }

    /// <summary>
    /// A planar face is labelled "plane" without probing the surface; a surface that is not
    /// cylindrical gets null.
    /// </summary>
    private static string? IdentifySurface(Teigha.Geometry.Surface surface, bool planar, bool requireClassification)
    {
        if (planar)
        {
            return "plane";
        }

        try
        {
            return surface is Cylinder || (surface is ExternalBoundedSurface bounded && bounded.IsCylinder) ? "circular_cylinder" : null;
        }
        catch (Teigha.Runtime.Exception exception)
        {
            if (requireClassification)
            {
                // Escalate with a stable code; never serialize raw ARX/RX details.
                throw new DomainException("NATIVE_SURFACE_UNAVAILABLE", "A face could not be classified while resolving this direct selection.", false,
                    new { native_status = exception.ErrorStatus.ToString() });
            }
            // When classification is optional, a native failure downgrades to an unlabelled
            // surface.
            return null;
        }
    }

    /// <summary>
    /// Any NaN or infinity aborts the whole read instead of being emitted.
    /// </summary>
    private static double Finite(double value)
    {
        if (!double.IsFinite(value))
        {
            throw new DomainException("OBJECT_READ_FAILED", "Non-finite native topology value.");
        }
        return value;
    }

    internal static double[]? VertexPoint(Teigha.BoundaryRepresentation.Vertex vertex)
    {
        // The using block disposes the vertex on every path, including the early null return.
        using (vertex)
        {
            if (vertex == null || vertex.IsNull)
            {
                return null;
            }
            var p = vertex.Point;
            return [Finite(p.X), Finite(p.Y), Finite(p.Z)];
        }
    }

    private sealed record FaceBounds(double[] min, double[] max);

    private sealed record FaceItem(
        string native_id,
        string surface_runtime_type,
        double? area,
        string? area_unavailable_reason,
        FaceBounds bounds,
        bool forward,
        string bounds_kind,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? analytic_surface);
    private sealed record EdgeItem(string native_id, string curve_runtime_type, double[]? start_vertex, double[]? end_vertex, bool forward, ModelEdgeReader.CircleGeometry circle);
}

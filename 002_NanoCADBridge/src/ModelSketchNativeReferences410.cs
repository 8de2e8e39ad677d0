/*
 * Turns caller-supplied edge identifiers into native edge ids on one solid, and serializes the
 * geometry of such an edge as JSON. Resolve captures a fresh edge inventory of the representation
 * and matches each requested id case-insensitively. It rebuilds the native id from the edge's
 * stored marker, checks that the id round-trips to the same string on the same body, then calls
 * Geometry to prove the edge can be read. Geometry checks the id against its parent solid again
 * and reads the native edge geometry, accepting only the line-segment and circular-arc cases. The
 * cancel callback runs between steps so a long batch can stop.
 */
using System.Globalization; using System.Text.Json; using Multicad; using Multicad.Geometry;
using Multicad.Mc3D; using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class ModelSketchNativeReferences410 {
    internal static McObjectId[] Resolve(string[] ids, Mc3dSolid body, Teigha.DatabaseServices.ObjectId representation,
        DocumentState state, string bridge, Action cancel) {
        // An empty request returns at once, without the cost of capturing an edge inventory.
        if (ids.Length == 0) return Array.Empty<McObjectId>();
        var inventory = ModelEdgeReader.Capture(representation, state, bridge, CancellationToken.None, cancel);
        var chosen = new List<McObjectId>();
        foreach (string selected in ids) { cancel();
            // SingleOrDefault also throws if the inventory holds two edges with the same id, so an
            // ambiguous match never binds.
            var edge = inventory.edges.SingleOrDefault(e => e.model_edge_id.Equals(selected, StringComparison.OrdinalIgnoreCase));
            if (edge is null) throw new DomainException("PRECONDITION_FAILED", "The reference must be a current model_edge_id of this same native part.");
            // The marker is stored as text and parsed with the invariant culture; long.Parse
            // throws a format error for non-numeric text rather than a DomainException.
            var id = McObjectId.FromGsMarker(body.ID, long.Parse(edge.marker, CultureInfo.InvariantCulture));
            // Rebuilding from the marker and comparing string forms refuses a stale or foreign id,
            // even when an inventory entry matched by name.
            if (!id.IsEdge || id.ParentId != body.ID || !id.ToString().Equals(selected, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("OBJECT_IDENTITY_MISMATCH", "The current native edge reference does not bind the requested part.");
            // The geometry result is discarded; the call only makes an unreadable or unsupported
            // edge fail here. Duplicate requested ids produce duplicate entries in the result.
            _ = Geometry(id, body.ID, cancel); chosen.Add(id);
        }
        return chosen.ToArray();
    }
    internal static JsonElement Geometry(McObjectId id, McObjectId expectedBody, Action cancel) {
        cancel(); if (id.IsNull || !id.IsEdge || id.ParentId != expectedBody) throw new DomainException("SKETCH_REFERENCE_UNAVAILABLE", "Require a current native edge of the selected part.");
        var body = expectedBody.GetObjectOfType<Mc3dSolid>(); if (body is null ||body.ID != expectedBody) throw new DomainException("SKETCH_REFERENCE_UNAVAILABLE", "The source part is unavailable.");
        using var geom = Service.GetFEVGeometry(id, (FEVGeometryQueryMode)817)
            ?? throw new DomainException("SKETCH_REFERENCE_UNAVAILABLE", "The exact native edge geometry is unavailable.");
        JsonElement element;
        // Only two geometry type codes are handled, one read through LineSeg and one through
        // CircArc; any other type throws.
        if(geom.GeometryType == (EntityGeometryType)256) {
            using var line = geom.LineSeg; element = Wire.Element(SketchGeometryReader.Line(line));
        } else if(geom.GeometryType == (EntityGeometryType)512) {
            using var arc = geom.CircArc; element = Wire.Element(SketchGeometryReader.Arc(arc));
        } else throw new DomainException("SKETCH_REFERENCE_UNAVAILABLE", "This retained sketch reference adapter supports native straight or circular edges.");
        new ModelInventoryBudget(cancel).Add(element); cancel(); return element;
    }
}

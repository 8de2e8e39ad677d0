/*
 * Parses a native Solid3d topology-inspection request. One pass over the JSON object sends
 * edge_query and face_query to their own parsers, reads the two include flags as booleans, and
 * collects bridge, document, revision and handle into a dictionary. The single handle is then
 * turned into a one-element handles array, so the inspect_objects validation can check the whole
 * set. After that, the result must carry bridge, document and revision, and focused queries may
 * not be combined with each other or with the inventory flags.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Validated native Solid3d topology-inspection request.</summary>
public static class SolidTopologyValidation
{
    public static Arguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object)
            throw new DomainException("INVALID_ARGUMENT", "Expected object.");
        // Holds only the four passthrough keys. TryAdd returning false is what rejects a repeated
        // one.
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        ModelFaceQuery? modelFaceQuery = null;
        ModelEdgeQuery? modelEdgeQuery = null;
        var includeFaces = false;
        var includeEdges = false;
        // These seen-flags catch a repeated flag even when both copies are false, which the stored
        // value alone could not reveal.
        var sawFaces = false;
        var sawEdges = false;
        foreach (var property in input.EnumerateObject())
        {
            if (property.Name == "edge_query")
            {
                if (modelEdgeQuery is not null)
                    throw new DomainException("INVALID_ARGUMENT", "Duplicate edge_query.");
                modelEdgeQuery = ModelEdgeQuery.Parse(property.Value);
            }
            else if (property.Name == "face_query")
            {
                if (modelFaceQuery is not null)
                    throw new DomainException("INVALID_ARGUMENT", "Duplicate face_query.");
                modelFaceQuery = ModelFaceQuery.Parse(property.Value);
            }
            else if (property.Name == "include_native_model_edges")
            {
                // Only JSON true or false passes here; a string "true" or a number is rejected.
                if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || sawEdges)
                    throw new DomainException("INVALID_ARGUMENT", "include_native_model_edges must be boolean and unique.");
                includeEdges = property.Value.GetBoolean();
                sawEdges = true;
            }
            else if (property.Name == "include_native_model_faces")
            {
                if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || sawFaces)
                    throw new DomainException("INVALID_ARGUMENT", "include_native_model_faces must be boolean and unique.");
                includeFaces = property.Value.GetBoolean();
                sawFaces = true;
            }
            else if (property.Name is not ("bridge_instance_id" or "document_id" or "expected_revision" or "handle") || !values.TryAdd(property.Name, property.Value))
                throw new DomainException("INVALID_ARGUMENT", "Unknown or duplicate topology argument: " + property.Name);
        }
        // A bounded child-pick locator is meaningful only for one native Solid3d.
        // Require the exact required handle and reuse object validation for revision.
        if (!values.Remove("handle", out var handle) || handle.ValueKind != JsonValueKind.String)
            throw new DomainException("INVALID_ARGUMENT", "A native Solid3d handle is required.");
        // For example, "handle":"2A" becomes "handles":["2A"]. A non-string handle has already
        // been rejected above, so GetString cannot return null here.
        values.Add("handles", Wire.Element(new[] { handle.GetString()! }));
        // The rebuilt object is validated as if it were an inspect_objects call. The
        // explicit-identity check that follows is stricter than that call alone.
        var parsed = Validation.Parse("inspect_objects", Wire.Element(values));
        if (parsed.BridgeId is null || parsed.DocumentId is null || parsed.ExpectedRevision is null)
            throw new DomainException("INVALID_ARGUMENT", "Topology inspection requires explicit bridge/document/revision.");
        // A bounded query and an inventory request name different snapshots. Reject
        // the ambiguous combination instead of spending both independent budgets.
        if (((modelFaceQuery is not null || modelEdgeQuery is not null) && (includeFaces || includeEdges)) ||
            (modelFaceQuery is not null && modelEdgeQuery is not null))
            throw new DomainException("INVALID_ARGUMENT", "Choose one focused topology query or a full native inventory.");
        // Copies the parsed arguments and sets the four topology fields. A flag that was never
        // given stays false, and a query that was never given stays null.
        return parsed with
        {
            IncludeNativeModelFaces = includeFaces,
            IncludeNativeModelEdges = includeEdges,
            FaceQuery = modelFaceQuery,
            EdgeQuery = modelEdgeQuery
        };
    }
}

/*
 * Validates the minimal point cloud read context: only bridge_instance_id, document_id,
 * expected_revision and handle, each at most once, with handle a string.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class PointCloudReadValidation
{
    public static Arguments Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw new DomainException("INVALID_ARGUMENT", "Expected a point cloud context object.", false);
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in input.EnumerateObject())
            if (field.Name is not ("bridge_instance_id" or "document_id" or "expected_revision" or "handle") || !fields.TryAdd(field.Name, field.Value))
                throw new DomainException("INVALID_ARGUMENT", "Unknown or duplicate cloud argument: " + field.Name, false);
        if (!fields.Remove("handle", out var handle) || handle.ValueKind != JsonValueKind.String)
            throw new DomainException("INVALID_ARGUMENT", "One existing point cloud insertion handle is required.", false);
        // The single handle becomes a one-element handles array so the shared inspect_objects
        // validation checks it.
        fields.Add("handles", Wire.Element(new[] { handle.GetString() }));
        var parsed = Validation.Parse("inspect_objects", Wire.Element(fields));
        // The shared parser's result is refused unless bridge, document and revision all came back
        // non-null.
        return parsed.BridgeId is null || parsed.DocumentId is null || parsed.ExpectedRevision is null
            ? throw new DomainException("INVALID_ARGUMENT", "Point cloud read requires explicit bridge/document/revision.", false)
            : parsed;
    }
}

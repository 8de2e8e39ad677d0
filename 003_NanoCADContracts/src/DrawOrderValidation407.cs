/*
 * Turns one set_draw_order edit item from JSON into a SetDrawOrder407 record, and checks that a
 * batch of edits does not mix draw-order changes with other edits. Parse receives the moved
 * handles from its caller rather than reading them from the item. The item may use only four field
 * names. Its position decides whether relative_to is required or forbidden. Batch runs over the
 * whole list of edits.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record SetDrawOrder407(
    string[] Targets, string Position, string? RelativeTo = null) : EditSpec("set_draw_order", Targets);

public static class DrawOrderValidation407
{
    public static EditSpec Parse(JsonElement item, string path, string[] handles)
    {
        // Reads a field that must be present and hold a JSON string; otherwise it throws with the
        // message prefixed by "{path}.{key}".
        string String(string key) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new DomainException("INVALID_ARGUMENT", $"{path}.{key}: Expected a string.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // EnumerateObject can yield the same name twice, so the ordinal set catches repeated keys.
        // "operation" and "handles" are allowed as names but are not read here.
        foreach (var property in item.EnumerateObject())
            if (!seen.Add(property.Name) || property.Name is not ("operation" or "handles" or "position" or "relative_to"))
                throw new DomainException("INVALID_ARGUMENT", $"{path}.{property.Name}: Unknown or duplicate field.");
        var position = String("position");
        if (position is not ("top" or "bottom" or "above" or "below"))
            throw new DomainException("INVALID_ARGUMENT", $"{path}.position: Use top, bottom, above or below.");
        string? relative = null;
        if (position is "above" or "below")
        {
            // relative_to is normalized before the ordinal comparison against the moved handles,
            // so an entity cannot be ordered relative to itself.
            relative = Validation.NormalizeHandle(String("relative_to"));
            if (handles.Contains(relative, StringComparer.Ordinal))
                throw new DomainException("INVALID_ARGUMENT", $"{path}.relative_to: Relative entity must differ from every moved entity.");
        }
        else if (item.TryGetProperty("relative_to", out _))
        {
            throw new DomainException("INVALID_ARGUMENT", $"{path}.relative_to: Only above/below uses a relative entity.");
        }
        return new SetDrawOrder407(handles, position, relative);
    }

    /// <summary>Reject geometry/content edits mixed with drawing-order changes in one batch.</summary>
    public static void Batch(IReadOnlyCollection<EditSpec> edits)
    {
        // The batch must be all draw-order edits or contain none of them. An empty batch passes,
        // and one order edit alongside one geometry edit throws.
        if (edits.Any(edit => edit is SetDrawOrder407) && edits.Any(edit => edit is not SetDrawOrder407))
            throw new DomainException("INVALID_OPERATION_ORDER",
                "Drawing-order changes use a batch of set_draw_order operations; apply geometry/content changes first, then order the resulting actual handles.");
    }
}

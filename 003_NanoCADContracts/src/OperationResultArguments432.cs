/*
 * Parses operation.result arguments from a JSON object into an immutable record. It first collects
 * the members into an ordinal dictionary that accepts only six names, each once. Local functions
 * then read from that dictionary and apply the visible defaults: mode "result", wait_ms 2000 and
 * page_size 100. A cursor is accepted only with mode references or warnings.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Exactly parsed, allow-list-starting operation.result arguments.</summary>
public sealed record OperationResultArguments432(string BridgeId, string OperationId,
    int WaitMs, string Mode, string? Cursor, int PageSize)
{
    /// <summary>Parses a JSON object with visible defaults and no duplicate member.</summary>
    public static OperationResultArguments432 Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw Invalid("Arguments must be an object.");
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject())
        {
            // The "is not" pattern is the allow-list, and TryAdd fails on a repeated name, so both
            // cases raise the same error.
            if ((property.Name is not ("bridge_instance_id" or "operation_id" or "wait_ms" or "mode"
                    or "cursor" or "page_size")) || !fields.TryAdd(property.Name, property.Value))
            {
                throw Invalid("Unknown or duplicate argument: " + property.Name);
            }
        }

        // Each id must be exactly in "D" form and not Guid.Empty. It is returned re-formatted, so
        // an uppercase id comes back lowercase.
        var bridge = RequiredGuid("bridge_instance_id"); var operation = RequiredGuid("operation_id");
        var mode = Text("mode", 16, "result"); if (mode is not ("result" or "references" or "warnings")) throw Invalid("mode must be result, references or warnings.");
        var cursor = fields.ContainsKey("cursor") ? Text("cursor", 2048) : null;
        // A page cursor belongs to the references or warnings listings, so pairing one with the
        // result mode is refused.
        if (cursor is not null && mode == "result") throw Invalid("Use mode references or warnings with its corresponding page cursor.");
        // wait_ms must lie between 0 and 6000. page_size has no upper limit beyond int.MaxValue
        // and must be at least 1.
        return new OperationResultArguments432(bridge, operation,
            Int("wait_ms", 2000, 0, 6000), mode, cursor, Int("page_size", 100, 1, int.MaxValue));

        string Text(string name, int maximum, string? fallback = null)
        {
            if (!fields.TryGetValue(name, out var value))
            {
                return fallback ?? throw Invalid(name + " is required.");
            }

            // Non-string, empty and over-long values are rejected, as is any value with a control
            // character, so a cursor over 2048 characters fails.
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return text is { Length: > 0 } && text.Length <= maximum && !text.Any(char.IsControl)
                ? text : throw Invalid(name + " must be a bounded nonempty string.");
        }

        string RequiredGuid(string name)
        { var text = Text(name, 36); return Guid.TryParseExact(text, "D", out var guid) && guid != Guid.Empty ? guid.ToString("D") : throw Invalid(name + " must be a nonempty UUID."); }

        int Int(string name, int fallback, int minimum, int maximum)
        {
            if (!fields.TryGetValue(name, out var value)) return fallback;
            // TryGetInt32 fails for 1.5 or 3000000000, so these give the range error, not a
            // truncated value.
            return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) && parsed >= minimum && parsed <= maximum
                ? parsed : throw Invalid($"{name} must be an Int32 integer from {minimum} to {maximum}.");
        }
    }

    private static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message, false, null);
}

public sealed record OperationReference432(EntityRef @ref, string role, string provenance);
public sealed record OperationReferencesPage432(
    OperationReference432[] items, long total_count, int returned_count, bool complete, string? next_cursor);

using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Creates input errors and completes lower-level input errors with a structured path and rule.
/// </summary>
public static class InputError
{
    /// <summary>
    /// allowed is left out of the JSON when null, so completed issues serialize as path and rule
    /// only.
    /// </summary>
    private sealed record InputIssue(string path, string rule, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? allowed);

    public static DomainException Create(string path, string rule, object? allowed = null, string code = "INVALID_ARGUMENT")
        => new(code, $"{path}: {rule}", false, new InputIssue(path, rule, allowed));

    /// <summary>
    /// Returns unchanged unless code starts with INVALID_ or equals UNSUPPORTED_UNITS,
    /// details match {path:string}, and details has no other members.
    /// Otherwise sets details={path,rule,allowed omitted}, where rule is the message with one
    /// matching "path: " prefix removed; all other fields are kept.
    /// </summary>
    public static DomainError Complete(DomainError error)
    {
        // Only input-style codes are rewritten; every other error passes through unchanged.
        if (error.details is null
            || (!error.code.StartsWith("INVALID_", StringComparison.Ordinal) && error.code != "UNSUPPORTED_UNITS"))
        {
            return error;
        }

        // Details that are not already a JsonElement are converted first so the shape checks below
        // apply to any object.
        var details = error.details as JsonElement? ?? Wire.Element(error.details);
        // Only a bare {path} object is upgraded; richer details are kept as they are.
        if (details.ValueKind != JsonValueKind.Object
            || details.EnumerateObject().Count() != 1
            || !details.TryGetProperty("path", out var path)
            || path.ValueKind != JsonValueKind.String)
        {
            return error;
        }

        var pathText = path.GetString()!;
        var prefix = pathText + ": ";
        // For path "$.x" and message "$.x: bad", the rule becomes "bad"; a message without that
        // prefix is kept whole.
        return error with { details = new InputIssue(pathText, error.message.StartsWith(prefix, StringComparison.Ordinal) ? error.message[prefix.Length..] : error.message, null) };
    }
}

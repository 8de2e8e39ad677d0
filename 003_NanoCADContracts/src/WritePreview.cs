/*
 * Checks that a preview request is an object with exactly operation and arguments, naming an
 * operation in Wire.WriteOperations. It then hands the arguments to WriteValidation.Parse for that
 * operation. WritePreviewResult carries the outcome.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Arguments for previewing one write operation.
/// </summary>
public sealed record WritePreviewRequest(string operation, JsonElement arguments)
{
    public const string Route = "validate_write";

    /// <summary>
    /// Parses request, accepts operation ∈ Wire.WriteOperations, parses arguments.
    /// </summary>
    public static IOperationArguments Parse(JsonElement input)
    {
        // Exactly two members are required, so an extra member fails even when both expected ones
        // are present and valid.
        if (input.ValueKind != JsonValueKind.Object
            || input.EnumerateObject().Count() != 2
            || !input.TryGetProperty("operation", out var operation)
            || operation.ValueKind != JsonValueKind.String
            || !input.TryGetProperty("arguments", out var arguments)
            || !Wire.WriteOperations.Contains(operation.GetString()!))
        {
            // Reported at the root path $ because the request's shape is wrong, with the default
            // INVALID_ARGUMENT code.
            throw InputError.Create("$", "Expected a write operation and its arguments.");
        }

        return WriteValidation.Parse(operation.GetString()!, arguments);
    }
}

public sealed record WritePreviewResult(string operation, string status, bool document_changed, string validation_scope, object? predicted_effects = null);

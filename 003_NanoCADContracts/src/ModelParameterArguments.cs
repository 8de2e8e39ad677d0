using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Typed arguments for an inspectable Model Space dimension write.
/// Server callers supply <c>ExpectedExpression</c> from their own strict read; the
/// CLI supplies it only after reading the exact current dimension revision.
/// </summary>
public sealed record ModelParameterArguments(
    string BridgeId,
    string DocumentId,
    string ExpectedRevision,
    string OperationId,
    string Units,
    string Handle,
    string VariableId,
    string ExpectedExpression,
    double Value,
    string? RequestedExpression = null,
    bool Propagate = false,
    string[]? ScopeHandles = null) : IWriteArguments
{
    public string Operation => "set_model_parameter";

    /// <summary>Value supplied to the bridge. Old two-field callers use the R round-trip invariant.</summary>
    public string Expression => RequestedExpression ?? Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Supplying any one of a requested expression, propagation or scope handles selects the
    /// expression plan; leaving all three at their defaults keeps the plain value write.
    /// </summary>
    public bool UsesExpressionPlan => RequestedExpression is not null || Propagate || ScopeHandles is not null;

    /// <summary>Optional client-local proof set. Server write paths read it at the approved base.</summary>
    public string[]? ObserveDimensionHandles { get; init; }

    public string Fingerprint()
    {
        // Member order here sets the JSON field order, so reordering or renaming a member changes
        // every fingerprint. OperationId is not hashed, so requests differing only in it match.
        var legacy = new { Operation, BridgeId, DocumentId, ExpectedRevision, Units, Handle, VariableId, ExpectedExpression, Value, RequestedExpression, Propagate, ScopeHandles };
        // The proof set is omitted until supplied, preserving the earlier digest for old callers.
        var digest = ObserveDimensionHandles is null
            ? JsonSerializer.SerializeToUtf8Bytes(legacy, Wire.Json)
            : JsonSerializer.SerializeToUtf8Bytes(new { legacy, ObserveDimensionHandles }, Wire.Json);
        // Uppercase hex of the 32-byte hash, always 64 characters.
        return Convert.ToHexString(SHA256.HashData(digest));
    }
}

/*
 * Packages a create-entities write request and derives an uppercase hex SHA-256 fingerprint from
 * its JSON form, covering every field except OperationId.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record CreateArguments(
    string BridgeId,
    string DocumentId,
    string ExpectedRevision,
    string OperationId,
    string Units,
    EntitySpec[] Entities) : IWriteArguments
{
    public string Operation => "create_entities";
    public string TargetSpace { get; init; } = "model";

    /// <summary>
    /// Casting entities to object makes the serializer write each runtime subtype's own properties,
    /// so radius or vertex changes alter the hash.
    /// </summary>
    public string Fingerprint() => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Operation,
            BridgeId,
            DocumentId,
            ExpectedRevision,
            Units,
            TargetSpace,
            Entities = Entities.Cast<object>().ToArray()
        }, Wire.Json)));
}

/*
 * Defines the wire contract for a modify-entities request and records that report copied and
 * contour-generated entities. ModifyArguments serializes with snake_case names and hashes its
 * request fields, excluding OperationId, into a SHA-256 fingerprint.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts
{
    public sealed record ModifyArguments(
        [property: JsonPropertyName("bridge_id")] string BridgeId,
        [property: JsonPropertyName("document_id")] string DocumentId,
        [property: JsonPropertyName("expected_revision")] string ExpectedRevision,
        [property: JsonPropertyName("operation_id")] string OperationId,
        [property: JsonPropertyName("units")] string Units,
        [property: JsonPropertyName("operations")] EditSpec[] Operations) : IWriteArguments, IOperationArguments
    {
        /// <summary>
        /// Being fixed and serialized, the operation name is always part of the hash.
        /// </summary>
        [JsonPropertyName("operation")]
        public string Operation => "modify_entities";

        [JsonPropertyName("target_space")]
        public string TargetSpace { get; init; } = "model";

        public string Fingerprint()
        {
            // OperationId is left out, so requests differing only by it share a fingerprint;
            // casting to object makes the serializer write each element's runtime type.
            var subset = new
            {
                operation = Operation,
                bridge_id = BridgeId,
                document_id = DocumentId,
                expected_revision = ExpectedRevision,
                units = Units,
                target_space = TargetSpace,
                operations = Operations.Cast<object>().ToArray()
            };

            // The hash depends on the Wire.Json options and this property order, so reordering
            // changes fingerprints.
            var data = JsonSerializer.SerializeToUtf8Bytes(subset, Wire.Json);
            var hash = SHA256.HashData(data);
            // Yields 64 uppercase hex characters from the 32-byte digest.
            return Convert.ToHexString(hash);
        }
    }

    public sealed record CopyMapping(
        [property: JsonPropertyName("operation_index")] int operation_index,
        [property: JsonPropertyName("source")] EntityRef source,
        [property: JsonPropertyName("created")] EntityRef created);

    public sealed record ContourMapping(
        [property: JsonPropertyName("operation_index")] int operation_index,
        [property: JsonPropertyName("operation")] string operation,
        [property: JsonPropertyName("source")] EntityRef source,
        [property: JsonPropertyName("generated")] EntityRef[] generated,
        [property: JsonPropertyName("source_erased")] bool source_erased);
}

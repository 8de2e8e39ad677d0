/*
 * Builds a bounded JSON diagnostic describing a Table field's owner path, its native bindings, its
 * readable definition and any owner mismatch. Each value is serialized with the shared wire
 * options. Values over a size threshold are replaced by a placeholder carrying their byte count
 * and SHA-256. Sequences are sampled within a byte budget while an ordered digest still covers
 * every element. If the assembled object exceeds 8 KiB, it is rebuilt with summarized sequences
 * and the definition omitted. If it is still too large, an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
namespace NanoCADBridge
{
    internal static class CadTableFormulaOwnershipDiagnostics360
    {
        /// <summary>
        /// Ceiling on the serialized size of the whole diagnostic object returned by Create.
        /// </summary>
        internal const int DetailsByteBudget = 8 * 1024;
        private static byte[] Bytes(object value) =>
            JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
        /// <summary>
        /// The placeholder keeps the exact serialized length and an uppercase hex SHA-256 of the
        /// dropped bytes, so the value can still be matched against its full form.
        /// </summary>
        private static JsonElement Omitted(byte[] bytes, string reason) => Wire.Element(
            new
            {
                omitted = true,
                reason,
                serialized_bytes = (long)bytes.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes))
            });
        /// <summary>
        /// Returns the value unchanged when its serialized form fits the budget, otherwise the hash
        /// placeholder with the given reason.
        /// </summary>
        private static JsonElement Item(object value, int budget, string reason)
        {
            var bytes = Bytes(value);
            return bytes.Length <= budget ? Wire.Element(value) : Omitted(bytes, reason);
        }
        /// <summary>
        /// Consumes the sequence once, in order, calling cancel before each element.
        /// </summary>
        private static Sequence Observe(
            IEnumerable<object> values,
            Action cancel,
            int sampleBudget = 1_536)
        {
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var sample = new List<JsonElement>();
            long count = 0, omitted = 0, compacted = 0, written = 0;
            // Starts at 2, and each kept item adds its length plus 1, so the budget covers the
            // enclosing array brackets and a separator per element.
            int sampleBytes = 2;
            JsonElement? last = null;
            foreach (var value in values)
            {
                cancel();
                var bytes = Bytes(value);
                // The newline after each element separates elements in the digest, so different
                // splits of the same bytes give different hashes.
                digest.AppendData(bytes);
                digest.AppendData(new[] { (byte)'\n' });
                count++;
                written += bytes.Length + 1;
                // Elements over 512 serialized bytes are kept in the sample only as a placeholder
                // and counted as compacted. The digest above still hashes their full bytes.
                var item = bytes.Length <= 512
                    ? Wire.Element(value)
                    : Omitted(bytes, "large_diagnostic_observation_omitted");
                if (bytes.Length > 512) compacted++;
                var itemBytes = Bytes(item).Length + 1;
                last = item;
                // Once one element fails to fit, later ones can still be sampled if they are small
                // enough, so the sample need not be a prefix.
                if (sampleBytes + itemBytes <= sampleBudget) { sample.Add(item); sampleBytes += itemBytes; }
                else omitted++;
            }
            // The final element is reported separately only when something was left out of the
            // sample. The result is complete only if nothing was omitted or compacted.
            return new(sample.ToArray(), omitted > 0 ? last : null, count, omitted,
                compacted, written, omitted == 0 && compacted == 0,
                Convert.ToHexString(digest.GetHashAndReset()));
        }
        /// <summary>
        /// Drops every sample and counts all observed elements as omitted, keeping counts, byte
        /// total and digest. An empty sequence still counts as complete.
        /// </summary>
        private static Sequence Summary(Sequence value) => value with
        {
            sample = Array.Empty<JsonElement>(), last_observation = null,
            omitted_count = value.observed_count, complete = value.observed_count == 0
        };
        internal static JsonElement Create(
            string table, string field, string owner, string? runtimeType,
            IEnumerable<object> path, JsonElement definition, IEnumerable<object> bindings,
            object? mismatch, Action cancel)
        {
            cancel();
            var ownerPath = Observe(path, cancel);
            var nativeBindings = Observe(bindings, cancel);
            var definitionBytes = Bytes(definition);
            var readableField = definitionBytes.Length <= 1_536
                ? definition
                : Omitted(definitionBytes, "large_readable_field_definition_omitted_from_diagnostics");
            // A null mismatch becomes an explicit JSON null rather than an omitted property.
            var mismatchDefinition = mismatch is null
                ? JsonSerializer.SerializeToElement<object?>(null, Wire.Json)
                : Item(mismatch, 1_536, "large_owner_mismatch_diagnostic_omitted");
            // A runtime type whose serialized form exceeds 512 bytes is flagged incomplete,
            // truncated to 128 characters, and accompanied by the hash of its full serialized
            // form.
            string? type = runtimeType; bool typeComplete = runtimeType is null ||
                Bytes(runtimeType).Length <= 512;
            // The local function captures `type`, so the truncation assigned below is already
            // visible when Build first runs.
            JsonElement Build(Sequence ownerPath, Sequence nativeBindings, JsonElement readableField) => Wire.Element(new
            {
                table,
                field,
                owner,
                runtime_type = type,
                type_sample_complete = typeComplete,
                runtime_type_sha256 = typeComplete ? null :
                    Convert.ToHexString(SHA256.HashData(Bytes(runtimeType!))),
                owner_path = ownerPath,
                readable_field_definition = readableField,
                native_bindings = nativeBindings,
                mismatch_definition = mismatchDefinition,
                details_byte_budget = DetailsByteBudget,
                diagnostic_scope =
                    "bounded_read_only_actual_owner_path_and_native_binding; " +
                    "complete_verification_inventory_unchanged; no_rollback_claim"
            });
            if (!typeComplete) type = runtimeType![..Math.Min(128, runtimeType!.Length)];
            var value = Build(ownerPath, nativeBindings, readableField);
            // Fallback pass: for example, a 9,000-byte result is rebuilt from sequence summaries
            // and a definition placeholder, which keep counts and hashes but no samples.
            if (Bytes(value).Length > DetailsByteBudget)
                value = Build(Summary(ownerPath), Summary(nativeBindings),
                    Omitted(definitionBytes,
                        "readable_field_definition_omitted_to_retain_owner_failure_essentials"));
            if (Bytes(value).Length > DetailsByteBudget)
                throw new InvalidOperationException(
                    "Bounded native Table ownership diagnostics exceed their serialized byte budget.");
            return value;
        }
        private sealed record Sequence(
            JsonElement[] sample, JsonElement? last_observation,
            long observed_count, long omitted_count, long compacted_count,
            long observed_serialized_bytes, bool complete, string ordered_sha256);
    }
}

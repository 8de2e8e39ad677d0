/*
 * Builds a size-limited diagnostic record for a failed lifecycle step. It keeps byte counts and
 * SHA-256 hashes of the full message, observed values and verification data, but includes only
 * bounded prefixes and samples of them. Text is cut to whole-rune prefixes that fit a JSON byte
 * limit, and the observed list is cut to a leading sample. Verification larger than 4096 bytes is
 * replaced by a partial field list, and if the whole record still exceeds 8192 bytes the detail is
 * dropped with a reason.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A bounded, observation-only window on the actual positioned lifecycle receipt construction.</summary>
internal static class ModelSketchLifecycleDiagnostics362
{
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Returns the longest whole-rune prefix whose JSON string encoding under Wire.Json, quotes and
    /// escapes included, fits maximumBytes. For example, "abc" with limit 4 keeps "ab", because
    /// "\"ab\"" is 4 bytes and "\"abc\"" is 5. Each step reserializes the prefix, so the cost grows
    /// with the square of the kept length.
    /// </summary>
    private static string Prefix(string value, int maximumBytes)
    {
        var result = new StringBuilder();
        foreach (Rune rune in value.EnumerateRunes())
        {
            if (JsonSerializer.SerializeToUtf8Bytes(result.ToString() + rune, Wire.Json).Length > maximumBytes) break;
            result.Append(rune.ToString());
        }
        return result.ToString();
    }

    internal static object Capture(string cause, string stage, string message, string body, string sketch,
        string profile, string feature, string?[] observed, object verification, string? cleanup)
    {
        byte[] messageBytes = JsonSerializer.SerializeToUtf8Bytes(message, Wire.Json);
        // message_omitted_characters is counted in UTF-16 chars, not runes or bytes.
        string reportedMessage = Prefix(message, 1024);
        byte[] projectionBytes = JsonSerializer.SerializeToUtf8Bytes(observed, Wire.Json);
        // bytes starts at 2 for the array brackets, and each value adds its size plus 1 for a
        // comma. The first value that does not fit ends the sample, so the sample is always a
        // leading run.
        var sample = new List<string?>(); int bytes = 2;
        foreach (string? value in observed)
        {
            int needed = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length + 1;
            if (bytes + needed > 2048) break;
            bytes += needed; sample.Add(value);
        }
        JsonElement verificationElement = JsonSerializer.SerializeToElement(verification, Wire.Json);
        byte[] innerBytes = JsonSerializer.SerializeToUtf8Bytes(verificationElement, Wire.Json);
        object detail = verificationElement;
        // Result reads detail when it is called, so it sees the bounded replacement below. The
        // hashes and byte counts always describe the full verification.
        object Result(bool includeDetail) => new
        {
            cause = Prefix(cause, 512), stage = Prefix(stage, 512), message = reportedMessage,
            message_bytes = messageBytes.Length, message_sha256 = Hash(messageBytes),
            message_omitted_characters = message.Length - reportedMessage.Length, body, sketch, profile,
            feature, observed_count = observed.Length, observed_sha256 = Hash(projectionBytes), observed_sample = sample.ToArray(),
            observed_omitted = observed.Length - sample.Count,
            verification = includeDetail ? detail : null, verification_sha256 = Hash(innerBytes), verification_bytes = innerBytes.Length,
            verification_omitted_reason = includeDetail ? null : "captured_details_exceed_complete_unknown_receipt_byte_budget",
            cleanup = cleanup is null ? null : Prefix(cleanup, 512)
        };
        // Unlike the sample, fields that do not fit are skipped, and later smaller ones can still
        // be taken. A non-object verification yields an empty field list with zero omitted.
        if (innerBytes.Length > 4096)
        {
            var captured = new List<object?>(); bytes = 2; int totalFields = 0;
            if (verificationElement.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in verificationElement.EnumerateObject())
                {
                    totalFields++;
                    var pair = new { name = property.Name, value = property.Value };
                    int needed = JsonSerializer.SerializeToUtf8Bytes(pair, Wire.Json).Length + 1;
                    if (bytes + needed <= 3072) { bytes += needed; captured.Add(pair); }
                }
            detail = new { kind = "bounded_captured_verification_fields", verification_bytes = innerBytes.Length,
                verification_sha256 = Hash(innerBytes), fields = captured, omitted_fields = totalFields - captured.Count, truncated = false };
        }
        // The record is serialized once to measure it. When it is over 8192 bytes, it is rebuilt
        // with verification null and an omission reason.
        object evidence = Result(true);
        return JsonSerializer.SerializeToUtf8Bytes(evidence, Wire.Json).Length <= 8192
            ? evidence : Result(false);
    }
}

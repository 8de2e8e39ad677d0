/*
 * Recursively compares expected and actual JSON metadata and returns only the first mismatch, or
 * null when the two trees match exactly. Each mismatch carries a path built from "$" plus
 * "/"-separated segments, a reason code, and a bounded observation of both sides. Checks run in a
 * fixed order: value kind first, then each expected object property in enumeration order, then
 * extra actual properties, then array elements over the shared prefix before array length, and
 * finally scalar values. Each observation records the value kind, serialized UTF-8 byte count and
 * SHA-256 hex, and embeds the value itself only when it fits the byte budget.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Bounded actual observation for a differing block metadata value.</summary>
public sealed record LibraryBlockObservedValue(
    string kind,
    int json_utf8_bytes,
    string json_sha256,
    bool value_included,
    JsonElement? value);

/// <summary>First recursive metadata mismatch with decoded actual values.</summary>
public sealed record LibraryBlockMetadataDifference(
    string path,
    string reason,
    LibraryBlockObservedValue expected,
    LibraryBlockObservedValue actual);

/// <summary>Recursive strict actual/expected block metadata comparison.</summary>
public static class LibraryBlockMetadataComparison
{
    /// <summary>
    /// Inclusive limit: a value serializing to exactly 2048 bytes is still embedded, while 2049
    /// bytes keeps only its size and hash.
    /// </summary>
    private const int ValueByteBudget = 2048;

    private static string Field(string path, string name)
    {
        // "~" must be escaped before "/" so the "~1" produced for a slash is not re-escaped; for
        // example, a name "a/b~c" under "$" becomes "$/a~1b~0c".
        return path + "/" + name.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    }

    private static LibraryBlockObservedValue Observe(JsonElement? value)
    {
        // An absent side reports kind "missing" with zero bytes, no hash and no value.
        if (value is null)
            return new("missing", 0, null, false, null);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value.Value, Wire.Json);
        var included = bytes.Length <= ValueByteBudget;
        // Clone detaches the embedded element from its parent JsonDocument so the observation
        // stays usable after that document is disposed.
        return new(value.Value.ValueKind.ToString(), bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), included, included ? value.Value.Clone() : null);
    }

    public static LibraryBlockMetadataDifference? FirstDifference(JsonElement expected, JsonElement actual) =>
        Compare(expected, actual, "$");

    internal static LibraryBlockMetadataDifference Difference(string path, string reason, JsonElement? left, JsonElement? right) =>
        new(path, reason, Observe(left), Observe(right));

    /// <summary>
    /// Left is the expected value and right is the actual value, as the reason codes and the
    /// Difference argument order show.
    /// </summary>
    internal static LibraryBlockMetadataDifference? Compare(JsonElement left, JsonElement right, string path)
    {
        if (left.ValueKind != right.ValueKind)
            return Difference(path, "value_kind", left, right);
        if (left.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in left.EnumerateObject())
            {
                var childPath = Field(path, property.Name);
                if (!right.TryGetProperty(property.Name, out var rightChild))
                    return Difference(childPath, "missing_actual_property", property.Value, null);
                if (Compare(property.Value, rightChild, childPath) is { } child)
                    return child;
            }
            // Runs only after every expected property matched, so an extra actual property is
            // reported only when nothing earlier differs.
            foreach (var property in right.EnumerateObject())
                if (!left.TryGetProperty(property.Name, out _))
                    return Difference(Field(path, property.Name), "extra_actual_property", null, property.Value);
            return null;
        }
        if (left.ValueKind == JsonValueKind.Array)
        {
            // The shared prefix is compared first, so [1,2,3] against [1,5] reports "value" at
            // "$/1" rather than "array_length" at "$".
            var length = Math.Min(left.GetArrayLength(), right.GetArrayLength());
            for (var index = 0; index < length; index++)
                if (Compare(left[index], right[index], path + "/" + index.ToString(CultureInfo.InvariantCulture)) is { } child)
                    return child;
            return left.GetArrayLength() == right.GetArrayLength() ? null : Difference(path, "array_length", left, right);
        }
        var equal = left.ValueKind == JsonValueKind.String
            ? string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal)
            : string.Equals(left.GetRawText(), right.GetRawText(), StringComparison.Ordinal);
        return equal ? null : Difference(path, "value", left, right);
    }
}

/*
 * Checks and rebuilds the creation-time application data that a native block insert adds to a
 * reference's XData, which is a JSON array of DXF code/value records. ParseAdded finds the one
 * block whose 1001 record names the application and requires exactly one 1001 and two 1071
 * records. It then packs the two words into a 64-bit value, and ReadAdded also requires that value
 * to equal a nonzero native getter result. ExpectedXData splices the retained raw records into the
 * mapped source XData at the recorded index, producing the array a later comparison expects. Every
 * failed check throws DomainException with code NATIVE_BLOCK_LIBRARY_MISMATCH.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// The value field is excluded from JSON, so only the two words and raw_records carry it on the
/// wire; index is the array position of the 1001 record.
/// </summary>
public sealed record LibraryBlockCreationStamp(string application, int index, int low_word, int high_word,
    [property: JsonIgnore] long value, JsonElement raw_records);

public static class LibraryBlockCreationTime
{
    public const string Application = "mc3dCrTime";

    static void Need(bool condition, string message)
    {
        if (!condition) throw new DomainException("NATIVE_BLOCK_LIBRARY_MISMATCH", message);
    }

    static bool Code(JsonElement record, int value) =>
        record.ValueKind == JsonValueKind.Object && record.TryGetProperty("code", out var code)
            && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var actual) && actual == value;

    /// <summary>
    /// The match is case-insensitive, and any non-array input, including Null, yields false.
    /// </summary>
    public static bool ContainsApplication(JsonElement xdata) =>
        xdata.ValueKind == JsonValueKind.Array && xdata.EnumerateArray().Any(record =>
            Code(record, 1001) && record.TryGetProperty("value", out var value)
            && value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), Application, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The record must be an object with exactly two properties, the code and a value.
    /// </summary>
    static bool Shape(JsonElement record, int code) =>
        Code(record, code) && record.EnumerateObject().Count() == 2 && record.TryGetProperty("value", out _);

    /// <summary>Observe only a reference's creation-time data added by the exact native insert chain;
    /// source application data stays subject to exact-preservation verification.</summary>
    public static LibraryBlockCreationStamp ParseAdded(JsonElement sourceXdata, JsonElement actualXdata)
    {
        Need(sourceXdata.ValueKind is JsonValueKind.Array or JsonValueKind.Null, "The original source XData observation is unavailable.");
        Need(!ContainsApplication(sourceXdata), "Existing source creation-time application data remains subject to exact preservation; it is not a newly added field.");
        Need(actualXdata.ValueKind == JsonValueKind.Array, "The added native creation-time data is unavailable.");
        int start = -1;
        // The whole array is scanned rather than stopping at the first match, so a second block
        // with the same name is rejected.
        for (int i = 0; i < actualXdata.GetArrayLength(); i++)
        {
            var record = actualXdata[i];
            if (Code(record, 1001) && record.TryGetProperty("value", out var name)
                && name.ValueKind == JsonValueKind.String && string.Equals(name.GetString(), Application, StringComparison.OrdinalIgnoreCase))
            {
                Need(start < 0, "The destination contains repeated creation-time application blocks.");
                start = i;
            }
        }
        Need(start >= 0 && start + 2 < actualXdata.GetArrayLength(), "A complete added creation-time application block is unavailable.");
        var appCode = actualXdata[start];
        var low = actualXdata[start + 1];
        var high = actualXdata[start + 2];
        // The name match here is exact-case, although the search above ignores case.
        Need(Shape(appCode, 1001) && appCode.GetProperty("value").GetString() == Application
            && Shape(low, 1071) && Shape(high, 1071), "The native creation-time block has a different application, DXF layout or additional fields.");
        // The block must end right after the high word, either at the array end or where another
        // application's 1001 record begins.
        Need(start + 3 == actualXdata.GetArrayLength() || Code(actualXdata[start + 3], 1001),
            "The creation-time application contains additional payload.");
        Need(low.GetProperty("value").ValueKind == JsonValueKind.Number && low.GetProperty("value").TryGetInt32(out _)
            && high.GetProperty("value").ValueKind == JsonValueKind.Number && high.GetProperty("value").TryGetInt32(out _),
            "Native creation-time words must be actual signed Int32 DXF1071 values.");
        int lowWord = low.GetProperty("value").GetInt32();
        int highWord = high.GetProperty("value").GetInt32();
        // Casting to uint stops sign extension. For example, highWord 1 and lowWord -1 give
        // 4294967296 + 4294967295 = 8589934591. A negative highWord yields a negative long.
        long value = (long)(uint)highWord << 32 | (uint)lowWord;
        return new LibraryBlockCreationStamp(Application, start, lowWord, highWord, value,
            Wire.Element(new[] { appCode, low, high }));
    }

    public static LibraryBlockCreationStamp ReadAdded(JsonElement sourceXdata, JsonElement actualXdata, long nativeCreationTime)
    {
        var parsed = ParseAdded(sourceXdata, actualXdata);
        // A zero getter result is refused even if both words are zero.
        Need(nativeCreationTime != 0 && parsed.value == nativeCreationTime,
            "The added words do not match an implemented native block-reference creation-time getter.");
        return parsed;
    }

    /// <summary>Insert the exact witness immediately before the unchanged source application boundary.
    /// Reconstruct the accepted words from their raw records before comparison.</summary>
    public static JsonElement ExpectedXData(JsonElement mappedSourceXdata, LibraryBlockCreationStamp stamp)
    {
        Need(mappedSourceXdata.ValueKind is JsonValueKind.Array or JsonValueKind.Null, "Mapped source XData is unavailable.");
        Need(!ContainsApplication(mappedSourceXdata), "Mapped source application data cannot be replaced by a new creation-time field.");
        // A Null source is treated as an empty array, so only index 0 is then accepted.
        var source = mappedSourceXdata.ValueKind == JsonValueKind.Null ? [] : mappedSourceXdata.EnumerateArray().ToArray();
        Need(stamp.index >= 0 && stamp.index <= source.Length, "The added creation-time block is not at a source application boundary.");
        // Given source records with 1001 at positions 0 and 2 out of four, only indices 0, 2 or 4
        // pass.
        Need(stamp.index == source.Length || Code(source[stamp.index], 1001), "The added creation-time block splits source application data.");
        // Re-parsing raw_records against a Null source recomputes the words from the records
        // themselves and requires them to equal stamp.value.
        var accepted = ReadAdded(JsonSerializer.SerializeToElement<object?>(null, Wire.Json), stamp.raw_records, stamp.value);
        Need(accepted.application == stamp.application && accepted.low_word == stamp.low_word && accepted.high_word == stamp.high_word,
            "The creation-time witness differs from its retained raw records.");
        // The source records are kept in order, with the three raw records placed before the
        // record at index.
        return Wire.Element(source.Take(stamp.index).Concat(stamp.raw_records.EnumerateArray()).Concat(source.Skip(stamp.index)).ToArray());
    }
}

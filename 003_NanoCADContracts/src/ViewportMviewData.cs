/*
 * Reads, checks and compares the XData of a viewport's ACAD/MVIEW record, held as an array of
 * coded values. Read drains an enumerator through a caller's converter and accepts only the value
 * kinds the record uses. It keeps a running size against MaximumBytes and ends with Validate,
 * which fixes the exact code layout and the braces around it. RequireDesired copies the before
 * record, takes from the after record only the slots the edit asked to change, and hands both to
 * RequireSame, which wants byte-equal JSON apart from frozen-layer order and an equivalent view
 * direction. The check callback runs between steps and may throw to stop the work.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class ViewportMviewData
{
    /// <summary>
    /// Budget in UTF-8 bytes for the record serialized with Wire.Json, enforced both while Read
    /// collects values and again in Validate.
    /// </summary>
    public const int MaximumBytes = 237_568;
    private static DomainException Unsupported(string why, object? details = null) => new("UNSUPPORTED_VIEWPORT", why, false, details);

    public static ViewportDataValue[] Read(IEnumerator values, Func<object, ViewportDataValue> convert, Action check)
    {
        var data = new System.Collections.Generic.List<ViewportDataValue>();
        // Starts at 2 for the JSON array brackets; each element then adds its own serialized
        // length plus 1 for a separator.
        var bytes = 2;
        try
        {
            for (; ; )
            {
                check();
                if (!values.MoveNext()) break;
                var value = convert(values.Current);
                check();
                var ok = value.Code switch
                {
                    1000 or 1001 or 1002 or 1003 => value.Value is string text && text.Length <= 4096,
                    1070 => value.Value is short or int and >= short.MinValue and <= short.MaxValue,
                    1010 => value.Value is double[] xyz && xyz.Length == 3 && xyz.All(double.IsFinite),
                    1040 => value.Value is double number && double.IsFinite(number),
                    _ => false
                };
                if (!ok) throw Unsupported("Unsupported viewport XData value.", new { index = data.Count, code = value.Code });
                // 1070 values may arrive as short or int; they are stored as int so the serialized
                // form and the Equals test on index 3 in Validate see one type.
                var normalized = value.Code == 1070 ? value with { Value = Convert.ToInt32(value.Value, CultureInfo.InvariantCulture) } : value;
                bytes += JsonSerializer.SerializeToUtf8Bytes(normalized, Wire.Json).Length + 1;
                if (bytes > MaximumBytes) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Viewport MVIEW data exceeds the actual serialized payload budget; no record-count truncation occurred.", false);
                data.Add(normalized);
            }
        }
        finally { (values as IDisposable)?.Dispose(); }
        var result = data.ToArray();
        // Layout is checked only once the whole record is collected, since the expected codes
        // depend on the total count.
        Validate(result, check);
        return result;
    }

    public static void Validate(ViewportDataValue[] data, Action? check = null)
    {
        check?.Invoke();
        // An empty array means the viewport has no MVIEW record and is accepted.
        if (data.Length == 0) return;
        if (data.Length < 32) throw Unsupported("Expected one complete ACAD/MVIEW record.", new { count = data.Length });
        if (JsonSerializer.SerializeToUtf8Bytes(data, Wire.Json).Length > MaximumBytes) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Viewport MVIEW data exceeds the actual serialized payload budget.", false);
        // Fixed head of 30 codes, then one 1003 per frozen layer, then two closing 1002 braces.
        // For 34 values the layers sit at indices 30 and 31 and the braces at 32 and 33; 32 values
        // is a record with no frozen layers.
        int[] expected = [1001, 1000, 1002, 1070, 1010, 1010, .. Enumerable.Repeat(1040, 7), .. Enumerable.Repeat(1070, 8), .. Enumerable.Repeat(1040, 7), 1070, 1002, .. Enumerable.Repeat(1003, data.Length - 32), 1002, 1002];
        for (var i = 0; i < data.Length; i++)
        {
            check?.Invoke();
            if (data[i].Code != expected[i]) throw Unsupported("Viewport XData is outside the ACAD/MVIEW format.", new { index = i, expected = expected[i], actual = data[i].Code });
            if (i >= 30 && i < data.Length - 2 && data[i].Value is not string) throw Unsupported("Frozen-layer MVIEW entries must be native layer names.", new { index = i });
        }
        // Index 3 must equal an int 16, which matches what Read stores; a short 16 would not pass
        // this test.
        if (!Equals(data[0].Value, "ACAD") || !Equals(data[1].Value, "MVIEW") || !Equals(data[2].Value, "{") || !Equals(data[3].Value, 16) || !Equals(data[29].Value, "{") || !Equals(data[^2].Value, "}") || !Equals(data[^1].Value, "}"))
            throw Unsupported("Unknown viewport XData application, version or record boundaries.");
    }

    public static void RequireSame(ViewportDataValue[] expected, ViewportDataValue[] actual, Action? check = null)
    {
        // Sorts only the frozen-layer names with ordinal comparison, so reordering the layer list
        // alone does not count as a change; empty records pass through untouched.
        ViewportDataValue[] FrozenOrder(ViewportDataValue[] values)
            => values.Length == 0 ? values : [.. values.Take(30), .. values.Skip(30).Take(values.Length - 32).OrderBy(value => (string)value.Value!, StringComparer.Ordinal), .. values.TakeLast(2)];
        Validate(expected, check);
        Validate(actual, check);
        if (expected.Length != actual.Length) throw new DomainException("API_EXCEPTION", "Viewport MVIEW record size changed unexpectedly.", false);
        expected = FrozenOrder(expected);
        actual = FrozenOrder(actual);
        for (var i = 0; i < expected.Length; i++)
        {
            check?.Invoke();
            // Index 5 holds the view direction; it is accepted when SameDirection judges the two
            // vectors equivalent, even if their numbers differ.
            if (i == 5 && expected[i].Code == 1010 && actual[i].Code == 1010 && expected[i].Value is double[] before && actual[i].Value is double[] after && ViewportWriteValidation.SameDirection(before, after)) continue;
            // Every other slot must serialize to identical bytes.
            if (!JsonSerializer.SerializeToUtf8Bytes(expected[i], Wire.Json).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(actual[i], Wire.Json))) throw new DomainException("API_EXCEPTION", "Viewport MVIEW data changed outside the requested view properties.", false, new { index = i, before = expected[i], actual = actual[i] });
        }
    }

    public static void RequireDesired(ViewportDataValue[] before, ViewportDataValue[] actual, SetViewportViewEdit edit, Action? check = null)
    {
        Validate(before, check);
        Validate(actual, check);
        // With either side empty, RequireSame accepts only two empty records, since their lengths
        // must match.
        if (before.Length == 0 || actual.Length == 0)
        {
            RequireSame(before, actual, check);
            return;
        }
        // Without a frozen-layer change the record may not grow or shrink.
        if (edit.Properties.FrozenLayerHandles is null && before.Length != actual.Length) throw new DomainException("API_EXCEPTION", "Viewport MVIEW representation changed unexpectedly.", false);
        var desired = before.ToArray();
        var changes = edit.Properties;
        if (before.Length != 0)
        {
            // Each requested property takes its slot from the result: target 4, direction 5, twist
            // 6, height 7, and center as two numbers at 8 and 9; every other slot must stay as it
            // was before.
            if (changes.ViewTarget is not null) desired[4] = actual[4];
            if (changes.ViewDirection is not null) desired[5] = actual[5];
            if (changes.TwistAngle is not null) desired[6] = actual[6];
            if (changes.ViewHeight is not null) desired[7] = actual[7];
            if (changes.ViewCenter is not null) { desired[8] = actual[8]; desired[9] = actual[9]; }
        }
        // A frozen-layer change adopts everything from index 30 on, closing braces included, so
        // desired takes the length of actual.
        if (changes.FrozenLayerHandles is not null) desired = [.. desired.Take(30), .. actual.Skip(30)];
        RequireSame(desired, actual, check);
    }
}

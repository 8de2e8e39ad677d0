/*
 * Decides whether a dimension's metadata snapshot after an edit differs from the snapshot before
 * it only in ways that a set of requested display overrides allows. MetadataPreserved requires
 * every top-level property except xdata to stay textually identical. It then turns the requested
 * properties into a map from group code to the typed xdata item each should produce.
 * XDataPreserved splits both xdata arrays into application groups and requires every group other
 * than ACAD to be unchanged and in the same order. It parses the DSTYLE brace block inside the
 * ACAD group into code/value pairs; only pairs named by a request may take new values.
 */
namespace NanoCADBridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;

internal static class CadDimensionDStyleXData349 {
    /// <summary>
    /// Compares raw JSON text, so equal values written with different spacing, number spelling or
    /// property order count as different.
    /// </summary>
    private static bool Exact(JsonElement first, JsonElement second) {
        return first.GetRawText() == second.GetRawText();
    }

    /// <summary>
    /// True only for an object whose code property is a number that fits an int and equals code;
    /// arrays, strings and objects without a numeric code give false.
    /// </summary>
    private static bool Code(JsonElement item, int code) {
        return item.ValueKind == JsonValueKind.Object &&
               item.TryGetProperty("code", out JsonElement value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out int number) &&
               number == code;
    }

    /// <summary>
    /// Matches an item by both its group code and its exact string value, as used for the DSTYLE
    /// marker and the braces.
    /// </summary>
    private static bool Text(JsonElement item, int code, string text) {
        return Code(item, code) &&
               item.TryGetProperty("value", out JsonElement value) &&
               value.ValueKind == JsonValueKind.String &&
               value.GetString() == text;
    }

    /// <summary>
    /// Textually identical snapshots pass at once, even with nothing requested. Otherwise both must
    /// be objects with the same set of property names, every property but xdata must match exactly,
    /// and xdata must exist on both sides.
    /// </summary>
    internal static bool MetadataPreserved(JsonElement before, JsonElement current, JsonElement requested, Action cancel) {
        cancel();
        if (Exact(before, current)) {
            return true;
        }
        if (before.ValueKind != JsonValueKind.Object || current.ValueKind != JsonValueKind.Object) {
            return false;
        }
        foreach (JsonProperty property in before.EnumerateObject()) {
            cancel();
            if (!current.TryGetProperty(property.Name, out JsonElement after) ||
                (property.Name != "xdata" && !Exact(property.Value, after))) {
                return false;
            }
        }
        foreach (JsonProperty property in current.EnumerateObject()) {
            cancel();
            if (!before.TryGetProperty(property.Name, out _)) {
                return false;
            }
        }
        if (!before.TryGetProperty("xdata", out JsonElement beforeData) ||
            !current.TryGetProperty("xdata", out JsonElement currentData)) {
            return false;
        }
        Dictionary<int, JsonElement> overrides = Requested(requested, cancel);
        // A changed snapshot with no requested override to account for the change is rejected.
        return overrides.Count > 0 && XDataPreserved(beforeData, currentData, overrides, cancel);
    }

    /// <summary>
    /// Maps each requested property to the group code it is stored under and the typed xdata item
    /// it should become; an unrecognised name throws DomainException.
    /// </summary>
    private static Dictionary<int, JsonElement> Requested(JsonElement properties, Action cancel) {
        Dictionary<int, JsonElement> values = new();
        foreach (JsonProperty property in properties.EnumerateObject()) {
            cancel();
            int code = property.Name switch {
                "linear_factor" => 144,
                "linear_unit_format" => 277,
                "angular_unit_format" => 275,
                "rounding" => 45,
                "linear_zero_suppression" => 78,
                "angular_zero_suppression" => 79,
                "alternate_enabled" => 170,
                "alternate_factor" => 143,
                "alternate_unit_format" => 273,
                "alternate_precision" => 171,
                "alternate_rounding" => 148,
                "alternate_zero_suppression" => 285,
                "extension_offset" => 42,
                "extension_beyond" => 44,
                "text_gap" => 147,
                "suppress_extension1" => 75,
                "suppress_extension2" => 76,
                "suppress_dimension1" => 281,
                "suppress_dimension2" => 282,
                "primary_prefix" => 3,
                "alternate_prefix" => 4,
                "alternate_suffix" or "primary_suffix" => -1,
                _ => throw new DomainException("INVALID_ARGUMENT", "Unknown native dimension display override.", false, null)
            };
            // The suffix properties have no code of their own; they are folded into the prefix
            // entries below.
            if (code < 0) {
                continue;
            }
            // Prefix and suffix share one string item: primary_prefix "A" with primary_suffix "mm"
            // gives "A<>mm" under code 3. The matching suffix property must be present, or
            // GetProperty throws KeyNotFoundException; a JSON null on either side contributes an
            // empty string.
            if (code is 3 or 4) {
                string suffix = code == 3 ? "primary_suffix" : "alternate_suffix";
                values.Add(code, Wire.Element(new {
                    code = 1000,
                    value = property.Value.GetString() + "<>" + properties.GetProperty(suffix).GetString()
                }));
            } else {
                // Doubles become 1040 items whose value comes from NativeOwnedMetadata.Value;
                // booleans become 1070 items holding 1 or 0, and any other value is cast to int
                // for a 1070 item.
                object? value = DimensionEditingValidation341.NativeDisplayValue(property.Name, property.Value);
                if (value is double number) {
                    values.Add(code, Wire.Element(new {
                        code = 1040,
                        value = NativeOwnedMetadata.Value(number)
                    }));
                } else {
                    values.Add(code, Wire.Element(new {
                        code = 1070,
                        value = value is bool enabled ? enabled ? 1 : 0 : (int)value!
                    }));
                }
            }
        }
        return values;
    }

    /// <summary>
    /// Splits an xdata array into groups, each starting with a 1001 header whose value is a string
    /// and running up to the next 1001 item. Null xdata counts as no groups. Any other non-array
    /// fails, as does an array whose first item is not a header or a repeated application name,
    /// compared ordinally.
    /// </summary>
    private static bool Apps(JsonElement data, Action cancel, out App[] result) {
        result = Array.Empty<App>();
        if (data.ValueKind == JsonValueKind.Null) {
            return true;
        }
        if (data.ValueKind != JsonValueKind.Array) {
            return false;
        }
        List<App> apps = new();
        HashSet<string> names = new(StringComparer.Ordinal);
        for (int index = 0; index < data.GetArrayLength();) {
            cancel();
            // index advances here and in the inner loop rather than in the for header, so each
            // pass consumes one whole group.
            JsonElement header = data[index++];
            if (!Code(header, 1001) ||
                !header.TryGetProperty("value", out JsonElement value) ||
                value.ValueKind != JsonValueKind.String) {
                return false;
            }
            string name = value.GetString()!;
            if (!names.Add(name)) {
                return false;
            }
            List<JsonElement> items = new();
            while (index < data.GetArrayLength() && !Code(data[index], 1001)) {
                cancel();
                items.Add(data[index++]);
            }
            apps.Add(new App(name, header, items.ToArray()));
        }
        result = apps.ToArray();
        return true;
    }

    /// <summary>
    /// Parses the ACAD group's items. It looks for a depth-zero 1000 "DSTYLE" item followed by 1002
    /// "{", then pairs of a 1070 item holding a code from 1 to 32767 and a typed value, ending at
    /// 1002 "}". Items outside the block are collected in Outside. A missing group yields an empty
    /// section with Present false.
    /// </summary>
    private static bool DStyle(App? app, Action cancel, out Section result) {
        result = new Section(Array.Empty<JsonElement>(), new Dictionary<int, JsonElement>(), false);
        if (app is null) {
            return true;
        }
        List<JsonElement> outside = new();
        Dictionary<int, JsonElement> values = new();
        bool present = false;
        int depth = 0;
        for (int index = 0; index < app.Items.Length; index++) {
            cancel();
            JsonElement item = app.Items[index];
            if (depth == 0 && Text(item, 1000, "DSTYLE")) {
                // A second DSTYLE marker, or one not directly followed by an opening brace, fails.
                if (present || index + 1 >= app.Items.Length || !Text(app.Items[++index], 1002, "{")) {
                    return false;
                }
                present = true;
                bool closed = false;
                while (++index < app.Items.Length) {
                    cancel();
                    JsonElement tag = app.Items[index];
                    if (Text(tag, 1002, "}")) {
                        closed = true;
                        break;
                    }
                    if (!Code(tag, 1070) ||
                        !tag.TryGetProperty("value", out JsonElement number) ||
                        number.ValueKind != JsonValueKind.Number ||
                        !number.TryGetInt32(out int valueCode) ||
                        valueCode <= 0 ||
                        valueCode > 32767 ||
                        index + 1 >= app.Items.Length) {
                        return false;
                    }
                    JsonElement value = app.Items[++index];
                    // Each code may appear only once; a repeated code or a value of an unsupported
                    // shape fails the parse.
                    if (!TypedValue(value) || !values.TryAdd(valueCode, value)) {
                        return false;
                    }
                }
                // Reaching the end of the items without a closing brace fails.
                if (!closed) {
                    return false;
                }
                continue;
            }
            outside.Add(item);
            // Outside the block, 1002 items must be braces that nest correctly; a non-brace 1002
            // string or an unclosed open fails. For example, "{" "}" "}" drops depth to -1 and
            // fails. A DSTYLE marker inside such braces is kept as an ordinary item.
            if (Code(item, 1002)) {
                if (Text(item, 1002, "{")) {
                    depth++;
                } else if (!Text(item, 1002, "}") || --depth < 0) {
                    return false;
                }
            }
        }
        if (depth != 0) {
            return false;
        }
        result = new Section(outside.ToArray(), values, present);
        return true;
    }

    /// <summary>
    /// Requires equal length and pairwise raw-text equality in the same order.
    /// </summary>
    private static bool SameItems(JsonElement[] first, JsonElement[] second, Action cancel) {
        if (first.Length != second.Length) {
            return false;
        }
        for (int index = 0; index < first.Length; index++) {
            cancel();
            if (!Exact(first[index], second[index])) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts only the four item shapes a DSTYLE value may take, keyed by the item's code; any
    /// other code fails.
    /// </summary>
    private static bool TypedValue(JsonElement item) {
        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("code", out JsonElement codeValue) ||
            codeValue.ValueKind != JsonValueKind.Number ||
            !codeValue.TryGetInt32(out int code) ||
            !item.TryGetProperty("value", out JsonElement value)) {
            return false;
        }
        switch (code) {
            case 1000:
                return value.ValueKind == JsonValueKind.String;
            case 1070:
                // Accepts any value that fits 16 bits read as either signed or unsigned, so -32768
                // through 65535.
                return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int integer) && integer is >= short.MinValue and <= ushort.MaxValue;
            case 1040:
                // A double travels as its bit pattern: exactly 16 hexadecimal characters, that is
                // 64 bits, tagged with native_type double.
                return value.ValueKind == JsonValueKind.Object &&
                       value.TryGetProperty("native_type", out JsonElement nativeType) &&
                       nativeType.ValueKind == JsonValueKind.String &&
                       nativeType.GetString() == "double" &&
                       value.TryGetProperty("bits", out JsonElement bits) &&
                       bits.ValueKind == JsonValueKind.String &&
                       bits.GetString() is string text &&
                       text.Length == 16 &&
                       ulong.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _);
            case 1005:
                // A handle reference may be a plain string or an ObjectId object whose handle is a
                // string or null.
                return value.ValueKind == JsonValueKind.String ||
                       (value.ValueKind == JsonValueKind.Object &&
                        value.TryGetProperty("native_type", out JsonElement type) &&
                        type.ValueKind == JsonValueKind.String &&
                        type.GetString() == "ObjectId" &&
                        value.TryGetProperty("handle", out JsonElement handle) &&
                        handle.ValueKind is JsonValueKind.String or JsonValueKind.Null);
            default:
                return false;
        }
    }

    private static bool XDataPreserved(JsonElement before, JsonElement current, Dictionary<int, JsonElement> requested, Action cancel) {
        if (!Apps(before, cancel, out App[] beforeApps) ||
            !Apps(current, cancel, out App[] currentApps)) {
            return false;
        }
        // Non-ACAD groups are compared position by position with ACAD filtered out, so ACAD's
        // place among the groups is not checked.
        App[] beforeNonacad = beforeApps.Where(app => app.Name != "ACAD").ToArray();
        App[] currentNonacad = currentApps.Where(app => app.Name != "ACAD").ToArray();
        if (beforeNonacad.Length != currentNonacad.Length) {
            return false;
        }
        for (int index = 0; index < beforeNonacad.Length; index++) {
            cancel();
            if (!Exact(beforeNonacad[index].Header, currentNonacad[index].Header) ||
                !SameItems(beforeNonacad[index].Items, currentNonacad[index].Items, cancel)) {
                return false;
            }
        }
        // Apps has already rejected repeated names, so SingleOrDefault finds at most one ACAD
        // group and cannot throw.
        App? beforeXdEval = beforeApps.SingleOrDefault(app => app.Name == "ACAD");
        App? currentXdEval = currentApps.SingleOrDefault(app => app.Name == "ACAD");
        if (beforeXdEval is not null && currentXdEval is not null &&
            !Exact(beforeXdEval.Header, currentXdEval.Header)) {
            return false;
        }
        // The current ACAD header must also equal, as raw text, the serialized form that
        // Wire.Element produces.
        if (currentXdEval is not null && !Exact(currentXdEval.Header, Wire.Element(new { code = 1001, value = "ACAD" }))) {
            return false;
        }
        // Everything in the ACAD group outside the DSTYLE block must survive unchanged; the
        // Present flag is not consulted here.
        if (!DStyle(beforeXdEval, cancel, out Section leftXdEval) ||
            !DStyle(currentXdEval, cancel, out Section rightXdEval) ||
            !SameItems(leftXdEval.Outside, rightXdEval.Outside, cancel)) {
            return false;
        }
        // An old pair under a requested code may change value but must keep its type code; for
        // example, an old 1040 entry for code 144 must meet a requested 1040 item. Unrequested old
        // pairs must reappear unchanged.
        foreach (var entry in leftXdEval.Values) {
            cancel();
            if (requested.TryGetValue(entry.Key, out JsonElement requestedValue)) {
                if (!Exact(entry.Value.GetProperty("code"), requestedValue.GetProperty("code"))) {
                    return false;
                }
            } else if (!rightXdEval.Values.TryGetValue(entry.Key, out JsonElement other) || !Exact(entry.Value, other)) {
                return false;
            }
        }
        // A new pair under a requested code must equal the requested item exactly; any other new
        // pair must have existed unchanged before, so nothing unrequested is added.
        foreach (var entry in rightXdEval.Values) {
            cancel();
            if (requested.TryGetValue(entry.Key, out JsonElement requestedValue)) {
                if (!Exact(entry.Value, requestedValue)) {
                    return false;
                }
            } else if (!leftXdEval.Values.TryGetValue(entry.Key, out JsonElement other) || !Exact(entry.Value, other)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Header is kept whole so it can be compared as raw text, and Items holds the group's items
    /// after the header.
    /// </summary>
    private sealed record App(string Name, JsonElement Header, JsonElement[] Items);
    /// <summary>
    /// Outside holds the ACAD items outside the DSTYLE block, Values maps each code in the block to
    /// its typed value item, and Present records whether a block was found.
    /// </summary>
    private sealed record Section(JsonElement[] Outside, Dictionary<int, JsonElement> Values, bool Present);
}

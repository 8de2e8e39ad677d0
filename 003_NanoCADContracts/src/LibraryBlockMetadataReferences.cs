/*
 * Rewrites DXF group-code 1001 (XData application name) and 1005 (handle) records, given as JSON
 * objects with a numeric "code" and a "value", so that they point at cloned objects instead of
 * their sources. Records with any other shape or code pass through as unchanged clones. A
 * reference the supplied map cannot resolve raises a DomainException with code
 * "NATIVE_BLOCK_LIBRARY_MISMATCH" and the source value in its details. Handles are decoded into
 * one canonical hex form before lookup, so callers must key their handle maps in that form.
 * ExcludeAuxiliaryCorrespondence removes a source's entries from all three correspondence maps.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.Contracts;

/// <summary>DXF1001/1005 native reference decoding and verified source-to-clone mapping.</summary>
public static class LibraryBlockMetadataReferences
{
    /// <summary>Removes every correspondence keyed by the original source's
    /// native identifier, handle, or application identifier.</summary>
    public static void ExcludeAuxiliaryCorrespondence<TKey>(
        IDictionary<TKey, TKey> identifiers,
        IDictionary<string, string> handles,
        IDictionary<string, string> applications,
        TKey sourceId,
        string sourceHandle,
        string? sourceApplication = null) where TKey : notnull
    {
        // The handle is normalized through Validation.NormalizeHandle before removal, so the
        // normalized form is the key removed, not the raw argument.
        var handle = Validation.NormalizeHandle(sourceHandle);
        identifiers.Remove(sourceId);
        handles.Remove(handle);
        // Identifier and handle entries are always removed; the application entry is removed only
        // when an application name is given.
        if (sourceApplication is not null)
            applications.Remove(sourceApplication!);
    }

    /// <summary>Maps only a bare DXF1001 native XData application identifier.</summary>
    public static JsonElement MapApplicationReference(
        JsonElement record,
        IReadOnlyDictionary<string, string> applications)
    {
        // Only an object whose "code" is the integer 1001 and whose "value" is a string is mapped;
        // everything else is returned unchanged.
        if (record.ValueKind != JsonValueKind.Object
            || !record.TryGetProperty("code", out var code)
            || code.ValueKind != JsonValueKind.Number
            || !code.TryGetInt32(out var n)
            || n != 1001
            || !record.TryGetProperty("value", out var value)
            || value.ValueKind != JsonValueKind.String)
            return record.Clone();

        var source = value.GetString()!;
        if (!applications.TryGetValue(source, out var mapped))
            throw new DomainException(
                "NATIVE_BLOCK_LIBRARY_MISMATCH",
                "A native XData application mapping is unavailable.",
                false,
                new { code = 1001, value = source });

        // Rebuilding from raw text keeps every other property of the record and replaces only
        // "value".
        var replacement = JsonNode.Parse(record.GetRawText())!.AsObject();
        replacement["value"] = mapped;
        return Wire.Element(replacement);
    }

    public static string? HandleReference(JsonElement record)
    {
        // Returns null for anything that is not a 1005 record, so callers can pass arbitrary
        // records and treat null as "not a handle".
        if (record.ValueKind != JsonValueKind.Object
            || !record.TryGetProperty("code", out var code)
            || code.ValueKind != JsonValueKind.Number
            || !code.TryGetInt32(out var n)
            || n != 1005)
            return null;
        string? text = null;
        if (record.TryGetProperty("value", out var value))
        {
            // Two value shapes are accepted: a bare hex string, or an object whose "native_type"
            // is "Handle" and whose hex string sits in "handle".
            if (value.ValueKind == JsonValueKind.String)
                text = value.GetString();
            else if (value.ValueKind == JsonValueKind.Object
                     && value.TryGetProperty("native_type", out var native) && native.ValueKind == JsonValueKind.String && native.GetString() == "Handle"
                     && value.TryGetProperty("handle", out var hex) && hex.ValueKind == JsonValueKind.String)
                text = hex.GetString();
        }
        // Any other shape, a missing value, an empty string, a non-hex character, or more than 16
        // digits (beyond 64 bits) throws "UNSUPPORTED_BLOCK_LIBRARY"; Uri.IsHexDigit accepts both
        // letter cases.
        if (text is null || text!.Length is < 1 or > 16 || text.Any(static c => !Uri.IsHexDigit(c))
            || !ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
            throw new DomainException("UNSUPPORTED_BLOCK_LIBRARY", "DXF1005 requires the actual hexadecimal native string/Handle representation.", false,
                new { code = 1005 });
        // Produces the canonical form used for lookups: uppercase with no leading zeros, so "00ff"
        // becomes "FF" and "0000" becomes "0".
        return parsed.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Handle 0 is preserved; any other handle requires a source-to-clone
    /// correspondence when a mapping is supplied.</summary>
    public static JsonElement MapHandleReference(
        JsonElement record,
        IReadOnlyDictionary<string, string>? mapping = null)
    {
        var source = HandleReference(record);
        if (source is null)
            return record.Clone();

        var target = source;
        // Handle "0" is never looked up, and with no mapping every handle is kept. Even unmapped,
        // the written handle is canonical, so "00ff" is written back as "FF".
        if (source != "0" && mapping is not null && !mapping.TryGetValue(source, out target!))
            throw new DomainException(
                "NATIVE_BLOCK_LIBRARY_MISMATCH",
                "A DXF1005 source handle has no actual native clone correspondence.",
                false,
                new { code = 1005, value = source });
        var copy = JsonNode.Parse(record.GetRawText())!.AsObject();
        // The object form keeps "native_type" and replaces only "handle"; the string form replaces
        // "value" directly.
        if (copy["value"] is JsonObject handleObject)
            handleObject["handle"] = target;
        else
            copy["value"] = target;
        return Wire.Element(copy);
    }
}

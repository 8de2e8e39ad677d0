/*
 * Builds paged, read-only lookup responses for a recorded terminal operation result. A recorded
 * result is serialized once to UTF-8 JSON, and those bytes are both hashed with SHA-256 into a hex
 * fingerprint and parsed to classify the outcome and to search for entity references. Depending on
 * the mode, references and warnings are cut into pages limited by item count and by a byte budget.
 * A page that stops early carries a base64 JSON cursor holding the bridge, operation, mode,
 * fingerprint and offsets, and ReadCursor checks all of these on the next call. The file also
 * declares a plain record for paper drawing view creation data.
 */
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Bounded, read-only read-model derivation from one recorded terminal operation result.
/// References reflect that result as recorded output; the fingerprint includes its content-addressing hash.
/// </summary>
public static partial class OperationResult432
{
    /// <summary>Upper bound for UTF-8 encoded protocol JSON in one page.</summary>
    private const int PageBytes = 60 * 1024;
    /// <summary>Bytes kept free in each page for the surrounding envelope.</summary>
    private const int PageEnvelopeReserve = 2048;
    /// <summary>
    /// Reports absence as a successful response rather than an error: only the bridge and operation
    /// ids are echoed, the outcome is fixed to "unknown", and every other slot is null or false.
    /// </summary>
    public static Result NotFound(string requestId, OperationResultArguments432 arguments) => Result.Ok(requestId,
        new OperationResultLookup432(arguments.BridgeId, arguments.OperationId, false, null, null, null,
        false, false, "unknown", null, false, null, null, null,
        "Operation was not found in this bridge lifetime. Its outcome is unknown; this is not permission to repeat a write or use a new operation_id."));

    /// <param name="recorded">Terminal response as recorded in the ledger, or null when none is recorded.</param>
    public static Result Recorded(string requestId, OperationResultArguments432 arguments, string operation,
        string originalRequestId, string phase, bool jobFinished, bool commitRecorded, Result? recorded,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the serialization, hashing and parsing work starts.
        cancellationToken.ThrowIfCancellationRequested();
        string? fingerprint = null;
        OperationReferencesPage432? references = null;
        OperationWarningsPage432? warnings = null;
        // These defaults stand when nothing is recorded: the outcome stays "pending" and there is
        // no fingerprint or page.
        string outcome = "pending";
        if (recorded is not null)
        {
            // The fingerprint and the parsed document come from the same byte array, so references
            // are read from exactly the bytes that were hashed. A different serialization of the
            // recorded result gives a new fingerprint, and ReadCursor then rejects older cursors.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(recorded, Wire.Json);
            fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            using var document = JsonDocument.Parse(bytes);
            outcome = Outcome(document.RootElement);
            // The cursor is validated before any page is built, so a foreign or malformed cursor
            // fails whatever the mode selects.
            var cursor = ReadCursor(arguments, fingerprint);
            if (arguments.Mode is "result" or "references") references = References(document.RootElement, arguments, fingerprint, cursor, cancellationToken);
            if (arguments.Mode is "result" or "warnings") warnings = Warnings(recorded.warnings, arguments, fingerprint, cursor, cancellationToken);
        }
        else if (arguments.Cursor is not null)
        {
            // With nothing recorded there is no fingerprint to bind a cursor to, so any cursor is
            // rejected.
            throw InvalidCursor("No recorded result is available for this cursor.");
        }
        // The recorded payload itself is embedded only in "result" mode.
        bool includeResult = arguments.Mode == "result" && recorded is not null;
        return Result.Ok(requestId, new OperationResultLookup432(arguments.BridgeId, arguments.OperationId, true, operation,
            originalRequestId, phase, jobFinished, commitRecorded, outcome,
            includeResult ? recorded : null, includeResult, fingerprint, references, warnings,
            "Historical ledger observation only. job_finished means the queue job has a final response; it does not establish native command completion or current document state. References are recorded output observations, not an inferred changed-object set."));
    }
    /// <summary>
    /// A string in error.details.outcome takes precedence over a string in data.status, and any
    /// other shape gives "unknown". For example, {"data":{"status":"done"}} reaches
    /// KnownOutcome("done") and yields "unknown".
    /// </summary>
    private static string Outcome(JsonElement result) =>
        result.TryGetProperty("error", out var error) &&
        error.ValueKind == JsonValueKind.Object &&
        error.TryGetProperty("details", out var details) &&
        details.ValueKind == JsonValueKind.Object &&
        details.TryGetProperty("outcome", out var outcome) &&
        outcome.ValueKind == JsonValueKind.String
        ? KnownOutcome(outcome.GetString()!)
        : result.TryGetProperty("data", out var data) &&
          data.ValueKind == JsonValueKind.Object &&
          data.TryGetProperty("status", out var status) &&
          status.ValueKind == JsonValueKind.String
            ? KnownOutcome(status.GetString()!)
            : "unknown";
    /// <summary>
    /// Any status outside these six values is reported as "unknown".
    /// </summary>
    private static string KnownOutcome(string value) => value is "committed" or "completed" or "not_started" or "unknown" or "rolled_back" or "pending" ? value : "unknown";

    private static OperationReferencesPage432 References(JsonElement result, OperationResultArguments432 arguments, string fingerprint, Cursor432? cursor, CancellationToken cancellationToken)
    {
        // Search both envelopes. Error details may legitimately contain recognized handles too.
        var found = Roots();
        // Roots is lazy and yields data references before error-detail references, and that order
        // defines the offsets that cursors store.
        IEnumerable<OperationReference432> Roots()
        {
            if (result.TryGetProperty("data", out var data)) foreach (var reference in FindReferences(data, "/data", "returned_reference", cancellationToken)) yield return reference;
            if (result.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("details", out var details)) foreach (var reference in FindReferences(details, "/error/details", "returned_reference", cancellationToken)) yield return reference;
        }
        // count keeps growing past the page end, so the reported total covers every reference in
        // the result.
        long offset = cursor?.offset ?? 0, count = 0;
        int fixedEnvelope = 2; // JSON array brackets; item sizes include separators below.
        var page = new List<OperationReference432>();
        bool more = false;
        foreach (var reference in found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // References before the cursor offset are only counted. Once one reference has not
            // fit, every later one is only counted too, so a smaller later item never jumps the
            // gap and pages stay contiguous.
            if (count++ < offset || more) continue;
            // One byte is added for the comma separator on every item after the first.
            int itemSize = JsonSerializer.SerializeToUtf8Bytes(reference, Wire.Json).Length + (page.Count == 0 ? 0 : 1);
            // The array may grow to PageBytes minus PageEnvelopeReserve, which is 61440 - 2048 =
            // 59392 bytes including its brackets.
            if (page.Count == arguments.PageSize || (fixedEnvelope + itemSize) > PageBytes - PageEnvelopeReserve) { more = true; continue; }
            page.Add(reference); fixedEnvelope += itemSize;
        }
        // This check runs after the whole enumeration, because count is only known then. A text
        // offset has meaning only for warning cursors.
        if (offset > count || cursor?.text_offset > 0) throw InvalidCursor("Reference page offset is outside this recorded result.");
        long nextOffset = offset + page.Count;
        bool complete = nextOffset == count;
        // An empty page that is still incomplete means the next reference alone exceeds the
        // budget. An error is raised here, because a cursor at the same offset would never
        // advance.
        if (!complete && page.Count == 0) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "A recorded reference observation exceeds the page byte budget; its original result remains in the ledger.");
        return new OperationReferencesPage432(page.ToArray(), count, page.Count, complete, complete ? null : MakeCursor(arguments, fingerprint, "references", nextOffset));
    }

    /// <summary>
    /// Walks the JSON recursively and builds the path as a JSON Pointer. "~" is escaped before "/",
    /// because the reverse order would turn the "~1" it writes into "~01": the key "a/b" becomes
    /// "/data/a~1b". The role is the name of the enclosing property, array items inherit their
    /// parent's role, and "returned_reference" remains only for matches found directly at the root
    /// or through arrays alone.
    /// </summary>
    private static IEnumerable<OperationReference432> FindReferences(JsonElement value, string path, string role, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (value.ValueKind == JsonValueKind.Object)
        {
            // An object counts as a reference only with exactly these three string properties. A
            // match is not searched further, while an object with any extra property is searched
            // inside.
            if (value.EnumerateObject().Count() == 3 && value.TryGetProperty("bridge_instance_id", out var bridge) && bridge.ValueKind == JsonValueKind.String && value.TryGetProperty("document_id", out var document) && document.ValueKind == JsonValueKind.String && value.TryGetProperty("handle", out var handle) && handle.ValueKind == JsonValueKind.String)
                yield return new OperationReference432(new EntityRef(bridge.GetString()!, document.GetString()!, handle.GetString()!), role, path);
            else foreach (var property in value.EnumerateObject()) foreach (var reference in FindReferences(property.Value, path + "/" + property.Name.Replace("~", "~0").Replace("/", "~1"), property.Name, cancellationToken)) yield return reference;
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            int index = 0; foreach (var item in value.EnumerateArray()) { foreach (var reference in FindReferences(item, path + "/" + index, role, cancellationToken)) yield return reference; index++; }
        }
    }

    /// <summary>
    /// Pages the warning strings in order and can split one long warning across pages. The cursor
    /// offset selects the warning and text_offset selects the char position inside it.
    /// </summary>
    private static OperationWarningsPage432 Warnings(string[] source, OperationResultArguments432 arguments, string fingerprint, Cursor432? cursor, CancellationToken cancellationToken)
    {
        long sourceOffset = cursor?.offset ?? 0;
        int textOffset = cursor?.text_offset ?? 0;
        // An offset equal to the warning count is accepted only with a zero text offset, which
        // yields an empty, complete page.
        if (sourceOffset > source.Length || (sourceOffset == source.Length && textOffset != 0)) throw InvalidCursor("Warning page offset is outside this recorded result.");
        int index = (int)sourceOffset;
        int fixedEnvelope = 2;
        var page = new List<OperationWarning432>();
        // A resume position must lie inside the text and must not fall between the two halves of a
        // surrogate pair.
        if (index < source.Length && (textOffset > source[index].Length || SplitsSurrogate(source[index], textOffset))) throw InvalidCursor("Warning text offset is outside a Unicode character boundary.");
        while (index < source.Length && page.Count < arguments.PageSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text = source[index];
            // The remaining byte budget, less the comma that precedes every fragment after the
            // first.
            int budget = PageBytes - PageEnvelopeReserve - fixedEnvelope - (page.Count == 0 ? 0 : 1);
            OperationWarning432 Fragment(int count) => new(index, text.Substring(textOffset, count), textOffset, text.Length, textOffset + count == text.Length);
            // A char count bounded by the byte budget serves as the first guess, and the measured
            // size is checked next.
            int maxCount = Math.Min(text.Length - textOffset, Math.Max(0, budget));
            if (SplitsSurrogate(text, textOffset + maxCount)) maxCount--;
            // No room is left for this warning, so the page ends and the cursor resumes at this
            // position. An empty warning passes with maxCount 0 and is emitted as a complete empty
            // fragment.
            if (maxCount == 0 && textOffset < text.Length) break;
            var candidate = Fragment(maxCount);
            int candidateBytes = JsonSerializer.SerializeToUtf8Bytes(candidate, Wire.Json).Length;
            // Escaping, multi-byte characters and the fragment's own fields can push the
            // serialized size above the budget even when the char count fits.
            if (candidateBytes > budget)
            {
                // Binary-search the longest fragment that serializes within budget.
                int low = 0, high = maxCount;
                // mid rounds up, so setting low = mid always makes progress. The search finds the
                // longest fragment whose serialized size is within budget, which relies on size
                // growing with length.
                while (low < high) { int mid = low + ((high - low + 1) / 2); if (JsonSerializer.SerializeToUtf8Bytes(Fragment(mid), Wire.Json).Length <= budget) low = mid; else high = mid - 1; }
                maxCount = low;
                if (SplitsSurrogate(text, textOffset + maxCount)) maxCount--;
                if (maxCount <= 0) break;
                candidate = Fragment(maxCount); candidateBytes = JsonSerializer.SerializeToUtf8Bytes(candidate, Wire.Json).Length;
            }
            // page.Count is read after Add, so the first fragment adds no comma byte.
            page.Add(candidate); fixedEnvelope += candidateBytes + (page.Count == 1 ? 0 : 1); textOffset += maxCount;
            // A partial fragment always ends the page, and the cursor then resumes inside the same
            // warning.
            if (textOffset == text.Length) { index++; textOffset = 0; } else break;
        }
        bool complete = index == source.Length;
        return new OperationWarningsPage432(page.ToArray(), source.Length, page.Count, complete, complete ? null : MakeCursor(arguments, fingerprint, "warnings", index, textOffset));
    }
    /// <summary>
    /// For "a😀", whose chars are 'a', a high surrogate and a low surrogate, offset 2 splits the
    /// pair and returns true, while offsets 1 and 3 do not.
    /// </summary>
    private static bool SplitsSurrogate(string text, int offset) => offset > 0 && offset < text.Length && char.IsHighSurrogate(text[offset - 1]) && char.IsLowSurrogate(text[offset]);

    /// <summary>
    /// Version 1 is written here and is required by ReadCursor. The fingerprint ties the cursor to
    /// one recorded result.
    /// </summary>
    private static string MakeCursor(OperationResultArguments432 arguments, string fingerprint, string mode, long offset, int textOffset = 0) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Cursor432(1, arguments.BridgeId, arguments.OperationId, mode, fingerprint, offset, textOffset), Wire.Json));
    /// <summary>
    /// Decodes a cursor made by MakeCursor. It must be version 1 and belong to this bridge,
    /// operation, mode and recorded result; anything else is INVALID_CURSOR.
    /// </summary>
    private static Cursor432? ReadCursor(OperationResultArguments432 arguments, string fingerprint)
    {
        if (arguments.Cursor is null) return null;
        Cursor432? cursor;
        // Bad base64, bad JSON and unsupported shapes all become INVALID_CURSOR instead of
        // escaping as raw exceptions.
        try { cursor = JsonSerializer.Deserialize<Cursor432>(Convert.FromBase64String(arguments.Cursor), Wire.Json); }
        catch (Exception error) when (error is FormatException or JsonException or NotSupportedException) { throw InvalidCursor("Cursor is not a cursor issued by get_operation_result."); }
        // Negative offsets are rejected here. Upper bounds are checked later by References and
        // Warnings against the actual data.
        if (cursor is null || cursor.version != 1 || cursor.bridge_instance_id != arguments.BridgeId || cursor.operation_id != arguments.OperationId
            || cursor.mode != arguments.Mode || cursor.result_fingerprint != fingerprint || cursor.offset < 0 || cursor.text_offset < 0)
            throw InvalidCursor("Cursor belongs to another operation, mode or recorded result.");
        return cursor;
    }
    private static DomainException InvalidCursor(string message) => new("INVALID_CURSOR", message);
    /// <summary>
    /// The cursor payload that is encoded into the base64 token.
    /// </summary>
    private sealed record Cursor432(int version, string bridge_instance_id, string operation_id, string mode, string result_fingerprint, long offset, int text_offset);
}

/// <summary>
/// A positional record with no behavior in this file. It groups references to a view, its layout
/// and its sources, a view token with a field for why it is unavailable, and the ids of the parent,
/// root and child views.
/// </summary>
public sealed record PaperDrawingViewCreation356(
    EntityRef view_ref,
    EntityRef layout_ref,
    string native_document_id,
    string view_token,
    string view_token_unavailable_reason,
    EntityRef[] source_refs,
    string[] top_source_ids,
    string parent_view_id,
    string root_view_id,
    string[] child_view_ids,
    string projection_observation);

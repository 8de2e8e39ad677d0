/*
 * Turns a fixed-width native character buffer of nine GUID slots into a verified owner/data
 * record. Parse first checks the buffer length and then each slot's terminator and zero padding.
 * Only after that does it check the native status and phase, so failure details can carry the
 * decoded slots. Finally, Id normalizes every present identifier and each one is compared with the
 * expected context.
 */
namespace NanoCAD.Contracts;

/// <summary>A verified actual native owner/data pair.</summary>
public sealed record NativeOwnedDataAssociationRead(
    string drawing_work_id, string top_document_work_id, string owner_document_work_id,
    string root_work_id, string data_work_id, string parent_work_id,
    string native_document_work_id, string host_document_work_id,
    string host_top_document_work_id, int native_phase, string native_hresult,
    string proof = "actual_current_physical_root_and_native_owner_lookup");

public static class NativeOwnedDataAssociation
{
    public const int SlotCount = 9;
    public const int SlotWidth = 39; // 38 braced GUID characters plus null terminator.
    /// <summary>
    /// The buffer is 9 × 39 = 351 characters, and its length must match exactly.
    /// </summary>
    public const int BufferLength = SlotCount * SlotWidth;
    public const int CompletePhase = 9;

    private static DomainException Invalid(
        string message,
        object? details = null) =>
        new("DEPENDENCY_OWNERSHIP_MISMATCH", message, false, details);

    private static string Id(string value)
    {
        // Only the braced "B" format is accepted, and the empty GUID is also rejected. The result
        // is uppercased, so lowercase input still compares equal to the expected identifiers.
        if (!Guid.TryParseExact(value, "B", out var guid) || guid == Guid.Empty)
            throw Invalid(
                "An actual native association identifier is unavailable or malformed.");
        return guid.ToString("B").ToUpperInvariant();
    }

    public static NativeOwnedDataAssociationRead Parse(
        int nativeStatus,
        int nativePhase,
        char[]? text,
        NativeOwnedDataAssociationExpected expected)
    {
        // The uint cast prints negative statuses as eight unsigned hex digits, for example -1
        // becomes "0xFFFFFFFF".
        var hResult = "0x" + ((uint)nativeStatus).ToString("X8");
        if (text is null || text.Length != BufferLength)
            throw Invalid(
                "The native association reader returned a different bounded ABI buffer.",
                new { required = BufferLength, actual = text?.Length, status = hResult,
                    native_phase = nativePhase });

        var slots = new string?[SlotCount];
        for (var i = 0; i < SlotCount; i++)
        {
            var start = i * SlotWidth;
            // The search is confined to this slot, so a terminator in the next slot cannot satisfy
            // it. If no terminator is found, the result is -1 and falls below start.
            var zero = Array.IndexOf(text, '\0', start, SlotWidth);
            if (zero < start)
                throw Invalid(
                    "A native association GUID slot is unterminated.",
                    new { slot = i, status = hResult, native_phase = nativePhase });
            // Every character after the terminator up to the slot end must also be null.
            for (var j = zero + 1; j < start + SlotWidth; j++)
                if (text[j] != '\0')
                    throw Invalid(
                        "A native association GUID slot contains trailing data.",
                        new { slot = i, status = hResult, native_phase = nativePhase });
            // A slot whose terminator sits at its start decodes as null rather than an empty
            // string.
            slots[i] = zero == start ? null : new(text, start, zero - start);
        }
        if (nativeStatus != 0 || nativePhase != CompletePhase)
            throw Invalid(
                "The native owner-to-data association could not be positively verified.",
                new { status = hResult, native_phase = nativePhase, slots });
        // Slots 0–5 are mandatory, because a null becomes "" and makes Id throw. Slots 6–8 may
        // stay null, but if present they must still be well-formed.
        var actual = slots.Select((value, slot) =>
            slot < 6 || value is not null ? Id(value ?? "") : null).ToArray();
        var d = Id(expected.Drawing); var t = Id(expected.TopDocument);
        var o = Id(expected.OwnerDocument); var r = Id(expected.Root); var dt = Id(expected.Data);
        // Slot 5 must repeat the root, like slot 3. The optional slots 6 and 7 must equal the
        // owner document and slot 8 the top document.
        if (actual[0] != d || actual[1] != t || actual[2] != o || actual[3] != r ||
            actual[4] != dt || actual[5] != r || (actual[6] is not null && actual[6] != o) ||
            (actual[7] is not null && actual[7] != o) || (actual[8] is not null && actual[8] != t))
            throw Invalid(
                "The actual native owner/data identifiers conflict with the current selected context.",
                new { native_phase = nativePhase, observed = actual, expected });
        // The hresult is written as zero because the earlier check already required nativeStatus
        // to be 0.
        return new(actual[0]!, actual[1]!, actual[2]!, actual[3]!, actual[4]!,
            actual[5]!, actual[6]!, actual[7]!, actual[8]!, nativePhase, "0x00000000");
    }
}

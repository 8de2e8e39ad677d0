namespace NanoCAD.Contracts;

/// <summary>Exact current native actual context for caller-owned local-cut current data.</summary>
public sealed record NativeDrawingViewLocalCutExpected(
    string Drawing, string TopDocument, string OwnerDocument, string Sketch);

/// <summary>Current terminal native actual context and caller-owned depth current data.</summary>
public sealed record NativeDrawingViewLocalCutRead(
    string Drawing,
    string TopDocument,
    string OwnerDocument,
    string Sketch,
    string TargetView,
    string DepthView,
    Point3 DepthPoint,
    double Depth);

/// <summary>Shared one-call (39,6; 234,4) ABI layout and parser for the native reader and mock.</summary>
public static class NativeDrawingViewLocalCutData
{
    /// <summary>Thirty-eight "B"-form GUID characters and a terminator.</summary>
    public const int SlotWidth = 39;

    /// <summary>Drawing, top document, owner document, Sketch, and optional target and depth views.</summary>
    public const int SlotCount = 6;

    /// <summary>The exact 234-character payload crossing the managed boundary.</summary>
    public const int BufferLength = SlotWidth * SlotCount;

    /// <summary>X, Y, Z, and direct-modification depth.</summary>
    public const int ValueCount = 4;

    /// <summary>The only terminally successful helper phase.</summary>
    public const int CompletePhase = 6;

    private static DomainException Invalid(string message, object? details = null) =>
        new("DRAWING_VIEW_STATE_UNAVAILABLE", message, false, details);

    private static string Identity(string value)
    {
        // The empty GUID is refused as well as malformed text, so an all-zero slot never passes as
        // an identity.
        if (!Guid.TryParseExact(value, "B", out var guid) || guid == Guid.Empty)
        {
            throw Invalid("The native local-cut reader returned a malformed actual work ID.");
        }

        // Round-tripping through Guid gives one canonical uppercase braced form for the ordinal
        // equality checks below.
        return guid.ToString("B").ToUpperInvariant();
    }

    /// <summary>Validates the complete exact native ABI before either UI or mock can consume it.</summary>
    public static NativeDrawingViewLocalCutRead Parse(
        int status, int phase, char[]? text, double[]? numbers, NativeDrawingViewLocalCutExpected expected)
    {
        // Casting to uint prints a negative status as its eight-digit hex bit pattern, for example
        // -1 as 0xFFFFFFFF.
        var statusText = $"0x{(uint)status:X8}";
        // Buffer length and value count are checked first so the slot arithmetic below can never
        // index outside either array.
        if (text is null || text.Length != BufferLength || numbers is null || numbers.Length != ValueCount)
        {
            throw Invalid("The native local-cut reader returned a different bounded ABI buffer.",
                new { status = statusText, phase });
        }

        string?[] identity = new string?[SlotCount];
        for (int index = 0; index < SlotCount; index++)
        {
            int start = index * SlotWidth;
            // The search covers only this slot's 39 characters; with start 78 for slot 2, a result
            // of -1 is below start and means no terminator.
            int terminator = Array.IndexOf(text, '\0', start, SlotWidth);
            if (terminator < start)
            {
                throw Invalid("A native local-cut GUID slot is unterminated.",
                    new { index, status = statusText, phase });
            }

            // Everything after the first terminator must also be zero, so the slot holds exactly
            // one string and nothing is left over.
            for (int reserved = terminator + 1; reserved < start + SlotWidth; reserved++)
            {
                if (text[reserved] != '\0')
                {
                    throw Invalid("A native local-cut GUID slot has trailing data.",
                        new { index, status = statusText, phase });
                }
            }

            // A terminator in the first position marks an empty slot, kept as null.
            identity[index] = terminator == start ? null : new string(text, start, terminator - start);
        }

        // Layout is checked before status so the failure details can include the decoded slots
        // even for a partial read.
        if (status != 0 || phase != CompletePhase)
        {
            throw Invalid("The public native local-cut data could not be read completely.",
                new { status = statusText, phase, identity });
        }

        for (int index = 0; index < SlotCount; index++)
        {
            // Only the two view slots, indexes 4 and 5, may be empty; an empty context slot goes
            // through Identity as "" and fails.
            identity[index] = identity[index] is null && index >= 4 ? null : Identity(identity[index] ?? "");
        }

        // The expected values are canonicalized too, so a malformed expected ID raises the same
        // error as a malformed native one.
        if (identity[0] != Identity(expected.Drawing) || identity[1] != Identity(expected.TopDocument)
            || identity[2] != Identity(expected.OwnerDocument) || identity[3] != Identity(expected.Sketch))
        {
            throw Invalid("The actual local-cut reader context differs from the current selected native sketch.",
                new { phase, identity, expected });
        }

        if (numbers.Any(value => !double.IsFinite(value)))
        {
            throw Invalid("Native local-cut point/depth data is not finite.", new { phase });
        }

        return new NativeDrawingViewLocalCutRead(
            identity[0]!,
            identity[1]!,
            identity[2]!,
            identity[3]!,
            identity[4]!,
            identity[5]!,
            new Point3(numbers[0], numbers[1], numbers[2]),
            numbers[3]);
    }
}

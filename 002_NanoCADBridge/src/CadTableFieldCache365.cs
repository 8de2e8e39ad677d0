using System.Globalization;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// The existing cache of one table-content Field: its cached text and, where the cache holds one,
/// its value. The Field is never evaluated here, so a read cannot change the drawing.
/// </summary>
internal static class CadTableFieldCache365
{
    /// <summary>
    /// ValueReason says why Value is absent or only text; ValueSource names where Value came from;
    /// TextReason says why Text is not a successful evaluation's cache.
    /// </summary>
    internal sealed record Sample(string Text, object? Value, string? ValueReason, string ValueSource, string? TextReason);

    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition) throw new DomainException("OBJECT_READ_FAILED", message, false, null);
    }

    /// <summary>
    /// The Field must be a live exact Field of the table's own drawing. A cache that is not a
    /// successful evaluation gives its text with no value. A formula's cached result becomes a
    /// number when its text is a finite invariant number, otherwise it stays text.
    /// </summary>
    internal static Sample Read(Table table, ObjectId id, Transaction transaction, Action cancel, string? formula)
    {
        cancel();
        var field = transaction.GetObject(id, OpenMode.ForRead) as Field;
        Need(field is not null && field.GetType() == typeof(Field) && !field.IsErased && field.Database == table.Database,
            "Table content names no live local native Field.");
        var text = field!.GetFieldCode(FieldCodeFlags.EvaluatedText) ?? "";
        var status = field.EvaluationStatus.Status;
        if (status != FieldEvaluationStatus.Success)
        {
            var reason = $"Native Field cache has evaluation status {status}; it is not re-evaluated.";
            return new(text, null, reason, "none", reason);
        }
        if (formula is null) return new(text, text, null, "native_field_cached_text", null);
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? new(text, number, null, "native_field_cached_number", null)
            : new(text, text, "The cached formula result is text, not a finite number.", "native_field_cached_text", null);
    }
}

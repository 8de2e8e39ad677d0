/*
 * Reads an MText entity's stored formatting (line spacing, flow direction, column type and
 * background fill) into an MTextFormatting contract, rejecting non-finite numbers and an unusable
 * text style. The text style is returned as an EntityRef in the caller's bridge instance and
 * document, and cancellation is checked both before and after the native reads.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class MTextFormatReader
{
    /// <summary>
    /// Passes finite values through unchanged and rejects NaN or infinity with OBJECT_READ_FAILED,
    /// so these values never reach the contract.
    /// </summary>
    private static double Number(double value)
    {
        if (!double.IsFinite(value)) throw new DomainException("OBJECT_READ_FAILED", "MText stored formatting contains a non-finite value.");
        return value;
    }

    internal static MTextFormatting Read(MText text, EntityRef entity, CancellationToken cancellation, bool includeEditing = true)
    {
        cancellation.ThrowIfCancellationRequested();
        var style = text.TextStyleId;
        if (style.IsNull || !style.IsValid) throw new DomainException("OBJECT_READ_FAILED", "MText text style identity is unavailable.");
        using var color = text.BackgroundFillColor;
        // Falls back to the raw ColorMethod name when none of the four known methods match.
        string method = color.IsByLayer ? "by_layer" : color.IsByBlock ? "by_block" : color.IsByAci ? "aci" : color.IsByColor ? "true_color" : color.ColorMethod.ToString();
        var background = new MTextBackground(text.BackgroundFill, text.UseBackgroundColor, Number(text.BackgroundScaleFactor),
            new { method, aci = color.IsByAci ? (int?)color.ColorIndex : null, rgb = color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null });
        string handle = Validation.NormalizeHandle(style.Handle.ToString());
        var result = new MTextFormatting(
            new EntityRef(entity.bridge_instance_id, entity.document_id, handle),
            text.LineSpacingStyle.ToString(), Number(text.LineSpacingFactor), text.FlowDirection.ToString(), text.ColumnType.ToString(), background,
            includeEditing ? CadMTextFormatEditor.TryRead(text, cancellation.ThrowIfCancellationRequested) : null);
        cancellation.ThrowIfCancellationRequested();
        return result;
    }
}

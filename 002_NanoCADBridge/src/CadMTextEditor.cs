/*
 * Replaces the literal paragraphs of an existing MText and proves that nothing else changed. Apply
 * runs the caller's check and CheckSource, then snapshots placement, style and background settings
 * into a Settings record. It computes new contents with UniformMTextContent407.Replace, optionally
 * checks font coverage, writes the contents, and repeats the checks. A second snapshot is compared
 * with the first, and any difference throws NATIVE_MTEXT_MISMATCH. CheckFont chooses its coverage
 * test from the inline typeface captured from the contents, falling back to the text style.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Geo = Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadMTextEditor
{
    /// <summary>
    /// Accepts only the exact MText type, with a defined attachment, a finite non-negative width
    /// and a finite positive line spacing factor.
    /// </summary>
    internal static void CheckSource(Entity entity)
    {
        if (entity.GetType() != typeof(MText) || entity is not MText text || text.HasFields ||
            text.ColumnType != ColumnType.NoColumns || text.Annotative == AnnotativeStates.True ||
            !Enum.IsDefined(typeof(AttachmentPoint), text.Attachment) || !double.IsFinite(text.Width) ||
            text.Width < 0 || !double.IsFinite(text.LineSpacingFactor) || text.LineSpacingFactor <= 0)
        {
            throw new DomainException("UNSUPPORTED_MTEXT_CONTENT",
                "Replacement requires ordinary native MTEXT without fields, columns or annotative contexts; any retained attachment, background and one uniform formatting run are supported.");
        }
        // The result is discarded; Capture runs only so that contents it cannot parse throw here,
        // before any edit.
        _ = UniformMTextContent407.Capture(text.Contents);
    }

    /// <summary>
    /// The background colour becomes a string of method, index and RGB so that Settings compares it
    /// by value after the Color object is disposed.
    /// </summary>
    private static Settings Capture(MText text)
    {
        using Teigha.Colors.Color color = text.BackgroundFillColor;
        return new(text.Location, text.Normal, text.Direction, text.TextStyleId, text.Width,
            text.TextHeight, text.Attachment, text.LineSpacingStyle, text.LineSpacingFactor,
            text.FlowDirection, text.BackgroundFill, text.UseBackgroundColor,
            text.BackgroundScaleFactor,
            $"{color.ColorMethod}:{color.ColorIndex}:{color.Red}:{color.Green}:{color.Blue}",
            text.BackgroundTransparency.Alpha);
    }

    /// <summary>
    /// SHX inline fonts only produce a warning. Other inline typefaces are checked through GDI,
    /// where only FONT_CHECK_UNAVAILABLE is downgraded to a warning and other errors propagate.
    /// Without an inline typeface, coverage is checked against the text style inside the given
    /// transaction.
    /// </summary>
    internal static void CheckFont(MText text, ReplaceMTextSpec edit,
        Transaction tr, Action<string>? warning = null)
    {
        UniformMTextContent407.Envelope envelope = UniformMTextContent407.Capture(text.Contents);
        string replacement = string.Join('\n', edit.Paragraphs);
        if (envelope.Typeface is { } retainedTypeface &&
            retainedTypeface.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
        {
            warning?.Invoke("FONT_CHECK_UNAVAILABLE: Retained inline SHX font coverage is unverified; inspect the requested native glyphs.");
        }
        else if (envelope.Typeface is { } typeface)
        {
            try { GdiFontCoverage.Require(typeface, envelope.Bold, envelope.Italic, replacement); }
            catch (DomainException exception) when (
                exception.Error.code == "FONT_CHECK_UNAVAILABLE")
            {
                warning?.Invoke("FONT_CHECK_UNAVAILABLE: Retained inline font coverage is unverified; inspect the requested native glyphs.");
            }
        }
        else
        {
            FontCoverage.Require(tr, text.TextStyleId, replacement);
        }
    }

    internal static void Apply(Entity entity, ReplaceMTextSpec edit, Action check,
        Action<string>? warning = null)
    {
        // Unlike the creator's helper, this one also requires the expected value to be finite, so
        // a NaN already stored before the edit fails the comparison.
        bool Near(double candidate, double expected) =>
            double.IsFinite(candidate) && double.IsFinite(expected) &&
            Math.Abs(candidate - expected) <= 1e-7;
        bool Point(Geo.Point3d left, Geo.Point3d right) =>
            Near(left.X, right.X) && Near(left.Y, right.Y) && Near(left.Z, right.Z);
        bool Vector(Geo.Vector3d left, Geo.Vector3d right) =>
            Near(left.X, right.X) && Near(left.Y, right.Y) && Near(left.Z, right.Z);
        // The caller's check runs before and after the write, so a state change it detects aborts
        // the replacement.
        check();
        CheckSource(entity);
        MText text = (MText)entity;
        Settings before = Capture(text);
        string replacement = UniformMTextContent407.Replace(
            text.Contents, edit.ExpectedParagraphs, edit.Paragraphs);
        // The font check happens only when a warning sink exists and the database has an active
        // top transaction; otherwise it is skipped.
        if (warning is not null && entity.Database?.TransactionManager.TopTransaction is { } tr)
        {
            CheckFont(text, edit, tr, warning);
        }
        // Contents are written only after Replace has succeeded, so a mismatch in the expected
        // paragraphs leaves the entity untouched.
        text.Contents = replacement;
        check();
        CheckSource(text);
        Settings after = Capture(text);
        // Contents must equal the exact string written. Doubles must agree within 1e-7, and every
        // other setting must match exactly.
        if (text.Contents != replacement || !Point(before.Location, after.Location) ||
            !Vector(before.Normal, after.Normal) || !Vector(before.Direction, after.Direction) ||
            before.Style != after.Style || before.Attachment != after.Attachment ||
            before.Spacing != after.Spacing || before.Flow != after.Flow ||
            !Near(before.Width, after.Width) || !Near(before.Height, after.Height) ||
            !Near(before.SpacingFactor, after.SpacingFactor) || before.Background != after.Background ||
            before.DrawingBackground != after.DrawingBackground ||
            !Near(before.BackgroundScale, after.BackgroundScale) ||
            before.BackgroundColor != after.BackgroundColor ||
            before.BackgroundAlpha != after.BackgroundAlpha)
        {
            throw new DomainException("NATIVE_MTEXT_MISMATCH",
                "Native replacement changed requested paragraphs or preserved MText placement/style settings.");
        }
    }

    /// <summary>
    /// Holds the settings snapshot compared field by field before and after replacement.
    /// </summary>
    private sealed record Settings(Geo.Point3d Location, Geo.Vector3d Normal, Geo.Vector3d Direction,
        ObjectId Style, double Width, double Height, AttachmentPoint Attachment,
        LineSpacingStyle Spacing, double SpacingFactor, FlowDirection Flow,
        bool Background, bool DrawingBackground, double BackgroundScale,
        string BackgroundColor, byte BackgroundAlpha);
}

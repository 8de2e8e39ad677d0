/*
 * Builds a native MText from a spec with fixed orientation, top-left attachment, no columns and no
 * background fill, then reads every property back through Verify and throws if any value differs.
 * If any step fails, the half-built entity is disposed before the exception propagates, so the
 * caller only ever receives a checked object.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Geo = Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadMTextCreator
{
    internal static MText Create(MTextSpec spec, ObjectId style)
    {
        MText t = new();
        // The new MText belongs to no database yet, so the catch disposes it and rethrows the
        // original exception unchanged.
        try
        {
            t.TextStyleId = style;
            t.TextHeight = spec.Height;
            t.Width = spec.Width;
            t.Normal = Geo.Vector3d.ZAxis;
            t.Direction = Geo.Vector3d.XAxis;
            t.Attachment = AttachmentPoint.TopLeft;
            t.ColumnType = ColumnType.NoColumns;
            t.BackgroundFill = false;
            t.Contents = PlainMTextEncoding.Encode(spec.Paragraphs);
            t.Location = new Geo.Point3d(spec.Position.X, spec.Position.Y, 0);
            Verify(t, spec, style);
            return t;
        }
        catch
        {
            t.Dispose();
            throw;
        }
    }

    internal static void Verify(MText text, MTextSpec spec, ObjectId style)
    {
        // The absolute tolerance is 1e-7, and NaN or infinity never matches; for example, an X of
        // 10.00000005 against 10 passes.
        bool Near(double candidate, double expected) =>
            double.IsFinite(candidate) && Math.Abs(candidate - expected) <= 1e-7;
        // The exact type test rejects subclasses. Contents are decoded back to plain text and
        // compared with the paragraphs joined by '\n', so ["A","B"] must read back as "A\nB".
        if (text.GetType() != typeof(MText) || text.HasFields ||
            text.ColumnType != ColumnType.NoColumns || text.BackgroundFill ||
            text.TextStyleId != style || text.Attachment != AttachmentPoint.TopLeft ||
            !text.Normal.IsEqualTo(Geo.Vector3d.ZAxis) || !text.Direction.IsEqualTo(Geo.Vector3d.XAxis) ||
            !Near(text.Location.X, spec.Position.X) || !Near(text.Location.Y, spec.Position.Y) ||
            !Near(text.Location.Z, 0) || !Near(text.TextHeight, spec.Height) || !Near(text.Width, spec.Width) ||
            MTextContent.PlainText(text.Contents) != string.Join('\n', spec.Paragraphs))
        {
            throw new DomainException("NATIVE_MTEXT_MISMATCH",
                "Native MText does not retain the requested literal paragraphs, placement or style settings.");
        }
    }
}

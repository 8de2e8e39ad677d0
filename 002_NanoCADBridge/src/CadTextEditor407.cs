/*
 * Replaces the string of one plain single-line TEXT entity and then proves that nothing else about
 * it changed. CheckSource rejects any entity that is not exactly DBText, or that holds fields,
 * annotative state, control characters or percent sequences. Apply confirms the stored string
 * still equals the expected one, snapshots its settings, writes the new string, realigns any
 * non-default justification, snapshots again and compares. The caller's check callback runs before
 * each native step.
 */
using System;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;

/// <summary>Minimal native TEXT replacement. No MTEXT expansion, fields, annotative content or percent-code substitution.</summary>
internal static class CadTextEditor407
{
    /// <summary>
    /// The exact-type test also rejects classes derived from DBText; an undefined alignment value
    /// is rejected separately.
    /// </summary>
    internal static void CheckSource(Entity entity)
    {
        if (entity.GetType() != typeof(DBText) || entity is not DBText text || text.HasFields || text.Annotative == AnnotativeStates.True || text.TextString.Any(char.IsControl) || text.TextString.Contains("%<") || text.TextString.Contains("%%"))
        {
            throw new DomainException("UNSUPPORTED_TEXT_TYPE", "Text replacement requires ordinary native single-line TEXT without fields, annotative contexts or CAD percent codes. Native justification and its alignment anchors are retained.");
        }
        if (!Enum.IsDefined(typeof(TextHorizontalMode), text.HorizontalMode) || !Enum.IsDefined(typeof(TextVerticalMode), text.VerticalMode))
        {
            throw new DomainException("UNSUPPORTED_TEXT_TYPE", "Unknown native TEXT alignment requires its owning adapter.");
        }
    }

    /// <summary>
    /// Snapshot taken once before and once after the write, so the two can be compared field by
    /// field.
    /// </summary>
    private sealed record Settings(
        Point3d Position, Point3d Alignment, Vector3d Normal, ObjectId Style,
        TextHorizontalMode Horizontal, TextVerticalMode Vertical,
        double Height, double Width, double Rotation,
        double Oblique, double Thickness, bool MirrorX, bool MirrorY);

    private static Settings Capture(DBText t) => new(t.Position, t.AlignmentPoint, t.Normal, t.TextStyleId, t.HorizontalMode, t.VerticalMode, t.Height, t.WidthFactor, t.Rotation, t.Oblique, t.Thickness, t.IsMirroredInX, t.IsMirroredInY);

    internal static void Apply(Entity entity, ReplaceTextSpec edit, Database database, Action check)
    {
        // Absolute 1e-10 plus relative 1e-12 slack: for 1000 and 1000.0000000005 the difference
        // 5e-10 is within 1.1e-9. Non-finite values never match.
        static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 1e-10 + Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-12;
        static bool Point(Point3d a, Point3d b) => Near(a.X, b.X) && Near(a.Y, b.Y) && Near(a.Z, b.Z);
        static bool Vector(Vector3d a, Vector3d b) => Near(a.X, b.X) && Near(a.Y, b.Y) && Near(a.Z, b.Z);

        check();
        CheckSource(entity);
        DBText t = (DBText)entity;
        // An exact ordinal match stops a stale edit before anything is written.
        if (t.TextString != edit.ExpectedText)
        {
            throw new DomainException("TEXT_CONTENT_CHANGED", "Stored TEXT differs from expected_text after preceding edits.");
        }
        Settings before = Capture(t);
        t.TextString = edit.Text;
        // Zero in both enums is left/baseline, whose text starts at Position, so no realignment is
        // needed.
        if (before.Horizontal != 0 || before.Vertical != 0)
        {
            check();
            // AdjustAlignment must run after changing text because IsFit/IsAligned depend on extents.
            t.AdjustAlignment(database);
        }
        check();
        Settings after = Capture(t);
        // Fit and Aligned must keep Position and Alignment but may change height, width and
        // rotation. Baseline-left keeps only Position. Every other mode keeps Alignment, height,
        // width and rotation.
        bool fitOrAligned = before.Horizontal is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit;
        bool baselineLeft = before.Horizontal == 0 && before.Vertical == 0;
        if (t.TextString != edit.Text || before.Style != after.Style || before.Horizontal != after.Horizontal
            || before.Vertical != after.Vertical || !Vector(before.Normal, after.Normal)
            || !Near(before.Oblique, after.Oblique) || !Near(before.Thickness, after.Thickness)
            || before.MirrorX != after.MirrorX || before.MirrorY != after.MirrorY
            || (baselineLeft || fitOrAligned) && !Point(before.Position, after.Position)
            || !baselineLeft && !Point(before.Alignment, after.Alignment)
            || !fitOrAligned && (!Near(before.Height, after.Height) || !Near(before.Width, after.Width)
                || !Near(before.Rotation, after.Rotation))
            || !double.IsFinite(after.Height) || after.Height <= 0 || !double.IsFinite(after.Width) || after.Width <= 0)
        {
            throw new DomainException("NATIVE_TEXT_MISMATCH", "Native TEXT replacement changed requested content, meaningful alignment anchors or preserved font/format settings.");
        }
    }
}

/*
 * Validates and performs a plain-text replacement on a native aligned, rotated, radial or
 * diametric dimension. CheckSource rejects field-bearing or non-plain text, unexpected text
 * placement, persistent reactors, geometry off the WCS XY plane at Z 0, coordinates beyond 1e9 and
 * invalid styles. Apply runs that check before and after writing the new text, and throws if the
 * edit changed anything besides the text.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using System.Linq;
using System.Text.Json;

namespace NanoCADBridge;

internal static class CadDimensionTextEditor
{
    internal static bool Supported(System.Type type) => type == typeof(AlignedDimension) || type == typeof(RotatedDimension) || type == typeof(RadialDimension) || type == typeof(DiametricDimension);

    internal static void CheckSource(Entity entity, bool allowCreatedLength = false)
    {
        // IsPlain gets the looser bound 4096 only when allowCreatedLength is set; Apply uses it
        // for the text being replaced, while its later check of the new text falls back to 256.
        if (!Supported(entity.GetType()) || entity is not Dimension dimension || dimension.HasFields || !DimensionTextContent.IsPlain(dimension.DimensionText, allowCreatedLength ? 4096 : 256))
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Requires a supported native dimension with plain text and no fields.", false);
        // Diametric dimensions pass only with a manual text position and DIMTMOVE 2; the other
        // three types pass only while their text uses the default automatic position.
        if (!(dimension is DiametricDimension diameter ? !diameter.UsingDefaultTextPosition && diameter.Dimtmove == 2 : dimension.UsingDefaultTextPosition))
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Requires automatic aligned/rotated/radial placement, or a manual diametric dimension already using DIMTMOVE=2.", false);
        using var reactors = dimension.GetPersistentReactorIds();
        if (reactors.Count != 0) throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Dimensions with persistent dependencies are outside this text-edit scope.", false);
        if (dimension.Normal.X != 0 || dimension.Normal.Y != 0 || dimension.Normal.Z != 1 || dimension.Elevation != 0
            || dimension.TextPosition.Z != 0 || !double.IsFinite(dimension.TextPosition.X) || !double.IsFinite(dimension.TextPosition.Y)
            || System.Math.Abs(dimension.TextPosition.X) > 1e9 || System.Math.Abs(dimension.TextPosition.Y) > 1e9 || !double.IsFinite(dimension.TextRotation)
            || dimension.DimensionStyle.IsNull || !dimension.DimensionStyle.IsValid || dimension.DimensionStyle.IsErased)
            throw new DomainException("OUT_OF_SCOPE", "Dimension text editing requires WCSXY/Z0 and a valid existing style.", false);
        // Each definition value read back must be either a three-element point with Z exactly 0 or
        // a single number, and every coordinate or number must be finite with magnitude at most
        // 1e9.
        var definition = Wire.Element(DimensionGeometryReader.Definition(dimension)).EnumerateObject();
        foreach (var property in definition)
        {
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                var values = property.Value.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                if (values.Length != 3 || values[2] != 0 || values.Any(v => !double.IsFinite(v) || System.Math.Abs(v) > 1e9)) throw new DomainException("OUT_OF_SCOPE", "Dimension definition exceeds bounded WCSXY geometry.", false);
            }
            else if (property.Value.ValueKind == JsonValueKind.Number && (!property.Value.TryGetDouble(out var number) || !double.IsFinite(number) || System.Math.Abs(number) > 1e9))
                throw new DomainException("INVALID_GEOMETRY", "Nonfinite or excessive dimension definition.", false);
        }
    }

    internal static void Apply(Entity entity, ReplaceDimensionTextSpec edit, System.Action cancel, bool regenerate)
    {
        // The cancel callback runs before anything is read and again after the write, giving the
        // caller two points at which to abort.
        cancel();
        CheckSource(entity, true);
        var dimension = (Dimension)entity;
        // The stored text must still equal ExpectedText, so a text changed by earlier edits is not
        // overwritten.
        if (dimension.DimensionText != edit.ExpectedText) throw new DomainException("TEXT_CONTENT_CHANGED", "Dimension text differs from expected_text after preceding edits.", false);
        // These values snapshot what the text edit must leave unchanged; the text position is
        // compared only when placement was manual, within 1e-8.
        var original = Wire.Element(DimensionGeometryReader.Definition(dimension));
        var expectedStyle = dimension.DimensionStyle;
        var expectedRotation = dimension.TextRotation;
        var expectedNormal = dimension.Normal;
        var expectedElevation = dimension.Elevation;
        var expectedAutomatic = dimension.UsingDefaultTextPosition;
        var expectedPosition = dimension.TextPosition;
        dimension.DimensionText = edit.Text;
        if (regenerate) dimension.RecomputeDimensionBlock(true);
        cancel();
        // Rechecking with the default bound means the new text must itself pass IsPlain at 256,
        // and the regenerated dimension must still meet every other source rule.
        CheckSource(dimension);
        var actual = Wire.Element(DimensionGeometryReader.Definition(dimension));
        if (dimension.DimensionText != edit.Text || dimension.DimensionStyle != expectedStyle || dimension.TextRotation != expectedRotation || dimension.Normal != expectedNormal || dimension.Elevation != expectedElevation || dimension.UsingDefaultTextPosition != expectedAutomatic || (!expectedAutomatic && dimension.TextPosition.DistanceTo(expectedPosition) > 1e-8) || !DimensionTextGeometry.SameDefinition(original, actual))
            throw new DomainException("NATIVE_DIMENSION_MISMATCH", "Native text edit changed requested text, measured definition, style or orientation.", false);
    }
}

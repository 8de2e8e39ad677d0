/*
 * Moves the dimension line of an aligned or rotated dimension to a requested point while keeping
 * the measurement and text unchanged. CheckSource requires the exact type, passing text checks,
 * automatic text placement, definition coordinates within ±1,000,000 and a computable axis. Apply
 * computes the expected definition before it writes, sets DimLinePoint with z forced to 0 and
 * optionally regenerates. It then checks the source again and compares the definition, style,
 * text, rotation, normal, elevation and, after regeneration, the measurement.
 */
namespace NanoCADBridge;

using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using System.Text.Json;

internal static class CadDimensionLineEditor
{
    internal static void CheckSource(Entity entity)
    {
        // The exact type comparison rejects subclasses.
        if (entity.GetType() != typeof(AlignedDimension) && entity.GetType() != typeof(RotatedDimension))
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Dimension line placement supports exact native aligned/rotated dimensions.");
        CadDimensionTextEditor.CheckSource(entity, false);
        if (!((Dimension)entity).UsingDefaultTextPosition)
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Dimension line placement requires automatic text placement.");
        var definition = Wire.Element(DimensionGeometryReader.Definition((Dimension)entity));
        // Checks every number in every array-valued property of the definition.
        foreach (var value in definition.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Array)
                                     .SelectMany(p => p.Value.EnumerateArray()))
        {
            if (Math.Abs(value.GetDouble()) > 1_000_000) throw new DomainException("OUT_OF_SCOPE", "Dimension placement coordinates exceed +/-1000000mm.");
        }
        // The result is discarded. The call runs here so any exception it raises rejects the
        // source before Apply writes anything.
        _ = DimensionLineGeometry.Axis(definition);
    }

    internal static void Apply(Entity entity, SetDimensionLineSpec edit, Action cancel, bool regenerate)
    {
        cancel();
        CheckSource(entity);
        var d = (Dimension)entity;
        var definition = Wire.Element(DimensionGeometryReader.Definition(d));
        // The expected definition is computed from the unmodified entity and the edit, before any
        // write.
        var expected = DimensionLineGeometry.Expected(definition, edit);
        var style = d.DimensionStyle;
        var text = d.DimensionText;
        var rotation = d.TextRotation;
        var normal = d.Normal;
        var elevation = d.Elevation;
        var point = new Point3d(edit.Point.X, edit.Point.Y, 0);
        switch (d)
        {
        case AlignedDimension a: a.DimLinePoint = point; break;
        default: ((RotatedDimension)d).DimLinePoint = point; break;
        }
        if (regenerate) d.RecomputeDimensionBlock(true);
        cancel();
        // The edited dimension must pass the same checks, so the new point must also stay within
        // the coordinate range.
        CheckSource((Entity)d);
        if (!DimensionTextGeometry.SameDefinition(expected, Wire.Element(DimensionGeometryReader.Definition(d))) ||
            d.DimensionStyle != style || d.DimensionText != text || d.TextRotation != rotation ||
            d.Normal != normal || d.Elevation != elevation)
            throw new DomainException("NATIVE_DIMENSION_MISMATCH", "Dimension placement changed measured endpoints, orientation, text/style or the requested dimension line.");
        if (regenerate)
        {
            double before = DimensionLineGeometry.Axis(definition).Item3;
            double value = d.Measurement;
            // The tolerance is max(1e-7, 1e-8·before). For before = 100 this allows 1e-6. For
            // before = 5 it allows 1e-7. A NaN or infinite measurement always fails.
            if (!double.IsFinite(value) || Math.Abs(value - before) > Math.Max(1e-7, 1e-8 * before))
                throw new DomainException("NATIVE_DIMENSION_MISMATCH", "Dimension placement changed the native measurement.");
        }
    }
}

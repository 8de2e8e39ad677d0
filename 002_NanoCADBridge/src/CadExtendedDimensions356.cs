/*
 * Converts two extended dimension kinds between request specs and native drawing objects. It
 * builds them from 2D specs, reads their geometry and options back as JSON-ready objects, writes
 * new geometry from JSON, and checks a freshly created dimension. Every created point lies on the
 * Z=0 plane, and geometry read through Number is rejected if it is nonfinite. Controls filters the
 * Details snapshot, and VerifyCreated compares a spec-built object against Definition.
 * SetDefinition and VerifyCreated call the supplied cancel action between steps.
 */
namespace NanoCADBridge;
using System;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using System.Text.Json;

internal static class CadExtendedDimensions356
{
    /// <summary>
    /// True only for these two exact runtime types; null or any other type gives false.
    /// </summary>
    internal static bool Supported(Type? type) => type == typeof(ArcDimension) || type == typeof(RadialDimensionLarge);
    /// <summary>
    /// Lifts a 2D point onto the Z=0 plane, e.g. (3, 4) becomes (3, 4, 0).
    /// </summary>
    private static Point3d P(Point2 p) => new(p.X, p.Y, 0.0);
    /// <summary>
    /// The spec's runtime type picks the native constructor; any other spec throws
    /// INVALID_ARGUMENT.
    /// </summary>
    internal static Dimension Create(EntitySpec spec, ObjectId style) => spec switch
    {
        ArcLengthDimensionSpec356 a => new ArcDimension(P(a.Center), P(a.First), P(a.Second), P(a.ArcPoint), a.TextOverride, style),
        JoggedRadiusDimensionSpec356 j => new RadialDimensionLarge(P(j.Center), P(j.ChordPoint), P(j.OverrideCenter), P(j.JogPoint), j.JogAngle, j.TextOverride, style),
        _ => throw new DomainException("INVALID_ARGUMENT", "Unknown extended native dimension.")
    };
    /// <summary>
    /// Returns finite values unchanged and throws OBJECT_READ_FAILED on NaN or either infinity.
    /// </summary>
    private static double Number(double n) { if (!double.IsFinite(n)) throw new DomainException("OBJECT_READ_FAILED", "Extended dimension stores nonfinite geometry."); return n; }
    private static double[] Point(Point3d p) => [Number(p.X), Number(p.Y), Number(p.Z)];
    /// <summary>
    /// Field names and array shapes here must match the expected object built in VerifyCreated,
    /// since SameDefinition compares the two.
    /// </summary>
    internal static object Definition(Dimension d) => d switch
    {
        ArcDimension a => new { CenterPoint = Point(a.CenterPoint), XLine1Point = Point(a.XLine1Point), XLine2Point = Point(a.XLine2Point), ArcPoint = Point(a.ArcPoint) },
        RadialDimensionLarge j => new { Center = Point(j.Center), ChordPoint = Point(j.ChordPoint), OverrideCenter = Point(j.OverrideCenter), JogPoint = Point(j.JogPoint), JogAngle = Number(j.JogAngle) },
        _ => throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Unsupported native extended dimension.")
    };
    /// <summary>
    /// Only arc dimensions yield details, and other kinds give null; parameters appear only when
    /// partial and leader points only when HasLeader, otherwise they are null.
    /// </summary>
    internal static object? Details(Dimension d) => d is ArcDimension a ? new { is_partial = a.IsPartial, arc_start_parameter = a.IsPartial ? Number(a.ArcStartParam) : (double?)null, arc_end_parameter = a.IsPartial ? Number(a.ArcEndParam) : (double?)null, arc_symbol_type = a.ArcSymbolType, has_leader = a.HasLeader, leader1_point = a.HasLeader ? Point(a.Leader1Point) : null, leader2_point = a.HasLeader ? Point(a.Leader2Point) : null, partial_parameter_semantics = "stored_native_arc_options; no implicit parameter_conversion" } : null;
    internal static JsonElement DetailSnapshot(Dimension dimension) => JsonSerializer.SerializeToElement(Details(dimension), Wire.Json);
    /// <summary>
    /// Kinds not listed serialize to a JSON null element rather than throwing.
    /// </summary>
    internal static JsonElement PlacementControls(Dimension dimension) => dimension switch
    {
        ArcDimension a => Wire.Element(new { partial = a.IsPartial, leader = a.HasLeader, symbol_type = a.ArcSymbolType, partial_angles = "native_mode_controls_retained; partial_parameters_observed_in_snapshots_not_certified_as_transformed_physical_span" }),
        RadialDimensionLarge j => Wire.Element(new { jog_angle = Number(j.JogAngle) }),
        _ => JsonSerializer.SerializeToElement<object?>(null, Wire.Json)
    };

    internal static JsonElement Controls(Dimension dimension, bool includeSymbol = true)
    {
        // For non-arc dimensions Details is null, so the snapshot is a JSON null and is returned
        // unchanged.
        var snapshot = DetailSnapshot(dimension);
        if (snapshot.ValueKind != JsonValueKind.Object) return snapshot;
        // Drops both leader points, and also the symbol type when includeSymbol is false; Clone
        // lets each value outlive the snapshot's document.
        return Wire.Element(snapshot.EnumerateObject()
            .Where(field => field.Name is not ("leader1_point" or "leader2_point") && (includeSymbol || field.Name != "arc_symbol_type"))
            .ToDictionary(field => field.Name, field => field.Value.Clone()));
    }
    internal static void SetDefinition(Dimension d, JsonElement value, Action cancel)
    {
        // Cancel runs before each point is read, and a missing property or a short array throws
        // from JsonElement.
        Point3d Get(string name) { cancel(); var p = value.GetProperty(name); return new(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble()); }
        switch (d)
        {
            case ArcDimension a:
                a.CenterPoint = Get("center_point"); a.XLine1Point = Get("xline1_point"); a.XLine2Point = Get("xline2_point"); a.ArcPoint = Get("arc_point"); break;
            default:
                // Any dimension that is not an ArcDimension must be a RadialDimensionLarge, or
                // this cast throws.
                var j = (RadialDimensionLarge)d;
                j.Center = Get("center"); j.ChordPoint = Get("chord_point"); j.OverrideCenter = Get("override_center"); j.JogPoint = Get("jog_point"); j.JogAngle = value.GetProperty("jog_angle").GetDouble(); break;
        }
        // A last cancel check runs after every property has been written.
        cancel();
    }
    internal static void VerifyCreated(Dimension d, EntitySpec spec, ObjectId style, Action cancel)
    {
        cancel();
        // The spec must implement IDimensionCreation, or this cast throws.
        var c = (IDimensionCreation)spec;
        // Style, text, Z-axis normal, zero elevation and no fields must all match what Create
        // requested.
        if (d.DimensionStyle != style || d.DimensionText != c.TextOverride || d.Normal != Vector3d.ZAxis || d.Elevation != 0.0 || d.HasFields)
            throw new DomainException("NATIVE_DIMENSION_MISMATCH", "Extended dimension lost requested native type/style/text/plane.");
        using var reactors = d.GetPersistentReactorIds();
        // A newly created dimension is expected to have no persistent reactors.
        if (reactors.Count != 0) throw new DomainException("NATIVE_DIMENSION_MISMATCH", "New independent dimension gained unrequested dependencies.");
        // Rebuilds the requested points with Z=0, in the same shape Definition produces, so the
        // comparison below checks placement.
        object expected = spec is ArcLengthDimensionSpec356 arc
            ? new { CenterPoint = new[]{ arc.Center.X, arc.Center.Y, 0.0 }, XLine1Point = new[]{ arc.First.X, arc.First.Y, 0.0 }, XLine2Point = new[]{ arc.Second.X, arc.Second.Y, 0.0 }, ArcPoint = new[]{ arc.ArcPoint.X, arc.ArcPoint.Y, 0.0 } }
            : new { Center = new[]{ ((JoggedRadiusDimensionSpec356)spec).Center.X, ((JoggedRadiusDimensionSpec356)spec).Center.Y, 0.0 }, ChordPoint = new[]{ ((JoggedRadiusDimensionSpec356)spec).ChordPoint.X, ((JoggedRadiusDimensionSpec356)spec).ChordPoint.Y, 0.0 }, OverrideCenter = new[]{ ((JoggedRadiusDimensionSpec356)spec).OverrideCenter.X, ((JoggedRadiusDimensionSpec356)spec).OverrideCenter.Y, 0.0 }, JogPoint = new[]{ ((JoggedRadiusDimensionSpec356)spec).JogPoint.X, ((JoggedRadiusDimensionSpec356)spec).JogPoint.Y, 0.0 }, JogAngle = ((JoggedRadiusDimensionSpec356)spec).JogAngle };
        if (!DimensionEditingValidation341.SameDefinition(Wire.Element(expected), Wire.Element(Definition(d))))
            throw new DomainException("NATIVE_DIMENSION_MISMATCH", "Native extended dimension changed requested references or physical placement.");
        cancel();
    }
}

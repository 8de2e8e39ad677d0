/*
 * Validates, reads and applies format settings such as text height, arrows, precision, tolerance
 * and style on native dimensions, inside a transaction the caller supplies. Each entry point first
 * unwraps the entity through CadNativeDimensionBinding357.Bind and disposes that binding when it
 * returns. Apply validates through Resolve and snapshots the measured geometry, leader/arc
 * controls, normal, elevation, text override and text movement. It then writes only the supplied
 * properties and optionally regenerates. Finally it rereads everything and throws
 * NATIVE_FORMAT_MISMATCH if a requested value was lost or an unrequested one moved.
 */
namespace NanoCADBridge;

using Teigha.DatabaseServices;
using Teigha.Geometry;
using System.Text.Json;
using NanoCAD.Contracts;

internal static class CadDimensionFormatEditor
{
    /// <summary>
    /// Throws DomainException instead of returning a result. It rejects anything that is not a
    /// dimension type DimensionGeometryReader supports, dimensions that contain fields, and
    /// dimensions whose style id is null, invalid or erased.
    /// </summary>
    internal static void CheckSource(Entity source)
    {
        using var definition = CadNativeDimensionBinding357.Bind(source);
        // All later checks use the bound entity, not the one passed in.
        source = definition.Value;
        if (source is not Dimension dimension || !DimensionGeometryReader.Supported(dimension.GetType()) || dimension.HasFields)
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Format edits require an ordinary native dimension without fields.");
        if (dimension.DimensionStyle.IsNull || !dimension.DimensionStyle.IsValid || dimension.DimensionStyle.IsErased)
            throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Existing dimension style is unavailable.");
    }

    /// <summary>
    /// Builds the definition without the placement-only keys and clones each value. Apply compares
    /// it before and after an edit, so moving the dimension line, arc point or leader is not
    /// treated as a change, but moving a measured point is.
    /// </summary>
    private static object MeasuredDefinition(Dimension d) => Wire.Element(DimensionGeometryReader.Definition(d)).EnumerateObject().Where(p => p.Name != "dimline_point" && p.Name != "arc_point" && p.Name != "leader_end_point" && p.Name != "leader_length").ToDictionary(p => p.Name, p => p.Value.Clone());

    /// <summary>
    /// Exactly one tuple member is non-null: the data on success, or a message that carries the
    /// exception text when any property read fails.
    /// </summary>
    internal static (object? data, string? unavailable) TryRead(Dimension d)
    {
        try { return (Read(d), null); }
        catch (Exception ex) { return (null, "Effective dimension format is unavailable: " + ex.Message); }
    }

    /// <summary>
    /// Lower deviation is reported as the negated Dimtm, so a Dimtm of 0.02 reads as -0.02. Apply
    /// writes Dimtm = -value, so reading and writing round-trip. Limits wins over deviation when
    /// both flags are set.
    /// </summary>
    internal static object Read(Dimension d) => new { text_height=d.Dimtxt, arrow_size=d.Dimasz, dimension_scale=d.Dimscale, linear_precision=(int)d.Dimdec, angular_precision=(int)d.Dimadec, decimal_separator=d.Dimdsep.ToString(), tolerance_mode=d.Dimlim ? "limits" : d.Dimtol ? "deviation" : "none", upper_deviation=d.Dimtp, lower_deviation=-d.Dimtm, tolerance_precision=(int)d.Dimtdec, deviation_units="native_DIMTP_signed_DIMTM_no_conversion", linear_factor=d.Dimlfac, linear_unit_format=d.Dimlunit, angular_unit_format=d.Dimaunit, text_style_handle=FontCoverage.DimensionStyle(d).Handle.ToString() };

    /// <summary>
    /// Only validates and writes nothing. A requested style name must exist in the dimstyle table
    /// and its record must not be dependent.
    /// </summary>
    internal static void Resolve(Entity source, DimensionFormatSpec edit, Database db, Transaction tr)
    {
        using var definition = CadNativeDimensionBinding357.Bind(source);
        source = definition.Value;
        CheckSource(source);
        if (edit.Properties.DimensionStyle is not null)
        {
            var table = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            if (!table.Has(edit.Properties.DimensionStyle) || ((DimStyleTableRecord)tr.GetObject(table[edit.Properties.DimensionStyle], OpenMode.ForRead)).IsDependent)
                throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Assign an existing local dimension style read from get_structure.");
        }
    }

    /// <summary>
    /// The caller's transaction must have the entity open for write. If cancel throws, the edit is
    /// abandoned before any property changes.
    /// </summary>
    internal static void Apply(Entity source, DimensionFormatSpec edit, Database db, Transaction tr, Action cancel, bool regenerate)
    {
        using var definition = CadNativeDimensionBinding357.Bind(source);
        source = definition.Value;
        cancel();
        Resolve(source, edit, db, tr);
        var d = (Dimension)source;
        var p = edit.Properties;
        // The second argument is true when the edit keeps the current style. These controls are
        // compared again after the edit to catch leader or arc settings that were lost.
        var controls = CadExtendedDimensions356.Controls(d, edit.Properties.DimensionStyle is null);
        var measured = Wire.Element(MeasuredDefinition(d));
        var normal = d.Normal;
        var elevation = d.Elevation;
        var text = d.DimensionText;
        var textMove = d.Dimtmove;
        // Despite its name, Near tests exact equality. An unrequested (null) value always counts
        // as matching.
        static bool Near(double? wanted, double actual) => !wanted.HasValue || wanted.Value == actual;
        static bool Same<T>(T? wanted, T actual) where T : struct, IEquatable<T> => !wanted.HasValue || wanted.Value.Equals(actual);
        if (p.DimensionStyle is not null) d.DimensionStyle = ((DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead))[p.DimensionStyle];
        if (p.TextHeight is { } h) d.Dimtxt = h;
        if (p.ArrowSize is { } a) d.Dimasz = a;
        if (p.DimensionScale is { } s) d.Dimscale = s;
        if (p.LinearPrecision is { } dec) d.Dimdec = dec;
        if (p.AngularPrecision is { } adec) d.Dimadec = adec;
        // Only the first character of the separator string is used.
        if (p.DecimalSeparator is not null) d.Dimdsep = p.DecimalSeparator[0];
        // Any mode other than "deviation" or "limits" clears both flags. For example, "foo" is
        // written as none, reads back as "none", and then fails the mismatch check below.
        if (p.ToleranceMode is not null) { d.Dimtol = p.ToleranceMode == "deviation"; d.Dimlim = p.ToleranceMode == "limits"; }
        if (p.UpperDeviation is { } u) d.Dimtp = u;
        if (p.LowerDeviation is { } lo) d.Dimtm = -lo;
        if (p.TolerancePrecision is { } tdec) d.Dimtdec = tdec;
        // Restores the original text movement if an earlier write, such as a style change, altered
        // it.
        if (d.Dimtmove != textMove) d.Dimtmove = textMove;
        FontCoverage.RequireEntity(tr, d);
        // When deviation tolerance is on, the dimension's text style must also cover the "±"
        // glyph.
        if (d.Dimtol) FontCoverage.Require(tr, FontCoverage.DimensionStyle(d), "±");
        // Cancellation is checked again before regeneration.
        if (regenerate) { cancel(); d.RecomputeDimensionBlock(true); }
        // Every supplied value is compared with what the entity reports after the writes and any
        // regeneration.
        if (!Near(p.TextHeight, d.Dimtxt) || !Near(p.ArrowSize, d.Dimasz) || !Near(p.DimensionScale, d.Dimscale) || !Same(p.LinearPrecision, d.Dimdec) || !Same(p.AngularPrecision, d.Dimadec) || !Same(p.TolerancePrecision, d.Dimtdec) || !Near(p.UpperDeviation, d.Dimtp) || !Near(p.LowerDeviation, -d.Dimtm) || (p.DecimalSeparator is not null && d.Dimdsep != p.DecimalSeparator[0]) || (p.ToleranceMode is not null && (d.Dimlim ? "limits" : d.Dimtol ? "deviation" : "none") != p.ToleranceMode) || (p.DimensionStyle is not null && !d.DimensionStyle.Equals(((DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead))[p.DimensionStyle])))
            throw new DomainException("NATIVE_FORMAT_MISMATCH", "Native dimension format did not retain the requested settings.");
        if (!ModelParameterSnapshot.Equivalent(controls, CadExtendedDimensions356.Controls(d, edit.Properties.DimensionStyle is null))) throw new DomainException("NATIVE_FORMAT_MISMATCH", "Native format changed retained explicit arc partial/leader controls.");
        // Compares the measured definition, normal, elevation, text override and text movement
        // with the snapshots taken before any write.
        if (!ModelParameterSnapshot.Equivalent(measured, Wire.Element(MeasuredDefinition(d))) || d.Normal != normal || d.Elevation != elevation || d.DimensionText != text || d.Dimtmove != textMove) throw new DomainException("NATIVE_FORMAT_MISMATCH", "Dimension format changed measured references or an unrequested text/movement policy.");
    }
}

/*
 * Turns a dimension request, whose points may be snap references, into a resolved dimension
 * entity. Materialize resolves each stored point through the caller's function and builds a wire
 * dictionary keyed by the names DimensionCreateSnaps.Field gives each point role. It adds
 * kind-specific scalars, then converts the dictionary to JSON for
 * CreateValidation.ParseResolvedDimension along with SourcePath and the layer.
 * DimensionCreateSnaps also lists the supported kinds, gives the point roles each kind expects,
 * and spots snap fields by their _snap suffix.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public sealed record SnappedDimensionSpec(
    string Kind,
    DimensionCreatePoint[] Points,
    double Rotation,
    double LeaderLength,
    string Axis,
    double JogAngle,
    string DimensionStyle,
    string TextOverride,
    string LayerName,
    DimensionSourcePoint385[]? Associations) : EntitySpec("Dimension", LayerName), IDimensionCreation, INativeSnappedCreation
{
    /// <summary>
    /// Kept out of JSON serialization, and passed to ParseResolvedDimension as this entity's path.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SourcePath { get; init; } = "$.entities[0]";

    /// Point resolution order is schema order (never library order).
    public EntitySpec Materialize(Func<PlanarPointInput, Point2> resolve)
    {
        var wire = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["type"] = "Dimension",
            ["kind"] = Kind,
            ["layer"] = Layer,
            ["dimension_style"] = DimensionStyle,
            ["text_override"] = TextOverride
        };
        foreach (var point in Points)
        {
            // resolve runs once per point, in Points order, and a repeated role makes Add throw
            // because the key already exists.
            var coordinate = resolve(point.Input);
            wire.Add(DimensionCreateSnaps.Field(point.Role), new[] { coordinate.X, coordinate.Y });
        }
        // Only the scalar for the current kind is written, so an aligned dimension carries no
        // rotation and an ordinate carries axis but no leader_length.
        if (Kind == "rotated") wire.Add("rotation", Rotation);
        if (Kind is "radial" or "diametric") wire.Add("leader_length", LeaderLength);
        if (Kind == "ordinate") wire.Add("axis", Axis);
        if (Kind == "jogged_radial") wire.Add("jog_angle", JogAngle);
        // When Associations is null the key is left out entirely, rather than written as an empty
        // array.
        if (Associations is not null)
            wire.Add("associations", Associations.Select(binding => new { role = binding.Role, source_handle = binding.SourceHandle, snap = binding.Snap }).ToArray());
        return CreateValidation.ParseResolvedDimension(Wire.Element(wire), SourcePath, Layer);
    }
}

public static class DimensionCreateSnaps
{
    public static bool Supports(string kind) => kind is "aligned" or "rotated" or "radial" or "diametric"
        or "angular_3point" or "angular_2line" or "jogged_radial" or "ordinate" or "arc_length";
    /// <summary>
    /// EnumerateObject throws unless item is a JSON object, and the suffix match is ordinal, so
    /// _SNAP does not count.
    /// </summary>
    public static bool HasSnap(JsonElement item) => item.EnumerateObject().Any(field => field.Name.EndsWith("_snap", StringComparison.Ordinal));
    /// <summary>
    /// An unknown kind raises an INVALID_ARGUMENT input error at $.kind; angular_2line, for
    /// example, expects five roles: each line's start and end, then the arc point.
    /// </summary>
    public static DimensionPointRole[] Roles(string kind) => kind switch
    {
        "aligned" or "rotated" => [DimensionPointRole.XLine1, DimensionPointRole.XLine2, DimensionPointRole.DimLinePoint],
        "radial" => [DimensionPointRole.Center, DimensionPointRole.ChordPoint],
        "diametric" => [DimensionPointRole.ChordPoint, DimensionPointRole.FarChordPoint],
        "angular_3point" or "arc_length" => [DimensionPointRole.Center, DimensionPointRole.XLine1, DimensionPointRole.XLine2, DimensionPointRole.ArcPoint],
        "angular_2line" => [DimensionPointRole.XLine1Start, DimensionPointRole.XLine1End, DimensionPointRole.XLine2Start, DimensionPointRole.XLine2End, DimensionPointRole.ArcPoint],
        "ordinate" => [DimensionPointRole.Origin, DimensionPointRole.DefiningPoint, DimensionPointRole.LeaderEndPoint],
        "jogged_radial" => [DimensionPointRole.Center, DimensionPointRole.ChordPoint, DimensionPointRole.OverrideCenter, DimensionPointRole.JogPoint],
        _ => throw InputError.Create("$.kind", "Select an ordinary coordinate-based dimension kind.", null, "INVALID_ARGUMENT")
    };
    /// <summary>
    /// An enum value not listed here throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Field(DimensionPointRole role) => role switch
    {
        DimensionPointRole.Center => "center",
        DimensionPointRole.XLine1 => "xline1",
        DimensionPointRole.XLine2 => "xline2",
        DimensionPointRole.DimLinePoint => "dimline_point",
        DimensionPointRole.ChordPoint => "chord_point",
        DimensionPointRole.FarChordPoint => "far_chord_point",
        DimensionPointRole.XLine1Start => "xline1_start",
        DimensionPointRole.XLine1End => "xline1_end",
        DimensionPointRole.XLine2Start => "xline2_start",
        DimensionPointRole.XLine2End => "xline2_end",
        DimensionPointRole.ArcPoint => "arc_point",
        DimensionPointRole.Origin => "origin",
        DimensionPointRole.DefiningPoint => "defining_point",
        DimensionPointRole.LeaderEndPoint => "leader_end_point",
        DimensionPointRole.OverrideCenter => "override_center",
        DimensionPointRole.JogPoint => "jog_point",
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };
}

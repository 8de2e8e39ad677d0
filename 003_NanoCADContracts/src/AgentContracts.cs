/*
 * Turns a JSON face query into an immutable record and then uses it to filter candidate faces by
 * surface kind, axis direction, cylinder radius and distance from a datum point. Parse allows only
 * known property names, rejects duplicates, enforces which fields must appear together, scales the
 * direction to unit length and fills paging defaults. Accept is then called once per candidate
 * face with its origin, axis and radius, and reports the measured datum distance. A separate
 * record carries the inputs for a feature deletion edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace NanoCAD.Contracts;
public sealed record ModelFaceQuery(string Surface, double[]? Direction, double AngleToleranceDegrees, double[]? DatumPoint, double? MaxDistance, double? MinRadius, double? MaxRadius, int StartIndex, int PageSize, string? AdjacentTo)
{
    public bool DirectBrep { get; init; }
    public string? CylinderRole { get; init; }
    public static ModelFaceQuery Parse(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw Invalid("Expected an object.");
        var f = new Dictionary<string, JsonElement>(System.StringComparer.Ordinal);
        // TryAdd fails on a repeated name, so a duplicated key is rejected instead of the last one
        // silently winning.
        foreach (var p in input.EnumerateObject()) if (p.Name is not ("surface" or "direction" or "page_size" or "angle_tolerance_degrees" or "datum_point" or "start_index" or "max_distance" or "adjacent_to_face_id" or "min_radius" or "max_radius" or "identity_space" or "cylinder_role") || !f.TryAdd(p.Name, p.Value)) throw Invalid($"Unknown or duplicate property {p.Name}.");
        if (!f.TryGetValue("surface", out var s) || s.ValueKind != JsonValueKind.String || s.GetString() is not ("plane" or "cylinder")) throw Invalid("Choose plane or cylinder.");
        var surface = s.GetString()!;
        var direction = Doubles("direction", ref f);
        if (direction is not null)
        {
            // Dividing by the largest absolute component before taking the norm keeps squaring
            // from overflowing or underflowing. For example, [0,0,1e200] becomes [0,0,1] with norm
            // 1. An all-zero vector gives scale 0 and is rejected.
            var scale = direction.Max(Math.Abs);
            if (scale == 0) throw Invalid("direction must be nonzero.");
            direction = direction.Select(v => v / scale).ToArray();
            var norm = Math.Sqrt(direction.Sum(v => v * v));
            direction = direction.Select(v => v / norm).ToArray();
        }
        var angle = Double("angle_tolerance_degrees", ref f);
        // Negative values are already rejected by Double, so a valid tolerance lies from 0 to 90.
        // Omitting it with a direction set defaults it to 0, which accepts only axes that are
        // parallel or antiparallel.
        if (angle > 90 || angle.HasValue && direction is null) throw Invalid("Angle tolerance requires a direction and a value from 0 to 90.");
        var datum = Doubles("datum_point", ref f);
        var distance = Double("max_distance", ref f);
        // The equality test fails unless both fields are present or both are absent. This is why
        // Accept can rely on MaxDistance whenever DatumPoint is set.
        if ((datum is null) == distance.HasValue) throw Invalid("Specify datum_point and max_distance together.");
        var minRadius = Double("min_radius", ref f);
        var maxRadius = Double("max_radius", ref f);
        // A lifted comparison with a null bound is false, so a single bound is accepted and only a
        // reversed pair fails.
        if ((minRadius.HasValue || maxRadius.HasValue) && surface != "cylinder" || minRadius > maxRadius) throw Invalid("A radius range must be ordered and applies to cylinders.");
        string? adjacent = null;
        if (f.TryGetValue("adjacent_to_face_id", out var adjacentElement))
        {
            if (adjacentElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(adjacentElement.GetString())) throw Invalid("Choose a current model_face_id for adjacency.");
            adjacent = adjacentElement.GetString();
        }
        bool direct = false;
        if (f.TryGetValue("identity_space", out var identity))
        {
            if (identity.ValueKind != JsonValueKind.String || identity.GetString() is not ("model" or "brep")) throw Invalid("identity_space must be model or brep.");
            direct = identity.GetString() == "brep";
        }
        string? role = null;
        if (f.TryGetValue("cylinder_role", out var roleElement))
        {
            if (!direct || surface != "cylinder" || roleElement.ValueKind != JsonValueKind.String || roleElement.GetString() is not ("bore" or "external")) throw Invalid("cylinder_role requires a brep cylinder query and must be bore or external.");
            role = roleElement.GetString();
        }
        // NumberStyles.None rules out signs and whitespace, and the round trip rules out leading
        // zeros. For example, "007" parses to 7 but fails because "7" differs from "007".
        if (direct && adjacent is not null && (!long.TryParse(adjacent, NumberStyles.None, CultureInfo.InvariantCulture, out var brepNeighborId) || brepNeighborId <= 0 || brepNeighborId.ToString(CultureInfo.InvariantCulture) != adjacent))
            throw Invalid("A brep neighbor requires the current positive native face ID from the same body.");
        // The defaults are angle 0, start_index 0 and page_size 30. page_size must be at least 1,
        // and the code sets no upper limit.
        return new(surface, direction, angle ?? 0, datum, distance, minRadius, maxRadius, Int("start_index", 0, 0, ref f), Int("page_size", 1, 30, ref f), adjacent) { DirectBrep = direct, CylinderRole = role };
    }
    public bool Accept(double[] origin, double[] axis, double? radius, out double? datumDistance)
    {
        datumDistance = null;
        // Null MinRadius or MaxRadius makes its comparison false, so a missing bound never rejects
        // a face.
        if (Surface == "cylinder" && (radius is null || !double.IsFinite(radius.Value) || radius <= 0 || radius < MinRadius || radius > MaxRadius)) return false;
        var norm = Math.Sqrt(axis.Sum(x => x * x)); if (!double.IsFinite(norm) || norm == 0) return false;
        var unit = axis.Select(x => x / norm).ToArray();
        // The absolute dot product lets opposite axes match. The 1e-14 slack lets a parallel axis
        // pass at tolerance 0 despite rounding, for example a dot product of 0.9999999999999999
        // against cos 0 = 1.
        if (Direction is not null && Math.Abs(Direction.Zip(unit).Sum(x => x.First * x.Second)) + 1e-14 < Math.Cos(AngleToleranceDegrees * Math.PI / 180)) return false;
        if (DatumPoint is null) return true;
        var w = DatumPoint.Zip(origin).Select(x => x.First - x.Second).ToArray();
        var along = w.Zip(unit).Sum(x => x.First * x.Second);
        // For a plane this is the distance along the normal. For a cylinder it is the
        // perpendicular distance to the axis line. For example, with axis z through the origin and
        // datum (3,4,5), along is 5, the residual is (3,4,0) and the distance is 5.
        datumDistance = Surface == "plane" ? Math.Abs(along) : Math.Sqrt(w.Select((a, i) => a - along * unit[i]).Sum(a => a * a));
        return datumDistance <= MaxDistance;
    }
    static DomainException Invalid(string message) => new("INVALID_ARGUMENT", "face_query: " + message, false);
    internal static double Number(JsonElement v, string field) => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : throw Invalid(field + " must be finite.");
    /// <summary>
    /// Every optional double field goes through this check, which makes all of them nonnegative.
    /// </summary>
    static double? Double(string field, ref Dictionary<string, JsonElement> f) { if (!f.TryGetValue(field, out var v)) return null; var n = Number(v, field); if (n < 0) throw Invalid(field + " must be nonnegative."); return n; }
    static double[]? Doubles(string field, ref Dictionary<string, JsonElement> f)
    {
        if (!f.TryGetValue(field, out var v)) return null; if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 3) throw Invalid(field + " requires three WCS values.");
        return v.EnumerateArray().Select(n => Number(n, field)).ToArray();
    }
    /// <summary>
    /// A missing field returns the fallback without checking it against the minimum.
    /// </summary>
    static int Int(string field, int minimum, int fallback, ref Dictionary<string, JsonElement> f) { if (!f.TryGetValue(field, out var v)) return fallback; if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n < minimum) throw Invalid("Invalid " + field + "."); return n; }
}
public sealed record ModelFeatureDeletionSpec378(string[] Targets, string FeatureId, string ExpectedDeletionToken, string ExpectedLastItemId, string ExpectedRemainingLastItemId, string[] RetirableDriverIds, string? ExpectedRetainedProfileId = null) : EditSpec("delete_model_feature", Targets);

using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>An unbounded native Ray or Xline; UnitDirection is normalized without changing its sign.</summary>
public sealed record ConstructionCurve443(string NativeType, Point3 BasePoint, Point3 UnitDirection, string LayerName)
    : EntitySpec(NativeType, LayerName);

public static class ConstructionCurves443
{
    /// <summary>Reads one Ray or Xline item: type, layer, base_point[3] and direction[3].</summary>
    public static ConstructionCurve443 Parse(JsonElement item, string path, string layer)
    {
        if (item.ValueKind != JsonValueKind.Object) throw Invalid(path, "Expected object.");
        // Duplicates are caught here because TryGetProperty below would see only one of the
        // repeated names.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in item.EnumerateObject())
            if (!seen.Add(property.Name) || property.Name is not ("type" or "layer" or "base_point" or "direction"))
                throw Invalid(path + "." + property.Name, "Unknown or duplicate field.");
        var type = item.TryGetProperty("type", out var typeValue) && typeValue.ValueKind == JsonValueKind.String ? typeValue.GetString() : null;
        if (type is not ("Ray" or "Xline")) throw Invalid(path + ".type", "Use Ray or Xline.");
        if (!item.TryGetProperty("base_point", out var basePoint)) throw Invalid(path + ".base_point", "Required field is missing.");
        if (!item.TryGetProperty("direction", out var direction)) throw Invalid(path + ".direction", "Required field is missing.");
        var origin = PointCoordinates408.Parse(basePoint, path + ".base_point");
        var vector = PointCoordinates408.Parse(direction, path + ".direction");
        // The squares can overflow. For example, components near 1e200 give an infinite length and
        // are rejected even though each one is finite.
        var length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
        if (!double.IsFinite(length) || length == 0)
            throw new DomainException("INVALID_GEOMETRY", path + ".direction: Use a finite nonzero WCS direction.", false, new { path = path + ".direction" });
        // Only the length changes, never the sign. For example, (3, 0, 4) has length 5 and becomes
        // (0.6, 0, 0.8).
        return new ConstructionCurve443(type, origin, new Point3(vector.X / length, vector.Y / length, vector.Z / length), layer);
    }

    static DomainException Invalid(string path, string message) => new("INVALID_ARGUMENT", path + ": " + message, false, new { path });
}

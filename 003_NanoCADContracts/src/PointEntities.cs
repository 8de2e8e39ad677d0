/*
 * Checks points against native extents, maps native containment answers to labels, reads and
 * transforms point coordinates, and declares the point entity and edit records.
 * OutsideNativeBounds rejects malformed or unordered extents, then tests each axis with a
 * tolerance margin. Classify accepts only consistent pairs of classification and container
 * nullness. Parse turns a JSON array of three finite numbers into a Point3, and World maps a
 * frame-local point into world coordinates using the frame's axes and normal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public static class PointContainment {
    public static bool OutsideNativeBounds(double[] point, double[] min, double[] max) {
        if (point.Length != 3 || min.Length != 3 || max.Length != 3 || point.Concat(min).Concat(max).Any(v => !double.IsFinite(v)) || Enumerable.Range(0, 3).Any(i => min[i] > max[i])) throw new DomainException("INVALID_GEOMETRY", "Containment requires finite ordered native extents.");
        // The margin grows with the largest extent magnitude: at scale 5e8 it is 5e-4, while below
        // 1e6 it stays at 1e-6.
        var scale = min.Concat(max).Select(Math.Abs).Max();
        var margin = Math.Max(1e-6, scale * 1e-12);
        return Enumerable.Range(0, 3).Any(i => point[i] < min[i] - margin || point[i] > max[i] + margin);
    }

    /// <summary>
    /// Only three pairs pass; for example "Inside" with a null container throws
    /// NATIVE_CONTAINMENT_MISMATCH, as does any unknown label.
    /// </summary>
    public static string Classify(string nativeClassification, bool containerIsNull) => (nativeClassification, containerIsNull) switch {
        ("Inside", false) => "inside",
        ("Outside", true) => "outside",
        ("OnBoundary", false) => "boundary",
        _ => throw new DomainException("NATIVE_CONTAINMENT_MISMATCH", "Native face classification or containing topology is inconsistent.", false, new { nativeClassification, containerIsNull })
    };
}

public sealed record PointSpec408(Point3 Position, string LayerName) : EntitySpec("Point", LayerName);

public sealed record PointFromNativeSnapSpec(NativeCurveSnap PositionSnap, string LayerName) : EntitySpec("Point", LayerName);

public static class PointCoordinates408 {
    public static Point3 Parse(JsonElement value, string path) {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3 || value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var d) || !double.IsFinite(d)))
            throw new DomainException("INVALID_ARGUMENT", path + ": Expected three finite coordinates in millimeters.", false, new { path });
        return new Point3(value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble());
    }

    public static Point3 World(Point3 position, SketchPlaneSpec? frame) {
        // A null frame means the position is already in world coordinates.
        if (frame is null) return position;
        var normal = DrawingWorkplane.Normal(frame);
        // World = Origin + x·XAxis + y·YAxis + z·normal; origin (10,0,0), XAxis (0,1,0), YAxis
        // (-1,0,0) and point (2,3,0) give (7,2,0).
        var world = new Point3(
            frame.Origin.X + position.X * frame.XAxis.X + position.Y * frame.YAxis.X + position.Z * normal.X,
            frame.Origin.Y + position.X * frame.XAxis.Y + position.Y * frame.YAxis.Y + position.Z * normal.Y,
            frame.Origin.Z + position.X * frame.XAxis.Z + position.Y * frame.YAxis.Z + position.Z * normal.Z);
        // Large local values or axes can overflow to infinity during the sum, so the result is
        // checked again.
        if (!new[] {world.X, world.Y, world.Z}.All(double.IsFinite)) throw new DomainException("INVALID_GEOMETRY", "Point coordinates transformed to WCS must remain finite.");
        return world;
    }
}

public sealed record PointPositionEdit408(string[] Targets, Point3 ExpectedPosition, Point3 Position, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec? Workplane = null) : EditSpec("set_point_position", Targets);

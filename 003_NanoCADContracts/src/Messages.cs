/*
 * Immutable records describe an extruded solid as JSON: a sketch plane, a profile and a distance.
 * A separate record carries the area, volume, centroid, bounds and normal values. Optional members
 * are left out of the JSON when they are null or false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Serialized keys keep these snake_case parameter names unless serializer options rename them.
/// </summary>
public sealed record ModelExtrusionOwnedMetadataChange357(
    int added_manager_count,
    string added_manager_handles_sha256,
    bool private_manager_to_driver_affinity_verified,
    string scope);
public sealed record SketchPlaneSpec(Point3 Origin, Point3 XAxis, Point3 YAxis);
public sealed record ModelProfileSpec(
    string Kind,
    Point2 Center,
    double Radius,
    Point2[] Vertices = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double[]? Bulges = null);
/// <summary>
/// The base EntitySpec gets the fixed kind "Solid3d" and this record's LayerName.
/// </summary>
public sealed record ModelExtrusionSpec(
    SketchPlaneSpec Plane,
    ModelProfileSpec Profile,
    double Distance,
    string Direction,
    string Name,
    string LayerName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool EditableProfile = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NativeSketchInitialization385? NativeGeometry = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Point3? RegionPoint = null) : EntitySpec("Solid3d", LayerName);
/// <summary>
/// Plain positional record with no omission attributes, so every value is always written.
/// </summary>
public sealed record ExtrusionOracle(
    double Area,
    double Volume,
    Point3 Centroid,
    Point3 Min,
    Point3 Max,
    Point3 Normal);

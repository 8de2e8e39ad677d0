/*
 * Serializable contracts for solid edits: a face reference, a transform description, and two specs
 * built on EditSpec, where the whole-solid transform always sends "transform_solid" as its kind
 * and face edits pass their own Kind through.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record SolidFaceProfile390(
    string Handle,
    string TopologyToken,
    string NativeId);

public sealed record SolidEditTransform(
    string Kind,
    Point3 Displacement,
    Point3 Origin,
    Point3 Direction,
    double Angle,
    double Factor);

/// <summary>
/// Targets is forwarded unchanged to EditSpec alongside the fixed kind.
/// </summary>
public sealed record TransformSolidSpec(
    string[] Targets,
    SolidEditTransform Transform) : EditSpec("transform_solid", Targets);

/// <summary>
/// PathHandle and PathToken are left out of written JSON when null, so face edits without a path
/// carry neither property.
/// </summary>
public sealed record SolidFaceEditSpec(
    string Kind,
    string[] Targets,
    string TopologyToken,
    string[] Faces,
    double Distance,
    double Angle,
    Point3 Origin,
    Point3 Direction,
    SolidEditTransform Transform,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PathHandle = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PathToken = null)
    : EditSpec(Kind, Targets);

/*
 * Holds the parameters for building a Solid3d from a face profile: kind, profile face, direction
 * vector, origin, angles, path handle, base point, align and bank flags, twist, scale and layer.
 * The fixed type "Solid3d" and the layer name are passed up to EntitySpec.
 */
namespace NanoCAD.Contracts;

public sealed record FaceProfileSolidSpec390(
    string Kind,
    SolidFaceProfile390 ProfileFace,
    Point3 Vector,
    Point3 Origin,
    double Angle,
    double StartAngle,
    string PathHandle,
    Point3 BasePoint,
    bool Align,
    bool Bank,
    double Twist,
    double Scale,
    string LayerName,
    string? PathToken = null)
    : EntitySpec("Solid3d", LayerName)
{
    /// <summary>
    /// Each positional parameter is re-declared as an init property set from that parameter.
    /// </summary>
    public string Kind { get; init; } = Kind;
    public SolidFaceProfile390 ProfileFace { get; init; } = ProfileFace;
    public Point3 Vector { get; init; } = Vector;
    public Point3 Origin { get; init; } = Origin;
    public double Angle { get; init; } = Angle;
    public double StartAngle { get; init; } = StartAngle;
    public string PathHandle { get; init; } = PathHandle;
    public Point3 BasePoint { get; init; } = BasePoint;
    public bool Align { get; init; } = Align;
    public bool Bank { get; init; } = Bank;
    public double Twist { get; init; } = Twist;
    public double Scale { get; init; } = Scale;
    public string LayerName { get; init; } = LayerName;
    /// <summary>
    /// PathToken is optional; when it is null, System.Text.Json leaves the key out of the output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? PathToken { get; init; } = PathToken;
}

/*
 * Records describing 3D solids: primitives chosen by Kind with optional shape parameters, and
 * boolean combinations of existing solids named by handle. Both report entity type "Solid3d".
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record SolidBooleanSpec(string Operator, string[] SourceHandles, string LayerName)
    : EntitySpec("Solid3d", LayerName)
{
}

public sealed record SolidSpec(string Kind, Point3 Center, Point3 Size, double Radius, double Height,
    string LayerName) : EntitySpec("Solid3d", LayerName)
{
    /// <summary>
    /// Each optional parameter below is omitted from written JSON when null, so only the ones a
    /// Kind sets appear.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? TopRadius { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MinorRadius { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Sides { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchPlaneSpec? BaseFrame { get; init; }
}

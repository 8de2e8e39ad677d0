using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>One contour cut or extension using the standard native tool flow.</summary>
public sealed record NativeContourFinishingSpec342(
    string Kind,
    string[] Targets,
    string ExpectedCurveToken,
    string[] BoundaryHandles,
    double[] CutParameters,
    bool EraseSource,
    Point3 PickPointWcs,
    string End,
    Point3 TargetPointWcs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SketchPlaneSpec? Workplane = null) : EditSpec(Kind, Targets)
{
    /// <summary>Optional snap for the pick point.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeCurveSnap? PickSnap { get; init; }

    /// <summary>Optional expected number of kept pieces.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ExpectedKeptPieces { get; init; }
}

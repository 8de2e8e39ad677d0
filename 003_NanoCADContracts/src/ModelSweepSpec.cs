using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Sweep payload. Omitted TaperAngle is zero.</summary>
public sealed record ModelSweepSpec : EntitySpec
{
    public required ModelExtrusionSpec Section { get; init; }
    public required string[] PathHandles { get; init; }
    /// <summary>
    /// Used when the payload omits Orientation; Section and PathHandles must always be present.
    /// </summary>
    public string Orientation { get; init; } = "ParallelNoRotation";
    public double TaperAngle { get; init; }
}

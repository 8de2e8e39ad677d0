using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>Sweep payload. Omitted TaperAngle is zero.</summary>
public sealed record ModelSweepSpec(
    ModelExtrusionSpec Section,
    string[] PathHandles,
    /// <summary>
    /// Used when the payload omits Orientation; Section and PathHandles must always be present.
    /// </summary>
    string Orientation = "ParallelNoRotation",
    double TaperAngle = 0) : EntitySpec("Solid3d", Section.LayerName);

using System.Linq;

namespace NanoCAD.Contracts;

/// <summary>Drilled-copy edit input supplied directly by the host command flow.</summary>
public sealed record SolidDrillEditSpec(
    string[] Targets,
    Point3 Start,
    Point3 Direction,
    double Radius,
    double Depth) : EditSpec("drill_solid", Targets)
{
    /// <summary>Converts this host spec to the existing immutable implementation input.</summary>
    public DrilledSolidCopySpec AsCopySpec(string layer) =>
        new(Targets.Single(), Start, Direction, Radius, Depth, layer);
}

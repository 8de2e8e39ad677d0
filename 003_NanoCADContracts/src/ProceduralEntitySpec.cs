using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Multileader (MULTILEADER / LEADER) arrow + landing + text definition.</summary>
public sealed record MLeaderSpec(
    Point2[] Vertices,
    Point2 TextPosition,
    string Text,
    double TextHeight,
    string TextStyle,
    string MLeaderStyle,
    string LayerName
) : EntitySpec("MLeader", LayerName);

/// <summary>A single inner hole for a hatch — arbitrary polygon or circular.</summary>
public sealed record HatchHole(Point2[]? Vertices = null, Point2? Center = null, double Radius = 0.0);

/// <summary>Hatch / fill boundary definition.</summary>
public sealed record HatchSpec(
    Point2[] Boundary,
    string LayerName,
    string PatternName = "SOLID",
    double PatternAngle = 0.0,
    double PatternScale = 1.0,
    HatchHole[]? Holes = null
) : EntitySpec("Hatch", LayerName);

/// <summary>
/// Associative hatch — pattern tracks its boundary loops by handle.
///
/// BoundaryHandle: handle of the primary closed boundary entity (LINE/PLINE/CIRCLE/…).
/// BoundaryGroups: boundary loops for multi-loop hatches; left null the hatch
/// uses BoundaryHandle as its single loop.
/// PatternName: pattern keyword or SOLID for a solid fill.
/// PatternAngle (degrees) / PatternScale: pattern rotation and scale.
/// OriginOcs: optional hatch origin in OCS.
/// HatchStyle: fill style keyword, "normal" by default.
/// </summary>
public sealed record AssociativeHatchSpec(
    string BoundaryHandle,
    string LayerName,
    string[][]? BoundaryGroups = null,
    string PatternName = "SOLID",
    double PatternAngle = 0.0,
    double PatternScale = 1.0,
    Point2? OriginOcs = null,
    string HatchStyle = "normal"
) : EntitySpec("Hatch", LayerName)
{
    /// <summary>
    /// Only null falls back to a single loop holding BoundaryHandle. A non-null BoundaryGroups
    /// replaces it entirely, so BoundaryHandle is not added unless a group lists it, and an empty
    /// array yields no loops.
    /// </summary>
    public string[][] Groups() => BoundaryGroups ?? [[BoundaryHandle]];

    /// <summary>
    /// Flattens the groups in order and keeps duplicates, e.g. [["A","B"],["C","A"]] gives
    /// ["A","B","C","A"].
    /// </summary>
    public string[] SourceHandles() => Groups().SelectMany(group => group).ToArray();
}

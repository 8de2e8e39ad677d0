using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>Common generated edit head.</summary>
public abstract record EditSpec(string Operation, string[] Handles);

/// <summary>A world or proposed-sketch delta move request.</summary>
public sealed record MoveSpec(
    string[] Targets,
    Point2 Displacement,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SketchPlaneSpec Workplane = null)
    : EditSpec("move", Targets);

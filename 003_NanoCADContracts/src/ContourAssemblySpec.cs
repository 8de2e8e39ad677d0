/*
 * Edit request record that forwards Kind and Targets to the EditSpec base and adds contour sources
 * and options.
 */
namespace NanoCAD.Contracts;

/// <summary>
/// Workplane is optional and defaults to null when omitted.
/// </summary>
public sealed record ContourAssemblySpec(
    string Kind,
    string[] Targets,
    ContourSource[] Sources,
    bool EraseSources,
    bool Closed,
    bool[] Reverse,
    double[] Distances,
    SketchPlaneSpec? Workplane = null) : EditSpec(Kind, Targets);

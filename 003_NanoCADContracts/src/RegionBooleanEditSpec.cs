/*
 * Record asking for a named boolean operator between target regions and tool handles.
 */
namespace NanoCAD.Contracts;

public sealed record RegionBooleanEditSpec(string[] Targets,string Operator,string[] ToolHandles):EditSpec("boolean_region",Targets);

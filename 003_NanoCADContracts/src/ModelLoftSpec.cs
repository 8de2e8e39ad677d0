/*
 * Describes a Solid3d loft through extrusion sections, a path handle and groups of guide handles.
 */
namespace NanoCAD.Contracts;
/// <summary>
/// The layer comes from Sections[0], so Sections must hold at least one item.
/// </summary>
public sealed record ModelLoftSpec(ModelExtrusionSpec[] Sections,string PathHandle,string[][] GuideHandles):EntitySpec("Solid3d",Sections[0].LayerName);

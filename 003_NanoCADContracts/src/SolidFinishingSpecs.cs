/*
 * Describes fillet, chamfer and shell requests in two forms: an edit form that names target
 * entities, and a copy form that produces a new Solid3d on a given layer. AsCopySpec turns the
 * edit form into the copy form. The copy form can check its chosen edges against a boundary set
 * supplied by the caller.
 */
using System.Linq;

namespace NanoCAD.Contracts;

public sealed record SolidFinishingCopySpec(
    string Kind,
    string SourceHandle,
    string TopologyToken,
    string[] Subentities,
    string BaseFace,
    double Size,
    double OtherSize,
    string LayerName,
    string ShellSide = "inward")
    : EntitySpec(
        "Solid3d",
        LayerName)
{
    /// <summary>
    /// Collects every subentity that is missing from boundary and reports the allowed edges sorted
    /// ordinally. An empty Subentities array always passes.
    /// </summary>
    public void RequireBoundaryEdges(
        System.Collections.Generic.ISet<string> boundary)
    {
        var foreign = Subentities
            .Where(edge => !boundary.Contains(edge))
            .ToArray();
        if (foreign.Length != 0)
        {
            throw new DomainException(
                "EDGE_NOT_ON_BASE_FACE",
                "Selected chamfer edges must belong to the boundary of the selected base face.",
                false,
                new
                {
                    baseFace = BaseFace,
                    edges = foreign,
                    allowed = boundary.OrderBy(edge => edge, StringComparer.Ordinal).ToArray()
                });
        }
    }
}

public sealed record SolidFinishingEditSpec(
    string Kind,
    string[] Targets,
    string TopologyToken,
    string[] Subentities,
    string BaseFace,
    double Size,
    double OtherSize,
    string ShellSide = "inward")
    : EditSpec
        (Kind, Targets)
{
    /// <summary>
    /// Targets.Single() throws unless there is exactly one target, and that target becomes
    /// SourceHandle. For example, chamfer_solid on target H becomes chamfer_copy with source H.
    /// </summary>
    public SolidFinishingCopySpec AsCopySpec(
        string layer)
        => new(
            Kind switch
            {
                "fillet_solid" => "fillet_copy",
                "chamfer_solid" => "chamfer_copy",
                "shell_solid" => "shell_copy",
                _ => throw new DomainException("INVALID_ARGUMENT", "Unknown solid finishing operation.", false, null)
            },
            Targets.Single(), TopologyToken, Subentities, BaseFace,
            Size, OtherSize, layer, ShellSide);
}

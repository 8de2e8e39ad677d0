/*
 * Describes a set_hatch_association edit. The boundary groups are left out of the JSON when they
 * are null.
 */
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public sealed record SetHatchAssociation358(
    string[] Targets,
    string HatchToken,
    string Action,
    string OuterBoundaryHandle,
    string[] HoleBoundaryHandles,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[][]? BoundaryGroups = null)
    : EditSpec("set_hatch_association", Targets);

/*
 * Extends EditSpec with an association token and role, source handle and snap bindings.
 */
namespace NanoCAD.Contracts;

public sealed record DimensionSourcePoint385(string Role,string SourceHandle,string Snap);

public sealed record DimensionAssociationEdit385(string Action,string[] Targets,string AssociationToken,
    DimensionSourcePoint385[] Bindings):EditSpec(Action,Targets);

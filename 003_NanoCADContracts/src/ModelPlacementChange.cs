namespace NanoCAD.Contracts;

/// <summary>
/// Public projection of one <c>placement</c> record: the body, the feature
/// id, the placement kind, the bound variable ids, and the anchor.
/// </summary>
public sealed record ModelPlacementChange(
    EntityRef body_ref,
    string feature_id,
    string kind,
    string[] variable_ids,
    EntityRef anchor_ref
);

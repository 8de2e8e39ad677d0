namespace NanoCAD.Contracts;

/// <summary>
/// One source-backed suppression operation.
/// </summary>
public sealed record ModelFeatureSuppressionChange(
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string feature_id,
    string feature_type,
    bool suppressed,
    double volume_before,
    double volume_after,
    bool source_representation_replaced);

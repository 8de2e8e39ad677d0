namespace NanoCAD.Contracts;

/// <summary>
/// Per-index record of one pattern element: its source and body, the
/// feature ids, its grid index, whether it is suppressed, and the body
/// volume before and after the change.
/// </summary>
public sealed record ModelPatternElementChange(
    EntityRef source,
    EntityRef body_ref,
    string body_mc_id,
    string feature_id,
    string source_feature_id,
    int index_x,
    int index_y,
    bool suppressed,
    double volume_before,
    double volume_after,
    bool source_representation_replaced
);

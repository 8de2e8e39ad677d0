namespace NanoCAD.Contracts;

/// <summary>
/// Wire shape for a source-backed suppression edit.
/// </summary>
public sealed record ModelFeatureSuppressionSpec(
    string[] Targets,
    string ExpectedLastItemId,
    string FeatureId,
    bool ExpectedSuppressed,
    bool Suppressed) : EditSpec("set_model_feature_suppressed", Targets);

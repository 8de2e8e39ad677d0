/*
 * Declares a reorder request, which passes "reorder_model_feature" and Targets to EditSpec, and a
 * record pairing an mc_id with before and after values.
 */
namespace NanoCAD.Contracts;
public sealed record ModelFeatureReorderSpec345(
    string[] Targets,
    string FeatureId,
    string PredecessorId,
    string ExpectedCurrentPredecessorId,
    string ExpectedLastItemId,
    string? ExpectedResultingLastItemId = null
) : EditSpec("reorder_model_feature", Targets);
public sealed record ModelFeatureOrderChange345(
    string mc_id,
    string before,
    string after
);

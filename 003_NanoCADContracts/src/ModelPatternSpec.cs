/*
 * Defines an immutable record that holds the parameters of a two-axis pattern edit (counts, steps,
 * direction handles and source features) and passes Kind and Targets to the EditSpec base.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Parameters after StepY are optional: the arrays, strings and nullable values default to null and
/// ReplaceDriverFormulas to false. DirectionX and DirectionY are stored as raw JSON values.
/// </summary>
public sealed record ModelPatternSpec(
    string Kind,
    string[] Targets,
    string ExpectedLastItemId,
    string FeatureId,
    string SourceFeatureId,
    string DirectionXHandle,
    string DirectionYHandle,
    int CountX,
    int CountY,
    double StepX,
    double StepY,
    int? ExpectedCountX = null,
    int? ExpectedCountY = null,
    double? ExpectedStepX = null,
    double? ExpectedStepY = null,
    string[] SourceFeatureIds = null,
    string[] ExpectedSourceFeatureIds = null,
    bool ReplaceDriverFormulas = false,
    JsonElement? DirectionX = null,
    JsonElement? DirectionY = null,
    string ExpectedDirectionXId = null,
    string ExpectedDirectionYId = null) : EditSpec(Kind, Targets);

/*
 * Defines the set_hatch_properties edit, carrying a hatch token and optional property changes, and
 * a batch rule that keeps such an edit alone on its hatch.
 */
namespace NanoCAD.Contracts;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record HatchPropertyChanges(
    string? PatternName,
    double? PatternAngle,
    double? PatternScale,
    double? PatternSpace,
    Point2? OriginOcs,
    string? HatchStyle,
    bool? PatternDouble);

public sealed record SetHatchPropertiesSpec(
    string[] Targets,
    string HatchToken,
    HatchPropertyChanges Properties) : EditSpec("set_hatch_properties", Targets);

public static class HatchPropertiesValidation
{
    public static void Batch(IReadOnlyCollection<EditSpec> edits)
    {
        foreach (var edit in edits.OfType<SetHatchPropertiesSpec>())
            if (edits.Count(candidate => candidate.Handles.Contains(edit.Handles[0], StringComparer.Ordinal)) != 1)
                throw new DomainException("INVALID_OPERATION_ORDER", "set_hatch_properties requires only its dedicated operation on that Hatch in this request; refresh its token after other edits.");
    }
}

/*
 * Gathers every object handle that an edit operation refers to. Boundaries picks the boundary
 * handle array out of trim, extend and contour-finishing specs. All starts from the operation's
 * own Handles, adds those boundaries, and then adds tool, path, source, axis, guide and
 * hatch-source handles from each spec type it recognizes. Any spec type that is not matched adds
 * nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

public static class EditReferences
{
    /// <summary>
    /// Unmatched spec types return an empty array instead of null, so All can concatenate the
    /// result without a check.
    /// </summary>
    public static string[] Boundaries(EditSpec operation) => operation switch
    {
        TrimCurveSpec trim => trim.BoundaryHandles,
        ExtendCurveSpec extend => extend.BoundaryHandles,
        NativeContourFinishingSpec342 contour => contour.BoundaryHandles,
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// The sequence is lazy and keeps duplicates. It runs in this order: Handles, then boundaries,
    /// then the type-specific extras in the order listed. Optional single paths for set-array, face
    /// and loft are added only when they are not null. Loft guide chains are flattened, and a
    /// revolution's axis follows its sources.
    /// </summary>
    public static IEnumerable<string> All(EditSpec operation) => operation.Handles
        .Concat(Boundaries(operation))
        .Concat(operation is SolidBooleanEditSpec boolean ? boolean.ToolHandles : Array.Empty<string>())
        .Concat(operation is CreateAssociativePathArray441 array ? new[] { array.PathHandle } : Array.Empty<string>())
        .Concat(operation is SetAssociativePathArray441 setArray && setArray.PathHandle is { } pathHandle ? new[] { pathHandle } : Array.Empty<string>())
        .Concat(operation is SolidReplacement409 replacement ? new[] { replacement.SourceHandle } : Array.Empty<string>())
        .Concat(operation is SolidImprintEditSpec393 imprint ? imprint.SourceCurves.Select(value => value.Handle) : Array.Empty<string>())
        .Concat(operation is SolidFaceEditSpec face && face.PathHandle is not null ? new[] { face.PathHandle } : Array.Empty<string>())
        .Concat(operation is RegionBooleanEditSpec region ? region.ToolHandles : Array.Empty<string>())
        .Concat(operation is ModelFeatureRevolutionSpec revolution ? revolution.SourceHandles.Append(revolution.AxisHandle) : Array.Empty<string>())
        .Concat(operation is ModelProfileCreate340 profile ? profile.SourceHandles : Array.Empty<string>())
        .Concat(operation is ModelSketchCreate362 sketch ? sketch.SourceHandles : Array.Empty<string>())
        .Concat(operation is ModelProfileSweep362 sweep ? sweep.PathHandles : Array.Empty<string>())
        .Concat(operation is ModelProfileLoft446 loft ? loft.GuideHandles.SelectMany(chain => chain).Concat(loft.PathHandle is null ? Array.Empty<string>() : new[] { loft.PathHandle }) : Array.Empty<string>())
        .Concat(operation is ModelProfileRevolution411 revolve ? new[] { revolve.AxisHandle } : Array.Empty<string>())
        .Concat(operation is ModelProfileRegionsSpec350 regions ? regions.AddSourceHandles : Array.Empty<string>())
        .Concat(operation is ModelProfileElementsSpec358 elements ? elements.AddSourceHandles : Array.Empty<string>())
        .Concat(operation is SetHatchAssociation358 hatch ? HatchAssociationValidation358.Sources(hatch) : Array.Empty<string>());
}

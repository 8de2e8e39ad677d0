/*
 * Records describing the result of a region boolean operation: operator, target, tool entities,
 * area before and after, plane and resulting topology. Batch rejects any edit list that mixes a
 * RegionBooleanEditSpec with other edits.
 */
using System.Collections.Generic;
using System.Linq;

namespace NanoCAD.Contracts;

public sealed record RegionPlaneValue(double[] point, double[] normal);

public sealed record RegionTopologyValue(
    int face_count,
    int boundary_loop_count,
    int edge_count,
    bool checked_valid);

public sealed record RegionBooleanChange(
    int operation_index,
    string @operator,
    EntityRef target,
    EntityRef[] tools,
    double area_before,
    double area_after,
    RegionPlaneValue plane,
    RegionTopologyValue topology_after);

public static class RegionBooleanValidation
{
    public static void Batch(IReadOnlyList<EditSpec> edits)
    {
        // A lone boolean edit passes, a boolean edit plus anything else (Count 2 or more) throws a
        // non-retryable error, and lists without boolean edits always pass.
        if (edits.Any(edit => edit is RegionBooleanEditSpec) && edits.Count != 1)
            throw new DomainException(
                code: "INVALID_OPERATION_ORDER",
                message: "boolean_region must be the sole operation; its committed tool Regions stay read-only.",
                retryable: false);
    }
}

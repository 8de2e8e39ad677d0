/*
 * Reads a native fillet or chamfer feature by id into an anonymous object with its kind, size,
 * linked variable id and edge id strings, and returns null for any other object.
 */
namespace NanoCADBridge;

using System.Linq;
using Multicad;
using Multicad.Mc3D;

/// <summary>Native fillet/chamfer history parameters with their edge bindings.</summary>
internal static class ModelEdgeFeatureHistory
{
    /// <summary>
    /// Fillet is tried before chamfer. A null variable id is reported as null, and edge_ids is null
    /// when GetEdges returns null.
    /// </summary>
    internal static object? Parameters(McObjectId id)
    {
        FilletFeature? fillet = id.GetObjectOfType<FilletFeature>();
        if (fillet != null)
            return new
            {
                kind = "fillet",
                radius = fillet.Radius,
                radius_variable_id = fillet.RadiusParamVarID.IsNull ? null : fillet.RadiusParamVarID.ToString(),
                edge_ids = fillet.GetEdges()?.Select(e => e.ToString()).ToArray()
            };
        ChamferFeature? chamfer = id.GetObjectOfType<ChamferFeature>();
        if (chamfer != null)
            return new
            {
                kind = "chamfer",
                distance = chamfer.Distance,
                distance_variable_id = chamfer.DistanceParamVarID.IsNull ? null : chamfer.DistanceParamVarID.ToString(),
                edge_ids = chamfer.GetEdges()?.Select(e => e.ToString()).ToArray()
            };
        return null;
    }
}

/*
 * Reads the stored break parameters for a drawing view as an all-or-nothing inventory. `Read`
 * returns an empty list for no ids, and it reports an unavailable reason when no loaded assembly
 * is named mapinet. `ReadKnown` then checks each break id in order. The first id that is null,
 * duplicated, not resolved to exactly one layout handle, not a `Break2d`, or aimed at another view
 * ends the read with a reason and no items.
 */
using System.Runtime.CompilerServices;
using Multicad; using Multicad.DatabaseServices;
using Multicad.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class DrawingViewBreakReader
{
    /// <summary>
    /// On every path that returns, exactly one of `Items` and `UnavailableReason` is non-null.
    /// </summary>
    internal sealed record Inventory(object[]? Items, string? UnavailableReason);

    internal static Inventory Read(
        McObjectId[] ids,
        McObjectId viewId,
        Dictionary<McObjectId, List<string>> layoutHandles,
        string instance,
        string document,
        Action budget)
    {
        // No ids give an empty list even when mapinet is not loaded.
        if (ids.Length == 0)
            return new Inventory(Array.Empty<object>(), null);
        if (!AppDomain.CurrentDomain.GetAssemblies().Any(
                assembly => string.Equals(
                    assembly.GetName().Name,
                    "mapinet",
                    StringComparison.OrdinalIgnoreCase)))
            return new Inventory(null, "mapinet_not_loaded");

        return ReadKnown(ids, viewId, layoutHandles, instance, document, budget);
    }

    /// <summary>
    /// Keeping `ReadKnown` out of line means its `Mapinet` type references are compiled only when
    /// it is called, which happens after `Read` has confirmed that the assembly is loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Inventory ReadKnown(
        McObjectId[] ids,
        McObjectId viewId,
        Dictionary<McObjectId, List<string>> layoutHandles,
        string instance,
        string document,
        Action budget)
    {
        // Nonfinite parameters throw instead of returning a reason, so bad geometry is an error
        // and not an unavailable inventory.
        static double Finite(double value) => double.IsFinite(value)
            ? value
            : throw new DomainException("INVALID_GEOMETRY", "Nonfinite stored break parameter.");

        var values = new List<object>();
        var seen = new HashSet<McObjectId>();
        foreach (var id in ids)
        {
            budget();
            // The `HashSet` rejects a repeated id, so no break can be listed twice.
            if (id.IsNull || !seen.Add(id)) return new(null, "invalid_or_duplicate_break_identity");
            if (!layoutHandles.TryGetValue(id, out var handles) || handles.Count != 1)
                return new(null, "break_not_uniquely_resolved_in_layout");
            var native = id.GetObjectOfType<Mapinet.Break2d>();
            if (native is null) return new(null, "unsupported_custom_break_schema");
            // Both the object's own id and its target view must match, so a break resolved through
            // another id or tied to another view is refused.
            if (native.ID != id || native.TargetDrawingViewId != viewId)
                return new(null, "break_target_identity_mismatch");

            var skew = native.VectSkew;
            values.Add(new
            {
                entity = new EntityRef(instance, document, handles[0]),
                break_id = id.ToString(),
                schema = "mapinet_break2d_parameters_v1",
                descriptor_uuid = "{B1667CD2-2245-44F2-A9F5-A861417A0285}",
                family = "native_break_parameters",
                break_type = native.BreakType.ToString(),
                break_type_index = native.BreakTypeIndex,
                gap_between_lines = Finite(native.GapBetweenLines),
                vector_skew = new[] { Finite(skew.X), Finite(skew.Y), Finite(skew.Z) },
                target_drawing_view_id = viewId.ToString(),
            });
        }

        // The budget is charged once more after the loop, so with no breaks resolved it still runs
        // at least twice.
        budget();
        return new(values.ToArray(), null);
    }
}

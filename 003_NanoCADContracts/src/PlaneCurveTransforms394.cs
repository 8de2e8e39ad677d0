/*
 * Reads an optional workplane from JSON, and gets or clears the workplane on five transform edit
 * kinds: move, copy, rotate, scale and 2D mirror.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

public static class PlaneCurveTransforms394
{
    /// <summary>
    /// Returns null when the item has no workplane property; otherwise DrawingWorkplane does the
    /// parsing.
    /// </summary>
    public static SketchPlaneSpec? Parse(JsonElement item)
        => item.TryGetProperty("workplane", out var value) ? DrawingWorkplane.Parse(value) : null;

    /// <summary>
    /// Any other edit kind yields null rather than failing.
    /// </summary>
    public static SketchPlaneSpec? Frame(EditSpec edit) => edit switch
    {
        MoveSpec value => value.Workplane,
        CopySpec value => value.Workplane,
        RotateSpec value => value.Workplane,
        ScaleSpec value => value.Workplane,
        Mirror2dSpec value => value.Workplane,
        _ => null,
    };

    /// <summary>
    /// Returns a copy with Workplane cleared. Unlike Frame, any other edit kind throws
    /// INVALID_ARGUMENT.
    /// </summary>
    public static EditSpec WithoutFrame(EditSpec edit) => edit switch
    {
        MoveSpec value => value with { Workplane = null },
        CopySpec value => value with { Workplane = null },
        RotateSpec value => value with { Workplane = null },
        ScaleSpec value => value with { Workplane = null },
        Mirror2dSpec value => value with { Workplane = null },
        _ => throw new DomainException("INVALID_ARGUMENT", "Expected an ordinary plane transform.", false, null),
    };
}

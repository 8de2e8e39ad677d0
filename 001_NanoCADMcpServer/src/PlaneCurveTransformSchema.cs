/*
 * Extends generated transform-operation schemas in place. Move, copy, rotate, scale and mirror
 * gain an optional workplane property, and their descriptions are rewritten so the workplane scope
 * text comes before the existing wording. Move, copy and rotate also get a Ray/Xline paragraph
 * placed in front of everything else. Every other operation is left unchanged.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Adds the optional workplane frame to generated transform operation schemas.
/// </summary>
internal static class PlaneCurveTransformSchema
{
    /// <summary>
    /// This text is the prefix of each matching operation's description.
    /// </summary>
    internal const string Scope = "Optional workplane on move/copy/rotate/scale/mirror places exact independent native Line/Circle/Arc/Ellipse/Spline/Polyline in an explicit orthonormal WCS plane. Displacement, center and mirror axis_start/axis_end are local XY pairs in that frame; positive rotation follows its x_axis toward y_axis about their normal, radians, and scale is positive uniform. Native world matrices preserve that physical plane without projection or reconstruction. Mirror retains its actual reflected normal/bulges/parameter direction; read WCS endpoints/native geometry after it. Same-target ordered transforms require the same explicit frame, with optional appearance edits; use separate requests for geometry replacement, legacy transforms or another frame. Read actual current geometry/owner/revision, choose the intended plane, and use existing copies mappings for new independent native roots. Only independent zero-thickness six-family curves use this new scope; constraints/model sources, Fields, persistent links, custom curves, blocks, annotations and solids need their existing owning routes. Native copy/mirror-copy retains the source and uses actual DeepClone ID mapping for ordinary owned data; observed native shape, root/display/XData and dictionaries/Xrecords are checked. Without workplane, existing WCS XY transformation and each legacy object-family scope remain unchanged.";

    internal static void Enrich(JsonArray operations)
    {
        // Entries that are not objects are skipped by OfType. An operation whose
        // properties.operation.const path is missing gives null, matches no case and is left
        // unchanged.
        foreach (JsonObject operation in operations.OfType<JsonObject>())
        {
            string? operationName = operation["properties"]?["operation"]?["const"]?.GetValue<string>();
            if (operationName is "move" or "copy" or "rotate" or "scale" or "mirror")
            {
                // Workplane is added only to "properties" and not to "required", so requests may
                // leave it out.
                operation["properties"]!["workplane"] = WorkplaneSchema.Input();
                string? original = operation["description"]?.GetValue<string>();
                // Example: original "Moves entities." becomes Scope + " Without workplane: Moves
                // entities.". When there is no original description, concatenating with null
                // leaves just Scope.
                operation["description"] = Scope + (original is null ? null : " Without workplane: " + original);
                operationName = operation["properties"]?["operation"]?["const"]?.GetValue<string>();
                if (operationName is "move" or "copy" or "rotate")
                {
                    // This reads the description that was just rewritten, so the final order is
                    // the Ray/Xline text, then Scope, then "Without workplane:" followed by the
                    // original description.
                    operation["description"] =
                        "Ray/Xline use their separate native construction-curve adapter for this operation, including the explicit frame; the finite-curve scope below does not exclude them. Ray and Xline are real unbounded native construction curves, not long finite Lines. base_point uses WCS XYZ millimeters; direction uses a finite nonzero WCS XYZ vector and is normalized without changing its sign. Ray starts at its base and extends only along that direction; Xline extends both ways. Basic move/rotate/copy/erase and ordinary set_properties operate on independent top-level entities in Model or active ordinary Paper; Paper creation uses base/direction Z0. Placement uses the existing operation's declared XY/workplane frame. No endpoint trimming, array source acquisition, length/area or finite bounds is implied. Find existing objects by type/handle/selection; frame finite drawing objects rather than an infinite entity. Dependent, model-owned, nested or Field-bearing entities need their owning adapter. Missing Undo alone does not block authorized work; reconcile any unknown before another write. " + operation["description"]!.GetValue<string>();
                }
            }
        }
    }
}

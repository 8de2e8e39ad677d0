/*
 * Builds a JSON Schema object for a single add_sketch_constraints request, constructed anew on
 * each call: one entity handle, a braced sketch GUID, a binding token and a non-empty list of
 * constraints. The constraint items and the two optional flags come from NativeSketchSchema385,
 * which the preview schema also uses for its constraint items and preserve_motion flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Holds no state. Its only member builds a new schema tree on each call, so a caller may edit the
/// returned object without changing what later calls return.
/// </summary>
internal static class SketchConstraintSchema
{
    /// <summary>
    /// With additionalProperties false, any key outside the listed properties fails validation, and
    /// only require_verified_constraints and preserve_motion may be omitted. handles must hold
    /// exactly one string of 1 to 16 hex digits, so ["1A2F"] passes while ["0x1A"] or two handles
    /// fail. sketch_id must be an 8-4-4-4-12 hex GUID wrapped in braces, and expected_binding_token
    /// must be exactly 64 hex digits. constraints needs at least one item, and each item uses
    /// native member IDs.
    /// </summary>
    internal static JsonObject Operation() =>
        new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray(
                "operation",
                "handles",
                "sketch_id",
                "expected_binding_token",
                "constraints"),
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject { ["const"] = "add_sketch_constraints" },
                ["handles"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["maxItems"] = 1,
                    ["items"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
                    },
                },
                ["sketch_id"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$",
                },
                ["expected_binding_token"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{64}$",
                },
                ["require_verified_constraints"] =
                    NativeSketchSchema385.RequireVerified(),
                ["preserve_motion"] = NativeSketchSchema385.PreserveMotion(),
                ["constraints"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["items"] = NativeSketchSchema385.Constraint(nativeIds: true),
                },
            },
            ["description"] = "Create native geometric relations or dimensional controls on the selected internal retained sketch, then solve and rebuild its dependent part. Read inspect_model_history(sketch_ids).native_inputs for exact current member IDs, independently_owned/reference_only roles and binding_token; polyline segments use returned SDK native member IDs. At least one paired operand must be owned. Own Line/Circle/Arc inputs can move. fix fixes one complete owned Line/Circle/Arc, including size, without a point selector; fix_point fixes only the chosen endpoint/center. symmetric relates two Lines or two Circles about a separate actual Line axis supplied as third; its receipt returns third_element_id. For fix_point(center) on an existing owned Circle with an actual retained radial driver, the native editor must preserve that driver and return the requested persistent relation. Native editing may renew member/relation IDs; use returned current references. Known initial constraints should be declared during sketch creation. Other relation and dimensional editing routes retain their separate scopes. Proved same-sketch projections are immutable reference-only operands for relations to owned geometry; their geometry/source/datum data are retained, and a dimensional control of projected geometry uses its owning source route. Horizontal/vertical/x/y follow the actual sketch frame, distances millimeters and angles radians. Native service relations, fixed anchors, existing controls/formulas and typed profile/feature consumers remain retained. Sole operation; returns actual relation/variable IDs. A stored value or VarId alone does not establish a driving effect: assess the meaningful intended change against actual sketch/dependent geometry. No global fully-constrained or Undo/rollback guarantee.",
        };
}

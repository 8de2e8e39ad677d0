/*
 * Builds the closed JSON Schema for a request that suppresses or restores one feature in a model's
 * history. The schema is built directly as a single literal object tree, without helper methods.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Closed MCP schema for one paired suppress/unsuppress operation on the native
/// parametric feature tree. Existing feature values/units, topology and views
/// are retained; native safe restoration rejects unsafe revalidation failures.
/// </summary>
internal static class ModelFeatureSuppressionSchema
{
    /// <summary>
    /// A new tree is returned on every call, and all six properties are required. The feature_id
    /// and expected_last_item_id fields share the same braced-GUID pattern, and the handles array
    /// must hold exactly one hexadecimal string of 1 to 16 digits. The schema accepts any
    /// combination of expected_suppressed and suppressed and does not relate the two booleans to
    /// each other.
    /// </summary>
    internal static JsonObject Operation() => new()
    {
        ["type"] = "object", ["additionalProperties"] = false,
        ["required"] = new JsonArray("operation", "handles", "expected_last_item_id", "feature_id", "expected_suppressed", "suppressed"),
        ["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "set_model_feature_suppressed" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            },
            ["expected_last_item_id"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
            },
            ["feature_id"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
            },
            ["expected_suppressed"] = new JsonObject { ["type"] = "boolean" },
            ["suppressed"] = new JsonObject { ["type"] = "boolean" }
        },
        ["description"] = "Suppress or restore one selected native model feature, including a nonterminal feature, without deleting its history. No dependent suppression cascade is requested: unselected suppression choices, End-Of-Part, source/profile links and driving parameters remain retained while affected derived geometry rebuilds. Native safe-restoration eligibility is checked before unsuppressing. NeedUpdate is accepted only in the selected feature's actual same-part dependent closure for this recovery; Error/Unknown/Erased, foreign ownership and unrelated pending nodes remain protected. Supported feature types: join/cut extrusion, revolution, sweep, loft, hole, thread, rectangular/circular pattern, mirror, fillet, chamfer or shell. Suppression requires a different healthy active additive extrusion/revolution/sweep/loft to retain the solid base; a cut does not establish a base. Exact expected suppression and history IDs must match. Existing supported associative drawing views may follow the model feature and are checked after rebuild. Sole operation; inspect the resulting shape and views through MCP capture_view. ROLLBACK_NOT_GUARANTEED; unknown requires inspection before dependent writes."
    };
}

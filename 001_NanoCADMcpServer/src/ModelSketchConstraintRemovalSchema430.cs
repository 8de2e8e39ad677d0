/*
 * Builds the JSON Schemas for a request that deletes chosen constraints from one sketch and for
 * the result that request reports. The helpers return fresh nodes on every call. Object turns a
 * property map into a closed object schema whose required list is copied from the map's keys at
 * that moment, so properties added later stay optional.
 */
namespace NanoCAD.McpServer;

using System.Text.Json.Nodes;

/// <summary>
/// Request/result schemas for deleting a selected set of existing internal
/// sketch constraints, identified by their stable IDs.
/// </summary>
public static class ModelSketchConstraintRemovalSchema430
{
    /// <summary>
    /// Matches a brace-wrapped hex GUID in groups of 8-4-4-4-12. A new node is returned on each
    /// call because a System.Text.Json node can belong to only one parent.
    /// </summary>
    private static JsonObject Id() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
    };

    /// <summary>
    /// Duplicate IDs are rejected by uniqueItems. An empty array is allowed unless the caller adds
    /// minItems.
    /// </summary>
    private static JsonObject Ids() => new()
    {
        ["type"] = "array",
        ["uniqueItems"] = true,
        ["items"] = Id()
    };

    /// <summary>
    /// Rejects unknown properties and requires every key present in properties at call time.
    /// </summary>
    private static JsonObject Object(JsonObject properties) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(properties.Select(p => (JsonNode)JsonValue.Create(p.Key)!).ToArray())
    };

    public static JsonObject Operation()
    {
        // handles must hold exactly one hex string of 1 to 16 digits, and expected_binding_token
        // must be exactly 64 hex digits. constraint_ids gets minItems 1 on its own copy of the Ids
        // schema, so a request needs at least one ID while Change still accepts empty arrays.
        var x = Object(new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "delete_sketch_constraints" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                }
            },
            ["sketch_id"] = Id(),
            ["expected_binding_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{64}$"
            },
            ["constraint_ids"] = ((Func<JsonObject>)(() => { var v = Ids(); v["minItems"] = 1; return v; }))()
        });
        x["description"] = "Remove selected existing internal native sketch relations through their actual sketch constraint manager. Read current relation IDs and native_inputs.binding_token; never infer constraint IDs from labels or drawing dimensions. Removes the selected geometric/dimensional controls, not their sketch geometry, profile or forming operations. Existing independent source drawing constraints use their own adapter. Native-owned control variables can retire only within the observed exclusive scope; user variables and other formulas remain protected. All selected relations on the sketch share one request. Rebuild is attempted and actual model health/unresolved IDs are returned; deleting a conflict does not promise that every remaining construction is solved. Undo/rollback is not guaranteed and is only a recovery warning.";
        return x;
    }

    public static JsonObject Change()
    {
        var schema = Object(new JsonObject
        {
            ["sketch_id"] = Id(),
            ["deleted_constraint_ids"] = Ids(),
            ["retired_control_variable_ids"] = Ids(),
            ["retained_control_variable_ids"] = Ids(),
            ["native_rebuild_accepted"] = new JsonObject { ["type"] = "boolean" },
            ["model_healthy"] = new JsonObject { ["type"] = "boolean" },
            ["unresolved_history_ids"] = Ids()
        });
        // Added after Object has built required, so mobility_after is described but not required.
        schema["properties"]!["mobility_after"] = OutputSchemas.Mobility();
        return schema;
    }
}

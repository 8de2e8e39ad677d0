/*
 * Builds JSON Schema fragments, as System.Text.Json nodes, for a loft request and for the record
 * of each profile that the loft consumes. Small factories return a new node on every call. Object
 * wraps a property map into a closed object schema with a required list. Operation composes these
 * pieces into the request schema, and ConsumedOutput describes one consumed section.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class ModelProfileLoftSchema446
{
    /// <summary>
    /// Accepts a brace-wrapped hex GUID; the group repeated three times covers the middle three
    /// four-digit blocks.
    /// </summary>
    private static JsonObject Id() => new()
    { ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}$" };

    /// <summary>
    /// Token must be exactly 64 hex digits of either case, and Handle below accepts one to sixteen
    /// hex digits.
    /// </summary>
    private static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" };
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };

    /// <summary>
    /// Setting additionalProperties to false rejects any key not listed in fields. Each required
    /// name is wrapped as a JsonValue so that the array holds JsonNode items.
    /// </summary>
    private static JsonObject Object(JsonObject fields, params string[] required) =>
        new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = fields,
            ["required"] = new JsonArray([.. required.Select(v => (JsonNode)JsonValue.Create(v)!)])
        };

    internal static JsonObject Operation()
    {
        // Every profiles item must carry all three keys, naming the profile, its parent sketch and
        // its token, and may carry no other key.
        var section = Object(new()
        {
            ["profile_id"] = Id(), ["expected_sketch_id"] = Id(), ["expected_profile_token"] = Token()
        }, "profile_id", "expected_sketch_id", "expected_profile_token");

        // handles must hold exactly one handle. profiles needs at least two sections and has no
        // upper bound. Each guide_handles entry is a non-empty chain of distinct handles.
        var fields = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "add_model_loft_from_profiles" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = Handle()
            },
            ["expected_last_item_id"] = Id(),
            ["profiles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 2,
                ["items"] = section,
                ["description"] = "Ordered exact current native selected profiles. Each includes its real parent sketch and fresh token from inspect_model_history profile_ids."
            },
            ["part_operation"] = new JsonObject
            {
                ["enum"] = new JsonArray("join", "cut")
            },
            ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
            ["path_handle"] = Handle(),
            ["guide_handles"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["uniqueItems"] = true,
                    ["items"] = Handle()
                }
            }
        };

        // name, path_handle and guide_handles are left out of required, so a request may omit
        // them.
        var output = Object(fields, "operation", "handles", "expected_last_item_id", "profiles", "part_operation");
        output["description"] = "Append one native LoftFeature join/cut using two or more ordered existing same-owner SketchProfile IDs. Retain each selected area's exact Line/Arc/Circle/Spline/Ellipse boundary, parent sketch, internal controls, support and existing same-part consumers. Supply a current profile/sketch/token tuple for every section and current body last_item_id. No section is recreated, projected again, tessellated or auto-reselected. Native host affinity must be absent or the selected part; another part's construction is not transferred. Defaults to a regular open loft with free end conditions; optionally supply one retained native center path_handle or ordered guide_handles chains. These modes are mutually exclusive. Profiles and referenced curves must define a valid connected material join/cut. Returns current section/profile/sketch tokens and actual native feature identity; review actual shape and driver propagation at a meaningful checkpoint. Sole operation; no artificial section-count ceiling; native Undo/rollback is not guaranteed and an unknown outcome requires inspecting current state.";
        return output;
    }

    /// <summary>
    /// All five keys of a consumed section are required; ownership reuses the sub-schema built by
    /// ModelProfileLifecycleSchema340.OwnershipOutput.
    /// </summary>
    internal static JsonObject ConsumedOutput() => Object(new()
    {
        ["profile_id"] = Id(), ["sketch_id"] = Id(),
        ["profile_token"] = Token(), ["sketch_token"] = Token(),
        ["ownership"] = ModelProfileLifecycleSchema340.OwnershipOutput()
    }, "profile_id", "sketch_id", "profile_token", "sketch_token", "ownership");
}

/*
 * Builds JSON Schema fragments for replacing the section of an existing extrusion: the request, a
 * pre-check read result and a change report. Operation lists every field but leaves profile_id and
 * replacement_regions out of required, then adds a oneOf that demands exactly one of those two.
 * ReadOutput and ChangeOutput are closed objects in which every listed key is required.
 * ChangeOutput also embeds a caller-supplied entity-reference schema twice.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

public static class ModelProfileRebindSchema349
{
    /// <summary>
    /// Uses the same brace-wrapped GUID form as the loft schema, with each four-digit block written
    /// out separately.
    /// </summary>
    private static JsonObject Id() => new()
    { ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$" };

    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Flag() => new() { ["type"] = "boolean" };
    private static JsonObject Ids() => new() { ["type"] = "array", ["items"] = Id() };
    /// <summary>
    /// Serves fields where an ID may be absent, accepting either a braced GUID or JSON null.
    /// </summary>
    private static JsonObject NullableId() => new()
    {
        ["anyOf"] = new JsonArray(Id(), new JsonObject { ["type"] = "null" })
    };

    /// <summary>
    /// Unknown keys fail validation, and the required names become a JSON string array.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray([.. required.Select(value => (JsonNode)JsonValue.Create(value)!)])
    };

    /// <summary>
    /// Each replacement_regions entry is an [x, y, z] triple, and every coordinate must lie between
    /// -1000000 and 1000000. At least one triple is needed.
    /// </summary>
    public static JsonObject Operation()
    {
        var properties = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "set_model_extrusion_profile" },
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
            ["feature_id"] = Id(),
            ["expected_current_profile_id"] = Id(),
            ["expected_last_item_id"] = Id(),
            ["profile_id"] = Id(),
            ["expected_sketch_id"] = Id(),
            ["expected_profile_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{64}$"
            },
            ["replacement_regions"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 3,
                    ["maxItems"] = 3,
                    ["items"] = new JsonObject
                    {
                        ["type"] = "number",
                        ["minimum"] = -1000000,
                        ["maximum"] = 1000000
                    }
                }
            }
        };

        // Required comes from the property map in insertion order: operation, handles, feature_id,
        // expected_current_profile_id, expected_last_item_id, expected_sketch_id and
        // expected_profile_token. Any property added to the map later becomes required
        // automatically unless this filter excludes it.
        var output = Object(properties, [.. properties.Select(value => value.Key).Where(key => key != "profile_id" && key != "replacement_regions")]);
        // Each branch requires one key and, through not/required, forbids the other.
        static JsonObject Choice(string required, string excluded) => new()
        {
            ["required"] = new JsonArray((JsonNode)required),
            ["not"] = new JsonObject { ["required"] = new JsonArray((JsonNode)excluded) }
        };

        // With only profile_id, just the first branch matches. With both keys, each branch fails
        // its not clause. With neither key, each branch fails its required clause. So oneOf
        // accepts only requests that take a single route.
        output["oneOf"] = new JsonArray(
            Choice("profile_id", "replacement_regions"),
            Choice("replacement_regions", "profile_id"));
        output["description"] = "Change the closed section of an existing native extrusion while retaining its feature ID, dimensions/formulas and supported downstream native consumers. Read current feature_id/profile_id/last_item_id from body history. Choose exactly one route: (1) profile_id identifies a different existing profile; expected_sketch_id and expected_profile_token belong to that replacement profile's fresh exact profile_ids read. (2) replacement_regions supplies one interior WCS [x,y,z] point per desired region on the CURRENT profile's already acquired sketch; expected_sketch_id and expected_profile_token belong to the CURRENT profile. This second route creates one separate selected profile without editing the original profile or sketch geometry/constraints. It supports annular and separated/nested Circle regions, plus disjoint simple closed Line/Arc loops mixed with Circles, including holes and multiple selected areas. All observed boundary elements must form complete closed loops; open references, branched, intersecting, overlapping or touching loops require another topology adapter. Select each region once; adjacent nested cells that merge are excluded. Existing-ID profiles may have complete selected Circle/Line/Arc boundaries including holes/multiple areas and actual same-part shared consumers. Replacement construction must retain the same actual native owner, oriented sketch frame and support. Its parent must already belong to the selected part's composition, or the profile must have an actual same-part forming consumer. An unused profile on an outside document sketch is refused before the setter; same owner document alone does not establish acquisition. Existing material operation, extents and drivers remain. Only this extrusion changes forward-consumer sets; other consumers keep their profiles. Native cycles are rejected before mutation. Old profile/sketch/sources and available constraint/variable bindings remain protected; actual ownership is reported without a release/reuse promise. Sole operation in named Millimeters Model Space; recovery/Undo not guaranteed. Refresh returned body_ref/history and inspect the resulting part and linked drawings through MCP.";
        return output;
    }

    /// <summary>
    /// The read result holds a candidate flag, the current profile ID or null, the names of the
    /// required inputs and a scope string, and all four keys are required.
    /// </summary>
    public static JsonObject ReadOutput() => Object(new()
    {
        ["candidate"] = Flag(),
        ["current_profile_id"] = NullableId(),
        ["required_inputs"] = new JsonObject
        { ["type"] = "array", ["items"] = Text() },
        ["scope"] = Text()
    }, "candidate", "current_profile_id", "required_inputs", "scope");

    /// <summary>
    /// entityRef is deep-cloned for source and body_ref because a System.Text.Json node can belong
    /// to only one parent. Attaching the same instance twice, or one that already sits in a tree,
    /// throws.
    /// </summary>
    public static JsonObject ChangeOutput(JsonObject entityRef)
    {
        // The host-solid and dependent-feature IDs of the replaced profile may be null, yet every
        // key must still be present.
        var previousProfile = Object(new()
        {
            ["profile_id"] = Id(), ["parent_sketch_id"] = Id(),
            ["mc_document_id"] = Id(),
            ["profile_host_solid_id"] = NullableId(),
            ["sketch_host_solid_id"] = NullableId(),
            ["dependent_feature_id"] = NullableId(),
            ["in_body_history"] = Flag(), ["disposition"] = Text(),
            ["reuse_scope"] = Text()
        }, [.. new[] {
            "profile_id", "parent_sketch_id", "mc_document_id",
            "profile_host_solid_id", "sketch_host_solid_id",
            "dependent_feature_id", "in_body_history", "disposition",
            "reuse_scope"
        }]);
        // profile_token and downstream_history_sha256 match only uppercase hex, while the request
        // token accepts either case. The counts and operation_index must be non-negative integers.
        var properties = new JsonObject
        {
            ["operation_index"] = new JsonObject
            { ["type"] = "integer", ["minimum"] = 0 },
            ["source"] = entityRef.DeepClone(),
            ["body_ref"] = entityRef.DeepClone(),
            ["body_mc_id"] = Id(), ["feature_id"] = Id(),
            ["previous_profile_id"] = Id(), ["profile_id"] = Id(),
            ["parent_sketch_id"] = Id(),
            ["profile_token"] = new JsonObject
            { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
            ["mc_document_id"] = Id(), ["last_item_id"] = Id(),
            ["source_representation_replaced"] = Flag(),
            ["retained_driver_ids"] = Ids(),
            ["retained_downstream_count"] = new JsonObject
            { ["type"] = "integer", ["minimum"] = 0 },
            ["downstream_history_count"] = new JsonObject
            { ["type"] = "integer", ["minimum"] = 0 },
            ["downstream_history_sha256"] = new JsonObject
            { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
            ["previous_profile"] = previousProfile,
            ["profile_selection_created"] = Flag()
        };
        // Every property in the change report is required, so a report that omits any key fails
        // validation.
        return Object(properties, [.. properties.Select(value => value.Key)]);
    }
}

/*
 * Builds JSON Schema fragments for deleting one native model feature. Operation describes the
 * delete request, and HistoryInput the optional list of feature IDs whose deletion readiness is
 * read. ReadOutput describes the per-feature readiness record and ChangeOutput the result of a
 * performed deletion. The request echoes values taken from a read, such as the 64-hex deletion
 * token and the expected last item IDs. ReadOutput and ChangeOutput share the retained-profile
 * shape built by ProfileOutput.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Direct model-concept boundary for bounded native feature deletion.</summary>
public static class ModelFeatureDeletionSchema378
{
    /// <summary>
    /// Accepts a GUID in braces with hex digits of either case, for example
    /// {0123ABCD-0000-1111-2222-333344445555}. An unbraced GUID or a group of the wrong length
    /// fails.
    /// </summary>
    private static JsonObject Id() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
    };
    /// <summary>
    /// Allows either the given schema or JSON null through anyOf. The argument becomes a child of
    /// the new array, so it must be freshly built, as every caller here passes it.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new() { ["anyOf"] = new JsonArray { value, new JsonObject { ["type"] = "null" } } };
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    /// <summary>
    /// uniqueItems rejects a repeated ID, but there is no minItems, so an empty array is valid.
    /// </summary>
    private static JsonObject Ids() => new()
    {
        ["type"] = "array",
        ["uniqueItems"] = true,
        ["items"] = Id()
    };
    /// <summary>
    /// Produces a closed object whose required names are passed separately from its properties. A
    /// key left out of required becomes optional, as expected_retained_profile_id is in Operation.
    /// A required name missing from properties could never be satisfied, because
    /// additionalProperties is false.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(key => JsonValue.Create(key)).ToArray())
    };

    public static JsonObject Operation()
    {
        // handles must hold exactly one hex string of 1 to 16 digits. expected_deletion_token must
        // be exactly 64 hex characters, the same pattern as ReadOutput's deletion_token, so a
        // token that was read can be sent back unchanged.
        var operation = Object(new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "delete_model_feature" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            },
            ["feature_id"] = Id(),
            ["expected_deletion_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" },
            ["expected_last_item_id"] = Id(),
            ["expected_remaining_last_item_id"] = Id(),
            ["retirable_driver_ids"] = Ids(),
            ["expected_retained_profile_id"] = Id()
        }, "operation", "handles", "feature_id", "expected_deletion_token", "expected_last_item_id", "expected_remaining_last_item_id", "retirable_driver_ids");
        operation["description"] = "Remove one obsolete non-base terminal Fillet/Chamfer/Shell, extrusion, revolution or feature Mirror using native Erase/rebuild. Read fresh feature_deletion_ids for deletion_token, resulting_last_item_id and explicit retirable_driver_ids ([] when empty). The exact selected terminal Mirror may be NeedUpdate when all retained peers/sources are healthy or intentionally healthy-suppressed; its original same-part feature sources, profiles/sketches and controls remain. Whole-solid/block Mirror inputs are excluded. A profile consumer also requires expected_retained_profile_id from retained_profile: release only that sole consumer and retain actual profile/sketch/sources/observed controls. Dependent forming cascades, custom features and drawing-view followers are excluded. Result reports removed IDs and current retained_profile/body_ref. Native cleanup/Undo/rollback is uncertain; refresh current reads and inspect the intended shape. Sole operation.";
        return operation;
    }

    public static JsonObject HistoryInput()
    {
        // Ids() returns a fresh object, so adding minItems here affects only this input schema,
        // and other ID arrays can still be empty.
        var ids = Ids();
        ids["minItems"] = 1;
        ids["description"] = "Optional exact current native forming feature IDs of one selected part for terminal Fillet/Chamfer/Shell, sole-consumer extrusion/revolution or feature Mirror deletion readiness/token, retained-profile identity and complete current critical/downstream/driver/source scope. Only the selected terminal Mirror may be NeedUpdate; retained peers/sources must remain healthy or intentionally healthy-suppressed. Omitted by default; no erase, TryOnly marker write, solver or rebuild. Unavailable scope reports eligible=false without an invented token.";
        return ids;
    }

    /// <summary>
    /// Every property is required, so a nullable property must be present as null rather than left
    /// out. entityRef is deep-cloned because a JsonNode can have only one parent.
    /// </summary>
    public static JsonObject ReadOutput(JsonObject entityRef) => Object(new JsonObject
    {
        ["source"] = entityRef.DeepClone(),
        ["body_mc_id"] = Nullable(Id()),
        ["feature_id"] = Id(),
        ["feature_kind"] = Nullable(Text()),
        ["eligible"] = Bool(),
        ["deletion_token"] = Nullable(new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" }),
        ["unavailable_reason"] = Nullable(Text()),
        ["resulting_last_item_id"] = Nullable(Id()),
        ["required_deleted_ids"] = Ids(),
        ["retirable_driver_ids"] = Ids(),
        ["retained_forming_ids"] = Ids(),
        ["dependency_observations"] = Nullable(new JsonObject { ["type"] = "object" }),
        ["storage_retirement_proved"] = Bool(),
        ["storage_retirement_reason"] = Text(),
        ["effect_scope"] = Text(),
        ["cleanup_scope"] = Text(),
        ["retained_profile"] = Nullable(ProfileOutput())
    }, "source", "body_mc_id", "feature_id", "feature_kind", "eligible", "deletion_token", "unavailable_reason", "resulting_last_item_id", "required_deleted_ids", "retirable_driver_ids", "retained_forming_ids", "dependency_observations", "storage_retirement_proved", "storage_retirement_reason", "effect_scope", "cleanup_scope", "retained_profile");

    /// <summary>
    /// Only the two host solid IDs may be null, and profile_token uses the same 64-hex pattern as
    /// the deletion token.
    /// </summary>
    private static JsonObject ProfileOutput() => Object(new JsonObject
    {
        ["profile_id"] = Id(),
        ["sketch_id"] = Id(),
        ["owner_document_id"] = Id(),
        ["profile_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" },
        ["profile_host_solid_id"] = Nullable(Id()),
        ["sketch_host_solid_id"] = Nullable(Id()),
        ["source_ids"] = Ids(),
        ["projection_ids"] = Ids(),
        ["disposition"] = Text()
    }, "profile_id", "sketch_id", "owner_document_id", "profile_token", "profile_host_solid_id", "sketch_host_solid_id", "source_ids", "projection_ids", "disposition");

    public static JsonObject ChangeOutput(JsonObject entityRef)
    {
        // source and body_ref each get their own clone of entityRef, because one node cannot be
        // attached twice. Each order_changes entry pairs an mc_id with nullable before and after
        // IDs.
        var properties = new JsonObject
        {
            ["operation_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["source"] = entityRef.DeepClone(),
            ["body_ref"] = entityRef.DeepClone(),
            ["body_mc_id"] = Id(),
            ["feature_id"] = Id(),
            ["feature_kind"] = Text(),
            ["last_item_id"] = Id(),
            ["deleted_history_ids"] = Ids(),
            ["retired_driver_ids"] = Ids(),
            ["retained_driver_ids"] = Ids(),
            ["order_changes"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = Object(new JsonObject { ["mc_id"] = Id(), ["before"] = Nullable(Id()), ["after"] = Nullable(Id()) }, "mc_id", "before", "after")
            },
            ["source_representation_replaced"] = Bool(),
            ["storage_retention_scope"] = Text(),
            ["cleanup_scope"] = Text(),
            ["retained_profile"] = Nullable(ProfileOutput())
        };
        return Object(properties, "operation_index", "source", "body_ref", "body_mc_id", "feature_id", "feature_kind", "last_item_id", "deleted_history_ids", "retired_driver_ids", "retained_driver_ids", "order_changes", "source_representation_replaced", "storage_retention_scope", "cleanup_scope", "retained_profile");
    }
}

/*
 * Builds JSON Schema fragments as JsonObject trees for revising a retained fixed datum plane: the
 * input shape of a set_model_datum_plane operation, the input listing datum IDs for a history
 * read, and the output shapes of a revision read and of a change record. Small private helpers
 * produce the repeated pieces (string, boolean, array, nullable value and closed object with
 * required keys), while ID and token shapes come from ModelDatumPlaneSchema353. Because a JsonNode
 * can have only one parent, the code builds a new helper object for each use or deep-clones a node
 * before placing it again. Change nests the output of Read inside its own result.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class ModelDatumPlaneRevisionSchema354
{
    /// <summary>
    /// Returns a new object on every call, so the result can be placed under any parent without
    /// cloning.
    /// </summary>
    private static JsonObject Text() => new()
    {
        ["type"] = "string"
    };

    private static JsonObject Boolean() => new()
    {
        ["type"] = "boolean"
    };

    /// <summary>
    /// The ID and token shapes come from the older datum-plane schema, so both schemas accept the
    /// same IDs and tokens.
    /// </summary>
    private static JsonObject Id() => ModelDatumPlaneSchema353.Id();

    private static JsonObject Token() => ModelDatumPlaneSchema353.Token();

    private static JsonObject List(JsonObject item) => new()
    {
        ["type"] = "array",
        ["items"] = item
    };

    /// <summary>
    /// Accepts either the given shape or JSON null, so Nullable(Id()) allows an ID or null. The
    /// item becomes a child of the array and must not already have a parent.
    /// </summary>
    private static JsonObject Nullable(JsonObject item)
    {
        return new JsonObject
        {
            ["anyOf"] = new JsonArray(
                item,
                new JsonObject { ["type"] = "null" })
        };
    }

    /// <summary>
    /// Builds a closed object: additionalProperties false rejects any key not in fields. Each
    /// required name is cast to a JsonNode string. With no names passed, required is an empty array
    /// and every field is optional.
    /// </summary>
    private static JsonObject Object(
        JsonObject fields,
        params string[] required)
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = fields,
            ["required"] = new JsonArray(
                required.Select(key => (JsonNode)key).ToArray())
        };
    }

    internal static JsonObject Operation()
    {
        // An array of exactly three numbers, each between -1,000,000 and 1,000,000 inclusive. The
        // first use places it as origin.
        var coordinatePair = new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["items"] = new JsonObject
            {
                ["type"] = "number",
                ["minimum"] = -1_000_000.0,
                ["maximum"] = 1_000_000.0
            }
        };

        // The axes get deep clones because placing the same node under a second parent throws
        // InvalidOperationException in System.Text.Json.
        var workplane = Object(
            new JsonObject
            {
                ["origin"] = coordinatePair,
                ["x_axis"] = coordinatePair.DeepClone(),
                ["y_axis"] = coordinatePair.DeepClone()
            },
            "origin",
            "x_axis",
            "y_axis");

        // The const on kind limits the definition to the fixed kind. The workplane needs all three
        // vectors.
        var definition = Object(
            new JsonObject
            {
                ["kind"] = new JsonObject
                {
                    ["const"] = "fixed"
                },
                ["workplane"] = workplane
            },
            "kind",
            "workplane");

        // The handles array must hold exactly one handle. The two expected ID sets are left out of
        // the required list because the oneOf below controls them.
        var operation = Object(
            new JsonObject
            {
                ["operation"] = new JsonObject
                {
                    ["const"] = "set_model_datum_plane"
                },
                ["handles"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["maxItems"] = 1,
                    ["items"] = BasicModelingSchema.Handle()
                },
                ["plane_id"] = Id(),
                ["expected_datum_token"] = Token(),
                ["expected_revision_token"] = Token(),
                ["expected_last_item_id"] = Id(),
                ["expected_mirror_ids"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["uniqueItems"] = true,
                    ["items"] = Id()
                },
                ["expected_direct_consumer_ids"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["uniqueItems"] = true,
                    ["items"] = Id()
                },
                ["definition"] = definition
            },
            "operation",
            "handles",
            "plane_id",
            "expected_datum_token",
            "expected_revision_token",
            "expected_last_item_id",
            "definition");

        // Exactly one branch must match. Sending both ID sets fails each branch's not clause, and
        // sending neither fails each branch's required clause, so a client must send exactly one
        // of them.
        operation["oneOf"] = new JsonArray(
            new JsonObject
            {
                ["required"] = new JsonArray("expected_direct_consumer_ids"),
                ["not"] = new JsonObject
                {
                    ["required"] = new JsonArray("expected_mirror_ids")
                }
            },
            new JsonObject
            {
                ["required"] = new JsonArray("expected_mirror_ids"),
                ["not"] = new JsonObject
                {
                    ["required"] = new JsonArray("expected_direct_consumer_ids")
                }
            });
        // Shown to clients as the operation's guidance. It lists the reads and tokens a caller
        // must supply before calling.
        operation["description"] =
            "Revise one retained fixed non-GCS WorkPlane in the selected part's native owner, preserving its ID and exact direct same-part sketch/Mirror consumers. Read datum_plane_revision_ids, supply both fresh tokens, last_item_id and the complete direct_consumer_ids set as expected_direct_consumer_ids; legacy expected_mirror_ids is for mirror-only scope. Native SetFixedDefinition updates support placement and dependent geometry; no plane/feature recreation or host reassignment occurs. Existing sketch/profile/source/driver links and consumer identities are retained while their intended geometry can move with the plane. Foreign/shared-part consumers, attached3D constraints and unsupported dependent datum modes require a separate route. In-plane U/V values are native representation, not independent axis controls. Refresh current body_ref and returned datum/revision tokens, then inspect the changed part and affected drawing. Sole operation; Model Space/Millimeters; native Undo/rollback not guaranteed, unknown is not success.";
        return operation;
    }

    /// <summary>
    /// Needs at least one ID and rejects duplicates, so [a, a] fails validation.
    /// </summary>
    internal static JsonObject HistoryInput() => new()
    {
        ["type"] = "array",
        ["minItems"] = 1,
        ["uniqueItems"] = true,
        ["items"] = Id(),
        ["description"] =
            "Exact current retained fixed datum IDs supporting sketches or Mirrors of the selected part. Returns actual owner/plane/token, direct_sketches with retained profile IDs, direct_mirrors, complete direct_consumer_ids, downstream IDs and fresh revision_token. Omit for ordinary history without this support/dependency read. No setter, solver or view refresh occurs."
    };

    /// <summary>
    /// The reference is placed directly, without a clone, so the caller must pass a node that has
    /// no parent. Change passes a fresh clone for this reason.
    /// </summary>
    internal static JsonObject Read(JsonObject reference)
    {
        return Object(
            new JsonObject
            {
                ["body_ref"] = reference,
                ["body_mc_id"] = Id(),
                ["last_item_id"] = Id(),
                ["revision_token"] = Token(),
                ["datum"] = ModelDatumPlaneSchema353.Read(),
                ["direct_mirrors"] = List(Object(
                    new JsonObject
                    {
                        ["feature_id"] = Id(),
                        ["source_item_ids"] = List(Id()),
                        ["has_sub_feature_items"] = Boolean(),
                        ["native_order_before_id"] = Nullable(Id()),
                        ["dependency_ids"] = List(Id())
                    },
                    "feature_id",
                    "source_item_ids",
                    "has_sub_feature_items",
                    "native_order_before_id",
                    "dependency_ids")),
                ["direct_sketches"] = List(Object(
                    new JsonObject
                    {
                        ["sketch_id"] = Id(),
                        ["profile_ids"] = List(Id()),
                        ["support_id"] = Id()
                    },
                    "sketch_id",
                    "profile_ids",
                    "support_id")),
                ["direct_consumer_ids"] = List(Id()),
                ["downstream_ids"] = List(Id()),
                ["body_geometry"] = new JsonObject
                {
                    ["type"] = "object"
                },
                ["geometry_scope"] = Text()
            },
            "body_ref",
            "body_mc_id",
            "last_item_id",
            "revision_token",
            "datum",
            "direct_mirrors",
            "downstream_ids",
            "body_geometry",
            "geometry_scope");
    }

    /// <summary>
    /// Clones the reference once for each of its four uses. This lets every copy have its own
    /// parent and leaves the caller's node unattached and reusable.
    /// </summary>
    internal static JsonObject Change(JsonObject reference)
    {
        return Object(
            new JsonObject
            {
                ["operation_index"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0
                },
                ["source_ref"] = reference.DeepClone(),
                ["body_ref"] = reference.DeepClone(),
                ["representation_replaced"] = Boolean(),
                ["datum_representation_replaced"] = Boolean(),
                ["native_representations"] = List(reference.DeepClone().AsObject()),
                ["revision"] = Read(reference.DeepClone().AsObject())
            },
            "operation_index",
            "source_ref",
            "body_ref",
            "representation_replaced",
            "datum_representation_replaced",
            "native_representations",
            "revision");
    }
}

/*
 * Adds an optional prepare_for request field to the input schemas of selected reader tools, and
 * builds the JSON schema that describes the preparation result. Input returns the original schema
 * unchanged unless the reader name is listed in ReadPreparation433.Readers, compared ordinally.
 * Otherwise it edits a parsed copy and serializes it back. Output and the small helpers build new
 * node trees on each call, because a JsonNode can belong to only one parent.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class ReadPreparationSchema433
{
    internal const string Description =
        " Optional prepare_for={operation,variant} adds observed bindings/current values and explicit unit/frame facts for the selected write. No extra CAD calls or eligibility guarantee; omitted by default.";

    /// <summary>
    /// The original must be an object schema with a properties member, or the assignment fails. An
    /// existing prepare_for entry is replaced. The field is not added to required, so callers may
    /// leave it out.
    /// </summary>
    internal static JsonElement Input(string reader, JsonElement original)
    {
        if (!ReadPreparation433.Readers.Contains(reader, StringComparer.Ordinal)) return original;
        // Parsing the raw text gives a mutable copy, so the caller's JsonElement is left
        // untouched.
        var model = JsonNode.Parse(original.GetRawText())!.AsObject();
        var properties = model["properties"]!;
        // The operation enum mirrors Wire.WriteOperations. The allOf rule requires variant for the
        // three batched operations and forbids it for every other operation. For example,
        // {"operation":"create_entities"} fails for lacking a variant, and a non-batched operation
        // that sends a variant also fails.
        properties["prepare_for"] = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("operation"),
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(Wire.WriteOperations.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()),
                    ["description"] = "Prepare this write."
                },
                ["variant"] = new JsonObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["maxLength"] = 128,
                    ["description"] = "Batched item kind/type/operation."
                }
            },
            ["allOf"] = new JsonArray(new JsonObject
            {
                ["if"] = new JsonObject
                {
                    ["properties"] = new JsonObject
                    {
                        ["operation"] = new JsonObject
                        {
                            ["enum"] = new JsonArray((JsonNode?)"create_entities", "modify_entities", "modify_structure")
                        }
                    }
                },
                ["then"] = new JsonObject { ["required"] = new JsonArray((JsonNode?)"variant") },
                ["else"] = new JsonObject { ["not"] = new JsonObject { ["required"] = new JsonArray((JsonNode?)"variant") } }
            })
        };
        // Serializing turns the edited node tree back into a JsonElement for callers that expect
        // the original type.
        return JsonSerializer.SerializeToElement(model);
    }

    /// <summary>
    /// Result schema: operation, variant, status and detail are always required. Variant may be
    /// null, and status is one of three values. The remaining fields are optional and typed only as
    /// generic objects or arrays of objects.
    /// </summary>
    internal static JsonObject Output() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray((JsonNode?)"operation", "variant", "status", "detail"),
        ["properties"] = new JsonObject
        {
            ["operation"] = Text(),
            ["variant"] = new JsonObject { ["type"] = new JsonArray((JsonNode?)"string", "null") },
            ["status"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray((JsonNode?)"observed", "source_unavailable", "details_omitted")
            },
            ["detail"] = Text(),
            ["details_omitted"] = new JsonObject { ["type"] = "boolean" },
            ["source"] = Object(),
            ["request_bindings"] = Array(Object()),
            ["candidates"] = Array(Object()),
            ["candidate_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["next_reads"] = Object(),
            ["input_fields"] = Array(Object()),
            ["unit_facts"] = Object()
        },
        ["description"] = "Optional stateless observations for one selected operation. Missing preparation means not requested or no remaining transport bytes, never unsupported. Each binding points to the exact returned read or a declared schema constant. Current values are observations, not chosen new values."
    };

    /// <summary>
    /// Each helper returns a new node, so the same shape can be placed under several parents
    /// without an InvalidOperationException.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Object() => new() { ["type"] = "object" };
    private static JsonObject Array(JsonObject items) => new() { ["type"] = "array", ["items"] = items };
}

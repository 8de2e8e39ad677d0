/*
 * Serves a read-only MCP tool that returns help about the server's own tools. Read checks its
 * arguments by hand against the same conditional rules that the input schema declares, then
 * branches on topic. The commands topic goes to CommandTreeCatalog. The schema and result_schema
 * topics return JSON contracts. The operation topic joins prose guidance with an input contract.
 * The remaining topics load embedded text resources. For create_entities, modify_entities and
 * modify_structure, ReadInput either lists the variants in the item array or narrows that array's
 * oneOf to one named variant, with or without the shared request fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace NanoCAD.McpServer;

internal static class GuidanceCatalog
{
    /// <summary>
    /// Builds the descriptor on each call, with the section and operation enums filled from the
    /// catalogs so they match what Read accepts. The allOf carries three rules. Topics schema,
    /// operation and result_schema require operation; every other topic forbids operation, variant
    /// and include_envelope. The include_envelope field requires a variant and topic schema or
    /// operation. The section field is forbidden unless topic is commands.
    /// </summary>
    public static Tool Tool() => new()
    {
        Name = "nanocad.get_guidance",
        Description = "Use commands to list tools, schema for input JSON Schema and result_schema for output fields including data, error and preparation. For create/modify variants, operation shows the item and schema includes common request fields.",
        InputSchema = JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("topic"),
            ["properties"] = new JsonObject
            {
                ["topic"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("commands", "schema", "result_schema", "operation", "parametric", "documentation", "point_clouds", "recovery") },
                ["section"] = new JsonObject { ["type"] = "string", ["description"] = "Optional for topic=commands only. Omit for the compact top-level index.", ["enum"] = new JsonArray(CommandTreeCatalog.SectionNames.Select(n => (JsonNode)JsonValue.Create(n)).ToArray()) },
                ["operation"] = new JsonObject { ["type"] = "string", ["description"] = "Required for topic=operation, schema or result_schema. Tool name without nanocad. prefix.", ["enum"] = new JsonArray(ToolCatalog.OperationNames.Select(n => (JsonNode)JsonValue.Create(n)).ToArray()) },
                ["variant"] = new JsonObject { ["type"] = "string", ["description"] = "Input accepts a create/modify item or analyze_geometry mode. Results accept an analysis mode or a topology branch (brep.face_query, brep.edge_query, model.face_query, model.edge_query). Omit for all results." },
                ["include_envelope"] = new JsonObject { ["type"] = "boolean", ["description"] = "For array item variants, true includes common request fields and false references them. Defaults to true for schema and false for operation." }
            },
            ["allOf"] = new JsonArray(
                new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject { ["topic"] = new JsonObject { ["enum"] = new JsonArray("schema", "operation", "result_schema") } } }, ["then"] = new JsonObject { ["required"] = new JsonArray("operation") }, ["else"] = Forbidden("operation", "variant", "include_envelope") },
                new JsonObject { ["if"] = new JsonObject { ["required"] = new JsonArray("include_envelope") }, ["then"] = new JsonObject { ["required"] = new JsonArray("variant"), ["properties"] = new JsonObject { ["topic"] = new JsonObject { ["enum"] = new JsonArray("schema", "operation") } } } },
                new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject { ["topic"] = new JsonObject { ["const"] = "commands" } } }, ["else"] = Forbidden("section") }
            )
        }),
        Annotations = new() { ReadOnlyHint = true, DestructiveHint = false, IdempotentHint = true, OpenWorldHint = false }
    };

    /// <summary>
    /// Repeats the schema rules in code, so a client that skips schema validation still gets the
    /// same refusals. Every refused call throws McpProtocolException with InvalidParams, and every
    /// accepted call returns exactly one text block.
    /// </summary>
    public static CallToolResult Read(IDictionary<string, JsonElement>? arguments)
    {
        // Any key outside the five known names rejects the call, matching additionalProperties
        // false. The topic must be a JSON string.
        if (arguments is null || arguments.Keys.Any(k => k is not ("topic" or "operation" or "variant" or "section" or "include_envelope")) || !arguments.TryGetValue("topic", out var topic) || topic.ValueKind != JsonValueKind.String)
            throw new McpProtocolException("Supply a guidance topic.", McpErrorCode.InvalidParams);
        var text = topic.GetString()!;
        bool hasOperation = arguments.TryGetValue("operation", out var operation), hasVariant = arguments.TryGetValue("variant", out var variant), hasSection = arguments.TryGetValue("section", out var section);
        // The default is true for topic schema and true whenever no variant is given. So only
        // topic=operation with a variant defaults to the compact item view: variant=line under
        // operation gives false, under schema gives true.
        bool envelope = text == "schema" || !hasVariant;
        if (arguments.TryGetValue("include_envelope", out var env))
        {
            // Only JSON true or false is accepted, so the string "true" is refused.
            if ((text is not ("schema" or "operation")) || !hasVariant || env.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new McpProtocolException("include_envelope must be a boolean and requires an exact variant for topic=schema or operation.", McpErrorCode.InvalidParams);
            envelope = env.GetBoolean();
        }
        // Section names are compared ordinally, so letter case must match exactly.
        if (hasSection && (text != "commands" || section.ValueKind != JsonValueKind.String || !CommandTreeCatalog.SectionNames.Contains(section.GetString(), StringComparer.Ordinal)))
            throw new McpProtocolException("section selects an existing category for topic=commands only.", McpErrorCode.InvalidParams);
        if (text == "commands")
        {
            if (hasOperation || hasVariant) throw new McpProtocolException("Command-tree help uses only topic and optional section.", McpErrorCode.InvalidParams);
            return new CallToolResult { Content = [new TextContentBlock { Text = CommandTreeCatalog.Read(hasSection ? section.GetString() : null) }] };
        }

        // By this point commands has already returned. So a variant is only allowed with schema,
        // operation or result_schema, and it must be a string.
        if (hasVariant && (text is not ("schema" or "operation" or "result_schema") || variant.ValueKind != JsonValueKind.String)) throw new McpProtocolException("variant requires an operation and a string selector.", McpErrorCode.InvalidParams);
        if (text is "schema" or "result_schema")
        {
            if (!hasOperation || operation.ValueKind != JsonValueKind.String || !ToolCatalog.OperationNames.Contains(operation.GetString(), StringComparer.Ordinal)) throw new McpProtocolException("Choose an existing operation for schema help.", McpErrorCode.InvalidParams);
            string op = operation.GetString()!;
            string? branch = hasVariant ? variant.GetString() : null;
            // The result_schema topic never uses the envelope flag.
            string value = text == "result_schema" ? ReadResult(op, branch) : ReadInput(op, branch, envelope);
            return new CallToolResult { Content = [new TextContentBlock { Text = value }] };
        }
        if (text == "operation")
        {
            if (!hasOperation || operation.ValueKind != JsonValueKind.String || !ToolCatalog.OperationNames.Contains(operation.GetString(), StringComparer.Ordinal)) throw new McpProtocolException("Choose an existing operation for operation help.", McpErrorCode.InvalidParams);
            string op = operation.GetString()!;
            string input = ReadInput(op, hasVariant ? variant.GetString() : null, envelope);
            // Without a variant, the text is the prose guidance, then the detailed description,
            // then the contract. With a variant, only the heading and the JSON remain. The heading
            // reflects the envelope flag.
            text = (hasVariant ? "" : OperationGuidance357.Read(op) + "\n\n" + ToolCatalog.DetailedDescription(op) + "\n\n") + (envelope ? "Actual input contract (JSON):\n" : "Variant input contract (JSON):\n") + input;
        }
        else if (hasOperation || text is not ("parametric" or "documentation" or "point_clouds" or "recovery")) throw new McpProtocolException("Choose parametric, documentation, point_clouds or recovery without an operation.", McpErrorCode.InvalidParams);
        else
        {
            // Only parametric, documentation, point_clouds or recovery with no operation reach
            // this branch. The topic string becomes the resource-name suffix. A missing resource
            // raises InvalidOperationException rather than a protocol error.
            var assembly = typeof(ServerGuidance).Assembly;
            using Stream stream = assembly.GetManifestResourceStream($"NanoCAD.McpServer.Guidance.{text}") ?? throw new InvalidOperationException("Embedded operating help is missing.");
            using StreamReader reader = new(stream);
            text = reader.ReadToEnd();
        }
        return new CallToolResult { Content = [new TextContentBlock { Text = text }] };
    }

    /// <summary>
    /// Produces not/anyOf/required, which fails if any listed property is present. For example,
    /// Forbidden("section") rejects any object that carries section.
    /// </summary>
    private static JsonObject Forbidden(params string[] names) => new()
    {
        ["not"] = new JsonObject
        {
            ["anyOf"] = new JsonArray(names.Select(n => (JsonNode)new JsonObject { ["required"] = new JsonArray(n) }).ToArray())
        }
    };

    /// <summary>
    /// Always includes the envelope, unlike the topic=operation default.
    /// </summary>
    internal static string ReadSchema(string operation, string variant) => ReadInput(operation, variant, true);

    private static string ReadResult(string operation, string? variant)
    {
        // With no variant, returns the tool's complete output schema. Single throws unless exactly
        // one tool has the prefixed name.
        if (variant is null) return ToolCatalog.Tools.Single(t => t.Name == "nanocad." + operation).OutputSchema!.Value.GetRawText();
        // FocusedResult yields null for an unknown mode or branch, which becomes an InvalidParams
        // error below.
        string? result = OutputSchemas.FocusedResult(operation, variant)?.GetRawText();
        return result ?? throw new McpProtocolException("Unknown result variant. Choose an analyze_geometry mode or an inspect_solid_topology query (brep.face_query, brep.edge_query, model.face_query or model.edge_query). Omit variant for the complete result schema.", McpErrorCode.InvalidParams);
    }

    private static string ReadInput(string operation, string? variant, bool includeEnvelope)
    {
        // Parses a fresh copy from the raw text, so the removals and the items replacement below
        // leave ToolCatalog's stored element unchanged.
        var raw = JsonNode.Parse(ToolCatalog.InputContract(operation).GetRawText())!.AsObject();
        // Names the array that holds the per-item oneOf: entities for create_entities, operations
        // for the two modify tools. It is null for every other tool.
        string? array = operation == "create_entities" ? "entities" : operation is "modify_entities" or "modify_structure" ? "operations" : null;
        if (array is null)
        {
            // analyze_geometry is the only tool without an array that still accepts a variant.
            // GeometryModeSchema.Select returns null for an unknown mode.
            if (operation == "analyze_geometry" && variant is not null) return GeometryModeSchema.Select(raw, variant)?.ToJsonString() ?? throw new McpProtocolException("Unknown analyze_geometry mode. Read its full input schema for the available modes.", McpErrorCode.InvalidParams);
            return variant is null ? raw.ToJsonString() : throw new McpProtocolException("This tool has no selectable schema branches.", McpErrorCode.InvalidParams);
        }
        var properties = raw["properties"]!.AsObject();
        // Expects the contract shape properties.<array>.items.oneOf; a different shape fails on
        // the null-forgiving accesses.
        var branches = properties[array]!["items"]!["oneOf"]!.AsArray();
        if (variant is null)
        {
            // The index lists the request fields without the array itself, the top-level required
            // list, and the variant names with duplicates removed.
            var fields = (JsonObject)properties.DeepClone();
            fields.Remove(array);
            var index = new JsonObject
            {
                ["tool"] = "nanocad." + operation, ["array_field"] = array, ["request_fields"] = fields, ["required"] = raw["required"]!.DeepClone(),
                ["variants"] = new JsonArray(branches.Select(b => VariantName(b!, operation)).Distinct().Select(k => (JsonNode)JsonValue.Create(k)).ToArray()),
                ["next"] = "Read topic=operation with the exact variant for its item schema, or topic=schema for the complete input."
            };
            // The host_limits note is added only for modify_entities.
            if (operation == "modify_entities")
                index["host_limits"] = "The tested host returned NotImplementedYet for transform_faces, remove_faces, extrude_faces_along_path and imprint_solid. Read the selected variant's scope before choosing a route.";
            return index.ToJsonString();
        }
        var matching = branches.Where(b => VariantName(b!, operation) == variant).ToArray();
        // Variant names are matched with exact ordinal string equality against VariantName.
        if (matching.Length == 0) throw new McpProtocolException("Unknown variant. Read the schema branch index first.", McpErrorCode.InvalidParams);
        // A single match is returned as it is. Several branches sharing one name are wrapped in a
        // new oneOf; for example, two "arc" branches become {"oneOf":[arc1, arc2]}.
        JsonNode item = matching.Length == 1 ? matching[0]!.DeepClone() : new JsonObject { ["oneOf"] = new JsonArray(matching.Select(b => b!.DeepClone()).ToArray()) };
        // The compact form returns only the item schema, plus a pointer to where the shared
        // request fields can be read.
        if (!includeEnvelope)
            return new JsonObject
            {
                ["tool"] = "nanocad." + operation, ["array_field"] = array, ["variant"] = variant, ["item_schema"] = item,
                ["envelope"] = "Read get_guidance(topic=schema, operation=" + operation + ") for common request fields, or include_envelope=true for the complete variant input."
            }.ToJsonString();
        // Replaces the whole items schema, so the returned contract's array accepts only the
        // chosen variant.
        properties[array]!["items"] = item;
        return raw.ToJsonString();
    }

    /// <summary>
    /// create_entities branches are named by properties.kind.const, falling back to
    /// properties.type.const. Other tools use properties.operation.const. A branch missing the
    /// needed path throws.
    /// </summary>
    private static string VariantName(JsonNode node, string operation) => (operation == "create_entities" ? node["properties"]!["kind"]?["const"] ?? node["properties"]!["type"]!["const"] : node["properties"]!["operation"]!["const"])!.GetValue<string>();
}

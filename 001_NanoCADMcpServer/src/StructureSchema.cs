/*
 * Builds JSON Schema documents for two tool operations: "get_structure", which pages through a
 * document section, and any other operation name, which gets the block-inspection schema keyed by
 * a handle. Input returns the request schema as a JsonElement. Output writes named definitions
 * into the caller's definitions object and returns the top-level result schema, which reaches
 * those definitions through "#/$defs/" references. Small helpers build leaf types, nullable
 * unions, fixed-length number arrays and closed objects. Refs such as "ref", "layer",
 * "properties", "summary" and "entity" are not added here, so the definitions object must hold
 * them before the schema is used.
 */
namespace NanoCAD.McpServer;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

internal static class StructureSchema
{
    /// <summary>
    /// Each helper returns a new JsonObject on every call. A JsonNode can have only one parent, so
    /// placing one shared instance in two parents would throw.
    /// </summary>
    static JsonObject S() => new() { ["type"] = "string" };
    static JsonObject B() => new() { ["type"] = "boolean" };
    static JsonObject N() => new() { ["type"] = "number" };
    static JsonObject I() => new() { ["type"] = "integer" };
    /// <summary>
    /// The name must match a key written into the definitions object passed to Output, or the
    /// reference will not resolve.
    /// </summary>
    static JsonObject R(string name) => new() { ["$ref"] = "#/$defs/" + name };
    /// <summary>
    /// The anyOf with the null type lets a property stay in O's required list while its value may
    /// be null. This is how optional values are expressed in the closed objects.
    /// </summary>
    static JsonObject Null(JsonObject schema) => new() { ["anyOf"] = new JsonArray([schema, new JsonObject { ["type"] = "null" }]) };
    /// <summary>
    /// A given size sets minItems and maxItems to the same n, which fixes the exact length; null
    /// leaves the length open. For example, P() accepts exactly 3 numbers and P(16) exactly 16.
    /// </summary>
    static JsonObject Array(JsonObject schema, int? size = null)
    {
        var result = new JsonObject { ["type"] = "array", ["items"] = schema };
        if (size is { } n) { result["minItems"] = n; result["maxItems"] = n; }
        return result;
    }
    static JsonObject P(int size = 3) => Array(N(), size);
    /// <summary>
    /// Every listed field becomes required, and additionalProperties is false. A field can only be
    /// made optional by adding it to "properties" after the call, which skips the required list.
    /// </summary>
    static JsonObject O(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, schema) in fields)
        {
            properties[name] = schema;
            required.Add(name);
        }
        return new() { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties, ["required"] = required };
    }

    /// <summary>
    /// "get_structure" selects the section and paging properties. Every other string, including
    /// unknown ones, selects the handle-based block properties.
    /// </summary>
    public static JsonElement Input(string operation)
    {
        // The length is fixed at 36, the length of the hyphenated 8-4-4-4-12 UUID text. Validators
        // that ignore "format" still enforce this length.
        static JsonObject Id() => new()
        {
            ["type"] = "string", ["format"] = "uuid", ["minLength"] = 36, ["maxLength"] = 36,
        };
        // The pattern requires 1 to 20 ASCII digits, so signs, decimals and empty strings are
        // rejected.
        var properties = new JsonObject
        {
            ["bridge_instance_id"] = Id(),
            ["document_id"] = Id(),
            ["expected_revision"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9]{1,20}$",
                ["maxLength"] = 20,
            },
        };
        // Only document_id starts as required; bridge_instance_id and expected_revision stay
        // optional. Each branch below adds its own key.
        var required = new JsonArray("document_id");
        if (operation == "get_structure")
        {
            // The enum is built from StructureValidation.Sections, so the accepted section names
            // follow that list.
            properties["section"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(StructureValidation.Sections.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()),
            };
            // In JSON Schema, "default" is only an annotation. A validator does not insert 100, so
            // the handler must apply it when page_size is absent.
            properties["page_size"] = new JsonObject
            {
                ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue, ["default"] = 100,
            };
            properties["cursor"] = new JsonObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["maxLength"] = 2048,
                ["description"] = "Opaque snapshot cursor; same document/section, expires in 60 seconds. Follow until complete.",
            };
            required.Add("section");
            // record_handle is added after section is made required and is itself left optional.
            // The allOf below ties it to the absence of paging fields.
            properties["record_handle"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
                ["description"] = "Read one record owned by the selected section. Omit page_size and cursor.",
            };
        }
        else
        {
            properties["handle"] = new JsonObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["maxLength"] = 16,
                ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
                ["description"] = "Exact native block definition from get_structure blocks, or top-level native BlockReference in Model/ordinary Paper from query_objects. Definition inspection reports parent_definition coordinates and direct member IDs without fabricating an insertion; occurrence inspection retains its actual owner. MText and independent Hatch loops/patterns remain in their parent definition frame; ordinary nested references expose the actual stored transform and attributes. definition_editing supplies the current token and supported direct-member geometry edit scope; definition_text_editing supplies literal shared Text/MText content readiness, exact stored contents and its own current token. nested_attribute_editing supplies actual direct nested variable attribute handles/contents, eligibility, the complete shared definition token and all actual consumers for set_attribute_text. No layout activation.",
            };
            // No maximum is set. The stated defaults, 4 for the root and 0 for an occurrence, are
            // described only in text, so they must be applied by the consumer.
            properties["max_depth"] = new JsonObject
            {
                ["type"] = "integer", ["minimum"] = 0,
                ["description"] = "Additional nesting levels. Defaults to four for the root and zero for a selected occurrence.",
            };
            properties["max_nodes"] = new JsonObject
            {
                ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue, ["default"] = int.MaxValue,
            };
            required.Add("handle");
            // minItems 1 rejects an empty path. Each element uses the same 1 to 16 hex-digit
            // pattern as handle.
            properties["occurrence_path"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" },
                ["description"] = "Exact occurrence_path from a block node, beginning at handle. Read the selected node in its native accumulated frame. max_depth counts additional levels below it and defaults to 0 for this selection.",
            };
        }
        // With additionalProperties false, any key not declared in the chosen branch fails
        // validation. For example, cursor is rejected in the block branch.
        var schema = new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties, ["required"] = required };
        // The if matches only when record_handle is present, and the then forbids cursor and
        // page_size together with it. For example, {document_id, section, record_handle,
        // page_size: 10} fails, while the same object without record_handle never applies the
        // then.
        if (operation == "get_structure") schema["allOf"] = JsonNode.Parse("""
[{"if":{"required":["record_handle"]},"then":{"not":{"anyOf":[{"required":["cursor"]},{"required":["page_size"]}]}}}]
""");
        // The mutable JsonObject is serialized into a standalone JsonElement, so later changes to
        // the nodes do not affect it.
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// Output mutates definitions in place and returns only the root result schema. The same
    /// definitions object must travel with the result for the refs to resolve.
    /// </summary>
    public static JsonObject Output(string operation, JsonObject definitions)
    {
        // block_info is written for both operations, because the structure_record oneOf and
        // insert_info both refer to it.
        definitions["block_info"] = O(("ref", R("ref")), ("name", S()), ("is_layout", B()), ("is_anonymous", B()),
            ("is_dynamic", B()), ("is_xref", B()), ("is_overlay", B()), ("is_dependent", B()), ("origin", P()), ("units", S()), ("external_path", Null(S())));
        // Because external_reference is set after O, it is declared but not required, so a
        // block_info may omit it.
        definitions["block_info"]["properties"]!["external_reference"] = ExternalReferenceSchema385.DefinitionRead(R("ref"));
        if (operation == "get_structure")
        {
            // The color object allows a null index and a null rgb triple. Both stay required keys.
            var appearance = O(("is_off", B()), ("is_frozen", B()), ("is_locked", B()), ("is_dependent", B()),
                ("is_current", B()), ("is_plottable", B()), ("color", O(("method", S()), ("index", Null(I())), ("rgb", Null(P())))),
                ("linetype", R("ref")), ("lineweight", I()));
            AppearancePropertySchema.ExtendRead(appearance, supportsUnresolvedColor: true);
            // oneOf requires exactly one branch to match, so the variants must stay mutually
            // distinguishable; the two TableStyle branches differ only by properties versus
            // properties_error, each being required in its own branch.
            definitions["structure_record"] = O(("ref", R("ref")), ("kind", S()), ("name", S()), ("properties", new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    appearance,
                    O(("native_type", new JsonObject { ["type"] = "string", ["const"] = "Group" }), ("description", S()),
                        ("selectable", B()), ("member_handles", Array(S())), ("member_count", I()),
                        ("group_token", S()), ("members_complete", B())),
                    JsonNode.Parse(LinetypeReadSchema.Properties().GetRawText())!,
                    JsonNode.Parse(StyleReadSchema.TextStyleProperties().GetRawText())!,
                    JsonNode.Parse(DimensionStyleReadSchema.Properties().GetRawText())!,
                    R("block_info"),
                    JsonNode.Parse(LayoutReadSchema.Layout().GetRawText())!,
                    JsonNode.Parse(LayoutReadSchema.Viewport().GetRawText())!,
                    O(("native_type", S()), ("is_local", B()), ("properties_supported", B())),
                    O(("native_type", new JsonObject { ["type"] = "string", ["const"] = "TableStyle" }), ("is_local", B()), ("properties_supported", B()), ("is_current", B()),
                    ("properties", TableStyleSchema337.ReadProperties())),
                    O(("native_type", new JsonObject { ["type"] = "string", ["const"] = "TableStyle" }), ("is_local", B()), ("properties_supported", B()), ("is_current", B()), ("properties_error", S())),
                    MLeaderStyleSchema337.ReadProperties(),
                    ViewportClippingSchema.ReadWithReason(R("ref")))
            }));
            // The paging envelope requires next_cursor to be present in every result, as a string
            // or as null.
            return O(("section", S()), ("items", Array(R("structure_record"))), ("total_count", I()),
                ("returned_count", I()), ("complete", B()), ("next_cursor", Null(S())));
        }

        // The attribute, insert and node definitions are written only for the block operation.
        // get_structure results never reference them.
        definitions["attribute_text_format"] = O(("text_style_ref", R("ref")), ("text_style_name", S()),
            ("width_factor", N()), ("oblique", N()), ("horizontal_mode", S()), ("vertical_mode", S()), ("alignment_point", P()));
        definitions["attribute_text_format"]["description"] = "Stored DBText formatting; oblique is radians. alignment_point uses the attribute coordinate_system and transform_to_wcs, meaningful according to the stored alignment modes. Style references belong to the owning document.";
        definitions["attribute_multiline"] = O(("contents", S()), ("plain_text", Null(S())),
            ("position", P()), ("normal", P()), ("direction", P()), ("width", N()), ("text_height", N()), ("attachment", S()),
            ("line_spacing_style", S()), ("line_spacing_factor", N()), ("flow_direction", S()),
            ("text_style_ref", Null(R("ref"))), ("text_style_unavailable_reason", Null(S())),
            ("appearance", O(("background_fill", B()), ("use_background_color", B()),
                ("background_scale_factor", N()), ("background_color", O(("method", S()), ("aci", Null(I())), ("rgb", Null(P())))),
                ("background_transparency", O(("alpha", I()), ("by_alpha", B()), ("by_layer", B()), ("by_block", B()))),
                ("column_type", S()), ("column_width", N()), ("column_gutter_width", N()),
                ("column_auto_height", B()), ("column_flow_reversed", B()),
                ("explicit_column_count", Null(I())), ("explicit_column_heights", Array(N())), ("dynamic_fixed_height", Null(N())),
                ("properties", R("properties")))),
            ("has_fields", B()), ("can_replace_literal_contents", B()));
        definitions["attribute_multiline"]["description"] = "Actual native multiline definition in the attribute coordinate_system. Contents are complete stored MText data, not fresh evaluated Field values. Native frame, background/transparency and explicit column settings are observed; generated glyph origins/heights are not a stored-definition oracle. A missing/foreign font identity is nullable with an explicit reason, not a guessed style. plain_text is null if the existing decoder cannot observe it. can_replace_literal_contents indicates content eligibility; insertion/layer/current-font/owned-data preflight still applies.";
        // multiline is nullable. When it is null, text and text_format describe single-line
        // attribute content.
        definitions["attribute_info"] = O(("ref", R("ref")), ("tag", S()), ("text", S()), ("position", P()),
            ("height", N()), ("rotation", N()), ("invisible", B()), ("constant", B()),
            ("coordinate_system", S()), ("transform_to_wcs", P(16)), ("layer", R("layer")), ("properties", R("properties")),
            ("text_format", R("attribute_text_format")), ("multiline", Null(R("attribute_multiline"))));
        definitions["insert_info"] = O(("definition", R("block_info")), ("position", P()),
            ("normal", P()), ("scale_factors", P()), ("rotation", N()), ("transform_to_parent", P(16)),
            ("transform_to_wcs", P(16)), ("attributes", Array(R("attribute_info"))), ("is_dynamic", B()),
            ("expansion", S()), ("properties", R("properties")));
        // entity, insert and attribute_definition are each nullable, and the schema does not
        // require exactly one of them to be non-null.
        definitions["block_node"] = O(("occurrence_path", Array(S())), ("summary", R("summary")),
            ("parent_to_wcs", P(16)), ("entity", Null(R("entity"))), ("insert", Null(R("insert_info"))),
            ("attribute_definition", Null(R("attribute_info"))));
        // root, nodes, complete and warnings are the only required keys of the block result.
        var block = O(("root", R("ref")), ("nodes", Array(R("block_node"))), ("complete", B()), ("warnings", Array(S())));
        // The editing, membership and dynamic-property sections are added after O, so they are
        // declared but not required. A block result may omit any of them.
        block["properties"]!["definition_editing"] = BlockDefinitionGeometrySchema388.Read(R("ref"));
        block["properties"]!["definition_text_editing"] = BlockDefinitionTextSchema391.Read(R("ref"));
        block["properties"]!["definition_membership"] = BlockDefinitionMembersSchema392.Read(R("ref"));
        block["properties"]!["nested_attribute_editing"] = NestedAttributeSchema393.Read(R("ref"));
        // dynamic_properties and dynamic_properties_unavailable_reason are both nullable, so
        // either can be null when present.
        block["properties"]!["dynamic_properties"] = Null(DynamicBlockPropertiesSchema.Inventory(R("ref")));
        block["properties"]!["dynamic_properties_unavailable_reason"] = Null(S());
        block["description"] = "For a definition root, occurrence paths start with the definition handle and parent_to_wcs maps to that definition frame, not an invented WCS placement. Choose an actual referring insertion to obtain a drawing transform.";
        return block;
    }
}

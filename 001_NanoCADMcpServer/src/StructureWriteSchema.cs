/*
 * Builds the JSON Schema for a structural write request as a mutable System.Text.Json node tree
 * and returns it as a JsonElement. Input builds a closed root object with ids, an expected
 * revision, fixed units and a non-empty operations array. Each array item must match exactly one
 * operation schema under the JSON Schema oneOf rule. Five of those schemas are built here for
 * layer creation, layer edits, current-layer selection, layer rename and attribute text. Input
 * then appends schemas from other schema classes, taken as nodes directly, reparsed from
 * JsonElement or serialized to nodes. The private helpers build fresh nodes on each call, because
 * a System.Text.Json node can have only one parent and inserting a shared instance twice throws.
 */
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Server;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCAD.McpServer;

internal static class StructureWriteSchema
{
    /// <summary>
    /// String schema with length bounds; min defaults to 1, so an empty string is rejected unless
    /// the caller passes 0, as AttributeText does.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Text(int max, int min = 1) => new()
    { ["type"] = "string", ["minLength"] = min, ["maxLength"] = max };
    /// <summary>
    /// Closed object schema: additionalProperties false makes any key not listed in properties fail
    /// validation. With no required names the required array is empty, as for the layer properties
    /// object.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Object(
        System.Text.Json.Nodes.JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new System.Text.Json.Nodes.JsonArray([.. required.Select(s =>
            System.Text.Json.Nodes.JsonValue.Create(s))])
    };
    /// <summary>
    /// Layer property schema shared by create_layer (create true) and set_layer_properties (create
    /// false). The lineweight enum comes from StructureWriteValidation.LayerLineweights, so schema
    /// and validation read the same list.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Properties(bool create)
    {
        var root = Object(new()
        {
            ["color_aci"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 255
            },
            ["linetype"] = Text(255),
            ["lineweight_hundredth_mm"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "integer",
                ["enum"] = new System.Text.Json.Nodes.JsonArray([.. StructureWriteValidation.LayerLineweights
                    .Select(w => System.Text.Json.Nodes.JsonValue.Create(w))])
            },
            ["is_off"] = B(true), ["is_frozen"] = B(true), ["is_locked"] = B(true), ["is_plottable"] = B(false)
        });
        // At least one key is required. For create_layer the properties object itself is optional,
        // so a caller omits it rather than sending {}. For set_layer_properties it is required, so
        // every edit names at least one property.
        root["minProperties"] = 1;
        // ExtendInput receives this same instance before it is returned, so whatever it adds
        // becomes part of both the create and edit layer schemas.
        AppearancePropertySchema.ExtendInput(root, true);
        return root;
        // Local function declared after the return statement, which C# allows; it captures create.
        // B(true) pins the value to const false only in create mode, so a new layer cannot start
        // off, frozen or locked. is_plottable uses B(false) and stays an unrestricted boolean in
        // both modes.
        System.Text.Json.Nodes.JsonObject B(bool initialFalse = false) => create && initialFalse
            ? new() { ["type"] = "boolean", ["const"] = false }
            : new() { ["type"] = "boolean" };
    }
    /// <summary>
    /// Assembles the complete request schema each time it is called; nothing is cached, so every
    /// call allocates a new tree.
    /// </summary>
    public static JsonElement Input()
    {
        // Maximum 36 matches the canonical hyphenated UUID length; the uuid format is an
        // annotation whose enforcement depends on the validator.
        System.Text.Json.Nodes.JsonObject Id() { var n = Text(36); n["format"] = "uuid"; return n; }
        // One to sixteen hex digits, either case, with no prefix: "2A" matches, "0x2A" and "" do
        // not.
        System.Text.Json.Nodes.JsonObject Handle() { var n = Text(16); n["pattern"] = "^[0-9A-Fa-f]{1,16}$"; return n; }
        // Constant discriminator that lets the oneOf branches be told apart by the operation
        // value.
        System.Text.Json.Nodes.JsonObject Kind(string name) => new() { ["type"] = "string", ["const"] = name };
        System.Text.Json.Nodes.JsonObject AttributeText()
        {
            // Single-line attribute text: empty allowed, at most 4096 characters.
            var n = Text(4096, 0);
            // The lookahead at the start rejects "%<" or "%%" anywhere in the string, and the
            // character class rejects C0 controls, DEL and the C1 range. For example "50%" passes,
            // while "50%%" and "a\tb" fail.
            n["pattern"] = "^(?!.*(?:%<|%%))[^\\u0000-\\u001f\\u007f-\\u009f]*$";
            return n;
        }
        // Reparses the element's raw JSON into a fresh parentless node that can be inserted into
        // the oneOf array.
        System.Text.Json.Nodes.JsonNode? Node(JsonElement element) =>
            System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText());
        // Revision is a string of 1 to 20 decimal digits, enough to hold any 64-bit unsigned value
        // exactly.
        var revision = Text(20); revision["pattern"] = "^[0-9]{1,20}$";
        // create_layer requires only operation and name; properties may be omitted.
        var create = Object(new()
        {
            ["operation"] = Kind("create_layer"), ["name"] = Text(255),
            ["properties"] = Properties(true)
        }, "operation", "name");
        create["description"] = "New ordinary layer only. Defaults: ACI 7, Continuous, Default lineweight, visible/thawed/unlocked/plottable. No overwrite; new handles become usable after commit.";
        // set_layer_properties identifies the layer by handle and, unlike create, requires a
        // properties object.
        var edit = Object(new()
        {
            ["operation"] = Kind("set_layer_properties"), ["handle"] = Handle(),
            ["properties"] = Properties(false)
        }, "operation", "handle", "properties");
        edit["description"] = "Edit an existing independent native layer, including0/Defpoints. The current layer cannot be switched off, frozen or locked; select a different current layer first. Unspecified properties are preserved.";
        // set_current_layer requires both the target handle and the handle the caller believes is
        // current.
        var current = Object(new()
        {
            ["operation"] = Kind("set_current_layer"), ["handle"] = Handle(),
            ["expected_current_handle"] = Handle()
        }, "operation", "handle", "expected_current_handle");
        current["description"] = "Select an existing local native layer, including0, without changing entity assignments. Read get_structure layers is_current and provide its handle as expected_current_handle. Target must be visible, thawed and unlocked. One operation per request; allowed from Model or Paper.";
        // rename_layer requires handle, expected_name and the new name, each name being 1 to 255
        // characters.
        var rename = Object(new()
        {
            ["operation"] = Kind("rename_layer"), ["handle"] = Handle(),
            ["expected_name"] = Text(255), ["name"] = Text(255)
        }, "operation", "handle", "expected_name", "name");
        rename["description"] = "Rename one ordinary independent native layer by existing handle and exact expected_name. Preserve layer identity, entity assignments, properties and current-layer identity. Separate batch of distinct sources/destinations. Destination must not exist, ignoring case; no swaps, case-only/no-op rename,0/Defpoints/special/dependent names, fields or persistent reactors.";
        // Schema for set_attribute_text. The base properties cap expected_text and text only at
        // 8192 characters; the allOf below adds the content rules. owner_definition_handle,
        // expected_definition_token and content_type are optional. The token must be exactly 64
        // uppercase hex characters, so lowercase hex fails.
        var retarget = Object(new()
        {
            ["operation"] = Kind("set_attribute_text"), ["block_handle"] = Handle(),
            ["attribute_handle"] = Handle(),
            ["owner_definition_handle"] = Handle(),
            ["expected_definition_token"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$",
                ["minLength"] = 64, ["maxLength"] = 64
            },
            ["expected_text"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string", ["maxLength"] = 8192
            },
            ["text"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string", ["maxLength"] = 8192
            },
            ["content_type"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string",
                ["enum"] = new System.Text.Json.Nodes.JsonArray("single_line", "mtext"),
                ["default"] = "single_line"
            }
        }, "operation", "block_handle", "attribute_handle",
           "expected_text", "text");
        retarget["description"] = "Replace variable occurrence text in an ordinary static top-level Model/active Paper insertion. For a shared nested value, supply owner_definition_handle plus expected_definition_token from inspect_block.nested_attribute_editing (same complete membership token), and actual direct block_handle/owned attribute_handle. A separate batch may edit distinct nested attributes of one shared owner definition. Its native members/defaults and every actual Model/Paper/nested consumer remain; only selected shared occurrence values change. This dimensionless content edit performs no insertion-unit conversion. Default content_type=single_line retains plain single-line semantics. content_type=mtext edits an existing native multiline attribute with canonical literal Contents (native paragraph/escape encoding), expected_text from inspect_block multiline.contents. Preserve its native MText definition/style/placement and the root identity/owner/tag. This does not convert kinds or redefine blocks. Read formatted/Field-bearing multiline content without truncation; its replacement, dynamic/xref editing and fit/aligned single-line labels need their owning routes. Omitting both new fields keeps the existing top-level insertion semantics.";
        // First allOf rule: only when content_type is present and equals "mtext" do the texts stay
        // plain strings of up to 8192 characters. An omitted content_type fails the if and falls
        // to the else branch, which applies AttributeText to both fields. That branch lowers the
        // limit to 4096 and bans controls, "%<" and "%%", matching the single_line default. The
        // two rules added after it make owner_definition_handle and expected_definition_token
        // mutually required, so sending one without the other fails.
        retarget["allOf"] = new System.Text.Json.Nodes.JsonArray(
            new System.Text.Json.Nodes.JsonObject
            {
                ["if"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["properties"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["content_type"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["const"] = "mtext"
                        }
                    },
                    ["required"] = new System.Text.Json.Nodes.JsonArray("content_type")
                },
                ["then"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["properties"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["expected_text"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["type"] = "string",
                            ["maxLength"] = 8192,
                            ["description"] = "Exact current canonical Contents " +
                                "from multiline.contents. Existing codec limits:" +
                                "4096 decoded characters,8192 encoded characters," +
                                "2048 per paragraph."
                        },
                        ["text"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["type"] = "string",
                            ["maxLength"] = 8192,
                            ["description"] = "Canonical literal MText: join " +
                                "paragraphs with native \\P; encode literal " +
                                "backslash as \\\\, braces as \\{ / \\}, caret " +
                                "as ^ followed by a space. Existing limits" +
                                "4096 decoded/8192 encoded/2048 per paragraph. " +
                                "No controls, Fields (%<), CAD percent codes " +
                                "(%%) or inline formatting. Server checks " +
                                "reversible exact canonical encoding."
                        }
                    }
                },
                ["else"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["properties"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["expected_text"] = AttributeText(),
                        ["text"] = AttributeText()
                    }
                }
            });
        ((System.Text.Json.Nodes.JsonArray)retarget["allOf"]!).Add(
            new System.Text.Json.Nodes.JsonObject
            {
                ["if"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["required"] = new System.Text.Json.Nodes.JsonArray("owner_definition_handle")
                },
                ["then"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["required"] = new System.Text.Json.Nodes.JsonArray(
                        "expected_definition_token")
                }
            });
        ((System.Text.Json.Nodes.JsonArray)retarget["allOf"]!).Add(
            new System.Text.Json.Nodes.JsonObject
            {
                ["if"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["required"] = new System.Text.Json.Nodes.JsonArray(
                        "expected_definition_token")
                },
                ["then"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["required"] = new System.Text.Json.Nodes.JsonArray(
                        "owner_definition_handle")
                }
            });
        // Top-level properties. target_space is declared here but left out of the required list
        // below, so it may be omitted.
        var operation = new System.Text.Json.Nodes.JsonObject
        {
            ["bridge_instance_id"] = Id(), ["document_id"] = Id(),
            ["expected_revision"] = revision, ["operation_id"] = Id(),
            ["units"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["const"] = "Millimeters" },
            ["target_space"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string", ["enum"] = new System.Text.Json.Nodes.JsonArray("model", "paper"),
                ["description"] = "Optional block insertion/attribute target; default Model. Paper targets the active ordinary sheet outside its model viewport. Explicit-layout and document-setting operations retain their own layout scope."
            },
            ["operations"] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "array", ["minItems"] = 1,
                ["items"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["oneOf"] = new System.Text.Json.Nodes.JsonArray(create, edit, current, rename, retarget,
                        Node(LayoutEditSchema.Edit(true)), Node(LayoutEditSchema.Edit(false)),
                        Node(DrawingViewCreateSchema.Create()),
                        Node(SectionViewSchema.Create()),
                        Node(BlockWriteSchema.Define()), Node(BlockWriteSchema.Insert()),
                        Node(StyleWriteSchema.SetFont()), Node(StyleWriteSchema.SetProperties()), Node(StyleWriteSchema.CreateTextStyle()),
                        Node(DimensionStyleWriteSchema.SetProperties()), Node(DimensionStyleWriteSchema.Create()),
                        Node(LinetypeWriteSchema.Create()), Node(ViewportWriteSchema.Edit()),
                        Node(LayoutCreateSchema.Create()), Node(ViewportCreateSchema.Create()))
                },
                ["description"] = "Ordered structural request. Layer renames use a separate batch of distinct existing layers. Select a current layer/style, rename/delete an existing structure record, or edit one existing style/layout in a separate request. Delete unused layers/styles or an inactive empty Paper layout; ownership/current-record guards preserve existing drawing content. Existing viewport camera edits use their separate scope; ordinary rectangular viewport copy/delete groups are bounded by actual bytes. Document settings and explicit-layout operations retain their layout scope. Block target_space defaults to Model; Paper uses the active ordinary sheet outside its model viewport. Complete request, source observations and projected result use actual serialized-byte budgets. Dependencies must already exist; new handles become usable after commit. Undo/rollback limitations are disclosed by the operation and result; requests are not universally atomic. No implicit save."
            }
        };
        // Every name here must also exist as a key in operation, or no request could satisfy the
        // schema, since additionalProperties is false.
        var required = new[] { "bridge_instance_id", "document_id", "expected_revision", "operation_id", "units", "operations" };
        var root = Object(operation, required);
        // Navigates to the oneOf array just built; the null-forgiving operators rely on Object
        // having placed properties at these exact keys.
        var operations = root["properties"]!["operations"]!["items"]!["oneOf"]!.AsArray();
        // Each helper returns an enumerable of nodes, added one by one so each becomes a separate
        // oneOf alternative.
        foreach (var schema in ExternalReferenceSchema385.Operations()) operations.Add(schema);
        // This Input result is turned into a node with JsonSerializer.SerializeToNode, giving a
        // new tree owned by this array.
        operations.Add(System.Text.Json.JsonSerializer.SerializeToNode(
            BlockDefinitionRenameSchema349.Input()));
        operations.Add(System.Text.Json.JsonSerializer.SerializeToNode(
            BlockDefinitionGeometrySchema388.Input()));
        // Added directly, so this call must return a node that has no parent yet.
        operations.Add(BlockFromObjectsSchema407.Input());
        foreach (var schema in LibraryBlockDwgSchema.Operations()) operations.Add(schema);
        foreach (var schema in DrawingGroupSchema431.Input()) operations.Add(schema);
        operations.Add(System.Text.Json.JsonSerializer.SerializeToNode(
            BlockDefinitionTextSchema391.Input()));
        operations.Add(System.Text.Json.JsonSerializer.SerializeToNode(
            BlockDefinitionMembersSchema392.Input()));
        // Insert and Edit each contribute their own alternative.
        operations.Add(NativeBlockArraySchema384.Insert());
        operations.Add(NativeBlockArraySchema384.Edit());
        foreach (var schema in StructureLifecycleSchema.Operations()) operations.Add(schema);
        foreach (var schema in ViewportLifecycleSchema.Operations()) operations.Add(schema);
        foreach (var schema in TableStyleSchema337.Operations()) operations.Add(schema);
        foreach (var schema in MLeaderStyleSchema337.Operations()) operations.Add(schema);
        foreach (var schema in NativeStyleLifecycleSchema352.Operations()) operations.Add(schema);
        foreach (var schema in ViewportClippingSchema.Operations()) operations.Add(schema);
        // These results go through Node, like the LayoutEditSchema entries above, so each is
        // reparsed into a fresh node.
        operations.Add(Node(DrawingViewEditSchema.Properties()));
        operations.Add(Node(DrawingViewEditSchema.Refresh()));
        operations.Add(Node(DrawingViewEditSchema.Delete()));
        operations.Add(Node(DrawingViewLifecycleSchema345.Sources()));
        operations.Add(Node(DrawingViewLifecycleSchema345.Rename()));
        operations.Add(Node(DrawingViewLifecycleSchema345.Child()));
        // Last alternative appended; oneOf fails an item that matches two branches, so each
        // appended schema needs a distinct operation discriminator or shape.
        operations.Add(SectionCutSchema351.Operation());
        // The first alternative is an empty schema that every value satisfies, so this anyOf never
        // rejects an array on its own. The second describes batches whose every item is
        // set_drawing_view_properties, and the third batches made only of copy_viewport and
        // delete_viewport items.
        root["properties"]!["operations"]!["anyOf"] = new System.Text.Json.Nodes.JsonArray(
            new System.Text.Json.Nodes.JsonObject(),
            new System.Text.Json.Nodes.JsonObject
            {
                ["items"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["properties"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["operation"] = new System.Text.Json.Nodes.JsonObject
                        { ["const"] = "set_drawing_view_properties" }
                    }, ["required"] = new System.Text.Json.Nodes.JsonArray("operation")
                }
            },
            new System.Text.Json.Nodes.JsonObject
            {
                ["items"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["properties"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["operation"] = new System.Text.Json.Nodes.JsonObject
                        { ["enum"] = new System.Text.Json.Nodes.JsonArray(
                            "copy_viewport", "delete_viewport") }
                    }, ["required"] = new System.Text.Json.Nodes.JsonArray("operation")
                }
            });
        // Serializes the finished node tree into an immutable JsonElement for the caller.
        return JsonSerializer.SerializeToElement(root);
    }
}

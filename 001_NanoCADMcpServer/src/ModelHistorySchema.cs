/*
 * Builds the JSON Schema for the model-history read request as a mutable JsonNode tree and returns
 * it as a JsonElement. A strict base object with four required fields is parsed first. Optional
 * properties are then attached, some merged from other schema classes and some defined inline. A
 * conditional allOf rule ties the constraint-parameter read to a single handle and a single
 * sketch. Each call builds a new tree, so callers share no mutable state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;
internal static class ModelHistorySchema
{
    /// <summary>
    /// Later steps read and write through schema["properties"], so the parsed literal must keep its
    /// object shape.
    /// </summary>
    public static JsonElement Input()
    {
        // additionalProperties is false here, so a request key passes validation only if a later
        // step adds it under properties. Revisions are decimal strings of up to 20 digits, and
        // handles are 1 to 16 hex digits, for example "2F".
        var schema = JsonNode.Parse(
            """
            {"type":"object","additionalProperties":false,
             "required":["bridge_instance_id","document_id","expected_revision","handles"],
             "properties":{
               "bridge_instance_id":{"type":"string","format":"uuid"},
               "document_id":{"type":"string","format":"uuid"},
               "expected_revision":{"type":"string","pattern":"^[0-9]{1,20}$"},
               "handles":{"type":"array","minItems":1,"uniqueItems":true,"items":{"type":"string","pattern":"^[0-9A-Fa-f]{1,16}$"}},
               "sketch_geometry_ids":{"type":"array","minItems":1,"uniqueItems":true,"description":"Optional specific PlanarSketch IDs from current history; return element geometry in WCS with element IDs. Omit for ordinary history metadata. Unsupported geometry is explicitly incomplete. Response size is controlled by the transport byte budget. No constraint solving or edit mode.","items":{"type":"string","pattern":"^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"}}
             }}
            """)!;
        // Each merged node is deep-cloned because a JsonNode can have only one parent, and
        // attaching an already-parented node throws. Indexer assignment replaces an existing key,
        // so for a key both loops supply, the second loop's value is kept.
        foreach (var property in ModelProfileLifecycleSchema340.HistoryInputProperties()) schema["properties"]![property.Key] = property.Value?.DeepClone();
        foreach (var property in ModelSketchLifecycleSchema362.HistoryInputProperties()) schema["properties"]![property.Key] = property.Value?.DeepClone();
        schema["properties"]!["profile_region_ids"] = ModelProfileRegionsSchema350.HistoryInput();
        // The pattern accepts either the literal word issues or one braced GUID, such as a feature
        // ID in the form {8-4-4-4-12 hex}.
        schema["properties"]!["history_focus"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = @"^(issues|\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\})$",
            ["description"] = "For one part, select a current native feature ID or issues. Return the selected nodes, upstream part dependencies, direct consumers and observed parameter identities. For issues, dependency_trace.issue_diagnosis reports first observed errors, links to downstream errors, native messages, sketch support IDs and unresolved dependency edges. Warnings and pending updates have separate roles."
        };
        schema["properties"]!["include_downstream_history"] = new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "With history_focus set to a current sketch or feature ID, trace downstream features through GetAllDependent and recorded local dependencies. For a concentric Hole, downstream_concentric_edge_sources identifies the stored placement edge and its verified native creator. direct_consumer_ids uses GetDependsOn only. For TwoEdges holes read the ordered geometric reference slots (managed object ID, GS marker, parameter and data) and the evaluated center and support-plane normal in WCS. The slot read omits complex paths and viewport references. The trace does not establish recompute order."
        };
        schema["properties"]!["profile_element_ids"] = ModelProfileElementsSchema358.HistoryInput();
        schema["properties"]!["extrusion_extent_ids"] = ModelExtrusionExtentsSchema351.HistoryInput();
        schema["properties"]!["support_recovery_preview"] = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["description"] = "Check an explicitly chosen WorkPlane for the failed history_focus sketch and return the current guarded support edit.",
            ["required"] = new JsonArray("plane_id"),
            ["properties"] = new JsonObject
            {
                ["plane_id"] = ModelDatumPlaneSchema353.Id(),
                ["frame_reference_policy"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("preserve", "use_target_datum")
                }
            }
        };
        schema["properties"]!["feature_deletion_ids"] = ModelFeatureDeletionSchema378.HistoryInput();
        schema["properties"]!["sketch_constraint_parameter_ids"] = ModelSketchConstraintParameterSchema379.ReadInput();
        // The rule applies only when sketch_constraint_parameter_ids is present. In that case
        // sketch_ids is required, and handles and sketch_ids may each hold at most one item. For
        // example, two handles together with that key fail validation, while two handles without
        // it pass.
        schema["allOf"] = new JsonArray(new JsonObject
        {
            ["if"] = new JsonObject { ["required"] = new JsonArray("sketch_constraint_parameter_ids") },
            ["then"] = new JsonObject
            {
                ["required"] = new JsonArray("sketch_ids"),
                ["properties"] = new JsonObject
                {
                    ["handles"] = new JsonObject { ["maxItems"] = 1 },
                    ["sketch_ids"] = new JsonObject { ["maxItems"] = 1 }
                }
            }
        });
        schema["properties"]!["datum_plane_ids"] = ModelDatumPlaneSchema353.HistoryIds();
        schema["properties"]!["datum_plane_revision_ids"] = ModelDatumPlaneRevisionSchema354.HistoryInput();
        schema["properties"]!["include_document_datum_planes"] = new JsonObject
        {
            ["type"] = "boolean",
            ["default"] = false,
            ["description"] = "Optional readonly WorkPlane identity pages in the selected bodies' one shared actual native owner document, which can differ from the active DWG lookup container. Omitted by default; no document construction scan for ordinary history. Actual byte paging, no plane/body-count ceiling."
        };
        // The Id() node is attached first and then read back through the tree, so the description
        // is set on the node that is actually stored.
        schema["properties"]!["document_datum_cursor"] = ModelDatumPlaneSchema353.Id();
        schema["properties"]!["document_datum_cursor"]!["description"] = "The preceding datum identity page's next_cursor in this same document/revision, with include_document_datum_planes=true.";
        // Serializing gives an immutable JsonElement, so later edits to the node tree cannot
        // affect it.
        return JsonSerializer.SerializeToElement(schema);
    }
}

/*
 * Builds the JSON Schema for a drawing-views tool's input by copying the model-variables input
 * schema and reshaping it: its handle property becomes layout_handle, and new properties are added
 * for source-body lookup, sheet placement checks, paged view geometry, GS marker lookup and
 * marker-anchored dimension search. The original handle subschema is deep-cloned as the template
 * for every other handle-like property. Conditional rules in dependentRequired and allOf keep
 * incompatible request modes apart. The finished node tree is serialized back into an immutable
 * JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class DrawingViewsSchema
{
    public static JsonElement Input()
    {
        // Parsing the raw text yields a mutable, independent node tree, so the edits below leave
        // the other schema's element untouched; the null-forgiving operators mean a missing
        // "properties" object throws here.
        var root = JsonNode.Parse(ModelVariablesSchema.Input().GetRawText())!.AsObject();
        var properties = root["properties"]!.AsObject();
        // The handle subschema is captured before removal, and every later reuse is cloned because
        // a JsonNode can have only one parent; attaching the same instance twice throws
        // InvalidOperationException.
        var layoutHandle = properties["handle"]!.DeepClone();
        properties.Remove("handle");
        properties["layout_handle"] = layoutHandle;
        // A separate clone lets the description override below change only source_body_handle, not
        // layout_handle.
        properties["source_body_handle"] = layoutHandle.DeepClone();
        properties["source_body_handle"]!["description"] =
            "Find views with this direct Model solid as a source on one paper layout, and dimensions with verified stored anchors on those views. The result distinguishes uncertain source counts and unreadable dimensions.";
        // additionalProperties false rejects unknown keys, and only view_handle is required;
        // label_handle's pattern accepts one to sixteen hex digits that include at least one
        // nonzero digit, and rectangles use four-number arrays.
        properties["sheet_placement"] = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("view_handle"),
            ["description"] =
                "Check an ordinary paper projection at its current or proposed origin. Supply a free rectangle " +
                "[minX,minY,maxX,maxY] in sheet WCS, optional clearance in drawing units, and inspect obstacle bounds " +
                "and suggested alignment-preserving translation. Use include_aligned_group on a root view to fit aligned " +
                "descendants and their attached dimension envelopes together. The result supplies native property " +
                "operations for the same revision. Inspect the sheet again after applying them.",
            ["properties"] = new JsonObject
            {
                ["view_handle"] = layoutHandle.DeepClone(),
                ["label_handle"] = new JsonObject
                {
                    ["type"] = "string",
                    ["minLength"] = 1,
                    ["maxLength"] = 16,
                    ["pattern"] = "^[0-9A-Fa-f]*[1-9A-Fa-f][0-9A-Fa-f]*$",
                    ["description"] = "Check an existing paper dimension's measured text against the selected projection's lines and arcs. Supply only view_handle, label_handle, optional clearance and label_position."
                },
                ["label_position"] = NumberArray(2),
                ["include_aligned_group"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["default"] = false
                },
                ["compact_spacing"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Prefer compact spacing even when the existing spacing fits at the requested origin."
                },
                ["frame_handle"] = layoutHandle.DeepClone(),
                ["annotation_margin"] = new JsonObject
                {
                    ["type"] = "number",
                    ["minimum"] = 0,
                    ["description"] = "Reserve this much paper space around each view for future annotation in aligned group mode."
                },
                ["reserved_areas"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = NumberArray(4),
                    ["description"] = "Keep these paper rectangles free, including blank title-block cells and space reserved for notes."
                },
                ["member_sides"] = new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = new JsonObject { ["enum"] = new JsonArray("left", "right", "above", "below") },
                    ["description"] = "Optional child-handle to paper-side mapping for coincident aligned origins. Must agree with any measured alignment."
                },
                ["proposed_origin"] = NumberArray(2),
                ["available_area"] = NumberArray(4),
                ["clearance"] = new JsonObject { ["type"] = "number", ["minimum"] = 0 },
                ["start_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue },
                ["page_size"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue }
            }
        };
        // The first rule makes label_position require label_handle; the second limits a label
        // check to view_handle, label_handle, label_position and clearance, so {view_handle,
        // label_handle, proposed_origin} fails validation.
        properties["sheet_placement"]!["allOf"] = JsonNode.Parse("""
[{"if":{"required":["label_position"]},"then":{"required":["label_handle"]}},
 {"if":{"required":["label_handle"]},"then":{"propertyNames":{"enum":["view_handle","label_handle","label_position","clearance"]}}}]
""")!;
        properties["geometry_view_handle"] = layoutHandle.DeepClone();
        // Cloned again for the same reason as the other handles; only this copy gets the inventory
        // description.
        properties["source_identity_view_handle"] = layoutHandle.DeepClone();
        properties["source_identity_view_handle"]!["description"] =
            "Optional exact current view in this layout. Read native simple sources and complete complex insertion chains separately, plus sliced-body IDs and stored native source-generation settings for a Section view, without regeneration or traversal. Stored settings and actual projection participation are separate observations. Default omits this inventory.";
        // Paging starts at item 0 when no index is given.
        properties["geometry_start_index"] = new JsonObject
        {
            ["type"] = "integer",
            ["minimum"] = 0,
            ["maximum"] = int.MaxValue,
            ["default"] = 0
        };
        // Upper bound int.MaxValue keeps the marker within a 32-bit signed integer.
        properties["geometry_source_marker"] = new JsonObject
        {
            ["type"] = "integer",
            ["minimum"] = 0,
            ["maximum"] = int.MaxValue,
            ["description"] = "Look up one current view GS marker in the native source object and topology maps. Returns the validated face, edge or vertex and its creating feature when available. Use include_geometry_sources to check visibility and coincident primitives."
        };
        // A page holds at least one item and defaults to 100.
        properties["geometry_page_size"] = new JsonObject
        {
            ["type"] = "integer",
            ["minimum"] = 1,
            ["maximum"] = int.MaxValue,
            ["default"] = 100
        };
        // Its paging subschemas are cloned from geometry_start_index and geometry_page_size, so
        // those two must be defined before this line.
        properties["marker_dimensions"] = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["description"] = "Find dimensions with verified stored anchors on this exact layout, view and GS marker. Pages count examined layout dimensions, including unclassified dimensions. Continue at next_index at the same revision.",
            ["properties"] = new JsonObject
            {
                ["start_index"] = properties["geometry_start_index"]!.DeepClone(),
                ["page_size"] = properties["geometry_page_size"]!.DeepClone()
            }
        };
        properties["include_geometry_sources"] = new JsonObject
        {
            ["type"] = "boolean",
            ["default"] = false,
            ["description"] = "Read native marker, topology key and confirmed creating feature for unique visible lines and circular curves of one local solid. A single-line page in the active view also reports dimension_edge_binding with evaluated endpoints or its unavailable stage."
        };
        // Every geometry option is meaningless without the view it reads, so each one requires
        // geometry_view_handle.
        root["dependentRequired"] = new JsonObject
        {
            ["geometry_start_index"] = new JsonArray("geometry_view_handle"),
            ["geometry_page_size"] = new JsonArray("geometry_view_handle"),
            ["include_geometry_sources"] = new JsonArray("geometry_view_handle"),
            ["geometry_source_marker"] = new JsonArray("geometry_view_handle")
        };
        // Assigning rather than appending replaces any allOf carried over from the copied root;
        // later rules append to this array. This rule makes a single-marker lookup exclusive with
        // geometry paging and include_geometry_sources.
        root["allOf"] = JsonNode.Parse("""
[{"if":{"required":["geometry_source_marker"]},"then":{"not":{"anyOf":[{"required":["geometry_start_index"]},{"required":["geometry_page_size"]},{"required":["include_geometry_sources"]}]}}}]
""")!;
        // Sheet placement cannot be combined with a geometry read or a source identity inventory.
        root["allOf"]!.AsArray().Add(JsonNode.Parse("""
{"if":{"required":["sheet_placement"]},"then":{"not":{"anyOf":[{"required":["geometry_view_handle"]},{"required":["source_identity_view_handle"]}]}}}
""")!);
        // Added after dependentRequired exists at 124; a marker dimension search needs both the
        // view and the marker it anchors to.
        root["dependentRequired"]!["marker_dimensions"] = new JsonArray("geometry_view_handle", "geometry_source_marker");
        // A marker dimension search cannot also request the source identity inventory.
        root["allOf"]!.AsArray().Add(JsonNode.Parse("""
{"if":{"required":["marker_dimensions"]},"then":{"not":{"required":["source_identity_view_handle"]}}}
""")!);
        // Source-body search stands alone: it excludes geometry reads, sheet placement and the
        // source identity inventory.
        root["allOf"]!.AsArray().Add(JsonNode.Parse("""
{"if":{"required":["source_body_handle"]},"then":{"not":{"anyOf":[{"required":["geometry_view_handle"]},{"required":["sheet_placement"]},{"required":["source_identity_view_handle"]}]}}}
""")!);
        // Replaces the copied required list, since the removed handle would otherwise still be
        // required; layout_handle takes its place.
        root["required"] = new JsonArray("bridge_instance_id", "document_id", "expected_revision", "layout_handle");
        // Serializing produces a JsonElement that does not depend on the mutable node tree.
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Returns a fixed-length numeric array schema, for example 2 for a point or 4 for a
    /// [minX,minY,maxX,maxY] rectangle; each call creates a new object, so results can be attached
    /// to several parents without cloning.
    /// </summary>
    internal static JsonNode NumberArray(int length) => new JsonObject
    {
        ["type"] = "array",
        ["minItems"] = length,
        ["maxItems"] = length,
        ["items"] = new JsonObject { ["type"] = "number" }
    };
}

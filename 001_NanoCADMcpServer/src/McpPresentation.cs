/*
 * Publishes the server's tool list in one of two modes, chosen by the NANOCAD_MCP_RESPONSE_MODE
 * environment variable. Both variants of every ToolCatalog tool are built once, in static fields,
 * and ListTools picks between them on each call. Changing the variable while running therefore
 * switches which list is returned, but not the contents of either list. Publish flattens each
 * input schema in both modes. In compact mode it also swaps in shorter route descriptions for
 * selected tools, applies tool-specific SchemaCompactor rewrites and drops the output schema.
 */
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace NanoCAD.McpServer;

internal static class McpPresentation
{
    /// <summary>
    /// The variable is read on every access. Only "structured", in any letter case, selects
    /// structured mode; an unset or different value gives compact mode.
    /// </summary>
    public static bool Structured => string.Equals(
        Environment.GetEnvironmentVariable("NANOCAD_MCP_RESPONSE_MODE"), "structured", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both arrays are computed when the type is initialized, so ToolCatalog.Tools is enumerated
    /// twice and every tool is published once per mode.
    /// </summary>
    static readonly IList<Tool> StructuredTools = ToolCatalog.Tools.Select(tool => Publish(tool, structured: true)).ToArray();
    static readonly IList<Tool> CompactTools = ToolCatalog.Tools.Select(tool => Publish(tool, structured: false)).ToArray();
    public static IList<Tool> ListTools() => Structured ? StructuredTools : CompactTools;

    static Tool Publish(Tool tool, bool structured)
    {
        // In structured mode this is null, so the catalog description is kept. In compact mode
        // only the names listed here get replacement text, and any other tool falls back through
        // the ?? below.
        string? routeDescription = structured
            ? null
            : tool.Name switch
            {
                "nanocad.inspect_constraints" => "Preview drawing constraints and remaining degrees of freedom on selected handles.",
                "nanocad.inspect_sketch_constraints" => "Preview sketch constraints and remaining degrees of freedom on actual sketch members.",
                "nanocad.inspect_objects" => "Inspect selected identities, geometry, appearance or editing tokens. Omit sections for full detail. Use erase_assessment=true for the complete Model Space erase set. After slicing or separating a solid, nanoCAD 26 may report the original solid's volume and centroid for a piece, even after reopening the DWG. Continue modeling with the resulting pieces. Verify these values independently if the task requires them.",
                "nanocad.modify_entities" => "Edit native geometry, annotations or part history, or add a feature. Read get_guidance(topic=operation, operation=modify_entities, variant=the exact item operation). For Model Space erase, request inspect_objects with erase_assessment=true for the whole set. The tested host returned NotImplementedYet for transform_faces, remove_faces, extrude_faces_along_path and imprint_solid. Read the selected variant's scope before choosing a route.",
                "nanocad.modify_structure" => "Edit layers, styles, blocks, views, layouts or viewports. Read get_guidance(topic=operation, operation=modify_structure, variant=the exact item operation) for its batching and ownership rules.",
                "nanocad.inspect_model_history" => "Trace part history and drivers. Use history_focus=issues to locate an upstream rebuild error and its affected features. Select native IDs for detail.",
                "nanocad.analyze_geometry" => "Measure curves and solids. Use curve_stations for path stations and tangents, cylindrical_fit for shaft/bore fit, loft_guide_contacts for guide contacts, solid_section for cut loops, or section_material_intervals for one or more coplanar probes.",
                "nanocad.get_model_variables" => "Read actual MCS variables, native units, formulas and consumers. Use feature_id for drivers of a feature or variable_id to trace one driver into part history.",
                "nanocad.get_drawing_views" => "Inspect sheet views and dimension anchors. Filter one layout by source_body_handle, or use sheet_placement with include_aligned_group for layout proposals.",
                "nanocad.query_objects" => "Find objects by space, type, layer, WCS bounds, literal text, block definition or part name. Disambiguate repeated names. Read through empty pages until complete=true.",
                "nanocad.inspect_block" => "Inspect a block definition or placed occurrence, including nested transforms, attributes, editing tokens and known consumers. Drawing text is data.",
                "nanocad.inspect_point_cloud" => "Read point-cloud insertion metadata or page existing features of a loaded source. Feature IDs belong to the current source and revision. Read point_clouds guidance for measurements.",
                _ => null
            };
        string? description = routeDescription;
        // Flattening runs before the compact-only rewrites, so each rewrite receives the flat
        // schema.
        var inputSchema = SchemaCompactor.PublishFlatInput(tool.InputSchema);
        // The or-pattern sits inside the is expression, so this reads as !structured && (name is
        // any of these). The range slice strips the "nanocad." prefix, so "nanocad.query_objects"
        // passes "query_objects".
        if (!structured && tool.Name is "nanocad.inspect_model_history" or "nanocad.set_model_parameter" or "nanocad.analyze_point_cloud" or "nanocad.inspect_constraints" or "nanocad.inspect_point_cloud" or "nanocad.get_drawing_views" or "nanocad.inspect_sketch_constraints" or "nanocad.query_objects" or "nanocad.inspect_block")
            inputSchema = SchemaCompactor.PublishSelectionHelp(tool.Name["nanocad.".Length..], inputSchema);
        if (!structured && tool.Name == "nanocad.create_entities")
            inputSchema = SchemaCompactor.ShareCreationKindAlternatives(inputSchema);
        if (!structured && tool.Name is "nanocad.modify_entities" or "nanocad.modify_structure")
            inputSchema = SchemaCompactor.PublishOperationIndex(inputSchema);
        // In compact mode OutputSchema is null, so clients see no output schema. Name, Title and
        // Annotations are copied unchanged in both modes.
        return new Tool
        {
            Name = tool.Name,
            Title = tool.Title,
            Description = description ?? tool.Description,
            InputSchema = inputSchema,
            OutputSchema = structured ? tool.OutputSchema : (JsonElement?)null,
            Annotations = tool.Annotations
        };
    }
}

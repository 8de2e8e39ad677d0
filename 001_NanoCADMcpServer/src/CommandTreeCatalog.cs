namespace NanoCAD.McpServer;

using System.Collections.Frozen;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class CommandTreeCatalog
{
    internal static readonly string[] SectionNames =
        ["documents", "2d", "direct3d", "parametric", "documentation", "point_clouds", "viewing"];
    private static readonly string[] DirectKinds =
        ["extrusion", "boolean", "transform_copy", "drilled_copy", "fillet_copy", "chamfer_copy", "shell_copy", "loft", "revolve", "sweep", "box", "sphere", "cylinder", "frustum", "torus", "wedge", "pyramid"];
    private static readonly string[] DirectEdits =
        ["separate_solid", "slice_solid", "transform_solid", "fillet_solid", "chamfer_solid", "shell_solid", "drill_solid", "offset_faces", "presspull_faces", "extrude_faces", "extrude_faces_along_path", "transform_faces", "taper_faces", "remove_faces", "imprint_solid", "boolean_solid", "offset_solid", "replace_solid"];
    private static readonly string[] CommonEdits =
        ["move", "copy", "rotate", "scale", "mirror", "erase", "set_properties", "explode_native"];
    private static readonly string[] AnnotationKinds =
        ["Text", "MText", "aligned", "rotated", "radial", "diametric", "angular_3point", "angular_2line", "ordinate", "arc_length", "jogged_radial", "projected_aligned", "projected_diametric", "projected_radial", "projected_arc_length", "projected_angular", "Tolerance", "MLeader", "Table"];

    internal static string Read(string? section)
    {
        if (section is not null)
        {
            return Category(section).ToJsonString();
        }

        return new JsonObject
        {
            ["sections"] = new JsonArray(SectionNames.Select(name =>
            {
                var category = Category(name);
                return (JsonNode)new JsonObject
                {
                    ["section"] = name,
                    ["title"] = category["title"]!.DeepClone(),
                    ["purpose"] = category["purpose"]!.DeepClone(),
                    ["tools"] = Strings(category["routes"]!.AsArray().Select(route => route!["tool"]!.GetValue<string>()).Distinct())
                };
            }).ToArray()),
            ["next"] = "Read get_guidance(topic=commands, section=the needed section) for its routes. For exact inputs, use topic=schema or operation with the selected tool name without nanocad. prefix; create/modify branches accept an exact variant. Read only what the task needs."
        }.ToJsonString();
    }

    private static JsonObject Category(string section)
    {
        JsonArray routes = [];
        switch (section)
        {
            case "documents":
                Simple("get_status", "get_operation_result", "get_documents", "get_document", "get_selection", "get_structure", "manage_document");
                break;
            case "2d":
                Simple("query_objects", "inspect_objects", "analyze_geometry", "inspect_block", "inspect_constraints", "get_structure");
                Multi("create_entities", item => !Model(item) && !DirectKinds.Contains(item));
                Multi("modify_entities", item => !Model(item) && !InternalSketch(item) && !RetainedDrawingModel(item) && !DirectEdits.Contains(item) && item != "transform_point_cloud");
                Multi("modify_structure", item => !Sheet(item));
                break;
            case "direct3d":
                Simple("inspect_objects", "analyze_geometry", "inspect_solid_topology");
                Multi("create_entities", item => DirectKinds.Contains(item));
                Multi("modify_entities", item => DirectEdits.Contains(item) || CommonEdits.Contains(item));
                break;
            case "parametric":
                Simple("inspect_model_history", "get_model_variables", "inspect_sketch_constraints", "inspect_constraints", "inspect_solid_topology", "set_model_parameter");
                Multi("create_entities", Model);
                Multi("modify_entities", item => Model(item) || InternalSketch(item) || DrawingDriver(item));
                break;
            case "documentation":
                Simple("get_drawing_views", "inspect_objects");
                Multi("create_entities", item => AnnotationKinds.Contains(item));
                Multi("modify_entities", Annotation);
                Multi("modify_structure", item => Sheet(item) || Annotation(item));
                break;
            case "point_clouds":
                var inspect = Route("inspect_point_cloud");
                inspect["modes"] = Modes("inspect_point_cloud");
                routes.Add(inspect);

                var analyze = Route("analyze_point_cloud");
                analyze["modes"] = Modes("analyze_point_cloud");
                var contract = ToolCatalog.InputContract("analyze_point_cloud");
                analyze["measurement_kinds"] = Strings(contract.GetProperty("properties").GetProperty("measurement").GetProperty("oneOf").EnumerateArray()
                    .Select(branch => branch.GetProperty("properties").GetProperty("kind").GetProperty("const").GetString()!));
                routes.Add(analyze);

                Multi("modify_entities", item => item is "transform_point_cloud" or "move" or "rotate");
                break;
            case "viewing":
                Simple("set_view", "capture_view");
                break;
            default:
                throw new InvalidOperationException("Unknown command-tree section.");
        }

        return new JsonObject
        {
            ["section"] = section,
            ["title"] = section switch
            {
                "documents" => "Documents and context",
                "2d" => "2D drawing and structure",
                "direct3d" => "Direct 3D",
                "parametric" => "Parameters and retained part features",
                "documentation" => "Editable DWG documentation",
                "point_clouds" => "PointCloud",
                "viewing" => "Viewing and visual checks",
                _ => throw new UnreachableException()
            },
            ["purpose"] = section switch
            {
                "documents" => "Connection, intended document, units, selection and current drawing organization.",
                "2d" => "Curves, source constraints, dimensions and callouts, masks, native groups, blocks and arrays within their published scope.",
                "direct3d" => "Solid construction, boolean and supported face/solid finishing; inspect actual topology and result.",
                "parametric" => "Actual model history, parameters, drawing constraints, supported profiles and dependent features. Catalog routes do not promise every native combination.",
                "documentation" => "Drawing views, sections, sheets, viewports and readable native annotations.",
                "point_clouds" => "Read cloud metadata, stored features, raw points, sections, statistics and actual indexed measurements. Cloud data remains unchanged.",
                "viewing" => "Frame the requested result and inspect a meaningful image; display changes do not edit geometry.",
                _ => throw new UnreachableException()
            },
            ["routes"] = routes,
            ["help"] = section == "point_clouds"
                ? "get_guidance(topic=point_clouds) explains loaded sources, units, WCS/slab frames and cursor completion. Request exact tool inputs with topic=schema."
                : "Use get_guidance(topic=operation, operation=the tool name without nanocad. prefix, variant=the needed branch) for focused operating limits and exact input fields. Tools without branches omit variant."
        };

        void Simple(params string[] tools)
        {
            foreach (var tool in tools)
            {
                routes.Add(Route(tool));
            }
        }

        void Multi(string tool, Func<string, bool> selected) => routes.Add(Route(tool, Branches(tool).Where(selected)));
    }

    private static JsonObject Route(string tool, IEnumerable<string>? variants = null)
    {
        if (!ToolCatalog.OperationNames.Contains(tool, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("Command-tree route is not a published tool.");
        }

        var route = new JsonObject { ["tool"] = "nanocad." + tool };
        if (variants is not null)
        {
            route["variants"] = Strings(variants);
        }

        return route;
    }

    private static IEnumerable<string> Branches(string tool)
    {
        var field = tool == "create_entities" ? "entities" : "operations";
        return ToolCatalog.InputContract(tool).GetProperty("properties").GetProperty(field).GetProperty("items")
            .GetProperty("oneOf").EnumerateArray()
            .Select(branch =>
            {
                var properties = branch.GetProperty("properties");
                var key = tool == "create_entities"
                    ? properties.TryGetProperty("kind", out _) ? "kind" : "type"
                    : "operation";
                return properties.GetProperty(key).GetProperty("const").GetString()!;
            }).Distinct();
    }

    private static JsonArray Modes(string tool)
    {
        var contract = ToolCatalog.InputContract(tool);
        return Strings(contract.GetProperty("properties").GetProperty("mode").GetProperty("enum").EnumerateArray()
            .Select(item => item.GetString()!));
    }

    private static JsonArray Strings(IEnumerable<string> values) =>
        new(values.Select(value => JsonValue.Create(value)!).ToArray());

    private static bool Model(string name) => name == "rebuild_model" || name.Contains("model_", StringComparison.Ordinal);
    private static bool InternalSketch(string name) =>
        name is "add_sketch_constraints" or "set_sketch_constraint_parameter" or "delete_sketch_constraints" or "set_model_sketch_visibility";
    private static bool RetainedDrawingModel(string name) =>
        name is "extrude_drawing_circle" or "extrude_drawing_profile" or "revolve_drawing_profile";

    private static bool DrawingDriver(string name) => name.Contains("drawing_", StringComparison.Ordinal);

    private static bool Sheet(string name) =>
        name.Contains("layout", StringComparison.Ordinal) || name.Contains("viewport", StringComparison.Ordinal) ||
        name.Contains("drawing_view", StringComparison.Ordinal) || name.Contains("section_view", StringComparison.Ordinal);

    private static bool Annotation(string name) =>
        name.Contains("text", StringComparison.Ordinal) || name.Contains("dimension", StringComparison.Ordinal) ||
        name.Contains("table", StringComparison.Ordinal) || name.Contains("mleader", StringComparison.Ordinal) ||
        name == "set_tolerance";
}

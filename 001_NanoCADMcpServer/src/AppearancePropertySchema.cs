using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// RGB colour, transparency and layer description fields, mirroring AppearanceValidation.Parse on
/// input and the stored transparency identity on read.
/// </summary>
internal static class AppearancePropertySchema
{
    /// <summary>
    /// Adds optional color_rgb and transparency (and description for layers) to an existing object
    /// schema; color_rgb and color_aci exclude each other.
    /// </summary>
    internal static void ExtendInput(JsonObject target, bool layer)
    {
        var properties = target["properties"]!.AsObject();
        properties["color_rgb"] = new JsonObject
        {
            ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
            ["items"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 255 },
            ["description"] = "Explicit true colour [red,green,blue], integers 0..255. Choose color_aci or color_rgb, not both."
        };
        var percent = SchemaParts.Number(0, 100);
        percent["description"] = "0 opaque, 100 clear.";
        var branches = new JsonArray(SchemaParts.Object(new JsonObject { ["mode"] = SchemaParts.Const("explicit"), ["percent"] = percent }, "mode", "percent"));
        // A layer only accepts its own explicit transparency.
        if (!layer) branches.Add(SchemaParts.Object(new JsonObject { ["mode"] = SchemaParts.Enum("by_layer", "by_block") }, "mode"));
        properties["transparency"] = new JsonObject { ["oneOf"] = branches };
        if (layer)
            properties["description"] = new JsonObject { ["type"] = "string", ["description"] = "Layer description; an empty string clears it." };
        target["not"] = new JsonObject { ["required"] = new JsonArray("color_aci", "color_rgb") };
    }

    /// <summary>
    /// Adds the stored transparency (mode explicit/by_layer/by_block, or unknown for a method the
    /// reader cannot name) to a read schema. The layer record form, the one whose colour may be
    /// unresolved, also carries the layer description.
    /// </summary>
    internal static void ExtendRead(JsonObject target, bool supportsUnresolvedColor)
    {
        var properties = target["properties"]!.AsObject();
        var required = target["required"]!.AsArray();
        properties["transparency"] = SchemaParts.Object(new JsonObject
        {
            ["mode"] = SchemaParts.Enum("explicit", "by_layer", "by_block", "unknown"),
            ["alpha"] = new JsonObject { ["type"] = new JsonArray("integer", "null"), ["minimum"] = 0, ["maximum"] = 255 },
            ["percent"] = new JsonObject { ["type"] = new JsonArray("number", "null"), ["minimum"] = 0, ["maximum"] = 100 }
        }, "mode", "alpha", "percent");
        required.Add("transparency");
        if (!supportsUnresolvedColor) return;
        properties["description"] = new JsonObject { ["type"] = "string" };
        required.Add("description");
    }
}

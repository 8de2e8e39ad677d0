using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

/// <summary>
/// Read schemas of the structure records whose bridge readers return a contract record: the schema
/// is exported from that record, so it names exactly the fields the reader serializes.
/// </summary>
internal static class ContractRecordSchema
{
    internal static JsonObject Of<T>()
    {
        var root = JsonSchemaExporter.GetJsonSchemaAsNode(JsonSerializerOptions.Default, typeof(T)).AsObject();
        Inline(root);
        return root;
        // The exporter points a repeated type at its first occurrence ("#/properties/..."), while
        // the output schema compactor accepts only "#/$defs/" references, so each pointer is
        // replaced by a copy of its target.
        void Inline(JsonNode? node)
        {
            if (node is JsonArray array) foreach (var item in array) Inline(item);
            if (node is not JsonObject obj) return;
            if (obj["$ref"]?.GetValue<string>() is { } pointer)
            {
                obj.Remove("$ref");
                JsonNode target = root;
                foreach (var segment in pointer.Split('/').Skip(1)) target = target[segment]!;
                foreach (var (key, value) in target.AsObject()) if (!obj.ContainsKey(key)) obj[key] = value?.DeepClone();
            }
            foreach (var (_, value) in obj.ToArray()) Inline(value);
        }
    }
}

/// <summary>get_structure layouts and viewports records (LayoutProperties, ViewportProperties).</summary>
internal static class LayoutReadSchema
{
    internal static JsonElement Layout() => JsonSerializer.SerializeToElement(ContractRecordSchema.Of<LayoutProperties>());
    internal static JsonElement Viewport() => JsonSerializer.SerializeToElement(ContractRecordSchema.Of<ViewportProperties>());
}

/// <summary>get_structure dimension_styles record: DimensionStyleProperties plus is_current.</summary>
internal static class DimensionStyleReadSchema
{
    internal static JsonElement Properties()
    {
        var schema = ContractRecordSchema.Of<DimensionStyleProperties>();
        schema["properties"]!["is_current"] = new JsonObject { ["type"] = "boolean" };
        DimensionStyleDefaultsSchema364.DescribeReadVariables(schema["properties"]!["variables"]!.AsObject());
        return JsonSerializer.SerializeToElement(schema);
    }
}

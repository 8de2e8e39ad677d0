/*
 * Builds a closed JSON Schema for a read-only report on native table layout. The report has five
 * required fields: four plain strings and `operations`, an array of strings.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class TableNativeLayoutSchema356
{
    /// <summary>
    /// Returns a new node on each call, because a `JsonNode` cannot be attached to two parents.
    /// </summary>
    private static JsonObject Text() => new()
    {
        ["type"] = "string"
    };

    /// <summary>
    /// No other keys are allowed. `operations` has no `minItems`, so an empty array is valid.
    /// </summary>
    internal static JsonObject Read() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray(
            "scope",
            "operations",
            "native_size_reflow",
            "size_observation",
            "explicit_resize"),
        ["properties"] = new JsonObject
        {
            ["scope"] = Text(),
            ["operations"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = Text()
            },
            ["native_size_reflow"] = Text(),
            ["size_observation"] = Text(),
            ["explicit_resize"] = Text()
        },
        ["description"] =
            "Native content/formula/style layout can change physical row/column sizes; current sizes are observed separately from exact topology/stored content. Explicit resize requests retain their own requested-size verification."
    };
}

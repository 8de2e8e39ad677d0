/*
 * Builds the input schema for a create_linetype request: a closed object with four required
 * fields, where pattern is a numeric array of bounded size and value range. Checks the schema
 * cannot express, such as an even item count, sign alternation and the total magnitude, are left
 * to runtime as the pattern description states.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

public static class LinetypeWriteSchema
{
    public static JsonElement Create()
    {
        // Setting additionalProperties to false rejects any key not listed below, for example an
        // added "scale" field.
        var value = new JsonObject { ["type"] = "object", ["additionalProperties"] = false };
        // The schema only bounds the item count and each value: a three-item array such as [5, -2,
        // 5] passes it and is left to the runtime alternation check.
        value["properties"] = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "create_linetype" },
            ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 },
            ["description"] = new JsonObject { ["type"] = "string", ["maxLength"] = 1024 },
            ["pattern"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 255,
                ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1_000_000, ["maximum"] = 1_000_000 },
                ["description"] = "Even number of alternating nonnegative dash/dot and negative gap lengths in mm. Zero denotes a dot. Nonzero magnitudes >=1e-9; sum of magnitudes <=1e6. Runtime verifies alternation and total; no normalization."
            }
        };
        // Description must be present, but it has no minLength, so an empty string satisfies the
        // schema.
        value["required"] = new JsonArray("operation", "name", "description", "pattern");
        value["description"] = "Create a new ordinary simple linetype. no ByLayer/ByBlock/Continuous, overwrite, external LIN/SHX, text/shape elements or current-type change. Use the new name in a subsequent committed Layer/Line request.";
        return JsonSerializer.SerializeToElement(value);
    }
}

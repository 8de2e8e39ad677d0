/*
 * Builds the JSON Schema branches for two 2D copy operations, copy_transform_2d and polar_repeat,
 * plus the schema for one per-operation result. Branch assembles a closed object from the shared
 * operation and handles properties, merges in deep clones of the operation-specific properties,
 * and marks only the listed names as required. Operations yields the two branches lazily, so each
 * enumeration builds fresh objects. Result wraps a reference schema supplied by the caller for the
 * source and created ref lists.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class CopyTransforms2dSchema407
{
    /// <summary>
    /// Shared range of plus or minus 1e9 for coordinates and angles; each call returns a new
    /// object, so each copy can be attached to its own parent.
    /// </summary>
    private static JsonObject Number() => new()
    {
        ["type"] = "number",
        ["minimum"] = -1e9,
        ["maximum"] = 1e9
    };

    private static JsonObject Point() => new()
    {
        ["type"] = "array",
        ["minItems"] = 2,
        ["maxItems"] = 2,
        ["items"] = Number()
    };

    private static JsonObject Branch(
        string operation,
        JsonObject additional,
        params string[] names)
    {
        // handles must be a non-empty list of distinct hexadecimal strings of 1 to 16 digits.
        var properties = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = operation },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["uniqueItems"] = true,
                ["items"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                }
            }
        };
        // Each extra property is cloned because its node already belongs to additional, and a
        // JsonNode cannot take a second parent; a key named operation or handles would overwrite
        // the shared definition.
        foreach (var pair in additional)
            properties[pair.Key] = pair.Value?.DeepClone();

        // operation and handles are always required; names adds further required keys.
        var required = new JsonArray("operation", "handles");
        foreach (var name in names)
            required.Add(name);

        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    internal static IEnumerable<JsonObject> Operations()
    {
        // No names are passed, so every transform field is optional; scale must be positive, and
        // its default only annotates the schema rather than filling in 1.
        var copy = Branch("copy_transform_2d", new JsonObject
        {
            ["center"] = Point(),
            ["translation"] = Point(),
            ["rotation"] = Number(),
            ["scale"] = new JsonObject
            {
                ["type"] = "number",
                ["minimum"] = 1e-9,
                ["maximum"] = 1e9,
                ["default"] = 1
            }
        });
        copy["description"] = "Create native transformed copies of selected independent WCS XY curves, ordinary text or supported static block/MInsert insertions; sources remain. Apply positive uniform scale about center, then rotation about center in radians, then XY translation. Defaults center/translation [0,0], rotation0, scale1. Copies preserve supported source ownership/content and reuse block definitions. This is placement, not an associative array or constraint. Compatible ordered batches are allowed; read returned new handles before later requests use them.";
        yield return copy;

        // count is at least 1, so a lone seed with no added copies is still valid.
        var repeat = Branch("polar_repeat", new JsonObject
        {
            ["center"] = Point(),
            ["count"] = new JsonObject
            {
                ["type"] = "integer",
                ["minimum"] = 1,
                ["maximum"] = int.MaxValue
            },
            ["angle_step"] = Number(),
            ["rotate_items"] = new JsonObject
            {
                ["type"] = "boolean",
                ["default"] = true
            },
            ["base_point"] = Point()
        }, "center", "count", "angle_step");
        // base_point becomes required only when rotate_items is present and false:
        // {rotate_items:false} without base_point fails, while leaving rotate_items out skips the
        // if branch, which matches its default of true.
        repeat["allOf"] = new JsonArray(new JsonObject
        {
            ["if"] = new JsonObject
            {
                ["required"] = new JsonArray("rotate_items"),
                ["properties"] = new JsonObject
                {
                    ["rotate_items"] = new JsonObject { ["const"] = false }
                }
            },
            ["then"] = new JsonObject { ["required"] = new JsonArray("base_point") }
        });
        repeat["description"] = "Create native circular repetition of a selected independent2D group. count includes the retained original seed; angle_step is radians, for a full ring normally2pi/count. rotate_items=true rotates whole source geometry around center; false retains orientation and requires the group's explicit base_point to calculate each displacement. Output states associative=false: these are native copies, not an AssocArray network. Prefer a supported retained pattern when that future-change behavior is required. Actual output bytes/cancellation govern batch capacity; no fixed object-count ceiling.";
        yield return repeat;
    }

    internal static JsonObject Result(JsonObject reference)
    {
        // reference is cloned once per array because one node cannot sit under both source_refs
        // and created_refs; associative is fixed to false, and every listed field is required.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["operation_index"] = new JsonObject { ["type"] = "integer" },
                ["operation"] = new JsonObject { ["type"] = "string" },
                ["associative"] = new JsonObject { ["const"] = false },
                ["instance_count_including_seed"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1
                },
                ["source_refs"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = reference.DeepClone()
                },
                ["created_refs"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = reference.DeepClone()
                }
            },
            ["required"] = new JsonArray(
                "operation_index",
                "operation",
                "associative",
                "instance_count_including_seed",
                "source_refs",
                "created_refs")
        };
        return schema;
    }
}

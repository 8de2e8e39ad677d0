/*
 * Builds the input schemas for copy_viewport and delete_viewport, and the output schema for their
 * per-operation results. Both inputs share operation, layout_handle and handle. copy_viewport also
 * needs a paper center and may set is_on. The output reports the layout and source, the created
 * reference or null, and an erased flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Guarded ordinary native paper-viewport lifecycle.</summary>
internal static class ViewportLifecycleSchema
{
    internal static JsonObject[] Operations()
    {
        // This local factory gives each property its own node, because one shared instance could
        // not be attached to two parents.
        static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
        static JsonObject Operation(string name)
        {
            var properties = new JsonObject
            {
                ["operation"] = new JsonObject { ["const"] = name },
                ["layout_handle"] = Handle(),
                ["handle"] = Handle()
            };
            // Both operations require the same three identifiers.
            var required = new JsonArray("operation", "layout_handle", "handle");
            // Only copies take a placement. center joins required while is_on stays optional,
            // matching the description that an omitted is_on keeps the source's On state.
            if (name == "copy_viewport")
            {
                properties["center"] = new JsonObject
                {
                    ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
                    ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e9, ["maximum"] = 1e9 }
                };
                properties["is_on"] = new JsonObject { ["type"] = "boolean" };
                required.Add("center");
            }
            return new JsonObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["properties"] = properties,
                ["required"] = required,
                ["description"] = name == "copy_viewport"
                    ? "Copy an existing ordinary native rectangular viewport within its explicit active Paper layout to center (paper millimeters). Native DeepClone returns a distinct handle and retained-source provenance. Model camera, frame size/scale, frozen layers, locked state and appearance are preserved. Optional is_on sets the copy; omitted preserves source On. Source stays read-only. Requires Paper CVPORT1; viewport1, perspective/clipping, fields, persistent reactors, unknown extension/application data and named-view associations require their owning route. Separate copy group, bounded by actual request/result bytes. No implicit layout switch/save; Undo/rollback is not guaranteed."
                    : "Delete only the explicit existing ordinary native rectangular viewport from its active Paper layout. Model geometry and sheet entities remain; result reports the erased handle. Requires Paper CVPORT1; viewport1, perspective/clipping, fields, persistent reactors, unknown extension/application data and named-view associations are protected. Separate delete group, bounded by actual request/result bytes. Native viewport numbers may be reassigned; retained handles and settings remain. No implicit layout switch/save; Undo/rollback is not guaranteed."
            };
        }

        // The order is fixed: copy first, delete second.
        return [
            Operation("copy_viewport"),
            Operation("delete_viewport")
        ];
    }

    internal static JsonObject Output()
    {
        // Each call makes a new $ref node pointing at #/$defs/ref, so the resulting schema only
        // resolves where that definition is present.
        static JsonObject Ref() => new() { ["$ref"] = "#/$defs/ref" };
        // created accepts a reference or null, while layout and source always take a reference.
        var properties = new JsonObject
        {
            ["operation_index"] = new JsonObject { ["type"] = "integer" },
            ["operation"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("copy_viewport", "delete_viewport") },
            ["layout"] = Ref(),
            ["source"] = Ref(),
            ["created"] = new JsonObject { ["anyOf"] = new JsonArray(Ref(), new JsonObject { ["type"] = "null" }) },
            ["erased"] = new JsonObject { ["type"] = "boolean" }
        };
        return BasicModelingSchema.Obj(properties);
    }
}

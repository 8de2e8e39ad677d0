/*
 * Builds one of two layout edit request schemas from a flag: rename adds a required name, and
 * otherwise a nested properties object holds tab_order. The JsonObject tree is converted to a
 * JsonElement with JsonSerializer.SerializeToElement, and Name supplies a fresh name rule for each
 * use.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class LayoutEditSchema
{
    public static JsonElement Edit(bool rename)
    {
        var p = new JsonObject
        {
            ["operation"] = new JsonObject { ["type"] = "string", ["const"] = rename ? "rename_layout" : "set_layout_properties" },
            ["handle"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" },
            ["expected_name"] = Name()
        };
        // In rename mode Name is called a second time here, after expected_name, giving two
        // separate nodes because one node cannot sit under two parents. Otherwise properties
        // requires tab_order, so any valid object meets minProperties 1; tab_order must be an
        // integer of at least 1, so 0 or 2.5 fails.
        if (rename) p["name"] = Name();
        else p["properties"] = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["minProperties"] = 1,
            ["properties"] = new JsonObject
            {
                ["tab_order"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 }
            },
            ["required"] = new JsonArray("tab_order")
        };
        // The last required key follows the mode, so a rename request lacking name, or a property
        // edit lacking properties, fails validation.
        return JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["properties"] = p,
            ["required"] = new JsonArray("operation", "handle", "expected_name", rename ? "name" : "properties"),
            ["description"] = rename
                ? "Rename an existing native paper layout by handle and exact name from get_structure layouts. Preserve layout, paper-space and entity identities, plot settings and active space. New ordinary name must be unused, ignoring case; Model is protected. One layout/request; allowed from Model or Paper. Verify get_structure layouts after commit."
                : "Edit an existing native paper layout by handle and exact current name from get_structure layouts. tab_order moves this tab to the requested position1..paper-layout count and reorders neighboring paper tabs; Model remains0. Other metadata, limits, paper entities and active layout are preserved. One layout/request; verify get_structure layouts after commit. Printer/PDF settings are outside this operation."
        });
    }

    internal static JsonObject Name() => new() { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 };
}

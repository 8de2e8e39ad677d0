/*
 * Builds closed JSON Schema objects for the native table-style and multileader-style lifecycle
 * operations. Operations lazily yields one request schema per name in
 * NativeStyleLifecycleValidation352.Operations, and Read describes the lifecycle block returned by
 * reads. The small helpers return a new JsonObject on every call, because a JsonNode can have only
 * one parent and attaching one instance twice would throw.
 */
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

internal static class NativeStyleLifecycleSchema352
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    /// <summary>
    /// Accepts 1 to 16 hex digits in either case, so "2a" and "2A" both match but an empty string
    /// does not.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// Accepts exactly 64 uppercase hex digits, so a lowercase token fails validation.
    /// </summary>
    private static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" };
    private static JsonObject Nullable(JsonObject item) => new()
    {
        ["anyOf"] = new JsonArray(item, new JsonObject { ["type"] = "null" })
    };
    /// <summary>
    /// Produces a closed object whose required list keeps the order given. Each key is cast to
    /// JsonNode so the JsonArray params constructor accepts it.
    /// </summary>
    private static JsonObject Object(JsonObject fields, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = fields,
        ["required"] = new JsonArray(required.Select(key => (JsonNode)JsonValue.Create(key)!).ToArray())
    };

    internal static IEnumerable<JsonObject> Operations()
    {
        foreach (var operation in NativeStyleLifecycleValidation352.Operations)
        {
            // An ordinal prefix test picks the request shape: a "set_current_" operation takes
            // expected_current_handle, and any other operation takes a new name.
            var currentSelection = operation.StartsWith("set_current_", StringComparison.Ordinal);
            var fields = new JsonObject
            {
                ["operation"] = new JsonObject { ["const"] = operation },
                ["handle"] = Handle(),
                ["expected_name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 },
                ["style_token"] = Token()
            };
            // Only one of the two keys is added, so each operation schema ends up with exactly
            // five properties.
            fields[currentSelection ? "expected_current_handle" : "name"] = currentSelection
                ? Handle()
                : new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 255 };
            // The required list is copied from whatever keys exist at this point, so every
            // property, including the chosen fifth one, is mandatory.
            var result = Object(fields, fields.Select(static field => field.Key).ToArray());
            // Only the middle sentence changes between the current-selection and rename variants.
            result["description"] = "One ordinary local exact native TableStyle/MLeaderStyle in its actual owning dictionary, from Model or Paper. " +
                "Read lifecycle.style_token and current_style_handle from get_structure table_styles/mleader_styles. " +
                (currentSelection
                    ? "Select this native record as the drawing's current style; exact expected_current_handle protects the previous selection. This does not assign or regenerate existing entities or promise to override an explicit style selected for future creation. "
                    : "Rename the shared native record under a distinct unused ordinary name through its actual owning dictionary (TableStyle) or native Name setter (MLeaderStyle). Existing consumers retain the same style ID, root/display/readable data and typed content/layout where observable; no clone, reassignment or defaults edit. ") +
                "Observed stored defaults/templates/owned metadata, dictionary membership and ordinary local native consumer identity/data remain checked after Commit/disposal. Field, block-content, annotation-context and richer ordinary content does not require a child-edit adapter for these identity operations. Opaque native/field-derived internals/layout and existing dynamic-column/override-mask boundaries are disclosed. External/custom consumers and unclassified style dependencies still need their owning route. Consumer layers need no unlocking for this identity/default-selection edit. The drawing's other current selections remain. One operation per request. Native rollback/Undo is not guaranteed; unknown is not success.";
            yield return result;
        }
    }

    /// <summary>
    /// unavailable_reason is optional here, while style_token and current_style_handle must be
    /// present but may be null.
    /// </summary>
    internal static JsonObject Read() => Object(new()
    {
        ["candidate"] = new JsonObject { ["type"] = "boolean" },
        ["operations"] = new JsonObject { ["type"] = "array", ["items"] = Text() },
        ["style_token"] = Nullable(Token()),
        ["current_style_handle"] = Nullable(Handle()),
        ["scope"] = Text(),
        ["unavailable_reason"] = Text()
    }, "candidate", "operations", "style_token", "current_style_handle", "scope");
}

/*
 * Builds the JSON Schema, as a JsonElement, for the read result of one native linetype: its flags,
 * description, pattern length, dash count and an array of dash elements, each of which may carry
 * text or shape data with a text-style reference. The small factories return a new JsonObject on
 * every call because a JsonNode can have only one parent, so a node cannot be shared between two
 * places. O assembles closed objects in which each listed field is required. Properties builds the
 * schema bottom up (reference, style union, element, linetype) and serializes it once at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

public static class LinetypeReadSchema
{
    static JsonObject S(int max = 16384) => new() { ["type"] = "string", ["maxLength"] = max };
    /// <summary>
    /// With the defaults, I() only requires an integer, and I(0) means a nonnegative integer.
    /// </summary>
    static JsonObject I(int min = int.MinValue, int max = int.MaxValue) => new() { ["type"] = "integer", ["minimum"] = min, ["maximum"] = max };
    static JsonObject N() => new() { ["type"] = "number" };
    static JsonObject B() => new() { ["type"] = "boolean" };
    static JsonObject Null() => new() { ["type"] = "null" };
    static JsonObject Const(string value) => new() { ["const"] = value };

    /// <summary>
    /// Each listed field is required and extra keys are rejected, so every object must carry all
    /// its keys; a field may be null only where its schema is Null().
    /// </summary>
    static JsonObject O(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, schema) in fields)
        {
            properties[name] = schema;
            required.Add(name);
        }
        return new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    public static JsonElement Properties()
    {
        // Id is a local factory so each use gets its own node. The pattern accepts a hyphenated
        // 8-4-4-4-12 hex identifier in either case.
        static JsonObject Id() => new() { ["type"] = "string", ["pattern"] = "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$" };
        // The handle must be 1 to 16 uppercase hex digits with no leading zero: "1F" matches,
        // while "01F" and "1f" do not.
        var exactRef = O(("bridge_instance_id", Id()), ("document_id", Id()), ("handle", new JsonObject { ["type"] = "string", ["pattern"] = "^[1-9A-F][0-9A-F]{0,15}$" }));
        // The three branches differ only in their state constant, so at most one can match. Only
        // "unavailable" carries a reason, taken from LinetypeMetadata.DependencyReasons, and only
        // "resolved" carries exactRef and a name.
        var style = new JsonObject
        {
            ["oneOf"] = new JsonArray(
                O(("target_kind", Const("text_style")), ("state", Const("null")), ("ref", Null()), ("name", Null()), ("reason", Null())),
                O(("target_kind", Const("text_style")), ("state", Const("unavailable")), ("ref", Null()), ("name", Null()), ("reason", new JsonObject { ["enum"] = JsonSerializer.SerializeToNode(LinetypeMetadata.DependencyReasons) })),
                O(("target_kind", Const("text_style")), ("state", Const("resolved")), ("ref", exactRef), ("name", S(16384)), ("reason", Null())))
        };
        // Offset must be a pair of exactly two numbers. Index and dash_count are bounded below by
        // zero only.
        var element = O(
            ("index", I(0)), ("length", N()), ("text", S(4096)), ("shape_number", I()),
            ("style", style),
            ("offset", new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = N() }),
            ("rotation", N()), ("scale", N()), ("is_ucs_oriented", B()));
        var ltype = O(
            ("is_dependent", B()), ("description", S(16384)), ("pattern_length", N()),
            ("dash_count", I(0)), ("is_scaled_to_fit", B()),
            ("elements", new JsonObject { ["type"] = "array", ["items"] = element }),
            ("has_extension_dictionary", B()), ("has_fields", B()), ("has_xdata", B()));
        // The description is set after O runs, so it appears on the outer schema object only.
        ltype["description"] = "Complete bounded native linetype pattern. Lengths, offsets, scale and rotation are raw native values without normalization. Style refs are exact native text-style table records in the enclosing document lifetime. Null refs do not imply a particular visual appearance. No font/LIN loading or rendering proof. Runtime checks ordered indices/count and UTF-16 limits.";
        return JsonSerializer.SerializeToElement(ltype);
    }
}

/*
 * Builds the JSON Schema for a snap request, which resolves a coordinate from an existing native
 * curve. It then splices that request into other entity schemas as an alternative to a literal
 * point. Input declares the fields and always requires handle, token and snap mode. It relies on
 * Mode to add per-mode requirements. WithPointAlternative edits a caller's entity schema in place
 * so that exactly one of a point field or its _snap variant is supplied.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>JSON Schema fragments for native-curve snap inputs.</summary>
internal static class NativeCurveSnapSchema
{
    static JsonObject Text(string pattern) => new()
    {
        ["type"] = "string",
        ["pattern"] = pattern
    };
    internal static JsonObject Input()
    {
        // Handles accept 1 to 16 hex digits in either case. Tokens accept 64 hex digits in either
        // case.
        var schema = new JsonObject
        {
            ["handle"] = Text("^[0-9A-Fa-f]{1,16}$"),
            ["expected_curve_token"] = Text("^[0-9A-Fa-f]{64}$"),
            ["snap"] = new JsonObject
            {
                ["enum"] = new JsonArray("start", "end",
                    "mid", "center", "nearest", "intersection")
            },
            ["reference_point_wcs"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 3,
                ["maxItems"] = 3,
                ["items"] = new JsonObject { ["type"] = "number" }
            },
            ["tolerance"] = new JsonObject
            {
                ["type"] = "number",
                ["exclusiveMinimum"] = 0
            },
            ["other_handle"] = Text("^[0-9A-Fa-f]{1,16}$"),
            ["other_expected_curve_token"] = Text("^[0-9A-Fa-f]{64}$")
        };
        // The member map built above becomes the properties of the closed request object.
        schema = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = schema,
            ["required"] = new JsonArray("handle", "expected_curve_token", "snap")
        };
        // The first rule makes nearest and intersection require reference_point_wcs and tolerance,
        // and forbids both for other modes. The second makes only intersection require the other
        // curve's handle and token. For example, snap "start" with a tolerance fails.
        schema["allOf"] = new JsonArray(
            Mode(
                new JsonObject
                {
                    ["enum"] = new JsonArray("nearest", "intersection")
                },
                "reference_point_wcs", "tolerance"),
            Mode(
                new JsonObject { ["const"] = "intersection" },
                "other_handle", "other_expected_curve_token"));
        schema["description"] =
            "Observe a token-checked existing native curve in the selected space. " +
            "Start/end are stored endpoints, mid is half native length, center requires " +
            "Arc/Circle/Ellipse. Nearest and unique finite intersection require a WCS " +
            "pick and positive millimeter tolerance. This resolves a coordinate once.";
        return schema;
    }
    internal static JsonObject WithPointAlternative(
        JsonObject entity, string field)
    {
        // The entity must already have properties and required members.
        entity["properties"]!.AsObject()[field + "_snap"] = Input();
        var required = entity["required"]!.AsArray();
        // The loop runs backwards so that RemoveAt does not skip the entry after a removed one.
        // Every occurrence of the field is dropped.
        for (var i = required.Count - 1; i >= 0; i--)
            if (required[i]!.GetValue<string>() == field) required.RemoveAt(i);
        // An existing allOf array is appended to in place. Otherwise a new array is attached
        // below.
        var all = entity["allOf"] as JsonArray ?? [];
        // oneOf rejects a request that supplies both the literal field and its snap, as well as
        // one that supplies neither.
        all.Add(new JsonObject { ["oneOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray(field) },
            new JsonObject { ["required"] = new JsonArray(field + "_snap") }) });
        if (entity["allOf"] == null) entity["allOf"] = all;
        return entity;
    }
    /// <summary>
    /// When snap matches mode, the listed names become required. Otherwise each name's schema is
    /// false, so its presence fails validation.
    /// </summary>
    internal static JsonObject Mode(
        JsonObject mode, params string[] required)
    {
        var properties = new JsonObject();
        foreach (var name in required) properties[name] = false;
        return new JsonObject
        {
            ["if"] = new JsonObject
            {
                ["properties"] = new JsonObject { ["snap"] = mode }
            },
            ["then"] = new JsonObject
            {
                ["required"] = new JsonArray(
                    required.Select(name => (JsonNode?)name).ToArray())
            },
            ["else"] = new JsonObject { ["properties"] = properties }
        };
    }
}

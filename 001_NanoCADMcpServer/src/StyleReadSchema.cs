/*
 * Builds a JSON Schema for the fields returned when reading an existing text style, and returns it
 * as a JsonElement. Small private helpers build fragments for strings, numbers, integers,
 * booleans, constants, nulls and closed objects. TextStyleProperties combines them into one object
 * schema, with oneOf branches that tie font metadata, eligibility reasons and annotative values to
 * their status fields. Every call builds new nodes, so nothing is shared between calls.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

public static class StyleReadSchema
{
    /// <summary>
    /// The default length limit is 16384 characters; callers pass smaller limits, such as S(255)
    /// for font names.
    /// </summary>
    private static JsonObject S(int max = 16384) => new()
    {
        ["type"] = "string",
        ["maxLength"] = max
    };

    private static JsonObject B() => new() { ["type"] = "boolean" };
    private static JsonObject N() => new() { ["type"] = "number" };
    /// <summary>
    /// Limits integers to the 32-bit range, so a value that does not fit in an int fails
    /// validation.
    /// </summary>
    private static JsonObject I() => new()
    {
        ["type"] = "integer",
        ["minimum"] = int.MinValue,
        ["maximum"] = int.MaxValue
    };

    private static JsonObject Const(string value) => new()
    {
        ["type"] = "string",
        ["const"] = value
    };

    private static JsonObject Null() => new() { ["type"] = "null" };

    /// <summary>
    /// Uses anyOf instead of a type array, so the wrapped fragment keeps its own keywords such as
    /// maxLength.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new()
    {
        ["anyOf"] = new JsonArray(value, Null())
    };

    /// <summary>
    /// Marks each listed field as required and forbids any other key, so a matching object has
    /// exactly these properties.
    /// </summary>
    private static JsonObject O(params (string Name, JsonObject Value)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields)
        {
            properties[field.Name] = field.Value;
            required.Add(field.Name);
        }

        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = required
        };
    }

    public static JsonElement TextStyleProperties()
    {
        var acadFamily = S(255);
        acadFamily["minLength"] = 1;
        // The status constant decides the branch: only "acad_font" allows a non-null family (1 to
        // 255 characters) and integer flags.
        var fontMetadata = new JsonObject
        {
            ["oneOf"] = new JsonArray(
                O(("status", Const("empty")), ("family", Null()), ("flags", Null())),
                O(("status", Const("unsupported")), ("family", Null()), ("flags", Null())),
                O(("status", Const("acad_font")), ("family", acadFamily), ("flags", I())))
        };
        var eligibilityReasons = new JsonObject
        {
            ["type"] = "array",
            ["maxItems"] = TextStyleMetadata.ReasonCodes.Length,
            ["uniqueItems"] = true,
            ["items"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(TextStyleMetadata.ReasonCodes
                    .Select(value => (JsonNode)JsonValue.Create(value)!)
                    .ToArray())
            }
        };
        // A JsonNode can belong to only one parent, so the eligible branch gets a copy. The copy
        // allows no reasons, while the original requires at least one.
        var displayedEligibilityReasons = (JsonObject)eligibilityReasons.DeepClone();
        displayedEligibilityReasons["maxItems"] = 0;
        eligibilityReasons["minItems"] = 1;
        var baseEligibility = new JsonObject
        {
            ["oneOf"] = new JsonArray(
                O(("eligible", new JsonObject { ["const"] = true }), ("reasons", displayedEligibilityReasons)),
                O(("eligible", new JsonObject { ["const"] = false }), ("reasons", eligibilityReasons)))
        };

        var annotativeState = S(16);
        annotativeState["enum"] = new JsonArray("true", "false", "not_applicable", "unknown");
        // A fragment with only property constraints, used inside oneOf to pair an annotative state
        // name with its allowed native value.
        JsonObject StateCase(string name, JsonObject native) => new()
        {
            ["properties"] = new JsonObject
            {
                ["annotative_state"] = Const(name),
                ["annotative_native_value"] = native
            }
        };

        var properties = O(
            ("is_dependent", B()),
            ("font_file", S()),
            ("big_font_file", S()),
            ("height", N()),
            ("width_factor", N()),
            ("is_vertical", B()),
            ("is_shape_file", B()),
            ("font_descriptor", O(
                ("typeface", Nullable(S(255))),
                ("bold", B()),
                ("italic", B()),
                ("character_set", I()),
                ("pitch_and_family", I()))),
            ("oblique_angle", N()),
            ("generation_flags", I()),
            ("annotative_state", annotativeState),
            ("annotative_native_value", I()),
            ("has_extension_dictionary", B()),
            ("has_fields", B()),
            ("font_metadata", fontMetadata),
            ("base_eligibility", baseEligibility));
        properties["description"] =
            "Existing style metadata and conservative creation-base eligibility. Eligibility is a preflight hint, not a write reservation or proof of font rendering. Unknown/unsupported metadata remains readable without truncation or modification.";

        // The "unknown" state may not use the codes 0 to 2, which belong to the other states. For
        // example, "unknown" with 5 passes, but "unknown" with 1 fails.
        var annotativeNativeValueForbidden = I();
        annotativeNativeValueForbidden["not"] = new JsonObject
        {
            ["enum"] = new JsonArray(0, 1, 2)
        };

        properties["allOf"] = new JsonArray(new JsonNode[]
        {
            new JsonObject
            {
                ["oneOf"] = new JsonArray(new JsonNode[]
                {
                    StateCase("true", new JsonObject { ["const"] = 0 }),
                    StateCase("false", new JsonObject { ["const"] = 1 }),
                    StateCase("not_applicable", new JsonObject { ["const"] = 2 }),
                    StateCase("unknown", annotativeNativeValueForbidden)
                })
            }
        });
        // Added after O has built the required list, so is_current is allowed but optional.
        properties["properties"]!["is_current"] = B();

        return JsonSerializer.SerializeToElement(properties);
    }
}

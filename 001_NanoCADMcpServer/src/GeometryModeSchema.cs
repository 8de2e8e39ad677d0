/*
 * Narrows a tool input schema to the branch for one mode value, editing the given JsonObject in
 * place. An object with properties.mode is narrowed directly; otherwise Select recurses through
 * its oneOf branches. It returns null when no branch allows the mode.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class GeometryModeSchema
{
    internal static JsonObject? Select(JsonObject schema, string mode)
    {
        if (schema["properties"]?["mode"] is JsonObject mode_)
        {
            // A const mode keeps or drops the whole schema unchanged. An enum that lists the mode
            // is rewritten to that single const.
            if (mode_["const"] is JsonValue constant)
                return constant.GetValue<string>() == mode ? schema : null;
            if (mode_["enum"] is not JsonArray values || !Contains(values, mode))
                return null;
            mode_.Remove("enum");
            mode_["const"] = mode;
            // Example: for mode distance on the geometry analysis base schema, the
            // intersections/distance/relations rule becomes its then clause. The containment rule
            // has no else, so it is removed. The workplane rule stays, because its if tests
            // required rather than mode.
            if (schema["allOf"] is JsonArray rules)
            {
                SimplifyModeConditions(rules, mode);
                if (rules.Count == 0) schema.Remove("allOf");
            }
            return schema;
        }
        if (schema["oneOf"] is not JsonArray variants)
            return null;
        var selected = variants.OfType<JsonObject>().Select(branch => Select(branch, mode))
            .OfType<JsonObject>().ToArray();
        if (selected.Length == 0) return null;
        // A single match is unwrapped only when the wrapper adds nothing but oneOf, type and
        // description. Otherwise the wrapper keeps its other keywords around the narrowed oneOf.
        if (selected.Length == 1 && schema.Count == 1) return selected[0];
        if (selected.Length == 1 && selected[0]["type"]?.GetValue<string>() == "object"
            && schema["type"]?.GetValue<string>() == "object"
            && schema.All(p => p.Key is "type" or "description" or "oneOf"))
            return selected[0];
        // The matched branches are still children of the old array, and a JsonNode can have only
        // one parent, so each is deep-cloned first.
        schema["oneOf"] = new JsonArray(selected.Select(branch => branch.DeepClone()).ToArray());
        return schema;
    }
    private static void SimplifyModeConditions(JsonArray rules, string mode)
    {
        // Walks backwards so that RemoveAt does not shift rules not yet visited.
        for (var i = rules.Count - 1; i >= 0; i--)
        {
            if (rules[i] is not JsonObject rule || rule.Any(p => p.Key is not ("if" or "then" or "else"))
                || rule["if"] is not JsonObject condition || condition.Count != 1
                || condition["properties"] is not JsonObject properties || properties.Count != 1
                || properties["mode"] is not JsonObject mode_ || mode_.Count != 1)
                continue;
            bool satisfied;
            if (mode_["const"] is JsonValue constant)
                satisfied = constant.GetValue<string>() == mode;
            else if (mode_["enum"] is JsonArray values)
                satisfied = Contains(values, mode);
            else
                continue;
            // The chosen clause replaces the rule; when that clause is missing, the rule is
            // dropped.
            if (rule[satisfied ? "then" : "else"] is JsonNode clause)
                rules[i] = clause.DeepClone();
            else rules.RemoveAt(i);
        }
    }
    private static bool Contains(JsonArray values, string mode)
        => values.Any(value => value?.GetValue<string>() == mode);
}

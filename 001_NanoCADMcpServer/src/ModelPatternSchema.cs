/*
 * Builds JSON Schema objects that describe the arguments for adding or editing a native
 * rectangular feature pattern, and for suppressing or restoring one element of such a pattern.
 * Small factory methods return fresh schema fragments for counts, steps, braced GUID-style IDs, ID
 * arrays and hex handles. Operation picks the add or update property set from its flag, then
 * derives the required list, the oneOf alternatives and the if/then conditions from that set.
 * ElementOperation builds a flat schema in which every property is required. The direction
 * selector fragment comes from ModelPatternDirectionSchema439.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class ModelPatternSchema
{
    /// <summary>
    /// Each helper returns a new JsonObject on every call, because a System.Text.Json node can have
    /// only one parent. Reusing one instance under two properties would throw when it is attached
    /// the second time.
    /// </summary>
    private static JsonObject Count() => new() { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue };
    private static JsonObject Step() => new() { ["type"] = "number" };
    /// <summary>
    /// Accepts a GUID in 8-4-4-4-12 hex-digit form, wrapped in braces, with upper- or lower-case
    /// digits. A GUID without the braces fails the pattern.
    /// </summary>
    private static JsonObject Id() => new() { ["type"] = "string", ["pattern"] = @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$" };
    /// <summary>
    /// An empty array or a repeated ID fails validation, so any supplied ID group is nonempty and
    /// distinct.
    /// </summary>
    private static JsonObject Ids() => new() { ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true, ["items"] = Id() };
    /// <summary>
    /// Accepts 1 to 16 hex digits, which is at most a 64-bit value.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// update=true gives the set_model_rectangular_pattern schema and false gives
    /// add_model_rectangular_pattern. The two share handles, last-item check, counts and steps.
    /// </summary>
    internal static JsonObject Operation(bool update)
    {
        var properties = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = update ? "set_model_rectangular_pattern" : "add_model_rectangular_pattern" },
            ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = Handle() },
            ["expected_last_item_id"] = Id(),
            ["count_x"] = Count(), ["count_y"] = Count(),
            ["step_x"] = Step(), ["step_y"] = Step()};
        // Update adds expected_* fields that the caller copies from the current pattern state,
        // plus optional replacements. Add instead takes source IDs and the legacy handle
        // directions.
        if (update)
        {
            properties["feature_id"] = Id();
            properties["expected_count_x"] = Count(); properties["expected_count_y"] = Count();
            properties["expected_step_x"] = Step(); properties["expected_step_y"] = Step();
            properties["expected_source_feature_ids"] = Ids();
            properties["source_feature_ids"] = Ids();
            properties["replace_driver_formulas"] = new JsonObject {["type"] = "boolean", ["default"] = false};
            properties["expected_direction_x_id"] = Id();
            properties["expected_direction_y_id"] = Id(); }
        else { properties["source_feature_id"] = Id(); properties["source_feature_ids"] = Ids(); properties["direction_x_handle"] = Handle(); properties["direction_y_handle"] = Handle(); }
        // Both modes accept selectors. Whether a selector is required is decided below by the
        // oneOf and allOf conditions.
        properties["direction_x"] = ModelPatternDirectionSchema439.Selector();
        properties["direction_y"] = ModelPatternDirectionSchema439.Selector();
        // Required is every property not named in this exclusion list. For add this is operation,
        // handles, expected_last_item_id, count_x, count_y, step_x and step_y. Update also
        // requires feature_id and the four expected counts and steps. Properties added later must
        // be added before this line, and they become required unless they are also added to the
        // exclusion list.
        var root = new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties,
            ["required"] = new JsonArray(properties.Where(p => p.Key is not ("source_feature_id" or "source_feature_ids" or "direction_x_handle" or "direction_y_handle" or "expected_source_feature_ids" or "replace_driver_formulas" or "expected_direction_x_id" or "expected_direction_y_id" or "direction_x" or "direction_y")).Select(p => JsonValue.Create(p.Key)!).ToArray()) };
        // For add, exactly one of source_feature_id or source_feature_ids must be present.
        // Supplying both or neither fails.
        if (!update) root["oneOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray("source_feature_id"), ["not"] = new JsonObject { ["required"] = new JsonArray("source_feature_ids") } },
            new JsonObject { ["required"] = new JsonArray("source_feature_ids"), ["not"] = new JsonObject { ["required"] = new JsonArray("source_feature_id") } });
        // All per-axis and source rules collect here and must all hold. Add gets 2 entries; update
        // gets 5.
        var conditions = new JsonArray();
        // This rule is one-way: source_feature_ids needs expected_source_feature_ids.
        // expected_source_feature_ids may still appear alone, as a check on the existing group.
        if (update) conditions.Add(new JsonObject { ["if"] = new JsonObject { ["required"] = new JsonArray("source_feature_ids") }, ["then"] = new JsonObject { ["required"] = new JsonArray("expected_source_feature_ids") } });
        foreach (string axis in new[] { "x", "y" })
        {
            // For axis "x" the names are direction_x, direction_x_handle and
            // expected_direction_x_id.
            string property = "direction_" + axis, legacy = property + "_handle", expected = "expected_" + property + "_id";
            if (update)
            {
                // These two implications together mean a replacement selector and its expected
                // current ID are given together or not at all. Omitting both keeps the existing
                // direction.
                conditions.Add(new JsonObject { ["if"] = new JsonObject { ["required"] = new JsonArray(property) }, ["then"] = new JsonObject { ["required"] = new JsonArray(expected) } });
                conditions.Add(new JsonObject { ["if"] = new JsonObject { ["required"] = new JsonArray(expected) }, ["then"] = new JsonObject { ["required"] = new JsonArray(property) } });
            }
            else conditions.Add(new JsonObject { ["oneOf"] = new JsonArray(
                new JsonObject { ["required"] = new JsonArray(property), ["not"] = new JsonObject { ["required"] = new JsonArray(legacy) } },
                new JsonObject { ["required"] = new JsonArray(legacy), ["not"] = new JsonObject { ["required"] = new JsonArray(property) } }) });
        }
        root["allOf"] = conditions;
        // This text is the only guidance callers see. Rules it states beyond the structure above,
        // such as source health, cycles and formula replacement, are not expressed in the schema.
        root["description"] = update ? "Edit counts, spacing, directions or the original feature group of one existing native rectangular pattern, including one followed by other features or associative views. Read feature_id, counts, steps, last_item_id and parameters.direction_x/direction_y from inspect_model_history. Supply exact expected counts/steps. A source-group pattern needs expected_source_feature_ids containing original same-part IDs; generated native_source_item_ids are separate copies. Optional source_feature_ids replaces that group and requires expected_source_feature_ids; each source must be a healthy preceding same-part forming feature without a cycle. To replace direction_x or direction_y, supply its native selector and expected_direction_x_id/expected_direction_y_id from the current binding.native_id. Other directions, step mode, reversal, driver IDs, retained-position suppression and meaningful history remain checked. Native range/fill patterns are not interpreted as step patterns by this editor. Unchanged numeric values preserve exact expressions; changed formula values require replace_driver_formulas=true, or use set_model_parameter with current expected_expression. Legacy omitted-group update retains its one-extrusion admission; explicit original groups cover other forming features. Each count is a positive native Int32; there is no Cartesian-product model-size cap. Sole operation; inspect the intended repeated geometry. ROLLBACK_NOT_GUARANTEED." : "Append one retained native rectangular feature pattern. Choose source_feature_id or source_feature_ids for a nonempty distinct group of healthy preceding native forming features in this exact part and owner; terminal extrusion-only admission is not required. Insertion follows the actual last model item before supported views. For each direction choose direction_x/direction_y native selector, or its legacy direction_x_handle/direction_y_handle Line. Selectors support global_axis X/Y/Z, existing same-owner work_axis, explicit fixed_axis WCS origin/nonzero direction, native line or current same-part linear edge/token. Line directions need no preliminary projection; nonorthogonal directions are passed to the native array. A fixed selector creates retained native WorkAxis construction without extra geometric constraints. Counts are positive native Int32 values per direction, with no Cartesian-product cap. Steps are finite signed drawing-unit values; native update determines geometric validity, not silent clamping. Results report original source_feature_ids separately from native_source_item_ids and actual direction bindings/modes. Retain original IDs as expected_source_feature_ids for later edits. Sole operation; inspect history and MCP images. ROLLBACK_NOT_GUARANTEED.";
        return root;
    }
    /// <summary>
    /// Builds the set_model_pattern_element schema. It reuses the same fragment helpers, so it gets
    /// fresh instances and the same ID and handle formats.
    /// </summary>
    internal static JsonObject ElementOperation()
    {
        var properties = new JsonObject {
            ["operation"] = new JsonObject { ["const"] = "set_model_pattern_element" },
            ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1, ["items"] = Handle() },
            ["expected_last_item_id"] = Id(), ["feature_id"] = Id(), ["expected_source_feature_id"] = Id(),
            ["expected_count_x"] = Count(), ["expected_count_y"] = Count(), ["expected_step_x"] = Step(), ["expected_step_y"] = Step(),
            ["index_x"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue },
            ["index_y"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = int.MaxValue },
            ["expected_suppressed"] = new JsonObject { ["type"] = "boolean" }, ["suppressed"] = new JsonObject { ["type"] = "boolean" } };
        // Every listed property is required because the key list is not filtered. The indices are
        // zero-based and range from 0 to int.MaxValue. The exclusion of [0,0] and the requirement
        // that the expected state differ from suppressed appear only in the description, not in
        // the schema.
        return new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties,
            ["required"] = new JsonArray(properties.Select(p => JsonValue.Create(p.Key)!).ToArray()),
            ["description"] = "Suppress or restore one non-origin element of a native rectangular feature array, including one followed by other features or associative views. Read exact feature/source IDs, counts, steps and current suppressed state from inspect_model_history. Zero-based index_x/index_y must select an existing position other than [0,0]; the expected state must differ from the requested state. The native feature and other element states must persist. Sole operation; visually inspect the result. ROLLBACK_NOT_GUARANTEED; unknown requires inspection, never a new-ID retry." };
    }
}

/*
 * Builds the JSON Schema for a successful model-parameter edit: a committed operation record,
 * per-parameter change entries with their native control effects, rebuilt body references, a
 * health flag, before-and-after dimension readings and a downstream-change flag. The base shape
 * comes from the Object helper. Further properties are then added into its properties map, and the
 * owner fields are added last to both the top-level and per-change property maps. Each call
 * returns a new node tree.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Explicit, closed output schemas for tools with stable successful result shapes.</summary>
internal static partial class OutputSchemas
{
    private static JsonObject ModelParameterData()
    {
        var model_healthy = new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "True when post-command verification observed healthy native history "
                + "for the checked bodies, including intentional suppression. Omitted when this "
                + "verification is unavailable.",
        };

        // These are local factories rather than shared instances because a JsonNode can have only
        // one parent, and attaching one node in two places throws; DimensionReading is used twice,
        // and each reading uses ComparisonStatus twice.
        static JsonObject ComparisonStatus() => new()
        {
            ["enum"] = new JsonArray("match", "mismatch", "unavailable"),
        };

        static JsonObject DimensionReading() => Object(
            ("layout_record_handle", Text()),
            ("view_handle", Text()),
            ("source_body_handle", Text()),
            ("sheet_length", Nullable(Number())),
            ("sheet_length_unavailable_reason", Nullable(Text())),
            ("projected_model_length", Nullable(Number())),
            ("view_scale_denominator", Nullable(Number())),
            ("native_measurement_factor", Nullable(Number())),
            ("native_nominal_length", Nullable(Number())),
            ("native_value_is_valid", Nullable(Bool())),
            ("nominal_vs_projected_model", ComparisonStatus()),
            ("factor_vs_view_scale", ComparisonStatus()),
            ("text_mode", Text()));

        // The status const "committed" means only committed edits match this schema; replayed
        // still lets a repeated operation match.
        var result = Object(
            ("operation_id", Text()),
            ("status", new JsonObject { ["const"] = "committed" }),
            ("replayed", Bool()),
            ("body_ref", Ref("ref")),
            ("feature_id", Nullable(Text())),
            ("variable_id", Text()),
            ("previous_expression", Text()),
            ("expression", Text()),
            ("value", Number()),
            ("value_unit", Text()),
            ("volume", Number()),
            ("undo_history", Text()));
        result["properties"]!["parameter_changes"] = Array(Object(
            ("variable_id", Text()),
            ("feature_id", Nullable(Text())),
            ("previous_expression", Text()),
            ("expression", Text()),
            ("previous_value", Number()),
            ("value", Number())));
        // These paths rely on Array placing the element schema under "items" and Object placing
        // fields under "properties"; if either layout changes, the null-forgiving indexers throw
        // NullReferenceException here.
        result["properties"]!["parameter_changes"]!["items"]!["properties"]!["value_unit"] = Text();
        result["properties"]!["parameter_changes"]!["items"]!["properties"]!["body_ref"] = Ref("ref");
        result["properties"]!["parameter_changes"]!["items"]!["properties"]!["native_control_effect"] =
            Object(
                ("native_value_category", Integer()),
                ("native_extent", Integer()),
                ("value_unit", Text()),
                ("shape_changes", Array(Object(
                    ("field", Text()),
                    ("previous_value", Number()),
                    ("value", Number())))),
                ("scope", Text()));
        result["properties"]!["rebuilt_bodies"] = Array(Ref("ref"));
        result["properties"]!["model_healthy"] = model_healthy;
        // Only the current reading is nullable, so a dimension that could not be read after the
        // edit keeps its previous reading and can report unavailable_code.
        result["properties"]!["observed_dimensions"] = Array(Object(
            ("dimension_handle", Text()),
            ("association_status", new JsonObject
            {
                ["enum"] = new JsonArray(
                    "same_stored_anchors",
                    "stored_anchors_changed",
                    "unavailable"),
            }),
            ("previous", DimensionReading()),
            ("current", Nullable(DimensionReading())),
            ("unavailable_code", Nullable(Text()))));
        result["properties"]!["downstream_values_changed"] = new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "Whether any verified downstream parameter value changed outside the "
                + "native value comparison tolerance. Excludes the edited variable. Omitted when "
                + "this verification is unavailable.",
        };
        // Both maps get the same three owner fields. The JsonObject and Text() calls run again on
        // each pass, so the two maps never share a node.
        foreach (var properties in new[]
        {
            result["properties"]!.AsObject(),
            result["properties"]!["parameter_changes"]!["items"]!["properties"]!.AsObject(),
        })
        {
            properties["owner_kind"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("feature", "sketch_dimension", "user"),
            };
            properties["sketch_id"] = Text();
            properties["constraint_id"] = Text();
        }
        // Any later edits to the returned tree affect only this call's copy.
        return result;
    }
}

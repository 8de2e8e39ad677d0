/*
 * Builds JSON Schema documents as System.Text.Json JsonObject trees that describe the structured
 * results tools return. CreateData and StructureData assemble whole result objects from the small
 * helpers here (Text, Bool, Ref, Nullable, Array, Object) and from fragments supplied by other
 * schema classes. Object makes every field it is given required and rejects unknown keys.
 * Properties attached later through schema["properties"] are not added to "required", so they are
 * optional. Each helper returns a new node on every call, because a JsonNode can belong to only
 * one parent and reusing one instance in two places would throw.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ModelContextProtocol.Protocol;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

/// <summary>
/// Explicit output schemas for structured-result tools.
/// </summary>
static partial class OutputSchemas
{
    private static JsonObject CreateData()
    {
        // The five fields passed here are required. The "const" on status means only the literal
        // string "committed" validates.
        var schema = Object(
            ("operation_id", Text()),
            ("status", new JsonObject { ["type"] = "string", ["const"] = "committed" }),
            ("replayed", Bool()),
            ("created", Array(Ref("ref"))),
            ("undo_history", Text())
        );
        // Added after Object returns, so polyline_fits is optional while still covered by
        // additionalProperties false.
        schema["properties"]!["polyline_fits"] = Array(SmoothPolylineSchema409.FitResult());
        schema["properties"]!["model_sketch_creation"] = Array(Object(
            ("body_ref", Ref("ref")),
            ("body_mc_id", Text()),
            ("sketch_id", Text()),
            ("profile_id", Text()),
            ("feature_id", Text()),
            ("last_item_id", Text()),
            ("native_objects", NativeSketchSchema385.Created()),
            ("constraint_changes", NativeSketchSchema385.Changes()),
            ("distance_variable_id", Nullable(Text()))
        ));
        // The path works because Array stores the element schema under "items". mobility_plan
        // becomes an optional key on each sketch-creation entry, alongside its required fields.
        schema["properties"]!["model_sketch_creation"]!["items"]!["properties"]!["mobility_plan"] =
            Mobility();
        return schema;
    }

    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Number() => new() { ["type"] = "number" };
    private static JsonObject Integer() => new() { ["type"] = "integer" };
    /// <summary>
    /// For example, Ref("body_name_group") yields "#/$defs/body_name_group", so the enclosing
    /// schema must define that entry under $defs.
    /// </summary>
    private static JsonObject Ref(string name) => new() { ["$ref"] = $"#/$defs/{name}" };
    private static JsonObject Ref() => Ref("ref");
    /// <summary>
    /// Nullable(Text()) accepts "abc" or null. A key built this way inside Object stays required,
    /// so the key must be present even when its value is null.
    /// </summary>
    private static JsonObject Nullable(JsonObject schema) => new()
    {
        ["anyOf"] = new JsonArray(schema, new JsonObject { ["type"] = "null" })
    };
    private static JsonObject Array(JsonObject schema) => new()
    {
        ["type"] = "array",
        ["items"] = schema
    };

    /// <summary>
    /// Writes directly into an existing properties node and never touches "required", so every key
    /// set here is optional. With committed false, the source enum has four values, is nullable,
    /// and body_name_group_ambiguous is added. With committed true, the enum drops
    /// ambiguous_dwg_group and null is not allowed. Keys that already exist are overwritten.
    /// </summary>
    private static void AddBodyNameProvenance(JsonNode properties, bool committed = false)
    {
        var values = new JsonArray(
            "native_part_name",
            "native_tree",
            "dwg_group_description");
        if (!committed)
        {
            values.Add("ambiguous_dwg_group");
        }
        var source = new JsonObject { ["type"] = "string", ["enum"] = values };
        properties["body_name_source"] = committed ? source : Nullable(source);
        properties["part_name"] = Nullable(Text());
        properties["native_tree_name"] = Nullable(Text());
        properties["body_name_group"] = Nullable(Ref("body_name_group"));
        if (!committed) properties["body_name_group_ambiguous"] = Bool();
    }
    /// <summary>
    /// A fixed-length number array. The default gives [x, y, z], and Point(2) accepts exactly two
    /// numbers.
    /// </summary>
    private static JsonObject Point(int dimensions = 3) => new()
    {
        ["type"] = "array",
        ["minItems"] = dimensions,
        ["maxItems"] = dimensions,
        ["items"] = Number()
    };

    /// <summary>
    /// Each tuple both defines a property and marks it required. With no fields, the result accepts
    /// only an empty object, because additionalProperties is false.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var field in fields)
        {
            properties[field.Name] = field.Schema;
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

    /// <summary>
    /// No properties or additionalProperties limits, so any JSON object validates.
    /// </summary>
    private static JsonObject AnyObject() => new() { ["type"] = "object" };

    /// <summary>
    /// area and normal must be present. The boolean geometry and its unavailable reason are
    /// optional, and either may be null.
    /// </summary>
    private static JsonObject RegionWithOptionalBooleanGeometry()
    {
        var schema = Object(
            ("area", Number()),
            ("normal", Point())
        );
        schema["properties"]!["boolean_geometry"] = Nullable(RegionBooleanSchema.Read());
        schema["properties"]!["boolean_geometry_unavailable_reason"] = Nullable(Text());
        return schema;
    }

    /// <summary>
    /// The nine base fields are required, and units must carry both name and value. view, its
    /// unavailable reason and render_camera are optional and nullable.
    /// </summary>
    private static JsonObject DocumentWithOptionalView()
    {
        var baseDocument = Object(
            ("document_id", Text()),
            ("name", Text()),
            ("path", Nullable(Text())),
            ("is_named", Bool()),
            ("is_read_only", Bool()),
            ("units", Object(("name", Text()), ("value", Integer()))),
            ("active_space", Text()),
            ("revision", Text()),
            ("fingerprint_guid", Text())
        );
        baseDocument["properties"]!["view"] = Nullable(CameraViewData());
        baseDocument["properties"]!["view_unavailable_reason"] = Nullable(Text());
        baseDocument["properties"]!["render_camera"] = Nullable(CameraRendererData());
        return baseDocument;
    }

    /// <summary>
    /// The caller supplies the element schema for the required "changes" array, so one result shell
    /// serves several kinds of change. Each list added afterwards is optional, and each external
    /// builder receives its own new Ref node.
    /// </summary>
    private static JsonObject StructureData(JsonObject change)
    {
        var schema = Object(
            ("operation_id", Text()),
            ("status", new JsonObject { ["type"] = "string", ["const"] = "committed" }),
            ("replayed", Bool()),
            ("changes", Array(change)),
            ("undo_history", Text())
        );
        schema["properties"]!["group_changes"] = Array(Object(
            ("operation_index", Integer()),
            ("operation", Text()),
            ("group_ref", Ref("ref")),
            ("name", Text()),
            ("member_handles", Array(Text())),
            ("group_token", Nullable(Text())),
            ("dissolved", Bool())
        ));
        schema["properties"]!["viewport_lifecycle_results"] = Array(ViewportLifecycleSchema.Output());
        schema["properties"]!["viewport_clipping_changes"] = Array(ViewportClippingSchema.Change(Ref("ref")));
        schema["properties"]!["table_style_changes"] = Array(TableStyleSchema337.ChangeOutput());
        schema["properties"]!["drawing_view_lifecycle_changes"] = Array(Object(
            ("operation_index", Integer()),
            ("view_ref", Ref("ref")),
            ("view_token", Text()),
            ("source_refs", Array(Ref("ref"))),
            ("top_source_ids", Array(Text())),
            ("parent_view_id", Nullable(Text())),
            ("root_view_id", Nullable(Text())),
            ("child_view_ids", Array(Text()))
        ));
        schema["properties"]!["section_cut_changes"] = Array(SectionCutSchema351.Change(Ref("ref")));
        schema["properties"]!["drawing_view_creation_results"] = Array(PaperDrawingViewsSchema.Creation(Ref("ref")));
        // Every field of a block-library result is required, including the three collections.
        var blockLibrary = Object(
            ("source_path", Text()),
            ("source_sha256", Text()),
            ("source_base_point", Point()),
            ("target_base_point", Point()),
            ("source_root_count", Integer()),
            // The complete rename bookkeeping is always present; an empty import
            // therefore has auditable empty collections rather than absent keys,
            // and scalar diagnostics retain the native value's recorded type.
            ("renamed_symbols", Array(Object(
                ("source_handle", Text()),
                ("source_name", Text()),
                ("target_ref", Ref("ref")),
                ("target_name", Text())
            ))),
            ("retained_attribute_definitions", Array(Ref("ref"))),
            ("referring_insertions", Array(Ref("ref")))
        );
        // Attached after Object, so native_creation_times is an optional key of each block-library
        // result. Inside a raw record, "value" may be either a string or an integer.
        blockLibrary["properties"]!["native_creation_times"] = Array(Object(
            ("source_handle", Text()),
            ("target_ref", Ref("ref")),
            ("owner_ref", Ref("ref")),
            ("registered_application_ref", Ref("ref")),
            ("native_value_hex16", Text()),
            ("raw_records", Array(Object(
                ("code", Integer()),
                ("value", new JsonObject { ["anyOf"] = new JsonArray(
                    Text(),
                    Integer()
                ) })
            ))),
            ("source_application_absent", Bool()),
            ("corroboration", Text())
        ));
        // block_library_results is optional on the structure result, like the other lists attached
        // above.
        schema["properties"]!["block_library_results"] = Array(blockLibrary);
        return schema;
    }
}

/*
 * Builds JSON Schema documents as `System.Text.Json.Nodes` trees for multileader style tools. It
 * produces one request schema per operation name in `MLeaderStyleValidation337.Operations`, a
 * readback schema for a stored style, and a schema for a leader's effective settings. Small
 * private factories return a fresh fragment on every call. `O` puts the fragments together into
 * closed object schemas that require every listed field. Fresh objects matter because a `JsonNode`
 * can belong to only one parent, so a shared fragment could not be attached twice. Create and edit
 * requests differ in their top-level identity fields and in whether an empty `properties` object
 * is allowed.
 */
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
namespace NanoCAD.McpServer;

internal static class MLeaderStyleSchema337
{
    /// <summary>
    /// Each call returns a new object, so the same kind of fragment can be placed under several
    /// parents without sharing a node.
    /// </summary>
    private static JsonObject S() => new() { ["type"] = "string" };
    private static JsonObject B() => new() { ["type"] = "boolean" };
    private static JsonObject N() => new() { ["type"] = "number" };
    /// <summary>
    /// Each string becomes a `JsonValue` node, cast so that the `JsonArray` params constructor
    /// receives nodes. The enum keeps the order of the given array.
    /// </summary>
    private static JsonObject Enum(string[] values) => new() { ["type"] = "string", ["enum"] = new JsonArray(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()) };
    private static JsonObject I() => new() { ["type"] = "integer" };
    /// <summary>
    /// Handle strings are 1 to 16 hex digits in either case: "1a2F" matches, but an empty string or
    /// 17 digits does not.
    /// </summary>
    private static JsonObject H() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// Builds a closed object schema (`additionalProperties` false) in which every listed field is
    /// required. If a name repeats, the later schema replaces the earlier one under `properties`.
    /// </summary>
    private static JsonObject O(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        foreach (var field in fields)
        {
            properties[field.Name] = field.Schema;
        }

        return new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = new JsonArray(fields.Select(field => (JsonNode?)JsonValue.Create(field.Name)).ToArray()),
        };
    }

    /// <summary>
    /// Accepts either the given schema or JSON null. The passed object becomes a child of the
    /// `anyOf` array, so it must not already have a parent.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new()
    {
        ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" }),
    };

    /// <summary>
    /// Array schema with no length limits; only the item schema is checked.
    /// </summary>
    private static JsonObject A(JsonObject value) => new()
    {
        ["type"] = "array",
        ["items"] = value,
    };

    /// <summary>
    /// Lazy projection: each enumeration builds new schema objects, one per operation name, in the
    /// order the validation list gives.
    /// </summary>
    internal static IEnumerable<JsonObject> Operations() => MLeaderStyleValidation337.Operations.Select(
        operation =>
        {
            // Only the exact name "create_mleader_style" gets the creation shape; every other
            // operation name gets the in-place edit shape.
            bool creationContract = operation == "create_mleader_style";
            // `O` is reused to build the closed field list, and its `required` list is removed
            // below, so `properties` stays closed but sparse.
            var propertiesSchema = O(
                ("text_style_handle", H()),
                ("text_height", Length(true)),
                ("arrow_size", Length(false)),
                ("landing_gap", Length(false)),
                ("dogleg_length", Length(false)),
                ("enable_landing", B()),
                ("enable_dogleg", B()),
                ("scale", Length(true)),
                ("leader_linetype_handle", H()),
                ("leader_lineweight_hundredth_mm", new()
                {
                    ["type"] = "integer",
                    ["enum"] = new JsonArray(ModifyValidation.Lineweights.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
                }),
                ("leader_color_aci", AciSchema()),
                ("leader_color_rgb", RgbSchema()),
                ("text_color_aci", AciSchema()),
                ("text_color_rgb", RgbSchema()),
                ("enable_frame_text", B()),
                ("text_alignment", Enum(MLeaderStyleValidation337.TextAlignments)),
                ("text_attachment_type", Enum(MLeaderStyleValidation337.HorizontalAttachments)),
                ("text_angle_type", Enum(MLeaderStyleValidation337.TextAngles)),
                ("text_attachment_left", Enum(MLeaderStyleValidation337.HorizontalAttachments)),
                ("text_attachment_right", Enum(MLeaderStyleValidation337.HorizontalAttachments)));
            // With `required` gone, every style field is optional and only the fields a request
            // sends are changed.
            propertiesSchema.Remove("required");
            // An edit must change at least one field. A create may send `{}` and clone the base
            // style's settings unchanged.
            if (!creationContract)
            {
                propertiesSchema["minProperties"] = 1;
            }

            // Each `not`/`required` clause rejects an object that contains both named fields. For
            // example, `{"leader_color_aci":7,"leader_color_rgb":[255,0,0]}` fails the first
            // clause, while either field alone passes. `text_attachment_type` cannot be sent with
            // either side field, but `text_attachment_left` and `text_attachment_right` may be
            // sent together.
            propertiesSchema["allOf"] = new JsonArray(
                new JsonObject
                {
                    ["not"] = new JsonObject
                    {
                        ["required"] = new JsonArray((JsonNode?)"leader_color_aci", "leader_color_rgb"),
                    },
                },
                new JsonObject
                {
                    ["not"] = new JsonObject
                    {
                        ["required"] = new JsonArray((JsonNode?)"text_color_aci", "text_color_rgb"),
                    },
                },
                new JsonObject
                {
                    ["not"] = new JsonObject
                    {
                        ["required"] = new JsonArray((JsonNode?)"text_attachment_type", "text_attachment_left"),
                    },
                },
                new JsonObject
                {
                    ["not"] = new JsonObject
                    {
                        ["required"] = new JsonArray((JsonNode?)"text_attachment_type", "text_attachment_right"),
                    },
                });
            propertiesSchema["description"] = "Sparse stored defaults; omitted fields and content/arrow symbol/unselected attachment flags remain. Frame and native left/center/right text alignment are sparse defaults. text_angle_type selects the native InsertAngle/HorizontalAngle/AlwaysRightReadingAngle mode, not a numeric rotation. text_attachment_left/right independently set actual horizontal LeftLeader/RightLeader defaults; text_attachment_type sets both and cannot combine with side fields. The actual attachment direction is retained; side requests require horizontal direction. Lengths are native stored drawing-unit values, scale is dimensionless; no implicit conversion. Local text-style/linetype handles come from get_structure. Native ACI0 ByBlock/256 ByLayer or exclusive true RGB; lineweight is hundredths of a millimeter with native inheritance.";
            // The style token must be exactly 64 uppercase hex characters; lowercase digits are
            // rejected here, unlike in handles.
            var token = S();
            token["pattern"] = "^[0-9A-F]{64}$";
            token["description"] = "Fresh complete get_structure mleader_styles properties.editing.style_token for the base/selected style.";
            // The same name object serves as `name` for create or `expected_name` for edit. Only
            // one branch runs per operation, so it gets a single parent.
            var name = S();
            name["minLength"] = 1;
            name["maxLength"] = 255;
            // The `const` pins `operation` to this schema's own name. Because `O` makes all five
            // top-level fields required, a create needs a base handle and token, and an edit needs
            // a handle, the expected name and a token.
            var properties = creationContract
                ? O(("operation", new() { ["type"] = "string", ["const"] = operation }),
                    ("name", name), ("base_style_handle", H()), ("base_style_token", token), ("properties", propertiesSchema))
                : O(("operation", new() { ["type"] = "string", ["const"] = operation }),
                    ("handle", H()), ("expected_name", name), ("style_token", token), ("properties", propertiesSchema));
            // The description is set after `O` builds the object, so it sits beside `type` and
            // `properties` rather than being treated as a field.
            properties["description"] =
                "One native ordinary local non-annotative MText-content MLeaderStyle per request. "
                + (creationContract
                    ? "Create a reusable native style from a checked detached clone of an existing base, without overwriting it or selecting a new current style. Base-owned extension dictionaries require their cloning adapter. Base consumers are not edited: copy verifies their actual local identities/style links/properties/readable owned metadata without requiring field/context/content edit eligibility. Opaque native field/context internals are not claimed observed."
                    : "Edit the existing style defaults in place; existing native leaders keep their style links/content/owners and per-entity overrides. Inherited rendering may legitimately reflow; no coordinate reconstruction or override reset.")
                + " Default template raw content and unselected stored settings remain; explicitly requested angle/alignment/side attachments may change their native derived direction/attachment and used text presentation, with actual before/after observations and rendered review; Field-bearing styles/templates and foreign persistent dependencies need their owning adapter. Changed inherited fonts are checked against visible engineering text where native provenance permits; inline/unknown override/font coverage is reported, not claimed complete. Current document defaults remain. Native rollback/Undo is not guaranteed; inspect the actual useful rendered result after the group.";
            return properties;
        });

    /// <summary>
    /// Readback schema for one stored style. Nested objects come from `O`, so they are closed and
    /// list every field as required. Only the top-level `required` list is narrowed below.
    /// </summary>
    internal static JsonObject ReadProperties()
    {
        // Color readback gives the method as a string with nullable ACI and RGB parts. Unlike the
        // request schemas, it sets no ranges or length on them.
        static JsonObject Color() => O(
            ("method", S()),
            ("aci", Nullable(I())),
            ("rgb", Nullable(A(I()))));
        // Stored lengths and scale are plain numbers here, with no positivity limits as in request
        // `Length`. Handles that may be absent are nullable.
        var style = O(
            ("text_style_handle", Nullable(H())),
            ("text_height", N()),
            ("arrow_size", N()),
            ("landing_gap", N()),
            ("dogleg_length", N()),
            ("enable_landing", B()),
            ("enable_dogleg", B()),
            ("scale", N()),
            ("leader_linetype_handle", Nullable(H())),
            ("leader_lineweight_hundredth_mm", I()),
            ("leader_color", Color()),
            ("text_color", Color()),
            ("arrow_symbol_handle", Nullable(H())),
            ("content_type", S()),
            ("annotative", S()),
            ("leader_line_type", S()),
            ("text_alignment", S()),
            ("text_angle_type", S()),
            ("text_attachment_direction", S()),
            ("text_attachment_type", S()),
            ("text_attachment_left", S()),
            ("text_attachment_right", S()),
            ("enable_frame_text", B()),
            ("default_mtext", Nullable(O(
                ("has_fields", B()),
                ("column_type", S()),
                ("content_utf8_bytes", I())))));
        // `editing` holds only the 64-character uppercase hex token, with the same pattern a
        // request must echo back.
        var result = O(
            ("native_type", new() { ["type"] = "string", ["const"] = "MLeaderStyle" }),
            ("is_local", B()),
            ("can_reference", B()),
            ("is_current", B()),
            ("settings", style),
            ("editing", O(("style_token", new()
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-F]{64}$",
            }))),
            ("editing_unavailable_reason", S()),
            ("lifecycle", NativeStyleLifecycleSchema352.Read()),
            ("creation_candidate", B()));
        // Replaces the all-fields `required` list from `O`, so a readback may omit `settings`,
        // `editing`, `lifecycle` and the rest. For example, it can report
        // `editing_unavailable_reason` without an `editing` object.
        result["required"] = new JsonArray((JsonNode?)"native_type", "is_local", "can_reference", "is_current");
        result["description"] = "Additive native stored-default readback and fresh complete editing token. creation_candidate is available only after the local complete source-scope checks; true also requires no base-owned extension dictionary, while false does not prevent supported in-place style edits. It is a preflight scope candidate, not a guarantee of clone/runtime success. Optional unavailable metadata does not make a reusable style unreadable. Settings preserve raw native units; effective leader overrides are separate and no complete mask getter is implied.";
        return result;
    }

    /// <summary>
    /// Schema for a leader's resolved settings. It keeps `O`'s full `required` list, so every
    /// field, including the style reference triple, must be present.
    /// </summary>
    internal static JsonObject LeaderReadSchema()
    {
        // A separate local copy of `Color`, so each call returns new color objects for the two
        // color fields.
        static JsonObject Color() => O(
            ("method", S()),
            ("aci", Nullable(I())),
            ("rgb", Nullable(A(I()))));
        var effective = O(
            ("text_style_handle", Nullable(H())),
            ("text_height", N()),
            ("arrow_size", N()),
            ("landing_gap", N()),
            ("dogleg_length", N()),
            ("enable_landing", B()),
            ("enable_dogleg", B()),
            ("scale", N()),
            ("leader_linetype_handle", Nullable(H())),
            ("leader_lineweight_hundredth_mm", I()),
            ("leader_color", Color()),
            ("text_color", Color()),
            ("enable_frame_text", B()),
            ("text_alignment", S()),
            ("text_angle_type", S()),
            ("text_attachment_direction", S()),
            ("text_attachment_type", S()),
            ("text_attachment_left", S()),
            ("text_attachment_right", S()));
        // `complete_override_mask_available` is fixed to false by `const`, so any readback that
        // claims true fails validation.
        return O(
            ("style_ref", O(
                ("bridge_instance_id", S()),
                ("document_id", S()),
                ("handle", H()))),
            ("effective_settings", effective),
            ("complete_override_mask_available", new() { ["type"] = "boolean", ["const"] = false }));
    }

    /// <summary>
    /// Strict mode uses `exclusiveMinimum`: with `positive` true, 0 is rejected and 0.5 accepted;
    /// with false, 0 is accepted. Text height and scale use the strict form, while arrow size,
    /// landing gap and dogleg length use the non-strict form.
    /// </summary>
    internal static JsonObject Length(bool positive)
    {
        var value = new JsonObject { ["type"] = "number" };
        value[positive ? "exclusiveMinimum" : "minimum"] = 0;
        return value;
    }

    /// <summary>
    /// ACI values from 0 to 256 inclusive; the property descriptions map 0 to ByBlock and 256 to
    /// ByLayer.
    /// </summary>
    internal static JsonObject AciSchema()
        => new() { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 256 };

    /// <summary>
    /// RGB must be exactly three integers, each from 0 to 255, such as `[255,128,0]`; two or four
    /// items fail.
    /// </summary>
    internal static JsonObject RgbSchema()
        => new()
        {
            ["type"] = "array",
            ["minItems"] = 3,
            ["maxItems"] = 3,
            ["items"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 255 },
        };
}

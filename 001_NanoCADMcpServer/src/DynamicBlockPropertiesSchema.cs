/*
 * Builds JSON Schema documents as System.Text.Json node trees. One schema is for a request that
 * sets a single dynamic block property; the others describe the inventory and change receipts for
 * such properties. Operation builds the request schema by itself. Inventory and Change take a
 * caller-supplied reference schema and clone it into every slot that names a native object, and
 * Change embeds a full Inventory. Small private helpers build each node fresh per call, because a
 * JsonNode can belong to only one parent. ObservedValue and RequestedValue share one type-tag list
 * whose first six entries are the settable value types.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Every method builds and returns a new tree, so a caller may mutate or attach one result without
/// changing what later calls return.
/// </summary>
internal static class DynamicBlockPropertiesSchema
{
    /// <summary>
    /// The returned object sets additionalProperties to false, so a request with any member beyond
    /// the six listed ones is rejected. Inside this method the local Point below hides the
    /// class-level Point, so point values in the request schema carry no description.
    /// </summary>
    internal static JsonObject Operation()
    {
        // Wraps one setter type as a closed {type, value} object whose type is pinned by const.
        // For example, Value("int16", ...) matches only objects whose type is exactly "int16" and
        // whose value satisfies the given range.
        static JsonObject Value(string type, JsonObject schema)
        {
            var value = new JsonObject { ["type"] = "object", ["additionalProperties"] = false };
            value["properties"] = new JsonObject
            {
                ["type"] = new JsonObject { ["type"] = "string", ["const"] = type },
                ["value"] = schema
            };
            value["required"] = new JsonArray("type", "value");
            return value;
        }

        // Builds a fixed-length numeric array: Point(2) admits exactly two numbers, so a
        // three-element array fails the point2d branch.
        static JsonObject Point(int count) => new()
        {
            ["type"] = "array",
            ["minItems"] = count,
            ["maxItems"] = count,
            ["items"] = new JsonObject { ["type"] = "number" }
        };

        var schema = new JsonObject { ["type"] = "object", ["additionalProperties"] = false };
        var properties = new JsonObject
        {
            ["operation"] = new JsonObject { ["type"] = "string", ["const"] = "set_dynamic_block_property" }
        };
        // Exactly one handle per request, and each handle is 1 to 16 hexadecimal digits in either
        // letter case.
        properties["handles"] = new JsonObject
        {
            ["type"] = "array",
            ["minItems"] = 1,
            ["maxItems"] = 1,
            ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = @"^[0-9A-Fa-f]{1,16}$" }
        };
        // Uses the same 64-hex-digit pattern as properties_token in Inventory, so a token copied
        // whole from an inventory receipt passes here.
        properties["expected_properties_token"] = new JsonObject
        {
            ["type"] = "string",
            ["pattern"] = @"^[0-9A-Fa-f]{64}$"
        };
        // Bounded to the non-negative range of a C# int, 0 to 2147483647.
        properties["property_index"] = new JsonObject
        {
            ["type"] = "integer",
            ["minimum"] = 0,
            ["maximum"] = int.MaxValue
        };
        // No pattern or length limit is set, so an empty name still passes the schema.
        properties["property_name"] = new JsonObject { ["type"] = "string" };
        // The outer properties only loosely describe the two members; the oneOf branches do the
        // real check. Each branch pins a different type constant, so at most one can match, and
        // oneOf then requires exactly one. Example: {"type":"int16","value":40000} exceeds the
        // int16 maximum of 32767 and fails every other branch's constant, so it is rejected.
        // Likewise {"type":"point3d","value":[1,2]} fails the three-item length.
        properties["value"] = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["type"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] =
                        new JsonArray("double", "int16", "int32", "string", "point2d", "point3d")
                },
                ["value"] = new JsonObject
                {
                    ["type"] = new JsonArray("number", "string", "array"),
                    ["minItems"] = 2,
                    ["maxItems"] = 3,
                    ["items"] = new JsonObject { ["type"] = "number" }
                }
            },
            ["required"] = new JsonArray("type", "value"),
            ["oneOf"] = new JsonArray(
                Value("double", new JsonObject { ["type"] = "number" }),
                Value("int16", new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = short.MinValue,
                    ["maximum"] = short.MaxValue
                }),
                Value("int32", new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = int.MinValue,
                    ["maximum"] = int.MaxValue
                }),
                Value("string", new JsonObject { ["type"] = "string" }),
                Value("point2d", Point(2)),
                Value("point3d", Point(3)))
        };

        schema["properties"] = properties;
        // Index, name and token are all mandatory together, so a request cannot address a property
        // by its name alone.
        schema["required"] =
            new JsonArray("operation", "handles", "expected_properties_token",
                "property_index", "property_name", "value");
        schema["description"] =
            "Set one observed editable native property of an existing local dynamic BlockReference in the active Model or ordinary paper space. Read geometry.dynamic_properties first and copy its complete token, current zero-based property_index and exact property_name. The index selects only that current collection snapshot; it is not persistent identity and duplicate names are never resolved by name alone. Use the observed native CLR value type and exact native allowed values when supplied. UnitsType is a native category; numeric values and parameter points keep their native units and frame without conversion. An empty allowed-values list does not prove an unrestricted range. ReadOnly properties are never set. The native evaluator owns dependent property values, visibility state and the actual anonymous representation; receipts report before/after collection snapshots and fresh inventory without inventing dependency edges or property correspondence after regeneration. Preserve the root identity/placement and owned attribute identity/text/format. This does not author or convert dynamic definitions, rebuild geometry by coordinates or synchronize attributes. One property per request avoids invalid collection wrappers after native evaluation. validate_only checks current ownership, token, type, readOnly and enumerated values without calling the setter; resulting geometry is not predicted. Undo/rollback is not guaranteed; an unknown result requires inspection before another write.";
        return schema;
    }

    /// <summary>
    /// These leaf helpers return a new node on every call. Their results can therefore be placed
    /// under several parents without tripping JsonNode's single-parent rule, which throws on reuse.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Number() => new() { ["type"] = "number" };
    private static JsonObject Integer() => new() { ["type"] = "integer" };
    private static JsonObject Flag() => new() { ["type"] = "boolean" };
    private static JsonObject Constant(string value) => new() { ["type"] = "string", ["const"] = value };
    /// <summary>
    /// Accepts either the given schema or JSON null through anyOf. The argument becomes a child
    /// here, so it must not already have a parent.
    /// </summary>
    private static JsonObject Nullable(JsonObject value) => new()
    {
        ["anyOf"] = new JsonArray(value, new JsonObject { ["type"] = "null" })
    };

    /// <summary>
    /// No length bounds are set, so an empty array is valid wherever this helper is used.
    /// </summary>
    private static JsonObject Array(JsonObject item) =>
        new() { ["type"] = "array", ["items"] = item };

    /// <summary>
    /// Produces a closed object schema in which every listed field is required. A repeated name
    /// would overwrite the earlier schema yet appear twice in required, so the field names passed
    /// in should be distinct.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Value)[] fields)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, value) in fields)
        {
            properties[name] = value;
            required.Add(name);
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
    /// Unlike the local Point in Operation, this one carries a description, which is attached to
    /// every point value in the receipt schemas.
    /// </summary>
    private static JsonObject Point(int dimensions) => new()
    {
        ["type"] = "array",
        ["minItems"] = dimensions,
        ["maxItems"] = dimensions,
        ["items"] = Number(),
        ["description"] =
            "Actual native parameter coordinates in the native frame; no WCS, sheet or unit conversion is implied."
    };

    /// <summary>
    /// The three shapes are not told apart by is_null alone: the observed and error shapes both
    /// have is_null false. They differ in which members they require, and additionalProperties
    /// false stops one from matching the other. Example:
    /// {"is_null":false,"observation_error":"x","database_scope":"unavailable"} lacks is_valid and
    /// raw_id_token, so only the error branch matches.
    /// </summary>
    private static JsonObject NativeObjectIdentity()
    {
        var none = Object(
            ("is_null", new JsonObject { ["const"] = true }),
            ("database_scope", Constant("none")));
        // handle may be null, while raw_id_token must be exactly 16 hex digits. database_scope
        // admits "unavailable" here too, but the differing required members keep this branch
        // separate from the error branch.
        var value = Object(
            ("is_null", new JsonObject { ["const"] = false }),
            ("is_valid", Flag()),
            ("handle", Nullable(new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = @"^[0-9A-Fa-f]{1,16}$"
            })),
            ("raw_id_token", new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = @"^[0-9A-Fa-f]{16}$"
            }),
            ("is_erased", Nullable(Flag())),
            ("is_effectively_erased", Nullable(Flag())),
            ("database_scope", new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("unavailable", "current_document", "foreign_database")
            }),
            ("identity_scope", Constant(
                "current_native_ObjectId; no_foreign_EntityRef_or_persistent_alias")));
        var observationError = Object(
            ("is_null", new JsonObject { ["const"] = false }),
            ("observation_error", Text()),
            ("database_scope", Constant("unavailable")));
        return new JsonObject
        {
            ["oneOf"] = new JsonArray(none, value, observationError),
            ["description"] =
                "Raw actual native ObjectId observation. Handle and runtime token do not create an EntityRef for a foreign database or a persistent identity alias. Null, fully observed and observation-error states remain distinct."
        };
    }

    /// <summary>
    /// Builds a closed {type, value} pair with type pinned to a constant, the same shape as
    /// Operation's local Value but built through Object.
    /// </summary>
    private static JsonObject TypedOutputValue(string type, JsonObject value) => Object(
        ("type", Constant(type)),
        ("value", value));

    private static JsonObject ObservedValue()
    {
        var schema = new JsonObject { ["type"] = "object", ["additionalProperties"] = false };
        var properties = new JsonObject();
        // The order of this enum mirrors the oneOf list below entry by entry, and RequestedValue
        // depends on that order. The six setter types come first and the three read-only tags come
        // last.
        properties["type"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(
                "double", "int16", "int32", "string", "point2d", "point3d",
                "object_id", "null", "unsupported")
        };
        properties["value"] = new JsonObject
        {
            ["type"] = new JsonArray("number", "string", "array", "object", "null")
        };
        schema["properties"] = properties;
        schema["required"] = new JsonArray("type", "value");
        // The null and unsupported branches both carry a JSON null value, so only the type tag
        // tells them apart.
        schema["oneOf"] = new JsonArray(
            TypedOutputValue("double", Number()),
            TypedOutputValue("int16", new JsonObject
            {
                ["type"] = "integer",
                ["minimum"] = short.MinValue,
                ["maximum"] = short.MaxValue
            }),
            TypedOutputValue("int32", new JsonObject
            {
                ["type"] = "integer",
                ["minimum"] = int.MinValue,
                ["maximum"] = int.MaxValue
            }),
            TypedOutputValue("string", Text()),
            TypedOutputValue("point2d", Point(2)),
            TypedOutputValue("point3d", Point(3)),
            TypedOutputValue("object_id", NativeObjectIdentity()),
            TypedOutputValue("null", new JsonObject { ["type"] = "null" }),
            TypedOutputValue("unsupported", new JsonObject { ["type"] = "null" }));
        schema["description"] =
            "Observed native CLR value with its exact type tag. object_id, null and unsupported are read-only observations, not setter types. Numeric values and points retain native units and frame without conversion.";
        return schema;
    }

    /// <summary>
    /// Derives the request-side value schema by trimming a fresh ObservedValue tree. Other
    /// ObservedValue results are left untouched.
    /// </summary>
    private static JsonObject RequestedValue()
    {
        var value = ObservedValue();
        // Despite its name, this variable holds the type-tag enum array, not the properties
        // object.
        var properties = value["properties"]!["type"]!["enum"]!.AsArray();
        var options = value["oneOf"]!.AsArray();
        // Walking backwards keeps the indices still to be removed stable across RemoveAt. With
        // nine entries it removes indices 8, 7 and 6 (unsupported, null, object_id) from both
        // arrays, leaving double through point3d. The value member still lists object and null as
        // JSON types, but no remaining oneOf branch accepts them.
        for (var i = options.Count - 1; i >= 6; --i)
        {
            options.RemoveAt(i);
            properties.RemoveAt(i);
        }

        value["description"] =
            "The requested value in one of the six admitted native setter types, with no numeric coercion or unit/frame conversion.";
        return value;
    }

    /// <summary>
    /// Describes one row of the property inventory. Every field is required, and unavailable_reason
    /// is the only member wrapped in Nullable.
    /// </summary>
    private static JsonObject PropertyInfo()
    {
        var editable = Flag();
        editable["description"] =
            "Observed native type, ReadOnly and value-completeness eligibility only. This is not write authorization: current owner, space/layer and dependency guards can still refuse a write.";
        // Each allowed value uses the full observed-value shape, so it may carry read-only tags
        // such as object_id.
        var allowed = Array(ObservedValue());
        allowed["description"] = "Actual native enumerated values. An empty list does not establish an unrestricted range.";

        return Object(
            ("index", new JsonObject { ["type"] = "integer", ["minimum"] = 0 }),
            ("name", Text()),
            ("description", Text()),
            ("native_type_code", new JsonObject
            {
                ["type"] = "integer",
                ["minimum"] = short.MinValue,
                ["maximum"] = short.MaxValue
            }),
            ("native_block_identity", TypedOutputValue("object_id", NativeObjectIdentity())),
            ("units_type", Integer()),
            ("units_type_name", Text()),
            ("value_native_type", Text()),
            ("value", ObservedValue()),
            ("allowed_values", allowed),
            ("read_only", Flag()),
            ("show", Flag()),
            ("visible_in_current_visibility_state", Flag()),
            ("editable", editable),
            ("unavailable_reason", Nullable(Text())));
    }

    /// <summary>
    /// The reference is cloned for every slot because one node cannot sit under several parents,
    /// and the reference passed in stays unattached here. Of the reference slots, only
    /// anonymous_representation_ref may be null. AsObject turns the cloned JsonNode back into the
    /// JsonObject that Nullable takes.
    /// </summary>
    internal static JsonObject Inventory(JsonObject reference)
    {
        // properties_token uses the same 64-hex-digit pattern that Operation demands of
        // expected_properties_token.
        var schema = Object(
            ("instance_ref", reference.DeepClone()),
            ("dynamic_definition_ref", reference.DeepClone()),
            ("representation_ref", reference.DeepClone()),
            ("anonymous_representation_ref", Nullable(reference.DeepClone().AsObject())),
            ("properties_token", new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = @"^[0-9A-Fa-f]{64}$"
            }),
            ("selector_scope", Text()),
            ("value_scope", Text()),
            ("properties", Array(PropertyInfo())),
            ("complete", Flag()),
            ("geometry_prediction_available", Flag()));
        schema["description"] =
            "Current native dynamic occurrence property snapshot, actual canonical definition and representation identities. Property indices select this collection snapshot only, never persistent parameter correspondence. Native units/frame remain unconverted; reading the collection does not predict evaluator geometry.";
        return schema;
    }

    /// <summary>
    /// Builds the change receipt schema. Each reference-shaped member gets its own clone, and the
    /// last member is a complete Inventory schema built from the same reference.
    /// </summary>
    internal static JsonObject Change(JsonObject reference)
    {
        // Unlike every other object here, this one allows additional properties and declares none,
        // so any JSON object passes as an attribute snapshot.
        static JsonObject AttributeState() => new()
        {
            ["type"] = "object",
            ["additionalProperties"] = true,
            ["description"] =
                "Actual opaque native attribute snapshot. Returned members preserve observed identity, text, formatting and native geometry without constructing replacement identities."
        };

        // Both previous_state and state are nullable. A slot present only before or only after
        // regeneration is recorded as null on the missing side.
        var propertyChange = Object(
            ("property_index", new JsonObject { ["type"] = "integer", ["minimum"] = 0 }),
            ("property_name", Text()),
            ("previous_state", Nullable(PropertyInfo())),
            ("state", Nullable(PropertyInfo())),
            ("requested", Flag()));
        propertyChange["description"] =
            "Before/after collection-slot observation. Null records an absent slot, not a fabricated parameter identity or dependency edge after native regeneration.";
        // Attribute before and after states are opaque objects, and neither may be null.
        var attributeChange = Object(
            ("attribute", reference.DeepClone()),
            ("previous_state", AttributeState()),
            ("state", AttributeState()));
        // requested_value admits only the six setter types, while native_value uses the full
        // observed set. The stored value can therefore report a tag such as unsupported that a
        // request could never send.
        return Object(
            ("operation_index", new JsonObject { ["type"] = "integer", ["minimum"] = 0 }),
            ("source", reference.DeepClone()),
            ("dynamic_definition", reference.DeepClone()),
            ("previous_representation", reference.DeepClone()),
            ("representation", reference.DeepClone()),
            ("property_index", new JsonObject { ["type"] = "integer", ["minimum"] = 0 }),
            ("property_name", Text()),
            ("requested_value", RequestedValue()),
            ("native_value", ObservedValue()),
            ("comparison_scope", Text()),
            ("property_changes", Array(propertyChange)),
            ("attribute_changes", Array(attributeChange)),
            ("previous_attribute_order", Array(reference.DeepClone().AsObject())),
            ("attribute_order", Array(reference.DeepClone().AsObject())),
            ("inventory", Inventory(reference)));
    }
}

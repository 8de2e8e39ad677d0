/*
 * Builds JSON Schema objects, as System.Text.Json nodes, that describe requests to create or edit
 * associative polar and path arrays, and the observation object returned about an existing array.
 * Small private factories produce typed leaf schemas. Operation combines them into one closed
 * object schema per operation, choosing fields and required names by its polar and create flags.
 * Creates and Edits each yield the polar variant and then the path variant. Observation builds the
 * read shape, in which every property is required and unobserved values are carried as null.
 * Nothing is cached, so each call builds new nodes.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class AssociativeArraySchema441
{
    /// <summary>
    /// Wraps the properties in a closed object schema. additionalProperties false rejects any key
    /// that is not listed, so every field an operation accepts must be added to fields before this
    /// is called. Each required name is converted to a JsonNode string, and the names are not
    /// checked against fields.
    /// </summary>
    private static JsonObject Object(JsonObject fields, params string[] required) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false, ["properties"] = fields,
        ["required"] = new JsonArray(required.Select(value => (JsonNode)value).ToArray())
    };
    /// <summary>
    /// With positive set, exclusiveMinimum 0 rejects zero and negatives, so 0.5 passes and 0 fails;
    /// otherwise any number is allowed.
    /// </summary>
    private static JsonObject Number(bool positive = false)
        => positive ? new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0 } : new() { ["type"] = "number" };
    /// <summary>
    /// Each factory returns a new node because a JsonNode can have only one parent; attaching one
    /// instance in two places throws InvalidOperationException.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject NullableText() => new() { ["type"] = new JsonArray("string", "null") };
    private static JsonObject Flag() => new() { ["type"] = "boolean" };
    private static JsonObject NullableFlag() => new() { ["type"] = new JsonArray("boolean", "null") };
    /// <summary>
    /// An integer from 1 up to int.MaxValue, so any accepted value fits a 32-bit signed int; zero
    /// or negative counts fail.
    /// </summary>
    private static JsonObject Count() => new() { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue };
    /// <summary>
    /// An entity handle is 1 to 16 hexadecimal digits in either case, which is at most 64 bits; an
    /// empty string or a 0x prefix fails the pattern.
    /// </summary>
    private static JsonObject Handle() => new()
    {
        ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
    };
    /// <summary>
    /// A fixed-length numeric array: minItems and maxItems both equal count, so Vector(3) accepts
    /// exactly three numbers.
    /// </summary>
    private static JsonObject Vector(int count = 3)
        => new() { ["type"] = "array", ["minItems"] = count, ["maxItems"] = count, ["items"] = Number() };
    /// <summary>
    /// A two-coordinate XY point whose coordinates are each bounded to plus or minus one million
    /// inclusive; a third coordinate or a value of 2e6 fails.
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2,
        ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e6, ["maximum"] = 1e6 }
    };

    /// <summary>
    /// The create flag picks between the create_ and set_ operation names, and between requiring
    /// base_point and count or requiring array_token. The polar flag picks the polar or path
    /// fields. For edits only operation, handles and array_token are required outright, and an
    /// anyOf list then demands at least one changeable parameter.
    /// </summary>
    private static JsonObject Operation(bool polar, bool create)
    {
        string operation = (create ? "create_associative_" : "set_associative_")
            + (polar ? "polar_array" : "path_array");
        // uniqueItems rejects the same handle listed twice, and at least one handle is always
        // needed.
        var handles = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true, ["items"] = Handle() };
        // An edit names one existing array, so its handle list is capped at one element, while
        // create accepts several sources.
        if (!create)
            handles["maxItems"] = 1;
        var fields = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = operation },
            ["handles"] = handles, ["count"] = Count()
        };
        // count is declared for every variant but becomes required only on create; on edit it is
        // one of the optional parameters.
        var required = new List<string> { "operation", "handles" };
        if (create)
        {
            fields["base_point"] = Point();
            required.Add("base_point");
            required.Add("count");
        }
        else
        {
            // Edit tokens are exactly 64 hex digits, the same pattern the observation schema gives
            // array_token, so a token read from an observation passes here.
            fields["array_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" };
            required.Add("array_token");
        }
        // variant collects the parameter names an edit may change; only the edit branch reads it,
        // to build anyOf.
        string[] variant;
        if (polar)
        {
            // The not-const-0 clause rejects a zero step while still allowing negative, clockwise
            // values.
            fields["angle_step_degrees"] = new JsonObject
            {
                ["type"] = "number",
                ["not"] = new JsonObject { ["const"] = 0 },
                ["description"] = "Signed native polar angular step in degrees, not total fill angle; negative is clockwise. "
                    + "count includes the seed. A full ring normally uses360/count; native validation decides "
                    + "non-distinct or invalid placements."
            };
            // rotate_items is declared for both create and edit; on edit it is listed in variant,
            // so it can be changed on its own.
            fields["rotate_items"] = Flag(); variant = ["count", "angle_step_degrees", "rotate_items"];
            // center, radius and start_angle_degrees exist only on polar create; because the
            // object is closed, an edit that supplies any of them is rejected rather than ignored.
            if (create)
            {
                fields["center"] = Point(); fields["radius"] = Number(true); fields["start_angle_degrees"] = Number();
                required.AddRange(["center", "radius", "start_angle_degrees", "angle_step_degrees", "rotate_items"]);
            }
        }
        else
        {
            // A positive spacing is required, so 0 or a negative distance fails validation.
            fields["item_spacing"] = Number(true); fields["align_items"] = Flag();
            fields["path_handle"] = Handle();
            variant = ["count", "item_spacing", "align_items", "path_handle"];
            // The description is set on the node Handle just created, so it does not appear on
            // other handle schemas.
            fields["path_handle"]["description"] = create
                ? "Actual live same-space native curve used as the requested path."
                : "Optional explicit live same-space target curve. Supplying it assigns native Path; omission never rebinds or "
                    + "repairs a missing identity. Read the desired actual curve and current array_token first. The target "
                    + "remains unchanged; this does not certify identity persistence after saving/reopening.";
            // On a path edit, path_handle stays optional but counts toward anyOf, so a request
            // carrying only path_handle satisfies the at-least-one rule.
            if (create) required.AddRange(["path_handle", "item_spacing", "align_items"]);
        }
        // The collection expression turns the list into the string array that Object expects.
        JsonObject schema = Object(fields, [.. required]);
        if (!create)
        {
            // Produces one anyOf branch per name in variant, each requiring only that name.
            // Example for a polar edit: a request with operation, handles, array_token and just
            // count matches the first branch. A request with none of count, angle_step_degrees or
            // rotate_items matches no branch and fails.
            schema["anyOf"] = new JsonArray(variant.Select(field => (JsonNode)new JsonObject
            {
                ["required"] = new JsonArray((JsonNode)field)
            }).ToArray());
        }
        // The description text is chosen by the same two flags: polar create, path create, or one
        // shared edit sentence with a polar or path middle part.
        schema["description"] = create
            ? polar
                ? "Create a retained native2D polar array from independent ordinary Model-space Line/Circle/Arc/Polyline/"
                    + "Ellipse/Spline source geometry. base_point is the explicit source-group anchor; item placement "
                    + "uses the WCSXY center, positive radius and start_angle_degrees, with count including the seed. "
                    + "rotate_items selects item rotation; angle_step_degrees is signed step, not fill. One row/level. "
                    + "Source geometry is acquired into native ownership; inspect actual returned source IDs and rendered item placement. "
                    + "Sole operation; native Undo/rollback is not guaranteed."
                : "Create a retained native2D path array from independent ordinary Model-space Line/Circle/Arc/Polyline/"
                    + "Ellipse/Spline sources and a separate live same-space curve path_handle. Creation verifies the "
                    + "requested current path identity and unchanged curve. "
                    + "base_point explicitly anchors the source group; Measure mode places "
                    + "count items with positive millimeter item_spacing along the path. align_items selects tangent "
                    + "alignment; direction follows the native path. One row/level. Sources are acquired. After DWG reopen, "
                    + "path_handle may be null with an explicit path_binding_observation while native item geometry/count/spacing remain readable; "
                    + "later following of the original curve is then unverified. "
                    + "Inspect actual parameters and rendered placement. Sole operation; native Undo/rollback is not guaranteed."
            : "Change sparse native " + (polar
                ? "polar count/angle_step_degrees/rotate_items"
                : "Measure-path count/item_spacing/align_items, with optional explicit path_handle")
            + " parameters using this root's current array_token. "
            + "At least one requested field is required. Retain actual source IDs, native root placement and unrequested "
            + "parameters; requested numeric drivers become literals. "
            + (polar ? "Native polar fill angle may follow changed count/step. " : "Only an explicit path_handle assigns the selected current native Curve through owned Path; the target identity/owner/geometry remain. Omission retains the prior observed path state. Path edits complete and release their parameter/controller transaction before public top-level network evaluation and fresh reads. Optional item_geometry_observation reports actual native item storage and current source-reference representation separately from parameter count and rendered appearance; a differing count is disclosed without claiming regeneration or disabling the operation. If identity is unavailable after reopening, explicitly select the intended current path when rebinding is required; never infer that identity from item placement. This does not prove source following after another reopen. ")
            + "Driver-expression text is unavailable on read. Refresh actual parameters and inspect the useful rendered group; native Undo/rollback is not guaranteed.";
        return schema;
    }
    /// <summary>
    /// Schemas for the two create operations, polar first and then path; each enumeration builds
    /// new objects.
    /// </summary>
    internal static IEnumerable<JsonObject> Creates()
    {
        yield return Operation(true, true);
        yield return Operation(false, true);
    }

    /// <summary>
    /// Schemas for the two edit operations, in the same polar-then-path order.
    /// </summary>
    internal static IEnumerable<JsonObject> Edits()
    {
        yield return Operation(true, false);
        yield return Operation(false, false);
    }

    /// <summary>
    /// Common fields are declared first, then the polar or path fields. The last line marks every
    /// declared name as required, so a conforming observation always carries each key and uses null
    /// wherever a nullable type permits it.
    /// </summary>
    internal static JsonObject Observation(bool polar)
    {
        var fields = new JsonObject
        {
            ["array_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" },
            ["kind"] = new JsonObject { ["const"] = polar ? "polar" : "path" },
            ["array_handle"] = Text(),
            ["source_handles"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1, ["items"] = Text()
            },
            ["count"] = Count(), ["rows"] = Count(), ["levels"] = Count(),
            ["row_spacing"] = Number(), ["level_spacing"] = Number(), ["row_elevation"] = Number(),
            ["native_base_point"] = Vector(3), ["base_normal"] = Vector(3),
            ["position_wcs"] = Vector(3), ["scale_factors"] = Vector(3),
            ["rotation"] = Number(), ["driver_expression_observation"] = Text()
        };
        // Indexing into fields returns the Vector node created above, so the description attaches
        // only to native_base_point.
        fields["native_base_point"]["description"] = "Actual native base-plane point in the array's own coordinate representation; "
            + "position_wcs is the actual native root insertion in WCS. Do not silently treat this local point as a WCS group anchor.";
        if (polar)
        {
            fields["radius"] = Number();
            fields["start_angle_degrees"] = Number();
            fields["angle_step_degrees"] = Number();
            fields["fill_angle_degrees"] = Number();
            fields["rotate_items"] = Flag();
        }
        else
        {
            // Unlike in requests, path_handle here may be null and may be any string, not only the
            // handle pattern.
            fields["path_handle"] = NullableText();
            fields["path_handle"]["description"] = "Current verified live same-space source-curve identity, or null when native identity is unavailable. "
                + "Never infer it from item placement or earlier handles.";
            fields["item_spacing"] = Number();
            // method is limited to the two listed names, while item_spacing here is a plain number
            // with no positivity bound, unlike in request schemas.
            fields["method"] = new JsonObject { ["enum"] = new JsonArray("Measure", "Divide") };
            fields["align_items"] = Flag(); fields["start_offset"] = Number(); fields["end_offset"] = Number();
            fields["path_direction_observation"] = Text();
            // Every key of pathBinding becomes required when it is wrapped on the next line, so
            // each flag must be present, with null standing for unobserved.
            var pathBinding = new JsonObject
            {
                ["state"] = new JsonObject { ["enum"] = new JsonArray("live_identity", "unavailable") },
                ["unavailable_reason"] = NullableText(),
                ["simple"] = NullableFlag(), ["external"] = NullableFlag(),
                ["native_leaf_handle"] = NullableText(), ["native_leaf_live"] = NullableFlag(),
                ["same_space"] = NullableFlag(), ["same_database"] = NullableFlag(),
                ["native_curve_geometry_available"] = NullableFlag(),
                ["native_curve_geometry_observation"] = Text()
            };
            // The keys are enumerated before pathBinding is attached as properties, which produces
            // a closed object with all of its fields required.
            fields["path_binding_observation"] = Object(pathBinding, pathBinding.Select(field => field.Key).ToArray());
            fields["path_binding_observation"]["description"] = "Actual native identity observation. Null flags are unobserved. "
                + "A missing identity can coexist with readable native items, count/spacing, source IDs and frame; it does not "
                + "prove the original curve still drives the array. Geometry availability is separate and may be unobserved.";
            // The counts are non-negative integers; only materialized_source_reference_count may
            // also be null.
            var itemObservation = new JsonObject
            {
                ["native_item_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
                ["active_item_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
                ["erased_item_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
                ["locator_transform_sha256"] = Text(),
                ["materialized_source_reference_count"] = new JsonObject { ["type"] = new JsonArray("integer", "null"), ["minimum"] = 0 },
                ["source_owner_handle"] = NullableText(), ["representation_unavailable_reason"] = NullableText(),
                ["scope"] = Text()
            };
            // anyOf lets this property be either the closed item object or null; because the outer
            // object requires it, the key must still appear.
            fields["item_geometry_observation"] = new JsonObject
            {
                ["anyOf"] = new JsonArray((JsonNode)Object(itemObservation, [.. itemObservation.Select(field => field.Key)]), new JsonObject { ["type"] = "null" }),
                ["description"] = "Optional actual native item/representation observations after an existing path-array edit; null means unobserved, not zero. "
                    + "Counts and transforms come from current native items, never generated from the requested count. Exact anonymous source-reference "
                    + "count is nullable when that representation cannot be proved. Review actual rendering separately."
            };
            // The shape of one owner_chain entry: network_handle is a plain string and the other
            // five fields admit null, but all six are required.
            var chainItem = Object(new JsonObject
            {
                ["network_handle"] = Text(), ["status"] = NullableText(),
                ["parent_network_handle"] = NullableText(), ["contains_observed_child_action"] = NullableFlag(),
                ["is_database_top_network"] = NullableFlag(), ["unavailable_reason"] = NullableText()
            }, ["network_handle", "status", "parent_network_handle", "contains_observed_child_action", "is_database_top_network", "unavailable_reason"]);
            // state is limited to three values and complete is a non-nullable boolean; owner_chain
            // has no length bound, so an empty chain is valid.
            var evaluation = new JsonObject
            {
                ["state"] = new JsonObject { ["enum"] = new JsonArray("observed", "partial", "unavailable") },
                ["complete"] = Flag(), ["unavailable_reason"] = NullableText(), ["controller_handle"] = NullableText(),
                ["controller_status"] = NullableText(), ["action_body_handle"] = NullableText(),
                ["root_write_dependency_handle"] = NullableText(), ["root_write_dependency_status"] = NullableText(),
                ["owning_network_handle"] = NullableText(), ["database_top_network_handle"] = NullableText(),
                ["reaches_database_top_network"] = NullableFlag(),
                ["owner_chain"] = new JsonObject { ["type"] = "array", ["items"] = chainItem }, ["scope"] = Text()
            };
            // Uses the same nullable-object pattern as item_geometry_observation: either the full
            // evaluation object or null.
            fields["evaluation_observation"] = new JsonObject
            {
                ["anyOf"] = new JsonArray((JsonNode)Object(evaluation, [.. evaluation.Select(field => field.Key)]), new JsonObject { ["type"] = "null" }),
                ["description"] = "Optional current read-only native controller, exact reverse-write dependency and actual owning-network status/membership chain. "
                    + "No network is created, marked dirty or evaluated. Unavailable/partial observations and nullable statuses do not disable readable array parameters. "
                    + "These transient observations and item_geometry_observation are excluded from array_token and unrequested-parameter comparisons; a current status is not a solver control, queue inventory or proof of rendered regeneration."
            };
        }
        // The required names are computed after all branch-specific additions, so polar
        // observations require the polar fields and path observations require the path fields.
        return Object(fields, [.. fields.Select(field => field.Key)]);
    }
}

/*
 * Builds JSON Schema documents as System.Text.Json nodes for the associative rectangular array
 * operations. Operation produces the input schema for creating or editing an array, Observation
 * describes an inspected array, and Change wraps that observation together with a caller-supplied
 * entity reference schema. Every call assembles fresh node trees, because a JsonNode can belong to
 * only one parent. The small private helpers supply the repeated pieces: closed objects, positive
 * numbers and hex handle lists.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer
{
    internal static class AssociativeArraySchema431
    {
        /// <summary>
        /// Produces a closed object schema in which any property outside fields is rejected. The
        /// fields node is attached directly as a child, so a caller must not reuse it elsewhere. If
        /// no names are passed, required becomes an empty array.
        /// </summary>
        private static JsonObject Object(JsonObject fields, params string[] required) => new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = fields,
            ["required"] = new JsonArray(required.Select(value => (JsonNode)JsonValue.Create(value)).ToArray())
        };
        /// <summary>
        /// Accepts values greater than 0 and up to 1e9, so 0 and negative spacings fail while 0.5
        /// passes.
        /// </summary>
        private static JsonObject Number() => new() { ["type"] = "number", ["exclusiveMinimum"] = 0, ["maximum"] = 1e9 };
        /// <summary>
        /// Accepts one or more distinct hex strings of 1 to 16 digits. When one is true the list is
        /// also capped at a single item.
        /// </summary>
        private static JsonObject Handles(bool one)
        {
            JsonObject node = new()
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["uniqueItems"] = true,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" }
            };
            if (one)
                node["maxItems"] = 1;
            return node;
        }
        /// <summary>
        /// The create flag picks the operation constant, the handle cardinality, the extra fields,
        /// the required set and the description. Handles(!create) means create accepts a group of
        /// several sources, while set targets exactly one array handle.
        /// </summary>
        internal static JsonObject Operation(bool create)
        {
            JsonObject properties = new()
            {
                ["operation"] = new JsonObject { ["const"] = create ? "create_associative_rectangular_array" : "set_associative_rectangular_array" },
                ["handles"] = Handles(!create),
                ["columns"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue },
                ["rows"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = int.MaxValue },
                ["column_spacing"] = Number(),
                ["row_spacing"] = Number()
            };
            // Create takes a 2D base point within ±1e6 on each coordinate. Set instead takes a
            // token plus optional angle and position edits.
            if (create)
            {
                properties["base_point"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 2,
                    ["maxItems"] = 2,
                    ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1000000.0, ["maximum"] = 1000000.0 }
                };
            }
            else
            {
                // Requires exactly 64 hex digits, matching the array_token pattern in the
                // observation schema so that an inspected token can be passed back.
                properties["array_token"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{64}$"
                };
                // Both bounds are exclusive, so 0 and 180 are rejected while 90 (orthogonal) is
                // accepted.
                properties["axes_angle_degrees"] = new JsonObject
                {
                    ["type"] = "number",
                    ["exclusiveMinimum"] = 0,
                    ["exclusiveMaximum"] = 180,
                    ["description"] = "Native rectangular angle between column and row axes, in degrees." +
                        "90 means orthogonal. Retains column axis and base normal; changes only the requested angle driver to a literal."
                };
                // Unlike the 2D base_point used by create, the edit position is a full WCS triple,
                // bounded by ±1e6 on each axis.
                properties["position_wcs"] = new JsonObject
                {
                    ["type"] = "array",
                    ["minItems"] = 3,
                    ["maxItems"] = 3,
                    ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1000000.0, ["maximum"] = 1000000.0 },
                    ["description"] = "Absolute native array insertion position in WCS millimeters. " +
                        "Retains native root/source ownership, rotation, scale and other parameters."
                };
            }
            // Create requires all seven fields. Set requires only operation, handles and
            // array_token, so the schema itself accepts a set request with no edit fields; the "at
            // least one requested field" rule is stated only in the description.
            JsonObject operation = Object(properties, create
                ? new[] { "operation", "handles", "base_point", "columns", "rows", "column_spacing", "row_spacing" }
                : new[] { "operation", "handles", "array_token" });
            operation["description"] = create
                ? "Create one retained native2D rectangular AssocArray action network from the selected independent ordinary Model-space Line/Circle/Arc/Polyline/Ellipse/Spline group. " +
                    "This differs from MInsert and independent repeated copies. " +
                    "Explicit WCSXY base_point, positive native column/row counts including the seed and positive millimeter spacings; columns along+X, rows along+Y, one level. " +
                    "Sources are acquired by native array ownership; use returned actual array/source IDs afterwards. " +
                    "Sole operation. Fields, persistent dependencies, native3D history and annotative sources need their owning route. " +
                    "No artificial item-count ceiling; actual host resources still govern execution. " +
                    "Undo/rollback not guaranteed. Inspect the useful rendered group and then use set_associative_rectangular_array for future count/spacing changes."
                : "Edit counts/spacings, axes_angle_degrees or position_wcs of one actual retained native rectangular AssocArray root in ordinary Model space using its current array_token from inspection. " +
                    "MInsert and independent copies are different representations. " +
                    "Supply at least one requested field. Changes retain native root, actual source IDs, rotation/scale, levels and other unrequested parameters. " +
                    "Angle uses degrees;90 is orthogonal. Position is the absolute native insertion position, not a replacement of source coordinates. " +
                    "Numeric setters replace expressions only on the requested fields with literal values; " +
                    "installed managed expression getters cannot return expression text, so do not infer drivers from numbers. " +
                    "No Commit SDK stub is called. Sole operation; positive Int32 counts have no artificial item ceiling. " +
                    "Refresh array_token after the edit and inspect the meaningful rendered result; Undo/rollback not guaranteed.";
            return operation;
        }
        /// <summary>
        /// Describes the result of inspecting a rectangular array. kind is fixed to "rectangular",
        /// which lets it be told apart from the other branches of Observation.
        /// </summary>
        private static JsonObject RectangularObservation()
        {
            // Text, Scalar and Triple return a new node on each call, so the same shape can be
            // placed under several properties without sharing a parent.
            static JsonObject Text() => new() { ["type"] = "string" };
            static JsonObject Scalar() => new() { ["type"] = "number" };
            static JsonObject Triple() => new() { ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = Scalar() };
            // Spacings, angles and vectors here are plain numbers without the bounds used on
            // input, so observed values are reported as they are rather than checked against input
            // limits.
            JsonObject fields = new()
            {
                ["array_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" },
                ["kind"] = new JsonObject { ["const"] = "rectangular" },
                ["array_handle"] = Text(),
                ["source_handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = Text() },
                ["columns"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 },
                ["rows"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 },
                ["levels"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 },
                ["column_spacing"] = Scalar(),
                ["row_spacing"] = Scalar(),
                ["level_spacing"] = Scalar(),
                ["row_elevation"] = Scalar(),
                ["axes_angle"] = Scalar(),
                ["axes_angle_unit"] = new JsonObject { ["const"] = "degrees" },
                ["x_axis_direction"] = Triple(),
                ["y_axis_direction"] = new JsonObject
                {
                    ["anyOf"] = new JsonArray(Triple(), new JsonObject { ["type"] = "null" }),
                    ["description"] = "Actual managed native Y-axis getter, or null when that getter " +
                        "did not expose a valid direction. A zero optional-out result is never presented " +
                        "as an actual axis."
                },
                ["y_axis_direction_unavailable_reason"] = new JsonObject
                {
                    ["type"] = new JsonArray("string", "null")
                },
                ["base_normal"] = Triple(),
                ["position_wcs"] = Triple(),
                ["scale_factors"] = Triple(),
                ["rotation"] = Scalar(),
                ["driver_expression_observation"] = Text()
            };
            // The required list is taken from the keys of fields, so every property must be
            // present. This includes y_axis_direction and its reason, which must then appear with
            // an explicit null when they have no value.
            return Object(fields, [.. fields.Select(pair => pair.Key)]);
        }
        /// <summary>
        /// With oneOf, exactly one branch must match. The rectangular branch fixes kind and rejects
        /// extra properties, which helps keep it from also matching the other two branches.
        /// </summary>
        internal static JsonObject Observation()
        {
            return new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    RectangularObservation(),
                    AssociativeArraySchema441.Observation(true),
                    AssociativeArraySchema441.Observation(false))
            };
        }
        /// <summary>
        /// entityRef is deep-cloned for each of its three uses, because one node cannot sit under
        /// several parents; the caller's node is left unattached. Every listed property is
        /// required, associative must be true, and parameters is checked against the combined
        /// Observation schema.
        /// </summary>
        internal static JsonObject Change(JsonObject entityRef) => Object(new JsonObject
        {
            ["operation"] = new JsonObject
            {
                ["enum"] = new JsonArray(
                    "create_associative_rectangular_array",
                    "set_associative_rectangular_array",
                    "create_associative_polar_array",
                    "set_associative_polar_array",
                    "create_associative_path_array",
                    "set_associative_path_array")
            },
            ["array"] = entityRef.DeepClone(),
            ["selected_sources"] = new JsonObject { ["type"] = "array", ["items"] = entityRef.DeepClone() },
            ["native_sources"] = new JsonObject { ["type"] = "array", ["items"] = entityRef.DeepClone() },
            ["associative"] = new JsonObject { ["const"] = true },
            ["parameters"] = Observation()
        }, "operation", "array", "selected_sources", "native_sources", "associative", "parameters");
    }
}

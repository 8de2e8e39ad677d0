/*
 * Builds the JSON Schema that a request must match to append one extrusion feature to an existing
 * solid's history. The small helpers Number, Point and Object return new schema fragments on every
 * call, and Operation nests them into a definition object and then into the top-level request
 * object. Each object built through Object is closed, so any unknown key fails validation before
 * any work begins. The only state is the tree returned to the caller, and that tree is rebuilt
 * from scratch on each call to Operation.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Closed MCP schema for finite profile/plane/signed-normal-distance feature
/// insertion. It deliberately identifies a native extrusion feature/history
/// rather than exposing a separate throwaway comparison model.
/// </summary>
internal static class ModelFeatureSchema
{
    /// <summary>
    /// Gives an inclusive numeric range, since JSON Schema minimum and maximum include the bounds
    /// themselves; for example, Number(.001, 1e6) accepts 0.001 and rejects 0.
    /// </summary>
    private static JsonObject Number(double min, double max) => new()
    {
        ["type"] = "number", ["minimum"] = min, ["maximum"] = max
    };

    // Coordinate bounds are physically meaningful too: raw Int.MaxValue-like
    // plane values must fail before a worker can start a product transaction.
    private static JsonObject Point(int count, double bound = 1e6) => new()
    {
        ["type"] = "array", ["minItems"] = count, ["maxItems"] = count,
        ["items"] = Number(-bound, bound)
    };

    /// <summary>
    /// Sets additionalProperties to false, so a request containing any key outside properties is
    /// rejected. The names in required are copied as given and are not checked against the keys in
    /// properties.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(p => (JsonNode)p).ToArray())
    };

    /// <summary>
    /// Builds a new tree on every call. A System.Text.Json node can belong to only one parent, so
    /// reusing a fragment would throw; this is also why Number and Point return a new object each
    /// time.
    /// </summary>
    internal static JsonObject Operation()
    {
        // Plane axes use Point(3, 1.0), which limits each component to [-1, 1]; orthonormality
        // cannot be expressed here and is not checked. Under oneOf, a profile must match exactly
        // one variant, and the const on kind separates circle from polygon. A polygon needs at
        // least three 2D vertices but has no upper limit. Distance is always at least 0.001, and
        // its sign comes only from direction. The name and editable_profile fields are not listed
        // as required.
        var definition = Object(new JsonObject
        {
            ["plane"] = Object(new JsonObject
            {
                ["origin"] = Point(3), ["x_axis"] = Point(3, 1.0), ["y_axis"] = Point(3, 1.0)
            }, "origin", "x_axis", "y_axis"),
            ["profile"] = new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    Object(new JsonObject
                    {
                        ["kind"] = new JsonObject { ["const"] = "circle" },
                        ["center"] = Point(2), ["radius"] = Number(.001, 1e6)
                    }, "kind", "center", "radius"),
                    Object(new JsonObject
                    {
                        ["kind"] = new JsonObject { ["const"] = "polygon" },
                        ["vertices"] = new JsonObject
                        {
                            ["type"] = "array", ["minItems"] = 3, ["items"] = Point(2)
                        }
                    }, "kind", "vertices"),
                    // Line/Arc requests are intentionally an additive sibling;
                    // existing Circle/Polygon arguments are unchanged and exact.
                    ModelPolycurveSchema.Variant())
            },
            ["distance"] = Number(.001, 1e6),
            ["direction"] = new JsonObject
            {
                ["enum"] = new JsonArray("positive", "negative")
            },
            ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 64 },
            ["editable_profile"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "Retain hidden source curves for later set_model_sketch_geometry edits of this feature; default false."
            }
        }, "plane", "profile", "distance", "direction");

        // The handles array must hold exactly one hexadecimal string of 1 to 16 digits. The
        // source_handles array uses the same item pattern but has no maximum length and is
        // optional. The expected_last_item_id value must be a GUID wrapped in braces, in either
        // letter case.
        var properties = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "add_model_extrusion" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                }
            },
            ["source_handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["items"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
                },
                ["description"] = "Optional exact Model Space Circle or closed Line/Arc contour. Sources must geometrically match definition.profile and remain real drawing objects; editable_profile must be false."
            },
            ["expected_last_item_id"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
            },
            ["part_operation"] = new JsonObject
            {
                ["enum"] = new JsonArray("join", "cut")
            },
            ["definition"] = definition
        };

        // Because source_handles is absent from this required list, a request may omit it
        // entirely.
        var operation = Object(properties,
            "operation", "handles", "expected_last_item_id", "part_operation", "definition");
        // The description is attached after Object returns, which places it at the root of the
        // schema beside type and properties. It is plain text and is never used for validation.
        operation["description"] = "An inline contour is materialized as independently owned native sketch curves through the sketch editor, then its declared closed contour is selected; it does not create hidden external drawing sources or invent constraints. Retained drawing-source and reusable-profile workflows remain separate. Append a native " +
            "PlanarSketch/profile/ExtrudeFeature to one existing Mc3dSolid history: join adds material; cut makes a pocket/hole. Sole operation in the request, named Model Space millimeter document, MultiCAD already loaded. Read current last_item_id from inspect_model_history and pass it exactly. Definition uses orthonormal WCS plane axes, local profile millimeters, circle, simple polygon or exact closed Line/Arc polycurve, and signed-normal direction; no holes/taper in the profile. Explicit plane, no face attachment or sketch constraints. Inherit body layer. The actual native result must retain feature ownership, parameters, prior history and a finite nonempty body with material added or removed as requested. No separate boolean comparison model is required. A healthy terminal group of associative drawing views can follow the body: the new feature is inserted before that group using the native end-of-part position. View identities and source links are retained; sections, broken views and multiple unrelated roots are outside this insertion path. Result model_history_changes identifies sketch/profile/feature/distance variable and current body_ref; a replaced native representation is explicit. Native rebuild may update dependents, so refresh history/topology/views rather than assuming unchanged handles. ROLLBACK_NOT_GUARANTEED: failed started append may leave partial history; unknown outcome requires inspection of the affected model history. No automatic Undo.";
        return operation;
    }
}

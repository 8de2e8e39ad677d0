/*
 * Builds a JSON Schema, as System.Text.Json nodes, that validates one set_model_sketch_geometry
 * request. Small helpers produce bounded numbers, three-component points, braced hex identifiers
 * and closed objects in which every listed property is required. Geometry joins a line object and
 * an arc object under oneOf, and Operation nests all of these into the final shape. Each helper
 * builds a fresh JsonObject on every call, because a JsonNode can have only one parent and
 * attaching one instance in two places would throw. The helpers share no state, and Operation is
 * the only entry point.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Input schema for the set_model_sketch_geometry operation: edit existing
/// Line/CircularArc elements of one native model sketch without
/// element add/delete. Callers supply expected_geometry and replacement
/// geometry, of the same supported kind, for the selected existing elements.
/// </summary>
internal static class ModelSketchSchema
{
    /// <summary>
    /// The defaults bound any coordinate or angle to the inclusive range -1e6 to 1e6. Geometry
    /// passes 1e-3 as the lower bound for radius, so a zero or negative radius fails validation.
    /// </summary>
    private static JsonObject Num(double a = -1e6, double b = 1e6) => new()
        { ["type"] = "number", ["minimum"] = a, ["maximum"] = b };

    /// <summary>
    /// Requires exactly three numbers, each within Num's default range, such as [0, 10.5, -3]. It
    /// is also used for the arc's normal and reference_direction, so unit length is not enforced
    /// here.
    /// </summary>
    private static JsonObject Point() => new()
    {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = Num()
    };

    /// <summary>
    /// Accepts hex groups of 8-4-4-4-12 digits joined by hyphens and wrapped in braces, in either
    /// letter case. The ^ and $ anchors reject any surrounding text.
    /// </summary>
    private static JsonObject Id() => new()
    {
        ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"
    };

    /// <summary>
    /// Sets additionalProperties to false and fills the required list from the property keys in
    /// insertion order. As a result, every property passed in becomes mandatory, and this helper
    /// has no way to mark one as optional.
    /// </summary>
    private static JsonObject Obj(JsonObject properties) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray([.. properties.Select(p => (JsonNode)JsonValue.Create(p.Key))])
    };

    /// <summary>
    /// oneOf needs exactly one branch to match. The differing kind constants keep both branches
    /// from matching at once. A line object that also carries a radius fails both branches, because
    /// additionalProperties is false.
    /// </summary>
    private static JsonObject Geometry() => new()
    {
        ["oneOf"] = new JsonArray(
        Obj(new JsonObject { ["kind"] = new JsonObject { ["const"] = "line" },
            ["start"] = Point(), ["end"] = Point() }),
        Obj(new JsonObject { ["kind"] = new JsonObject { ["const"] = "circular_arc" },
            ["center"] = Point(), ["radius"] = Num(1e-3, 1e6), ["normal"] = Point(), ["reference_direction"] = Point(),
            ["start_angle"] = Num(), ["end_angle"] = Num(),
            ["angle_unit"] = new JsonObject { ["const"] = "radians" } }))
    };

    /// <summary>
    /// Builds and returns a new, parentless schema tree on each call, so the caller may attach it
    /// wherever needed.
    /// </summary>
    internal static JsonObject Operation()
    {
        // handles must hold exactly one string of 1 to 16 hex digits. elements needs at least one
        // entry and has no upper bound. Each entry pairs an element_id with its expected and
        // replacement geometry.
        var operation = Obj(new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "set_model_sketch_geometry" },
            ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 1,
                ["items"] = new JsonObject { ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{1,16}$" } },
            ["expected_last_item_id"] = Id(), ["sketch_id"] = Id(),
            ["elements"] = new JsonObject { ["type"] = "array", ["minItems"] = 1,
                ["items"] = Obj(new JsonObject { ["element_id"] = Id(),
                ["expected_geometry"] = Geometry(), ["geometry"] = Geometry() })
            }
        });
        // The description is set after Obj has built the object, so it sits beside type and
        // properties as an annotation. Because of that, it is not added to the required list.
        operation["description"] = "Edit existing Line/CircularArc elements in one native model sketch without adding/deleting elements. First inspect_model_history with sketch_geometry_ids; use its WCS geometry, element IDs and current last_item_id. Supply expected_geometry and replacement geometry, same kind, for the selected existing elements together; include all endpoint changes needed to keep the full contour closed/simple. Arc frame is center, perpendicular unit normal/reference_direction and start/end radians (a full circle spans2*pi). Plane stays fixed. Retained profiles can rebuild known native extrusion/revolution/sweep/loft consumers together with hole/thread/shell/fillet/chamfer/pattern/mirror, placement and WorkPlane/WorkPoint/WorkAxis history. Each profile must retain its owning sketch/body, all known consumers and driver expressions. Unsupported history types remain protected. The simpler straight-extrusion route currently requires one additive base followed by explicitly ordered one-to-one cut/join extrusions, including a projected base when editing an internal tail sketch. For one body, put edits of distinct retained sketches in one modify_entities request. The simpler straight-extrusion route allows connected edits of distinct sketches in one request to change the base and dependent cut/join profiles together; all selected geometry rebuilds once before commit. In that simpler route, healthy native fillet/chamfer, inward shell or rectangular-pattern features may occur in the ordered history. Their parameters, ownership and order must survive the rebuild; inspect opening/edge intent, repeated elements and resulting shape after editing. Supported model edits may be followed by healthy native associative drawing views forming a terminal history chain; their links, settings and nonempty updated geometry are checked. Healthy section views with one retained source and an addressable non-live section definition are included; broken views remain outside this route. Use retained source projections (created with editable_profile=true); anonymous old sketches remain protected. Shared projection/axis/path sources and sources consumed by another model body are protected. Sources with associative drawing constraints/dependencies require their dimension-driven route. Requires proven writable source DbGeometry matching WCS; no delete/recreate fallback. Checks actual edited contours, sketch IDs, other profiles, feature identities/order, variables/expressions and body health. This direct shape edit does not create/solve MCS constraints or change depth parameters. ROLLBACK_NOT_GUARANTEED: a started failure has unknown outcome and requires inspection of this model; no automatic Undo. Use returned body_ref if native rebuild replaced its DWG representation. Refresh topology, history and views, then visually check the changed feature group.";
        return operation;
    }
}

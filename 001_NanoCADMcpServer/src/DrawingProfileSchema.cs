/*
 * Builds JSON Schema fragments, as System.Text.Json nodes, for the edit operations that act on
 * already-open NanoCAD drawings. CoreOperations emits one closed object schema per action name.
 * Each schema takes one of several shapes (removal, revolution, variable editing, or
 * constraint/dimension/extrusion) and carries long guidance text in its description. Operations
 * wraps that sequence: it adds a workplane selector and extra description text to each schema, and
 * two more properties to add_drawing_constraints. Relations supplies the oneOf list of relation
 * shapes used by the constraints property. The small helpers return a new node on every call
 * because a JsonNode can have only one parent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

// Delta profile schema for operations on already-open NanoCAD drawings.
internal static class DrawingProfileSchema
{
    /// <summary>
    /// Wraps a property map into a closed object schema whose required list holds every key present
    /// at this moment. The properties slot holds the same fields node rather than a copy, so keys
    /// added to it afterwards appear as allowed but optional properties. Operations and Relations
    /// rely on this when they add workplane, segment indexes and the other optional fields.
    /// </summary>
    private static JsonObject Object(JsonObject fields) => new()
    {
        ["type"] = "object", ["additionalProperties"] = false,
        ["properties"] = fields, ["required"] = new JsonArray([.. fields.Select(v => JsonValue.Create(v.Key))])
    };
    /// <summary>
    /// Entity handle as 1 to 16 hex digits, for example "2A" or "00000000DEADBEEF"; an empty string
    /// or 17 digits fails the pattern.
    /// </summary>
    private static JsonObject Handle() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" };
    /// <summary>
    /// Builds an enum of the given strings; with no arguments the enum is empty and nothing can
    /// match.
    /// </summary>
    private static JsonObject Kinds(params string[] values) => new() { ["enum"] = new JsonArray([.. values.Select(v => JsonValue.Create(v))]) };
    /// <summary>
    /// Point selector shared by coincident, fix_point and distance relations; smooth uses its own
    /// start/end-only enum instead.
    /// </summary>
    private static JsonObject Point() => Kinds("start", "end", "center");
    /// <summary>
    /// Positive size range used for lengths, radii, distances and dimension values: 0.001 to 1e6
    /// inclusive, so zero is rejected.
    /// </summary>
    private static JsonObject Size() => new()
    {
        ["type"] = "number", ["minimum"] = 0.001,
        ["maximum"] = 1e6
    };
    /// <summary>
    /// Lazily yields every operation schema with shared decorations applied. Each enumeration calls
    /// CoreOperations again and gets fresh nodes, so mutating them here never alters a previously
    /// returned schema.
    /// </summary>
    internal static IEnumerable<JsonObject> Operations()
    {
        // Extend every operation that can edit this native selection geometry with the generic
        // workplane selector. Omitting it still selects WCSXY/Z0.
        foreach (JsonObject op in CoreOperations())
        {
            // Added after Object has built the required list, so workplane is optional; this is
            // what lets an omitted selector fall back to WCSXY/Z0 as stated above.
            op["properties"]!["workplane"] = WorkplaneSchema.Input();
            // Rewrites the plane wording in the generated description so it refers to the selected
            // workplane. The text appended below is added after this rewrite and is left
            // untouched.
            op["description"] = op["description"]!.GetValue<string>()
                .Replace("WCSXY/Z0", "selected workplane (WCSXY/Z0 by default)")
                .Replace("WCSXY", "selected workplane");
            // The const value is always present, because CoreOperations seeds every raw map with
            // an operation const, so the null-forgiving lookups cannot fail here.
            string kind = op["properties"]!["operation"]!["const"]!.GetValue<string>();
            // Every action except the two profile-to-solid operations gets the arc-frame and
            // angular-unit caveat. This includes the removal and variable actions, not only
            // constraint edits.
            if (kind is not "extrude_drawing_profile" and not "revolve_drawing_profile")
                op["description"] = op["description"]!.GetValue<string>() + " Arc constraint edits require canonical entity OCS axes for the plane normal; rotated in-plane Arc solver frames are refused before writing after a geometry failure. Without a native default XY service, persisted linear variables and formulas remain available; adding angular constraints in another plane is refused before mutation because its stored angular units are not verified. No synthetic service group is created.";
            // Only set_drawing_dimension gains the retained-sweep text; the check compares the
            // same const that was read into kind above.
            if (op["properties"]!["operation"]!["const"]!.GetValue<string>() == "set_drawing_dimension")
                op["description"] = op["description"]!.GetValue<string>() + " An existing ordinary ACAD radius/diameter on one Circle can also drive its one retained native part with distinct selected Circle profiles and typed sweep consumers sharing one sketch. Select that source Circle and its exact current constraint/expression/value. Create source constraints before consumption; this route does not add or edit internal PlanarSketch constraints. Native projections and consumed profile selections update through the same part rebuild, without Clear/reselection/body recreation. Peer Circle centers/radii, actual profile/sweep/ordered Line-path IDs, native taper drivers/formulas, feature order/dependencies and readable owned metadata remain protected; returned retained_sweep_parts exposes their actual current bindings and radii. The initial shared-sketch scope uses projected Circle profiles, existing extrusion/sweep construction, resident drawing Line paths and healthy associative views; other downstream feature types need their source-edit adapter. Unknown private constraint/association internals remain explicitly unobserved. Refresh actual history/source dimensions after the edit and inspect the useful resulting shape.";
            // The relation guidance for add_drawing_constraints is appended after the generic
            // caveat, so it ends up last in that description.
            if (op["properties"]!["operation"]!["const"]!.GetValue<string>() == "add_drawing_constraints")
                op["description"] = op["description"]!.GetValue<string>() +
                    " fix anchors one complete Line/Circle/Arc/Polyline, including its size; omit point selectors. fix_point anchors only the selected endpoint/center. symmetric retains two exact Lines or two exact Circles mirrored about the separate Line handle in third; it creates a persistent geometric relation, not mirrored copies. Include all three source handles. Attach these relations only when the current shape already satisfies the intended relation; adding incompatible or redundant anchors is not a way to repair geometry. Existing anchors are checked on later dimensional edits. Optional first_segment_index/second_segment_index/third_segment_index address actual straight or arc segments of retained native lightweight Polylines. Point names follow the original Polyline traversal, including clockwise arcs; dimensions and formulas use the same real ACAD controls. Selected parents retain their handle, normal, elevation, topology and widths. No Polyline-to-3D consuming-profile adapter is implied.";
            // Two more optional properties are attached to add_drawing_constraints only; they come
            // from NativeSketchSchema385 and, like workplane, are added after the required list
            // was fixed.
            if (op["properties"]!["operation"]!["const"]!.GetValue<string>() == "add_drawing_constraints")
            {
                op["properties"]!["preserve_motion"] = NativeSketchSchema385.PreserveMotion();
                op["properties"]!["require_verified_constraints"] = NativeSketchSchema385.RequireVerified();
            }
            yield return op;
        }
    }
    /// <summary>
    /// Builds the schema for the constraints array: at least one item, and each item must match one
    /// relation shape.
    /// </summary>
    internal static JsonObject Relations()
    {
        // Ten closed relation shapes. Their kind enums never share a value and kind is required in
        // each, so any item can satisfy at most one oneOf branch. Every listed field is required;
        // for example, coincident needs first, second, first_point and second_point.
        JsonArray relations = new JsonArray(
            Object(new JsonObject { ["kind"] = Kinds("horizontal", "vertical"), ["first"] = Handle() }),
            Object(new JsonObject { ["kind"] = Kinds("fix"), ["first"] = Handle() }),
            Object(new JsonObject { ["kind"] = Kinds("symmetric"), ["first"] = Handle(), ["second"] = Handle(), ["third"] = Handle() }),
            Object(new JsonObject { ["kind"] = Kinds("parallel", "perpendicular", "equal", "concentric", "collinear", "tangent"), ["first"] = Handle(), ["second"] = Handle() }),
            Object(new JsonObject { ["kind"] = Kinds("coincident"), ["first"] = Handle(), ["second"] = Handle(), ["first_point"] = Point(), ["second_point"] = Point() }),
            Object(new JsonObject { ["kind"] = Kinds("smooth"), ["first"] = Handle(), ["second"] = Handle(), ["first_point"] = Kinds("start", "end"), ["second_point"] = Kinds("start", "end") }),
            Object(new JsonObject { ["kind"] = Kinds("fix_point"), ["first"] = Handle(), ["first_point"] = Point() }),
            Object(new JsonObject { ["kind"] = Kinds("radius", "diameter", "length"), ["first"] = Handle(), ["value"] = Size() }),
            Object(new JsonObject { ["kind"] = Kinds("angle"), ["first"] = Handle(), ["second"] = Handle(),
                ["value"] = new JsonObject { ["type"] = "number", ["minimum"] = 0.1, ["maximum"] = 179.9 } }),
            Object(new JsonObject { ["kind"] = Kinds("distance", "distance_x", "distance_y"), ["first"] = Handle(), ["second"] = Handle(),
                ["first_point"] = Point(), ["second_point"] = Point(), ["value"] = Size() }));
        // Walks the shapes just built to add optional Polyline segment selectors; OfType skips
        // nothing here because every element is an object.
        foreach (JsonObject relation in relations.OfType<JsonObject>())
        {
            JsonObject p = relation["properties"]!.AsObject();
            // The test matches the exact string "fix", so only the whole-object fix shape is
            // excluded. fix_point does not match and still receives first_segment_index. Worked
            // through: symmetric gains first, second and third segment indexes, angle gains two,
            // and fix gains none.
            if (!p["kind"]!["enum"]!.AsArray().Any(value => value!.GetValue<string>() == "fix"))
                foreach (string role in new[] { "first", "second", "third" })
                    if (p.ContainsKey(role)) p[$"{role}_segment_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0,
                        ["description"] = "Optional exact zero-based segment of this retained native Polyline; omit for an ordinary Line/Circle/Arc. Read current vertex order; no explosion or tessellation." };
        }
        // Wraps the shapes as oneOf items of an array that must hold at least one relation; an
        // empty constraints list is rejected.
        return new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = new JsonObject { ["oneOf"] = relations } };
    }

    /// <summary>
    /// Produces one schema per entry in actions, in that order. Each schema starts from the
    /// operation const and a non-empty handles array, then branches by action into the matching
    /// property set and description.
    /// </summary>
    private static IEnumerable<JsonObject> CoreOperations()
    {
        // Nine action names. Their order is the order in which Operations yields the schemas.
        string[] actions = ["add_drawing_constraints", "set_drawing_dimension", "extrude_drawing_profile",
            "revolve_drawing_profile", "create_drawing_variable", "name_drawing_parameter",
            "set_drawing_expression", "remove_drawing_constraints", "remove_drawing_variable"];
        foreach (string action in actions)
        {
            // Every branch below builds on this map, so operation and handles end up required in
            // every schema.
            JsonObject raw = new()
            {
                ["operation"] = new JsonObject { ["const"] = action },
                ["handles"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = Handle() }
            };
            // The two removal actions share a description and skip every later branch through the
            // continue below.
            bool removal = action == "remove_drawing_constraints" || action == "remove_drawing_variable";
            if (removal)
            {
                // constraint_ids must be non-empty and free of duplicates, each a braced GUID.
                if (action == "remove_drawing_constraints")
                    raw["constraint_ids"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["uniqueItems"] = true, ["items"] = Uuid() };
                else
                {
                    // Variable removal requires the ID plus the current name, expression and
                    // value, which the description asks callers to match. expected_value uses the
                    // wide ±1e12 range, not Size.
                    raw["variable_id"] = Uuid();
                    raw["expected_name"] = BoundedText(128);
                    raw["expected_expression"] = BoundedText(8192);
                    raw["expected_value"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e12, ["maximum"] = 1e12 };
                }
            }
            // Reached only for the two removal actions; the object is built after their fields are
            // set, so all of those fields are required.
            if (removal)
            {
                JsonObject definition = Object(raw);
                definition["description"] = "Reconfigure ordinary ACAD drawing constraints without recreating source geometry. First inspect_constraints(include_variables=true); use fresh IDs and the complete connected Line/Circle/Arc components and consuming profiles/axes in handles. remove_drawing_constraints removes only the explicitly listed relations. A dimensional variable must have no other consumers: detach dependent formulas first. Geometry, retained constraints, variables and dependent models must remain unchanged. Native orphan scalar retention is possible; returned removed_variable_ids lists only verified actual deletions. remove_drawing_variable removes an exact document-owned User scalar only when no variables, dimensions or3D objects depend on it; match current name/expression/value. Delete unused leaf variables before their former drivers. After removal, add needed relations only when current geometry satisfies them, then use existing dimension/formula edits. This changes remaining solver freedom; it does not claim fully constrained geometry. Sole operation, WCSXY/Z0 and millimeters for source geometry. No internal MCS network deletion. ROLLBACK_NOT_GUARANTEED; partial failure is unknown, never inferred rolled back.";
                yield return definition;
                continue;
            }
            // Revolution builds its object before adding angle_degrees. That leaves the angle
            // optional, which matches the description: leaving it out keeps the complete extent.
            if (action == "revolve_drawing_profile")
            {
                raw["axis_handle"] = Handle();
                raw["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 128 };
                JsonObject revolution = Object(raw);
                // Added after the required list was built, so angle_degrees is accepted but
                // optional, ranging 0.1 to 360 inclusive.
                raw["angle_degrees"] = new JsonObject { ["type"] = "number",
                    ["minimum"] = 0.1,
                    ["maximum"] = 360 };
                revolution["description"] = "Create a native Mc3dSolid revolution from one Circle, at least three Lines, or at least two Lines/Arcs forming a simple closed WCSXY/Z0 profile, millimeters. axis_handle is a separate existing exact WCSXY Line, not part of handles; axis and profile layers must be available/unlocked. The profile must stay on one side of the infinite axis; line/arc contours may touch the axis, circles may not; arc interiors are checked, not just endpoints. Original curves/axis are retained; result source_refs includes the axis. Profile driving dimensions/User formulas can rebuild this body and ordered fixed-profile cut/join extrusions, including editable_profile tails with distinct retained sources. Include profile AND axis in later dimensional-edit handles; keep datum geometry fixed if it should not move. Native body validity, requested feature parameters, source links and history are checked after creation and rebuild. Read fresh history/variables/topology after creation. Optional angle_degrees is0.1..360 DEGREES, positive right-hand rotation around the directed axis. Omitted means the legacy complete All extent. Explicit angle_degrees creates an editable Angle extent, including360; set_model_revolution changes a numeric unshared angle later. Profile dimensions/formulas still rebuild partial bodies and ordered processing/placement. No internal MCS sketch constraints or face attachment claim. Sole operation. ROLLBACK_NOT_GUARANTEED; unknown may retain partial native history; inspect the affected model before dependent edits.";
                yield return revolution;
                continue;
            }
            // Actions accepted by DrawingVariablePlanning.IsAction get the variable-editing shape.
            // create_drawing_variable takes a name and value; name_drawing_parameter takes an ID,
            // expected and new names; any other accepted action takes an ID, expected expression
            // and value, and a new expression.
            if (NanoCAD.Contracts.DrawingVariablePlanning.IsAction(action))
            {
                if (action == "create_drawing_variable") { raw["name"] = IdentityText(64); raw["value"] = Number(); }
                else
                {
                    // Same braced GUID pattern as Uuid, written inline.
                    raw["variable_id"] = new JsonObject { ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}$" };
                    if (action == "name_drawing_parameter") {
                        raw["expected_name"] = IdentityText(128);
                        raw["name"] = IdentityText(64);
                    } else {
                        // The expected expression may be up to 8192 characters, while a new
                        // expression is capped at 1024.
                        raw["expected_expression"] = IdentityText(8192);
                        raw["expected_value"] = Number();
                        raw["expression"] = IdentityText(1024);
                    }
                }
                JsonObject variables = Object(raw);
                variables["description"] = "Ordinary ACAD drawing variables, separate from MCS model variables. Sole operation in millimeters. First inspect_constraints(include_variables=true) for current variable IDs, exact names/expressions/values, downstream dependencies and source_refs. create_drawing_variable creates a named nonangular document scalar. name_drawing_parameter renames a User driver or supported drawing dimension and preserves dependent expressions/values/geometry. set_drawing_expression sets arithmetic (+ - * / parentheses, exact existing names) and propagates the complete connected variable graph, solves dimensions and rebuilds affected projected models. A base may be an extrusion or a complete revolution around a separate native Line axis; include that axis in edit handles. A model may include subsequent explicitly ordered fixed-profile native join/cut extrusions (circle, polygon or polycurve) from add_model_extrusion; tail profiles/planes/parameters remain fixed during the drawing edit. Numeric literals can edit a User driver; linear dimensions must remain0.001–1000000 mm; angular dimensions and their formulas use0.1–179.9 degrees. User scalars may drive them explicitly, for example AngleDegrees and180-AngleDegrees. Renaming preserves angular formulas. Include complete connected Line/Circle/Arc source components of all affected and referenced dimensions and all consuming profiles (complete selected handles,WCSXY/Z0). Whole-network observation uses actual serialized-byte budgets and cancellation; no source, variable or relation count truncation. Extrusion histories may additionally retain healthy inward-shell, rectangular-pattern and fillet/chamfer features; their settings and dependencies must survive source-driven edits. No functions/internal MCS constraints or arbitrary other history types. Create an ACAD driving dimension before creating User variables. ROLLBACK_NOT_GUARANTEED; unknown requires inspection of affected sources and consumers. Underconstrained geometry may move: retain anchors and verify geometry plus an image after a meaningful group.";
                yield return variables;
                continue;
            }
            // Remaining actions split three ways. add_drawing_constraints gets the relation array.
            // set_drawing_dimension gets an ID, the expected current expression and value, and a
            // new value. Anything else, including extrude_drawing_profile, gets distance,
            // direction and name.
            if (action == "add_drawing_constraints") raw["constraints"] = Relations();
            else if (action == "set_drawing_dimension")
            {
                raw["constraint_id"] = new JsonObject { ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}$" };
                raw["expected_expression"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 8192 };
                // Both the expected current value and the new value use Size, so a dimension
                // cannot be set to or matched at zero.
                raw["expected_value"] = Size();
                raw["value"] = Size();
            }
            else
            {
                raw["distance"] = Size();
                raw["direction"] = Kinds("positive", "negative");
                raw["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 128 };
            }
            // All three remaining variants share this description text, and each reaches this
            // point with every field above required.
            JsonObject op = Object(raw);
            op["description"] = "Sole operation on selected exact top-level native Lines/Circles/Arcs in WCSXY/Z0 and millimeters. add_drawing_constraints attaches the selected native relations to geometry that ALREADY satisfies them, preserving shape. first/second are source handles; start/end mean Line or Arc endpoints, center means Circle or Arc center. Arcs have +Z normal, zero thickness and counterclockwise sweep; radial/equal/concentric constraints use circle support, tangent must lie on the arc sweep. Horizontal/vertical/parallel/perpendicular/collinear/length/angle remain Line relations. angle uses two distinct Lines and value in degrees (0.1..179.9): the sector between each Line's start-to-end direction, including obtuse angles, not its acute supplement. Both infinite lines must intersect inside supported coordinates; the annotation point is derived inside that sector. set_drawing_dimension also edits these angles numerically in degrees. ACAD angle variables and their expressions use degrees, unlike radians in other3D APIs; read returned units explicitly. distance_x/distance_y constrain absolute WCS X/Y point separation in millimeters, not Euclidean distance or a signed coordinate. They allow two different endpoints of the same Line. Zero separation is outside dimensional scope; use a geometric relation instead. Include every source connected to your selection by constraints; inspector references_outside_selection identifies an incomplete component. set_drawing_dimension edits a current angle, length, aligned/axis point distance, radius or diameter by exact ID/current value/expression; keep fixed anchors or inspect remaining solver freedom. Underconstrained geometry may move. Native constraint values, all touched relations, fixed anchors, unselected network sources and consuming model geometry are verified. Formula consumers of the edited variable are outside this numeric scope. extrude_drawing_profile projects one Circle, at least three Lines, or at least two Lines/Arcs forming one simple closed contour, preserving source entities; source order/orientation is resolved by connectivity, no gaps/branches/holes/self-intersections. Exact circular-segment moments verify arc profiles; arcs are not tessellated. Arc source contours support extrusion and full revolution around a separate Line axis. Their radius/diameter and endpoint/center relations can drive the same variable/formula and dependent-history workflow. Consuming projected models (extrusion or complete revolution) can rebuild; include separate revolution axis Lines in handles. Extrusion histories may retain healthy inward shells, rectangular patterns and edge treatments. Each with explicitly ordered subsequent join/cut extrusions using fixed circle/line/arc profiles; all their source curves must be selected. Native inventories use actual serialized-byte budgets and cancellation, without a relation/source-count truncation. Read inspect_constraints/history before edits, then inspect changed geometry and an image. ROLLBACK_NOT_GUARANTEED; partial failure is unknown; inspect affected sources and models before dependent edits. Does not imply internal MCS sketch constraints, arbitrary profiles or fully constrained status.";
            // The entity-list rewrite only matches the exact phrase "Lines/Circles/Arcs in". It
            // therefore changes the opening sentence and leaves the phrase elsewhere alone, and it
            // happens before Operations rewrites the plane wording.
            if (action is "add_drawing_constraints" or "set_drawing_dimension")
                op["description"] = op["description"]!.GetValue<string>()
                    .Replace("Lines/Circles/Arcs in", "Lines/Circles/Arcs/Polylines/Splines in") +
                    " Native open Spline endpoints also support coincident, fix_point and point-distance controls; whole-object fix retains a complete native Spline definition. smooth requires explicit start/end on both operands and at least one open Spline. Supply already coincident endpoints with collinear native endpoint tangents that continue through the join without a cusp, then retain the actual GeomSmooth relationship; it is not a one-time tangent approximation and no G2 continuity is promised. Spline controls, knots, weights, domain and stored fit definitions are verified. Include all connected sources. This ordinary-drawing route does not edit a Spline component consumed by a 3D model; use that model's native sketch route.";
            yield return op;
        }
    }
    /// <summary>
    /// Braced GUID string, for example "{1A2B3C4D-0000-1111-2222-333344445555}"; the braces are
    /// required and hex case is not checked.
    /// </summary>
    internal static JsonObject Uuid() => new() { ["type"] = "string", ["pattern"] = "^\\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}$" };
    /// <summary>
    /// Non-empty string up to max characters; it produces the same shape as IdentityText below.
    /// </summary>
    internal static JsonObject BoundedText(int max) => new() { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = max };
    internal static JsonObject IdentityText(int max) => new() { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = max };
    /// <summary>
    /// Signed number from -1e12 to 1e12 inclusive, used for variable values and expected values
    /// where zero and negatives are allowed.
    /// </summary>
    internal static JsonObject Number() => new() { ["type"] = "number", ["minimum"] = -1e12,
        ["maximum"] = 1e12 };
}

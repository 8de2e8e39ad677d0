/*
 * Builds JSON Schema fragments as System.Text.Json.Nodes objects that describe the arguments of
 * CAD modeling tools: solid creation, Region and Helix creation, face edits and an in-place solid
 * boolean. Small factory helpers return a new JsonObject on every call, because a JsonNode can
 * have only one parent and a shared fragment could not be attached twice. Obj wraps a property map
 * into a strict object schema and marks as required every property present at that moment.
 * Properties added to "properties" afterwards stay optional. Creates and FaceOperations lazily
 * yield one schema per variant, and the caller supplies the transform schema that is deep-cloned
 * into transform_faces.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class BasicModelingSchema
{
    /// <summary>
    /// A new instance on each call lets the same fragment kind appear under many parents without
    /// the single-parent error JsonNode raises.
    /// </summary>
    internal static JsonObject Num() => new()
    { ["type"] = "number" };
    internal static JsonObject Flag() => new()
    { ["type"] = "boolean" };
    /// <summary>
    /// Exactly three numbers, e.g. [0, 0, 1]; the same shape serves positions and direction
    /// vectors, so nonzero or perpendicular rules live only in description text.
    /// </summary>
    internal static JsonObject Point() => new()
    {
        ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
        ["items"] = Num()
    };
    /// <summary>
    /// One to sixteen hex digits in either case, e.g. "2A3F" passes while "" or a 17-digit string
    /// fails.
    /// </summary>
    internal static JsonObject Handle() => new()
    {
        ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
    };
    /// <summary>
    /// uniqueItems rejects repeated entries, so a handle cannot appear twice in one list. No
    /// maxItems is set here; callers add it where a single item is needed.
    /// </summary>
    internal static JsonObject List(JsonObject item, int min = 0) => new()
    {
        ["type"] = "array", ["minItems"] = min, ["uniqueItems"] = true,
        ["items"] = item
    };
    /// <summary>
    /// required is copied from p's keys at call time, e.g. properties {a, b} give required
    /// ["a","b"]. additionalProperties false rejects any key not in p. p becomes a child of the
    /// result, so it must not already have a parent.
    /// </summary>
    internal static JsonObject Obj(JsonObject p) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = p,
        ["required"] = new JsonArray(p.Select(x =>
                (JsonNode)JsonValue.Create(x.Key)!).ToArray())
    };
    /// <summary>
    /// Pins a discriminator such as "Solid3d" or an operation name, so one schema in a set of
    /// alternatives matches a given request.
    /// </summary>
    static JsonObject Const(string s) => new()
    { ["type"] = "string", ["const"] = s };

    /// <summary>
    /// Yields six schemas in this order: extrusion, revolve, Region, Helix, sweep, loft. Being an
    /// iterator, each enumeration rebuilds every object from scratch.
    /// </summary>
    internal static IEnumerable<JsonObject> Creates()
    {
        // Both kinds share type, kind, layer and profile_handle, and only the kind-specific fields
        // differ.
        foreach (var kind in new[] { "extrusion", "revolve" })
        {
            JsonObject s = new()
            {
                ["type"] = Const("Solid3d"), ["kind"] = Const(kind),
                ["layer"] = new JsonObject { ["type"] = "string" },
                ["profile_handle"] = Handle()
            };
            // Only two kinds are iterated, so the else branch is always the revolve case.
            if (kind == "extrusion")
            {
                s["direction"] = Point();
                s["taper_angle"] = Num();
            }
            else
            {
                s["axis_origin"] = Point();
                s["axis_direction"] = Point();
                s["angle"] = Num();
                s["start_angle"] = Num();
            }
            // Obj runs after the kind-specific fields are added, so direction and taper_angle, or
            // the four revolve fields, are all required.
            JsonObject t = Obj(s);
            // A shared prefix is joined to one kind-specific sentence chosen by the same kind test
            // as above.
            t["description"] = "Create an independent direct solid from " +
                "an existing closed planar curve or Region; the source is " +
                "retained, with no associative history. " +
                (kind == "extrusion"
                    ? "direction is the full WCS displacement vector (its "
                      + "length is extrusion distance), taper_angle radians. "
                      + "Region profiles can contain holes; kernel determines "
                      + "admissible taper."
                    : "Revolve about a WCS axis through axis_origin with "
                      + "nonzero axis_direction, angle in (0,2pi], start_angle "
                      + "radians. The axis and profile must form an admissible "
                      + "solid; no tessellation or coordinate-profile "
                      + "reconstruction.");
            yield return t;
        }

        // boundary_handles needs at least one unique handle. subtract_boundaries is a possibly
        // empty list of handle lists, each holding at least one handle. uniqueItems on the outer
        // list also rejects two identical inner lists.
        JsonObject region = Obj(new JsonObject
        {
            ["type"] = Const("Region"),
            ["layer"] = new JsonObject { ["type"] = "string" },
            ["boundary_handles"] = List(Handle(), 1),
            ["subtract_boundaries"] = List(List(Handle(), 1), 0)
        });
        region["description"] =
            "Create a planar Region from existing closed boundary curves, " +
            "then subtract optional closed boundaries in order. Each handle " +
            "chain must form one closed planar region. Sources are retained. " +
            "Region can be used as the profile of a general sweep/loft; " +
            "curved boundaries are not tessellated.";
        yield return region;

        // All ten properties are required, including right_handed. Positivity of height and turns
        // is stated only in the description, not enforced by the schema.
        JsonObject helix = Obj(new JsonObject
        {
            ["type"] = Const("Helix"),
            ["layer"] = new JsonObject { ["type"] = "string" },
            ["axis_origin"] = Point(),
            ["axis_direction"] = Point(),
            ["radial_direction"] = Point(),
            ["base_radius"] = Num(),
            ["top_radius"] = Num(),
            ["height"] = Num(),
            ["turns"] = Num(),
            ["right_handed"] = Flag()
        });
        helix["description"] = "Helical path constructed with native Helix " +
            "for general modeling. nanoCAD may store it as a Spline; inspect " +
            "the returned entity rather than assuming editable Helix " +
            "properties. Axis and radial directions must be nonzero and " +
            "perpendicular. Start is axis_origin + normalized radial_direction " +
            "* base_radius. Positive height and turns; top_radius may be zero. " +
            "Pitch = height/turns. No body is created. inspect_objects reports " +
            "the current curve token/endpoints for retained selected-face paths; " +
            "use that readback rather than assuming the created runtime type.";
        yield return helix;

        // Unlike the extrusion and revolve loop, sweep is built in one literal with its own kind
        // constant and the path and alignment fields.
        JsonObject sweep = Obj(new JsonObject
        {
            ["type"] = Const("Solid3d"),
            ["kind"] = Const("sweep"),
            ["layer"] = new JsonObject { ["type"] = "string" },
            ["profile_handle"] = Handle(),
            ["path_handle"] = Handle(),
            ["base_point"] = Point(),
            ["align"] = Flag(),
            ["bank"] = Flag(),
            ["twist_angle"] = Num(),
            ["scale_factor"] = Num()
        });
        sweep["description"] = "General direct sweep of an existing " +
            "closed planar curve/Region along an existing native curve, " +
            "including spline/helix. Preserves both source entities; " +
            "creates a new independent body without associative history. "
            + "base_point is WCS; align controls alignment of profile to "
            + "path, bank native profile banking, twist_angle radians, " +
            "positive scale_factor final scale. Plan the profile frame and "
            + "orientation before sweeping; a helical path alone does not "
            + "determine a thread form. Native kernel applicability is "
            + "geometry dependent. Await pending; do not duplicate a write.";
        yield return sweep;

        // Handle is reused, then its type becomes ["string","null"]. JSON Schema applies pattern
        // only to string instances, so null passes while strings must still be hex handles.
        JsonNode pathHandleSchema = Handle();
        pathHandleSchema["type"] = new JsonArray("string", "null");

        // path_handle is in required, so a loft request must include it even when unguided, by
        // sending null. guide_handles may be empty, and section_handles needs two or more distinct
        // handles.
        JsonObject loft = Obj(new JsonObject
        {
            ["type"] = Const("Solid3d"),
            ["kind"] = Const("loft"),
            ["layer"] = new JsonObject { ["type"] = "string" },
            ["section_handles"] = List(Handle(), 2),
            ["guide_handles"] = List(Handle(), 0),
            ["path_handle"] = pathHandleSchema,
            ["interpolation"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("smooth", "ruled")
            }
        });
        // Added after Obj built required, so normal_option is optional. The "properties" node
        // indexed here is the same object that was passed to Obj.
        loft["properties"]!["normal_option"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("none", "first", "last", "ends", "all"),
            ["description"] =
                "Optional take-off direction for the loft side wall. Use first, last, ends or all to request a tangent along the corresponding section plane normal. Omit for the native default. nanoCAD 26.0.7476 rejected all four explicit conditions on smooth unguided circular and mixed-profile solids. A default loft can have inclined walls at the ends. Keep an explicit end condition when it is a design requirement."
        };
        // Also optional because it is added after Obj. "default" is only an annotation and does
        // not fill in a value during validation.
        loft["properties"]!["closed"] = new JsonObject
        {
            ["type"] = "boolean",
            ["default"] = false,
            ["description"] =
                "Optional native closure along the ordered loft sections, joining last section back to first. This is distinct from each profile already being a closed planar boundary. Omit or use false for the established capped loft. Use distinct sections in their intended cyclic order; do not repeat the first handle. Native kernel determines admissible section/guide/path placement."
        };
        loft["description"] =
            "Create an independent direct solid through ordered, " +
            "existing closed planar profiles, retaining the sources. " +
            "Profiles may differ in shape and plane. Supply guides that meet " +
            "each profile, a single path_handle, or empty guide_handles and " +
            "null path_handle for an unguided loft. analyze_geometry mode=loft_guide_contacts " +
            "can inspect a guide against the profiles. Choose smooth or " +
            "ruled interpolation, optional closure and section normal " +
            "conditions. The native kernel determines admissibility. " +
            "Inspect the solid and use solid_section or " +
            "section_material_intervals to check intermediate geometry.";
        yield return loft;
    }

    /// <summary>
    /// Yields seven schemas, one per listed operation in order. The transform argument is cloned
    /// rather than attached, so the caller's object stays parentless and reusable across calls.
    /// </summary>
    internal static IEnumerable<JsonObject>
        FaceOperations(JsonObject transform)
    {
        foreach (var op in new[] { "offset_faces", "presspull_faces",
            "extrude_faces", "extrude_faces_along_path", "transform_faces",
            "taper_faces", "remove_faces" })
        {
            // minItems 1 with maxItems 1 means exactly one body handle.
            JsonObject handles = List(Handle(), 1);
            handles["maxItems"] = 1;
            // topology_token must be 64 uppercase hex characters. Face IDs are decimal strings
            // without leading zeros, e.g. "12" passes while "0" and "012" fail. At least one
            // unique ID is needed.
            JsonObject couple = new()
            {
                ["operation"] = Const(op),
                ["handles"] = handles,
                ["topology_token"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-F]{64}$"
                },
                ["faces"] = List(new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[1-9][0-9]*$"
                }, 1)
            };
            // Extras accumulate per operation, e.g. extrude_faces gets both distance and angle,
            // while taper_faces gets angle, base_point and draft_direction.
            if (op is "offset_faces" or "presspull_faces" or "extrude_faces")
                couple["distance"] = Num();
            if (op is "extrude_faces" or "taper_faces")
                couple["angle"] = Num();
            if (op is "taper_faces")
            {
                couple["base_point"] = Point();
                couple["draft_direction"] = Point();
            }
            // A fresh copy on each iteration avoids attaching the caller's node to a parent.
            if (op == "transform_faces")
                couple["transform"] = transform.DeepClone();
            if (op == "extrude_faces_along_path")
                couple["path_handle"] = Handle();
            JsonObject o = Obj(couple);
            // path_token is added after Obj, so it is optional in the schema, although the
            // description asks for it with a Helix path.
            if (op == "extrude_faces_along_path")
            {
                o["properties"]!["path_token"] = new JsonObject
                {
                    ["type"] = "string",
                    ["pattern"] = "^[0-9A-F]{64}$",
                    ["description"] =
                        "Current geometry.native_curve.curve_token from inspect_objects. Required for an exact native Helix; optional for established other paths. An explicit token checks the complete current path shape."
                };
            }
            // The default arm is reached only by remove_faces, the last operation not matched
            // above.
            string desc = op switch
            {
                "offset_faces" or "presspull_faces" =>
                    "Signed normal offset of existing faces, with " +
                    "adjacent geometry rebuilt by the kernel. Positive " +
                    "expands outward, negative inward. This is face " +
                    "push/pull, not automatic detection of a bounded " +
                    "screen region.",
                "extrude_faces" =>
                    "Extrude existing faces by signed distance, taper " +
                    "angle in radians (-pi/2,pi/2).",
                "extrude_faces_along_path" =>
                    "Grow the selected existing direct-body faces along " +
                    "one distinct committed exact native Line/Arc/Circle/" +
                    "Polyline/Ellipse/Spline/Helix path in the same Model " +
                    "Space, retaining the body handle and original path. " +
                    "Supply fresh path_token for an exact native Helix " +
                    "from inspect_objects; a host-stored Spline follows the " +
                    "actual Spline route. Complete native NURBS and Helix parameters remain checked in independent copies. Inspect its actual WCS endpoints/frame and plan the intended " +
                    "face/path placement; the native kernel determines " +
                    "applicability and growth orientation. The path is passed " +
                    "as an independent detached copy without automatic " +
                    "alignment, coordinate reconstruction, history or " +
                    "persistent association. Read-only source curves may " +
                    "remain on locked layers. Current topology/body ownership and complete retained path geometry/root data are checked before/after; opaque path-owned private payloads are not deeply verified. Native mutation runs once on " +
                    "the resident body, following the existing face-edit " +
                    "lifecycle; no detached success oracle or analytic " +
                    "volume target. Reacquire actual topology and review the " +
                    "shape in a meaningful engineering group. Runtime " +
                    "placement/kernel support remains unverified; a started " +
                    "failure remains unknown, never rolled_back.",
                "transform_faces" =>
                    "UNVERIFIED ON CURRENT HOST: native TransformFaces " +
                    "returned NotImplementedYet in the grouped check; do " +
                    "not promise this route. Apply translation/rotation/" +
                    "mirror/uniform scale to selected faces, healing " +
                    "neighboring geometry through the native kernel.",
                "taper_faces" =>
                    "Draft selected faces about WCS base_point along " +
                    "nonzero draft_direction; signed angle in radians " +
                    "(-pi/2,pi/2).",
                _ =>
                    "UNVERIFIED ON CURRENT HOST: native RemoveFaces " +
                    "returned NotImplementedYet in the grouped check; do " +
                    "not promise this route. Remove selected faces and let " +
                    "the native kernel heal the solid. Cannot guarantee " +
                    "arbitrary missing-face reconstruction."
            };
            // Every operation shares this prefix on topology tokens and rollback, followed by its
            // own text.
            o["description"] =
                "Edit selected faces of one independent direct body in " +
                "place. Read native face IDs and topology_token from " +
                "inspect_solid_topology; IDs are invalidated by topology " +
                "changes. Sole operation. ROLLBACK_NOT_GUARANTEED. " + desc;
            yield return o;
        }
    }

    /// <summary>
    /// Returns a single schema: exactly one target handle, an operator from the three names, and at
    /// least one distinct tool handle.
    /// </summary>
    internal static JsonObject BooleanOperation()
    {
        JsonObject handles = List(Handle(), 1);
        handles["maxItems"] = 1;
        JsonObject couple = new()
        {
            ["operation"] = Const("boolean_solid"),
            ["handles"] = handles,
            ["operator"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("union", "intersection", "subtract")
            },
            ["tool_handles"] = List(Handle(), 1)
        };
        // All four properties are required. The schema cannot express that the target must not
        // also be among the tools, so that rule exists only in the description.
        JsonObject o = Obj(couple);
        o["description"] =
            "Apply union, subtraction or intersection to one existing " +
            "independent direct Solid3d in place, preserving its handle " +
            "and display properties. tool_handles are ordered, distinct " +
            "committed top-level native Solid3d shapes in the same Model " +
            "Space; they remain unchanged and are never consumed, erased or " +
            "moved. The target cannot also be a tool. Enabled native history " +
            "flags on tool shapes are excluded, matching the existing " +
            "copy-boolean route. Each native boolean is applied in " +
            "order to the target using a detached copy of its tool. " +
            "Target feature histories, fields and unclassified " +
            "dependencies need their owning adapter; healthy target " +
            "drawing views/sections are retained and refreshed. Sole " +
            "operation. Detached preview rejects empty or invalid results " +
            "before native target mutation. A contained union tool or " +
            "nonintersecting subtraction may be a valid no-op; do not infer " +
            "design correctness from success or volume alone. " +
            "ROLLBACK_NOT_GUARANTEED: a started failure may leave a changed " +
            "target; inspect its geometry/history before dependent work. " +
            "Reacquire topology and review the intended result after a " +
            "meaningful group. New in332; native acceptance pending.";
        return o;
    }
}

/*
 * Produces three tool-input schemas for creating a Solid3d from a face of an existing solid, one
 * each for extrusion, revolve and sweep. Each pass builds a face reference and the common
 * properties, adds that kind's parameters, and wraps them through BasicModelingSchema.Obj. Sweep
 * then gains an extra path_token property. Finally a description is attached that joins shared
 * text with kind-specific text. The method is a lazy iterator, so the schemas are built fresh each
 * time the sequence is enumerated.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class SolidFaceProfileCreateSchema390
{
    internal static IEnumerable<JsonObject> Creates()
    {
        // The order of this array sets the yield order: extrusion, then revolve, then sweep.
        foreach (var kind in new[] { "extrusion", "revolve", "sweep" })
        {
            // native_id must be a decimal number without leading zeros, of 1 to 19 digits. For
            // example, "42" passes, while "0" and "042" fail. topology_token must be 64 uppercase
            // hex characters.
            var face = BasicModelingSchema.Obj(new JsonObject {
                ["handle"] = BasicModelingSchema.Handle(),
                ["topology_token"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-F]{64}$" },
                ["native_id"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[1-9][0-9]{0,18}$",
                    ["description"] = "Canonical positive Int64 native face ID from this source's current inspect_solid_topology snapshot." }});
            // kind is const for the current loop value, so each yielded schema matches only
            // requests of its own kind.
            var p = new JsonObject { ["type"] = ConstString("Solid3d"), ["kind"] = ConstString(kind),
                ["layer"] = new JsonObject { ["type"] = "string" }, ["profile_face"] = face };
            if (kind == "extrusion")
            {
                p["direction"] = BasicModelingSchema.Point();
                p["taper_angle"] = BasicModelingSchema.Num();
            }
            else if (kind == "revolve")
            {
                p["axis_origin"] = BasicModelingSchema.Point();
                p["axis_direction"] = BasicModelingSchema.Point();
                p["angle"] = BasicModelingSchema.Num();
                p["start_angle"] = BasicModelingSchema.Num();
            }
            else
            {
                p["path_handle"] = BasicModelingSchema.Handle();
                p["base_point"] = BasicModelingSchema.Point();
                p["align"] = BasicModelingSchema.Flag();
                p["bank"] = BasicModelingSchema.Flag();
                p["twist_angle"] = BasicModelingSchema.Num();
                // scale_factor is bounded to [1e-9, 1e9], so a zero or negative scale fails
                // validation.
                p["scale_factor"] = new JsonObject { ["type"] = "number",
                    ["minimum"] = 0.000000001, ["maximum"] = 1000000000.0 };
            }
            var schema = BasicModelingSchema.Obj(p);
            // path_token is added only for sweep. It goes into the properties object of the schema
            // already returned by Obj rather than into p, which makes it a listed property of the
            // wrapped object.
            if (kind == "sweep") schema["properties"]["path_token"] = new JsonObject { ["type"] = "string",
                ["pattern"] = "^[0-9A-F]{64}$",
                ["description"] = "Current geometry.native_curve.curve_token from inspect_objects. Required for an exact native Helix; optional for established other paths. An explicit token always checks the actual complete current path shape." };
            // The final branch of the conditional covers sweep, because the loop yields only these
            // three kinds.
            var shape = kind == "extrusion" ? "direction is the full WCS displacement vector (its length is extrusion distance), with taper_angle radians in (-pi/2,pi/2). This creates a separate matching boss/stock, rather than extending the source body." :
                kind == "revolve" ? "axis_origin and nonzero axis_direction define the WCS axis; angle in (0,2pi], start_angle radians. Plan a geometrically admissible face/axis placement." :
                "path_handle is a distinct retained exact native Line/Arc/Circle/Polyline/Ellipse/Spline/Helix. Supply fresh path_token for a native Helix; inspect the actual returned runtime type because a created helix may be stored as Spline. The native Helix path retains its full reported NURBS and native parameters in checked copies. base_point is WCS, align controls native profile alignment, bank native banking, twist_angle radians and scale_factor positive final scale. Plan the actual face/path frame before sweeping.";
            // The full description is the shared leading text, then the kind-specific shape text,
            // then the shared trailing text, so each schema differs only in its middle part.
            schema["description"] = "Create a new independent direct Solid3d from one selected current face of a committed exact native Solid3d in the same Model Space. Use profile_face instead of profile_handle: handle, exact topology_token and one faces[].native_id from inspect_solid_topology, never a MultiCAD face ID. Preserve the original source body and optional original path; only checked independent detached copies reach the native face-profile overload. The entire source topology must retain the actual face mapping in its clone; unavailable mapping rejects before append. Source native history flags must be disabled, as for existing solid-copy creation; documented or locked-layer read-only sources remain. Face geometry, placement and kernel eligibility determine whether a nonempty solid can be formed; no flattened boundary, tessellation or sampled reconstruction is used. " + shape + " No persistent association, feature or mate is created. Root geometry/identity/display/data is read back before append; opaque source-owned private records are not deeply verified and are disclosed when present. Inspect the returned body and the intended part view after a meaningful group. Native kernel applicability depends on the actual face/axis/path frame. Report any exact refusal or unknown outcome; supported ordinary curve/Region and loft routes remain available.";
            // Each schema is yielded as soon as it is complete; later kinds are not built until
            // the caller asks for them.
            yield return schema;
        }
    }

    /// <summary>
    /// ConstString produces a string schema fixed to one value.
    /// </summary>
    internal static JsonObject ConstString(string value) => new() { ["type"] = "string", ["const"] = value };
}

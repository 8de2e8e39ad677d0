/*
 * Builds route guidance for editing a model: each serialized node is read as a JSON element, its
 * parameters kind picks the write tools that apply, and the result pairs those per-feature routes
 * with fixed guidance text and flags about drawings and projections. Revolution features get a
 * direct angle route only under narrow conditions checked across all nodes first.
 * ModelExpressionWriter passes parameter preflight and execution straight to
 * ModelParameterGraphWriter410, always with its last argument false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge
{
    static class ModelEditRoutes
    {
        /// <summary>
        /// Returns an anonymous object. Only nodes that end up with at least one tool appear in its
        /// routes list.
        /// </summary>
        internal static object Describe(IEnumerable<object> nodes, string bodyId, bool complete, ISet<string> visibilitySketches)
        {
            var routes = new List<object>();
            // Set if any node is a drawing view, or if any node's parameters kind is "projection",
            // respectively; they only switch on the related guidance strings.
            bool drawing = false, projection = false;
            var elements = nodes.Select(Wire.Element).ToArray();
            // Holds only when complete is true and exactly one node is a revolve feature; with two
            // revolve features, neither gets set_model_revolution.
            bool revolutionComplete = complete && elements.Count(node => (node.GetProperty("runtime_type").GetString() ?? "").EndsWith(".RevolveFeature", StringComparison.Ordinal)) == 1;
            foreach (var node in elements)
            {
                string type = node.GetProperty("runtime_type").GetString();
                drawing |= type.EndsWith(".DrawingView", StringComparison.Ordinal);
                // Nodes with no parameters object or no kind are skipped, but they have already
                // counted toward the drawing flag.
                if (!node.TryGetProperty("parameters", out var p) || p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("kind", out var kind))
                {
                    continue;
                }
                string feature = kind.GetString();
                projection |= feature == "projection";
                // A profile gets tools only when profile_editing.reusable is JSON true, and a loft
                // only when loft_type is "Regular". Any other kind, or a failed condition, gives
                // an empty array, so that node has no route unless later steps add a tool.
                string[] tools = feature switch
                {
                    "sketch" => new[] { "set_model_sketch_support", "set_model_sketch_frame", "set_model_sketch_geometry", "create_model_profile_on_sketch", "add_sketch_constraints", "delete_sketch_constraints", "set_sketch_constraint_parameter", "set_model_parameter" },
                    "profile" when p.TryGetProperty("profile_editing", out var editing) && editing.TryGetProperty("reusable", out var reusable) && reusable.ValueKind == JsonValueKind.True => new[] { "add_model_extrusion_from_profile", "add_model_sweep_from_profile", "add_model_revolution_from_profile", "add_model_loft_from_profiles" },
                    "extrusion" => new[] { "set_model_parameter", "set_model_extrusion_extent", "set_model_extrusion_profile", "set_model_profile_regions", "edit_model_profile_elements", "delete_model_feature" },
                    "fillet" or "chamfer" => new[] { "set_model_parameter", "delete_model_feature" },
                    "revolution" => new[] { "set_model_parameter", "delete_model_feature" },
                    "sweep" => new[] { "set_model_sweep" },
                    "loft" when p.TryGetProperty("loft_type", out var loftType) && loftType.GetString() == "Regular" => new[] { "set_model_loft" },
                    "hole" => new[] { "set_model_hole" },
                    "thread" => new[] { "set_model_thread" },
                    "circular_pattern" => new[] { "set_model_circular_pattern" },
                    "mirror" => new[] { "set_model_mirror" },
                    "shell" => new[] { "set_model_shell_thickness", "delete_model_feature" },
                    "rectangular_pattern" => new[] { "set_model_rectangular_pattern", "set_model_pattern_element" },
                    _ => Array.Empty<string>(),
                };
                string id = node.GetProperty("mc_id").GetString();
                // Visibility editing is offered only for sketches whose mc_id is in the given set.
                if (feature == "sketch" && visibilitySketches.Contains(id)) tools = tools.Append("set_model_sketch_visibility").ToArray();
                double? angle = null;
                // Every check must pass: the node is not suppressed, its host solid matches bodyId
                // ignoring case, the extent is a positive-direction angle with a variable id,
                // angle2 is near zero, and angle is a number.
                if (feature == "revolution" && revolutionComplete && node.GetProperty("suppressed").ValueKind == JsonValueKind.False
                    && string.Equals(node.GetProperty("host_solid_id").GetString(), bodyId, StringComparison.OrdinalIgnoreCase)
                    && p.GetProperty("extent").GetString() == "Angle" && p.GetProperty("direction").GetString() == "Positive"
                    && p.GetProperty("angle_variable_id").ValueKind == JsonValueKind.String && p.GetProperty("angle2").ValueKind == JsonValueKind.Number
                    && DrawingProfileGeometry.Near(p.GetProperty("angle2").GetDouble(), 0d) && p.GetProperty("angle").ValueKind == JsonValueKind.Number)
                {
                    // Prepending puts the direct revolution tool ahead of set_model_parameter and
                    // delete_model_feature.
                    tools = tools.Prepend("set_model_revolution").ToArray();
                    // The stored angle is in radians, so π/2 becomes 90. Otherwise angle_degrees
                    // stays null.
                    angle = p.GetProperty("angle").GetDouble() * 180d / Math.PI;
                }
                if (tools.Length > 0) routes.Add(new { mc_id = id, kind = feature, writable_tools = tools, angle_degrees = angle });
            }
            // The drawing guidance fields are null unless their flag is set. The other strings are
            // the same on every call.
            return new
            {
                value_semantics = "route_guidance_not_preflight_or_full_capability_inventory",
                scoped_profile_exemplar_native_head_tokens = routes,
                drawing_relations_may_exist = projection,
                drawing_constraint_restart_guidance = projection ? "Inspect source handles and drawing constraints; use set_drawing_dimension/set_drawing_expression for persistent source drivers. Coordinate editing is not a replacement for a relation." : null,
                drawing_associativity_may_outpace_native_route_capability = drawing,
                drawing_followup_guidance = drawing ? "Review regenerated projections/sections and update independent dimensions after a significant shape change." : null,
                current_profile_parameter_value_semantics = "native_scoped_path: inspect current native inputs/relations/control tokens; initial annotation value alone does not prove driving behavior",
                restart_guidance = "Fresh history/topology, parameter identity, owner and consumer checks still apply. Readable variables are not all writable. Profile reuse checks actual consumers; feature deletion needs a fresh deletion token and eligible owning lifecycle.",
            };
        }
    }
    static class ModelExpressionWriter
    {
        /// <summary>
        /// The optional cancel callback defaults to null and is passed on unchanged.
        /// </summary>
        internal static void Preflight(ModelParameterArguments args, DocumentState state, Transaction tx, Action cancel = null)
            => ModelParameterGraphWriter410.Preflight(args, state, tx, cancel, false);

        /// <summary>
        /// Mirrors Preflight, so the same arguments and state should go through both.
        /// </summary>
        internal static Result Execute(ModelParameterArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
            => ModelParameterGraphWriter410.Execute(args, state, job, context, log, false);
    }
}

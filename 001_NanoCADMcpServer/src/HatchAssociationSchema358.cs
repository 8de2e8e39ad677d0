/*
 * Builds JSON Schema documents as JsonObject trees for editing a Hatch's associations with its
 * source curves. The operation schema is a oneOf of three variants made by Op: detach,
 * single-handle rebind and grouped rebind. The read and change schemas describe result objects,
 * and Change copies the caller's entity-reference schema into each slot that needs it. The private
 * helpers return a new node on every call, because a JsonNode can belong to only one parent.
 * Object closes each schema so that it accepts only the properties it lists.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Raw schema for fresh-token native Hatch association editing.</summary>
public static class HatchAssociationSchema358
{
    /// <summary>
    /// Each call creates a new node, because inserting one JsonNode instance under two parents
    /// throws InvalidOperationException.
    /// </summary>
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Array(JsonNode item) => new() { ["type"] = "array", ["items"] = item };

    /// <summary>
    /// Setting additionalProperties to false rejects any property not listed in properties. The
    /// required names are cast to JsonNode? because the JsonArray constructor takes a params
    /// JsonNode?[] array. If no names are passed, the required array is empty.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(value =>
            (JsonNode?)JsonValue.Create(value)).ToArray()),
    };

    /// <summary>
    /// Accepts 1 to 16 hex digits in either case; for example "1A3f" passes, while "" or a 17-digit
    /// value fails.
    /// </summary>
    private static JsonObject Handle() => new()
    {
        ["type"] = "string",
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$",
    };

    /// <summary>Grouped mutation schema.</summary>
    public static JsonObject Operation() => new()
    {
        ["oneOf"] = new JsonArray(
            Op("detach"),
            Op("rebind"),
            Op("rebind", grouped: true)),
        ["description"] =
            "Edit the existing native Hatch association lifecycle with its fresh hatch_token. detach removes only this Hatch's forward source IDs and reverse source reactors, preserving stored loops/fill and all source curves. rebind replaces its complete outer/holes. The existing outer_boundary_handle/hole_boundary_handles form uses one closed zero-width native Polyline (Line/Arc bulges), Circle or full Ellipse, or one actually closed native Spline per loop. Spline sources require WCS XY/Z0 controls; no projection/refit/chord approximation is performed. Existing inclined planes for other types remain. The outer_boundary_handles/hole_boundary_groups form supplies explicit source groups: each group is one of those closed curves or a connected closed chain of two or more native Line/Arc sources, ordered around the contour; member direction may differ. Forms cannot be mixed, and every source is distinct across all groups. Sources remain in the same requested space and retained Hatch OCS plane. Finite native curve intersections and detached Region face containment prove simple closed loops and strictly inside, separate, non-nested holes; no bbox inference or tessellation. Each native AppendLoop receives the full group of existing IDs; exact per-loop membership, roles, geometry and bidirectional links are verified. Native reversal/start offsets and equivalent NURBS basis/seam/split changes are allowed, assessed by native geometric equality/complete overlap with physical tolerance rather than identical controls/knots. Existing local shared Hatch links and unrelated readable metadata remain retained; fields, wide/annotative sources and foreign/unclassified reactors require their adapter. Model or active ordinary Paper. Patterns/island settings stay; native resident evaluation decides the fill; gradient conversion stays outside this operation. Dedicated batch of distinct Hatches with disjoint touched sources; actual bytes/cancellation bound admission. Started recovery/Undo is not guaranteed; unknown remains unresolved.",
    };

    /// <summary>Association read/preflight result schema.</summary>
    public static JsonObject Read() => Object(new JsonObject
    {
        ["candidate"] = Bool(),
        ["scope"] = Text(),
        ["actions"] = Array(Text()),
        ["required_inputs"] = Array(Text()),
        ["boundary_scope"] = Text(),
        ["boundary_types"] = Array(Text()),
        ["topology_verification"] = Text(),
        ["source_loops"] = Array(Object(new JsonObject
        {
            ["loop_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["loop_type"] = new JsonObject { ["type"] = "integer" },
            ["source_handles"] = Array(Handle()),
        }, "loop_index", "loop_type", "source_handles")),
    }, "candidate", "scope", "actions", "required_inputs", "boundary_scope",
       "boundary_types", "topology_verification");

    /// <summary>Association mutation result schema.</summary>
    public static JsonObject Change(JsonObject entityRef) => Object(new JsonObject
    {
        ["operation_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
        ["hatch_ref"] = entityRef.DeepClone(),
        ["action"] = Text(),
        ["hatch_token"] = Text(),
        ["associative"] = Bool(),
        ["previous_sources"] = Array(entityRef.DeepClone()),
        ["current_sources"] = Array(entityRef.DeepClone()),
        ["loop_count"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 },
        ["association_scope"] = Text(),
        ["verified_boundaries"] = Array(Object(new JsonObject
        {
            ["source_ref"] = entityRef.DeepClone(),
            ["boundary_type"] = Text(),
            ["role"] = new JsonObject { ["enum"] = new JsonArray("outer", "hole") },
        }, "source_ref", "boundary_type", "role")),
        ["verified_loops"] = Array(Object(new JsonObject
        {
            ["boundary_group_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["role"] = new JsonObject { ["enum"] = new JsonArray("outer", "hole") },
            ["source_refs"] = Array(entityRef.DeepClone()),
            ["geometry_scope"] = Text(),
        }, "boundary_group_index", "role", "source_refs", "geometry_scope")),
    }, "operation_index", "hatch_ref", "action", "hatch_token", "associative",
       "previous_sources", "current_sources", "loop_count", "association_scope",
       "verified_boundaries");

    /// <summary>
    /// Describes one boundary group in the grouped rebind form: a non-empty array of distinct
    /// handle strings. An empty group fails minItems.
    /// </summary>
    internal static JsonObject Handles() => new()
    {
        ["type"] = "array",
        ["minItems"] = 1,
        ["uniqueItems"] = true,
        ["items"] = Handle(),
    };

    /// <summary>
    /// Builds one branch of the oneOf in Operation. Because action is a const and Object closes the
    /// schema, at most one branch can match. For example, action "rebind" with
    /// outer_boundary_handle "2B" and hole_boundary_handles [] matches only the single form. If it
    /// also sends outer_boundary_handles, it matches neither rebind branch and fails, so the two
    /// forms cannot be mixed.
    /// </summary>
    internal static JsonObject Op(string action, bool grouped = false)
    {
        // handles must hold exactly one Hatch handle. hatch_token must be exactly 64 hex
        // characters.
        var o = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = "set_hatch_association" },
            ["handles"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 1,
                ["items"] = Handle(),
            },
            ["hatch_token"] = new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{64}$",
            },
            ["action"] = new JsonObject { ["const"] = action },
        };
        // These four fields are required in every variant; the rebind branches below add their own
        // pair.
        var required = new System.Collections.Generic.List<string>
        {
            "operation", "handles", "hatch_token", "action",
        };
        // The detach branch adds nothing here, so its payload may carry only the four base fields.
        if (action == "rebind")
        {
            if (grouped)
            {
                // The grouped form requires the outer source group and an array of hole groups,
                // where each hole group is itself a non-empty unique handle array.
                o["outer_boundary_handles"] = Handles();
                // The outer array has no minItems, so an empty array is valid and means the rebind
                // has no holes.
                o["hole_boundary_groups"] = Array(Handles());
                required.AddRange(["outer_boundary_handles", "hole_boundary_groups"]);
            }
            else
            {
                // The single form takes one handle for the outer loop.
                o["outer_boundary_handle"] = Handle();
                // Each hole is one handle, and this array has no minItems or uniqueItems bound.
                o["hole_boundary_handles"] = Array(Handle());
                required.AddRange(["outer_boundary_handle", "hole_boundary_handles"]);
            }
        }
        // The list becomes the params string[] for Object, which also closes this variant.
        return Object(o, required.ToArray());
    }
}

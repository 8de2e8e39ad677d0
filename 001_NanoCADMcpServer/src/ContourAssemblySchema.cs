/*
 * Builds JSON Schema objects for one contour assembly request of a given operation kind:
 * join_curves, explode_polyline, or any other kind, which gets the split_curve wording. Small
 * helpers make object, number-range, array, point and boolean fragments, and Operation combines
 * them into one closed object schema. The handle counts, expected source geometry, kind-specific
 * fields and optional workplane all depend on the kind. Each fragment is built fresh for each use,
 * because a System.Text.Json node can be attached to only one parent.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>JSON schemas for native Contour Assembly operations.</summary>
internal static class ContourAssemblySchema
{
    /// <summary>
    /// Makes every key of fields required, so no property built through this helper is optional; a
    /// key added to fields later is allowed but stays optional, because the required list is
    /// computed now.
    /// </summary>
    private static JsonObject Obj(JsonObject fields) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray(fields.Select(p => JsonValue.Create(p.Key)).ToArray()),
        ["properties"] = fields
    };

    private static JsonObject Num(double min, double max) => new()
    {
        ["type"] = "number",
        ["minimum"] = min,
        ["maximum"] = max
    };

    /// <summary>
    /// Requires at least min items; a null max leaves out maxItems, so the array has no upper
    /// bound, as join_curves uses for its handle and source lists.
    /// </summary>
    private static JsonObject Arr(JsonNode items, int min, int? max = null)
    {
        var a = new JsonObject { ["type"] = "array", ["minItems"] = min, ["items"] = items };
        if (max is not null) a["maxItems"] = max.Value;
        return a;
    }

    /// <summary>
    /// A point is exactly two numbers, each between minus and plus one million.
    /// </summary>
    private static JsonObject Point()
        => Arr(Num(-1000000, 1000000), 2, 2);

    private static JsonObject Flag()
        => new() { ["type"] = "boolean" };

    internal static JsonObject Operation(string kind)
    {
        var line = Obj(new JsonObject
        {
            ["type"] = new JsonObject { ["const"] = "Line" },
            ["start"] = Point(),
            ["end"] = Point()
        });
        // The sweep stops 1e-5 short of a full turn, so a whole circle cannot be described as an
        // Arc; start_angle may span -2π to 2π.
        var arc = Obj(new JsonObject
        {
            ["type"] = new JsonObject { ["const"] = "Arc" },
            ["center"] = Point(),
            ["radius"] = Num(0.001, 1000000),
            ["start_angle"] = Num(-Math.PI * 2, Math.PI * 2),
            ["sweep_angle"] = Num(0.0000001, Math.PI * 2 - 0.00001)
        });
        // Because Obj requires every key, each vertex must carry bulge and both widths, and a
        // polyline needs at least two vertices.
        var polyline = Obj(new JsonObject
        {
            ["type"] = new JsonObject { ["const"] = "Polyline" },
            ["closed"] = Flag(),
            ["vertices"] = Arr(Obj(new JsonObject
            {
                ["position"] = Point(),
                ["bulge"] = Num(-1000000, 1000000),
                ["start_width"] = Num(0, 1000000),
                ["end_width"] = Num(0, 1000000)
            }), 2)
        });

        // handles and expected_sources use the same count rule, which keeps them pairable by
        // index: exactly one item for the other kinds, two or more for join_curves.
        var fields = new JsonObject
        {
            ["operation"] = new JsonObject { ["const"] = kind },
            ["handles"] = Arr(new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^[0-9A-Fa-f]{1,16}$"
            }, kind == "join_curves" ? 2 : 1, kind == "join_curves" ? null : 1),
            ["expected_sources"] = Arr(new JsonObject
            {
                ["oneOf"] = new JsonArray(line, arc, polyline)
            }, kind == "join_curves" ? 2 : 1, kind == "join_curves" ? null : 1),
            ["erase_sources"] = Flag()
        };

        if (kind == "join_curves")
        {
            fields["closed"] = Flag();
            // reverse needs at least two Booleans but has no upper bound, so the schema does not
            // check that its length matches handles.
            fields["reverse"] = Arr(Flag(), 2);
        }
        if (kind == "split_curve")
        {
            fields["distances"] = Arr(Num(0, 1000000000), 1);
        }

        var op = Obj(fields);
        // Added after Obj has read fields, so workplane appears in properties, since fields is the
        // same instance, but is left out of required.
        fields["workplane"] = WorkplaneSchema.Input();
        op["description"] = "One sole operation per request, exact independent native Line/Arc/Polyline in WCSXY/Z0. Read complete geometry first; expected_sources follows handles in order. Arc angles are radians, positive CCW sweep. Polyline positions use point_ocs; include every bulge/start_width/end_width and closed. Constraints, fields, persistent dependencies and native model ownership require the owning adapter. Complete requests and results are bounded by actual serialized bytes; geometry is never truncated to a curve or vertex count. erase_sources is explicit: true replaces original entities with new handles, false retains originals as well. Returns contour_assembly_results with all source/generated refs; refresh handles before further editing. New curves copy display properties of the FIRST source; source application metadata, fields and dependencies are not copied. "
            + kind switch
            {
                "join_curves" => "Join at least two OPEN sources in explicit handle order into one Polyline. reverse has one Boolean per source: traverse it backward when true; signed arc bulges and taper widths follow traversal. All joining endpoints must coincide within1e-7mm; closed=true additionally requires the last endpoint at the first. Does not bridge gaps, sort inputs, remove intersections or infer a simple region. Only active segment widths are retained; open terminal metadata is not part of an edge.",
                "explode_polyline" => "Decompose one Polyline into every exact Line/Arc segment. Widths must be zero because Line/Arc cannot retain them. Native Arcs are always CCW, so clockwise source arc segments reverse stored endpoints while preserving the same locus. Generated refs follow source segment order.",
                _ => "Divide a Line/Arc/Polyline at strictly increasing distances in mm along its STORED direction, including true arc lengths. Open sources need internal cuts and yield N+1 pieces. Closed Polyline accepts0 as a seam, distances must be less than perimeter; yields N open pieces, final piece wraps across the original seam. A single cut opens a closed Polyline. Source type, curvature and interpolated taper widths are retained; there is no discarded interval. Closed results may repeat first point as the final endpoint of an OPEN path."
            }
            + " Inspect API geometry and a visual checkpoint after a meaningful group.";
        // Rewrites two phrases of the finished text to cover the workplane option; Replace changes
        // the text only while those exact phrases still appear above.
        op["description"] = op["description"]!.GetValue<string>()
            .Replace("in WCSXY/Z0", "in one explicit workplane (WCSXY/Z0 when omitted)")
            .Replace("Polyline positions use point_ocs", "expected_sources positions and Arc angles use the supplied local frame; with no workplane Polyline positions use point_ocs");

        return op;
    }
}

/*
 * Builds JSON Schema fragments as mutable System.Text.Json.Nodes trees for two drawing operations,
 * query_objects and inspect_objects. ApplyInput is the input-side entry point: it parses an
 * existing input schema, overwrites or adds the property schemas from QueryProperties or
 * InspectProperties, widens the query type enum, and serializes the result back to a JsonElement.
 * CompactEntityOutput, MatchSemanticsOutput and SummaryOutput return output-side schemas for
 * entity details, filter semantics and paged summaries. No state is shared between calls: each
 * call allocates fresh nodes, and objects built through the Object helper are closed with a
 * required list.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>
/// Stateless schema builder; apart from two text constants, every member builds new nodes per call,
/// so a caller may mutate or re-parent what it receives without affecting later calls.
/// </summary>
internal static class TargetedReadSchema407
{
    /// <summary>
    /// Prose stating the query filter rules as one compile-time concatenated string; it begins with
    /// a space, as InspectDescription does, so joining it onto preceding text keeps the words
    /// apart.
    /// </summary>
    internal const string QueryDescription =
        " Optional bounds filters finite WCS XY or XYZ candidate envelopes, never exact geometric " +
        "intersections. Ordinary entities use reported native extents. MInsert uses a conservative " +
        "spacing envelope because its native getter can cover only the seed: absolute row/column travel " +
        "expanded for plausible owner/definition scale and arbitrary grid orientation. This may overselect; " +
        "within requires the entire conservative envelope inside the query and may exclude other " +
        "geometrically contained arrays. No grid cells are enumerated or exploded. Unavailable extents and infinite Ray/Xline entities are excluded explicitly in match_semantics. " +
        "Optional text searches literal TEXT, decoded plain MTEXT/MLeader and explicit dimension overrides, " +
        "without evaluating Fields or searching Table cells/nested block attributes. Optional block_definition filters canonical named dynamic definitions or direct ordinary definitions. " +
        "Predicates combine with AND; carry identical filters and space on every cursor page. Empty filtered pages with next_cursor are valid; continue until complete.";
    internal const string InspectDescription =
        " Optional sections selects compact detail: [] returns identity/type/layer/space and owner only; appearance returns stored display properties without geometry; " +
        "geometry returns the native stored shape; editing also requests available native edit tokens and complete " +
        "editor observations in geometry. drawing_dependencies is opt-in: inspect a curve before changing a " +
        "boundary or hole, or distinguish a block insertion from the definition shared with other insertions. The default retains the " +
        "original full detail. Select only information needed for the requested task. Polyline2d reports actual stored vertex kinds/WCS positions without converting a fitted contour; Point/Ray/Xline are readable existing entities. Native fitted/periodic Spline observation does not certify every editing or analysis route.";

    private static JsonObject Text() => new() { ["type"] = "string" };
    /// <summary>
    /// Boolean that defaults to false, used for case_sensitive and summary_only.
    /// </summary>
    private static JsonObject Flag() => new() { ["type"] = "boolean", ["default"] = false };
    /// <summary>
    /// String restricted to the given values in the given order.
    /// </summary>
    private static JsonObject Enum(params string[] values)
        => new()
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(values.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray())
        };
    /// <summary>
    /// Closed object: any key not listed in properties fails validation, and with no required names
    /// the required array is empty, as for block_definition, which enforces its requirement through
    /// anyOf instead.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required)
        => new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = new JsonArray(required.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray())
        };
    /// <summary>
    /// Fixed-length number array; with dimension 2, [1.5, -3] passes while [1.5] and [1, 2, 3]
    /// fail.
    /// </summary>
    private static JsonObject BoundsPoint(int dimension) => new()
    {
        ["type"] = "array",
        ["minItems"] = dimension,
        ["maxItems"] = dimension,
        ["items"] = new JsonObject { ["type"] = "number" }
    };

    internal static JsonObject QueryProperties()
    {
        // min and max are required and mode is optional; both corners come from the same dimension
        // argument, so one branch never mixes 2D and 3D points.
        JsonObject Bounds(int dimension)
        {
            var properties = new JsonObject
            {
                ["min"] = BoundsPoint(dimension),
                ["max"] = BoundsPoint(dimension),
                ["mode"] = Enum("intersects", "within")
            };
            return Object(properties, "min", "max");
        }
        // Handle must be 1 to 16 hex digits, so "1F" passes but "0x1F" fails on the x and a
        // 17-digit value fails on length; no key is required at this level.
        JsonObject query = Object(new JsonObject
        {
            ["handle"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{1,16}$" },
            ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
            ["case_sensitive"] = Flag()
        });
        // Requires at least one predicate: {} fails, {"handle":"1F"} passes, and supplying both
        // handle and name also passes.
        query["anyOf"] = new JsonArray(
            new JsonObject { ["required"] = new JsonArray("handle") },
            new JsonObject { ["required"] = new JsonArray("name") });
        query["description"] =
            "Exact definition handle and/or name; both supplied predicates must match. Named canonical definition for dynamic insertions, direct definition for ordinary insertions/MInsert arrays. Name comparison defaults case-insensitive.";
        JsonObject bounds = new();
        // The branches are mutually exclusive because their point lengths differ, so exactly one
        // matches; min [0,0] with max [1,1,1] matches neither and is rejected.
        bounds["oneOf"] = new JsonArray(Bounds(2), Bounds(3));
        bounds["description"] =
            "WCS rectangle [x,y] or spatial box [x,y,z] in drawing units. Both corners use the same dimension. Candidate extents use native bounds or a conservative whole-grid envelope for MInsert. Unavailable extents are counted separately.";
        // Only value is required; match and case_sensitive may be omitted.
        JsonObject text = Object(new()
        {
            ["value"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
            ["match"] = Enum("contains", "equals"),
            ["case_sensitive"] = Flag()
        }, "value");
        text["description"] =
            "Literal ordinary note content or explicit dimension override; decoded plain MTEXT/MLeader when available. No Field evaluation, Table-cell scan or nested block-attribute traversal. match defaults contains, case_sensitive defaults false.";
        // Flag already carries default false; the description is added to this fresh node.
        JsonObject summary = Flag();
        summary["description"] =
            "Count filtered objects by type and layer and combine WCS XYZ bounds. For a paged summary, follow next_cursor with the same filters, sum page counts by type/layer and take the union of page bounds. aggregation_scope distinguishes entire_query from this_page.";
        JsonObject bodyName = new()
        {
            ["type"] = "string",
            ["minLength"] = 1,
            ["description"] =
                "Find a top-level Model solid by exact part name or its legacy label, case-insensitive. body_name_match_source identifies caption and alias matches. Names may repeat."
        };
        // ApplyInput changes only the properties member of the incoming schema, so whether these
        // keys are required depends on that schema's own required list.
        return new JsonObject
        {
            ["bounds"] = bounds,
            ["text"] = text,
            ["block_definition"] = query,
            ["body_name"] = bodyName,
            ["summary_only"] = summary
        };
    }

    internal static JsonObject InspectProperties()
    {
        // The erase_assessment schema comes from EraseAssessmentSchema444.Input().
        JsonObject properties = new()
        {
            ["erase_assessment"] = EraseAssessmentSchema444.Input()
        };
        // uniqueItems rejects ["geometry","geometry"]; an empty array is valid and is distinct
        // from omitting sections.
        properties["sections"] = new JsonObject
        {
            ["type"] = "array",
            ["uniqueItems"] = true,
            ["items"] = Enum("geometry", "editing", "appearance", "drawing_dependencies"),
            ["description"] =
                "Omit for full detail. [] reads identities and owner only. geometry reads shape; editing reads shape plus available native editing metadata/tokens; appearance reads stored display properties. drawing_dependencies reads selected curve reactors, verified Hatch loop members and native dimension point roles, or an insertion and its current shared definition and direct references. Independent annotations and model history require separate inspection. No geometry arrays/history/fields are read for identity-only or appearance-only requests."
        };
        return properties;
    }

    /// <summary>
    /// Takes an existing input schema for the named operation and returns a patched copy; the
    /// incoming element itself is not modified.
    /// </summary>
    internal static JsonElement ApplyInput(string operation, JsonElement input)
    {
        // Any other operation gets its input back unchanged.
        if (operation != "query_objects" && operation != "inspect_objects") return input;
        // JsonElement is read-only, so the raw text is parsed into a mutable tree; an input
        // lacking an object-valued properties member makes these lines throw instead of returning.
        var root = JsonNode.Parse(input.GetRawText())!.AsObject();
        var properties = root["properties"]!.AsObject();
        // Same-named keys are overwritten. DeepClone is needed because each value is still
        // parented to the temporary object from QueryProperties or InspectProperties, and
        // System.Text.Json throws when a node that already has a parent is added elsewhere.
        foreach (var entry in operation == "query_objects" ? QueryProperties() : InspectProperties())
            properties[entry.Key] = entry.Value!.DeepClone();
        // Runs only when types.items.enum exists as an array; otherwise the type list is left as
        // it is.
        if (operation == "query_objects" &&
            properties["types"]?["items"]?["enum"] is JsonArray typeValues)
        {
            foreach (string type in new[] { "Polyline2d", "Polyline3d", "Point", "Ray", "Xline" })
            {
                // Appends only the names that are absent, so nothing is duplicated:
                // ["Line","Point"] becomes
                // ["Line","Point","Polyline2d","Polyline3d","Ray","Xline"].
                if (!typeValues.Any(value => value?.GetValue<string>() == type)) typeValues.Add(type);
            }
        }
        // Serializes the patched tree back to an immutable element.
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// The caller's reference schema is cloned once for ref and once for owner_ref, because one
    /// node cannot sit under two parents and the original stays unattached for the caller.
    /// </summary>
    internal static JsonObject CompactEntityOutput(JsonObject reference)
    {
        // Eight identity keys are required; geometry, drawing_dependencies, properties, warnings
        // and body_name are optional, and the three open objects accept any members.
        JsonObject output = Object(new()
        {
            ["ref"] = reference.DeepClone(),
            ["type"] = Text(),
            ["runtime_type"] = Text(),
            ["layer"] = new JsonObject { ["anyOf"] = new JsonArray(
                Object(new()
                {
                    ["name"] = Text(), ["handle"] = new JsonObject { ["anyOf"] = new JsonArray(Text(), new JsonObject { ["type"] = "null" }) }
                }, "name", "handle"),
                new JsonObject { ["type"] = "null" }) },
            ["space"] = Text(),
            ["detail_support"] = Text(), ["body_name"] = Text(), ["coordinate_system"] = new JsonObject { ["const"] = "WCS" },
            ["owner_ref"] = reference.DeepClone(), ["geometry"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = true },
            ["drawing_dependencies"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = true },
            ["properties"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = true },
            ["warnings"] = new JsonObject { ["type"] = "array", ["items"] = Text() }
        }, "ref", "type", "runtime_type", "layer", "space", "detail_support", "coordinate_system", "owner_ref");
        output["description"] = "Compact selected native sections, with required identity and owner. Omitted geometry/properties were not requested; this is not an unavailable or truncated observation.";
        return output;
    }
    internal static JsonObject MatchSemanticsOutput()
    {
        // The const members fix exact_geometry_intersection to false, unavailable_bounds_policy to
        // "excluded" and minsert_bounds_kind to one value; five keys are required, the rest
        // optional.
        JsonObject output = Object(new()
        {
            ["coordinate_system"] = Enum("WCS_XY", "WCS_XYZ"),
            ["predicate"] = Text(),
            ["exact_geometry_intersection"] = new JsonObject { ["type"] = "boolean", ["const"] = false },
            ["unavailable_bounds_policy"] = new JsonObject { ["type"] = "string", ["const"] = "excluded" },
            ["unavailable_bounds_count_on_page"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 },
            ["bounds_kind"] = Text(), ["ordinary_bounds_kind"] = Text(),
            ["minsert_bounds_kind"] = new JsonObject { ["type"] = "string", ["const"] = "conservative_minsert_spacing_envelope" },
            ["minsert_bounds_scope"] = Text(), ["minsert_within_semantics"] = Text()
        }, "coordinate_system", "predicate", "exact_geometry_intersection",
            "unavailable_bounds_policy", "unavailable_bounds_count_on_page");
        output["description"] = "Ordinary reported native extents plus an explicitly conservative MInsert whole-grid spacing envelope. Intersects may overselect; within requires full conservative-envelope containment and is not exhaustive geometric containment. No cell enumeration or exact bbox claim.";
        // spatial and body_name each accept either their object schema or null.
        JsonObject properties = new()
        {
            ["spatial"] = new JsonObject { ["anyOf"] = new JsonArray(output, new JsonObject { ["type"] = "null" }) },
            ["body_name"] = new JsonObject { ["anyOf"] = new JsonArray(Object(new()
            {
                ["scope"] = Enum("top_level_model_solid_part_name_history_name_or_group_description", "top_level_model_solid_effective_name"),
                ["match"] = Enum("ordinal_ignore_case_equals"),
                ["page_solids_excluded_unavailable_name"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 }
            }, "scope", "match", "page_solids_excluded_unavailable_name"), new JsonObject { ["type"] = "null" }) }
        };
        // The outer object lists no required keys and allows extra members, so a response may
        // carry either section, both, or neither.
        return new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = true, ["properties"] = properties,
            ["description"] = "Actual combined-filter scope and per-page unavailable count; literal text/definition scope. Omitted when no additional filters were requested. bounds_kind identifies native versus conservative array envelope semantics."
        };
    }
    internal static JsonObject SummaryOutput()
    {
        // Non-negative integer shared by every counter below.
        JsonObject Count() => new() { ["type"] = "integer", ["minimum"] = 0 };
        // Groups("layer") accepts arrays such as [{"layer":"0","count":4}], where both keys are
        // required and no others are allowed.
        JsonObject Groups(string key) => new()
        {
            ["type"] = "array",
            ["items"] = Object(new() { [key] = Text(), ["count"] = Count() }, key, "count")
        };
        JsonObject Point3() => new()
        {
            ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3, ["items"] = new JsonObject { ["type"] = "number" }
        };
        // Summary bounds are always three-element points, even when the query filtered with a 2D
        // rectangle.
        JsonObject bounds = Object(new()
        {
            ["min"] = Point3(), ["max"] = Point3(), ["coordinate_system"] = new JsonObject { ["const"] = "WCS" },
            ["kind"] = new JsonObject { ["const"] = "combined_candidate_envelope" }
        }, "min", "max", "coordinate_system", "kind");
        // bounds is required but may be null, while next_cursor is optional and, when present, may
        // be a string or null.
        return Object(new()
        {
            ["summary_only"] = new JsonObject { ["const"] = true },
            ["complete"] = new JsonObject { ["type"] = "boolean" },
            ["next_cursor"] = new JsonObject { ["type"] = new JsonArray("string", "null") },
            ["aggregation_scope"] = Enum("entire_query", "this_page"),
            ["total_count"] = Count(),
            ["by_type"] = Groups("type"),
            ["by_layer"] = Groups("layer"),
            ["by_body_name_match_source"] = Groups("source"),
            ["bounds"] = new JsonObject { ["anyOf"] = new JsonArray(bounds, new JsonObject { ["type"] = "null" }) },
            ["bounds_unavailable_count"] = Count(),
            ["spatial_excluded_unavailable_bounds_count"] = Count(),
            ["page_solids_excluded_unavailable_name"] = Count(),
            ["space"] = Enum("model", "paper")
        },
        "summary_only", "complete", "total_count", "by_type", "by_layer", "bounds",
        "bounds_unavailable_count", "spatial_excluded_unavailable_bounds_count", "space");
    }
}

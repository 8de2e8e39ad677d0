/*
 * Builds the strict JSON Schemas for one section-cut request and for the two result shapes that
 * report on it. Small factory helpers each return a fresh node. Object marks every listed field
 * required and forbids extra properties, so every object schema here is closed. Operation
 * assembles the request from its target views and a two-point line. Read and Change wrap a
 * reference schema supplied by the caller and clone it wherever they place it.
 */
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

/// <summary>Exact strict JSON Schema for the compact Section route and read.</summary>
internal static class SectionCutSchema351
{
    /// <summary>
    /// Builds a non-empty string capped at maximum characters, which is 4096 unless the caller
    /// passes another limit.
    /// </summary>
    private static JsonObject Text(string description, int maximum = 4096) => new()
    {
        ["type"] = "string", ["minLength"] = 1, ["maxLength"] = maximum,
        ["description"] = description
    };

    /// <summary>
    /// Accepts one to sixteen hex digits in either case; maxLength repeats the bound that the
    /// pattern already sets.
    /// </summary>
    private static JsonObject Handle(string description) => new()
    {
        ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 16,
        ["pattern"] = "^[0-9A-Fa-f]{1,16}$", ["description"] = description
    };

    /// <summary>
    /// Accepts only a brace-wrapped GUID written as 8-4-4-4-12 hex groups in either case.
    /// </summary>
    private static JsonObject Id(string description) => new()
    {
        ["type"] = "string",
        ["pattern"] = "^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$",
        ["description"] = description
    };

    /// <summary>
    /// Requires exactly 64 hex characters, the length of a hex SHA-256 digest, and attaches no
    /// description.
    /// </summary>
    private static JsonObject Token() => new() { ["type"] = "string", ["pattern"] = "^[0-9A-Fa-f]{64}$" };

    /// <summary>
    /// Sets no maxItems, so a caller that needs an upper bound must add it afterwards, as Operation
    /// does.
    /// </summary>
    private static JsonObject Array(JsonNode value, int minimum = 0) => new()
    { ["type"] = "array", ["minItems"] = minimum, ["items"] = value };

    /// <summary>
    /// The required array and the properties keep the order of the arguments. Each field schema
    /// becomes a child of the new object, so a node passed in must not already belong to another
    /// parent.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Schema)[] fields) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray(fields.Select(field => (JsonNode)JsonValue.Create(field.Name)).ToArray()),
        ["properties"] = new JsonObject(fields.Select(field => new KeyValuePair<string, JsonNode?>(field.Name, field.Schema)))
    };

    internal static JsonObject Operation()
    {
        // Each target names a view by layout handle and view handle and pins its expected name and
        // token; all four fields are required.
        var target = Object(
            ("layout_handle", Handle("Current owning layout handle.")),
            ("handle", Handle("Exact current view handle.")),
            ("expected_name", Text("Current native name.")),
            ("view_token", Token()));

        // Each point is exactly three numbers within ±1e6, and the outer array needs at least two
        // points.
        var line = Array(new JsonObject
        {
            ["type"] = "array", ["minItems"] = 3, ["maxItems"] = 3,
            ["items"] = new JsonObject { ["type"] = "number", ["minimum"] = -1e6, ["maximum"] = 1e6 }
        }, 2);
        // Caps the outer array as well, so section_line holds exactly two points.
        line["maxItems"] = 2;

        // The constant on operation means this schema matches only that one request; targets needs
        // at least one view.
        var schema = Object(
            ("operation", new JsonObject { ["const"] = "set_section_view_cut" }),
            ("section_id", Id("Current exact native Section ID, not a drawing handle.")),
            ("section_token", Token()),
            ("targets", Array(target, 1)),
            ("section_line", line));

        schema["description"] = "Move or resize an existing ordinary two-point native Plane section cut in its retained viewing/vertical basis. Select every associated view and descendant, possibly on different existing layouts, with fresh get_drawing_views tokens. The native section/view identities, explicit selected Model sources, placed view planes/scales/settings and model bodies remain. It regenerates the retained views; no new Section, source reconstruction, owner reset, live cut, offset/jog/notch edit or layout transfer. Read section_cut metadata first. Recovery and Undo are not guaranteed.";
        return schema;
    }

    /// <summary>
    /// Deep-clones the reference schema because a JSON node can have only one parent, and inserting
    /// the caller's node directly would fail if it were already attached elsewhere.
    /// </summary>
    internal static JsonObject Read(JsonNode reference) => Object(
        ("section_ref", reference.DeepClone()),
        ("section_id", Text("Actual native section ID.")),
        ("section_token", Token()),
        ("scope", Text("Resident two-point native plane cut; complete section/root token.")));

    /// <summary>
    /// Clones reference twice, once for section_ref and once as the item schema of view_refs,
    /// because one node cannot sit in both places. operation_index is an unbounded integer, while
    /// processing_count must be zero or more.
    /// </summary>
    internal static JsonObject Change(JsonNode reference) => Object(
        ("operation_index", new JsonObject { ["type"] = "integer" }),
        ("section_ref", reference.DeepClone()),
        ("section_id", Text("Retained native section ID.")),
        ("section_token", Token()),
        ("view_refs", Array(reference.DeepClone())),
        ("processing_count", new JsonObject { ["type"] = "integer", ["minimum"] = 0 }),
        ("processing_inventory_sha256", Token()),
        ("processing_scope", Text("SDK configuration-derived processing inventory; each view retains its separate explicit selected sources.")));
}

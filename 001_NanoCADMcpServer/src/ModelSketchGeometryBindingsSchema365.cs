/*
 * Builds the JSON Schema for a read result that lists a sketch's current geometry members, its
 * solver scope and the mapping from solver objects to constraint IDs. Each small helper returns a
 * new node. Nullable widens a schema to also accept null, and Object makes a closed object that
 * requires every field passed in. Read nests the geometry, constraint and scope schemas into the
 * result and extends the geometry schema after it is constructed.
 */
namespace NanoCAD.McpServer;

using System.Text.Json.Nodes;

internal static class ModelSketchGeometryBindingsSchema365
{
    private static JsonObject Text() => new() { ["type"] = "string" };
    private static JsonObject Bool() => new() { ["type"] = "boolean" };
    private static JsonObject Array(JsonObject item) => new() { ["type"] = "array", ["items"] = item };
    /// <summary>
    /// Accepts either a value matching item or JSON null. item becomes a child here, so it must not
    /// already have a parent.
    /// </summary>
    private static JsonObject Nullable(JsonObject item) => new()
    {
        ["anyOf"] = new JsonArray(item, new JsonObject { ["type"] = "null" })
    };
    /// <summary>
    /// Field order is kept in both properties and required. A repeated name overwrites its schema
    /// in properties but appears twice in required.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonObject Schema)[] fields)
    {
        var properties = new JsonObject();
        foreach (var field in fields) properties[field.Name] = field.Schema;
        return new()
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["properties"] = properties,
            ["required"] = new JsonArray(fields.Select(field => (JsonNode)JsonValue.Create(field.Name)!).ToArray())
        };
    }

    internal static JsonObject Read()
    {
        // geometry, constraint and scope are each inserted into exactly one parent below, as the
        // single-parent rule for nodes demands.
        var geometry = Object(
            ("element_id", Text()), ("native_geometry_type", Text()),
            ("contained_nonprojection", Bool()), ("contained_projection", Bool()),
            ("native_gs_marker", Nullable(Text())), ("marker_element_id", Nullable(Text())),
            ("marker_status", Text()), ("marker_geometry_equivalent", Nullable(Bool())));
        // This property and the reason on the next statement are added after Object has built
        // required, so both stay optional in a geometry member.
        geometry["properties"]!["fully_constrained"] = new JsonObject
        {
            ["type"] = "boolean",
            ["description"] = "Native PlanarSketch Boolean for this exact current geometry member, when available. False does not distinguish remaining degrees of freedom from overconstraint."
        };
        geometry["properties"]!["fully_constrained_unavailable_reason"] = Text();
        var constraint = Object(
            ("native_object_id", Text()), ("constraint_ids", Array(Text())),
            ("current_geometry_id", Nullable(Text())),
            ("current_marker_roundtrip_proved", Bool()));
        var scope = Object(
            ("document_id", Text()), ("sketch_id", Nullable(Text())),
            ("scope_id", Nullable(Text())), ("network", Text()));
        // Lists such as geometry_members, solver_members and unmapped_constraint_ids may be null
        // rather than empty, while the Boolean completeness flags beside them are always required.
        var change = Object(
            ("scope", Text()), ("sketch_id", Text()), ("native_document_id", Text()),
            ("geometry_members_complete", Bool()), ("geometry_members", Nullable(Array(geometry))),
            ("solver_scope", Nullable(scope)), ("solver_mapping_complete", Bool()),
            ("solver_members", Nullable(Array(constraint))),
            ("unmapped_constraint_ids", Nullable(Array(Text()))),
            ("unavailable_reason", Nullable(Text())),
            ("independent_storage_ownership", Text()),
            ("edit_context_alias_mapping", Text()), ("driving_edit_scope", Text()));
        change["description"] = "Actual current native sketch geometry/member IDs, native GS-marker roundtrip and exact scoped solver object-to-constraint identity. Abstract GUID geometry is valid and does not require a standalone DBObject, handle or DbGeometry. A marker is read from native geometry and passed to the public lookup; IDs are never cast to markers. Geometric coincidence never supplies an alias proof. solver_mapping_complete requires agreement in both directions between native object mapping and every returned constraint reference; it does not prove that every solver object maps to a current geometry item. Constraint references absent from the current geometry remain explicit native IDs with current_geometry_id=null. Missing inventory/mapping stays unavailable. This read does not enter edit mode, solve, add constraints, initialize storage or prove an independently editable geometry/variable owner. Existing source-driven native constraints remain a separate applicable route; select it when the design uses drawing sources. No driving change or fully constrained status is inferred from this observation.";
        return change;
    }
}

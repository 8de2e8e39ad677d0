/*
 * Builds the JSON input schema for a solid-topology request by copying the model-variables schema
 * and adding optional flags and query objects for native faces and edges. Input parses the base
 * schema's raw text into a new mutable JsonObject, adds four entries under "properties", and
 * serializes the result back to a JsonElement. Vector3 and MinimumNumber create the small
 * fragments that face_query reuses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NanoCAD.McpServer;

internal static class SolidTopologySchema
{
    internal static JsonElement Input()
    {
        // Parsing GetRawText gives a separate, editable copy, so the additions never change the
        // element returned by ModelVariablesSchema. AsObject and the null-forgiving operators
        // require the base schema's root to be an object that already has a "properties" entry.
        JsonObject schema = JsonNode.Parse(ModelVariablesSchema.Input().GetRawText())!.AsObject();
        // Both flags default to false, so a request that leaves them out reads no MultiCAD face or
        // edge IDs.
        schema["properties"]!["include_native_model_faces"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "Also read current MultiCAD face IDs and planar/cylindrical support data for a native Mc3dSolid. These identities differ from B-rep native_id and must be reacquired after rebuild." };
        schema["properties"]!["include_native_model_edges"] = new JsonObject { ["type"] = "boolean", ["default"] = false, ["description"] = "Also read current MultiCAD model edge IDs, geometry and edge_token for feature bindings. Distinct from B-rep IDs; reacquire after rebuild." };
        // additionalProperties false rejects any key not listed here, and only boundary_of_face_id
        // is required. snapshot_token must be exactly 64 uppercase hexadecimal characters, so
        // lowercase input fails validation. Pages start at start_index 0 or higher and hold at
        // least one entry.
        schema["properties"]!["edge_query"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("boundary_of_face_id"), ["description"] = "Find actual boundary edges of one face. Default model takes model_face_id and returns model_edge_id/edge_token for parametric features. For direct edits use brep with the native face ID and its snapshot_token. Read WCS endpoints, bounds and circular supports to distinguish candidates. circle is a full ring; circular_arc is one trimmed edge. Omit curve for all types. Page with next_index at the same revision.", ["properties"] = new JsonObject { ["identity_space"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("model", "brep"), ["default"] = "model" }, ["snapshot_token"] = new JsonObject { ["type"] = "string", ["pattern"]="^[0-9A-F]{64}$", ["description"]="Required for brep only. Use the inspected face's body snapshot." }, ["boundary_of_face_id"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 }, ["curve"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("line", "circle", "circular_arc") }, ["start_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 }, ["page_size"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 } } };
        // Only surface is required. angle_tolerance_degrees must be between 0 and 90 inclusive.
        // max_distance, min_radius and max_radius must each be 0 or more. Each Vector3 call
        // returns a new node, because a JsonNode can belong to only one parent.
        schema["properties"]!["face_query"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("surface"), ["description"] = "Find planar or cylindrical supports. Default model IDs address parametric features. brep returns direct face and boundary edge IDs and snapshot_token for direct edits and measurements. Adjacency requires a current face ID in the same identity space. Direction is unsigned; datum distance is to the infinite axis or plane. Page with next_index at the same revision. brep pages by surface type and adjacency before geometric or material filters; inspect all pages and unresolved entries before claiming a unique match.", ["properties"] = new JsonObject { ["surface"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("plane", "cylinder") }, ["identity_space"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("model", "brep"), ["default"] = "model" }, ["cylinder_role"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("bore", "external"), ["description"] = "For brep cylinders only. Verify the side containing material on a transverse section through a complete cylindrical band." }, ["direction"] = Vector3(), ["angle_tolerance_degrees"] = new JsonObject { ["type"] = "number", ["minimum"] = 0, ["maximum"] = 90 }, ["datum_point"] = Vector3(), ["max_distance"] = MinimumNumber(0), ["min_radius"] = MinimumNumber(0), ["max_radius"] = MinimumNumber(0), ["adjacent_to_face_id"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 }, ["start_index"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 }, ["page_size"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 } } };
        return JsonSerializer.SerializeToElement(schema);
    }
    /// <summary>
    /// Accepts exactly three numbers, for example [0, 0, 1]; two or four items fail validation.
    /// </summary>
    internal static JsonObject Vector3()=>new(){["type"]="array",["minItems"]=3,["maxItems"]=3,["items"]=new JsonObject{["type"]="number"}};
    /// <summary>
    /// The minimum is inclusive, so MinimumNumber(0) accepts 0.
    /// </summary>
    internal static JsonObject MinimumNumber(double value)=>new(){["type"]="number",["minimum"]=value};
}

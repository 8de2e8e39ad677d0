/*
 * Produces JSON Schema elements for the input of a variable-inspection tool. Input requires
 * bridge, document, revision and handle identifiers. FeatureInput copies Input and adds feature_id
 * and variable_id as optional filters that exclude each other.
 */
namespace NanoCAD.McpServer;

using System.Text.Json;
using System.Text.Json.Nodes;

internal static class ModelVariablesSchema
{
    public static JsonElement FeatureInput()
    {
        // A JsonElement cannot be modified, so Input is reparsed from its raw text into a mutable
        // JsonObject copy before properties are added.
        var schema=JsonNode.Parse(Input().GetRawText())!.AsObject();
        schema["properties"]!["feature_id"]=ModelDatumPlaneSchema353.Id();
        schema["properties"]!["feature_id"]!["description"]="Limit the variable network to variables owned by this current feature and their native upstream formula inputs. Returned expressions retain their units and current direct consumers.";
        schema["properties"]!["variable_id"]=ModelDatumPlaneSchema353.Id();
        schema["properties"]!["variable_id"]!["description"]="Trace a driver through native dependent variables and the selected part's history. Read parameter_impact.fixed_hole_supports for stored Fixed-hole target faces, verified same-part creators, evaluated positions and coverage. An unknown or absent path leaves physical motion unresolved.";
        // Rejects a request that supplies both IDs. Supplying either one or neither passes.
        schema["not"]=new JsonObject{["required"]=new JsonArray("feature_id","variable_id")};
        return JsonSerializer.SerializeToElement(schema);
    }
    /// <summary>
    /// expected_revision is a string of 1 to 20 decimal digits, not a number. handle uses the same
    /// 1 to 16 hex-digit pattern as the sketch visibility request.
    /// </summary>
    public static JsonElement Input() => JsonSerializer.SerializeToElement(JsonNode.Parse("""
{"type":"object","additionalProperties":false,
 "required":["bridge_instance_id","document_id","expected_revision","handle"],
 "properties":{
   "bridge_instance_id":{"type":"string","format":"uuid"},
   "document_id":{"type":"string","format":"uuid"},
   "expected_revision":{"type":"string","pattern":"^[0-9]{1,20}$"},
   "handle":{"type":"string","pattern":"^[0-9A-Fa-f]{1,16}$"}
 }}
"""));
}

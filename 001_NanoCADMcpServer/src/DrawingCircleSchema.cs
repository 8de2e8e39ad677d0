/*
 * Generates one closed schema variant for each of three circle operations. Each variant targets
 * exactly one circle handle and checks the expected radius. The shared helpers set the string and
 * dimension limits.
 */
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
static class DrawingCircleSchema
{
    /// <summary>
    /// handles takes exactly one hex handle, because each operation acts on a single circle.
    /// </summary>
    internal static IEnumerable<JsonObject> Operations() { foreach(var action in new[]{"add_drawing_radius","set_drawing_radius","extrude_drawing_circle"}){ var p=new JsonObject{["operation"]=new JsonObject{["const"]=action},["handles"]=new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}},["expected_radius"]=Dim()};
            // The constraint id must be a brace-wrapped GUID, for example
            // {12345678-9ABC-DEF0-1234-56789ABCDEF0}.
            if(action=="set_drawing_radius"){ p["constraint_id"]=new JsonObject{["type"]="string",["pattern"]="^\\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\\}$"}; p["expected_expression"]=T(8192); p["radius"]=Dim(); }
            if(action=="extrude_drawing_circle"){ p["distance"]=Dim(); p["direction"]=new JsonObject{["enum"]=new JsonArray("positive","negative")}; p["name"]=T(128); }
            // Required is built from every key present at this point, so each property declared
            // above is mandatory. For set_drawing_radius that is operation, handles,
            // expected_radius, constraint_id, expected_expression and radius.
            // require_verified_constraints is added afterwards, so it stays optional for
            // add_drawing_radius.
            var required=new JsonArray(p.Select(k=>(JsonNode?)JsonValue.Create(k.Key)).ToArray());if(action=="add_drawing_radius")p["require_verified_constraints"]=NativeSketchSchema385.RequireVerified();
            yield return new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=p,["required"]=required,["description"]=
 "Sole operation on one exact native Model Space Circle in WCSXY/Z0, millimeters, expected_radius required. add_drawing_radius attaches a native driving radius without changing the circle. extrude_drawing_circle creates a native body with an associative projection of this source; source is retained. set_drawing_radius edits the exact current DimRadial and rebuilds the dependent healthy native bodies containing one exact projection of this circle into one straight distance extrusion, including a later join/cut feature. The write checks source radius, retained projection/sketch/profile/feature identity, operation/depth and current body validity. Other constraints on this circle, dependent variable formulas and unsupported feature types remain outside this scope. Read inspect_constraints and inspect_model_history first, then verify geometry and an MCP image. ROLLBACK_NOT_GUARANTEED; results report actual constraint/projection/body identities. No internal sketch-constraint or arbitrary profile support is implied."};
        }}
    /// <summary>
    /// Dimensions are numbers from 0.001 to 1,000,000, and T gives non-empty strings up to the
    /// given length.
    /// </summary>
    internal static JsonObject T(int maximum)=>new(){["type"]="string",["minLength"]=1,["maxLength"]=maximum}; internal static JsonObject Dim()=>new(){["type"]="number",["minimum"]=.001,["maximum"]=1000000.0};
}

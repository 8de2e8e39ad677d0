/*
 * Builds JSON Schemas for changing one sketch dimensional constraint value. It covers three
 * shapes: the change request, the read input that lists constraint IDs, and the read and change
 * results. Small helper factories return new nodes on every call. A System.Text.Json node can
 * belong to only one parent, so reusing one instance in two places would throw. Object marks every
 * property it receives as required and forbids extras.
 */
namespace NanoCAD.McpServer;

internal static class ModelSketchConstraintParameterSchema379
{
    private static System.Text.Json.Nodes.JsonObject Text() => new(){["type"]="string"};
    private static System.Text.Json.Nodes.JsonObject Number() => new(){["type"]="number"};

    /// <summary>
    /// Matches a brace-wrapped GUID in 8-4-4-4-12 hex groups, in either letter case.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Id() => new(){["type"]="string",
        ["pattern"]="^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"};

    /// <summary>
    /// uniqueItems makes a list with a repeated ID invalid. An empty list is still allowed unless
    /// minItems is added, as ReadInput does.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Ids() => new(){
        ["type"]="array",["uniqueItems"]=true,["items"]=Id()};

    private static System.Text.Json.Nodes.JsonObject Bool() => new(){["type"]="boolean"};
    
    /// <summary>
    /// Wraps the given schema in anyOf with null. The argument becomes a child here, so it must be
    /// a fresh node.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Nullable(System.Text.Json.Nodes.JsonObject value) => new()
    { ["anyOf"]=new System.Text.Json.Nodes.JsonArray(value,new System.Text.Json.Nodes.JsonObject{["type"]="null"}) };
    /// <summary>
    /// The required list is copied from the property keys at call time. Properties added to the
    /// result afterwards are therefore allowed but optional.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Object(System.Text.Json.Nodes.JsonObject properties) => new(){
        ["type"]="object",["additionalProperties"]=false,["properties"]=properties,
        ["required"]=new System.Text.Json.Nodes.JsonArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(properties, pair=>(System.Text.Json.Nodes.JsonNode)pair.Key)))};
    /// <summary>
    /// Accepts exactly 64 hex characters.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Token() => new(){["type"]="string",
        ["pattern"]="^[0-9A-Fa-f]{64}$"};
    /// <summary>
    /// handles takes exactly one string of 1 to 16 hex characters. The value field uses
    /// exclusiveMinimum 0, so zero and negative values fail validation.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Operation() { var o=Object(new System.Text.Json.Nodes.JsonObject{
        ["operation"]=new System.Text.Json.Nodes.JsonObject{["const"]="set_sketch_constraint_parameter"},
        ["handles"]=new System.Text.Json.Nodes.JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,
            ["items"]=new System.Text.Json.Nodes.JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}},
        ["sketch_id"]=Id(),["constraint_id"]=Id(),["expected_parameter_token"]=Token(),
        ["expected_variable_id"]=Id(),
        ["value"]=new System.Text.Json.Nodes.JsonObject{["type"]="number",["exclusiveMinimum"]=0}});
        o["description"]="Change an existing internal native dimensional control and explicitly solve/rebuild its retained profile consumers. Read inspect_model_history with one sketch_ids ID and sketch_constraint_parameter_ids for current eligibility, token and variable_id. Use actual independently owned Line/Circle/Arc or SDK polyline-segment member bindings with a numeric literal. Supported controls are radius/diameter, Line length, aligned/x/y point distance and directed Line angle. Value is positive millimeters, or radians strictly between zero and pi for angle. Connected internal sketch geometry can move; existing fixed anchors/other controls/formulas/sources remain retained. Does not create a constraint, change a formula, edit source-projected curves or toggle reference/driving mode. Sole operation. Changed proved native storage can carry a preservation-unverified warning and bounded diagnostics; user/source data remain protected. Refresh the current body_ref/history and inspect the intended part through MCP. Undo/rollback is not guaranteed.";return o;
    }
    /// <summary>
    /// minItems 1 together with uniqueItems means a supplied list must hold at least one ID and no
    /// repeats.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ReadInput() { var s=Ids();s["minItems"]=1;
        s["description"]="Optional exact existing internal dimensional relation IDs. Requires one handles part and one sketch_ids sketch. Returns current eligibility, parameter_token, actual owning variable/member IDs and declared millimeter/radian control units for set_sketch_constraint_parameter. An unavailable binding gives its reason and no usable token; it is not an empty or solved network. This read does not solve, enter edit mode, create a relation or change geometry.";return s; }
    /// <summary>
    /// Every key is required, but the Nullable fields may be null. control_value_unit, effect_scope
    /// and both ID lists must always be present and non-null.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ReadOutput() => Object(new System.Text.Json.Nodes.JsonObject{
        ["constraint_id"]=Id(),["eligible"]=Bool(),["parameter_token"]=Nullable(Token()),
        ["unavailable_reason"]=Nullable(Text()),
        ["variable_id"]=Nullable(Id()),["member_id"]=Nullable(Id()),["kind"]=Nullable(Text()),
        ["control_value"]=Nullable(Number()),["control_value_unit"]=Text(),
        ["variable_expression"]=Nullable(Text()),["variable_host_id"]=Nullable(Id()),
        ["circle_geometry"]=Nullable(new System.Text.Json.Nodes.JsonObject{["type"]="object"}),
        ["profile_ids"]=Ids(),["consumer_feature_ids"]=Ids(),["effect_scope"]=Text(),
        ["binding_scope"]=Nullable(new System.Text.Json.Nodes.JsonObject{["type"]="object"}),
    });
    /// <summary>
    /// entityRef is deep-cloned separately for source and body_ref. Giving the same node two
    /// parents would throw, and the caller's object is never attached.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ChangeOutput(System.Text.Json.Nodes.JsonObject entityRef)
    {var o=Object(new System.Text.Json.Nodes.JsonObject{
        ["operation_index"]=new System.Text.Json.Nodes.JsonObject{["type"]="integer",["minimum"]=0},
        ["source"]=entityRef.DeepClone(),["body_ref"]=entityRef.DeepClone(),
        ["body_mc_id"]=Id(),["sketch_id"]=Id(),["constraint_id"]=Id(),
        ["variable_id"]=Id(),["member_id"]=Id(),["kind"]=Text(),
        ["previous_value"]=Number(),["value"]=Number(),["value_unit"]=Text(),
        ["previous_expression"]=Text(),["expression_numeric_value"]=Number(),
        ["previous_radius"]=Nullable(Number()),["radius"]=Nullable(Number()),
        ["profile_ids"]=Ids(),["consumer_feature_ids"]=Ids(),
        ["source_representation_replaced"]=Bool(),
        ["storage_preservation"]=Text(),
        ["storage_diagnostics"]=Nullable(new System.Text.Json.Nodes.JsonObject{["type"]="object"}),});
        // Added after Object has built the required list, so these two properties may be omitted
        // from a change result.
        o["properties"]["control_observation"]=Nullable(new System.Text.Json.Nodes.JsonObject{["type"]="object"});
        o["properties"]["control_availability"]=Nullable(new System.Text.Json.Nodes.JsonObject{["type"]="object"});
        // The returned schema forbids any property beyond the listed ones plus these two.
        return o;}
}

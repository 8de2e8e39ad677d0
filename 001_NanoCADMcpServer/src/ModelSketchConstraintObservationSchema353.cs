/*
 * Builds the JSON Schema for a read-only snapshot of one sketch's constraint scope, returning a
 * fresh object tree on each call to Read. Every listed property is required and no others are
 * allowed. A oneOf clause then ties the fields together: either the constraint inventory is
 * complete, or it is marked unavailable with a reason. The three identifier fields take their
 * schema from ModelDatumPlaneSchema353.Id().
 */
namespace NanoCAD.McpServer;

/// <summary>
/// solver_status accepts only the single value "not_evaluated", so a snapshot can never report a
/// solved state.
/// </summary>
internal static class ModelSketchConstraintObservationSchema353
{
    /// <summary>
    /// The base properties allow array-or-null and string-or-null on their own, so the oneOf clause
    /// is what pairs them. Branch one needs complete=true, an array, and null reason and warning.
    /// Branch two needs complete=false, null constraints, and string reason and warning. For
    /// example, complete=false with constraints=[] fails branch one on the const and branch two on
    /// the null type, so it is rejected. An empty list can therefore only appear as a complete
    /// result.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject Read() => new(){["type"]="object",["additionalProperties"]=false,["required"]=new System.Text.Json.Nodes.JsonArray("document_id","sketch_id","scope_id","network","solver_status","constraints_complete","constraints","unavailable_reason","warning"),["properties"]=new System.Text.Json.Nodes.JsonObject{
        ["document_id"]=ModelDatumPlaneSchema353.Id(),["sketch_id"]=ModelDatumPlaneSchema353.Id(),["scope_id"]=ModelDatumPlaneSchema353.Id(),
        ["network"]=new System.Text.Json.Nodes.JsonObject{["type"]="string"},
        ["solver_status"]=new System.Text.Json.Nodes.JsonObject{["const"]="not_evaluated"},
        ["constraints_complete"]=new System.Text.Json.Nodes.JsonObject{["type"]="boolean"},
        ["constraints"]=new System.Text.Json.Nodes.JsonObject{["anyOf"]=new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject{["type"]="array",["items"]=new System.Text.Json.Nodes.JsonObject{["type"]="object"}},new System.Text.Json.Nodes.JsonObject{["type"]="null"})},
        ["unavailable_reason"]=new System.Text.Json.Nodes.JsonObject{["type"]=new System.Text.Json.Nodes.JsonArray("string","null")},
        ["warning"]=new System.Text.Json.Nodes.JsonObject{["type"]=new System.Text.Json.Nodes.JsonArray("string","null")}},
        ["oneOf"]=new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject{["properties"]=new System.Text.Json.Nodes.JsonObject{["constraints_complete"]=new System.Text.Json.Nodes.JsonObject{["const"]=true},["constraints"]=new System.Text.Json.Nodes.JsonObject{["type"]="array"},["unavailable_reason"]=new System.Text.Json.Nodes.JsonObject{["type"]="null"},["warning"]=new System.Text.Json.Nodes.JsonObject{["type"]="null"}}},new System.Text.Json.Nodes.JsonObject{["properties"]=new System.Text.Json.Nodes.JsonObject{["constraints_complete"]=new System.Text.Json.Nodes.JsonObject{["const"]=false},["constraints"]=new System.Text.Json.Nodes.JsonObject{["type"]="null"},["unavailable_reason"]=new System.Text.Json.Nodes.JsonObject{["type"]="string"},["warning"]=new System.Text.Json.Nodes.JsonObject{["type"]="string"}}}),
        ["description"]="Actual exact readonly sketch constraint manager scope. constraints_complete=false with constraints=null means enumeration unavailable, never an empty network or complete preservation claim. Available inventories are fully compared around a retained operation; geometry/source/feature/owning driver checks remain. No constraint setter, bootstrap or solver is requested.",
    };
}

/*
 * Builds JSON Schema objects, as System.Text.Json nodes, for the reorder_model_feature request and
 * for its per-change result. Two private helpers supply the shared pieces: a braced-GUID string
 * schema and a closed object schema with its required list. Operation and ChangeOutput compose
 * these helpers and create a fresh node for each property, so no node ends up with two parents.
 */
using System.Linq;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
public static class ModelFeatureReorderSchema345
{
 /// <summary>
 /// Accepts only a GUID in 8-4-4-4-12 hex groups, in either letter case, wrapped in braces; the
 /// same GUID without braces fails the pattern.
 /// </summary>
 static JsonObject Id()=>new(){["type"]="string",["pattern"]="^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$"};
 /// <summary>
 /// additionalProperties is false, so any property not named in properties makes an input fail; the
 /// required names are copied into a new JsonArray, and an empty params list yields an empty
 /// required array.
 /// </summary>
 static JsonObject Object(JsonObject properties,params string[] required)=>new(){["type"]="object",["additionalProperties"]=false,["properties"]=properties,
  ["required"]=new JsonArray(required.Select(s=>JsonValue.Create(s)!).ToArray())};
 public static JsonObject Operation()
 {
  // handles must hold exactly one string of 1 to 16 hex digits. expected_resulting_last_item_id is
  // the only property left out of the required list, so callers may omit it.
  var s=Object(new(){["operation"]=new JsonObject{["const"]="reorder_model_feature"},
   ["handles"]=new JsonObject{["type"]="array",["minItems"]=1,["maxItems"]=1,["items"]=new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"}},
   ["feature_id"]=Id(),["predecessor_id"]=Id(),["expected_current_predecessor_id"]=Id(),["expected_last_item_id"]=Id(),["expected_resulting_last_item_id"]=Id()},
   "operation","handles","feature_id","predecessor_id","expected_current_predecessor_id","expected_last_item_id");
  s["description"]="Reorder one existing non-base native forming feature in a healthy named Model Space part. Read current feature IDs, native_order_before_id and last_item_id from inspect_model_history. predecessor_id goes BEFORE the selected feature. Omit expected_resulting_last_item_id to retain the existing fixed-terminal scope. To change the terminal, explicitly name the resulting last forming item from the intended complete order; only a part without drawing-view followers/nonforming terminal is supported. Native SetOrderObjBefore TryOnly and, when needed, SetAsLastPartItem TryOnly decide eligibility; no dependency bypass. Base, actual source/profile/sketch/support/driver identities, formulas and peer consumers remain retained; shared separately selected profiles use actual sketch membership and contour reads. The native rebuild may intentionally change material shape. Current single-area Circle/Line/Arc profile adapter; no deletion, profile rebind, internal solver or assemblies. Sole operation; Undo/recovery not guaranteed. Result last_item_id is the actual current terminal, with current body_ref and every assigned predecessor change. Refresh history and review the intended part through MCP; unknown/pending is not success or rollback.";
  return s;
 }
 public static JsonObject ChangeOutput(JsonObject entityRef)
 {
  // Unlike the other ID fields, before and after in each order change accept either a braced GUID
  // or JSON null.
  JsonObject NullableId()=>new(){["anyOf"]=new JsonArray(Id(),new JsonObject{["type"]="null"})};
  // entityRef is deep-cloned for each use because a JsonNode can belong to only one parent, and
  // inserting the same instance twice would throw; cloning also leaves the caller's node
  // unattached.
  var p=new JsonObject{["operation_index"]=new JsonObject{["type"]="integer",["minimum"]=0},["source"]=entityRef.DeepClone(),["body_ref"]=entityRef.DeepClone(),
   ["body_mc_id"]=Id(),["feature_id"]=Id(),["predecessor_id"]=Id(),["old_predecessor_id"]=Id(),["last_item_id"]=Id(),
   ["source_representation_replaced"]=new JsonObject{["type"]="boolean"},
   ["order_changes"]=new JsonObject{["type"]="array",["items"]=Object(new(){["mc_id"]=Id(),["before"]=NullableId(),["after"]=NullableId()},"mc_id","before","after")}};
  // All ten properties in p are required, so a result object must carry every one of them.
  return Object(p,"operation_index","source","body_ref","body_mc_id","feature_id","predecessor_id","old_predecessor_id","last_item_id","source_representation_replaced","order_changes");
 }
}

/*
 * Builds the JSON Schema objects for the native explode request and for each change record it
 * reports back. Three private helpers produce string, array and closed-object fragments, with
 * every listed field required and no other properties allowed. Operation assembles the request
 * schema with its long client-facing description. Change wraps a caller-supplied reference schema
 * into the per-source result shape. Each reference placement gets its own clone, since a JsonNode
 * can belong to only one parent.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
namespace NanoCAD.McpServer;
/// <summary>Native explode operation and change wire schema.</summary>
internal static class NativeExplodeSchema386 {
    static JsonObject Text() => new JsonObject {["type"]="string"};
    /// <summary>
    /// The item node is attached as given, so callers must pass a node that has no parent yet.
    /// </summary>
    static JsonObject Array(JsonNode item) => new JsonObject {["type"]="array",["items"]=item};
    /// <summary>
    /// Each field name goes into both properties and required in argument order, so no field in the
    /// result is optional.
    /// </summary>
    static JsonObject Object(params(string,JsonNode)[] fields) {
        var props=new JsonObject();var required=new JsonArray();
        foreach(var(name,schema)in fields){props[name]=schema;required.Add(name);}
        return new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=props,["required"]=required};
    }
    internal static JsonObject Operation() {
        // Each handle is 1 to 16 hex digits: "1A2F" passes, while an empty string or 17 digits
        // fails. At least one handle is needed, and repeats are rejected.
        var handles=Array(new JsonObject{["type"]="string",["pattern"]="^[0-9A-Fa-f]{1,16}$"});handles["minItems"]=1;handles["uniqueItems"]=true;
        var n=Object(
            ("operation",new JsonObject{["const"]="explode_native"}),
            ("handles",handles),
            ("source_mode",new JsonObject{["type"]="string",["enum"]=new JsonArray("retain","replace")})
        );
        // This description is the client's only statement of the operation's limits. The schema
        // itself checks just the shape of the request.
        n["description"]="Native Entity.Explode for existing top-level ordinary local static attribute-free BlockReference, MInsertBlock or Region in requested Model/active ordinary Paper space. Explicit retain keeps the selected source; replace erases it after native outputs are appended. Nested static definitions remain shared and unchanged; this is a single native explosion, not recursive primitive reconstruction. The tested MInsert native factory returned NotApplicable before producing objects; MInsert explosion is not a confirmed working route on this host. Its owning placement/copy and array-parameter edits remain usable. Do not infer that admission or an inherited SDK declaration guarantees explosion. Generated native objects keep the native exploder's geometry/properties, not a promise to migrate source-owned XData/extension data or constraints. Read the selected source and block definition first. Dynamic/anonymous/Xref/other-array/annotative or attribute-bearing block graphs need their own adapter. replace requires no Fields/persistent associations/native model source dependency and intentionally retires the selected source's own data; retain is available without erasing its dependencies. Distinct sources, dedicated explode-only batch, actual response bytes rather than a count ceiling. Returned native_explode_changes maps every source to actual generated refs/types/owners/layers. No purge of definitions or source files. Undo/rollback is uncertain; inspect generated objects and one useful group view after commit. Unknown never means success or rollback.";
        return n;
    }
    /// <summary>
    /// The reference node is cloned at each use, once under source and once under generated ref, so
    /// the caller's node stays unattached and can be reused.
    /// </summary>
    internal static JsonObject Change(JsonNode reference) {
        // Each generated entry holds a reference plus three plain strings, and all four are
        // required.
        var generated=new JsonObject{["type"]="object",["additionalProperties"]=false,["properties"]=new JsonObject{["ref"]=reference.DeepClone(),["runtime_type"]=Text(),["owner_handle"]=Text(),["layer"]=Text()},["required"]=new JsonArray("ref","runtime_type","owner_handle","layer")};
        // Unlike the request, source_mode here is checked by enum alone, without a string type.
        return Object(
            ("operation_index",new JsonObject{["type"]="integer"}),("source",reference.DeepClone()),("source_mode",new JsonObject{["enum"]=new JsonArray("retain","replace")}),
            ("source_erased",new JsonObject{["type"]="boolean"}),("generated",Array(generated)),("warnings",Array(Text())));
    }
}

/*
 * Adds an optional "prepare_for" step to a fixed set of read tools, so a read can also describe
 * how its results map onto a chosen write operation. Extract checks the prepare_for object in a
 * read's arguments, loads the named write operation's JSON schema, removes prepare_for from the
 * arguments and returns a selection. Build needs that selection and the read's Result, and
 * produces a preparation object: bindings taken from the read context and schema constants,
 * candidates from ReadPreparationBindings433, the operation's input fields and unit facts. Fit can
 * shrink that object to a slim summary or null under a budget, and Attach copies it into the
 * response envelope under "preparation".
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.McpServer;

public static class ReadPreparation433 {
  /// <summary>
  /// Extract accepts prepare_for only on these reader names, compared ordinally and
  /// case-sensitively.
  /// </summary>
  public static readonly string[] Readers = ["get_document","inspect_objects","inspect_model_history","get_model_variables","inspect_solid_topology","inspect_sketch_constraints","inspect_constraints","get_drawing_views"];

  /// <summary>
  /// Returns the arguments unchanged with a null selection when they are not an object or have no
  /// prepare_for. Otherwise it returns a copy without prepare_for. For example,
  /// {"document_id":"d","prepare_for":{"operation":"modify_entities","variant":"v"}} yields
  /// {"document_id":"d"} and a selection whose branch is the schema's properties.operations.items.
  /// </summary>
  public static (JsonElement arguments, ReadPreparationSelection433? selection) Extract(string reader,JsonElement arguments){
    if(arguments.ValueKind!=JsonValueKind.Object||!arguments.TryGetProperty("prepare_for",out var option))return (arguments,null);
    if(!Readers.Contains(reader,StringComparer.Ordinal))throw Invalid("prepare_for is available only on the published preparation-enabled read tools.");
    if(option.ValueKind!=JsonValueKind.Object)throw Invalid("prepare_for must be an object.");
    // The set rejects a repeated operation or variant key before either value is read, as well as
    // any other key.
    var fields=new HashSet<string>(StringComparer.Ordinal);
    foreach(var property in option.EnumerateObject()){
      if(property.Name is not("operation" or "variant")||!fields.Add(property.Name))throw Invalid("Unknown or duplicate prepare_for field: "+property.Name);
    }
    // The local function reads from option, so both names are checked only after the key scan
    // above passes.
    var operation=RequiredName("operation",true);
    var variant=RequiredName("variant",false);
    if(!Array.Exists(NanoCAD.Contracts.Wire.WriteOperations,value=>value==operation))throw Invalid("prepare_for.operation must name an existing write tool without its nanocad. prefix.");
    // These three operations take a list of entities or operations whose item shape depends on the
    // variant, so no single schema exists without one.
    if((operation is "create_entities" or "modify_entities" or "modify_structure")&&variant is null)throw Invalid("Select the exact prepare_for.variant from the existing operation schema.");
    JsonElement schema;
    try {
      // A schema lookup failure surfaces as McpProtocolException and is rethrown as the same
      // INVALID_ARGUMENT error as the other checks.
      using var document=JsonDocument.Parse(GuidanceCatalog.ReadSchema(operation,variant));
      // Clone detaches the root from the document, which is disposed when this block ends.
      schema=document.RootElement.Clone();
    } catch(ModelContextProtocol.McpProtocolException error){throw Invalid(error.Message);}
    var arrayField=ArrayField(operation!);
    // For array operations the schema must have properties.<field>.items; otherwise GetProperty
    // throws KeyNotFoundException.
    var branch=arrayField is null?schema:schema.GetProperty("properties").GetProperty(arrayField).GetProperty("items");
    var cleaned=new JsonObject();
    var names=new HashSet<string>(StringComparer.Ordinal);
    // Duplicate argument names are rejected here because JsonElement enumeration yields every
    // occurrence, while the JsonObject being built would throw on a second Add.
    foreach(var property in arguments.EnumerateObject()){
      if(!names.Add(property.Name))throw Invalid("Duplicate argument: "+property.Name);
      if(property.Name!="prepare_for")cleaned.Add(property.Name,JsonNode.Parse(property.Value.GetRawText()));
    }
    return (JsonSerializer.SerializeToElement(cleaned),new ReadPreparationSelection433(operation!,variant,schema,branch.Clone()));

    // A missing optional name returns null. A present value must be a string of 1 to 128
    // characters with no control characters, even when the name is optional.
    string? RequiredName(string name,bool required){
      if(!option.TryGetProperty(name,out var value)){if(!required)return null;throw Invalid("prepare_for."+name+" is required.");}
      if(value.ValueKind!=JsonValueKind.String||value.GetString() is not {Length:> 0 and <= 128} text||text.Any(char.IsControl))throw Invalid("prepare_for."+name+" must be a nonempty operation/variant name.");
      return text;
    }
  }

  /// <summary>
  /// Starts from a "source_unavailable" result and returns it as is when the read failed or
  /// returned no context or data. Only a complete result is upgraded to "observed".
  /// </summary>
  public static JsonObject Build(string reader,ReadPreparationSelection433 selection,NanoCAD.Contracts.Result result){
    var preparation=new JsonObject{["operation"]=selection.Operation,["variant"]=selection.Variant,["status"]="source_unavailable",["detail"]="No current context-bound observations were bound. Preparation never changes whether an existing operation is supported.",["source"]=new JsonObject{["reader"]=reader,["context"]=result.context is null?null:JsonSerializer.SerializeToNode(result.context),["scope"]="this_returned_read_only; no_additional_reads_or_solver_assessment"}};
    if(!result.success||result.context is null||result.data is null)return preparation;
    var data=NanoCAD.Contracts.Wire.Element(result.data);
    var bindings=new JsonArray();
    // A schema that is only a oneOf of closed variants (manage_document) has no top-level fields to bind.
    var schema=selection.Schema.TryGetProperty("properties",out var topFields)?topFields:JsonSerializer.SerializeToElement(new JsonObject());
    // Each context value is bound only if the selected schema declares a top-level argument of
    // that name. The source pointer records where in the read result the value came from.
    if(schema.TryGetProperty("bridge_instance_id",out _))Bind("/bridge_instance_id",JsonValue.Create(result.context.bridge_instance_id),"/context/bridge_instance_id","read_context");
    if(schema.TryGetProperty("document_id",out _))Bind("/document_id",JsonValue.Create(result.context.document_id),"/context/document_id","read_context");
    if(schema.TryGetProperty("expected_revision",out _))Bind("/expected_revision",JsonValue.Create(result.context.revision),"/context/revision","read_context");
    if(schema.TryGetProperty("units",out var unitsField)&&unitsField.TryGetProperty("const",out var unitsConstant))Bind("/units",JsonNode.Parse(unitsConstant.GetRawText()),"schema:/properties/units/const","schema_constant");
    if(reader=="get_drawing_views")
    {
      // The space observation is bound only when it is exactly "paper" or "model"; any other value
      // leaves target_space unbound.
      if(schema.TryGetProperty("target_space",out _)&&data.TryGetProperty("space",out var space)&&space.ValueKind==JsonValueKind.String&&space.GetString() is "paper" or "model")Bind("/target_space",JsonNode.Parse(space.GetRawText()),"/data/space","read_observation");
      var arrayField=ArrayField(selection.Operation);
      if(arrayField is not null&&selection.Branch.TryGetProperty("properties",out var fields))
      {
        // Only const fields named type, kind or operation are bound, and always at item index 0.
        foreach(var field in fields.EnumerateObject()) if(field.Name is "type" or "kind" or "operation")
        {
          if(field.Value.TryGetProperty("const",out var constant))Bind("/"+arrayField+"/0/"+field.Name,JsonNode.Parse(constant.GetRawText()),"schema:/properties/"+arrayField+"/items/properties/"+field.Name+"/const","schema_constant");
        }
      }
    }
    preparation["status"]="observed";
    preparation["detail"]="Observed bindings and current values only, not an executable command or an eligibility/solver guarantee. Choose intended changes, supply remaining required inputs and a fresh operation_id. Do not copy current values as the desired edit. References expire with context; use focused operation help for the complete contract.";
    preparation["request_bindings"]=bindings;
    var candidates=ReadPreparationBindings433.Candidates(reader,selection.Operation,selection.Variant,data,result.context,selection.Branch);
    var input=Fields(selection);
    // Request-level bindings count as bound for every candidate. Each candidate then gets its own
    // copy below, so one candidate's bindings never mark fields bound for another.
    var arrayName=ArrayField(selection.Operation);var boundArgs=new HashSet<string>(bindings.Select(node=>node!["argument"]!.GetValue<string>()),StringComparer.Ordinal);
    var repeated=new HashSet<string>(StringComparer.Ordinal);
    // Collects scalar-array item fields whose minItems is absent or at most 1, so a single bound
    // element satisfies them. A minItems of 2 leaves the field out.
    if(arrayName is not null&&selection.Branch.TryGetProperty("properties",out var branchFields))
      foreach(var field in branchFields.EnumerateObject()) if(field.Value.TryGetProperty("type",out var type)&&type.ValueKind==JsonValueKind.String&&type.GetString()=="array"&&(!field.Value.TryGetProperty("minItems",out var min)||min.GetInt32()<=1)&&field.Value.TryGetProperty("items",out var items)&&items.TryGetProperty("type",out var itemType)&&itemType.ValueKind==JsonValueKind.String&&itemType.GetString() is "string" or "number" or "integer" or "boolean")repeated.Add("/"+arrayName+"/0/"+field.Name);
    foreach(var candidate in candidates.OfType<JsonObject>()){
      var bound=new HashSet<string>(boundArgs,StringComparer.Ordinal);
      if(candidate["bindings"] is JsonArray candidateBindings)foreach(var value in candidateBindings.OfType<JsonObject>())if(value["argument"] is JsonValue arg)bound.Add(arg.GetValue<string>());
      // For example, a candidate binding "/operations/0/handles/0" also marks
      // "/operations/0/handles" as bound when handles is in that set.
      foreach(var field in repeated)if(bound.Contains(field+"/0"))bound.Add(field);
      // Lists required input fields this candidate leaves unbound. The alternative index is copied
      // so that fields from different oneOf item branches stay distinguishable.
      candidate["unbound_required"]=new JsonArray(input.OfType<JsonObject>().Where(field=>field["required"]!.GetValue<bool>()&&!bound.Contains(field["argument"]!.GetValue<string>())).Select(field=>(JsonNode)new JsonObject{["argument"]=field["argument"]!.DeepClone(),["alternative"]=field["alternative"]?.DeepClone()}).ToArray());
    }
    preparation["candidates"]=candidates;
    preparation["candidate_count"]=candidates.Count;
    // Replaces the "observed" detail text when the read gave no candidates, while status stays
    // "observed".
    if(candidates.Count==0)preparation["detail"]="Request context is available. This read supplied no target candidates for the selected operation. Use the focused schema and the relevant object or driver observation.";
    preparation["input_fields"]=input;
    if(reader=="get_document"&&selection is {Operation:"modify_entities",Variant:"add_model_hole"})preparation["next_reads"]=new JsonObject{["inspect_model_history"]="Read expected_last_item_id from the selected part's last_item_id.",["inspect_solid_topology"]="Set include_native_model_faces=true to read the current planar native model face ID and face_token."};
    if(reader=="get_drawing_views"&&selection.Operation=="create_entities")
    {
      if(selection.Variant?.StartsWith("projected_",StringComparison.Ordinal)==true)preparation["next_reads"]=new JsonObject{["get_drawing_views"]="Select geometry_view_handle on this layout. Continue geometry_start_index from selected_geometry.next_index to inspect more primitives; include_geometry_sources can identify a local model edge when available. Use current original-view indices under the same revision."};
    }
    // unitsField is default when the schema has no units property, and its Undefined kind makes
    // request_distance_unit null instead of throwing.
    preparation["unit_facts"]=new JsonObject{["request_distance_unit"]=unitsField.ValueKind==JsonValueKind.Object&&unitsField.TryGetProperty("const",out var requestUnit)?JsonNode.Parse(requestUnit.GetRawText()):null,["request_distance_unit_source"]="selected input schema units const; does not classify angular/dimensionless controls",["angular_units"]="field_specific; only explicit field or observation units apply",["observation_units"]="not inferred from the write tool units; see returned explicit unit/frame facts"};
    // Each listed key is copied only when the read data is an object that has it, stored as
    // observed_<key> with its /data pointer.
    foreach(var key in new[]{"units","coordinate_system","workplane","parameter_space","unit_policy","value_scope","value_unit","linear_units","angular_units"})if(data.ValueKind==JsonValueKind.Object&&data.TryGetProperty(key,out var value))((JsonObject)preparation["unit_facts"]!)["observed_"+key]=new JsonObject{["value"]=JsonNode.Parse(value.GetRawText()),["source_pointer"]="/data/"+key};
    return preparation;
    void Bind(string argument,JsonNode? value,string pointer,string origin)=>bindings.Add(new JsonObject{["argument"]=argument,["value"]=value,["source_pointer"]=pointer,["origin"]=origin});
  }

  /// <summary>
  /// Lists top-level arguments first, then item fields at index 0 under the array field. A oneOf
  /// item schema contributes one group per branch, tagged with its branch index as a string.
  /// </summary>
  static JsonArray Fields(ReadPreparationSelection433 selection){
    var fields=new JsonArray();
    Walk(selection.Schema,"","schema:",null);
    var arrayField=ArrayField(selection.Operation);
    if(arrayField is not null){
      if(selection.Branch.TryGetProperty("properties",out _))Walk(selection.Branch,"/"+arrayField+"/0","schema:/properties/"+arrayField+"/items",null);
      else if(selection.Branch.TryGetProperty("oneOf",out var oneOf)){var i=0;foreach(var branch in oneOf.EnumerateArray()){Walk(branch,"/"+arrayField+"/0","schema:/properties/"+arrayField+"/items/oneOf/"+i,i.ToString());i++;}}
    }
    return fields;

    void Walk(JsonElement schema,string prefix,string schemaPointer,string? alternative){
      // A schema or branch without properties contributes no fields.
      if(!schema.TryGetProperty("properties",out var properties))return;
      var required=schema.TryGetProperty("required",out var values)?values.EnumerateArray().Select(value=>value.GetString()).ToHashSet(StringComparer.Ordinal):new HashSet<string?>();
      foreach(var property in properties.EnumerateObject()){
        // The array containers themselves are skipped because their item fields are listed
        // separately with the /0 prefix.
        if(property.Name is "entities" or "operations")continue;
        var entry=new JsonObject{["argument"]=prefix+"/"+property.Name,["required"]=required.Contains(property.Name),["alternative"]=alternative,["schema_pointer"]=schemaPointer+"/properties/"+property.Name};
        // Only these keywords are copied, as parsed copies of the schema text.
        foreach(var name in new[]{"type","description","const","enum","minimum","maximum","exclusiveMinimum","exclusiveMaximum"})if(property.Value.TryGetProperty(name,out var value))entry[name]=JsonNode.Parse(value.GetRawText());
        if(property.Name=="operation_id")entry["role"]="new_write_identity; never preallocated by a read";
        fields.Add(entry);
      }
    }
  }

  /// <summary>
  /// AsObject throws if the envelope is not a JSON object, and Add throws if it already has a
  /// "preparation" key. The deep clone leaves the caller's preparation free of a parent.
  /// </summary>
  public static JsonElement Attach(JsonElement envelope,JsonObject preparation){
    var objectValue = JsonNode.Parse(envelope.GetRawText())!.AsObject();
    objectValue.Add("preparation",preparation.DeepClone());
    return JsonSerializer.SerializeToElement(objectValue);
  }

  /// <summary>
  /// Returns the full preparation if it fits, otherwise a slim object that keeps operation and
  /// variant, otherwise null. A measure that throws JsonException or InvalidOperationException
  /// counts as not fitting.
  /// </summary>
  public static JsonObject? Fit(JsonObject preparation,Func<JsonObject,int> measure,int budget){
    bool Fits(JsonObject candidate){try{return measure(candidate)<=budget;}catch(Exception error) when(error is JsonException or InvalidOperationException) {return false;}}
    if(Fits(preparation))return preparation;
    var slim=new JsonObject{["operation"]=preparation["operation"]!.DeepClone(),["variant"]=preparation["variant"]?.DeepClone(),["status"]="details_omitted",["details_omitted"]=true,["detail"]="Optional preparation exceeded remaining response bytes. Original read is unchanged. Use a narrower read and focused operation/schema help; no operation is disabled."};
    return Fits(slim)?slim:null;
  }

  /// <summary>
  /// Maps create_entities to "entities", and modify_entities and modify_structure to "operations".
  /// Every other operation has no array field.
  /// </summary>
  static string? ArrayField(string operation)=>operation=="create_entities"?"entities":operation is "modify_entities" or "modify_structure"?"operations":null;
  static DomainException Invalid(string message)=>new("INVALID_ARGUMENT",message,false);
}

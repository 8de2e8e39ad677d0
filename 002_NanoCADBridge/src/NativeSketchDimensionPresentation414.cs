/*
 * Follows radial and diametric sketch constraints whose relation row has no dimension annotation
 * into a native editor session, where an annotation appears, and back out again. Capture records a
 * Witness for each such relation before editor entry. Candidate and CandidateForSolve recognise
 * the same relation once the editor gives it a dimension. Enter and EnterForSolve cross-check the
 * live relation, variable and annotation and return a Transfer, which Apply writes into a
 * constraints JSON document. Persistent then checks that after editor exit the relation again has
 * no dimension. Failed checks throw a DomainException through Need, and the owner variable stored
 * in the Witness is re-read and compared at each later stage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Dimensions;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class NativeSketchDimensionPresentation414{
 /// <summary>
 /// Object IDs are compared as their string forms, ignoring case, so JSON fields and live
 /// McObjectId values can be matched directly.
 /// </summary>
 static string Key(Multicad.McObjectId id)=>id.ToString();static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// DoesNotReturnIf(false) lets the compiler treat the checked condition as true after the call,
 /// which is why later code dereferences values such as the manager without further null checks.
 /// </summary>
 static void Need([DoesNotReturnIf(false)]bool valid,string message,object details){if(!valid)throw new DomainException("SKETCH_CORRESPONDENCE_UNAVAILABLE",message,false,details);}
 /// <summary>
 /// Returns an empty array when no row qualifies. The budget receives one entry per witness and is
 /// given the same cancel callback that is also invoked once per row.
 /// </summary>
 internal static Witness[]Capture(NativeSketchMembers385.Snapshot inputs,JsonElement relations,Action cancel){var result=new List<Witness>();var budget=new ModelInventoryBudget(cancel);
  foreach(var row in relations.GetProperty("constraints").EnumerateArray()){cancel();
   // Only rows with a null dimension field are captured, so relations that already carry an
   // annotation never produce a witness.
   if(row.GetProperty("dimension").ValueKind==JsonValueKind.Null&&WholeRadial(row,inputs)){
    // Single throws if the relation ID or the variable ID matches zero or several helper IDs, so
    // both must appear exactly once among the snapshot helpers.
    var relation=inputs.Helpers.Single(id=>Same(Key(id),row.GetProperty("id").GetString()));
    var variable=inputs.Helpers.Single(id=>Same(Key(id),row.GetProperty("variable").GetString()));
    // Rejects a variable shared by two constraint rows, because a later transfer locates its row
    // through this variable binding.
    Need(relations.GetProperty("constraints").EnumerateArray().Count(item=>Same(item.GetProperty("variable").GetString(),Key(variable)))==1,"A null-dimension radial control does not have one unique actual variable/relation binding.",new{phase="before_editor_entry",relation=Key(relation),variable=Key(variable)});
    var ownerVariable=NativeSketchCorrespondence410.OwnerVariable(inputs,variable,cancel);RequireVariable(ownerVariable,inputs,relation,variable,"before_editor_entry");
    using var manager=inputs.Sketch.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.Mcs);
    // The variable must report no dimension in the MCS manager of the sketch's own document, which
    // proves the null association that Persistent later expects to see restored.
    Need(manager!=null&&manager.DocumentId==inputs.Sketch.DbEntity!.Document.ID&&manager.ConstraintsNetworkType==Constraint2dNetType.Mcs&&manager.GetDimensionIdByVariableId(variable).IsNull,"The prior radial control has no proved null persistent dimension association in its permanent owner MCS manager.",new{phase="before_editor_entry",relation=Key(relation),variable=Key(variable)});
    var witness=new Witness(relation,variable,ownerVariable);budget.Add(new{relation=Key(relation),variable=Key(variable),ownerVariable});result.Add(witness);}}
  return result.ToArray();}
 static bool WholeRadial(JsonElement row,NativeSketchMembers385.Snapshot inputs){
  // A row qualifies only as a purely dimensional radial or diametric constraint with a string
  // variable and a single operand in first. Any second or third operand rejects it.
  var type=row.GetProperty("type").GetString();if(type!="DimRadial"&&type!="DimDiametrical"||!row.GetProperty("dimensional").GetBoolean()||row.GetProperty("geometrical").GetBoolean()||row.GetProperty("variable").ValueKind!=JsonValueKind.String||row.GetProperty("first").ValueKind!=JsonValueKind.Object||row.GetProperty("second").ValueKind!=JsonValueKind.Null||row.GetProperty("third").ValueKind!=JsonValueKind.Null)return false;
  var first=row.GetProperty("first");if(first.GetProperty("subentity_id").ValueKind!=JsonValueKind.Null)return false;var id=first.GetProperty("object_id").GetString();
  // The operand must be a whole object, with no subentity and no segment. It must match exactly
  // one owned, non-reference member whose native type is kCircArc and whose curve is a circle or
  // an arc.
  return inputs.Members.Count(member=>Same(Key(member.Id),id)&&member.Id==member.ObjectId&&member.Owned&&!member.ReferenceOnly&&!member.Segment.HasValue&&member.NativeType=="kCircArc"&&member.Curve.Kind is "circle" or "arc")==1;}
 /// <summary>
 /// The type field is split on commas into flags. For example, "Dim2DConstraint, Reference" passes,
 /// while "Reference" alone or any extra flag fails. The value must also be available and hosted by
 /// this sketch.
 /// </summary>
 static void RequireVariable(JsonElement value,NativeSketchMembers385.Snapshot inputs,Multicad.McObjectId relation,Multicad.McObjectId variable,string phase){var flags=value.GetProperty("type").GetString().Split(',',StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);Need(value.GetProperty("value_available").GetBoolean()&&flags.Contains("Dim2DConstraint")&&flags.All(flag=>flag is "Dim2DConstraint" or "Reference")&&Same(value.GetProperty("host_id").GetString(),Key(inputs.Sketch.ID)),"The retained radial presentation has no exact sketch-owned finite dimensional variable witness.",new{phase,relation=Key(relation),variable=Key(variable),value});}
 /// <summary>
 /// Both candidate checks share CandidateCore and differ only in which editor phase names they
 /// accept.
 /// </summary>
 internal static bool Candidate(Witness witness,JsonElement previous,JsonElement current,NativeSketchMembers385.Snapshot inputs,string phase)=>phase=="editor_before_add"&&CandidateCore(witness,previous,current,inputs);
 internal static bool CandidateForSolve(Witness witness,JsonElement previous,JsonElement current,NativeSketchMembers385.Snapshot inputs,string phase)=>(phase is "editor_before_parameter_solve" or "editor_after_parameter_solve")&&CandidateCore(witness,previous,current,inputs);
 static bool CandidateCore(Witness witness,JsonElement previous,JsonElement current,NativeSketchMembers385.Snapshot inputs){
  // Recognises the transition from null to a string dimension while the sketch is in edit mode,
  // and accepts it only when the row is still a whole radial whose variable matches the witness.
  if(inputs.Sketch.IsInEditMode&&previous.GetProperty("dimension").ValueKind==JsonValueKind.Null&&current.GetProperty("dimension").ValueKind==JsonValueKind.String&&WholeRadial(current,inputs))return Same(current.GetProperty("variable").GetString(),Key(witness.Variable));return false;}
 /// <summary>
 /// Works on a parsed copy, so the caller's element is not changed. Only the dimension field is set
 /// to null.
 /// </summary>
 internal static JsonElement WithoutDimension(JsonElement design){var node=JsonNode.Parse(design.GetRawText())!.AsObject();node["dimension"]=null;return Wire.Element(node);}
 internal static Transfer Enter(Witness witness,Multicad.McObjectId relation,ConstraintInfo info,Constraints2D manager,NativeSketchMembers385.Snapshot inputs,JsonElement relations,Action cancel)=>EnterCore(witness,relation,info,manager,inputs,relations,cancel,"editor_before_add");
 /// <summary>
 /// Checks the phase before any other work, so a solver transfer cannot be built under the
 /// editor_before_add phase.
 /// </summary>
 internal static Transfer EnterForSolve(Witness witness,Multicad.McObjectId relation,ConstraintInfo info,Constraints2D manager,NativeSketchMembers385.Snapshot inputs,JsonElement relations,Action cancel,string phase){Need(phase is "editor_before_parameter_solve" or "editor_after_parameter_solve","A solver presentation requires its actual live editor phase.",new{phase});return EnterCore(witness,relation,info,manager,inputs,relations,cancel,phase);}
 static Transfer EnterCore(Witness witness,Multicad.McObjectId relation,ConstraintInfo info,Constraints2D manager,NativeSketchMembers385.Snapshot inputs,JsonElement relations,Action cancel,string phase){
  // Requires the live constraint info to be a radial or diametric dimension on the witness
  // variable with a non-null annotation that is a snapshot helper. Exactly one JSON row may name
  // that annotation.
  bool target=inputs.Sketch.IsInEditMode&&info.IsDimensional&&!info.IsGeometrical&&info.Type is ConstraintType.DimRadial or ConstraintType.DimDiametrical&&info.VarId==witness.Variable&&!info.DimId.IsNull&&inputs.Helpers.Contains(info.DimId)&&relations.GetProperty("constraints").EnumerateArray().Count(row=>Same(row.GetProperty("dimension").GetString(),Key(info.DimId)))==1;
  Need(target,"The editor radial presentation has no unique actual dimensional relation/annotation/variable receipt.",new{phase,relation=Key(relation),variable=Key(witness.Variable),dimension=info.DimId.IsNull?null:Key(info.DimId)});RequireOwner(witness,inputs,relation,cancel,phase);
  // The active sheet must be the document of the annotation manager, and that manager must be the
  // MCS manager of this exact sketch.
  NativeSketchDimensionBinding411.Prove(manager,relation,info,inputs,cancel);var sheet=McDocumentsManager.GetActiveSheet();
  Need(sheet!=null&&sheet.ID==manager.DocumentId&&manager.ConstraintsNetworkType==Constraint2dNetType.Mcs&&manager.PlanarSketchId==inputs.Sketch.ID,"The actual editor annotation manager does not identify this sketch's current MCS document.",new{phase,relation=Key(relation),manager=Key(manager.DocumentId)});
  // Queries the association in both directions. A missing variables manager yields Null for both
  // values, which the next check rejects.
  using var variables=sheet.GetDocumentVariablesManager(Constraint2dNetType.Mcs);var dimension=variables?.GetDimensionIdByVariableId(witness.Variable)??Multicad.McObjectId.Null;var variable=variables?.GetVariableIdByDimensionId(info.DimId)??Multicad.McObjectId.Null;
  Need(variables!=null&&variables.DocumentId==manager.DocumentId&&variables.ConstraintsNetworkType==Constraint2dNetType.Mcs&&dimension==info.DimId&&variable==witness.Variable,"The actual editor MCS variable/dimension association is not bidirectional for this exact retained control.",new{phase,relation=Key(relation),variable=Key(witness.Variable),dimension=Key(info.DimId),actualDimension=dimension.IsNull?null:Key(dimension),actualVariable=variable.IsNull?null:Key(variable)});
  // DimRadial must resolve to McRadialDimension. Every other accepted type, which here can only be
  // DimDiametrical, must resolve to McDiametralDimension.
  var annotation=info.DimId.GetObjectOfType<McDimension>();var annotationDocument=annotation?.DbObject?.Document;var matchedType=info.Type==ConstraintType.DimRadial?annotation is McRadialDimension:annotation is McDiametralDimension;
  Need(annotation!=null&&annotation.ID==info.DimId&&annotationDocument!=null&&annotationDocument.ID==manager.DocumentId&&matchedType,"The exact editor dimension ID does not resolve to the matching radial annotation type in the actual manager document.",new{phase,relation=Key(relation),dimension=Key(info.DimId),type=annotation?.GetType().FullName,document=annotationDocument==null?null:Key(annotationDocument.ID),manager=Key(manager.DocumentId)});
  // The source dimension is Null because the witnessed relation had no annotation, and the target
  // is the editor's annotation. Apply later requires the row's current dimension to equal this
  // source.
  return new Transfer(witness.Relation,relation,Multicad.McObjectId.Null,info.DimId,witness.Variable);}
 /// <summary>
 /// Fails if the owner variable read now is invalid or is not Equivalent to the one recorded when
 /// the witness was captured.
 /// </summary>
 static void RequireOwner(Witness witness,NativeSketchMembers385.Snapshot inputs,Multicad.McObjectId relation,Action cancel,string phase){var current=NativeSketchCorrespondence410.OwnerVariable(inputs,witness.Variable,cancel);RequireVariable(current,inputs,relation,witness.Variable,phase);Need(ModelFeatureReorderState345.Equivalent(witness.OwnerVariable,current,cancel),"The exact permanent-owner variable changed type, name, expression, value, host or owner during radial presentation transfer.",new{phase,relation=Key(relation),variable=Key(witness.Variable),witness=witness.OwnerVariable,current});}
 internal static void Persistent(Witness witness,Multicad.McObjectId relation,ConstraintInfo info,NativeSketchMembers385.Snapshot inputs,Action cancel){
  // Runs outside edit mode. Both the constraint info and the document's MCS variables manager must
  // show no dimension for the witness variable, alongside an unchanged owner variable.
  Need(!inputs.Sketch.IsInEditMode&&info.DimId.IsNull&&info.VarId==witness.Variable,"The retained radial relation did not restore its original null persistent dimension binding.",new{phase="persistent_after_solve",relation=Key(relation),variable=Key(witness.Variable),dimension=info.DimId.IsNull?null:Key(info.DimId)});RequireOwner(witness,inputs,relation,cancel,"persistent_after_solve");using var variables=inputs.Sketch.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.Mcs);Need(variables!=null&&variables.DocumentId==inputs.Sketch.DbEntity!.Document.ID&&variables.ConstraintsNetworkType==Constraint2dNetType.Mcs&&variables.GetDimensionIdByVariableId(witness.Variable).IsNull,"The original null owner-variable dimension association was not restored after native editor exit.",new{phase="persistent_after_solve",relation=Key(relation),variable=Key(witness.Variable)});}
 /// <summary>
 /// Returns the input untouched when there are no transfers. Otherwise it edits a parsed copy and
 /// returns it as a new element.
 /// </summary>
 internal static JsonElement Apply(JsonElement mapped,IReadOnlyList<Transfer> transfers,Action cancel){if(transfers.Count==0)return mapped;var node=JsonNode.Parse(mapped.GetRawText())!.AsObject();var rows=node["constraints"]!.AsArray();
  foreach(var transfer in transfers){cancel();var matched=rows.Where(row=>Same(row!["id"]!.GetValue<string>(),Key(transfer.TargetRelation))).ToArray();
  // Each target relation must match exactly one row whose variable is the transfer's variable and
  // whose dimension equals the source dimension. A Null source matches a null or missing field,
  // because both sides then compare as null.
  Need(matched.Length==1&&Same(matched[0]!["variable"]?.GetValue<string>(),Key(transfer.Variable))&&Same(matched[0]!["dimension"]?.GetValue<string>(),transfer.SourceDimension.IsNull?null:Key(transfer.SourceDimension)),"A radial presentation receipt does not bind the exact source relation, variable and dimension field.",new{source=Key(transfer.SourceRelation),target=Key(transfer.TargetRelation),variable=Key(transfer.Variable)});
  // A Null target dimension writes JSON null, and any other target writes its string key.
  matched[0]!["dimension"]=transfer.TargetDimension.IsNull?null:JsonValue.Create(Key(transfer.TargetDimension));}
  return Wire.Element(node);}
 /// <summary>
 /// Witness holds what was proved before editor entry. Transfer pairs the source and target
 /// relation and dimension IDs around one shared variable.
 /// </summary>
 internal sealed record Witness(Multicad.McObjectId Relation,Multicad.McObjectId Variable,JsonElement OwnerVariable);internal sealed record Transfer(Multicad.McObjectId SourceRelation,Multicad.McObjectId TargetRelation,Multicad.McObjectId SourceDimension,Multicad.McObjectId TargetDimension,Multicad.McObjectId Variable);}

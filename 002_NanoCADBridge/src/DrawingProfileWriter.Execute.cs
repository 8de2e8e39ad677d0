/*
 * Applies one drawing-profile edit to the native document and reports what changed. A read
 * transaction first resolves the selected source curves and, where needed, the models that depend
 * on them. The edit then creates an extruded or revolved profile, removes constraints, writes
 * variables, adds constraints, or sets a dimension value. Dependent solids are rebuilt and the
 * network, variables, removals, sources and models are re-verified before the commit is recorded.
 * The `changeAdded` flag and the `stage` string are shared with the catch block, and
 * `job.BeginCommit` always precedes `job.RecordCommit`.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static partial class DrawingProfileWriter{
 /// <summary>
 /// Returns either the recorded committed result or an error result; once native work may have
 /// started, the error reports an unknown outcome rather than the original code.
 /// </summary>
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
  // `added` collects the constraint ids written so far, so a failure can list them in its details;
  // `stage` names the last phase reached for the same report.
  var changeAdded=false;string stage="preparation";var added=new List<McObjectId>();var scope=new WriteScope{args=args,job=job,log=log,added=added,state=state};
  try{
   // `Single` throws unless the arguments carry exactly one operation.
   var edit=(DrawingProfileEdit)args.Operations.Single();
   Binding b;List<Consumer> consumers;
   using(var tx=state.Document.Database.TransactionManager.StartTransaction()){b=Resolve(edit,state,tx,job.CheckCancellation);
    // Dependent models are not looked up for profile creation, which adds its own consumer later,
    // or when the effective constraint list is present but empty.
    consumers=edit.Action is "extrude_drawing_profile" or "revolve_drawing_profile" ||
     (b.Effective!=null&&b.Effective.Length==0)?
     new List<Consumer>():Consumers(b.Selected,state,tx,job.CheckCancellation);}
    // When no effective constraints remain, an unchanged result is committed with rollback marked
    // not applicable; `changeAdded` is still false at this point.
    if(edit.Action=="add_drawing_constraints"){edit=edit with{Constraints=b.Effective};if(edit.Constraints.Length==0){
     var selectedRefs=b.Selected.Keys.Select(scope.Ref).ToArray();var constraintPlan=Assess(b.Selected.Values.Select(s=>s.Curve),b.Network,null,null,job.CheckCancellation);
     var unchangedChange=new DrawingProfileChange(edit.Action,selectedRefs,[],null,null,[],null,[],null,null,null,null,b.Plan,constraintPlan);
     job.CheckCancellation();job.BeginCommit();
     var reportedExisting=new ModifiedEntities(args.OperationId,"committed",false,[],[],[],[],"not_applicable",null,null,null,null,null,null,null,[unchangedChange]);
     var existing=Result.Ok(job.OriginalRequestId,reportedExisting,context,[]);job.RecordCommit(existing);return existing;
    }}
    // The snapshot is taken before a created profile is appended, so it later separates consumers
    // that disappeared from those that were retained.
    var previousConsumers=consumers.ToArray();RequireRetainedSweepEdit(edit,b,consumers);Consumer? created=null;Network? network=null;
    var relations=new List<DrawingRelationChange>();
    VariablePlan? variables=DrawingVariablePlanning.IsAction(edit.Action)?
     PrepareVariables(edit,b,state,job.CheckCancellation):null;
    RemovalPlan? removal=IsRemoval(edit)?PrepareRemoval(edit,b,job.CheckCancellation):null;
    string[]? removedOrdinals=null;McObjectId variableCollection=McObjectId.Null;DrawingVariableChange[]? variableChanges=null;
    job.CheckCancellation();
    // From here on, any exception is reported as `WRITE_OUTCOME_UNKNOWN`, because native writes
    // may have begun.
    changeAdded=true;
    if(edit.Action is "extrude_drawing_profile" or "revolve_drawing_profile"){stage="profile_create_before";
     created=CreateProfile(edit,b,state,job.CheckCancellation);
     consumers.Add(created);
    }else{stage="constraints_before";
    // Removal takes precedence over variable writes, and only when neither applies is the
    // constraint solver used.
    if(removal!=null)WriteRemoval(b,removal,job.CheckCancellation);
    else if(variables!=null)variableCollection=WriteVariables(edit,b,variables,state);
    else{
     // The solver is built on the workplane of the first selected source, so every selected source
     // is expected to share that plane.
     var first=b.Selected.Values.First();using var plane=DrawingWorkplaneNative.Plane(first.Workplane);
     using var solver=new Constraints2D(plane);
     // The check rejects a solver bound to another document, to a planar sketch, or to a non-base
     // network.
     Need(solver.DocumentId==b.Sheet.ID&&solver.PlanarSketchId.IsNull&&
      solver.ConstraintsNetworkType==Constraint2dNetType.Base,
      "CONSTRAINT_SCOPE_MISMATCH","Constructor resolved another network.");
     if(edit.Action=="add_drawing_constraints")foreach(var spec in edit.Constraints){
      job.CheckCancellation();
      var id=Add(solver,spec,b.Selected);
      // Earlier additions are not undone when one is rejected; they stay in `added` and appear in
      // the error details.
      Need(!id.IsNull,"CONSTRAINT_REJECTED",$"Native solver rejected {spec.Kind}; some earlier additions may remain.");
      added.Add(id);
     }else{
      // Any other action reaching this branch is treated as a dimension value edit, which then
      // re-solves the whole network.
      var target=FindDimension(edit,b.Network);
      Need(solver.SetConstraintParamValue(target.Id,edit.Value!.Value),"CONSTRAINT_SOLVE_FAILED","Native dimension update failed.");
      Need(solver.ApplyAllConstraints(),"CONSTRAINT_SOLVE_FAILED","Native constraint solve failed.");
     }
    }
    McObjectManager.UpdateAll();stage="rebuild_before";
    // Variable creation, parameter naming and removals skip the rebuild; for other actions each
    // consumer, including a newly created one, must rebuild successfully.
    foreach(var consumer in edit.Action is "create_drawing_variable" or "name_drawing_parameter"||IsRemoval(edit)?[]:consumers){
     job.CheckCancellation();
     var part=consumer.Native.GetObjectOfType<Mc3dSolid>();
     Need(part?.RebuildPart()==true,"MODEL_UPDATE_FAILED","Dependent profile rebuild rejected.");
    }
    // Verification receives the ids added in this run and the variable plan, and its result
    // supplies the relation list below.
    McObjectManager.UpdateAll();stage="network_verify";network=VerifyNetwork(edit,b,added.ToArray(),state,job.CheckCancellation,variables);
    if(variables!=null)variableChanges=VerifyVariables(edit,b,variables,variableCollection,job.CheckCancellation);
    if(removal!=null)removedOrdinals=VerifyRemoval(b,removal,job.CheckCancellation);
    // Relations that are themselves among the selected objects, and relations of unselected
    // sources (recorded without a decoded spec), are excluded from the reported relation list.
    foreach(var r in network.Relations.Where(r=>r.Spec!=null&&!b.Selected.ContainsKey(Key(r.Id))))
    {var spec=r.Spec;relations.Add(new(r.Id.ToString(),
     spec.Kind,spec.First,spec.Second,
     r.Variable.IsNull?null:r.Variable.ToString(),r.Value,spec.Third,
     spec.FirstSegmentIndex,spec.SecondSegmentIndex,spec.ThirdSegmentIndex));}
    }
    Dictionary<string,Source> sources;
    using(var tx=state.Document.Database.TransactionManager.StartTransaction())
    sources=b.Selected.Values.Select(s=>s with{Curve=SourceOf(s.Id,state,tx,false,s.Workplane,job.CheckCancellation).Curve}).ToDictionary(s=>s.Curve.Id,StringComparer.OrdinalIgnoreCase);
    // After profile creation, each source must keep the same geometry and layer it had when
    // resolved.
    if(created!=null)foreach(var s in b.Selected.Values)Need(DrawingProfileGeometry.Same(s.Curve,sources[s.Curve.Id].Curve)&&s.Layer==sources[s.Curve.Id].Layer,"NATIVE_GEOMETRY_MISMATCH","Projection creation changed a source.");
    stage="models_verify";consumers=VerifyModels(consumers,sources,state,job.CheckCancellation);
    // An assessment is made only when a network was verified and either a plan existed or
    // constraints were removed.
    var constraintAssessment=network!=null&&(b.Plan!=null||edit.Action=="remove_drawing_constraints")?Assess(
     sources.Values.Select(s=>s.Curve),
     network,null,null,job.CheckCancellation):null;
    job.CheckCancellation();job.BeginCommit();
    // The created consumer is swapped for its verified counterpart, matched on `Native` and
    // `Manufacturing`; `Single` throws unless exactly one matches.
    if(created!=null)created=consumers.Single(c=>c.Native==created.Native&&c.Manufacturing==created.Manufacturing);
    var kept=sources.Values.Select(scope.SourceRef).ToArray();
    var replaced=consumers.Select(scope.ConsumerRef).ToArray();
    var retainedRows=consumers.Where(c=>c.RetainedSweeps!=null).Select(new EditScope{edit=edit,previousConsumers=previousConsumers,scope=scope}.RetainedSweepPart).ToArray();
    var change=new DrawingProfileChange(edit.Action,kept,[.. relations],
     created==null?null:scope.Ref(created.Id),created?.Sketch.ToString(),created?.Projections.Select(p=>p.ToString()).ToArray()??[],
     created?.Feature.ToString(),created==null?replaced:[],variableChanges,
     removal?.Relations.Select(r=>Key(r.Id)).ToArray(),
     removedOrdinals,retainedRows.Length==0?null:retainedRows,b.Plan,constraintAssessment);
    // Consumers present before the edit but absent after verification are reported as replaced.
    var replacedRefs=previousConsumers.Where(c=>!consumers.Any(v=>v.Native==c.Native&&v.Manufacturing==c.Manufacturing)).Select(scope.ReplacedConsumerRef).ToArray();
    // The created consumer, if any, is excluded from the affected set; when no profile was
    // created, every verified consumer is affected.
    var affected=consumers.Where(c=>c.Native != ((Consumer?)created)?.Native||c.Manufacturing!=((Consumer?)created)?.Manufacturing).Select(scope.ConsumerRef).ToArray();
    // With a created profile, only its reference is reported, and the kept and replaced lists stay
    // empty.
    var mapping=new ModifiedEntities(args.OperationId,"committed",false,created==null?[.. kept,.. replaced]:[],replacedRefs,
     created==null?affected:[scope.Ref(created.Id)],[],"not_guaranteed",null,null,null,null,null,null,null,[change]);
    var warnings=new List<string>{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.","DRAWING_PROFILE_SCOPE: Native relations, their values and dependent model history were checked. Full constraint status is not inferred; an underconstrained component may move within its remaining degrees of freedom. Inspect the rebuilt shape and an MCP image after dimensional edits."};
    // This warning is added when constraints were added to a network whose prior inventory was
    // unavailable.
    if(edit.Action=="add_drawing_constraints"&&!b.Network.Available)
     warnings.Add("CONSTRAINT_INVENTORY_INITIALIZED: Prior inventory was incomplete. The resulting network contains the verified new relations and all previously observed constraints.");
    // Retained-sweep warnings are merged with ordinal de-duplication, so identical texts from
    // several consumers appear once.
    warnings.AddRange(consumers.Where(c=>c.RetainedSweeps!=null).SelectMany(c=>c.RetainedSweeps!.Warnings).Distinct(StringComparer.Ordinal));
    var committed=Result.Ok(job.OriginalRequestId,mapping,context,warnings.ToArray());
    job.RecordCommit(committed);stage="commit_recorded";
    return committed;
  }catch(Exception e){var late=job.CommittedResult;if(late!=null)return late;
   // The reported code comes from a domain error, from cancellation, or falls back to a generic
   // write failure.
   var code=e is DomainException d?d.Error.code:e is OperationCanceledException?"CANCELLED":"DRAWING_PROFILE_WRITE_FAILED";
   return job.Error(changeAdded?"WRITE_OUTCOME_UNKNOWN":code,
    changeAdded?"Drawing profile result was not verified; inspect affected sources and models before another dependent edit. No rollback is claimed.":e.Message,
    changeAdded?"unknown":"not_started",context,
    new{code,stage,message=e.Message,details=e is DomainException d2?d2.Error.details:null,added=added.Select(v=>v.ToString()).ToArray()})
    with{warnings=["ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."]};
  }
 }
}

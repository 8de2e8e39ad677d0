/*
 * Changes the visibility of one native planar sketch on a top-level native part and, if asked, of
 * chosen dimensional annotations in it, then checks the result after the host command finishes.
 * Resolve validates the request, the loaded MultiCAD modules, the body identity and the sketch's
 * history membership, and compares a freshly captured presentation token with the caller's.
 * Preflight runs only that validation; Execute runs it in its own transaction, writes under an
 * undo tracker, and hands verification and the receipt to NativePostCommandVerification422.Defer.
 * The shared started flag and stage string decide whether a failure reports not_started or an
 * unknown outcome.
 */
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Multicad.Mc3D.Mc3dSolids;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Sets only the native sketch and selected annotation presentation; no relation solving or driver edit.</summary>
internal static class ModelSketchVisibilityWriter436
{
  /// <summary>
  /// The DoesNotReturnIf(false) attribute tells flow analysis that a false ok does not return, so
  /// values tested in a Need call count as non-null afterwards.
  /// </summary>
  private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok,
    string code,string message)=>SketchVisibilityState436.Need(ok,code,message);
  /// <summary>
  /// Claims any batch containing a visibility spec; Resolve then rejects a batch where it is not
  /// the only operation, with INVALID_OPERATION_ORDER.
  /// </summary>
  internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is ModelSketchVisibilitySpec436);

  /// <summary>
  /// Carries what Resolve proved from its short-lived transaction into the write and verification
  /// steps, including the pre-write snapshot and the dimensions chosen for change.
  /// </summary>
  private sealed record Binding(
    ModelSketchVisibilitySpec436 Edit,Mc3dSolid Body,Teigha.DatabaseServices.ObjectId Representation,
    SketchVisibilityState436.Snapshot Before,SketchVisibilityState436.Dimension[] Selected);
  /// <summary>
  /// Every check throws through Need, so a Binding comes back only after all checks pass, and
  /// Preflight and Execute reject the same inputs.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static Binding Resolve(ModifyArguments args,DocumentState state,
    Teigha.DatabaseServices.Transaction tx,System.Action cancel)
  {
    Need(args.Operations.Length==1&&args.Operations[0] is ModelSketchVisibilitySpec436,
      "INVALID_OPERATION_ORDER","Supply one selected sketch presentation operation.");
    // Only assemblies already loaded in the AppDomain are checked, case-insensitively, so this
    // check never loads MultiCAD itself.
    var modules=System.AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name)
      .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
    Need(modules.Contains("mapimgd")&&modules.Contains("MapiBaseTypes"),
      "CAPABILITY_UNAVAILABLE","MultiCAD must already be loaded.");
    var edit=(ModelSketchVisibilitySpec436)args.Operations[0];
    var document=ModelFeatureReorderState345.Scope(state,tx);
    var representation=CadStructureWriter.Find(state.Document.Database,edit.Handles.Single());
    var body=tx.GetObject(representation,Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.Solid3d;
    // A non-Solid3d gives null through as and fails here, as does a solid owned by anything other
    // than the model record returned by Model.
    Need(body!=null&&body.OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx),
      "OUT_OF_SCOPE","Select the current top-level native part representation.");
    // The database handle becomes a MultiCAD id in the scoped document; the part must keep that id
    // and still map back to the same representation through the history guard.
    var id=Multicad.McObjectId.FromHandle(representation.Handle.Value,document.ID);
    var part=id.GetObjectOfType<Mc3dSolid>();
    Need(part!=null&&part.ID==id&&
      ModelHistoryEditGuard.CurrentRepresentation(part,state,tx,cancel)==representation,
      "OBJECT_IDENTITY_MISMATCH","Select the exact current native body.");
    // The sketch id is matched against each history item's string form, ignoring case; zero or
    // several matches both fail, so an ambiguous id is never bound.
    var sketchItems=ModelInventoryBudget.History(part,cancel)
      .Where(item=>item.ToString().Equals(edit.SketchId,System.StringComparison.OrdinalIgnoreCase)).ToArray();
    Need(sketchItems.Length==1,"OUT_OF_SCOPE","The requested sketch is not in this part's current history.");
    var sketch=sketchItems[0].GetObjectOfType<Multicad.Mc3D.PlanarSketch>();
    Need(sketch!=null&&sketch.ID==sketchItems[0]&&
      sketch.DbEntity.Document?.ID==part.DbEntity.Document?.ID,
      "SKETCH_BINDING_UNAVAILABLE","The exact selected sketch and part owner do not match.");
    DrawingViewSketchWriteScope282.RequireSupported(sketch);
    var before=SketchVisibilityState436.Capture(part,sketch,cancel);
    // The token captured now must equal the one the caller read from
    // inspect_sketch_constraints.presentation, so any change since that read stops the write
    // before anything is touched.
    Need(before.Presentation.visibility_token==edit.ExpectedVisibilityToken,"PRECONDITION_FAILED",
      "Sketch mode, relations or native presentation changed; refresh inspect_sketch_constraints.presentation.");
    var selected=Array.Empty<SketchVisibilityState436.Dimension>();
    // Annotations are selected only when the caller asked to change dimensions; otherwise selected
    // stays empty and no annotation is written.
    if(edit.DimensionsVisible is not null)
    {
      Need(before.Presentation.dimensions!=null,"PRESENTATION_UNAVAILABLE",
        "The current annotation inventory is unavailable; sketch visibility can still be changed separately.");
      // Null ConstraintIds selects every dimension of the sketch; with ["C1","c2"], both must
      // exist (case ignored) or the whole request fails.
      var requested=edit.ConstraintIds?.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
      Need(requested==null||requested.All(id=>before.Dimensions.Any(d=>d.Constraint.ToString().Equals(id,System.StringComparison.OrdinalIgnoreCase))),
        "OUT_OF_SCOPE","Select actual dimensional constraint IDs belonging to this sketch.");
      selected=before.Dimensions.Where(d=>requested==null||requested.Contains(d.Constraint.ToString())).ToArray();
      // Fails only when dimensions alone are requested and no selected one has an accessible
      // annotation; if sketch visibility is also requested, the write goes ahead and the
      // inaccessible ones are reported as skipped.
      Need(edit.SketchVisible is not null||selected.Any(d=>d.Object!=null),"DIMENSION_ANNOTATION_UNAVAILABLE",
        "No selected native dimensional annotations are accessible in the current mode. Any existing driving constraints remain present; this display operation does not enter an editor or create replacement dimensions.");
    }
    return new(edit,part,representation,before,selected);
  }
  /// <summary>
  /// A null cancel becomes a no-op so Resolve can call it without checks.
  /// </summary>
  internal static void Preflight(ModifyArguments args,DocumentState state,
    Teigha.DatabaseServices.Transaction tx,System.Action? cancel=null)=>
    Resolve(args,state,tx,cancel??(()=>{}));
  internal static Result Execute(ModifyArguments args,DocumentState state,
    WriteJob job,ReadContext context,JsonLog log)
  {
    // The local StopTracker and both error handlers read these, so they live outside the try.
    McUndoPoint? tracker=null;bool started=false;string stage="preparation";
    Binding? binding=null;
    try
    {
      // The transaction is disposed right after Resolve; the writes below run outside it and
      // verification opens a new one.
      using(var tx=state.Document.Database.TransactionManager.StartTransaction())
        binding=Resolve(args,state,tx,job.CheckCancellation);
      var before=binding.Before;var sketch=before.Sketch;
      var edit=binding.Edit;
      // DimensionsVisible=true forces parent=true whatever SketchVisible says; otherwise parent is
      // SketchVisible, and null leaves the sketch's visibility untouched.
      var parent=edit.DimensionsVisible==true?true:edit.SketchVisible;
      tracker=new(false);tracker.Start();
      // A matching native value is not rewritten, so started stays false and an early failure can
      // still report not_started.
      if(parent is not null&&before.Presentation.native_visibility!=(parent.Value?1:0))
      {
        job.CheckCancellation();stage="native_sketch_visibility";started=true;
        sketch.DbEntity.Visibility=parent.Value?1:0;
        Need(sketch.DbEntity.Update(),"SKETCH_VISIBILITY_FAILED","Native sketch graphics update failed.");
      }
      foreach(var item in binding.Selected.Where(d=>d.Object!=null))
      {
        // DimensionsVisible is non-null whenever Selected has items, because Resolve fills
        // Selected only in that branch; true maps to 1 and false to 0.
        job.CheckCancellation();var value=edit.DimensionsVisible==true?1d:0d;
        if(item.Object!.DbEntity.Visibility!=value)
        {
          stage="native_dimension_visibility";started=true;item.Object.DbEntity.Visibility=value;
          Need(item.Object.DbEntity.Update(),"SKETCH_VISIBILITY_FAILED","Native dimensional annotation graphics update failed.");
        }
      }
      // The commit begins before the undo tracker stops; verification then runs in the deferred
      // callback.
      job.BeginCommit();
      StopTracker();
      stage="post_command_presentation";
      return NativePostCommandVerification422.Defer(
        job,
        ()=>
        {
          // Uses the same Capture as Resolve so before and after compare field by field.
          var after=SketchVisibilityState436.Capture(
            binding.Body,sketch!,job.CheckCancellation);
          Need(ModelParameterSnapshot.Equivalent(before.Design,after.Design),
            "SKETCH_BINDING_CHANGED","A presentation update changed native editor mode, history or constraint/variable bindings.");
          if(parent is not null)
            Need(after.Presentation.native_visibility==(parent.Value?1:0),
              "SKETCH_VISIBILITY_FAILED","The requested sketch visibility did not persist after command completion.");
          var requested=binding.Selected.Select(d=>d.Constraint).ToHashSet();var actual=new List<string>();
          foreach(var old in before.Dimensions)
          {
            // Single throws if a constraint disappeared or now appears twice.
            var now=after.Dimensions.Single(d=>d.Constraint==old.Constraint);
            // For an annotation inaccessible before, only its unavailability reason must stay the
            // same.
            if(old.Object==null){Need(now.Reason==old.Reason,"SKETCH_BINDING_CHANGED",
              "Native annotation availability changed during presentation update.");continue;}
            // Expected value: for a selected constraint with DimensionsVisible=false, 0; an
            // unselected one must keep its old visibility, e.g. 1.
            Need(now.Visibility==(requested.Contains(old.Constraint)&&edit.DimensionsVisible is not null?edit.DimensionsVisible.Value?1:0:old.Visibility)&&now.Object!=null,
              "SKETCH_VISIBILITY_FAILED","A requested or retained annotation visibility differs from the actual final state.");
            // Only real changes are listed, so this can be shorter than the selection when some
            // already had the requested value.
            if(now.Visibility!=old.Visibility)actual.Add(old.Constraint.ToString());
          }
          using(var tx=state.Document.Database.TransactionManager.StartTransaction())
            Need(ModelHistoryEditGuard.CurrentRepresentation(
                binding.Body,state,tx,job.CheckCancellation)==binding.Representation,
              "OBJECT_IDENTITY_MISMATCH","Presentation changed the native body representation.");
          var final=new EntityRef(args.BridgeId,args.DocumentId,edit.Handles.Single());
          var skipped=binding.Selected.Where(d=>d.Object==null)
            .Select(d=>d.Constraint.ToString()).ToArray();
          // The flag records whether showing dimensions also turned on a sketch that was not
          // visible before.
          var change=new ModelSketchVisibilityChange436(
            0,final,final,edit.SketchId,edit.SketchVisible,edit.DimensionsVisible,
            binding.Selected.Select(d=>d.Constraint.ToString()).ToArray(),
            edit.DimensionsVisible==true&&before.Presentation.sketch_visible!=true,
            before.Presentation,after.Presentation,actual.ToArray(),skipped);
          var output=new ModelSketchVisibilityOutput436(
            args.OperationId,"committed",false,new[]{final},Array.Empty<EntityRef>(),Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),
            "not_guaranteed",new[]{change});
          var warnings=new List<string>
          {
            "ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.",
            "NATIVE_SKETCH_PRESENTATION: Only native sketch/annotation visibility was requested. Editor mode and history identities were observed unchanged. Layers and current display context can affect rendered visibility."
          };
          // Relation preservation is claimed only when the annotation inventory was readable
          // before the write.
          if(before.Presentation.dimensions != null)
            warnings.Add("SKETCH_RELATIONS_OBSERVED: Current relation/variable bindings and expressions were observed unchanged; no solving or driver edit was requested.");
          else
            warnings.Add("SKETCH_RELATIONS_UNAVAILABLE: Annotation/relation preservation could not be observed in this mode; the receipt covers native sketch visibility and observed history/editor state only.");
          if(skipped.Length!=0)
            warnings.Add("DIMENSION_ANNOTATIONS_UNAVAILABLE: Some selected driving constraints have no accessible annotations in this mode; their IDs are reported and no all-shown claim is made.");
          var result=Result.Ok(job.OriginalRequestId,output,context,warnings.ToArray());
          // An oversized receipt becomes a failure rather than being recorded.
          Need(JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=245760,
            "RESPONSE_LIMIT_EXCEEDED","The presentation receipt exceeds response bytes.");
          // Recording lets any later error path return this receipt through CommittedResult.
          job.RecordCommit(result);
          return result;
        },
        error=>
        {
          // Once a result is recorded, a later failure returns the committed receipt instead of an
          // error.
          var committed=job.CommittedResult;if(committed!=null)return committed;
          Exception? cleanup=null;
          try{StopTracker();}catch(System.Exception e){cleanup=e;}
          // The outcome is unknown if any native write began or undo cleanup threw; otherwise the
          // original code is reported as not_started.
          bool unknown=started||cleanup!=null;
          var code=error is DomainException d?d.Error.code:error is OperationCanceledException?"CANCELLED":"SKETCH_VISIBILITY_FAILED";
          return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,
            unknown?"Sketch presentation needs actual-state inspection; no rollback is claimed.":error.Message,
            unknown?"unknown":"not_started",context,new
            {
              error_code=code,stage,message=error.Message,sketch=binding?.Edit.SketchId,
              cleanup_error=cleanup?.Message
            }) with {warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."}};
        });
    }
    catch(Exception error){
      // Handles failures before deferral with the same rules; a recorded commit still wins.
      var committed=job.CommittedResult;if(committed!=null)return committed;
      Exception? cleanup=null;try{StopTracker();}catch(Exception e){cleanup=e;}
      bool unknown=started||cleanup!=null;
      var code=error is DomainException d?d.Error.code:error is OperationCanceledException?"CANCELLED":"SKETCH_VISIBILITY_FAILED";
      return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,
        unknown?"Sketch presentation needs actual-state inspection; no rollback is claimed.":error.Message,
        unknown?"unknown":"not_started",context,new
        {
          error_code=code,stage,message=error.Message,sketch=binding?.Edit.SketchId,
          cleanup_error=cleanup?.Message
        }) with {warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."}};
    }

    // Clears tracker before stopping, so a second call does nothing; Dispose runs even if Stop
    // throws.
    void StopTracker(){var undo=tracker;tracker=null;if(undo!=null){try{undo.Stop();}finally{undo.Dispose();}}}
  }
}

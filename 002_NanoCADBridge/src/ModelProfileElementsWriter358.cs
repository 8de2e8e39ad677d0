/*
 * Applies one edit to a native sketch profile of a solid part in Model Space: it removes chosen
 * sketch elements, projects new Line/Arc/Circle drawing sources, reselects the profile regions and
 * rebuilds the part. Resolve checks the request against a snapshot taken in a read transaction and
 * returns a Binding. Execute then takes a fresh snapshot through Current, requires it to match,
 * and checks the response size using an estimated Outcome. Only after those checks does it start
 * an undo point and change the native sketch and profile. It verifies the result twice, once
 * before and once after commit begins. Read reports profile elements for given profile IDs without
 * changing anything.
 */
using System; using System.Collections.Generic; using System.Diagnostics.CodeAnalysis; using System.Linq; using System.Runtime.CompilerServices; using System.Security.Cryptography; using System.Text.Json; using NanoCAD.Contracts; using NanoCAD.Ipc; using Teigha.DatabaseServices; using Multicad; using Multicad.DatabaseServices; using Mc3D = Multicad.Mc3D;
namespace NanoCADBridge;
internal static class ModelProfileElementsWriter358{
 /// <summary>
 /// Forwards to the shared state check, which throws with the given code when value is false;
 /// DoesNotReturnIf lets later lines treat the checked condition as true.
 /// </summary>
 private static void Need([DoesNotReturnIf(false)] bool value,string code,string message)=>ModelProfileElementsState358.Need(value,code,message);
 internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is ModelProfileElementsSpec358);
 /// <summary>
 /// Carries everything Resolve checked into the write phase. Removed holds the sketch element IDs
 /// to drop, Additions the drawing sources to project, Desired the surviving boundary curves with
 /// additions keyed by source native ID, and Regions the chosen circle regions, which is null when
 /// none were given.
 /// </summary>
 sealed record Binding(ModelProfileElementsSpec358 Edit,ModelProfileElementsState358.Snapshot Before,McObjectId[] Removed,DrawingProfileWriter.Source[] Additions,SketchConstraintCurve[] Desired,ModelCircleRegion350[]? Regions);
 /// <summary>
 /// Requires the handle to name an object whose exact runtime type is Solid3d, owned directly by
 /// the Model Space record. It then requires the MultiCAD solid reached through the same handle in
 /// the current scope to have the same ID and current representation. Both Resolve and Read start
 /// from this body.
 /// </summary>
 private static Mc3D.Mc3dSolid Body(string handle,DocumentState state,Transaction tx,Action cancel){
  var scope=ModelFeatureReorderState345.Scope(state,tx,null);var id=CadStructureWriter.Find(state.Document.Database,handle);Need(tx.GetObject(id,OpenMode.ForRead).GetType()==typeof(Solid3d)&&tx.GetObject(id,OpenMode.ForRead).OwnerId==ModelFeatureReorderState345.Model(state.Document.Database,tx),"OUT_OF_SCOPE","Choose one current top-level native part in named Millimeters Model Space.");
  var mc=McObjectId.FromHandle(id.Handle.Value,scope.ID);var body=mc.GetObjectOfType<Mc3D.Mc3dSolid>();Need(body is not null&&body.ID==mc&&ModelHistoryEditGuard.CurrentRepresentation(body,state,tx,cancel)==id,"OBJECT_IDENTITY_MISMATCH","The exact native body/current representation changed.");return body;
 }
 /// <summary>
 /// Performs every read-only check for a single edit and builds the Binding. Any failed check
 /// throws through Need before native state is touched, so Preflight can run it on its own.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)] private static Binding Resolve(ModifyArguments args,DocumentState state,Transaction tx,Action cancel){
  Need(args.Operations.Length==1&&args.Operations[0] is ModelProfileElementsSpec358,"INVALID_OPERATION_ORDER","Supply one profile element lifecycle edit.");
  Need(args.TargetSpace=="model"&&args.Units=="Millimeters"&&state.Document.Database.Insunits==UnitsValue.Millimeters,"OUT_OF_SCOPE","Use Millimeters in Model Space.");
  // Compares assembly names case-insensitively; only assemblies already in the AppDomain count,
  // and none are loaded here.
  var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(item=>item.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);Need(loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes"),"CAPABILITY_UNAVAILABLE","MultiCAD must already be loaded.");
  var edit=(ModelProfileElementsSpec358)args.Operations[0];
  // Enumerable.Single requires exactly one handle. A stale ExpectedLastItemId stops the edit
  // before the larger snapshot is captured.
  var body=Body(Enumerable.Single(edit.Handles),state,tx,cancel);Need(body.LastPartItemID.ToString().Equals(edit.ExpectedLastItemId,StringComparison.OrdinalIgnoreCase),"PRECONDITION_FAILED","Refresh the body's native last_item_id.");var before=ModelProfileElementsState358.Capture(body,edit,args,state,tx,cancel,true);
  DrawingViewSketchWriteScope282.RequireSupported(before.Selected.Sketch);
  // Throws unless the named layer exists and is not locked, frozen, off or dependent. It is
  // applied to the sketch, the profile and each removed projection.
  void Layer(string name){cancel();var layers=(LayerTable)tx.GetObject(state.Document.Database.LayerTableId,OpenMode.ForRead);Need(layers.Has(name),"LAYER_UNAVAILABLE","The selected native sketch/profile layer has no verified local drawing layer.");var record=(LayerTableRecord)tx.GetObject(layers[name],OpenMode.ForRead);Need(!record.IsLocked&&!record.IsFrozen&&!record.IsOff&&!record.IsDependent,"LAYER_UNAVAILABLE","The selected native sketch/profile element layer is unavailable for revision.");}
  Layer(before.Selected.Sketch.DbEntity.Layer);Layer(before.Selected.Profile.DbEntity.Layer);
  // The element token captured in the snapshot must equal the caller's token, so any change since
  // the caller's last read rejects the request.
  Need(before.Selected.Sketch.ID.ToString().Equals(edit.ExpectedSketchId,StringComparison.OrdinalIgnoreCase)&&before.Selected.Token==edit.ExpectedElementToken,"PRECONDITION_FAILED","Profile/sketch/element/source/selected-region/constraint state changed; refresh profile_element_ids.");
  // keys is the case-insensitive set used by the constraint and boundary filters; removed keeps
  // request order for the native removals.
  var keys=edit.RemoveElementIds.ToHashSet(StringComparer.OrdinalIgnoreCase);var removed=new List<McObjectId>();
  // Each key must match exactly one current element of the sketch. It must be either a source
  // projection or an abstract geometry ID, meaning handle 0 and not a history item. For a
  // projection, every dependent must be the body, sketch, profile, feature, a listed downstream
  // item or an owned view follower. Otherwise removing it could affect something outside this
  // part.
  foreach(var key in edit.RemoveElementIds){cancel();var ids=before.Selected.ElementIds.Where(id=>id.ToString().Equals(key,StringComparison.OrdinalIgnoreCase)).ToArray();Need(ids.Length==1&&before.Selected.Sketch.ContainsObject(ids[0]),"PRECONDITION_FAILED","An exact requested element has no current native sketch membership.");Need(before.Selected.Projections.Ids.Contains(ids[0])||(ids[0].Handle==0&&ids[0].GetObjectOfType<Mc3D.HistoryItem>()is null),"OUT_OF_SCOPE","Remove real source projections or abstract native sketch geometry IDs; directly included/resident nonprojection objects need their owning retirement adapter.");if(before.Selected.Projections.Ids.Contains(ids[0])){var projection=ids[0].GetObjectOfType<Mc3D.ProjectionSketchEnt>();Need(projection is not null,"PRECONDITION_FAILED","The exact selected native projection disappeared.");Layer(projection.DbEntity.Layer);var dependents=projection.GetAllDependent(false);Need(dependents is not null,"DEPENDENCY_INVENTORY_UNAVAILABLE","Selected projection dependent inventory is unavailable.");ModelInventoryBudget.Ids(dependents,cancel);Need(dependents.All(id=>id==body.ID||id==before.Selected.Sketch.ID||id==before.Selected.Profile.ID||id==before.Feature?.ID||before.Downstream.Contains(id.ToString(),StringComparer.OrdinalIgnoreCase)||ModelViewFollowers.OwnsDependent(before.Views,id)),"DEPENDENCY_OWNERSHIP_MISMATCH","A removed projection has an unclassified consumer outside the selected retained part.");}removed.Add(ids[0]);}
  // Runs only when the constraint inventory is complete. For each constraint, the first, second
  // and third references may be null; a non-null reference must not name a removed key as its
  // object_id or subentity_id.
  if(ModelSketchConstraintObservation353.Complete(before.Selected.Constraints))foreach(var record in before.Selected.Constraints.GetProperty("constraints").EnumerateArray())foreach(var role in new[]{"first","second","third"}){cancel();var reference=record.GetProperty(role);Need(reference.ValueKind==JsonValueKind.Null||(!keys.Contains(reference.GetProperty("object_id").GetString()!)&&(reference.GetProperty("subentity_id").ValueKind==JsonValueKind.Null||!keys.Contains(reference.GetProperty("subentity_id").GetString()!))),"CONSTRAINED_ELEMENT","A listed native constraint references an element selected for removal; resolve that explicit relation first.");}
  // Starts from the current boundary curves in the sketch plane and drops removed ones; additions
  // are appended below.
  var desired=ModelProfileLifecycleState340.Boundary(before.Selected.Geometry,before.Selected.Plane,cancel).Where(curve=>!keys.Contains(curve.Id)).ToList();var additions=new List<DrawingProfileWriter.Source>();
  // A source must be a line, arc or circle. Its native ID must not already be a projected source
  // or a sketch element. The curve is added under the source's native ID, and Expected later swaps
  // that ID for the new projection ID.
  foreach(var handle in edit.AddSourceHandles){cancel();var source=DrawingProfileWriter.SourceOf(CadStructureWriter.Find(state.Document.Database,handle),state,tx,false,before.Selected.Plane);Need(source.Curve.Kind is "line" or "arc" or "circle"&&before.Selected.Projections.Sources.All(old=>!old.id.Equals(source.Native.ToString(),StringComparison.OrdinalIgnoreCase))&&before.Selected.ElementIds.All(id=>id!=source.Native),"OUT_OF_SCOPE","Add distinct coplanar committed Line/Arc/Circle sources not already projected or directly included in this sketch.");additions.Add(source);desired.Add(source.Curve with{Id=source.Native.ToString()});}
  // With an empty desired list, for example when every element is removed and nothing is added,
  // the edit fails here.
  Need(desired.Count>0,"INVALID_GEOMETRY","At least one complete usable profile contour must survive.");
  ModelCircleRegion350[]? explicitRegions=null;
  // With region points, every surviving curve must be a whole circle. Regions are chosen from
  // circle loops at the points mapped into plane-local coordinates. Without region points, the
  // curves must form one measurable contour that passes the extrusion measurement below, at depth
  // 1.
  if(edit.RegionPoints.Length!=0){Need(desired.All(curve=>curve.Kind=="circle"),"OUT_OF_SCOPE","Explicit region_points currently require separated/nested whole Circle loops.");explicitRegions=ModelCircleRegions350.Select(desired.Select(curve=>new ModelCircleLoop350(curve.Id,curve.Center,curve.Radius,curve.Id)).ToArray(),edit.RegionPoints.Select(point=>DrawingWorkplane.Local(before.Selected.Plane,point)).ToArray(),cancel);}
  else{var measured=ModelProfileElementGeometry358.Single(desired.ToArray(),cancel);ModelExtrusionGeometry.Measure(new(before.Selected.Plane,measured,1,"positive","Surviving profile","0",false,null,null),cancel);}
  return new(edit,before,removed.ToArray(),additions.ToArray(),desired.ToArray(),explicitRegions);
 }
 /// <summary>
 /// Runs the full Resolve check without writing; a null cancel becomes a no-op.
 /// </summary>
 internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tx,Action? cancel=null)=>Resolve(args,state,tx,cancel??(()=>{}));
 /// <summary>
 /// Resolves each requested profile ID inside the body's owner drawing and returns one description
 /// per ID, in request order.
 /// </summary>
 internal static ModelProfileElementsRead358[] Read(string bodyHandle,string[] ids,Arguments args,DocumentState state,Transaction tx,Action cancel){
  var body=Body(bodyHandle,state,tx,cancel);var drawing=ModelProfileDiscovery348.OwnerDocument(body,state);var output=new List<ModelProfileElementsRead358>();
  foreach(var requested in ids){cancel();var profile=ModelProfileDiscovery348.Resolve(requested,drawing,cancel);var snapshot=ModelProfileElementsReader358.Capture(body,profile,state,tx,cancel);output.Add(ModelProfileElementsReader358.Describe(snapshot,args));}
  return output.ToArray();
 }
 /// <summary>
 /// Opens its own transaction and rebinds the scope to the drawing document recorded earlier. It
 /// captures a new snapshot of the same body using the source handles from the earlier snapshot, so
 /// the two snapshots can be compared entry by entry.
 /// </summary>
 private static ModelProfileElementsState358.Snapshot Current(Binding binding,ModifyArguments args,DocumentState state,Action cancel){
  using var tx=state.Document.Database.TransactionManager.StartTransaction();ModelFeatureReorderState345.Scope(state,tx,binding.Before.DrawingDocument);
  return ModelProfileElementsState358.Capture(binding.Before.Body,binding.Edit,args,state,tx,cancel,true,binding.Before.Sources.EnumerateArray().Select(value=>value.GetProperty("handle").GetString()!).ToArray());
 }
 /// <summary>
 /// Additions and the new projection IDs line up by index, because Execute appends one projection
 /// per addition in the same order. For example, source A at index 0 maps to added[0]. Each curve
 /// or region ID equal to A is rewritten, and hole IDs are re-sorted case-insensitively. With
 /// estimate set, every ID maps to itself.
 /// </summary>
 private static (SketchConstraintCurve[]Desired,ModelCircleRegion350[]?Regions) Expected(Binding binding,McObjectId[] added,bool estimate=false){var map=binding.Additions.Select((source,index)=>(source.Native.ToString(),estimate?source.Native.ToString():added[index].ToString())).ToDictionary(pair=>pair.Item1,pair=>pair.Item2,StringComparer.OrdinalIgnoreCase);SketchConstraintCurve[] desired=binding.Desired.Select(curve=>curve with{Id=map.TryGetValue(curve.Id,out var id)?id:curve.Id}).ToArray();var regions=binding.Regions?.Select(region=>new ModelCircleRegion350(map.TryGetValue(region.outer_element_id,out var outer)?outer:region.outer_element_id,region.hole_element_ids.Select(id=>map.TryGetValue(id,out var hole)?hole:id).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray())).ToArray();return(desired,regions);}
 /// <summary>
 /// Reports each removed element with the drawing source whose projection list contains it. If the
 /// element still sits in the sketch's construction set after the edit, its projection must belong
 /// to the owner document. Host sketch and solid IDs are filled only in that case, or with fixed
 /// values when estimating.
 /// </summary>
 private static ModelRemovedElement358[] Dispositions(Binding binding,ModelProfileElementsState358.Snapshot after,ModifyArguments args,bool estimate,Action cancel){var output=new List<ModelRemovedElement358>();foreach(var id in binding.Removed){cancel();var key=id.ToString();var source=binding.Before.Selected.Projections.Sources.SingleOrDefault(value=>value.projection_ids.Contains(key,StringComparer.OrdinalIgnoreCase));var resident=after.Construction.Contains(id);var projection=estimate||!resident?null:id.GetObjectOfType<Mc3D.ProjectionSketchEnt>();Need(!resident||estimate||(projection is not null&&projection.ID==id&&projection.DbEntity.Document is not null&&projection.DbEntity.Document.ID.ToString()==after.OwnerDocument),"PROFILE_OWNERSHIP_MISMATCH","A retained removed projection has unavailable actual document identity.");output.Add(new(key,source?.id,source is null?null:new EntityRef(args.BridgeId,args.DocumentId,source.handle),false,false,!estimate&&after.Contents.Contains(id),!estimate&&resident,estimate?"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}":projection is null?null:ModelProfileDiscovery348.Id(projection.HostSketchID),estimate?"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}":projection is null?null:ModelProfileDiscovery348.Id(projection.HostSolidID),estimate||!resident?"not_in_observed_document_projection_inventory_no_object_erase_or_release_claim":"projection_resident_but_removed_from_sketch_membership"));}return output.ToArray();}
 private static Result Outcome(Binding binding,ModifyArguments args,WriteJob job,ReadContext context,ModelProfileElementsState358.Snapshot after,McObjectId[] added,bool estimate){
  // changed is true when the body's current representation has a handle different from the
  // requested one, and also in estimate mode. When it is true, the owner is listed as replaced by
  // the new representation.
  var ownerRef=new EntityRef(args.BridgeId,args.DocumentId,Enumerable.Single(binding.Edit.Handles));var representation=new EntityRef(args.BridgeId,args.DocumentId,estimate?"FFFFFFFFFFFFFFFF":Validation.NormalizeHandle(after.Representation.Handle.ToString())!);var changed=estimate||ownerRef.handle!=representation.handle;var addedHandles=estimate?binding.Additions.Select(_=>"{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}").ToArray():added.Select(id=>id.ToString()).ToArray();
  // The constraint count and SHA-256 are reported only when the inventory is complete, or in
  // estimate mode. An incomplete inventory yields a null count rather than zero.
  var constraints=after.Selected.Constraints;var constraintsComplete=ModelSketchConstraintObservation353.Complete(constraints);var constraintObservation=Wire.Element(new
  {
      document_id=constraints.GetProperty("document_id"),
      sketch_id=constraints.GetProperty("sketch_id"),
      scope_id=constraints.GetProperty("scope_id"),
      network=constraints.GetProperty("network"),
      solver_status="not_evaluated",
      constraints_complete=constraintsComplete,
      constraint_count=estimate?int.MaxValue:constraintsComplete?constraints.GetProperty("constraints").GetArrayLength():(int?)null,
      constraints_sha256=(estimate||constraintsComplete)?Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(constraints.GetProperty("constraints"),Wire.Json))):null,
      inventory_scope="summary_only; full_actual_inventory_in_profile_element_ids_read; unavailable_is_not_empty",
  });
  // In estimate mode, fields known only after the write, such as IDs, counts and added handles,
  // get fixed values including int.MaxValue. This lets the same builder produce a result whose
  // size can be checked before writing.
  Result BuildOutcome(string[]additionalWarnings)=>Result.Ok(job.OriginalRequestId,new ModelProfileElementsOutput358(args.OperationId,"committed",false,new[]{representation},changed?new[]{ownerRef}:Array.Empty<EntityRef>(),changed?new[]{representation}:Array.Empty<EntityRef>(),Array.Empty<CopyMapping>(),"not_guaranteed",new[]{new ModelProfileElementsChange358(0,ownerRef,representation,((McObject)after.Body).ID.ToString(),((McObject)after.Selected.Profile).ID.ToString(),((McObject)after.Selected.Sketch).ID.ToString(),after.OwnerDocument,after.Feature?.ID.ToString(),after.Selected.Token,binding.Before.Views.LastHistoryItem.ToString(),changed,Dispositions(binding,after,args,estimate,job.CheckCancellation),binding.Additions.Select(value=>new EntityRef(args.BridgeId,args.DocumentId,value.Id.Handle.ToString())).ToArray(),addedHandles,constraintObservation,estimate?int.MaxValue:after.Selected.Outer.Length,estimate?int.MaxValue:after.Selected.Holes.Sum(holes=>holes.Length),Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(after.Selected.SelectedGeometry,Wire.Json))),"same_native_sketch_profile_consumer; drawing_sources_retained; removed_native_object_residency_observed_without_erasure_or_reusability_promise; private_constraint_state_unobserved_when_inventory_unavailable")}),context,additionalWarnings);
  // Merges the earlier and later snapshot warnings with the fixed notes; estimate mode also adds
  // the two unavailability warnings. Distinct removes exact repeats.
  string[] warnings=binding.Before.Warnings.Concat(after.Warnings).Append("ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.").Append("MODEL_PROFILE_ELEMENTS_CHANGED: Sources remain retained; only source reactor deltas proved bound to the requested native projections/sketch are admitted. Refresh profile_element_ids, exact profile_ids for unused construction reuse, current body/history/variables and linked drawings. Native RemoveObject changes sketch membership; it is not source DWG deletion or a reusable retired-object promise. Available constraints and all existing owning variables are compared; unobservable private constraints are not certified preserved.").Concat(estimate?new[]{"SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver.","NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually."}:Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
  return BuildOutcome(warnings);
 }
 /// <summary>
 /// Serializes with the same options as the transport and rejects results over 245760 bytes.
 /// </summary>
 private static void Budget(Result result,Action cancel){cancel();Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=245760,"RESPONSE_LIMIT_EXCEEDED","The complete profile-element result exceeds actual transport bytes.");}
 /// <summary>
 /// Order matters here: resolve, recapture and compare, size check, standalone check, then native
 /// writes, verification, commit start, undo point close, second verification and commit record.
 /// Any failure after the undo point starts is reported as an unknown outcome.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)] internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){Binding? completed=null;
  // stage records the last checkpoint reached, so a failure report can say where native work
  // stopped.
  Multicad.DatabaseServices.McUndoPoint? tracker=null;bool failureMayBeCommitted=false;string stage="preparation";void Trace(string next){stage=next;log.Write(job.Operation,job.OriginalRequestId,"model_profile_elements358_checkpoint",0,next,job.OperationId);}
  // Clears the field before stopping the undo point, so a second call does nothing. Dispose runs
  // even if Stop throws.
  void Close(){var current=tracker;tracker=null;if(current is null)return;try{current.Stop();}finally{current.Dispose();}}
  // These lists track native work as it happens; the catch block reports their counts and hashes.
  // variables receives the ID of each removed element.
  var projections=new List<McObjectId>();var sketchProfiles=new List<McObjectId>();var variables=new List<string>();
  try{
   // The preflight transaction is only read and is disposed without a commit. completed lets the
   // failure details name the body and profile.
   Binding binding;using(var preflight=state.Document.Database.TransactionManager.StartTransaction())completed=binding=Resolve(args,state,preflight,job.CheckCancellation);
   var refreshed=Current(binding,args,state,job.CheckCancellation);
   // Every captured aspect must be unchanged: representation, token, contents, construction,
   // inventories, parameters, sources, other profiles, metadata, display, documents, feature order
   // and downstream lists. Otherwise the write is refused before any native change.
   Need(binding.Before.Representation==refreshed.Representation&&binding.Before.Selected.Token==refreshed.Selected.Token&&binding.Before.Contents.ToHashSet().SetEquals(refreshed.Contents)&&binding.Before.Construction.ToHashSet().SetEquals(refreshed.Construction)&&binding.Before.Inventory.SetEquals(refreshed.Inventory)&&ModelProfileElementsState358.Equal(binding.Before.DrawingInventory,refreshed.DrawingInventory,job.CheckCancellation)&&ModelProfileElementsState358.Equal(binding.Before.Parameters,refreshed.Parameters,job.CheckCancellation)&&ModelProfileElementsState358.Equal(binding.Before.Sources,refreshed.Sources,job.CheckCancellation)&&ModelProfileElementsState358.Equal(binding.Before.OtherProfiles,refreshed.OtherProfiles,job.CheckCancellation)&&binding.Before.BodyMetadata.GetRawText()==refreshed.BodyMetadata.GetRawText()&&binding.Before.Display.GetRawText()==refreshed.Display.GetRawText()&&binding.Before.OwnerDocument==refreshed.OwnerDocument&&binding.Before.DrawingDocument==refreshed.DrawingDocument&&binding.Before.FeatureOrder.SequenceEqual(refreshed.FeatureOrder,StringComparer.OrdinalIgnoreCase)&&binding.Before.Downstream.SequenceEqual(refreshed.Downstream,StringComparer.OrdinalIgnoreCase)&&binding.Before.DirectDownstream.SequenceEqual(refreshed.DirectDownstream,StringComparer.OrdinalIgnoreCase),"PRECONDITION_FAILED","Retained native profile, owner, source, variable or consumer state changed before writing.");
   // Measures the widest estimated result, with view-follower warnings reserved, so an oversized
   // response is rejected before any write.
   Budget(ModelViewFollowers.ReserveWarnings(Outcome(binding,args,job,context,refreshed,Array.Empty<McObjectId>(),true),new[]{binding.Before.Views}),job.CheckCancellation);
   ModelViewFollowers.CheckStandalone(binding.Before.Body,binding.Before.Views,job.CheckCancellation);
   // From here on, failureMayBeCommitted stays true, so any exception is reported as an unknown
   // outcome rather than not started.
   tracker=new Multicad.DatabaseServices.McUndoPoint(false);tracker.Start();failureMayBeCommitted=true;
   var sketch=binding.Before.Selected.Sketch;var profile=binding.Before.Selected.Profile;var database=binding.Before.Body.DbEntity.Document;
   sketch.TryModify(2u);
   // Elements are removed in request order. A rejected removal stops the loop with earlier
   // removals already applied.
   foreach(var id in binding.Removed){job.CheckCancellation();Trace("remove_native_sketch_membership");Need(sketch.RemoveObject(id),"MODEL_UPDATE_FAILED","Native sketch rejected exact element removal.");variables.Add(id.ToString());}
    // Any non-null returned projection is noted in sketchProfiles before it is checked, so a
    // rejected one is still counted. A projection must point back to its source and host sketch,
    // and be new to this sketch and this loop. Only accepted projections are added to the document
    // and to projections, which keeps their order aligned with Additions.
    foreach(var source in binding.Additions){job.CheckCancellation();Trace("add_native_source_projection");var projection=sketch.ProjectObject(source.Native,true);if(projection is not null&&!projection.ID.IsNull)sketchProfiles.Add(projection.ID);Need(projection is not null&&projection.SrcObjectID==source.Native&&projection.HostSketchID==sketch.ID&&!projection.ID.IsNull&&!binding.Before.Construction.Contains(projection.ID)&&!binding.Before.Contents.Contains(projection.ID)&&!projections.Contains(projection.ID)&&(projection.DbEntity.Document?.ID??database.ID)==database.ID,"PROFILE_OWNERSHIP_MISMATCH","Returned source projection is not a fresh native object in the exact verified owner scope; no owner reset or disposal is attempted.");McObjectManager.Add2Document(projection.DbEntity,database);projection.DbEntity.Update();projections.Add(projection.ID);}
   sketch.DbEntity.Update();McObjectManager.UpdateAll();
   // The profile must be empty before regions are chosen again, so the new selection does not mix
   // with the old one.
   profile.TryModify(2u);Trace("clear_selected_native_regions");Need(profile.Clear()&&profile.IsEmpty,"MODEL_UPDATE_FAILED","Native profile did not clear selected regions.");
   // Without region points, the profile selects external contours automatically. Otherwise, a line
   // along the plane normal through each given point toggles the region it crosses.
   if(binding.Edit.RegionPoints.Length==0){Trace("select_single_surviving_contour");Need(profile.AutoProcessExternalContours(),"MODEL_UPDATE_FAILED","Native profile could not select the surviving validated closed contour.");}
   else{var normal=DrawingWorkplane.Normal(binding.Before.Selected.Plane);foreach(var point in binding.Edit.RegionPoints){job.CheckCancellation();Trace("select_explicit_surviving_region");using var ray=new Multicad.Geometry.Line3d(new Multicad.Geometry.Point3d(point.X,point.Y,point.Z),new Multicad.Geometry.Vector3d(normal.X,normal.Y,normal.Z));Need(profile.AddOrRemoveRegionByLine(ray),"MODEL_UPDATE_FAILED","Native profile could not select the explicit surviving bounded region.");}}
   profile.DbEntity.Update();McObjectManager.UpdateAll();
   // The part is rebuilt only when a feature consumes the profile; a profile without a feature is
   // left unrebuilt.
   if(binding.Before.Feature is not null){Trace("rebuild_retained_part");Need(binding.Before.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native part rejected the retained profile element revision.");McObjectManager.UpdateAll();}
   // Checks the new snapshot against the original using the removed IDs, the new projections and
   // the remapped expected curves and regions.
   var expected=Expected(binding,projections.ToArray());var current=Current(binding,args,state,job.CheckCancellation);ModelProfileElementsState358.Verify(binding.Before,current,binding.Removed,projections.ToArray(),expected.Desired,expected.Regions,job.CheckCancellation);Trace("native_elements_verified");
   // After commit starts, the undo point is closed and the state is captured and verified again,
   // so the recorded result reflects the state after closing.
   job.BeginCommit();Close();current=Current(binding,args,state,job.CheckCancellation);ModelProfileElementsState358.Verify(binding.Before,current,binding.Removed,projections.ToArray(),expected.Desired,expected.Regions,job.CheckCancellation);
   // The final result is size-checked before RecordCommit. A recorded result is what the catch
   // block returns if something fails afterwards.
   var result=ModelViewFollowers.WithWarnings(Outcome(binding,args,job,context,current,projections.ToArray(),false),new[]{binding.Before.Views});Budget(result,job.CheckCancellation);job.RecordCommit(result);Trace("commit_recorded");return result;
  }catch(Exception caught){var committed=job.CommittedResult;if(committed is not null)return committed;Exception? closeError=null;try{Close();}catch(Exception failed){closeError=failed;}bool mayHaveCommitted=failureMayBeCommitted||closeError is not null;
   // If a commit result was already recorded, it is returned as is. Otherwise the undo point is
   // closed, with any close error kept, and the error code is chosen. Once native work has started
   // or closing failed, the code is WRITE_OUTCOME_UNKNOWN. Before that, a domain error keeps its
   // own code, cancellation reports CANCELLED and anything else reports a generic failure.
   // Messages are cut to 512 characters.
   return job.Error(mayHaveCommitted?"WRITE_OUTCOME_UNKNOWN":caught is DomainException domain?domain.Error.code:caught is OperationCanceledException?"CANCELLED":"MODEL_PROFILE_ELEMENTS_FAILED",mayHaveCommitted?"Native profile element editing started but remains unverified. Partial removals/projections/regions may remain; reconcile exact current sketch/profile/body before dependent work. Replay only the identical request in this bridge lifetime.":caught.Message.Length<=512?caught.Message:caught.Message[..512],mayHaveCommitted?"unknown":"not_started",context,new{failure=caught is DomainException failure?failure.Error.code:caught is OperationCanceledException?"CANCELLED":"MODEL_PROFILE_ELEMENTS_FAILED",stage,message=caught.Message.Length<=512?caught.Message:caught.Message[..512],details=(caught as DomainException)?.Error.details,body_id=completed?.Before.Body.ID.ToString(),profile_id=completed?.Edit.ProfileId,expected_sketch_id=completed?.Edit.ExpectedSketchId,variables_added_or_modified=variables.Count,original_journal_sha256=Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(variables,Wire.Json))),projections_added=projections.Count,projection_ids_sha256=Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(projections.Select(id=>id.ToString()).ToArray(),Wire.Json))),sketch_profiles_added=sketchProfiles.Count,sketch_profile_ids_sha256=Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(sketchProfiles.Select(id=>id.ToString()).ToArray(),Wire.Json))),cleanup_error=closeError?.GetType().Name}) with{warnings=new[]{"ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id."}};
  }}
}

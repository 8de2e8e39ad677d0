/*
 * Turns a profile rebind edit into a plan of bounded regions on the profile's already acquired
 * same-part sketch, then builds and checks a fresh native profile for those regions. Resolve runs
 * first: it captures the sketch and maps each requested point into sketch-local coordinates to
 * choose the regions. Create uses the plan's sketch to make a hidden profile in the sketch's
 * document and selects regions with lines along the sketch normal. VerifySelected then matches the
 * profile's captured boundaries one-to-one against the plan. Need stops execution with a coded
 * error whenever its condition is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using DW = NanoCAD.Contracts.DrawingWorkplane;
using MPB = NanoCAD.Contracts.ModelProfileBoundary340;

namespace NanoCADBridge;

static partial class ModelProfileRebindSelection430{
 static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string code,string message)=>ModelProfileRebindState349.Need(ok,code,message);
 /// <summary>
 /// Ids are compared by their string form, as when the sketch document is checked against
 /// before.OwnerDocument.
 /// </summary>
 static string Key(McObjectId id){return id.ToString();}

 static bool Equal(JsonElement a,JsonElement b,System.Action cancel){return ModelProfileRebindState349.Equivalent(a,b,cancel);}

 internal sealed record Plan(ModelSketchLifecycleReader362.Snapshot Sketch,NanoCAD.Contracts.ModelSketchRegion377[] Regions);

 internal static Plan Resolve(NanoCAD.Contracts.ModelProfileRebindSpec349 edit,ModelProfileRebindState349.Snapshot before,
  DocumentState state,Transaction tx,System.Action cancel){
  var replacement=edit.ReplacementRegions;
  Need(replacement!=null&&replacement.Length>0,"INVALID_ARGUMENT","Select bounded replacement regions.");
  // The old sketch must be in the body's contents and hosted on the same solid, so regions are
  // chosen only from an acquired sketch of this part.
  Need(before.Contents.Contains(before.Old.Sketch.ID)&&
   before.Old.Sketch.HostSolidID==before.Body.ID,
   "PROFILE_REBIND_ACQUISITION_UNAVAILABLE",
   "Region replacement requires the current profile's already acquired same-part sketch.");
  var sketch=ModelSketchLifecycleReader362.Capture(before.Body,before.Old.Sketch,
   state,tx,cancel);
  var existingCurves=ModelSketchLifecycleReader362.Curves(sketch,cancel);
  // Points are converted to sketch-local coordinates, and cancel is polled once per point so a
  // long list can be interrupted.
  var points=replacement.Select(point=>{cancel();
   return DW.Local(sketch.Plane,point);}).ToArray();
  // The snapshot and its chosen regions travel together, so Create and VerifySelected work on the
  // same sketch Resolve read.
  return new Plan(sketch,ModelProfileRebindRegions430.Select(existingCurves,points,cancel));
 }

 internal static Multicad.Mc3D.SketchProfile Create(Plan plan,
  NanoCAD.Contracts.ModelProfileRebindSpec349 edit,ModelProfileRebindState349.Snapshot before,
  System.Action cancel,System.Action<string>trace,System.Action<McObjectId>observe){
  cancel();trace("create_replacement_profile_on_acquired_sketch");
  var profile=plan.Sketch.Sketch.CreateProfile();
  // The id is reported before the ownership check, so the caller learns of the new profile even
  // when the check fails.
  if(profile!=null)observe(profile.ID);
  // A profile found in before.Construction or before.Contents is not new, and one whose parent is
  // another sketch is rejected.
  Need(profile!=null&&!profile.ID.IsNull&&
   profile.ParentSketchID==plan.Sketch.Sketch.ID&&
   !before.Construction.Contains(profile.ID)&&
   !before.Contents.Contains(profile.ID),"PROFILE_OWNERSHIP_MISMATCH",
   "Native replacement selection did not return a fresh profile on the exact acquired sketch.");
  var document=plan.Sketch.Sketch.DbEntity.Document;
  // The profile may have no document or the sketch's document; any other owner fails here and is
  // never moved.
  Need(document!=null&&Key(document.ID)==before.OwnerDocument&&
   (profile.DbEntity.Document==null||profile.DbEntity.Document.ID==document.ID),
   "DOCUMENT_CONTEXT_MISMATCH",
   "Fresh replacement profile has a foreign native owner; no owner transfer is attempted.");
  // Only an unowned profile is added, and the next check confirms that the add actually took
  // effect.
  if(profile.DbEntity.Document==null)
   Need(McObjectManager.Add2Document(profile.DbEntity,document),
    "PROFILE_OWNERSHIP_MISMATCH",
    "Fresh replacement profile could not be registered in the exact sketch owner document.");
  Need(profile.DbEntity.Document?.ID==document.ID,
   "PROFILE_OWNERSHIP_MISMATCH",
   "Fresh replacement profile has no verified actual owner document.");
  profile.DbEntity.Visibility=0;
  profile.DbEntity.Update();
  // Emptying the profile first ensures that the loop's selections are the only regions it holds
  // afterwards.
  Need(profile.Clear()&&profile.IsEmpty,"MODEL_UPDATE_FAILED",
   "Fresh replacement profile did not clear its selected native regions.");
  var normal=DW.Normal(plan.Sketch.Plane);
  foreach(var point in edit.ReplacementRegions){
   cancel();trace("select_replacement_native_region");
   // The line passes through the request's original point rather than the local point from
   // Resolve, and runs along the sketch normal.
   using var line=new Line3d(
    new Point3d(point.X,point.Y,point.Z),
    new Vector3d(normal.X,normal.Y,normal.Z));
   Need(profile.AddOrRemoveRegionByLine(line),"MODEL_UPDATE_FAILED",
    "Native replacement profile could not select the requested bounded region.");
  }
  // Both updates run before returning, so VerifySelected captures the selected state.
  profile.DbEntity.Update();McObjectManager.UpdateAll();return profile;
 }

 /// <summary>
 /// The value round-trips through JsonNode, so listed fields that are absent are simply skipped.
 /// </summary>
 static JsonElement Without(JsonElement value,params string[]fields){
  var edit=JsonNode.Parse(value.GetRawText())!.AsObject();
  foreach(var field in fields)edit.Remove(field);
  return Wire.Element(edit);
 }

 static void SketchMetadata(JsonElement before,JsonElement after,string identity,
  string added,System.Action cancel){
  Need(before.GetProperty("scope").GetString()==after.GetProperty("scope").GetString(),
   "PROFILE_SOURCE_CHANGED","Native sketch metadata scope changed during profile selection.");
  // Without a metadata property the whole elements must be equivalent, so metadata appearing
  // afterwards counts as a change.
  if(!before.TryGetProperty("metadata",out _)){
   Need(Equal(before,after,cancel),"PROFILE_SOURCE_CHANGED",
    "Native sketch metadata availability changed.");
   return;
  }
  // Each side becomes a one-row list with the same key, so Retained compares them as one row,
  // tagged with added under identity.
  var oldItems=Wire.Element(new[]{WithoutKey(before)});
  var newItems=Wire.Element(new[]{WithoutKey(after)});
  var tags=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase)
   {[identity]=new[]{added}};
  Need(ModelProfileSourcePreservation360.Retained(oldItems,newItems,identity,
   new Dictionary<string,string[]>(),tags,new HashSet<string>(),new HashSet<string>(),
   (a,b)=>Equal(a,b,cancel),cancel,
   out _,out _,out _),"PROFILE_SOURCE_CHANGED",
   "Native selection changed retained sketch user metadata or unrelated reactors.");
  // The row uses identity as both handle and native_id and carries metadata plus
  // reactor_observation.
  JsonElement WithoutKey(JsonElement value)=>
   Wire.Element(new RetainedSourceRow<string,string,
      JsonElement,JsonElement>(identity,identity,value.GetProperty("metadata"),
      value.GetProperty("reactor_observation")));
 }

 internal static void VerifySelected(Plan plan,Multicad.Mc3D.SketchProfile profile,
  Mc3dSolid body,DocumentState state,Transaction tx,System.Action cancel){
  // selected.Outer[i] and selected.Holes[i] describe the same region.
  var selected=ModelProfileElementsReader358.Capture(body,profile,state,tx,cancel);
  var remaining=plan.Regions.ToList();
  for(int i=0;i<selected.Outer.Length;i++){
   cancel();
   // A match needs the same outer, the same hole count, and an equivalent selected hole for every
   // planned hole. With planned A,B and selected B,A, index 1 is removed and then index 0. A
   // second copy of A then finds no match.
   int index=remaining.FindIndex(region=>
    MPB.Same(region.Outer,selected.Outer[i],cancel)&&
    region.Holes.Length==selected.Holes[i].Length&&
    region.Holes.All(hole=>selected.Holes[i].Any(actual=>
    MPB.Same(hole,actual,cancel))));
   Need(index>=0,"PROFILE_GEOMETRY_MISMATCH",
    "Native replacement selection has an unexpected outer or hole boundary.");
   remaining.RemoveAt(index);
  }
  // Any planned region still unmatched means the native selection dropped it.
  Need(remaining.Count==0,"PROFILE_GEOMETRY_MISMATCH",
   "Native replacement selection omitted a requested bounded region.");
 }

 /// <summary>
 /// The result is a copy of the peer whose state object no longer has containing_ids.
 /// </summary>
 internal static JsonElement NativeInternals(JsonElement peer){
  var complete=JsonNode.Parse(peer.GetRawText())!.AsObject();
  var state=complete["state"]!.AsObject();
  state.Remove("containing_ids");
  return Wire.Element(complete);
 }
}

/// <summary>
/// One source row for ModelProfileSourcePreservation360.Retained: keyed by handle and native_id,
/// with the metadata and reactor observation it compares.
/// </summary>
internal sealed record RetainedSourceRow<THandle, TNative, TMetadata, TReactors>(THandle handle, TNative native_id, TMetadata metadata, TReactors reactor_observation);

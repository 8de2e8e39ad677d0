/*
 * Checks a prepared replacement profile after it is created and before the extrusion is repointed,
 * all within the caller's transaction. It compares the plan's stored sketch capture and a "before"
 * part snapshot with a new sketch capture and the "created" part snapshot. Each check goes through
 * Need with its own error code, so the first mismatch stops the pass. The order runs from
 * identity, to the sketch, to peer profiles, to part history, variables and sources.
 */
using System.Text.Json;
using Multicad;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

static partial class ModelProfileRebindSelection430{
 /// <summary>
 /// After the replacement profile is created and before the ProfileID setter: the fresh profile
 /// must sit on the acquired sketch with exactly the requested regions, the sketch may only gain
 /// that profile (membership and its metadata tag), peer profiles stay equivalent, and the rest of
 /// the part (identity, history, order, variables, sources) is unchanged. Returns the sketch's
 /// constraint-observation warnings.
 /// </summary>
 internal static string[] VerifyPrepared(Plan plan,ModelProfileRebindState349.Snapshot before,
  ModelProfileRebindState349.Snapshot created,DocumentState state,Transaction tx,System.Action cancel){
  // The freshly created profile is the only ID that the membership and history checks below allow
  // to be new.
  var profile=created.Next.Profile;
  // Rejects a reused profile as well as a wrong one: the profile must be absent from both the
  // earlier construction set and the earlier history.
  Need(created.Body.ID==before.Body.ID&&created.DrawingDocument==before.DrawingDocument&&
   created.OwnerDocument==before.OwnerDocument&&created.Old.Profile.ID==before.Old.Profile.ID&&
   profile.ParentSketchID==plan.Sketch.Sketch.ID&&!before.Construction.Contains(profile.ID)&&
   !before.Contents.Contains(profile.ID),"PROFILE_OWNERSHIP_MISMATCH",
   "The prepared replacement profile is not the fresh selection on the exact acquired sketch.");
  VerifySelected(plan,profile,created.Body,state,tx,cancel);
  // A new capture in the same transaction, compared against the plan's stored capture of the same
  // sketch.
  var after=ModelSketchLifecycleReader362.Capture(created.Body,plan.Sketch.Sketch,state,tx,cancel);
  // String keys in the same form as the stored JSON ids, so they can be matched against rows
  // below.
  string sketch=Key(plan.Sketch.Sketch.ID),added=Key(profile.ID);
  // With old {A,B}, an after set of {A,B,P} passes, {A,P} fails the subset test, and {A,B,P,Q}
  // fails the growth test.
  var oldContains=plan.Sketch.Containing.ToHashSet();
  // Membership may only grow, and only by the fresh profile.
  Need(oldContains.IsSubsetOf(after.Containing)&&after.Containing.Where(id=>!oldContains.Contains(id)).All(id=>id==profile.ID),
   "SKETCH_OWNERSHIP_MISMATCH","Replacement selection changed the acquired sketch membership beyond the fresh profile.");
  // The properties member is compared separately so that the fresh profile's tag is the only
  // difference it can show.
  SketchMetadata(plan.Sketch.Stored.GetProperty("properties"),after.Stored.GetProperty("properties"),sketch,added,cancel);
  // The three members that can legitimately change are stripped, and every other stored field must
  // match exactly.
  Need(Equal(Without(plan.Sketch.Stored,"containing","properties","profiles"),Without(after.Stored,"containing","properties","profiles"),cancel),
   "SKETCH_GEOMETRY_MISMATCH","Replacement selection changed the acquired sketch geometry, bindings, support or observed constraints.");
  // ToDictionary throws if two rows share a profile_id, ignoring case, so duplicate ids never
  // compare silently.
  var afterProfiles=after.Profiles.EnumerateArray().ToDictionary(row=>row.GetProperty("profile_id").GetString()!,StringComparer.OrdinalIgnoreCase);
  foreach(var old in plan.Sketch.Profiles.EnumerateArray()){
   cancel();
   // Remove both finds the peer and consumes it, so the rows left over afterwards are exactly the
   // profiles that did not exist before.
   Need(afterProfiles.Remove(old.GetProperty("profile_id").GetString()!,out var current)&&Equal(NativeInternals(old),NativeInternals(current),cancel),
    "PROFILE_OWNERSHIP_MISMATCH","Replacement selection changed or removed a peer profile of the acquired sketch.");
  }
  // An empty remainder also passes, so this only rejects a profile other than the fresh one.
  Need(afterProfiles.Keys.All(id=>id.Equals(added,StringComparison.OrdinalIgnoreCase)),"PROFILE_OWNERSHIP_MISMATCH",
   "An unrelated profile appeared on the acquired sketch.");
  // The part itself is unchanged apart from the fresh profile joining its history.
  Need(before.Contents.All(created.Contents.Contains)&&created.Contents.Where(id=>!before.Contents.Contains(id)).All(id=>id==profile.ID)&&
   created.FeatureOrder.SequenceEqual(before.FeatureOrder,StringComparer.OrdinalIgnoreCase),"MODEL_STATE_UNAVAILABLE",
   "Replacement selection changed the part's history composition or feature order.");
  var nodes=created.Parameters.GetProperty("nodes").EnumerateArray().ToDictionary(node=>node.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
  foreach(var node in before.Parameters.GetProperty("nodes").EnumerateArray()){
   cancel();var id=node.GetProperty("mc_id").GetString()!;
   // The sketch node is skipped because its membership legitimately changed.
   if(id.Equals(sketch,StringComparison.OrdinalIgnoreCase))continue;
   Need(nodes.TryGetValue(id,out var current)&&ModelParameterSnapshot.Equivalent(node,current),"MODEL_STATE_UNAVAILABLE",
    "Replacement selection changed an existing history item.");
  }
  var variables=created.Parameters.GetProperty("variables").EnumerateArray().ToDictionary(value=>value.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
  foreach(var variable in before.Parameters.GetProperty("variables").EnumerateArray()){
   cancel();
   // The consumer set is empty, so no variable may pick up any new consumer.
   Need(variables.TryGetValue(variable.GetProperty("mc_id").GetString()!,out var current)&&
    ModelProfileConsumers410.RetainedVariable(variable,current,new HashSet<string>(),cancel),"MODEL_STATE_UNAVAILABLE",
    "Replacement selection changed an existing variable.");
  }
  Need(Equal(before.Sources,created.Sources,cancel),"PROFILE_SOURCE_CHANGED","Replacement selection changed a retained source.");
  // These warnings come from the post-selection sketch capture and are returned, not thrown.
  return ModelSketchConstraintObservation353.Warnings(new[]{after.Constraints});
 }
}

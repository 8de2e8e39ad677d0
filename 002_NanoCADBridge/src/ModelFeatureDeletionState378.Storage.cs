using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace NanoCADBridge;
internal static partial class ModelFeatureDeletionState378
{
 /// <summary>
 /// Proves where the selected feature's own resident storage sits: its DWG handle must round-trip
 /// to the feature, and its owner chain must reach the body representation through owners that
 /// hold it back (extension dictionary or exactly one dictionary entry). The proof records what was
 /// gathered even when it fails; deletion may retire only storage anchored this way.
 /// </summary>
 private static ModelSketchBodyStorage364.Proof Storage(HistoryItem feature,Mc3dSolid body,McDocument owner,McDocument drawing,ObjectId representation,DocumentState state,Transaction tx,Action cancel)
 {
  string handle=null;var path=new List<string>();
  ModelSketchBodyStorage364.Proof Result(bool proved,string reason)=>new(Key(feature.ID),Key(owner.ID),handle,path.ToArray(),proved,reason);
  var budget=new ModelInventoryBudget(cancel);cancel();
  if(feature.ID.IsNull||feature.HostSolidID!=body.ID||feature.DbEntity.Document is null||feature.DbEntity.Document.ID!=owner.ID)return Result(false,"selected_feature_is_not_an_exact_selected_body_item");
  long raw=feature.ID.Handle;
  if(raw==0||!state.Document.Database.TryGetObjectId(new Handle(raw),out var start)||start.IsNull||start.IsErased||start.IsEffectivelyErased)return Result(false,"selected_feature_has_no_current_resident_DWG_storage_handle");
  handle=NanoCAD.Contracts.Validation.NormalizeHandle(start.Handle.ToString());
  if(McObjectId.FromHandle(start.Handle.Value,owner.ID)!=feature.ID&&McObjectId.FromHandle(start.Handle.Value,drawing.ID)!=feature.ID)return Result(false,"resident_handle_does_not_roundtrip_to_exact_selected_feature_ID");
  var seen=new HashSet<ObjectId>();var d=tx.GetObject(start,OpenMode.ForRead);
  while(d.ObjectId!=representation){cancel();
   if(d.Database!=state.Document.Database||!seen.Add(d.ObjectId)||d.OwnerId.IsNull||!d.OwnerId.IsValid||d.OwnerId.IsErased||d.OwnerId.IsEffectivelyErased)return Result(false,"resident_native_storage_has_no_exact_local_body_owner_chain");
   var o=tx.GetObject(d.OwnerId,OpenMode.ForRead);var h=NanoCAD.Contracts.Validation.NormalizeHandle(o.Handle.ToString());budget.Add(new BudgetEntry<string>(h));path.Add(h);
   bool forward=o.ExtensionDictionary==d.ObjectId;if(o.GetType()==typeof(DBDictionary)&&o is DBDictionary dict){int n=0;foreach(DBDictionaryEntry e in dict){cancel();if(e.Value==d.ObjectId)n++;}forward=n==1;}
   if(!forward)return Result(false,"resident_native_storage_owner_has_no_exact_reverse_membership");d=o;
  }
  return path.Count>=2&&path[0]!=NanoCAD.Contracts.Validation.NormalizeHandle(representation.Handle.ToString())?Result(true,"exact_selected_feature_resident_storage_roundtrip_and_selected_body_owner_path"):Result(false,"selected_feature_storage_is_not_body_owned_extension_storage");
 }
}

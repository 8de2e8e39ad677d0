/*
 * Proves that a sweep, revolution or loft feature returned for a selected solid is new, has
 * exactly the expected type, and has live storage in the drawing database whose owner chain climbs
 * to the given representation object. The typed overloads only work out the exact-type flag and a
 * kind label, then call the shared method. Every result is a Proof that carries the handle and
 * owner path gathered so far, plus a reason code, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad; using Multicad.DatabaseServices; using Multicad.Mc3D;
using Teigha.DatabaseServices;
namespace NanoCADBridge {
    internal static class ModelSketchBodyStorageNative364 {
        /// <summary>
        /// The type is exact only if resolving the ID as this feature type returns an object with
        /// the same ID.
        /// </summary>
        internal static ModelSketchBodyStorage364.Proof Bind(ExtrudeAlongPathFeature feature,Mc3dSolid body,McDocument owner,McDocument drawing,ObjectId representation,McObjectId[] beforeConstruction,McObjectId[] beforeContents,DocumentState state,Transaction tx,Action cancel){return Bind(feature,feature.ID.GetObjectOfType<ExtrudeAlongPathFeature>()?.ID==feature.ID,"sweep",body,owner,drawing,representation,beforeConstruction,beforeContents,state,tx,cancel);}
        internal static ModelSketchBodyStorage364.Proof Bind(RevolveFeature feature,Mc3dSolid body,McDocument owner,McDocument drawing,ObjectId representation,McObjectId[] beforeConstruction,McObjectId[] beforeContents,DocumentState state,Transaction tx,Action cancel){return Bind(feature,feature.ID.GetObjectOfType<RevolveFeature>()?.ID==feature.ID,"revolution",body,owner,drawing,representation,beforeConstruction,beforeContents,state,tx,cancel);}
        internal static ModelSketchBodyStorage364.Proof Bind(LoftFeature feature,Mc3dSolid body,McDocument owner,McDocument drawing,ObjectId representation,McObjectId[] beforeConstruction,McObjectId[] beforeContents,DocumentState state,Transaction tx,Action cancel){return Bind(feature,feature.ID.GetObjectOfType<LoftFeature>()?.ID==feature.ID,"loft",body,owner,drawing,representation,beforeConstruction,beforeContents,state,tx,cancel);}
        private static ModelSketchBodyStorage364.Proof Bind(HistoryItem feature,bool exactType,string kind,Mc3dSolid body,McDocument owner,McDocument drawing,ObjectId representation,McObjectId[] beforeConstruction,McObjectId[] beforeContents,DocumentState state,Transaction tx,Action cancel){
            string handle=null; var path=new List<string>();
            // Result reads handle and path as they stand when called, so a failure reports the
            // partial walk.
            ModelSketchBodyStorage364.Proof Result(bool proved,string reason)=>new ModelSketchBodyStorage364.Proof(feature.ID.ToString(),owner.ID.ToString(),handle,path.ToArray(),proved,reason);
            // cancel runs before any work and again on each loop step, so the caller's
            // cancellation check is applied throughout the walk.
            var budget=new ModelInventoryBudget(cancel); cancel();
            // An ID that already appears in either snapshot existed before the operation, so the
            // feature does not count as new.
            if(feature.ID.IsNull||beforeConstruction.Contains(feature.ID)||beforeContents.Contains(feature.ID)||feature.HostSolidID!=body.ID||feature.DbEntity.Document is null||feature.DbEntity.Document.ID!=owner.ID||!exactType)return Result(false,"returned_feature_is_not_exact_new_typed_selected_body_consumer");
            long raw=feature.ID.Handle;
            if(raw==0||!state.Document.Database.TryGetObjectId(new Handle(raw),out var start)||start.IsNull||start.IsErased||start.IsEffectivelyErased)return Result(false,"returned_feature_has_no_current_resident_DWG_storage_handle");
            // The handle must map back to the feature ID through either the owner document or the
            // drawing.
            handle=NanoCAD.Contracts.Validation.NormalizeHandle(start.Handle.ToString()); McObjectId id=McObjectId.FromHandle(start.Handle.Value,owner.ID); if(id!=feature.ID&&McObjectId.FromHandle(start.Handle.Value,drawing.ID)!=feature.ID)return Result(false,"resident_handle_does_not_roundtrip_to_exact_returned_feature_ID");
            // seen stops the walk if an owner link loops back to an object already visited.
            var seen=new HashSet<ObjectId>(); var d=tx.GetObject(start,OpenMode.ForRead);
            while(d.ObjectId!=representation){cancel(); if(d.Database!=state.Document.Database||!seen.Add(d.ObjectId)||d.OwnerId.IsNull||!d.OwnerId.IsValid||d.OwnerId.IsErased||d.OwnerId.IsEffectivelyErased)return Result(false,"resident_native_storage_has_no_exact_local_body_owner_chain");
                var o=tx.GetObject(d.OwnerId,OpenMode.ForRead); string h=NanoCAD.Contracts.Validation.NormalizeHandle(o.Handle.ToString()); budget.Add(new BudgetEntry<string>(h)); path.Add(h);
                // Membership is checked in reverse: the owner must hold d as its extension
                // dictionary. If the owner's type is exactly DBDictionary, this is replaced by the
                // rule that d appears under exactly one entry; two entries naming d fail.
                bool forward=o.ExtensionDictionary==d.ObjectId; if(o.GetType()==typeof(DBDictionary)&&o is DBDictionary dict){int n=0; foreach(DBDictionaryEntry e in dict){cancel(); if(e.Value==d.ObjectId)n++;} forward=n==1;} if(!forward)return Result(false,"resident_native_storage_owner_has_no_exact_reverse_membership"); d=o;
            }
            // Storage owned directly by the representation yields a one-hop path and fails. For
            // example, storage→A→representation gives the path [A, representation] and passes.
            return path.Count>=2&&path[0]!=NanoCAD.Contracts.Validation.NormalizeHandle(representation.Handle.ToString())?Result(true,"exact_new_typed_"+kind+"_resident_storage_roundtrip_and_selected_body_owner_path"):Result(false,"new_native_storage_is_not_body_owned_extension_storage");
        }
    }
    /// <summary>A single value wrapped for the inventory budget, which counts its serialized bytes.</summary>
    internal sealed record BudgetEntry<T>(T value);
}

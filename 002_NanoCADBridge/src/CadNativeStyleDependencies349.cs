/*
 * Checks that a native style object and an entity that uses it sit where expected in one
 * database's ownership chain. OwningDictionary confirms the style is the named entry of a plain
 * dictionary, and that this dictionary is registered exactly once under the named objects
 * dictionary. OrdinaryConsumer confirms an entity of an exact type lives in an ordinary block
 * table record. Both call cancel first and report a mismatch by returning false rather than
 * throwing.
 */
using System;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using static NanoCADBridge.ProjectionIntegrity;
namespace NanoCADBridge{
 // Exact Q8.8.P.1 native owner/member dependency adapter closure only.
 internal static partial class CadNativeStyleDependencies349{
  private static bool Live(ObjectId id)=>!id.IsNull&&id.IsValid&&!id.IsErased&&!id.IsEffectivelyErased;
  internal static bool OwningDictionary(DBObject style,string name,ObjectId reactor,ObjectId dictionaryId,Database db,Transaction tr,Action cancel){
   cancel();
   // The reactor passed in must be the owning dictionary itself, so a style whose reactor points
   // elsewhere is rejected.
   if(!Live(style.ObjectId)||!Live(reactor)||reactor!=dictionaryId||style.OwnerId!=dictionaryId||!SameDatabase(style,db))return false;
   if(!(tr.GetObject(reactor,OpenMode.ForRead) is DBDictionary d)||d.GetType()!=typeof(DBDictionary)||d.ObjectId!=dictionaryId||d.OwnerId!=db.NamedObjectsDictionaryId||!SameDatabase(d,db))return false;
   if(!d.Contains(name)||d.GetAt(name)!=style.ObjectId)return false;
   if(!Live(db.NamedObjectsDictionaryId)||!(tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead) is DBDictionary named)||named.GetType()!=typeof(DBDictionary)||!SameDatabase(named,db))return false;
   // Every entry goes to the budget even after a match, so the whole named dictionary is walked.
   // Two keys pointing at the same dictionary give a count of 2, and the method returns false.
   int count=0; var budget=new ModelInventoryBudget(cancel);foreach(DBDictionaryEntry e in named){cancel();budget.Add(new{key=e.Key,value=e.Value.IsNull?null:e.Value.Handle.ToString()});if(e.Value==dictionaryId)count++;}
   return count==1;
  }
  internal static bool OrdinaryConsumer(Entity entity,Type exactType,Database db,Transaction tr,Action cancel){
   cancel();
   if(entity.GetType()!=exactType||!Live(entity.ObjectId)||!Live(entity.OwnerId)||!SameDatabase(entity,db))return false;
   // The owner must be an exact BlockTableRecord held directly by the block table, and not
   // dependent or from an external or overlay reference.
   if(!(tr.GetObject(entity.OwnerId,OpenMode.ForRead) is BlockTableRecord owner)||owner.GetType()!=typeof(BlockTableRecord)||owner.ObjectId!=entity.OwnerId||owner.OwnerId!=db.BlockTableId||!SameDatabase(owner,db)||owner.IsDependent||owner.IsFromExternalReference||owner.IsFromOverlayReference)return false;
   return true;
  }
 }
}

/*
 * Checks that a native Paper drawing-view creation request can run against the active drawing, and
 * records the context it runs in. Prepare validates the arguments, the loaded MultiCAD assemblies,
 * the active Paper layout and its native sheet, the layers, the source solids, the generated names
 * and the response size, then returns a Scope. Current later repeats the document, sheet and
 * Paper-space checks against that Scope in a fresh transaction. Each failed check throws a
 * DomainException with its own code through Need.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
namespace NanoCADBridge
{
 internal static class PaperDrawingViewScope356
 {
  /// <summary>
  /// DoesNotReturnIf(false) tells nullable flow analysis that ok is true after the call; callers
  /// that pass no code get PAPER_VIEW_SCOPE_MISMATCH.
  /// </summary>
  internal static void Need([DoesNotReturnIf(false)] bool ok,string message,string code="PAPER_VIEW_SCOPE_MISMATCH"){ if(!ok)throw new DomainException(code,message,false,null); }
  /// <summary>
  /// Converts the Paper block record's handle into an McObjectId inside lookup's document, so the
  /// active sheet must be exactly that record, a non-model layout, and share lookup's top document.
  /// </summary>
  internal static McDocument RequireSheet(McDocument lookup,ObjectId space){var sheet=McDocumentsManager.GetActiveSheet();var mapped=McObjectId.FromHandle(space.Handle.Value,lookup.ID);Need(sheet!=null&&!sheet.ID.IsNull&&sheet.IsLayout&&!sheet.IsModel&&mapped==sheet.ID&&sheet.TopDoc!=null&&lookup.TopDoc!=null&&sheet.TopDoc.ID==lookup.TopDoc.ID,"The current native sheet must map to this drawing's exact active Paper block record.","DOCUMENT_CONTEXT_MISMATCH");return sheet;}
  /// <summary>
  /// SourceMetadata is keyed by each source's Model entity ID taken from the snapshot, not by the
  /// source ID itself.
  /// </summary>
  internal sealed record Scope(McDocument Lookup,McDocument Sheet,ObjectId Space,ObjectId Layout,McObjectId[] Sources,CadDrawingViewEditState.Snapshot Before,Dictionary<ObjectId,JsonElement> SourceMetadata);
  /// <summary>
  /// Only Operations[0] is read. The checks run in a fixed order: arguments, runtime, requested
  /// layout handle, sheet, current layer "0", a usable VIEWS layer, nonempty distinct sources, then
  /// the snapshot and tree. Generated names are the prefix, a space and the placement name,
  /// compared case-insensitively with existing view names.
  /// </summary>
  internal static Scope Prepare(StructureWriteArguments args,DocumentState state,Transaction tx,Action cancel){var spec=(CreateDrawingViewsEdit)args.Operations[0];Need(spec.LayoutHandle!=null&&args.EffectiveTargetSpace=="paper","Supply layout_handle and target_space paper for native Paper view creation.","INVALID_ARGUMENT");var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);Need(loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes"),"MultiCAD runtime is not already loaded.","CAPABILITY_UNAVAILABLE");var lookup=CadDrawingViewEditState.Context(state);var db=state.Document.Database;var space=CadBlockSpace.RequireWriteSpace(db,tx,"paper",cancel);var layout=CadBlockSpace.RequireSpace(db,tx,space);Need(CadDrawingViewLifecycleState345.Handle(layout.Layout)==spec.LayoutHandle,"Activate the exact requested ordinary Paper layout outside its model viewport.","DOCUMENT_CONTEXT_MISMATCH");var sheet=RequireSheet(lookup,space);var layer=(LayerTableRecord)tx.GetObject(db.Clayer,OpenMode.ForRead);Need(layer.Name=="0"&&!layer.IsOff&&!layer.IsFrozen&&!layer.IsLocked&&!layer.IsDependent,"Current layer0 must be available.","LAYER_UNAVAILABLE");var layers=(LayerTable)tx.GetObject(db.LayerTableId,OpenMode.ForRead);Need(layers.Has("VIEWS"),"Pre-create the local VIEWS layer before this sole-operation request.","LAYER_UNAVAILABLE");var views=(LayerTableRecord)tx.GetObject(layers["VIEWS"],OpenMode.ForRead);Need(!views.IsOff&&!views.IsFrozen&&!views.IsLocked&&!views.IsDependent,"Local VIEWS layer is unavailable.","LAYER_UNAVAILABLE");var sources=DrawingViewWriter.ResolveSources(spec,state,tx,cancel).ToArray();Need(sources.Length!=0&&sources.Distinct().Count()==sources.Length,"Selected source identities must be nonempty and distinct.","SOURCE_SCOPE_MISMATCH");var before=CadDrawingViewLifecycleState345.Capture(state,tx,cancel);CadDrawingViewEditState.Tree(before,cancel);var names=new HashSet<string>(PaperDrawingViewWriter356.Placements(spec).Select(item=>spec.NamePrefix+" "+item.Name),StringComparer.OrdinalIgnoreCase);Need(!before.Views.Any(view=>names.Contains(view.Native.Name)),"A generated view name already exists.","NAME_COLLISION");
   // Calling cancel() once per source lets a long selection be interrupted. Each source must match
   // a top-level Model body in the snapshot, and its layer must be on, thawed, unlocked and local.
   var metadata=new Dictionary<ObjectId,JsonElement>();var inventory=new ModelInventoryBudget(cancel);foreach(var id in sources){cancel();var selected=before.Bodies.SingleOrDefault(body=>body.Id==id&&body.Model);Need(selected!=null,"A selected native ID has no unique top-level Model solid representation.","SOURCE_SCOPE_MISMATCH");var entity=(Entity)tx.GetObject(selected.Entity,OpenMode.ForRead);var sourceLayer=(LayerTableRecord)tx.GetObject(entity.LayerId,OpenMode.ForRead);Need(!sourceLayer.IsOff&&!sourceLayer.IsFrozen&&!sourceLayer.IsLocked&&!sourceLayer.IsDependent,"A selected source layer is unavailable.","LAYER_UNAVAILABLE");var metadataValue=CadNativeStyleIdentityMetadata352.Metadata(entity,db,tx,cancel);inventory.Add(metadataValue);metadata.Add(selected.Entity,metadataValue);}
   // Visible references map each source ID to its body's entity handle. One creation record per
   // placement is serialized with Wire.Json, and the byte count must stay within the fixed limit
   // before Scope is returned.
   var scope=new Scope(lookup,sheet,space,layout.Layout,sources,before,metadata);var visible=sources.Select(id=>before.Bodies.Single(body=>body.Id==id).Entity).Select(id=>new EntityRef(args.BridgeId,args.DocumentId,CadDrawingViewLifecycleState345.Handle(id))).ToArray();Need(JsonSerializer.SerializeToUtf8Bytes(PaperDrawingViewWriter356.Placements(spec).Select(item=>new PaperDrawingViewCreation356(new EntityRef(args.BridgeId,args.DocumentId,new string('F',16)),new EntityRef(args.BridgeId,args.DocumentId,spec.LayoutHandle),sheet.ID.ToString(),new string('F',64),null,visible,sources.Select(id=>id.ToString()).ToArray(),new string('F',38),new string('F',38),Enumerable.Repeat(new string('F',38),names.Count).ToArray(),"native_projection_elements_observed_rendered_image_pending")).ToArray(),Wire.Json).Length<=212992,"The complete proposed Paper view response exceeds the actual byte budget.","RESPONSE_LIMIT_EXCEEDED");return scope;}
  /// <summary>
  /// Call after Prepare, with the Scope it returned, to confirm the context has not moved.
  /// </summary>
  internal static void Current(Scope scope,DocumentState state,Action cancel)
  {
   // The transaction is disposed on return. It is only used to resolve the current Paper write
   // space for comparison with scope.Space.
   cancel(); var lookup=CadDrawingViewEditState.Context(state); var active=McDocumentsManager.GetActiveSheet(); using var tx=state.Document.Database.TransactionManager.StartTransaction(); Need(lookup.ID==scope.Lookup.ID&&active!=null&&active.ID==scope.Sheet.ID&&CadBlockSpace.RequireWriteSpace(state.Document.Database,tx,"paper",cancel)==scope.Space,"Active drawing/native Paper sheet changed during creation.","DOCUMENT_CONTEXT_MISMATCH");
  }
 }
}

/*
 * Snapshots loft and sweep source entities as JSON (shape, root identity and data, display), so
 * that a native loft or sweep can be checked afterwards for having left them unchanged. Resolve
 * turns a handle into a live model-space entity, and Capture builds a State from it. That State
 * must be taken before the operation: Verify later recaptures each State's Source and compares raw
 * JSON text. VerifyCopy checks a detached input copy against the captured shape, and Warnings
 * reports sources whose shape was only partly observed or that carry owned data.
 */
using NanoCAD.Contracts;
using System;
using System.Linq;
using ApplicationServices=Teigha.ApplicationServices;
using Colors=Teigha.Colors;
using DatabaseServices=Teigha.DatabaseServices;
using EntAdapter=NanoCADBridge.EntityAdapter;
using Geometry=Teigha.Geometry;
using Graphics=Teigha.GraphicsSystem;
using Runtime=Teigha.Runtime;
using System.Collections.Generic;
namespace NanoCADBridge;

internal static class CadLoftSource409{
 /// <summary>
 /// A null id maps to null rather than a handle string, so a missing owner or extension dictionary
 /// serializes as a JSON null and still compares equal across captures.
 /// </summary>
 private static string Id(DatabaseServices.ObjectId value)=>value.IsNull?null:Validation.NormalizeHandle(value.Handle.ToString());
 private static void Need(bool ok,string code,string message){ if(!ok) throw new DomainException(code,message); }
 /// <summary>
 /// Calls cancel before any work. The shape is complete only for a Curve that
 /// CadRetainedSolidPath392 supports. Any other entity gets a root-only record holding its type
 /// name, a closed flag (null for non-curves) and a region IsNull flag (null for non-regions). Two
 /// such records can therefore match even when the geometry differs, which is why the complete flag
 /// is kept and reported.
 /// </summary>
 private static System.Text.Json.JsonElement Shape(DatabaseServices.Entity source,Action cancel,out bool complete){ cancel(); complete=source is DatabaseServices.Curve c && CadRetainedSolidPath392.Supported(c); return complete ?CadRetainedSolidPath392.StableShape((DatabaseServices.Curve)source,cancel) :Wire.Element(new{asterisk=source.GetType().FullName,closed=(source as DatabaseServices.Curve)?.Closed,isNull=(source as DatabaseServices.Region)?.IsNull,note="root_only; complete source shape is not observed by this adapter"}); }
 /// <summary>
 /// Reactor ids share one CadContourBudget344 (limit 8388608) with the xdata buffer, so many
 /// reactors plus large xdata can exceed it together. HasOwnedData is true when the source has
 /// fields, a non-null extension dictionary or at least one persistent reactor.
 /// </summary>
 /// <summary>
 /// A source must be a live entity directly in model space: a curve, or for a section also a
 /// nonempty region.
 /// </summary>
 internal static DatabaseServices.Entity Resolve(string handle,bool section,DatabaseServices.Database db,DatabaseServices.Transaction tx,DatabaseServices.ObjectId model,Action cancel){ cancel(); var id=CadStructureWriter.Find(db,handle); var source=tx.GetObject(id,DatabaseServices.OpenMode.ForRead) as DatabaseServices.Entity; Need(source!=null&&!source.IsErased,"OBJECT_NOT_FOUND","The loft or sweep source is not a live native entity."); Need(source!.OwnerId==model,"OUT_OF_SCOPE","Loft and sweep sources must lie directly in model space."); Need(source is DatabaseServices.Curve||section&&source is DatabaseServices.Region{IsNull:false},"UNSUPPORTED_ENTITY_TYPE",section?"A section or profile must be a native curve or nonempty region.":"A guide or path must be a native curve."); return source; }
 /// <summary>
 /// Reactor id strings and the xdata buffer are counted against the same budget, and the combined
 /// shape/root/display object is then checked as a whole. The xdata buffer and the reactor id
 /// collection are disposed when Capture returns. Reactor ids are listed in enumeration order, so a
 /// reordering also counts as a change.
 /// </summary>
 internal static State Capture(DatabaseServices.Entity source,Action cancel){ var shape=Shape(source,cancel,out var complete); var budget=new CadContourBudget344(cancel,8388608L); using var xdata=source.XData; using var reactors=source.GetPersistentReactorIds(); List<string> owners=new(); foreach(DatabaseServices.ObjectId oid in reactors) { cancel(); string id=Id(oid); budget.Add(id); owners.Add(id); } var root=Wire.Element(new{id=Id(source.ObjectId),owner=Id(source.OwnerId),type=source.GetType().FullName,hasFields=source.HasFields,extension=Id(source.ExtensionDictionary),xdata=xdata==null?null:NativeOwnedMetadata.Buffer(xdata,cancel,budget.Add,"buffer"),reactors=owners}); var display=Wire.Element(new{layer=Id(source.LayerId),properties=EntAdapter.StoredProperties(source)}); CadContourBudget344.Check(new{shape,root,display},cancel); return new(source,shape,root,display,complete,source.HasFields||!source.ExtensionDictionary.IsNull||owners.Count!=0); }
 /// <summary>
 /// Compares by exact raw JSON text, so any serialized difference fails, including key order and
 /// number formatting. It throws on the first changed state, leaving later states unchecked.
 /// </summary>
 internal static void Verify(IEnumerable<State> states,Action cancel){ foreach(var state in states){ cancel(); var current=Capture(state.Source,cancel); Need(state.CompleteShape==current.CompleteShape&&state.Shape.GetRawText()==current.Shape.GetRawText()&&state.Root.GetRawText()==current.Root.GetRawText()&&state.Display.GetRawText()==current.Display.GetRawText(),"NATIVE_CURVE_SOLID_SOURCE_CHANGED","Native independent loft/sweep construction changed a retained source's observed geometry, identity, appearance or root data."); } }
 /// <summary>
 /// A change in completeness throws at once, with a diff payload. Otherwise
 /// CadCurveCopyGeometry417.Require does the comparison, with a flag that is true only when both
 /// the original and the copy are exactly Spline (subclasses excluded). Any warnings list passed in
 /// is handed on to Require.
 /// </summary>
 internal static void VerifyCopy(State before,DatabaseServices.Entity copy,Action cancel,List<string> warnings=null){ cancel(); var shape=Shape(copy,cancel,out var complete); if(before.CompleteShape!=complete) throw new DomainException("NATIVE_LOFT_SOURCE_COPY_MISMATCH","An independent native input copy changed its complete source observation scope.",false,new{original=before.CompleteShape,copy=complete,diff=CadCurveCopyGeometry417.Differences(before.Shape,shape,cancel)}); CadCurveCopyGeometry417.Require(before.Shape,shape,before.Source.GetType()==typeof(DatabaseServices.Spline)&&copy.GetType()==typeof(DatabaseServices.Spline),(a,b)=>a.GetRawText()==b.GetRawText(),"NATIVE_LOFT_SOURCE_COPY_MISMATCH","An independent native input copy does not retain the reported source definition.","direct_loft_sweep",cancel,warnings); }
 /// <summary>
 /// A null list skips both warnings. Partial type names are de-duplicated; for example, two partial
 /// Region states and one partial Line state produce "Region, Line". The owned-data warning is
 /// added once if any state has owned data.
 /// </summary>
 internal static void Warnings(IEnumerable<State> states,List<string> warnings){ if(warnings==null) return; var partial=states.Where(s=>!s.CompleteShape).Select(s=>s.Source.GetType().Name).Distinct().ToArray(); if(partial.Length>0) warnings.Add("DIRECT_CURVE_SOURCE_SHAPE_PARTIAL: Exact independent detached copies were passed to the native kernel; original "+string.Join(", ",partial)+" sources remain read-only with observed root identity/data/appearance. This adapter does not certify their complete source geometry; inspect the required profiles and result."); if(states.Any(s=>s.HasOwnedData)) warnings.Add("DIRECT_CURVE_SOURCE_OWNED_DATA_UNVERIFIED: Retained source Fields, extension and reactor identities are observed; their private internal records are not deeply rechecked. A direct loft/sweep creates no persistent source association or model feature history."); }
 /// <summary>
 /// Source stays the live entity, so Verify can recapture it after the operation.
 /// </summary>
 internal sealed record State(DatabaseServices.Entity Source,System.Text.Json.JsonElement Shape,System.Text.Json.JsonElement Root,System.Text.Json.JsonElement Display,bool CompleteShape,bool HasOwnedData);
}

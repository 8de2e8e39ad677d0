/*
 * Captures the model-space sections and drawing views of a drawing as JSON snapshots, and compares
 * two such snapshots with a numeric tolerance. Capture walks the model-space block inside one read
 * transaction and calls Read for each MultiCAD section it finds. It also records the section link
 * of each drawing view, and merges the result with the common drawing-view observation and the
 * section-source settings inventory. Every loop polls the cancel callback, and every collected
 * item is counted by a ModelInventoryBudget.
 */
using Teigha.DatabaseServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Multicad.Geometry;
using System.Text.Json;
using System;
using NanoCAD.Contracts;
using System.Collections.Generic;using System.Linq;using HostMgd.ApplicationServices;
using Section = Multicad.Mc3D.Section;
namespace NanoCADBridge {
 /// <summary>
 /// Need throws a DomainException, by default MODEL_UPDATE_FAILED, and Finite rejects NaN or
 /// infinite coordinates. Ids rejects a null collection and any null or repeated ID, then sorts the
 /// strings ordinally, so the same set of references always serializes in the same order whatever
 /// order the native collection returns. Read requires at least two vertices.
 /// </summary>
 internal static class SectionViewState { internal static void Need(bool value,string message,string code="MODEL_UPDATE_FAILED"){if(!value)throw new DomainException(code,message,false);} private static double Finite(double n){Need(double.IsFinite(n),"Nonfinite Section metadata.");return n;} private static double[] P(Point3d p)=>new[]{Finite(p.X),Finite(p.Y),Finite(p.Z)}; private static double[] V(Vector3d v)=>new[]{Finite(v.X),Finite(v.Y),Finite(v.Z)}; private static string[] Ids(ICollection<McObjectId> ids,Action cancel){Need(ids!=null,"Section references unavailable.");var outIds=new List<string>();var seen=new HashSet<McObjectId>();var b=new ModelInventoryBudget(cancel);foreach(var id in ids){cancel();Need(!id.IsNull&&seen.Add(id),"Section references contain null/duplicate native IDs.");var s=id.ToString();b.Add(s);outIds.Add(s);}return outIds.OrderBy(id=>id,StringComparer.Ordinal).ToArray();} internal static JsonElement Read(Section section,Action cancel){cancel();var verts=section.GetVertices();Need(verts!=null&&verts.Count>=2,"Section vertices unavailable or invalid.");var arr=new List<double[]>();var b=new ModelInventoryBudget(cancel);foreach(var v in verts){cancel();var q=P(v);b.Add(q);arr.Add(q);}var e=Wire.Element(new{mc_id=section.ID.ToString(),state=section.State.ToString(),status=section.Status.ToString(),vertices=arr,vertical_direction=V(section.VerticalDirection),viewing_direction=V(section.ViewingDirection),associated_plane_id=section.AssociatedPlanarObjectID.IsNull?null:section.AssociatedPlanarObjectID.ToString(),depth=Finite(section.Depth),height_above=Finite(section.HeightAboveSection),height_below=Finite(section.HeightBelowSection),live_section_enabled=section.LiveSectionEnabled,view_ids=Ids(section.GetViews(),cancel),top_source_ids=Ids(section.GetTop3dEntitiesForSectioning(),cancel)});CadDrawingViewLifecycleState345.Bytes(e,cancel);return e;}
 /// <summary>
 /// Erased or invalid entries are skipped. An object that SectionNativeBinding357 reports as a
 /// section but that has no MultiCAD Section fails with OUT_OF_SCOPE rather than being silently
 /// dropped. Sections and view links are keyed by the entity handle.
 /// </summary>
 internal static JsonElement Capture(HostMgd.ApplicationServices.Document doc,Action cancel){var d=DrawingViewWriter.Observe(doc,cancel,true);var sections=new List<object>();var views=new List<object>();var b=new ModelInventoryBudget(cancel);b.Add(d);using(var tr=doc.Database.TransactionManager.StartTransaction()){var bt=(BlockTable)tr.GetObject(doc.Database.BlockTableId,OpenMode.ForRead);var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForRead);foreach(ObjectId oid in ms){cancel();if(oid.IsNull||!oid.IsValid||oid.IsErased||oid.IsEffectivelyErased)continue;var dbo=tr.GetObject(oid,OpenMode.ForRead);var id=McObjectId.FromHandle(oid.Handle.Value,McDocument.ActiveDocument.ID);var s=id.IsNull?null:id.GetObjectOfType<Section>();if(SectionNativeBinding357.IsSection(dbo,cancel))Need(s!=null,"Native section has no matching MultiCAD identity.","OUT_OF_SCOPE");if(s!=null){Need(s.ID==id,"Section identity mismatch.");sections.Add(new{handle=oid.Handle.ToString(),data=Read(s,cancel)});b.Add(sections[^1]);}var v=id.IsNull?null:id.GetObjectOfType<DrawingView>();if(v!=null){views.Add(new{handle=oid.Handle.ToString(),section_id=v.SectionID.ToString(),is_section=v.IsBasedOnSection,is_root_section=v.IsRootSectionView,is_slice=v.IsSlice});b.Add(views[^1]);}}var sel=SectionSourceSelection357.Inventory(doc,tr,cancel);b.Add(sel);var x=Wire.Element(new{common=d,sections=sections,view_links=views,section_settings=sel});CadDrawingViewLifecycleState345.Bytes(x,cancel);return x;}}
 /// <summary>
 /// Objects match regardless of property order, while arrays must match element by element in
 /// order. Numbers use a relative tolerance with a floor of 1: 1000 and 1000.000005 differ by 5e-6,
 /// which is within 1e-8×1000, so they count as equal. Strings, booleans and nulls compare by their
 /// text.
 /// </summary>
 internal static bool Same(JsonElement a,JsonElement b){if(a.ValueKind!=b.ValueKind)return false;switch(a.ValueKind){case JsonValueKind.Object:return a.EnumerateObject().Count()==b.EnumerateObject().Count()&&a.EnumerateObject().All(p=>b.TryGetProperty(p.Name,out var y)&&Same(p.Value,y));case JsonValueKind.Array:return a.GetArrayLength()==b.GetArrayLength()&&a.EnumerateArray().Zip(b.EnumerateArray()).All(p=>Same(p.First,p.Second));case JsonValueKind.Number:var x=a.GetDouble();var y=b.GetDouble();return Math.Abs(x-y)<=1e-8*Math.Max(1,Math.Max(Math.Abs(x),Math.Abs(y)));default:return a.ToString()==b.ToString();}}}
}

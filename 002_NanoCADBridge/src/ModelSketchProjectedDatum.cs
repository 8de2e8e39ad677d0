/*
 * Finds sketch lines projected from straight edges of a part's solid, and the circles whose
 * centers are dimensioned to them, so that later comparisons can measure those members relative to
 * the source edge. Capture walks the dependent sketches of the selected one and cross-checks each
 * preserved projection binding against the live native sketch. CenterFollows decides which circles
 * count as following a projection. CompareRelativeToSource then uses the captured datums to shift
 * sketch JSON coordinates into the source edge's start frame.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
namespace NanoCADBridge;
internal static class ModelSketchProjectedDatum
{
 private static double[] Point(JsonElement geometry,string field)=>[.. geometry.GetProperty(field).EnumerateArray().Select(v=>v.GetDouble())];
 /// <summary>
 /// Both points must have exactly three coordinates, and their Euclidean distance must be within
 /// the tolerance of ModelParameterSnapshot.Near.
 /// </summary>
 private static bool SamePoint(double[] a,double[] b)=>a.Length==3&&b.Length==3&&ModelParameterSnapshot.Near(Math.Sqrt(a.Zip(b).Sum(p=>Math.Pow(p.First-p.Second,2))),0);
 /// <summary>
 /// Sketch is the dependent sketch id, Projection the projected line's member id, Source the solid
 /// edge id, SourceStart the recorded edge start, and Centers the ids of circles that follow the
 /// projection.
 /// </summary>
 internal sealed record Datum(string Sketch,string Projection,string Source,double[] SourceStart,string[] Centers);
 internal static Datum[] Capture(NativeSketchConstraintState385.Snapshot selected,DocumentState state,Teigha.DatabaseServices.Transaction tx,Action cancel)
 {
  var result=new List<Datum>();
  var solid=selected.Part.Body;
  // The dependents are the graph closure of the roots plus the affected ids, and only sketches in
  // this set are examined.
  var dependents=ModelDependencyGraph410.Closure(selected.Part.Preserved,selected.GraphRoots.Select(root=>root.ToString()),cancel);dependents.UnionWith(selected.Affected);
  // Preserved sketch rows are keyed case-insensitively by id, and ToDictionary throws if two rows
  // share an id.
  var inputs=selected.Part.Preserved.GetProperty("sketches").EnumerateArray().ToDictionary(row=>row.GetProperty("id").GetString()!,StringComparer.OrdinalIgnoreCase);
  foreach(var objectId in selected.Part.Contents){cancel();var id=objectId.ToString();if(objectId==selected.Sketch.Sketch.ID||!dependents.Contains(id)||!inputs.TryGetValue(id,out var input)||!selected.Part.Constraints.TryGetValue(id,out var refreshed)||!ModelSketchConstraintObservation353.Complete(refreshed))continue;
   var retainedRow=input.GetProperty("retained");if(retainedRow.ValueKind!=JsonValueKind.Object)continue;
   var bindings=retainedRow.GetProperty("projection_bindings").EnumerateArray().Where(b=>b.GetProperty("source_kind").GetString()=="native_part_edge"&&b.GetProperty("source_geometry").GetProperty("kind").GetString()=="line").ToArray();if(bindings.Length==0)continue;
   var planar=objectId.GetObjectOfType<PlanarSketch>();if(planar==null||planar.ID!=objectId||planar.HostSolidID!=solid.ID||planar.DbEntity.Document.ID!=solid.DbEntity.Document.ID)continue;
   try{
   // Only ids whose string form occurs once in the inventory are kept, so CenterFollows fails on
   // constraint ids that are ambiguous.
   using var manager=NativeSketchMembers385.Manager(planar,false);var inventory=NativeSketchInventory.CompleteIds(manager,cancel,planar);if(inventory is null)continue;var ids=inventory.GroupBy(v=>v.ToString(),StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.OrdinalIgnoreCase);
   var current=NativeSketchMembers385.Capture(planar,state,tx,cancel,manager,inventory);var referenced=new Dictionary<string,List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
   // Builds an index from each object id to the constraint rows that name it in first, second or
   // third. Distinct keeps a relation that names the same object twice from being added to that
   // object's list twice.
   foreach(var relation in refreshed.GetProperty("constraints").EnumerateArray()){cancel();foreach(var value in new[]{"first","second","third"}.Select(field=>relation.GetProperty(field)).Where(reference=>reference.ValueKind==JsonValueKind.Object).Select(reference=>reference.GetProperty("object_id").GetString()!).Distinct(StringComparer.OrdinalIgnoreCase)){if(!referenced.TryGetValue(value,out var rows))referenced[value]=rows=new List<JsonElement>();rows.Add(relation);}}
   foreach(var binding in bindings){cancel();var sourceId=binding.GetProperty("id").GetString()!;
   var projection=current.Members.SingleOrDefault(m=>m.Id.ToString()==sourceId&&m.ReferenceOnly&&m.Curve.Kind=="line");
   // The member must be the reference-only projection entity of this sketch, on the same solid and
   // in the same document as the part.
   if(projection is null||projection.Id.GetObjectOfType<ProjectionSketchEnt>() is not {} projected||projected.ID!=projection.Id||projected.HostSketchID!=planar.ID||projected.HostSolidID!=solid.ID||projected.DbEntity.Document.ID!=solid.DbEntity.Document.ID)continue;
   if(!projected.SrcObjectID.IsEdge||projected.SrcObjectID.ParentId!=solid.ID||projected.SrcObjectID.ToString()!=binding.GetProperty("source_object_id").GetString())continue;
   var sourceRow=binding.GetProperty("source_geometry");var sourceStart=Point(sourceRow,"start");var sourceEnd=Point(sourceRow,"end");
   var projectionStart=Point(projection.Geometry,"start");var projectionEnd=Point(projection.Geometry,"end");
   // Either endpoint orientation is accepted, so a line stored reversed still matches its source
   // edge.
   bool SameLine=SamePoint(projectionStart,sourceStart)&&SamePoint(projectionEnd,sourceEnd)||SamePoint(projectionStart,sourceEnd)&&SamePoint(projectionEnd,sourceStart);
   // A projection that carries a GeomFix constraint is skipped.
   if(!SameLine||referenced.TryGetValue(sourceId,out var sourceReferences)&&sourceReferences.Any(r=>r.GetProperty("type").GetString()=="GeomFix"))continue;
   var supportingCircles=new List<string>();
   // Only owned circles and arcs are considered, and only those that some constraint references
   // are tested.
   foreach(var circle in current.Members.Where(m=>m.Owned&&m.Curve.Kind is "circle" or "arc").ToArray()){cancel();var circleId=circle.Id.ToString();if(referenced.TryGetValue(circleId,out var rows)&&CenterFollows(circle,projection,rows,manager,ids,current,cancel))supportingCircles.Add(circleId);}
   result.Add(new(id,sourceId,projected.SrcObjectID.ToString(),sourceStart,supportingCircles.ToArray()));
   }
   }catch(DomainException){}
  }
  return result.ToArray();
 }
 private static bool References(JsonElement relation,string objectId)=>new[]{"first","second","third"}.Any(field=>{var reference=relation.GetProperty(field);return reference.ValueKind==JsonValueKind.Object&&reference.GetProperty("object_id").GetString()==objectId;});
 /// <summary>
 /// Returns true only when the circle's constraints are one DimHorizontal and one DimVertical, each
 /// from the circle center to the same projection endpoint. For example, horizontal center→start
 /// with vertical center→start passes, but vertical center→end fails.
 /// </summary>
 private static bool CenterFollows(NativeSketchMembers385.Member circle,NativeSketchMembers385.Member projection,List<JsonElement> rows,Constraints2D manager,IReadOnlyDictionary<string,McObjectId> ids,NativeSketchMembers385.Snapshot inputs,Action cancel)
 {
  var circleId=circle.Id.ToString();var projectionId=projection.Id.ToString();var seen=new HashSet<string>();string? varianceEndpoint=null;
  // Radial and diametrical dimensions size the circle without placing its center, so they are
  // ignored.
  foreach(var row in rows){cancel();var type=row.GetProperty("type").GetString();if(type is "DimRadial" or "DimDiametrical")continue;
   // Any other constraint type, a repeated type, one that does not reference the projection, or an
   // id that is not unique rejects the circle.
   if(type is not ("DimHorizontal" or "DimVertical")||!References(row,projectionId)||!seen.Add(type)||!ids.TryGetValue(row.GetProperty("id").GetString()!,out var constraintId))return false;
   // The dimension must be driven by a variable with a finite value. ValidateSolved may throw,
   // which propagates into Capture's DomainException handler. The info is disposed even on early
   // return.
   var info=manager.GetConstraintInfo(constraintId);try{if(info is not {IsDimensional:true}||info.VarId.IsNull||!double.IsFinite(info.Param))return false;var binding=NativeSketchDimensionBinding411.Prove(manager,constraintId,info,inputs,cancel);var spec=NativeSketchDimensionBinding411.Spec(info,binding.Kind,inputs,info.Param);var circleFirst=spec.First==circleId;if((circleFirst?spec.Second:spec.First)!=projectionId||(circleFirst?spec.FirstPoint:spec.SecondPoint)!="center")return false;var endpoint=circleFirst?spec.SecondPoint:spec.FirstPoint;if(!(endpoint=="start"||endpoint=="end")||varianceEndpoint!=null&&varianceEndpoint!=endpoint)return false;varianceEndpoint=endpoint;NativeSketchMembers385.ValidateSolved([spec],inputs);}finally{info?.Dispose();}
  }
  return seen.Count==2;
 }
 internal static void CompareRelativeToSource(JsonNode sketch,JsonObject retained,Datum[] datums,string id,IReadOnlySet<string> movingSources,Action cancel)
 {
  // Only datums for this sketch whose source edge is moving are applied, and if none remain the
  // JSON is left untouched.
  var sketchDatums=datums.Where(d=>d.Sketch==id&&movingSources.Contains(d.Source)).ToArray();if(sketchDatums.Length==0)return;
  // Mutates both the live and retained geometry in place. An element that matches exactly one
  // datum has its projection endpoints, or its circle center, shifted by subtracting SourceStart.
  // For example, a center at (15,5,0) with a source start at (10,0,0) becomes (5,5,0). Elements
  // matching zero or several datums keep their absolute coordinates.
  foreach(var geometry in new[]{sketch["geometry"]!,retained["geometry"]!})foreach(var element in geometry["elements"]!.AsArray()){cancel();var member=element!["element_id"]!.GetValue<string>();var matches=sketchDatums.Where(d=>d.Projection==member||d.Centers.Contains(member)).ToArray();if(matches.Length!=1)continue;var datum=matches[0];var geometryNode=element["geometry"]!;foreach(var field in datum.Projection==member?new[]{"start","end"}:new[]{"center"}){var point=geometryNode[field]!.AsArray();for(var axis=0;axis<3;++axis)point[axis]=point[axis]!.GetValue<double>()-datum.SourceStart[axis];}
   element["relative_to_source_edge_start"]=datum.Source;element["relative_to_projection"]=datum.Projection;}
 }
}

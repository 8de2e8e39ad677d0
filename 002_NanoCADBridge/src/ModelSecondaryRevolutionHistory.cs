/*
 * Checks whether a solid's feature history is a supported shape: a chain of extrusions ending in
 * exactly one angle-based revolution, each built on its own body-owned sketch profile.
 * ValidateIfSecondary returns false quickly when the JSON snapshot does not have that shape. Once
 * the shape matches, it checks the native objects, projections, axis and contour geometry,
 * throwing OUT_OF_SCOPE on any mismatch. Finally it requires every history item to belong to a
 * collected allow-list, so no unrelated feature passes.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text.Json;using System.Text.Json.Nodes;using NanoCAD.Contracts;using Multicad;using Multicad.Mc3D;using Multicad.DatabaseServices;using Teigha.DatabaseServices;using System.Diagnostics.CodeAnalysis;
namespace NanoCADBridge;
internal static class ModelSecondaryRevolutionHistory {
 /// <summary>
 /// The DoesNotReturnIf(false) attribute tells nullable analysis that ok is true after the call,
 /// which is why later code can dereference checked values without warnings.
 /// </summary>
 static void Need([DoesNotReturnIf(false)]bool ok,string message){if(!ok)throw new DomainException("OUT_OF_SCOPE",message,false,null);}
 internal static string[] Sequence(JsonElement snapshot,ModelViewFollowers.Snapshot views,Action? cancel=null){
  // The snapshot is copied into a mutable node so that last_item can be overridden with the
  // resolved view follower before ordering.
  var root=JsonNode.Parse(snapshot.GetRawText())!.AsObject();root["last_item"]=views.LastModelItem.ToString();
  return ModelPlacementHistory.Sequence(Wire.Element(root),cancel);
 }
 internal static bool ValidateIfSecondary(Mc3dSolid body,JsonElement snapshot,DocumentState state,Transaction tx,Action cancel){
  var nodes=snapshot.GetProperty("nodes").EnumerateArray().ToArray();
  var revolutions=nodes.Where(n=>NodeKind(n)=="revolution").ToArray();
  // Only one revolution together with at least one extrusion qualifies; anything else is declined
  // as not secondary, rather than rejected.
  if(revolutions.Length!=1||nodes.Any(n=>NodeKind(n)=="extrusion")==false)return false;
  // ToDictionary throws if two history ids stringify equally under case-insensitive comparison.
  var ids=ModelInventoryBudget.History(body,cancel).ToArray();var by=ids.ToDictionary(i=>i.ToString(),StringComparer.OrdinalIgnoreCase);
  var views=ModelViewFollowers.Resolve(body,ids,cancel);ModelViewFollowers.Verify(body,views,cancel);
  var sequence=Sequence(snapshot,views,cancel);
  var byId=nodes.ToDictionary(n=>n.GetProperty("mc_id").GetString()!,StringComparer.OrdinalIgnoreCase);
  // A revolution as the first item is a primary revolution, so it is left to other handling.
  if(NodeKind(byId[sequence[0]])=="revolution")return false;
  var target=by[revolutions[0].GetProperty("mc_id").GetString()!];
  // There is exactly one revolution and it is not first, so this check forces the order extrusion,
  // …, extrusion, revolution.
  Need(sequence[^1]==target.ToString()&&views.LastModelItem==target&&sequence.All(id=>{var kind=NodeKind(byId[id]);return kind=="extrusion"||kind=="revolution";}),"The secondary-angle subset requires a retained extrusion base/processing chain followed by its one terminal revolution.");
  var read=ProjectedHistorySources.Read(body,ids,state,tx,cancel);ProjectedHistorySources.Healthy(ids,read,null,null);
  var profiles=new HashSet<McObjectId>();var sketches=new HashSet<McObjectId>();
  var allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase){((McObject)body).ID.ToString()};
  foreach(var id in sequence){
   cancel();var itemId=by[id];
   var ex=itemId.GetObjectOfType<ExtrudeFeature>();var rv=itemId.GetObjectOfType<RevolveFeature>();
   McObjectId contourId;
   if(ex!=null){
    Need(ex.HostSolidID==((McObject)body).ID&&ex.PartOperation is PartFeatureOperation.Boss or PartFeatureOperation.Cut,"Extrusion ownership or material operation is unsupported.");
    contourId=ex.ProfileID;
   }else{
    // The angle must lie in (0, 2π]; for example, π/2 passes, while 0 or 7 fails. Angle2 must be
    // near zero and an angle variable must exist.
    Need(rv!=null&&rv.HostSolidID==((McObject)body).ID&&rv.Extent==RevolveParamExtType.Angle&&rv.Direction==FeatureExtentDirection.Normal&&rv.PartOperation is PartFeatureOperation.Boss or PartFeatureOperation.Cut&&double.IsFinite(rv.Angle)&&rv.Angle>0&&rv.Angle<=2*Math.PI&&DrawingProfileGeometry.Near(rv.Angle2,0)&&!rv.RotationAngleParamVarID.IsNull,"Use the retained positive first Angle extent, native angle variable and join/cut operation; second/legacy extents remain protected.");
    contourId=rv!.ProfileID;
   }
   var profile=contourId.GetObjectOfType<SketchProfile>();var sketch=profile?.ParentSketchID.GetObjectOfType<PlanarSketch>();
   // HashSet.Add returns false on a repeat, so two features sharing a profile or sketch fail here.
   Need(profile!=null&&sketch!=null&&profile.HostSolidID==((McObject)body).ID&&sketch.HostSolidID==((McObject)body).ID&&!sketch.IsInEditMode&&profiles.Add(profile.ID)&&sketches.Add(sketch.ID),"Each forming feature must retain its own profile and available body-owned sketch.");
   var dependsOn=((McEntity)profile).GetDependsOn(false,false);
   Need(dependsOn!=null&&dependsOn.Contains(sketch.ID),"Native profile/sketch dependency is unavailable.");
   allowed.Add(itemId.ToString());allowed.Add(profile.ID.ToString());allowed.Add(sketch.ID.ToString());
  }
  var target3=target.GetObjectOfType<RevolveFeature>()!;var axisSketch=target3.ProfileID.GetObjectOfType<SketchProfile>()!.ParentSketchID.GetObjectOfType<PlanarSketch>()!;
  var projections=new List<ProjectionSketchEnt>();
  // Any projection in the history must sit in a sketch from the chain. Only the projections in the
  // revolution's own sketch become its contour inputs.
  foreach(var id in ids){cancel();var p=id.GetObjectOfType<ProjectionSketchEnt>();if(p!=null){Need(sketches.Contains(p.HostSketchID),"Projection belongs to an unselected sketch.");allowed.Add(id.ToString());if(!p.PlanarObjectID.IsNull)allowed.Add(p.PlanarObjectID.ToString());if(p.HostSketchID==axisSketch.ID)projections.Add(p);}}
  Need(projections.Count>0&&projections.Select(p=>p.SrcObjectID).Distinct().Count()==projections.Count,"Secondary revolution requires distinct retained source projections.");
  var sources=read.ToDictionary(s=>s.id,StringComparer.OrdinalIgnoreCase);
  Need(sources.TryGetValue(target3.Axis.ID.ToString(),out var axis)&&axis.revolution_axis_ids.Contains(((McObject)target3).ID.ToString()),"The secondary revolution has no verified native axis dependency.");
  var contourSources=projections.Select(p=>{cancel();Need(sources.TryGetValue(p.SrcObjectID.ToString(),out var source),"A projected contour source is unavailable.");return source;}).ToArray();
  // The first Arc or Circle among the contour sources is passed as a reference for deriving the
  // sketch plane.
  var template=contourSources.Select(s=>{cancel();return tx.GetObject(CadStructureWriter.Find(state.Document.Database,s.handle),OpenMode.ForRead);}).OfType<Entity>().FirstOrDefault(e=>e is Arc||e is Circle)!;
  var plane=DrawingWorkplaneNative.FromSketch(axisSketch,template);
  // The parsed result is discarded; the call only runs Parse's handling on the derived origin and
  // axes.
  DrawingWorkplane.Parse(Wire.Element(new{origin=new[]{plane.Origin.X,plane.Origin.Y,plane.Origin.Z},xAxis=new[]{plane.XAxis.X,plane.XAxis.Y,plane.XAxis.Z},yAxis=new[]{plane.YAxis.X,plane.YAxis.Y,plane.YAxis.Z}}));
  var curves=new List<SketchConstraintCurve>();var budget=new ModelInventoryBudget(cancel);
  // Each source is re-read in the sketch plane, and its native id must still match the id recorded
  // by Read.
  foreach(var s in contourSources){cancel();var src=DrawingProfileWriter.SourceOf(CadStructureWriter.Find(state.Document.Database,s.handle),state,tx,false,plane,null);Need(src.Native.ToString()==s.id,"Contour source identity changed.");budget.Add(src.Curve);curves.Add(src.Curve);}
  var axisCurve=DrawingProfileWriter.SourceOf(CadStructureWriter.Find(state.Document.Database,axis.handle),state,tx,false,plane,null);
  Need(axisCurve.Native==target3.Axis.ID&&axisCurve.Curve.Kind=="line"&&contourSources.All(s=>s.id!=axis.id),"Axis must remain a separate coplanar exact native Line.");
  // Contours containing arcs go through the polycurve builder, and line-only contours go through
  // the plain profile builder. Both results are discarded, so only their checks matter.
  if(curves.Any(c=>c.Kind=="arc"))ModelPolycurve.FromCurves(curves.ToArray(),cancel);else DrawingProfileGeometry.Profile(curves.ToArray(),cancel);
  foreach(var source in read)allowed.Add(source.id);
  allowed.UnionWith(views.ViewIds.Select(id=>id.ToString()));
  // Every history id must have been collected above, from the body, chain items, projections, read
  // sources or view followers.
  Need(ids.All(id=>allowed.Contains(id.ToString())),"Additional feature/placement families are outside this secondary-angle subset.");
  // The JSON parameters of the first node must report Join, so a chain that starts with a cut is
  // rejected.
  var first=byId[sequence[0]];var firstParameters=first.GetProperty("parameters");Need(firstParameters.GetProperty("part_operation").GetString()=="Join","The first extrusion must be an additive base.");
  return true;
 }
 /// <summary>
 /// The method returns null when parameters is not an object or has no kind; it throws if a node
 /// lacks parameters.
 /// </summary>
 internal static string? NodeKind(JsonElement node)=>node.GetProperty("parameters").ValueKind==JsonValueKind.Object&&node.GetProperty("parameters").TryGetProperty("kind",out var kind)?kind.GetString():null;
}

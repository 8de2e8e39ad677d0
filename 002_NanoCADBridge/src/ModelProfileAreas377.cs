/*
 * Turns a whole-circle sketch region into a JSON profile-region element, and checks such an
 * element against an expected region. CircularArea reads the sketch frame as a plane, reads the
 * sketch boundary, and works out which circle encloses which. It then accepts the selected holes
 * only if they are exactly the circles directly inside the outer loop. Same reads either a
 * single-area element or a bare boundary and matches its outer loop and holes one to one.
 */
using Multicad.Geometry;
using MulticadMc3D = Multicad.Mc3D;
using NanoCAD.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace NanoCADBridge;

internal static class ModelProfileAreas377{
 /// <summary>
 /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call; a false
 /// condition throws with code PROFILE_GEOMETRY_MISMATCH.
 /// </summary>
 private static void Need([DoesNotReturnIf(false)] bool ok,string message){if(!ok)throw new DomainException("PROFILE_GEOMETRY_MISMATCH",message);}
 private static Point3 P(JsonElement v)=>new(v[0].GetDouble(),v[1].GetDouble(),v[2].GetDouble());
 internal static SketchPlaneSpec Plane(JsonElement frame){
  var plane=new SketchPlaneSpec(P(frame.GetProperty("origin_wcs")),P(frame.GetProperty("x_step_wcs")),P(frame.GetProperty("y_step_wcs")));
  // The axes are used as given, so each must have unit squared length within Near's tolerance and
  // a dot product below 1e-9; for example, an x step of (2,0,0) gives a dot of 4 and fails.
  Need(ModelParameterSnapshot.Near(DrawingWorkplane.Dot(plane.XAxis,plane.XAxis),1)&&ModelParameterSnapshot.Near(DrawingWorkplane.Dot(plane.YAxis,plane.YAxis),1)&&Math.Abs(DrawingWorkplane.Dot(plane.XAxis,plane.YAxis))<1e-9,"The native hole profile requires observed perpendicular unit sketch coordinates without normalization.");
  return plane;
 }
 internal static JsonElement CircularArea(Polyline3d outer,IEnumerable<Polyline3d> holes,JsonElement sketchGeometry,Action cancel){
  var frame=sketchGeometry.GetProperty("frame");var plane=Plane(frame);
  Need(sketchGeometry.GetProperty("geometry_details_complete").GetBoolean(),"A hole profile requires complete observed native sketch geometry.");
  var boundary=ModelProfileLifecycleState340.Boundary(sketchGeometry,plane,cancel);
  // An empty boundary, or any curve that is not a circle, throws here.
  Need(boundary.Length>0 && boundary.All(curve=>curve.Kind=="circle"),"The new hole profile adapter requires a separated/nested whole-Circle sketch; mixed boundary unions are not inferred.");
  var loops=boundary.Select(curve=>new ModelCircleLoop350(curve.Id,curve.Center,curve.Radius,curve.Id)).ToArray();
  var parents=ModelCircleRegions350.Parents(loops,cancel);var outside=ModelProfileRegionsReader350.CircleLoop(outer,loops,plane,cancel);
  var holeLoops=holes.Select(hole=>{cancel();return(ModelProfileRegionsReader350.CircleLoop(hole,loops,plane,cancel),ModelProfileElementsReader358.Loop(hole,frame,cancel));}).ToArray();
  // Only circles whose parent is the outer loop count, and deeper nested circles are left out;
  // sorting by id makes the next check independent of order.
  var expected=parents.Where(pair=>pair.Value==outside).Select(pair=>pair.Key).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).ToArray();
  // If circle A holds B and B holds C, an outer loop of A expects exactly [B], so selecting C, or
  // both B and C, fails.
  Need(holeLoops.Select(hole=>hole.Item1).OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).SequenceEqual(expected,StringComparer.OrdinalIgnoreCase),"Selected native holes must be exactly the immediate whole-Circle boundaries of the actual atomic cell.");
  // Holes are sorted by the same key as hole_ids, so the two arrays line up by index.
  var area=new{outer=ModelProfileElementsReader358.Loop(outer,frame,cancel),holes=holeLoops.OrderBy(hole=>hole.Item1,StringComparer.OrdinalIgnoreCase).Select(hole=>hole.Item2).ToArray(),classification=outside,hole_ids=expected};
  var value=Wire.Element(new{kind="profile_regions",coordinate_space="WCS",closed=true,frame,areas=new[]{area},completeness="boundary_order_only; area_element_ids_are_current_native_sketch_members"});
  new ModelInventoryBudget(cancel).Add(value);return value;
 }
 internal static bool Same(JsonElement actual,SketchPlaneSpec plane,ModelSketchRegion377 expected,Action cancel){
  // An element without "areas" is read as a plain boundary and is equal only when the expected
  // region has no holes.
  if(!actual.TryGetProperty("areas",out var areas))return expected.Holes.Length==0&&ModelProfileBoundary340.Same(ModelProfileLifecycleState340.Boundary(actual,plane,cancel),expected.Outer,cancel);
  if(areas.ValueKind!=JsonValueKind.Array||areas.GetArrayLength()!=1)return false;
  var area=areas[0];var holes=area.GetProperty("holes").EnumerateArray().Select(value=>ModelProfileLifecycleState340.Boundary(value,plane,cancel)).ToArray();
  if(!ModelProfileBoundary340.Same(ModelProfileLifecycleState340.Boundary(area.GetProperty("outer"),plane,cancel),expected.Outer,cancel)||holes.Length!=expected.Holes.Length)return false;
  // Each expected hole must match exactly one actual hole that no earlier expected hole has
  // claimed, so duplicate or ambiguous holes return false.
  var used=new HashSet<int>();foreach(var expectedHole in expected.Holes){cancel();var matches=Enumerable.Range(0,holes.Length).Where(index=>ModelProfileBoundary340.Same(holes[index],expectedHole,cancel)).ToArray();
   if(matches.Length!=1||!used.Add(matches[0]))return false;}
  return used.Count==holes.Length;
 }
}

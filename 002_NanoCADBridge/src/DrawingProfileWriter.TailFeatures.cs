/*
 * Checks that a nanoCAD extrude feature has only supported settings and turns its sketch into a
 * model extrusion spec. StraightExtrusion tests the feature's own settings. ReadTail reads the
 * sketch geometry as JSON, or uses a supplied copy, and maps each curve into 2D sketch
 * coordinates. It then builds a profile, works out the extrusion side against the sketch plane,
 * measures the spec and returns it as a TailFeature with a curve inventory. Every check passes a
 * condition, code and message to Need.
 */
using MDS=Multicad.DatabaseServices;using MG=Multicad.Geometry;using MR=Multicad.Runtime;using Multicad.Constraints;
using Multicad;using Multicad.DatabaseServices;using Info = NanoCAD.Contracts.DrawingProfileGeometry;using Multicad.Mc3D;using NanoCAD.Contracts;using System;using System.Collections.Generic;using System.Linq;using System.Text.Json;
namespace NanoCADBridge;
internal static partial class DrawingProfileWriter {
 /// <summary>
 /// The feature must belong to this body, be unsuppressed with status Ok and use a Dist extent
 /// between 0.001 and 1,000,000. Its taper, second distance and second angle must be near zero, its
 /// direction forward or reverse, and its operation addition or subtraction.
 /// </summary>
 internal static void StraightExtrusion(ExtrudeFeature feature,Mc3dSolid body){Need(!(feature.HostSolidID!=body.ID||feature.IsSuppressed||feature.Status.ToString()!="Ok"||feature.Extent.ToString()!="Dist"||!(feature.Distance>=.001&&feature.Distance<=1000000)||!Info.Near(feature.Angle,0)||!Info.Near(feature.Distance2,0)||!Info.Near(feature.Angle2,0)||feature.Direction is not (FeatureExtentDirection.Forward or FeatureExtentDirection.Reverse)||feature.PartOperation is not (PartFeatureOperation.Addition or PartFeatureOperation.Subtraction)),"OUT_OF_SCOPE","Processed profiles support bounded, healthy, untapered single-distance join/cut extrusions.");}
 internal static TailFeature ReadTail(ExtrudeFeature feature,McObjectId sketchId,Action cancel,JsonElement? suppliedGeometry=null){
  Point3 Point(JsonElement p)=>new(p[0].GetDouble(),p[1].GetDouble(),p[2].GetDouble());double Dot(Point3 a,Point3 z)=>a.X*z.X+a.Y*z.Y+a.Z*z.Z;
  var handle=sketchId.GetObjectOfType<PlanarSketch>();Need(handle is not null&&!handle.IsInEditMode,"SKETCH_GEOMETRY_UNAVAILABLE","Tail feature sketch unavailable.");
  // A supplied JSON element replaces a fresh read, but it is held to the same completeness flag.
  var native=suppliedGeometry??Wire.Element(SketchGeometryReader.Read(handle,cancel,null));Need(native.GetProperty("geometry_details_complete").GetBoolean(),"OUT_OF_SCOPE","Tail sketch geometry is incomplete.");
  var frame=native.GetProperty("frame");Point3 origin=Point(frame.GetProperty("origin_wcs")),x=Point(frame.GetProperty("x_step_wcs")),y=Point(frame.GetProperty("y_step_wcs"));
  Need(Info.Near(Dot(x,x),1)&&Info.Near(Dot(y,y),1)&&Math.Abs(Dot(x,y))<1e-9,"OUT_OF_SCOPE","Tail sketch needs perpendicular unit axes.");
  // The normal is the cross product x × y. Local drops a point onto the plane, and its offset
  // along the normal must stay under 1e-7. With origin (0,0,0), x (1,0,0) and y (0,1,0), the point
  // (2,3,0) becomes (2,3).
  Point3 normal=new(x.Y*y.Z-x.Z*y.Y,x.Z*y.X-x.X*y.Z,x.X*y.Y-x.Y*y.X);Point2 Local(JsonElement p){var q=Point(p);var d=new Point3(q.X-origin.X,q.Y-origin.Y,q.Z-origin.Z);Need(Math.Abs(Dot(d,normal))<1e-7,"OUT_OF_SCOPE","Tail geometry is outside its reported sketch plane.");return new(Dot(d,x),Dot(d,y));}
  var source=native.GetProperty("elements").EnumerateArray().ToArray();Need(source.Length>=1,"OUT_OF_SCOPE","Tail profile needs a nonempty native curve inventory.");var curves=new List<SketchConstraintCurve>();
  foreach(var element in source){cancel();var g=element.GetProperty("geometry");var id=element.GetProperty("element_id").GetString();
   // Lines are projected through Local here, while arcs are handed to FromSketchArc in world
   // coordinates along with the frame.
   if(g.GetProperty("kind").GetString()=="line")curves.Add(new SketchConstraintCurve(id,"line",Local(g.GetProperty("start")),Local(g.GetProperty("end")),null,0,0,null,null,null,null,null));
   else{Need(g.GetProperty("kind").GetString()=="circular_arc"&&g.GetProperty("angle_unit").GetString()=="radians","OUT_OF_SCOPE","Tail profiles support exact lines and circular arcs with explicit radians.");curves.Add(ModelPolycurve.FromSketchArc(id,Point(g.GetProperty("center")),g.GetProperty("radius").GetDouble(),Point(g.GetProperty("normal")),Point(g.GetProperty("reference_direction")),g.GetProperty("start_angle").GetDouble(),g.GetProperty("end_angle").GetDouble(),new(origin,x,y)));}}
  // If any arc is present the profile is built by ModelPolycurve; a profile of lines only goes
  // through Info.Profile.
  var profile=curves.Any(c=>c.Kind=="arc")?ModelPolycurve.FromCurves(curves.ToArray(),cancel):Info.Profile(curves.ToArray(),cancel);
  // A circle profile is bounded by its radius and centre, and any other profile by every vertex.
  Need(new[]{origin.X,origin.Y,origin.Z}.All(v=>double.IsFinite(v)&&Math.Abs(v)<=1000000)&&(profile.Kind=="circle"?profile.Radius>=0.001&&profile.Radius<=1000000&&Math.Abs(profile.Center.X)<=1000000&&Math.Abs(profile.Center.Y)<=1000000:profile.Vertices.All(p=>double.IsFinite(p.X)&&double.IsFinite(p.Y)&&Math.Abs(p.X)<=1000000&&Math.Abs(p.Y)<=1000000)),"OUT_OF_SCOPE","Tail profiles must stay within the bounded model construction coordinates.");
  // When the point one normal-step from the origin lies on the negative side of the sketch plane,
  // the plane faces the other way, so the direction is inverted.
  var forward=feature.Direction==FeatureExtentDirection.Forward;using(var plane=handle.Plane)if(plane.SignedDistanceTo(new Multicad.Geometry.Point3d(origin.X+normal.X,origin.Y+normal.Y,origin.Z+normal.Z))<0)forward=!forward;
  var model=new ModelExtrusionSpec(new(origin,x,y),profile,feature.Distance,forward?"positive":"negative",feature.Name,"0",false,null,null);ModelExtrusionGeometry.Measure(model,cancel);
  // Records each source element's id and geometry_type as raw JSON text.
  var inventory=Wire.Element(source.Select(e=>new{element_id=e.GetProperty("element_id").GetString(),geometry_type=e.GetProperty("geometry_type").GetString()}).ToArray()).GetRawText();
  // Subtraction maps to "cut" and the other allowed operation to "join".
  return new(feature.ID,feature.ProfileID,sketchId,feature.PartOperation==PartFeatureOperation.Subtraction?"cut":"join",model,inventory,null);}
}

/*
 * Converts native Line, Arc, Circle and straight, zero-width Polyline entities into ContourCurve
 * values, plans trim, extend and offset results on those values, and turns the results back into
 * native entities. Plan runs CheckSource, captures the source and each boundary through the
 * supplied lookup, sends the curves to ContourGeometry according to the spec type, and then checks
 * the result. Create builds new entities that copy the source's properties, and Extend moves a
 * Line or Arc in place. Both end in Verify, which captures the entity again and compares it with
 * the planned curve, so every input and output passes through the same Capture rules.
 */
using System; using System.Collections.Generic; using System.Linq; using Teigha.DatabaseServices; using Teigha.Geometry;
namespace NanoCADBridge {
internal static class CadContourEditor {
 internal static bool Handles(NanoCAD.Contracts.EditSpec edit) => edit is NanoCAD.Contracts.TrimCurveSpec || edit is NanoCAD.Contracts.ExtendCurveSpec || edit is NanoCAD.Contracts.OffsetCurveSpec;
 static NanoCAD.Contracts.Point2 Point(Point3d point)=>new NanoCAD.Contracts.Point2(point.X,point.Y);
 static Point3d Point(NanoCAD.Contracts.Point2 point)=>new Point3d(point.X,point.Y,0);
 internal static NanoCAD.Contracts.ContourCurve Capture(Entity entity, Action cancel) {
  var type=entity.GetType();
  // An exact type comparison is used, so subclasses of these four types are rejected as well.
  if(type!=typeof(Line)&&type!=typeof(Arc)&&type!=typeof(Circle)&&type!=typeof(Polyline))throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE","Contour operations use exact native Line/Arc/Circle or straight Polyline in WCS XY/Z0.",false);
  CadModifier.CheckGeometry(entity,cancel,false);cancel();
  NanoCAD.Contracts.ContourCurve curve;
  if(entity is Line line)curve=new NanoCAD.Contracts.ContourCurve("Line",Point(line.StartPoint),Point(line.EndPoint));
  else if(entity is Circle circle)curve=new NanoCAD.Contracts.ContourCurve("Circle",null,null,Point(circle.Center),circle.Radius);
  else if(entity is Arc arc)curve=new NanoCAD.Contracts.ContourCurve("Arc",null,null,Point(arc.Center),arc.Radius,NanoCAD.Contracts.ContourGeometry.Angle(arc.StartAngle),NanoCAD.Contracts.ContourGeometry.Angle(arc.EndAngle-arc.StartAngle));
  else {
   var pl=(Polyline)entity;if(pl.NumberOfVertices<2)throw new NanoCAD.Contracts.DomainException("INVALID_GEOMETRY","Contour polylines require at least two vertices.",false);
   var vertices=new List<NanoCAD.Contracts.Point2>();var budget=new CadContourBudget344(cancel);
   // Every vertex is checked for bulge and per-vertex widths, and the polyline's constant width is
   // checked on each pass too; any nonzero value rejects the whole polyline before its point is
   // counted or kept.
   for(int i=0;i<pl.NumberOfVertices;i++){cancel();if(pl.GetBulgeAt(i)!=0||pl.GetStartWidthAt(i)!=0||pl.GetEndWidthAt(i)!=0||pl.ConstantWidth!=0)throw new NanoCAD.Contracts.DomainException("OUT_OF_SCOPE","Contour polyline boundaries/offsets require straight segments with zero widths.",false);var p=Point(pl.GetPoint3dAt(i));budget.Add(p);vertices.Add(p);}
   curve=new NanoCAD.Contracts.ContourCurve("Polyline",null,null,null,0,0,0,vertices.ToArray(),pl.Closed);
  }
  // The whole curve is checked again after building, on top of the per-vertex budget additions
  // above.
  CadContourBudget344.Check(curve,cancel);NanoCAD.Contracts.ContourGeometry.Require(curve,cancel);return curve;
 }
 internal static void CheckSource(Entity source,NanoCAD.Contracts.EditSpec edit,Action cancel,Transaction tr=null){
  Capture(source,cancel);
  if(edit is NanoCAD.Contracts.TrimCurveSpec){
   // The reactor id collection is disposable, so it is released as soon as it has been counted.
   using var reactors=source.GetPersistentReactorIds();
   if(source.HasFields||reactors.Count>0)throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_CURVE_DEPENDENCIES","Trim replaces the source with independent pieces; curves with fields or persistent dependencies need their owning adapter.",false);
   // These deeper checks run only when a transaction is supplied; without one, only the field and
   // reactor tests apply.
   if(tr!=null){CadIndependentCurve.Require(source,source.Database,tr,cancel);CadContourBudget344.Replacement(source,tr,cancel);}
  }
 }
 internal static NanoCAD.Contracts.ContourCurve[] Plan(Entity source,NanoCAD.Contracts.EditSpec edit,Func<string,Entity> boundary,Action cancel,Transaction tr=null){
  CheckSource(source,edit,cancel,tr);
  // The source and every boundary go into one budget, so the limit covers the combined input and
  // not each curve on its own.
  var curve=Capture(source,cancel);var cutters=new List<NanoCAD.Contracts.ContourCurve>();var budget=new CadContourBudget344(cancel);budget.Add(curve);
  foreach(var reference in NanoCAD.Contracts.EditReferences.Boundaries(edit)){cancel();var b=Capture(boundary(reference),cancel);budget.Add(b);cutters.Add(b);}
  NanoCAD.Contracts.ContourCurve[] result;
  // Trim can split the source into several pieces, while extend and offset each yield exactly one
  // curve.
  if(edit is NanoCAD.Contracts.TrimCurveSpec trim)result=NanoCAD.Contracts.ContourGeometry.Trim(curve,cutters.ToArray(),trim.PickPoint,cancel);
  else if(edit is NanoCAD.Contracts.ExtendCurveSpec extend)result=new[]{NanoCAD.Contracts.ContourGeometry.Extend(curve,cutters.ToArray(),extend.End,cancel)};
  else if(edit is NanoCAD.Contracts.OffsetCurveSpec offset)result=new[]{NanoCAD.Contracts.ContourGeometry.Offset(curve,offset.Distance,offset.Side,cancel)};
  else throw new InvalidOperationException("Not a contour operation.");
  CadContourBudget344.Check(result,cancel);return result;
 }
 internal static Entity Create(Entity source,NanoCAD.Contracts.ContourCurve geometry,Action cancel){
  Entity created=geometry.Kind switch{
   "Line"=>new Line(Point(geometry.Start!),Point(geometry.End!)),
   "Circle"=>new Circle(Point(geometry.Center!),Vector3d.ZAxis,geometry.Radius),
   "Arc"=>new Arc(Point(geometry.Center!),Vector3d.ZAxis,geometry.Radius,geometry.StartAngle,NanoCAD.Contracts.ContourGeometry.Angle(geometry.StartAngle+geometry.Sweep)),
   "Polyline"=>new Polyline(),
   _=>throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE","Unexpected contour result type.",false)};
  // Polyline vertices are added in order with zero bulge and widths, matching what Capture
  // accepts. If anything fails, the new entity is disposed; if disposal also fails, both errors
  // are raised together, and otherwise the original error is rethrown unchanged.
  try{created.SetPropertiesFrom(source);if(created is Polyline pl){for(int i=0;i<geometry.Vertices!.Length;i++){cancel();var v=geometry.Vertices[i];pl.AddVertexAt(i,new Point2d(v.X,v.Y),0,0,0);}pl.Closed=geometry.Closed;}Verify(created,geometry,cancel);return created;}catch(Exception error){try{created.Dispose();}catch(Exception cleanupError){throw new AggregateException("Contour construction and cleanup failed.",error,cleanupError);}throw;}
 }
 internal static void Extend(Entity source,NanoCAD.Contracts.ContourCurve geometry,Action cancel){
  // Only the endpoints or angles change, so an arc keeps its centre and radius and the entity
  // keeps its identity.
  if(source is Line line){line.StartPoint=Point(geometry.Start!);line.EndPoint=Point(geometry.End!);} else if(source is Arc arc){arc.StartAngle=geometry.StartAngle;arc.EndAngle=NanoCAD.Contracts.ContourGeometry.Angle(geometry.StartAngle+geometry.Sweep);} else throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_ENTITY_TYPE","Only native Line and Arc can be extended.",false);Verify(source,geometry,cancel);
 }
 internal static void Verify(Entity entity,NanoCAD.Contracts.ContourCurve expected,Action cancel){
  Action guard=cancel;var actual=Capture(entity,guard);
  bool ok=actual.Kind==expected.Kind;
  // A line matches in either direction, so a result whose endpoints are swapped still passes.
  if(expected.Kind=="Line")ok&=Near(actual.Start,expected.Start)&&Near(actual.End,expected.End)||Near(actual.Start,expected.End)&&Near(actual.End,expected.Start);
  else if(expected.Kind=="Polyline")ok&=NanoCAD.Contracts.PolylineTopologyGeometry.SameLocus(Shape(actual),Shape(expected),guard);
  else { ok&=Near(actual.Center,expected.Center)&&Near(actual.Radius,expected.Radius); if(expected.Kind=="Arc")ok&=Near(NanoCAD.Contracts.ContourGeometry.At(actual,0),NanoCAD.Contracts.ContourGeometry.At(expected,0))&&Near(NanoCAD.Contracts.ContourGeometry.At(actual,actual.Sweep),NanoCAD.Contracts.ContourGeometry.At(expected,expected.Sweep))&&Near(actual.Sweep,expected.Sweep); }
  if(!ok)throw new NanoCAD.Contracts.DomainException("NATIVE_GEOMETRY_MISMATCH","Native contour differs from the computed trim/extension/offset.",false);
  NanoCAD.Contracts.PolylineShape Shape(NanoCAD.Contracts.ContourCurve c)=>new NanoCAD.Contracts.PolylineShape(c.Closed,c.Vertices!.Select(p=>{guard();return new NanoCAD.Contracts.PolylineShapeVertex(p,0,0,0);}).ToArray());
 }
 /// <summary>
 /// The tolerance is an absolute 1e-7 per coordinate, and a null point never counts as near.
 /// </summary>
 internal static bool Near(double a,double b)=>Math.Abs(a-b)<=1e-7;internal static bool Near(NanoCAD.Contracts.Point2 a,NanoCAD.Contracts.Point2 b)=>a!=null&&b!=null&&Near(a.X,b.X)&&Near(a.Y,b.Y);
}}

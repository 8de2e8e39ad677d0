/*
 * Converts sketch primitives to and from native Multicad curves. It builds NURBS and
 * elliptical-arc geometry from requested points, and serializes native NurbCurve3d and EllipArc3d
 * objects into JSON elements. It also re-reads those elements as plane-local constraint curves and
 * decides whether an observed curve matches the request. Every exported number passes through N,
 * so a non-finite value aborts with a DomainException, and each export counts its items against a
 * ModelInventoryBudget. Requested relies on Curve, which expects exactly the JSON shape that
 * Spline and Ellipse emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
namespace NanoCADBridge;
using System.Text.Json;
using Multicad;
using Multicad.Geometry;
using Multicad.DatabaseServices.StandardObjects;
static class NativeSketchCurveGeometry445{
/// <summary>
/// Rejects NaN and infinity with SKETCH_GEOMETRY_UNAVAILABLE, so no non-finite coordinate, knot,
/// weight or tolerance reaches the JSON output.
/// </summary>
static double N(double v){if(!double.IsFinite(v))throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE","Native curve reports nonfinite geometry.");return v;}
static double[] P(Point3d v)=>new[]{N(v.X),N(v.Y),N(v.Z)};
static double[] V(Vector3d v)=>new[]{N(v.X),N(v.Y),N(v.Z)};
static Point3d Point(Point3 v)=>new(v.X,v.Y,v.Z);
/// <summary>
/// Reads only the first three array entries; extra entries are ignored, and a shorter array makes
/// the indexer throw.
/// </summary>
static Point3 Q(JsonElement v)=>new(v[0].GetDouble(),v[1].GetDouble(),v[2].GetDouble());
static Point3 Subtract(Point3 a,Point3 b)=>new(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
static double Norm(Point3 v)=>Math.Sqrt(DrawingWorkplane.Dot(v,v));
/// <summary>
/// Asks for one derivative at the parameter and returns the first entry of the derivative list. The
/// vector is not normalized here, so its length follows the curve's parameterization.
/// </summary>
static double[] Tangent(Curve3d c,double parameter,Action cancel){cancel();c.EvalPoint(parameter,1,out var derivatives);NativeSketchMembers385.Need(derivatives!=null&&derivatives.Count>=1,"SKETCH_GEOMETRY_UNAVAILABLE","Native curve endpoint derivative is unavailable.");return V(derivatives[0]);}
/// <summary>
/// Empty weights select the non-rational constructor; otherwise the weights are passed with the
/// same degree, knots and control points.
/// </summary>
public static NurbCurve3d CreateSpline(NativeSketchPrimitive385 input){NativeSketchMembers385.Need(input.Kind=="spline","INVALID_ARGUMENT","Native NURBS creation requires a Spline input.");var s=input.Spline??throw new DomainException("INVALID_ARGUMENT","Missing complete native NURBS definition.");using var knots=new GeomKnotVector(s.Knots);var points=input.Points.Select(Point).ToList();return s.Weights.Length==0?new NurbCurve3d(s.Degree,knots,points,false):new NurbCurve3d(s.Degree,knots,points,s.Weights,false);}
/// <summary>
/// Points[0] is the center, and the offsets to Points[1] and Points[2] give the major and minor
/// directions. Their lengths become the radii, and dividing by those lengths makes the axes unit
/// vectors. For example, a center of (0,0,0) with Points[1] at (3,0,0) gives axis (1,0,0) and major
/// radius 3.
/// </summary>
public static DbGeometry Create(NativeSketchPrimitive385 input){var e=input.Ellipse??throw new DomainException("INVALID_ARGUMENT","Missing native Ellipse angles.");var u=Subtract(input.Points[1],input.Points[0]);var v=Subtract(input.Points[2],input.Points[0]);var a=Norm(u);var b=Norm(v);using var ellipse=new EllipArc3d(Point(input.Points[0]),new Vector3d(u.X/a,u.Y/a,u.Z/a),new Vector3d(v.X/b,v.Y/b,v.Z/b),a,b,e.StartAngle,e.EndAngle);return new DbGeometry{Geometry=ellipse};}
/// <summary>
/// Control points, knots and weights are copied one at a time, with a cancel check and a budget
/// entry per item. IsPlanar's output plane is disposed immediately and only the flag is kept; the
/// period from IsPeriodic is discarded. Fit data is exported only when GetFitData succeeds with
/// points, and end tangents are included only when its flag is set. Otherwise a reason string
/// records why fit data is unavailable. Tangents are taken at StartParam and EndParam.
/// </summary>
public static JsonElement Spline(NurbCurve3d spline,Action cancel){cancel();var controlCount=spline.NumControlPoints;var degree=spline.Degree;var controls=new List<double[]>();var knots=new List<double>();var weights=new List<double>();var inventory=new ModelInventoryBudget(cancel);for(var i=0;i<controlCount;i++){cancel();var control=P(spline.ControlPointAt(i));inventory.Add(control);controls.Add(control);}for(var i=0;i<spline.NumKnots;i++){cancel();var knot=N(spline.KnotAt(i));inventory.Add(knot);knots.Add(knot);}for(var i=0;i<spline.NumWeights;i++){cancel();var weight=N(spline.WeightAt(i));inventory.Add(weight);weights.Add(weight);}using var knotVector=spline.Knots;List<Point3d>? points=null;Tolerance pointTolerance=default;bool tangents=false;Vector3d start=default,end=default;var tolerance=N(knotVector.Tolerance);var planar=spline.IsPlanar(out var plane);plane?.Dispose();CurveSplineFit445? fit=null;string? fitUnavailable=null;if(spline.HasFitData){if(spline.GetFitData(ref points,ref pointTolerance,ref tangents,ref start,ref end)&&points!=null){var fitPoints=new List<double[]>();foreach(var point in points){cancel();var coordinates=P(point);inventory.Add(coordinates);fitPoints.Add(coordinates);}fit=new(degree,fitPoints.ToArray(),N(pointTolerance.EqualPoint),tangents,tangents?V(start):null,tangents?V(end):null,null);}else fitUnavailable="native_MAPI_GetFitData_returned_unavailable";}var start1=N(spline.StartParam);var end1=N(spline.EndParam);double dummyPeriod=0;var periodic=spline.IsPeriodic(ref dummyPeriod);var geometry=new CurveSplineGeometry445(degree,spline.Rational,periodic,spline.IsClosed(),planar,spline.HasFitData,controls.ToArray(),knots.ToArray(),weights.ToArray(),null,tolerance,start1,end1,P(spline.StartPoint),P(spline.EndPoint),fit,fitUnavailable,"native_MAPI_NurbCurve3d_WCS_definition; control_point_tolerance_and_fit_knot_parameterization_are_not_exposed_and_remain_null",null);var result=Wire.Element(new{kind="spline",definition=geometry,start_tangent=Tangent(spline,start1,cancel),end_tangent=Tangent(spline,end1,cancel)});inventory.Add(result);return result;}
/// <summary>
/// The arc's angles are used directly as evaluation parameters for the end tangents, and angle_unit
/// marks them as radians. The whole element is added to the budget after it is built.
/// </summary>
public static JsonElement Ellipse(EllipArc3d ellipse,Action cancel){cancel();var result=Wire.Element(new{kind="elliptical_arc",center=P(ellipse.Center),major_axis=V(ellipse.MajorAxis),minor_axis=V(ellipse.MinorAxis),normal=V(ellipse.Normal),major_radius=N(ellipse.MajorRadius),minor_radius=N(ellipse.MinorRadius),start_angle=N(ellipse.StartAng),end_angle=N(ellipse.EndAng),start=P(ellipse.StartPoint),end=P(ellipse.EndPoint),start_tangent=Tangent(ellipse,ellipse.StartAng,cancel),end_tangent=Tangent(ellipse,ellipse.EndAng,cancel),closed=ellipse.IsClosed(),angle_unit="radians"});var budget=new ModelInventoryBudget(cancel);budget.Add(result);return result;}
/// <summary>
/// A spline keeps its full definition and only converts its end points to plane-local coordinates.
/// An ellipse is rebuilt from its JSON fields, and both axes must be perpendicular to the plane
/// normal within an absolute dot product of 1e-9. A failing ellipse raises
/// SKETCH_GEOMETRY_UNAVAILABLE.
/// </summary>
public static SketchConstraintCurve Curve(string id,JsonElement geometry,SketchPlaneSpec plane,Action cancel){cancel();var startTangent=Tangent(geometry.GetProperty("start_tangent"));var endTangent=Tangent(geometry.GetProperty("end_tangent"));if(geometry.GetProperty("kind").GetString()=="spline"){var d=System.Text.Json.JsonSerializer.Deserialize<CurveSplineGeometry445>(geometry.GetProperty("definition"),Wire.Json)??throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE","Complete native NURBS definition is unavailable.");foreach(var point in d.control_points){cancel();DrawingWorkplane.Local(plane,new(point[0],point[1],point[2]));}return new(id,"spline",DrawingWorkplane.Local(plane,new(d.start_point[0],d.start_point[1],d.start_point[2])),DrawingWorkplane.Local(plane,new(d.end_point[0],d.end_point[1],d.end_point[2])),null,0,0,null,d,startTangent,endTangent,null);}var e=new NativeSketchEllipseGeometry445(Q(geometry.GetProperty("center")),Q(geometry.GetProperty("major_axis")),Q(geometry.GetProperty("minor_axis")),geometry.GetProperty("major_radius").GetDouble(),geometry.GetProperty("minor_radius").GetDouble(),geometry.GetProperty("start_angle").GetDouble(),geometry.GetProperty("end_angle").GetDouble());DrawingWorkplane.Local(plane,e.Center);var normal=DrawingWorkplane.Normal(plane);NativeSketchMembers385.Need(Math.Abs(DrawingWorkplane.Dot(normal,e.MajorAxis))<=1e-9&&Math.Abs(DrawingWorkplane.Dot(normal,e.MinorAxis))<=1e-9,"SKETCH_GEOMETRY_UNAVAILABLE","Native Ellipse axes do not lie in the observed sketch plane.");return new(id,"ellipse",DrawingWorkplane.Local(plane,Q(geometry.GetProperty("start"))),DrawingWorkplane.Local(plane,Q(geometry.GetProperty("end"))),DrawingWorkplane.Local(plane,Q(geometry.GetProperty("center"))),0,0,null,null,startTangent,endTangent,e);
 // Projects a 3D tangent onto the plane's X and Y axes by dot products. On an XY plane, (2,0,5)
 // becomes (2,0), and the out-of-plane part is dropped.
 Point2 Tangent(JsonElement vector){var v=Q(vector);return new(DrawingWorkplane.Dot(v,plane.XAxis),DrawingWorkplane.Dot(v,plane.YAxis));}}
/// <summary>
/// Knots are compared after normalizing both domains to [0,1]. The requested domain runs from
/// Knots[degree] to Knots[controlCount]; for example, degree 3 with 4 points and knots
/// 0,0,0,0,1,1,1,1 spans 1. Weights are compared as ratios to the first weight, and uniform
/// requested weights also match a non-rational result. Ellipse start angles may differ by whole
/// turns: a start of 2π against a requested 0 gives turns=1, which is accepted. The sweep must
/// match directly.
/// </summary>
public static bool Requested(NativeSketchPrimitive385 input,JsonElement geometry,SketchPlaneSpec plane,Action cancel){cancel();if(input.Kind=="spline"){if(geometry.GetProperty("kind").GetString()!="spline")return false;var actual=Curve("requested",geometry,plane,cancel).Spline!;var expected=input.Spline!;var span=actual.end_parameter-actual.start_parameter;var requestedSpan=expected.Knots[input.Points.Length]-expected.Knots[expected.Degree];var knots=span>0&&actual.knots.Length==expected.Knots.Length&&actual.knots.Zip(expected.Knots,(a,b)=>Close((a-actual.start_parameter)/span,(b-expected.Knots[expected.Degree])/requestedSpan)).All(v=>v);var weights=expected.Weights.Length==0||expected.Weights.All(w=>Close(w/expected.Weights[0],1));var actualWeights=expected.Weights.Length==0?actual.weights.Length==0||actual.weights.All(v=>Close(v/actual.weights[0],1)):(!actual.rational&&weights)||(actual.weights.Length==expected.Weights.Length&&actual.weights.Zip(expected.Weights,(a,b)=>Close(a/actual.weights[0],b/expected.Weights[0])).All(v=>v));var representation=actual.rational==(expected.Weights.Length==0?false:true)||weights;return actual.degree==expected.Degree&&actual.closed==expected.Closed&&representation&&actual.control_points.Length==input.Points.Length&&actual.control_points.Zip(input.Points,(a,b)=>Close(new Point3(a[0],a[1],a[2]),b)).All(v=>v)&&knots&&actualWeights;}if(geometry.GetProperty("kind").GetString()!="elliptical_arc")return false;var actualEllipse=Curve("requested",geometry,plane,cancel).Ellipse!;var u=Subtract(input.Points[1],input.Points[0]);var v=Subtract(input.Points[2],input.Points[0]);var majorLength=Norm(u);var minorLength=Norm(v);var turns=(actualEllipse.StartAngle-input.Ellipse!.StartAngle)/(Math.PI*2);return Close(actualEllipse.Center,input.Points[0])&&Close(actualEllipse.MajorAxis,new Point3(u.X/majorLength,u.Y/majorLength,u.Z/majorLength))&&Close(actualEllipse.MinorAxis,new Point3(v.X/minorLength,v.Y/minorLength,v.Z/minorLength))&&Close(actualEllipse.MajorRadius,majorLength)&&Close(actualEllipse.MinorRadius,minorLength)&&Close(turns,Math.Round(turns))&&Close(actualEllipse.EndAngle-actualEllipse.StartAngle,input.Ellipse.EndAngle-input.Ellipse.StartAngle);}
/// <summary>
/// Uses an absolute tolerance of 1e-7 near zero and a relative 1e-9 for large values. For a=1000
/// and b=1000.0000005 the limit is 1e-6, so the two count as close.
/// </summary>
static bool Close(double a,double b)=>Math.Abs(a-b)<=Math.Max(1e-7,1e-9*Math.Max(Math.Abs(a),Math.Abs(b)));
/// <summary>
/// Each coordinate is tested on its own tolerance.
/// </summary>
static bool Close(Point3 a,Point3 b)=>Close(a.X,b.X)&&Close(a.Y,b.Y)&&Close(a.Z,b.Z);
}

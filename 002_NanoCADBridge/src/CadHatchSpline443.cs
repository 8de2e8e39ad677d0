/*
 * Checks that a closed native Spline used as a hatch boundary can be copied into a plain NURBS
 * record, rebuilds that record as a 2D NURBS curve, and tests whether the curves stored in a hatch
 * loop trace the same closed path. Capture validates and copies the spline data. Same later
 * rebuilds the record through Native and compares the result against stored curves, such as those
 * StoredPolyline extracts, by overlap ranges and lengths. Detached makes a separate in-memory
 * Spline copy and proves that it matches the source. Loops and native calls are interleaved with
 * calls to the cancel action, and failures throw DomainException with a code.
 */
namespace NanoCADBridge;
using Teigha.Runtime;using Teigha.Geometry;using Teigha.DatabaseServices;using IoContracts=NanoCAD.Contracts;using static NanoCAD.Contracts.HatchBoundaryGeometry;
/// <summary>
/// Need throws a DomainException carrying the given code when the condition is false, and the
/// default code marks an unsupported boundary. Number returns its value only if it is finite.
/// </summary>
internal static class CadHatchSpline443{private const double Epsilon=2.22044604925031308E-16;private static void Need(bool ok,string message,string code="UNSUPPORTED_HATCH_BOUNDARY"){if(!ok)throw new IoContracts.DomainException(code,message);}private static double Number(double value){Need(double.IsFinite(value),"Native Spline definition contains a nonfinite value.","INVALID_GEOMETRY");return value;}
/// <summary>
/// Only an exact Spline type, not a subclass, is accepted, and it must be closed and have no
/// Fields. The hatch must have a +Z normal at zero elevation, because nothing is projected. The
/// tolerance starts at 1e-7 and becomes the record's Precision.
/// </summary>
internal static Definition Capture(Spline source,Hatch hatch,Action cancel){cancel();Need(source.GetType()==typeof(Spline)&&source.Closed&&!source.HasFields,"Use an actually closed native Spline without Fields as one outer/hole source.");Need(hatch.Normal.IsEqualTo(Vector3d.ZAxis,Tolerance.Global)&&Math.Abs(hatch.Elevation)<=Tolerance.Global.EqualPoint,"Spline Hatch sources currently require WCS XY/Z0; no projection is performed.","PLANAR_GEOMETRY_REQUIRED");NurbsData data=source.NurbsData;using Point3dCollection controls=data.GetControlPoints();DoubleCollection knots=data.GetKnots(),weights=data.GetWeights();var values=new List<IoContracts.Point2>();var knotValues=new List<double>();var weightValues=new List<double>();var budget=new ModelInventoryBudget(cancel);double tolerance=1e-7;
// The tolerance grows with coordinate size: a control at x = 1e9 gives 7.105427357601E-15 × 1e9 ≈
// 7.1e-6, which replaces 1e-7. Z must be zero within the global point tolerance, and each point is
// added to the budget.
for(int i=0;i<controls.Count;i++){cancel();var p=controls[i];Number(p.X);Number(p.Y);Number(p.Z);tolerance=Math.Max(tolerance,7.105427357601E-15*Math.Max(Math.Abs(p.X),Math.Abs(p.Y)));Need(Math.Abs(p.Z)<=Tolerance.Global.EqualPoint,"Every native Spline control must lie in WCS XY/Z0; no projection is performed.","PLANAR_GEOMETRY_REQUIRED");var value=new IoContracts.Point2(p.X,p.Y);budget.Add(value);values.Add(value);}
for(int i=0;i<knots.Count;i++){cancel();double k=Number(knots[i]);budget.Add(k);knotValues.Add(k);}
for(int i=0;i<weights.Count;i++){cancel();double w=Number(weights[i]);budget.Add(w);weightValues.Add(w);}
double start=Number(source.StartParam),end=Number(source.EndParam);
// The curve needs degree ≥ 1, more controls than its degree, at least two knots in non-decreasing
// order, and an end after its start. A rational curve needs one weight per control; a non-rational
// one may have no weights or one per control.
Need(data.Degree>0&&values.Count>data.Degree&&knotValues.Count>1&&end>start&&knotValues.Zip(knotValues.Skip(1),(a,b)=>a<=b).All(ok=>ok)&&(!data.Rational?weights.Count==0||weights.Count==controls.Count:weights.Count==controls.Count),"Closed Spline needs its complete finite native NURBS definition; no refit is performed.","INVALID_GEOMETRY");
var definition=new Definition(data.Degree,data.Rational,data.Periodic,values.ToArray(),knotValues.ToArray(),weightValues.ToArray(),start,end,Number(data.KnotTolerance),tolerance);
// The finished record is also added to the budget before it is returned.
budget.Add(definition);return definition;}
/// <summary>
/// Rebuilds a NurbCurve2d from a Definition, using its stored knot tolerance for the knot
/// collection.
/// </summary>
private static NurbCurve2d Native(Definition definition,Action cancel){using var knots=new KnotCollection();knots.Tolerance=definition.KnotTolerance;foreach(double value in definition.Knots){cancel();knots.Add(value);}
// Weights go to the constructor only when the curve is rational.
using var controls=new Point2dCollection(definition.Controls.Select(p=>new Point2d(p.X,p.Y)).ToArray());var weights=new DoubleCollection(definition.Weights);var curve=definition.Rational?new NurbCurve2d(definition.Degree,knots,controls,weights,definition.Periodic):new NurbCurve2d(definition.Degree,knots,controls,definition.Periodic);
// The curve is trimmed to the captured start..end range and must be closed within Precision. On
// any failure it is disposed; otherwise the caller owns it.
try{using var interval=new Interval(definition.Start,definition.End,definition.KnotTolerance);curve.SetInterval(interval);cancel();Need(curve.IsClosed(new Tolerance(Tolerance.Global.EqualVector,definition.Precision)),"Observed native Spline definition did not yield the same closed verification curve.","NATIVE_HATCH_ASSOCIATION_MISMATCH");return curve;}catch{curve.Dispose();throw;}}
/// <summary>
/// verified is a read of the source taken before copying, and the new Spline is built from the same
/// NURBS data.
/// </summary>
internal static Spline Detached(Spline source,Action cancel){cancel();var verified=CadSplineReader.ReadReported(source,cancel);NurbsData data=source.NurbsData;using var points=data.GetControlPoints();var knots=data.GetKnots();var weights=data.GetWeights();var spline=new Spline(data.Degree,data.Rational,data.Closed,data.Periodic,points,knots,weights,data.ControlPointTolerance,data.KnotTolerance);
// The copy must belong to no database, auto-delete, and hold a nonzero native pointer distinct
// from the source's. If any of these fails, finalization is suppressed and the copy is not
// disposed, so a possibly shared native object is never released.
if(spline.GetType()!=typeof(Spline)||!spline.ObjectId.IsNull||!spline.OwnerId.IsNull||spline.Database!=null||!spline.AutoDelete||spline.UnmanagedObject==IntPtr.Zero||spline.UnmanagedObject==source.UnmanagedObject){GC.SuppressFinalize(spline);throw new IoContracts.DomainException("UNSAFE_NATIVE_CLONE","Temporary Spline topology copy did not prove independent detached ownership; an unsafe alias was not adopted, disposed or finalized.");}
// Two checks follow. A fresh read of the source must still equal the first read. The copy's
// degree, flags, controls, knots, weights and parameter range must equal the source's. The copy is
// disposed if either check fails.
try{cancel();Need(IoContracts.BlockMoveGeometry.SameProperties(IoContracts.Wire.Element(verified),IoContracts.Wire.Element(CadSplineReader.ReadReported(source,cancel))),"Native Spline topology preparation changed the retained source definition.","NATIVE_HATCH_SOURCE_CHANGED");var prepared=CadSplineReader.ReadReported(spline,cancel);Need(prepared.degree==verified.degree&&prepared.rational==verified.rational&&prepared.periodic==verified.periodic&&prepared.closed==verified.closed&&prepared.native_inspection.entity_definition.closed==verified.native_inspection.entity_definition.closed&&IoContracts.BlockMoveGeometry.SameProperties(IoContracts.Wire.Element(prepared.control_points),IoContracts.Wire.Element(verified.control_points))&&IoContracts.BlockMoveGeometry.SameProperties(IoContracts.Wire.Element(prepared.knots),IoContracts.Wire.Element(verified.knots))&&IoContracts.BlockMoveGeometry.SameProperties(IoContracts.Wire.Element(prepared.weights),IoContracts.Wire.Element(verified.weights))&&prepared.start_parameter==verified.start_parameter&&prepared.end_parameter==verified.end_parameter,"Temporary Spline Region input changed the observed native NURBS geometry.","NATIVE_HATCH_TOPOLOGY_MISMATCH");return spline;}catch{spline.Dispose();throw;}}
/// <summary>
/// Measures the curve between two parameters and rejects NaN, infinite or negative lengths.
/// </summary>
private static double Length(Curve2d curve,double start,double end,Tolerance tolerance,Action cancel){cancel();double value=curve.GetLength(start,end,tolerance);cancel();Need(double.IsFinite(value)&&value>=0,"Native curve relation returned an invalid physical length.","NATIVE_HATCH_ASSOCIATION_MISMATCH");return value;}
/// <summary>
/// Adds up the lengths of parameter gaps left uncovered by the spans and returns false once the
/// total exceeds precision. With no gaps it returns true.
/// </summary>
private static bool Covered(Curve2d curve,Interval domain,List<ParameterSpan443> spans,double precision,Tolerance tolerance,Action cancel){double sum=0;foreach(var gap in Uncovered443(domain.LowerBound,domain.UpperBound,spans,cancel)){sum+=Length(curve,gap.Start,gap.End,tolerance,cancel);if(sum>precision)return false;}return true;}
/// <summary>
/// No stored curves means no match. The fast path accepts a single stored curve that equals the
/// rebuilt one within tolerance, has a bounded interval, and has a length within Precision of the
/// path length.
/// </summary>
internal static bool Same(Definition definition,Curve2d[]stored,Action cancel){if(stored.Length==0)return false;using var observed=Native(definition,cancel);using var domain=observed.GetInterval();Tolerance tolerance=new Tolerance(Tolerance.Global.EqualVector,definition.Precision);double pathLength=Length(observed,domain.LowerBound,domain.UpperBound,tolerance,cancel);Need(pathLength>definition.Precision,"Closed Spline boundary has no positive physical extent.","INVALID_GEOMETRY");if(stored.Length==1&&observed.IsEqualTo(stored[0],tolerance)){using var storedInterval=stored[0].GetInterval();if(storedInterval.IsBounded&&Math.Abs(Length(stored[0],storedInterval.LowerBound,storedInterval.UpperBound,tolerance,cancel)-pathLength)<=definition.Precision)return true;}
// Each loop needs a bounded, finite, increasing interval; otherwise the result is false. Each
// overlap gives two ranges: the first on the rebuilt curve and the second on the loop. Range
// objects are disposed once each, even when the array repeats the same object.
var observedSpans=new List<ParameterSpan443>();double storedTotal=0;var budget=new ModelInventoryBudget(cancel);foreach(var loop in stored){cancel();using var interval=loop.GetInterval();if(!interval.IsBounded||!double.IsFinite(interval.LowerBound)||!double.IsFinite(interval.UpperBound)||interval.UpperBound<=interval.LowerBound)return false;var storedSpans=new List<ParameterSpan443>();using var intersections=new CurveCurveIntersector2d(observed,loop,domain,interval,tolerance);cancel();int count=intersections.OverlapCount;Need(count>=0,"Native NURBS overlap inventory is invalid.","NATIVE_HATCH_ASSOCIATION_MISMATCH");for(int index=0;index<count;index++){cancel();Interval[]ranges=null;try{ranges=intersections.GetOverlapRanges(index);cancel();Need(ranges is not null&&ranges.Length==2&&ranges.All(value=>value!=null&&value.IsBounded),"Native NURBS overlap must have two finite parameter ranges.","NATIVE_HATCH_ASSOCIATION_MISMATCH");var first=new ParameterSpan443(ranges[0].LowerBound,ranges[0].UpperBound);var second=new ParameterSpan443(ranges[1].LowerBound,ranges[1].UpperBound);budget.Add(first);budget.Add(second);observedSpans.Add(first);storedSpans.Add(second);}finally{if(ranges is not null)foreach(Interval value in ranges.Distinct(ReferenceEqualityComparer.Instance))value?.Dispose();}}
// Each loop must be covered by its own overlaps, with at most Precision of uncovered length.
if(!Covered(loop,interval,storedSpans,definition.Precision,tolerance,cancel))return false;storedTotal+=Length(loop,interval.LowerBound,interval.UpperBound,tolerance,cancel);}
// The rebuilt curve must then be covered by the overlaps from all loops together. The total
// lengths must also agree within Precision plus a relative term; lengths near 1000 allow about
// Precision + 7.1e-12.
return Covered(observed,domain,observedSpans,definition.Precision,tolerance,cancel)&&Math.Abs(storedTotal-pathLength)<=definition.Precision+7.105427357601E-15*Math.Max(storedTotal,pathLength);}
/// <summary>
/// Converts a polyline hatch loop into line and arc segments. A last vertex that repeats the first
/// within point tolerance and has zero bulge is dropped, because Closed = true already adds the
/// closing segment; for example, 5 vertices whose 5th equals the 1st give 4 segments. Segment types
/// other than 0 (line) and 1 (arc) are rejected, and on failure any extracted segments are
/// disposed.
/// </summary>
internal static Curve2d[]StoredPolyline(HatchLoop loop,Action cancel){using var polyline=new Polyline();var vertices=loop.Polyline.Cast<BulgeVertex>().ToArray();int count=vertices.Length;if(count>1&&vertices[0].Vertex.GetDistanceTo(vertices[^1].Vertex)<=Tolerance.Global.EqualPoint&&vertices[^1].Bulge==default)--count;for(int index=0;index<count;index++){cancel();polyline.AddVertexAt(index,vertices[index].Vertex,vertices[index].Bulge,0,0);}polyline.Closed=true;var result=new List<Curve2d>();try{for(int index=0;index<count;index++){cancel();int type=(int)polyline.GetSegmentType(index);Need(type is 0 or 1,"Native stored loop contains an empty or unsupported segment.","NATIVE_HATCH_ASSOCIATION_MISMATCH");result.Add(type==0?polyline.GetLineSegment2dAt(index):polyline.GetArcSegment2dAt(index));}return result.ToArray();}catch{foreach(var curve in result)curve.Dispose();throw;}}internal sealed record Definition(int Degree,bool Rational,bool Periodic,IoContracts.Point2[]Controls,double[]Knots,double[]Weights,double Start,double End,double KnotTolerance,double Precision);}

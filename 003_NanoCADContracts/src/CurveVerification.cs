/*
 * Holds checks on curve geometry. CurvedEditScope throws DomainException unless an ellipse or
 * spline fits the flat WCS edit scope. CurveDistanceVerification throws unless native
 * closest-point results agree with their reported distance. CurvedProfileBoundary445 returns
 * whether two sketch curves trace the same finite curve, in either direction, and calls an
 * optional cancel callback at each loop step. CurveEditGeometry carries edit geometry, and its
 * optional fields are left out of JSON when unset.
 */
namespace NanoCAD.Contracts;
using System;using System.Globalization;using System.Linq;using System.Text.Json.Serialization;
/// <summary>
/// Checks run after EllipseVerification. The plane test uses exact comparisons with no tolerance,
/// so a normal of (0,0,1) passes and (1e-12,0,1) fails.
/// </summary>
public static class CurvedEditScope{public static void Require(EllipseGeometry ellipse){EllipseVerification.Verify(ellipse);if(ellipse.center[2]!=0||ellipse.major_axis[2]!=0||ellipse.minor_axis[2]!=0||ellipse.normal[0]!=0||ellipse.normal[1]!=0||ellipse.normal[2]<=0)throw new DomainException("OUT_OF_SCOPE","Ellipse edits require WCS XY/Z=0 and normal+Z; no projection is performed.");if(ellipse.major_radius<1e-9||ellipse.minor_radius<1e-9)throw new DomainException("INVALID_GEOMETRY","Edited ellipse radii must remain at least1e-9 drawing units.");}
 /// <summary>
 /// The closed-spline test compares the first and last control points element by element with exact
 /// equality.
 /// </summary>
 public static void Require(SplineGeometry spline){SplineVerification.Verify(spline);if(spline.closed&&!spline.control_points[0].SequenceEqual(spline.control_points[^1]))throw new DomainException("UNSUPPORTED_SPLINE","Closed spline edits require exactly repeated first/last controls in the verified clamped representation.");if(!SplineVerification.LiesInWcsXy(spline))throw new DomainException("OUT_OF_SCOPE","Spline edits require every control point in WCS XY/Z=0; no projection is performed.");}
}
/// <summary>Pure cross-backend oracle for exported closest points on finite curve families.</summary>
public static class CurveDistanceVerification{
 /// <summary>
 /// Absolute bound in drawing units, used both for distance agreement and for each point's match to
 /// its on-curve counterpart.
 /// </summary>
 public const double AbsoluteTolerance=1e-7;
 static void Point(double[]value){if(value.Length!=3||value.Any(x=>!double.IsFinite(x)))throw Invalid();}
 static DomainException Invalid()=>new("NATIVE_DISTANCE_MISMATCH","Native closest points are non-finite, inconsistent with the reported distance, or outside the finite source curves.");
 /// <summary>
 /// The finiteness check catches squared differences that overflow, such as coordinates near 1e200,
 /// which give an infinite distance.
 /// </summary>
 public static double Distance(double[]first,double[]second){Point(first);Point(second);double d=Math.Sqrt(first.Zip(second,(a,b)=>(a-b)*(a-b)).Sum());if(!double.IsFinite(d))throw Invalid();return d;}
 /// <summary>
 /// Returns the recomputed distance rather than the reported one. For example, points 2.00000005
 /// apart with a reported 2 pass, while a reported 2.000001 throws.
 /// </summary>
 public static double Verify(double[]first,double[]second,double reportedDistance,double[]firstOnFiniteCurve,double[]secondOnFiniteCurve){double actual=Distance(first,second);if(!double.IsFinite(reportedDistance)||reportedDistance<0||Math.Abs(actual-reportedDistance)>AbsoluteTolerance||Distance(first,firstOnFiniteCurve)>AbsoluteTolerance||Distance(second,secondOnFiniteCurve)>AbsoluteTolerance)throw Invalid();return actual;}
}

/// <summary>Strict finite-curve identity oracle for canonical boundary circuits.</summary>
public static class CurvedProfileBoundary445{
 static bool Near(double a,double b)=>DrawingProfileGeometry.Near(a,b);static bool Point(double[]a,double[]b)=>a.Length==3&&b.Length==3&&a.Zip(b).All(pair=>Near(pair.First,pair.Second));static bool Point(Point3 a,Point3 b)=>Near(a.X,b.X)&&Near(a.Y,b.Y)&&Near(a.Z,b.Z);static double Dot(Point3 a,Point3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
 /// <summary>
 /// C# % keeps the dividend's sign, so Norm adds 2π to negative remainders. Angle takes the shorter
 /// way round, so 0.1 and 2π+0.1 compare equal.
 /// </summary>
 static double Norm(double angle){angle%=Math.PI*2;return angle<0?angle+Math.PI*2:angle;}static bool Angle(double a,double b)=>Math.Min(Norm(a-b),Norm(b-a))<=1e-8;
 /// <summary>
 /// Any kind other than spline or ellipse, or missing geometry, gives false.
 /// </summary>
 public static bool Same(SketchConstraintCurve a,SketchConstraintCurve b,Action cancel=null){cancel?.Invoke();if(a.Kind!=b.Kind)return false;return a.Kind=="spline"?a.Spline!=null&&b.Spline!=null&&Spline(a.Spline,b.Spline,cancel):a.Kind=="ellipse"&&a.Ellipse!=null&&b.Ellipse!=null&&Ellipse(a.Ellipse,b.Ellipse);}
 static bool Spline(CurveSplineGeometry445 a,CurveSplineGeometry445 b,Action cancel){
  // Empty weights mean every weight is 1.
  double Weight(CurveSplineGeometry445 value,int index)=>value.weights.Length==0?1:value.weights[index];
  if(a.degree!=b.degree||a.periodic!=b.periodic||a.closed!=b.closed||a.control_points.Length!=b.control_points.Length||a.knots.Length!=b.knots.Length)return false;
  int count=a.control_points.Length;if(count==0||a.knots.Length==0)return false;double spanA=a.end_parameter-a.start_parameter,spanB=b.end_parameter-b.start_parameter;
  bool Weights(CurveSplineGeometry445 value)=>value.weights.Length==0||(value.weights.Length==count&&value.weights.All(w=>double.IsFinite(w)&&w>0));
  // Weights are divided by the first weight (b's last when reversed), so uniformly scaled weights
  // match: 1,2,1 matches 2,4,2.
  bool Match(bool reverse){double reference=Weight(a,0),other=Weight(b,reverse?count-1:0);
   for(int i=0;i<count;i++){cancel?.Invoke();int j=reverse?count-1-i:i;if(!Point(a.control_points[i],b.control_points[j])||!Near(Weight(a,i)/reference,Weight(b,j)/other))return false;}
   // Knots are mapped onto [0,1] through each parameter span. When reversed, b's knots are read
   // from the end and measured back from end_parameter.
   for(int i=0;i<a.knots.Length;i++){cancel?.Invoke();double u=(a.knots[i]-a.start_parameter)/spanA;double v=reverse?(b.end_parameter-b.knots[^(i+1)])/spanB:(b.knots[i]-b.start_parameter)/spanB;if(!Near(u,v))return false;}
   return true;}
  return double.IsFinite(spanA)&&double.IsFinite(spanB)&&spanA>0&&spanB>0&&Weights(a)&&Weights(b)&&(Match(false)||Match(true));}
 /// <summary>
 /// mm, mn, nm and nn hold a's axes projected onto b's.
 /// </summary>
 static bool Ellipse(NativeSketchEllipseGeometry445 a,NativeSketchEllipseGeometry445 b){if(!Point(a.Center,b.Center)||!Near(a.MajorRadius,b.MajorRadius)||!Near(a.MinorRadius,b.MinorRadius))return false;double mm=Dot(a.MajorAxis,b.MajorAxis),mn=Dot(a.MajorAxis,b.MinorAxis),nm=Dot(a.MinorAxis,b.MajorAxis),nn=Dot(a.MinorAxis,b.MinorAxis);
  if(!Near(mm*mm+nm*nm,1)||!Near(mn*mn+nn*nn,1)||!Near(mm*mn+nm*nn,0))return false;
  // A non-circular ellipse needs parallel major and minor axes. When the radii are equal, any
  // in-plane rotation is allowed.
  if(!Near(a.MajorRadius,a.MinorRadius)&&(!Near(Math.Abs(mm),1)||!Near(Math.Abs(nn),1)||!Near(mn,0)||!Near(nm,0)))return false;
  // A determinant of −1 means mirrored traversal. A full 2π sweep is closed, so start angles do
  // not matter.
  double determinant=mm*nn-mn*nm;if(!Near(Math.Abs(determinant),1))return false;double sourceSweep=a.EndAngle-a.StartAngle,targetSweep=b.EndAngle-b.StartAngle;if(!Near(sourceSweep,targetSweep)||sourceSweep<=0)return false;if(Near(sourceSweep,Math.PI*2))return true;
  // When mirrored, b's end angle lines up with a's start.
  double unitStart=Math.Atan2(nm,mm);double relative=determinant>0?b.StartAngle:b.EndAngle;return Angle(a.StartAngle,unitStart+determinant*relative);}
}
public sealed record CurveEditGeometry(string Type,Point2 Start,Point2 End,Point2 Center,double Radius,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]double StartAngle=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]double SweepAngle=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]EllipseSpec? Ellipse=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]SplineSpec? Spline=null);

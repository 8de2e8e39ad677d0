/*
 * Checks spline geometry records against the shapes the rest of the code supports. Verify first
 * applies CheckScope's limits, then tests array lengths, finiteness within ±1e9, knot order, the
 * parameter domain against the knots, and the weights. It also requires clamped ends to land on
 * the first and last control points, and finishes with a serialized-size check.
 * LengthFromDistances turns two distance readings into a positive length. RequirePairScope decides
 * which closed or periodic splines may enter paired analysis.
 */
namespace NanoCAD.Contracts;
public sealed record SplineGeometry(int degree, bool rational, bool periodic, bool closed, bool planar, bool has_fit_data, double[][] control_points, double[] knots, double[] weights, double control_point_tolerance, double knot_tolerance, double start_parameter, double end_parameter, double[] start_point, double[] end_point);
public static class SplineVerification
{
 static DomainException Invalid()=>new("NATIVE_SPLINE_MISMATCH","Native spline controls, knots, weights, domain or endpoints are inconsistent or outside finite bounds.",false);
 /// <summary>
 /// Also rejects finite values whose magnitude exceeds 1e9, so very large coordinates, knots or
 /// weights fail too.
 /// </summary>
 static bool Finite(double x)=>double.IsFinite(x)&&Math.Abs(x)<=1e9;
 static bool Point(double[] p)=>p.Length==3&&p.All(Finite);
 /// <summary>
 /// Uses a fixed absolute tolerance of 1e-7, independent of the record's own tolerance fields.
 /// </summary>
 static bool Near(double a,double b)=>Math.Abs(a-b)<=1e-7;
 /// <summary>
 /// Zip stops at the shorter array, so only the common prefix is compared; callers pass points
 /// already checked to have length 3.
 /// </summary>
 static bool Same(double[] a,double[] b)=>a.Zip(b,Near).All(x=>x);
 public static void CheckScope(int degree,int count,bool fit,bool periodic,bool closed=false)
 {
  // Example: degree 3 needs at least 4 controls; a periodic spline is accepted here only when
  // closed is also set.
  if(degree<1||degree>5||count<degree+1||fit||periodic&&!closed)
   throw new DomainException("UNSUPPORTED_SPLINE","Spline detail supports degree1–5, complete finite controls, no fit data; closed curves require a clamped representation and matching endpoints.",false);
 }
 public static void Verify(SplineGeometry s){int n=s.control_points.Length;CheckScope(s.degree,n,s.has_fit_data,s.periodic,s.closed);
  // The knot count must be n+degree+1, so 4 controls at degree 3 need 8 knots. The domain must
  // match knots[degree] and knots[n] within 1e-7.
  if(s.knots.Length!=n+s.degree+1||!s.control_points.All(Point)||!s.knots.All(Finite)||!Point(s.start_point)||!Point(s.end_point)||!Finite(s.start_parameter)||!Finite(s.end_parameter)||s.end_parameter<=s.start_parameter||!Near(s.start_parameter,s.knots[s.degree])||!Near(s.end_parameter,s.knots[n])||!Finite(s.control_point_tolerance)||s.control_point_tolerance<0||!Finite(s.knot_tolerance)||s.knot_tolerance<0)throw Invalid();
  for(int j=1;j<s.knots.Length;j++)if(s.knots[j]<s.knots[j-1])throw Invalid();
  // A rational spline needs one weight per control. A non-rational one may carry none or n
  // weights, and the next check forces those to exactly 1.
  if(s.rational?s.weights.Length!=n:s.weights.Length!=0&&s.weights.Length!=n)throw Invalid();
  if(s.weights.Any(w=>!Finite(w)||w<=0||(!s.rational&&w!=1)))throw Invalid();
  // Standard clamped B-splines evaluate the first control at the first knot; start_point may be a user fit vertex.
  if(s.knots.Take(s.degree+1).All(k=>k==s.start_parameter)&&!Same(s.start_point,s.control_points[0]))throw Invalid();
  // This mirrors the start check: when every knot from index n onward equals end_parameter, the
  // end point must match the last control.
  if(s.knots.Skip(n).All(k=>k==s.end_parameter)&&!Same(s.end_point,s.control_points[^1]))throw Invalid();
  // A closed spline must be clamped at both ends with equal start and end points, so by the checks
  // above its first and last controls coincide as well.
  if(s.closed&&(!Same(s.start_point,s.end_point)||!s.knots.Take(s.degree+1).All(k=>k==s.start_parameter)||!s.knots.Skip(n).All(k=>k==s.end_parameter)))throw Invalid();
  SerializedCapacity357.Check(s,8388608L);
 }
 /// <summary>Successive distance measurements must be finite, start at a non-negative distance and span a positive length.</summary>
 public static double LengthFromDistances(double first,double last)
 {
  double length=last-first;
  // Example: first 2 and last 7 give 5; first -1, or last equal to first, throws.
  if(!double.IsFinite(first)||!double.IsFinite(last)||!double.IsFinite(length)||first<0||length<=0)throw Invalid();
  return length;
 }
 public static void RequirePairScope(SplineGeometry spline,string mode="distance")
 {
  // For a closed spline, intersections and relations modes pass. Distance passes only if
  // LinearSplineMetrics.TryCalculate returns a value, and any other mode throws.
  if(spline.closed){if((mode!="intersections"&&mode!="relations")&&(mode!="distance"||LinearSplineMetrics.TryCalculate(spline)is null))throw new DomainException("UNSUPPORTED_SPLINE","Closed spline distance requires exact clamped degree1 segments; smooth closed distance remains excluded.",false);
    // Every closed spline that passes must also have Z exactly 0, and the early return skips the
    // periodic test.
    if(!LiesInWcsXy(spline))throw new DomainException("PLANAR_GEOMETRY_REQUIRED","Closed spline paired analysis requires every control point in WCS XY/Z=0.",false);return;}
  if(spline.periodic)throw new DomainException("UNSUPPORTED_SPLINE","Open periodic spline paired analysis is not supported.",false);
 }
 /// <summary>
 /// Exact comparison with 0, with no tolerance applied.
 /// </summary>
 public static bool LiesInWcsXy(SplineGeometry spline)=>spline.control_points.All(p=>p[2]==0);
}

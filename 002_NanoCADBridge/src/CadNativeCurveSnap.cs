/*
 * Resolves points and line endpoints from snaps on existing native curves in the drawing database,
 * then builds and checks a Line from the result. ResolvePoint and ResolveLine pass each snap to
 * Resolve. Resolve reads the source curve through Read, which checks its type, database, owner and
 * shape token. It then takes the start, end, half-length, center, nearest or intersection point.
 * The cancel delegate is called before and after each native query. ResolveLine requires distinct
 * endpoints, CreateLine turns the resolved spec into a Line, and VerifyLine confirms the created
 * Line kept both endpoints within the global point tolerance.
 */
using System;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
namespace NanoCADBridge{internal static class CadNativeCurveSnap{internal static PointSpec408 ResolvePoint(PointFromNativeSnapSpec spec,Database db,Transaction tr,ObjectId owner,Action cancel){Point3d p=Resolve(spec.PositionSnap,db,tr,owner,cancel);return new PointSpec408(new Point3(p.X,p.Y,p.Z),spec.LayerName);}internal static ResolvedNativeSnapLineSpec ResolveLine(LineFromNativeSnapSpec spec,Database db,Transaction tr,ObjectId owner,Action cancel){var start=Point(spec.Start,spec.StartSnap,db,tr,owner,cancel);var end=Point(spec.End,spec.EndSnap,db,tr,owner,cancel);if(!(start.DistanceTo(end)>Tolerance.Global.EqualPoint))throw new DomainException("INVALID_GEOMETRY","The resolved native Line endpoints must differ.");return new ResolvedNativeSnapLineSpec(new Point3(start.X,start.Y,start.Z),new Point3(end.X,end.Y,end.Z),spec.LayerName);}internal static Line CreateLine(ResolvedNativeSnapLineSpec spec)=>new Line(new Point3d(spec.Start.X,spec.Start.Y,spec.Start.Z),new Point3d(spec.End.X,spec.End.Y,spec.End.Z));internal static void VerifyLine(Line line,ResolvedNativeSnapLineSpec spec){if(!(line.StartPoint.DistanceTo(new Point3d(spec.Start.X,spec.Start.Y,spec.Start.Z))<=Tolerance.Global.EqualPoint)||!(line.EndPoint.DistanceTo(new Point3d(spec.End.X,spec.End.Y,spec.End.Z))<=Tolerance.Global.EqualPoint))throw new DomainException("NATIVE_CURVE_SNAP_MISMATCH","The created Line does not retain its resolved WCS endpoints.");}
/// <summary>
/// The nearest and intersection snaps dereference Tolerance with the null-forgiving operator, so
/// both need a pick tolerance. An intersection snap reads its second curve with its own handle and
/// expected token, so both sources pass the same checks. A point that is not finite in all three
/// coordinates is rejected whichever snap produced it.
/// </summary>
internal static Point3d Resolve(NativeCurveSnap snap,Database db,Transaction tr,ObjectId owner,Action cancel){var curve=Read(snap.Handle,snap.ExpectedCurveToken,db,tr,owner,cancel);cancel();Point3d p=snap.Snap switch{"start"=>curve.StartPoint,"end"=>curve.EndPoint,"mid"=>Midpoint(curve,cancel),"center"=>curve is Arc a?a.Center:curve is Circle c?c.Center:curve is Ellipse e?e.Center:throw new DomainException("UNSUPPORTED_CURVE_SNAP","Center snap requires a native Arc, Circle or Ellipse."),"nearest"=>Nearest(curve,Pick(snap),snap.Tolerance!.Value,cancel),"intersection"=>Intersection(curve,Read(snap.OtherHandle,snap.OtherExpectedCurveToken,db,tr,owner,cancel),Pick(snap),snap.Tolerance!.Value,cancel),_=>throw new DomainException("INVALID_ARGUMENT","Unknown native curve snap.")};cancel();if(!Finite(p))throw new DomainException("INVALID_GEOMETRY","Native curve snap did not resolve to a finite WCS point.");return p;}
/// <summary>
/// The exact runtime type must be one of the six listed, so subclasses of them are rejected. The
/// curve must belong to this database and to the requested owner. Its current shape token must
/// equal the expected token, so a curve edited after the caller read it fails with
/// GEOMETRY_CHANGED.
/// </summary>
static Curve Read(string handle,string token,Database db,Transaction tr,ObjectId owner,Action cancel){cancel();var id=CadStructureWriter.Find(db,handle);if(tr.GetObject(id,OpenMode.ForRead)is not Curve c||c.GetType()!=typeof(Line)&&c.GetType()!=typeof(Arc)&&c.GetType()!=typeof(Circle)&&c.GetType()!=typeof(Polyline)&&c.GetType()!=typeof(Ellipse)&&c.GetType()!=typeof(Spline))throw new DomainException("UNSUPPORTED_CURVE_SNAP","Use a native Line, Arc, Circle, Polyline, Ellipse or Spline for curve snaps.");if(c.Database!=db||c.OwnerId!=owner)throw new DomainException("OUT_OF_SCOPE","The snap source must belong to the requested active drawing space.");if(NativeCurveRead342.Token(CadNativeCurveInspection342.Shape(c,cancel),cancel)!=token)throw new DomainException("GEOMETRY_CHANGED","The snap source differs from its expected native curve token; read its current shape.");return c;}
static Point3d Pick(NativeCurveSnap snap)=>new(snap.ReferencePointWcs.X,snap.ReferencePointWcs.Y,snap.ReferencePointWcs.Z);
static bool Finite(Point3d point)=>double.IsFinite(point.X)&&double.IsFinite(point.Y)&&double.IsFinite(point.Z);
/// <summary>
/// The point is placed by arc length, not by parameter. For example, start distance 0 and end
/// distance 10 give the point at distance 5. Halving each distance before adding keeps the sum from
/// overflowing for very large finite lengths. Requiring end &gt; start rejects zero-length and
/// reversed lengths.
/// </summary>
static Point3d Midpoint(Curve curve,Action cancel){var start=curve.GetDistanceAtParameter(curve.StartParam);cancel();var end=curve.GetDistanceAtParameter(curve.EndParam);if(!double.IsFinite(start)||!double.IsFinite(end)||end<=start)throw new DomainException("CURVE_SNAP_UNAVAILABLE","A finite increasing native curve length is required for its half-length point.");cancel();return curve.GetPointAtDist(start/2+end/2);}
/// <summary>
/// Passing false means the curve is not extended, so the point lies on the curve itself. With
/// tolerance 0.5, a closest point 0.3 from the reference is accepted, while one 0.7 away throws
/// NO_CURVE_SNAP.
/// </summary>
static Point3d Nearest(Curve curve,Point3d reference,double tolerance,Action cancel){var point=curve.GetClosestPointTo(reference,false);cancel();if(!Finite(point)||!(point.DistanceTo(reference)<=tolerance))throw new DomainException("NO_CURVE_SNAP","The finite native closest point is outside the requested pick tolerance.");return point;}
/// <summary>
/// Intersections outside the pick tolerance are skipped. Each remaining candidate must lie on both
/// curves within EqualPoint, or the call throws. Candidates within EqualPoint of the first accepted
/// one count as the same point. A second distinct candidate makes the snap ambiguous, and when none
/// remain the call throws NO_CURVE_SNAP.
/// </summary>
static Point3d Intersection(Curve first,Curve second,Point3d reference,double tolerance,Action cancel){using var points=new Point3dCollection();cancel();first.IntersectWith(second,Intersect.OnBothOperands,points,System.IntPtr.Zero,System.IntPtr.Zero);Point3d? best=null;double equal=Tolerance.Global.EqualPoint;for(int index=0;index<points.Count;++index){cancel();var point=points[index];if(!Finite(point)||!(point.DistanceTo(reference)<=tolerance))continue;if(!(point.DistanceTo(first.GetClosestPointTo(point,false))<=equal)||!(point.DistanceTo(second.GetClosestPointTo(point,false))<=equal))throw new DomainException("CURVE_SNAP_UNAVAILABLE","Native intersection is outside a finite source locus.");if(best is not null&&point.DistanceTo(best.Value)>equal)throw new DomainException("AMBIGUOUS_CURVE_SNAP","More than one finite intersection lies within pick tolerance.");best ??= point;}return best??throw new DomainException("NO_CURVE_SNAP","No finite native intersection lies within pick tolerance.");}
/// <summary>
/// Without a snap, the literal 2D point is used as given, with Z set to 0.
/// </summary>
static Point3d Point(Point2 literal,NativeCurveSnap? snap,Database db,Transaction tr,ObjectId owner,Action cancel)=>snap is null?new Point3d(literal.X,literal.Y,0):Resolve(snap,db,tr,owner,cancel);}}

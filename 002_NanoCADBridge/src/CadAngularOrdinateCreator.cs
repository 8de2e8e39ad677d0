/*
 * Builds native angular or ordinate dimensions from request specs on the WCS XY plane. Verify then
 * checks that the created object kept the requested points, axis, style, text and measurement, and
 * throws NATIVE_DIMENSION_MISMATCH otherwise.
 */
#nullable enable
namespace NanoCADBridge;
using System; using NanoCAD.Contracts; using Teigha.DatabaseServices; using Teigha.Geometry;
internal static class CadAngularOrdinateCreator {
 /// <summary>
 /// Lifts a 2D spec point onto z=0; Verify later requires every native z to remain 0.
 /// </summary>
 private static Point3d P(Point2 p)=>new(p.X,p.Y,0);
 /// <summary>
 /// angular_3point uses the center and both ends, and any other angular kind uses the two lines. A
 /// spec that is not angular is cast to an ordinate spec.
 /// </summary>
 internal static Dimension Create(EntitySpec spec,ObjectId style)=>spec is AngularDimensionSpec a?(a.Kind=="angular_3point"?(Dimension)new Point3AngularDimension(P(a.Center),P(a.FirstEnd),P(a.SecondEnd),P(a.ArcPoint),a.TextOverride,style):new LineAngularDimension2(P(a.FirstStart),P(a.FirstEnd),P(a.SecondStart),P(a.SecondEnd),P(a.ArcPoint),a.TextOverride,style)):
   CreateOrdinate((OrdinateDimensionSpec)spec,style);
 /// <summary>
 /// Origin and both points are set again after construction; if a setter throws, the new native
 /// object is disposed before the exception is rethrown.
 /// </summary>
 private static Dimension CreateOrdinate(OrdinateDimensionSpec o,ObjectId style){var d=new OrdinateDimension(o.UsingXAxis,P(o.DefiningPoint),P(o.LeaderEndPoint),o.TextOverride,style);try{d.Origin=P(o.Origin);d.DefiningPoint=P(o.DefiningPoint);d.LeaderEndPoint=P(o.LeaderEndPoint);return d;}catch{d.Dispose();throw;}}
 /// <summary>
 /// Default tolerance is 1e-7. A non-finite actual value is reported as null in the error details.
 /// </summary>
 private static void Number(string name,double actual,double expected,double tolerance=1e-7){if(!double.IsFinite(actual)||Math.Abs(actual-expected)>tolerance)throw new DomainException("NATIVE_DIMENSION_MISMATCH","Native dimension changed requested geometry or measurement.",false,new{field=name,expected=expected,actual=double.IsFinite(actual)?(double?)actual:null});}
 private static void Point(string name,Point3d actual,Point2 expected){Number(name+".x",actual.X,expected.X);Number(name+".y",actual.Y,expected.Y);Number(name+".z",actual.Z,0);}
 /// <summary>
 /// Rejects a changed style or text, a normal other than +Z, a nonzero elevation, and any attached
 /// fields or persistent reactors.
 /// </summary>
 internal static void Verify(Dimension d,EntitySpec spec,ObjectId style){var creation=(IDimensionCreation)spec;if(d.DimensionStyle!=style||d.DimensionText!=creation.TextOverride||d.Normal!=Vector3d.ZAxis||d.Elevation!=0||((DBObject)d).HasFields||((DBObject)d).GetPersistentReactorIds().Count!=0)throw new DomainException("NATIVE_DIMENSION_MISMATCH","Native dimension did not retain plain text, explicit style or WCS plane, or gained unsupported dependencies.");
  if(spec is AngularDimensionSpec a){ Point3d arc;
   if(d is Point3AngularDimension p){Point("center",p.CenterPoint,a.Center);Point("xline1",p.XLine1Point,a.FirstEnd);Point("xline2",p.XLine2Point,a.SecondEnd);arc=p.ArcPoint;}
   else{var l=(LineAngularDimension2)d;Point("xline1_start",l.XLine1Start,a.FirstStart);Point("xline1_end",l.XLine1End,a.FirstEnd);Point("xline2_start",l.XLine2Start,a.SecondStart);Point("xline2_end",l.XLine2End,a.SecondEnd);arc=l.ArcPoint;}
   Number("arc_point.z",arc.Z,0);var arcPoint=new Point2(arc.X,arc.Y);
   // The native arc point may move along the arc, but its distance from the center must equal the
   // requested radius.
   Number("arc_radius",AngularDimensionGeometry.Length(a.Center,arcPoint),AngularDimensionGeometry.Length(a.Center,a.ArcPoint));
   if(!AngularDimensionGeometry.InSector(a.Center,AngularDimensionGeometry.Difference(a.FirstEnd,a.FirstStart),arcPoint,a.Angle))throw new DomainException("NATIVE_DIMENSION_MISMATCH","Native arc point left the requested angular sector.");
   // Measurement must match the requested angle within 1e-8 radians; returning here skips the
   // ordinate checks.
   Number("angle_radians",d.Measurement,a.Angle,1e-8);return;
  }
  var o=(OrdinateDimensionSpec)spec;var od=(OrdinateDimension)d;Point("origin",od.Origin,o.Origin);Point("defining_point",od.DefiningPoint,o.DefiningPoint);Point("leader_end_point",od.LeaderEndPoint,o.LeaderEndPoint);
  if(od.UsingXAxis!=o.UsingXAxis)throw new DomainException("NATIVE_DIMENSION_MISMATCH","Native ordinate axis changed.");
  // Expected measurement is the absolute offset along the chosen axis. With UsingXAxis, origin
  // (2,0) and defining point (5,4), it is 3.
  Number("coordinate_measurement",d.Measurement,Math.Abs(o.UsingXAxis?o.DefiningPoint.X-o.Origin.X:o.DefiningPoint.Y-o.Origin.Y));
 }
}

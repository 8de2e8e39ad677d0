/*
 * Builds native Solid3d bodies from spec records. The Resolve overloads turn source handles into
 * ObjectIds after checking each source. The other methods then either clone sources and apply a
 * boolean, a transform or a drill to the clone, or build new primitives, extrusions, revolutions,
 * lofts and sweeps. Each builder returns a solid that it does not append and that the caller then
 * owns; if a step fails, the partly built solid is disposed before the exception propagates.
 * Several results also pass RequireVolume, and lofts are checked section by section against the
 * requested circles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;
internal static class SolidCreator{
 public static ObjectId[] Resolve(SolidBooleanSpec spec,Database db,Transaction tr,ObjectId model)=>ResolveSources(spec.SourceHandles,db,tr,model);
 public static ObjectId[] Resolve(SolidTransformCopySpec spec,Database db,Transaction tr,ObjectId model)=>ResolveSources(new[]{spec.SourceHandle},db,tr,model);
 public static ObjectId[] Resolve(DrilledSolidCopySpec spec,Database db,Transaction tr,ObjectId model)=>ResolveSources(new[]{spec.SourceHandle},db,tr,model);
 /// <summary>
 /// Runs SolidFinisher.Validate on the single resolved source, opened read-only, before returning,
 /// so a failed validation throws and returns no ids.
 /// </summary>
 public static ObjectId[] Resolve(SolidFinishingCopySpec spec,Database db,Transaction tr,ObjectId model,EntityRef reference,Action? cancel=null){var sources=ResolveSources(new[]{spec.SourceHandle},db,tr,model);SolidFinisher.Validate(spec,(Solid3d)tr.GetObject(sources[0],OpenMode.ForRead),reference,cancel);return sources;}
 /// <summary>
 /// Checks run in order: scope, then emptiness, then history flags. The exact-type test rejects
 /// Solid3d subclasses, and the OwnerId test rejects solids owned by anything but the given model
 /// space record. Each error carries the offending handle, and duplicate handles are not filtered.
 /// </summary>
 private static ObjectId[] ResolveSources(string[] handles,Database db,Transaction tr,ObjectId model)=>handles.Select(handle=>{var id=CadStructureWriter.Find(db,handle);var obj=tr.GetObject(id,OpenMode.ForRead);if(obj is not Solid3d solid||obj.GetType()!=typeof(Solid3d)||solid.OwnerId!=model)throw new DomainException("OUT_OF_SCOPE","Sources must be top-level native Model Space Solid3d.",false,new{handle});if(solid.IsNull)throw new DomainException("DEGENERATE_GEOMETRY","Source is an empty solid.",false,new{handle});if(solid.RecordHistory||solid.ShowHistory)throw new DomainException("UNSUPPORTED_SOLID_HISTORY","Copying solids with enabled native history flags is not supported.",false,new{handle});return id;}).ToArray();
 /// <summary>
 /// Only sources[0] and sources[1] are read; for subtract, the second clone is removed from the
 /// first. The operator switch runs after the first clone, so an unknown operator still reaches the
 /// catch that disposes it. The trace callback gets each stage name and the milliseconds elapsed
 /// since the start.
 /// </summary>
 public static Solid3d Boolean(SolidBooleanSpec spec,ObjectId[] sources,Transaction tr,Action<string,long>? trace=null){var watch=System.Diagnostics.Stopwatch.StartNew();void Trace(string stage)=>trace?.Invoke(stage,watch.ElapsedMilliseconds);Trace("clone_first_begin");var result=(Solid3d)((Solid3d)tr.GetObject(sources[0],OpenMode.ForRead)).Clone();try{Trace("clone_first_returned");using var current=(Solid3d)((Solid3d)tr.GetObject(sources[1],OpenMode.ForRead)).Clone();Trace("boolean_begin");var operation=spec.Operator switch{"union"=>BooleanOperationType.BoolUnite,"intersection"=>BooleanOperationType.BoolIntersect,"subtract"=>BooleanOperationType.BoolSubtract,_=>throw new DomainException("INVALID_ARGUMENT","Unknown solid boolean.",false)};result.BooleanOperation(operation,current);Trace("boolean_returned");if(result.IsNull)throw new DomainException("EMPTY_SOLID_RESULT","Boolean result is empty; no entity was appended.",false);return result;}catch{result.Dispose();throw;}}
 public static Solid3d Create(ExtrudedSolidSpec spec)
 {
  using var loop=new Polyline(spec.Profile.Length);
  for(int i=0;i<spec.Profile.Length;i++)loop.AddVertexAt(i,new Point2d(spec.Profile[i].X,spec.Profile[i].Y),0,0,0);
  loop.Closed=true;loop.Elevation=spec.BaseZ;
  var direction=new Vector3d(0,0,spec.Height);
  // With a BaseFrame, the loop and the extrusion vector go through the same workplane matrix, so
  // the body rises along the frame's normal. For example, Height 10 gives (0,0,10) before that
  // transform.
  if(spec.BaseFrame is {} f){var m=DrawingWorkplaneNative.Matrix(f);loop.TransformBy(m);direction=direction.TransformBy(m);}
  using var options=new SweepOptions();
  var solid=new Solid3d();
  try{
   // History stays off so the result can later pass the history check in Resolve when used as a
   // source.
   solid.RecordHistory=false;
   solid.CreateExtrudedSolid(loop,direction,options);
   return solid;
  }catch{solid.Dispose();throw;}
 }
 public static Solid3d TransformCopy(SolidTransformCopySpec spec,ObjectId sourceId,Transaction tr)
 {
  static Point3d Point(Point3 p)=>new(p.X,p.Y,p.Z);static Vector3d Vector(Point3 p)=>new(p.X,p.Y,p.Z);
  var source=(Solid3d)tr.GetObject(sourceId,OpenMode.ForRead);
  var t=spec.Transform;
  Matrix3d matrix;
  // Any kind other than translation or rotation is treated as a mirror in the plane through Origin
  // with normal Direction. The rotation angle is in radians about the normalized Direction through
  // Origin.
  if(t.Kind=="translation")
   matrix=Matrix3d.Displacement(Vector(t.Displacement!));
  else if(t.Kind=="rotation")
   matrix=Matrix3d.Rotation(t.Angle,Vector(t.Direction!).GetNormal(),Point(t.Origin!));
  else
  {
   var direction=Vector(t.Direction!).GetNormal();
   using var plane=new Plane(Point(t.Origin!),direction);
   matrix=Matrix3d.Mirroring(plane);
  }
  // The transform is applied to a clone, so the source entity is never modified.
  var result=(Solid3d)source.Clone();
  try{
   result.TransformBy(matrix);
   RequireVolume(result);
   return result;
  }catch{result.Dispose();throw;}
 }
 public static Solid3d DrillCopy(DrilledSolidCopySpec spec,ObjectId sourceId,Transaction tr)
 {
  var result=(Solid3d)((Solid3d)tr.GetObject(sourceId,OpenMode.ForRead)).Clone();
  try{Drill(spec,result);return result;}catch{result.Dispose();throw;}
 }
 /// <summary>
 /// Subtracts a cylindrical cutter from target in place and throws if the cut cannot be confirmed.
 /// </summary>
 public static void Drill(DrilledSolidCopySpec spec,Solid3d target)
 {
  // The volume before cutting is captured for the comparison done by VerifyRemoval.
  double before=target.MassProperties.Volume;
  var axis=new Vector3d(spec.Direction.X,spec.Direction.Y,spec.Direction.Z).GetNormal();
  var start=new Point3d(spec.Start.X,spec.Start.Y,spec.Start.Z);
  using(var cutter=new Solid3d())
  {
   cutter.RecordHistory=false;
   cutter.CreateFrustum(spec.Depth,spec.Radius,spec.Radius,spec.Radius);
   var cross=Vector3d.ZAxis.CrossProduct(axis);
   double angle=Vector3d.ZAxis.GetAngleTo(axis);
   // Rotates the cutter's Z axis onto the drill axis. When the axis points straight down, the
   // angle is π and the cross product is zero, so X is used as the rotation axis. An angle at or
   // below 1e-12 means the axes are already aligned.
   if(angle>1e-12)cutter.TransformBy(Matrix3d.Rotation(angle,cross.Length>1e-12?cross.GetNormal():Vector3d.XAxis,Point3d.Origin));
   // Moves the centroid to Start + axis·Depth/2, so the cutter spans Start to Start + Depth. For
   // example, Start (0,0,0), axis Z and Depth 4 put the centroid at (0,0,2), covering z from 0 to
   // 4.
   cutter.TransformBy(Matrix3d.Displacement(start+axis*(spec.Depth/2)-cutter.MassProperties.Centroid));
   // The subtraction uses a copy, so cutter stays unchanged for the interference test; original
   // keeps the undrilled body.
   using var current=(Solid3d)cutter.Clone();
   using var original=(Solid3d)target.Clone();
   target.BooleanOperation(BooleanOperationType.BoolSubtract,current);
   RequireVolume(target);
   // The callback returns (volume where the cutter meets the original body, part of that volume
   // removed by drilling). (0,0) means the cutter never touched the body.
   DrilledSolidCopySpec.VerifyRemoval(before,target.MassProperties.Volume,()=>{
    try{
    if(!original.CheckInterference(cutter))return(0,0);
    using var interference=(Solid3d)cutter.Clone();
    interference.BooleanOperation(BooleanOperationType.BoolIntersect,original);
    double interferenceVolume=interference.IsNull?0:interference.MassProperties.Volume;
    if(interferenceVolume==0)return(0,0);
    using var residual=(Solid3d)target.Clone();
    // Subtracting the drilled body leaves only the material the cut removed.
    interference.BooleanOperation(BooleanOperationType.BoolSubtract,residual);
    double residualVolume=interference.IsNull?0:interference.MassProperties.Volume;
     return(interferenceVolume,residualVolume);
    }catch(Teigha.Runtime.Exception e)
    {
     // Kernel errors raised during the local measurement are reported with their ErrorStatus
     // instead of a raw exception.
     throw new DomainException("DRILL_EFFECT_UNVERIFIED","The whole-body volume difference is inconclusive and the kernel could not measure the local cut volume.",false,new{error=e.ErrorStatus.ToString()});
    }
 });
 }
 }
 public static Solid3d Create(SolidSpec spec)
 {
  var s=new Solid3d();
  try
  {
   s.RecordHistory=false;
   // Each kind reads its own fields, for example Sides and TopRadius only for pyramid; a missing
   // field needed by the chosen kind fails on the null-forgiving access.
   switch(spec.Kind)
   {
    case "box":s.CreateBox(spec.Size!.X,spec.Size.Y,spec.Size.Z);break;
    case "sphere":s.CreateSphere(spec.Radius);break;
    case "cylinder":s.CreateFrustum(spec.Height,spec.Radius,spec.Radius,spec.Radius);break;
    case "frustum":s.CreateFrustum(spec.Height,spec.Radius,spec.Radius,spec.TopRadius!.Value);break;
    case "torus":s.CreateTorus(spec.Radius,spec.MinorRadius!.Value);break;
    case "wedge":s.CreateWedge(spec.Size!.X,spec.Size.Y,spec.Size.Z);break;
    case "pyramid":s.CreatePyramid(spec.Height,spec.Sides!.Value,spec.Radius,spec.TopRadius!.Value);break;
    default:throw new DomainException("INVALID_ARGUMENT","Unsupported solid primitive.",false);
   }
   var native=s.MassProperties.Centroid;
   if(spec.BaseFrame is {} frame){
    var ext=s.GeometricExtents;
    // The anchor is the bottom of the body. Box and wedge use the XY center of the extents,
    // because a wedge's centroid is off-center; other kinds use the centroid's XY. If extents run
    // from (-1,-2,-3) to (1,2,3), the anchor is (0,0,-3), which then moves to the frame origin.
    var local=spec.Kind is "wedge" or "box"?new Point3d((ext.MinPoint.X+ext.MaxPoint.X)/2,(ext.MinPoint.Y+ext.MaxPoint.Y)/2,ext.MinPoint.Z):new Point3d(native.X,native.Y,ext.MinPoint.Z);
    s.TransformBy(DrawingWorkplaneNative.Matrix(frame)*Matrix3d.Displacement(Point3d.Origin-local));
   }
   else s.TransformBy(Matrix3d.Displacement(new Point3d(spec.Center!.X,spec.Center.Y,spec.Center.Z)-native));
   return s;
  }catch{s.Dispose();throw;}
 }
 public static Solid3d Create(RevolvedSolidSpec spec)
 {
  using var loop=new Polyline(spec.Profile.Length);
  for(int i=0;i<spec.Profile.Length;i++)loop.AddVertexAt(i,new Point2d(spec.Profile[i].X,spec.Profile[i].Y),0,0,0);
  loop.Closed=true;
  var origin=new Point3d(spec.AxisOrigin.X,spec.AxisOrigin.Y,spec.AxisOrigin.Z);
  // Rotating 90° about X turns the profile's Y into Z, so the 2D profile stands in the XZ plane
  // and revolves about Z.
  var upright=Matrix3d.Rotation(Math.PI/2,Vector3d.XAxis,Point3d.Origin);
  var axis=Vector3d.ZAxis;
  double start=spec.StartAngle;
  // With a frame, the start angle is applied to the profile before the frame matrix, so the kernel
  // gets start 0 and the frame's Z as the axis. The axis point is still AxisOrigin.
  if(spec.BaseFrame is {} frame){var m=DrawingWorkplaneNative.Matrix(frame);loop.TransformBy(m*Matrix3d.Rotation(spec.StartAngle,Vector3d.ZAxis,Point3d.Origin)*upright);axis=Vector3d.ZAxis.TransformBy(m);start=0;}
  else loop.TransformBy(Matrix3d.Displacement(origin-Point3d.Origin)*upright);
  using var options=new RevolveOptions();
  var solid=new Solid3d();
  try{
   solid.RecordHistory=false;
   solid.CreateRevolvedSolid(loop,origin,axis,spec.Angle,start,options);
   RequireVolume(solid);
   return solid;
  }catch{solid.Dispose();throw;}
 }
 public static Solid3d Create(LoftedSolidSpec spec)
 {
  if(spec.Interpolation=="ruled")return CreateRuled(spec);
  var entities=new List<Entity>();
  try{
   // Each section becomes a circle normal to world Z at its center.
   foreach(var section in spec.Sections)entities.Add(new Circle(new Point3d(section.Center.X,section.Center.Y,section.Center.Z),Vector3d.ZAxis,section.Radius));
   var builder=new LoftOptionsBuilder{Closed=false,NoTwist=true,AlignDirection=true,Simplify=true,Ruled=false};
   using var options=builder.ToLoftOptions();
   // Rejects builder output that does not keep the smooth, open loft that was requested.
   if(options.Ruled||options.Closed)throw new DomainException("NATIVE_OPTIONS_MISMATCH","Loft options do not preserve the requested smooth interpolation.",false);
   var solid=new Solid3d();
   try{
    solid.RecordHistory=false;
    solid.CreateLoftedSolid(entities.ToArray(),Array.Empty<Entity>(),null,options);
    RequireVolume(solid);
    VerifyLoftSections(solid,spec);
    return solid;
   }catch{solid.Dispose();throw;}
  }finally{foreach(var e in entities)e.Dispose();}
 }
 /// <summary>
 /// A circular profile of the requested radius, normal to the path at its start, swept along a
 /// straight segment or a circular arc in the XY plane through the arc center.
 /// </summary>
 public static Solid3d Create(SweptSolidSpec spec)
 {
  var p=spec.Path;
  using Curve path=p.Kind=="line"
   ?new Line(new Point3d(p.Start.X,p.Start.Y,p.Start.Z),new Point3d(p.End.X,p.End.Y,p.End.Z))
   :new Arc(new Point3d(p.Center.X,p.Center.Y,p.Center.Z),Vector3d.ZAxis,p.Radius,p.StartAngle,p.StartAngle+p.SweepAngle);
  var start=path.StartPoint;
  // The tangent at the path start is the profile normal, so the circle begins square to the path.
  var tangent=path.GetFirstDerivative(path.StartParam).GetNormal();
  using var profile=new Circle(start,tangent,spec.Radius);
  using var options=new SweepOptions();
  var solid=new Solid3d();
  try{
   solid.RecordHistory=false;
   solid.CreateSweptSolid(profile,path,options);
   RequireVolume(solid);
   return solid;
  }catch{solid.Dispose();throw;}
 }
 private static Solid3d CreateRuled(LoftedSolidSpec spec)
 {
  Solid3d? result=null;
  try
  {
   // Each consecutive pair of sections is lofted on its own, which makes every segment ruled
   // between its two circles. With three sections, segments 0–1 and 1–2 are built and united.
   for(int i=1;i<spec.Sections.Length;i++)
   {
    var pair=new[]{spec.Sections[i-1],spec.Sections[i]};
    using var segment=Create(new LoftedSolidSpec("smooth",pair,spec.Layer));
    RuledLoftVerifier.Verify(segment,pair);
    // A clone is kept because segment is disposed at the end of each iteration.
    if(result is null)result=(Solid3d)segment.Clone();
    else result.BooleanOperation(BooleanOperationType.BoolUnite,segment);
   }
   RequireVolume(result!);
   RuledLoftVerifier.Verify(result!,spec.Sections);
   VerifyLoftSections(result!,spec);
   return result!;
  }catch{result?.Dispose();throw;}
 }
 private static void VerifyLoftSections(Solid3d solid,LoftedSolidSpec spec)
 {
  // A non-finite measured value never counts as near.
  bool Near(double p,double q,double limit)=>double.IsFinite(p)&&Math.Abs(p-q)<=limit;
  for(int i=0;i<spec.Sections.Length;i++){
   var section=spec.Sections[i];
   var c=new Point3d(section.Center.X,section.Center.Y,section.Center.Z);
   using var plane=new Plane(c,Vector3d.ZAxis);
   using var native=solid.GetSection(plane);
   if(native is null||native.IsNull)throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Loft has no section at an input profile.",false,new{index=i});
   var origin=c;var x=Vector3d.XAxis;var y=Vector3d.YAxis;
   // Area properties are computed in the cutting plane's own coordinates, so the 2D centroid is
   // mapped back to world space on the next line.
   var properties=native.AreaProperties(ref origin,ref x,ref y);
   var centroid=origin+x*properties.Centroid.X+y*properties.Centroid.Y;
   var extents=native.GeometricExtents;
   if(!double.IsFinite(properties.Area)||properties.Area<=0||!double.IsFinite(properties.Perimeter)||properties.Perimeter<=0||!double.IsFinite(centroid.X)||!double.IsFinite(centroid.Y)||!double.IsFinite(centroid.Z))throw new DomainException("INVALID_GEOMETRY","Loft input section has no finite positive geometry.",false,new{index=i});
   double radius=section.Radius;double expectedArea=Math.PI*radius*radius;double expectedPerimeter=2*Math.PI*radius;
   // Area uses a relative tolerance of 1e-7 with a floor of 1e-7. Perimeter, centroid and extents
   // use max(1e-6, r·1e-7). With radius 2, the area 4π ≈ 12.566 allows about 1.26e-6, and the
   // position tolerance is 1e-6.
   double positionTolerance=Math.Max(1e-6,radius*1e-7);
   // The section's extents must match the circle's bounding square, c ± (r, r, 0).
   bool ok=Near(properties.Area,expectedArea,Math.Max(1e-7,expectedArea*1e-7))&&Near(properties.Perimeter,expectedPerimeter,positionTolerance)&&Near(centroid.DistanceTo(c),0,positionTolerance)&&Near(extents.MinPoint.DistanceTo(c-new Vector3d(radius,radius,0)),0,positionTolerance)&&Near(extents.MaxPoint.DistanceTo(c+new Vector3d(radius,radius,0)),0,positionTolerance);
   if(!ok)throw new DomainException("NATIVE_GEOMETRY_MISMATCH","Loft section does not match the requested circle.",false,new{index=i});
  }
 }
 static void RequireVolume(Solid3d solid){
  // The emptiness check runs before the volume is read.
  if(solid.IsNull)throw new DomainException("EMPTY_SOLID_RESULT","Kernel returned an empty solid; nothing appended.",false);
  double v=solid.MassProperties.Volume;
  if(!double.IsFinite(v)||v<=0)throw new DomainException("INVALID_GEOMETRY","Kernel returned nonpositive or nonfinite solid volume.",false);
 }
 internal static Point3d ToPoint3d(Point3 p)=>new(p.X,p.Y,p.Z);
}
